using System.Security.Cryptography;
using static PriviRen.RC.Crypto.PeerAuth;

namespace DorriDor;

/// <summary>
/// Stable per-machine DDC peer-auth identity (ECDSA P-256) persisted in the Windows CNG **machine** key store
/// (<c>MS_KEY_STORAGE_PROVIDER</c>, <see cref="CngKeyCreationOptions.MachineKey"/>). The key is not exportable
/// and is re-used across every dial / session / agent restart, so the peer's pin on this machine stays valid.
///
/// The cached <see cref="Identity"/> carries the exact `SigningKey` we sign with AND its `PubSpki`. These MUST be a
/// matched pair — signing with a key whose SPKI we then publish would make peers reject every handshake as
/// "key mismatch".
///
/// OS-IDENTITY CHANGE DETECTION: the Windows MachineGuid (`HKLM\SOFTWARE\Microsoft\Cryptography`) is minted once
/// per OS installation. We persist a SHA-256 OF it (never the raw GUID) in a DDC-owned HKLM key and compare on
/// load: present-and-different whilst the key exists ⇒ the key is removed and a new one generated, with a
/// DISTINCT log line so the operator can correlate. A missing marker is NEVER treated as "changed" — the current
/// marker is stamped and the existing identity kept. Any failure to read or write the marker degrades to keeping
/// the key — detection can never block dialling.
/// </summary>
internal static class MachineIdentityStore
{
    private const string KeyName = "PriviRen.RC.MachineIdentity"; // our own CNG key name in the machine store
    private const string DriftKeyPath = @"SOFTWARE\PriviRen\RC\MachineIdentity"; // DDC-owned
    private const string DriftValueName = "OsMarker";                          // base64(SHA-256(MachineGuid)) — never the raw GUID
    private static Identity? s_cached;

    // NTE_EXISTS: CngKey.Create throws this when OUR name is already taken in the machine store.
    private const int NteExists = unchecked((int)0x8009000F);
    // File-name prefix of this key's files in the machine key folder; used to sweep stranded key files.
    private const string KeyFilePrefix = "8f9d3fae6be3d585d06231d46d4dfa5e";
    private static readonly string MachineKeyFolder = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Microsoft", "Crypto", "Keys");

    public static Identity LoadOrCreate(Action<string> log)
    {
        if (s_cached != null) return s_cached;

        // Same OS identity ⇒ trust the persisted key. When the OS identity changed, the persisted key is removed
        // and we fall through to the normal create path with a DISTINCT log line for correlation.
        bool exists = CngKey.Exists(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
        if (exists && OsIdentityChanged(log))
        {
            try
            {
                using var stale = CngKey.Open(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
                stale.Delete();
                exists = false;
                log("[PEERAUTH] ⚠ OS identity changed (MachineGuid differs from the one this key was minted under) — " +
                    "the previous machine identity has been DELETED and a new one will be generated. Operators who " +
                    "pinned the old key must Reset security pin on this machine's tile.");
            }
            catch (Exception ex)
            {
                log($"[PEERAUTH] ⚠ OS identity changed but the old key could not be removed ({ex.GetType().Name}: {ex.Message}) — " +
                    "continuing with the EXISTING identity.");
                // fall through: load it. The peer side will surface the mismatch to the operator.
            }
        }

        CngKey cng;
        if (exists)
        {
            cng = CngKey.Open(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
        }
        else
        {
            var parameters = new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                // Non-exportable (private material never leaves CNG). The bytes peers need are the SPKI
                // SubjectPublicKeyInfo, captured via ExportSubjectPublicKeyInfo below.
                ExportPolicy = CngExportPolicies.None,
            };
            // NTE_EXISTS self-heal: an orphaned key file can keep the name taken; sweep this machine's stranded
            // key files, then create fresh.
            try
            {
                cng = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, parameters);
            }
            catch (CryptographicException ex) when (ex.HResult == NteExists
                && StrandedKeyFiles.Remove(MachineKeyFolder, KeyFilePrefix, CurrentMachineGuid(), log) > 0)
            {
                cng = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, parameters);
            }
            log("[PEERAUTH] generated a new DDC machine identity key (CNG machine store, non-exportable).");
        }

        WriteOsMarker(log);
        var ecdsa = new ECDsaCng(cng);
        s_cached = new Identity
        {
            SigningKey = ecdsa,
            PubSpki = ecdsa.ExportSubjectPublicKeyInfo(),
        };
        return s_cached;
    }

    // ── OS-identity change detection ────────────────────────────────────────────────────────────────────────
    /// <summary>Current Windows MachineGuid, trimmed; empty when unreadable.</summary>
    private static string CurrentMachineGuid()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return (k?.GetValue("MachineGuid") as string)?.Trim() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>SHA-256 (base64) of the trimmed MachineGuid, or "" when unreadable. The raw GUID must never land
    /// in the persisted marker.</summary>
    private static string CurrentOsMarker()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = (k?.GetValue("MachineGuid") as string)?.Trim();
            if (string.IsNullOrWhiteSpace(guid)) return "";
            return Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(guid)));
        }
        catch { return ""; }
    }

    /// <summary>True only when a PREVIOUSLY RECORDED marker exists and differs from the current one — i.e. the OS
    /// identity demonstrably changed. Missing/unreadable marker ⇒ false, and any exception ⇒ false.</summary>
    private static bool OsIdentityChanged(Action<string> log)
    {
        try
        {
            var marker = CurrentOsMarker();
            if (marker.Length == 0) return false; // can't compute a marker ⇒ no signal either way
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DriftKeyPath);
            var stored = k?.GetValue(DriftValueName) as string;
            if (stored == null || string.IsNullOrWhiteSpace(stored))
            {
                // No recorded marker: the existing identity stays.
                log($"[PEERAUTH] No OS-identity marker recorded yet — stamping the current one and keeping the existing " +
                    "machine identity (upgrade path; NOT treated as a change).");
                return false;
            }
            return !CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(stored), Convert.FromBase64String(marker));
        }
        catch (Exception ex)
        {
            log($"[PEERAUTH] OS-identity drift check skipped ({ex.GetType().Name}) — keeping the existing identity.");
            return false;
        }
    }

    /// <summary>Records the current OS-identity marker (HKLM, DDC-owned key). Redundant stamp attempts are
    /// skipped. Any write failure is logged and swallowed.</summary>
    private static void WriteOsMarker(Action<string> log)
    {
        try
        {
            var marker = CurrentOsMarker();
            if (marker.Length == 0) return;
            using var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DriftKeyPath, writable: true);
            if (k == null) return;
            if ((k.GetValue(DriftValueName) as string) == marker) return;
            k.SetValue(DriftValueName, marker, Microsoft.Win32.RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            log($"[PEERAUTH] Could not record the OS-identity marker ({ex.GetType().Name}: {ex.Message}) — " +
                "drift detection stays off until it can be written.");
        }
    }
}
