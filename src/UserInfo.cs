/*
 * Keeps the signed-in user in ASP.NET session state and offers static helpers over one ODBC
 * database for accounts, program permissions and usage statistics. UserLogin reads the account and
 * its group memberships through ProjSystem and fills a detached DataRow. The constructor copies
 * that row into properties and stores the instance under one session key, which GetCurrent and
 * IsLogin read back. CreateAuthority and DeleteAuthority expand program ids up their parent chains
 * with GetRecursiveToParent and rewrite the grantee's SYS_PGMGRP rows inside a transaction.
 * WriteLog and DoStatistics close open SYS_LOG rows and fold them into the per-day, per-user and
 * per-page count tables, with every query binding its parameters to positional ODBC '?' markers in
 * the order they are added.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using BaseClass.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// 登入使用者資料類別
/// </summary>
[Serializable]
public class UserInfo
{
    /// <summary>
    /// Session key shared by the constructor, which writes the instance under it, and GetCurrent,
    /// which reads it back.
    /// </summary>
    private const string KEY_USERINFO = "sys_userinfo";

    /// <summary>
    /// 登入系統
    /// </summary>
    public string login_SysType { get; private set; }
    /// <summary>
    /// 逾時登出時間
    /// </summary>
    public string login_TimeOut { get; private set; }
    /// <summary>
    /// 登入的帳號
    /// </summary>
    public string login_UserId { get; private set; }
    /// <summary>
    /// 登入的姓名
    /// </summary>
    public string login_UserName { get; private set; }
    /// <summary>
    /// 登入的單位代碼
    /// </summary>
    public string login_DeptCode { get; private set; }
    /// <summary>
    /// 登入的單位名稱
    /// </summary>
    public string login_DeptName { get; private set; }
    /// <summary>
    /// 登入的主管類型
    /// </summary>
    public string login_Title { get; private set; }
    /// <summary>
    /// 登入的角色群組
    /// </summary>
    public string login_Role { get; private set; }
    /// <summary>
    /// 登入的權限群組
    /// </summary>
    public string login_Group { get; private set; }
    /// <summary>
    /// 登入的職員群組
    /// </summary>
    public string login_Team { get; private set; }
    /// <summary>
    /// 登入者的權限集合
    /// </summary>
    public string login_Authority { get; private set; }
    /// <summary>
    /// 登入的時間
    /// </summary>
    public string login_LoginTime { get; private set; }
    /// <summary>
    /// 登入的IP
    /// </summary>
    public string login_LoginIP { get; private set; }
    /// <summary>
    /// 帳號
    /// </summary>
    public string UserId { get; private set; }
    /// <summary>
    /// 姓名
    /// </summary>
    public string UserName { get; private set; }
    /// <summary>
    /// 單位
    /// </summary>
    public string DeptCode { get; private set; }
    /// <summary>
    /// 單位
    /// </summary>
    public string DeptName { get; private set; }
    /// <summary>
    /// 主管類型
    /// </summary>
    public string Title { get; private set; }
    /// <summary>
    /// 角色群組
    /// </summary>
    public string Role { get; private set; }
    /// <summary>
    /// 群組
    /// </summary>
    public string Group { get; private set; }
    /// <summary>
    /// 組別
    /// </summary>
    public string Team { get; private set; }


    /// <summary>
    /// 建構函數
    /// </summary>
    public UserInfo(DataRow drLogin)
    {
        // A null row yields an empty user: only login time and IP are set and every other property
        // stays null, which IsLogin treats as signed out.
        if (drLogin != null)
        {
            //登入資訊
            this.login_SysType = drLogin["login_SysType"].ToString();
            // DBNull column values become "" through ToString; a column name missing from the
            // row's table throws instead.
            this.login_TimeOut = drLogin["login_TimeOut"].ToString();
            this.login_UserId = drLogin["login_UserId"].ToString();
            this.login_UserName = drLogin["login_UserName"].ToString();
            this.login_DeptCode = drLogin["login_DeptCode"].ToString();
            this.login_DeptName = drLogin["login_DeptName"].ToString();
            this.login_Title = drLogin["login_Title"].ToString();
            this.login_Role = drLogin["login_Role"].ToString();
            this.login_Group = drLogin["login_Group"].ToString();
            this.login_Team = drLogin["login_Team"].ToString();
            // Must run after login_UserId is assigned above, because AuthorityQueryString puts
            // this.login_UserId first in the list; the raw row values passed here are the same
            // ones just copied into login_Role, login_Group and login_Team.
            this.login_Authority = AuthorityQueryString(
                drLogin["login_Role"].ToString(),                
                drLogin["login_Group"].ToString(), 
                drLogin["login_Team"].ToString()
            );
            // Time comes from BaseClass.Date and the IP from the current request, so the
            // constructor needs a live HttpContext in both branches.
            this.login_LoginTime = BaseClass.Date.GetCurrentAdDateTime();
            this.login_LoginIP = System.Web.HttpContext.Current.Request.UserHostAddress;
            //現在資訊
            this.UserId = drLogin["UserId"].ToString();
            this.UserName = drLogin["UserName"].ToString();
            this.DeptCode = drLogin["DeptCode"].ToString();
            this.DeptName = drLogin["DeptName"].ToString();
            this.Title = drLogin["Title"].ToString();
            this.Role = drLogin["Role"].ToString();
            this.Group = drLogin["Group"].ToString();
            this.Team = drLogin["Team"].ToString();
        }
        else
        {
            //登入時間和登入IP
            this.login_LoginTime = BaseClass.Date.GetCurrentAdDateTime();
            this.login_LoginIP = System.Web.HttpContext.Current.Request.UserHostAddress;
        }
        // Every construction replaces the session entry, including the blank instance GetCurrent
        // makes, so creating a UserInfo from null also discards any earlier login stored in the
        // session.
        System.Web.HttpContext.Current.Session[UserInfo.KEY_USERINFO] = this;
    }

    /// <summary>
    /// 直接取得資料
    /// </summary>
    /// <returns></returns>
    public static UserInfo GetCurrent()
    {
        // The cast yields null when the key is absent; any object of another type under the key
        // would make the cast throw InvalidCastException.
        UserInfo current = (UserInfo)System.Web.HttpContext.Current.Session[UserInfo.KEY_USERINFO];
        if (current == null)
        {
            // The fallback instance stores itself in the session through the constructor, so later
            // calls get the same blank object until a login replaces it.
            current = new UserInfo(null);
        }
        return current;
    }

    public static bool IsLogin
    {
        get
        {
            // Signed in means the stored login_UserId is non-empty; the blank session user has a
            // null id and so reads as false.
            return !String.IsNullOrEmpty(GetCurrent().login_UserId);
        }
    }

    /// <summary>
    /// 使用者登入
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="sysKind"></param>
    /// <returns></returns>
    public static UserInfo UserLogin(string userId, string sysKind)
    {
        // The table only supplies the column schema the constructor indexes by name; the row from
        // NewRow is never added to it, and the constructor reads it as a detached row.
        DataTable dtLogin = new DataTable();
        dtLogin.Columns.Add("login_SysType");
        dtLogin.Columns.Add("login_TimeOut");
        dtLogin.Columns.Add("login_UserId");
        dtLogin.Columns.Add("login_UserName");
        dtLogin.Columns.Add("login_DeptCode");
        dtLogin.Columns.Add("login_DeptName");
        dtLogin.Columns.Add("login_Title");
        dtLogin.Columns.Add("login_Role");
        dtLogin.Columns.Add("login_Group");
        dtLogin.Columns.Add("login_Team");
        dtLogin.Columns.Add("UserId");
        dtLogin.Columns.Add("UserName");
        dtLogin.Columns.Add("DeptCode");
        dtLogin.Columns.Add("DeptName");
        dtLogin.Columns.Add("Title");
        dtLogin.Columns.Add("Role");
        dtLogin.Columns.Add("Group");
        dtLogin.Columns.Add("Team");
        DataRow drLogin = dtLogin.NewRow();
        // The returned row is indexed directly on the following lines, so if ProjSystem returns
        // null the next assignment throws NullReferenceException.
        DataRow drUserBase = ProjSystem(userId, sysKind);
        drLogin["login_SysType"] = sysKind;
        // TIMEOUT is the SYS_INI value for sysKind, copied as-is; when no SYS_INI row matches, the
        // subquery gives NULL and the column holds DBNull.
        drLogin["login_TimeOut"] = drUserBase["TIMEOUT"];
        drLogin["login_UserId"] = userId;
        drLogin["login_UserName"] = drUserBase["NAME"];
        // Department code and name are fixed to empty at login because ProjSystem does not read
        // them.
        drLogin["login_DeptCode"] = "";
        drLogin["login_DeptName"] = "";
        drLogin["login_Title"] = drUserBase["TITLE"];
        drLogin["login_Role"] = drUserBase["ROLE"];
        drLogin["login_Group"] = drUserBase["GROUP"];
        drLogin["login_Team"] = drUserBase["TEAM"];
        // The constructor is called only for its side effect of storing itself in the session;
        // GetCurrent then reads that same instance back.
        new UserInfo(drLogin);
        return UserInfo.GetCurrent();
    }

    /// <summary>
    /// 在資訊室,體系辦下的登入者
    /// </summary>
    /// <returns></returns>
    public static DataRow ProjSystem(string userId, string sysKind)
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DBParams dbParams = new DBParams();
        string Sql;
        DataRow drUserBase = null;

        // Reads one user row: the name, the title from the optional profile (left join, so no
        // profile gives a NULL title) and the system's timeout. ROLE, GROUP and TEAM start as
        // empty literals to be filled from the group query. The Chinese_Taiwan_Stroke_CS_AS
        // collation makes the user id comparison case-sensitive.
        Sql = @"
        select 
        UB_USERID as USERID, 
        UB_NAME as NAME,
        UPF_TITLE as TITLE,
        '' as ROLE,
        '' as [GROUP],
        '' as TEAM,
        (select INI_TIMEOUT from SYS_INI where INI_SYSTYPE=?) as TIMEOUT
        from SYS_USERBASE
        left join SYS_USERPROFILE on UPF_USERID=UB_USERID
        where UB_USERID collate Chinese_Taiwan_Stroke_CS_AS=? 
        ";
        dbParams = new DBParams();
        // Parameter order follows the '?' order in the SQL: the timeout subquery's system type
        // comes before the user id in the where clause.
        dbParams.Add(new DBParam("@INI_SYSTYPE", sysKind));
        dbParams.Add(new DBParam("@UB_USERID", userId));
        // When the user query reports failure, the error is logged only if an exception was
        // recorded, the group lookup is skipped, and drUserBase is returned as Query left it.
        if (!db.Query(ref drUserBase, Sql, dbParams.ToArray()))
        {
            if (db.Exception != null)
            {
                ProjSettings.WriteErrorLog(db.Exception);
            }
        }
        else
        {
            // Lists every group this user belongs to in sysKind together with its type; the join
            // compares the concatenated system type and id strings of both tables.
            Sql = @" 
            select 
            GRP_ID,GRP_TYPE
            from SYS_GRPUSER
            left join SYS_GRP on GRP_SYSTYPE+GRP_ID=GU_SYSTYPE+GU_GRPID
            where GU_SYSTYPE=? 
            and GU_USERID=?
            ";
            dbParams = new DBParams();
            dbParams.Add(new DBParam("@GU_SYSTYPE", sysKind));
            dbParams.Add(new DBParam("@GU_USERID", userId));
            DataTable dtGroup = new DataTable();
            // If the group query fails, ROLE, GROUP and TEAM keep their empty values and the user
            // row is still returned.
            if (!db.Query(ref dtGroup, Sql, dbParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    ProjSettings.WriteErrorLog(db.Exception);
                }
            }
            else
            {
                // Computed columns come back read-only and sized for the empty literal. These
                // lines lift the length limit and unlock them so joined lists of any length can
                // be written.
                drUserBase.Table.Columns["ROLE"].MaxLength = -1;
                drUserBase.Table.Columns["GROUP"].MaxLength = -1;
                drUserBase.Table.Columns["TEAM"].MaxLength = -1;
                drUserBase.Table.Columns["ROLE"].ReadOnly = false;
                drUserBase.Table.Columns["GROUP"].ReadOnly = false;
                drUserBase.Table.Columns["TEAM"].ReadOnly = false;

                // Each list is the comma-joined GRP_ID of the rows whose GRP_TYPE is 'role',
                // 'group' or 'team' respectively. For rows (R1, role), (G1, group) and (G2, group)
                // this gives ROLE "R1", GROUP "G1,G2" and TEAM ""; rows of any other type are
                // ignored.
                drUserBase["ROLE"] = String.Join(",", Array.ConvertAll<DataRow,string>(dtGroup.Select("GRP_TYPE='role'"), delegate(DataRow drGroup) { return drGroup["GRP_ID"].ToString(); }));
                drUserBase["GROUP"] = String.Join(",", Array.ConvertAll<DataRow,string>(dtGroup.Select("GRP_TYPE='group'"), delegate(DataRow drGroup) { return drGroup["GRP_ID"].ToString(); }));
                drUserBase["TEAM"] = String.Join(",", Array.ConvertAll<DataRow,string>(dtGroup.Select("GRP_TYPE='team'"), delegate(DataRow drGroup) { return drGroup["GRP_ID"].ToString(); }));
            }
        }

        return drUserBase;
    }

    private string AuthorityQueryString(string role, string group, string team)
    {
        // Builds a SQL-style quoted list of the user id and every role, group and team id. For
        // example, user "u01", role "R1", group "G1,G2" and team "T1" give "'u01','R1','G1','G2','T1'".
        List<string> lst = new List<String>();
        lst.Add(this.login_UserId);
        foreach (string id in (role + "," + group + "," + team).Split(','))
        {
            // Empty role, group or team strings split into blank items, which are dropped; with
            // all three empty the result is only the quoted user id.
            if (id.Trim() != "")
            {
                lst.Add(id.Trim());
            }
        }
        return "'" + string.Join("','", lst.ToArray()) + "'";
    }

    /// <summary>
    /// 檢查使用者是否有該權限群組
    /// </summary>
    /// <param name="group"></param>
    /// <returns></returns>
    public static bool InAuthorityGroup(string group)
    {
        // Quotes are removed and the string is wrapped in commas, so "G1" matches ",u01,R1,G1,T1,"
        // but not "G10".
        return ("," + GetCurrent().login_Authority + ",").Replace("'", "").Contains("," + group + ",");
    }

    /// <summary>
    /// 取得單位名稱
    /// </summary>
    /// <param name="deptCode"></param>
    /// <returns></returns>
    public static string GetDeptName(string deptCode)
    {
        string tmpStr;
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DBParams dbParams = new DBParams();
        string Sql = "";

        Sql += " select ";
        Sql += " DPT_DEPTNAME";
        Sql += " from SYS_DEPT ";
        Sql += " where DPT_DEPTCODE=?";

        dbParams.Add(new DBParam("@DPT_DEPTCODE", deptCode));
        // The third argument, "", is passed as QueryFld's default value for the department name.
        tmpStr = db.QueryFld<string>(Sql, dbParams.ToArray(), "");
        return tmpStr;
    }

    /// <summary>
    /// 取得擁有該系統的群組ID
    /// </summary>
    public static string SplitGroupName(string userSysKind, string userGroup, string sysKind)
    {
        // userSysKind and userGroup are parallel comma lists, and the group at the position of
        // sysKind in the first list is returned. For "a,b", "g1,g2" and "b" the loop stops at j =
        // 1 and returns "g2"; with no match, userGroup comes back whole.
        string rGroupName = userGroup;

        for (int j = 0; j < userSysKind.Trim().Split(',').Length; j++)
        {
            // Items are compared untrimmed, so a list written as "a, b" holds " b", which does not
            // equal "b"; a userGroup with fewer items than the matching position throws
            // IndexOutOfRangeException.
            if (userSysKind.Trim().Split(',')[j] == sysKind)
            {
                rGroupName = userGroup.Trim().Split(',')[j];
                break;
            }
        }
        return rGroupName;
    }

    /// <summary>
    /// 取得UserID附件
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="sysKind"></param>
    /// <returns></returns>
    public static string GetAttachID(string userId, string sysKind)
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DBParams dbParams = new DBParams();
        string Sql = "";
        Sql += " select ";
        Sql += " UA_ATTACHID ";
        Sql += " from SYS_USERATTACH ";
        Sql += " where UA_SYSTYPE=?";
        Sql += " and UA_ID=?";

        dbParams.Add(new DBParam("@UA_SYSTYPE", sysKind));
        dbParams.Add(new DBParam("@UA_ID", userId));
        // Looks up UA_ATTACHID by system type and id, with "" passed as QueryFld's default value.
        return db.QueryFld<string>(Sql, dbParams.ToArray(), "");
    }

    /// <summary>
    /// 取得身分證字號
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static string GetRocId(string userId)
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        string Sql = "";
        string sReturn;

        Sql += " select ";
        Sql += " UPF_ROCID";
        Sql += " from SYS_USERPROFILE ";
        Sql += " where UPF_USERID=?";

        DBParams dbparam = new DBParams();               
        dbparam.Add(new DBParam("@UPF_USERID", userId));
        // UPF_ROCID is stored AES-encoded with ProjSettings.SystemEncryptkey, the same key
        // CreateNewID uses when writing it, so the value is decoded before it is returned.
        sReturn = BaseClass.Text.Encryption.AESDecode(db.QueryFld<string>(Sql, dbparam.ToArray(), ""),ProjSettings.SystemEncryptkey );
        return sReturn;
    }
    

    /// <summary>
    /// 取得User屬性
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public static string GetUserAttr(string userId, string sAttr)
    {
        string sReturn = "";
        DataRow dr = null;

        DBParams dbParams;
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        string Sql = "";

        Sql += " select ";
        // Only the columns listed in this select can be requested through sAttr; any other name
        // makes dr[sAttr] throw ArgumentException, which the catch logs, leaving the result "".
        Sql += " UB_USERID, UB_PWD, UB_NAME, UB_DEPT, UB_SYSTYPE, ";
        Sql += " UB_GROUP, UB_BASETYPE, UB_STARTDATE, UB_ENDDATE, UB_NOTE, ";
        Sql += " UB_THEME, UB_APPSETTING,";
        Sql += " UPF_USERID, UPF_GENDER, UPF_BIRTH, UPF_CPHONE, UPF_PHONE,";
        Sql += " UPF_AREACODE, UPF_ADDR, UPF_EMAIL1,UPF_EMAIL2, UPF_COUNTRY, ";
        Sql += " UPF_TEACHERTYPE,UPF_EDUCATION";
        Sql += " from SYS_USERBASE ";
        Sql += " left join SYS_USERPROFILE  on UPF_USERID=UB_USERID";
        Sql += " where UB_USERID=?";

        dbParams = new DBParams();
        dbParams.Add(new DBParam("@UB_USERID", userId));
        try
        {
            // A Query failure with a recorded exception is rethrown so the single catch below logs
            // it; on any failure the method returns "".
            if (!db.Query(ref dr, Sql, dbParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }
            else
            {
                sReturn = dr[sAttr].ToString();
            }
        }
        catch (Exception ex)
        {
            ProjSettings.WriteErrorLog(ex);
        }

        return sReturn;
    }

    /// <summary>
    /// 產生UserID
    /// </summary>
    /// <param name="rocId"></param>
    /// <returns></returns>
    public static string GetNewID(string rocId)
    {
        string newID = "";


        if (newID == "")
        {
            DBParams dbParams;
            DB db;
            string sSql;

            string retUserId;
            // The id prefix is the first character of rocId plus its four characters at offsets 6
            // to 9, so rocId needs at least 10 characters or Substring throws
            // ArgumentOutOfRangeException.
            retUserId = rocId.Substring(0, 1) + rocId.Substring(6, 4);
            db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            sSql = "";
            // Takes the highest two-character suffix already used after this 5-character prefix
            // (SQL substring is 1-based, so positions 6 and 7), adds one and left-pads to two
            // digits. For prefix K1357 with K135701 and K135702 present, max is 2, so the suffix
            // is "03" and the id K135703; with none, max is NULL, isnull gives 0 and the suffix is
            // "01". At 99 the sum is 100 and right() keeps "00".
            sSql += " select right('00' + CAST((isnull((max(substring(UB_USERID,6,2))),0)+1) as varchar), 2) ";
            sSql += " from SYS_USERBASE ";
            sSql += " where UB_USERID like ?";
            dbParams = new DBParams();
            // The LIKE pattern is the prefix followed by two '_' wildcards, each matching exactly
            // one character, so only 7-character ids with this prefix are considered.
            dbParams.Add(new DBParam("@UB_USERID", retUserId + "__"));
            // "01" is passed as QueryFld's default value for the suffix.
            retUserId += db.QueryFld<string>(sSql, dbParams.ToArray(), "01");
            newID = retUserId;
        }
        return newID;
    }

    /// <summary>
    /// 產生UserID
    /// </summary>
    /// <param name="rocId"></param>
    /// <param name="lstParam">傳入資料</param>
    /// <returns></returns>
    public static string CreateNewID(string rocId, Dictionary<string, string> lstParam)
    {
        string newID = "";
        DataTable dt;
        DBParams dbParams;
        DB db;
        string sSql;

        if (newID == "")
        {
            //先撈取現在有沒有身分證字號
            db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            // First lookup: staff accounts whose profile holds this rocId and whose start-to-end
            // window includes today.
            sSql = "";
            sSql += " select ";
            sSql += " UB_USERID,UB_BASETYPE";
            sSql += " from SYS_USERBASE ";
            sSql += " left join SYS_USERPROFILE  on UPF_USERID=UB_USERID";
            sSql += " where UPF_ROCID =?";
            sSql += " and UB_SYSTYPE =?";
            sSql += " and (UB_STARTDATE<= ? and UB_ENDDATE >= ?)";//啟始時間要在現在的時間後，結束時間要在現在的時間之前
            dt = new DataTable();
            dbParams = new DBParams();
            // rocId is compared in its AES-encoded form, so a match needs AESEncode to give the
            // same output for the same input and key; the insert below writes the same encoding.
            dbParams.Add(new DBParam("@UPF_ROCID", BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey)));//雜湊
            dbParams.Add(new DBParam("@UB_SYSTYPE", "staff"));
            // Today's date from GetCurrentRocDate is compared as an integer against UB_STARTDATE
            // and UB_ENDDATE; the two parameters fill the start and end markers in that order.
            dbParams.Add(new DBParam("@UB_STARTDATE", Convert.ToInt32(BaseClass.Date.GetCurrentRocDate())));
            dbParams.Add(new DBParam("@UB_ENDDATE", Convert.ToInt32(BaseClass.Date.GetCurrentRocDate())));
            if (db.Query(ref dt, sSql, dbParams.ToArray()))
            {
                // newID ends as the last row's id, unless a row with UB_BASETYPE "passistant" is
                // met first, which stops the loop with that row's id.
                foreach (DataRow dr in dt.Rows)
                {
                    newID = dr["UB_USERID"].ToString();
                    if (dr["UB_BASETYPE"].ToString() == "passistant")
                    {
                        break;
                    }
                }
            }
            //如果有則把結束時間延長
            sSql = "";
            // Second lookup, run whatever the first one found: any account with this rocId and
            // base type "passistant", with no system type or date filter; dt is reused as the
            // target table.
            sSql += " select ";
            sSql += " UB_USERID,UB_BASETYPE";
            sSql += " from SYS_USERBASE ";
            sSql += " left join SYS_USERPROFILE  on UPF_USERID=UB_USERID";
            sSql += " where UPF_ROCID =?";
            sSql += " and UB_BASETYPE =?";
            dbParams = new DBParams();
            dbParams.Add(new DBParam("@UPF_ROCID", BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey)));//雜湊
            dbParams.Add(new DBParam("@UB_BASETYPE", "passistant"));
            if (db.Query(ref dt, sSql, dbParams.ToArray()))
            {
                // The first row's id replaces whatever the first lookup chose, and that account's
                // dates are set from lstParam, which then must hold "@UB_STARTDATE" and
                // "@UB_ENDDATE" or the indexer throws KeyNotFoundException.
                newID = dt.Rows[0]["UB_USERID"].ToString();
                sSql = "";
                sSql += " update SYS_USERBASE set ";
                sSql += " UB_STARTDATE = ?, UB_ENDDATE = ?, UB_UPDDATE = ?, UB_UPDUSER = ? ";
                sSql += " where UB_USERID=? ";
                dbParams = new DBParams();
                dbParams.Add(new DBParam("@UB_STARTDATE", lstParam["@UB_STARTDATE"]));
                dbParams.Add(new DBParam("@UB_ENDDATE", lstParam["@UB_ENDDATE"]));
                // Formatting Now to seconds and parsing it back drops the sub-second part of the
                // timestamp; the same pattern is used for every update date in this class.
                dbParams.Add(new DBParam("@UB_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                dbParams.Add(new DBParam("@UR_UPDUSER", UserInfo.GetCurrent().login_UserId));
                dbParams.Add(new DBParam("@UB_USERID", newID));
                // A failed update with a recorded exception is thrown to the caller, since this
                // method has no catch.
                if (!db.ExecuteSQL(sSql, dbParams.ToArray()))
                {
                    if (db.Exception != null)
                    {
                        throw new Exception(db.Exception.Message);
                    }
                }
            }
        }
        // A new account is created only when neither lookup produced an id.
        if (newID == "")
        {
            //產生新的代號
            DBParams dbParams2;
            DB db2;
            string Sql2;

            string retUserId;
            // Same derivation as GetNewID: the 5-character prefix from rocId plus the next free
            // two-digit suffix.
            retUserId = rocId.Substring(0, 1) + rocId.Substring(6, 4);
            db2 = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            Sql2 = "";
            Sql2 += " select right('00' + CAST((isnull((max(substring(UB_USERID,6,2))),0)+1) as varchar), 2) ";
            Sql2 += " from SYS_USERBASE ";
            Sql2 += " where UB_USERID like ?";
            dbParams2 = new DBParams();
            dbParams2.Add(new DBParam("@UB_USERID", retUserId + "__"));
            retUserId += db2.QueryFld<string>(Sql2, dbParams2.ToArray(), "01");

            //建立帳號
            db2 = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            dbParams2 = new DBParams();
            Sql2 = "";
            // Both inserts go in one SQL batch separated by ';' with a single parameter list: 14
            // SYS_USERBASE values first, then 21 SYS_USERPROFILE values, matching the marker
            // order.
            Sql2 += " insert into SYS_USERBASE ( ";
            Sql2 += " UB_USERID, UB_PWD, UB_NAME, UB_DEPT, UB_SYSTYPE, ";
            Sql2 += " UB_GROUP, UB_BASETYPE, UB_STARTDATE, UB_ENDDATE, UB_NOTE, ";
            Sql2 += " UB_THEME, UB_APPSETTING, UB_UPDDATE, UB_UPDUSER ";
            Sql2 += " ) values (";
            Sql2 += " ?,?,?,?,?,";
            Sql2 += " ?,?,?,?,?,";
            Sql2 += " ?,?,?,?";
            Sql2 += " );";
            dbParams2.Add(new DBParam("@UB_USERID", retUserId));
            // The password is set to the AES-encoded rocId, the same value stored in UPF_ROCID
            // below.
            dbParams2.Add(new DBParam("@UB_PWD", BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey)));//雜湊
            dbParams2.Add(new DBParam("@UB_NAME", ""));
            dbParams2.Add(new DBParam("@UB_DEPT", ""));
            dbParams2.Add(new DBParam("@UB_SYSTYPE", "staff"));
            dbParams2.Add(new DBParam("@UB_GROUP", ""));
            dbParams2.Add(new DBParam("@UB_BASETYPE", ""));
            // Start and end dates default to "" and can be supplied through lstParam by the
            // override loop below.
            dbParams2.Add(new DBParam("@UB_STARTDATE", ""));
            dbParams2.Add(new DBParam("@UB_ENDDATE", ""));
            dbParams2.Add(new DBParam("@UB_NOTE", "UserInfo自動產生帳號" + DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
            dbParams2.Add(new DBParam("@UB_THEME", ""));
            dbParams2.Add(new DBParam("@UB_APPSETTING", ""));
            dbParams2.Add(new DBParam("@UB_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
            dbParams2.Add(new DBParam("@UR_UPDUSER", UserInfo.GetCurrent().login_UserId));
            Sql2 += " insert into SYS_USERPROFILE ( ";
            Sql2 += " UPF_USERID, UPF_ROCID, UPF_CARDNO, UPF_GENDER, UPF_BIRTH, ";
            Sql2 += " UPF_CPHONE, UPF_PHONE, UPF_HOMECODE, UPF_HOMEADDR, UPF_MAILCODE, ";
            Sql2 += " UPF_MAILADDR, UPF_INNEREMAIL, UPF_COMMONEMAIL, UPF_BANKCODE, UPF_BANKBRANCH, ";
            Sql2 += " UPF_BANKACTNAME, UPF_BANKACTNO, UPF_COUNTRY, UPF_ENGNAME, UPF_UPDDATE, ";
            Sql2 += " UPF_UPDUSER ";
            Sql2 += " ) values (";
            Sql2 += " ?,?,?,?,?,";
            Sql2 += " ?,?,?,?,?,";
            Sql2 += " ?,?,?,?,?,";
            Sql2 += " ?,?,?,?,?,";
            Sql2 += " ?";
            Sql2 += " );";
            dbParams2.Add(new DBParam("@UPF_USERID", retUserId));
            dbParams2.Add(new DBParam("@UPF_ROCID", BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey)));
            dbParams2.Add(new DBParam("@UPF_CARDNO", ""));
            // UPF_GENDER is "0" when the second character of rocId is "2" and "1" for any other
            // character.
            dbParams2.Add(new DBParam("@UPF_GENDER", (rocId.Substring(1, 1) == "2" ? "0" : "1")));
            dbParams2.Add(new DBParam("@UPF_BIRTH", ""));
            dbParams2.Add(new DBParam("@UPF_CPHONE", ""));
            dbParams2.Add(new DBParam("@UPF_PHONE", ""));
            dbParams2.Add(new DBParam("@UPF_HOMECODE", ""));
            dbParams2.Add(new DBParam("@UPF_HOMEADDR", ""));
            dbParams2.Add(new DBParam("@UPF_MAILCODE", ""));
            dbParams2.Add(new DBParam("@UPF_MAILADDR", ""));
            dbParams2.Add(new DBParam("@UPF_INNEREMAIL", ""));
            dbParams2.Add(new DBParam("@UPF_COMMONEMAIL", ""));
            dbParams2.Add(new DBParam("@UPF_BANKCODE", ""));
            dbParams2.Add(new DBParam("@UPF_BANKBRANCH", ""));
            dbParams2.Add(new DBParam("@UPF_BANKACTNAME", ""));
            dbParams2.Add(new DBParam("@UPF_BANKACTNO", ""));
            dbParams2.Add(new DBParam("@UPF_COUNTRY", ""));
            dbParams2.Add(new DBParam("@UPF_ENGNAME", ""));
            dbParams2.Add(new DBParam("@UPF_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
            dbParams2.Add(new DBParam("@UPF_UPDUSER", UserInfo.GetCurrent().login_UserId));
            // Any parameter whose Name equals a key in lstParam takes that key's value, so keys
            // must carry the '@' prefix and match the names exactly as written here; unmatched
            // keys are ignored, and only Value changes, so each parameter keeps its position.
            foreach (DBParam dbParam in dbParams2)
            {
                foreach (var item in lstParam)
                {
                    if (dbParam.Name == item.Key)
                    {
                        dbParam.Value = item.Value.ToString();
                    }
                }
            }
            // newID stays "" when the batch fails, and that empty string is what the caller
            // receives.
            if (db2.ExecuteSQL(Sql2, dbParams2.ToArray()))
            {
                newID = retUserId;
            }
        }
        return newID;
    }

    /// <summary>
    /// 關帳號
    /// </summary>
    /// <param name="userId">帳號</param>
    public static void CloseID(string userId)
    {
        DBParams dbParams;
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        string Sql = "";
        Sql += " update SYS_USERBASE ";
        Sql += " set UB_ENDDATE=?,UB_UPDDATE=?,UB_UPDUSER=? ";
        Sql += " where UB_USERID= ?";

        dbParams = new DBParams();
        // With the end date set one day before today, a window test like CreateNewID's first
        // lookup, which needs UB_ENDDATE on or after today, no longer matches the account.
        dbParams.Add(new DBParam("@UB_ENDDATE", BaseClass.Date.GetAddDays(BaseClass.Date.GetCurrentRocDate(), -1)));
        dbParams.Add(new DBParam("@UB_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
        dbParams.Add(new DBParam("@UB_UPDUSER", UserInfo.GetCurrent().login_UserId));
        dbParams.Add(new DBParam("@UB_USERID", userId));
        db.ExecuteSQL(Sql, dbParams.ToArray());
    }

    /// <summary>
    /// 作法：1先把所選的程式以及它的父程式抓出來（防呆）末端程式編號,...,中間程式編號,...,根程式編號,..
    ///　　    2.在把之前舊的先暫時刪除
    ///     3再以所選的程式以及它的父程式新增（防呆）
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="ProgramIds"></param>
    /// <param name="sSysKind"></param>
    public static void CreateAuthority(string userId, string ProgramIds, string sSysKind)
    {
        DBParams dbParams;
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DataTable dt = new DataTable();
        try
        {
            // An empty list returns before any query or transaction is started.
            if (ProgramIds == "")
            {
                return;
            }
            string Sql;
            //1先把所選的程式以及它的父程式抓出來
            string splitProgramIds = "";
            // Each selected id is expanded to itself plus its parent chain; ids shared by several
            // chains appear more than once in the growing list.
            foreach (string ProgramId in ProgramIds.Split(','))
            {
                splitProgramIds = GetRecursiveToParent(ProgramId, sSysKind, splitProgramIds);
            }
            //2.之前的程式編號全部刪除
            Sql = "";
            // Keeps only ids that exist in SYS_PGM for this system, with duplicates removed by
            // distinct; if the query fails, the expanded list from the previous step is used
            // unchanged.
            Sql += " select ";
            Sql += " distinct(PGM_ID) as PGM_ID";
            Sql += " from SYS_PGM ";
            Sql += " where PGM_SYSTYPE=? ";
            dbParams = new DBParams();
            dbParams.Add(new DBParam("@PGM_SYSTYPE", sSysKind));
            Sql += " and PGM_ID in (" + InPlaceholders(splitProgramIds, dbParams, "@PGM_ID") + ")";
            dt = new DataTable();
            if (db.Query(ref dt, Sql, dbParams.ToArray()))
            {
                //2再以所選的程式以及它的父程式新增（防呆）
                splitProgramIds = "";
                foreach (DataRow dr in dt.Rows)
                {
                    // Each id is prepended, so the rebuilt list is in reverse row order, which the
                    // delete and inserts below do not depend on.
                    splitProgramIds = dr["PGM_ID"].ToString() + (splitProgramIds == "" ? "" : "," + splitProgramIds);
                }
            }
            // The delete and the inserts run between BeginTrans and CommitTrans, and the catch
            // below rolls back, so a failure part-way leaves the earlier rows in place.
            db.BeginTrans();
            Sql = "";
            // Only rows for the programs being granted are removed first, so reinserting them
            // cannot duplicate existing grants, and the grantee's other programs stay as they
            // were.
            Sql += " delete from SYS_PGMGRP ";
            Sql += " where PG_SYSTYPE=? ";
            dbParams = new DBParams();
            dbParams.Add(new DBParam("@PG_SYSTYPE", sSysKind));
            // InPlaceholders is called between adding the system type and the grantee id, matching
            // where its markers sit in the SQL.
            Sql += " and PG_PGMID in (" + InPlaceholders(splitProgramIds, dbParams, "@PG_PGMID") + ")";
            Sql += " and PG_GRPID=? ";
            // The userId argument is both matched and stored as PG_GRPID.
            dbParams.Add(new DBParam("@PG_GRPID", userId));
            if (!db.ExecuteSQL(Sql, dbParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }
            Sql = "";
            Sql += " insert into SYS_PGMGRP ( ";
            Sql += " PG_SYSTYPE, PG_PGMID, PG_GRPID, PG_UPDDATE, PG_UPDUSER ";
            Sql += " ) values (";
            Sql += " ?,?,?,?,?";
            Sql += " ) ";
            foreach (string ProgramId in splitProgramIds.Split(','))
            {
                // Blank items from an empty list are skipped.
                if (ProgramId != "")
                {
                    dbParams = new DBParams();
                    dbParams.Add(new DBParam("@PG_SYSTYPE", sSysKind));
                    dbParams.Add(new DBParam("@PG_PGMID", ProgramId));
                    dbParams.Add(new DBParam("@PG_GRPID", userId));
                    dbParams.Add(new DBParam("@PG_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                    dbParams.Add(new DBParam("@PG_UPDUSER", UserInfo.GetCurrent().login_UserId));
                    if (!db.ExecuteSQL(Sql, dbParams.ToArray()))
                    {
                        if (db.Exception != null)
                        {
                            throw new Exception(db.Exception.Message);
                        }
                    }
                }
            }
            db.CommitTrans();
        }
        catch (Exception ex)
        {
            ProjSettings.WriteErrorLog(ex);
            // Errors are logged, rolled back and rethrown, so callers can tell success from
            // failure.
            db.RollbackTrans();
            throw;
        }
    }

    /// <summary>
    /// 作法：1先把所選的程式以及它的父程式抓出來（防呆）末端程式編號,...,中間程式編號,...,根程式編號,..
    ///　　    2.之前的程式編號取交集
    ///     3.再以交集的程式以及它的父程式新增（防呆）
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="ProgramIds"></param>
    /// <param name="sSysKind"></param>
    public static void DeleteAuthority(string userId, string ProgramIds, string sSysKind)
    {
        DBParams dbParams;
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DataTable dt = new DataTable();
        try
        {
            if (ProgramIds == "")
            {
                return;
            }
            string Sql;
            string splitProgramIds = "";
            //1先把所選的程式以及它的父程式抓出來
            foreach (string ProgramId in ProgramIds.Split(','))
            {
                // The programs to remove are expanded with their ancestors; selecting L whose
                // parent is M under root R gives "R,M,L".
                splitProgramIds = GetRecursiveToParent(ProgramId, sSysKind, splitProgramIds);
            }
            //2.之前的程式編號取交集
            Sql = "";
            // Finds the grantee's current programs outside that expanded set, which are the ones
            // to keep. Continuing the example, with grants R, M, L and K (parent R), only K
            // remains.
            Sql += " select ";
            Sql += " distinct(PG_PGMID) as PG_PGMID";
            Sql += " from SYS_PGMGRP ";
            Sql += " where PG_SYSTYPE=? ";
            Sql += " and PG_GRPID=? ";
            dbParams = new DBParams();
            dbParams.Add(new DBParam("@PG_SYSTYPE", sSysKind));
            dbParams.Add(new DBParam("@PG_GRPID", userId));
            Sql += " and PG_PGMID not in (" + InPlaceholders(splitProgramIds, dbParams, "@PG_PGMID") + ")";
            dt = new DataTable();
            if (db.Query(ref dt, Sql, dbParams.ToArray()))
            {
                splitProgramIds = "";
                foreach (DataRow dr in dt.Rows)
                {
                    splitProgramIds = dr["PG_PGMID"].ToString() + (splitProgramIds == "" ? "" : "," + splitProgramIds);
                }
                string retProgramIds = splitProgramIds;
                //2.之前的程式編號全部刪除
                splitProgramIds = "";
                // The kept programs are expanded again with their ancestors so shared parents
                // survive: K gives "R,K", so R is restored although it was in the removal set.
                foreach (string ProgramId in retProgramIds.Split(','))
                {
                    splitProgramIds = GetRecursiveToParent(ProgramId, sSysKind, splitProgramIds);
                }
                Sql = "";
                // As in CreateAuthority, only ids present in SYS_PGM are kept, without duplicates.
                Sql += " select ";
                Sql += " distinct(PGM_ID) as PGM_ID";
                Sql += " from SYS_PGM ";
                Sql += " where PGM_SYSTYPE=? ";
                dbParams = new DBParams();
                dbParams.Add(new DBParam("@PGM_SYSTYPE", sSysKind));
                Sql += " and PGM_ID in (" + InPlaceholders(splitProgramIds, dbParams, "@PGM_ID") + ")";
                dt = new DataTable();
                if (db.Query(ref dt, Sql, dbParams.ToArray()))
                {
                    splitProgramIds = "";
                    foreach (DataRow dr in dt.Rows)
                    {
                        splitProgramIds = dr["PGM_ID"].ToString() + (splitProgramIds == "" ? "" : "," + splitProgramIds);
                    }
                }
            }
            else
            {
                // If the lookup of current grants fails, the list is emptied, so the steps below
                // delete all of the grantee's rows and insert none.
                splitProgramIds = "";
            }
            db.BeginTrans();
            Sql = "";
            // Every row for this grantee and system is deleted, then only the kept set is
            // reinserted; when nothing is kept, the grantee ends with no programs.
            Sql += " delete from SYS_PGMGRP ";
            Sql += " where PG_SYSTYPE=? ";
            Sql += " and PG_GRPID=? ";
            dbParams = new DBParams();
            dbParams.Add(new DBParam("@PG_SYSTYPE", sSysKind));
            dbParams.Add(new DBParam("@PG_GRPID", userId));
            if (!db.ExecuteSQL(Sql, dbParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }
            Sql = "";
            Sql += " insert into SYS_PGMGRP ( ";
            Sql += " PG_SYSTYPE, PG_PGMID, PG_GRPID, PG_UPDDATE, PG_UPDUSER ";
            Sql += " ) values (";
            Sql += " ?,?,?,?,?";
            Sql += " ) ";
            foreach (string ProgramId in splitProgramIds.Split(','))
            {
                if (ProgramId != "")
                {
                    dbParams = new DBParams();
                    dbParams.Add(new DBParam("@PG_SYSTYPE", sSysKind));
                    dbParams.Add(new DBParam("@PG_PGMID", ProgramId));
                    dbParams.Add(new DBParam("@PG_GRPID", userId));
                    dbParams.Add(new DBParam("@PG_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                    dbParams.Add(new DBParam("@PG_UPDUSER", UserInfo.GetCurrent().login_UserId));
                    if (!db.ExecuteSQL(Sql, dbParams.ToArray()))
                    {
                        if (db.Exception != null)
                        {
                            throw new Exception(db.Exception.Message);
                        }
                    }
                }
            }
            db.CommitTrans();
        }
        catch (Exception ex)
        {
            ProjSettings.WriteErrorLog(ex);
            db.RollbackTrans();
            throw;
        }
    }

    /// <summary>
    /// Appends one parameter per comma item under the same name and returns the matching marker
    /// text; for "A,B,C" it adds three parameters and returns "?,?,?". An empty string still yields
    /// one "?" bound to "", so the IN list is never empty. The call must come at the point in the
    /// SQL where the markers go, since binding is by position.
    /// </summary>
    private static string InPlaceholders(string ids, DBParams dbParams, string paramName)
    {
        List<string> marks = new List<string>();
        foreach (string id in ids.Split(','))
        {
            marks.Add("?");
            dbParams.Add(new DBParam(paramName, id));
        }
        return string.Join(",", marks.ToArray());
    }

    /// <summary>
    /// Looks up ProgramId in SYS_PGM, prepends it to the accumulated list and recurses on its
    /// non-blank parent, so ancestors end up in front. From "" with leaf L, parent M and root R the
    /// result is "R,M,L"; a following call for P2 under R gives "R,P2,R,M,L". An id with no SYS_PGM
    /// row adds nothing, and neither do its ancestors.
    /// </summary>
    private static string GetRecursiveToParent(string ProgramId, string sSysKind, string splitProgramIds)
    {
        DataTable dt = new DataTable();
        DBParams dbParams;
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        string Sql = "";
        Sql += " select ";
        Sql += " PGM_ID,PGM_PARENT";
        Sql += " from SYS_PGM ";
        Sql += " where PGM_SYSTYPE=?";
        Sql += " and PGM_ID=?";
        dbParams = new DBParams();
        dbParams.Add(new DBParam("@PGM_SYSTYPE", sSysKind));
        dbParams.Add(new DBParam("@PGM_ID", ProgramId));
        if (db.Query(ref dt, Sql, dbParams.ToArray()))
        {
            foreach (DataRow dr in dt.Rows)
            {
                splitProgramIds = ProgramId + (splitProgramIds == "" ? "" : "," + splitProgramIds);
                // Parent ids are trimmed before the blank test and before the recursive lookup.
                if (dr["PGM_PARENT"].ToString().Trim() != "")
                {
                    splitProgramIds = GetRecursiveToParent(dr["PGM_PARENT"].ToString().Trim(), sSysKind, splitProgramIds);
                }
            }
        }
        return splitProgramIds;
    }

    /// <summary>
    /// Each call counts one visit: it first closes sessions that have timed out, then rewrites
    /// today's SYS_COUNT row with updated totals.
    /// </summary>
    public static void WriteLog()//使用者瀏覽統計紀錄
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DBParams dbParams = new DBParams();
        DataRow drLogOut = null;
        DataTable dtLogout = new DataTable();
        string Sql = "";

        //把time out的人清掉
        Sql = "";
        Sql += " select distinct ";
        Sql += " LOG_USERID";
        Sql += " from SYS_LOG";
        Sql += " where LOG_END is null";
        // Open log rows whose start plus ProjSettings.TimeOut minutes is already past are treated
        // as timed out; distinct lists each such user once.
        Sql += " and dateadd(minute, ?, LOG_START)<getdate()";
        Sql += " and LOG_SYSTYPE=?";
        dbParams = new DBParams();
        dbParams.Add(new DBParam("@LOG_TIMEOUT", ProjSettings.TimeOut));
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        if (db.Query(ref dtLogout, Sql, dbParams.ToArray()))
        {
            foreach (DataRow dr in dtLogout.Rows)
            {
                // With "kick", DoStatistics closes the user's rows at start plus timeout, folds
                // them into the counters and deletes them.
                DoStatistics(dr["LOG_USERID"].ToString(), "kick");
            }
        }


        Sql = "";
        Sql += " select ";
        // Builds today's values: MAXONLINE is today's stored value or 1; TODAYTOTAL is today's
        // count plus one; TOTAL is the running total from the latest SYS_COUNT row on or before
        // today plus one; ONLINE counts SYS_LOG rows still open. With no row yet today and
        // yesterday's total 500, TOTAL becomes 501 and TODAYTOTAL 1.
        Sql += " isnull((select COUNT_MAXONLINE from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE = ?),1) as MAXONLINE,";
        Sql += " isnull((select COUNT_TODAYTOTAL from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE = ?),0)+1 as TODAYTOTAL,";
        Sql += " isnull((select COUNT_TOTAL from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE=( select min(COUNT_DATE) from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE in (select max(COUNT_DATE) from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE <= ? ))),0)+1 as TOTAL,";
        Sql += " isnull((select count(LOG_USERID) from SYS_LOG where LOG_SYSTYPE=? and LOG_END is null),0) as ONLINE";
        dbParams = new DBParams();
        // Nine parameters for nine markers in marker order: system type and date for each of the
        // first two subqueries, then system type three times and the date for the total, then
        // system type for the online count.
        dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
        dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
        dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        drLogOut = null;
        if (db.Query(ref drLogOut, Sql, dbParams.ToArray()))
        {
            Sql = "";
            // Delete and insert run as one batch, replacing today's row for this system with the
            // new values.
            Sql += " delete from SYS_COUNT ";
            Sql += " where COUNT_SYSTYPE=? ";
            Sql += " and COUNT_DATE=? ;";
            dbParams = new DBParams();
            dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            dbParams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
            Sql += " insert into SYS_COUNT ( ";
            Sql += " COUNT_SYSTYPE,COUNT_DATE,COUNT_MAXONLINE,  COUNT_TODAYTOTAL, COUNT_TOTAL,COUNT_ONLINE ";
            Sql += " ) values (";
            Sql += " ?,?,?,?,?,?";
            Sql += " )";
            dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            dbParams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
            dbParams.Add(new DBParam("@COUNT_MAXONLINE", drLogOut["MAXONLINE"].ToString()));
            dbParams.Add(new DBParam("@COUNT_TODAYTOTAL", drLogOut["TODAYTOTAL"].ToString()));
            dbParams.Add(new DBParam("@COUNT_TOTAL", drLogOut["TOTAL"].ToString()));
            dbParams.Add(new DBParam("@COUNT_ONLINE", drLogOut["ONLINE"].ToString()));
            db.ExecuteSQL(Sql, dbParams.ToArray(), true);
        }
    }
    /// <param name="type">Logout,visit</param>
    public static void DoStatistics(string userId, string type)
    {//使用者瀏覽統計紀錄
        // Closes the user's open log rows, adds them to the per-user and per-page counters,
        // deletes them, and refreshes today's online figures; the counters are computed from the
        // same SYS_LOG rows the delete later removes, so the steps must stay in this order.
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DBParams dbParams = new DBParams();
        DataTable dt = new DataTable();
        DataRow drLogOut = null;
        string Sql = "";
        Sql = "";
        Sql += " update SYS_LOG set ";
        // A kick ends the row at its start plus the timeout rather than now, so counted visit time
        // stops at the timeout; any other type ends it at the current time. The timeout parameter
        // is added first because its marker sits in the SET clause, before the WHERE.
        if (type == "kick")
        {
            Sql += " LOG_END=dateadd(minute, ?, LOG_START)";
            dbParams.Add(new DBParam("@LOG_TIMEOUT", ProjSettings.TimeOut));
        }
        else
        {
            Sql += " LOG_END=getdate()";
        }
        Sql += " where LOG_SYSTYPE=?";
        Sql += " and LOG_USERID=?";
        Sql += " and LOG_END is null";
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@LOG_USERID", userId));
        db.ExecuteSQL(Sql, dbParams.ToArray(), true);
        Sql = "";
        Sql += " select  ";
        // VISIT adds one to the stored visit count; PAGE adds the number of this user's log rows;
        // VISITTIME adds the minutes from the earliest LOG_START to the latest LOG_END. With no
        // log rows the datediff is NULL, and so is VISITTIME, since NULL plus a number is NULL.
        Sql += " isnull((select CU_VISIT from SYS_COUNTUSER where CU_SYSTYPE=? and CU_USERID=?),0)+1 as VISIT,";
        Sql += " isnull((select CU_PAGE from SYS_COUNTUSER where CU_SYSTYPE=? and CU_USERID=?),0)+(select COUNT(*) from SYS_LOG where LOG_SYSTYPE=? and LOG_USERID=?) as PAGE,";
        Sql += " isnull((select CU_VISITTIME from SYS_COUNTUSER where CU_SYSTYPE=? and CU_USERID=?),0)+(SELECT datediff( minute,(select MIN(LOG_START) from SYS_LOG where LOG_SYSTYPE=? and LOG_USERID=?),(select MAX(LOG_END) from SYS_LOG where LOG_SYSTYPE=? and LOG_USERID=?)))as VISITTIME";
        dbParams = new DBParams();
        // Twelve parameters in marker order: system type and user id for each of the six
        // subqueries.
        dbParams.Add(new DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@CU_USERID", userId));
        dbParams.Add(new DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@CU_USERID", userId));
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@LOG_USERID", userId));
        dbParams.Add(new DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@CU_USERID", userId));
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@LOG_USERID", userId));
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@LOG_USERID", userId));
        drLogOut = null;
        if (db.Query(ref drLogOut, Sql, dbParams.ToArray()))
        {
            Sql = "";
            // The user's counter row is replaced by delete-then-insert in one batch.
            Sql += " delete from SYS_COUNTUSER ";
            Sql += " where CU_SYSTYPE=? ";
            Sql += " and CU_USERID=? ;";
            dbParams = new DBParams();
            dbParams.Add(new DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
            dbParams.Add(new DBParam("@CU_USERID", userId));
            Sql += " insert into SYS_COUNTUSER ( ";
            Sql += " CU_SYSTYPE, CU_USERID, CU_VISIT, CU_PAGE, CU_VISITTIME, CU_UPDDATE, CU_UPDUSER ";
            Sql += " ) values (";
            Sql += " ?,?,?,?,?,?,?";
            Sql += " ) ";
            dbParams.Add(new DBParam("@CU_SYSTYPE", ProjSettings.SystemKind));
            dbParams.Add(new DBParam("@CU_USERID", userId));
            dbParams.Add(new DBParam("@CU_VISIT", drLogOut["VISIT"].ToString()));
            dbParams.Add(new DBParam("@CU_PAGE", drLogOut["PAGE"].ToString()));
            dbParams.Add(new DBParam("@CU_VISITTIME", drLogOut["VISITTIME"].ToString()));
            dbParams.Add(new DBParam("@CU_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
            // Counter rows are stamped with the fixed updater "admin" rather than the signed-in
            // user.
            dbParams.Add(new DBParam("@CU_UPDUSER", "admin"));
            db.ExecuteSQL(Sql, dbParams.ToArray(), true);
        }
        Sql = "";
        Sql += " select  ";
        Sql += " distinct(LOG_VISITPAGENO)as PAGENO,";
        // One row per page the user visited: the month's stored count for that page, keyed by
        // GetCurrentAdYM, plus the number of this user's log rows for it.
        Sql += " isnull((select CP_VISIT from SYS_COUNTPAGE C where C.CP_SYSTYPE=A.LOG_SYSTYPE and C.CP_YM=? and C.CP_PAGENO=A.LOG_VISITPAGENO),0)+(select count(LOG_VISITPAGENO) from SYS_LOG B where B.LOG_VISITPAGENO=A.LOG_VISITPAGENO and B.LOG_SYSTYPE=A.LOG_SYSTYPE and B.LOG_USERID=A.LOG_USERID GROUP BY LOG_VISITPAGENO ) as VISIT  ";
        Sql += " from SYS_LOG A ";
        Sql += " where LOG_SYSTYPE=?";
        Sql += " and LOG_USERID=?";
        Sql += " order by LOG_VISITPAGENO";
        dbParams = new DBParams();
        dbParams.Add(new DBParam("@CP_YM", BaseClass.Date.GetCurrentAdYM()));
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@LOG_USERID", userId));
        if (db.Query(ref dt, Sql, dbParams.ToArray()))
        {
            foreach (DataRow dr in dt.Rows)
            {
                // Each page's monthly row is replaced the same way as the user row.
                Sql = "";
                Sql += " delete from SYS_COUNTPAGE ";
                Sql += " where CP_SYSTYPE=? ";
                Sql += " and CP_YM=? ";
                Sql += " and CP_PAGENO=? ;";
                dbParams = new DBParams();
                dbParams.Add(new DBParam("@CP_SYSTYPE", ProjSettings.SystemKind));
                dbParams.Add(new DBParam("@CP_YM", BaseClass.Date.GetCurrentAdYM()));
                dbParams.Add(new DBParam("@CP_PAGENO", dr["PAGENO"].ToString()));
                Sql += " insert into SYS_COUNTPAGE ( ";
                Sql += " CP_SYSTYPE, CP_YM, CP_PAGENO, CP_VISIT, CP_UPDDATE, CP_UPDUSER ";
                Sql += " ) values (";
                Sql += " ?,?,?,?,?,?";
                Sql += " ) ";
                dbParams.Add(new DBParam("@CP_SYSTYPE", ProjSettings.SystemKind));
                dbParams.Add(new DBParam("@CP_YM", BaseClass.Date.GetCurrentAdYM()));
                dbParams.Add(new DBParam("@CP_PAGENO", dr["PAGENO"].ToString()));
                dbParams.Add(new DBParam("@CP_VISIT", dr["VISIT"].ToString()));
                dbParams.Add(new DBParam("@CP_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                dbParams.Add(new DBParam("@CP_UPDUSER", "admin"));
                db.ExecuteSQL(Sql, dbParams.ToArray(), true);
            }
        }
        Sql = "";
        // The user's log rows are removed only after they have been counted above; moving this
        // earlier would leave those counters nothing to add.
        Sql += " delete from SYS_LOG ";
        Sql += " where LOG_SYSTYPE=?";
        Sql += " and LOG_USERID=?";
        dbParams = new DBParams();
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@LOG_USERID", userId));
        db.ExecuteSQL(Sql, dbParams.ToArray(), true);
        Sql = "";

        // ONLINE is recounted after the delete, so this user's rows are no longer included.
        Sql += " select  ";
        Sql += " isnull((select COUNT_MAXONLINE from SYS_COUNT where COUNT_SYSTYPE=? and COUNT_DATE = ?),1) as MAXONLINE,";
        Sql += " isnull((select count(LOG_USERID) from SYS_LOG where LOG_SYSTYPE=? and LOG_END is null),0) as ONLINE";
        dbParams = new DBParams();
        dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
        dbParams.Add(new DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
        if (db.Query(ref drLogOut, Sql, dbParams.ToArray()))
        {
            // The update only changes an existing row for today; if WriteLog has not created one
            // yet, no row is affected.
            Sql = "";
            Sql += " update SYS_COUNT set";
            Sql += " COUNT_MAXONLINE=?,COUNT_ONLINE=? ";
            Sql += " where COUNT_SYSTYPE=? ";
            Sql += " and COUNT_DATE=? ";
            dbParams = new DBParams();
            // The stored peak only grows: with a stored MAXONLINE of 7 and ONLINE of 9 the new
            // peak is 9, and with ONLINE of 5 it stays 7.
            dbParams.Add(new DBParam("@COUNT_MAXONLINE", Convert.ToInt32(drLogOut["ONLINE"].ToString()) > Convert.ToInt32(drLogOut["MAXONLINE"].ToString()) ? Convert.ToInt32(drLogOut["ONLINE"].ToString()) : Convert.ToInt32(drLogOut["MAXONLINE"].ToString())));
            dbParams.Add(new DBParam("@COUNT_ONLINE", drLogOut["ONLINE"].ToString()));
            dbParams.Add(new DBParam("@COUNT_SYSTYPE", ProjSettings.SystemKind));
            dbParams.Add(new DBParam("@COUNT_DATE", BaseClass.Date.GetCurrentAdDate()));
            db.ExecuteSQL(Sql, dbParams.ToArray(), true);
        }
    }
}
