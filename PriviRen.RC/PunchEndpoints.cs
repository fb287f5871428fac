/*
 * Checks and exchanges a peer's public IPv4 endpoint for punch attempts, decides when to try
 * punching, and sets a thread's DPI awareness on Windows. PunchEndpoints accepts only a canonical
 * a.b.c.d:port string whose address is publicly routable, and wraps it in an answer command or
 * unwraps it from one. PunchPolicy is pure functions over a consecutive-failure count, which
 * callers keep and update with NextFailures. ThreadDpi pairs EnterPerMonitorV2 with Restore.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PriviRen.RC;

internal static class PunchEndpoints
{
    public const string AnswerCommand = "RC_PUNCH";

    public static bool IsValid(string text) => TryParse(text, out _);

    public static bool TryParse(string text, out IPEndPoint endpoint)
    {
        // On failure the out value is IPAddress.None with port 0, never null.
        endpoint = new IPEndPoint(IPAddress.None, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;

        if (text.Length > 21) return false;

        int colon = text.LastIndexOf(':');
        if (colon <= 0 || colon == text.Length - 1) return false;
        if (!IPAddress.TryParse(text.AsSpan(0, colon), out var ip)) return false;
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        if (!int.TryParse(text.AsSpan(colon + 1), out int port)) return false;
        if (port < 1 || port > 65535) return false;
        if (ip.ToString() + ":" + port != text) return false;
        if (!IsPublicRoutable(ip)) return false;

        endpoint = new IPEndPoint(ip, port);
        return true;
    }

    /// <summary>
    /// Rejects this-network, the private 10/8, 172.16/12 and 192.168/16 ranges, shared 100.64/10,
    /// loopback, link-local, 192.0.0/24, 198.18/15, and everything from 224 up.
    /// </summary>
    public static bool IsPublicRoutable(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = ip.GetAddressBytes();
        if (b[0] == 0) return false;
        if (b[0] == 10) return false;
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
        if (b[0] == 127) return false;
        if (b[0] == 169 && b[1] == 254) return false;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
        if (b[0] == 192 && b[1] == 0 && b[2] == 0) return false;
        if (b[0] == 192 && b[1] == 168) return false;
        if (b[0] == 198 && (b[1] == 18 || b[1] == 19)) return false;
        if (b[0] >= 224) return false;
        return true;
    }

    public static string FormatAnswer(IPEndPoint endpoint)
        => AnswerCommand + "|" + endpoint;

    public static bool TryParseAnswer(string? command, out IPEndPoint endpoint)
    {
        endpoint = new IPEndPoint(IPAddress.None, 0);
        if (string.IsNullOrEmpty(command)) return false;
        if (!command.StartsWith(AnswerCommand + "|", StringComparison.Ordinal)) return false;
        // The prefix match is ordinal, and the remainder must pass the same checks as TryParse.
        return TryParse(command[(AnswerCommand.Length + 1)..], out endpoint);
    }
}

internal static class PunchPolicy
{
    public const int MaxConsecutiveFailures = 3;

    /// <summary>
    /// Requires fewer than three failures in a row, so a count of 2 allows punching and 3 does not.
    /// </summary>
    public static bool PunchFirst(bool operatorOffered, bool lastConnectionWasPunched,
                                  int consecutiveFailures)
        => operatorOffered && lastConnectionWasPunched && consecutiveFailures < MaxConsecutiveFailures;

    public static bool PunchAfterWalk(bool operatorOffered, int consecutiveFailures)
        => operatorOffered && consecutiveFailures < MaxConsecutiveFailures;

    public static int NextFailures(int consecutiveFailures, bool succeeded)
        => succeeded ? 0 : consecutiveFailures + 1;

    /// <summary>
    /// For example, a base of 15000 with punching offered gives 35000.
    /// </summary>
    public static int OutcomeGraceMs(int baseMs, bool punchOffered)
        => punchOffered ? baseMs + 20000 : baseMs;
}

internal static class ThreadDpi
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);
    private static volatile bool s_missing;

    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

    public static bool Available => !s_missing;

    /// <summary>
    /// Returns the previous context for Restore, or zero on any failure. After an
    /// EntryPointNotFoundException, s_missing makes later calls return zero without trying again.
    /// </summary>
    public static IntPtr EnterPerMonitorV2()
    {
        if (s_missing) return IntPtr.Zero;
        try
        {
            return SetThreadDpiAwarenessContext(PerMonitorAwareV2);
        }
        catch (EntryPointNotFoundException)
        {
            s_missing = true;
            return IntPtr.Zero;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    public static void Restore(IntPtr previous)
    {
        // Zero means nothing was changed, so there is nothing to restore; any error during restore
        // is swallowed.
        if (previous == IntPtr.Zero) return;
        try { SetThreadDpiAwarenessContext(previous); } catch { }
    }
}
