/*
 * Turns captured bitmaps into framed block messages. Each frame is copied into a BGRA buffer and
 * cut into square tiles. On non-key frames only tiles that differ byte-for-byte from the previous
 * frame are encoded. Each tile becomes a block index plus an opcode, encoded as one of these: a
 * reference to a recently sent identical tile, a solid color, a bit-packed index bitmap,
 * run-length runs, or raw colors; its palette is sent inline, referenced from a ring, or reused
 * from the preceding block. The palette ring, block ring and sort cache persist across calls, so
 * frames must be encoded in order. The body is deflated when that shrinks it, then prefixed with a
 * header.
 */
namespace PriviRen.RC.Codec;

using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading.Tasks;

/// <summary>
/// Dirty-block PRB-1 encoder: ulong hashes, bounded palette and block rings,
/// deduped palettes, ref opcodes when a ring entry repeats.
/// </summary>
internal sealed class BlockFrameEncoder
{
    /// <summary>
    /// Pairs a palette in first-seen order with its sorted copy, so a repeated color set skips the
    /// sort.
    /// </summary>
    private sealed class SortEntry
    {
        public readonly int[] Unsorted;
        public readonly int[] Sorted;
        public SortEntry(int[] unsorted, int[] sorted)
        {
            Unsorted = unsorted;
            Sorted = sorted;
        }
    }

    /// <summary>
    /// Once this many entries exist, the next miss clears the whole cache.
    /// </summary>
    private const int SortCacheCap = 2048;

    private const int BlockDim = BlockCodec.BlockSize;
    /// <summary>
    /// Ring slots and scratch buffers reserve this many pixels, so bw * bh of any block must fit.
    /// </summary>
    private const int BlockMaxPixels = 256;
    /// <summary>
    /// The inline palette count is written as p - 1 in one byte, so 256 colors encode as 255.
    /// </summary>
    private const int MaxPaletteColors = 256;
    private const int PaletteRingSlots = BlockCodec.PaletteRingSize;
    private const int BlockRingSlots = BlockCodec.BlockRingSize;

    private int _w, _h, _cols, _rows;
    /// <summary>
    /// Both buffers hold w * h * 4 BGRA bytes and are swapped after each frame, so _prev is always
    /// the last captured image; they only ever grow, and all indexing uses _w.
    /// </summary>
    private byte[] _prev = Array.Empty<byte>();
    private byte[] _cur = Array.Empty<byte>();
    /// <summary>
    /// Stays true until a frame actually emits blocks; that frame carries the Reset flag.
    /// </summary>
    private bool _first = true;
    /// <summary>
    /// Cleared on a size change so the next frame becomes a key frame instead of diffing against
    /// misaligned pixels.
    /// </summary>
    private bool _havePrev;
    private readonly int _keyFrameSeconds;
    private bool _lastTurbo;
    private long _lastKeyFrameMs;

    /// <summary>
    /// Palette ring: slot i owns colors at i * MaxPaletteColors, its count and hash; _palMap maps
    /// hash to slot, and _palCursor names the next slot to overwrite in FIFO order.
    /// </summary>
    private readonly int[] _palRingData = new int[PaletteRingSlots * MaxPaletteColors];
    private readonly ushort[] _palRingCount = new ushort[PaletteRingSlots];
    private readonly ulong[] _palRingHash = new ulong[PaletteRingSlots];
    private readonly Dictionary<ulong, int> _palMap = [];
    private int _palCursor;

    /// <summary>
    /// Block ring, laid out like the palette ring; a width of zero marks a slot never filled.
    /// </summary>
    private readonly int[] _blockRingData = new int[BlockRingSlots * BlockMaxPixels];
    private readonly byte[] _blockRingW = new byte[BlockRingSlots];
    private readonly byte[] _blockRingH = new byte[BlockRingSlots];
    private readonly ulong[] _blockRingHash = new ulong[BlockRingSlots];
    private readonly Dictionary<ulong, int> _blockMap = [];
    private int _blockCursor;

