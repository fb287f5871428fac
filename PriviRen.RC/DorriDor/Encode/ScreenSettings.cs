namespace DorriDor.Encode;

/// <summary>
/// The screen settings one frame is encoded with, taken whole from the session's current values so an
/// encoder never mixes two generations of them. The defaults are the agent's own.
/// </summary>
internal sealed record ScreenSettings
{
    /// <summary>Best JPEG quality, where the tile encoder starts.</summary>
    public int JpegHigh { get; init; } = 100;

    /// <summary>Lowest JPEG quality the tile encoder may drop to.</summary>
    public int JpegLow { get; init; } = 75;

    /// <summary>Which way quality gives way under load; see <see cref="QualityPolicy"/>.</summary>
    public QualityProfile Profile { get; init; } = QualityProfile.Balanced;

    /// <summary>Frames per second the sender aims for.</summary>
    public int TargetFps { get; init; } = 30;

    /// <summary>Milliseconds between captures; 0 paces at <see cref="TargetFps"/>.</summary>
    public int CaptureIntervalMs { get; init; }

    /// <summary>
    /// The encoder slot frames go out in (<see cref="EncoderSlots"/>); a frame the slot cannot carry goes
    /// out in <see cref="EncoderSlots.Fallback"/>.
    /// </summary>
    public string Slot { get; init; } = EncoderSlots.Block;

    /// <summary>Time one frame may take to encode and send, from <see cref="TargetFps"/>.</summary>
    public int FrameBudgetMs => 1000 / Math.Max(1, TargetFps);

    /// <summary>Tile grid columns.</summary>
    public int TileColumns { get; init; } = 24;

    /// <summary>Tile grid rows.</summary>
    public int TileRows { get; init; } = 18;

    /// <summary>Longest stretch between keyframes, in seconds.</summary>
    public int KeyFrameSeconds { get; init; } = 10;

    /// <summary>Whether the tile encoder may switch between tiles and whole-frame strips.</summary>
    public bool AdaptiveEnabled { get; init; } = true;

    /// <summary>Frames averaged for the tile/full decision.</summary>
    public int AdaptiveWindow { get; init; } = 10;

    /// <summary>Average dirty fraction at or above which tiles give way to full frames.</summary>
    public double FullThreshold { get; init; } = 0.7;

    /// <summary>Average dirty fraction at or below which full frames give way to tiles.</summary>
    public double TileThreshold { get; init; } = 0.3;

    /// <summary>Frames a submode is kept at least before the average may switch it.</summary>
    public int AdaptiveDwell { get; init; } = 5;

    /// <summary>Dirty fraction that, on two frames in a row, switches to full frames without waiting for the average.</summary>
    public double ImmediateFlip { get; init; } = 0.9;

    /// <summary>Whether the block codec quantises colours to 5 bits a channel.</summary>
    public TurboMode Turbo { get; init; } = TurboMode.Auto;

    /// <summary>In <see cref="TurboMode.Auto"/>, the changed-block fraction that counts as a busy screen.</summary>
    public double TurboAutoEnterFraction { get; init; } = 0.7;

    /// <summary>In <see cref="TurboMode.Auto"/>, how long the screen must stay busy (or calm) before turbo goes on (or off).</summary>
    public double TurboAutoEnterSeconds { get; init; } = 3.0;
}

/// <summary>How the tile encoder's JPEG quality answers the cost of a frame.</summary>
internal static class QualityPolicy
{
    /// <summary>
    /// The cost bounds for a profile, cost being encode plus send time over the frame budget: above
    /// <c>downAbove</c> quality drops a step, below <c>upBelow</c> it rises one. The gap between them
    /// keeps quality from see-sawing.
    /// </summary>
    public static (double downAbove, double upBelow) Thresholds(QualityProfile profile) => profile switch
    {
        QualityProfile.BandwidthSaver => (0.6, 0.3),
        QualityProfile.QualityFirst => (1.0, 0.7),
        _ => (0.8, 0.5),
    };
}
