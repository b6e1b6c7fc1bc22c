/*
 * Keeps a one-time copy of a settings file for each listed release whose key the file does not yet
 * contain. Backup checks the releases in ascending order. BackupBefore treats a file that lacks
 * the release's marker key as older than that release and copies it to a versioned .bak file
 * beside it. For one release, a file that still holds the retired key next to the new key is also
 * treated as older.
 */
using System;
using System.IO;
using System.Linq;

namespace Ellavex.SagaCompanions;

internal static class ConfigUpgrade
{
    internal static void Backup(string path)
    {
        BackupBefore(path, "0.1.3", "Maximum follow radius");
        BackupBefore(path, "0.1.4", "Enable configuration menu");
        BackupBefore(path, "0.1.5", "Plains border width");
        BackupBefore(path, "0.1.6", "Respawn at assigned bed");
        BackupBefore(path, "0.1.7", "Dialogue scale");
        BackupBefore(path, "0.1.13", "Deep North encounter multiplier");
        BackupBefore(path, "0.1.14", "Flying target accuracy");
        BackupBefore(path, "0.1.15", "Show recruited Vikings on map");
        BackupBefore(path, "0.1.16", "Time between greetings");
        BackupBefore(path, "0.1.17", "Tankard singing radius");
        BackupBefore(path, "0.1.18", "Potion toast quiet time");
        BackupBefore(path, "0.1.23", "Idle gesture interval");
        BackupBefore(path, "0.1.25", "Battle cry chance");
        BackupBefore(path, "0.1.27", "Low arrow alert color");
        BackupBefore(path, "0.1.29", "meadow-club");
        BackupBefore(path, "0.1.31", "Trade inventory scale");
        BackupBefore(path, "0.1.33", "Companion menu theme");
        BackupBefore(path, "0.1.34", "Pick up ground resources by default");
        BackupBefore(path, "0.1.35", "Base bag columns");
        BackupBefore(path, "0.1.38", "Show deposit preview");
        BackupBefore(path, "0.1.39", "Ammunition alerts");
        BackupBefore(path, "0.1.40", "Food per stack at recruitment");
        BackupBefore(path, "0.1.41", "Admin map includes wild Vikings");
        // The file is skipped only when it has "Recruitment coins Meadows" and no longer has
        // "Recruitment coins". A file with neither key, or with both keys, gets a snapshot.
        BackupBefore(path, "0.1.44", "Recruitment coins Meadows", "Recruitment coins");
        BackupBefore(path, "0.1.49", "Follow through portals");
        BackupBefore(path, "0.1.50", "Recall coins Meadows");
        BackupBefore(path, "0.1.60", "Revival colour mode");
    }

    // Repeated startup never replaces an existing snapshot.
    private static void BackupBefore(string path, string version, string marker, string? retired = null)
    {
        // A line matches only when the text before its first '=' equals the key after trimming.
        // Lines without '=' never match, and the comparison is case-sensitive. The file is read
        // again on every call.
        bool HasKey(string key) => File.ReadLines(path).Any(line =>
        {
            int divider = line.IndexOf('=');
            return divider >= 0 && line.Substring(0, divider).Trim() == key;
        });
        // For example, settings.cfg with version 0.1.44 becomes settings.cfg.pre-0.1.44.bak.
        string backup = path + ".pre-" + version + ".bak";
        // HasKey runs only after the file is known to exist, because evaluation short-circuits.
        if (!File.Exists(path) || File.Exists(backup) || (HasKey(marker) && (retired is null || !HasKey(retired)))) return;
        // Publish only a byte copy completed in this directory, preserving the live file if process exit hits mid-copy.
        string temp = backup + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Any exception other than the filtered IOException reaches Backup uncaught, and the
        // remaining releases are not checked.
        try
        {
            // A random temp name keeps concurrent callers from writing the same temporary file.
            File.Copy(path, temp);
            try { File.Move(temp, backup); }
            catch (IOException) when (File.Exists(backup)) { } // Another process raced first; its backup is authoritative.
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
