/*
 * Uploads SQLite database snapshots to a backup server over HTTP, and handles this agent's
 * registration and heartbeat. The server URL, agent id and token live in the TaskDb key store.
 * Register writes the id and token, and NewRequest attaches them to every later call. RunTask
 * snapshots a file and hashes it, then asks UploadStatus which chunks the server already holds. It
 * sends the missing chunks through SendChunkBytes and reports success only after AckStored sees
 * the server mark the upload done. Most public methods return null on success and a user-facing
 * message on failure, while RunTask signals failure by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using BackupBox.Common;
using Newtonsoft.Json;

namespace BackupBox.Agent
{
    public class Uploader
    {
        private readonly TaskDb _db;
        /// <summary>
        /// The ServicePointManager settings are process-wide, so they apply to every HttpWebRequest
        /// in the process, not only to this instance's requests.
        /// </summary>
        public Uploader(TaskDb db)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errs) => errs == System.Net.Security.SslPolicyErrors.None; // 只认受信任的证书
            _db = db;
        }

        private string Base
        {
            get
            {
                string u = (_db.Get("server_url", "") ?? "").TrimEnd('/');
                return (u.StartsWith("http://") || u.StartsWith("https://")) ? u : ("http://" + u);
            }
        }

        /// <summary>
        /// True when any non-empty token is stored. It does not check whether the server still
        /// accepts that token.
        /// </summary>
        public bool HasToken { get { return !string.IsNullOrEmpty(_db.Get("token", "")); } }

        /// <summary>
        /// Write buffering is off and chunked encoding is disabled, so every caller that sends a
        /// body must set ContentLength before GetRequestStream. The agent headers are added only
        /// once an agent_id exists, and the stored token is sent with it as is.
        /// </summary>
        private HttpWebRequest NewRequest(string method, string path)
        {
            var r = (HttpWebRequest)WebRequest.Create(Base + path);
            r.Method = method;
            r.Timeout = 30000;          // GetResponse / 查响应超时 30 秒
            r.ReadWriteTimeout = 120000; // 流写超时 2 分钟
            r.AllowWriteStreamBuffering = false;
            r.SendChunked = false;
            if (!string.IsNullOrEmpty(_db.Get("agent_id", "")))
            {
                r.Headers["X-Agent-Id"] = _db.Get("agent_id", "");
                r.Headers["X-Agent-Token"] = _db.Get("token", "");
            }
            return r;
        }

        private static string ReadResp(WebResponse resp)
        {
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Builds its request directly instead of through NewRequest, so no agent headers are sent.
        /// Any failure, including an unparseable reply, is logged and turned into null.
        /// </summary>
        public HelloResponse Hello()
        {
            try
            {
                var r = (HttpWebRequest)WebRequest.Create(Base + "/api/hello");
                r.Method = "GET"; r.Timeout = 10000;
                using (var resp = r.GetResponse()) return JsonConvert.DeserializeObject<HelloResponse>(ReadResp(resp));
            }
            catch (Exception ex) { BxLog.Warn("hello 失败: " + ex.Message); return null; }
        }

        /// <summary>
        /// Returns null both on success and when it is skipped because a token already exists and
        /// force is false; any other result is a message for the user. Only WebException is caught
        /// here, so other exceptions reach the caller.
        /// </summary>
        public string Register(bool force)
        {
            if (!force && HasToken) return null;
            try
            {
                var r = (HttpWebRequest)WebRequest.Create(Base + "/api/register");
                r.Method = "POST"; r.ContentType = "application/json"; r.Timeout = 15000;
                string body = JsonConvert.SerializeObject(new RegisterRequest
                {
                    device_name = _db.Get("device_name", Environment.MachineName),
                    hostname = Environment.MachineName,
                    agent_version = Program.AppVersion
                });
                byte[] b = Encoding.UTF8.GetBytes(body);
                r.ContentLength = b.Length;
                using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
                using (var resp = r.GetResponse())
                {
                    var rr = JsonConvert.DeserializeObject<RegisterResponse>(ReadResp(resp));
                    if (rr != null && rr.ok)
                    {
                        // Credentials are stored only when the server answers ok, so a rejected
                        // attempt leaves any earlier id and token untouched.
                        _db.Set("agent_id", rr.agent_id);
                        _db.Set("token", rr.token);
                        BxLog.Info("注册成功: agent_id=" + rr.agent_id);
                        return null;
                    }
                    return rr != null ? DescribeFail(rr) : "注册被拒：备份端应答无法解析";
                }
            }
            catch (WebException wex)
            {
                string body = "";
                // Reading the error body can itself fail; that failure is swallowed and body stays
                // empty.
                try { if (wex.Response != null) body = ReadResp(wex.Response); } catch { }
                BxLog.Warn("注册异常: " + wex.Message + " " + body);
                try
                {
                    // An error status may still carry a JSON register reply, for example one with
                    // register_closed set. That reply is preferred over the generic HTTP message.
                    var rr = JsonConvert.DeserializeObject<RegisterResponse>(body);
                    if (rr != null) return DescribeFail(rr);
                }
                catch { }
                return "注册失败: " + Friendly(wex, body);
            }
        }

        private static string DescribeFail(RegisterResponse r)
        {
            if (r.register_closed)
                return "备份端已关闭注册通道，请让对方在「配置」页勾上「允许新数据端注册」后重试。";
            return "注册被拒: " + (r.error ?? "未知原因");
        }

        /// <summary>
        /// Maps 401 to a hint to re-register or bind manually, and maps 403 to a denial that
        /// includes the server's body text. Every other case falls back to the exception message.
        /// </summary>
        private static string Friendly(WebException wex, string detail)
        {
            var hr = wex.Response as HttpWebResponse;
            if (hr != null)
            {
                if (hr.StatusCode == HttpStatusCode.Unauthorized)
                    return "备份端不认本机令牌（可能已被吊销或重置）。请点「重新注册」，或在「手动绑定」里填备份端给的 ID/令牌。";
                if (hr.StatusCode == HttpStatusCode.Forbidden)
                    return "备份端拒绝访问" + (string.IsNullOrEmpty(detail) ? "" : ": " + detail);
            }
            return wex.Message;
        }

        /// <summary>
        /// Returns null on success or an error message. Without a stored token it returns a message
        /// and never contacts the server.
        /// </summary>
        public string Ping(List<PingTaskInfo> tasks)
        {
            if (!HasToken) return "本机还没有令牌（先注册或手动绑定）";
            try
            {
                HttpWebRequest r = NewRequest("POST", "/api/ping");
                r.ContentType = "application/json"; r.Timeout = 15000;
                string body = JsonConvert.SerializeObject(new PingRequest
                {
                    device_name = _db.Get("device_name", Environment.MachineName),
                    agent_version = Program.AppVersion,
                    tasks = tasks
                });
                byte[] b = Encoding.UTF8.GetBytes(body);
                r.ContentLength = b.Length;
                using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
                // The response body is read and discarded, so any successful status counts as a
                // delivered heartbeat.
                using (var resp = r.GetResponse()) ReadResp(resp);
                return null;
            }
            catch (WebException we)
            {
                string bs = "";
                try { if (we.Response != null) bs = ReadResp(we.Response); } catch { }
                string msg = Friendly(we, bs);
                BxLog.Warn("心跳失败: " + msg);
                return msg;
            }
            catch (Exception ex)
            {
                BxLog.Warn("心跳失败: " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// An empty task list turns the heartbeat into a check of whether the server accepts the
        /// current credentials.
        /// </summary>
        public string ProbeAuth() { return Ping(new List<PingTaskInfo>()); }
        /// <summary>
        /// Returns true on every successful path, including the skip when the content is unchanged.
        /// Every failure is thrown: a missing source file, a snapshot error, chunks exhausting
        /// their retries, or no confirmation from the server.
        /// </summary>
        public bool RunTask(TaskRow t)
        {
            if (!File.Exists(t.Path))
                throw new FileNotFoundException("数据库文件不存在: " + t.Path);

            string tmpDir = Path.Combine(Path.GetTempPath(), "backupbox");
            Directory.CreateDirectory(tmpDir);
            // The snapshot path depends only on the sanitized alias, so two tasks whose aliases
            // sanitize to the same name write the same temp file.
            string snapFile = Path.Combine(tmpDir, "snap_" + Util.SafeName(t.Alias) + ".db");
            try
            {
                BxLog.Info("快照: " + t.Path + " → " + snapFile);
                SqliteSnapshot.Take(t.Path, snapFile);
                long size = new FileInfo(snapFile).Length;
                string sha = Util.Sha256File(snapFile);
                // uid 包含 sha/size，同一内容重试必得相同 uid；内容变了 uid 就变 → 不会错绑历史分块
                string uid = sha.Substring(0, 24) + "-" + size;
                // The filename uses local time and changes on every retry, while uid stays the
                // same for identical content.
                string filename = DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".db";
                BxLog.Info("快照完成: " + t.Alias + " size=" + size + " sha=" + sha.Substring(0, 16) + " uid=" + uid);

                // 同一次内容已存在备份端（曾传完或已合并成最终包）→ 跳过，免重复传
                var st0 = UploadStatus(uid, Util.SafeName(t.Alias));
                if (st0 != null && st0.done == 1)
                {
                    BxLog.Info("内容未变（备份端已有相同 SHA），跳过上传: " + t.Alias);
                    return true;
                }
                // A null status, from a failed query or an empty reply, yields an empty set, so
                // every chunk is sent.
                var have = (st0 != null && st0.have != null) ? new HashSet<int>(st0.have) : new HashSet<int>();

                int total = Protocol.ChunkCount(size);
                // The single-chunk path opens its own stream through SendChunk. It still runs
                // AckStored when chunk 0 is already present, because the upload was not reported
                // done.
                if (total == 1)
                {
                    // 小文件：单包
                    if (!have.Contains(0)) SendChunk(uid, t, filename, sha, size, snapFile, 0, 1);
                    AckStored(uid, t, size, sha);
                    BxLog.Info("上传完成(单包): " + t.Alias + " " + Util.HumanSize(size));
                    return true;
                }

                // 分块上传（8MB/块）
                using (var fs = new FileStream(snapFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var cbuf = new byte[Protocol.ChunkSize];
                    for (int i = 0; i < total; i++)
                    {
                        if (have.Contains(i)) continue; // 续传：备份端已有此块
                        // The cast to long keeps the offset from overflowing int once i times
                        // ChunkSize passes about 2 GB.
                        fs.Position = (long)i * Protocol.ChunkSize;
                        // The last chunk is usually short. Passing read on means only those bytes
                        // are sent, even though the reused buffer still holds bytes from the
                        // previous chunk.
                        int read = fs.Read(cbuf, 0, cbuf.Length);
                        SendChunkBytes(uid, t, filename, sha, size, i, total, cbuf, read);
                    }
                }
                AckStored(uid, t, size, sha);
                BxLog.Info("上传完成(分块 " + total + "): " + t.Alias + " " + Util.HumanSize(size));
                return true;
            }
            finally
            {
                // 无论成败都清理快照；uid/就绪状态在备份端保留用于续传
                try { if (File.Exists(snapFile)) File.Delete(snapFile); } catch { }
            }
        }

        // 发送后向备份端查询是否已收妥；未确认者本次按失败处理。
        private void AckStored(string uid, TaskRow t, long size, string sha)
        {
            // Makes three status checks with a 500 ms sleep after each one, including the last, so
            // it waits about 1.5 s plus request time before throwing.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var st = UploadStatus(uid, Util.SafeName(t.Alias));
                if (st != null && st.done == 1) return; // 备份端已验 SHA/大小 → 数据已确认，可放心删
                System.Threading.Thread.Sleep(500);     // 备份端可能还在异步合并分块/校验 SHA，稍等复查
            }
            throw new Exception("备份端未确认收妥（可能 SHA/大小校验未通过或已掉线），本次按失败处理: sha=" + sha.Substring(0, 12) + " size=" + size);
        }

        /// <summary>
        /// Any failure, network or parse, is logged at info level and returns null. Callers treat
        /// null as nothing stored yet.
        /// </summary>
        private UploadStatusResponse UploadStatus(string uid, string alias)
        {
            try
            {
                var r = NewRequest("GET", "/api/upload-status?upload_id=" + Uri.EscapeDataString(uid));
                r.Headers["X-Alias"] = alias;
                r.Timeout = 15000;
                using (var resp = r.GetResponse()) return JsonConvert.DeserializeObject<UploadStatusResponse>(ReadResp(resp));
            }
            catch (Exception ex) { BxLog.Info("查询续传状态失败（按全新上传处理）: " + ex.Message); return null; }
        }

        /// <summary>
        /// Opens the snapshot separately and reads at most one chunk at offset idx times ChunkSize.
        /// </summary>
        private void SendChunk(string uid, TaskRow t, string filename, string sha, long size, string snapFile, int idx, int total)
        {
            using (var fs = new FileStream(snapFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Position = (long)idx * Protocol.ChunkSize;
                var buf = new byte[Protocol.ChunkSize];
                int len = fs.Read(buf, 0, buf.Length);
                SendChunkBytes(uid, t, filename, sha, size, idx, total, buf, len);
            }
        }

        /// <summary>
        /// Makes two attempts with a 3 s pause between them. After the second failure it throws the
        /// last error.
        /// </summary>
        private void SendChunkBytes(string uid, TaskRow t, string filename, string sha, long size, int idx, int total, byte[] buf, int len)
        {
            Exception lastErr = null;
            for (int attempt = 1; attempt <= 2; attempt++) // 分块简单重试 2 次
            {
                try
                {
                    var r = NewRequest("POST", "/api/upload");
                    // The body length equals the bytes actually read, which NewRequest requires
                    // because buffering and chunking are off.
                    r.ContentLength = len;
                    r.Timeout = 60000;          // 等响应 60 秒（备份端写盘+校验上限）
                    r.ReadWriteTimeout = 180000; // 写请求体 3 分钟
                    r.Headers["X-Alias"] = Util.SafeName(t.Alias);
                    r.Headers["X-Filename"] = filename;
                    r.Headers["X-Size"] = size.ToString();
                    r.Headers["X-Sha256"] = sha;
                    r.Headers["X-Chunk-Idx"] = idx.ToString();
                    r.Headers["X-Chunk-Total"] = total.ToString();
                    r.Headers["X-Upload-Id"] = uid;
                    using (var s = r.GetRequestStream()) s.Write(buf, 0, len);
                    using (var resp = r.GetResponse())
                    {
                        string body = ReadResp(resp);
                        var rr = JsonConvert.DeserializeObject<SimpleResponse>(body);
                        // A reply that parses to not-ok is thrown like a network error, so it is
                        // retried too.
                        if (rr == null || !rr.ok) throw new Exception("备份端拒绝: " + body);
                        return; // 成功
                    }
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    var wex = ex as WebException;
                    string detail = "";
                    if (wex != null) { try { if (wex.Response != null) detail = ReadResp(wex.Response); } catch { } }
                    BxLog.Warn("块 " + idx + "/" + total + " 第 " + attempt + " 次失败: " + (wex != null ? Friendly(wex, detail) : ex.Message));
                    // The pause happens only between attempts, not after the final one.
                    if (attempt < 2) System.Threading.Thread.Sleep(3000);
                }
            }
            throw lastErr ?? new Exception("上传失败");
        }
    }
}
