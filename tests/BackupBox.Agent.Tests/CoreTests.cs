/*
 * Exercises agent pieces that need no network and no window. TaskDb stores tasks and their
 * results, MainForm.NextRunAfter is read back through Util.Parse, and SqliteSnapshot copies a
 * database that another connection has open. Each test builds its own temporary folder.
 */
using System;
using System.Data.SQLite;
using System.IO;
using BackupBox.Common;
using Xunit;

namespace BackupBox.Agent.Tests
{
    public class CoreTests
    {
        [Fact]
        public void TaskDbAddsUpdatesDeletesAndKeepsLastSuccessOnFailure()
        {
            TaskDb db = new TaskDb(Path.Combine(Helpers.TempDir(), "agent.db"));
            TaskRow t = new TaskRow { Alias = "shop", Path = "/x/shop.db", IntervalHours = 6, KeepDays = 0 };
            db.Add(t);
            Assert.True(t.Id > 0);

            t.Alias = "shop2"; t.IntervalHours = 0; t.Enabled = false;
            db.Update(t);
            TaskRow read = db.List()[0];
            Assert.Equal("shop2", read.Alias);
            Assert.Equal(0, read.IntervalHours);
            Assert.False(read.Enabled);

            db.SetResult(t.Id, "2026-01-02 03:04:05", "", "2026-01-02 09:04:05");
            // A null last-success time leaves the earlier LastOkAt in place, while the error and
            // the next run time are replaced.
            db.SetResult(t.Id, null, "10:00 boom", "2026-01-02 10:15:00");
            read = db.List()[0];
            Assert.Equal("2026-01-02 03:04:05", read.LastOkAt);
            Assert.Equal("10:00 boom", read.LastErr);
            Assert.Equal("2026-01-02 10:15:00", read.NextRunAt);

            db.Delete(t.Id);
            Assert.Empty(db.List());
        }

        [Fact]
        public void NextRunFollowsIntervalOrRetriesAfterFifteenMinutes()
        {
            DateTime from = new DateTime(2026, 3, 1, 10, 0, 0);
            // Starting from 10:00 on 1 March, a success with a 24-hour interval gives 10:00 the
            // next day. A failure gives 10:15, whatever the interval.
            Assert.Equal(from.AddHours(24), Util.Parse(MainForm.NextRunAfter(24, true, from)));
            Assert.Equal(from.AddMinutes(15), Util.Parse(MainForm.NextRunAfter(24, false, from)));
            // An interval of 0 produces an empty string, so no time is scheduled.
            Assert.Equal("", MainForm.NextRunAfter(0, true, from));
            // The schedule takes an empty or bad next-run time as long due.
            Assert.True(Util.Parse("") < DateTime.Now);
            Assert.True(Util.Parse("garbage") < DateTime.Now);
        }

        [Fact]
        public void SnapshotCopiesADatabaseHeldOpenByAnotherConnection()
        {
            string dir = Helpers.TempDir();
            string src = Helpers.MakeDb(Path.Combine(dir, "src.db"), 5, 100);
            // Pooling=False makes disposing this connection actually close the file.
            using (var held = new SQLiteConnection("Data Source=" + src + ";Version=3;Pooling=False;"))
            {
                held.Open();
                using (var tx = held.BeginTransaction())
                using (var cmd = held.CreateCommand())
                {
                    // This insert stays uncommitted while the snapshot is taken, so the connection
                    // is holding a write transaction at that moment.
                    cmd.CommandText = "INSERT INTO t(b) VALUES(zeroblob(10))";
                    cmd.ExecuteNonQuery();
                    SqliteSnapshot.Take(src, Path.Combine(dir, "snap.db"));
                    tx.Commit();
                }
            }
            Assert.True(SqliteSnapshot.LooksLikeSqlite(Path.Combine(dir, "snap.db")));
            // The snapshot has five rows, not six, because the insert was still uncommitted when
            // it was taken.
            Assert.Equal(5, Helpers.CountRows(Path.Combine(dir, "snap.db")));

            // A plain text file gives the negative case for LooksLikeSqlite.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "just some text, not a database");
            Assert.False(SqliteSnapshot.LooksLikeSqlite(Path.Combine(dir, "notes.txt")));
        }
    }
}
