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
}
