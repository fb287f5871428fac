using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Win32;
using PriviRen.RC;
using PriviRen.RC.Direct;
using PriviRen.RC.Shared;
using PriviRen.RC.Config;
using PriviRen.RC.Wire;

namespace DorriDor
{
    /// <summary>Headless ApplicationContext — no window.</summary>
    internal partial class HeadlessContext : ApplicationContext
    {
        /// <summary>Send the peer-bye (RC_PEER_BYE|<paramref name="reason"/>) on the current channel (s_tx).</summary>
        static void SendPeerByeToDdr(string reason) => s_tx.SendGoodbye("RC_PEER_BYE|" + reason);

        // ===== CUSTOMER-INITIATED EXIT (the tray "Exit IXRORIO Remote" menu item) ===========
        // The tray does NOT stop anything itself — it asks the service (DDC-EXIT/1) and the
        // service decides, because only this side knows whether the updater holds the apply
        // lock and whether a session is live.
        //
        // Verdicts: exit now / wait out an update, bounded / refuse honestly.
        static void HandleCustomerExit(string arg)
        {
            var warned = CustomerExit.ParseWarning(arg);
            if (Volatile.Read(ref s_customerExitWaiting) != 0)
            {
                Log("[EXIT] Customer chose Exit again while the first one is waiting for an update — still waiting.");
                PushExitReply("waiting", "");
                return;
            }

            var d = DecideCustomerExit(warned, mayWait: true, out bool sessionLive, "on arrival");
            if (d.Verdict == ExitVerdict.WaitForUpdate)
            {
                if (Interlocked.Exchange(ref s_customerExitWaiting, 1) != 0)
                {
                    PushExitReply("waiting", "");
                    return;
                }
                PushExitReply("waiting", "");
                // s_customerExitWaiting (claimed above) is reset in WaitOutUpdateThenExit's `finally`.
                var th = new Thread(() => WaitOutUpdateThenExit(warned)) { IsBackground = true, Name = "CustomerExitWait" };
                th.Start();
                return;
            }

            CarryOutCustomerExit(d, sessionLive);
        }

        /// <summary>Read the live facts and decide — the one place those readings are gathered,
        /// so the instant answer and the after-the-wait answer can never read the world differently.</summary>
        static ExitDecision DecideCustomerExit(ExitWarning warned, bool mayWait, out bool sessionLive, string when)
        {
            sessionLive = _activeDdrStream != null;
            var xferLive = !DirectChannels.FileTransferIdle;
            var owner = ReadApplyOwner(out string ownerDetail);
            var d = CustomerExit.Decide(owner == ApplyOwner.Alive, sessionLive, xferLive, warned, mayWait);
            Log($"[EXIT] Customer chose Exit IXRORIO Remote — deciding {when} (they were told {CustomerExit.Describe(warned)}). Session live={sessionLive}, "
              + $"transfer running={xferLive}, apply lock={owner}{(ownerDetail.Length > 0 ? " (" + ownerDetail + ")" : "")} → {d.Verdict}: {d.LogReason}.");
            return d;
        }

        static ApplyOwner ReadApplyOwner(out string detail)
        {
            detail = "";
            var root = RcInstallRoot();
            return string.IsNullOrEmpty(root) ? ApplyOwner.None : ApplyLock.Read(root, out detail);
        }

        /// <summary>Background thread: the updater holds the apply lock. Polls the lock for at most
        /// CustomerExit.MaxUpdateWait, then decides again without waiting.</summary>
        static void WaitOutUpdateThenExit(ExitWarning warned)
        {
            try
            {
                var started = MonoClock.Ticks;
                var limit = CustomerExit.MaxUpdateWait.Ticks;
                while (ReadApplyOwner(out _) == ApplyOwner.Alive && (MonoClock.Ticks - started) < limit)
                    Thread.Sleep(ApplyLockPollMs);
                Log($"[EXIT] Waited {TimeSpan.FromTicks(MonoClock.Ticks - started).TotalSeconds:0.0}s for the update.");
                var d = DecideCustomerExit(warned, mayWait: false, out bool sessionLive, "after waiting for the update");
                CarryOutCustomerExit(d, sessionLive);
            }
            catch (Exception ex)
            {
                Log($"[EXIT] The wait for the update failed ({ex.GetType().Name}: {ex.Message}) — nothing was stopped.");
                PushExitReply("refused", "IXRORIO Remote could not be turned off right now. Nothing was changed — please try Exit again in a few minutes.");
            }
            finally { Volatile.Write(ref s_customerExitWaiting, 0); }
        }

