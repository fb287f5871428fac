using PriviRen.RC;
using PriviRen.RC.Direct;

namespace DorriDor;

internal partial class HeadlessContext
{
    /// <summary>
    /// Start the session's direct lanes (<see cref="SessionLanes"/>) when the customer allows them
    /// (<see cref="GetDirectLaneForHello"/>). This machine proves itself with its
    /// <see cref="MachineIdentityStore"/> identity over the serial; the lanes run until
    /// <see cref="StopLanes"/>.
    /// </summary>
    private static void StartLanes(string host, int port)
    {
        if (!GetDirectLaneForHello())
        {
            Log("[DIRECT] Direct lanes are off on this machine — the session runs over the bridge.");
            return;
        }
        var cts = new CancellationTokenSource();
        var lanes = new SessionLanes(() => MachineIdentityStore.LoadOrCreate(Log), DDMMSConfig.Current.Serial, host, port,
            cmd => s_tx.SendCommand(cmd), OnLaneFrame, Log);
        DirectChannels.PunchAnswerSender = cmd => s_tx.SendCommand(cmd);
        s_lanesCts = cts;
        s_lanes = lanes;
        Task.Run(() => lanes.RunAsync(cts.Token));
    }

    /// <summary>RC_LANE_KEY and RC_PUNCH from the viewer (see <see cref="SessionLanes"/>).</summary>
    private static void OnLaneCommand(string cmd, string arg)
    {
        if (cmd.StartsWith("RC_LANE_KEY", StringComparison.Ordinal))
        {
            if (s_lanes is { } lanes) lanes.NoteViewerKey(arg);
            else Log("[DIRECT] RC_LANE_KEY from the viewer, but this session runs no lanes — ignored.");
        }
        else if (PunchEndpoints.TryParseAnswer(cmd, out var ep)) DirectChannels.NoteOperatorPunch(ep.ToString());
        else Log($"[DIRECT] '{cmd}' from the viewer names no public IPv4 endpoint — ignored.");
    }

    /// <summary>A frame the viewer sent on a lane: handled as one from the session connection.</summary>
    private static void OnLaneFrame(byte type, byte[] body)
    {
        if (!OnViewerFrame(type, body)) _activeDdrStream?.Close();
    }

    /// <summary>End the session's lanes; their state is reset when the next session begins
    /// (<see cref="DirectChannels.ResetForNewSession"/>), after a transfer still winding down has left.</summary>
    private static void StopLanes()
    {
        s_lanesCts?.Cancel();
        s_lanesCts = null;
        s_lanes = null;
        DirectChannels.PunchAnswerSender = null;
    }

    private static volatile SessionLanes? s_lanes;
    private static CancellationTokenSource? s_lanesCts;
}
