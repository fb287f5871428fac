using PriviRen.RC.Mux;

namespace PriviRen.RC.Direct;

/// <summary>
/// The stream set of the one connection that carries the data, audio and file lanes (see
/// <see cref="DirectLane.RunMuxLanesAsync"/>). Both peers declare exactly this set.
/// </summary>
internal static class LaneMux
{
    private const byte DataId = 1, AudioId = 2, FileId = 3;

    /// <summary>Audio first and screen data next, both strict (latency); file is the weighted bulk
    /// lane behind them. Every window holds several whole chunks.</summary>
    public static readonly IReadOnlyList<MuxStreamSpec> Specs = new[]
    {
        new MuxStreamSpec(AudioId, DirectLane.LaneAudio, MuxPriority.Strict, 1, 256 * 1024),
        new MuxStreamSpec(DataId, DirectLane.LaneData, MuxPriority.Strict, 1, 1024 * 1024),
        new MuxStreamSpec(FileId, DirectLane.LaneFile, MuxPriority.Weighted, 1, 1024 * 1024),
    };

    /// <summary>The mux stream id of a lane tag ("data", "audio" or "file").</summary>
    public static byte IdFor(string laneTag) => laneTag switch
    {
        DirectLane.LaneData => DataId,
        DirectLane.LaneAudio => AudioId,
        DirectLane.LaneFile => FileId,
        _ => throw new ArgumentException($"no mux stream for lane '{laneTag}'", nameof(laneTag)),
    };
}
