// Stand-in for the backup end (备份端), the server the agent registers with and pushes its backups
// to; the real one can't be had here. It listens on 127.0.0.1 only and does the real work: agent
// IDs and tokens kept in the store, heartbeats, upload status, chunked uploads joined and checked by
// size and SHA-256, and, under /update/, the files of the update site's feed folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BackupBox.Common;
using Newtonsoft.Json;

namespace BackupBox.ServerStub
{
    public class StubServer
    {
        private readonly string _store;
        private readonly bool _closed;
        private readonly string _agentsFile;
        private readonly Dictionary<string, AgentInfo> _agents;
        private HttpListener _http;

        public StubServer(string store, bool closed)
        {
            _store = Path.GetFullPath(store);
            _closed = closed;
            Directory.CreateDirectory(_store);
            _agentsFile = Path.Combine(_store, "agents.json");
            _agents = File.Exists(_agentsFile)
                ? JsonConvert.DeserializeObject<Dictionary<string, AgentInfo>>(File.ReadAllText(_agentsFile))
                : new Dictionary<string, AgentInfo>();
        }

        public void Start(int port)
        {
            _http = new HttpListener();
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            Thread th = new Thread(delegate()
            {
                while (_http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = _http.GetContext(); } catch { return; }
                    try { Handle(c); }
                    catch (Exception ex) { Console.WriteLine("  error: " + ex.Message); try { Reply(c, 500, new SimpleResponse { error = ex.Message }); } catch { } }
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        public void Stop() { _http.Close(); }

        private void Handle(HttpListenerContext c)
        {
            HttpListenerRequest q = c.Request;
            string path = q.Url.AbsolutePath;
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + q.HttpMethod + " " + q.Url.PathAndQuery);
            if (path == "/api/hello")
            {
                Reply(c, 200, new HelloResponse { ok = true, server_name = "BackupBox 备份端（替身）", server_version = "0.1.0" });
                return;
            }
            if (path.StartsWith("/update/"))
            {
                string file = Path.Combine(_store, "update", Path.GetFileName(path.Substring(8)));
                if (!File.Exists(file)) { Reply(c, 404, new SimpleResponse { error = "not found" }); return; }
                byte[] b = File.ReadAllBytes(file);
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
                return;
            }
            if (path == "/api/register")
            {
                if (_closed) { Reply(c, 403, new RegisterResponse { register_closed = true, error = "注册通道已关闭" }); return; }
                RegisterRequest r = JsonConvert.DeserializeObject<RegisterRequest>(ReadBody(q));
                string id = "agent-" + Guid.NewGuid().ToString("N").Substring(0, 12);
                byte[] t = new byte[24];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(t);
                AgentInfo a = new AgentInfo { token = BitConverter.ToString(t).Replace("-", "").ToLowerInvariant(), device_name = r.device_name, agent_version = r.agent_version };
                lock (_agents) { _agents[id] = a; SaveAgents(); }
                Reply(c, 200, new RegisterResponse { ok = true, agent_id = id, token = a.token });
                return;
            }

            string agentId = q.Headers["X-Agent-Id"] ?? "";
            AgentInfo agent;
            lock (_agents)
                if (!_agents.TryGetValue(agentId, out agent) || agent.token != q.Headers["X-Agent-Token"])
                {
                    Reply(c, 401, new SimpleResponse { error = "unknown agent id or token" });
                    return;
                }

            if (path == "/api/ping")
            {
                PingRequest p = JsonConvert.DeserializeObject<PingRequest>(ReadBody(q));
                lock (_agents)
                {
                    agent.device_name = p.device_name;
                    agent.agent_version = p.agent_version;
                    agent.tasks = p.tasks;
                    agent.last_ping = Util.Now();
                    SaveAgents();
                }
                Reply(c, 200, new SimpleResponse { ok = true });
                return;
            }
            if (path == "/api/upload-status")
            {
                string parts = PartsDir(agentId, q.Headers["X-Alias"], q.QueryString["upload_id"]);
                UploadStatusResponse st = new UploadStatusResponse { have = new List<int>() };
                st.done = File.Exists(Path.Combine(parts, "done")) ? 1 : 0;
                if (Directory.Exists(parts))
                    foreach (string f in Directory.GetFiles(parts, "*.part"))
                        st.have.Add(int.Parse(Path.GetFileNameWithoutExtension(f)));
                Reply(c, 200, st);
                return;
            }
            if (path == "/api/upload")
            {
                if (q.HttpMethod != "POST") { Reply(c, 405, new SimpleResponse { error = "POST only" }); return; }
                Upload(c, agentId);
                return;
            }
            Reply(c, 404, new SimpleResponse { error = "not found" });
        }

        /// <summary>收一块；块齐了就拼起来，核对大小与 SHA-256，对得上才存成 STORE/agent/alias/filename。</summary>
        private void Upload(HttpListenerContext c, string agentId)
        {
            HttpListenerRequest q = c.Request;
            string alias = Util.SafeName(q.Headers["X-Alias"]);
            string filename = Path.GetFileName(q.Headers["X-Filename"] ?? "");
            long size = long.Parse(q.Headers["X-Size"]);
            string sha = q.Headers["X-Sha256"];
            int idx = int.Parse(q.Headers["X-Chunk-Idx"]);
            int total = int.Parse(q.Headers["X-Chunk-Total"]);
            string parts = PartsDir(agentId, alias, q.Headers["X-Upload-Id"]);
            Directory.CreateDirectory(parts);
            // 先写 .tmp，收完整了才改名成 .part，断在半路的块不算已有
            string tmp = Path.Combine(parts, idx + ".tmp"), part = Path.Combine(parts, idx + ".part");
            using (FileStream fs = File.Create(tmp)) q.InputStream.CopyTo(fs);
            File.Delete(part);
            File.Move(tmp, part);
            for (int i = 0; i < total; i++)
                if (!File.Exists(Path.Combine(parts, i + ".part"))) { Reply(c, 200, new SimpleResponse { ok = true }); return; }

            string joined = Path.Combine(parts, "joined");
            using (FileStream outFs = File.Create(joined))
                for (int i = 0; i < total; i++)
                    using (FileStream inFs = File.OpenRead(Path.Combine(parts, i + ".part"))) inFs.CopyTo(outFs);
            for (int i = 0; i < total; i++) File.Delete(Path.Combine(parts, i + ".part"));
            if (new FileInfo(joined).Length != size || Util.Sha256File(joined) != sha)
            {
                File.Delete(joined);
                Console.WriteLine("  size/SHA-256 mismatch, nothing stored");
                Reply(c, 400, new SimpleResponse { error = "size or sha256 mismatch" });
                return;
            }
            string dir = Path.Combine(_store, agentId, alias);
            Directory.CreateDirectory(dir);
            File.Copy(joined, Path.Combine(dir, filename), true);
            File.Delete(joined);
            File.WriteAllText(Path.Combine(parts, "done"), Util.Now());
            Console.WriteLine("  stored " + Path.Combine(dir, filename) + " (" + Util.HumanSize(size) + ")");
            Reply(c, 200, new SimpleResponse { ok = true });
        }

        private string PartsDir(string agentId, string alias, string uploadId)
        {
            return Path.Combine(_store, agentId, ".uploads", Util.SafeName(alias), Util.SafeName(uploadId));
        }

        private void SaveAgents()
        {
            File.WriteAllText(_agentsFile, JsonConvert.SerializeObject(_agents, Formatting.Indented));
        }

        private static string ReadBody(HttpListenerRequest q)
        {
            using (StreamReader sr = new StreamReader(q.InputStream, Encoding.UTF8)) return sr.ReadToEnd();
        }

        private static void Reply(HttpListenerContext c, int status, object body)
        {
            byte[] b = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }

    public class AgentInfo
    {
        public string token;
        public string device_name;
        public string agent_version;
        public string last_ping;
        public List<PingTaskInfo> tasks;
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 9900;
            string store = "store";
            bool closed = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--store") store = args[++i];
                else if (args[i] == "--closed") closed = true;
            }
            StubServer s = new StubServer(store, closed);
            s.Start(port);
            Console.WriteLine("backup end stand-in on http://127.0.0.1:" + port + "/ store=" + Path.GetFullPath(store) + (closed ? " (registration closed)" : ""));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
