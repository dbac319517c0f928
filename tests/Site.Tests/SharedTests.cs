/*
 * Calls static helpers of ProjSettings, ProjBasePage and UserInfo directly, with no hosted request
 * and no database. It checks the JSON escaping of messages, a time code compared with the clock,
 * and picking a group by its kind. It also checks that a DataTable or DataSet written as Excel
 * reads back by sheet name or index from a chosen header row.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

/// <summary>
/// Jobs that need neither a request nor the database.
/// </summary>
public class SharedTests
{
    [Fact]
    public void GenMsgObj_escapes_the_key_and_message()
    {
        Assert.Equal("{\"type\": \"error\",\"key\": \"k1\",\"msg\": \"a\\\\b \\\"c\\\" \\u0027d\\u0027\"}", ProjSettings.GenMsgObj(ProjSettings.MsgKinds.error, "k1", "a\\b \"c\" 'd'"));
        Assert.Equal("{\"type\": \"alert\",\"key\": \"\",\"msg\": \"x\"}", ProjSettings.GenMsgObj(ProjSettings.MsgKinds.alert, "x"));
    }

    [Fact]
    public void ChkTimePermission_accepts_five_minutes_either_way()
    {
        // The code is the month, day, hour and minute of now shifted; offsets of four minutes
        // either side must pass and offsets of seven must fail.
        Assert.True(ProjBasePage.ChkTimePermission(DateTime.Now.AddMinutes(4).ToString("MMddHHmm")));
        Assert.True(ProjBasePage.ChkTimePermission(DateTime.Now.AddMinutes(-4).ToString("MMddHHmm")));
        Assert.False(ProjBasePage.ChkTimePermission(DateTime.Now.AddMinutes(7).ToString("MMddHHmm")));
        Assert.False(ProjBasePage.ChkTimePermission(DateTime.Now.AddMinutes(-7).ToString("MMddHHmm")));
        Assert.False(ProjBasePage.ChkTimePermission("9999"));
    }

    [Fact]
    public void SplitGroupName_picks_the_group_of_the_kind()
    {
        // Kind b is second in the kind list, so the second group, g2, is picked; the unknown kind
        // c gives back the whole group list.
        Assert.Equal("g2", UserInfo.SplitGroupName("a,b", "g1,g2", "b"));
        Assert.Equal("g1,g2", UserInfo.SplitGroupName("a,b", "g1,g2", "c"));
    }

    private static DataTable Table(string name)
    {
        DataTable dt = new DataTable(name);
        dt.Columns.Add("Code");
        dt.Columns.Add("Qty", typeof(int));
        dt.Rows.Add("007", 3);
        dt.Rows.Add("a<br/>b", 12);
        return dt;
    }

    [Fact]
    public void Excel_table_renders_and_reads_back()
    {
        // The last argument is the sheet row that holds the column names; 0 is the first row, so
        // both data rows come back.
        DataTable back = ProjBasePage.RenderDataTableFromExcel(ProjBasePage.RenderDataTableToExcel(Table("T1")), "T1", 0);
        Assert.Equal(new[] { "Code", "Qty" }, new[] { back.Columns[0].ColumnName, back.Columns[1].ColumnName });
        Assert.Equal(2, back.Rows.Count);
        Assert.Equal("007", back.Rows[0]["Code"]);
        // Text written with <br/> reads back with CRLF, and the int 12 reads back as the string
        // "12".
        Assert.Equal("a\r\nb", back.Rows[1]["Code"]);
        Assert.Equal("12", back.Rows[1]["Qty"]);
    }

    [Fact]
    public void Excel_data_set_and_file_read_back_by_index()
    {
        DataSet ds = new DataSet();
        ds.Tables.Add(Table("A"));
        ds.Tables.Add(Table("B"));
        ds.Tables["B"].Rows.Add("x", 5);
        DataTable back = ProjBasePage.RenderDataTableFromExcel(ProjBasePage.RenderDataSetToExcel(ds), 1, 0);
        Assert.Equal(3, back.Rows.Count);
        Assert.Equal("x", back.Rows[2]["Code"]);

        string file = Path.GetTempFileName();
        ProjBasePage.RenderDataTableToExcel(Table("F"), file);
        Assert.Equal(2, ProjBasePage.RenderDataTableFromExcel(File.OpenRead(file), "F", 0).Rows.Count);
        File.Delete(file);
    }

    [Fact]
    public void Excel_read_starts_below_a_header_row_under_a_title_row()
    {
        DataTable dt = new DataTable("S");
        dt.Columns.Add("Title");
        dt.Columns.Add("Other");
        dt.Rows.Add("Code", "Name");
        dt.Rows.Add("1", "one");
        dt.Rows.Add("2", "two");
        // Header row index 1 skips the sheet's first row, which holds the names Title and Other,
        // so the row Code, Name supplies the column names and only two data rows follow.
        DataTable byName = ProjBasePage.RenderDataTableFromExcel(ProjBasePage.RenderDataTableToExcel(dt), "S", 1);
        DataTable byIndex = ProjBasePage.RenderDataTableFromExcel(ProjBasePage.RenderDataTableToExcel(dt), 0, 1);
        foreach (DataTable back in new[] { byName, byIndex })
        {
            Assert.Equal("Code", back.Columns[0].ColumnName);
            Assert.Equal(2, back.Rows.Count);
            Assert.Equal("1", back.Rows[0]["Code"]);
        }
    }
}
