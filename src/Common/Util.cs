/*
 * Small helpers shared by both ends: filtering names to a narrow ASCII set, hex SHA-256 of a file,
 * and readable byte sizes. It also provides a fixed invariant-culture timestamp format, whose
 * parser turns bad input into DateTime.MinValue.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BackupBox.Common
{
    public static class Util
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>只留 ASCII 字母数字和 . _ -，可放进文件名和 HTTP 头。</summary>
        public static string SafeName(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Null is treated as empty and every other character is dropped, so "my photos/2"
            // becomes "myphotos2" and an all-Chinese name becomes empty.
            foreach (char c in s ?? "")
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-')
                    sb.Append(c);
            return sb.ToString();
        }

        public static string Sha256File(string path)
        {
            // The file is opened with FileShare.ReadWrite, so a file another process is still
            // writing can be hashed.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string HumanSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 until the value is below 1024 or the unit reaches TB. 1536 gives
            // "1.5 KB", while 1023 stays "1023 B" with no decimal.
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return (i == 0 ? bytes.ToString() : v.ToString("0.0")) + " " + units[i];
        }

        public static string Now() { return Format(DateTime.Now); }

        public static string Format(DateTime t) { return t.ToString(TimeFormat, CultureInfo.InvariantCulture); }

        /// <summary>Format 的逆；空串或坏值给 DateTime.MinValue（视为早已到期）。</summary>
        public static DateTime Parse(string s)
        {
            DateTime t;
            return DateTime.TryParseExact(s, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : DateTime.MinValue;
        }
    }
}
