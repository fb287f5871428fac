namespace PriviRen.RC.Transfer;

/// <summary>
/// Decides whether an inbound <see cref="XferCommand"/> should act on the running
/// transfer job.
/// </summary>
/// <remarks>
/// A command that names the running job, or applies to all jobs, acts. A cancel
/// for a job that is not underway yet is <i>remembered</i> and consumed by
/// <see cref="TryBeginJob"/> when that job tries to start, so the job can be failed
/// instead of going ahead. Any other command is ignored.
///
/// BOUNDED MEMORY. The early cancels are held in a set capped at
/// <see cref="MaxRemembered"/>; the oldest is dropped first, so the set does not
/// grow without limit.
/// </remarks>
internal sealed class XferControlGate
{
    /// <summary>
    /// Maximum number of early cancels remembered at once. FIFO eviction: the
    /// oldest is forgotten first.
    /// </summary>
    internal const int MaxRemembered = 64;

    private readonly object _lock = new();
    private readonly System.Collections.Generic.HashSet<int> _cancelledEarly = new();
    private readonly System.Collections.Generic.Queue<int> _order = new();   // eviction order only

    /// <summary>
    /// The job the gate currently treats as the command target, or <c>0</c> when
    /// no job is underway. <see cref="TryBeginJob"/> and <see cref="EndJob"/> are
    /// the only writers.
    /// </summary>
    public int CurrentJobId { get; private set; }

    /// <summary>
    /// Registers <paramref name="jobId"/> as the job a command should now act on.
    /// Returns <c>false</c> if a cancel was remembered for this id before it
    /// started; the remembered cancel is consumed and the current job is left
    /// unchanged.
    /// </summary>
    public bool TryBeginJob(int jobId)
    {
        lock (_lock)
        {
            if (_cancelledEarly.Remove(jobId))
            {
                // Its place in the eviction order goes too: a later early cancel of the same id must not be evicted by it.
                int[] rest = _order.Where(id => id != jobId).ToArray();
                _order.Clear();
                foreach (int id in rest) _order.Enqueue(id);
                return false;
            }

            CurrentJobId = jobId;
            return true;
        }
    }

    /// <summary>
    /// Clears <see cref="CurrentJobId"/> when the job finishes. Guarded by
    /// <c>==</c> so a late call for a finished job does not erase the id a
    /// successor has already claimed via <see cref="TryBeginJob"/>.
    /// </summary>
    public void EndJob(int jobId)
    {
        lock (_lock)
        {
            if (CurrentJobId == jobId)
                CurrentJobId = 0;
        }
    }

    /// <summary>
    /// Decides how a command from <see cref="XferControl.TryParse"/> is to be handled.
    /// </summary>
    public XferControlAction Decide(in XferCommand cmd)
    {
        if (cmd.IsForAllJobs)
            return XferControlAction.Act;

        lock (_lock)
        {
            // A command that names the running job acts on it.
            if (cmd.JobId != 0 && cmd.JobId == CurrentJobId)
                return XferControlAction.Act;

            // Only a cancel is worth remembering for a job that is not underway.
            if (cmd.Verb != XferVerb.Cancel)
                return XferControlAction.Ignore;

            if (_cancelledEarly.Contains(cmd.JobId))
                return XferControlAction.Remembered;       // already remembered: never evict
            if (_order.Count >= MaxRemembered)
            {
                int evicted = _order.Dequeue();
                _cancelledEarly.Remove(evicted);
            }
            _cancelledEarly.Add(cmd.JobId);
            _order.Enqueue(cmd.JobId);
            return XferControlAction.Remembered;
        }
    }

    /// <summary>Number of cancels currently remembered.</summary>
    internal int RememberedCount { get { lock (_lock) return _cancelledEarly.Count; } }
}

/// <summary>Outcome of <see cref="XferControlGate.Decide"/>.</summary>
internal enum XferControlAction
{
    /// <summary>Not for the running job, and not a cancel to remember. Dropped.</summary>
    Ignore,
    /// <summary>The command names the running job (or is an all-jobs command): act via the handler.</summary>
    Act,
    /// <summary>
    /// A cancel for a job that is not underway. Stored for
    /// <see cref="XferControlGate.TryBeginJob"/> to consume.
    /// </summary>
    Remembered,
}
