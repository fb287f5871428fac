namespace PriviRen.RC;

/// <summary>
/// Rules for showing and changing the temporary password while a remote-control session is live.
/// </summary>
internal static class TempCodeRules
{
    /// <summary>
    /// Shown in place of a temp password during a remote-control session. Always the same fuzzed
    /// string - the length would otherwise tell the live controller how hard the current code is.
    /// </summary>
    public const string HiddenText =
        "(fuzzed) — can't be seen during a remote-control session";

    public static string ForDisplay(string code, bool sessionLive) =>
        sessionLive ? HiddenText : code;

    /// <summary>
    /// Order for the charset ratchet: digits -> letters -> letters + symbols.
    /// </summary>
    public static int CharsetRank(string charset) => charset switch
    {
        "digits" => 0,
        "alnumsym" => 2,
        _ => 1, // alnum and anything unrecognised get the middle rank
    };

    /// <summary>
    /// Ratchet applied during a session: returns why a change is refused, or null when allowed.
    /// Switching the password on or off, shortening it or weakening its characters would let a
    /// controller walk the guard down one setting at a time.
    /// </summary>
    public static string? RefuseDuringSession(
        bool curEnabled, int curLength, string curCharset,
        bool newEnabled, int newLength, string newCharset)
    {
        // Checks run in order and only the first refusal is returned, so a toggle together with a
        // shorter length reports the toggle.
        if (newEnabled != curEnabled)
            return "The temp password can't be switched on or off during a remote-control session.";
        // Equal values pass, so resaving unchanged settings is allowed. Example: going from length
        // 8 to 6 is refused, while 8 to 10 is allowed.
        if (newLength < curLength)
            return "During a remote-control session the code can only get longer.";
        // An unrecognised charset ranks with alnum, so moving from it to digits is refused but
        // moving to alnum is allowed.
        if (CharsetRank(newCharset) < CharsetRank(curCharset))
            return "During a remote-control session the characters can only get harder.";
        return null;
    }
}
