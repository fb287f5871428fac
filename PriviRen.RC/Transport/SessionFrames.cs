using System.Buffers.Binary;

namespace PriviRen.RC.Transport;

/// <summary>
/// Reads the viewer session's frames, <c>[type u8][len i32 LE][body]</c>: the shape
/// <see cref="BridgeTransport"/> writes. Both ends of a session read with it.
/// </summary>
internal static class SessionFrames
{
    /// <summary>Largest body a reader accepts; a longer claim means the stream is damaged.</summary>
    public const int MaxBodyBytes = 64 << 20;

    /// <summary>
    /// Read one whole frame, blocking. False at the end of the stream, also when it ends inside a
    /// frame. A length outside 0..<see cref="MaxBodyBytes"/> throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static bool TryRead(Stream s, out byte type, out byte[] body)
    {
        type = 0;
        body = Array.Empty<byte>();
        var hdr = new byte[5];
        if (!ReadFull(s, hdr)) return false;
        int len = BinaryPrimitives.ReadInt32LittleEndian(hdr.AsSpan(1));
        if (len < 0 || len > MaxBodyBytes)
            throw new InvalidDataException($"session frame type {hdr[0]} claims {len} bytes — the stream is damaged");
        var b = new byte[len];
        if (!ReadFull(s, b)) return false;
        type = hdr[0];
        body = b;
        return true;
    }

    private static bool ReadFull(Stream s, byte[] buf)
    {
        for (int got = 0, n; got < buf.Length; got += n)
            if ((n = s.Read(buf, got, buf.Length - got)) <= 0) return false;
        return true;
    }
}
