using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DorriDor.Encode;

/// <summary>
/// Splits each frame into a grid of tiles, hashes them and JPEG-encodes only the changed ones.
/// Switches to whole-frame strips when most of the screen keeps changing.
/// </summary>
internal sealed class TileJpegEncoder : IFrameEncoder, IDisposable
{
    private const int MaxFullFrameStrips = 8;
    private const int MinStripHeight = 128;
    private const int MinRectsForParallelEncode = 3;
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    [ThreadStatic]
    private static long[]? t_hashLongBuf;

    private readonly Action<string> _log;
    private readonly ImageCodecInfo _jpeg;
    private EncoderParameters _ep;
    private ulong[,]? _prevHashes;
    private ulong[,]? _pendingHashes;
    private bool _adaptiveFullFrame;
    private int _framesInAdaptiveMode;
    private int _immediateFlipCandidateCount;
    private int _quality;
    private long _lastQualityChangeTicks;
    private int _lastRangeLow;
    private int _lastRangeHigh;

    private int _prevGridCols = -1;
    private int _prevGridRows = -1;
    private int _prevFrameW = -1;
    private int _prevFrameH = -1;
    private DateTime _lastKeyFrameAt = DateTime.MinValue;
    private bool _keyPending = true;
    private string _keyReason = "session start";
    private readonly Queue<double> _dirtyFractionWindow = new Queue<double>();
    private string _adaptDirection = "HOLD";

    public TileJpegEncoder(Action<string> log, ImageCodecInfo jpegCodec, ScreenSettings settings)
    {
        _log = log;
        _jpeg = jpegCodec;
        _quality = settings.JpegHigh;
        _ep = MakeQualityParams(_quality);
        _lastRangeLow = settings.JpegLow;
        _lastRangeHigh = settings.JpegHigh;
    }

    public string Name => "JPEG-TILE";

    public string Slot => EncoderSlots.Tiles;

    public string Codec => "JPEG";

    public string SubMode => _adaptiveFullFrame ? "FULL" : "TILE";

    public int CurrentQuality => _quality;

    public string AdaptDirection => _adaptDirection;

    public int[] MtJpeg { get; private set; } = Array.Empty<int>();

    public int[] MtHash { get; private set; } = Array.Empty<int>();

    public bool CanEncode(int width, int height) => true;

    public void OnActivated()
    {
        ResetBaseline();
        RequestKeyframe("took over from the block codec");
    }

    public void OnDeactivated()
    {
        ParkAdaptiveState();
    }

    public void ParkAdaptiveState()
    {
        _dirtyFractionWindow.Clear();
        _framesInAdaptiveMode = 0;
        _immediateFlipCandidateCount = 0;
    }

    public void RequestKeyframe(string why)
    {
        _keyPending = true;
        _keyReason = why;
    }

    public void ResetBaseline()
    {
        _prevHashes = null;
        _prevGridCols = _prevGridRows = -1;
        _prevFrameW = _prevFrameH = -1;
        _pendingHashes = null;
    }

    public void Commit()
    {
        if (_pendingHashes != null)
        {
            _prevHashes = _pendingHashes;
            _pendingHashes = null;
        }
    }

    public EncodedFrame Encode(in FrameToEncode frame, ScreenSettings settings)
    {
        Bitmap bmp = frame.Pixels;
        if (bmp is null)
        {
            return EncodedFrame.Unavailable;
        }

        _pendingHashes = null;
        List<Rectangle> dirty = HashAndDetectDirtyTiles(bmp, _keyPending, settings, out int totalTiles, out bool isKeyFrame, out _pendingHashes);
        if (isKeyFrame)
        {
            _keyPending = false;
        }

        ServiceSubmode(dirty.Count, totalTiles, settings);

        if (_adaptiveFullFrame)
        {
            byte[] fullPacket = EncodeFullFrameAsTilePacket(bmp, dirty, out int tilesWritten);
            return EncodedFrame.Send(5, fullPacket, tilesWritten);
        }

        if (dirty.Count > 0)
        {
            byte[] tilePacket = EncodeTilePacket(bmp, dirty, bmp.Width, bmp.Height);
            return EncodedFrame.Send(5, tilePacket, dirty.Count);
        }

        MtJpeg = Array.Empty<int>();
        return EncodedFrame.Nothing;
    }

