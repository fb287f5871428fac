namespace PriviRen.RC.Shared;

/// <summary>One file listed in a published release manifest.</summary>
internal sealed class ReleaseManifestFile
{
	public string Path { get; set; } = "";
	public string Sha256 { get; set; } = "";
	public long Size { get; set; }
}

/// <summary>The published release manifest.</summary>
internal sealed class ReleaseManifest
{
	public int Schema { get; set; }
	public string Version { get; set; } = "";
	public string Commit { get; set; } = "";
	public string ProductVersion { get; set; } = "";
	public string Channel { get; set; } = "";
	public DateTime IssuedUtc { get; set; }
	public long Sequence { get; set; }
	public bool Emergency { get; set; }
	public string EmergencyReason { get; set; } = "";
	public bool NoSelfRollback { get; set; }
	public string NoSelfRollbackReason { get; set; } = "";

	public string FolderName => Version + "+" + Commit;

	public List<ReleaseManifestFile> Files { get; set; } = new();
}
