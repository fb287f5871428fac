using System.Security.Cryptography;
using System.Text;
using PriviRen.RC;
using PriviRen.RC.Wire;

namespace DorriDor;

/// <summary>
/// What the agent does with the broker's messages (the vocabulary is written down once, at
/// <c>DDMMSConnection.OnMessage</c>): the machine's ID and temp code for the tray, the link state,
/// the consent gate on a connect request and the log request.
/// </summary>
internal partial class HeadlessContext
{
    /// <summary>This machine's ID as the broker last gave it (DDMMS-ID/1); empty until it has.</summary>
    private static volatile string s_ddrId = "";

    /// <summary>The connect request waiting for the customer's answer; guarded by <see cref="s_consentLock"/>.</summary>
    private static HeldConsentRequest? s_heldConsent;

    /// <summary>The broker link went up or down: tell the tray. A request waiting for an answer
    /// cannot be answered over a link that is gone, so its popup closes.</summary>
    internal static void OnBrokerLink(bool up)
    {
        if (!up) CloseHeldConsentRequest(null, "the broker link went down");
        PushBrokerStateToTray();
    }

    /// <summary>The broker gave this machine its ID (DDMMS-ID/1): keep it and show it in the tray.</summary>
    internal static void OnBrokerId(string id)
    {
        s_ddrId = (id ?? "").Trim();
        Log($"[DDMMS] This computer's ID is {s_ddrId}.");
        PushDdrIdToTray();
    }

    /// <summary>DDC-DDRID/1: the ID the technician dials.</summary>
    private static void PushDdrIdToTray() => SendDducCommand($"DDC-DDRID/1\nID: {s_ddrId}\n\n");

    /// <summary>The broker minted a temp code (RC_SET_TEMP_PW/1): keep it and show it in the tray.</summary>
    internal static void OnBrokerTempPw(string code)
    {
        SetBrokerTempPw((code ?? "").Trim());
        Log($"[PW] The broker minted a new temp code ({_tempPw.Length} characters).");
        PushTempPwToTray();
    }

    /// <summary>
    /// The consent gate on a connect request (DDMMS-RC-REQUEST/1, or RC_RECONNECT_REQUEST/1 when
    /// <paramref name="reconnect"/>). A broker rename of the company is applied first. Refused
    /// without asking while remote control is off or when the company is blocked; let in without
    /// asking by a reconnect token that matches (once), the unattended password or a trusted
    /// company; otherwise the customer is asked in the tray and the broker is told who is asked.
    /// </summary>
    internal static void OnConnectRequest(Dictionary<string, string> fields, bool reconnect)
    {
        string token = Field(fields, "TOKEN"), companyId = Field(fields, "COMPANYID"), company = Field(fields, "COMPANY");
        string oldId = Field(fields, "OLD-COMPANYID");
        if (oldId.Length > 0 && companyId.Length > 0 && !oldId.Equals(companyId, StringComparison.OrdinalIgnoreCase))
            RenameTrustedCompany(oldId, companyId, company);
        CloseHeldConsentRequest(null, "a new connect request came");
        string who = $"'{company}' ({companyId})";

        if (!_acceptConnections)
        {
            Log($"[RC-GATE] Connect request from {who} refused — remote control is turned off on this computer.");
            DDMMSConnection.SendConsentAction("off", false, token);
            return;
        }
        if (IsBlockedCompany(companyId))
        {
            Log($"[RC-GATE] Connect request from {who} refused without asking — the company is blocked.");
            DDMMSConnection.SendConsentAction("blocked", false, token);
            return;
        }
        string why = "";
        if (reconnect)
        {
            if (TryConsumeReconnectToken(Field(fields, "PROOF"))) why = "reconnect token";
            else Log($"[RECONNECT-AUTH] The reconnect token from {who} does not match (or has expired) — going through the usual gate.");
        }
        if (why.Length == 0 && IsUnattendedPassword(Field(fields, "PASSWORD"))) why = "unattended password";
        if (why.Length == 0 && IsTrustedCompany(companyId)) why = "trusted company";
        if (why.Length > 0)
        {
            SessionAcceptedLocally = false;
            Log($"[RC-GATE] Connect request from {who} let in without asking — {why}.");
            if (why == "reconnect token") PushReconnectToast($"{company} reconnected to this computer with the one-time reconnect permission.");
            DDMMSConnection.SendConsentAction("accept", false, token);
            HandToViewerSession(fields);
            return;
        }

        Log($"[RC-GATE] Connect request from {who} — asking the customer.");
        lock (s_consentLock) s_heldConsent = new HeldConsentRequest { Token = token, Fields = fields, HeldAtTicks = MonoClock.Ticks };
        OfferHeldConsentRequest(first: true);
    }

    /// <summary>
    /// Show the waiting request on the tray when one is connected and has not shown it yet (a tray
    /// that comes back shows it again), and tell the broker who is being asked (DDMMS-CONSENT/1
    /// ACTION ask, AUDIENCE) the first time and whenever that changes.
    /// </summary>
    private static void OfferHeldConsentRequest(bool first)
    {
        var pipe = s_dducCommandPipe;
        var said = pipe != null ? ConsentAudience.Present : ConsentAudience.SignedOut;
        HeldConsentRequest? h;
        bool push, tell;
        lock (s_consentLock)
        {
            h = s_heldConsent;
            if (h == null) return;
            push = pipe != null && !ReferenceEquals(h.DeliveredTo, pipe);
            if (push) h.DeliveredTo = pipe;
            tell = first || h.Said != said;
            h.Said = said;
        }
        if (push) PushRcRequestToTray(h.Fields);
        if (!tell) return;
        Log(said == ConsentAudience.Present
            ? "[CONSENT] The consent popup is up in the tray."
            : "[CONSENT] No tray is connected — the request waits until one is.");
        DDMMSConnection.SendConsentAction("ask", false, h.Token, said.ToString().ToLowerInvariant());
    }

