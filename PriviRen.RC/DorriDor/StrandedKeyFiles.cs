namespace DorriDor;

/// <summary>
/// Sweeps key files a CNG key store left behind for a name it no longer lists. A machine key's file
/// is named <c>&lt;hash of the key name&gt;_&lt;MachineGuid&gt;</c>; only this machine's file of that
/// key is ever removed.
/// </summary>
internal static class StrandedKeyFiles
{
    /// <summary>Deletes <c>{prefix}_{machineGuid}</c> in <paramref name="folder"/>; returns how many
    /// files went. Nothing is removed when the MachineGuid is unknown.</summary>
    public static int Remove(string folder, string prefix, string machineGuid, Action<string> log)
    {
        if (string.IsNullOrEmpty(machineGuid))
        {
            log("[PEERAUTH] MachineGuid unreadable — stranded key files left in place.");
            return 0;
        }
        var removed = 0;
        try
        {
            foreach (var path in Directory.GetFiles(folder, prefix + "_*"))
            {
                if (!string.Equals(Path.GetFileName(path), prefix + "_" + machineGuid, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    File.Delete(path);
                    removed++;
                    log($"[PEERAUTH] removed stranded key file {Path.GetFileName(path)}.");
                }
                catch (Exception ex) { log($"[PEERAUTH] could not remove stranded key file {Path.GetFileName(path)} ({ex.GetType().Name}: {ex.Message})."); }
            }
        }
        catch (Exception ex) { log($"[PEERAUTH] key folder sweep failed ({ex.GetType().Name}: {ex.Message})."); }
        return removed;
    }
}