    /// <summary>
    /// Register: the sorted palette of the last solid, bitmap or RLE block; it enables PalSrc.Same
    /// for the following block.
    /// </summary>
    private readonly int[] _regColors = new int[MaxPaletteColors];
    private int _regCount;

    private readonly Dictionary<ulong, SortEntry> _sortCache = [];

    private bool[] _changedMap = Array.Empty<bool>();

    // Per-block serial dedupe table (open addressing, generation-tagged).
    private const int DedupeSize = 1024; // power of 2, >= 2 * MaxPaletteColors
    /// <summary>
    /// A slot is live only when its generation equals _dedupeGeneration, so bumping the generation
    /// empties the table without clearing it.
    /// </summary>
    private readonly int[] _dedupeColor = new int[DedupeSize];
    private readonly int[] _dedupeGen = new int[DedupeSize];
    private int _dedupeGeneration;

    /// <summary>
    /// Per-worker counts of blocks compared during change detection, largest first; empty on key
    /// frames.
    /// </summary>
    public int[] LastDiffWorkerBlocks = Array.Empty<int>();

    public FrameStats LastStats;

    private readonly int[] _blockPixels = new int[BlockMaxPixels];
    private readonly int[] _unsorted = new int[MaxPaletteColors];
    private readonly byte[] _pixIdx = new byte[BlockMaxPixels];
    private readonly byte[] _runIdx = new byte[BlockMaxPixels];
    private readonly ushort[] _runLen = new ushort[BlockMaxPixels];

    private readonly MemoryStream _body = new();
    private readonly MemoryStream _deflated = new();
    private readonly BitWriter _bits = new(512);

    public BlockFrameEncoder(int keyFrameSeconds)
    {
        // Clamped so the key-frame interval is at least one second.
        _keyFrameSeconds = Math.Max(1, keyFrameSeconds);
    }

