namespace PriviRen.RC.Shared;

/// <summary>
/// Every service and payload component the project has ever shipped, by name, in one
/// place.
///
/// <para>The legacy names (<c>DD*</c>) are kept explicitly rather than dropped, because a
/// machine upgraded straight from an old install still has those components.</para>
/// </summary>
internal static class RcModules
{
	// -------- current installation -------
	public const string Service        = "DDService";
	public const string Client         = "IXRORIORemoteAgent";
	public const string UserCapture    = "IXRORIORemote";
	public const string Updater        = "DDUpdate";

	// -------- legacy installation -------
	public const string ClientLegacy      = "DorriDor";
	public const string UserCaptureLegacy = "CybeRix";
	public const string SecureCapture     = "DDSecureCapture";
	public const string InputEngine       = "DDInputEngine";
	public const string Remote            = "IXRORIORemote_IT";
	public const string RemoteLegacy      = "DDRemote";

	/// <summary>
	/// The binaries a swap replaces. The updater is not among them — it is the image
	/// running this code.
	/// </summary>
	public static readonly IReadOnlyList<string> Swapped = new[]
	{
		Service, Client, UserCapture,
	};

	/// <summary>Components that report a named version, in display order.</summary>
	public static readonly IReadOnlyList<string> Reported = new[]
	{
		Service, Client, UserCapture, Updater,
	};

	/// <summary>The components the payload is built from.</summary>
	public static readonly IReadOnlyList<string> Payload = new[]
	{
		Service, Client, UserCapture, Updater,
	};

	/// <summary>Log name prefixes of the capture side, current names first, then legacy ones.</summary>
	public static readonly IReadOnlyList<string> DdcLogs = new[]
	{
		Client,
		Service,
		UserCapture,
		ClientLegacy,
		UserCaptureLegacy,
		SecureCapture,
		InputEngine,
	};

	public static readonly IReadOnlyList<string> DdrLogs = new[]
	{
		Remote,
		RemoteLegacy,
	};
}
