/*
 * Checks the state left after the plugin loaded. Every config key must be bound with its default,
 * except the two set in an older settings file. That older file must be kept as a backup, and the
 * Harmony patch and Dialogue component must be in place. A second test checks that only world-rule
 * settings set WorldRules.ConfigChanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Ellavex.SagaCompanions;
using HarmonyLib;
using Xunit;

namespace VikingCompanions.Tests;

[Collection("World")]
public sealed class PluginLoadTests
{
    [Fact]
    public void LoadingBindsEverySettingBacksUpTheOlderFileAndPatches()
    {
        Assert.True(Chainloader.PluginInfos.ContainsKey("com.ellavex.sagacompanions"));
        string text = File.ReadAllText(World.ConfigFile);
        // The file as loading left it: every key bound (the plug-in's own and its parts', 124 in
        // all) holds its default, but for the two set in the older file.
        var rows = new List<(string Section, string Key, string Value, string Default)>();
        string section = null, fallback = null;
        foreach (string line in World.SettingsAtLoad.Split('\n'))
        {
            // Parses the file as loading left it: a bracket line sets the section, a "# Default
            // value:" line holds the next key's default, and each "key = value" line makes a row.
            if (line.StartsWith('[')) section = line.Trim('[', ']');
            else if (line.StartsWith("# Default value: ")) fallback = line["# Default value: ".Length..];
            else if (!line.StartsWith('#') && line.Contains(" = "))
            {
                string[] pair = line.Split(" = ", 2);
                rows.Add((section, pair[0], pair[1], fallback));
                // The default is cleared after each key so that a key with no default line of its
                // own gets null rather than the one before.
                fallback = null;
            }
        }
        Assert.Equal(124, rows.Count);
        // Expected sections are the seven fixed ones plus one "Regional variants - " section per
        // region; both lists are sorted before comparing.
        Assert.Equal(new[] { "Audio", "Combat", "Companions", "Economy", "Interface", "Inventory", "Personal" }
            .Concat(CampRules.Regions.Select(r => "Regional variants - " + r)).Order(), rows.Select(r => r.Section).Distinct().Order());
        Assert.All(rows.Where(r => r.Key is not ("Guard radius" or "Voice volume")), r => Assert.Equal(r.Default, r.Value));
        // Finds every static non-public ConfigEntryBase field on Plugin by reflection, so each
        // bound entry must have a row in the file.
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
            .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
        Assert.All(entries, e => Assert.Contains(rows, r => r.Section == e.Definition.Section && r.Key == e.Definition.Key));
        // The older file is kept once, an edited value is read back and an out-of-range one clamped.
        Assert.Equal(World.OlderSettings, File.ReadAllText(World.ConfigFile + ".pre-0.1.3.bak"));
        Assert.Equal(0.3f, Plugin.VoiceVolume.Value);
        Assert.Equal(60f, Plugin.GuardRadius.Value);
        Assert.Contains("\nSubtitles = true", text);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(ZNetScene) && m.Name == "Awake");
        Assert.NotNull(Plugin.Instance.GetComponent<Dialogue>());
    }

    [Fact]
    public void OnlyWorldRulesMarkTheRulesChanged()
    {
        // Toggling Subtitles twice leaves its value as it was and must not mark the rules changed,
        // because it is not a world rule.
        WorldRules.ConfigChanged = false;
        Plugin.Subtitles.Value = !Plugin.Subtitles.Value;
        Plugin.Subtitles.Value = !Plugin.Subtitles.Value;
        Assert.False(WorldRules.ConfigChanged);
        float before = Plugin.GuardRadius.Value;
        Plugin.GuardRadius.Value = 20f;
        Assert.True(WorldRules.ConfigChanged);
        // The changed guard radius is also saved to the file at once; the original value is
        // written back afterwards.
        Assert.Contains("\nGuard radius = 20", File.ReadAllText(World.ConfigFile));
        Plugin.GuardRadius.Value = before;
    }
}
