using System.Drawing;

namespace DorriDor.Capture;

/// <summary>One capture attempt's outcome. <c>Bitmap</c> is non-null when a frame was actually acquired;
/// <c>Provenance</c> always says where it came from and, when there is no frame, why — in the same breath.</summary>
internal readonly struct CaptureResult
{
    /// <summary>
    /// AsPostReinitArtifact passes this same Bitmap reference on, so disposing it through either
    /// result disposes the picture both hold.
    /// </summary>
    public readonly Bitmap? Bitmap;
    public readonly FrameProvenance Provenance;

    /// <summary>
    /// Nothing here ties the bitmap to the reason. Callers pair a frame with NullKind.None and an
    /// empty result with a reason.
    /// </summary>
    public CaptureResult(Bitmap? bitmap, FrameProvenance provenance)
    {
        Bitmap = bitmap;
        Provenance = provenance;
    }

    /// <summary>
    /// This tests only the bitmap, not NullReason, so a relabelled artifact still counts as a
    /// frame.
    /// </summary>
    public bool HasFrame => Bitmap != null;

    /// <summary>
    /// The source label is kept even when nothing came back, so a log can still say what was being
    /// captured.
    /// </summary>
    public static CaptureResult Nothing(string source, NullKind why, string? error = null) =>
        new(null, new FrameProvenance(source, nullReason: why, error: error));

    /// <summary>Same outcome, labelled as a frame that is there because a desktop was recreated under its
    /// epoch's feet — the deliberate fresh capture the engine re-arms after quoting the change, to settle the
    /// new desktop's picture in the same step rather than on the next capture. Wanted, because left to arrive
    /// in its own time there is not even a preview: a still screen sends no new edge and the last frame keeps
    /// being acknowledged until something finally changes. Poisonous, because the frame straddles two
    /// desktops and names the one it did not come from, so the coherence policy must not take it. The marker
    /// rides the frame — not a one-shot flag some later capture could consume — so it lasts exactly as long
    /// as the frame does: pinned while the only one we have, carried once a fresh one arrives.</summary>
    public CaptureResult AsPostReinitArtifact() =>
        new(Bitmap, new FrameProvenance(Provenance.Source, nullReason: Provenance.NullReason,
            isPostReinitArtifact: true, error: Provenance.Error));
}

/// <summary>A live capture target. Dispose to release the underlying OS resources.</summary>
internal interface ICaptureSource : IDisposable
{
    /// <summary>Short, log-safe label, e.g. "SF3F01-DISPLAY1" or "whole-desktop".</summary>
    string Name { get; }

    /// <summary>One payload-only capture attempt. A frame comes back only when one was genuinely
    /// acquired; every other outcome is empty and says why. No pacing, coalescing or signalling: the
    /// caller decides whether there is anything to send. Never throws — an internal failure is reported
    /// as an empty result that names the error, so the caller's own bookkeeping records it.
    /// <para>Never returns a frame stored from before the call. A result with no bitmap means this call
    /// produced no picture. A call cannot be handed a frame stored before it: waiting through a change is
    /// the whole point, so remembering an old frame would answer one question with another.</para></summary>
    CaptureResult TryGetFrame();
}
