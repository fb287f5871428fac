using System;
using System.Collections.Generic;
using System.IO;

namespace PriviRen.RC.Transfer
{
    // An entry inside the selection that was skipped, with the reason.
    internal readonly record struct WalkSkip(string Path, string Reason, string? RelativePath = null, bool IsFolder = false);

    // Options shared by the selection walks.
    internal sealed class WalkOptions
    {
        public bool ExcludePlatformJunk { get; init; }
        public bool FollowLinks { get; init; }
        public IReadOnlyCollection<string> ExcludeNames { get; init; } = Array.Empty<string>();
        public IReadOnlyCollection<string> ExcludeSuffixes { get; init; } = Array.Empty<string>();
        public int ProgressEveryFiles { get; init; } = 2000;
    }
}
