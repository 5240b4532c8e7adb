/*
 * Appends timestamped INFO, WARN and ERROR lines to a per-day file in the directory given to Init.
 * It also keeps the latest 500 lines in a queue, which Recent copies out, and raises Line for each
 * line written. Lines written before Init still reach the queue and Line, but go to no file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BackupBox.Common
{
    /// <summary>进程内日志：每天一个文件，任意线程可写，最近几百行留在内存给日志页。</summary>
    public static class BxLog
    {
        private const int RecentMax = 500;
        private static readonly object _lock = new object();
        private static readonly Queue<string> _recent = new Queue<string>();
        private static string _dir;

        /// <summary>每写一行触发一次，可能来自任何线程。</summary>
        public static event Action<string> Line;

        public static void Init(string logDir)
        {
            Directory.CreateDirectory(logDir);
            _dir = logDir;
        }

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Warn(string msg) { Write("WARN", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }

        public static string[] Recent()
        {
            lock (_lock) return _recent.ToArray();
        }

        private static void Write(string level, string msg)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + msg;
            lock (_lock)
            {
                _recent.Enqueue(line);
                // The queue is trimmed right after each enqueue, so it never holds more than
                // RecentMax lines, and the oldest line is dropped first.
                if (_recent.Count > RecentMax) _recent.Dequeue();
                try
                {
                    if (_dir != null)
                        File.AppendAllText(Path.Combine(_dir, "agent-" + now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                }
                catch { } // 写不了日志文件不能拖垮备份
            }
            // Handlers run outside the lock on the writing thread, so a slow handler does not hold
            // up other writers.
            Action<string> h = Line;
            if (h != null) h(line);
        }
    }
}
