using System.Drawing;
using DorriDor.Desktop;

namespace DorriDor.Capture;

internal sealed class DxgiSource : ICaptureSource, IDisposable
{

    public const int IdleReleaseMs = 5000;

    private readonly DxgiCapture _dxgi = new();
    private readonly Func<int> _activeMonitor;
    private readonly Action<string> _log;
    private readonly DesktopAttachment _desktop;

    private bool _available;
    private int _reinitDelay;
    private long _fastRetryUntilMs;
    private long _nextGdiRetryMs;
    private int _gdiRetryFails;

    private int _recoveryAttempts;
    private bool _prevInitialized;

    private long _idleSinceMs;
    private bool _releasedIdle;

    private const long DetailedLogForMs = 20_000;

    private const long DetailedLogEveryMs = 2_000;

    private const long QuietLogEveryMs = 60_000;
    private long _outageSinceMs;
    private long _lastLoggedAttemptMs;

    public string Name => "DXGI";

    public bool Available => _available;

    public bool IsInitialized => _dxgi.IsInitialized;

    public string? AttachedDesktop => _desktop.CurrentName;

    public int Builds { get; private set; }

    public DxgiSource(Func<int> activeMonitor, Action<string> log)
    {
        _activeMonitor = activeMonitor;
        _log = log;
        _desktop = new DesktopAttachment("capture", log);
    }

