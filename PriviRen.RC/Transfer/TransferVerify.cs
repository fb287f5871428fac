/*
 * Re-reads files already written to disk, hashes each one and compares the hash with the expected
 * hash. The work runs on its own thread at lowered priority. Each outcome goes to the log, the
 * per-file callbacks and telemetry under the verify phase. The method returns the counts of
 * matched and failed files.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PriviRen.RC.Transfer;

internal static class TransferVerify
{
    /// <summary>
    /// Index i means the same file in writtenByIdx, expected and inventory. An index whose path or
    /// expected hash is null is skipped, and so is not counted as verified or as failed.
    /// </summary>
    internal static async Task<(int verified, int failed)> VerifyWrittenFilesAsync(
        string?[] writtenByIdx,
        byte[]?[] expected,
        IList<FileEntry> inventory,
        Action<int, bool, string?>? fileResult,
        Action<int>? fileVerified,
        Action<string> log,
        Action<int, long, long>? progress,
        ITransferTelemetry telemetry,
        CancellationToken ct)
    {
        // The first pass fixes the totals for progress. For example, two checkable files of 100
        // and 300 bytes give countToRead 2 and totalToRead 400.
        long totalToRead = 0;
        int countToRead = 0;
        for (int i = 0; i < writtenByIdx.Length && i < expected.Length; i++)
        {
            if (expected[i] != null && writtenByIdx[i] != null)
            {
                totalToRead += inventory[i].Size;
                countToRead++;
            }
        }
        // With nothing to check, it returns (0, 0) before any log line or any telemetry Reset or
        // Finish.
        if (countToRead == 0) return (0, 0);
        log($"[CLIP] verifying {countToRead:N0} file(s) on disk ({TransferProtocol.FmtBytes(totalToRead)}) at idle priority …");
        telemetry.Reset(ITransferTelemetry.PhaseVerify, countToRead, totalToRead);
        // LongRunning gives the loop a dedicated thread, so lowering its priority does not change
        // a shared pool thread.
        return await Task.Factory.StartNew(() =>
        {
            int ok = 0, bad = 0;
            Thread cur = Thread.CurrentThread;
            ThreadPriority prev = cur.Priority;
            bool lowered = false;
            try
            {
                // If the priority can't be changed, verification still runs at the current
                // priority.
                try { cur.Priority = ThreadPriority.Lowest; } catch { }
                // The returned flag is handed to ExitBackgroundMode in the finally block.
                lowered = TransferProtocol.EnterBackgroundMode();
                // One 64 KiB buffer is reused for every file.
                var buf = new byte[64 * 1024];
                // This total runs across all files. In contrast, src.Position counts bytes within
                // the current file only.
                long readSoFar = 0;
                int fileDone = 0;
                for (int i = 0; i < writtenByIdx.Length && i < expected.Length; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    byte[]? exp = expected[i];
                    if (exp == null) continue;
                    string? path = writtenByIdx[i];
                    if (path == null) continue;
                    // If the inventory is shorter than the arrays, the path stands in for the
                    // name, and the size is 0.
                    string rel = i < inventory.Count ? inventory[i].RelativePath : path;
                    long relSize = i < inventory.Count ? inventory[i].Size : 0;
                    byte[]? actual = null;
                    string? readErr = null;
                    try
                    {
                        using var hasher = TransferProtocol.NewHasher();
                        // These sharing flags let the file open even while other handles have it
                        // open for writing or deletion.
                        using (var src = new System.IO.FileStream(
                            path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                        {
                            while (true)
                            {
                                int n = src.Read(buf, 0, buf.Length);
                                if (n <= 0) break;
                                hasher.AppendData(buf, 0, n);
                                readSoFar += n;
                                // Cancellation is checked after every chunk as well as before
                                // every file, so a large file can be abandoned mid-read.
                                ct.ThrowIfCancellationRequested();
                                progress?.Invoke(i, readSoFar, totalToRead);
                                telemetry.Update(ITransferTelemetry.PhaseVerify,
                                    rel, fileDone, countToRead, readSoFar, totalToRead, src.Position, relSize);
                            }
                        }                        
                        actual = hasher.GetHashAndReset();
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { readErr = ex.Message; }
                    // Unreadable and mismatched files both advance fileDone.
                    fileDone++;
                    if (readErr != null)
                    {
                        bad++;
                        log($"[CLIP] ✗ VERIFY unreadable: {rel} — {readErr}");
                        // Exceptions thrown by callbacks are swallowed, so a failing handler
                        // cannot stop the remaining files from being checked.
                        try
                        {
                            fileResult?.Invoke(i, false,
                                "[integrity] could not be re-read for verification: " + readErr);
                        }
                        catch { }
                        continue;
                    }
                    if (actual != null && actual.AsSpan().SequenceEqual(exp))
                    {
                        ok++;
                        try { fileVerified?.Invoke(i); } catch { }
                    }
                    else
                    {
                        bad++;
                        // The log shows only the first 16 hex characters of each hash.
                        log($"[CLIP] ✗ VERIFY FAILED on disk: {rel} — expected "
                            + $"{TransferProtocol.HexOf(exp)[..16]}…, found "
                            + $"{(actual != null ? TransferProtocol.HexOf(actual)[..16] : "?")}…");
                        try
                        {
                            fileResult?.Invoke(i, false,
                                "[integrity] on-disk contents no longer match the source");
                        }
                        catch { }
                    }
                }
                log(bad == 0
                    ? $"[CLIP] ✓ POST-VERIFY: {ok:N0}/{countToRead:N0} files on disk match the source."
                    : $"[CLIP] ✗ POST-VERIFY: {bad:N0} file(s) FAILED on disk, {ok:N0} matched.");
                return (ok, bad);
            }
            finally
            {
                // These steps run on success, failure and cancellation alike. They leave
                // background mode, restore the thread's earlier priority and close telemetry.
                TransferProtocol.ExitBackgroundMode(lowered);
                try { cur.Priority = prev; } catch { }

                telemetry.Finish();
            }
        },
            ct, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
    }
}
