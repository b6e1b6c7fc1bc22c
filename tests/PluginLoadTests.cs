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
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
            .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
        Assert.True(entries.Count > 50);
        foreach (ConfigEntryBase entry in entries)
        {
            Assert.Contains("[" + entry.Definition.Section + "]", text);
            Assert.Contains("\n" + entry.Definition.Key + " = ", text);
        }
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
        WorldRules.ConfigChanged = false;
        Plugin.Subtitles.Value = !Plugin.Subtitles.Value;
        Plugin.Subtitles.Value = !Plugin.Subtitles.Value;
        Assert.False(WorldRules.ConfigChanged);
        float before = Plugin.GuardRadius.Value;
        Plugin.GuardRadius.Value = 20f;
        Assert.True(WorldRules.ConfigChanged);
        Assert.Contains("\nGuard radius = 20", File.ReadAllText(World.ConfigFile));
        Plugin.GuardRadius.Value = before;
    }
}