    private void ServiceSubmode(int dirtyCount, int totalTiles, ScreenSettings st)
    {
        double fraction = totalTiles > 0 ? (double)dirtyCount / totalTiles : 0d;
        _dirtyFractionWindow.Enqueue(fraction);
        while (_dirtyFractionWindow.Count > st.AdaptiveWindow)
        {
            _dirtyFractionWindow.Dequeue();
        }

        bool flipCandidate = st.AdaptiveEnabled && !_adaptiveFullFrame && fraction >= st.ImmediateFlip;
        if (!flipCandidate)
        {
            _immediateFlipCandidateCount = 0;
        }

        if (flipCandidate)
        {
            _immediateFlipCandidateCount++;
            if (_immediateFlipCandidateCount >= 2)
            {
                _adaptiveFullFrame = true;
                _framesInAdaptiveMode = 0;
                _immediateFlipCandidateCount = 0;
                _log($"[ADAPT-MODE] tile→full IMMEDIATE ({fraction:P0} dirty x2+ consecutive)");
            }
        }
        else if (st.AdaptiveEnabled && _dirtyFractionWindow.Count >= st.AdaptiveWindow && _framesInAdaptiveMode >= st.AdaptiveDwell)
        {
            double sum = 0d;
            foreach (double f in _dirtyFractionWindow)
            {
                sum += f;
            }
            double avg = sum / _dirtyFractionWindow.Count;

            if (!_adaptiveFullFrame && avg >= st.FullThreshold)
            {
                _adaptiveFullFrame = true;
                _framesInAdaptiveMode = 0;
                _log($"[ADAPT-MODE] tile→full ({avg:P0} dirty avg over {_dirtyFractionWindow.Count} frames)");
            }
            else if (_adaptiveFullFrame && avg <= st.TileThreshold)
            {
                _adaptiveFullFrame = false;
                _framesInAdaptiveMode = 0;
                _log($"[ADAPT-MODE] full→tile ({avg:P0} dirty avg over {_dirtyFractionWindow.Count} frames)");
            }
        }

        _framesInAdaptiveMode++;
    }

    public void ServiceQualityRangeChange(ScreenSettings st)
    {
        int low = st.JpegLow;
        int high = st.JpegHigh;
        if (low == _lastRangeLow && high == _lastRangeHigh)
        {
            return;
        }

        int target = high != _lastRangeHigh ? high : Math.Min(high, Math.Max(low, _quality));
        _lastRangeLow = low;
        _lastRangeHigh = high;
        if (target == _quality)
        {
            return;
        }

        SetQuality(target);
        ResetBaseline();
        RequestKeyframe("RC_JPEG_RANGE");
        _log($"[ADAPT] RC_JPEG_RANGE live — JPG quality snapped to {_quality} (range {low}..{high}); keyframe forced.");
    }

    public void ServiceAdaptiveQuality(double avgEncodeMs, double avgSendMs, int framesLastSecond, ScreenSettings st)
    {
        if ((PriviRen.RC.MonoClock.Ticks - _lastQualityChangeTicks) / TimeSpan.TicksPerMillisecond < 2000L || framesLastSecond <= 0)
        {
            return;
        }

        int budgetMs = st.FrameBudgetMs;
        double cost = (avgEncodeMs + avgSendMs) / Math.Max(1, budgetMs);
        bool wirePressure = avgSendMs > budgetMs * 0.5;
        (double downAbove, double upBelow) = QualityPolicy.Thresholds(st.Profile);

        if (wirePressure || cost > downAbove)
        {
            if (_quality > st.JpegLow)
            {
                SetQuality(Math.Max(st.JpegLow, _quality - 1));
                _adaptDirection = "DOWN";
                string reason = wirePressure
                    ? $"WIRE-PRESS snd={avgSendMs:F1}ms > {budgetMs * 0.5:F1}ms"
                    : $"cost={cost:F2} > {downAbove:F2}";
                _log($"[ADAPT] {reason} ({st.Profile}) — dropping JPG quality to {_quality}.");
                return;
            }
        }

        if (!wirePressure && cost < upBelow && _quality < st.JpegHigh)
        {
            SetQuality(Math.Min(st.JpegHigh, _quality + 1));
            _adaptDirection = "UP";
            _log($"[ADAPT] cost={cost:F2} < {upBelow:F2} ({st.Profile}) — raising JPG quality to {_quality}.");
            return;
        }

        _adaptDirection = "HOLD";
    }

    private void SetQuality(int q)
    {
        _quality = q;
        _lastQualityChangeTicks = PriviRen.RC.MonoClock.Ticks;
        EncoderParameters old = _ep;
        _ep = MakeQualityParams(q);
        old.Dispose();
    }

