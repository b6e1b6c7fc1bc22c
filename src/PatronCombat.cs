using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

// Remember, for the duration of a melee attack, whether a player is
// striking bare-handed.
[HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
internal static class PatronMeleeContact {
    /// <summary>
    /// Thread-static, so each thread keeps its own value.
    /// </summary>
    [System.ThreadStatic] internal static Player BareAttacker;
    /// <summary>
    /// The outer value is kept in __state and restored by the Finalizer even on exceptions, so
    /// nested attacks do not leak.
    /// </summary>
    private static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out Player __state) {
        __state = BareAttacker;
        BareAttacker = ___m_character is Player player
            && player.m_unarmedWeapon && ___m_weapon == player.m_unarmedWeapon.m_itemData ? player : null;
    }
    private static void Finalizer(Player __state) => BareAttacker = __state;
}

// A hit from a companion's own patron: a bare-handed melee punch from
// the local patron is sent to the companion instead of dealing damage;
// any other hit lands only when the patron has PvP enabled.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class PatronContact {
    private static bool Prefix(Character __instance, HitData hit) {
        if (__instance is Companion npc && npc.Patron != 0 && hit?.GetAttacker() is Player human
            && human.GetPlayerID() == npc.Patron) {
            // Only the local patron's unarmed, non-ranged hit during DoMeleeAttack becomes a
            // signal; returning false skips the damage.
            if (PatronMeleeContact.BareAttacker == human && human == Player.m_localPlayer
                && !hit.m_ranged && hit.m_skill == Skills.SkillType.Unarmed) {
                npc.SendPatronPunch(hit);
                return false;
            }
            // Any other hit from the patron is skipped unless the patron has PvP enabled.
            return human.IsPVPEnabled();
        }
        return true;
    }
}
