using System.Drawing;
using System.Globalization;
using DorriDor.Capture;
using DorriDor.Encode;
using PriviRen.RC;

namespace DorriDor;

internal partial class HeadlessContext
{
    /// <summary>The running session's screen sender; null while no session runs.</summary>
    internal static volatile ScreenSender? s_sender;

    /// <summary>The agent this process runs: its snapshot and viewer-fit methods feed the sender, and its
    /// <see cref="_xfer"/> carries the session's transfers.</summary>
    private static HeadlessContext? s_agent;

    /// <summary>When input from the viewer was last put on the desktop (<see cref="MonoClock"/> ticks, 0 for never).</summary>
    private static long s_lastInputTicks;

    /// <summary>
    /// Start the session's screen sender on the monitor captured last, with the current screen
    /// settings. A sender that cannot be built leaves the session running without a picture.
    /// </summary>
    private static void StartScreen()
    {
        s_screenRequested = true;
        s_frameGeom = new FrameGeom(Rectangle.Empty, 0, 0);
        try
        {
            var agent = s_agent!;
            var sender = new ScreenSender(Log, CurrentScreenSettings, SendDataFrame, agent.SendSnapshot,
                bmp => agent.MaybeResizeForViewer(bmp, out _), OnFrameGeometry, s_activeMonitor, s_isSafeMode,
                () => Volatile.Read(ref s_lastInputTicks));
            sender.Start();
            s_sender = sender;
        }
        catch (Exception ex)
        {
            Log($"[SENDER] The screen sender could not start ({ex.GetType().Name}: {ex.Message}) — the session goes on without a picture.");
        }
    }

    /// <summary>Stop the session's screen sender, if one runs.</summary>
    private static void StopScreen()
    {
        var sender = s_sender;
        s_sender = null;
        sender?.Stop();
    }

    /// <summary>The screen settings as they stand now, for the next frame.</summary>
    private static ScreenSettings CurrentScreenSettings() => new()
    {
        JpegHigh = s_jpegQualityHigh,
        JpegLow = s_jpegQualityLow,
        Profile = s_qualityProfile,
        TargetFps = s_targetFps,
        CaptureIntervalMs = s_captureIntervalMs,
        TileColumns = s_tileColumns,
        TileRows = s_tileRows,
        KeyFrameSeconds = s_keyFrameSeconds,
        AdaptiveEnabled = s_adaptiveModeEnabled,
        AdaptiveWindow = s_adaptiveWindowFrames,
        FullThreshold = s_adaptiveFullFrameThreshold,
        TileThreshold = s_adaptiveTileThreshold,
        AdaptiveDwell = s_adaptiveMinDwellFrames,
        Turbo = s_turboMode,
        TurboAutoEnterFraction = s_turboAutoEnterFraction,
        TurboAutoEnterSeconds = s_turboAutoEnterSeconds,
    };

    /// <summary>The sender's captured monitor, its place on the desktop and the size the viewer is sent.</summary>
    private static void OnFrameGeometry(int monitor, Rectangle mon, int encW, int encH)
    {
        s_activeMonitor = monitor;
        s_frameGeom = new FrameGeom(mon, encW, encH);
    }

    /// <summary>
    /// The viewer's screen requests: <c>RC_KEYFRAME</c> (a whole picture), <c>RC_MONITOR|&lt;index&gt;</c>
    /// (capture another monitor) and <c>RC_SCREEN_WANTED|1</c> or <c>|0</c> (capture on or paused).
    /// </summary>
    private static void OnScreenRequest(string verb, string arg)
    {
        var sender = s_sender;
        if (sender == null)
        {
            Log($"[SENDER] '{verb}' from the viewer, but no screen sender runs — ignored.");
            return;
        }
        switch (verb)
        {
            case "RC_KEYFRAME":
                sender.RequestKeyframe("the viewer asked");
                break;
            case "RC_MONITOR":
                if (int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                    sender.SwitchMonitor(index);
                else
                    Log($"[SENDER] RC_MONITOR '{arg}' is not a monitor index — ignored.");
                break;
            case "RC_SCREEN_WANTED":
                if (arg is "1" or "0")
                {
                    s_screenRequested = arg == "1";
                    sender.SetScreenWanted(s_screenRequested);
                }
                else
                    Log($"[SENDER] RC_SCREEN_WANTED '{arg}' is neither 1 nor 0 — ignored.");
                break;
        }
    }
}
