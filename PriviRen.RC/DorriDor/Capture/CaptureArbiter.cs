using System.Drawing;
using DorriDor.Desktop;
using PriviRen.RC;

namespace DorriDor.Capture;

internal sealed class CaptureArbiter : IDisposable
{
    private const long FirstStuckLogMs = 2000;

    private const long StuckReLogIntervalMs = 5000;

    private const long IdleReLogIntervalMs = 60000;

    private const long ForceReinitAfterMs = 15000;

    private const long ErrorRecencyMs = 5000;

    private const long InputSettleMs = 2000;

    private readonly Action<string> _log;
    private readonly Func<long> _lastScreenChangingInputTicks;
    private readonly Func<Bitmap?> _gdiCapture;
    private readonly bool _safeMode;

    private int _seenSeq;
    private string? _seenDesktop;
    private OffDefaultEpisode? _episode;

    private int _consecutiveNulls;
    private long _nullStreakStartTicks;
    private long _lastStuckLogTicks;
    private bool _nullStreakLogged;
    private bool _nullStreakForcedReinit;
    private long _nullStreakLastErrorTicks;
    private long _lastForcedReinitTicks;
    private ulong _lastFrameHash = FrameFingerprint.Unknown;
    private ulong _hashAtFire = FrameFingerprint.Unknown;
    private bool _verifyNextDxgiFrame;
    private long _fireTicks;
    private string _fireReason = "";
    private const long PostFireVerdictTimeoutMs = 30000;
    private int _seenBuilds;
    private string? _seenCaptureDesktop;

    public ScreenDesktopWatch Watch { get; }
    public DxgiSource Dxgi { get; }

    public string CaptureMode { get; private set; } = "—";

    public bool OnWinlogon { get; private set; }

    public ScreenMove? ScreenMoved { get; private set; }

    public double NoticedAfterMs { get; private set; }

    public double LastCaptureMs { get; private set; }

    public bool DxgiJustLeftGdiMode { get; private set; }

    public CaptureArbiter(
        Action<string> log,
        Func<int> activeMonitor,
        Func<long> lastScreenChangingInputTicks,
        Func<Bitmap?> gdiCapture,
        bool safeMode)
    {
        _log = log;
        _lastScreenChangingInputTicks = lastScreenChangingInputTicks;
        _gdiCapture = gdiCapture;
        _safeMode = safeMode;
        Watch = new ScreenDesktopWatch(log);
        Dxgi = new DxgiSource(activeMonitor, log);
    }

    public bool Start()
    {
        Watch.Start();
        return Dxgi.Start(_safeMode);
    }

    public void BeginTick()
    {
        ScreenMoved = null;

        var now = Watch.Settled;
        OnWinlogon = ScreenDesktop.IsWinlogon(now.Name);

        if (now.Seq == _seenSeq)
            return;

        bool first = _seenSeq == 0;
        string? prevName = _seenDesktop;
        _seenSeq = now.Seq;
        _seenDesktop = now.Name;

        if (_episode is not null)
        {
            _log(_episode.Summary(MonoClock.Ticks, $"the screen moved to {ScreenDesktop.Quote(now.Name)}"));
            _episode = null;
        }
        if (!ScreenDesktop.IsDefaultOrUnknown(now.Name))
            _episode = new OffDefaultEpisode(now.Name, now.SettledTicks);

        if (first || !ScreenDesktop.IsMove(prevName, now.Name))
            return;

        NoticedAfterMs = (MonoClock.Ticks - now.SettledTicks) / 10_000.0;
        RebuildCaptureAfterDesktopChange();
        ScreenMoved = new ScreenMove(prevName, now.Name);
    }

    public bool MovedSinceTick(out string? from, out string? to)
    {
        var now = Watch.Settled;
        from = _seenDesktop;
        to = now.Name;
        return now.Seq != _seenSeq && ScreenDesktop.IsMove(_seenDesktop, now.Name);
    }

    private void RebuildCaptureAfterDesktopChange()
    {
        Dxgi.MarkLost();
        if (!Dxgi.Available)
            Dxgi.ArmFastRetry();
    }

    public void InvalidateFrameBaseline(string why)
    {
        _lastFrameHash = FrameFingerprint.Unknown;
        if (_verifyNextDxgiFrame)
        {
            _verifyNextDxgiFrame = false;
            _log($"[DXGI-VERIFY] Dropping the pending verdict for the '{_fireReason}' re-init — {why}.");
        }
    }

