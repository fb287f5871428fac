using System.Runtime.InteropServices;

namespace DorriDor;

/// <summary>
/// DDC Windows agent entry point. Starts the log, handles the `--report-uninstall`, `--benchmark`,
/// `--codec-selftest` and `--config-selftest` modes, raises the process priority for capture work,
/// and otherwise runs the headless context.
/// </summary>
internal static class Program
{
    // Console attach/alloc for the command-line modes.
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();
    private const int ATTACH_PARENT_PROCESS = -1;

    [STAThread]
    private static int Main(string[] args)
    {
        // Log up first so every mode below leaves an on-disk breadcrumb.
        HeadlessContext.InitLog();
        // Uninstall report: runs before the rest of the agent starts.
        if (args.Length > 0 && args[0] == "--report-uninstall")
        {
            AllocConsoleIfNeeded();
            return ReportUninstall(args.Length > 1 ? args[1] : null);
        }
        HeadlessContext.StartExitListener();
        // Raise the process priority for capture/encode work.
        PriviRen.RC.Runtime.ProcessPriorityBoost.ApplyCapture(PriviRen.RC.Shared.AsyncFileLog.Write);

        if (args.Length > 0 && args[0] == "--benchmark")
        {
            AllocConsoleIfNeeded();
            return Benchmark.Run();
        }
        if (args.Length > 0 && args[0] == "--codec-selftest")
        {
            AllocConsoleIfNeeded();
            return BlockCodecSelfTest.Run();
        }
        // Config self-test: writes the result beside the exe and prints it; exit code 0 only when nothing failed.
        if (args.Length > 0 && args[0] == "--config-selftest")
        {
            AllocConsoleIfNeeded();
            string report;
            try { report = PriviRen.RC.Config.HardenedConfig.SelfTest(); } catch (Exception ex) { report = "HardenedConfig self-test: 1 failed\n  EXCEPTION: " + ex; }
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config-selftest.log"), report); } catch { }
            try { Console.WriteLine(report); } catch { }
            return System.Text.RegularExpressions.Regex.IsMatch(report, @"(?<!\d)0 failed") ? 0 : 1;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new HeadlessContext());
        return 0;
    }

    /// <summary>
    /// `DDC.exe --report-uninstall [trigger]` — reports the uninstall of this machine to the server. No GUI,
    /// and the process exits on its own after the report deadline — a dead server must never hang an uninstall.
    /// </summary>
    static int ReportUninstall(string? trigger)
    {
        var deadline = new System.Threading.Timer(
            _ => Environment.Exit(0),
            null,
            PriviRen.RC.Shared.UninstallReport.Deadline + TimeSpan.FromSeconds(2),
            System.Threading.Timeout.InfiniteTimeSpan);

        void Say(string line)
        {
            PriviRen.RC.Shared.AsyncFileLog.Write(line);
            try { Console.WriteLine("    " + line); } catch { }
        }

        try
        {
            DDMMSConfig.Load(PriviRen.RC.Shared.AsyncFileLog.Write);
            var cfg = DDMMSConfig.Current;
            Say("[UNINST] Uninstall confirmed on this machine — telling the PriviRen server.");
            // The deadline timer above bounds the whole call.
            PriviRen.RC.Shared.UninstallReport.SendAsync(
                    productRole: "DDC",
                    host: cfg.DDMMSHost, port: cfg.DDMMSPort, serial: cfg.Serial,
                    machineId: PriviRen.RC.LogUpload.MachineId(), hostName: SafeMachineName(),
                    trigger: trigger, versions: DDMMSConnection.InstalledVersionBundle(), log: Say)
                .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            try { PriviRen.RC.Shared.AsyncFileLog.Write("[UNINST] Report skipped: " + ex.Message); } catch { }
        }
        finally
        {
            deadline.Dispose();
            try { PriviRen.RC.Shared.AsyncFileLog.Shutdown(timeoutMs: 2000); } catch { }
        }
        return 0;
    }

    static string SafeMachineName()
    {
        try { return Environment.MachineName; } catch { return "unknown"; }
    }

    static void AllocConsoleIfNeeded()
    {
        try
        {
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
                AllocConsole();
        }
        catch { /* fail silent; the mode still runs without console */ }
    }
}
