using System.Buffers.Binary;
using System.Net.Sockets;

namespace PriviRen.RC.Direct;

/// <summary>
/// TCP keepalive tuning for lane sockets, so a peer that vanished without a FIN is noticed.
/// Per-socket options where the OS has them (Windows 10 1709+), else the SIO_KEEPALIVE_VALS ioctl.
/// </summary>
internal static class TcpKeepAlive
{
    /// <summary>Turns keepalive on: the first probe after <paramref name="idleSeconds"/> of silence,
    /// then one every <paramref name="intervalSeconds"/>, <paramref name="probes"/> unanswered probes
    /// dropping the connection. Returns how it was armed; throws when neither way works.</summary>
    public static KeepAliveRoute Arm(Socket s, int idleSeconds, int intervalSeconds, int probes)
    {
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        try
        {
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, idleSeconds);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, intervalSeconds);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, probes);
            return KeepAliveRoute.PerSocketOptions;
        }
        catch (SocketException)
        {
            // Older OS: the legacy ioctl sets idle and interval (in ms); the OS keeps its probe count.
            var vals = new byte[12];
            BinaryPrimitives.WriteUInt32LittleEndian(vals.AsSpan(0), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(vals.AsSpan(4), (uint)idleSeconds * 1000);
            BinaryPrimitives.WriteUInt32LittleEndian(vals.AsSpan(8), (uint)intervalSeconds * 1000);
            s.IOControl(IOControlCode.KeepAliveValues, vals, null);
            return KeepAliveRoute.LegacyIoctl;
        }
    }

    /// <summary>One line for the log: the timings and how they were armed.</summary>
    public static string Describe(KeepAliveRoute route, int idleSeconds, int intervalSeconds, int probes) =>
        route == KeepAliveRoute.PerSocketOptions
            ? $"idle {idleSeconds} s, probe every {intervalSeconds} s, {probes} probes; per-socket options"
            : $"idle {idleSeconds} s, probe every {intervalSeconds} s, probe count left to the OS; SIO_KEEPALIVE_VALS";
}