    public CaptureResult Acquire()
    {
        LastCaptureMs = 0;
        DxgiJustLeftGdiMode = false;
        var result = CaptureResult.Nothing("—", NullKind.NotSelected, null);

        if (Dxgi.Available)
        {
            Dxgi.ServiceRecovery();
            NoteNewDuplication();
            if (Dxgi.IsInitialized)
            {
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                result = Dxgi.TryGetFrame();
                long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                LastCaptureMs = (t1 - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

                if (!Dxgi.IsInitialized)
                    Dxgi.NoteNoFrameThisTick();

                if (result.Bitmap is not null)
                    NoteDxgiFrame(result.Bitmap);

                result = ServiceNullStreak(result);
            }
        }
        else
        {
            Dxgi.ServiceGdiModeRetry(() => DxgiJustLeftGdiMode = true);
            if (_safeMode)
            {
                var bmp = _gdiCapture();
                result = bmp is not null
                    ? new CaptureResult(bmp, new FrameProvenance("GDI", NullKind.None, false, null))
                    : CaptureResult.Nothing("GDI", NullKind.Idle, null);
            }
        }

        if (_episode is not null && result.Bitmap is not null)
        {
            var line = _episode.NoteOurPicture(MonoClock.Ticks);
            if (line is not null)
                _log(line);
        }

        CaptureMode = Dxgi.Available ? "DXGI" : "GDI";
        return result;
    }

    private void NoteNewDuplication()
    {
        if (Dxgi.Builds == _seenBuilds)
            return;

        _seenBuilds = Dxgi.Builds;

        if (_consecutiveNulls > 0)
        {
            _nullStreakStartTicks = MonoClock.Ticks;
            _nullStreakLastErrorTicks = 0;
            _nullStreakLogged = false;
            _lastStuckLogTicks = 0;
        }

        string? attached = Dxgi.AttachedDesktop;
        if (!ScreenDesktop.Same(attached, _seenCaptureDesktop))
        {
            if (_seenCaptureDesktop is not null)
                InvalidateFrameBaseline($"the capture moved to {ScreenDesktop.Quote(attached)}");
            _seenCaptureDesktop = attached;
        }
    }

    private void NoteDxgiFrame(Bitmap bmp)
    {
        ulong now = FrameFingerprint.Of(bmp);

        if (_verifyNextDxgiFrame)
        {
            _verifyNextDxgiFrame = false;
            long ageMs = (MonoClock.Ticks - _fireTicks) / TimeSpan.TicksPerMillisecond;

            if (ageMs >= PostFireVerdictTimeoutMs)
            {
                _log($"[DXGI-VERIFY] First frame after the '{_fireReason}' re-init arrived {ageMs} ms " +
                     "later — too late to attribute. No verdict on that fire.");
            }
            else if (now == FrameFingerprint.Unknown || _hashAtFire == FrameFingerprint.Unknown)
            {
                _log($"[DXGI-VERIFY] '{_fireReason}' re-init produced a frame after {ageMs} ms, but " +
                     "there is no usable before/after fingerprint pair — no verdict on this fire.");
            }
            else if (now == _hashAtFire)
            {
                _log($"[DXGI-VERIFY] ⚠ '{_fireReason}' re-init: the first frame after it is IDENTICAL " +
                     $"to the last frame before the streak (hash {now:X16}, {ageMs} ms later). " +
                     "The screen had not changed, so the duplication was NOT wedged — this fire was a " +
                     "FALSE POSITIVE, and it cost a forced re-init plus a full key-frame.");
            }
            else
            {
                _log($"[DXGI-VERIFY] '{_fireReason}' re-init: the first frame after it DIFFERS from the " +
                     $"last frame before the streak ({_hashAtFire:X16} → {now:X16}, {ageMs} ms later) " +
                     "— real content was recovered, so the fire was justified.");
            }
        }

        _lastFrameHash = now;
    }

    private CaptureResult ServiceNullStreak(CaptureResult result)
    {
        string? err = result.Provenance.Error;

        if (result.Bitmap is null)
        {
            if (_consecutiveNulls == 0)
                _nullStreakStartTicks = MonoClock.Ticks;
            _consecutiveNulls++;
            if (err is not null || result.Provenance.NullReason == NullKind.Error)
                _nullStreakLastErrorTicks = MonoClock.Ticks;

            bool currentlyErroring = _nullStreakLastErrorTicks != 0 &&
                (MonoClock.Ticks - _nullStreakLastErrorTicks) / TimeSpan.TicksPerMillisecond <= ErrorRecencyMs;
            long streakMs = (MonoClock.Ticks - _nullStreakStartTicks) / TimeSpan.TicksPerMillisecond;
            long relogInterval = currentlyErroring ? StuckReLogIntervalMs : IdleReLogIntervalMs;

            bool timeToLog = (!_nullStreakLogged && streakMs >= FirstStuckLogMs) ||
                             (_nullStreakLogged && (MonoClock.Ticks - _lastStuckLogTicks) / TimeSpan.TicksPerMillisecond >= relogInterval);
            if (timeToLog)
            {
                _log($"[DXGI-DIAG] TryCaptureBitmap() returned NULL for {streakMs} ms" +
                     $" ({_consecutiveNulls} consecutive ticks," +
                     $" IsInitialized={Dxgi.IsInitialized}," +
                     $" reason={(currentlyErroring ? "error" : "idle")})" +
                     (err is not null ? ", last error: " + err : ""));
                _nullStreakLogged = true;
                _lastStuckLogTicks = MonoClock.Ticks;
            }

            bool inputRecentlyAfterStreakBegan =
                _lastScreenChangingInputTicks() > _nullStreakStartTicks &&
                _lastScreenChangingInputTicks() > _lastForcedReinitTicks &&
                (MonoClock.Ticks - _lastScreenChangingInputTicks()) / TimeSpan.TicksPerMillisecond >= InputSettleMs;

            if (Dxgi.IsInitialized && streakMs >= ForceReinitAfterMs &&
                (MonoClock.Ticks - _lastForcedReinitTicks) / TimeSpan.TicksPerMillisecond >= ForceReinitAfterMs &&
                (currentlyErroring || inputRecentlyAfterStreakBegan))
            {
                string reason = currentlyErroring ? "persistent capture errors" : "input injected but screen never updated";
                _log($"[DXGI-WATCHDOG] {streakMs} ms of continuous DXGI nulls"
                    + $" with IsInitialized=true — forcing duplication re-init (reason: {reason}).");
                Dxgi.MarkLost();
                _lastForcedReinitTicks = MonoClock.Ticks;
                _nullStreakForcedReinit = true;
                _hashAtFire = _lastFrameHash;
                _verifyNextDxgiFrame = true;
                _fireTicks = MonoClock.Ticks;
                _fireReason = reason;
            }

            if (_verifyNextDxgiFrame && _fireTicks != 0 &&
                (MonoClock.Ticks - _fireTicks) / TimeSpan.TicksPerMillisecond >= PostFireVerdictTimeoutMs)
            {
                _verifyNextDxgiFrame = false;
                _log($"[DXGI-VERIFY] No frame at all in the {PostFireVerdictTimeoutMs} ms since the " +
                     $"'{_fireReason}' re-init — the re-init did NOT restore output. Consistent with a " +
                     "genuinely broken duplication rather than a misfire.");
            }

            return result;
        }

        if (_consecutiveNulls > 0)
        {
            if (_nullStreakLogged)
            {
                long streakMs = (MonoClock.Ticks - _nullStreakStartTicks) / TimeSpan.TicksPerMillisecond;
                _log($"[DXGI-DIAG] capture recovered after {streakMs} ms ({_consecutiveNulls} consecutive null ticks)");
            }
            _consecutiveNulls = 0;
            _nullStreakStartTicks = 0;
            _lastStuckLogTicks = 0;
            _nullStreakLogged = false;
            _nullStreakLastErrorTicks = 0;
            bool wasForcedReinit = _nullStreakForcedReinit;
            _nullStreakForcedReinit = false;
            if (wasForcedReinit)
                return result.AsPostReinitArtifact();
        }

        return result;
    }

    public void Dispose()
    {
        void Release(string what, Action dispose)
        {
            try
            {
                dispose();
            }
            catch (Exception ex)
            {
                try
                {
                    _log($"[SENDER] {what}.Dispose() threw {ex.GetType().FullName}: " +
                         $"{(string.IsNullOrEmpty(ex.Message) ? "(no message)" : ex.Message)}");
                }
                catch
                {
                }
            }
        }

        if (_episode is not null)
        {
            try
            {
                _log(_episode.Summary(MonoClock.Ticks, "the session ended"));
            }
            catch
            {
            }
            _episode = null;
        }

        Release("ScreenDesktopWatch", Watch.Dispose);
        Release("DxgiSource", Dxgi.Dispose);
    }
}
