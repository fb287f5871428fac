/*
 * Defines a fixed 12-byte block frame header and a pair of bit streams. TryParse decodes and
 * checks the header from the front of a frame body, and WriteTo emits the same little-endian
 * layout. BitWriter packs values least-significant bit first into a growable array, and BitReader
 * reads them back in that order from a byte window, so fields must be read in the order and widths
 * they were written.
 */
namespace PriviRen.RC.Codec;

using System.Buffers.Binary;
using System.IO.Compression;

/// <summary>PRB-1 frame header — Version=1.</summary>
internal struct BlockFrameHeader
{
    /// <summary>
    /// Layout: version at 0, flags at 1, then width, height and block count as 16-bit little-endian
    /// at 2, 4 and 6, and raw length as 32-bit little-endian at 8.
    /// </summary>
    public const int Size = 12;

    public byte Version;
    public BlockFrameFlags Flags;
    public ushort FrameW;
    public ushort FrameH;
    public ushort BlockCount;
    public int RawLen;

    /// <summary>
    /// On a short body hdr stays default; otherwise it is filled before the checks, so on false
    /// rely only on the return value.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> body, out BlockFrameHeader hdr)
    {
        hdr = default;
        if (body.Length < Size) return false;

        hdr.Version = body[0];
        hdr.Flags = (BlockFrameFlags)body[1];
        hdr.FrameW = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(2));
        hdr.FrameH = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(4));
        hdr.BlockCount = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(6));
        hdr.RawLen = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(8));

        if (hdr.Version != BlockCodec.Version) return false;
        const byte unknown = 0xF0;
        if ((hdr.Flags & (BlockFrameFlags)unknown) != 0) return false;
        if (hdr.FrameW == 0 || hdr.FrameH == 0 || hdr.BlockCount == 0 || hdr.RawLen < 0) return false;
        return true;
    }

    public readonly void WriteTo(Span<byte> dest)
    {
        dest[0] = Version;
        dest[1] = (byte)Flags;
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(2), FrameW);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(4), FrameH);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(6), BlockCount);
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(8), RawLen);
    }
}

/// <summary>Sequential bit writer (LSB-first bit accumulator).</summary>
internal sealed class BitWriter
{
    private byte[] _buf;
    private int _bitPos;   // bit count

    public BitWriter(int initialCapacityBytes = 512)
    {
        _buf = new byte[Math.Max(16, initialCapacityBytes)];
    }

    public int ByteLength => (_bitPos + 7) >> 3;
    /// <summary>
    /// Returns the internal array, which can be longer than ByteLength and is replaced whenever
    /// WriteBits grows it.
    /// </summary>
    public byte[] Buffer => _buf;

    /// <summary>
    /// WriteBits ORs into bytes rather than overwriting them, so used bytes must be zeroed; bytes
    /// past ByteLength were never touched.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_buf, 0, Math.Min(_buf.Length, ByteLength));
        _bitPos = 0;
    }

    public void WriteBits(uint value, int bits)
    {
        if (bits == 0) return;
        // Four spare bytes keep index byteIdx + 4 in range, since 32 bits shifted by up to 7 span
        // five bytes.
        int needed = ((_bitPos + bits + 7) >> 3) + 4;
        if (needed > _buf.Length)
        {
            int newLen = Math.Max(needed, _buf.Length * 2);
            Array.Resize(ref _buf, newLen);
        }

        // Example: at _bitPos 13, writing 5 bits of 22 shifts it by 5 to 704, so byte 1 gets 192
        // and byte 2 gets 2.
        ulong bitsValue = (value & ((1UL << bits) - 1UL)) << (_bitPos & 7);
        int byteIdx = _bitPos >> 3;
        _buf[byteIdx] |= (byte)bitsValue;
        bitsValue >>= 8;
        if (bitsValue != 0) { _buf[byteIdx + 1] |= (byte)bitsValue; bitsValue >>= 8; }
        if (bitsValue != 0) { _buf[byteIdx + 2] |= (byte)bitsValue; bitsValue >>= 8; }
        if (bitsValue != 0) { _buf[byteIdx + 3] |= (byte)bitsValue; bitsValue >>= 8; }
        if (bitsValue != 0) _buf[byteIdx + 4] |= (byte)bitsValue;
        _bitPos += bits;
    }
}

/// <summary>Sequential bit reader over a byte slice.</summary>
internal sealed class BitReader
{
    private byte[] _buf = Array.Empty<byte>();
    private int _start;    // byte offset of window start
    private int _bitPos;   // bits consumed
    private int _bitLen;   // total bits available

    public void Init(byte[] buf, int byteOffset, int byteCount)
    {
        _buf = buf;
        _start = byteOffset;
        _bitPos = 0;
        _bitLen = byteCount * 8;
    }

    public int BytesConsumed => (_bitPos + 7) >> 3;

    public void AlignToByte()
    {
        // Rounds up to a multiple of eight: 13 becomes 16, 16 stays 16.
        _bitPos = (_bitPos + 7) & ~7;
    }

    public uint ReadBits(int bits)
    {
        if (bits == 0) return 0;
        if (_bitPos + bits > _bitLen) throw new BlockProtocolException("bitstream overrun");
        int byteIdx = _start + (_bitPos >> 3);
        int skip = _bitPos & 7;

        ulong shifted = _buf[byteIdx];
        int have = 8 - skip;
        int offset = 8;
        // Loads bytes until at least bits bits lie above skip; at _bitPos 13 reading 5 bits, have
        // goes from 3 to 11.
        while (have < bits)
        {
            shifted |= (ulong)_buf[byteIdx + (offset >> 3)] << offset;
            have += 8;
            offset += 8;
        }
        _bitPos += bits;
        return (uint)((shifted >> skip) & ((1UL << bits) - 1UL));
    }
}