        static void CarryOutCustomerExit(ExitDecision d, bool sessionLive)
        {
            if (!d.Go)
            {
                PushExitReply("refused", d.CustomerText);
                return;
            }

            // Wind the session down cleanly first, so the viewer sees a defined close (peer-bye)
            // rather than a torn-down socket.
            if (sessionLive)
            {
                SendPeerByeToDdr("customer-exit");
                var streamToClose = _activeDdrStream;
                try { streamToClose?.Close(); } catch { }
            }

            if (ExitSignal.RequestExits(Log, ExitSignal.ShutdownEvent))
                PushExitReply("accepted", "");
            else
            {
                Log("[EXIT] Could not raise the shutdown signal — nothing was stopped" + (sessionLive ? " (the session WAS ended, as the customer asked)." : "."));
                PushExitReply("refused", "IXRORIO Remote could not be turned off — the part that stops it did not answer. If someone was connected, they have been disconnected. To stop anyone connecting, use \"Disable remote control\" in this menu instead.");
            }
        }

        /// <summary>DDC-EXIT/1 STATE/REASON, to the tray. Single line, LF→space, so the framing is preserved.</summary>
        static void PushExitReply(string state, string reason)
        {
            var r = (reason ?? "").Replace('\n', ' ').Replace('\r', ' ');
            SendDducCommand($"DDC-EXIT/1\nSTATE: {state}\nREASON: {r}\n\n");
        }

        /// <summary>Block and report the company of the current session, then drop the session.</summary>
        static void EmergencyBlockCurrent()
        {
            var companyId = DDMMSConnection.CurrentCompanyId;
            var companyName = DDMMSConnection.CurrentCompanyName;
            if (string.IsNullOrEmpty(companyId))
                Log("[RC-GATE] Emergency block requested but no current company id — dropping the session anyway.");
            else
            {
                AddBlockedCompany(companyId, companyName);
                DDMMSConnection.SendAbuseReport(companyId, companyName);
                Log($"[RC-GATE] EMERGENCY BLOCK of '{companyName}' ({companyId}) — blocked, reported, disconnecting.");
            }
            DisconnectActiveSession();
        }

        /// <summary>Load the unattended password, temp-code settings and direct-lane choice at startup.</summary>
        static void LoadPasswordState()
        {
            _unattendedPw = PriviRen.RC.Config.HardenedConfig.TryLoad<UnattendedPwRecord>(UnattendedPwFile, s => Log(s),
                r => !string.IsNullOrEmpty(r.Salt) && !string.IsNullOrEmpty(r.Hash) && r.Iterations > 0);
            var tp = PriviRen.RC.Config.HardenedConfig.TryLoad<TempPwConfigRecord>(TempPwConfigFile, s => Log(s));
            if (tp != null) { _tempPwEnabled = tp.Enabled; _tempPwLength = Math.Clamp(tp.Length, 4, 10); _tempPwCharset = string.IsNullOrEmpty(tp.Charset) ? "alnum" : tp.Charset; }
            _directLaneEnabled = DDMMSConfig.Current.DirectDataLaneConfig;
            var dl = PriviRen.RC.Config.HardenedConfig.TryLoad<DirectLaneConfigRecord>(DirectLaneConfigFile, s => Log(s));
            if (dl != null) _directLaneEnabled = dl.Enabled; // an explicit choice always wins
            // The broker mints the temp code on connect.
            _tempPw = "";
            Log($"[PW] Startup: unattended password {(_unattendedPw != null ? "SET" : "not set")}; temp code "
              + (_tempPwEnabled ? $"enabled (len={_tempPwLength}, set={_tempPwCharset}) — minted by broker on connect" : "disabled") + ".");
        }

