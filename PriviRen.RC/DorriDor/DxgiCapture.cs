using System.Drawing;
using System.Drawing.Imaging;
using D3D = SharpDX.Direct3D11;
using Dxgi = SharpDX.DXGI;

namespace DorriDor;

/// <summary>
/// DXGI Desktop Duplication of one output of the desktop the calling thread is attached to: each new
/// composed picture comes back as a 32 bpp bitmap the caller owns, and the pointer's position and
/// shape ride along for <see cref="DorriDor.Capture.PointerFeed"/>. Outputs are numbered adapter by
/// adapter, output by output, the order <see cref="Monitors"/> lists them in. A rotated output comes in
/// the orientation the GPU scans it out.
///
/// The object can be rebuilt: <see cref="Dispose"/> (or <see cref="MarkLost"/>) drops the duplication,
/// and <see cref="Initialize"/> makes a new one. Initialize, the captures and Dispose run on the
/// capture thread; the pointer members may be called from another.
/// </summary>
internal sealed class DxgiCapture : IDisposable
{
    /// <summary>Why the last <see cref="TryCaptureBitmap"/> gave no picture.</summary>
    public enum NullReason
    {
        None = 0,
        /// <summary>Nothing new has been composed since the last picture.</summary>
        NoNewFrame = 1,
        /// <summary>There is no duplication to capture from.</summary>
        NotInitialized = 2,
        /// <summary>The capture failed; <see cref="LastErrorText"/> says how.</summary>
        Error = 3,
    }

    /// <summary>
    /// One pointer sample: position of the shape's top-left corner in output pixels, visibility, and —
    /// when the shape changed or is to be told again — its BGRA pixels (<see cref="ShapeBgra"/>, else null).
    /// </summary>
    public readonly struct PointerState
    {
        public readonly bool Visible;
        public readonly int X, Y;
        public readonly byte[]? ShapeBgra;
        public readonly int ShapeW, ShapeH;

        /// <summary>DXGI's shape type: 1 monochrome, 2 colour, 4 masked colour.</summary>
        public readonly int ShapeType;

        public readonly int HotX, HotY;

        public PointerState(bool visible, int x, int y, byte[]? shapeBgra, int shapeW, int shapeH,
            int shapeType, int hotX, int hotY)
        {
            Visible = visible;
            X = x;
            Y = y;
            ShapeBgra = shapeBgra;
            ShapeW = shapeW;
            ShapeH = shapeH;
            ShapeType = shapeType;
            HotX = hotX;
            HotY = hotY;
        }
    }

    /// <summary>One output of the desktop, by the index <see cref="Initialize"/> takes.</summary>
    public sealed record MonitorInfo(int Index, string DeviceName, Rectangle Bounds, bool Primary);

    private readonly object _gate = new();
    private D3D.Device? _device;
    private Dxgi.OutputDuplication? _dup;
    private D3D.Texture2D? _staging;
    private int _width, _height;
    private bool _haveLast;

    private bool _ptrKnown, _ptrVisible, _ptrChanged, _shapeChanged;
    private int _ptrX, _ptrY;
    private byte[]? _shape;
    private int _shapeW, _shapeH, _shapeType, _hotX, _hotY;

    /// <summary>True while a duplication is live.</summary>
    public bool IsInitialized => _dup != null;

    /// <summary>Why the last <see cref="Initialize"/> failed.</summary>
    public string? LastInitFailure { get; private set; }

    public NullReason LastNullReason { get; private set; }

    /// <summary>The last capture error, kept until the next one.</summary>
    public string? LastErrorText { get; private set; }

    /// <summary>Whether the last captured picture is still held (see <see cref="TryCopyLastPicture"/>).</summary>
    public bool HasLastPicture => _haveLast;

