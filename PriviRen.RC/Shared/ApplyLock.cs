using System.Diagnostics;
using System.Globalization;

namespace PriviRen.RC.Shared;

/// <summary>
/// The updater's apply lock: <c>&lt;install root&gt;\apply.lock</c>, written by DDUpdate for as
/// long as it is swapping builds and removed when it is done. It holds <c>KEY: value</c> lines:
/// <c>PID</c>, the updater's process id, and <c>STARTED</c>, that process's start time (UTC,
/// ISO 8601), which tells the updater apart from a later process given the same id.
/// </summary>
internal static class ApplyLock
{
	/// <summary>The lock's file name in the install root.</summary>
	public const string FileName = "apply.lock";

	/// <summary>
	/// Who holds the apply lock under <paramref name="installRoot"/>: <see cref="ApplyOwner.None"/>
	/// (no apply in progress), <see cref="ApplyOwner.Alive"/> (the updater is applying now),
	/// <see cref="ApplyOwner.Dead"/> (the process that took it is gone: an apply was cut short) or
	/// <see cref="ApplyOwner.Unowned"/> (a lock that names no owner). <paramref name="detail"/>
	/// says which process, or why it cannot be told; never null.
	/// </summary>
	public static ApplyOwner Read(string installRoot, out string detail)
	{
		detail = "";
		string path = Path.Combine(installRoot ?? "", FileName);
		string[] lines;
		try
		{
			if(!File.Exists(path))
				return ApplyOwner.None;
			lines = File.ReadAllLines(path);
		}
		catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException)
		{
			if(!File.Exists(path))
				return ApplyOwner.None; // released while we looked
			detail = "the lock cannot be read (" + ex.Message + ")";
			return ApplyOwner.Unowned;
		}

		int pid = 0;
		DateTime? started = null;
		foreach(string line in lines)
		{
			int colon = line.IndexOf(':');
			if(colon <= 0)
				continue;
			string key = line.Substring(0, colon).Trim();
			string val = line.Substring(colon + 1).Trim();
			if(key.Equals("PID", StringComparison.OrdinalIgnoreCase))
				int.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out pid);
			else if(key.Equals("STARTED", StringComparison.OrdinalIgnoreCase)
			        && DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t))
				started = t;
		}
		if(pid <= 0)
		{
			detail = "the lock names no process";
			return ApplyOwner.Unowned;
		}

		try
		{
			using Process p = Process.GetProcessById(pid);
			if(p.HasExited)
			{
				detail = $"process {pid} has exited";
				return ApplyOwner.Dead;
			}
			if(started != null)
			{
				DateTime actual;
				try { actual = p.StartTime.ToUniversalTime(); }
				catch(Exception) { detail = $"process {pid}, start time unreadable"; return ApplyOwner.Alive; }
				if(Math.Abs((actual - started.Value).TotalSeconds) > 2)
				{
					detail = $"process {pid} is not the one that took the lock (it started {actual:yyyy-MM-dd HH:mm:ss}Z)";
					return ApplyOwner.Dead;
				}
			}
			detail = $"process {pid} ({p.ProcessName})";
			return ApplyOwner.Alive;
		}
		catch(ArgumentException)
		{
			detail = $"process {pid} is gone";
			return ApplyOwner.Dead;
		}
		catch(InvalidOperationException)
		{
			detail = $"process {pid} is gone";
			return ApplyOwner.Dead;
		}
	}
}
