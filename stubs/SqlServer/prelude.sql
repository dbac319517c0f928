-- Part of the SQL Server stand-in (see SqlServer.cs): what PostgreSQL hosts itself of the T-SQL
-- that the site sends. Loaded as it is, before the schema.
create extension if not exists citext;

create or replace function isnull(anycompatible, anycompatible) returns anycompatible
language sql immutable as 'select coalesce($1, $2)';
create or replace function isnull(text, integer) returns integer
language sql immutable as 'select coalesce($1::integer, $2)';

create or replace function getdate() returns timestamp
language sql stable as 'select localtimestamp(3)';

create or replace function dateadd(text, integer, timestamp) returns timestamp
language sql immutable as 'select $3 + ($2 || '' '' || $1)::interval';

create or replace function datediff(text, timestamp, timestamp) returns integer
language sql immutable as
'select ((extract(epoch from date_trunc(lower($1), $3)) - extract(epoch from date_trunc(lower($1), $2))) / extract(epoch from (''1 '' || $1)::interval))::integer';

create or replace function stuff(text, integer, integer, text) returns text
language sql immutable as 'select overlay($1 placing $4 from $2 for $3)';

create or replace function tsql_concat(text, text) returns text
language sql immutable as 'select $1 || $2';
drop operator if exists + (text, text);
create operator + (leftarg = text, rightarg = text, function = tsql_concat);

-- SQL Server converts a character column compared with a number to int (and fails on text).
create or replace function tsql_eq_int(citext, integer) returns boolean
language sql immutable as 'select $1::text::integer = $2';
drop operator if exists = (citext, integer);
create operator = (leftarg = citext, rightarg = integer, function = tsql_eq_int);

-- dbo.sysobjects, syscolumns and systypes over the catalog. Character columns are domains named
-- like nvarchar_50 (see TSql.Translate), which give back the declared type and length.
create schema if not exists dbo;
create or replace view dbo.sysobjects as
select c.oid::integer as id, c.relname::citext as name, 'U'::text as xtype
from pg_class c join pg_namespace n on n.oid = c.relnamespace
where n.nspname = 'public' and c.relkind = 'r';
create or replace view dbo.systypes as
select t.oid::integer as xusertype,
  (case when t.typname ~ '^n?(var)?char_\d+$' then split_part(t.typname, '_', 1)
   when t.typname = 'int4' then 'int' when t.typname = 'timestamp' then 'datetime'
   when t.typname in ('citext', 'text') then 'nvarchar' else t.typname::text end)::citext as name
from pg_type t;
create or replace view dbo.syscolumns as
select a.attrelid::integer as id, a.attname::citext as name, a.atttypid::integer as xusertype,
  (case when t.typname ~ '^n?(var)?char_\d+$' then split_part(t.typname, '_', 2)::integer
   when t.typname = 'int4' then 10 when t.typname = 'timestamp' then 23 else -1 end) as prec
from pg_attribute a join pg_type t on t.oid = a.atttypid
where a.attnum > 0 and not a.attisdropped;