    private List<Rectangle> HashAndDetectDirtyTiles(Bitmap bmp, bool forceKeyFrame, ScreenSettings st, out int totalTiles, out bool isKeyFrame, out ulong[,]? newHashesOut)
    {
        int frameW = bmp.Width;
        int frameH = bmp.Height;
        int cols = Math.Max(1, st.TileColumns);
        int rows = Math.Max(1, st.TileRows);
        int baseTileW = frameW / cols;
        int baseTileH = frameH / rows;
        totalTiles = cols * rows;
        isKeyFrame = false;
        newHashesOut = null;

        var dirty = new List<Rectangle>();
        if (baseTileW < 1 || baseTileH < 1)
        {
            return dirty;
        }

        bool callerForced = forceKeyFrame;
        bool gridChanged = _prevHashes == null || _prevGridCols != cols || _prevGridRows != rows || _prevFrameW != frameW || _prevFrameH != frameH;
        if (gridChanged)
        {
            _prevHashes = new ulong[rows, cols];
            _prevGridCols = cols;
            _prevGridRows = rows;
            _prevFrameW = frameW;
            _prevFrameH = frameH;
            forceKeyFrame = true;
        }

        DateTime now = DateTime.UtcNow;
        bool intervalDue = false;
        if (!forceKeyFrame && (now - _lastKeyFrameAt).TotalSeconds >= st.KeyFrameSeconds)
        {
            forceKeyFrame = true;
            intervalDue = true;
        }
        if (forceKeyFrame)
        {
            _lastKeyFrameAt = now;
        }
        isKeyFrame = forceKeyFrame;

        var newHashes = new ulong[rows, cols];
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, frameW, frameH), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            nint scan0 = data.Scan0;
            int stride = data.Stride;
            bool keyLocal = forceKeyFrame;
            ulong[,] prevHashes = _prevHashes!;
            var rowDirty = new List<Rectangle>?[rows];
            var tallies = new List<int>();
            var tallySync = new object();

            Parallel.For(0, rows, () => 0, (row, _, tally) =>
            {
                int y = row * baseTileH;
                int h = row == rows - 1 ? frameH - y : baseTileH;
                List<Rectangle>? rowList = null;
                for (int col = 0; col < cols; col++)
                {
                    int x = col * baseTileW;
                    int w = col == cols - 1 ? frameW - x : baseTileW;
                    ulong hash = HashTileRegion(scan0, stride, x, y, w, h);
                    newHashes[row, col] = hash;
                    if (keyLocal || hash != prevHashes[row, col])
                    {
                        rowList ??= new List<Rectangle>(cols);
                        rowList.Add(new Rectangle(x, y, w, h));
                    }
                }
                rowDirty[row] = rowList;
                return tally + cols;
            }, tally =>
            {
                if (tally > 0)
                {
                    lock (tallySync)
                    {
                        tallies.Add(tally);
                    }
                }
            });

            MtHash = MtSorted(tallies);
            for (int row = 0; row < rows; row++)
            {
                List<Rectangle>? rowList = rowDirty[row];
                if (rowList != null)
                {
                    dirty.AddRange(rowList);
                }
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }

