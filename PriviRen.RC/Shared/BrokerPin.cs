using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PriviRen.RC.Shared;

/// <summary>
/// The broker's server-cert PIN, baked in — the only trust anchor a DDC↔broker channel
/// accepts. <see cref="BrokerPinMatch.Spare"/> is accepted and reported as such; any other
/// key is a refused connection.
/// </summary>
public static class BrokerPin
{
    private const string CurrentPin = "As6GYofPNkWeEdya2BFFjhDNBAJfnw63v17ENzZTj0s=";
    private const string SparePin = "uIlVH1LprjFbW4acQnfN75NmPOCHWDflHTJpHSLDkKM=";

    /// <summary>
    /// The pin is the base64 SHA-256 of the SubjectPublicKeyInfo, so it follows the key and not the
    /// certificate. A certificate reissued on the same key keeps its pin.
    /// </summary>
    public static string Of(X509Certificate2 cert)
        => Convert.ToBase64String(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Which, if either, of the two baked pins matches. Separate from
    /// <see cref="Check"/> so the decision is testable without building a certificate.
    /// </summary>
    public static BrokerPinMatch Match(string pin) => MatchAgainst(pin, CurrentPin, SparePin);

    internal static BrokerPinMatch MatchAgainst(string pin, string current, string spare)
    {
        // A null or empty presented pin is refused here, before Same turns it into bytes.
        if (string.IsNullOrEmpty(pin)) return BrokerPinMatch.None;
        // Current is tested first, so a pin matching both baked values reports Current.
        if (Same(pin, current)) return BrokerPinMatch.Current;
        if (Same(pin, spare))   return BrokerPinMatch.Spare;
        return BrokerPinMatch.None;
    }

    /// <summary>
    /// FixedTimeEquals returns false on a length mismatch. Otherwise its time does not depend on
    /// where the bytes differ.
    /// </summary>
    private static bool Same(string pin, string baked) =>
        // An empty baked value must NEVER match — it would approve anything.
        !string.IsNullOrEmpty(baked) &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(pin), Encoding.ASCII.GetBytes(baked));

    /// <summary>
    /// This is 0 until the first spare acceptance. The exchange makes the warning print once per
    /// process, even when handshakes run concurrently.
    /// </summary>
    private static int s_spareSaid;

    /// <summary>
    /// TLS pin check shared by both DDC transports. The broker's serving key must
    /// hash to a pin built into this program, or the connection is refused.
    /// Prefix DDMMS: / DDMMR:. The spare key is accepted — loudly, once.
    /// </summary>
    public static bool Check(X509Certificate cert, string tag, Action<string> log)
    {
        // Refused only when both are empty. A single empty pin is harmless because Same never
        // matches an empty baked value.
        if (string.IsNullOrEmpty(CurrentPin) && string.IsNullOrEmpty(SparePin))
        {
            log($"{tag} No broker pin is built into this program — refusing (never ship empty).");
            return false;
        }

        // A null certificate, or one that is not an X509Certificate2, is refused.
        if (cert is not X509Certificate2 cert2)
        {
            log($"{tag} TLS: no server certificate — refusing.");
            return false;
        }

        // Any failure while hashing or matching ends as a refusal, never an exception out of the
        // validation callback.
        try
        {
            var pin = Of(cert2);
            switch (Match(pin))
            {
                case BrokerPinMatch.Current:
                    return true;
                case BrokerPinMatch.Spare:
                    if (Interlocked.Exchange(ref s_spareSaid, 1) == 0)
                        log($"{tag} The broker is using the SPARE key (pin {pin}) — the emergency replacement built into this program. Accepted. (Said once per run.)");
                    return true;
                default:
                    log($"{tag} TLS PIN MISMATCH — broker key {pin} matches neither pin built into " +
                        $"this program (current {CurrentPin}, spare {Shown(SparePin)}). Refusing connection.");
                    return false;
            }
        }
        catch (Exception ex)
        {
            log($"{tag} TLS pin check error: {ex.Message} — refusing.");
            return false;
        }
    }

    /// <summary>
    /// How a presented broker key is worth reporting.
    /// </summary>
    public static string Verdict(string pin) => Match(pin) switch
    {
        BrokerPinMatch.Current => "the CURRENT pin built into the programs",
        BrokerPinMatch.Spare   => "the SPARE pin built into the programs — the emergency key is in use",
        _ => "⚠ NEITHER pin built into the programs from this commit — customer machines " +
             "and consoles carrying them will REFUSE this broker",
    };

    private static string Shown(string pin) => pin.Length > 0 ? pin : "(none)";
}
