/*
 * Exercises DB from BaseClass.Data against the test database. Each test opens a DB inside a page
 * request run by Browser.Run and folds return values, row counts and the Exception property into
 * one string. The constructor resets the departments whose codes start with T to just T1 and T2,
 * so every test starts from those two rows.
 */
using System.Data;
using BaseClass.Data;
using Xunit;

/// <summary>
/// BaseClass.Data.DB through the SQL Server stand-in, as the site's web.config joins them.
/// </summary>
[Collection("site")]
public class DbTests
{
    private readonly Browser m_Browser;

    public DbTests(SiteFixture site)
    {
        this.m_Browser = new Browser(site.Host);
        SiteFixture.Sql("delete from SYS_DEPT where DPT_DEPTCODE like 'T%'; insert into SYS_DEPT values ('T1', 'One'), ('T2', 'Two')");
    }

    [Fact]
    public void Query_has_three_outcomes()
    {
        // Query gives True when rows come back and False with an empty table and no Exception when
        // nothing matches. When the SQL fails, it gives False with Exception set. The ?
        // placeholders take the DBParams by position, whatever their names.
        Assert.Equal("True 2 null|False 0 null|False error", this.m_Browser.Run(p =>
        {
            DB db = DB.CreateDB(ProjSettings.SystemID);
            DataTable dt = null;
            string s = db.Query(ref dt, "select DPT_DEPTNAME from SYS_DEPT where DPT_DEPTCODE like ?", new[] { new DBParam("@C", "T%") }) + " " + dt.Rows.Count + " " + (db.Exception == null ? "null" : "error");
            s += "|" + db.Query(ref dt, "select DPT_DEPTNAME from SYS_DEPT where DPT_DEPTCODE = ?", new[] { new DBParam("@C", "none") }) + " " + dt.Rows.Count + " " + (db.Exception == null ? "null" : "error");
            DataRow dr = null;
            return s + "|" + db.Query(ref dr, "select nosuch from SYS_DEPT", null) + " " + (db.Exception == null ? "null" : "error");
        }));
    }

    [Fact]
    public void GetDataTable_and_QueryFld_on_empty_and_failed_queries()
    {
        // On the SqlClient connection, parameters are matched by @ name. GetDataTable returns True
        // and a zero-row table that still has its Trans_ID column. QueryFld gives the first field,
        // or the supplied default both when no row matches and when the query fails.
        Assert.Equal("True 0 Trans_ID|Two|none|-1|1", this.m_Browser.Run(p =>
        {
            DB db = DB.CreateDB(ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem));
            DataTable dt = null;
            string s = db.GetDataTable(ref dt, "select Trans_ID from Seek_Medical_Advice_Record where Trans_ID=@C", new[] { new DBParam("@C", "none") }) + " " + dt.Rows.Count + " " + dt.Columns[0].ColumnName;
            s += "|" + db.QueryFld<string>("select DPT_DEPTNAME from SYS_DEPT where DPT_DEPTCODE=@C", new[] { new DBParam("@C", "T2") }, "none");
            s += "|" + db.QueryFld<string>("select DPT_DEPTNAME from SYS_DEPT where DPT_DEPTCODE=@C", new[] { new DBParam("@C", "T9") }, "none");
            s += "|" + db.QueryFld<int>("select count(*) from nosuch", null, -1);
            return s + "|" + db.QueryFld<int>("select count(*) from SYS_DEPT where DPT_DEPTCODE=@C", new[] { new DBParam("@C", "T1") }, -1);
        }));
    }

    [Fact]
    public void Batches_and_transactions()
    {
        Assert.Equal("True|Uno|False|True", this.m_Browser.Run(p =>
        {
            DB db = DB.CreateDB(ProjSettings.SystemID);
            // Two statements run in one batch, with three placeholders and four parameters, the
            // fourth unused. The batch succeeds and replaces T1's name with Uno.
            string s = db.ExecuteSQL(" delete from SYS_DEPT where DPT_DEPTCODE=? ; insert into SYS_DEPT (DPT_DEPTCODE, DPT_DEPTNAME) values (?, ?)", new[] { new DBParam("@A", "T1"), new DBParam("@B", "T1"), new DBParam("@C", "Uno"), new DBParam("@D", "unused") }, true).ToString();
            s += "|" + db.QueryFld<string>("select DPT_DEPTNAME from SYS_DEPT where DPT_DEPTCODE='T1'", null, "");
            db.BeginTrans();
            db.ExecuteSQL("insert into SYS_DEPT values ('T3', 'Three')", null);
            // The failing statement returns False inside the transaction. The rollback must then
            // also undo the earlier T3 insert, so the later count is 0.
            s += "|" + db.ExecuteSQL("insert into nosuch values (1)", null);
            db.RollbackTrans();
            return s + "|" + (db.QueryFld<int>("select count(*) from SYS_DEPT where DPT_DEPTCODE='T3'", null, -1) == 0);
        }));
    }

    [Fact]
    public void Error_event_reports_the_failed_command()
    {
        Assert.Contains("nosuch", this.m_Browser.Run(p =>
        {
            DB db = DB.CreateDB(ProjSettings.SystemID);
            string s = "";
            db.Error += (sender, e) => s += e.Exception.Message;
            db.ExecuteSQL("update nosuch set x=1", null);
            return s;
        }));
    }
}
