-- The plainest data the start needs. Sign in as admin / admin123 (guest / guest123 has no grant).
-- SystemKind is '', so the system-type columns hold ''.
insert into SYS_INI (INI_SYSTYPE, INI_TIMEOUT) values ('', 30);
insert into SYS_USERBASE (UB_USERID, UB_PWD, UB_NAME, UB_DEPT, UB_SYSTYPE, UB_GROUP, UB_BASETYPE, UB_STARTDATE, UB_ENDDATE, UB_NOTE, UB_THEME, UB_APPSETTING, UB_UPDDATE, UB_UPDUSER)
values ('admin', 'UPkGBL9rXe1tgQrtT1I7Vw==', '系統管理者', '', 'staff', 'G01', '', '1000101', '1991231', '', '', '', getdate(), 'admin'),
       ('guest', 'oqQ5kAegtMzdGfXkcc01Yg==', '訪客', '', 'staff', '', '', '1000101', '1991231', '', '', '', getdate(), 'admin');
insert into SYS_GRP (GRP_SYSTYPE, GRP_ID, GRP_TYPE, GRP_STARTDATE, GRP_ENDDATE, GRP_BC, GRP_SC) values ('', 'G01', 'group', 0, 0, 'basic', 'surgery');
insert into SYS_GRPUSER (GU_SYSTYPE, GU_GRPID, GU_USERID) values ('', 'G01', 'admin');
insert into SYS_PGM (PGM_SYSTYPE, PGM_ID, PGM_PARENT, PGM_NAME, PGM_URL) values ('', 'HOME', '', '首頁', 'Setting/Home/Default.aspx');
insert into SYS_PGMGRP (PG_SYSTYPE, PG_PGMID, PG_GRPID, PG_UPDDATE, PG_UPDUSER) values ('', 'HOME', 'G01', getdate(), 'admin');
