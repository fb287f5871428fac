namespace PriviRen.RC.Shared;

internal enum ApplyOwner { None, Alive, Dead, Unowned }

internal static class BuildStatus
{
    public const string Unknown = "unknown";
    public const string Current = "current";
    public const string Behind = "behind";
    public const string Ahead = "ahead";
    public const string SameDay = "same-day";
    public const string Partial = "partial";
}
