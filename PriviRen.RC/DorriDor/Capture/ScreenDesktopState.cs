namespace DorriDor.Capture;

/// <summary>
/// The answer to "which desktop is the screen on", and the epoch.
///
/// One immutable value, so a reader takes one volatile read and gets a Name, a SettledTicks and a Seq
/// that all belong together. Nothing is ever mutated: a new value is built and published, and its
/// <see cref="Seq"/> is one more than the one it replaced. The sequence number — not the name — is
/// the epoch, because two different desktops can share a name and the capture surface must be able
/// to tell "the same desktop" from "a new one" regardless.
/// </summary>
/// <param name="Name">
/// The desktop name. Null when nothing can be said — no desktop's name could be read — and every
/// consumer must treat that as "unknown, assume Default", never as "moved".
/// </param>
/// <param name="SinceTicks">
/// When the previous desktop was last read before this one took over; 0 for the first reading.
/// </param>
/// <param name="SettledTicks">
/// When the screen settled on <see cref="Name"/>: after the hold, so one read taken mid-handover
/// cannot start an episode that a moment later stops existing.
/// </param>
/// <param name="Seq">
/// 0 before the watch has read anything, 1 for its first reading, then +1 on each settle. Strictly
/// increasing and never reused, which is what lets it double as an epoch.
/// </param>
internal sealed record ScreenDesktopState(
    string? Name,
    long SinceTicks,
    long SettledTicks,
    int Seq);
