/*
 * Provides two modal dialogs and a SQLite-backed store for backup tasks. TaskDialog fills in a
 * TaskRow, either the one passed in or a new enabled one, and only writes to it after its checks
 * pass. BindDialog collects a trimmed agent ID and token. TaskDb keeps tasks and key/value
 * settings in one SQLite file. Each TaskDb call opens its own pooled connection inside a shared
 * lock, so calls on one instance never overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BackupBox.Common;

namespace BackupBox.Agent
{
    /// <summary>添加/编辑一条备份任务的对话框。</summary>
    public class TaskDialog : Form
    {
        private readonly TextBox _txtAlias, _txtPath;
        private readonly NumericUpDown _numInterval, _numKeep;

        /// <summary>
        /// When editing, this is the same object the caller passed in. OnOk changes it in place,
        /// while Cancel leaves it untouched.
        /// </summary>
        public TaskRow Task { get; private set; }

        public TaskDialog(TaskRow existing)
        {
            Widgets.ThemeForm(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = existing == null ? "添加备份任务" : "编辑备份任务";
            ClientSize = new Size(548, 274);

            _txtAlias = new TextBox { Width = 340 };
            _txtPath = new TextBox { Width = 300 };
            _numInterval = new NumericUpDown { Minimum = 0, Maximum = 8760, Value = 6, Width = 80, Height = 22 };
            _numKeep = new NumericUpDown { Minimum = 0, Maximum = 3650, Value = 0, Width = 80, Height = 22 };

            var grid = new FormGrid(160) { Location = new Point(18, 18), Width = 512 };
            grid.Add("别名(字母数字):", Widgets.Field(_txtAlias, 340));

            var btnPick = Widgets.Button("浏览…", (s, e) =>
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "选择 SQLite 数据库文件";
                    dlg.Filter = "数据库文件 (*.db;*.sqlite;*.db3)|*.db;*.sqlite;*.db3|所有文件 (*.*)|*.*";
                    if (dlg.ShowDialog(this) == DialogResult.OK) _txtPath.Text = dlg.FileName;
                }
            }, false);
            grid.Add("db 文件路径:", FieldRow(Widgets.Field(_txtPath, 300), btnPick));

            grid.Add("间隔小时(0=仅手动):", Widgets.Field(_numInterval, 110));
            grid.Add("保留天数(0=跟随):", Widgets.Field(_numKeep, 110));
            Controls.Add(grid);

            var buttons = DialogButtons();
            var btnOk = Widgets.Button("确定", (s, e) => OnOk(), true);
            // DialogResult is set to None so that clicking or pressing Enter runs OnOk without
            // closing the form. Only OnOk sets DialogResult.OK, after validation.
            btnOk.DialogResult = DialogResult.None;
            var btnCancel = Widgets.Button("取消", null, false);
            btnCancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(btnOk);
            buttons.Controls.Add(btnCancel);
            Controls.Add(buttons);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            if (existing != null)
            {
                _txtAlias.Text = existing.Alias;
                _txtPath.Text = existing.Path;
                // Out-of-range stored values are clamped, not rejected. For example, IntervalHours
                // 10000 becomes 8760 and -3 becomes 0. This keeps the assignment from throwing.
                _numInterval.Value = Math.Max(_numInterval.Minimum, Math.Min(_numInterval.Maximum, existing.IntervalHours));
                _numKeep.Value = Math.Max(_numKeep.Minimum, Math.Min(_numKeep.Maximum, existing.KeepDays));
            }
            // A new row starts with Enabled = true, and its Id is left at 0 until TaskDb.Add fills
            // it.
            Task = existing ?? new TaskRow { Enabled = true };
        }

        /// <summary>一行横向排列的控件（浏览按钮等）。</summary>
        private static FlowLayoutPanel FieldRow(params Control[] cs)
        {
            // AutoSize lets the text box and the browse button sit side by side at their natural
            // widths. WrapContents = false keeps them on one line.
            var row = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Card, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
            foreach (var c in cs) row.Controls.Add(c);
            return row;
        }

        /// <summary>
        /// Shared with BindDialog. RightToLeft flow means the first button added ends up at the far
        /// right.
        /// </summary>
        internal static FlowLayoutPanel DialogButtons()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = Theme.Page,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(18, 12, 18, 0),
            };
        }

        private void OnOk()
        {
            // The empty check applies to the value returned by Util.SafeName, so any input it
            // reduces to empty is rejected.
            string alias = Util.SafeName(_txtAlias.Text.Trim());
            string path = _txtPath.Text.Trim();
            if (string.IsNullOrEmpty(alias)) { MessageBox.Show("别名不能为空（只用字母数字和 . _ -）", "BackupBox"); return; }
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { MessageBox.Show("db 文件路径不存在，请检查。", "BackupBox"); return; }
            // This runs only after File.Exists has passed, so the header check always sees a real
            // file.
            if (!SqliteSnapshot.LooksLikeSqlite(path)) { MessageBox.Show("这个文件的头不是 SQLite 格式，确认选对了吗？", "BackupBox"); return; }
            // Task is written only after all three checks succeed. A rejected attempt leaves an
            // existing row unchanged.
            Task.Alias = alias;
            Task.Path = path;
            // Both controls have integer bounds of at most 8760, so the decimal-to-int cast cannot
            // overflow.
            Task.IntervalHours = (int)_numInterval.Value;
            Task.KeepDays = (int)_numKeep.Value;
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>手动绑定 ID/令牌的对话框（改令牌后接回原有身份用）。</summary>
    public class BindDialog : Form
    {
        private readonly TextBox _txtId, _txtToken;
        /// <summary>
        /// Each read trims the current text box contents, so callers always get the live, trimmed
        /// value.
        /// </summary>
        public string AgentIdValue { get { return _txtId.Text.Trim(); } }
        public string TokenValue { get { return _txtToken.Text.Trim(); } }

        public BindDialog(string agentId, string token)
        {
            Widgets.ThemeForm(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "手动绑定备份端下发的身份";
            ClientSize = new Size(484, 232);

            _txtId = new TextBox { Width = 320, Text = agentId ?? "" };
            // The token is masked on screen, but TokenValue still returns the plain text.
            _txtToken = new TextBox { Width = 320, Text = token ?? "", UseSystemPasswordChar = true };

            var grid = new FormGrid(96) { Location = new Point(18, 16), Width = 448 };
            grid.Add("数据端 ID", Widgets.Field(_txtId, 330));
            grid.Add("令牌", Widgets.Field(_txtToken, 330));
            Label noteLbl;
            grid.AddSpan(Widgets.Note("用于备份端「重置令牌」后重新接入，能保留原有备份归属。\n填错会导致心跳与上传被拒（401）。", Theme.Info, Theme.InfoSoft, out noteLbl));
            Controls.Add(grid);

            var buttons = TaskDialog.DialogButtons();
            var btnOk = Widgets.Button("保存并测试", (s, e) =>
            {
                // The same trimmed properties are checked here. An ID or token made only of spaces
                // counts as empty.
                if (string.IsNullOrEmpty(AgentIdValue) || string.IsNullOrEmpty(TokenValue))
                { MessageBox.Show("ID 和令牌都不能为空。", "BackupBox"); return; }
                DialogResult = DialogResult.OK;
            }, true);
            btnOk.DialogResult = DialogResult.None;
            var btnCancel = Widgets.Button("取消", null, false);
            btnCancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(btnOk);
            buttons.Controls.Add(btnCancel);
            Controls.Add(buttons);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }

    /// <summary>备份任务记录。</summary>
    public class TaskRow
    {
        public long Id;
        public string Alias;
        public string Path;
        public int IntervalHours;
        public int KeepDays;
        public bool Enabled;
        public string LastOkAt;
        public string LastErr;
        public string NextRunAt;
    }

    /// <summary>本地任务库。</summary>
    public class TaskDb
    {
        /// <summary>
        /// Pooling=True lets the per-call Open reuse physical connections, since each method
        /// disposes its connection when it finishes.
        /// </summary>
        private readonly string _connStr;
        /// <summary>
        /// Serializes every read and write on this instance. This also keeps Add's insert and its
        /// last_insert_rowid query together.
        /// </summary>
        private readonly object _lock = new object();

        public TaskDb(string dbPath)
        {
            _connStr = "Data Source=" + dbPath + ";Version=3;Pooling=True;";
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                // IF NOT EXISTS lets the constructor run against an existing file without touching
                // stored tasks or settings.
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS tasks(" +
                    " id INTEGER PRIMARY KEY AUTOINCREMENT, alias TEXT NOT NULL, path TEXT NOT NULL, interval_hours INTEGER NOT NULL DEFAULT 6, keep_days INTEGER NOT NULL DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1, last_ok_at TEXT, last_err TEXT, next_run_at TEXT);" +
                    "CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);";
                cmd.ExecuteNonQuery();
            }
        }

        private System.Data.SQLite.SQLiteConnection Open()
        {
            var con = new System.Data.SQLite.SQLiteConnection(_connStr);
            con.Open();
            return con;
        }

        public string Get(string key, string def)
        {
            lock (_lock)
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM settings WHERE key=@k";
                cmd.Parameters.AddWithValue("@k", key);
                var v = cmd.ExecuteScalar();
                // A missing key or a NULL value returns def. Because Set stores null as "", a key
                // set to null later reads back as "", not def.
                return v == null || v == DBNull.Value ? def : Convert.ToString(v);
            }
        }

        public void Set(string key, string value)
        {
            lock (_lock)
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                // key is the primary key, so INSERT OR REPLACE overwrites an existing entry
                // instead of adding a duplicate.
                cmd.CommandText = "INSERT OR REPLACE INTO settings(key,value) VALUES(@k,@v)";
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@v", value ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        public List<TaskRow> List()
        {
            var list = new List<TaskRow>();
            lock (_lock)
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                // Rows come back in id order, which is insertion order given AUTOINCREMENT.
                cmd.CommandText = "SELECT id,alias,path,interval_hours,keep_days,enabled,last_ok_at,last_err,next_run_at FROM tasks ORDER BY id";
                using (var r = cmd.ExecuteReader())
                {
                    // alias and path are NOT NULL, so GetString is used directly. The three
                    // nullable text columns are mapped to "".
                    while (r.Read()) list.Add(new TaskRow
                    {
                        Id = r.GetInt64(0), Alias = r.GetString(1), Path = r.GetString(2),
                        IntervalHours = r.GetInt32(3), KeepDays = r.GetInt32(4),
                        Enabled = r.GetInt32(5) != 0,
                        LastOkAt = r.IsDBNull(6) ? "" : r.GetString(6),
                        LastErr = r.IsDBNull(7) ? "" : r.GetString(7),
                        NextRunAt = r.IsDBNull(8) ? "" : r.GetString(8),
                    });
                }
            }
            return list;
        }

        public void Add(TaskRow t)
        {
            lock (_lock)
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                // enabled is always written as 1 regardless of t.Enabled. next_run_at is seeded
                // with Util.Now().
                cmd.CommandText = "INSERT INTO tasks(alias,path,interval_hours,keep_days,enabled,next_run_at) VALUES(@a,@p,@i,@k,1,@n)";
                cmd.Parameters.AddWithValue("@a", t.Alias);
                cmd.Parameters.AddWithValue("@p", t.Path);
                cmd.Parameters.AddWithValue("@i", t.IntervalHours);
                cmd.Parameters.AddWithValue("@k", t.KeepDays);
                cmd.Parameters.AddWithValue("@n", Util.Now());
                cmd.ExecuteNonQuery();
                // last_insert_rowid is per connection, so it must run on this same connection
                // before it is disposed. The parameters are cleared because the new query takes
                // none.
                cmd.CommandText = "SELECT last_insert_rowid()";
                cmd.Parameters.Clear();
                var v = cmd.ExecuteScalar();
                // The generated id is written back into the caller's TaskRow, so later Update,
                // Delete or SetResult calls can target this row.
                if (v != null && v != DBNull.Value) t.Id = Convert.ToInt64(v);
            }
        }

        public void Update(TaskRow t)
        {
            lock (_lock)
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                // Only the user-editable columns are changed here. last_ok_at, last_err and
                // next_run_at are left to SetResult. An Id with no matching row updates nothing.
                cmd.CommandText = "UPDATE tasks SET alias=@a,path=@p,interval_hours=@i,keep_days=@k,enabled=@e WHERE id=@id";
                cmd.Parameters.AddWithValue("@a", t.Alias);
                cmd.Parameters.AddWithValue("@p", t.Path);
                cmd.Parameters.AddWithValue("@i", t.IntervalHours);
                cmd.Parameters.AddWithValue("@k", t.KeepDays);
                cmd.Parameters.AddWithValue("@e", t.Enabled ? 1 : 0);
                cmd.Parameters.AddWithValue("@id", t.Id);
                cmd.ExecuteNonQuery();
            }
        }

        public void Delete(long id)
        {
            lock (_lock)
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                // Deleting an id that does not exist affects zero rows and raises no error.
                cmd.CommandText = "DELETE FROM tasks WHERE id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        public void SetResult(long id, string okAt, string err, string nextRun)
        {
            lock (_lock)
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                // COALESCE keeps the stored last_ok_at whenever @ok is NULL, so a run without a
                // success time does not erase the previous one. last_err and next_run_at are
                // always overwritten.
                cmd.CommandText = "UPDATE tasks SET last_ok_at=COALESCE(@ok,last_ok_at), last_err=@e, next_run_at=@n WHERE id=@id";
                cmd.Parameters.AddWithValue("@ok", okAt);
                // A null err or nextRun is stored as "". List also maps NULL to "", so readers see
                // the same value either way.
                cmd.Parameters.AddWithValue("@e", err ?? "");
                cmd.Parameters.AddWithValue("@n", nextRun ?? "");
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
