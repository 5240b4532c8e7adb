/*
 * Builds the real MainForm over a temporary data folder and inspects it through its controls,
 * through IPageFlow, and through reflection for the private schedule members. NewWindow sets
 * Program.DataDir and the BxLog folder before constructing the form, so the form reads whatever
 * agent.db a test prepared in that folder. These tests share those statics and WinForms, which is
 * why they run one at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BackupBox.Common;
using Xunit;

namespace BackupBox.Agent.Tests
{
    /// <summary>The main window as Program builds it; needs an X display (xvfb-run).</summary>
    public class WindowTests
    {
        static MainForm NewWindow(string dataDir)
        {
            Program.DataDir = dataDir;
            BxLog.Init(Path.Combine(dataDir, "logs"));
            MainForm f = new MainForm();
            f.Show();
            // DoEvents processes the queued window messages, so load-time work finishes before the
            // test reads any control.
            Application.DoEvents();
            return f;
        }

        static IEnumerable<Control> All(Control c)
        {
            // Walks depth-first, each parent before its children, over every nested control.
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in All(k)) yield return d;
            }
        }

        [Fact]
        public void PagesNavigateAndTheLogPageShowsLinesLoggedBeforeIt()
        {
            using (MainForm f = NewWindow(Helpers.TempDir()))
            {
                Assert.Equal(new[] { "tasks", "settings", "log" }, ((IPageFlow)f).PageKeys.ToArray());
                BxLog.Info("line logged while the tasks page shows");
                // The only multiline text box is the log view.
                TextBox log = All(f).OfType<TextBox>().Single(t => t.Multiline);
                // The log view does not follow BxLog while another page is showing; it is filled
                // only when the log page opens.
                Assert.DoesNotContain("line logged while the tasks page shows", log.Text);

                f.NavigateTo("log");
                Assert.Contains("line logged while the tasks page shows", log.Text);
                // The grandparent is the page that holds the log view, and it becomes visible.
                Assert.True(log.Parent.Parent.Visible);
            }
        }

        [Fact]
        public void TaskGridShowsTheStoredTasks()
        {
            string dir = Helpers.TempDir();
            TaskDb db = new TaskDb(Path.Combine(dir, "agent.db"));
            TaskRow a = new TaskRow { Alias = "shop", Path = "/d/shop.db", IntervalHours = 6, KeepDays = 30 };
            TaskRow b = new TaskRow { Alias = "crm", Path = "/d/crm.db", IntervalHours = 0 };
            db.Add(a);
            db.Add(b);
            // Task b has failed, with no last success and an empty next run time.
            db.SetResult(b.Id, null, "10:00 gone", "");

            using (MainForm f = NewWindow(dir))
            {
                DataGridView g = All(f).OfType<DataGridView>().Single();
                Assert.Equal(2, g.Rows.Count);
                // The cells are alias, path, interval, keep days, enabled, last success, next run
                // and last error, and the rows follow db.List() order.
                Assert.Equal(new object[] { "shop", "/d/shop.db", "6 小时", "30 天", "是", "", db.List()[0].NextRunAt, "" },
                    g.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray());
                // An interval of 0 shows its own label instead of a number of hours.
                Assert.Equal("仅手动", g.Rows[1].Cells[2].Value);
                Assert.Equal("10:00 gone", g.Rows[1].Cells[7].Value);
                // The first cell's Tag holds the task id as a string, which ties the row to its
                // TaskRow.
                Assert.Equal(b.Id.ToString(), g.Rows[1].Cells[0].Tag);
            }
        }

        [Fact]
        public void ScheduleDoesNotQueueADueTaskAgainWhileItsBackupRuns()
        {
            string dir = Helpers.TempDir();
            TaskDb db = new TaskDb(Path.Combine(dir, "agent.db"));
            db.Add(new TaskRow { Alias = "shop", Path = Helpers.MakeDb(Path.Combine(dir, "shop.db"), 1, 10), IntervalHours = 6 });
            // A backup end that takes connections and never answers keeps the backup running.
            TcpListener end = new TcpListener(IPAddress.Loopback, 0);
            end.Start();
            // The agent is pointed at the silent listener and given an id and a token.
            db.Set("server_url", "127.0.0.1:" + ((IPEndPoint)end.LocalEndpoint).Port);
            db.Set("agent_id", "a1");
            db.Set("token", "t1");
            try
            {
                using (MainForm f = NewWindow(dir))
                {
                    // ScheduleTick and PendingCount are private, so they are reached by
                    // reflection.
                    MethodInfo tick = typeof(MainForm).GetMethod("ScheduleTick", BindingFlags.NonPublic | BindingFlags.Instance);
                    MethodInfo pending = typeof(MainForm).GetMethod("PendingCount", BindingFlags.NonPublic | BindingFlags.Instance);
                    tick.Invoke(f, null);
                    // Waits up to 250 × 20 ms = 5 s for the worker to take the queued task.
                    for (int i = 0; i < 250 && (int)pending.Invoke(f, null) > 0; i++) Thread.Sleep(20);
                    Assert.Equal(0, (int)pending.Invoke(f, null)); // the worker took it

                    // The task is still due because its backup has not finished, yet a second tick
                    // must not queue it again.
                    tick.Invoke(f, null); // the next minute, the backup still running
                    Assert.Equal(0, (int)pending.Invoke(f, null));
                }
            }
            finally { end.Stop(); }
        }
    }
}
