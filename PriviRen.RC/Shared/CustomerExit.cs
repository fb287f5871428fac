using PriviRen.RC.Wire;

namespace PriviRen.RC.Shared;

/// <summary>The answer to a customer's "Exit IXRORIO Remote": what happens, what the customer is
/// told when it does not, and the reason for the log.</summary>
internal sealed class ExitDecision
{
	/// <summary>The verdict.</summary>
	public ExitVerdict Verdict { get; init; }
	/// <summary>True when the agent stops now.</summary>
	public bool Go => Verdict == ExitVerdict.Go;
	/// <summary>What the tray shows when the agent does not stop; "" otherwise.</summary>
	public string CustomerText { get; init; } = "";
	/// <summary>Why, for the log.</summary>
	public string LogReason { get; init; } = "";
}

/// <summary>
/// The customer-exit rules, free of the facts' sources so they can be tested: an update being
/// applied is waited out (for at most <see cref="MaxUpdateWait"/>) and then refused; an exit that
/// would interrupt more than the customer was warned of is refused and asked again; anything
/// else goes.
/// </summary>
internal static class CustomerExit
{
	/// <summary>The longest an exit waits for the updater to let go of the apply lock.</summary>
	public static readonly TimeSpan MaxUpdateWait = TimeSpan.FromMinutes(2);

	/// <summary>The warning the tray showed before the customer confirmed, from the RC-EXIT
	/// argument (<c>session</c>, <c>transfer</c>, or its number); anything else is none.</summary>
	public static ExitWarning ParseWarning(string arg)
	{
		string a = (arg ?? "").Trim();
		return a.Length > 0 && Enum.TryParse(a, true, out ExitWarning w) && Enum.IsDefined(typeof(ExitWarning), w)
			? w : ExitWarning.None;
	}

	/// <summary>What the customer was told exiting would interrupt, in words for the log.</summary>
	public static string Describe(ExitWarning warned) => warned switch
	{
		ExitWarning.Session => "that the session would end",
		ExitWarning.Transfer => "that a file transfer would stop",
		_ => "that nothing would be interrupted",
	};

	/// <summary>
	/// Decide an exit from the live facts: whether the updater holds the apply lock, whether a
	/// session or a file transfer is running, what the customer was warned of, and whether the
	/// exit may still wait for an update (false once it has waited).
	/// </summary>
	public static ExitDecision Decide(bool applyAlive, bool sessionLive, bool xferLive, ExitWarning warned, bool mayWait)
	{
		if(applyAlive)
			return mayWait
				? new ExitDecision { Verdict = ExitVerdict.WaitForUpdate,
				                     LogReason = $"the updater holds the apply lock — waiting up to {MaxUpdateWait.TotalMinutes:0} min for it to finish" }
				: new ExitDecision { Verdict = ExitVerdict.RefuseUpdating,
				                     CustomerText = "IXRORIO Remote is installing an update and cannot be turned off until it finishes. Nothing was changed — please try Exit again in a few minutes.",
				                     LogReason = "the updater still holds the apply lock — an exit now would cut the update short" };

		// What exiting now would interrupt, the transfer covering the session it runs in.
		ExitWarning now = xferLive ? ExitWarning.Transfer : sessionLive ? ExitWarning.Session : ExitWarning.None;
		if(now > warned)
			return new ExitDecision
			{
				Verdict = ExitVerdict.RefuseAskAgain,
				CustomerText = (now == ExitWarning.Transfer
					? "A file transfer is running that exiting would stop."
					: "Someone is connected to this computer and exiting would end their session.")
					+ " Nothing was stopped — choose Exit again if you still want to turn IXRORIO Remote off.",
				LogReason = $"a {(now == ExitWarning.Transfer ? "file transfer" : "session")} is running, more than the customer was warned of — asking again",
			};

		return new ExitDecision
		{
			Verdict = ExitVerdict.Go,
			LogReason = now == ExitWarning.None ? "nothing is running that exiting would interrupt" : "the customer was told what exiting interrupts and confirmed",
		};
	}
}
