using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using PriviRen.RC;

namespace CybeRix;

/// <summary>
/// One copy of the tray per logon session. The running copy holds a session-named pipe
/// (<c>PriviRen_RC_Tray_&lt;session&gt;</c>) and listens on it; a second launch finds it there
/// and, instead of starting, sends it the "show yourself" signal so the running copy opens its
/// status window.
/// </summary>
internal static class TrayInstance
{
    private const byte ShowSignal = (byte)'S';
    private static NamedPipeServerStream? s_claimed;
    private static NamedPipeClientStream? s_runningCopy;

    private static string PipeName
    {
        get { using var self = Process.GetCurrentProcess(); return "PriviRen_RC_Tray_" + self.SessionId; }
    }

    /// <summary>Claim this session for this process. False when another copy already runs here.</summary>
    public static bool Claim(Action<string> log)
    {
        // A copy that answers on the pipe is running. Asked first, because not every
        // platform refuses a second server of the same name.
        s_runningCopy = Connect(200);
        if (s_runningCopy != null)
        {
            log("[INSTANCE] Another copy is already running in this session.");
            return false;
        }
        try
        {
            s_claimed = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
        }
        catch (IOException ex)
        {
            log("[INSTANCE] Another copy holds this session (" + ex.Message + ").");
            return false;
        }
        log("[INSTANCE] This is the only copy in this session.");
        return true;
    }

    /// <summary>Second launch: ask the running copy to show its status window.</summary>
    public static void AskRunningCopyToShow(Action<string> log)
    {
        bool asked = false;
        using (NamedPipeClientStream? copy = s_runningCopy ?? Connect(2000))
        {
            s_runningCopy = null;
            try
            {
                if (copy != null)
                {
                    copy.WriteByte(ShowSignal);
                    copy.Flush();
                    asked = true;
                }
            }
            catch (IOException) { }
        }
        log(asked ? "[INSTANCE] Asked the running copy to show its status window; leaving."
                  : "[INSTANCE] The running copy did not answer; leaving.");
    }

    /// <summary>Running copy: call <paramref name="onShow"/> (on a background thread) each time a
    /// second launch asks to be shown.</summary>
    public static void ListenForShow(Action onShow, Action<string> log)
    {
        LongRunning.Start(() =>
        {
            while (true)
            {
                try
                {
                    NamedPipeServerStream server = s_claimed ?? new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    s_claimed = null;
                    using (server)
                    {
                        server.WaitForConnection();
                        if (server.ReadByte() != ShowSignal) continue;
                    }
                    log("[INSTANCE] A second launch asked for the status window.");
                    onShow();
                }
                catch (Exception ex)
                {
                    log("[INSTANCE] Show listener error: " + ex.Message + ". Retrying in 1 s.");
                    Thread.Sleep(1000);
                }
            }
        });
    }

    // The running copy's end of the pipe, or null when none answers within timeoutMs.
    private static NamedPipeClientStream? Connect(int timeoutMs)
    {
        var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
        try
        {
            client.Connect(timeoutMs);
            return client;
        }
        catch (Exception)
        {
            client.Dispose();
            return null;
        }
    }
}
