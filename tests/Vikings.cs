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

    // Stands 2 m before the target, looks at the aim point and presses Use.
    public static void Use(Component target, Vector3 aim)
    {
        Player p = Player.m_localPlayer;
        p.transform.position = target.transform.position + Vector3.back * 2f;
        p.SetLookDir(aim - p.GetEyePoint());
        Engine.Run(0.1f);
        Input.Tap(KeyCode.E);
        Engine.Run(0.3f);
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
