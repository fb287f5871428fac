namespace PriviRen.RC;

/// <summary>
/// RC_CAPS: the viewer's capability declaration to the service. Old viewers emit nothing, and
/// silence is treated as the legacy channel set, so every read degrades to <see cref="Legacy"/>.
/// </summary>
internal sealed class SessionCaps
{
    public const int ProtocolLegacy = 1;

    /// <summary>The live protocol revision.</summary>
    public const int ProtocolCurrent = 3;

    /// <summary>Pointer-sized vd/audio handles negotiated on the control socket.</summary>
    public const int ProtocolPointer = 3;

    /// <summary>Channels supported on the DDR path.</summary>
    public static readonly string[] DdrSupported =
        { Channel.Screen, Channel.Audio, Channel.File, Channel.Clipboard, Channel.Chat };

    internal static class Channel
    {
        public const string Screen = "screen";
        public const string Audio = "audio";
        public const string File = "file";
        public const string Clipboard = "clipboard";
        public const string Chat = "chat";
    }

    /// <summary>No declaration heard: every channel.</summary>
    public static SessionCaps Legacy { get; } = new(ProtocolLegacy, null, declared: false);

    public int Protocol { get; }
    public bool Declared { get; }

    /// <summary>Application-layer mux declared (MUX=1).</summary>
    public bool Mux { get; }

    /// <summary>The viewer's punch answer: a public IPv4 endpoint, or "" when none was declared.
    /// Invalid tokens are ignored.</summary>
    public string PunchEndpoint { get; }

    /// <summary>
    /// Null means nothing was declared and every channel is allowed. It is never empty, since
    /// TryParse stores only a non-empty set.
    /// </summary>
    private readonly HashSet<string>? _channels;

    private SessionCaps(int protocol, HashSet<string>? channels, bool declared, bool mux = false, string punch = "")
    {
        Protocol = protocol;
        _channels = channels;
        Declared = declared;
        Mux = mux;
        PunchEndpoint = punch;
    }

    /// <summary>Legacy viewers declared nothing, and nothing they emit may lose a feature they relied on.</summary>
    public bool Wants(string channel) => _channels == null || _channels.Contains(channel);

    /// <summary>Lower-case channel tokens sent in CH=, or null when none were declared.</summary>
    public IReadOnlyCollection<string>? DeclaredChannels => _channels;

    /// <summary>
    /// The grammar, in one place: "RC_CAPS|P=&lt;protocol&gt;|CH=screen,audio,file,clipboard,chat",
    /// optionally followed by "|MUX=1" and "|PUNCH=&lt;ip:port&gt;".
    /// </summary>
    public static string Format(int protocol, IEnumerable<string> channels, bool mux = false,
                                string? punch = null)
    {
        // A null sequence yields an empty CH=. Example: "Screen" and " screen" collapse into one
        // "screen".
        var list = (channels ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal) // set, not sequence: a duplicate contributes nothing
            .ToArray();
        // The PUNCH token is omitted outright when no valid endpoint is given.
        return $"RC_CAPS|P={protocol}|CH={string.Join(",", list)}"
            + (mux ? "|MUX=1" : "")
            + (PunchEndpoints.IsValid(punch) ? "|PUNCH=" + punch : "");
    }

    /// <summary>
    /// Parse "RC_CAPS|tok=val|...". True only for an RC_CAPS command: unknown tokens and an
    /// absent CH= token (declared nothing) are skipped, so neither is an error and P alone leaves
    /// every channel allowed. Protocol missing or &lt;1 falls back to <see cref="ProtocolLegacy"/>.
    /// </summary>
    public static bool TryParse(string? command, out SessionCaps caps)
    {
        // This is set first so every false return leaves the caller with the legacy set.
        caps = Legacy;
        if (string.IsNullOrEmpty(command)) return false;
        if (!command.StartsWith("RC_CAPS|", StringComparison.Ordinal)) return false;

        int protocol = ProtocolLegacy;
        HashSet<string>? channels = null;
        bool mux = false;
        string punch = "";
        var parts = command.Split('|');
        // Index 0 is the "RC_CAPS" prefix itself.
        for (int i = 1; i < parts.Length; i++)
        {
            var kv = parts[i];
            int eq = kv.IndexOf('=');
            // Tokens with no '=' or an empty key are skipped.
            if (eq <= 0) continue;
            var key = kv[..eq].Trim();
            var val = kv[(eq + 1)..].Trim();
            if (key.Equals("P", StringComparison.OrdinalIgnoreCase))
            {
                // A bad or sub-legacy value leaves protocol as it was, which may come from an
                // earlier P= token. A later valid P= wins.
                if (int.TryParse(val, out var p) && p >= ProtocolLegacy)
                    protocol = p;
            }
            else if (key.Equals("CH", StringComparison.OrdinalIgnoreCase))
            {
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var raw in val.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Lower-casing lets Wants, which compares ordinally, match the lower-case
                    // Channel constants. Example: "CH= Screen ,audio,," gives {screen, audio}.
                    var c = raw.Trim().ToLowerInvariant();
                    if (c.Length > 0) set.Add(c);
                }
                // A CH= with no usable entries keeps the previous value, which stays null (all
                // channels) unless an earlier CH= set one.
                if (set.Count > 0) channels = set;
            }
            else if (key.Equals("MUX", StringComparison.OrdinalIgnoreCase))
            {
                // Any other value, such as "true", leaves MUX off.
                mux = val == "1"; // exact "1" only
            }
            else if (key.Equals("PUNCH", StringComparison.OrdinalIgnoreCase) &&
                     PunchEndpoints.IsValid(val))
            {
                punch = val;
            }
        }
        // Declared is true even for a bare "RC_CAPS|", which still allows every channel.
        caps = new SessionCaps(protocol, channels, declared: true, mux: mux, punch: punch);
        return true;
    }

    /// <summary>
    /// Sorting is needed because HashSet order is not defined, so equal sets describe the same way.
    /// </summary>
    public string Describe() => $"P={Protocol} CH={(_channels == null
        ? "all (undeclared)"
        : string.Join(",", _channels.OrderBy(c => c, StringComparer.Ordinal)))}"
        + (Mux ? " MUX=1" : "")
        + (PunchEndpoint.Length > 0 ? " PUNCH=" + PunchEndpoint : "");
}
