namespace PriviRen.RC.Shared;

/// <summary>
/// When a dropped DDMMS connection tries again — and the reason comes back with the wait.
///
/// <para>Three causes, and they want three different things, which is why this is not one
/// number with a cap on it:</para>
///
/// <list type="bullet">
///   <item><b>The session ended on my say-so</b> — an update is handing over, or a shutdown
///   is under way. Down for a fraction of a second, not minutes.</item>
///   <item><b>An idle connection was lost.</b> A broker restart drops every socket at
///   once, so the wait is picked at random across a window and the machines do not all
///   redial in the same instant.</item>
///   <item><b>Connecting failed</b> — the broker is down, or there is no network. The wait
///   grows with the length of the outage.</item>
/// </list>
///
/// <para><see cref="ReconnectSpread.StepMs"/> is the step schedule: short early so a blip heals
/// in seconds, widening with the measured outage.</para>
///
/// <para>Static and side-effect-free so it is testable and so every call site says the same
/// thing. The random source is passed in, deliberately: a deterministic value per machine
/// would hand every restart exactly the same alignment the jitter exists to prevent.</para>
/// </summary>
public readonly struct ReconnectWait
{
    public ReconnectWait(int waitMs, string reason) { WaitMs = waitMs; Reason = reason; }

    /// <summary>How long to wait before the next attempt.</summary>
    public int WaitMs { get; }

    /// <summary>What was decided and why — every call site logs the same words, so a person
    /// reading the log sees one mechanism rather than three.</summary>
    public string Reason { get; }
}

/// <summary>
/// All values are milliseconds. Decide keeps no state, so two calls with the same arguments always
/// agree.
/// </summary>
public static class ReconnectSpread
{
    /// <summary>A session that ended on our own instruction — down for a fraction of a second.</summary>
    public const int SessionEndedMs = 200;

    /// <summary>Floor and ceiling for the "connection was lost" wait.</summary>
    public const int LostIdleMinMs = 2000;
    /// <summary>
    /// This also sets MaxWaitMs, so raising it raises the ceiling for every wait.
    /// </summary>
    public const int LostIdleMaxMs = 30000;

    /// <summary>How far either way the <em>step</em> wait moves, as a fraction of the step.</summary>
    public const double StepSpread = 0.5;

    /// <summary>Ceiling for any single wait.</summary>
    public static int MaxWaitMs => LostIdleMaxMs + 15000;

    /// <summary>Picks the wait for a dropped connection.</summary>
    /// <param name="cause">Why the session ended — the classification every trigger site supplies.</param>
    /// <param name="downMs">How long this outage has already run, for the step case.</param>
    /// <param name="roll">A uniform value in [0, 1) from the caller's own source.
    /// Taken as a parameter rather than drawn here, so this stays a pure function.</param>
    public static ReconnectWait Decide(ReconnectCause cause, long downMs, double roll)
    {
        // NaN becomes 0, and anything outside the range is clamped just under 1. This keeps both
        // random cases strictly below their upper bound even for a bad roll.
        roll = double.IsNaN(roll) ? 0 : Math.Clamp(roll, 0.0, 0.999999);
        switch (cause)
        {
            // Fixed, and ignores both downMs and roll.
            case ReconnectCause.SessionEnded:
                return new ReconnectWait(SessionEndedMs, "session ended");

            // Example: roll 0.5 gives 2000 + 0.5 × 28000 = 16000 ms.
            case ReconnectCause.LostIdleConnection:
                // roll in [0,1) keeps this inside [min, max) exactly.
                return new ReconnectWait(
                    LostIdleMinMs + (int)(roll * (LostIdleMaxMs - LostIdleMinMs)),
                    $"picked at random from {LostIdleMinMs/1000}-{LostIdleMaxMs/1000} s " +
                    "so a broker restart does not bring every machine back at once");

            // Every other cause lands here, including values outside the enum.
            default:
                // A negative or zero downMs falls in the first band, 5 s.
                int step = StepMs(downMs);
                // The wait spans [step/2, 3·step/2). Example: downMs 30000 gives a 10000 step, so
                // roll 0 → 5000 and roll 0.5 → 10000. The 30 s step tops out just under 45000,
                // which equals MaxWaitMs.
                return new ReconnectWait(
                    (int)(step * (1 - StepSpread) + roll * step * 2 * StepSpread),
                    $"the {step/1000} s step, moved at random by up to half");
        }
    }

    /// <summary>The step schedule by outage age — 5 s early, 10/20/30 s once the
    /// outage is old enough that back-pressure matters more than promptness.</summary>
    public static int StepMs(long downMs) =>
        downMs < 20000   ?  5000 :
        downMs < 45000   ? 10000 :
        downMs < 90000   ? 20000 :
        30000;
}
