// Plain stand-in for the BepInEx loader's plug-in start-up step, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Finds the [BepInPlugin] classes of the assembly, starts each after the plug-ins it depends on,
        // each on its own GameObject, and returns the ones started.
        public static List<PluginInfo> Load(Assembly assembly)
        {
            var found = new Dictionary<string, Type>();
            // Plug-ins are looked for only in the one assembly passed in, whereas BepInEx scans
            // every plug-in assembly in its plug-ins folder.
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                if (PluginInfos.ContainsKey(meta.GUID) || !found.TryAdd(meta.GUID, type))
                    Log.LogWarning($"Skipping {type.FullName}: a plug-in with GUID {meta.GUID} is already loaded");
            }
            var started = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (PluginInfos.ContainsKey(guid) || !visiting.Add(guid)) return;
                var type = found[guid];
                var missing = new List<string>();
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (found.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID);
                    if (!PluginInfos.ContainsKey(dependency.DependencyGUID)
                        && (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                        missing.Add(dependency.DependencyGUID);
                }
                if (missing.Count > 0) Log.LogError($"Skipping {guid}: missing dependencies {string.Join(", ", missing)}");
                else if (Start(type) is PluginInfo info) started.Add(info);
            }
            foreach (var guid in found.Keys.ToList()) Visit(guid);
            return started;
        }

        private static PluginInfo Start(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var info = PluginInfos[meta.GUID] = new PluginInfo();
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                // Each plug-in gets its own GameObject here, whereas BepInEx adds every plug-in as
                // a component of one shared manager object.
                var holder = new GameObject(meta.Name, type);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            catch (Exception e)
            {
                Log.LogError($"Error loading [{meta.Name}]: {(e is TargetInvocationException ? e.InnerException : e)}");
            }
            if (info.Instance is not null) return info;
            PluginInfos.Remove(meta.GUID);
            return null;
        }
    }
}
