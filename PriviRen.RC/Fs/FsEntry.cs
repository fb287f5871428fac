using System;
using System.Collections.Generic;

namespace PriviRen.RC.Fs
{
    // One immediate child of a listed folder. Flags carry everything the
    // viewer needs to render without a round trip.
    internal sealed class FsEntry
    {
        public string Name { get; init; } = "";
        public string? FullPath { get; init; }      // absolute agent path; null unless EntryHasPath
        public long Size { get; init; }
        public long ModifiedUnixMs { get; init; }   // 0 when metadata refused
        public byte Flags { get; init; }

        public bool IsDirectory => (Flags & FsBrowseProtocol.EntryDirectory) != 0;
        public bool IsHidden => (Flags & FsBrowseProtocol.EntryHidden) != 0;
        public bool IsSystem => (Flags & FsBrowseProtocol.EntrySystem) != 0;
        public bool IsReparse => (Flags & FsBrowseProtocol.EntryReparse) != 0;
        // Metadata read refused.
        public bool StatDenied => (Flags & FsBrowseProtocol.EntryStatDenied) != 0;
        public bool IsReadOnly => (Flags & FsBrowseProtocol.EntryReadOnly) != 0;

        public DateTime ModifiedLocal =>
            ModifiedUnixMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(ModifiedUnixMs).LocalDateTime
                : DateTime.MinValue;
    }

    // Result of one RC_FS_LS exchange.
    internal sealed class FsListing
    {
        public string ResolvedPath { get; init; } = "";
        public IReadOnlyList<FsEntry> Entries { get; init; } = Array.Empty<FsEntry>();
        public string Status { get; init; } = FsBrowseProtocol.StatusOk;
        public string Message { get; init; } = "";

        public bool Ok => Status == FsBrowseProtocol.StatusOk;
        public bool Truncated => Status == FsBrowseProtocol.StatusTruncated;
    }
}
