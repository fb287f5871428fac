using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace PriviRen.RC.Codec;

/// <summary>
/// The viewer's side of PRB-1: applies frames from <see cref="BlockFrameEncoder"/> to the picture the
/// viewer keeps. It mirrors the encoder's palette ring, block ring and palette register, so it must be
/// handed every frame of a stream, in order; a frame flagged <see cref="BlockFrameFlags.Reset"/> (a fresh
/// encoder) starts both rings over. Any frame that does not add up throws
/// <see cref="BlockProtocolException"/>.
/// </summary>
internal sealed class BlockFrameDecoder
{
    private const int Slot = BlockCodec.RingSlotStride;

    private readonly int[] _palRing = new int[BlockCodec.PaletteRingSize * Slot];
    private readonly ushort[] _palCount = new ushort[BlockCodec.PaletteRingSize];
    private int _palCursor;

    private readonly int[] _blockRing = new int[BlockCodec.BlockRingSize * Slot];
    private readonly byte[] _blockW = new byte[BlockCodec.BlockRingSize];
    private readonly byte[] _blockH = new byte[BlockCodec.BlockRingSize];
    private int _blockCursor;

    private readonly int[] _reg = new int[Slot];
    private int _regCount;

    private readonly int[] _pal = new int[Slot];
    private readonly int[] _px = new int[Slot];
    private readonly BitReader _bits = new();
    private byte[] _body = Array.Empty<byte>();
    private int _pos;
    private int _end;

    /// <summary>
    /// Decodes one PRB-1 frame (<paramref name="payload"/> starts with the header already parsed into
    /// <paramref name="header"/>) into <paramref name="remote"/>, which must be the frame's size, and
    /// appends the areas it changed to <paramref name="rects"/>: neighbouring blocks of one block row
    /// become one rectangle. Returns the number of blocks applied.
    /// </summary>
    public int ApplyFrame(byte[] payload, in BlockFrameHeader header, Bitmap remote, List<Rectangle> rects)
    {
        int w = header.FrameW, h = header.FrameH;
        if (remote.Width != w || remote.Height != h)
            throw new BlockProtocolException($"frame is {w}x{h} but the picture is {remote.Width}x{remote.Height}");

        ReadBody(payload, header);

        if ((header.Flags & BlockFrameFlags.Reset) != 0)
        {
            _palCursor = 0;
            _blockCursor = 0;
            Array.Clear(_palCount, 0, _palCount.Length);
            Array.Clear(_blockW, 0, _blockW.Length);
            Array.Clear(_blockH, 0, _blockH.Length);
        }
        _regCount = 0;

        bool turbo = (header.Flags & BlockFrameFlags.Turbo) != 0;
        int cols = (w + BlockCodec.BlockSize - 1) / BlockCodec.BlockSize;
        int total = cols * ((h + BlockCodec.BlockSize - 1) / BlockCodec.BlockSize);
        int lastIndex = -1;

        var data = remote.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            for (int b = 0; b < header.BlockCount; b++)
            {
                int index = ReadU16();
                if (index >= total || index <= lastIndex)
                    throw new BlockProtocolException($"block {index} out of order or past the frame ({total} blocks)");

                int x = index % cols * BlockCodec.BlockSize, y = index / cols * BlockCodec.BlockSize;
                int bw = Math.Min(BlockCodec.BlockSize, w - x), bh = Math.Min(BlockCodec.BlockSize, h - y);
                DecodeBlock(bw, bh, turbo);

                for (int row = 0; row < bh; row++)
                    Marshal.Copy(_px, row * bw, data.Scan0 + (y + row) * data.Stride + x * 4, bw);

                int last = rects.Count - 1;
                if (index == lastIndex + 1 && last >= 0 && rects[last].Y == y && rects[last].Right == x)
                    rects[last] = new Rectangle(rects[last].X, y, rects[last].Width + bw, bh);
                else
                    rects.Add(new Rectangle(x, y, bw, bh));
                lastIndex = index;
            }
        }
        finally { remote.UnlockBits(data); }

