namespace PriviRen.RC
{
	/// <summary>
	/// Upload result for the log bundle.
	/// </summary>
	public sealed class LogUploadResult
	{
		public bool Ok { get; init; }
		/// <summary>
		/// Strings default to empty, not null, so callers check for an empty ticket until one is
		/// assigned.
		/// </summary>
		public string Ticket { get; init; } = "";
		public string TicketUrl { get; init; } = "";
		public string Message { get; init; } = "";
	}

	/// <summary>
	/// Progress emitted while the log upload is in flight: a stage with
	/// free-form text, and the ticket and its URL once assigned.
	/// </summary>
	public sealed class LogUploadProgress
	{
		public string Stage { get; init; } = "";
		public string Text { get; init; } = "";
		public string Ticket { get; init; } = "";
		public string TicketUrl { get; init; } = "";
	}
}
