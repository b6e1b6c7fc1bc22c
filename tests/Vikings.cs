using System;
using System.Linq;
using Ellavex.SagaCompanions;
using UnityEngine;

namespace VikingCompanions.Tests;

/// <summary>
/// Brings Vikings into the test world the way the host's settings menu does (CompanionSpawner),
/// and moves the local player.
/// </summary>
public static class Vikings
{
    internal static Companion Spawn(bool recruited)
    {
        Plugin.SettingsEnabled.Value = true;
        var before = Companion.All.ToHashSet();
        CompanionSpawner.Request(recruited);
        Engine.Run(0.5f);
        return Companion.All.Single(c => c && !before.Contains(c));
    }

    // Runs frames until the condition holds or the time is up.
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += Engine.FrameTime) Engine.Frame();
        return done();
    }

    // Removes the objects with their ZDOs, so the world does not bring them back.
    public static void Clean(params UnityEngine.Object[] all)
    {
        foreach (UnityEngine.Object o in all) if (o) ZNetScene.instance.Destroy(o is Component c ? c.gameObject : (GameObject)o);
        Engine.Frame();
    }
}
