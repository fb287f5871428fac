namespace PriviRen.RC.Shared;

/// <summary>
/// The shared exit signal: one named event that every PriviRen RC process listens on.
/// Whoever may end the product (the tray's Exit, the service, the updater) sets it; each
/// <see cref="ExitSignalParticipant"/> then leaves in its own orderly way.
/// </summary>
internal static class ExitSignal
{
    /// <summary>The event that asks every part of the product to exit.</summary>
    public const string ShutdownEvent = "Global\\PriviRen_RC_Shutdown_288a022a-cace-4ac7-88eb-c91755b786e9";

    /// <summary>Set the named event. True when it was set; false (and logged) when it
    /// could not be opened or set.</summary>
    public static bool RequestExits(Action<string> log, string eventName)
    {
        try
        {
            using var ev = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
            ev.Set();
            if (!OperatingSystem.IsWindows()) File.WriteAllText(SignalFile(eventName), DateTime.UtcNow.ToString("O"));
            log("[EXIT] Exit signal raised on " + eventName + ".");
            return true;
        }
        catch (Exception ex)
        {
            log("[EXIT] Could not raise the exit signal " + eventName + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Off Windows, Mono keeps named events inside one process: there the signal also
    /// crosses processes as this file in the temp folder, raised by a change of its write time.</summary>
    internal static string SignalFile(string eventName) =>
        Path.Combine(Path.GetTempPath(), eventName.Replace("Global\\", ""));
}

/// <summary>
/// A part of a process that leaves when the exit signal is raised: it waits on the named event
/// on its own thread and then calls <see cref="ExitGracefully"/> once. Keep the instance alive
/// for the life of the process.
/// </summary>
internal abstract class ExitSignalParticipant
{
    private readonly EventWaitHandle _event;

    /// <summary>Listen on the product's shutdown event.</summary>
    protected ExitSignalParticipant() : this(ExitSignal.ShutdownEvent) { }

    /// <summary>Listen on the named event <paramref name="eventName"/>.</summary>
    protected ExitSignalParticipant(string eventName)
    {
        EventName = eventName;
        _event = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
        string file = ExitSignal.SignalFile(eventName);
        DateTime seen = File.GetLastWriteTimeUtc(file);
        var t = new Thread(() =>
        {
            if (OperatingSystem.IsWindows()) _event.WaitOne();
            else while (!_event.WaitOne(500) && File.GetLastWriteTimeUtc(file) == seen) { }
            ExitGracefully();
        }) { IsBackground = true, Name = "ExitSignal" };
        t.Start();
    }

    /// <summary>The event this participant waits on.</summary>
    public string EventName { get; }

    /// <summary>Leave: release what must not be left held, flush, exit.</summary>
    protected abstract void ExitGracefully();
}
