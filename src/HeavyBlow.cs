/*
 * Announces heavy melee swings of non-companion humanoids to companions. When such an attack
 * starts within 32 units of a companion it concerns, Telegraph writes the animation hash, power,
 * blockability, reach, arc and a windup deadline onto the attacker's ZDO. If the attack triggers
 * while the windup is pending, Impact records the impact time, clears the deadline and sets a
 * one-second recovery. InArc tests whether a point lies in the swept cone.
 */
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

// The raise remains visible for four seconds; its recorded power comes from the attacker's own equipped weapon.
internal static class HeavyBlow
{
    internal const int WindupSeconds = 4;
    internal const string Until = "zsf_trollWindup";
    internal const string Recovery = "zsf_trollRecovery";
    internal const string Reach = "zsf_trollReach";
    internal const string Arc = "zsf_trollArc";
    internal const string Power = "zvc_swingPower";
    internal const string Blockable = "zvc_swingBlockable";
    internal static readonly int Pattern = "zvc_swingPattern".GetStableHashCode();
    internal static readonly int ImpactAt = "zvc_swingImpact".GetStableHashCode();

    /// <summary>
    /// Only these three animation names count.
    /// </summary>
    internal static bool VisibleSwing(string attack) => attack == "swing_logh" || attack == "swing_logv" || attack == "attack";

    internal static bool InArc(Vector3 offset, Vector3 facing, float reach, float halfAngle)
    {
        if (offset.sqrMagnitude > reach * reach) return false;
        offset.y = 0.0f; facing.y = 0.0f;
        // The reach test uses the 3D offset before it is flattened. Anything within 0.5 horizontal
        // units passes regardless of facing, and a half-angle of 180 accepts every direction.
        return offset.sqrMagnitude < 0.25f || Vector3.Dot(offset.normalized, facing.normalized) >= Mathf.Cos(halfAngle * Mathf.Deg2Rad);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Telegraph
    {
        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            if (!__result || __instance is Companion || Companion.All.Count == 0) return;
            ItemDrop.ItemData item = __instance.GetCurrentWeapon();
            Attack? attack = secondaryAttack ? item?.m_shared.m_secondaryAttack : item?.m_shared.m_attack;
            if (attack is null || (attack.m_attackType != Attack.AttackType.Horizontal && attack.m_attackType != Attack.AttackType.Vertical &&
                attack.m_attackType != Attack.AttackType.Area)) return;
            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            bool near = false;
            foreach (Companion candidate in Companion.All) if (candidate && !candidate.Spirit)
                {
                    // 1024 is 32 squared. A player attacker counts only for companions hostile to
                    // that player, while any other attacker counts for every non-spirit companion.
                    if ((__instance.transform.position - candidate.transform.position).sqrMagnitude < 1024f && (__instance is not Player attackingPlayer || candidate.HostileTo(attackingPlayer)))
                    { near = true; break; }
                }
            if (!near) return;
            ZDO zdo = view.GetZDO();
            HitData.DamageTypes damage = item.GetDamage();
            // For example, blockable 40 plus m_damage 10, times multiplier 1.5, at level 3 (factor
            // 2) gives 150. At level 1 the factor is 1.
            float power = (damage.GetTotalBlockableDamage() + damage.m_damage) * attack.m_damageMultiplier * (1.0f + 0.5f * Mathf.Max(0, __instance.GetLevel() - 1));
            // When power is zero or less, nothing is written, so an earlier telegraph stays in
            // place.
            if (power <= 0.0f) return;
            zdo.Set(Pattern, (attack.m_attackAnimation ?? string.Empty).GetStableHashCode());
            zdo.Set(Power, power); zdo.Set(Blockable, item.m_shared.m_blockable);
            // Give the host's physics frame enough time for the usual visual strike to land through geometry such as a log wall.
            zdo.Set(Reach, Mathf.Max(attack.m_attackRange, item.m_shared.m_aiAttackRange) + 0.8f);
            bool fullSweep = attack.m_attackType == Attack.AttackType.Area || zdo.GetPrefab() == "Troll".GetStableHashCode() && attack.m_attackAnimation == "attack";
            // For example, a horizontal swing with m_attackAngle 90 gives 60, and an angle of 300
            // is clamped to 145.
            zdo.Set(Arc, fullSweep ? 180f : attack.m_attackType == Attack.AttackType.Vertical ? 32f : Mathf.Clamp(attack.m_attackAngle * 0.5f + 15f, 30f, 145f));
            zdo.Set(Recovery, 0L);
            // Timebase is the shared server clock.
            zdo.Set(Until, ZNet.instance.GetTime().AddSeconds(WindupSeconds).Ticks);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
    private static class Impact
    {
        private static void Prefix(Humanoid __instance)
        {
            // Only the owner writes, matching Telegraph's ownership check.
            if (__instance is Companion || Companion.All.Count == 0 || !__instance.IsOwner()) return;
            var view = __instance.GetComponent<ZNetView>();
            // Triggers that come after the deadline, or with no telegraph, leave the ZDO
            // untouched.
            if (!view || !view.IsValid() || view.GetZDO().GetLong(Until, 0L) <= ZNet.instance.GetTime().Ticks) return;
            view.GetZDO().Set(ImpactAt, ZNet.instance.GetTime().Ticks); view.GetZDO().Set(Until, 0L);
            view.GetZDO().Set(Recovery, ZNet.instance.GetTime().AddSeconds(1).Ticks);
        }
    }
}
