namespace DorriDor.Capture;

/// <summary>Why a capture call produced no frame. <see cref="None"/> — a frame came back.</summary>
internal enum NullKind
{
    /// <summary>
    /// The stored numbers are the meaning, not the declaration order: NotSelected is 3 and Idle is
    /// 1, so renumbering changes what older values read as. default(NullKind) is None.
    /// </summary>
    None = 0,

    /// <summary>Nothing is selected or open, so there is nothing to capture.</summary>
    NotSelected = 3,

    /// <summary>The source ran and found nothing new to show.</summary>
    Idle = 1,

    /// <summary>The source failed. The reason is carried in <see cref="FrameProvenance.Error"/>.</summary>
    Error = 2,
}

/// <summary>
/// Where a captured frame came from, or why there is none. Every capture call returns one of these,
/// so a picture — and the absence of one — is always accompanied by the process that produced it.
///
/// The <see cref="Source"/> string is the complete answer to "what was captured": it names the
/// window when that is what was captured, the output when that is what was captured, and says so
/// explicitly when nothing was.
/// </summary>
internal readonly struct FrameProvenance
{
    /// <summary>
    /// "Microsoft Word - OVERHAUL.docx", "whole-desktop" etc. The presence of a title here is the guard
    /// against silently ever capturing a different window than the one that was selected.
    /// </summary>
    public readonly string Source;

    /// <summary>
    /// Whether this frame is the one issued because a desktop was recreated — the epoch's own marker on the
    /// frame itself, so it ends with this frame rather than waiting for a later capture to change the state.
    /// The coherence policy cannot take it: it straddles two desktops, and
    /// <see cref="Source"/> names the one it did not come from.
    /// </summary>
    public readonly bool IsPostReinitArtifact;

    /// <summary>
    /// This stays None whenever a frame came back. Error is set only alongside NullKind.Error.
    /// </summary>
    public readonly NullKind NullReason;
    public readonly string? Error;

    public FrameProvenance(string source, NullKind nullReason = NullKind.None,
        bool isPostReinitArtifact = false, string? error = null)
    {
        Source = source;
        NullReason = nullReason;
        IsPostReinitArtifact = isPostReinitArtifact;
        Error = error;
    }

    /// <summary>
    /// This is the "nothing selected" value. A default-constructed FrameProvenance has a null
    /// Source instead, so this one is what callers use when nothing is chosen.
    /// </summary>
    public static readonly FrameProvenance None = new("—", NullKind.NotSelected);
}
