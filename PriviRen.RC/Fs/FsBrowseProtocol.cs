using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PriviRen.RC.Fs
{
    // Shared wire contract between the viewer (controller) and the agent:
    // version constants + command/response name literals + a compact
    // binary payload format.
    internal static class FsBrowseProtocol
    {
        public const int ProtocolVersion = 2;          // v2: viewer-driven transfer, dest-path, mkdir
        public const int CapDestPath = 1;              // START_PATH honours destination folder
        public const int CapPullByPath = 2;            // RC_FS_PULL_GO is accepted
        public const int CapMkdir = 4;                 // RC_FS_MKDIR is accepted

        // Commands (viewer -> agent)
        public const string CmdHello = "RC_FS_HELLO";
        public const string CmdRoots = "RC_FS_ROOTS";
        public const string CmdLs = "RC_FS_LS";
        public const string CmdCancel = "RC_FS_CANCEL";
        public const string CmdPull = "RC_FS_PULL";
        public const string CmdPullGo = "RC_FS_PULL_GO";   // v2: viewer-driven transfer
        public const string CmdMkdir = "RC_FS_MKDIR";      // v2: destination folder creation

        // Responses (agent -> viewer).
        public const string RspCaps = "RC_FS_CAPS";            // v2 Hello reply
        public const string RspLsBegin = "RC_FS_LS_BEGIN";
        public const string RspLsChunk = "RC_FS_LS_CHUNK";     // base64(binary entries)
        public const string RspLsEnd = "RC_FS_LS_END";
        public const string RspOpResult = "RC_FS_OP_RESULT";

        // Listing status tokens.
        public const string StatusOk = "ok";
        public const string StatusDenied = "denied";
        public const string StatusNotFound = "notfound";
        public const string StatusCancelled = "cancelled";
        public const string StatusTruncated = "truncated";
        public const string StatusBusy = "busy";
        public const string StatusError = "error";

        // Per-entry flag bits (RC_FS_LS_CHUNK payload).
        public const byte EntryDirectory = 0x01;
        public const byte EntryHidden = 0x02;
        public const byte EntrySystem = 0x04;
        public const byte EntryReparse = 0x08;
        public const byte EntryStatDenied = 0x10;   // metadata read refused; mtime/size are 0
        public const byte EntryHasPath = 0x20;      // absolute path appended
        public const byte EntryReadOnly = 0x40;     // FileAttributes.ReadOnly

        // Packed-chunk budget (raw bytes before base64).
        public const int ChunkPackedBudget = 48 * 1024;

        // Hard safety bound on entries per listing.
        public const int MaxEntriesPerListing = 500_000;

        // Concurrency / lifetime limits.
        public const int MaxConcurrentListings = 4;
        public const int ListingIdleTimeoutMs = 15_000;
        public const int HelloTimeoutMs = 4_000;

        // ---- envelope value encodings ------------------------------------
        // Names and paths are UTF-8, then base64, so they never collide with
        // the envelope's delimiters.
        public static string Enc(string? s)
        {
            return s == null ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        public static string? Dec(string? b64)
        {
            if (b64 == null) return null;
            if (b64.Length == 0) return "";
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
            catch { return null; }
        }

        // ---- packed entry chunk ------------------------------------------
        // Payload layout:
        //   int32 LE   count
        //   repeated count times:
        //     byte   flags
        //     int64  size          (long LE)
        //     int64  modified      (unix epoch ms; 0 when unknown)
        //     uint16 nameLen + UTF8 name
        //     uint16 pathLen + UTF8 absolute path   (ONLY when flags & EntryHasPath)
        public static byte[] PackEntries(IReadOnlyList<FsEntry> entries, int start, out int packed)
        {
            packed = 0;
            if (entries == null || start < 0 || start >= entries.Count)
                return BitConverter.GetBytes(0);

            var body = new MemoryStream(Math.Min(ChunkPackedBudget, 8192));
            for (int i = start; i < entries.Count; i++)
            {
                var e = entries[i];
                byte[] nameBytes = Encoding.UTF8.GetBytes(e.Name ?? "");
                if (nameBytes.Length > 65535) nameBytes = nameBytes[..65535];

                byte flags = e.Flags;
                byte[] pathBytes = Array.Empty<byte>();
                if ((flags & EntryHasPath) != 0)
                {
                    pathBytes = Encoding.UTF8.GetBytes(e.FullPath ?? "");
                    if (pathBytes.Length > 65535) pathBytes = pathBytes[..65535];
                    if (pathBytes.Length == 0)
                        flags &= unchecked((byte)~EntryHasPath);
                }
                int entrySize = 1 + 8 + 8 + 2 + nameBytes.Length +
                                ((flags & EntryHasPath) != 0 ? 2 + pathBytes.Length : 0);

                // Always emit at least one entry (guards against a single
                // near-limit name overflowing the budget forever).
                if (packed > 0 && body.Length + entrySize > ChunkPackedBudget)
                    break;

                body.WriteByte(flags);
                WriteInt64(body, e.Size);
                WriteInt64(body, e.ModifiedUnixMs);
                WriteUInt16(body, (ushort)nameBytes.Length);
                body.Write(nameBytes, 0, nameBytes.Length);
                if ((flags & EntryHasPath) != 0)
                {
                    WriteUInt16(body, (ushort)pathBytes.Length);
                    body.Write(pathBytes, 0, pathBytes.Length);
                }
                packed++;
            }

            var result = new MemoryStream(4 + (int)body.Length);
            WriteInt32(result, packed);
            body.Position = 0;
            body.CopyTo(result);
            return result.ToArray();
        }

        public static List<FsEntry>? ParseEntries(byte[]? payload)
        {
            if (payload == null || payload.Length < 4) return null;
            int count = BitConverter.ToInt32(payload, 0);
            if (count < 0 || count > MaxEntriesPerListing) return null;

            var result = new List<FsEntry>(Math.Min(count, 4096));
            int p = 4;
            for (int i = 0; i < count; i++)
            {
                if (p + 1 + 8 + 8 + 2 > payload.Length) return null;
                byte flags = payload[p]; p++;
                long size = BitConverter.ToInt64(payload, p); p += 8;
                long modified = BitConverter.ToInt64(payload, p); p += 8;
                int nameLen = BitConverter.ToUInt16(payload, p); p += 2;
                if (p + nameLen > payload.Length) return null;
                string name = Encoding.UTF8.GetString(payload, p, nameLen); p += nameLen;
                string? path = null;
                if ((flags & EntryHasPath) != 0)
                {
                    if (p + 2 > payload.Length) return null;
                    int pathLen = BitConverter.ToUInt16(payload, p); p += 2;
                    if (p + pathLen > payload.Length) return null;
                    path = Encoding.UTF8.GetString(payload, p, pathLen); p += pathLen;
                }
                result.Add(new FsEntry
                {
                    Name = name,
                    FullPath = path,
                    Size = size,
                    ModifiedUnixMs = modified,
                    Flags = flags
                });
            }
            return result;
        }

        // ---- packed transfer path chunk (RC_FS_PULL_GO) ------------------
        //   int32 LE count, then repeated: uint16 byteLen + UTF8 relative path
        public static byte[] PackPaths(IReadOnlyList<string>? paths, int start, out int packed)
        {
            packed = 0;
            if (paths == null || start < 0 || start >= paths.Count)
                return BitConverter.GetBytes(0);

            var body = new MemoryStream(8192);
            for (int i = start; i < paths.Count; i++)
            {
                byte[] b = Encoding.UTF8.GetBytes(paths[i] ?? "");
                if (b.Length == 0 || b.Length > 65535) { packed++; continue; }   // counted, but not written
                if (packed > 0 && body.Length + 2 + b.Length > ChunkPackedBudget)
                    break;
                WriteUInt16(body, (ushort)b.Length);
                body.Write(b, 0, b.Length);
                packed++;
            }
            var result = new MemoryStream(4 + (int)body.Length);
            WriteInt32(result, packed);
            body.Position = 0;
            body.CopyTo(result);
            return result.ToArray();
        }

        public static List<string>? ParsePaths(byte[]? payload)
        {
            if (payload == null || payload.Length < 4) return null;
            int count = BitConverter.ToInt32(payload, 0);
            if (count < 0 || count > MaxEntriesPerListing) return null;

            var result = new List<string>(Math.Min(count, 4096));
            int p = 4;
            while (p + 2 <= payload.Length)
            {
                int len = BitConverter.ToUInt16(payload, p); p += 2;
                if (p + len > payload.Length) return null;
                result.Add(Encoding.UTF8.GetString(payload, p, len));
                p += len;
            }
            return result;
        }

        private static void WriteUInt16(Stream s, ushort v)
        {
            byte[] b = BitConverter.GetBytes(v);
            s.Write(b, 0, 2);
        }

        private static void WriteInt32(Stream s, int v)
        {
            byte[] b = BitConverter.GetBytes(v);
            s.Write(b, 0, 4);
        }

        private static void WriteInt64(Stream s, long v)
        {
            byte[] b = BitConverter.GetBytes(v);
            s.Write(b, 0, 8);
        }
    }
}
