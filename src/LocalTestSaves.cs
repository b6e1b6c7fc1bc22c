using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

// A repository development bundle can be launched alongside the live
// manual Steam bundle without its saves. NoSteam is still the identity
// boundary. An exact folder path in the marker enables removable file
// storage and this one value for that independent process alone;
// public builds never read the marker and retain upstream platform
// storage.
internal static class LocalTestSaves {
    internal static bool Active { get; private set; }
    /// <summary>
    /// Requires the marker file and a rooted -savedir argument equal, case-insensitively, to the
    /// marker text, plus an existing folder. Any mismatch leaves the save path alone and Active
    /// false.
    /// </summary>
    internal static void Apply() {
        string marker = Path.Combine(Paths.ConfigPath, "SagaCompanions.local-test");
        if (!File.Exists(marker)) return;
        string[] arguments = Environment.GetCommandLineArgs();
        int argument = Array.FindIndex(arguments,
            s => s.Equals("-savedir", StringComparison.OrdinalIgnoreCase));
        if (argument < 0 || argument + 1 >= arguments.Length
            || !Path.IsPathRooted(arguments[argument + 1])) return;
        string folder = Path.GetFullPath(arguments[argument + 1]);
        if (!string.Equals(folder, File.ReadAllText(marker).Trim(),
            StringComparison.OrdinalIgnoreCase) || !Directory.Exists(folder)) return;
        Utils.SetSaveDataPath(folder);
        Active = true;
        Plugin.LogInfo($"Local TEST saves: {folder}");
    }

    [HarmonyPatch(typeof(FileHelpers), nameof(FileHelpers.CloudStorageSupported), MethodType.Getter)]
    internal static class LocalOnly {
        private static bool Prefix(ref bool __result) {
            // While Active, cloud storage is reported unsupported so saves stay in the local
            // folder. Otherwise the original getter runs.
            if (!Active) return true;
            __result = false;
            return false;
        }
    }
}
