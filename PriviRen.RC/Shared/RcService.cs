/*
 * Declares two enums, one listing run states and one listing start-check verdicts.
 */
namespace PriviRen.RC.Shared;

public enum ServiceRunState { Stopped, StartPending, Running, Other }

public enum StartCheckVerdict
{
    Running,
    WaitForIt,
    LeaveAloneChanging,
    LeaveAloneNotAutomatic,
    LeaveAloneStoppedOnPurpose,
    Start,
}
