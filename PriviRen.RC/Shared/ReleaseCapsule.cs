namespace PriviRen.RC.Shared;

/// <summary>
/// The rules a release's own names must keep before any of them touches the disk: the commit
/// that names its build folder, and the file paths its manifest lists.
/// </summary>
internal static class ReleaseCapsule
{
	/// <summary>True when <paramref name="commit"/> is a commit id: 7 to 64 hexadecimal digits
	/// (a short or full SHA-1 or SHA-256).</summary>
	public static bool IsCommit(string? commit)
	{
		if(commit == null || commit.Length < 7 || commit.Length > 64)
			return false;
		foreach(char c in commit)
			if(!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
				return false;
		return true;
	}

	/// <summary>
	/// The manifest path <paramref name="manifestPath"/> as a path relative to the install root
	/// or a build folder, with this system's separators; null when it is empty, rooted, climbs out
	/// ("..") or has a part that cannot be a plain file or folder name.
	/// </summary>
	public static string? SafeRelative(string manifestPath)
	{
		if(string.IsNullOrWhiteSpace(manifestPath))
			return null;
		string[] parts = manifestPath.Split('/', '\\');
		foreach(string part in parts)
			if(!PathSafety.IsSafeLeafName(part, out _))
				return null; // also refuses "", ".", "..", "C:" and a leading separator
		return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
	}
}
