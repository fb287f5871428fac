namespace PriviRen.RC.Shared;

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

internal static class HistoryBudget
{
    public const string Working = "working";
    public const string Bad = "bad";
    public const string Partial = "partial";
    public const string Gone = "gone";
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
