namespace PriviRen.RC.Shared;

public enum BrokerPinMatch
{
    None,
    Current,
    Spare,
}
