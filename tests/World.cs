using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Ellavex.SagaCompanions;
using UnityEngine;
using Xunit;

namespace VikingCompanions.Tests;

/// <summary>
/// Boots once per test run as the start does: the engine, the loader with the plug-in (its config
/// folder holding a settings file from an older version), then a world with a local player.
/// </summary>
public sealed class World
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vikings-tests-" + Environment.ProcessId);
    public static string ConfigFile => Path.Combine(Paths.ConfigPath, "com.ellavex.sagacompanions.cfg");
    // The settings file as loading left it.
    public static string SettingsAtLoad { get; private set; }
    public const string OlderSettings = "[Companions]\nGuard radius = 500\n\n[Audio]\nVoice volume = 0.3\n";

    public World()
    {
        Engine.Boot();
        Paths.ConfigPath = Path.Combine(Folder, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, OlderSettings);
        Chainloader.Load(typeof(Plugin).Assembly);
        SettingsAtLoad = File.ReadAllText(ConfigFile);
        GameWorld.Start(Path.Combine(Folder, "saves"));
        Engine.Run(1f);
    }

    public static Player Player => Player.m_localPlayer;
}

[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<World> { }
