/*
 * Four outcomes; zero is NotSent, so an unset value reads as not sent.
 */
namespace PriviRen.RC.Shared.Account;

public enum OperatorKeyOutcome
{
    NotSent = 0,
    Match = 1,
    Mismatch = 2,
    Unreadable = 3,
}
