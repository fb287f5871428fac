using System.Net;
using System.Net.Security;
using System.Net.Sockets;

using PriviRen.RC.Wire;

namespace PriviRen.RC.Shared;

/// <summary>
/// The agent's goodbye to the broker — told to it just before a machine is unregistered, so the
/// server's uninstall record carries the stage the machine had reached and who reported it.
///
/// <para>A machine that cannot send it at all — no network, broker down — is no worse off than
/// before: the removal still happens, and the log line says the report was skipped rather than
/// implying it was sent.</para>
/// </summary>
public static class UninstallReport
{
    /// <summary>
    /// The longest the agent will wait for the server to answer — a reporting step that can eat the
    /// uninstall deadline answers for that.
    /// </summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Resolve and connect each get a shorter limit, but both are linked to the 5 s token. A slow
    /// resolve therefore leaves less time for the handshake and the reply.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Refused by the field validation anyway; stated here so the wire never carries one.</summary>
    private const int MaxTagChars = 40;

    /// <summary>Under the 4096-byte wire value cap with room for the rest of the line.</summary>
    private const int MaxValueBytes = 3900;

    /// <summary>Where the agent had got to when it decided to uninstall. "started" means nothing
    /// else had been recorded — the common case today, since this agent writes no stages of its own.</summary>
    public const string StageStarted = "started";

    /// <summary>Who reported — the installed copy left on the box running its own removal.</summary>
    public const string TriggerInstalledCopy = "installed-copy";

    /// <summary>Who reported — a setup copy run against a machine that may have no agent on it.</summary>
    public const string TriggerSetupMedia = "setup-media";

    /// <summary>
    /// Used when the trigger is blank after tidying.
    /// </summary>
    public const string TriggerUnknown = "unknown";

    /// <summary>
    /// The fields of one goodbye, in wire order. Pure, and separated from the transport, so the exact
    /// bytes an uninstall report carries are testable without a network.
    /// </summary>
    /// <remarks>
    /// Every value is cleaned of control and direction-override characters and clamped in length
    /// before it goes on the wire.
    /// </remarks>
    public static List<(string Name, string Value)> BuildFields(
        string productRole, string serial, string machineId, string hostName,
        string trigger, string stage, string versions)
    {
        // The list order is the wire order. ROLE is always UNINSTALL. Tag fields get a fallback
        // and a 40-character cut, while SERIAL, MACHINE-ID and HOST are sent even when they tidy
        // to empty.
        var fields = new List<(string, string)>
        {
            ("ROLE",         "UNINSTALL"),
            ("SERIAL",       Tidy(serial)),
            ("MACHINE-ID",   Tidy(machineId)),
            ("PRODUCT-ROLE", Tag(productRole, "DDC")),
            ("HOST",         Tidy(hostName)),
            ("TRIGGER",      Tag(trigger, TriggerUnknown)),
            ("STAGE",        Tag(stage, StageStarted)),
        };
        // VER is the only field left out entirely when empty.
        var v = Tidy(versions);
        if (v.Length > 0) fields.Add(("VER", v));
        return fields;
    }

    /// <summary>
    /// Sends the goodbye over a pinned TLS connection and waits for the server's acknowledgement.
    /// Returns whether the server recorded it; every failure is logged and answered with <c>false</c>.
    /// </summary>
    /// <param name="host">Broker host.</param>
    public static async Task<bool> SendAsync(
        string productRole, string host, int port,
        string serial, string machineId, string hostName,
        string trigger, string versions, Action<string> log,
        CancellationToken ct = default)
    {
        // Bounded, and that bound is the whole point: this runs inside the uninstall deadline.
        // The link is linked to the CALLER's token as well as the timer, so an abandoned deadline
        // is not left reporting.
        using var opCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline starts here and covers resolve, connect, handshake, send and read together.
        opCts.CancelAfter(Deadline);
        var t = opCts.Token;

        try
        {
            using var resolveCts = CancellationTokenSource.CreateLinkedTokenSource(t);
            resolveCts.CancelAfter(ResolveTimeout);
            var addrs = await Dns.GetHostAddressesAsync(host, resolveCts.Token).ConfigureAwait(false);
            if (addrs.Length == 0) { log("[UNINST] Could not resolve " + host + " — skipping the report."); return false; }

            using var tcp = new TcpClient { NoDelay = true };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(t);
            cts.CancelAfter(ConnectTimeout);
            // Only the first resolved address is tried.
            await tcp.ConnectAsync(addrs[0], port, cts.Token).ConfigureAwait(false);

            // The policy-errors argument is discarded, so acceptance depends only on
            // BrokerPin.Check.
            using var ssl = new SslStream(tcp.GetStream(), false,
                (_, cert, _, _) => BrokerPin.Check(cert, "[UNINST]", log));
            // TLS 1.2 or 1.3 only. TargetHost also supplies the SNI name.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
            }, t).ConfigureAwait(false);

