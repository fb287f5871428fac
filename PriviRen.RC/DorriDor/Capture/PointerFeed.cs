using PriviRen.RC.Wire;

namespace DorriDor.Capture;

/// <summary>
/// Presents <see cref="DxgiCapture"/>'s sampled state to the capture side. It throttles and dedupes
/// the shape — the source refreshes the same overlay on every pump tick, and on some hardware only an
/// event drags it along between GPU frames — and sends the position on its own cadence, which is the
/// whole point: it gets the cursor to the viewer long before Desktop Duplication wakes for a
/// non-driver source.
///
/// State passes through on purpose: "pointer hidden" is information — the cursor really left the
/// captured area or the output — and the viewer erases on it; suppressing it would freeze a ghost.
/// But a <c>null</c> sample — "no dup right now, the cursor stays where you last saw it" — does NOT
/// pass through: nothing has been captured on the host, visible is unchanged by definition, and the
/// position on that default-built sample sits at the top-left corner. Re-encoding it would deliver
/// that corner for real, over a cursor that last stood mid-screen — so while frames are not flowing
/// from the host, a null sample is held and the last real position stands.
/// </summary>
internal sealed class PointerFeed
{
    private readonly Func<DxgiCapture.PointerState?> _take;
    private readonly Func<(int w, int h, int nativeW, int nativeH)> _geom;
    private readonly Func<byte[], bool> _send;
    private readonly Action<string> _log;

    /// <summary>
    /// These are the ids whose pixels the viewer already holds, capped at the 32 most recent. An
    /// evicted id counts as unsent, and its pixels go out again.
    /// </summary>
    private readonly Queue<uint> _sent = new();
    private uint _currentShapeId;
    private bool _saidSomethingThisSession;

    /// <summary>A sample taken while nothing could be sent, held until it can.</summary>
    private DxgiCapture.PointerState? _pending;

    private bool? _lastVisible;

    public PointerFeed(
        Func<DxgiCapture.PointerState?> take,
        Func<(int w, int h, int nativeW, int nativeH)> geom,
        Func<byte[], bool> send,
        Action<string> log)
    {
        _take = take;
        _geom = geom;
        _send = send;
        _log = log;
    }

    /// <summary>
    /// A fresh session describes nothing until a shape arrives: the retained set is cleared so the new
    /// viewer is not told the id its predecessor already holds, and the logging is re-armed so the next
    /// session states its first update rather than assuming it.
    /// </summary>
    public void ResetForNewSession()
    {
        _sent.Clear();
        _currentShapeId = 0;
        _saidSomethingThisSession = false;
        _pending = null;
        _lastVisible = null;
    }

    /// <summary>
    /// Folds a fresh sample onto a held one. A fresh sample without a shape keeps its own position and
    /// visibility but takes the held sample's shape, so a held shape is not lost when a later sample
    /// carries only a position.
    /// </summary>
    private static DxgiCapture.PointerState Merge(in DxgiCapture.PointerState held,
        in DxgiCapture.PointerState fresh)
    {
        if (fresh.ShapeBgra == null && held.ShapeBgra != null)
            return new DxgiCapture.PointerState(fresh.Visible, fresh.X, fresh.Y,
                held.ShapeBgra, held.ShapeW, held.ShapeH, held.ShapeType, held.HotX, held.HotY);
        return fresh;
    }

    /// <summary>One pass of the pointer pump. Called once per pump tick.</summary>
    public void Service()
    {
        var sampled = _take();
        DxgiCapture.PointerState? state;
        // A held sample is folded under the fresh one, so a shape that failed to send is not
        // dropped by a position-only sample.
        if (sampled is { } s && _pending is { } p) state = Merge(p, s);
        else if (sampled != null) state = sampled;
        else state = _pending;
        // This is cleared up front. Each path that cannot deliver stores the sample again, so at
        // most one sample is ever held.
        _pending = null;

        // There was no fresh sample and none held. A null sample ends here, which is what keeps
        // the last real position standing.
        if (state is not { } st) return;

        var (w, h, nativeW, nativeH) = _geom();
        // With no usable geometry the scale below would divide by zero or collapse to the corner,
        // so the sample waits.
        if (w <= 0 || h <= 0 || nativeW <= 0 || nativeH <= 0)
        {
            _pending = st;
            return;
        }

        // Native coordinates are scaled to the frame. With native 2560x1440 and frame 1280x720,
        // X=1001 gives 500.5, which Math.Round (half to even) turns into 500.
        int x = (int)Math.Round(st.X * (double)w / nativeW);
        int y = (int)Math.Round(st.Y * (double)h / nativeH);

        uint shapeId = 0;
        PointerShape? shape = null;
        bool hadShape = false;
        int drawW = 0, drawH = 0;
        if (st.ShapeBgra is { } bgra && st.ShapeW > 0 && st.ShapeH > 0)
        {
            // A floor of 1 keeps a tiny cursor drawable. A 1 px shape at a third of native size
            // rounds to 0, and this makes it 1.
            drawW = Math.Max(1, (int)Math.Round(st.ShapeW * (double)w / nativeW));
            drawH = Math.Max(1, (int)Math.Round(st.ShapeH * (double)h / nativeH));
            // The draw size is part of the id, so a change of frame geometry yields a new id and
            // the pixels are resent at the new size.
            shapeId = PointerWire.HashShape(bgra, bgra.Length, st.ShapeW, st.ShapeH, drawW, drawH, st.HotX, st.HotY);
            hadShape = true;
            // Pixels travel only for an id the viewer lacks. Otherwise the update names the id
            // alone.
            if (!_sent.Contains(shapeId))
                shape = new PointerShape(shapeId, st.ShapeW, st.ShapeH, drawW, drawH, st.HotX, st.HotY, bgra);
        }

        var upd = new PointerUpdate(st.Visible, x, y, shapeId, shape);
        // On a failed send the whole sample is held, shape included. _sent is untouched, so the
        // pixels go out again on retry.
        if (!_send(PointerWire.Encode(in upd)))
        {
            _pending = st;
            return;
        }

        // The current id moves only once the viewer has actually been told it.
        if (hadShape) _currentShapeId = shapeId;

        if (shape != null)
        {
            _sent.Enqueue(shapeId);
            while (_sent.Count > 32) _sent.Dequeue();
            // Without this line a trail of pointer events goes long stretches between entries, and nobody
            // can tell whether a shape was ever sent.
            _log($"[POINTER] New shape {st.ShapeW}x{st.ShapeH} type={st.ShapeType} " +
                 $"hot ({st.HotX},{st.HotY}) drawn {drawW}x{drawH} id={shapeId:X8} " +
                 "— sent its pixels.");
        }

        // _lastVisible starts null each session, so the first update always states visibility.
        if (_lastVisible != st.Visible)
        {
            _lastVisible = st.Visible;
            // This is the line that says what the cursor is reported to do on this host.
            _log(st.Visible
                ? "[POINTER] The pointer is visible on the captured output."
                : "[POINTER] The pointer is NOT visible on the captured output — Windows reports it " +
                  "hidden, so there is nothing for the viewer to overlay until it shows again. Not a " +
                  "fault by itself.");
        }

        if (!_saidSomethingThisSession)
        {
            _saidSomethingThisSession = true;
            _log($"[POINTER] First update sent — native {nativeW}x{nativeH} → frame {w}x{h}, " +
                 $"at ({x},{y}), visible={st.Visible}" +
                 (shape != null ? $", shape {st.ShapeW}x{st.ShapeH} hot ({st.HotX},{st.HotY})" : ""));
        }
    }
}
