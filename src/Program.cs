/*
 * Starts the agent as a single desktop instance, where a named mutex rejects a second launch with
 * a message. It then records the assembly version, creates a data folder beside the executable,
 * starts logging into a logs folder and runs the main form. Any exception thrown during startup or
 * while the form runs is logged and shown.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BackupBox.Common;

namespace BackupBox.Agent
{
    public static class Program
    {
        public static string AppVersion = "0.0.0";

        /// <summary>
        /// Held in a static field so the mutex stays referenced and owned for the whole run.
        /// </summary>
        static Mutex _mutex;
        public static string DataDir;
        public static string LogDir;

        [STAThread]
        static void Main(string[] args)
        {
            // 单实例互斥体
            bool created;
            _mutex = new Mutex(true, "BackupBox.Agent.SingleInstance", out created);
            if (!created)
            {
                MessageBox.Show(
                    "BackupBox 数据端已经在运行（看系统托盘）。",
                    "BackupBox",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk
                );
                return;
            }

            try
            {
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                DataDir = Path.Combine(baseDir, "data");
                LogDir = Path.Combine(baseDir, "logs");
                Directory.CreateDirectory(DataDir);

                BxLog.Init(LogDir);
                BxLog.Info("=== BackupBox 数据端 v" + AppVersion + " 启动 ===");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the main form closes.
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                BxLog.Error("致命错误: " + ex.ToString());
                MessageBox.Show(
                    "启动失败: " + ex.Message,
                    "BackupBox",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }
    }
}
