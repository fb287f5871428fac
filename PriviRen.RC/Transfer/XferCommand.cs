namespace PriviRen.RC.Transfer;

/// <summary>One parsed transfer control line.</summary>
internal readonly record struct XferCommand(XferVerb Verb, int JobId, string Reason)
{
    /// <summary>True for the only verb that does not name a job.</summary>
    public bool IsForAllJobs => Verb == XferVerb.PauseAll;
}
