namespace PriviRen.RC.Wire;

// UI-free decision vocabulary for exit partnership: when the app exits, the host either
// lets it go at once or asks it to wait for, or refuses it over, a running exit step.
internal enum ExitVerdict
{
    Go,
    WaitForUpdate,
    RefuseUpdating,
    RefuseAskAgain,
}

/// <summary>
/// Client-side exit advisory: what closing now would interrupt.
/// </summary>
internal enum ExitWarning
{
    /// <summary>No observable backend work.</summary>
    None,
    /// <summary>An active session.</summary>
    Session,
    /// <summary>A file transfer.</summary>
    Transfer,
}
