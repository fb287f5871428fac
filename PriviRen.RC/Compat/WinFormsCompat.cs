// Compat: Application.SetHighDpiMode of newer Windows Forms, which .NET Framework 4.8 lacks.
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    /// <summary>How a process is told about the display scaling.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware = 0,
        SystemAware = 1,
        PerMonitor = 2,
        PerMonitorV2 = 3,
        DpiUnawareGdiScaled = 4,
    }
}

namespace PriviRen.RC.Compat
{
    internal static class WinFormsCompat
    {
        extension(Application)
        {
            /// <summary>Set the process's DPI awareness before any window is created. False when
            /// the system refused it or has no such setting.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode)
            {
                IntPtr context = highDpiMode switch
                {
                    HighDpiMode.DpiUnaware => new IntPtr(-1),
                    HighDpiMode.SystemAware => new IntPtr(-2),
                    HighDpiMode.PerMonitor => new IntPtr(-3),
                    HighDpiMode.PerMonitorV2 => new IntPtr(-4),
                    _ => new IntPtr(-5),
                };
                try { return SetProcessDpiAwarenessContext(context); }
                catch (DllNotFoundException) { return false; }
                catch (EntryPointNotFoundException) { return false; }
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    }
}