    /// <summary>Lists the desktop's outputs in index order. The primary one sits at the desktop origin.</summary>
    public static List<MonitorInfo> Monitors()
    {
        var list = new List<MonitorInfo>();
        using var factory = new Dxgi.Factory1();
        for (int a = 0; a < factory.GetAdapterCount1(); a++)
        {
            using var adapter = factory.GetAdapter1(a);
            for (int o = 0; o < adapter.GetOutputCount(); o++)
            {
                using var output = adapter.GetOutput(o);
                var d = output.Description;
                var r = d.DesktopBounds;
                list.Add(new MonitorInfo(list.Count, d.DeviceName,
                    Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom), r.Left == 0 && r.Top == 0));
            }
        }
        return list;
    }

    /// <summary>Index of the primary output; 0 when the outputs cannot be listed.</summary>
    public static int PrimaryMonitorIndex()
    {
        try
        {
            foreach (var m in Monitors())
                if (m.Primary) return m.Index;
        }
        catch (Exception) { /* no DXGI: the first output is the only guess */ }
        return 0;
    }

    /// <summary>
    /// Duplicates output <paramref name="monitorIndex"/>, logging each step to <paramref name="stepLog"/>
    /// when given. False on failure, with <see cref="LastInitFailure"/> saying why.
    /// </summary>
    public bool Initialize(int monitorIndex, Action<string>? stepLog)
    {
        lock (_gate)
        {
            Release();
            LastInitFailure = null;
            string step = "create the DXGI factory";
            try
            {
                stepLog?.Invoke($"[DXGI] Init output {monitorIndex}: {step}.");
                using var factory = new Dxgi.Factory1();
                int seen = 0;
                for (int a = 0; a < factory.GetAdapterCount1(); a++)
                {
                    using var adapter = factory.GetAdapter1(a);
                    int count = adapter.GetOutputCount();
                    if (monitorIndex >= seen + count)
                    {
                        seen += count;
                        continue;
                    }
                    using var output = adapter.GetOutput(monitorIndex - seen);
                    var desc = output.Description;
                    step = $"create the D3D11 device on {adapter.Description1.Description.Trim()}";
                    stepLog?.Invoke($"[DXGI] Init output {monitorIndex} ({desc.DeviceName}): {step}.");
                    _device = new D3D.Device(adapter);
                    step = "duplicate the output";
                    stepLog?.Invoke($"[DXGI] Init output {monitorIndex}: {step}.");
                    using (var output1 = output.QueryInterface<Dxgi.Output1>())
                        _dup = output1.DuplicateOutput(_device);
                    var mode = _dup.Description.ModeDescription;
                    _width = mode.Width;
                    _height = mode.Height;
                    step = $"create the {_width}x{_height} staging texture";
                    stepLog?.Invoke($"[DXGI] Init output {monitorIndex}: {step}.");
                    _staging = new D3D.Texture2D(_device, new D3D.Texture2DDescription
                    {
                        Width = _width,
                        Height = _height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = Dxgi.Format.B8G8R8A8_UNorm,
                        SampleDescription = new Dxgi.SampleDescription(1, 0),
                        Usage = D3D.ResourceUsage.Staging,
                        BindFlags = D3D.BindFlags.None,
                        CpuAccessFlags = D3D.CpuAccessFlags.Read,
                        OptionFlags = D3D.ResourceOptionFlags.None,
                    });
                    stepLog?.Invoke($"[DXGI] Output {monitorIndex} ({desc.DeviceName}) duplicated, {_width}x{_height}.");
                    return true;
                }
                LastInitFailure = $"there is no output {monitorIndex} ({seen} found)";
            }
            catch (Exception ex)
            {
                LastInitFailure = $"could not {step}: {ex.GetType().Name}: {ex.Message}";
            }
            stepLog?.Invoke($"[DXGI] Init output {monitorIndex} failed: {LastInitFailure}.");
            Release();
            return false;
        }
    }

    /// <summary>
    /// A new bitmap of the output when something new was composed since the last call, else null with
    /// <see cref="LastNullReason"/> set. Never waits. A lost duplication is dropped, so
    /// <see cref="IsInitialized"/> turns false.
    /// </summary>
    public Bitmap? TryCaptureBitmap()
    {
        lock (_gate)
        {
            if (_dup is null || _device is null || _staging is null)
                return Nothing(NullReason.NotInitialized);

            Dxgi.Resource? res = null;
            bool acquired = false;
            try
            {
                try
                {
                    _dup.AcquireNextFrame(0, out var info, out res);
                    acquired = true;
                    NotePointer(info);
                    if (info.LastPresentTime == 0)
                        return Nothing(NullReason.NoNewFrame);
                }
                catch (SharpDX.SharpDXException ex) when (ex.ResultCode.Code == Dxgi.ResultCode.WaitTimeout.Result.Code)
                {
                    return Nothing(NullReason.NoNewFrame);
                }

                using (var tex = res.QueryInterface<D3D.Texture2D>())
                    _device.ImmediateContext.CopyResource(tex, _staging);
                _dup.ReleaseFrame();
                acquired = false;
                _haveLast = true;
                LastNullReason = NullReason.None;
                return CopyStaging();
            }
            catch (SharpDX.SharpDXException ex) when (ex.ResultCode.Code == Dxgi.ResultCode.AccessLost.Result.Code)
            {
                acquired = false;
                Release();
                LastErrorText = "duplication lost (desktop switch, mode change or full-screen program)";
                return Nothing(NullReason.Error);
            }
            catch (Exception ex)
            {
                LastErrorText = ex.GetType().Name + ": " + ex.Message;
                return Nothing(NullReason.Error);
            }
            finally
            {
                res?.Dispose();
                if (acquired)
                    try { _dup?.ReleaseFrame(); } catch (SharpDX.SharpDXException) { /* the next acquire reports it */ }
            }
        }
    }

    /// <summary>A new bitmap of the last captured picture, or null when none is held.</summary>
    public Bitmap? TryCopyLastPicture()
    {
        lock (_gate)
        {
            if (!_haveLast || _staging is null) return null;
            try { return CopyStaging(); }
            catch (SharpDX.SharpDXException) { return null; }
        }
    }

    /// <summary>
    /// The pointer when its position, visibility or shape changed since the last take; null when nothing
    /// changed, no position is known yet, or there is no duplication.
    /// </summary>
    public PointerState? TakePointerChange()
    {
        lock (_gate)
        {
            if (_dup is null || !_ptrKnown || !_ptrChanged) return null;
            var shape = _shapeChanged ? _shape : null;
            _ptrChanged = _shapeChanged = false;
            return new PointerState(_ptrVisible, _ptrX, _ptrY, shape, _shapeW, _shapeH, _shapeType, _hotX, _hotY);
        }
    }

    /// <summary>Makes the next take report the whole pointer state, shape included, as for a new viewer.</summary>
    public void ForgetPointerDelivered()
    {
        lock (_gate)
        {
            _ptrChanged = _ptrKnown;
            _shapeChanged = _shape != null;
        }
    }

    /// <summary>Drops the duplication so the owner rebuilds it; <see cref="IsInitialized"/> turns false.</summary>
    public void MarkLost()
    {
        lock (_gate) Release();
    }

    /// <summary>Drops the duplication and the device. Safe to repeat; <see cref="Initialize"/> may follow.</summary>
    public void Dispose()
    {
        lock (_gate) Release();
    }

    private void Release()
    {
        _haveLast = false;
        try { _staging?.Dispose(); } catch (Exception) { }
        try { _dup?.Dispose(); } catch (Exception) { }
        try { _device?.Dispose(); } catch (Exception) { }
        _staging = null;
        _dup = null;
        _device = null;
    }

    private Bitmap? Nothing(NullReason why)
    {
        LastNullReason = why;
        return null;
    }

    /// <summary>The staging texture as a new opaque 32 bpp ARGB bitmap.</summary>
    private unsafe Bitmap CopyStaging()
    {
        var ctx = _device!.ImmediateContext;
        var box = ctx.MapSubresource(_staging, 0, D3D.MapMode.Read, D3D.MapFlags.None);
        try
        {
            var bmp = new Bitmap(_width, _height, PixelFormat.Format32bppArgb);
            var d = bmp.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < _height; y++)
                {
                    uint* src = (uint*)(box.DataPointer + y * box.RowPitch);
                    uint* dst = (uint*)(d.Scan0 + y * d.Stride);
                    for (int x = 0; x < _width; x++)
                        dst[x] = src[x] | 0xFF000000; // the desktop's alpha is undefined
                }
            }
            finally { bmp.UnlockBits(d); }
            return bmp;
        }
        finally { ctx.UnmapSubresource(_staging, 0); }
    }

    /// <summary>Takes the pointer news a frame carries.</summary>
    private unsafe void NotePointer(in Dxgi.OutputDuplicateFrameInformation info)
    {
        if (info.LastMouseUpdateTime != 0)
        {
            bool visible = info.PointerPosition.Visible;
            int x = info.PointerPosition.Position.X, y = info.PointerPosition.Position.Y;
            if (!_ptrKnown || visible != _ptrVisible || x != _ptrX || y != _ptrY)
                _ptrChanged = true;
            _ptrKnown = true;
            _ptrVisible = visible;
            _ptrX = x;
            _ptrY = y;
        }
        if (info.PointerShapeBufferSize <= 0 || _dup is null) return;

        var raw = new byte[info.PointerShapeBufferSize];
        Dxgi.OutputDuplicatePointerShapeInformation si;
        fixed (byte* p = raw)
            _dup.GetFramePointerShape(raw.Length, (IntPtr)p, out _, out si);

        int w = si.Width, h = si.Type == 1 ? si.Height / 2 : si.Height;
        var bgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int o = (y * w + x) * 4;
                uint c;
                if (si.Type == 1)
                {
                    int bit = 0x80 >> (x & 7);
                    bool and = (raw[y * si.Pitch + x / 8] & bit) != 0;
                    bool xor = (raw[(y + h) * si.Pitch + x / 8] & bit) != 0;
                    // AND+XOR inverts the screen under it; black is the nearest fixed colour.
                    c = and && !xor ? 0u : !and && xor ? 0xFFFFFFFFu : 0xFF000000u;
                }
                else
                {
                    c = BitConverter.ToUInt32(raw, y * si.Pitch + x * 4);
                    if (si.Type == 4)
                        c = (c >> 24) == 0 ? c | 0xFF000000 : (c & 0xFFFFFF) == 0 ? 0u : 0xFF000000u;
                }
                bgra[o] = (byte)c;
                bgra[o + 1] = (byte)(c >> 8);
                bgra[o + 2] = (byte)(c >> 16);
                bgra[o + 3] = (byte)(c >> 24);
            }
        }
        _shape = bgra;
        _shapeW = w;
        _shapeH = h;
        _shapeType = si.Type;
        _hotX = si.HotSpot.X;
        _hotY = si.HotSpot.Y;
        _shapeChanged = _ptrChanged = true;
    }
}
