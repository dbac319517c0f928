/*
 * Walks the rows returned by ProjSettings.GetWordTypeTable and appends one JSON object per row,
 * opening the array at the first row and closing it after the last.
 */
using System.Data;
using System.Text;

/// <summary>
/// 產生前端控制項所需的資料
/// </summary>
public class BuildControl
{
    /// <summary>
    /// 代碼類型的代碼清單，輸出為 JSON 物件陣列：value、text 及多語系 key (l10nTable.type_value)
    /// </summary>
    /// <param name="l10nTable">多語系表名</param>
    /// <param name="sPrefix">前綴碼</param>
    /// <param name="sType">代碼類型</param>
    public string ArrayObjectFilter(string l10nTable, string sPrefix, string sType)
    {
        StringBuilder sb = new StringBuilder();
        foreach (DataRow dr in ProjSettings.GetWordTypeTable(sPrefix, sType).Rows)
        {
            string sValue = System.Web.HttpUtility.JavaScriptStringEncode(dr["value"].ToString());
            sb.Append(sb.Length == 0 ? "[" : ",");
            // Only value and text go through JavaScriptStringEncode. l10nTable and sType are
            // inserted as given.
            sb.Append("{\"value\":\"" + sValue + "\",\"text\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(dr["text"].ToString()) + "\",\"l10n\":\"" + l10nTable + "." + sType + "_" + sValue + "\"}");
        }
        // With no rows the builder stays empty, so "[]" is returned instead of a lone closing
        // bracket.
        return sb.Length == 0 ? "[]" : sb.Append("]").ToString();
    }
}
