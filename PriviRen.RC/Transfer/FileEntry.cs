namespace PriviRen.RC.Transfer
{
    // One file in a pulled selection.
    internal sealed class FileEntry
    {
        public string SourceFullPath { get; init; } = "";
        public string RelativePath { get; init; } = "";   // forward-slash convention
        public long Size { get; init; }
    }

    // One result of the walk. Either a file or a folder the walk could not
    // read.
    internal readonly record struct WalkItem(string FullPath, string Name, long Size, string? UnreadableReason)
    {
        // A non-null reason marks an unreadable folder.
        public bool IsUnreadableFolder => UnreadableReason != null;
        public static WalkItem ForFile(string fullPath, string name, long size)
            => new(fullPath, name, size, null);
        public static WalkItem ForUnreadableFolder(string fullPath, string reason)
            => new(fullPath, "", 0, reason);
    }
}
