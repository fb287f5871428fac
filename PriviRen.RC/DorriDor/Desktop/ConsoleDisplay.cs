using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DorriDor.Desktop;

/// <summary>
/// Tracks whether this PC's screen is on, dimmed or switched off, as reported by Windows.
/// </summary>
internal static class ConsoleDisplay
{
    private const uint DEVICE_NOTIFY_CALLBACK = 2u;
    private const uint PBT_POWERSETTINGCHANGE = 32787u;

    private static readonly Guid GuidConsoleDisplayState = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");

    private static int s_started;
    private static int s_state = -1;
    private static Action<string>? s_log;
    private static DeviceNotifyCallback? s_callback;
    private static nint s_params;
    private static nint s_registration;

    [DllImport("powrprof.dll", EntryPoint = "PowerSettingRegisterNotification")]
    private static extern uint PowerSettingRegisterNotification(ref Guid settingGuid, uint flags, nint recipient, out nint registrationHandle);

    public static DisplayPower Current => (DisplayPower)Volatile.Read(ref s_state);

    public static string? WireValue => WireValueOf(Current);

    internal static string? WireValueOf(DisplayPower p) => p switch
    {
        DisplayPower.Off => "off",
        DisplayPower.On => "on",
        DisplayPower.Dimmed => "dim",
        _ => null,
    };

    public static string Describe(DisplayPower p) => p switch
    {
        DisplayPower.Off => "switched off",
        DisplayPower.On => "on",
        DisplayPower.Dimmed => "dimmed",
        _ => "not reported by Windows yet",
    };

    internal static DisplayPower FromWindowsValue(uint value) => value switch
    {
        0 => DisplayPower.Off,
        1 => DisplayPower.On,
        2 => DisplayPower.Dimmed,
        _ => DisplayPower.Unknown,
    };

    public static void Start(Action<string> log)
    {
        if (Interlocked.Exchange(ref s_started, 1) != 0)
        {
            return;
        }

        s_log = log;
        try
        {
            s_callback = OnPowerSetting;
            s_params = Marshal.AllocHGlobal(Marshal.SizeOf<DeviceNotifySubscribeParameters>());
            Marshal.StructureToPtr(new DeviceNotifySubscribeParameters
            {
                Callback = Marshal.GetFunctionPointerForDelegate(s_callback),
                Context = IntPtr.Zero,
            }, s_params, false);

            Guid setting = GuidConsoleDisplayState;
            uint error = PowerSettingRegisterNotification(ref setting, DEVICE_NOTIFY_CALLBACK, s_params, out s_registration);
            if (error != 0u)
            {
                log($"[DISPLAY] Windows would not report whether the screen is on (error {error}) — " +
                    "DDR will not be told when it is switched off.");
            }
        }
        catch (Exception ex)
        {
            log("[DISPLAY] Could not ask Windows whether the screen is on (" + ex.GetType().Name + ") — DDR will not be told when it is switched off.");
        }
    }

    internal static void Note(DisplayPower now)
    {
        if (now == DisplayPower.Unknown)
        {
            return;
        }

        DisplayPower was = (DisplayPower)Interlocked.Exchange(ref s_state, (int)now);
        if (was == now)
        {
            return;
        }

        s_log?.Invoke(was == DisplayPower.Unknown
            ? "[DISPLAY] Windows reports this PC's screen is " + Describe(now) + "."
            : $"[DISPLAY] This PC's screen is now {Describe(now)} (was {Describe(was)}).");
    }

    private static uint OnPowerSetting(nint context, uint type, nint setting)
    {
        try
        {
            if (type != PBT_POWERSETTINGCHANGE || setting == IntPtr.Zero)
            {
                return 0u;
            }
            if (Marshal.PtrToStructure<Guid>(setting) != GuidConsoleDisplayState)
            {
                return 0u;
            }
            if (Marshal.ReadInt32(setting, 16) < 4)
            {
                return 0u;
            }
            Note(FromWindowsValue((uint)Marshal.ReadInt32(setting, 20)));
        }
        catch
        {
        }
        return 0u;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint DeviceNotifyCallback(nint context, uint type, nint setting);

    private struct DeviceNotifySubscribeParameters
    {
        public nint Callback;
        public nint Context;
    }
}
