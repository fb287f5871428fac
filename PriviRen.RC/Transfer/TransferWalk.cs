/*
 * Runs FileWalker.Walk over the given roots with one shared option set that skips the job-token
 * marker file by name and any file ending in .rcpart, passing progress, skip and cancellation
 * through.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PriviRen.RC.Transfer;

internal static class TransferWalk
{
    public const string JobTokenMarkerFile = ".rc-job-token";    
    public static readonly WalkOptions Options = new()
    {
        ExcludeNames = new[] { JobTokenMarkerFile },
        ExcludeSuffixes = new[] { ".rcpart" }
    };

    public static IEnumerable<FileEntry> Walk(
        IReadOnlyList<string> roots,
        Action<int>? onProgress,
        Action<WalkSkip>? onSkip,
        CancellationToken ct)
        => FileWalker.Walk(roots, Options, null, onProgress, onSkip, ct);
}
