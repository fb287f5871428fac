/*
 * Shared vocabulary held as fixed values: three enums with explicit numbers and four static
 * classes of lowercase string constants, so the same words and numbers can be written and compared
 * wherever they are used.
 */
namespace PriviRen.RC.Shared;

internal enum ApplyOwner
{
    None = 0,
    Alive = 1,
    Dead = 2,
    Unowned = 3,
}

public enum BrokerPinMatch
{
    None = 0,
    Current = 1,
    Spare = 2,
}

internal static class BuildStatus
{
    public const string Unknown = "unknown";
    public const string Current = "current";
    public const string Behind = "behind";
    public const string Ahead = "ahead";
    /// <summary>
    /// Hyphenated, while HistoryEv.RolledBack joins its words with an underscore, so each spelling
    /// has to be kept exactly as written.
    /// </summary>
    public const string SameDay = "same-day";
    public const string Partial = "partial";
}

// Wire/log vocabulary for the update history: budget states, events and phases.
internal static class HistoryBudget
{
    public const string Working = "working";
    public const string Bad = "bad";
    /// <summary>
    /// Same text as BuildStatus.Partial, so only the class it is read through tells the two apart.
    /// </summary>
    public const string Partial = "partial";
    public const string Gone = "gone";
}

internal static class HistoryEv
{
    public const string Refused = "refused";
    public const string Staging = "staging";
    public const string Staged = "staged";
    public const string Applying = "applying";
    public const string Applied = "applied";
    public const string Healthy = "healthy";
    public const string Failed = "failed";
    public const string RolledBack = "rolled_back";
    public const string Pruned = "pruned";
}

internal static class HistoryPhase
{
    public const string Download = "download";
    public const string Verify = "verify";
    public const string Apply = "apply";
    public const string Watch = "watch";
    public const string Interrupted = "interrupted";
    public const string Unverifiable = "unverifiable";
}

public enum ReconnectCause
{
    /// <summary>
    /// Zero is a real cause here, not a None member, so an unset or default ReconnectCause reads as
    /// SessionEnded.
    /// </summary>
    SessionEnded = 0,
    LostIdleConnection = 1,
    AttemptFailed = 2,
}
