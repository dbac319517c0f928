#!/usr/bin/env bash
# Installs and starts Debian's PostgreSQL 15, creates the role and database that src/web.config's
# connection string names, and loads the SQL Server stand-in's prelude, db/schema.sql and
# db/seed.sql through the stand-in (src/bin/SqlServerStandIn.exe, made by the build).
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
conn=$(sed -n 's/.*name="ProjSystemConnectionString" connectionString="\([^"]*\)".*/\1/p' src/web.config)
key() { echo "$conn" | tr ';' '\n' | sed -n "s/^$1=//p"; }
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<SQL
drop database if exists $(key Database) with (force);
drop role if exists $(key Uid);
create role $(key Uid) login password '$(key Pwd)';
create database $(key Database) owner $(key Uid);
SQL
mono src/bin/SqlServerStandIn.exe "$conn" stubs/SqlServer/prelude.sql db/schema.sql db/seed.sql
