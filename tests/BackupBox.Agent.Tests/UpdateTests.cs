/*
 * Drives UpdatePanel against an update feed served from the store/update folder of a StubServer on
 * a loopback port. Panel writes the feed's JSON and program file, then builds a panel for version
 * 1.0.0. Only the update_url setting has a real value: every other setting reads its default and
 * every callback does nothing. Check decides from the feed's version, and Download fetches the
 * file and compares its SHA-256 with the feed's.
 */
extern alias stub;
using System;
using System.IO;
using BackupBox.Common;
using Xunit;
using StubServer = stub::BackupBox.ServerStub.StubServer;

namespace BackupBox.Agent.Tests
{
    /// <summary>The update panel against a feed served by the stand-in's /update/ folder.</summary>
    public class UpdateTests : IDisposable
    {
        readonly string _dir = Helpers.TempDir();
        /// <summary>
        /// The port is chosen during field initialisation, before the constructor starts the server
        /// on it.
        /// </summary>
        readonly int _port = Helpers.FreePort();
        readonly StubServer _server;

        public UpdateTests()
        {
            _server = new StubServer(Path.Combine(_dir, "store"), false);
            _server.Start(_port);
        }

        public void Dispose() { _server.Stop(); }

        /// <summary>Publishes a feed naming `newest` and a 1.0.1 file, and builds the panel of a 1.0.0 program.</summary>
        UpdatePanel Panel(string newest, string sha)
        {
            string feed = Path.Combine(_dir, "store", "update");
            Directory.CreateDirectory(feed);
            // This content matches the text the passing tests hash with Sha.
            File.WriteAllText(Path.Combine(feed, "backupbox-agent-1.0.1.exe"), "new program");
            File.WriteAllText(Path.Combine(feed, "backupbox-agent.json"),
                "{\"version\":\"" + newest + "\",\"url\":\"backupbox-agent-1.0.1.exe\",\"sha256\":\"" + sha + "\"}");
            return new UpdatePanel(new UpdateOptions
            {
                App = "backupbox-agent",
                CurrentVersion = "1.0.0",
                MainExe = "backupbox-agent.exe",
                GetSetting = (k, d) => k == "update_url" ? "http://127.0.0.1:" + _port + "/update/" : d,
                SetSetting = delegate { },
                Log = delegate { },
                RequestExit = delegate { },
                IsBusy = () => false,
                DownloadDir = Path.Combine(_dir, "download")
            });
        }

        static string Sha(string text)
        {
            // It is written with the same File.WriteAllText call as the feed file, so equal text
            // gives equal bytes and an equal hash.
            string f = Path.GetTempFileName();
            File.WriteAllText(f, text);
            return Util.Sha256File(f);
        }

        [Fact]
        public void ChecksAndDownloadsANewerVersion()
        {
            // A feed naming 1.0.0 is no newer than the current version, so Check returns false.
            Assert.False(Panel("1.0.0", Sha("new program")).Check());

            UpdatePanel p = Panel("1.0.1", Sha("new program"));
            Assert.True(p.Check());
            // Download returns the path of a local file holding the feed's program.
            Assert.Equal("new program", File.ReadAllText(p.Download()));
        }

        [Fact]
        public void DownloadWithOtherSha256IsRefused()
        {
            UpdatePanel p = Panel("1.0.1", Sha("something else"));
            Assert.True(p.Check());
            // When the hash does not match, Download returns null and leaves no file in the
            // download folder.
            Assert.Null(p.Download());
            Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "download")));
        }
    }
}