        newHashesOut = newHashes;
        if (forceKeyFrame)
        {
            _log($"[TILE-KEY] tiles={dirty.Count}/{totalTiles} caller={callerForced} grid={gridChanged} interval={intervalDue}" +
                 (callerForced ? " why=" + _keyReason : ""));
        }
        return dirty;
    }

    private byte[] EncodeTilePacket(Bitmap bmp, List<Rectangle> dirty, int frameW, int frameH)
    {
        byte[][] jpegs = EncodeRectsToJpegs(bmp, dirty);
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        writer.Write((ushort)frameW);
        writer.Write((ushort)frameH);
        writer.Write((ushort)dirty.Count);
        for (int i = 0; i < dirty.Count; i++)
        {
            Rectangle r = dirty[i];
            byte[] jpeg = jpegs[i];
            writer.Write((ushort)r.X);
            writer.Write((ushort)r.Y);
            writer.Write((ushort)r.Width);
            writer.Write((ushort)r.Height);
            writer.Write(jpeg.Length);
            writer.Write(jpeg);
        }
        writer.Flush();
        return ms.ToArray();
    }

    private byte[] EncodeFullFrameAsTilePacket(Bitmap bmp, List<Rectangle>? dirty, out int tilesWritten)
    {
        int frameW = bmp.Width;
        int frameH = bmp.Height;
        int stripCount = Math.Clamp(Math.Min(Environment.ProcessorCount, frameH / MinStripHeight), 1, MaxFullFrameStrips);

        var strips = new List<Rectangle>(stripCount);
        if (stripCount <= 1)
        {
            strips.Add(new Rectangle(0, 0, frameW, frameH));
        }
        else
        {
            int stripH = ((frameH + stripCount - 1) / stripCount + 15) & -16;
            for (int y = 0; y < frameH; y += stripH)
            {
                strips.Add(new Rectangle(0, y, frameW, Math.Min(stripH, frameH - y)));
            }
        }

        byte[][] jpegs = EncodeRectsToJpegs(bmp, strips);
        tilesWritten = strips.Count + (dirty?.Count ?? 0);

        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        writer.Write((ushort)frameW);
        writer.Write((ushort)frameH);
        writer.Write((ushort)tilesWritten);
        for (int i = 0; i < strips.Count; i++)
        {
            Rectangle r = strips[i];
            writer.Write((ushort)r.X);
            writer.Write((ushort)r.Y);
            writer.Write((ushort)r.Width);
            writer.Write((ushort)r.Height);
            writer.Write(jpegs[i].Length);
            writer.Write(jpegs[i]);
        }
        if (dirty != null)
        {
            foreach (Rectangle r in dirty)
            {
                writer.Write((ushort)Math.Clamp(r.X, 0, 65535));
                writer.Write((ushort)Math.Clamp(r.Y, 0, 65535));
                writer.Write((ushort)Math.Clamp(r.Width, 0, 65535));
                writer.Write((ushort)Math.Clamp(r.Height, 0, 65535));
                writer.Write(0);
            }
        }
        writer.Flush();
        return ms.ToArray();
    }

    private byte[][] EncodeRectsToJpegs(Bitmap bmp, List<Rectangle> rects)
    {
        int count = rects.Count;
        var jpegs = new byte[count][];
        if (count == 0)
        {
            return jpegs;
        }

        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            if (count < MinRectsForParallelEncode || Environment.ProcessorCount < 2)
            {
                for (int i = 0; i < count; i++)
                {
                    jpegs[i] = EncodeOneRect(bd, rects[i], _jpeg, _ep);
                }
                MtJpeg = new[] { count };
            }
            else
            {
                long quality = _quality;
                var tallies = new List<int>();
                var tallySync = new object();
                Parallel.For(0, count,
                    () => new JpegWorkerState { Ep = MakeQualityParams(quality) },
                    (i, _, state) =>
                    {
                        jpegs[i] = EncodeOneRect(bd, rects[i], _jpeg, state.Ep);
                        state.Count++;
                        return state;
                    },
                    state =>
                    {
                        state.Ep.Dispose();
                        if (state.Count > 0)
                        {
                            lock (tallySync)
                            {
                                tallies.Add(state.Count);
                            }
                        }
                    });
                MtJpeg = MtSorted(tallies);
            }
        }
        finally
        {
            bmp.UnlockBits(bd);
        }
        return jpegs;
    }

    private static EncoderParameters MakeQualityParams(long quality)
    {
        var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        return ep;
    }

    private static unsafe byte[] EncodeOneRect(BitmapData src, Rectangle r, ImageCodecInfo enc, EncoderParameters ep)
    {
        using var tile = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        BitmapData dst = tile.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            byte* srcBase = (byte*)(src.Scan0 + (nint)((long)r.Y * src.Stride) + (nint)(r.X * 4L));
            byte* dstBase = (byte*)dst.Scan0;
            int rowBytes = r.Width * 4;
            for (int row = 0; row < r.Height; row++)
            {
                Buffer.MemoryCopy(srcBase + (long)row * src.Stride, dstBase + (long)row * dst.Stride, dst.Stride, rowBytes);
            }
        }
        finally
        {
            tile.UnlockBits(dst);
        }

        using var ms = new MemoryStream();
        tile.Save(ms, enc, ep);
        return ms.ToArray();
    }

    private static ulong HashTileRegion(nint scan0, int stride, int x, int y, int w, int h)
    {
        ulong hash = FnvOffsetBasis;
        int rowBytes = w * 4;
        int longs = rowBytes / 8;
        int tail = rowBytes - longs * 8;

        long[]? buf = t_hashLongBuf;
        if (buf == null || buf.Length < longs)
        {
            t_hashLongBuf = buf = new long[longs + 256];
        }

        for (int row = 0; row < h; row++)
        {
            nint rowPtr = IntPtr.Add(scan0, (y + row) * stride + x * 4);
            if (longs > 0)
            {
                Marshal.Copy(rowPtr, buf, 0, longs);
            }
            for (int i = 0; i < longs; i++)
            {
                hash ^= (ulong)buf[i];
                hash *= FnvPrime;
            }
            for (int i = 0; i < tail; i++)
            {
                byte b = Marshal.ReadByte(rowPtr, longs * 8 + i);
                hash ^= b;
                hash *= FnvPrime;
            }
        }
        return hash;
    }

    internal static int[] MtSorted(List<int> counts)
    {
        int[] sorted = counts.ToArray();
        Array.Sort(sorted);
        Array.Reverse(sorted);
        return sorted;
    }

    public void Dispose()
    {
        _ep.Dispose();
    }

    private sealed class JpegWorkerState
    {
        public EncoderParameters Ep = null!;
        public int Count;
    }
}
