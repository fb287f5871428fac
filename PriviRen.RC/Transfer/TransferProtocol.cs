using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PriviRen.RC.Transfer;

/// <summary>
/// The transfer wire: one frame is a 9-byte header <c>[u8 type][i32 LE payload length]
/// [i32 LE transferId]</c> followed by the payload, written and flushed as one piece so a
/// <see cref="TransferChannel"/> carries it as one envelope. Every integer is little-endian.
/// </summary>
/// <remarks>
/// Frame types, sender (S) and receiver (R):
/// 1 OFFER S→R, 2 ACCEPT R→S, 3 REFUSE R→S, 4 FILE_BEGIN S→R, 5 DATA S→R, 6 FILE_END S→R,
/// 7 PAUSE S→R, 8 ABORT either way, 9 DONE S→R, 10 inventory rows S→R, 11 manifest S→R,
/// 12 file ACK R→S, 13 verify result R→S, 14 COMPLETE R→S, 15 SKIP R→S, 16 IO_STAT either way,
/// 17 verify progress R→S.
/// </remarks>
internal static partial class TransferProtocol
{
    public const byte FrameOffer = 1, FrameAccept = 2, FrameRefuse = 3, FrameFileBegin = 4,
        FrameData = 5, FrameFileEnd = 6, FramePause = 7, FrameAbort = 8, FrameDone = 9,
        FrameRows = 10, FrameManifest = 11, FrameAck = 12, FrameVerifyResult = 13,
        FrameComplete = 14, FrameSkip = 15, FrameIoStat = 16, FrameVerifyProgress = 17;

    /// <summary>Offer flags: the sender hashes every file and sends the hash at its end.</summary>
    public const int OfferContentHash = 0x01;
    /// <summary>Offer flags: the receiver should re-read and verify the files once all are in.</summary>
    public const int OfferVerifyAfter = 0x02;
    /// <summary>Offer flags: the payload is an update for the commit named by the token.</summary>
    public const int OfferUpdatePayload = 0x80;
    /// <summary>Offer flags: the token is the destination folder path the operator chose.</summary>
    public const int OfferDestIsPath = 0x100;

    /// <summary>Accept flags: the receiver acknowledges each file it writes (frame 12).</summary>
    public const int AcceptAcks = 0x01;
    /// <summary>Accept flags: the receiver may ask to skip a file (frame 15).</summary>
    public const int AcceptCanSkip = 0x02;
    /// <summary>Accept flags: the receiver wants the sender's IO_STAT beats (frame 16).</summary>
    public const int AcceptWantsIoStat = 0x04;

    /// <summary>FILE_END status: the whole file was sent.</summary>
    public const byte FileEndOk = 0, FileEndSourceFailed = 1, FileEndSkipped = 2;

    /// <summary>Largest payload a reader accepts; anything bigger is a damaged stream.</summary>
    public const int MaxPayloadBytes = 16 * 1024 * 1024;

    /// <summary>Bytes of file data per DATA frame.</summary>
    public const int ChunkBytes = 64 * 1024;

    // ---- frame I/O ---------------------------------------------------------------------

