using System.Net;
using PriviRen.RC.Config;

namespace DorriDor;

/// <summary>
/// The agent's own settings, in one file: <c>%ProgramData%\PriviRen\RC\DDMMSConfig.json</c>, read
/// with <see cref="HardenedConfig"/>. A missing or refused file leaves the defaults in force.
/// </summary>
internal static class DDMMSConfig
{
    /// <summary>Where the settings live.</summary>
    public static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "DDMMSConfig.json");

    /// <summary>The settings in force: the defaults until <see cref="Load"/> has read the file.</summary>
    public static Settings Current { get; private set; } = new();

    /// <summary>Whether this host may use a direct data lane at all.</summary>
    public static bool DirectDataLaneCapable => Current.DirectDataLaneCapable;

    /// <summary>Where LAN announcements go: <see cref="Settings.LanBroadcast"/>, or the
    /// broadcast address when that is not an address.</summary>
    public static IPAddress LanBroadcastAddress =>
        IPAddress.TryParse(Current.LanBroadcast, out var a) ? a : IPAddress.Broadcast;

    /// <summary>Read the settings file (restoring its last good copy when it is broken) and log
    /// what is in force.</summary>
    public static void Load(Action<string> log)
    {
        var s = HardenedConfig.TryLoad<Settings>(SettingsFile, log,
            c => c.DDMMSHost != null && c.Serial != null && c.DDMMSPort is >= 0 and <= 65535
                 && c.ControllerPort is >= 0 and <= 65535, restoreIfBroken: true);
        Current = s ?? new Settings();
        log($"[CFG] Broker {(Current.DDMMSHost.Length > 0 ? Current.DDMMSHost + ":" + Current.DDMMSPort : "not set")}, " +
            $"serial {(Current.Serial.Length > 0 ? "set" : "not set")}, direct lane {(Current.DirectDataLaneCapable ? "capable" : "not capable")} " +
            $"(default {(Current.DirectDataLaneConfig ? "on" : "off")}), LAN announcements to {LanBroadcastAddress}, " +
            $"controller {Current.ControllerHost}:{Current.ControllerPort}" +
            (s == null ? " — defaults, no settings file at " + SettingsFile + "." : "."));
    }

    /// <summary>One settings file's content.</summary>
    internal sealed class Settings
    {
        /// <summary>The broker's host name or address; empty until configured.</summary>
        public string DDMMSHost { get; set; } = "";
        /// <summary>The broker's TLS port.</summary>
        public int DDMMSPort { get; set; } = 443;
        /// <summary>The product serial this machine is registered under.</summary>
        public string Serial { get; set; } = "";
        /// <summary>The direct lane's setting until the customer chooses (DirectLaneConfig.json).</summary>
        public bool DirectDataLaneConfig { get; set; } = true;
        /// <summary>Whether this host may use a direct lane at all.</summary>
        public bool DirectDataLaneCapable { get; set; } = true;
        /// <summary>Where LAN discovery announcements are sent.</summary>
        public string LanBroadcast { get; set; } = IPAddress.Broadcast.ToString();
        /// <summary>The controller a session is dialled to when nothing else names one.</summary>
        public string ControllerHost { get; set; } = "rc-controller.example";
        /// <summary>The controller's port.</summary>
        public int ControllerPort { get; set; } = 4444;
    }
}
