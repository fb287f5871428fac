using System.Diagnostics;

namespace PriviRen.RC.Runtime;

/// <summary>Raises the priority of a process that captures the screen, so frames keep their
/// pace while the customer's machine is busy.</summary>
internal static class ProcessPriorityBoost
{
    /// <summary>Put this process in the above-normal priority class; log the outcome.</summary>
    public static void ApplyCapture(Action<string> log)
    {
        try
        {
            using var me = Process.GetCurrentProcess();
            var before = me.PriorityClass;
            if (before != ProcessPriorityClass.AboveNormal && before != ProcessPriorityClass.High)
                me.PriorityClass = ProcessPriorityClass.AboveNormal;
            log("[PRIO] Process priority " + before + " -> " + me.PriorityClass + ".");
        }
        catch (Exception ex)
        {
            log("[PRIO] Could not raise the process priority: " + ex.Message);
        }
    }
}