        // ── file transfer settings ──────────────
        static void LoadXferConfig()
        {
            var c = PriviRen.RC.Config.HardenedConfig.TryLoad<XferConfigRecord>(XferConfigFile, s => Log(s));
            if (c != null)
            {
                s_xferMinFreeGb = Math.Clamp(c.MinFreeGb, 2, 1000);
                s_xferAllowed = c.TransfersAllowed;
            }
            Log($"[CLIP] Startup: transfer disk reserve {s_xferMinFreeGb} GB"
              + (c == null ? " (default — no saved setting)." : "."));
            if (!s_xferAllowed) Log("[CLIP] Startup: FILE TRANSFERS ARE TURNED OFF on this machine (customer setting — tray gear icon, File transfers). Pulls and pushes will be refused.");
        }

        internal static void ApplyXferMinFreeGb(int gb)
        {
            var clamped = Math.Clamp(gb, 2, 1000);
            s_xferMinFreeGb = clamped;
            PriviRen.RC.Config.HardenedConfig.Save(XferConfigFile, new XferConfigRecord(clamped, s_xferAllowed), s => Log(s));
            Log($"[CLIP] customer set the transfer disk reserve to {clamped} GB"
              + (clamped != gb ? $" (asked for {gb} — clamped)" : "") + ".");
            PushPwStateToTray(); // tray re-mirror
        }

        internal static void ApplyXferAllowed(bool allowed)
        {
            s_xferAllowed = allowed;
            PriviRen.RC.Config.HardenedConfig.Save(XferConfigFile, new XferConfigRecord(s_xferMinFreeGb, allowed), s => Log(s));
            Log($"[CLIP] customer turned file transfers {(allowed ? "ON" : "OFF")} on this machine.");
            PushPwStateToTray();
            PushXferAllowedToDdr(); // the viewer's Files toggle follows this machine's setting, live
        }

        // PUSH the customer's Transfers switch to the CONNECTED viewer (RC_XFER_ALLOWED|1|0) — so its Files
        // toggle mirrors this machine's setting instead of guessing.
        static bool PushXferAllowedToDdr()
        {
            return s_tx.SendCommand("RC_XFER_ALLOWED|" + (s_xferAllowed ? "1" : "0"));
        }

        // Why a transfer for THIS machine can't run right now — the customer's off-switch; else null.
        static string TransfersRefusedReason()
            => !s_xferAllowed ? "file transfers are turned off on that computer — the person at that machine can allow them in the PriviRen tray icon, under Settings, File transfers" : null;

