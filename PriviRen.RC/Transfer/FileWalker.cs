namespace PriviRen.RC.Transfer;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// Splits an arbitrary selection — files and folders mixed — into the flat list of files one side of a job
/// actually transfers.
/// </summary>
internal static class FileWalker
{
    /// <summary>
    /// Walk `roots` into the sender's file list.
    ///
    /// A file root is listed under its own name. Entries inside a directory root get a relative path built
    /// from the root's label (`io.RootLabel`), so a folder produces `Label/child/file.txt`. Anything the walk
    /// cannot read, or whose path falls outside its root, is reported through `onSkip` rather than dropped
    /// silently.
    /// </summary>
    /// <param name="roots">Files and directories, each entry of which becomes a sibling of `Label(root)`.</param>
    /// <param name="options">
    /// Filtering and shaping. `null` walks with a default `WalkOptions`.
    /// </param>
    /// <param name="fs">
    /// The filesystem to walk. Defaults to the real one (`PortableFileSystem.Instance`).
    /// </param>
    /// <param name="onProgress">
    /// Called as entries are produced, with the running count, and once more at the end. Called from the
    /// walking thread. Exceptions are swallowed — this is the wrong place for a UI bug to kill a transfer.
    /// </param>
    /// <param name="onSkip">
    /// Called once for each thing the walk could not read or descend into — a folder the user cannot list, a
    /// file whose metadata cannot be read — with what it was, why, and which root it came from. Called from
    /// the walking thread; exceptions are swallowed.
    /// </param>
    /// <param name="ct">Stops the walk between entries.</param>
    public static IEnumerable<FileEntry> Walk(IReadOnlyList<string> roots, WalkOptions? options = null,
        IFileSystemAdapter? fs = null, System.Action<int>? onProgress = null,
        System.Action<WalkSkip>? onSkip = null, CancellationToken ct = default)
    {
        // A null list yields nothing and never calls onProgress, not even the final call.
        if (roots is null) yield break;
        var opt = options ?? new WalkOptions();
        var io = fs ?? PortableFileSystem.Instance;
        int found = 0;
        // Throttled: a notification every `every` entries rather than one per entry, so a very large tree
        // does not flood the receiver. The default is 2000.
        int every = opt.ProgressEveryFiles > 0 ? opt.ProgressEveryFiles : 2000;
        foreach (var root in roots)
        {
            // Cancellation is checked before each root, so a cancelled walk throws instead of
            // finishing the list.
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(root)) continue;
            if (io.IsFile(root))
            {
                FileEntry? one = null;
                // A file root is listed under the name TryStat returns. An excluded file root is
                // dropped without a skip report.
                if (io.TryStat(root, out var name, out var sz))
                {
                    if (!Excluded(name, opt, io)) one = new FileEntry { RelativePath = name, SourceFullPath = root, Size = sz };
                }
                else Report(onSkip, new WalkSkip(root, "could not be read", null, false));
                if (one != null) { found++; yield return one; }
            }
            else if (io.IsDirectory(root))
            {
                var label = io.RootLabel(root);
                IEnumerator<WalkItem>? it = null;
                // Enumerate can throw before yielding anything. That root is then reported once,
                // with its label, and the walk moves on to the next root.
                try { it = io.Enumerate(root, opt.FollowLinks).GetEnumerator(); }
                catch (System.Exception ex) { Report(onSkip, new WalkSkip(root, Describe(ex), label, true)); }
                if (it is not null) using (it)
                {
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        WalkItem cur;
                        // Only MoveNext and Current sit inside the try, because C# forbids a yield
                        // return inside a try block that has a catch clause.
                        try
                        {
                            if (!it.MoveNext()) break;
                            cur = it.Current;
                        }
                        catch (System.OperationCanceledException) { throw; }
                        catch (System.Exception ex)
                        {
                            Report(onSkip, new WalkSkip(root, Describe(ex), label, true));
                            // A failure partway through ends this root only. Entries already
                            // yielded stay, and later roots are still walked.
                            break;
                        }
                        if (cur.IsUnreadableFolder)
                        {
                            // When the unreadable folder is the root itself, its relative path is
                            // just the label.
                            var rel = cur.FullPath == root ? label : io.MakeRelative(root, cur.FullPath, label);
                            Report(onSkip, new WalkSkip(cur.FullPath, cur.UnreadableReason, rel, true));
                            continue;
                        }
                        if (Excluded(cur.Name, opt, io)) continue;
                        string? rel2 = io.MakeRelative(root, cur.FullPath, label);
                        // A null result means the entry resolved outside its root, for example
                        // through a followed link.
                        if (rel2 is null)
                        {
                            Report(onSkip, new WalkSkip(cur.FullPath, "path escapes its own root", null, false));
                            continue;
                        }
                        found++;
                        // With every = 2000 and 4500 files, this fires at 2000 and 4000. The final
                        // call below then reports 4500.
                        if (onProgress != null && (found % every) == 0) { try { onProgress(found); } catch { } }
                        yield return new FileEntry { RelativePath = rel2, SourceFullPath = cur.FullPath, Size = cur.Size };
                    }
                }
            }
        }
        // This check ensures a walk cancelled after its last entry still throws before the final
        // count is reported.
        ct.ThrowIfCancellationRequested();
        if (onProgress != null) { try { onProgress(found); } catch { } }
    }

    private static bool Excluded(string name, WalkOptions opt, IFileSystemAdapter io)
    {
        // Comparisons are ordinal and ignore case, so ".tmp" excludes "A.TMP". An empty string in
        // ExcludeSuffixes matches every name.
        if (opt.ExcludePlatformJunk && io.IsPlatformJunk(name)) return true;
        foreach (var n in opt.ExcludeNames)
            if (string.Equals(name, n, System.StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var s in opt.ExcludeSuffixes)
            if (name.EndsWith(s, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Reports one thing the walk could not read or descend into. Called from the walking thread; an
    /// exception thrown by the callback is swallowed.
    /// </summary>
    private static void Report(System.Action<WalkSkip>? onSkip, WalkSkip skip)
    {
        if (onSkip is null) return;
        try { onSkip(skip); } catch { }
    }

    /// <summary>
    /// A diagnostic string that is never empty: the exception's message, or, when that is blank, its type
    /// name and HRESULT in hex.
    /// </summary>
    internal static string Describe(System.Exception ex)
    {
        if (!string.IsNullOrWhiteSpace(ex.Message)) return ex.Message;
        return $"{ex.GetType().Name} (0x{ex.HResult:X8}) — no message";
    }

}
