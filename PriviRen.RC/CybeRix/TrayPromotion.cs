using System;
using Microsoft.Win32;

namespace CybeRix;

// Keeps the logger's notification icon out of the tray overflow (the small up-arrow that
// otherwise hides it until the user clicks it). Windows records the state of every
// notification-area icon under
//   HKCU\Control Panel\NotifyIconSettings\<id>   (IsPromoted = 0/1, ExecutablePath = …)
// This sets IsPromoted=1 on the entry for our own executable, creating the entry if none
// exists. Everything here is best-effort: any registry hiccup is logged and otherwise ignored.
internal static class TrayPromotion
{
    private const string KeyPath = @"Control Panel\NotifyIconSettings";

    /// <summary>
    /// Ensure the NotifyIconSettings entry for <paramref name="exePath"/> says IsPromoted=1
    /// and carries <paramref name="displayName"/>. Safe to call repeatedly.
    /// </summary>
    public static void EnsurePromoted(string exePath, string displayName, Action<string> log)
    {
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
            if (root == null) { log("[TRAY] NotifyIconSettings open failed (null)."); return; }

            // 1) An entry for this exact exe may already exist.
            foreach (var id in root.GetSubKeyNames())
            {
                using var sub = root.OpenSubKey(id, writable: true);
                if (sub == null) continue;
                // Entries with no string ExecutablePath can't be matched and are skipped.
                if (sub.GetValue("ExecutablePath") is not string p) continue;
                // Compare the raw path first, then the expanded and trimmed form.
                if (!p.Equals(exePath, StringComparison.OrdinalIgnoreCase) &&
                    !NormalizeFinal(p).Equals(NormalizeFinal(exePath), StringComparison.OrdinalIgnoreCase))
                    continue;
                // A missing or non-DWORD IsPromoted counts as not promoted; this only changes the
                // log text.
                bool was = (sub.GetValue("IsPromoted") as int? ?? 0) == 1;
                sub.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                sub.SetValue("DisplayName", displayName, RegistryValueKind.String);
                log(was ? $"[TRAY] Existing entry '{id}' already promoted."
                        : $"[TRAY] Promoted existing entry '{id}' (IsPromoted=1).");
                // Only the first matching entry is updated; later duplicates stay as they are.
                return;
            }

            // 2) No entry yet — create one under an id derived from the lowercased path
            //    (bit 30 set, lower 30 bits from the hash).
            int h = exePath.ToLowerInvariant().GetHashCode();
            // Bit 30 is forced on and bit 31 masked off, so the id is always between 1073741824
            // and 2147483647; for example, h = -1 gives 0x7FFFFFFF = 2147483647.
            // string.GetHashCode can vary per process, so the id may differ between runs; step 1
            // matches entries by path, not by id.
            uint uid = (uint)(0x4000_0000 | (h & 0x3FFF_FFFF));
            string id2 = uid.ToString(); // decimal
            using var sub2 = root.CreateSubKey(id2, writable: true);
            if (sub2 == null) { log("[TRAY] Could not create new entry."); return; }
            sub2.SetValue("ExecutablePath", exePath, RegistryValueKind.ExpandString);
            sub2.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
            sub2.SetValue("DisplayName", displayName, RegistryValueKind.String);
            sub2.SetValue("UID", 1, RegistryValueKind.DWord);
            log($"[TRAY] Created new promotion entry '{id2}' for {exePath}.");
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the caller never sees the exception.
            log("[TRAY] EnsurePromoted threw: " + ex.Message);
        }
    }

    // Trim a trailing NUL (and env-var expand) for path comparison only — never for writes.
    private static string NormalizeFinal(string p) =>
        Environment.ExpandEnvironmentVariables(p ?? "").Trim().TrimEnd('\0');
}
