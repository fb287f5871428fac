namespace PriviRen.RC.Transfer;

using System;
using System.Globalization;

/// <summary>
/// Control commands for running transfer jobs — cancel, pause, resume and pause-all — carried as one line:
/// <c>RC_XFER_CTRL|VERB|jobId|reason</c>.
/// </summary>
internal static class XferControl
{
    /// <summary>
    /// One line, three fields after the prefix: a verb from a closed set, a whole job number, and the rest
    /// as display text.
    ///
    /// Deliberately **not** JSON. A `|` cannot occur inside a verb or a job number, so the first two `|`s
    /// are unambiguous and everything after them is the reason.
    /// </summary>
    public const string Prefix = "RC_XFER_CTRL|";

    /// <summary>
    /// Builds a control line. In the reason, `|` becomes `/`, line breaks become spaces, and it is cut to
    /// 200 characters.
    /// </summary>
    public static string Format(XferVerb verb, int jobId, string? reason = null)
    {
        // Replacing line breaks keeps the command on one line. Replacing `|` keeps the reason from
        // looking like further fields.
        var safe = (reason ?? "").Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ');
        if (safe.Length > 200) safe = safe.Substring(0, 200);
        // The invariant culture keeps group separators and local digits out of the job number, so
        // TryParse reads it back.
        return Prefix + Name(verb) + "|" + jobId.ToString(CultureInfo.InvariantCulture) + "|" + safe;
    }

    /// <summary>
    /// Parses a control line. Fails on a missing prefix, an unknown verb, or a job number that is not a
    /// non-negative integer.
    /// </summary>
    public static bool TryParse(string? cmd, out XferCommand parsed)
    {
        parsed = default;
        if (string.IsNullOrEmpty(cmd)) return false;
        // The prefix is matched ordinally and with case, so a lower-case prefix is rejected.
        if (!cmd.StartsWith(Prefix, System.StringComparison.Ordinal)) return false;

        // The remainder after the prefix: verb, job number, reason.
        var rest = cmd.Substring(Prefix.Length);
        // For "RC_XFER_CTRL|PAUSE|7" there are two parts and the reason is empty.
        var parts = rest.Split('|');
        if (parts.Length < 2) return false;
        if (!TryVerb(parts[0], out var verb)) return false;
        // NumberStyles.Integer accepts surrounding whitespace and a sign, so " +7" parses. A
        // negative number is rejected below.
        if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var jobId)) return false;
        if (jobId < 0) return false;

        // A reason with its own `|`s is not an error: everything after the job number is rejoined as the reason.
        var reason = parts.Length > 2 ? string.Join("|", parts, 2, parts.Length - 2) : "";
        parsed = new XferCommand(verb, jobId, reason);
        return true;
    }

    // ===== The words =================================================================================

    /// <summary>The word on the wire for each verb.</summary>
    internal static string Name(XferVerb v) => v switch
    {
        XferVerb.Cancel => "CANCEL",
        XferVerb.Pause => "PAUSE",
        XferVerb.Resume => "RESUME",
        XferVerb.PauseAll => "PAUSEALL",
        _ => "?"
    };

    private static bool TryVerb(string s, out XferVerb v)
    {
        // A switch on a string matches ordinally and with case, so "pause" fails. The "?" that
        // Name returns for an unknown verb never parses back.
        switch (s)
        {
            case "CANCEL": v = XferVerb.Cancel; return true;
            case "PAUSE": v = XferVerb.Pause; return true;
            case "RESUME": v = XferVerb.Resume; return true;
            case "PAUSEALL": v = XferVerb.PauseAll; return true;
            default: v = default; return false;
        }
    }
}
