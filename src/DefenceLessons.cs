using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class DefenceLessons
{
    private static readonly int Melee = "zvc_melee57".GetStableHashCode();
    private static readonly int Advice = "zvc_advice57".GetStableHashCode();

    internal static int Topic(int swing, int band) => (Melee * 397 ^ swing) * 397 ^ band;
    internal static int Hint(int topic) => Advice * 397 ^ topic;

    /// <summary>
    /// Band 0 means the block absorbs the hit. Band 1 means at most 1.5 × block or 65% of armour,
    /// else band 2. For example, block 40 and armour 100: 50 gives 1, 70 gives 2.
    /// </summary>
    internal static int Band(float incoming, float block, float armour)
    {
        if (incoming <= block) return 0;
        return incoming <= block * 1.5f || incoming <= armour * 0.65f ? 1 : 2;
    }

    // First fact at full strength; the ceiling prevents an old delayed notice from repeatedly clobbering genuinely new evidence.
    internal static Vector3 WithAdvice(Vector3 own, Vector3 hint)
    {
        // Advice weight drops as her own count x grows, reaching zero at 4. For example, x = 2
        // gives half weight.
        float sparse = 1.0f - Mathf.Clamp01(own.x / 4.0f);
        return new Vector3(own.x + Mathf.Min(1.0f, hint.x) * sparse,
            own.y + hint.y * sparse, own.z + hint.z * sparse);
    }

    internal static Vector3 Outcome(Vector3 old, MeleeDefence action, bool good)
    {
        // x counts samples up to 32. Each outcome moves y (block) or z (roll) 45% toward +1 or -1.
        // Other defences push z the opposite way.
        old.x = Mathf.Min(32.0f, old.x + 1.0f);
        float sign = good ? 1 : -1;
        if (action == MeleeDefence.Guard) old.y = Mathf.Lerp(old.y, sign, 0.45f);
        else old.z = Mathf.Lerp(old.z, action == MeleeDefence.Roll ? sign : -sign, 0.45f);
        return old;
    }

    // Eight samples half-fill, sixteen samples saturate, and a good guard read widens it moderately.
    internal static float TimedChance(int practice, float guardScore) =>
        Mathf.Clamp(0.24f + 0.58f * Mathf.Clamp01(practice / 16.0f) + 0.12f * guardScore, 0.12f, 0.9f);
}

// The instruction is about this Viking's own source target, not all of her hostility to every personally hostile attacker.
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetTarget))]
internal static class RequestedTarget
{
    /// <summary>
    /// Returning false skips SetTarget for a companion whose AllowsTarget refuses. A null attacker
    /// always passes.
    /// </summary>
    private static bool Prefix(MonsterAI __instance, Character attacker) =>
        __instance is not CompanionAI ai || !attacker || ai.AllowsTarget(attacker);

    /// <summary>
    /// A Harmony postfix still runs when the prefix skipped the original.
    /// </summary>
    private static void Postfix(MonsterAI __instance) => ThreatTarget.Record(__instance);
}
