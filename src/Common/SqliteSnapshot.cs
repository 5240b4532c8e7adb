/*
 * Copies a live SQLite database into a consistent file with the online backup API. It also checks
 * a file's 16-byte header to tell whether the file is SQLite at all.
 */
using System.IO;
using System.Text;

namespace BackupBox.Common
{
    public static class SqliteSnapshot
    {
        /// <summary>用 SQLite 在线备份把 src 复制成一致的 dst，src 可以正被别的连接使用。</summary>
        public static void Take(string src, string dst)
        {
            if (File.Exists(dst)) File.Delete(dst);
            using (var from = new System.Data.SQLite.SQLiteConnection("Data Source=" + src + ";Version=3;Pooling=False;"))
            using (var to = new System.Data.SQLite.SQLiteConnection("Data Source=" + dst + ";Version=3;Pooling=False;"))
            {
                from.Open();
                to.Open();
                // A page count of -1 copies every page in one step, and 1000 is the wait in
                // milliseconds before retrying when the source is locked.
                from.BackupDatabase(to, "main", "main", -1, null, 1000);
            }
        }

        public static bool LooksLikeSqlite(string path)
        {
            byte[] head = new byte[16];
            // A file shorter than 16 bytes returns false instead of comparing a partly filled
            // buffer.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                if (fs.Read(head, 0, 16) < 16) return false;
            return Encoding.ASCII.GetString(head) == "SQLite format 3\0";
        }
    }
}