    /// <summary>
    /// Returns the wire message, or null when the dimensions are unsupported or no block changed.
    /// </summary>
    public byte[]? EncodeFrame(System.Drawing.Bitmap bmp, bool forceKeyFrame, bool turbo,
        out int blockCount, out bool consumedKeyFrame, out bool unsupportedDims)
    {
        blockCount = 0;
        consumedKeyFrame = false;
        unsupportedDims = false;

        int w = bmp.Width;
        int h = bmp.Height;
        // The header stores width and height as ushort.
        if (w <= 0 || h <= 0 || w > 65535 || h > 65535)
        {
            unsupportedDims = true;
            return null;
        }
        // Ceiling division: with 16-pixel blocks, w = 100 gives (100 + 15) / 16 = 7 columns, the
        // last one 4 pixels wide.
        int cols = (w + BlockDim - 1) / BlockDim;
        int rows = (h + BlockDim - 1) / BlockDim;
        // The long cast keeps the product from overflowing before the limit check.
        if ((long)cols * rows > BlockCodec.MaxBlocksPerFrame) { unsupportedDims = true; return null; }

        if (w != _w || h != _h)
        {
            _w = w; _h = h; _cols = cols; _rows = rows;
            int needed = w * h * 4;
            if (_cur.Length < needed) { _cur = new byte[needed]; _prev = new byte[needed]; }
            _havePrev = false;
        }

        double tick = 1000.0 / Stopwatch.Frequency;
        long tCopy0 = Stopwatch.GetTimestamp();
        CopyBitmapToCur(bmp);
        long tCopy1 = Stopwatch.GetTimestamp();

        long nowMs = Environment.TickCount64;
        // A key frame is forced by request, the first frame, a size change, a turbo toggle, or the
        // interval elapsing.
        bool isKeyFrame = forceKeyFrame || _first || !_havePrev || turbo != _lastTurbo
            || (nowMs - _lastKeyFrameMs) >= _keyFrameSeconds * 1000L;

        // Reports only the caller's request, not key frames chosen for other reasons.
        consumedKeyFrame = forceKeyFrame;
        // Captured before _first is cleared further down.
        bool reset = _first;
        _lastTurbo = turbo;
        _body.SetLength(0);
        // The register is reset each frame, so the first block of a frame never uses PalSrc.Same.
        _regCount = 0;
        LastStats = default;

        long tLoop0 = Stopwatch.GetTimestamp();
        LastDiffWorkerBlocks = Array.Empty<int>();
        // Key frames emit every block.
        bool sendAll = isKeyFrame;
        if (!sendAll)
        {
            if (_changedMap.Length < cols * rows) _changedMap = new bool[cols * rows];
            bool[] changed = _changedMap;
            var tallies = new List<int>();
            object tallySync = new();
            // Rows run in parallel; each row writes only its own entries of changed, so no lock is
            // needed there. The per-worker tally counts blocks inspected and is merged under
            // tallySync when a worker finishes.
            Parallel.For(0, rows, () => 0, (row, _, tally) =>
            {
                int py = row * BlockDim;
                int pbh = Math.Min(BlockDim, h - py);
                int rowOffset = row * cols;
                for (int col = 0; col < cols; col++)
                {
                    int px = col * BlockDim;
                    int pbw = Math.Min(BlockDim, w - px);
                    changed[rowOffset + col] = BlockChanged(px, py, pbw, pbh);
                }
                return tally + cols;
            }, tally =>
            {
                if (tally > 0)
                {
                    lock (tallySync) tallies.Add(tally);
                }
            });
            tallies.Sort((a, b) => b.CompareTo(a));
            LastDiffWorkerBlocks = tallies.ToArray();
        }

        int n = 0;
        // Encoding stays serial in row-major order because ring cursors and the register depend on
        // block order.
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                int blockIndex = row * cols + col;
                if (!sendAll && !_changedMap[blockIndex]) continue;

                int x = col * BlockDim;
                int y = row * BlockDim;
                int bw = Math.Min(BlockDim, w - x);
                int bh = Math.Min(BlockDim, h - y);
                EncodeBlock((ushort)blockIndex, x, y, bw, bh, turbo);
                n++;
            }
        }
        long tLoop1 = Stopwatch.GetTimestamp();

        (_prev, _cur) = (_cur, _prev);
        _havePrev = true;

        // With no blocks, _first and _lastKeyFrameMs are left untouched; a key frame always has at
        // least one block, so it never ends here.
        if (n == 0) return null;

        _first = false;
        if (isKeyFrame) _lastKeyFrameMs = nowMs;

        // Deflate the body only when it comes out smaller.
        var flags = BlockFrameFlags.None;
        if (reset) flags |= BlockFrameFlags.Reset;
        if (isKeyFrame) flags |= BlockFrameFlags.KeyFrame;
        if (turbo) flags |= BlockFrameFlags.Turbo;
        int rawLen = (int)_body.Length;
        MemoryStream bodyStream = _body;
        long tDeflate0 = Stopwatch.GetTimestamp();
        long tDeflate1 = tDeflate0;
        // Small bodies skip compression entirely.
        if (rawLen >= BlockCodec.MinDeflateLen)
        {
            _deflated.SetLength(0);
            // leaveOpen keeps _deflated reusable; disposing the stream flushes the final block
            // before its length is compared.
            using (var z = new DeflateStream(_deflated, CompressionLevel.Fastest, leaveOpen: true))
                z.Write(_body.GetBuffer(), 0, rawLen);
            // The compressed body is kept only when strictly smaller; RawLen in the header always
            // carries the uncompressed length.
            if (_deflated.Length < rawLen)
            {
                flags |= BlockFrameFlags.Deflate;
                bodyStream = _deflated;
            }
            tDeflate1 = Stopwatch.GetTimestamp();
        }
        int wirePayloadLen = (int)bodyStream.Length;
        var hdr = new BlockFrameHeader
        {
            Version = BlockCodec.Version,
            Flags = flags,
            FrameW = (ushort)w,
            FrameH = (ushort)h,
            BlockCount = (ushort)n,
            RawLen = rawLen,
        };

        // GetBuffer may be longer than the content, so copies use the explicit payload length.
        var wire = new byte[BlockFrameHeader.Size + wirePayloadLen];
        hdr.WriteTo(wire);
        System.Buffer.BlockCopy(bodyStream.GetBuffer(), 0, wire, BlockFrameHeader.Size, wirePayloadLen);

        LastStats.Deflated = (flags & BlockFrameFlags.Deflate) != 0;
        LastStats.KeyFrame = isKeyFrame;
        LastStats.Reset = reset;
        LastStats.RawBytes = rawLen;
        LastStats.WireBytes = wire.Length;
        LastStats.CopyMs = (tCopy1 - tCopy0) * tick;
        LastStats.BlockLoopMs = (tLoop1 - tLoop0) * tick;
        LastStats.DeflateMs = (tDeflate1 - tDeflate0) * tick;
        LastStats.Turbo = turbo;

        blockCount = n;
        return wire;
    }

    /// <summary>
    /// Counters per opcode and per palette source, plus sizes, flags and phase timings for one
    /// frame.
    /// </summary>
    public struct FrameStats
    {
        public int Solid;
        public int Rle;
        public int Bitmap;
        public int Raw;
        public int BlockRef;
        public int PalInline;
        public int PalRef;
        public int PalSame;
        public int RawBytes;
        public int WireBytes;
        public bool Deflated;
        public bool KeyFrame;
        public bool Reset;
        public bool Turbo;
        public double CopyMs;
        public double BlockLoopMs;
        public double DeflateMs;
    }

    // ============================================================
    // Bitmap → _cur (BGRA)

    private void CopyBitmapToCur(System.Drawing.Bitmap bmp)
    {
        // Format32bppArgb puts each pixel in memory as B, G, R, A bytes, which matches _cur's
        // layout.
        var data = bmp.LockBits(
            new System.Drawing.Rectangle(0, 0, _w, _h),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int row = _w * 4;
            // When rows carry no padding, one copy moves the whole image; otherwise rows are
            // copied one by one using the stride.
            if (data.Stride == row)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, _cur, 0, row * _h);
            }
            else
            {
                for (int y = 0; y < _h; y++)
                    System.Runtime.InteropServices.Marshal.Copy(
                        data.Scan0 + (y * data.Stride), _cur, y * row, row);
            }
        }
        finally { bmp.UnlockBits(data); }
    }

    // ============================================================
    // Change detection (byte-for-byte BGRA compare)

    private bool BlockChanged(int x, int y, int bw, int bh)
    {
        // Compares one block row at a time and stops at the first differing row.
        int rowBytes = bw * 4;
        for (int by = 0; by < bh; by++)
        {
            int offset = ((y + by) * _w + x) * 4;
            if (!_cur.AsSpan(offset, rowBytes).SequenceEqual(_prev.AsSpan(offset, rowBytes)))
                return true;
        }
        return false;
    }

    // ============================================================
    // Per-block encoding

    private void EncodeBlock(ushort blockIndex, int x, int y, int bw, int bh, bool turbo)
    {
        // Edge blocks are narrower or shorter, so n can be below BlockMaxPixels.
        int n = bw * bh;
        int idx = 0;
        for (int byr = 0; byr < bh; byr++)
        {
            int offset = ((y + byr) * _w + x) * 4;
            for (int bxr = 0; bxr < bw; bxr++, offset += 4)
            {
                // PackColor receives R, G, B from BGRA offsets 2, 1, 0; alpha is ignored.
                int packed = BlockCodec.PackColor(_cur[offset + 2], _cur[offset + 1], _cur[offset]);
                // Quantizing before hashing means hashes and ring comparisons see the quantized
                // colors.
                if (turbo) packed = BlockCodec.QuantizeTurbo(packed);
                _blockPixels[idx++] = packed;
            }
        }

        // The hash covers dimensions and the turbo mode as well as pixels.
        ulong blockHash = BlockCodec.HashBlock(bw, bh, turbo, _blockPixels.AsSpan(0, n));

        // 1. Block-cache lookup → block_ref opcode
        if (_blockMap.TryGetValue(blockHash, out int cachedIdx)
            && _blockRingW[cachedIdx] == bw && _blockRingH[cachedIdx] == bh
            && _blockRingData.AsSpan(cachedIdx * BlockMaxPixels, n)
                .SequenceEqual(_blockPixels.AsSpan(0, n)))
        {
            // A hit costs five bytes: index, opcode and ring slot. It neither reinserts the block
            // nor changes the register.
            BodyWriteUShort(blockIndex);
            _body.WriteByte(MakeOpcode(PixelEnc.BlockRef, PalSrc.Inline));
            BodyWriteUShort((ushort)cachedIdx);
            LastStats.BlockRef++;
            return;
        }

        // 2. Per-block serial dedupe + cached sorted palette.
        _dedupeGeneration++;
        // On wrap, the generation tags are zeroed so stale slots cannot match the restarted
        // generation.
        if (_dedupeGeneration == int.MaxValue)
        {
            Array.Clear(_dedupeGen, 0, DedupeSize);
            _dedupeGeneration = 1;
        }
        int p = 0;
        // Collects the p distinct colors in first-seen order.
        for (int i = 0; i < n; i++)
        {
            int c = _blockPixels[i];
            if (DedupeAdd(c))
                _unsorted[p++] = c;
        }

        // Pixel indices refer to positions in this sorted order, which is what lets BinarySearch
        // find them.
        int[] sorted = ResolveSortedPalette(p);

        ulong palHash = BlockCodec.HashPalette(sorted.AsSpan(0, p));
        int colorBytes = turbo ? 2 : 3;

        PalSrc palSrc;
        int?   palRefSlot = null;
        int    palBytes;

        // Palette source priority: same as the register, then a verified ring hit, then inline;
        // palBytes is the cost fed into the encoding choice.
        bool sameAsReg = _regCount == p
            && _regColors.AsSpan(0, p).SequenceEqual(sorted.AsSpan(0, p));
        if (sameAsReg)
        {
            palSrc = PalSrc.Same;
            palBytes = 0;
        }
        else if (_palMap.TryGetValue(palHash, out int slot)
            && _palRingCount[slot] == p
            && _palRingData.AsSpan(slot * MaxPaletteColors, p)
                .SequenceEqual(sorted.AsSpan(0, p)))
        {
            palSrc = PalSrc.PalRef;
            palRefSlot = slot;
            palBytes = 2;
        }
        else
        {
            palSrc = PalSrc.Inline;
            // For example, 4 colors in normal mode cost 1 + 4 * 3 = 13 bytes.
            palBytes = 1 + p * colorBytes;
        }

        // One color needs no pixel data, only the opcode and palette section.
        if (p == 1)
        {
            BodyWriteUShort(blockIndex);
            _body.WriteByte(MakeOpcode(PixelEnc.Solid, palSrc));
            EmitPaletteSection(palSrc, palRefSlot, sorted, p, turbo);

            ApplyPaletteMutations(palSrc, palHash, sorted, p);
            SetRegister(sorted, p);
            LastStats.Solid++;
            return;
        }

        // Every pixel color is in the palette, so BinarySearch always returns a valid index below
        // p.
        for (int j = 0; j < n; j++)
            _pixIdx[j] = (byte)Array.BinarySearch(sorted, 0, p, _blockPixels[j]);

        int pixelBits = BlockCodec.BitsFor(p);
        int runCount = 0;
        long rleBitsTotal = 0;
        int remainingPixels = n;
        {
            int i = 0;
            while (i < n)
            {
                byte color = _pixIdx[i];
                int r = i + 1;
                while (r < n && _pixIdx[r] == color) r++;
                _runIdx[runCount] = color;
                _runLen[runCount] = (ushort)(r - i);
                runCount++;
                // Each run costs a color index plus a length field sized to the pixels still
                // remaining, so later runs get narrower length fields.
                rleBitsTotal += pixelBits + BlockCodec.BitsFor(remainingPixels);
                remainingPixels -= (r - i);
                i = r;
            }
        }
        int rleBytes = (int)((rleBitsTotal + 7) >> 3);
        int bitmapBytes = (n * pixelBits + 7) >> 3;
        int rawBytes = n * colorBytes;

        PixelEnc pixSrc;
        // palBytes cancels in the first comparison; raw carries no palette, so it is compared
        // against the full palette-plus-data cost. Ties favor bitmap, then RLE.
        if (bitmapBytes + palBytes <= rleBytes + palBytes &&
            bitmapBytes + palBytes <= rawBytes)
        {
            pixSrc = PixelEnc.Bitmap;
        }
        else if (rleBytes + palBytes <= rawBytes)
        {
            pixSrc = PixelEnc.Rle;
        }
        else
        {
            pixSrc = PixelEnc.Raw;
        }

        BodyWriteUShort(blockIndex);
        if (pixSrc == PixelEnc.Raw)
        {
            // Raw blocks carry no palette section and update neither the palette ring nor the
            // register.
            _body.WriteByte(MakeOpcode(PixelEnc.Raw, PalSrc.Inline));
            for (int i = 0; i < n; i++) WriteColor(_blockPixels[i], turbo);
            LastStats.Raw++;
        }
        else
        {
            _body.WriteByte(MakeOpcode(pixSrc, palSrc));

            EmitPaletteSection(palSrc, palRefSlot, sorted, p, turbo);

            // The writer is reset per block, and its output is padded to whole bytes.
            _bits.Reset();
            if (pixSrc == PixelEnc.Rle)
            {
                int remaining = n;
                for (int r = 0; r < runCount; r++)
                {
                    _bits.WriteBits(_runIdx[r], pixelBits);
                    // Lengths are stored minus one, in the same field width the estimate assumed.
                    _bits.WriteBits((uint)(_runLen[r] - 1), BlockCodec.BitsFor(remaining));
                    remaining -= _runLen[r];
                }
                LastStats.Rle++;
            }
            else
            {
                for (int i = 0; i < n; i++) _bits.WriteBits(_pixIdx[i], pixelBits);
                LastStats.Bitmap++;
            }
            _body.Write(_bits.Buffer, 0, _bits.ByteLength);

            // Mutations run after emitting, so a PalRef slot number refers to the ring as it stood
            // before this block.
            ApplyPaletteMutations(palSrc, palHash, sorted, p);
            SetRegister(sorted, p);
        }
        // Raw, bitmap and RLE blocks enter the block ring; solid blocks and block refs return
        // earlier and do not.
        InsertBlockRing(blockHash, bw, bh, n);
    }

    /// <summary>Serial dedupe via open-addressing int hash with per-block
    /// generation tag. Returns false if the color has already been seen in
    /// this block.</summary>
    private bool DedupeAdd(int color)
    {
        // Multiplicative hash reduced modulo the power-of-two size, followed by linear probing. A
        // block adds at most 256 colors to 1024 slots, so probing always finds a free slot or a
        // match.
        int h = (int)(((uint)(color * unchecked((int)0x9E3779B1))) % DedupeSize);
        while (true)
        {
            if (_dedupeGen[h] != _dedupeGeneration)
            {
                _dedupeGen[h] = _dedupeGeneration;
                _dedupeColor[h] = color;
                return true;
            }
            if (_dedupeColor[h] == color) return false;
            h = (h + 1) & (DedupeSize - 1);
        }
    }

    /// <summary>Sort cache: reuses the sorted palette for a repeated unsorted one.</summary>
    private int[] ResolveSortedPalette(int p)
    {
        // Hashes colors in first-seen order, so the same set seen in another order is a different
        // entry.
        ulong curHash = BlockCodec.HashPalette(_unsorted.AsSpan(0, p));

        if (_sortCache.TryGetValue(curHash, out var hit)
            && hit.Unsorted.Length == p
            && hit.Unsorted.AsSpan().SequenceEqual(_unsorted.AsSpan(0, p)))
        {
            // The cached array is shared; callers copy from it rather than keep or modify it.
            return hit.Sorted;
        }

        // Cache cap — clear the dict rather than ever evicting one entry.
        if (_sortCache.Count >= SortCacheCap)
            _sortCache.Clear();

        // Copied because _unsorted is overwritten by the next block.
        var newUnsorted = _unsorted.AsSpan(0, p).ToArray();
        var newSorted = (int[])newUnsorted.Clone();
        Array.Sort(newSorted);
        _sortCache[curHash] = new SortEntry(newUnsorted, newSorted);
        return newSorted;
    }

    private void EmitPaletteSection(PalSrc palSrc, int? palRefSlot, int[] sorted, int p, bool turbo)
    {
        switch (palSrc)
        {
            case PalSrc.Inline:
                _body.WriteByte((byte)(p - 1));
                for (int i = 0; i < p; i++) WriteColor(sorted[i], turbo);
                LastStats.PalInline++;
                break;
            case PalSrc.PalRef:
                // palRefSlot is always set whenever palSrc is PalRef.
                BodyWriteUShort((ushort)(palRefSlot!.Value));
                LastStats.PalRef++;
                break;
            case PalSrc.Same:
                LastStats.PalSame++;
                break;
        }
    }

    private void ApplyPaletteMutations(PalSrc palSrc, ulong palHash, int[] sorted, int p)
    {
        if (palSrc != PalSrc.Inline) return;
        // Overwrites the oldest slot. The map entry is removed only if it still points here, since
        // a newer slot with the same hash may own it now.
        int oldSlot = _palCursor;
        if (_palRingCount[oldSlot] > 0)
        {
            ulong evictedHash = _palRingHash[oldSlot];
            if (_palMap.TryGetValue(evictedHash, out int cur) && cur == oldSlot)
                _palMap.Remove(evictedHash);
        }
        sorted.AsSpan(0, p).CopyTo(_palRingData.AsSpan(oldSlot * MaxPaletteColors));
        _palRingCount[oldSlot] = (ushort)p;
        _palRingHash[oldSlot] = palHash;
        _palMap[palHash] = oldSlot;
        _palCursor = (oldSlot + 1) % PaletteRingSlots;
    }

    private void InsertBlockRing(ulong blockHash, int bw, int bh, int n)
    {
        int oldIdx = _blockCursor;
        // A zero width means the slot was never filled, so nothing is evicted.
        if (_blockRingW[oldIdx] > 0)
        {
            ulong evictedHash = _blockRingHash[oldIdx];
            if (_blockMap.TryGetValue(evictedHash, out int cur) && cur == oldIdx)
                _blockMap.Remove(evictedHash);
        }
        _blockPixels.AsSpan(0, n).CopyTo(_blockRingData.AsSpan(oldIdx * BlockMaxPixels));
        _blockRingW[oldIdx] = (byte)bw;
        _blockRingH[oldIdx] = (byte)bh;
        _blockRingHash[oldIdx] = blockHash;
        _blockMap[blockHash] = oldIdx;
        _blockCursor = (oldIdx + 1) % BlockRingSlots;
    }

    private void SetRegister(int[] sorted, int p)
    {
        // The palette is copied into the register, so later changes to the sorted array cannot
        // affect it.
        sorted.AsSpan(0, p).CopyTo(_regColors);
        _regCount = p;
    }

    // ============================================================
    // Opcode helpers

    private static byte MakeOpcode(PixelEnc enc, PalSrc palSrc)
        => (byte)((int)enc | ((int)palSrc << 3));

    private void BodyWriteUShort(ushort v)
    {
        // Little-endian: low byte first.
        _body.WriteByte((byte)v);
        _body.WriteByte((byte)(v >> 8));
    }

    private void WriteColor(int packed, bool turbo)
    {
        // Turbo colors take two bytes as RGB555; otherwise three bytes, lowest byte of the packed
        // value first.
        if (turbo)
        {
            BodyWriteUShort(BlockCodec.ToRgb555(packed));
        }
        else
        {
            _body.WriteByte((byte)packed);
            _body.WriteByte((byte)(packed >> 8));
            _body.WriteByte((byte)(packed >> 16));
        }
    }
}