        /// <summary>Set the unattended password. Plain text only ever flows up from the local settings window.</summary>
        static void SetUnattendedPw(string plain)
        {
            if (string.IsNullOrEmpty(plain)) { ClearUnattendedPw(); return; }
            try
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(plain), salt, PwIterations, HashAlgorithmName.SHA256, 32);
                _unattendedPw = new UnattendedPwRecord(Convert.ToBase64String(salt), Convert.ToBase64String(hash), PwIterations);
                HardenedConfig.Save(UnattendedPwFile, _unattendedPw, Log);
                Log("[PW] Unattended password updated.");
            }
            catch (Exception ex) { Log("[PW] SetUnattendedPw failed: " + ex.Message); }
            PushPwStateToTray(); // tray mirror
            DDMMSConnection.RequestReHello(false); // next Hello carries the change
        }

        static void ClearUnattendedPw()
        {
            PriviRen.RC.Config.HardenedConfig.Delete(UnattendedPwFile);
            _unattendedPw = null;
            Log("[PW] Unattended password cleared.");
            PushPwStateToTray(); // tray mirror
            DDMMSConnection.RequestReHello(false);
        }

        /// <summary>Temp-code settings from the local settings window: "enabled;len;charset".
        /// Tightening the settings during a session is refused; otherwise they are saved, and
        /// during a session the re-hello waits for the session to end.</summary>
        static void ApplyTempPwConfig(string arg)
        {
            var parts = (arg ?? "").Split(';');
            bool en = _tempPwEnabled; int len = _tempPwLength; string cs = _tempPwCharset;
            if (parts.Length >= 3)
            {
                en = parts[0] == "1";
                if (int.TryParse(parts[1], out var l)) len = Math.Clamp(l, 4, 10);
                if (parts[2].Length > 0) cs = parts[2];
            }
            bool mid = _activeDdrStream != null;
            if (mid)
            {
                // WATERTIGHT RULE: tightening config during a session REFUSES.
                if (TempCodeRules.RefuseDuringSession(_tempPwEnabled, _tempPwLength, _tempPwCharset, en, len, cs) is { } refusal)
                {
                    Log("[PW] Temp-code settings change REFUSED — a remote-control session is in progress: " + refusal);
                    PushPwStateToTray();
                    return;
                }
            }
            _tempPwEnabled = en; _tempPwLength = len; _tempPwCharset = cs;
            PriviRen.RC.Config.HardenedConfig.Save(TempPwConfigFile, new TempPwConfigRecord(_tempPwEnabled, _tempPwLength, _tempPwCharset), s => Log(s));
            PushPwStateToTray();
            if (mid)
            {
                // Defer to session end — a fresh code now would replace the one the viewer is using.
                s_tempPwReHelloPending = true;
                Log("[PW] Temp-code settings tightened during a session — saved; the new code is made when the session ends.");
                return;
            }
            DDMMSConnection.RequestReHello(false); // next Hello carries the fresh temp code settings
        }

        /// <summary>Push the current temp code and whether it is enabled to the tray.</summary>
        static void PushTempPwToTray()
        {
            SendDducCommand($"DDC-TEMPPW/1\nPW: {_tempPw}\nENABLED: {(_tempPwEnabled ? "1" : "0")}\n\n");
        }

        /// <summary>Password and settings state for the tray's settings dialog: no secrets, just what
        /// the dialog needs to render the current state.</summary>
        static void PushPwStateToTray()
        {
            SendDducCommand(
                $"DDC-PW-STATE/1\nSTATE: {(_unattendedPw != null ? "set" : "unset")}\n" +
                $"TEMP-ENABLED: {(_tempPwEnabled ? "1" : "0")}\nTEMP-LEN: {_tempPwLength}\n" +
                $"TEMP-CHARSET: {_tempPwCharset}\n" +
                $"DIRECT-LANE: {(_directLaneEnabled ? "1" : "0")}\n" +
                $"XFER-MINFREE-GB: {s_xferMinFreeGb}\n" + // the customer's transfer disk reserve
                $"XFER-ALLOWED: {(s_xferAllowed ? "1" : "0")}\n" +
                $"\n");
        }

        /// <summary>Send the company lists to the tray — DDC-TRUSTLIST/1, TRUSTED + BLOCKED lines.</summary>
        internal static void PushTrustListToTray()
        {
            EnsureCompaniesLoaded();
            List<CompanyRecord> t, b;
            lock (s_companyLock) { t = s_trustedCompanies.Values.ToList(); b = s_blockedCompanies.Values.ToList(); }

            var sb = new StringBuilder(256);
            sb.Append("DDC-TRUSTLIST/1\n");
            foreach (var c in t) sb.Append("TRUSTED: ").Append(c.Id).Append('\t').Append(CleanTrustField(c.Name)).Append('\t').Append(c.AddedUtc).Append('\n');
            foreach (var c in b) sb.Append("BLOCKED: ").Append(c.Id).Append('\t').Append(CleanTrustField(c.Name)).Append('\t').Append(c.AddedUtc).Append('\n');
            sb.Append('\n');
            SendDducCommand(sb.ToString());
        }

        /// <summary>Strip characters that would break the wire's TAB/LF line framing.</summary>
        static string CleanTrustField(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

        /// <summary>Cheap fingerprint of both local lists — the full list is pushed only when this changes.</summary>
        static string TrustListSignature()
        {
            EnsureCompaniesLoaded();
            lock (s_companyLock) return $"{s_trustedCompanies.Count}|{string.Join(",", s_trustedCompanies.Keys)}#{s_blockedCompanies.Count}|{string.Join(",", s_blockedCompanies.Keys)}";
        }

        /// <summary>The temp-code settings the next Hello carries ({Enabled, Length, Charset}) — the
        /// BROKER mints the code.</summary>
        internal static (bool Enabled, int Len, string Charset) GetTempPwConfigForHello()
            => (_tempPwEnabled, _tempPwLength, _tempPwCharset);

        /// <summary>Direct data lane, capable hosts only: the customer's switch.</summary>
        internal static bool GetDirectLaneForHello() => DDMMSConfig.DirectDataLaneCapable && _directLaneEnabled;

        internal static void ApplyDirectLaneConfig(bool enabled)
        {
            _directLaneEnabled = enabled;
            PriviRen.RC.Config.HardenedConfig.Save(DirectLaneConfigFile, new DirectLaneConfigRecord(enabled), s => Log(s));
            Log($"[DIRECT] customer set direct data lane {(enabled ? "ON" : "OFF")}.");
            PushPwStateToTray();
            DDMMSConnection.RequestReHello(false); // REHELLO carries the new DIRECT-LANE field to the broker
        }

        /// <summary>Verifier hash for the Hello's UNATTENDED-HASH key (null when no unattended password is set).</summary>
        internal static (string Salt, string Hash, int Iterations) GetUnattendedHashForHello()
            => _unattendedPw is { } p ? (p.Salt, p.Hash, p.Iterations) : (null, null, 0);

        /// <summary>Broker-minted unattended temp code landed (RC_SET_TEMP_PW): store it.</summary>
        internal static void SetBrokerTempPw(string code) { _tempPw = code ?? ""; }

        /// <summary>Push the consent profile to the tray and open the decision dialog (DDC-RC-REQUEST/1).
        /// A PASSWORD entry is never forwarded.</summary>
        internal static void PushRcRequestToTray(Dictionary<string, string> profile)
        {
            var sb = new StringBuilder();
            sb.Append("DDC-RC-REQUEST/1\n");
            foreach (var kv in profile)
                if (!kv.Key.Equals("PASSWORD", StringComparison.OrdinalIgnoreCase))
                    sb.Append(kv.Key).Append(": ").Append(kv.Value).Append('\n');
            sb.Append('\n');
            SendDducCommand(sb.ToString());
        }

        /// <summary>Pass the customer's consent decision on to the broker.</summary>
        static void SignalConsentResult(string result, bool trust) =>
            AnswerHeldConsentRequest(result, trust);
        /// <summary>Dismiss the tray's open RC-request window.</summary>
        internal static void DismissRcRequestOnTray() => SendDducCommand("DDC-RC-REQUEST-CLOSE/1\n\n");

        /// <summary>Forward a customer-facing toast line to the tray as a popup notification —
        /// single line with LF→space.</summary>
        internal static void PushReconnectToast(string text)
        {
            var clean = (text ?? "").Replace('\n', ' ').Replace('\r', ' ');
            SendDducCommand("DDC-TOAST/1\nTITLE: PriviRen Remote Control\nTEXT: " + clean + "\n\n");
        }

        /// <summary>Store the reconnect-token hash in HKLM. While armed, LastAliveUtc is touched every
        /// 60s while the broker bridge is live.</summary>
        internal static void StoreReconnectOffer(string hashB64)
        {
            // LOCAL-AUTHORIZED SESSION GETS NO TOKEN.
            if (SessionAcceptedLocally) { Log("[RECONNECT-AUTH] Offer REFUSED — this session was authorized by a local click (B-rule: no token for consent sessions)."); return; }
            if (string.IsNullOrEmpty(hashB64) || hashB64.Length > 128) { Log("[RECONNECT-AUTH] Offer ignored — malformed hash."); return; }
            try
            {
                using var k = Registry.LocalMachine.CreateSubKey(ReconnectAuthKeyPath, true);
                k.SetValue("Hash", hashB64, RegistryValueKind.String);
                k.SetValue("LastAliveUtc", DateTime.UtcNow.Ticks.ToString(), RegistryValueKind.String);
                s_reconnectAuthArmed = true;
                Log("[RECONNECT-AUTH] Armed — token hash stored (HKLM, SYSTEM-only); window runs 5 min past session end.");
            }
            catch (Exception ex) { Log("[RECONNECT-AUTH] Store failed: " + ex.Message); }
            if (Interlocked.Exchange(ref s_reconnectTouchRunning, 1) == 0)
                Task.Run(async () =>
                {
                    try
                    {
                        while (s_reconnectAuthArmed)
                        {
                            if (DDMMSConnection.BridgeLive)
                                try { using var k = Registry.LocalMachine.CreateSubKey(ReconnectAuthKeyPath, true); k.SetValue("LastAliveUtc", DateTime.UtcNow.Ticks.ToString(), RegistryValueKind.String); } catch { }
                            await Task.Delay(60000).ConfigureAwait(false);
                        }
                    }
                    finally { Interlocked.Exchange(ref s_reconnectTouchRunning, 0); }
                });
        }

        /// <summary>Broker RC_RECONNECT_REQUEST arrived — verify proof vs the stored hash. One-shot
        /// consumption; the expiry clock is LastAliveUtc.</summary>
        internal static bool TryConsumeReconnectToken(string proofB64)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(ReconnectAuthKeyPath, true);
                if (k == null) return false;
                var stored = k.GetValue("Hash") as string;
                var aliveStr = k.GetValue("LastAliveUtc") as string;
                if (string.IsNullOrEmpty(stored) || !long.TryParse(aliveStr, out var aliveTicks)) return false;
                if (DateTime.UtcNow - new DateTime(aliveTicks, DateTimeKind.Utc) > ReconnectAuthWindow)
                {
                    WipeReconnectAuth("window expired");
                    return false;
                }
                byte[] want, got;
                try { want = Convert.FromBase64String(stored); got = SHA256.HashData(Convert.FromBase64String(proofB64)); }
                catch { return false; }
                if (!CryptographicOperations.FixedTimeEquals(want, got)) return false;
                WipeReconnectAuth("token consumed (one-shot) — the new session mints a fresh one");
                return true;
            }
            catch (Exception ex) { Log("[RECONNECT-AUTH] Verify failed: " + ex.Message); return false; }
        }
        internal static void WipeReconnectAuth(string reason)
        {
            s_reconnectAuthArmed = false;
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(ReconnectAuthKeyPath, true);
                if (k != null) { k.DeleteValue("Hash", false); k.DeleteValue("LastAliveUtc", false); Log($"[RECONNECT-AUTH] Disarmed — {reason}."); }
            }
            catch (Exception ex) { Log($"[RECONNECT-AUTH] Wipe failed ({reason}): {ex.Message}"); }
        }

        /// <summary>Load the two on-disk lists at the first touch rather than at startup — exactly
        /// ONE load per process.</summary>
        static void EnsureCompaniesLoaded()
        {
            if (s_companiesLoaded) return;
            lock (s_companyLock)
            {
                if (s_companiesLoaded) return;
                LoadCompanyListLocked(TrustedCompaniesFile, s_trustedCompanies);
                LoadCompanyListLocked(BlockedCompaniesFile, s_blockedCompanies);
                s_companiesLoaded = true;
            }
        }

        /// <summary>Read one company list into <paramref name="into"/>. Both lists share this parser.</summary>
        static void LoadCompanyListLocked(string file, Dictionary<string, CompanyRecord> into)
            => CompanyList.LoadInto(file, into, s => Log(s));

        internal static bool IsTrustedCompany(string companyId)
        {
            if (string.IsNullOrEmpty(companyId)) return false;
            EnsureCompaniesLoaded();
            lock (s_companyLock) { return s_trustedCompanies.ContainsKey(companyId); }
        }

        internal static bool IsBlockedCompany(string companyId)
        {
            if (string.IsNullOrEmpty(companyId)) return false;
            EnsureCompaniesLoaded();
            lock (s_companyLock) { return s_blockedCompanies.ContainsKey(companyId); }
        }

        internal static void AddTrustedCompany(string companyId) => AddTrustedCompany(companyId, "");

        /// <remarks>An existing record is never overwritten.</remarks>
        internal static void AddTrustedCompany(string companyId, string name)
        {
            if (string.IsNullOrEmpty(companyId)) return;
            EnsureCompaniesLoaded(); // guarantee the on-disk set is loaded before consulting
            List<CompanyRecord> snapshot;
            lock (s_companyLock)
            {
                if (s_trustedCompanies.ContainsKey(companyId)) return;
                s_trustedCompanies[companyId] = new CompanyRecord { Id = companyId, Name = name ?? "", AddedUtc = DateTime.UtcNow.ToString("o") };
                snapshot = s_trustedCompanies.Values.ToList();
            }
            if (PriviRen.RC.Config.HardenedConfig.Save(TrustedCompaniesFile, snapshot, s => Log(s)))
                Log($"[CONSENT] '{companyId}' added to trusted list (auto-allow, no password/Accept needed next time).");
            PushTrustListToTray();
        }

        internal static void RemoveTrustedCompany(string companyId)
        {
            if (string.IsNullOrEmpty(companyId)) return;
            EnsureCompaniesLoaded();
            List<CompanyRecord> snapshot;
            lock (s_companyLock)
            {
                if (!s_trustedCompanies.Remove(companyId)) return;
                snapshot = s_trustedCompanies.Values.ToList();
            }
            PriviRen.RC.Config.HardenedConfig.Save(TrustedCompaniesFile, snapshot, s => Log(s));
            Log($"[CONSENT] '{companyId}' removed from trusted list (revoked)."); PushTrustListToTray();
        }

        internal static void AddBlockedCompany(string companyId, string name)
        {
            if (string.IsNullOrEmpty(companyId)) return;
            EnsureCompaniesLoaded();
            List<CompanyRecord> trustedSnap = null, blockedSnap = null;
            lock (s_companyLock)
            {
                // Blocking implies NOT trusted.
                if (s_trustedCompanies.Remove(companyId)) trustedSnap = s_trustedCompanies.Values.ToList();
                if (!s_blockedCompanies.ContainsKey(companyId))
                {
                    s_blockedCompanies[companyId] = new CompanyRecord { Id = companyId, Name = name ?? "", AddedUtc = DateTime.UtcNow.ToString("o") };
                    blockedSnap = s_blockedCompanies.Values.ToList();
                }
            }
            if (trustedSnap != null) PriviRen.RC.Config.HardenedConfig.Save(TrustedCompaniesFile, trustedSnap, s => Log(s));
            if (blockedSnap != null)
            {
                PriviRen.RC.Config.HardenedConfig.Save(BlockedCompaniesFile, blockedSnap, s => Log(s));
                Log($"[CONSENT] '{companyId}' added to BLOCK list (emergency block).");
            }
            PushTrustListToTray();
        }

        internal static void RemoveBlockedCompany(string companyId)
        {
            if (string.IsNullOrEmpty(companyId)) return;
            EnsureCompaniesLoaded();
            List<CompanyRecord> snapshot;
            lock (s_companyLock)
            {
                if (!s_blockedCompanies.Remove(companyId)) return;
                snapshot = s_blockedCompanies.Values.ToList();
            }
            PriviRen.RC.Config.HardenedConfig.Save(BlockedCompaniesFile, snapshot, s => Log(s));
            Log($"[CONSENT] '{companyId}' removed from BLOCK list (unblocked)."); PushTrustListToTray();
        }

        /// <summary>Re-bind BOTH lists from an old id to its corrected id, carrying who/when — one save
        /// per list. Returns "" when the old id is on neither list.</summary>
        internal static string RenameTrustedCompany(string from, string to, string name)
        {
            if (string.IsNullOrEmpty(from)) return "";
            EnsureCompaniesLoaded();
            string moved; List<CompanyRecord> trustedSnap = null, blockedSnap = null; CompanyRecord carried = null;
            lock (s_companyLock)
            {
                moved = TrustRename.Apply(s_trustedCompanies, s_blockedCompanies, from, to, name);
                if (moved.Length == 0) return "";
                trustedSnap = s_trustedCompanies.Values.ToList();
                blockedSnap = moved.Contains("blocked") ? s_blockedCompanies.Values.ToList() : null;
                _ = s_blockedCompanies.TryGetValue(to, out carried) || s_trustedCompanies.TryGetValue(to, out carried);
            }
            PriviRen.RC.Config.HardenedConfig.Save(TrustedCompaniesFile, trustedSnap, s => Log(s));
            if (blockedSnap != null) PriviRen.RC.Config.HardenedConfig.Save(BlockedCompaniesFile, blockedSnap, s => Log(s));
            var since = carried != null && carried.AddedUtc.Length >= 10 ? carried.AddedUtc[..10] : "?";
            Log($"[CONSENT] Trust moved from the old shared id '{from}' to '{to}' " + $"(\"{carried?.Name}\", {moved} since {since}) — told by the broker on a connect request. Once per machine.");
            PushTrustListToTray(); return moved;
        }

        /// <summary>Push broker link state to the tray (DDC-BROKER/1) — UP/DOWN + the last-contact time
        /// (ms epoch, 0 = never), computed at the moment of the push.</summary>
        static void PushBrokerStateToTray()
        {
            var live = DDMMSConnection.IsConnected;
            var ticks = DDMMSConnection.LastSeenTicks;
            long lastSeenMs = 0;
            if (ticks > 0)
            {
                var ago = MonoClock.Ticks - ticks; if (ago < 0) ago = 0;
                lastSeenMs = new DateTimeOffset(DateTime.UtcNow.AddTicks(-ago)).ToUnixTimeMilliseconds();
            }
            SendDducCommand($"DDC-BROKER/1\nUP: {(live ? "1" : "0")}\nLASTSEEN: {lastSeenMs}\n\n");
        }

        /// <summary>The primary screen's scaling in percent. DPI awareness is per thread, so it is
        /// always restored.</summary>
        static void DetectPrimaryScalingPct()
        {
            var dpiCtx = System.IntPtr.Zero;
            try
            {
                dpiCtx = ThreadDpi.EnterPerMonitorV2();
                var mon = MonitorFromWindow(System.IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY);
                if (mon != System.IntPtr.Zero && GetDpiForMonitor(mon, MDT_EFFECTIVE_DPI, out uint dx, out _) == 0)
                {
                    _screenDpiPct = (int)Math.Round(dx * 100.0 / 96.0); // 120 dpi => 125
                }
            }
            catch (Exception ex) { Log("[INFO] DPI detect failed: " + ex.Message); }
            finally { ThreadDpi.Restore(dpiCtx); }
        }
        /// <summary>Per-monitor scaling for a captured rect — the monitor nearest the rect's centre.</summary>
        static void DetectScalingPctForRect(System.Drawing.Rectangle rect)
        {
            var dpiCtx = System.IntPtr.Zero;
            try
            {
                dpiCtx = ThreadDpi.EnterPerMonitorV2();
                var pt = new POINT { X = rect.Left + rect.Width / 2, Y = rect.Top + rect.Height / 2 };
                var mon = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
                if (mon != System.IntPtr.Zero && GetDpiForMonitor(mon, MDT_EFFECTIVE_DPI, out uint dx, out _) == 0)
                    _screenDpiPct = (int)Math.Round(dx * 100.0 / 96.0);
            }
            catch (Exception ex) { Log("[INFO] DPI detect (rect) failed: " + ex.Message); }
            finally { ThreadDpi.Restore(dpiCtx); }
        }
    }
}
