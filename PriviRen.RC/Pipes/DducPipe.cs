using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PriviRen.RC.Pipes;

internal static class DducPipe
{
    public const string Info = "DDUserInfo";
    public const string Control = "DDUserControl";
    public const string Clipboard = "DDUserClipboard";
    public const string Audio = "DDUserAudio";

    // Full control for LocalSystem and for the account this process runs as.
    [SupportedOSPlatform("windows")]
    public static PipeSecurity? Security()
    {
        if (!OperatingSystem.IsWindows()) return null; // Mono off Windows: pipes take no access list
        var access = new PipeSecurity();
        access.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        access.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return access;
    }
}
