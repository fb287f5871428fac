using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using DorriDor.Desktop;
using DorriDor.Encode;
using PriviRen.RC;

namespace DorriDor.Capture;

/// <summary>
/// The screen sender of one viewer session. Its capture thread builds and owns the
/// <see cref="CaptureArbiter"/> (the desktop attachment belongs to the thread that made it), paces
/// itself with <see cref="PrecisionWait"/>, encodes each new picture in the session's encoder slot and
/// hands the packet to the session's send: block frames as type 13, tile deltas as type 5. A keyframe
/// owed while the screen stands still goes out as a snapshot of the held picture. It keeps the JPEG
/// quality in step with what frames cost, feeds the pointer (type 15), and tells the viewer the
/// console display's power as the control command <c>RC_DISPLAY|on</c>, <c>|off</c> or <c>|dim</c>.
/// Where the screen cannot be captured at all, it says why once and the session goes on without it.
/// </summary>
internal sealed class ScreenSender
{
    /// <summary>The control command (type 9) that carries <see cref="ConsoleDisplay.WireValue"/>.</summary>
    public const string DisplayPowerCommand = "RC_DISPLAY|";

    private const int StopWaitMs = 5000;

    private readonly Action<string> _log;
    private readonly Func<ScreenSettings> _settings;
    private readonly Action<byte, byte[], int> _send;
    private readonly Action<Bitmap> _sendSnapshot;
    private readonly Func<Bitmap, Bitmap> _fitForViewer;
    private readonly Action<int, Rectangle, int, int> _geometry;
    private readonly Func<long> _lastScreenChangingInputTicks;
    private readonly bool _safeMode;
    private readonly BlockCodecEncoder _block;
    private readonly TileJpegEncoder _tiles;
    private readonly PointerFeed _pointer;
    private readonly Queue<(long at, double encodeMs, double sendMs)> _costs = new();
    private readonly ManualResetEventSlim _stopping = new();

    private Task? _thread;
    private CaptureArbiter? _arbiter;
    private IFrameEncoder? _active;
    private volatile int _monitor;
    private int _pendingMonitor = -1;
    private string? _keyframeWhy;
    private volatile bool _wanted = true;
    private bool _wantedApplied = true;
    private bool _stillOwed;
    private (int w, int h, int nativeW, int nativeH) _geom;
    private string? _powerSent;
    private bool _sendFailing, _gdiFailing, _firstSent;
    private string? _lastTickError;

