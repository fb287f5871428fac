namespace PriviRen.RC.Transfer;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The append-only list of files one transfer job works through. The walk adds entries as it discovers
/// them while the transfer side takes slots strictly in order, so sending can start before the walk ends.
/// An entry's index is its position in this list and never changes.
/// </summary>
internal sealed class TransferSpool : IDisposable, IList<FileEntry>
{
    /// <summary>
    /// Guards <c>_items</c>, the cursor and the counters. Never held across a file operation: the walk adds
    /// entries one at a time, and a reader copies a slice and releases before it opens anything.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<FileEntry> _items = new();
    /// <summary>Wakes readers waiting for the walk; keeps at most one pending wake-up.</summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    // The cursor and the accounting of what has *happened* to the slots already taken, end to end.
    private int _nextIndex;
    private int _completedCount;
    private long _completedBytes;
    private int _failedCount;
    private long _discoveredBytes;
    private bool _walkComplete;
    private string? _walkError;
    private bool _disposed;

    /// <summary>
    /// Points at the most recently *taken* slot; -1 until the first take.
    /// </summary>
    private int _cursorIndex = -1;

    public int JobId { get; }
    public TransferDirection Direction { get; }

    public TransferSpool(int jobId, TransferDirection direction) { JobId = jobId; Direction = direction; }

    // -- The walk thread ------------------------------------------------------------------------------------

    /// <summary>Discovered so far — the number of slots a reader may be handed a slice of right now.</summary>
    public int DiscoveredCount { get { lock (_lock) return _items.Count; } }

    public long DiscoveredBytes { get { lock (_lock) return _discoveredBytes; } }

    /// <summary>True once the walk has returned, including the case where it returned nothing.</summary>
    public bool WalkComplete { get { lock (_lock) return _walkComplete; } }

    /// <summary>True once the walk has finished <b>and</b> every discovered slot has an outcome.</summary>
    public bool Finished { get { lock (_lock) return _walkComplete && (_completedCount + _failedCount) >= _items.Count; } }

    /// <summary>
    /// The entry behind a slot. The index is the entry's position in this list.
    /// </summary>
    public FileEntry this[int index] { get { lock (_lock) return _items[index]; } }

    /// <summary>
    /// Copies a contiguous run of slots out.
    /// <para>
    /// Returns fewer than <paramref name="count"/> when the walk has not produced that many yet — a reader at
    /// the discovery frontier gets a short slice, not a block. Nothing waits for the walk here.
    /// </para>
    /// </summary>
    public List<FileEntry> Slice(int start, int count)
    {
        var o = new List<FileEntry>(count < 0 ? 0 : count);
        lock (_lock)
        {
            if (start < 0) start = 0;
            for (int i = start; i < _items.Count && o.Count < count; i++) o.Add(_items[i]);
        }
        return o;
    }

    public void Add(FileEntry? entry)
    {
        if (entry is null) return;
        lock (_lock)
        {
            if (_walkComplete) throw new InvalidOperationException(
                "TransferSpool.Add after CompleteWalk — the file list is sealed. A late entry would shift no " +
                "indices but would never be handed out, so it must be a bug rather than a silent no-op.");
            _items.Add(entry);
            _discoveredBytes += entry.Size;
        }
        Pulse();
    }

    public void AddRange(IEnumerable<FileEntry>? entries)
    {
        if (entries is null) return;
        foreach (var e in entries) Add(e);
    }

    public void CompleteWalk(string? error = null)
    {
        lock (_lock)
        {
            if (_walkComplete) return;
            _walkComplete = true;
            _walkError = error;
        }
        PulseAll();
    }

    // -- The transfer thread --------------------------------------------------------------------------------

    /// <summary>
    /// Next unclaimed slot, strictly in order, or false when none has been discovered yet.
    /// </summary>
    public bool TryTake(out int index, out FileEntry? entry)
    {
        lock (_lock)
        {
            if (_nextIndex < _items.Count)
            {
                index = _nextIndex;
                entry = _items[index];
                _nextIndex = index + 1;
                _cursorIndex = index;
                return true;
            }
        }
        index = -1; entry = null; return false;
    }

