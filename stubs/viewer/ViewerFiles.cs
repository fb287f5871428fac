// The stand-in viewer's remote files: browsing (RC_FS_ROOTS / RC_FS_LS), pushing a local file or
// folder to DDC, pulling DDC's files (RC_FS_PULL / RC_FS_PULL_GO), and pause, resume and cancel
// (RC_XFER_CTRL). Transfer frames ride type-10 envelopes through the library's own TransferSession
// and TransferEngine, as DDC's do.
using System.Text;
using PriviRen.RC.Fs;
using PriviRen.RC.Transfer;
using PriviRen.RC.Transport;

namespace Viewer;

internal static class Files
{
    private static SessionTransport s_tx = null!;
    private static Action<string> s_say = null!;
    private static TransferSession s_xfer = null!;
    private static int s_reqId;
    private static volatile int s_jobId;
    private static volatile bool s_pushing, s_paused;
    private static string s_pullDir = "";

    internal const string Help =
        "Files:    ls [agent folder] | push <local path> [agent folder] | pull <agent path> [local folder] |\n" +
        "          pause | resume | cancel";

    /// <summary>Send through <paramref name="tx"/>; receive pulls into the folder the pull names.</summary>
    internal static void Use(SessionTransport tx, Action<string> say)
    {
        s_tx = tx;
        s_say = say;
        s_xfer = new TransferSession(b => tx.Send(10, b, b.Length), say) { ReceiveHandler = ReceiveAsync };
    }

    /// <summary>A typed command; false when it is not one of these.</summary>
    internal static bool Command(string verb, string rest)
    {
        string[] a = rest.Length == 0 ? Array.Empty<string>() : rest.Split(new[] { ' ' }, 2);
        int id = Interlocked.Increment(ref s_reqId);
        switch (verb)
        {
            case "ls":
                Send(rest.Length == 0 ? $"RC_FS_ROOTS|{id}" : $"RC_FS_LS|{id}|{FsBrowseProtocol.Enc(rest)}");
                return true;
            case "push" when a.Length > 0:
                _ = Task.Run(() => PushAsync(a[0], a.Length > 1 ? a[1] : null));
                return true;
            case "pull" when a.Length > 0:
                s_pullDir = Path.GetFullPath(a.Length > 1 ? a[1] : Path.Combine("pulled", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")));
                Send($"RC_FS_PULL|{id}|0|{Convert.ToBase64String(FsBrowseProtocol.PackPaths(new[] { a[0] }, 0, out _))}");
                Send($"RC_FS_PULL_GO|{id}|1");
                return true;
            case "pause":
            case "resume":
                // A push holds here, where it is sent from; a pull is held by DDC.
                if (s_pushing) { s_paused = verb == "pause"; s_say(s_paused ? "Push paused." : "Push resumed."); }
                else Send(XferControl.Format(verb == "pause" ? XferVerb.Pause : XferVerb.Resume, s_jobId));
                return true;
            case "cancel":
                Send(XferControl.Format(XferVerb.Cancel, s_jobId, "cancelled by the technician"));
                return true;
        }
        return false;
    }

    /// <summary>A frame from DDC; true when it was a file frame, shown here.</summary>
    internal static bool OnFrame(byte type, byte[] body)
    {
        if (type == 10)
        {
            if (TransferChannel.LooksLikeOffer(body)) s_jobId = TransferProtocol.PeekTransferId(body);
            s_xfer.PushInbound(body);
            return true;
        }
        if (type != 9) return false;
        string[] p = Encoding.UTF8.GetString(body).Split('|');
        switch (p[0])
        {
            case "RC_FS_LS_BEGIN" when p.Length > 2:
                string root = FsBrowseProtocol.Dec(p[2]) ?? "";
                s_say($"<- listing #{p[1]} of {(root.Length > 0 ? root : "the starting places")}:");
                return true;
            case "RC_FS_LS_CHUNK" when p.Length > 3:
                foreach (var e in FsBrowseProtocol.ParseEntries(Convert.FromBase64String(p[3])) ?? new List<FsEntry>())
                    s_say($"   {(e.IsDirectory ? "<dir>" : e.Size.ToString("N0")),14}  {e.Name}{(e.FullPath != null ? "  = " + e.FullPath : "")}");
                return true;
            case "RC_FS_LS_END" when p.Length > 3:
                s_say($"<- listing #{p[1]}: {p[2]} {FsBrowseProtocol.Dec(p[3])}");
                return true;
        }
        return false;
    }

    private static async Task PushAsync(string local, string? agentFolder)
    {
        var inv = TransferWalk.Walk(new[] { Path.GetFullPath(local) }, null, s => s_say($"Skipping {s.Path}: {s.Reason}"), default).ToList();
        if (inv.Count == 0) { s_say($"Nothing to push at {local}."); return; }
        s_pushing = true;
        s_paused = false;
        long shown = 0;
        bool ran = await s_xfer.TryRunSendAsync(async (ch, id, ct) =>
        {
            s_jobId = id;
            s_say($"Pushing {inv.Count} file(s) as transfer {id}.");
            bool ok = await TransferEngine.SendAsync(ch.Tx, ch.Rx, inv, (i, done, total) => Show(ref shown, done, total), s_say, ct,
                contentHash: true, pauseRequested: () => s_paused, destFolderToken: agentFolder, destIsPath: agentFolder != null,
                transferId: id, refusalReason: why => s_say("DDC refused: " + why), peerStopped: why => s_say("DDC stopped it: " + why));
            s_say(ok ? "Push done." : "Push did not finish.");
        });
        s_pushing = false;
        if (!ran) s_say("Another transfer holds the pipe.");
    }

    private static async Task ReceiveAsync(TransferChannel ch, CancellationToken ct)
    {
        long shown = 0;
        var got = await TransferEngine.ReceiveAsync(ch.Rx, ch.Tx, s_pullDir, (i, done, total) => Show(ref shown, done, total), s_say, ct);
        s_say($"Pull: {got.Count} file(s) in {s_pullDir}.");
    }

    /// <summary>Progress, at most once a second.</summary>
    private static void Show(ref long shownTicks, long done, long total)
    {
        long now = Environment.TickCount64;
        if (now - shownTicks < 1000) return;
        shownTicks = now;
        s_say($"   {done:N0} of {total:N0} bytes");
    }

    private static void Send(string cmd) => s_say(s_tx.SendCommand(cmd) ? "-> " + cmd : "Not sent (no session): " + cmd);
}
