/*
 * Holds stateless helpers shared by the data and web layers. The only shared state is a lock that
 * serialises appends to the error log, which MailTask also writes through when sending fails.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ims.Common
{
    public static class funcs
    {
        public enum SpecificCharsClass { ShenSuanZi }

        public enum SpecificCharsProcessMode { Encrypt }

        /// <summary>
        /// 文件名中不允许出现的字符
        /// </summary>
        private static readonly char[] shenSuanZi = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        private static readonly object logLock = new object();

        public static bool IsNullOrEmpty(object obj)
        {
            // DBNull counts as empty, so database column values can be passed straight in; a
            // string of spaces is not empty.
            return obj == null || obj == DBNull.Value || (obj is string && (string)obj == "");
        }

        public static string ObjectToString(object obj)
        {
            return IsNullOrEmpty(obj) ? "" : obj.ToString();
        }

        /// <summary>
        /// 编码为HTML，保留换行及连续空格
        /// </summary>
        public static string ToHtml(string text)
        {
            // Encoding runs first so the inserted <br /> tags are not escaped; a lone \r is left
            // as it is.
            string html = HttpUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br />");
            // Each run of two or more spaces becomes the same number of &nbsp;, so three spaces
            // become three; a single space stays so the text can still wrap.
            return Regex.Replace(html, " {2,}", delegate(Match m) { return new StringBuilder().Insert(0, "&nbsp;", m.Length).ToString(); });
        }

        /// <summary>
        /// 邮箱地址的纯文本显示，不带发信链接
        /// </summary>
        public static string GetEmailDisplayValue(string email)
        {
            return HttpUtility.HtmlEncode(email);
        }

        /// <summary>
        /// 将特定字符替换为可还原的标记（_x003F_之类）
        /// </summary>
        public static string SpecificCharsProcess(string text, SpecificCharsClass charsClass, SpecificCharsProcessMode mode)
        {
            // Each character in the set becomes _x, its four-digit hexadecimal code, then _, so
            // '?' (0x3F) becomes _x003F_ and every other character is copied unchanged.
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (Array.IndexOf(shenSuanZi, c) > -1)
                    sb.Append("_x" + ((int)c).ToString("X4") + "_");
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 通过序列化进行深度复制
        /// </summary>
        public static object FullClone(object obj)
        {
            // The whole object graph must be serializable for BinaryFormatter; the result is a new
            // graph rebuilt from the stream.
            BinaryFormatter bf = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {
                bf.Serialize(ms, obj);
                ms.Position = 0;
                return bf.Deserialize(ms);
            }
        }

        /// <summary>
        /// 写入网站根目录下的ErrorLog.txt
        /// </summary>
        public static void ErrorLog(string text)
        {
            // The lock keeps appends from concurrent requests and mail threads in this process
            // from overlapping; AppendAllText creates the file if it is missing.
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt"), text + Environment.NewLine, Encoding.UTF8);
            }
        }

        public static string getCurrentUserName()
        {
            // Returns an empty string outside a request, such as on a background thread, or when
            // no user is attached; DAL.Power keys its cache by this name.
            HttpContext context = HttpContext.Current;
            if (context == null || context.User == null)
                return "";
            return context.User.Identity.Name;
        }
    }
}
