/*
 * Runs an Uploader over a TaskDb in a temporary folder against a StubServer on a loopback port,
 * then checks the files and log lines it leaves behind. Every test starts from the server and
 * database the constructor builds. Start rewrites the server_url setting, so a test that starts a
 * second server sends the uploader to that server from then on. Stored reads what the server saved
 * under store/<agent_id>/<alias>. Aliases carry a random suffix because BxLog.Recent is shared by
 * every test in the run.
 */
extern alias stub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackupBox.Common;
using Xunit;
using StubServer = stub::BackupBox.ServerStub.StubServer;

namespace BackupBox.Agent.Tests
{
    /// <summary>Uploader over a TaskDb, as MainForm builds them, against the stand-in backup end.</summary>
    public class BackupEndTests : IDisposable
    {
        readonly string _dir = Helpers.TempDir();
        readonly string _store;
        readonly StubServer _server;
        readonly TaskDb _db;
        readonly Uploader _uploader;

        /// <summary>
        /// The database is created before Start is called, because Start writes server_url into it.
        /// </summary>
        public BackupEndTests()
        {
            _store = Path.Combine(_dir, "store");
            _db = new TaskDb(Path.Combine(_dir, "agent.db"));
            _uploader = new Uploader(_db);
            _server = Start(_store, false);
        }

        /// <summary>Starts a stand-in on a free port and points the agent's address at it.</summary>
        StubServer Start(string store, bool closed)
        {
            int port = Helpers.FreePort();
            StubServer s = new StubServer(store, closed);
            s.Start(port);
            // Only host and port are stored here, with no scheme in front.
            _db.Set("server_url", "127.0.0.1:" + port);
            return s;
        }

        public void Dispose() { _server.Stop(); }

        [Fact]
        public void RegisterThenPing()
        {
            _db.Set("device_name", "front-desk");
            Assert.True(_uploader.Hello().ok);
            // As these tests read it, Register returns null on success and a message on failure.
            Assert.Null(_uploader.Register(false));
            Assert.True(_uploader.HasToken);
            Assert.Null(_uploader.Ping(new List<PingTaskInfo> { new PingTaskInfo { alias = "shop" } }));
            string agents = File.ReadAllText(Path.Combine(_store, "agents.json"));
            Assert.Contains(_db.Get("agent_id", ""), agents);
            Assert.Contains("front-desk", agents);
        }

        [Fact]
        public void ClosedRegistrationSaysSo()
        {
            // A separate store folder keeps this server's files apart from the first server's, and
            // from here on the uploader talks to the closed server.
            StubServer closed = Start(_store + "-closed", true);
            try { Assert.Contains("已关闭注册通道", _uploader.Register(false)); }
            finally { closed.Stop(); }
            // The failed registration left no token behind.
            Assert.False(_uploader.HasToken);
        }

        [Fact]
        public void WrongTokenIsExplainedAs401()
        {
            Assert.Null(_uploader.Register(false));
            // Replaces the token the server issued with one it never issued.
            _db.Set("token", "not-the-token");
            Assert.Contains("备份端不认本机令牌", _uploader.ProbeAuth());
        }

        TaskRow Task(string alias, string dbPath)
        {
            TaskRow t = new TaskRow { Alias = alias, Path = dbPath, IntervalHours = 6 };
            _db.Add(t);
            return _db.List().Single(r => r.Id == t.Id);
        }

        string[] Stored(string alias)
        {
            string d = Path.Combine(_store, _db.Get("agent_id", ""), alias);
            // Returning an empty array when the folder is missing makes Single fail as an
            // assertion instead of throwing a directory error.
            return Directory.Exists(d) ? Directory.GetFiles(d) : new string[0];
        }

        [Fact]
        public void SmallDatabaseIsStoredOnceAndUnchangedContentSkipped()
        {
            Assert.Null(_uploader.Register(false));
            // The "N" format gives 32 hex digits, and the first six become the suffix.
            string alias = "small" + Guid.NewGuid().ToString("N").Substring(0, 6);
            TaskRow t = Task(alias, Helpers.MakeDb(Path.Combine(_dir, "small.db"), 20, 64));

            Assert.True(_uploader.RunTask(t));
            Assert.Equal(20, Helpers.CountRows(Stored(alias).Single()));

            // A second run over unchanged content must log a skip, and the server must still hold
            // only one file.
            Assert.True(_uploader.RunTask(t));
            Assert.Contains(BxLog.Recent(), l => l.Contains("跳过上传: " + alias));
            Assert.Single(Stored(alias));
        }

        [Fact]
        public void DatabaseOverEightMiBIsStoredThroughChunks()
        {
            Assert.Null(_uploader.Register(false));
            string alias = "big" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Ninety rows of 100,000 random bytes come to 9,000,000 bytes of blobs alone, and the
            // next line confirms that Protocol.ChunkCount splits that size.
            string src = Helpers.MakeDb(Path.Combine(_dir, "big.db"), 90, 100000);
            Assert.True(Protocol.ChunkCount(new FileInfo(src).Length) > 1);

            Assert.True(_uploader.RunTask(Task(alias, src)));
            Assert.Contains(BxLog.Recent(), l => l.Contains("上传完成(分块 2): " + alias));
            Assert.Equal(90, Helpers.CountRows(Stored(alias).Single()));
        }
    }
}
