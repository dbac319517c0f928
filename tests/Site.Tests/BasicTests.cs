/*
 * Checks the Basic class against a seeded database. Each test builds a fresh Basic inside a page
 * request run by Browser.Run, joins the results into one string and compares that string with an
 * expected value. Before every test, the constructor wipes and reseeds the doctor, surgery,
 * comparison, visit, patient, surgery-data, verification, word and group tables, so each test
 * starts from the same rows whatever an earlier test changed. Tests in the site collection share
 * SiteFixture's host and database, and xUnit runs them one at a time, so these resets do not race.
 */
using System;
using System.Data;
using BaseClass.Data;
using Xunit;

/// <summary>
/// Basic's doctor, surgery, export, verification, competence and doctor-sync jobs from a page.
/// </summary>
[Collection("site")]
public class BasicTests
{
    private readonly Browser m_Browser;

    public BasicTests(SiteFixture site)
    {
        this.m_Browser = new Browser(site.Host);
        // Seed facts the expectations rest on. H1 has doctors D01 Chen and D02 Lin, inserted out
        // of ID order, and surgeries S1 Valve and S2 Bypass. S1 owns comparison columns C1 to C5
        // and S2 owns C6. Visit T100 of H1 has operations 1 and 2, both S1, with operative and ICU
        // rows keyed by those numbers. Only the group rows A and C grant rights; B is a role.
        SiteFixture.Sql(@"
            delete from Doctor; delete from BSC_SURGERY; delete from SYS_COMPARISON; delete from BSC_SGYCP; delete from Seek_Medical_Advice_Record;
            delete from Patient; delete from BSC_VERIFY; delete from BSC_WORD; delete from SYS_GRP where GRP_ID in ('A', 'B', 'C');
            delete from SGY_Preoperative; delete from SGY_Operative; delete from SGY_ICU_VISTS; delete from SGY_Mortality; delete from SGY_Postoperative;
            insert into Doctor (Hospital_ID, Doctor_ID, Doctor_Name) values ('H1', 'D02', 'Lin'), ('H1', 'D01', 'Chen'), ('H2', 'D03', 'Wu');
            insert into BSC_SURGERY values ('H1', 'S1', 'Valve'), ('H1', 'S2', 'Bypass'), ('H2', 'S3', 'Other');
            insert into SYS_COMPARISON (CP_COMPARISONID, CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME, CP_COLUMNISREF, CP_COLUMNREFCODE, CP_ORDER) values
                ('C6', 'Postoperative', 'SGY_Postoperative', 'Complication', 'N', '', 2), ('C5', 'Postoperative', 'SGY_Mortality', 'Death', 'Y', 'YN', 1),
                ('C4', 'Intraoperative', 'SGY_ICU_VISTS', 'Days', 'N', '', 2), ('C3', 'Intraoperative', 'SGY_Operative', 'Approach', 'N', '', 1),
                ('C1', 'Preoperative', 'SGY_Preoperative', 'Height', 'N', '', 2), ('C2', 'Preoperative', 'SGY_Preoperative', 'Smoking', 'Y', 'YN', 1);
            insert into BSC_SGYCP values ('S1', 'C1'), ('S1', 'C2'), ('S1', 'C3'), ('S1', 'C4'), ('S1', 'C5'), ('S2', 'C6');
            insert into BSC_WORD values ('YN', 'Y', 'Yes', 1, 'Y'), ('YN', 'N', 'No', 2, 'Y');
            insert into Seek_Medical_Advice_Record values ('H1', 'T100', '1', 'S1', 'P1', 'D01', '2026-01-02', '2026-01-09'),
                ('H1', 'T100', '2', 'S1', 'P1', 'D01', '2026-02-02', null), ('H2', 'T200', '1', 'S3', 'P9', 'D03', null, null), ('H2', 'T100', '2', 'S3', 'P9', 'D03', null, null);
            insert into Patient (HOSPITAL_ID, PATIENT_ID, PATIENT_NAME, BIRTH_DATE, GENDER) values ('H1', 'P1', 'Ming', '1960-05-06', 'M');
            insert into SGY_Preoperative values ('T100', 170, 'N');
            insert into SGY_Operative values ('T100', '1', 'Open'), ('T100', '2', 'Lap');
            insert into SGY_ICU_VISTS values ('T100', '1', 3), ('T100', '2', 1);
            insert into SGY_Mortality values ('T100', 'N');
            insert into BSC_VERIFY values ('H1', 'T100', '1', 'SGY_Postoperative', 'Y'), ('H1', 'T100', '1', 'SGY_Operative', 'N'), ('H1', 'T100', '1', 'SGY_Mortality', 'Y');
            insert into SYS_GRP (GRP_SYSTYPE, GRP_ID, GRP_TYPE, GRP_BC, GRP_SC) values ('', 'A', 'group', 'Basic', ''), ('', 'C', 'group', '', 'Surgery'), ('', 'B', 'role', 'x', 'y');");
    }

    /// <summary>
    /// Joins the named columns of each row with commas and the rows with semicolons, so two doctor
    /// rows give "D01,D01-Chen,1;D02,D02-Lin,2". A table with no rows gives an empty string, and a
    /// null table gives the text "null", so a null result can be told apart from an empty one.
    /// </summary>
    private static string Rows(DataTable dt, params string[] columns)
    {
        return dt == null ? "null" : string.Join(";", Array.ConvertAll(dt.Select(), r => string.Join(",", Array.ConvertAll(columns, c => r[c].ToString()))));
    }

    [Fact]
    public void Doctor_and_surgery_lists_of_one_hospital()
    {
        // Doctors come back in ID order (D01 before D02, although D02 was inserted first) with the
        // text "ID-Name". Surgeries come back in name order (Bypass before Valve). The order
        // column counts from 1 in the returned sequence.
        Assert.Equal("D01,D01-Chen,1;D02,D02-Lin,2|S2,Bypass,1;S1,Valve,2", this.m_Browser.Run(p =>
            Rows(new Basic().GetDoctorList("H1"), "value", "text", "order") + "|" + Rows(new Basic().GetSurgeryList("H1"), "value", "text", "order")));
        // With the Doctor table renamed away, the query fails and GetDoctorList must return null
        // rather than throw. The finally block renames the table back so that later tests can seed
        // it.
        SiteFixture.Sql("alter table Doctor rename to Doctor_away");
        try
        {
            Assert.Equal("null", this.m_Browser.Run(p => Rows(new Basic().GetDoctorList("H1"))));
        }
        finally
        {
            SiteFixture.Sql("alter table Doctor_away rename to Doctor");
        }
    }

    [Fact]
    public void Surgery_id_by_id_name_or_visit()
    {
        // A second argument matches either a surgery ID or a surgery name, but only within the
        // given hospital: Valve belongs to H1, so H2 gives an empty string. The three-argument
        // form looks up the surgery of visit T100, operation 2, which is S1. An unknown operation
        // gives an empty string.
        Assert.Equal("S1|S2||S1|", this.m_Browser.Run(p => string.Join("|", new Basic().GetSurgeryID("H1", "S1"), new Basic().GetSurgeryID("H1", "Bypass"),
            new Basic().GetSurgeryID("H2", "Valve"), new Basic().GetSurgeryID("H1", "T100", "2"), new Basic().GetSurgeryID("H1", "T100", "9"))));
    }

    [Fact]
    public void Surgery_columns_in_group_order()
    {
        // Columns come grouped as Preoperative, Intraoperative, Postoperative, which is not
        // alphabetical order. Within a group they follow CP_ORDER: C2 (order 1) before C1 (order
        // 2), C3 before C4, C5 before C6. S1 gets only its five columns, because C6 belongs to S2.
        Assert.Equal("C2,C1,C3,C4,C5,C6|S1:Smoking,Height,Approach,Days,Death", this.m_Browser.Run(p =>
        {
            DataTable all = new Basic().GetSurgeryColumns("");
            string ids = "";
            foreach (DataRow r in all.Rows)
                ids += (ids == "" ? "" : ",") + ComparisonId(r["CP_TABLENAME"] + "." + r["CP_COLUMNNAME"]);
            DataTable s1 = new Basic().GetSurgeryColumns("S1");
            return ids + "|" + s1.Rows[0]["SC_SURGERYID"] + ":" + Rows(s1, "CP_COLUMNNAME").Replace(";", ",");
        }));
    }

    /// <summary>
    /// Maps a table.column pair back to its seeded comparison ID so that the order of the full list
    /// can be written as IDs. Every pair not listed, including SGY_Postoperative.Complication,
    /// gives C6.
    /// </summary>
    private static string ComparisonId(string column)
    {
        switch (column)
        {
            case "SGY_Preoperative.Smoking": return "C2";
            case "SGY_Preoperative.Height": return "C1";
            case "SGY_Operative.Approach": return "C3";
            case "SGY_ICU_VISTS.Days": return "C4";
            case "SGY_Mortality.Death": return "C5";
            default: return "C6";
        }
    }

    [Fact]
    public void Surgery_columns_for_the_dialog()
    {
        // The doubled quote is SQL escaping; the stored name holds a single apostrophe, which the
        // JSON expected below must carry escaped.
        SiteFixture.Sql("update BSC_WORD set WD_NAME='Patient''s refusal' where WD_TYPE='YN' and WD_CODE='N'");
        string s = this.m_Browser.Run(p =>
        {
            DataTable tables;
            DataTable dt = new Basic().GetSurgeryColumns("S1", out tables);
            return Rows(dt, "CP_TABLENAME", "CP_COLUMNNAME", "SYS_COLTYPE", "SYS_COLLEN") + "|" + dt.Rows[0]["CP_SOURCE"] + "|" + dt.Rows[1]["CP_SOURCE"] + "|"
                + Rows(tables, "CP_SURGERYGROUP", "CP_TABLENAME") + "|" + new Basic().GetSurgeryColumns("", out tables).Rows.Count + "|" + (new Basic().GetSurgeryColumns("S9", out tables) == null);
        });
        // Table names lose their SGY_ prefix, and SYS_COLTYPE and SYS_COLLEN give each column's
        // type and length. CP_SOURCE of the reference column Smoking holds its BSC_WORD codes as
        // JSON with a localization key per entry; the plain column Height has none. The out table
        // lists each group and table once, in column order. An empty ID returns all six columns,
        // and an unknown surgery gives null.
        Assert.Equal("Preoperative,Smoking,nvarchar,1;Preoperative,Height,int,10;Operative,Approach,nvarchar,20;ICU_VISTS,Days,int,10;Mortality,Death,nvarchar,1|"
            + "[{\"value\":\"Y\",\"text\":\"Yes\",\"l10n\":\"l10n_Word_BSC.YN_Y\"},{\"value\":\"N\",\"text\":\"Patient\\u0027s refusal\",\"l10n\":\"l10n_Word_BSC.YN_N\"}]||"
            + "Preoperative,Preoperative;Intraoperative,Operative;Intraoperative,ICU_VISTS;Postoperative,Mortality|6|True", s);
    }

    [Fact]
    public void Surgery_sql_runs_with_its_joins()
    {
        // C7 points at one more table, so the generated SQL has to carry a further join and still
        // run. The result is checked only on the seeded columns.
        SiteFixture.Sql("insert into SYS_COMPARISON (CP_COMPARISONID, CP_SURGERYGROUP, CP_TABLENAME, CP_COLUMNNAME, CP_ORDER) values ('C7', 'Preoperative', 'SGY_Preoperative_Examine', 'Hemoglobin', 0); insert into BSC_SGYCP values ('S1', 'C7')");
        string s = this.m_Browser.Run(p =>
        {
            string sql = new Basic().GetSurgerySql("H1", "T100", "2");
            DataTable dt = null;
            p.Ap_SqlDB.GetDataTable(ref dt, sql, null);
            DataTable none = null;
            // A visit ID containing an apostrophe must still give a query that runs (True) and
            // matches no row. So the apostrophe cannot end a string literal in the generated SQL.
            bool quoted = p.Ap_SqlDB.GetDataTable(ref none, new Basic().GetSurgerySql("H1", "T'100", "2"), null);
            // Result columns are named group_column (Preoperative_Smoking), KEY joins hospital,
            // visit and operation with @, and dates read as yyyy/MM/dd. Operation 2 picks Lap and
            // 1 ICU day because those tables are matched on the operation number. SGY_Mortality
            // joins on the visit alone, which the newline right after its condition checks.
            return Rows(dt, "KEY", "PATIENT_NAME", "Date_of_Admission", "BIRTH_DATE", "Preoperative_Smoking", "Preoperative_Height", "Operative_Approach", "ICU_VISTS_Days", "Mortality_Death")
                + "|" + quoted + "," + none.Rows.Count + "|" + sql.Contains(" left join SGY_ICU_VISTS on SGY_ICU_VISTS.TRANS_ID=R.Trans_ID and SGY_ICU_VISTS.ICU_No=R.SM_OPERATIVENO")
                + "," + sql.Contains(" left join SGY_Mortality on SGY_Mortality.TRANS_ID=R.Trans_ID\n");
        });
        Assert.Equal("H1@T100@2,Ming,2026/02/02,1960/05/06,N,170,Lap,1,N|True,0|True,True", s.Replace("\r", ""));
    }

    [Fact]
    public void Verified_tables_and_competence()
    {
        // Visit 1 lists the tables verified Y, in stored order and without the SGY_ prefix,
        // skipping Operative, which is marked N; visit 2 has none. Competence reads only group
        // rows: A grants Basic and C grants Surgery, while role B adds nothing. With a kind, basic
        // or SGY yields that right in lower case, and all yields both; the group list may be
        // quoted or bare. A group without rights gives "," in the one-argument form and an empty
        // string for a kind.
        Assert.Equal("Postoperative,Mortality||Basic,Surgery|basic|surgery|basic,surgery|,|", this.m_Browser.Run(p => string.Join("|",
            new Basic().GetVerifyTables("H1", "T100", "1"), new Basic().GetVerifyTables("H1", "T100", "2"), new Basic().GetCompetence("'C', 'A', 'B'"),
            new Basic().GetCompetence("basic", "'C','A'"), new Basic().GetCompetence("SGY", "A,C"), new Basic().GetCompetence("all", "A,C"),
            new Basic().GetCompetence("Z"), new Basic().GetCompetence("sgy", "Z"))));
    }

    [Fact]
    public void Doctor_sync_by_name()
    {
        // ins with the key of an existing doctor overwrites that row (Chen becomes Chen2 with rank
        // R1); otherwise it adds a row. upd finds the row by @KEY, which is hospital plus doctor
        // ID, and can change the ID itself (D05 becomes D09). del needs only the key. An empty
        // @DR_ID is refused with an exception whose message holds the HTML-encoded parameter name
        // and a localization placeholder.
        Assert.Equal("Chen2,R1;Chen3,R2|D09,New|Lin;New|&lt;@DR_ID&gt; @l10n_Common.required@", this.m_Browser.Run(p =>
        {
            Basic basic = new Basic();
            Func<string, string, string, DBParams> prms = (key, id, name) => new DBParams { new DBParam("@KEY", key), new DBParam("@DR_HOSPITALID", "H1"), new DBParam("@DR_ID", id),
                new DBParam("@DR_NAME", name), new DBParam("@DR_RANK", "R1"), new DBParam("@DR_USERID", ""), new DBParam("@DR_UPDUSER", "admin") };
            basic.synDoctor("ins", prms("H1D01", "D01", "Chen2"));
            basic.synDoctor("ins", prms("H1D05", "D05", "Chen3"));
            p.Ap_SqlDB.ExecuteSQL("update Doctor set Doctor_Rank='R2' where Doctor_ID='D05'", null);
            string s = Rows(ToTable(p, "select Doctor_Name, Doctor_Rank from Doctor where Doctor_ID in ('D01', 'D05') order by Doctor_ID"), "Doctor_Name", "Doctor_Rank");
            basic.synDoctor("upd", prms("H1D05", "D09", "New"));
            basic.synDoctor("del", new DBParams { new DBParam("@KEY", "H1D01") });
            s += "|" + Rows(ToTable(p, "select Doctor_ID, Doctor_Name from Doctor where Doctor_ID in ('D01', 'D05', 'D09')"), "Doctor_ID", "Doctor_Name");
            // Lin is untouched, and the renamed doctor now sorts after it as D09.
            s += "|" + Rows(ToTable(p, "select Doctor_Name from Doctor where Hospital_ID='H1' order by Doctor_ID"), "Doctor_Name");
            try
            {
                basic.synDoctor("upd", prms("H1D02", "", "x"));
            }
            catch (Exception ex)
            {
                s += "|" + ex.Message;
            }
            return s;
        }));
    }

    private static DataTable ToTable(ProjBasePage p, string sql)
    {
        DataTable dt = null;
        p.Ap_SqlDB.GetDataTable(ref dt, sql, null);
        return dt;
    }

    [Fact]
    public void Doctor_sync_by_position_in_the_callers_transaction()
    {
        // Same sync, but on a caller-owned ODBC connection whose transaction the caller begins and
        // ends. @KEY comes first and again last because ODBC ? placeholders are bound by position,
        // so each occurrence feeds the placeholder at that place.
        Assert.Equal("New,R1|Newer,R2||Lin", this.m_Browser.Run(p =>
        {
            Basic basic = new Basic();
            DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
            Func<string, string, string, DBParams> prms = (name, rank, last) => new DBParams { new DBParam("@KEY", "H1D07"), new DBParam("@DR_HOSPITALID", "H1"), new DBParam("@DR_ID", "D07"),
                new DBParam("@DR_NAME", name), new DBParam("@DR_RANK", rank), new DBParam("@DR_USERID", ""), new DBParam("@DR_UPDUSER", "admin"), new DBParam("@KEY", last) };
            db.BeginTrans();
            basic.synDoctor("ins", ref db, prms("New", "R1", "H1D07"));
            // Each step is committed before the page's own connection reads the row back.
            db.CommitTrans();
            string s = Rows(ToTable(p, "select Doctor_Name, Doctor_Rank from Doctor where Doctor_ID='D07'"), "Doctor_Name", "Doctor_Rank");
            db.BeginTrans();
            basic.synDoctor("upd", ref db, prms("Newer", "R2", "H1D07"));
            db.CommitTrans();
            s += "|" + Rows(ToTable(p, "select Doctor_Name, Doctor_Rank from Doctor where Doctor_ID='D07'"), "Doctor_Name", "Doctor_Rank");
            db.BeginTrans();
            basic.synDoctor("del", ref db, new DBParams { new DBParam("@KEY", "H1D07") });
            db.CommitTrans();
            db.BeginTrans();
            basic.synDoctor("ins", ref db, prms("Gone", "R3", "H1D07"));
            // The insert made inside the rolled-back transaction leaves no row, which gives the
            // empty field in the expected value. D02 shows that other doctors are untouched.
            db.RollbackTrans();
            s += "|" + Rows(ToTable(p, "select Doctor_Name from Doctor where Doctor_ID='D07'"), "Doctor_Name");
            return s + "|" + Rows(ToTable(p, "select Doctor_Name from Doctor where Doctor_ID='D02'"), "Doctor_Name");
        }));
    }
}
