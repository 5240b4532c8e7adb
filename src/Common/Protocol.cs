/*
 * Shared wire contract: the fixed 8 MiB chunk size, a chunk-count helper, and the JSON message
 * classes. Their lowercase field names serialize unchanged as the on-wire keys.
 */
using System;
using System.Collections.Generic;

namespace BackupBox.Common
{
    /// <summary>数据端与备份端之间的约定：分块大小与 JSON 报文（字段名即线上名）。</summary>
    public static class Protocol
    {
        public const int ChunkSize = 8388608; // 8 MiB

        public static int ChunkCount(long size)
        {
            // Ceiling division with a floor of one. 0 bytes gives 1 chunk, 8388608 gives 1, and
            // 8388609 gives 2, so an empty file is still sent as one empty chunk.
            return (int)Math.Max(1, (size + ChunkSize - 1) / ChunkSize);
        }
    }

    public class HelloResponse
    {
        public bool ok;
        public string server_name;
        public string server_version;
    }

    public class RegisterRequest
    {
        public string device_name;
        public string hostname;
        public string agent_version;
    }

    public class RegisterResponse
    {
        public bool ok;
        public string agent_id;
        public string token;
        public bool register_closed;
        public string error;
    }

    public class PingRequest
    {
        public string device_name;
        public string agent_version;
        public List<PingTaskInfo> tasks;
    }

    public class PingTaskInfo
    {
        public string alias;
        public string path;
        public int interval_hours;
        public int keep_days;
        public string last_ok_at;
        public string last_err;
    }

    public class UploadStatusResponse
    {
        public int done;
        public List<int> have;
    }

    public class SimpleResponse
    {
        public bool ok;
        public string error;
    }
}
