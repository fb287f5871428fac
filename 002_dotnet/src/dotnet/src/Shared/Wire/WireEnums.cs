namespace PriviRen.RC.Wire;

internal enum ConsentAudience
{
    Unknown = 0,
    Present = 1,
    Starting = 2,
    Locked = 3,
    SignedOut = 4,
}

internal enum ExitVerdict
{
    Go = 0,
    WaitForUpdate = 1,
    RefuseUpdating = 2,
    RefuseAskAgain = 3,
}

internal enum ExitWarning
{
    None = 0,
    Session = 1,
    Transfer = 2,
}
