using System;
using System.Threading;
using System.Threading.Tasks;

namespace PriviRen.RC;

/// <summary>
/// How background work in this process must be started — and how it must be awaited.
/// `LongRunning` background work starts via `Start` on the default scheduler, so it gets
/// its own thread instead of occupying a thread-pool thread; `Join` waits for it and
/// reports the outcome.
/// </summary>
internal static class LongRunning
{
    /// LongRunning background work, started on its OWN thread — never a pool thread.
    public static Task Start(Action body, CancellationToken ct = default) =>
        Task.Factory.StartNew(body, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// Wait for a LongRunning task, REPORTING rather than hiding the outcome: a faulted
    /// task logs every exception with its causes and stack, a cancelled one says so.
    /// True only when the task ran to completion.
    public static bool Join(string name, Task task, Action<string> log)
    {
        // Wait blocks until the task ends and throws on fault or cancel. The exception is dropped
        // here because the task's status is checked below instead.
        try { task.Wait(); } catch { /* surfaces via IsFaulted below */ }
        if (task.IsFaulted)
        {
            AggregateException? ex = task.Exception;
            // This is a guard against a faulted task that reports no exception, so the loop below
            // never dereferences null.
            if (ex == null)
            {
                log($"[{name}] task FAULTED but carried no exception (?).");
                return false;
            }
            // A task can fault with SEVERAL inner exceptions; report every one and keep
            // the cause chain, because the outermost exception is often the wrapper.
            foreach (Exception inner in ex.InnerExceptions)
            {
                log($"[{name}] task FAULTED: {inner.GetType().FullName}: " +
                    $"{(string.IsNullOrEmpty(inner.Message) ? "(no message)" : inner.Message)}");
                // Each inner exception's cause chain is followed to its end, logging one line per
                // level.
                for (Exception? cause = inner.InnerException; cause != null; cause = cause.InnerException)
                    log($"[{name}]   inner: {cause.GetType().FullName}: " +
                        $"{(string.IsNullOrEmpty(cause.Message) ? "(no message)" : cause.Message)}");
                log($"[{name}]   at: {inner.StackTrace}");
            }
            return false;
        }
        // A cancelled task is reported as a failure, never as a success.
        if (task.IsCanceled)
        {
            log($"[{name}] task was canceled before its body ran (session ended first).");
            return false;
        }
        return true;
    }
}
