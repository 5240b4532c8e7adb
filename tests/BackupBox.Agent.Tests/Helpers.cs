/*
 * Small static helpers shared by the test classes: unique temporary folders, a free loopback port,
 * and SQLite files built and counted through a single table t. Both SQLite helpers open with
 * Pooling=False, so the file is released when the using block ends and tests can then copy, read
 * or upload it.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// WinForms, the static log and the shared snapshot folder don't take tests running side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupBox.Agent.Tests
{
    static class Helpers
    {
        public static string TempDir()
        {
            // The GUID suffix gives a new folder on every call, and nothing here deletes it.
            string d = Path.Combine(Path.GetTempPath(), "bbtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port, and the listener is stopped so the
            // caller can bind that port itself.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A SQLite file with table t holding `rows` rows of `blobBytes` random bytes each.</summary>
        public static string MakeDb(string path, int rows, int blobBytes)
        {
            using (var con = new SQLiteConnection("Data Source=" + path + ";Version=3;Pooling=False;"))
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE t(id INTEGER PRIMARY KEY, b BLOB)";
                    cmd.ExecuteNonQuery();
                    // randomblob fills every row with fresh random bytes. The parameter is set
                    // once and reused for each insert in the loop.
                    cmd.CommandText = "INSERT INTO t(b) VALUES(randomblob(@n))";
                    cmd.Parameters.AddWithValue("@n", blobBytes);
                    for (int i = 0; i < rows; i++) cmd.ExecuteNonQuery();
                }
            }
            return path;
        }

        public static long CountRows(string path)
        {
            using (var con = new SQLiteConnection("Data Source=" + path + ";Version=3;Pooling=False;"))
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM t";
                    // SQLite returns COUNT(*) as Int64, hence the cast to long.
                    return (long)cmd.ExecuteScalar();
                }
            }
        }
    }
}
