using System.Runtime.InteropServices;

namespace DorriDor.Desktop;

internal sealed class DesktopAttachment : IDisposable
{
    private const long FailureLogEveryMs = 30_000;

    private readonly string _who;
    private readonly Action<string> _log;
    private readonly int _ownerThreadId;
    private readonly nint _home;
    private readonly string? _homeName;

    private nint _held;
    private string? _name;
    private int _failures;
    private long _lastFailureLogMs;

    public DesktopAttachment(string who, Action<string> log)
    {
        _who = who;
        _log = log;
        _ownerThreadId = Environment.CurrentManagedThreadId;
        _home = ScreenDesktop.GetThreadDesktop(ScreenDesktop.GetCurrentThreadId());
        _homeName = _home != 0 ? ScreenDesktop.NameOf(_home, out _) : null;
        _name = _homeName;
    }

    public string? CurrentName => _name;

    public DesktopFollow FollowScreen()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            return Failed("it was called from a thread that does not own it, and SetThreadDesktop only " +
                          "ever moves the CALLING thread", 0);

        nint next = ScreenDesktop.OpenInputDesktop(0, false, ScreenDesktop.GENERIC_ALL);
        if (next == 0)
            return Failed("OpenInputDesktop failed", Marshal.GetLastWin32Error());

        string? name = ScreenDesktop.NameOf(next, out _);
        if (ScreenDesktop.Same(name, _name))
        {
            ScreenDesktop.CloseDesktop(next);
            return Recovered(DesktopFollow.Stayed);
        }

        if (!ScreenDesktop.SetThreadDesktop(next))
        {
            int err = Marshal.GetLastWin32Error();
            ScreenDesktop.CloseDesktop(next);
            return Failed($"SetThreadDesktop onto {ScreenDesktop.Quote(name)} failed", err);
        }

        var releasing = _held;
        var previous = _name;
        _held = next;
        _name = name;
        if (releasing != 0)
            ScreenDesktop.CloseDesktop(releasing);

        _log($"[DESKTOP] The {_who} thread moved from {ScreenDesktop.Quote(previous)} to {ScreenDesktop.Quote(name)}.");
        return Recovered(DesktopFollow.Moved);
    }

    private DesktopFollow Failed(string what, int err)
    {
        _failures++;
        long now = Environment.TickCount64;
        if (_failures == 1 || now - _lastFailureLogMs >= FailureLogEveryMs)
        {
            _lastFailureLogMs = now;
            string cause = err switch
            {
                ScreenDesktop.ERROR_BUSY =>
                    $" (error {err}, ERROR_BUSY: this thread owns a window or a hook, and a thread that does can never change desktop)",
                0 => "",
                _ => $" (error {err})",
            };
            _log($"[DESKTOP] ⚠ The {_who} thread could not follow the screen: {what}{cause}. " +
                 $"It stays on {ScreenDesktop.Quote(_name)}" +
                 (_failures > 1 ? $" ({_failures} attempts in a row)." : "."));
        }
        return DesktopFollow.Failed;
    }

    private DesktopFollow Recovered(DesktopFollow outcome)
    {
        if (_failures > 0)
        {
            _log($"[DESKTOP] The {_who} thread follows the screen again after {_failures} failed attempt(s); " +
                 $"it is on {ScreenDesktop.Quote(_name)}.");
            _failures = 0;
        }
        return outcome;
    }

    public void Dispose()
    {
        if (_held == 0)
            return;

        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            _log($"[DESKTOP] The {_who} thread's desktop was released from another thread; its handle is left open.");
            return;
        }

        if (_home != 0 && ScreenDesktop.SetThreadDesktop(_home))
        {
            ScreenDesktop.CloseDesktop(_held);
            _name = _homeName;
        }
        else
        {
            _log($"[DESKTOP] The {_who} thread could not move back to {ScreenDesktop.Quote(_homeName)} " +
                 $"(error {Marshal.GetLastWin32Error()}); its desktop handle is left open.");
        }
        _held = 0;
    }
}
