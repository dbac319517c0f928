/// <summary>
/// 首頁 (程式 HOME)：ProjBasePage 的頁面範例，顯示程式名稱與登入者
/// </summary>
[Program("HOME")]
public class SettingHomeDefault : ProjBasePage
{
}