    private bool Build(Action<string>? stepLog, out string? error)
    {
        error = null;
        try
        {
            _dxgi.Dispose();
            _desktop.FollowScreen();
            if (_dxgi.Initialize(_activeMonitor(), stepLog))
            {
                Builds++;
                return true;
            }
            error = _dxgi.LastInitFailure;
            return false;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    public bool Start(bool safeMode)
    {
        _available = Build(stepLog: null, out var why);
        _log(_available
            ? $"[SENDER] DXGI capture ready on {ScreenDesktop.Quote(AttachedDesktop)}."
            : $"[SENDER] DXGI init failed — degraded GDI mode (SafeMode={safeMode}, " +
              $"GDI fallback {(safeMode ? "ENABLED" : "DISABLED — DDR will hold last good frame until capture recovers")})"
              + (why is not null ? ", why: " + why + "." : "."));
        _prevInitialized = _dxgi.IsInitialized;
        _fastRetryUntilMs = _available ? 0 : Environment.TickCount64 + 30_000;
        _nextGdiRetryMs = 0;
        return _available;
    }
    public void MarkLost() => _dxgi.MarkLost();

    public void ArmFastRetry()
    {
        _fastRetryUntilMs = Environment.TickCount64 + 30_000;
        _nextGdiRetryMs = 0;
    }

    public void OnDemandDropped()
    {
        _idleSinceMs = Environment.TickCount64;
    }

    public void OnDemandResumed()
    {
        if (_releasedIdle)
        {
            _releasedIdle = false;
            if (Build(stepLog: null, out var why))
                _log("[DXGI] Re-acquired the desktop duplication on demand resume, " +
                     $"on {ScreenDesktop.Quote(AttachedDesktop)}.");
            else
            {
                _reinitDelay = 0;
                _log("[DXGI] Re-acquire on resume FAILED" + (why is not null ? " (" + why + ")" : "") +
                     " — handing off to the standard retry path.");
            }
        }
        _idleSinceMs = 0;
    }

    public void ServiceIdleRelease()
    {
        if (_releasedIdle || _idleSinceMs == 0)
            return;
        if (Environment.TickCount64 - _idleSinceMs < IdleReleaseMs)
            return;
        _releasedIdle = true;
        try { _dxgi.Dispose(); } catch (Exception ex) { _log("[DXGI] Release threw: " + ex.GetType().Name + ": " + ex.Message); }
        _log($"[DXGI] Screen unwanted for {IdleReleaseMs}ms — desktop duplication RELEASED " +
             "(GPU resource freed; re-acquired on resume).");
    }

    public void ServiceRecovery()
    {
        bool now = _dxgi.IsInitialized;
        if (now != _prevInitialized)
        {
            _log($"[DXGI-DIAG] IsInitialized transition: {_prevInitialized} → {now}");
            _prevInitialized = now;
            if (!now)
            {
                _recoveryAttempts = 0;
                _outageSinceMs = Environment.TickCount64;
            }
        }

        if (_dxgi.IsInitialized)
            return;

        if (_reinitDelay > 0)
        {
            _reinitDelay--;
            return;
        }

        _recoveryAttempts++;
        long nowMs = Environment.TickCount64;
        if (_outageSinceMs == 0)
            _outageSinceMs = nowMs;
        long elapsedMs = nowMs - _outageSinceMs;
        long logEvery = elapsedMs < DetailedLogForMs ? DetailedLogEveryMs : QuietLogEveryMs;
        bool logThis = _recoveryAttempts == 1 || nowMs - _lastLoggedAttemptMs >= logEvery;
        if (logThis)
            _lastLoggedAttemptMs = nowMs;

        var step = logThis ? _log : null;
        if (Build(step, out var why))
        {
            _log($"[SENDER] DXGI on {ScreenDesktop.Quote(AttachedDesktop)} reinitialized. " +
                 $"(after {_recoveryAttempts} attempts, {elapsedMs / 1000.0:F1} s)");
            _recoveryAttempts = 0;
            _outageSinceMs = 0;
            _available = true;
        }
        else
        {
            if (logThis)
                _log($"[DXGI-DIAG] Initialize() FAILED, attempt {_recoveryAttempts}, {elapsedMs / 1000} s in" +
                     (elapsedMs >= DetailedLogForMs ? " (still failing; now logged once a minute)" : "") +
                     (why is not null ? " — why: " + why : ""));
            _reinitDelay = 5;
        }
    }

    public void NoteNoFrameThisTick()
    {
        if (!_dxgi.IsInitialized)
            _reinitDelay = 2;
    }

    public void ServiceGdiModeRetry(Action onRecovered)
    {
        long now = Environment.TickCount64;
        if (now < _nextGdiRetryMs)
            return;

        bool fast = now < _fastRetryUntilMs;
        int intervalMs = fast ? 1500 : 6000;
        _nextGdiRetryMs = now + intervalMs;

        if (Build(stepLog: null, out var why))
        {
            _gdiRetryFails = 0;
            _gdiRetryLastWhy = null;
            _available = true;
            onRecovered();
            _log("[SENDER] DXGI now available — exiting GDI mode (lastFrame cleared, key-frame pending).");
        }
        else
        {
            bool whyChanged = !string.Equals(why, _gdiRetryLastWhy, StringComparison.Ordinal);
            _gdiRetryLastWhy = why;
            if (++_gdiRetryFails == 1 || _gdiRetryFails % 10 == 0 || whyChanged)
                _log($"[SENDER] DXGI retry failed (attempt {_gdiRetryFails}) — degraded mode continues; DDR holds last frame." +
                     (why is not null ? " Why: " + why + "." : ""));
        }
    }
    private string? _gdiRetryLastWhy;

    public CaptureResult TryGetFrame()
    {
        Bitmap? bmp;
        try
        {
            bmp = _dxgi.TryCaptureBitmap();
        }
        catch (Exception ex)
        {
            return CaptureResult.Nothing(Name, NullKind.Error, ex.GetType().Name + ": " + ex.Message);
        }

        if (bmp is not null)
            return new CaptureResult(bmp, new FrameProvenance(Name, NullKind.None, isPostReinitArtifact: false, error: null));

        var kind = _dxgi.LastNullReason == DxgiCapture.NullReason.Error ? NullKind.Error : NullKind.Idle;
        return CaptureResult.Nothing(Name, kind, kind == NullKind.Error ? _dxgi.LastErrorText : null);
    }

    public Bitmap? TryCopyLastPicture()
    {
        if (!_dxgi.HasLastPicture)
            return null;

        var input = ScreenDesktop.ReadInput();
        if (input.Name is null || !ScreenDesktop.Same(input.Name, AttachedDesktop))
            return null;
        return _dxgi.TryCopyLastPicture();
    }

    public DxgiCapture.PointerState? TakePointerChange() => _dxgi.TakePointerChange();
    public void ForgetPointerDelivered() => _dxgi.ForgetPointerDelivered();

    public void Dispose()
    {
        try { _dxgi.Dispose(); } catch { }
        try { _desktop.Dispose(); } catch { }
    }
}
