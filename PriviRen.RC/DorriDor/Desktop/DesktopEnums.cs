/*
 * Default-initialised values read as Stayed and Off, because DisplayPower puts Unknown at -1
 * rather than zero.
 */
namespace DorriDor.Desktop;

internal enum DesktopFollow
{
    Stayed = 0,
    Moved = 1,
    Failed = 2,
}

internal enum DisplayPower
{
    Unknown = -1,
    Off = 0,
    On = 1,
    Dimmed = 2,
}
