using DorriDor.Desktop;

namespace DorriDor.Capture;

/// <summary>
/// One stretch on which the screen is not on the Default desktop, summarised once when it ends.
///
/// Opened when the screen settles somewhere capture has to take notice — Winlogon, or a desktop there is
/// no way to capture. It closes when the screen settles back on Default, or when the session ends first
/// (in which case the summary is filed by whoever owns the desktop watch).
///
/// This class holds no handles and draws nothing; the desktop worker owns those. It is kept apart so the
/// way a stretch is recorded can be checked by itself.
/// </summary>
internal sealed class OffDefaultEpisode
{
    private readonly long _settledTicks;
    private long _ourPictureTicks;

    /// <summary>The desktop the screen settled on.</summary>
    public string Desktop { get; }

    public OffDefaultEpisode(string desktop, long settledTicks)
    {
        Desktop = desktop;
        _settledTicks = settledTicks;
    }

    /// <summary>
    /// Offered every frame that really was taken off the screen. Returns the description of the FIRST
    /// one taken while here — the point at which it stops being merely expected — and null for every
    /// one after it.
    /// </summary>
    public string? NoteOurPicture(long now)
    {
        if (_ourPictureTicks != 0) return null;
        _ourPictureTicks = now;
        return $"[CAPTURE] Capturing {ScreenDesktop.Quote(Desktop)} ourselves: first picture " +
               $"{(now - _settledTicks) / TimeSpan.TicksPerMillisecond} ms after the screen settled there.";
    }

    /// <summary>
    /// What one stretch amounted to, named by what ended it and by whether our own capture ever kept pace.
    /// Filed once, then the stretch is over and a later settle can open another.
    /// </summary>
    public string Summary(long now, string why)
    {
        var kept = _ourPictureTicks != 0 ? "our own capture throughout" : "no new picture";
        return $"[CAPTURE] {ScreenDesktop.Quote(Desktop)} ended after {ScreenDesktop.Took(now - _settledTicks)} " +
               $"({why}): {kept}.";
    }
}
