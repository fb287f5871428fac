using DorriDor.Desktop;

namespace DorriDor.Capture;

/// <summary>
/// Watches which desktop the screen is on, so the agent knows what it is capturing when it moves: the
/// UAC prompt, the lock screen, the logon screen or a screensaver each draw the customer's whole screen
/// from another desktop.
///
/// A new reading has to hold for <see cref="HoldTicks"/> before the screen is said to have moved. The
/// settled answer lives in one immutable <see cref="ScreenDesktopState"/>, and the worker thread
/// publishes a *new* one — name, timestamps and sequence number together — with a single volatile write,
/// so readers always see a Name, a SettledTicks and a Seq that belong to the same observation.
///
/// <see cref="ScreenDesktopState.Seq"/> is the epoch every consumer compares instead of a name: two
/// different desktops can share a name, and one desktop gone and back does too, so a name cannot say
/// whether anything changed while nobody was looking. The name stays for display.
/// </summary>
internal sealed class ScreenDesktopWatch : IDisposable
{
    /// <summary>How long a new reading must hold before the screen is said to have moved.</summary>
    internal const long HoldTicks = 2_000_000; // 200 ms

    /// <summary>
    /// Reads come every 100 ms, so a candidate first seen at time 0 is promoted on the read at or
    /// after 200 ms, about its third sighting.
    /// </summary>
    private const int SampleIntervalMs = 100;

    private readonly Action<string> _log;

    /// <summary>Where a candidate has been seen, and returned to.</summary>
    private string? _candidate;
    private long _candidateSince;
    /// <summary>
    /// The last agreed answer before <see cref="_candidate"/> took over, carried onto the state when the
    /// candidate is promoted: the settled instant must name when the answer last HELD, and capturing
    /// <see cref="_lastSettledReadingTicks"/> at promotion time instead would stamp the hold period
    /// itself as the last moment Default was read.
    /// </summary>
    private long _candidateAfter;

    /// <summary>
    /// When the screen last read as <see cref="ScreenDesktopState.Name"/>. Moves on every confirming
    /// read, unlike <see cref="ScreenDesktopState.SettledTicks"/>.
    /// </summary>
    private long _lastSettledReadingTicks;

    /// <summary>
    /// The unreadable stretch, from its first failure rather than from the read that first mentions it,
    /// so the hold is measured over the whole stretch.
    /// </summary>
    private long _unreadableSince;
    /// <summary>Why reads were failing, for the log.</summary>
    private string _unreadableWhy = "";
    private bool _unreadableLogged;

    private Thread? _thread;
    private volatile bool _stop;

    /// <summary>Published whole, so a reader can never pair one reading's name with another's timestamp.</summary>
    private volatile ScreenDesktopState _settled = new(null, 0, 0, 0);

    public ScreenDesktopWatch(Action<string> log)
    {
        _log = log;
    }

    /// <summary>
    /// The reading settled on, published by the worker only after the hold and read as one. Its
    /// <see cref="ScreenDesktopState.Seq"/> is the epoch; see the class doc.
    /// </summary>
    public ScreenDesktopState Settled => _settled;

    /// <summary>Whether the screen is settled on the Winlogon desktop.</summary>
    public bool OnWinlogon => ScreenDesktop.IsWinlogon(_settled.Name);

    public void Start()
    {
        // A second Start is a no-op.
        if (_thread != null) return;

        // The first reading is taken now, on this thread, so the log names the desktop the agent is
        // running on before it has been through any transition at all. Seeding Name with "default"
        // instead would leave a machine that begins on Winlogon announcing nothing until its first switch.
        var first = ScreenDesktop.ReadInput();
        _log(Begin(first.Name, first.Unreadable, PriviRen.RC.MonoClock.Ticks));

        // As a background thread it does not keep the process alive at exit.
        _thread = new Thread(SampleLoop) { IsBackground = true, Name = "DDC-DesktopWatch" };
        _thread.Start();
    }

    /// <summary>
    /// Publishes the first settled state. Ticks are passed in, not read here, so "when did this start"
    /// is decided once on one clock. The returned line is for the caller to log.
    /// </summary>
    internal string Begin(string? name, string unreadable, long now)
    {
        // Seq 1: a reading exists from the first tick, and 0 is the epoch before anything was read.
        _settled = new ScreenDesktopState(name, 0, now, 1);
        _lastSettledReadingTicks = now;

        if (name == null)
        {
            _unreadableSince = now;
            _unreadableWhy = unreadable;
            // Begin has already reported this stretch, so Observe stays silent until the desktop
            // reads again.
            _unreadableLogged = true;
            return "[DESKTOP] The session starts and which desktop has the screen cannot be read " +
                   $"({unreadable}). It is treated as Default until a reading names one.";
        }
        return $"[DESKTOP] The session starts with the screen on {ScreenDesktop.Quote(name)}.";
    }

