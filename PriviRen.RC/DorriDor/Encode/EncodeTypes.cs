/*
 * Encoder outcomes, string slot names and setting enums; each enum's zero member is what an unset
 * value reads as.
 */
namespace DorriDor.Encode;

internal enum EncodeOutcome
{
    Sent = 0,
    Nothing = 1,
    Unavailable = 2,
}

internal static class EncoderSlots
{
    public const string Tiles = "tiles";
    public const string Block = "block";
    /// <summary>
    /// Holds the same string as Tiles, so either constant names one slot.
    /// </summary>
    public const string Fallback = "tiles";
}

internal enum QualityProfile
{
    BandwidthSaver = 0,
    Balanced = 1,
    QualityFirst = 2,
}

internal enum TurboMode
{
    Off = 0,
    On = 1,
    Auto = 2,
}