    /// <summary>Writes one frame and flushes once, so the frame leaves as one envelope.</summary>
    public static async Task WriteFrameAsync(Stream tx, byte type, byte[] payload, int xferId, CancellationToken ct)
    {
        payload ??= Array.Empty<byte>();
        var buf = new byte[9 + payload.Length];
        buf[0] = type;
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(1), payload.Length);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(5), xferId);
        Buffer.BlockCopy(payload, 0, buf, 9, payload.Length);
        await tx.WriteAsync(buf, 0, buf.Length, ct).ConfigureAwait(false);
        await tx.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one whole frame. Returns null at end-of-stream, also when the stream ends inside
    /// a frame. A length outside 0..<see cref="MaxPayloadBytes"/> throws
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public static async Task<(byte type, byte[] payload, int xferId)?> ReadFrameAsync(Stream rx, CancellationToken ct)
    {
        var hdr = new byte[9];
        if (!await ReadFullAsync(rx, hdr, ct).ConfigureAwait(false)) return null;
        int len = BinaryPrimitives.ReadInt32LittleEndian(hdr.AsSpan(1));
        if (len < 0 || len > MaxPayloadBytes)
            throw new InvalidDataException($"transfer frame type {hdr[0]} claims {len} bytes — the stream is damaged");
        var payload = new byte[len];
        if (!await ReadFullAsync(rx, payload, ct).ConfigureAwait(false)) return null;
        return (hdr[0], payload, BinaryPrimitives.ReadInt32LittleEndian(hdr.AsSpan(5)));
    }

    private static async Task<bool> ReadFullAsync(Stream rx, byte[] buf, CancellationToken ct)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = await rx.ReadAsync(buf, got, buf.Length - got, ct).ConfigureAwait(false);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    /// <summary>The transfer id in a frame's header, or 0 when the bytes are too short to hold one.</summary>
    public static int PeekTransferId(byte[] envelope)
        => envelope is { Length: >= 9 } ? BinaryPrimitives.ReadInt32LittleEndian(envelope.AsSpan(5)) : 0;

    private static int s_lastId;

    /// <summary>
    /// A fresh positive id for an outgoing transfer. Random rather than counted: both ends
    /// number their own sends, and a counter would hand the far end an id it has already
    /// seen finish and now drops.
    /// </summary>
    public static int NextTransferId()
    {
        while (true)
        {
            int id = RandomNumberGenerator.GetInt32(1, int.MaxValue);
            if (Interlocked.Exchange(ref s_lastId, id) != id) return id;
        }
    }

    // ---- integers -----------------------------------------------------------------------

    /// <summary>Writes a little-endian 16-bit integer.</summary>
    public static void WriteInt16(Stream s, short v) { var b = new byte[2]; BinaryPrimitives.WriteInt16LittleEndian(b, v); s.Write(b, 0, 2); }

    /// <summary>Writes a little-endian 32-bit integer.</summary>
    public static void WriteInt32(Stream s, int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); s.Write(b, 0, 4); }

    /// <summary>Writes a little-endian 64-bit integer.</summary>
    public static void WriteInt64(Stream s, long v) { var b = new byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); s.Write(b, 0, 8); }

    private static int I32(byte[] p, int at) => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(at));
    private static long I64(byte[] p, int at) => BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(at));

    private static void WriteString16(Stream s, string? v)
    {
        byte[] b = Encoding.UTF8.GetBytes(v ?? "");
        if (b.Length > ushort.MaxValue) Array.Resize(ref b, ushort.MaxValue);
        WriteInt16(s, unchecked((short)b.Length));
        s.Write(b, 0, b.Length);
    }

    private static string? ReadString16(byte[] p, ref int at)
    {
        if (at + 2 > p.Length) return null;
        int n = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));
        if (at + 2 + n > p.Length) return null;
        string s = Encoding.UTF8.GetString(p, at + 2, n);
        at += 2 + n;
        return s;
    }

    // ---- offer and accept ------------------------------------------------------------

    /// <summary>
    /// What an OFFER announces: the sender's flags, the file count and byte total
    /// (-1 while the sender is still walking), the destination token and a label for the
    /// person asked to consent.
    /// </summary>
    internal readonly record struct Offer(int Flags, int FileCount, long TotalBytes, string Token, string Label);

    /// <summary>OFFER payload: <c>[i32 flags][i32 count][i64 bytes][u16+UTF-8 token][u16+UTF-8 label]</c>.</summary>
    public static byte[] BuildOffer(in Offer o)
    {
        using var ms = new MemoryStream();
        WriteInt32(ms, o.Flags);
        WriteInt32(ms, o.FileCount);
        WriteInt64(ms, o.TotalBytes);
        WriteString16(ms, o.Token);
        WriteString16(ms, o.Label);
        return ms.ToArray();
    }

    /// <summary>The inverse of <see cref="BuildOffer"/>; null for a damaged payload.</summary>
    public static Offer? ParseOffer(byte[] p)
    {
        if (p is null || p.Length < 16) return null;
        int at = 16;
        string? token = ReadString16(p, ref at);
        string? label = token is null ? null : ReadString16(p, ref at);
        if (label is null) return null;
        return new Offer(I32(p, 0), I32(p, 4), I64(p, 8), token!, label);
    }

    /// <summary>ACCEPT payload: <c>[i32 flags][i64 free bytes][i64 reserve bytes]</c>; free is -1 when unknown.</summary>
    public static byte[] BuildAccept(int flags, long freeBytes, long reserveBytes)
    {
        var b = new byte[20];
        BinaryPrimitives.WriteInt32LittleEndian(b, flags);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(4), freeBytes);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(12), reserveBytes);
        return b;
    }

    /// <summary>The inverse of <see cref="BuildAccept"/>; null for a damaged payload.</summary>
    public static (int flags, long free, long reserve)? ParseAccept(byte[] p)
        => p is { Length: >= 20 } ? (I32(p, 0), I64(p, 4), I64(p, 12)) : null;

    // ---- one file ------------------------------------------------------------------------

    /// <summary>FILE_BEGIN payload: <c>[i32 index][i64 size]</c>.</summary>
    public static byte[] BuildFileBegin(int index, long size)
    {
        var b = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(b, index);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(4), size);
        return b;
    }

    /// <summary>FILE_END payload: <c>[i32 index][u8 status][u8 hash length][hash][UTF-8 reason]</c>.</summary>
    public static byte[] BuildFileEnd(int index, byte status, byte[]? hash, string? reason)
    {
        using var ms = new MemoryStream();
        WriteInt32(ms, index);
        ms.WriteByte(status);
        ms.WriteByte((byte)(hash?.Length ?? 0));
        if (hash != null) ms.Write(hash, 0, hash.Length);
        byte[] r = EncodeReason(reason ?? "");
        ms.Write(r, 0, r.Length);
        return ms.ToArray();
    }

    /// <summary>The inverse of <see cref="BuildFileEnd"/>; null for a damaged payload.</summary>
    public static (int index, byte status, byte[]? hash, string? reason)? ParseFileEnd(byte[] p)
    {
        if (p is null || p.Length < 6 || p.Length < 6 + p[5]) return null;
        byte[]? hash = p[5] > 0 ? p.AsSpan(6, p[5]).ToArray() : null;
        int at = 6 + p[5];
        return (I32(p, 0), p[4], hash, at < p.Length ? Encoding.UTF8.GetString(p, at, p.Length - at) : null);
    }

    // ---- reasons, acks, skips ----------------------------------------------------------

    /// <summary>A refusal or abort reason as UTF-8.</summary>
    public static byte[] EncodeReason(string reason) => Encoding.UTF8.GetBytes(reason ?? "");

    /// <summary>The inverse of <see cref="EncodeReason"/>; null when no reason was given.</summary>
    public static string? DecodeReason(byte[] payload)
        => payload is { Length: > 0 } ? Encoding.UTF8.GetString(payload) : null;

    /// <summary>File ACK payload: <c>[i32 index][u16+ASCII hash hex]</c>, the hash empty when not computed.</summary>
    public static byte[] BuildFileAck(int index, string? hashHex)
    {
        using var ms = new MemoryStream();
        WriteInt32(ms, index);
        WriteString16(ms, hashHex);
        return ms.ToArray();
    }

    /// <summary>The inverse of <see cref="BuildFileAck"/>; null for a damaged payload.</summary>
    public static (int n, string? peerHash)? ParseFileAck(byte[] p)
    {
        if (p is null || p.Length < 4) return null;
        int at = 4;
        string? h = ReadString16(p, ref at);
        return (I32(p, 0), string.IsNullOrEmpty(h) ? null : h);
    }

    /// <summary>SKIP payload: <c>[i32 index][UTF-8 reason]</c>.</summary>
    public static byte[] BuildSkipFile(int index, string reason)
    {
        byte[] r = EncodeReason(reason);
        var b = new byte[4 + r.Length];
        BinaryPrimitives.WriteInt32LittleEndian(b, index);
        Buffer.BlockCopy(r, 0, b, 4, r.Length);
        return b;
    }

    /// <summary>The inverse of <see cref="BuildSkipFile"/>; null for a damaged payload.</summary>
    public static (int index, string? reason)? ParseSkipFile(byte[] p)
        => p is { Length: >= 4 } ? (I32(p, 0), p.Length > 4 ? Encoding.UTF8.GetString(p, 4, p.Length - 4) : null) : null;

    // ---- IO_STAT and verify ------------------------------------------------------------

    /// <summary>IO_STAT payload: <c>[u8 writing][u8 phase][i32 micros][i64 queued bytes][u16+UTF-8 drive]</c>.</summary>
    public static byte[] BuildIoStat(bool writing, string drive, int micros, IoPhase phase, long queuedBytes)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(writing ? (byte)1 : (byte)0);
        ms.WriteByte((byte)phase);
        WriteInt32(ms, micros);
        WriteInt64(ms, queuedBytes);
        WriteString16(ms, drive);
        return ms.ToArray();
    }

    /// <summary>The far end's IO_STAT, marked <see cref="IoStat.Remote"/>; null for a damaged payload.</summary>
    public static IoStat? ParseIoStat(byte[] p)
    {
        if (p is null || p.Length < 14) return null;
        int at = 14;
        string? drive = ReadString16(p, ref at);
        if (drive is null) return null;
        return new IoStat(true, p[0] != 0, drive, I32(p, 2), (IoPhase)p[1], I64(p, 6));
    }

    /// <summary>Verify progress payload: <c>[i32 index][i32 files done][i32 files to verify][i64 bytes read]</c>.</summary>
    public static byte[] BuildVerifyProgress(int index, int filesDone, int filesTotal, long bytesDone)
    {
        var b = new byte[20];
        BinaryPrimitives.WriteInt32LittleEndian(b, index);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), filesDone);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), filesTotal);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(12), bytesDone);
        return b;
    }

    /// <summary>The inverse of <see cref="BuildVerifyProgress"/>; null for a damaged payload.</summary>
    public static (int, int, int, long)? ParseVerifyProgress(byte[] p)
        => p is { Length: >= 20 } ? (I32(p, 0), I32(p, 4), I32(p, 8), I64(p, 12)) : null;

    /// <summary>Verify result payload: <c>[i32 ok][i32 bad]</c> then one i32 per failed file index.</summary>
    public static byte[] BuildVerifyResult(int ok, int bad, IReadOnlyCollection<int> badIdx)
    {
        using var ms = new MemoryStream();
        WriteInt32(ms, ok);
        WriteInt32(ms, bad);
        foreach (int i in badIdx) WriteInt32(ms, i);
        return ms.ToArray();
    }

    /// <summary>The inverse of <see cref="BuildVerifyResult"/>. The caller checks the 8-byte minimum.</summary>
    public static (int okN, int badN, IEnumerable<int> badIdx) ParseVerifyResult(byte[] p)
    {
        var bad = new List<int>();
        for (int at = 8; at + 4 <= p.Length; at += 4) bad.Add(I32(p, at));
        return (I32(p, 0), I32(p, 4), bad);
    }

    // ---- hashing -------------------------------------------------------------------------

    /// <summary>The content hash used for file hashes, the manifest and verify: SHA-256.</summary>
    public static IncrementalHash NewHasher() => IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    /// <summary>Lower-case hex of <paramref name="bytes"/>.</summary>
    public static string HexOf(byte[] bytes) => Convert.ToHexStringLower(bytes);

    /// <summary>
    /// SHA-256 over the first <paramref name="count"/> inventory rows as they go on the wire
    /// (UTF-8 path, then the size), so the receiver can check it got the list the sender meant.
    /// </summary>
    public static byte[] ComputeManifestHash(IList<FileEntry> inventory, int count)
    {
        using var h = NewHasher();
        var size = new byte[8];
        for (int i = 0; i < count && i < inventory.Count; i++)
        {
            byte[] name = Encoding.UTF8.GetBytes(inventory[i].RelativePath);
            h.AppendData(name, 0, name.Length);
            BinaryPrimitives.WriteInt64LittleEndian(size, inventory[i].Size);
            h.AppendData(size, 0, 8);
        }
        return h.GetHashAndReset();
    }

    // ---- small helpers ---------------------------------------------------------------

    /// <summary>A size for people: B, KB, MB or GB.</summary>
    public static string FmtBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double k = bytes / 1024.0;
        if (k < 1024) return $"{k:F1} KB";
        double m = k / 1024.0;
        if (m < 1024) return $"{m:F1} MB";
        return $"{m / 1024.0:F2} GB";
    }

    /// <summary>True for a commit id (<see cref="PriviRen.RC.Shared.ReleaseCapsule.IsCommit"/>), the name of an update's folder.</summary>
    public static bool IsCommitToken(string? token) => PriviRen.RC.Shared.ReleaseCapsule.IsCommit(token);

    private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
    private const int THREAD_MODE_BACKGROUND_END = 0x00020000;

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetThreadPriority(IntPtr thread, int priority);

    /// <summary>
    /// Puts the calling thread in background mode (low I/O and memory priority) so a verify
    /// re-read does not compete with the user's disk work. Returns whether it was lowered.
    /// </summary>
    public static bool EnterBackgroundMode()
    {
        try { return SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN); }
        catch (Exception) { return false; }   // not Windows: the thread keeps its priority
    }

    /// <summary>Leaves background mode if <see cref="EnterBackgroundMode"/> entered it.</summary>
    public static void ExitBackgroundMode(bool lowered)
    {
        if (!lowered) return;
        try { SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_END); }
        catch (Exception) { }
    }
}