            // The stage is always StageStarted here. Callers cannot pass another.
            var fields = BuildFields(productRole, serial, machineId, hostName,
                                     trigger, StageStarted, versions);
            await BrokerWire.SendMultiAsync(ssl, "DDMMS-HELLO/1", fields, t, true).ConfigureAwait(false);

            // Read the server's answer; a closed stream counts as unacknowledged.
            var ack = await BrokerWire.ReadMessageAsync(ssl, t).ConfigureAwait(false);
            if (ack is null)
            {
                log("[UNINST] The server closed the connection without acknowledging — skipping.");
                return false;
            }

            // A case-insensitive prefix match, so any header beginning with this text counts as
            // recorded.
            if (ack.Header.StartsWith("DDMMS-UNINSTALL-ACK", StringComparison.OrdinalIgnoreCase))
            {
                // A missing ID is logged without the parenthesised part.
                var id = ack.Get("ID") ?? "";
                log($"[UNINST] The server recorded this machine as being uninstalled{(id.Length > 0 ? " (ID " + id + ")." : ".")}");
                return true;
            }

            var reason = ack.Get("REASON") ?? "";
            // With an empty reason, TrimEnd removes the trailing space.
            log(("[UNINST] The server did not record the report: " + ack.Header + " " + reason).TrimEnd() +
                (string.Equals(reason, "BAD_ROLE", StringComparison.OrdinalIgnoreCase)
                    ? " — this server build does not accept uninstall reports yet."
                    : ""));
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any linked token lands here, including the caller's own.
            log($"[UNINST] No answer from the server within {Deadline.TotalSeconds:0}s — skipping the report.");
            return false;
        }
        catch (Exception ex)
        {
            log("[UNINST] Could not report the uninstall: " + ex.Message + " — skipping.");
            return false;
        }
    }

    // Carriage characters would split or truncate the line; NUL can end a string early in
    // native consumers.
    private static string Tidy(string s)
    {
        // Null, empty or whitespace-only input becomes "".
        if (string.IsNullOrWhiteSpace(s)) return "";
        var trimmed = s.Trim();
        var sb = new System.Text.StringBuilder(trimmed.Length);
        foreach (var c in trimmed)
        {
            // Everything below a space, DEL, the C1 controls, and the direction marks and
            // overrides are dropped.
            if (c < 0x20 || c == 0x7F) continue;
            // The C1 control range.
            if (c is >= (char)0x80 and <= (char)0x9F) continue;
            // LRM/RLM, the embeddings and overrides U+202A–202E, and the isolates U+2066–2069.
            if (c is (char)0x200E or (char)0x200F or >= (char)0x202A and <= (char)0x202E
                  or >= (char)0x2066 and <= (char)0x2069) continue;
            sb.Append(c);
        }
        // The byte clamp runs after filtering, so dropped characters do not count against it.
        return ClampBytes(sb.ToString(), MaxValueBytes);
    }

    /// <summary>
    /// Truncates at a character boundary so a UTF-8 cut can neither exceed <paramref name="maxBytes"/>
    /// nor leave a high surrogate dangling (which would encode as bytes a native reader decodes as U+FFFD).
    /// </summary>
    private static string ClampBytes(string s, int maxBytes)
    {
        // The common case returns the string unchanged.
        if (System.Text.Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
        // Step back until it fits, then never split a surrogate pair.
        var len = Math.Min(maxBytes, s.Length);
        while (len > 0 && System.Text.Encoding.UTF8.GetByteCount(s[..len]) > maxBytes) len--;
        // Example: 2000 'é' characters take 4000 bytes, and the loop steps back to 1950 (3900
        // bytes). A trailing high surrogate means its low half was cut off, so it goes too.
        if (len > 0 && char.IsHighSurrogate(s[len - 1])) len--;
        return s[..len];
    }

    private static string Tag(string s, string fallback)
    {
        var t = Tidy(s);
        // A value that tidies to empty takes the fallback, so these fields are never blank on the
        // wire.
        if (t.Length == 0) return fallback;
        return t.Length <= MaxTagChars ? t : t[..MaxTagChars];
    }
}