    /// <summary>A sender for one session; nothing is captured before <see cref="Start"/>.</summary>
    /// <param name="log">The agent's log.</param>
    /// <param name="settings">The session's current screen settings, read once per frame.</param>
    /// <param name="sendDataFrame">Sends one session frame (type, body, length); throws when it cannot.</param>
    /// <param name="sendSnapshot">Sends a picture as the session's snapshot packet.</param>
    /// <param name="fitForViewer">The picture as the viewer is sent it: the input itself or a new, smaller bitmap.</param>
    /// <param name="geometry">Told the captured monitor, its desktop rectangle and the encoded size whenever they change.</param>
    /// <param name="monitor">The monitor to capture first.</param>
    /// <param name="safeMode">Windows runs in Safe Mode: capture falls back to GDI when DXGI is not there.</param>
    /// <param name="lastScreenChangingInputTicks">When the last input that changes the screen was put on the desktop (<see cref="MonoClock"/> ticks, 0 for never).</param>
    public ScreenSender(
        Action<string> log,
        Func<ScreenSettings> settings,
        Action<byte, byte[], int> sendDataFrame,
        Action<Bitmap> sendSnapshot,
        Func<Bitmap, Bitmap> fitForViewer,
        Action<int, Rectangle, int, int> geometry,
        int monitor,
        bool safeMode,
        Func<long> lastScreenChangingInputTicks)
    {
        _log = log;
        _settings = settings;
        _send = sendDataFrame;
        _sendSnapshot = sendSnapshot;
        _fitForViewer = fitForViewer;
        _geometry = geometry;
        _monitor = monitor;
        _safeMode = safeMode;
        _lastScreenChangingInputTicks = lastScreenChangingInputTicks;
        var st = settings();
        _block = new BlockCodecEncoder(log, st);
        _tiles = new TileJpegEncoder(log,
            ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), st);
        PointerSource = () => _arbiter?.Dxgi.TakePointerChange();
        _pointer = new PointerFeed(() => PointerSource(), () => _geom,
            b => TrySend(RcPacket.Pointer, b), log);
    }

    /// <summary>Where pointer samples come from: the capture's desktop duplication.</summary>
    internal Func<DxgiCapture.PointerState?> PointerSource { get; set; }

    /// <summary>Starts the capture thread.</summary>
    public void Start()
    {
        if (_thread is not null) return;
        ConsoleDisplay.Start(_log);
        var st = _settings();
        _log($"[SENDER] Starting on monitor {_monitor}: " +
             (st.CaptureIntervalMs > 0 ? $"a capture every {st.CaptureIntervalMs} ms" : $"{st.TargetFps} fps") +
             $", {st.Slot} slot" + (_safeMode ? ", Safe Mode (GDI capture when DXGI is not there)." : "."));
        _thread = LongRunning.Start(Run);
    }

    /// <summary>Stops the capture thread and lets go of the encoders. The sender does not start again.</summary>
    public void Stop()
    {
        var t = _thread;
        _stopping.Set();
        if (t is not null)
        {
            if (Task.WaitAny(new[] { t }, StopWaitMs) == 0)
                LongRunning.Join("SENDER", t, _log);
            else
            {
                _log($"[SENDER] The capture thread did not stop within {StopWaitMs} ms — left to finish on its own; the encoders go when it does.");
                t.ContinueWith(_ => { _block.Dispose(); _tiles.Dispose(); });
                return;
            }
        }
        _block.Dispose();
        _tiles.Dispose();
    }

    /// <summary>The viewer asks for a whole picture.</summary>
    public void RequestKeyframe(string why) => Volatile.Write(ref _keyframeWhy, why);

    /// <summary>The viewer asks for another monitor (the index <see cref="DxgiCapture.Monitors"/> lists).</summary>
    public void SwitchMonitor(int index)
    {
        if (index >= 0) Volatile.Write(ref _pendingMonitor, index);
    }

    /// <summary>Whether the viewer wants the screen; while it does not, nothing is captured.</summary>
    public void SetScreenWanted(bool wanted) => _wanted = wanted;

    private void Run()
    {
        PrecisionWait? pace = null;
        try
        {
            pace = new PrecisionWait(_log);
        }
        catch (Exception ex)
        {
            _log($"[PACE] No waitable timer here ({ex.GetType().Name}) — frames are paced with a plain wait.");
        }
        try
        {
            _arbiter = BuildCapture();
            while (!_stopping.IsSet)
            {
                long t0 = MonoClock.Ticks;
                try
                {
                    Tick();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    string what = ex.GetType().Name + ": " + ex.Message;
                    if (what != _lastTickError)
                        _log($"[SENDER] A capture tick failed ({what}) — the next one goes on.");
                    _lastTickError = what;
                }
                var st = _settings();
                int interval = st.CaptureIntervalMs > 0 ? st.CaptureIntervalMs : st.FrameBudgetMs;
                int left = interval - (int)((MonoClock.Ticks - t0) / TimeSpan.TicksPerMillisecond);
                if (pace is not null) pace.Wait(left);
                else _stopping.Wait(Math.Max(0, left));
            }
        }
        finally
        {
            _arbiter?.Dispose();
            _arbiter = null;
            pace?.Dispose();
        }
    }

    private CaptureArbiter? BuildCapture()
    {
        CaptureArbiter? arbiter = null;
        try
        {
            arbiter = new CaptureArbiter(_log, () => _monitor, _lastScreenChangingInputTicks, CaptureGdi, _safeMode);
            arbiter.Start();
            return arbiter;
        }
        catch (Exception ex)
        {
            arbiter?.Dispose();
            _log($"[SENDER] No picture for this session: the screen cannot be captured here " +
                 $"({ex.GetType().Name}: {ex.Message}) — the session goes on without it.");
            return null;
        }
    }

    private void Tick()
    {
        ApplyMonitorSwitch();
        ApplyScreenWanted();
        ReportDisplayPower();
        if (_arbiter is not { } arbiter)
            return;
        if (!_wantedApplied)
        {
            arbiter.Dxgi.ServiceIdleRelease();
            return;
        }

        arbiter.BeginTick();
        if (arbiter.ScreenMoved is { } moved)
            RequestKeyframe($"the screen moved to {ScreenDesktop.Quote(moved.To)}");
        var got = arbiter.Acquire();
        if (arbiter.DxgiJustLeftGdiMode)
            RequestKeyframe("DXGI capture is back");
        using (got.Bitmap)
            Deliver(got.Bitmap);
        if (got.Provenance.IsPostReinitArtifact)
            RequestKeyframe("the first frame after a forced re-init is no baseline");
    }

    /// <summary>
    /// One tick's output: the captured picture (null when none came) fitted for the viewer, encoded in
    /// the session's slot and sent; with no picture, the held one as a snapshot when a keyframe is owed;
    /// then the pointer.
    /// </summary>
    public void Deliver(Bitmap? captured)
    {
        if (captured is not null)
        {
            EncodeAndSend(captured);
        }
        else
        {
            TakeKeyframeRequest();
            if (_stillOwed && _arbiter is { } arbiter)
                SendStill(arbiter);
        }
        _pointer.Service();
    }

    private void EncodeAndSend(Bitmap captured)
    {
        var st = _settings();
        Bitmap fit = _fitForViewer(captured);
        try
        {
            NoteGeometry(captured.Width, captured.Height, fit.Width, fit.Height);
            var enc = Pick(st, fit.Width, fit.Height);
            TakeKeyframeRequest();
            if (enc == _tiles)
                _tiles.ServiceQualityRangeChange(st);

            long t0 = Stopwatch.GetTimestamp();
            var frame = enc.Encode(new FrameToEncode(fit), st);
            long t1 = Stopwatch.GetTimestamp();
            if (frame.Outcome != EncodeOutcome.Sent || frame.Payload is not { } payload || !TrySend(frame.PacketType, payload))
                return;
            long t2 = Stopwatch.GetTimestamp();
            enc.Commit();
            _stillOwed = false;
            if (!_firstSent)
            {
                _firstSent = true;
                _log($"[SENDER] First frame out: {fit.Width}x{fit.Height} {enc.Codec}/{enc.SubMode}, " +
                     $"type {frame.PacketType}, {payload.Length} B, {frame.Units} units.");
            }
            NoteCost((t1 - t0) * 1000.0 / Stopwatch.Frequency, (t2 - t1) * 1000.0 / Stopwatch.Frequency, st);
        }
        finally
        {
            if (!ReferenceEquals(fit, captured))
                fit.Dispose();
        }
    }

    /// <summary>The slot's encoder, or the fallback for a frame the slot cannot carry; a change hands over with a keyframe.</summary>
    private IFrameEncoder Pick(ScreenSettings st, int w, int h)
    {
        bool blockSlot = st.Slot == EncoderSlots.Block;
        IFrameEncoder want = blockSlot && _block.CanEncode(w, h) ? _block : _tiles;
        if (want == _active)
            return want;
        if (_active is not null)
        {
            _active.OnDeactivated();
            want.OnActivated();
        }
        _log($"[SENDER] Frames go out as {want.Name} ({want.Slot} slot" +
             (blockSlot && want == _tiles ? $": {w}x{h} is past what PRB-1 carries)." : ")."));
        _active = want;
        return want;
    }

    /// <summary>
    /// Hands a pending keyframe request to the encoder (before the first frame both encoders owe one
    /// anyway); until a frame goes out, the held picture is owed as well.
    /// </summary>
    private void TakeKeyframeRequest()
    {
        var why = Interlocked.Exchange(ref _keyframeWhy, null);
        if (why is null)
            return;
        _active?.RequestKeyframe(why);
        _stillOwed = true;
    }

    /// <summary>The picture held from the last capture, sent whole while no new one comes.</summary>
    private void SendStill(CaptureArbiter arbiter)
    {
        using var held = arbiter.Dxgi.TryCopyLastPicture();
        if (held is null)
            return;
        var fit = _fitForViewer(held);
        try
        {
            _sendSnapshot(fit);
            _stillOwed = false;
        }
        catch (Exception ex)
        {
            _log($"[SENDER] The snapshot did not go out ({ex.GetType().Name}: {ex.Message}).");
        }
        finally
        {
            if (!ReferenceEquals(fit, held))
                fit.Dispose();
        }
    }

    /// <summary>Keeps the cost of the frames sent in the last second and lets the tile encoder answer it.</summary>
    private void NoteCost(double encodeMs, double sendMs, ScreenSettings st)
    {
        long now = MonoClock.Ticks;
        _costs.Enqueue((now, encodeMs, sendMs));
        while (_costs.Peek().at < now - TimeSpan.TicksPerSecond)
            _costs.Dequeue();
        if (_active != _tiles)
            return;
        double enc = 0, send = 0;
        foreach (var c in _costs)
        {
            enc += c.encodeMs;
            send += c.sendMs;
        }
        _tiles.ServiceAdaptiveQuality(enc / _costs.Count, send / _costs.Count, _costs.Count, st);
    }

    private void NoteGeometry(int nativeW, int nativeH, int encW, int encH)
    {
        var now = (encW, encH, nativeW, nativeH);
        if (now == _geom)
            return;
        _geom = now;
        var mon = new Rectangle(MonitorBounds().Location, new Size(nativeW, nativeH));
        _geometry(_monitor, mon, encW, encH);
        _log($"[SENDER] Monitor {_monitor} at {mon.X},{mon.Y} {nativeW}x{nativeH} goes out as {encW}x{encH}.");
    }

    private void ApplyMonitorSwitch()
    {
        int next = Interlocked.Exchange(ref _pendingMonitor, -1);
        if (next < 0 || next == _monitor)
            return;
        int count = -1;
        try
        {
            count = DxgiCapture.Monitors().Count;
        }
        catch (Exception)
        {
            // No DXGI to list the outputs: the switch is taken as asked.
        }
        if (count >= 0 && next >= count)
        {
            _log($"[SENDER] There is no monitor {next} ({count} found) — capture stays on monitor {_monitor}.");
            return;
        }
        _log($"[SENDER] Capture moves from monitor {_monitor} to monitor {next}.");
        _monitor = next;
        _geom = default;
        if (_arbiter is { } arbiter)
        {
            arbiter.Dxgi.MarkLost();
            arbiter.InvalidateFrameBaseline($"the capture moved to monitor {next}");
        }
        RequestKeyframe($"monitor {next}");
    }

    private void ApplyScreenWanted()
    {
        bool wanted = _wanted;
        if (wanted == _wantedApplied)
            return;
        _wantedApplied = wanted;
        if (wanted)
        {
            _arbiter?.Dxgi.OnDemandResumed();
            _log("[SENDER] The viewer wants the screen again — capture resumes.");
            RequestKeyframe("the screen is wanted again");
        }
        else
        {
            _arbiter?.Dxgi.OnDemandDropped();
            _log($"[SENDER] The viewer does not want the screen — capture pauses " +
                 $"(the duplication is let go after {DxgiSource.IdleReleaseMs} ms).");
        }
    }

    private void ReportDisplayPower()
    {
        string? power = ConsoleDisplay.WireValue;
        if (power is null || power == _powerSent)
            return;
        if (TrySend(9, Encoding.ASCII.GetBytes(DisplayPowerCommand + power)))
            _powerSent = power;
    }

    private bool TrySend(byte type, byte[] body)
    {
        try
        {
            _send(type, body, body.Length);
            _sendFailing = false;
            return true;
        }
        catch (Exception ex)
        {
            if (!_sendFailing)
                _log($"[SENDER] A type-{type} frame did not go out ({ex.GetType().Name}: {ex.Message}) — " +
                     "what it carried goes again.");
            _sendFailing = true;
            return false;
        }
    }

    /// <summary>The captured monitor on the desktop: DXGI's outputs, else the screens Windows Forms knows.</summary>
    private Rectangle MonitorBounds()
    {
        try
        {
            var outputs = DxgiCapture.Monitors();
            if (_monitor < outputs.Count)
                return outputs[_monitor].Bounds;
        }
        catch (Exception)
        {
            // No DXGI: the screens below.
        }
        try
        {
            var screens = Screen.AllScreens;
            return (_monitor < screens.Length ? screens[_monitor] : Screen.PrimaryScreen).Bounds;
        }
        catch (Exception)
        {
            return Rectangle.Empty;
        }
    }

    /// <summary>Safe Mode's capture: the monitor copied off the screen with GDI.</summary>
    private Bitmap? CaptureGdi()
    {
        try
        {
            var screens = Screen.AllScreens;
            var r = (_monitor < screens.Length ? screens[_monitor] : Screen.PrimaryScreen).Bounds;
            var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppRgb);
            try
            {
                using var g = Graphics.FromImage(bmp);
                g.CopyFromScreen(r.Location, Point.Empty, r.Size, CopyPixelOperation.SourceCopy);
            }
            catch
            {
                bmp.Dispose();
                throw;
            }
            _gdiFailing = false;
            return bmp;
        }
        catch (Exception ex)
        {
            if (!_gdiFailing)
                _log($"[SENDER] GDI capture failed ({ex.GetType().Name}: {ex.Message}).");
            _gdiFailing = true;
            return null;
        }
    }
}
