namespace DorriDor;

/// <summary>
/// The logged-in user's own folders, as the tray reported them (DDUC-HELLO/1), for the
/// top of the remote browser's roots. Any of them may be unknown (null).
/// </summary>
internal struct BrowseUserFolders
{
    /// <summary>The account name, shown as "This PC (name)".</summary>
    public string? UserName { get; set; }
    /// <summary>The user's profile folder, the "This PC" root.</summary>
    public string? UserProfile { get; set; }
    /// <summary>The user's Desktop folder.</summary>
    public string? Desktop { get; set; }
    /// <summary>The user's Documents folder.</summary>
    public string? Documents { get; set; }
    /// <summary>The user's Downloads folder.</summary>
    public string? Downloads { get; set; }
}
