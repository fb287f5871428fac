namespace PriviRen.RC;

/// <summary>
/// Path checks for everything a peer names: a folder to list, a folder to create, a file to
/// write. A peer's path is only used once it is rooted, normalised and inside the root it was
/// meant for.
/// </summary>
internal static class PathSafety
{
    private static readonly StringComparison s_cmp =
        Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>True when <paramref name="candidate"/>, once normalised, is
    /// <paramref name="root"/> itself or lies beneath it.</summary>
    public static bool IsInside(string root, string candidate)
    {
        string? r = NormalizeRooted(root);
        string? c = NormalizeRooted(candidate);
        if (r is null || c is null) return false;
        if (string.Equals(r, c, s_cmp)) return true;
        string prefix = r.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? r : r + Path.DirectorySeparatorChar;
        return c.StartsWith(prefix, s_cmp);
    }

    /// <summary>The full, normalised form of a rooted path without a trailing separator
    /// (a drive or file-system root keeps its own), or null for an empty, relative or malformed
    /// path.</summary>
    public static string? NormalizeRooted(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            if (path!.IndexOf('\0') >= 0 || !Path.IsPathRooted(path)) return null;
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full) ?? "";
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length < root.Length ? root : trimmed;
        }
        catch (Exception) { return null; }
    }

    /// <summary>True when <paramref name="name"/> can be one folder or file name: not empty,
    /// not "." or "..", no separator or invalid character, no trailing dot or space, not a
    /// reserved device name. <paramref name="why"/> says what is wrong.</summary>
    public static bool IsSafeLeafName(string? name, out string why)
    {
        why = "";
        if (string.IsNullOrWhiteSpace(name)) { why = "it is empty"; return false; }
        if (name == "." || name == "..") { why = "it names a folder above"; return false; }
        if (name!.Length > 255) { why = "it is longer than 255 characters"; return false; }
        foreach (char ch in name)
        {
            if (ch == '/' || ch == '\\' || ch == ':') { why = "it contains '" + ch + "'"; return false; }
            if (ch < 32 || Array.IndexOf(s_invalid, ch) >= 0) { why = "it contains a character names can't hold"; return false; }
        }
        if (name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal))
        { why = "it ends with a dot or a space"; return false; }
        string stem = name.Split('.')[0].Trim().ToUpperInvariant();
        if (Array.IndexOf(s_reserved, stem) >= 0) { why = stem + " is a reserved device name"; return false; }
        return true;
    }

    private static readonly char[] s_invalid = { '<', '>', '"', '|', '?', '*' };

    private static readonly string[] s_reserved =
    {
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };
}
