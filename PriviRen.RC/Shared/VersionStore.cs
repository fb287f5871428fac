using System.Security.Cryptography;
using System.Text;

namespace PriviRen.RC.Shared;

/// <summary>
/// The version store: one folder per build, <c>&lt;install root&gt;\&lt;commit&gt;</c>. A build
/// folder is sealed once it has arrived whole and been verified: the seal lists every file with
/// its size and SHA-256, so any later change to the folder — a file altered, added or removed —
/// means it is no longer sealed, and no longer something to roll back to.
/// </summary>
internal static class VersionStore
{
	/// <summary>The seal file inside a build folder; it is not part of what it seals.</summary>
	public const string SealFile = ".seal";

	const string Header = "PRIVIREN-SEAL/1";

	/// <summary>True when <paramref name="buildDir"/> carries a seal and still holds exactly the
	/// files the seal lists, byte for byte.</summary>
	public static bool IsSealed(string buildDir)
	{
		try
		{
			string seal = Path.Combine(buildDir, SealFile);
			if(!File.Exists(seal))
				return false;
			string[] lines = File.ReadAllLines(seal, Encoding.UTF8);
			if(lines.Length < 2 || lines[0] != Header)
				return false;
			HashSet<string> onDisk = new HashSet<string>(Listing(buildDir).Select(f => f.rel), StringComparer.OrdinalIgnoreCase);
			int listed = 0;
			for(int i = 1; i < lines.Length; i++)
			{
				if(lines[i].Length == 0)
					continue;
				// <sha256> <size> <relative path>
				string[] parts = lines[i].Split(new[] { ' ' }, 3);
				if(parts.Length != 3 || !long.TryParse(parts[1], out long size))
					return false;
				if(!onDisk.Contains(parts[2]))
					return false; // removed since the seal
				string full = Path.Combine(buildDir, parts[2]);
				if(new FileInfo(full).Length != size || !string.Equals(Sha256(full), parts[0], StringComparison.OrdinalIgnoreCase))
					return false; // altered since the seal
				listed++;
			}
			return listed > 0 && listed == onDisk.Count; // nothing added since the seal
		}
		catch
		{
			return false; // a folder that cannot be read is not known to be whole
		}
	}

	/// <summary>Seal <paramref name="buildDir"/> as it is now. False, with <paramref name="why"/>,
	/// when it is missing, empty or cannot be read or written.</summary>
	public static bool Seal(string buildDir, out string why)
	{
		why = "";
		string tmp = Path.Combine(buildDir ?? "", SealFile + ".tmp");
		try
		{
			if(string.IsNullOrWhiteSpace(buildDir) || !Directory.Exists(buildDir))
			{
				why = "the build folder does not exist";
				return false;
			}
			StringBuilder sb = new StringBuilder(Header).Append('\n');
			int count = 0;
			foreach((string full, string rel) in Listing(buildDir!))
			{
				sb.Append(Sha256(full)).Append(' ').Append(new FileInfo(full).Length).Append(' ').Append(rel).Append('\n');
				count++;
			}
			if(count == 0)
			{
				why = "the build folder is empty";
				return false;
			}
			string seal = Path.Combine(buildDir, SealFile);
			File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
			if(File.Exists(seal))
				File.Delete(seal);
			File.Move(tmp, seal);
			return true;
		}
		catch(Exception ex)
		{
			why = ex.GetType().Name + ": " + ex.Message;
			try { File.Delete(tmp); } catch { }
			return false;
		}
	}

	// Every file of the build, with its path relative to the folder ('/'-separated), the seal excluded.
	static IEnumerable<(string full, string rel)> Listing(string buildDir)
	{
		string root = Path.GetFullPath(buildDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		foreach(string full in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
		{
			string rel = full.Substring(root.Length + 1).Replace('\\', '/');
			if(rel == SealFile || rel == SealFile + ".tmp")
				continue;
			yield return (full, rel);
		}
	}

	static string Sha256(string path)
	{
		using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		using SHA256 sha = SHA256.Create();
		return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
	}
}
