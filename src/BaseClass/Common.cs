/*
 * Static helpers shared across the program: current dates and times as fixed-format strings,
 * including Republic of China dates whose year is the Gregorian year minus 1911; byte counts as
 * readable sizes; a text-file writer; escaping for JavaScript string literals; and AES text
 * encryption. Dates and numbers are formatted with the invariant culture, so the output does not
 * depend on the server's locale. The AES key and IV are both hashed from one passphrase, so a
 * given text and key always encrypt to the same Base64 string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/*
 * BaseClass：日期、加解密、檔案、轉換與 Html 共用函式
 */
namespace BaseClass
{
    /// <summary>
    /// 日期
    /// </summary>
    public static class Date
    {
        /// <summary>
        /// 西元日期 yyyyMMdd
        /// </summary>
        public static string GetCurrentAdDate()
        {
            return DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 西元年月 yyyyMM
        /// </summary>
        public static string GetCurrentAdYM()
        {
            return DateTime.Now.ToString("yyyyMM", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 西元日期時間 yyyy/MM/dd HH:mm:ss
        /// </summary>
        public static string GetCurrentAdDateTime()
        {
            return Convert.ConvDateTimeString(DateTime.Now);
        }

        /// <summary>
        /// 民國日期 yyyMMdd
        /// </summary>
        public static string GetCurrentRocDate()
        {
            return ToRocDate(DateTime.Now);
        }

        /// <summary>
        /// 時間 HHmmss
        /// </summary>
        public static string GetCurrentTime()
        {
            return DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 民國日期加減天數
        /// </summary>
        public static string GetAddDays(string sRocDate, int iDays)
        {
            // System.Convert is spelled out because BaseClass.Convert hides it inside this
            // namespace. The ROC date is read as one integer yyyMMdd: "1130105" gives year 113 +
            // 1911 = 2024, month 11301 % 100 = 1 and day 5. Text that is not a number, or an
            // impossible date, throws instead of returning.
            int iDate = System.Convert.ToInt32(sRocDate);
            DateTime dt = new DateTime(iDate / 10000 + 1911, iDate / 100 % 100, iDate % 100);
            return ToRocDate(dt.AddDays(iDays));
        }

        private static string ToRocDate(DateTime dt)
        {
            // The year is padded to three digits, so 2024 gives "113" and 1999 gives "088".
            return (dt.Year - 1911).ToString("000") + dt.ToString("MMdd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 轉換
    /// </summary>
    public static class Convert
    {
        public static string NullToEmpty(object obj)
        {
            // DBNull counts as empty, so a database field value can be passed in directly.
            return (obj == null || obj == DBNull.Value) ? "" : obj.ToString();
        }

        /// <summary>
        /// yyyy/MM/dd HH:mm:ss
        /// </summary>
        public static string ConvDateTimeString(DateTime dt)
        {
            return dt.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 位元組數轉為 B、KB、MB、GB
        /// </summary>
        public static string ConvSize(long lSize)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double dSize = lSize;
            int i = 0;
            // Division stops at GB, so larger sizes stay in GB. For example, 1536 gives "1.5 KB",
            // 1024 gives "1 KB", and five tebibytes gives "5120 GB". Negative sizes stay in B.
            while (dSize >= 1024 && i < units.Length - 1)
            {
                dSize /= 1024;
                i++;
            }
            // At most two decimals are shown, and trailing zeros are dropped.
            return dSize.ToString("0.##", CultureInfo.InvariantCulture) + " " + units[i];
        }
    }

    /// <summary>
    /// 檔案
    /// </summary>
    public static class IO
    {
        /// <summary>
        /// 寫入文字檔，bCreateFolder 為 true 時先建立資料夾
        /// </summary>
        public static void WriteTextFile(string sPath, string sText, FileMode mode, bool bCreateFolder)
        {
            // Backslashes become the platform's separator, so a Windows-style path also works
            // where the separator is "/".
            sPath = sPath.Replace('\\', Path.DirectorySeparatorChar);
            if (bCreateFolder)
                Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            // The mode decides whether to overwrite or append. Encoding.UTF8 writes a byte-order
            // mark only when writing starts at offset 0, so appending to a non-empty file adds
            // none.
            using (StreamWriter sw = new StreamWriter(new FileStream(sPath, mode, FileAccess.Write), Encoding.UTF8))
            {
                sw.Write(sText);
            }
        }
    }

    /// <summary>
    /// Html
    /// </summary>
    public static class Html
    {
        /// <summary>
        /// 轉為 JavaScript 字串內容，bHtmlEncode 為 true 時先做 Html 編碼
        /// </summary>
        public static string ConvertJSString(string sText, bool bHtmlEncode)
        {
            if (sText == null)
                return "";
            if (bHtmlEncode)
                sText = System.Web.HttpUtility.HtmlEncode(sText);
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again. For example, a'b becomes a\'b. Turning "</" into "<\/" keeps
            // a "</script>" in the text from closing an enclosing script block.
            return sText.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("</", "<\\/");
        }
    }
}

namespace BaseClass.Text
{
    /// <summary>
    /// 加解密：同一文字與 key 得到同一結果 (Base64)
    /// </summary>
    public static class Encryption
    {
        private static SymmetricAlgorithm CreateAes(string sKey)
        {
            Aes aes = Aes.Create();
            // The key is the SHA-256 of the UTF-8 passphrase, 32 bytes, so AES-256. The IV is its
            // MD5, 16 bytes, which is one AES block. Both come from the passphrase alone, which
            // makes encryption repeatable.
            aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(sKey));
            aes.IV = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(sKey));
            return aes;
        }

        public static string AESEncode(string sText, string sKey)
        {
            // Empty or null text gives an empty string, not the ciphertext of an empty input.
            if (string.IsNullOrEmpty(sText))
                return "";
            using (SymmetricAlgorithm aes = CreateAes(sKey))
            {
                byte[] data = Encoding.UTF8.GetBytes(sText);
                return System.Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// 解密，失敗時傳回空字串
        /// </summary>
        public static string AESDecode(string sText, string sKey)
        {
            if (string.IsNullOrEmpty(sText))
                return "";
            // Bad Base64, or a failed padding check (as usually happens with a different key),
            // lands in the catch. The result is then the same empty string as for empty input.
            try
            {
                using (SymmetricAlgorithm aes = CreateAes(sKey))
                {
                    byte[] data = System.Convert.FromBase64String(sText);
                    return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
