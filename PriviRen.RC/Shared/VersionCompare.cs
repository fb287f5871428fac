namespace PriviRen.RC.Shared;

/// <summary>What the installed modules say they are, read from the installed-version bundle.</summary>
internal sealed class ModuleVersions
{
	/// <summary>The commit every module reports, or "" when one reports none or they disagree.</summary>
	public string CommonCommit { get; init; } = "";
	/// <summary>The oldest module's version text (without its commit), or "" when none reports one.</summary>
	public string OldestText { get; init; } = "";
}

/// <summary>Reading the installed-version bundle.</summary>
internal static class VersionCompare
{
	/// <summary>
	/// Parse the installed-version bundle: one <c>module=version</c> entry per installed module
	/// (<see cref="RcModules.Reported"/>), separated by ';', where a version is the informational
	/// version the build stamped, <c>1.4.2+&lt;commit&gt;</c>. For example
	/// <c>DDService=1.4.2+3f2c1ab;IXRORIORemoteAgent=1.4.2+3f2c1ab;DDUpdate=1.4.1+0a1b2c3</c>.
	/// Entries without a version are left out; anything unreadable yields empty answers.
	/// </summary>
	public static ModuleVersions ParseBundle(string bundle)
	{
		string common = "";
		bool agree = true;
		string oldestText = "";
		Version? oldest = null;
		int modules = 0;
		foreach(string entry in (bundle ?? "").Split(';'))
		{
			int eq = entry.IndexOf('=');
			if(eq <= 0)
				continue;
			string stamp = entry.Substring(eq + 1).Trim();
			if(stamp.Length == 0)
				continue;
			modules++;
			int plus = stamp.IndexOf('+');
			string text = (plus >= 0 ? stamp.Substring(0, plus) : stamp).Trim();
			string commit = plus >= 0 ? stamp.Substring(plus + 1).Trim() : "";

			if(!ReleaseCapsule.IsCommit(commit))
				agree = false; // a module that names no commit leaves the build unproven
			else if(common.Length == 0)
				common = commit;
			else if(!string.Equals(common, commit, StringComparison.OrdinalIgnoreCase))
				agree = false;

			Version? v = Numeric(text);
			if(text.Length > 0 && (oldestText.Length == 0 || (v != null && (oldest == null || v < oldest))))
			{
				oldestText = text;
				oldest = v;
			}
		}
		return new ModuleVersions { CommonCommit = agree && modules > 0 ? common : "", OldestText = oldestText };
	}

	// "1.4.2-beta" → 1.4.2; null when the text does not start with a number.
	static Version? Numeric(string text)
	{
		int dash = text.IndexOf('-');
		string core = dash >= 0 ? text.Substring(0, dash) : text;
		if(core.IndexOf('.') < 0)
			core += ".0";
		return Version.TryParse(core, out Version? v) ? v : null;
	}
}
