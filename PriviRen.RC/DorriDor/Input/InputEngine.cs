using System.Globalization;
using System.Runtime.InteropServices;
using PriviRen.RC;

namespace DorriDor.Input;

/// <summary>
/// Puts the viewer's keyboard and pointer on this desktop with <c>SendInput</c>: the
/// <see cref="InputWire"/> verbs KEYDOWN/KEYUP, LOCKSYNC, MMOVE/ABS, MDOWN/MUP, WHEEL/HWHEEL, RESET
/// and SAS. Keys and buttons it pressed are remembered (<see cref="HeldKeySet"/>) so they can be
/// let go when the session or the process ends. Where user32 is not there to inject into, every
/// event is dropped and the reason is logged once.
/// </summary>
internal sealed class InputEngine
{
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly HeldKeySet _held = new();
    private readonly HashSet<string> _heldButtons = new(StringComparer.OrdinalIgnoreCase);
    private bool _probed;
    private string? _unavailable;
    private long _dropped;

    /// <summary>An engine that logs through <paramref name="log"/>.</summary>
    public InputEngine(Action<string> log) => _log = log;

    /// <summary>
    /// Carry out one input command: <c>KEYDOWN|vk|scan|flags</c>, <c>KEYUP|…</c>,
    /// <c>LOCKSYNC|caps|num|scroll</c>, <c>MMOVE|x|y</c>, <c>ABS|x|y</c>, <c>MDOWN|button[|x|y]</c>,
    /// <c>MUP|button[|x|y]</c>, <c>WHEEL|x|y|delta|ctrl</c>, <c>HWHEEL|x|y|delta|ctrl</c>, <c>RESET</c>,
    /// <c>SAS</c>. Positions go through <paramref name="toDesktop"/> (viewer space to desktop pixels)
    /// when given. False when the command is not one of these or is malformed.
    /// </summary>
    public bool Handle(string command, Func<int, int, (int X, int Y)>? toDesktop = null)
    {
        string[] p = (command ?? "").Split('|');
        string verb = p[0].Trim().ToUpperInvariant();
        lock (_gate)
        {
            switch (verb)
            {
                case InputWire.VerbKeyDown:
                case InputWire.VerbKeyUp:
                    if (!InputWire.TryParseKey(p, out var key)) return false;
                    if (Available()) Key(key);
                    return true;
                case InputWire.VerbLockSync:
                    if (!InputWire.TryParseLockSync(p, out bool caps, out bool num, out bool scroll)) return false;
                    if (Available()) LockSync(caps, num, scroll);
                    return true;
                case InputWire.VerbMouseMove:
                case InputWire.VerbAbs:
                {
                    if (!TryPoint(p, 1, toDesktop, out var at)) return false;
                    if (Available()) Send(MouseAt(at, 0, 0));
                    return true;
                }
                case InputWire.VerbMouseDown:
                case InputWire.VerbMouseUp:
                {
                    bool down = verb == InputWire.VerbMouseDown;
                    if (p.Length < 2 || !ButtonFlags(p[1], down, out uint flags, out uint data)) return false;
                    (int X, int Y)? at = null;
                    if (p.Length >= 4)
                    {
                        if (!TryPoint(p, 2, toDesktop, out var pt)) return false;
                        at = pt;
                    }
                    if (!Available()) return true;
                    var inputs = new List<INPUT>(2);
                    if (at is { } where) inputs.Add(MouseAt(where, 0, 0));
                    inputs.Add(MouseOnly(flags, data));
                    if (Send(inputs.ToArray()))
                    {
                        if (down) _heldButtons.Add(p[1].Trim());
                        else _heldButtons.Remove(p[1].Trim());
                    }
                    return true;
                }
                case InputWire.VerbWheel:
                case InputWire.VerbHWheel:
                {
                    if (p.Length < 4 || !TryPoint(p, 1, toDesktop, out var at)
                        || !int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int delta)) return false;
                    bool ctrl = p.Length >= 5 && p[4] == "1" && !_held.IsDown(InputWire.VkControl)
                                && !_held.IsDown(InputWire.VkLControl) && !_held.IsDown(InputWire.VkRControl);
                    if (!Available()) return true;
                    var inputs = new List<INPUT>(4);
                    if (ctrl) inputs.Add(KeyInput(InputWire.VkControl, 0, 0, down: true));
                    inputs.Add(MouseAt(at, 0, 0));
                    inputs.Add(MouseOnly(verb == InputWire.VerbWheel ? MOUSEEVENTF_WHEEL : MOUSEEVENTF_HWHEEL, unchecked((uint)delta)));
                    if (ctrl) inputs.Add(KeyInput(InputWire.VkControl, 0, 0, down: false));
                    Send(inputs.ToArray());
                    return true;
                }
                case InputWire.VerbReset:
                    if (Available()) ReleaseButtons();
                    return true;
                case InputWire.VerbSas:
                    if (Available()) SendSecureAttention();
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>Let go of every key and pointer button this engine holds down, waiting at most
    /// <paramref name="timeoutMs"/> for the desktop to take it.</summary>
    public void RequestShutdownRelease(int timeoutMs)
    {
        var t = new Thread(() =>
        {
            lock (_gate)
            {
                int keys = _held.ReleaseAll((vk, scan, flags) => Send(KeyInput(vk, scan, flags, down: false)));
                int buttons = ReleaseButtons();
                _log($"[INPUT] Shutdown release: {keys} key(s) and {buttons} button(s) let go"
                     + (_dropped > 0 ? $"; {_dropped} event(s) were dropped this run ({_unavailable})." : "."));
            }
        }) { IsBackground = true, Name = "InputRelease" };
        t.Start();
        if (!t.Join(timeoutMs))
            _log($"[INPUT] Shutdown release did not finish within {timeoutMs} ms — leaving it.");
    }

    private void Key(KeyWireEvent k)
    {
        // Modifiers, Win and lock keys never auto-repeat on the receiving side.
        if (k.IsDown && k.IsRepeat && InputWire.IsRepeatSuppressed(k.Vk) && _held.IsDown(k.Vk)) return;
        uint flags = InputWire.SanitizeKeyFlags(k.Vk, k.Flags);
        if (Send(KeyInput(k.Vk, k.Scan, flags, k.IsDown)))
            _held.Mark(k.Vk, k.IsDown, k.Scan, flags);
    }

    private void LockSync(bool caps, bool num, bool scroll)
    {
        foreach (var (vk, want) in new[] { (InputWire.VkCapital, caps), (InputWire.VkNumLock, num), (InputWire.VkScroll, scroll) })
        {
            bool on = (GetKeyState(vk) & 1) != 0;
            if (on != want)
                Send(KeyInput(vk, 0, 0, down: true), KeyInput(vk, 0, 0, down: false));
        }
    }

    private int ReleaseButtons()
    {
        int n = 0;
        foreach (string b in _heldButtons.ToArray())
            if (ButtonFlags(b, false, out uint flags, out uint data) && Send(MouseOnly(flags, data))) n++;
        _heldButtons.Clear();
        return n;
    }

    private void SendSecureAttention()
    {
        try { SendSAS(false); _log("[INPUT] Secure attention sequence (Ctrl+Alt+Del) sent."); }
        catch (Exception ex) { _log($"[INPUT] Secure attention sequence could not be sent ({ex.GetType().Name}: {ex.Message})."); }
    }

    /// <summary>Whether user32 is there to inject into; asked once, and the answer logged when no.</summary>
    private bool Available()
    {
        if (!_probed)
        {
            _probed = true;
            try { GetMessageExtraInfo(); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _unavailable = $"user32 SendInput is not available here: {ex.GetType().Name}";
                _log($"[INPUT] Cannot inject input on this machine — {_unavailable}. Input events are dropped.");
            }
        }
        if (_unavailable != null) _dropped++;
        return _unavailable == null;
    }

    private bool Send(params INPUT[] inputs)
    {
        uint sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        if (sent == inputs.Length) return true;
        _dropped++;
        _log($"[INPUT] SendInput took {sent} of {inputs.Length} event(s) (error {Marshal.GetLastWin32Error()}) — blocked by the desktop or UIPI.");
        return false;
    }

    private static bool TryPoint(string[] p, int at, Func<int, int, (int X, int Y)>? toDesktop, out (int X, int Y) pt)
    {
        pt = default;
        if (p.Length < at + 2
            || !int.TryParse(p[at], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
            || !int.TryParse(p[at + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)) return false;
        pt = toDesktop != null ? toDesktop(x, y) : (x, y);
        return true;
    }

    private static bool ButtonFlags(string button, bool down, out uint flags, out uint data)
    {
        data = 0;
        switch (button.Trim().ToUpperInvariant())
        {
            case InputWire.Button.Left: flags = down ? 0x0002u : 0x0004u; return true;
            case InputWire.Button.Right: flags = down ? 0x0008u : 0x0010u; return true;
            case InputWire.Button.Middle: flags = down ? 0x0020u : 0x0040u; return true;
            case InputWire.Button.X1: flags = down ? 0x0080u : 0x0100u; data = 1; return true;
            case InputWire.Button.X2: flags = down ? 0x0080u : 0x0100u; data = 2; return true;
            default: flags = 0; return false;
        }
    }

    /// <summary>An absolute move to desktop pixel <paramref name="at"/>, over the whole virtual desktop.</summary>
    private static INPUT MouseAt((int X, int Y) at, uint flags, uint data)
    {
        int vx = GetSystemMetrics(SM_XVIRTUALSCREEN), vy = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int vw = Math.Max(2, GetSystemMetrics(SM_CXVIRTUALSCREEN)), vh = Math.Max(2, GetSystemMetrics(SM_CYVIRTUALSCREEN));
        int dx = (int)((Math.Clamp(at.X - vx, 0, vw - 1) * 65535L) / (vw - 1));
        int dy = (int)((Math.Clamp(at.Y - vy, 0, vh - 1) * 65535L) / (vh - 1));
        return new INPUT
        {
            type = INPUT_MOUSE,
            u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data,
                dwFlags = flags | MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK } },
        };
    }

    private static INPUT MouseOnly(uint flags, uint data) => new()
    {
        type = INPUT_MOUSE,
        u = new InputUnion { mi = new MOUSEINPUT { mouseData = data, dwFlags = flags } },
    };

    private static INPUT KeyInput(ushort vk, ushort scan, uint wireFlags, bool down)
    {
        bool useScan = (wireFlags & InputWire.KeyFlagScanTrusted) != 0 && scan != 0;
        uint flags = (down ? 0u : KEYEVENTF_KEYUP)
                   | ((wireFlags & InputWire.KeyFlagExtended) != 0 ? KEYEVENTF_EXTENDEDKEY : 0u)
                   | (useScan ? KEYEVENTF_SCANCODE : 0u);
        return new INPUT
        {
            type = INPUT_KEYBOARD,
            u = new InputUnion { ki = new KEYBDINPUT { wVk = useScan ? (ushort)0 : vk, wScan = useScan ? scan : (ushort)0, dwFlags = flags } },
        };
    }

    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_SCANCODE = 0x8;
    private const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_HWHEEL = 0x1000,
                       MOUSEEVENTF_VIRTUALDESK = 0x4000, MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);

    [DllImport("user32.dll")]
    private static extern IntPtr GetMessageExtraInfo();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);
}
