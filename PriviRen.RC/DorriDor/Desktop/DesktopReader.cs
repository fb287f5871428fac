using Microsoft.Win32.SafeHandles;

namespace DorriDor.Desktop;
/// <param name="Name">The active desktop's name, or null if not one we could open.</param>
/// <param name="Unreadable">Why no desktop could be opened, or null.</param>
internal readonly record struct DesktopReading(string? Name, string? Unreadable);