    /// <summary>Forget the waiting request (all of them when <paramref name="token"/> is null) and
    /// close its popup if the tray shows it.</summary>
    internal static void CloseHeldConsentRequest(string? token, string reason)
    {
        HeldConsentRequest? h;
        lock (s_consentLock)
        {
            h = s_heldConsent;
            if (h == null || (token != null && token.Length > 0 && !token.Equals(h.Token, StringComparison.Ordinal))) return;
            s_heldConsent = null;
        }
        Log($"[CONSENT] The open connect request from '{Field(h.Fields, "COMPANY")}' is withdrawn — {reason}.");
        if (h.DeliveredTo != null) DismissRcRequestOnTray();
    }

    /// <summary>The customer's answer in the tray's popup (RC-CONSENT): back to the broker; trust
    /// when ticked with an accept; an accepted session goes to the viewer-session code.</summary>
    private static void AnswerHeldConsentRequest(string action, bool trust)
    {
        HeldConsentRequest? h;
        lock (s_consentLock) { h = s_heldConsent; s_heldConsent = null; }
        if (h == null)
        {
            Log($"[CONSENT] The customer answered '{action}', but no connect request is open — ignored.");
            return;
        }
        bool accept = action.Equals("accept", StringComparison.OrdinalIgnoreCase);
        string companyId = Field(h.Fields, "COMPANYID"), company = Field(h.Fields, "COMPANY");
        Log($"[CONSENT] The customer {(accept ? "accepted" : "declined")} '{company}' ({companyId}) after "
          + $"{TimeSpan.FromTicks(MonoClock.Ticks - h.HeldAtTicks).TotalSeconds:0} s{(accept && trust ? " and trusts the company from now on" : "")}.");
        if (accept)
        {
            SessionAcceptedLocally = true;
            if (trust) AddTrustedCompany(companyId, company);
        }
        DDMMSConnection.SendConsentAction(accept ? "accept" : "decline", accept && trust, h.Token);
        if (accept) HandToViewerSession(h.Fields);
    }

    /// <summary>Whether <paramref name="plain"/> is the unattended password, by its stored PBKDF2 verifier.</summary>
    private static bool IsUnattendedPassword(string plain)
    {
        var p = _unattendedPw;
        if (p == null || plain.Length == 0) return false;
        try
        {
            byte[] want = Convert.FromBase64String(p.Hash);
            byte[] got = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(plain), Convert.FromBase64String(p.Salt),
                                                   p.Iterations, HashAlgorithmName.SHA256, want.Length);
            if (CryptographicOperations.FixedTimeEquals(want, got)) return true;
            Log("[PW] The password given with a connect request is not the unattended password.");
        }
        catch (Exception ex) { Log($"[PW] The unattended password could not be checked ({ex.GetType().Name}: {ex.Message})."); }
        return false;
    }

    /// <summary>The operator asks for this computer's logs (DDMMS-LOG-REQUEST/1): remember the
    /// request and ask the customer in the tray (DDC-LOGREQ/1); <see cref="OnLogRequestAnswer"/> takes the answer.</summary>
    internal static void OnLogRequest(string request, string note)
    {
        if (!s_requestShape.IsMatch(request ?? ""))
        {
            Log("[LOGUP] A log request with a malformed id came from the broker — ignored.");
            return;
        }
        note = (note ?? "").Replace('\n', ' ').Replace('\r', ' ');
        lock (s_logReqLock) { s_askedRequest = request!; s_askedNote = note; s_askedAtUtc = DateTime.UtcNow; }
        Log($"[LOGUP] The operator asks for this computer's logs (request {request}) — asking the customer.");
        SendDducCommand($"DDC-LOGREQ/1\nREQUEST: {request}\nNOTE: {note}\n\n");
    }

    /// <summary>An accepted session goes to the viewer-session code with the viewer's address
    /// (DDR-ADDR, DDR-PORT) from the request.</summary>
    private static void HandToViewerSession(Dictionary<string, string> fields)
    {
        string host = Field(fields, "DDR-ADDR");
        if (host.Length == 0 || !int.TryParse(Field(fields, "DDR-PORT"), System.Globalization.NumberStyles.None,
                                              System.Globalization.CultureInfo.InvariantCulture, out int port) || port is < 1 or > 65535)
        {
            Log("[RC-GATE] The accepted request names no usable viewer address (DDR-ADDR, DDR-PORT) — no session.");
            return;
        }
        DDMMSConnection.CurrentCompanyId = Field(fields, "COMPANYID");
        DDMMSConnection.CurrentCompanyName = Field(fields, "COMPANY");
        DialViewer(host, port, "broker");
    }

    private static string Field(Dictionary<string, string> f, string key) => f.TryGetValue(key, out var v) ? v : "";
}