    /// <summary>
    /// Waits for the next slot instead of returning nothing because the walk has not got there **yet**.
    ///
    /// Returns <see cref="TakeStatus.Drained"/> only when the walk is complete and every slot has been
    /// handed out (or the spool was disposed), and <see cref="TakeStatus.Cancelled"/> when
    /// <paramref name="ct"/> fires. The index and the walk-completed flag are read under the same lock, so
    /// "complete, with no slot left" cannot be observed across a discovery that raced it.
    /// </summary>
    public async Task<(TakeStatus Status, int Index, FileEntry? Entry)> TakeAsync(CancellationToken ct = default)
    {
        while (true)
        {
            lock (_lock)
            {
                if (_nextIndex < _items.Count)
                {
                    // The cursor moves in the SAME critical section the decision is made in, so two readers
                    // can never both receive the same slot.
                    var i = _nextIndex++;
                    _cursorIndex = i;
                    return (TakeStatus.Item, i, _items[i]);
                }
                if (_walkComplete || _disposed) return (TakeStatus.Drained, -1, null);
            }
            try { await _signal.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return (TakeStatus.Cancelled, -1, null); }
            catch (ObjectDisposedException) { return (TakeStatus.Drained, -1, null); }
        }
    }

    /// <summary>Records the outcome of a taken slot.</summary>
    public void Report(int index, bool ok, long bytes)
    {
        lock (_lock)
        {
            if (ok) { _completedCount++; _completedBytes += bytes; }
            else _failedCount++;
        }
        Pulse();
    }

    // -- Introspection --------------------------------------------------------------------------------------

    /// <summary>The current slot and the job's totals, read together under the lock.</summary>
    public TransferCursor Snapshot()
    {
        lock (_lock)
        {
            var current = _cursorIndex >= 0 && _cursorIndex < _items.Count ? _items[_cursorIndex] : null;
            return new TransferCursor
            {
                JobId = JobId,
                Direction = Direction,
                Index = _cursorIndex,
                RelativePath = current?.RelativePath ?? "",
                Size = current?.Size ?? 0L,
                DiscoveredCount = _items.Count,
                DiscoveredBytes = _discoveredBytes,
                CompletedCount = _completedCount,
                CompletedBytes = _completedBytes,
                FailedCount = _failedCount,
                WalkComplete = _walkComplete,
                WalkError = _walkError,
                Finished = _walkComplete && (_completedCount + _failedCount) >= _items.Count
            };
        }
    }

    /// <summary>
    /// Waits until at least <paramref name="atLeast"/> entries are discovered or the walk is complete, and
    /// returns the discovered count. On cancellation or disposal it returns the count as it stands.
    /// </summary>
    public async Task<int> WaitForCountAsync(int atLeast, CancellationToken ct = default)
    {
        while (true)
        {
            lock (_lock)
            {
                if (_items.Count >= atLeast || _walkComplete || _disposed) return _items.Count;
            }
            try { await _signal.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { lock (_lock) return _items.Count; }
            catch (ObjectDisposedException) { lock (_lock) return _items.Count; }
        }
    }

    // -- IList<FileEntry>: read-only view, append-only through Add -----------------------------------------

    public int Count => DiscoveredCount;

    public bool IsReadOnly => true;

    FileEntry IList<FileEntry>.this[int index]
    {
        get => this[index];
        set => throw new NotSupportedException("the spool is filled by the walk, through Add");
    }

    /// <summary>Enumerates a copy of the entries discovered so far.</summary>
    public IEnumerator<FileEntry> GetEnumerator()
    {
        List<FileEntry> copy;
        lock (_lock) copy = new List<FileEntry>(_items);
        return copy.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public int IndexOf(FileEntry item) { lock (_lock) return _items.IndexOf(item); }

    public bool Contains(FileEntry item) => IndexOf(item) >= 0;

    public void CopyTo(FileEntry[] array, int arrayIndex) { lock (_lock) _items.CopyTo(array, arrayIndex); }

    void ICollection<FileEntry>.Add(FileEntry item) => Add(item);

    public void Insert(int index, FileEntry item) => throw new NotSupportedException("append-only: indices are the wire contract");

    public void RemoveAt(int index) => throw new NotSupportedException("append-only: indices are the wire contract");

    public bool Remove(FileEntry item) => throw new NotSupportedException("append-only: indices are the wire contract");

    public void Clear() => throw new NotSupportedException("append-only: indices are the wire contract");

    // -- Signalling -----------------------------------------------------------------------------------------

    private void Pulse()
    {
        try { _signal.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Wakes every reader waiting now: while one waits, a release hands the permit straight to it.</summary>
    private void PulseAll()
    {
        try { while (_signal.CurrentCount == 0) _signal.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        PulseAll();
        _signal.Dispose();
    }
}
