namespace PriviRen.RC.Shared;

/// <summary>
/// How many build folders of each worth a prune keeps, newest first. The running build and the
/// rollback target are kept whatever the budgets say (the target counts against
/// <see cref="Working"/>); builds still in flight are never pruned.
/// </summary>
internal sealed class RetentionPolicy
{
	/// <summary>Known-good builds kept, the rollback target among them.</summary>
	public int Working { get; init; }
	/// <summary>Failed builds kept as evidence.</summary>
	public int Bad { get; init; }
	/// <summary>Folders the history does not know, kept for hands-on recovery.</summary>
	public int Orphan { get; init; }

	/// <summary>The budgets a prune uses when given none: two known-good copies, and one each of
	/// the failed and the unknown as evidence.</summary>
	public static RetentionPolicy Default { get; } = new RetentionPolicy { Working = 2, Bad = 1, Orphan = 1 };
}

/// <summary>What a prune does with one build folder, and why.</summary>
internal sealed class PruneDecision
{
	/// <summary>The build folder's commit.</summary>
	public string Commit { get; set; } = "";
	/// <summary>running, working, orphan, bad or partial.</summary>
	public string Class { get; set; } = "";
	/// <summary>Why it is kept or deleted, for the log.</summary>
	public string Reason { get; set; } = "";
	/// <summary>True when the folder may be deleted.</summary>
	public bool Delete { get; set; }
}
