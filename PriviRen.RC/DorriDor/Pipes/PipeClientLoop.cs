using System.IO.Pipes;

namespace DorriDor.Pipes;

/// <summary>
/// The client side of the tray's one-way pipes (DDUserControl, DDUserClipboard, DDUserAudio):
/// connect, read <c>[int32 LE length][body]</c> frames, hand each to the caller, and connect
/// again whenever the tray goes away, for as long as the agent runs.
/// </summary>
internal static class PipeClientLoop
{
    /// <summary>How long one connect attempt waits for the tray's server.</summary>
    internal const int ConnectTimeoutMs = 2000;

    /// <summary>Pause between attempts after a connect failed or a connection ended.</summary>
    internal const int RetryDelayMs = 1000;

    /// <summary>
    /// Run the client of <c>\\.\pipe\<paramref name="pipeName"/></c> until
    /// <paramref name="isRunning"/> turns false. Each frame of 1..<paramref name="maxFrame"/>
    /// bytes goes to <paramref name="onFrame"/>, which answers false when it refused the frame
    /// (it says why itself); reading goes on either way. A frame length out of range ends the
    /// connection. <paramref name="onDisconnect"/> runs after every connection that was made.
    /// </summary>
    public static void RunFramed(string pipeName, string tag, int maxFrame, Func<bool> isRunning,
                                 Action<string> log, Func<byte[], bool> onFrame, string connectedLine,
                                 Action? onDisconnect = null)
    {
        bool waitingSaid = false;
        while (isRunning())
        {
            bool connected = false;
            try
            {
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In);
                pipe.Connect(ConnectTimeoutMs);
                connected = true;
                waitingSaid = false;
                log($"{tag} {connectedLine}");
                int frames = 0, refused = 0;
                while (isRunning() && ReadFrame(pipe, maxFrame, tag, log) is { } body)
                {
                    frames++;
                    if (!onFrame(body)) refused++;
                }
                log($"{tag} Pipe closed after {frames} frame(s){(refused > 0 ? $", {refused} refused" : "")} — reconnecting.");
            }
            catch (Exception ex) when (!connected)
            {
                if (!waitingSaid)
                    log($"{tag} \\\\.\\pipe\\{pipeName} not available ({ex.GetType().Name}: {ex.Message}) — retrying every {RetryDelayMs / 1000} s.");
                waitingSaid = true;
            }
            catch (Exception ex)
            {
                log($"{tag} Pipe error ({ex.GetType().Name}: {ex.Message}) — reconnecting.");
            }
            if (connected)
            {
                try { onDisconnect?.Invoke(); }
                catch (Exception ex) { log($"{tag} Disconnect handler failed: {ex.Message}"); }
            }
            if (isRunning()) Thread.Sleep(RetryDelayMs);
        }
    }

    /// <summary>Read one <c>[int32 LE length][body]</c> frame; null at end of stream or when the
    /// length is outside 1..<paramref name="maxFrame"/> (logged).</summary>
    internal static byte[]? ReadFrame(Stream s, int maxFrame, string tag, Action<string> log)
    {
        var len = new byte[4];
        if (!ReadExactly(s, len, 4)) return null;
        int n = BitConverter.ToInt32(len, 0);
        if (n <= 0 || n > maxFrame)
        {
            log($"{tag} Bad frame length {n} (limit {maxFrame}) — closing.");
            return null;
        }
        var body = new byte[n];
        return ReadExactly(s, body, n) ? body : null;
    }

    private static bool ReadExactly(Stream s, byte[] buf, int count)
    {
        int got = 0;
        while (got < count)
        {
            int n = s.Read(buf, got, count - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }
}
