// The start: plays the host's part and no more. The engine stand-in boots, the loader stand-in
// loads the plug-in from its assembly (as at game start, before any world exists), the game
// stand-in starts a world with a local player, and frames run for the given seconds.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string folder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "vikings"));
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 10f;
Engine.Boot();
Paths.ConfigPath = Path.Combine(folder, "config");
Chainloader.Load(typeof(Ellavex.SagaCompanions.Plugin).Assembly);
GameWorld.Start(Path.Combine(folder, "saves"));
Engine.Run(seconds);
// The player quits: the world is saved.
GameWorld.Save();
System.Console.WriteLine($"Ran {Time.frameCount} frames; {ZNetScene.instance.m_prefabs.Count} prefabs; player at {Player.m_localPlayer.transform.position}; world saved to {GameWorld.WorldFile}.");
