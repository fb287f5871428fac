namespace PriviRen.RC.Mux;

internal enum MuxPriority
{
    Strict = 0,
    Weighted = 1,
}