        if (_pos != _end)
            throw new BlockProtocolException($"{_end - _pos} bytes left after the last block");
        return header.BlockCount;
    }

    /// <summary>Puts the frame body, inflated when flagged, into <see cref="_body"/>.</summary>
    private void ReadBody(byte[] payload, in BlockFrameHeader header)
    {
        int wireLen = payload.Length - BlockFrameHeader.Size;
        if (wireLen < 0) throw new BlockProtocolException("frame shorter than its header");
        int rawLen = header.RawLen;
        if (_body.Length < rawLen) _body = new byte[rawLen];

        if ((header.Flags & BlockFrameFlags.Deflate) == 0)
        {
            if (wireLen != rawLen)
                throw new BlockProtocolException($"body is {wireLen} bytes, header says {rawLen}");
            Buffer.BlockCopy(payload, BlockFrameHeader.Size, _body, 0, rawLen);
        }
        else
        {
            try
            {
                using var z = new DeflateStream(new MemoryStream(payload, BlockFrameHeader.Size, wireLen), CompressionMode.Decompress);
                int got = 0, n;
                while (got < rawLen && (n = z.Read(_body, got, rawLen - got)) > 0) got += n;
                if (got != rawLen || z.ReadByte() != -1)
                    throw new BlockProtocolException($"body inflates to {(got != rawLen ? got.ToString() : "more than " + rawLen)} bytes, header says {rawLen}");
            }
            catch (InvalidDataException ex)
            {
                throw new BlockProtocolException("body does not inflate: " + ex.Message);
            }
        }
        _pos = 0;
        _end = rawLen;
    }

    /// <summary>Reads one block record after its index into <see cref="_px"/> and updates the rings.</summary>
    private void DecodeBlock(int bw, int bh, bool turbo)
    {
        int n = bw * bh;
        int opcode = ReadU8();
        var enc = (PixelEnc)(opcode & 7);
        var src = (PalSrc)(opcode >> 3);
        if (enc > PixelEnc.BlockRef || src > PalSrc.Same || (enc >= PixelEnc.Raw && src != PalSrc.Inline))
            throw new BlockProtocolException($"bad opcode 0x{opcode:X2}");

        if (enc == PixelEnc.BlockRef)
        {
            int slot = ReadU16();
            if (slot >= BlockCodec.BlockRingSize || _blockW[slot] != bw || _blockH[slot] != bh)
                throw new BlockProtocolException($"block ref {slot} does not hold a {bw}x{bh} block");
            Array.Copy(_blockRing, slot * Slot, _px, 0, n);
            return;
        }
        if (enc == PixelEnc.Raw)
        {
            for (int i = 0; i < n; i++) _px[i] = ReadColor(turbo);
            StoreBlock(bw, bh, n);
            return;
        }

        int p;
        switch (src)
        {
            case PalSrc.Inline:
                p = ReadU8() + 1;
                for (int i = 0; i < p; i++) _pal[i] = ReadColor(turbo);
                break;
            case PalSrc.PalRef:
                int slot = ReadU16();
                p = slot < BlockCodec.PaletteRingSize ? _palCount[slot] : 0;
                if (p == 0) throw new BlockProtocolException($"palette ref {slot} is empty");
                Array.Copy(_palRing, slot * Slot, _pal, 0, p);
                break;
            default:
                p = _regCount;
                if (p == 0) throw new BlockProtocolException("palette 'same' with no palette in this frame");
                Array.Copy(_reg, _pal, p);
                break;
        }

        if (enc == PixelEnc.Solid)
        {
            Array.Fill(_px, _pal[0], 0, n);
        }
        else
        {
            int bits = BlockCodec.BitsFor(p);
            _bits.Init(_body, _pos, _end - _pos);
            if (enc == PixelEnc.Bitmap)
            {
                for (int i = 0; i < n; i++) _px[i] = PaletteAt(_bits.ReadBits(bits), p);
            }
            else
            {
                for (int i = 0; i < n;)
                {
                    int color = PaletteAt(_bits.ReadBits(bits), p);
                    int len = (int)_bits.ReadBits(BlockCodec.BitsFor(n - i)) + 1;
                    if (len > n - i) throw new BlockProtocolException($"run of {len} past the block's end");
                    Array.Fill(_px, color, i, len);
                    i += len;
                }
            }
            _pos += _bits.BytesConsumed;
        }

        if (src == PalSrc.Inline)
        {
            Array.Copy(_pal, 0, _palRing, _palCursor * Slot, p);
            _palCount[_palCursor] = (ushort)p;
            _palCursor = (_palCursor + 1) % BlockCodec.PaletteRingSize;
        }
        Array.Copy(_pal, _reg, p);
        _regCount = p;
        if (enc != PixelEnc.Solid) StoreBlock(bw, bh, n);
    }

    private int PaletteAt(uint index, int p) =>
        index < p ? _pal[index] : throw new BlockProtocolException($"palette index {index} of {p}");

    private void StoreBlock(int bw, int bh, int n)
    {
        Array.Copy(_px, 0, _blockRing, _blockCursor * Slot, n);
        _blockW[_blockCursor] = (byte)bw;
        _blockH[_blockCursor] = (byte)bh;
        _blockCursor = (_blockCursor + 1) % BlockCodec.BlockRingSize;
    }

    private int ReadColor(bool turbo)
    {
        if (turbo) return BlockCodec.FromRgb555((ushort)ReadU16());
        Need(3);
        int c = BlockCodec.PackColor(_body[_pos + 2], _body[_pos + 1], _body[_pos]);
        _pos += 3;
        return c;
    }

    private int ReadU8()
    {
        Need(1);
        return _body[_pos++];
    }

    private int ReadU16()
    {
        Need(2);
        int v = BinaryPrimitives.ReadUInt16LittleEndian(_body.AsSpan(_pos));
        _pos += 2;
        return v;
    }

    private void Need(int bytes)
    {
        if (_end - _pos < bytes) throw new BlockProtocolException("body overrun");
    }
}
