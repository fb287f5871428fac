using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace CybeRix;

/// <summary>
/// Makes sure the Remote Control service (PriviRen_RC) is running before the tray carries on.
///
///   * A standard user cannot start the service directly, so when it is stopped the tray relaunches itself
///     with RcServiceStart.ElevatedSwitch under "runas". This means one UAC prompt, and only when the service
///     really is stopped.
///   * The tray itself still runs as the logged-in user. Only the elevated helper asks SCM to start the service.
///
/// Start only: there is no stop, config or repair path here.
/// </summary>
internal static class RcServiceStart
{
    public const string ServiceName    = "PriviRen_RC";
    /// <summary>Command-line switch the elevated relaunch runs under: start the service, show nothing, exit.</summary>
    public const string ElevatedSwitch = "--start-service";

    const string Title = "IXRORIO Remote";

    /// <summary>How long the elevated helper waits for the service to reach Running.</summary>
    static readonly TimeSpan StartWait = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Service state from ServiceController.StartType and Status. NotInstalled when SCM reports that the
    /// service does not exist.
    /// </summary>
    public static RcServiceState Read(out string detail)
    {
        detail = "";
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (StartTypeOf(sc) == ServiceStartMode.Disabled)
                return RcServiceState.Disabled;
            return sc.Status switch
            {
                ServiceControllerStatus.Running      => RcServiceState.Running,
                ServiceControllerStatus.StartPending => RcServiceState.StartPending,
                ServiceControllerStatus.Stopped      => RcServiceState.Stopped,
                ServiceControllerStatus.StopPending  => RcServiceState.StopPending,
                _                                    => RcServiceState.Unknown,
            };
        }
        // 1060 = ERROR_SERVICE_DOES_NOT_EXIST
        catch (InvalidOperationException iox) when (iox.InnerException is Win32Exception w
                                                    && w.NativeErrorCode == 1060)
        {
            return RcServiceState.NotInstalled;
        }
        catch (Exception x)
        {
            detail = $"{x.GetType().Name}: {x.InnerException?.Message ?? x.Message}";
            return RcServiceState.Unknown;
        }
    }

    // ServiceController.StartType (.NET Framework 4.6.1+) is missing on Mono; read in its own
    // method, a runtime without it fails inside Read's catch like any other SCM failure.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static ServiceStartMode StartTypeOf(ServiceController sc) => sc.StartType;

    /// <summary>
    /// Called at the top of the tray's Main. Returns false to leave WITHOUT running the tray, and true to
    /// carry on.
    /// </summary>
    public static bool MayRunAsTray(Action<string> log)
    {
        // Only a real install has a service to own; a dev checkout or build output skips the check.
        if (!LooksLikeRealInstall())
        {
            log(@"[LAUNCH] Not running from an install (no DDService beside this folder) — skipping the service check.");
            return true;
        }

        var state = Read(out var detail);
        log($"[LAUNCH] {ServiceName} is {state}{(detail.Length > 0 ? " (" + detail + ")" : "")}.");

        switch (state)
        {
            // Running: nothing to do.
            // Unknown: SCM would not answer, so run the tray anyway rather than asking for elevation.
            case RcServiceState.Running:
            case RcServiceState.Unknown:
                return true;

            // Already starting: DDService opens IXRORIO Remote itself once the service is up.
            case RcServiceState.StartPending:
                log($"[LAUNCH] Remote Control is starting; DDService will open IXRORIO Remote itself in a moment. Leaving.");
                return false;

            case RcServiceState.StopPending:
                Say("IXRORIO Remote is shutting down right now. Please wait a moment, then open it again.");
                return false;

            // Disabled is a deliberate admin decision, so it is never overridden.
            case RcServiceState.Disabled:
                Say("IXRORIO Remote has been switched off on this computer by its administrator, so it cannot be started from here.");
                return false;

            case RcServiceState.NotInstalled:
                Say("IXRORIO Remote is not fully installed on this computer, so it cannot start. Please reinstall it.");
                return false;

            // Stopped: the one case that justifies a UAC prompt.
            default:
                StartElevated(log);
                return false;
        }
    }

    /// <summary>
    /// Non-elevated half: relaunch THIS executable with ElevatedSwitch under "runas".
    /// </summary>
    static void StartElevated(Action<string> log)
    {
        string self = Environment.ProcessPath ?? "";
        try
        {
            var info = new ProcessStartInfo(self, ElevatedSwitch)
            {
                UseShellExecute  = true,
                Verb             = "runas",
                WorkingDirectory = Path.GetDirectoryName(self) ?? "",
            };
            using var proc = Process.Start(info);
            log("[LAUNCH] Remote Control is off — asked Windows to start it (UAC prompt).");
        }
        // 1223 = ERROR_CANCELLED
        catch (Win32Exception cancelled) when (cancelled.NativeErrorCode == 1223)
        {
            // The user declined the UAC prompt, so the service stays off.
            log("[LAUNCH] The UAC prompt was declined — Remote Control stays off.");
            Say("IXRORIO Remote was not started. It will start by itself the next time you restart this PC.");
        }
        catch (Exception x)
        {
            log($"[LAUNCH] Could not ask for the UAC prompt ({x.GetType().Name}: {x.Message}).");
            Say("IXRORIO Remote could not be started from here. It will start by itself the next time you restart this PC.");
        }
    }

    /// <summary>
    /// Elevated half (entered via ElevatedSwitch): start PriviRen_RC if it is not already running, wait for it
    /// behind a small notice window, and exit.
    /// </summary>
    public static int RunElevated(Action<string> log)
    {
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var state = Read(out var detail);
        log($"[LAUNCH] Elevated start helper: {ServiceName} is {state}{(detail.Length > 0 ? " (" + detail + ")" : "")}.");

        // Something started it between the prompt and the answer, so there is nothing to do.
        if (state is RcServiceState.Running or RcServiceState.StartPending)
            return 0;

        if (state == RcServiceState.Disabled)
        {
            Say("IXRORIO Remote has been switched off on this computer by its administrator, so it cannot be started from here.");
            return 1;
        }
        if (state == RcServiceState.NotInstalled)
        {
            Say("IXRORIO Remote is not fully installed on this computer, so it cannot start. Please reinstall it.");
            return 1;
        }

        string? failure = null;
        using var notice = new NoticeWindow(Title, "Starting IXRORIO Remote…");
        notice.Shown += (_, _) =>
        {
            var th = new Thread(() =>
            {
                failure = StartAndWait(log);
                try { notice.BeginInvoke(notice.Close); } catch { }
            }) { IsBackground = true, Name = "RcServiceStart" };
            th.Start();
        };
        Application.Run(notice);

        if (failure == null)
        {
            log("[LAUNCH] Remote Control is running — DDService will open IXRORIO Remote in this session.");
            return 0;
        }
        Say($"IXRORIO Remote could not be started: {failure}\n\nIt will try again by itself the next time you restart this PC.");
        return 1;
    }

    /// <summary>
    /// Starts the service unless it is already running or starting, then waits for Running. Returns null on
    /// success, otherwise the reason it failed.
    /// </summary>
    static string? StartAndWait(Action<string> log)
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            var cur = sc.Status;
            if (cur is not (ServiceControllerStatus.StartPending or ServiceControllerStatus.Running))
            {
                try { sc.Start(); }
                // 1056 = ERROR_SERVICE_ALREADY_RUNNING
                catch (InvalidOperationException iox)
                    when (iox.InnerException is Win32Exception w
                          && w.NativeErrorCode == 1056)
                {
                    // Lost the race: somebody else started it a moment ago. Nothing to do.
                }
            }

            sc.WaitForStatus(ServiceControllerStatus.Running, StartWait);
            return null;
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            log($"[LAUNCH] {ServiceName} did not reach Running within {StartWait.TotalSeconds:0}s.");
            return "it did not finish starting in time.";
        }
        catch (Exception x)
        {
            var msg = x.InnerException?.Message ?? x.Message;
            log($"[LAUNCH] Starting PriviRen_RC failed: {msg}");
            return msg;
        }
    }

    /// <summary>
    /// A real install has DDService\DDService.exe in the parent of the folder this executable runs from.
    /// </summary>
    static bool LooksLikeRealInstall()
    {
        try
        {
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
            var parent = string.IsNullOrEmpty(exeDir) ? null : Path.GetDirectoryName(exeDir);
            return !string.IsNullOrEmpty(parent) && File.Exists(Path.Combine(parent, "DDService", "DDService.exe"));
        }
        catch { return false; }
    }

    static void Say(string text) =>
        MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
}