    private void SampleLoop()
    {
        try
        {
            while (!_stop)
            {
                try
                {
                    var reading = ScreenDesktop.ReadInput();
                    var msg = Observe(reading.Name, reading.Unreadable, PriviRen.RC.MonoClock.Ticks);
                    if (msg != null) _log(msg);
                    // Beaten on every pass, readable or not, so a dead thread can be told from an
                    // unreadable desktop.
                    PriviRen.RC.Health.Advance("desktop", _settled.Name ?? "unreadable");
                }
                catch (Exception ex)
                {
                    try { _log($"[DESKTOP] Sample failed: {ex.GetType().Name}: {ex.Message}"); }
                    catch { /* the log sink may be gone during shutdown */ }
                }

                // Sleeping in 10 ms slices lets Dispose's stop flag end the loop well inside its
                // one-second join.
                for (int i = 0; i < SampleIntervalMs && !_stop; i += 10)
                    Thread.Sleep(10);
            }

            var unfinished = UnfinishedDesktop(PriviRen.RC.MonoClock.Ticks);
            if (unfinished != null)
                try { _log(unfinished); } catch { }
        }
        catch (Exception ex)
        {
            // The settled desktop is frozen from here on; say so.
            try { _log($"[DESKTOP] ⚠ Watch thread stopped unexpectedly — the screen's desktop is now frozen " +
                       $"at {ScreenDesktop.Quote(_settled.Name)} for this session: {ex}"); }
            catch { /* the sink itself may be what failed */ }
        }
    }

    /// <summary>
    /// Folds one reading into the settled state and returns the line to log, or null.
    ///
    /// <paramref name="unreadable"/> is why this reading is null, and is used only for the report.
    /// </summary>
    internal string? Observe(string? name, string unreadable, long now)
    {
        var cur = _settled;

        if (name == null)
        {
            // Not reported immediately. Whether this is worth a log line depends on how long it lasts,
            // so the holding period is measured from the reading that first failed — see the field.
            _candidate = null;
            if (_unreadableSince == 0)
            {
                _unreadableSince = now;
                _unreadableWhy = unreadable;
            }

            // A stretch is logged at most once, and only after it has lasted HoldTicks.
            if (_unreadableLogged || now - _unreadableSince < HoldTicks)
                return null;
            _unreadableLogged = true;
            return $"[DESKTOP] Cannot read which desktop has the screen ({_unreadableWhy}). It is still " +
                   $"treated as {ScreenDesktop.Quote(cur.Name)}.";
        }

        // Closing an unreadable stretch is reported only if the stretch itself was reported; a stretch
        // too short to be worth reporting is forgotten quietly.
        string? recovered = null;
        if (_unreadableSince != 0)
        {
            if (_unreadableLogged)
                recovered = $"[DESKTOP] The desktop can be read again ({ScreenDesktop.Quote(name)}) after " +
                            $"{ScreenDesktop.Took(now - _unreadableSince)}.";
            _unreadableSince = 0;
            _unreadableLogged = false;
        }

        // A read matching the settled name cancels any candidate. A brief excursion that returns
        // never promotes.
        if (ScreenDesktop.Same(name, cur.Name))
        {
            _candidate = null;
            _lastSettledReadingTicks = now;
            return recovered;
        }

        // A different name restarts the hold. The same candidate keeps its first-seen time, so the
        // hold counts from that first sighting.
        if (!ScreenDesktop.Same(name, _candidate))
        {
            // Remembered before the candidate changes, because the question it answers — how far back
            // is the settled name still true — is only about where it came from.
            _candidate = name;
            _candidateSince = now;
            _candidateAfter = _lastSettledReadingTicks;
        }

        // While the hold runs, Settled and its Seq stay unchanged.
        if (now - _candidateSince < HoldTicks)
            return recovered;

        // The sequence number grows out of `cur` — the reading the hold was comparing against — so the
        // epoch survives a transition instead of being reset by it.
        _settled = new ScreenDesktopState(name, _candidateAfter, now, cur.Seq + 1);
        _candidate = null;
        _lastSettledReadingTicks = now;

        var moved = $"[DESKTOP] The screen moved to {ScreenDesktop.Quote(name)} after " +
                    $"{ScreenDesktop.Took(now - cur.SettledTicks)} on {ScreenDesktop.Quote(cur.Name)}.";
        return recovered == null ? moved : recovered + " " + moved;
    }

    /// <summary>
    /// Named once, at shutdown, for a stretch still in progress when the watch stopped. Null when the
    /// screen ended back on Default, or on a desktop nobody can name.
    /// </summary>
    internal string? UnfinishedDesktop(long now)
    {
        var cur = _settled;
        if (ScreenDesktop.IsDefaultOrUnknown(cur.Name)) return null;
        return $"[DESKTOP] The session ended with the screen on {ScreenDesktop.Quote(cur.Name)}, " +
               $"{ScreenDesktop.Took(now - cur.SettledTicks)} after it moved there.";
    }

    public void Dispose()
    {
        _stop = true;
        // The join is bounded. If the worker is still inside a read, it may finish one more pass
        // after Dispose returns.
        try { _thread?.Join(1000); } catch { }
        _thread = null;
        PriviRen.RC.Health.Forget("desktop");
    }
}
