/*
 * Settings panel that checks an update feed, downloads and verifies the new main executable, then
 * swaps it in and asks the host to exit. Check parses the feed into _found and enables the install
 * button. Install calls Download, waits while IsBusy holds, renames the current exe to .old and
 * moves the download into its place. All network and file work runs on pool threads, and every
 * status line goes both to the log and, through Ui, to the label.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace BackupBox.Common
{
    public class UpdateOptions
    {
        public string App;
        public string CurrentVersion;
        /// <summary>程序目录下的主程序文件名，升级时被替换。</summary>
        public string MainExe;
        /// <summary>
        /// Called with a key and a default value; the panel reads update_auto and update_url
        /// through it.
        /// </summary>
        public Func<string, string, string> GetSetting;
        public Action<string, string> SetSetting;
        public Action<string> Log;
        /// <summary>替换完程序文件后调用，由宿主关窗退出。</summary>
        public Action RequestExit;
        /// <summary>为 true 时安装等着，直到备份跑完。</summary>
        public Func<bool> IsBusy;
        public string DownloadDir;
    }

    /// <summary>更新源 {update_url}/{App}.json 的内容；url 可相对于更新源。</summary>
    public class UpdateFeed
    {
        public string version;
        public string url;
        public string sha256;
    }

    /// <summary>「升级与关于」：查更新、下载校验、等备份结束后替换主程序并退出。data 目录不动。</summary>
    public class UpdatePanel : Panel
    {
        private const string DefaultUpdateUrl = "https://backup.example/update";
        private readonly UpdateOptions _o;
        private readonly Label _lblStatus;
        private readonly FlatButton _btnInstall;
        private readonly CheckBox _chkAuto;
        private UpdateFeed _found;

        public UpdatePanel(UpdateOptions o)
        {
            _o = o;
            Height = 200;
            BackColor = Theme.Card;
            Label ver = new Label();
            ver.AutoSize = true;
            ver.Text = "v" + o.CurrentVersion;
            _lblStatus = new Label();
            _lblStatus.AutoSize = true;
            _lblStatus.ForeColor = Theme.Text2;
            _lblStatus.Text = "尚未检查";
            _btnInstall = Widgets.Button("下载并安装", delegate { Background(Install); }, true);
            _btnInstall.Enabled = false;
            _chkAuto = new CheckBox();
            _chkAuto.AutoSize = true;
            _chkAuto.Text = "打开程序时自动检查更新";
            // Auto-check is on when the setting is missing, because the default passed is "1".
            _chkAuto.Checked = o.GetSetting("update_auto", "1") == "1";
            _chkAuto.CheckedChanged += delegate { _o.SetSetting("update_auto", _chkAuto.Checked ? "1" : "0"); };

            FormGrid grid = new FormGrid(110);
            grid.Dock = DockStyle.Top;
            grid.Add("当前版本", ver);
            grid.Add("状态", _lblStatus);
            grid.AddRight(Widgets.ButtonRow(Widgets.Button("检查更新", delegate { Background(delegate { Check(); }); }, false), _btnInstall));
            grid.AddSpan(_chkAuto);
            Controls.Add(grid);
        }

        public void MaybeAutoCheck()
        {
            if (_chkAuto.Checked) Background(delegate { Check(); });
        }

        /// <summary>读更新源；有比当前新的版本时返回 true，并让「下载并安装」可点。</summary>
        public bool Check()
        {
            try
            {
                // Trailing slashes are removed from the configured base before the app name is
                // appended, so a base with or without a final slash gives the same feed address.
                string feedUrl = _o.GetSetting("update_url", DefaultUpdateUrl).TrimEnd('/') + "/" + _o.App + ".json";
                UpdateFeed f;
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    f = JsonConvert.DeserializeObject<UpdateFeed>(wc.DownloadString(feedUrl));
                }
                // All three fields are required; a missing one throws and lands in the catch below
                // as a failed check.
                if (f == null || f.version == null || f.url == null || f.sha256 == null)
                    throw new Exception("更新源内容不完整");
                // Resolves url against the feed address, so a relative name like App-2.0.exe ends
                // up in the same folder as App.json, while an absolute url stays as it is.
                f.url = new Uri(new Uri(feedUrl), f.url).ToString();
                // Versions compare numerically by component, so 1.10 counts as newer than 1.9. A
                // version string that Version cannot parse throws and is reported as a check
                // failure.
                if (new Version(f.version) <= new Version(_o.CurrentVersion))
                {
                    Say("已是最新版本 v" + _o.CurrentVersion);
                    return false;
                }
                _found = f;
                Say("发现新版本 v" + f.version);
                // _found stays set for Download, and the button is enabled on the UI thread
                // through Ui.
                Ui(delegate { _btnInstall.Enabled = true; });
                return true;
            }
            catch (Exception ex)
            {
                Say("检查更新失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>下载 Check 找到的版本到 DownloadDir；SHA-256 与更新源不符就删掉并返回 null。</summary>
        public string Download()
        {
            UpdateFeed f = _found;
            // Without a successful Check first there is nothing to fetch, so Install stops here
            // too.
            if (f == null) return null;
            string file = Path.Combine(_o.DownloadDir, _o.App + "-" + f.version + ".exe");
            try
            {
                Directory.CreateDirectory(_o.DownloadDir);
                Say("正在下载 v" + f.version + " …");
                using (WebClient wc = new WebClient()) wc.DownloadFile(f.url, file);
                // Sha256File returns lowercase hex, so the feed's value is matched
                // case-insensitively.
                if (!string.Equals(Util.Sha256File(file), f.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                    Say("下载的文件 SHA-256 与更新源不符，已丢弃");
                    return null;
                }
                return file;
            }
            catch (Exception ex)
            {
                Say("下载失败: " + ex.Message);
                return null;
            }
        }

        private void Install()
        {
            string file = Download();
            if (file == null) return;
            // Polls every 2 seconds with no limit, so Install stays on its pool thread for as long
            // as IsBusy returns true.
            while (_o.IsBusy())
            {
                Say("有备份正在进行，等它结束再升级 …");
                Thread.Sleep(2000);
            }
            // The exe is found under the application's base directory, not the current directory.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _o.MainExe);
            try
            {
                // A leftover .old from an earlier upgrade is deleted first, because File.Move will
                // not overwrite an existing target.
                if (File.Exists(exe + ".old")) File.Delete(exe + ".old");
                // Windows allows a running executable to be renamed, which frees its name for the
                // downloaded file.
                File.Move(exe, exe + ".old");
                File.Move(file, exe);
            }
            catch (Exception ex)
            {
                Say("替换程序文件失败: " + ex.Message);
                return;
            }
            Say("已换上 v" + _found.version + "（旧版留作 " + _o.MainExe + ".old），程序退出，下次启动即为新版");
            // RequestExit runs on the pool thread, so the host has to marshal any window closing
            // itself.
            _o.RequestExit();
        }

        private void Say(string s)
        {
            _o.Log("升级: " + s);
            Ui(delegate { _lblStatus.Text = s; });
        }

        private void Ui(Action a)
        {
            // BeginInvoke cannot be used before the window handle exists, so in that case the
            // action runs on the caller's thread instead.
            if (IsHandleCreated) BeginInvoke(a);
            else a();
        }

        private static void Background(Action a)
        {
            // The action runs on a thread-pool thread and the caller does not wait for it.
            ThreadPool.QueueUserWorkItem(delegate { a(); });
        }
    }
}
