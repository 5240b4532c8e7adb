/*
 * Main window of a backup agent that keeps backup tasks and settings in a local TaskDb, registers
 * with a backup server through Uploader, and pushes backups one task at a time. Three UI timers
 * drive it: a 5-second grid refresh, a one-minute scheduler that queues due tasks, and a
 * five-minute heartbeat that starts once a token exists. Enqueue adds task ids to a locked queue,
 * and EnsureWorker starts at most one background thread, guarded by _workerRunning. That thread
 * drains the queue, runs each task, writes the result and next run time back to the database, and
 * posts grid refreshes and tray balloons to the UI thread with BeginInvoke. Log lines from BxLog
 * are buffered under a lock and written into the log box only while the log page is showing or
 * when it is opened. A user close hides the window to the tray; the form really closes only after
 * the tray Exit item or an update's exit request sets _reallyExit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using BackupBox.Common;

namespace BackupBox.Agent
{
    /// <summary>
    /// The form owns the timers, the tray icon and the worker thread, and implements IPageFlow by
    /// exposing its page keys and routing navigation through ShowPage.
    /// </summary>
    public class MainForm : Form, IPageFlow
    {
        // 失败后不等下个周期，15 分钟后再试
        private const int FailRetryMinutes = 15;
        // 开机自启
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Name of the value under the current user's Run key; whether it exists is what the
        /// autostart checkbox shows.
        /// </summary>
        private const string RunValue = "BackupBoxAgent";

        /// <summary>
        /// Holds the settings (server_url, device_name, agent_id, token) and the task rows; both
        /// the UI thread and the worker thread read it.
        /// </summary>
        private readonly TaskDb _db;
        private readonly Uploader _uploader;
        private System.Windows.Forms.Timer _uiTimer;
        private System.Windows.Forms.Timer _schedTimer;
        private System.Windows.Forms.Timer _hbTimer;
        private NotifyIcon _tray;
        /// <summary>
        /// Set only by the tray Exit item and the updater's RequestExit; while it is false,
        /// OnFormClosing turns a user close into hiding to the tray.
        /// </summary>
        private bool _reallyExit;

        // 串行备份队列，任何时刻只有一个任务在跑
        private readonly Queue<long> _pending = new Queue<long>();
        private readonly object _qLock = new object();
        /// <summary>
        /// Is 1 while a worker thread owns the queue and 0 otherwise; it is only read or changed
        /// through Interlocked calls.
        /// </summary>
        private int _workerRunning;

        private HeaderBand _head;
        private PageHost _pages;
        private TextBox _txtServer, _txtDevice;
        private Badge _lblStatus;
        private Label _lblAgentId;
        private CheckBox _chkAutostart;
        private DataGridView _gridTasks;
        private Card _tasksCard;
        private UpdatePanel _upd;
        private TextBox _txtLog;
        private Icon _trayIcon;

        // 日志面板先攒在这，切到日志页再一次性灌进去 → 备份高峰期也不抢线程跑界面。
        private readonly StringBuilder _pendingLog = new StringBuilder();
        /// <summary>
        /// Guards _pendingLog, because OnLogLine runs on whatever thread logged the line, including
        /// the backup worker.
        /// </summary>
        private readonly object _logLock = new object();
        /// <summary>
        /// Caches the last tray tooltip so RefreshStatus, which runs every 5 seconds through
        /// RefreshGrid, only assigns NotifyIcon.Text when the text changes.
        /// </summary>
        private string _lastTrayText = "";

        /// <summary>
        /// _db is created before _uploader because the uploader is built on it. Stored settings are
        /// loaded on Load, after BuildUi has created every control, and the update check waits
        /// until the window is first shown.
        /// </summary>
        public MainForm()
        {
            _db = new TaskDb(Path.Combine(Program.DataDir, "agent.db"));
            _uploader = new Uploader(_db);
            BuildUi();
            // BuildLog has already replayed BxLog.Recent into the log box, so this subscription
            // only has to carry new lines.
            BxLog.Line += delegate(string line) { OnLogLine(line); };
            Load += delegate { LoadSettingsToUi(); };
            Shown += delegate { if (_upd != null) _upd.MaybeAutoCheck(); };
        }

        /// <summary>
        /// Setting _chkAutostart.Checked here raises CheckedChanged, so ApplyAutostart runs. When
        /// the Run value exists, it is rewritten with the current executable path.
        /// </summary>
        private void LoadSettingsToUi()
        {
            _txtServer.Text = _db.Get("server_url", "");
            _txtDevice.Text = _db.Get("device_name", Environment.MachineName);
            _chkAutostart.Checked = RunKeyHasValue();
            RefreshStatus();
            RefreshGrid();
            // The heartbeat runs only with both a token and a server address; HeartbeatOnce sends
            // one ping right away instead of waiting for the first five-minute tick.
            if (_uploader.HasToken && !string.IsNullOrEmpty(_txtServer.Text)) { StartHeartbeat(); HeartbeatOnce(); }
        }

        #region UI

        /// <summary>
        /// Builds the three pages, the tray icon with its menu, and the grid and scheduler timers.
        /// The timers start here, before Load fills in the settings.
        /// </summary>
        private void BuildUi()
        {
            Text = "BackupBox 数据端 v" + Program.AppVersion;
            ClientSize = new Size(1080, 700);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Page;
            Font = Theme.Body();
            Icon = Branding.AppIcon(32);

            _pages = new PageHost();
            _pages.AddPage("tasks", "备份任务");
            _pages.AddPage("settings", "设置");
            _pages.AddPage("log", "日志");

            _head = new HeaderBand("数据端 · 备份推送");
            Controls.Add(_pages);
            Controls.Add(_head);
            // Navigation goes through ShowPage, so opening the log page also flushes the buffered
            // lines.
            _pages.Navigate += delegate(string key) { ShowPage(key); };

            BuildTasks();
            BuildSettings();
            BuildLog();

            ShowPage("tasks");

            _trayIcon = Branding.AppIcon(16);
            _tray = new NotifyIcon();
            _tray.Visible = true;
            _tray.Icon = _trayIcon;
            _tray.Text = "BackupBox 数据端";
            ContextMenuStrip menu = new ContextMenuStrip();
            // The window may be hidden after a user close, so Show is needed as well as restoring
            // the window state.
            menu.Items.Add("打开面板", null, delegate { Show(); WindowState = FormWindowState.Normal; });
            menu.Items.Add("立即备份全部", null, delegate { EnqueueAll(); });
            menu.Items.Add(new ToolStripSeparator());
            // _reallyExit must be set before Close, or OnFormClosing would cancel the close and
            // hide the window again.
            menu.Items.Add("退出", null, delegate { _reallyExit = true; Close(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; };

            _uiTimer = new System.Windows.Forms.Timer();
            _uiTimer.Interval = 5000;
            // RefreshGrid also calls RefreshStatus, so this tick keeps the header badge and tray
            // text current.
            _uiTimer.Tick += delegate { RefreshGrid(); };
            _uiTimer.Start();
            _schedTimer = new System.Windows.Forms.Timer();
            // Due tasks are checked once a minute, so a task due at 10:00:10 is queued on the
            // first tick after that time, up to a minute later.
            _schedTimer.Interval = 60000;
            _schedTimer.Tick += delegate { ScheduleTick(); };
            _schedTimer.Start();
        }

        public IEnumerable<string> PageKeys { get { return _pages.PageKeys; } }
        public void NavigateTo(string key) { ShowPage(key); }

        private void ShowPage(string key)
        {
            _pages.ShowPage(key);
            // Lines that arrive while another page is showing are only buffered, so they are
            // written into the log box here.
            if (key == "log") FlushPendingLog();
        }

        #endregion

        #region 备份任务页

        /// <summary>
        /// The connection card holds the server and device fields, the register and bind buttons,
        /// the status badge and the autostart option; the task card holds the grid and the task
        /// actions.
        /// </summary>
        private void BuildTasks()
        {
            Panel page = _pages.Page("tasks", "备份任务");
            page.AutoScroll = false;

            Card conn = new Card("连接到备份端", 46);
            conn.Dock = DockStyle.Top;
            conn.Height = 234;
            conn.Margin = new Padding(0, 0, 0, 12);
            conn.Subtitle = "地址改动后重新点「连接并注册」才会生效";
            _txtServer = new TextBox();
            _txtServer.Width = 380;
            _txtDevice = new TextBox();
            _txtDevice.Width = 240;

            _chkAutostart = new CheckBox();
            _chkAutostart.Text = "开机自动启动（当前用户）";
            _chkAutostart.AutoSize = true;
            _chkAutostart.Font = Theme.Body();
            _chkAutostart.ForeColor = Theme.Text1;
            _chkAutostart.BackColor = Theme.Card;
            _chkAutostart.Margin = new Padding(0, 4, 0, 0);
            // This also fires when LoadSettingsToUi sets Checked from the registry, not only when
            // the user clicks.
            _chkAutostart.CheckedChanged += delegate { ApplyAutostart(); };

            _lblStatus = new Badge();
            _lblStatus.Text = "正在初始化";
            _lblAgentId = new Label();
            _lblAgentId.AutoSize = true;
            _lblAgentId.Font = Theme.Mono(9f, FontStyle.Regular);
            _lblAgentId.ForeColor = Theme.Text2;
            _lblAgentId.BackColor = Theme.Card;
            _lblAgentId.Margin = new Padding(8, 5, 0, 0);
            _lblAgentId.Text = "";
            FlowLayoutPanel status = new FlowLayoutPanel();
            status.FlowDirection = FlowDirection.LeftToRight;
            status.WrapContents = false;
            status.AutoSize = true;
            status.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            status.BackColor = Theme.Card;
            status.Margin = new Padding(0);
            status.Controls.Add(_lblStatus);
            status.Controls.Add(_lblAgentId);

            FormGrid grid = new FormGrid(110);
            grid.Dock = DockStyle.Top;
            grid.AutoSize = true;
            grid.BackColor = Theme.Card;
            grid.Add("备份端地址", Widgets.Field(_txtServer, 380));
            grid.Add("本机设备名", Widgets.Field(_txtDevice, 240));
            // The first button registers normally, the second passes force=true to
            // Uploader.Register, and the third lets the user type an ID and token.
            grid.AddRight(Widgets.ButtonRow(
                Widgets.Button("连接并注册", delegate { ConnectRegister(false); }, true),
                Widgets.Button("重新注册", delegate { ConnectRegister(true); }, false),
                Widgets.Button("手动绑定", delegate { ManualBind(); }, false)));
            grid.Add("当前状态", status);
            grid.AddSpan(_chkAutostart);

            conn.Body.Controls.Add(grid);

            _tasksCard = new Card("任务列表", 48);
            _tasksCard.Dock = DockStyle.Fill;
            _tasksCard.Margin = new Padding(0);

            _gridTasks = Widgets.Grid();
            _gridTasks.Columns.Add(Widgets.ColFit("alias", "别名", 52));
            _gridTasks.Columns.Add(Widgets.Col("path", "数据库文件", 220, 110, false));
            _gridTasks.Columns.Add(Widgets.ColFit("interval", "间隔", 52));
            _gridTasks.Columns.Add(Widgets.ColFit("keep", "保留", 52));
            _gridTasks.Columns.Add(Widgets.ColFit("enabled", "启用", 52));
            _gridTasks.Columns.Add(Widgets.ColFit("lastok", "上次成功", 76));
            _gridTasks.Columns.Add(Widgets.ColFit("next", "下次触发", 76));
            _gridTasks.Columns.Add(Widgets.Col("err", "最近错误", 180, 96, false));

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Bottom;
            actions.Height = 46;
            actions.BackColor = Theme.Card;
            actions.FlowDirection = FlowDirection.LeftToRight;
            actions.WrapContents = false;
            actions.Padding = new Padding(0, 7, 0, 0);
            actions.Controls.Add(Widgets.Button("添加任务", delegate { EditTask(null); }, true));
            actions.Controls.Add(Widgets.Button("编辑任务", delegate { TaskRow s = Selected(); if (s != null) EditTask(s); }, false));
            actions.Controls.Add(Widgets.Button("删除任务", delegate { DeleteTask(); }, false));
            actions.Controls.Add(Widgets.Button("立即备份选中", delegate { TaskRow s = Selected(); if (s != null) Enqueue(s.Id); }, false));
            actions.Controls.Add(Widgets.Button("全部立即备份", delegate { EnqueueAll(); }, false));
            actions.Controls.Add(Widgets.Button("连通测试", delegate { TestHello(); }, false));

            _tasksCard.Body.Controls.Add(_gridTasks);
            _tasksCard.Body.Controls.Add(actions);

            // 连接卡先加、占顶部固定高度，任务卡后加、独占剩余空间。
            page.Controls.Add(_tasksCard);
            page.Controls.Add(conn);
        }

        #endregion

        #region 设置页

        /// <summary>
        /// Builds the update card. The UpdatePanel reads and writes its settings in the same
        /// TaskDb, and asks IsBusy before it exits.
        /// </summary>
        private void BuildSettings()
        {
            Stack page = _pages.AddStack("settings", "设置");

            Card upd = new Card("升级与关于", 46);
            upd.Subtitle = "升级只换程序文件，任务列表与 data 目录一律不动";
            upd.Height = 386;
            _upd = new UpdatePanel(new UpdateOptions
            {
                App = "backupbox-agent",
                CurrentVersion = Program.AppVersion,
                MainExe = "backupbox-agent.exe",
                GetSetting = _db.Get, SetSetting = _db.Set,
                Log = delegate(string s) { BxLog.Info(s); },
                RequestExit = delegate
                {
                    _reallyExit = true;
                    // Close is posted through BeginInvoke, so it runs on the UI thread after the
                    // current message has been handled.
                    BeginInvoke(new Action(delegate { Close(); }));
                },
                // 备份正在跑/队列里还有任务 → 协商等完再退
                IsBusy = delegate { return System.Threading.Interlocked.CompareExchange(ref _workerRunning, 0, 0) != 0 || PendingCount() > 0; },
                DownloadDir = Path.Combine(Program.DataDir, "update")
            });
            FlatButton go = Widgets.Button("打开官网与说明", delegate { OpenSite(); }, false);
            FlowLayoutPanel foot = Widgets.ButtonRow(go);
            foot.Dock = DockStyle.Bottom;
            _upd.Dock = DockStyle.Top;
            upd.Body.Controls.Add(_upd);
            upd.Body.Controls.Add(foot);
            page.Add(upd, false);
        }

        /// <summary>
        /// The queue is also changed by the worker thread, so its count is read under the same
        /// lock.
        /// </summary>
        private int PendingCount()
        {
            lock (_qLock) return _pending.Count;
        }

        private void OpenSite()
        {
            // UseShellExecute makes the system open the URL with the default browser.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://backup.example") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("打不开浏览器: " + ex.Message); }
        }

        #endregion

        #region 日志页

        /// <summary>
        /// Replaying BxLog.Recent shows the lines that were logged before the form subscribed to
        /// BxLog.Line.
        /// </summary>
        private void BuildLog()
        {
            Card page = _pages.AddFillCard("log", "运行日志");
            page.Subtitle = "注册、心跳、快照、上传的逐行记录";
            page.BodyColor = Theme.LogBg;
            page.Body.Padding = new Padding(1);
            _txtLog = Widgets.LogBox();
            page.Body.Controls.Add(_txtLog);

            foreach (string line in BxLog.Recent()) AppendLog(line);
        }

        #endregion

        #region 连接 / 注册 / 心跳

        /// <summary>
        /// Runs before each connect, test or bind, so the database holds the values shown in the
        /// text boxes; a blank device name is stored as the machine name.
        /// </summary>
        private void SaveConnFields()
        {
            _db.Set("server_url", _txtServer.Text.Trim());
            _db.Set("device_name", string.IsNullOrWhiteSpace(_txtDevice.Text) ? Environment.MachineName : _txtDevice.Text.Trim());
        }

        /// <summary>
        /// Runs synchronously on the UI thread behind a wait cursor. The steps are save fields,
        /// require an address, Hello, then Register(force), which returns null on success or an
        /// error text. Only after a successful registration does it start the heartbeat, refresh
        /// the status and ping once.
        /// </summary>
        private void ConnectRegister(bool force)
        {
            SaveConnFields();
            // The stored address is trimmed, but the text box is not, so the trim here is what
            // rejects an address made only of spaces.
            if (string.IsNullOrEmpty(_txtServer.Text.Trim()))
            {
                MessageBox.Show("先填备份端地址，例如 http://192.168.1.10:9900 或穿透出来的域名。", "BackupBox");
                return;
            }
            Cursor = Cursors.WaitCursor;
            try
            {
                HelloResponse hello = _uploader.Hello();
                if (hello == null || !hello.ok)
                {
                    MessageBox.Show("连不上备份端。检查地址、端口、对方是否在运行、防火墙。",
                        "BackupBox", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    RefreshStatus();
                    return;
                }
                string err = _uploader.Register(force);
                if (err != null)
                {
                    MessageBox.Show(err, "注册失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    RefreshStatus();
                    return;
                }
                StartHeartbeat();
                RefreshStatus();
                HeartbeatOnce();
                MessageBox.Show("已连接并注册成功。\n备份端: " + hello.server_name + " v" + hello.server_version
                    + "\n本机 ID: " + _db.Get("agent_id", ""), "BackupBox");
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Checks that the server can be reached with the saved address, without registering and
        /// without changing the token.
        /// </summary>
        private void TestHello()
        {
            SaveConnFields();
            HelloResponse hello = _uploader.Hello();
            if (hello != null && hello.ok)
                MessageBox.Show("连通正常。\n备份端: " + hello.server_name + " v" + hello.server_version, "BackupBox");
            else
                MessageBox.Show("连不上备份端（详见日志）。", "BackupBox", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Creates the timer only once and starts it only when a token exists, so repeated calls
        /// after each successful connect or bind do no harm.
        /// </summary>
        private void StartHeartbeat()
        {
            if (_hbTimer == null)
            {
                _hbTimer = new System.Windows.Forms.Timer();
                _hbTimer.Interval = 300000; // 5 分钟
                _hbTimer.Tick += delegate { HeartbeatOnce(); };
            }
            if (!_hbTimer.Enabled && _uploader.HasToken) _hbTimer.Start();
        }

        /// <summary>
        /// The task list is read into PingTaskInfo objects on the calling thread, and only the Ping
        /// call runs on a background thread. Any exception from Ping is swallowed.
        /// </summary>
        private void HeartbeatOnce()
        {
            if (!_uploader.HasToken) return;
            List<PingTaskInfo> infos = new List<PingTaskInfo>();
            foreach (TaskRow t in _db.List())
            {
                infos.Add(new PingTaskInfo { alias = t.Alias, path = t.Path, interval_hours = t.IntervalHours,
                    keep_days = t.KeepDays, last_ok_at = t.LastOkAt, last_err = t.LastErr });
            }
            // 心跳丢了就丢了，绝不阻塞界面也绝不当成致命错误
            System.Threading.Thread th = new System.Threading.Thread(delegate()
            {
                try { _uploader.Ping(infos); }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// The agent counts as registered when the uploader has a token; the header, badge, ID
        /// label and tray text all follow from that one check.
        /// </summary>
        private void RefreshStatus()
        {
            bool registered = _uploader.HasToken;
            int taskCount = _db.List().Count;
            if (registered)
            {
                _lblStatus.SetOk("已注册");
                _lblAgentId.Text = "ID " + _db.Get("agent_id", "");
                _head.SetStatus("已注册", "v" + Program.AppVersion + " · " + taskCount + " 个任务", Theme.Ok);
                SetTrayText("BackupBox 数据端 · 已注册");
            }
            else
            {
                _lblStatus.SetErr("未注册");
                _lblAgentId.Text = "";
                _head.SetStatus("未注册", "v" + Program.AppVersion + " · " + taskCount + " 个任务", Theme.Disabled);
                SetTrayText("BackupBox 数据端 · 未注册");
            }
        }

        private void SetTrayText(string s)
        {
            // The guard also covers calls made before the tray icon exists.
            if (_tray == null || s == _lastTrayText) return;
            _lastTrayText = s;
            _tray.Text = s;
        }

        /// <summary>
        /// The entered agent ID and token are saved before ProbeAuth checks them, so they stay
        /// stored even when the server rejects them.
        /// </summary>
        private void ManualBind()
        {
            SaveConnFields();
            using (BindDialog dlg = new BindDialog(_db.Get("agent_id", ""), _db.Get("token", "")))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _db.Set("agent_id", dlg.AgentIdValue);
                _db.Set("token", dlg.TokenValue);
                string err = _uploader.ProbeAuth();
                RefreshStatus();
                if (err == null)
                {
                    StartHeartbeat();
                    HeartbeatOnce();
                    MessageBox.Show("绑定成功，心跳正常。", "BackupBox");
                }
                else
                {
                    MessageBox.Show("已保存，但备份端不认这套 ID/令牌：\n" + err, "BackupBox",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        #endregion

        #region 任务 CRUD

        /// <summary>
        /// The first cell's Tag holds the task id as a string, set through RefreshGrid. The row is
        /// read again from the database, so the result is current, or null if the task has been
        /// deleted.
        /// </summary>
        private TaskRow Selected()
        {
            if (_gridTasks.CurrentRow == null) return null;
            string tag = _gridTasks.CurrentRow.Cells[0].Tag as string;
            long id;
            if (tag == null || !long.TryParse(tag, out id)) return null;
            foreach (TaskRow t in _db.List()) if (t.Id == id) return t;
            return null;
        }

        private void EditTask(TaskRow existing)
        {
            using (TaskDialog dlg = new TaskDialog(existing))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // A new task is queued at once through the token-checked path; when unregistered,
                // the user sees a message but the task stays saved.
                if (existing == null)
                {
                    _db.Add(dlg.Task);
                    Enqueue(dlg.Task.Id, true); // 新建立即做一次，失败由备份端日志/本地 last_err 揭晓
                }
                else
                {
                    // The dialog returns a fresh TaskRow, so the existing id is copied onto it so
                    // that Update changes the same row.
                    dlg.Task.Id = existing.Id;
                    _db.Update(dlg.Task);
                }
                RefreshGrid();
            }
        }

        private void DeleteTask()
        {
            TaskRow r = Selected();
            if (r == null) return;
            if (MessageBox.Show("删除任务 [" + r.Alias + "]？（不影响备份端已存的备份文件）", "确认",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // If this task's id is already queued, the worker finds no matching row and skips it.
            _db.Delete(r.Id);
            RefreshGrid();
        }

        /// <summary>
        /// Builds display rows from the database and syncs them into the grid. An interval of 0 or
        /// less shows as manual only and a keep of 0 or less as following. For example,
        /// IntervalHours 6 and KeepDays 30 show as "6 小时" and "30 天".
        /// </summary>
        private void RefreshGrid()
        {
            List<TaskRow> tasks = _db.List();
            var rows = new List<object[]>();
            var tags = new List<object>();
            foreach (TaskRow t in tasks)
            {
                rows.Add(new object[]
                {
                    t.Alias, t.Path, t.IntervalHours <= 0 ? "仅手动" : t.IntervalHours + " 小时",
                    t.KeepDays <= 0 ? "跟随" : t.KeepDays + " 天", t.Enabled ? "是" : "否",
                    t.LastOkAt, t.NextRunAt, t.LastErr
                });
                tags.Add(t.Id.ToString());
            }
            Widgets.SyncRows(_gridTasks, rows, tags); // 行数没变就只覆盖单元格，滚动位置/选中不丢
            // 单元格样式不跟随 sync 走，行数没变时得单独刷一遍，否则路径/错误一直停在首行的文案上
            for (int i = 0; i < tasks.Count && i < _gridTasks.Rows.Count; i++)
            {
                TaskRow t = tasks[i];
                // Cell indexes 1 and 7 are the path and last-error columns in the order BuildTasks
                // added them.
                _gridTasks.Rows[i].Cells[1].ToolTipText = t.Path;
                _gridTasks.Rows[i].Cells[7].ToolTipText = t.LastErr;
                _gridTasks.Rows[i].DefaultCellStyle.ForeColor =
                    string.IsNullOrEmpty(t.LastErr) ? Theme.Text1 : Theme.Err;
            }
            int failed = 0;
            foreach (TaskRow t in tasks) if (!string.IsNullOrEmpty(t.LastErr)) failed++;
            // Five tasks with two failures, for example, give the subtitle "5 个任务 · 2 个最近失败".
            _tasksCard.Subtitle = tasks.Count + " 个任务" + (failed > 0 ? " · " + failed + " 个最近失败" : "");
            RefreshStatus();
        }

        // 成功 → 按周期顺延；失败 → 15 分钟后再试，绝不变成"等下个周期"
        public static string NextRunAfter(int intervalHours, bool ok, DateTime from)
        {
            if (intervalHours <= 0) return "";
            TimeSpan delay = ok ? TimeSpan.FromHours(intervalHours) : TimeSpan.FromMinutes(Math.Min(intervalHours * 60, FailRetryMinutes));
            return Util.Format(from + delay);
        }

        private void ScheduleTick()
        {
            // Without a token no task is queued, so due tasks simply wait until registration
            // succeeds.
            if (!_uploader.HasToken) return;
            // A queued or running backup writes its next run only when it ends, so nothing is queued
            // again until the worker is idle.
            if (System.Threading.Interlocked.CompareExchange(ref _workerRunning, 0, 0) != 0 || PendingCount() > 0) return;
            DateTime now = DateTime.Now;
            foreach (TaskRow t in _db.List())
            {
                // Disabled and manual-only tasks are never scheduled; a task whose NextRunAt time
                // is now or in the past is queued without a second token check.
                if (!t.Enabled || t.IntervalHours <= 0) continue;
                DateTime due = Util.Parse(t.NextRunAt);
                if (due > now) continue;
                Enqueue(t.Id, false);
            }
        }

        /// <summary>
        /// Every task in the database is queued, including disabled and manual-only tasks.
        /// </summary>
        private void EnqueueAll()
        {
            if (!_uploader.HasToken) { MessageBox.Show("还没注册成功，先点「连接并注册」。", "BackupBox"); return; }
            int n = 0;
            foreach (TaskRow t in _db.List()) { Enqueue(t.Id, false); n++; }
            if (n == 0) MessageBox.Show("还没有任务，先「添加任务」。", "BackupBox");
        }

        /// <summary>
        /// The one-argument overload checks for a token, for callers driven by user buttons.
        /// </summary>
        private void Enqueue(long taskId) { Enqueue(taskId, true); }

        // needToken=false 给定时触发和已校验过令牌的调用方用
        private void Enqueue(long taskId, bool needToken)
        {
            if (needToken && !_uploader.HasToken)
            {
                MessageBox.Show("还没注册成功，先点「连接并注册」。", "BackupBox");
                return;
            }
            lock (_qLock) _pending.Enqueue(taskId);
            EnsureWorker();
        }

        /// <summary>
        /// Only the caller whose CompareExchange changes the flag from 0 to 1 starts a thread; the
        /// others return and leave their ids to that worker.
        /// </summary>
        private void EnsureWorker()
        {
            if (System.Threading.Interlocked.CompareExchange(ref _workerRunning, 1, 0) != 0) return;
            System.Threading.Thread th = new System.Threading.Thread(WorkerLoop);
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Ids are taken from the queue under the lock, but each backup runs outside it, so new ids
        /// can be queued during a long upload.
        /// </summary>
        private void WorkerLoop()
        {
            try
            {
                while (true)
                {
                    long taskId;
                    lock (_qLock)
                    {
                        if (_pending.Count == 0) break;
                        taskId = _pending.Dequeue();
                    }
                    TaskRow r = null;
                    foreach (TaskRow t in _db.List()) if (t.Id == taskId) { r = t; break; }
                    if (r == null) continue; // 排队期间被删了

                    // Both possible next run times are computed before the backup starts, so they
                    // count from the start time. A 6-hour task that starts at 10:00 and takes 20
                    // minutes gets 16:00.
                    string nextOk = NextRunAfter(r.IntervalHours, true, DateTime.Now);
                    string nextFail = NextRunAfter(r.IntervalHours, false, DateTime.Now);
                    try
                    {
                        BxLog.Info("开始备份任务: " + r.Alias);
                        _uploader.RunTask(r);
                        _db.SetResult(r.Id, Util.Now(), "", nextOk);
                        BxLog.Info("任务完成: " + r.Alias + (nextOk != "" ? "，下次 " + nextOk : ""));
                        TrayTip("备份完成: " + r.Alias);
                    }
                    catch (Exception ex)
                    {
                        // The error text starts with the local time, for example "14:05 " followed
                        // by the exception message, and the next run is set to the retry time.
                        _db.SetResult(r.Id, null, DateTime.Now.ToString("HH:mm ") + ex.Message, nextFail);
                        BxLog.Error("任务失败: " + r.Alias + " - " + ex.Message + (nextFail != "" ? "，" + FailRetryMinutes + " 分钟后重试" : ""));
                        TrayTip("备份失败: " + r.Alias);
                    }
                    // The grid refresh is posted to the UI thread; the try ignores the exception
                    // if the form can no longer accept the post.
                    try { BeginInvoke(new Action(delegate { RefreshGrid(); })); } catch { }
                }
            }
            finally
            {
                // The flag is cleared first and the queue checked again under the lock. An Enqueue
                // that ran after the last empty check saw the flag as 1 and started no thread, so
                // this check starts one for its id.
                System.Threading.Interlocked.Exchange(ref _workerRunning, 0);
                lock (_qLock) { if (_pending.Count > 0) EnsureWorker(); }
            }
        }

        /// <summary>
        /// Any exception from posting the balloon is ignored, so a failed tray notice never stops
        /// the backup loop.
        /// </summary>
        private void TrayTip(string text)
        {
            // The worker thread calls this; the balloon is shown on the UI thread, which owns the tray.
            try
            {
                BeginInvoke(new Action(delegate
                {
                    _tray.BalloonTipTitle = "BackupBox";
                    _tray.BalloonTipText = text;
                    _tray.ShowBalloonTip(2000);
                }));
            }
            catch { }
        }

        #endregion

        #region 开机自启（HKCU）

        /// <summary>
        /// Opens the key read-only; a missing key, a missing value or any exception counts as off.
        /// </summary>
        private bool RunKeyHasValue()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                    return k != null && k.GetValue(RunValue) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Opens the Run key for writing, or creates it. The executable path is written in quotes,
        /// so a path with spaces still starts. DeleteValue with false does not throw when the value
        /// is missing.
        /// </summary>
        private void ApplyAutostart()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)
                                       ?? Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (_chkAutostart.Checked)
                        k.SetValue(RunValue, "\"" + Application.ExecutablePath + "\"");
                    else
                        k.DeleteValue(RunValue, false);
                }
                BxLog.Info("开机自启: " + (_chkAutostart.Checked ? "已开启" : "已关闭"));
            }
            catch (Exception ex)
            {
                // A failure is only logged, so the checkbox can differ from the registry until the
                // next start reads it again.
                BxLog.Warn("写自启注册表失败: " + ex.Message);
            }
        }

        #endregion

        #region 日志缓冲

        /// <summary>
        /// Each line is added to the buffer. The buffer is capped at 512×1024 characters; once past
        /// that, the oldest half is dropped, so 600,000 characters become 300,000.
        /// </summary>
        private void OnLogLine(string line)
        {
            if (_txtLog == null || _txtLog.IsDisposed) return;
            lock (_logLock)
            {
                _pendingLog.AppendLine(line);
                // 没人看日志时攒着但别无限涨
                if (_pendingLog.Length > 512 * 1024) _pendingLog.Remove(0, _pendingLog.Length / 2);
            }
            // 只有日志页在前面才投 UI 消息；别的页就靠切页时灌入，省掉备份高峰期的上下文切换
            if (_pages != null && _pages.Current == "log")
            {
                // The flush is posted through the log box, so it runs on the UI thread.
                try { _txtLog.BeginInvoke(new Action(delegate { FlushPendingLog(); })); }
                catch { }
            }
        }

        /// <summary>
        /// The buffer is copied and cleared under the lock, and the lines are written outside it.
        /// The text is split on '\n' and a trailing '\r' from AppendLine is removed, so empty
        /// pieces are skipped.
        /// </summary>
        private void FlushPendingLog()
        {
            string chunk;
            lock (_logLock)
            {
                if (_pendingLog.Length == 0) return;
                chunk = _pendingLog.ToString();
                _pendingLog.Clear();
            }
            foreach (string line in chunk.Split('\n'))
            {
                string s = line.TrimEnd('\r');
                if (s.Length > 0) AppendLog(s);
            }
        }

        // 日志框超过 400KB 就清空，免得 AppendText 越来越慢
        private void AppendLog(string line)
        {
            if (_txtLog.TextLength > 400 * 1024) _txtLog.Clear();
            _txtLog.AppendText(line + Environment.NewLine);
        }

        #endregion

        #region 生命周期

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into hiding; other close reasons, such as shutdown, go
            // on to stop the timers and hide the tray icon.
            if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _tray.ShowBalloonTip(1500, "BackupBox", "已缩到托盘继续按计划备份；托盘右键退出。", ToolTipIcon.Info);
                return;
            }
            _uiTimer.Stop();
            _schedTimer.Stop();
            if (_hbTimer != null) _hbTimer.Stop();
            _tray.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stops the timers again in case the form is disposed without closing, then disposes the
        /// tray before its icon. The fields are set to null so that a second call skips them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (_uiTimer != null) _uiTimer.Stop();
                    if (_schedTimer != null) _schedTimer.Stop();
                    if (_hbTimer != null) _hbTimer.Stop();
                }
                catch { }
                if (_tray != null) { try { _tray.Visible = false; } catch { } _tray.Dispose(); _tray = null; }
                if (_trayIcon != null) { _trayIcon.Dispose(); _trayIcon = null; }
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
