using System.Runtime.InteropServices;

namespace DorriDor.Desktop;

internal static class ScreenDesktop
{
    private const int UOI_NAME = 2;
    private const uint DESKTOP_READOBJECTS = 0x0001;

    internal const uint GENERIC_ALL = 0x10000000;

    internal const int ERROR_BUSY = 170;

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool CloseDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetThreadDesktop(nint hDesktop);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint GetThreadDesktop(uint dwThreadId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformation(
        nint hObj, int nIndex, nint pvInfo, uint nLength, out uint lpnLengthNeeded);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    public static DesktopReading ReadInput()
    {
        nint hDesk = OpenInputDesktop(0, fInherit: false, DESKTOP_READOBJECTS);
        if (hDesk == 0)
            return new DesktopReading(null, $"OpenInputDesktop error {Marshal.GetLastWin32Error()}");

        try
        {
            return new DesktopReading(NameOf(hDesk, out var unreadable), unreadable);
        }
        finally
        {
            CloseDesktop(hDesk);
        }
    }

    public static string? NameOf(nint hDesk, out string? unreadable)
    {
        unreadable = null;

        GetUserObjectInformation(hDesk, UOI_NAME, 0, 0, out var needed);
        if (needed == 0)
        {
            unreadable = $"GetUserObjectInformation error {Marshal.GetLastWin32Error()}";
            return null;
        }

        nint buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!GetUserObjectInformation(hDesk, UOI_NAME, buf, needed, out _))
            {
                unreadable = $"GetUserObjectInformation error {Marshal.GetLastWin32Error()}";
                return null;
            }
            return Marshal.PtrToStringUni(buf) ?? "";
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    public static bool IsWinlogon(string? name) => Same(name, "Winlogon");
    public static bool IsDefault(string? name) => Same(name, "Default");

    public static bool IsDefaultOrUnknown(string? name) => name is null || IsDefault(name);

    public static bool IsMove(string? from, string? to) => !IsDefaultOrUnknown(from) || !IsDefaultOrUnknown(to);

    public static bool Same(string? a, string? b) => a is not null && b is not null &&
                                                     string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static string Quote(string? name) => name is null ? "an unreadable desktop" : "\"" + name + "\"";

    public static string Took(long ticks)
    {
        var t = TimeSpan.FromTicks(Math.Max(0, ticks));
        return t.TotalSeconds < 60 ? $"{t.TotalSeconds:F1} s" : $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
    }
}
