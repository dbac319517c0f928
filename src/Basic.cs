/*
 * Wraps the project database behind lookups and writes for a hospital surgery registry: doctor and
 * surgery lists for list controls, surgery ID resolution, the columns configured for each surgery,
 * generated export SQL, lists of verified tables, group rights, and doctor inserts, updates and
 * deletes. The class holds no fields. Each method that runs SQL creates its own DB from
 * ProjSettings, except the second synDoctor, which uses the caller's. ODBC settings go with
 * positional ? placeholders and SqlClient settings with named @ parameters. GetSurgerySql chains
 * the three-argument GetSurgeryID and the one-argument GetSurgeryColumns, and the two-argument
 * GetCompetence splits what the one-argument form returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using BaseClass.Data;
using System.Text;

/// <summary>
/// Basic 的摘要描述
/// </summary>
public class Basic
{
	public Basic()
	{
	}

    /// <summary>
    /// 搜尋該醫院的所有醫生
    /// </summary>
    /// <param name="strHosptialID"></param>
    /// <returns></returns>
    public DataTable GetDoctorList(string strHosptialID)
    {
        // This is an ODBC connection, so the ? placeholder below is bound by position, not by the
        // parameter's name.
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DataTable dtTemp = new DataTable();
        // Rows are shaped for a list control. value is the doctor ID, and text joins ID and name
        // with a dash, so ID D01 and name N give "D01-N". order numbers the rows 1, 2, 3 and so on
        // by doctor ID.
        string strQueryDoctor = @" 
        select 
        Doctor_ID as [value]
		, concat(Doctor_ID, '-', Doctor_Name) as [text]
		, ROW_NUMBER() over (order by Doctor_ID) as [order]
        from Doctor
        where Hospital_ID=?
        ";
        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@Hospital_ID", strHosptialID));
        // A failed query returns null instead of a table, so callers must check for null.
        if (!db.Query(ref dtTemp, strQueryDoctor, aParams.ToArray()))
            return null;
        return dtTemp;
    }

    /// <summary>
    /// 搜尋該醫院的所有手術
    /// </summary>
    /// <param name="strHosptialID"></param>
    /// <returns></returns>
    public DataTable GetSurgeryList(string strHosptialID)
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        DataTable dtTemp = new DataTable();
        // Uses the same value/text/order shape as GetDoctorList, but text is the surgery name
        // alone and order follows the name, not the ID.
        string strQuerySurgery = @" 
        select 
        SGY_SURGERYID as [value]
        , SGY_SURGERYNAME as [text]
        , ROW_NUMBER() over (order by SGY_SURGERYNAME) as [order]
        from BSC_SURGERY
        where SGY_HOSPITALID=?
        ";
        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@SGY_HOSPITALID", strHosptialID));
        if (!db.Query(ref dtTemp, strQuerySurgery, aParams.ToArray()))
            return null;
        return dtTemp;
    }
    
    /// <summary>
    /// Setting/Surgery
    /// </summary>
    /// <param name="strHospitalID">院內碼</param>
    /// <param name="strValue">手術編號或手術名稱</param>
    /// <returns>手術編號</returns>
    public string GetSurgeryID(string strHospitalID, string strValue)
    {
        string strReturn = "";
        DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem));
        StringBuilder sbSql = new StringBuilder();
        // strValue is compared with both the ID and the name inside the hospital, so a caller may
        // pass either. The same string is bound to both parameters.
        sbSql.Append(@"
            select SGY_SURGERYID from BSC_SURGERY
            where SGY_HOSPITALID=@SGY_HOSPITALID
            and (SGY_SURGERYID=@SGY_SURGERYID or SGY_SURGERYNAME=@SGY_SURGERYNAME)
            ");
        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@SGY_HOSPITALID", strHospitalID));
        aParams.Add(new DBParam("@SGY_SURGERYID", strValue));
        aParams.Add(new DBParam("@SGY_SURGERYNAME", strValue));
        // Reads the first column of the result as a string, with "" passed as the third argument.
        // If one surgery's ID and another's name both equal strValue, more than one row matches.
        strReturn = db.QueryFld<string>(sbSql.ToString(), aParams.ToArray(), "");
        return strReturn;
    }

    /// <summary>
    /// Setting/Seek_Medical_Advice
    /// </summary>
    /// <param name="strHospitalID">院內碼</param>
    /// <param name="strTransID">主鍵</param>
    /// <param name="strOperativeNo">主鍵</param>
    /// <returns>手術種類</returns>
    public string GetSurgeryID(string strHospitalID, string strTransID, string strOperativeNo)
    {
        string strReturn = "";
        DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem));
        StringBuilder sbSql = new StringBuilder();
        // Reads the surgery type stored on one treatment record, keyed by hospital, transaction
        // and operative number. GetSurgerySql uses this value to pick the columns it exports.
        sbSql.Append(@"
			select SM_SURGERYID from Seek_Medical_Advice_Record
			where Hospital_ID=@Hospital_ID
			and Trans_ID=@Trans_ID
			and SM_OPERATIVENO=@SM_OPERATIVENO
            ");
        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@Hospital_ID", strHospitalID));
        aParams.Add(new DBParam("@Trans_ID", strTransID));
        aParams.Add(new DBParam("@SM_OPERATIVENO", strOperativeNo));
        strReturn = db.QueryFld<string>(sbSql.ToString(), aParams.ToArray(), "");
        return strReturn;
    }

    /// <summary>
    /// BSC_SGYCP是各手術所勾選的欄位 
    /// 若沒有指定手術就傳回最基本的欄位 即strSurgeryID為""時
    /// </summary>
    /// <param name="strSurgeryID"></param>
    /// <returns></returns>
    public DataTable GetSurgeryColumns(string strSurgeryID)
    {        
        DataTable dt = new DataTable();
        DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem));
        try
        {
            // Only exactly "" selects the base list. In C#, null is not equal to "", so a null ID
            // goes to the filtered branch.
            if (strSurgeryID == "") //取得最基本欄位
            {
                StringBuilder sbSql = new StringBuilder();
                // Returns every SYS_COMPARISON row, ordered by group and then CP_ORDER. Groups are
                // compared case-insensitively: preoperative is 1, intraoperative 2, postoperative
                // 3. Any other group gets a NULL order, which SQL Server sorts ahead of 1.
                sbSql.Append(@"
                select 
                --SC_SURGERYID,
                CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME, CP_COLUMNISREF, CP_COLUMNREFCODE
                from (
	                select
	                case LOWER(CP_SURGERYGROUP)
	                when 'preoperative' then 1
	                when 'intraoperative' then 2
	                when 'postoperative' then 3
	                end as CP_GROUPORDER,
	                CP_ORDER,
	                --(select min(SGY_SURGERYID) from BSC_SURGERY) as SC_SURGERYID,
	                CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME, CP_COLUMNISREF, CP_COLUMNREFCODE
	                from SYS_COMPARISON
                ) C
                order by CP_GROUPORDER, CP_ORDER
                ");
                // Passing null sends no parameters. If the query fails with an exception, a new
                // Exception carrying only its message is thrown.
                if (!db.Query(ref dt, sbSql.ToString(), null))
                    if (db.Exception != null)
                        throw new Exception(db.Exception.Message);
            }
            else //取得該手術所勾選的欄位 
            {
                StringBuilder sbSql = new StringBuilder();
                // The join is written as a right join, but the WHERE test on SC_SURGERYID drops
                // comparison rows with no link to this surgery. Only the linked columns come back,
                // sorted like the base list, with SC_SURGERYID as an extra first column.
                sbSql.Append(@"
                select 
                SC_SURGERYID,
                CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME, CP_COLUMNISREF, CP_COLUMNREFCODE
                from (
	                select
	                case LOWER(CP_SURGERYGROUP)
	                when 'preoperative' then 1
	                when 'intraoperative' then 2
	                when 'postoperative' then 3
	                end as CP_GROUPORDER,
	                CP_ORDER,
	                SC_SURGERYID,
	                CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME, CP_COLUMNISREF, CP_COLUMNREFCODE
	                from BSC_SGYCP S right join SYS_COMPARISON C on C.CP_COMPARISONID=S.SC_COMPARISONID
	                where SC_SURGERYID=@SC_SURGERYID 
                ) C
                order by CP_GROUPORDER, CP_ORDER
                ");
                DBParams aParams = new DBParams();
                aParams.Add(new DBParam("@SC_SURGERYID", strSurgeryID));
                if (!db.Query(ref dt, sbSql.ToString(), aParams.ToArray()))
                    if (db.Exception != null)
                        throw new Exception(db.Exception.Message);
            }

        }
        catch (Exception)
        {
            throw;
        }
        // If Query returned false without setting Exception, the empty table is still returned, so
        // an empty result can mean either no rows or a silent failure.
        return dt;
    }

    /// <summary>
    /// 小視窗手術 設定該手術的欄位
    /// </summary>
    /// <param name="strSurgeryID"></param>
    /// <param name="dtTables"></param>
    /// <returns></returns>
    public DataTable GetSurgeryColumns(string strSurgeryID,out DataTable dtTables)
    {
        DataTable dt = new DataTable();
        // The out table gets its two columns before any query runs, so after a null return it is
        // an empty two-column table.
        dtTables = new DataTable();
        dtTables.Columns.Add("CP_SURGERYGROUP");
        dtTables.Columns.Add("CP_TABLENAME");
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        
        string strSql = "";        
        // The ID is tested twice. If it is "", ?='' is true and every comparison row is returned;
        // any other ID keeps only the rows linked to it. DISTINCT folds the copies that appear
        // when several surgeries link the same comparison row. The 'SGY_' prefix is removed only
        // in the output; the join to the system catalog still uses the full table name to fetch
        // each column's type name and precision.
        strSql = @"
	    select distinct
		CP_COMPARISONID, CP_SURGERYGROUP
		, REPLACE(CP_TABLENAME,'SGY_','') as CP_TABLENAME
		, CP_COLUMNNAME
		, CP_TOOLTIP, CP_COLUMNISREF, CP_COLUMNREFCODE, CP_TYPE, CP_OTHER
		, CP_OTHERLENGTH, CP_OTHERTEXT, CP_TEXTLENGTH, CP_ISNULL
        , SYS_COLTYPE, SYS_COLLEN
	    , (case LOWER(CP_SURGERYGROUP)
	    when 'preoperative' then 1
	    when 'intraoperative' then 2
	    when 'postoperative' then 3
	    end) as CP_GROUPORDER
	    , CP_ORDER
		, cast('' as nvarchar(max)) as CP_SOURCE
	    from BSC_SGYCP S right join SYS_COMPARISON C on C.CP_COMPARISONID=S.SC_COMPARISONID
		left join (
			select
			dbo.sysobjects.name as SYS_TABLENAME
			, dbo.syscolumns.name as SYS_COLNAME
			, dbo.systypes.name + '' as SYS_COLTYPE
            , dbo.syscolumns.prec as SYS_COLLEN
			from dbo.sysobjects inner join dbo.syscolumns on dbo.sysobjects.id = dbo.syscolumns.id
			inner join dbo.systypes on dbo.syscolumns.xusertype = dbo.systypes.xusertype
			where (dbo.sysobjects.xtype = 'U')) SS on SS.SYS_TABLENAME=c.CP_TABLENAME and SS.SYS_COLNAME=C.CP_COLUMNNAME
	    where ?='' or SC_SURGERYID=?
		order by CP_GROUPORDER, CP_ORDER
        ";
        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@SC_SURGERYID", strSurgeryID));
        // The value is added twice because the SQL has two positional ? placeholders that both
        // take the ID.
        aParams.Add(new DBParam("@SC_SURGERYID", strSurgeryID));
        // Unlike the one-argument overload, a failure without an exception returns null here.
        if (!db.Query(ref dt, strSql, aParams.ToArray()))
        {
            if (db.Exception != null)
                throw new Exception(db.Exception.Message);
            else
                return null;
        }
        // Makes CP_SOURCE writable for the loop below; the query fills it with an empty string on
        // every row.
        dt.Columns["CP_SOURCE"].ReadOnly = false;

        BuildControl buildControl = new BuildControl();
        // Only rows with a reference code get a source, built by ArrayObjectFilter from that code.
        // All other rows keep the empty string.
        foreach (DataRow drColumn in dt.Rows)
            if (drColumn["CP_COLUMNREFCODE"].ToString() != "")
                drColumn["CP_SOURCE"] = buildControl.ArrayObjectFilter("l10n_Word_BSC", "BSC", drColumn["CP_COLUMNREFCODE"].ToString());
        // Collects each distinct (group, table) pair in the order it first appears, which follows
        // the query's group and CP_ORDER sort. For example, preoperative rows for tables A, A, B
        // give two rows: (preoperative, A) and (preoperative, B).
        foreach (var g in from tableTemp in dt.AsEnumerable() group tableTemp by new { CP_SURGERYGROUP = tableTemp["CP_SURGERYGROUP"], CP_TABLENAME = tableTemp["CP_TABLENAME"] } into g select new { CP_SURGERYGROUP = g.Key.CP_SURGERYGROUP, CP_TABLENAME = g.Key.CP_TABLENAME})
        {
            DataRow newTable = dtTables.NewRow();
            newTable["CP_SURGERYGROUP"] = g.CP_SURGERYGROUP;
            newTable["CP_TABLENAME"] = g.CP_TABLENAME;
            dtTables.Rows.Add(newTable);
        }
        
        return dt;
    }

    /// <summary>
    /// 取得匯出術式資料表時的Key和Sql指令
    /// </summary>
    /// <param name="strHospitalID">院內碼</param>
    /// <param name="strTransID">主鍵</param>
    /// <param name="strOperativeNo">主鍵</param>
    /// <returns>Key和Sql指令</returns>
    public string GetSurgerySql(string strHospitalID, string strTransID, string strOperativeNo)
    {
        // Builds the export SELECT for one treatment record but does not run it. The record's
        // surgery type picks the columns. If that lookup gives "", GetSurgeryColumns falls back to
        // the full base list.
        string strReturn = "";
        DataTable dt = new DataTable();
        try
        {
            //取得手術種類
            string strSGY_SURGERYID = GetSurgeryID(strHospitalID, strTransID, strOperativeNo);

            //取得該手術種類所勾選的欄位資料
            dt = GetSurgeryColumns(strSGY_SURGERYID);

            // strTableS collects the left join clauses, and arrColumnsS collects one aliased
            // select entry per configured column.
            string strTableS = "";
            List<string> arrColumnsS = new List<string>();

            string strKeys = "";
            bool blLeftKey = false;
            string strKeyName = "";
            foreach (DataRow item in dt.Rows)
            {
                // A join gets the extra operative-number key only for tables outside the
                // preoperative group. The five tables in the switch below never get it and join on
                // transaction ID alone.
                blLeftKey = (item["CP_SURGERYGROUP"].ToString().ToLower() == "preoperative" ? false : true);
                strKeyName = "";
                // Substring drops the first four characters, the length of "SGY_", without
                // checking that they are that prefix. A table name shorter than four characters
                // throws ArgumentOutOfRangeException.
                switch (item["CP_TABLENAME"].ToString().Substring("SGY_".Length))
                {
                    case "Postoperative":
                    case "Mortality":
                    case "Discharge":
                    case "Readmission":
                    case "Postoperative_Examine":
                        blLeftKey = false;
                        break;
                }

                if (blLeftKey)
                {
                    // The key column depends on the table: ICU_No for ICU_VISTS, Examine_No for
                    // the examine tables, and Operative_No for the rest. Each one is matched
                    // against the record's SM_OPERATIVENO.
                    switch (item["CP_TABLENAME"].ToString().Substring("SGY_".Length))
                    {
                        case "ICU_VISTS":
                            strKeyName = "ICU_No";
                            break;
                        case "Preoperative_Examine":
                        case "Postoperative_Examine":
                            strKeyName = "Examine_No";
                            break;
                        default:
                            strKeyName = "Operative_No";
                            break;
                    }

                    // For an intraoperative row in SGY_ICU_VISTS this gives " and
                    // SGY_ICU_VISTS.ICU_No=R.SM_OPERATIVENO", which is appended after the TRANS_ID
                    // match.
                    strKeyName = " and " + item["CP_TABLENAME"] + "." + strKeyName + "=R.SM_OPERATIVENO";
                }

                //建立 join table
                if (!strTableS.Contains(" left join " + item["CP_TABLENAME"] + " on "))
                    strTableS += @"
 left join " + item["CP_TABLENAME"] + " on " + item["CP_TABLENAME"] + ".TRANS_ID=R.Trans_ID" + strKeyName;

                //建立 要顯示的欄位
                strKeys = item["CP_TABLENAME"].ToString().Substring("SGY_".Length);
                // Each column is aliased as the table name without its first four characters, an
                // underscore, then the column name. For example, column X of SGY_Mortality becomes
                // "SGY_Mortality.X as [Mortality_X]", which keeps same-named columns from
                // different tables apart. A table's join is added only on its first row, so that
                // row's group decides the join key.
                arrColumnsS.Add(item["CP_TABLENAME"] + "." + item["CP_COLUMNNAME"] + " as [" + strKeys + "_" + item["CP_COLUMNNAME"] + "]");
                
            }
            // {0} starts with a comma only when there are configured columns, so an empty list
            // leaves the fixed select list valid. KEY joins hospital, transaction and operative
            // number with '@', so H1, T9 and 2 give "H1@T9@2".
            StringBuilder sbSql = new StringBuilder();

            // {0} holds the selected columns and {1} the joins. {2}, {3} and {4} are quoted
            // literals rather than parameters. An empty hospital ID in {2} drops the hospital test
            // on the records.
            sbSql.Append(string.Format(@"
            select
			--匯出時的基本欄位
            --(select HPT_HOSPITALNAME from BSC_HOSPITAL where HPT_HOSPITALID=R.Hospital_ID) as [Hospital]
            --, P.PATIENT_ID as [Patient ID]
            --, P.PATIENT_NAME as[Patient Name]
            --, (select WD_NAME from BSC_WORD where WD_TYPE='PG' and WD_CODE=GENDER) as [Gender]
            --, R.Trans_ID as [Trans ID]
            --, (select Doctor_Name from Doctor D where D.Doctor_ID=R.Doctor_ID) as [Doctor]
            --, (select SGY_SURGERYNAME from BSC_SURGERY where SGY_SURGERYID=R.SM_SURGERYID) as [Surgery Name]
            --, R.Date_of_Admission as [Date of Admission]
            --, R.Date_of_Discharge as [Date of Discharge]
            concat(R.Hospital_ID,'@',R.Trans_ID,'@',R.SM_OPERATIVENO) as [KEY]
			, R.Trans_ID, SM_OPERATIVENO, SM_SURGERYID, Doctor_ID
            , convert(varchar(20),Date_of_Admission,111) as Date_of_Admission
            , convert(varchar(20),Date_of_Discharge,111) as Date_of_Discharge
            , convert(varchar(20),BIRTH_DATE,111) as BIRTH_DATE
            , P.PATIENT_ID, PATIENT_NAME, Medical_Record_Number, TEL, TEL1
            , TEL2, ADDR, GENDER, RACE_OTHER as RACE_ID
            , SM_OPERATIVENO as Operative_No --防止填寫先帶入值
            , SM_OPERATIVENO as ICU_VISTS_ICU_No --預設與Operative_No相同
            , SM_OPERATIVENO as Preoperative_Examine_Examine_No --預設與Operative_No相同
            , SM_OPERATIVENO as Postoperative_Examine_Examine_No --預設與Operative_No相同
            {0}
            from Seek_Medical_Advice_Record R left join Patient P on P.HOSPITAL_ID=R.Hospital_ID and P.PATIENT_ID=R.Patient_ID
            {1}
            where ({2}='' or R.Hospital_ID={2}) and R.Trans_ID={3}
            and (R.SM_OPERATIVENO={4})
            order by R.Patient_ID", 
                (arrColumnsS.Count > 0)?(@"
," + string.Join(@"
, ", arrColumnsS.ToArray())):"",(strTableS == "") ? "" : strTableS
                , @"'" + (strHospitalID ?? "").Replace("'", "''") + "'"
                , @"'" + (strTransID ?? "").Replace("'", "''") + "'"
                , @"'" + (strOperativeNo ?? "").Replace("'", "''") + "'"));

            // Any exception from the lookups or the string building is rethrown unchanged.
            strReturn = sbSql.ToString();
        }
        catch (Exception)
        {
            throw;
        }
        return strReturn;
    }

    /// <summary>
    /// 取得術後驗證的到底有哪幾張表必須驗證
    /// </summary>
    /// <param name="strHospitalID">院內碼</param>
    /// <param name="strTransID">主鍵</param>
    /// <param name="strOperativeNo">主鍵</param>
    /// <returns>該驗證的table</returns>
    public string GetVerifyTables(string strHospitalID, string strTransID, string strOperativeNo)
    {
        string strReturn = "";
        DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem));
        StringBuilder sbSql = new StringBuilder();
        // FOR XML PATH('') joins one ',Name' piece per verified table, and STUFF removes the
        // leading comma, so SGY_A and SGY_B give "A,B". Characters such as & come back
        // XML-escaped. With no verified rows, the subquery, and so the whole value, is NULL.
        sbSql.Append(@"
        select 
        (stuff((select ',' + REPLACE(VR_TABLENAME,'SGY_','')--REPLACE(REPLACE(VR_TABLENAME,'SGY_',''),'_',' ')
		        from BSC_VERIFY
		        where VR_ISVERIFIED='Y'
		        and VR_HOSPITALID=@VR_HOSPITALID
		        and VR_TRANSID=@VR_TRANSID
		        and VR_OPERATIVENO=@VR_OPERATIVENO
		        for XML path(''), elements
		        ),1 ,1,''
        )) as VERIFY
        ");

        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@VR_HOSPITALID", strHospitalID));
        aParams.Add(new DBParam("@VR_TRANSID", strTransID));
        aParams.Add(new DBParam("@VR_OPERATIVENO", strOperativeNo));
        strReturn = db.QueryFld<string>(sbSql.ToString(), aParams.ToArray(), "");
        return strReturn;
    }

    /// <summary>
    /// 取得目前醫生的基本權限及手術權限
    /// </summary>
    /// <param name="strGroups"></param>
    /// <returns></returns>
    public string GetCompetence(string strGroups)
    {
        string strReturn = "";
        DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem));
        StringBuilder sbSql = new StringBuilder();
        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@GRP_TYPE", "group"));
        List<string> arrGroupParams = new List<string>();
        // Splits on commas, drops empty entries, and trims spaces and then single quotes. For
        // example, "'A', 'B'" binds @GRP_ID0=A and @GRP_ID1=B, and the IN list becomes (@GRP_ID0,
        // @GRP_ID1). Each group is bound as a parameter rather than pasted into the SQL.
        foreach (string strGroup in (strGroups ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string strParamName = "@GRP_ID" + arrGroupParams.Count;
            arrGroupParams.Add(strParamName);
            aParams.Add(new DBParam(strParamName, strGroup.Trim().Trim('\'')));
        }
        // Each kind takes the highest value among the groups, so a right that any group holds
        // counts.
        sbSql.Append("select concat(max(GRP_BC), ',', max(GRP_SC)) from SYS_GRP where GRP_TYPE=@GRP_TYPE and GRP_ID in (" + string.Join(", ", arrGroupParams.ToArray()) + ")");
        // The result is the basic right, a comma, then the surgery right. CONCAT turns NULL into
        // an empty string, so when no group row matches the value is ",". The third argument
        // passed is also ",".
        strReturn = db.QueryFld<string>(sbSql.ToString(), aParams.ToArray(), ",");
        return strReturn;
    }

    /// <summary>
    /// 取得目前醫生的基本權限及手術權限
    /// </summary>
    /// <param name="strType"></param>
    /// <param name="strGroups"></param>
    /// <returns></returns>
    public string GetCompetence(string strType, string strGroups)
    {
        string strReturn = GetCompetence(strGroups);
        // Splits the combined string from the overload above. Given "X,Y", "basic" yields "x",
        // "sgy" yields "y", and any other type returns "x,y" whole. The type is compared
        // case-insensitively, and a null type throws NullReferenceException.
        switch (strType.ToLower())
        {
            case "basic":
                strReturn = strReturn.Split(',')[0];
                break;
            case "sgy":
                strReturn = strReturn.Split(',')[1];
                break;
            default:
                break;
        }
        return strReturn.ToLower();
    }

    #region 異動表-資料操作專用

    #region Doctor or PROFILE or sys_com_PAD or login
    /// <summary>
    /// 修改醫生資料
    /// </summary>
    /// <param name="strAction">ins|upd|del</param>
    /// <param name="aParams">更新至那些欄位</param>
    public void synDoctor(string strAction, DBParams aParams)
    {
        // Opens its own SqlClient connection, so parameters are matched by name. For ins and upd
        // the caller must supply @KEY, @DR_HOSPITALID, @DR_ID, @DR_NAME, @DR_RANK, @DR_USERID and
        // @DR_UPDUSER; for del, @KEY is enough.
        DB dbSetting = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem));
        StringBuilder sbSql = new StringBuilder();
        try
        {
            switch (strAction)
            {
                case "ins":
                case "upd":
                    #region 檢查額外的限制
                    // Hospital ID and doctor ID must not be empty strings. The test uses as
                    // string, so a null or non-string value passes. The error message writes the
                    // angle brackets as HTML entities and carries an @l10n_Common.required@ token.
                    foreach (DBParam item in aParams)
                        switch (item.Name)
                        {
                            case "@DR_HOSPITALID":
                            case "@DR_ID":
                                if ((item.Value as string) == "")
                                    throw new Exception("&lt;" + item.Name + "&gt; @l10n_Common.required@");
                                break;
                        }
                    #endregion
                    // ins and upd share one upsert. The row is found by concatenating hospital ID
                    // and doctor ID and comparing the result with @KEY, so hospital H1 and doctor
                    // 7 match key "H17". The row is inserted when absent and updated otherwise.
                    // The update can change both ID columns, so @KEY must hold the existing pair
                    // and the @DR_ values the new one.
                    sbSql.Append(@"
                    declare @count int
                    set @count= (select count(*) from Doctor
					        where concat(Hospital_ID,Doctor_ID)=@KEY)
                    if @count=0
			        begin
				        insert into Doctor (
				        Hospital_ID, Doctor_ID, Doctor_Name, Doctor_Rank, DR_USERID
				        , DR_UPDDATE, DR_UPDUSER
				        ) values (
				        @DR_HOSPITALID, @DR_ID, @DR_NAME, @DR_RANK, @DR_USERID
				        , GETDATE(), @DR_UPDUSER
				        )
			        end
			        else
			        begin
				        update Doctor set
				        Hospital_ID=@DR_HOSPITALID
				        , Doctor_ID=@DR_ID
				        , Doctor_Name=@DR_NAME
				        , Doctor_Rank=@DR_RANK
				        , DR_USERID=@DR_USERID
                        , DR_UPDDATE=GETDATE()
                        , DR_UPDUSER=@DR_UPDUSER
				        where concat(Hospital_ID,Doctor_ID)=@KEY
			        end
                    ");
                    break;
                case "del":
                    sbSql.Append(@"
			        delete from Doctor
			        where concat(Hospital_ID,Doctor_ID)=@KEY
                    ");
                    break;
                // Any other action leaves the command text empty and still passes it to
                // ExecuteSQL.
                default:
                    break;
            }      

            // A failure without an exception goes unreported. One with an exception is rethrown as
            // a new Exception carrying only its message.
            if (!dbSetting.ExecuteSQL(sbSql.ToString(), aParams.ToArray()))
                if (dbSetting.Exception != null)
                    throw new Exception(dbSetting.Exception.Message);
            
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// 修改醫生資料
    /// </summary>
    /// <param name="strAction">ins|upd|del</param>
    /// <param name="aParams">更新至那些欄位</param>
    public void synDoctor(string strAction, ref DB db, DBParams aParams)
    {
        // Runs on the caller's DB instead of opening a new one, so several calls can share one
        // connection. The SQL uses positional ? placeholders, so aParams must be in statement
        // order.
        StringBuilder sbSql = new StringBuilder();
        try
        {
            switch (strAction)
            {
                case "ins":
                    #region 檢查額外的限制
                    foreach (DBParam item in aParams)
                        switch (item.Name)
                        {
                            case "@DR_HOSPITALID":
                            case "@DR_ID":
                                if ((item.Value as string) == "")
                                    throw new Exception("&lt;" + item.Name + "&gt; @l10n_Common.required@");
                                break;
                        }
                    #endregion
                    // Insert only, with seven placeholders in this order: key, hospital ID, doctor
                    // ID, name, rank, user ID, updating user. An existing row is left unchanged.
                    sbSql.Append(@"
                    declare @count int
                    set @count= (select count(*) from Doctor
					        where concat(Hospital_ID,Doctor_ID)=?)
                    if @count=0
			        begin
				        insert into Doctor (
				        Hospital_ID, Doctor_ID, Doctor_Name, Doctor_Rank, DR_USERID
				        , DR_UPDDATE, DR_UPDUSER
				        ) values (
				        ?, ?, ?, ?,?
				        , GETDATE(), ?
				        )
			        end
                    ");
                    break;
                // Runs two statements from the same list: first the insert-if-missing, then an
                // update of the existing row. A missing doctor is created and an existing one is
                // changed.
                case "upd":
                    #region 檢查額外的限制
                    foreach (DBParam item in aParams)
                        switch (item.Name)
                        {
                            case "@DR_HOSPITALID":
                            case "@DR_ID":
                                if ((item.Value as string) == "")
                                    throw new Exception("&lt;" + item.Name + "&gt; @l10n_Common.required@");
                                break;
                        }
                    #endregion
                    sbSql = new StringBuilder();
                    sbSql.Append(@"
                    declare @count int
                    set @count= (select count(*) from Doctor
					        where concat(Hospital_ID,Doctor_ID)=?)
                    if @count=0
			        begin
				        insert into Doctor (
				        Hospital_ID, Doctor_ID, Doctor_Name, Doctor_Rank, DR_USERID
				        , DR_UPDDATE, DR_UPDUSER
				        ) values (
				        ?, ?, ?, ?,?
				        , GETDATE(), ?
				        )
			        end
                    ");
                    
                    // The first statement runs here because sbSql is replaced next. The second
                    // statement runs through the shared call after the switch.
                    if (!db.ExecuteSQL(sbSql.ToString(), aParams.ToArray()))
                        if (db.Exception != null)
                            throw new Exception(db.Exception.Message);

                    sbSql = new StringBuilder();
                    // Eight placeholders: the key, the six values in the insert's order, then the
                    // key again for the WHERE clause. The same aParams also feeds the insert
                    // above, so its order must fit both statements.
                    sbSql.Append(@"
                    declare @count int
                    set @count= (select count(*) from Doctor
					        where concat(Hospital_ID,Doctor_ID)=?)
                    if @count>0
			        begin
				        update Doctor set
				        Hospital_ID=?
				        , Doctor_ID=?
				        , Doctor_Name=?
				        , Doctor_Rank=?
				        , DR_USERID=?
                        , DR_UPDDATE=GETDATE()
                        , DR_UPDUSER=?
				        where concat(Hospital_ID,Doctor_ID)=?
			        end
                    ");
                    break;
                // Takes a single placeholder, the key built from hospital ID and doctor ID.
                case "del":
                    sbSql.Append(@"
			        delete from Doctor
			        where concat(Hospital_ID,Doctor_ID)=?
                    ");
                    break;
                default:
                    break;
            }

            // Runs the statement built for ins or del, or the update for upd. It reports failures
            // the same way as the first overload.
            if (!db.ExecuteSQL(sbSql.ToString(), aParams.ToArray()))
                if (db.Exception != null)
                    throw new Exception(db.Exception.Message);
            
        }
        catch (Exception)
        {
            throw;
        }
    }
    #endregion
    #endregion
}
