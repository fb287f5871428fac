namespace PriviRen.RC.Wire;

internal enum ConsentAudience
{
    Unknown = 0,
    Present = 1,
    Starting = 2,
    Locked = 3,
    SignedOut = 4,
}

// UI-free decision vocabulary for exit partnership: when the app exits, the host either
// lets it go at once or asks it to wait for, or refuses it over, a running exit step.
internal enum ExitVerdict
{
    Go = 0,
    WaitForUpdate = 1,
    RefuseUpdating = 2,
    RefuseAskAgain = 3,
}

/// <summary>
/// Client-side exit advisory: what closing now would interrupt.
/// </summary>
internal enum ExitWarning
{
    /// <summary>No observable backend work.</summary>
    None = 0,
    /// <summary>An active session.</summary>
    Session = 1,
    /// <summary>A file transfer.</summary>
    Transfer = 2,
}
