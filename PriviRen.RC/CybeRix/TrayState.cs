namespace CybeRix;

/// <summary>
/// Kept separate from TrayState, although both enums define Disabled.
/// </summary>
internal enum RcServiceState
{
    Running,
    StartPending,
    Stopped,
    StopPending,
    Disabled,
    NotInstalled,
    Unknown,
}

// The tray's top-level state, as rendered by the tray icon and StatsWindow.
internal enum TrayState
{
    Idle,
    Active,
    TransferUp,
    TransferDown,
    Disabled,
}
