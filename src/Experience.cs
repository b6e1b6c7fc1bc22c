/*
 * Measures how much health a learning companion actually removes with melee weapons.
 * ObservedWeaponHit records the target's health before RPC_Damage for eligible hits and passes the
 * health drop to ObserveDamage afterward. Experience supplies the melee skill set, an
 * order-independent skill-pair hash, a capped running average, a comparison that needs three
 * samples and a 15% lead, and cached ZDO key strings.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class Experience
{
    internal static readonly Skills.SkillType[] MeleeSkills =
        [Skills.SkillType.Swords, Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Polearms,
         Skills.SkillType.Spears, Skills.SkillType.Axes, Skills.SkillType.Pickaxes];
    internal static bool WeaponSkill(Skills.SkillType skill) => Array.IndexOf(MeleeSkills, skill) >= 0;
    private static readonly int WeaponAdvice = "zvc_weaponAdvice57".GetStableHashCode();
    /// <summary>
    /// The two skills are sorted with min and max, so Swords/Axes and Axes/Swords hash the same.
    /// </summary>
    internal static int Pair(int species, Skills.SkillType first, Skills.SkillType second) =>
        ((WeaponAdvice * 397 ^ species) * 397 ^ Mathf.Min((int)first, (int)second)) * 397 ^ Mathf.Max((int)first, (int)second);
    internal static int Compare(int n, float average, int otherN, float otherAverage)
    {
        // A side with fewer than three samples loses to one with at least three, and two such
        // sides tie.
        if (n < 3 && otherN >= 3) return -1; if (otherN < 3 && n >= 3) return 1; if (n < 3 || otherN < 3) return 0;
        // For example, 12 against 10 returns 1 because 12 > 11.5, while 10 against 9 returns 0.
        return average > otherAverage * 1.15f ? 1 : otherAverage > average * 1.15f ? -1 : 0;
    }
    private static readonly Dictionary<ValueTuple<int, Skills.SkillType>, string> WeaponKeys = [];

    /// <summary>
    /// The first hit (count 0) replaces old, and the next eleven form an exact mean. After that
    /// each hit moves the average by 1/12.
    /// </summary>
    internal static float Average(int count, float old, float hit) => old + (hit - old) / Mathf.Min(12, count + 1);

    internal static string Key(int species, Skills.SkillType skill)
    {
        // Each key string is built once per species and skill, then kept for the process lifetime.
        if (!WeaponKeys.TryGetValue((species, skill), out string key))
            WeaponKeys[(species, skill)] = key = $"zsf_xp_{species}_{(int)skill}";
        return key;
    }
}

// Observe the Viking's own hit after Character.RPC_Damage has applied it.
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class ObservedWeaponHit
{
    private static void Prefix(Character __instance, HitData hit, out Before __state)
    {
        __state = default;
        // An early return leaves Attacker null, so the postfix does nothing.
        if (hit is null || hit.m_ranged || !Experience.WeaponSkill(hit.m_skill) ||
            hit.GetAttacker() is not Companion companion || companion.Patron == 0 || !companion.Learns || !BaseAI.IsEnemy(companion, __instance)) return;
        __state.Attacker = companion;
        __state.Health = __instance.GetHealth();
    }

    private static void Postfix(Character __instance, HitData hit, Before __state)
    {
        if (!__state.Attacker || __state.Health <= 0.0f) return;
        // Damage comes from the actual health drop, so blocked or resisted parts are excluded. A
        // hit that changes no health records nothing.
        float damage = __state.Health - __instance.GetHealth();
        if (damage > 0.0f) __state.Attacker.ObserveDamage(__instance, hit.m_skill, damage);
    }

    private struct Before { internal Companion Attacker; internal float Health; }
}
