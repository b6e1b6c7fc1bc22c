/*
 * Decides which creatures count as escort threats and blocks companion damage against domestic
 * animals. LeaderUnderAttack stamps the last eligible assailant onto the leader's ZDO for three
 * seconds, and HitBy reads that stamp back. Rank orders the threat cases. CompanionLivestockDamage
 * resolves a companion attacker, even an unloaded one, by prefab. It lets her damage through
 * except against protected animals, and stops all damage from spirit or falling companions.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class EscortThreats
{
    internal static bool ProtectedAnimal(Character creature)
    {
        // Players and companions are never protected; tamed creatures always are.
        if (!creature || creature is Player or Companion) return false;
        if (creature.IsTamed()) return true;
        if (!creature.TryGetComponent(out Tameable tameable)) return false;
        ZDO zdo = CompanionBeds.Data(creature); if (zdo is null) return false;
        // When no taming time is stored, the default equals the full time, so an untouched wild
        // creature counts only if it has been fed and is not hungry.
        return zdo.GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime) < tameable.m_tamingTime ||
               (zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) > 0 && !tameable.IsHungry());
    }

    /// <summary>
    /// Leaving suppresses every remaining case, including an attack on the leader. For example,
    /// onLeader and onSelf without immediate gives Leader.
    /// </summary>
    internal static EscortThreat Rank(bool onLeader, bool onSelf, bool immediate, bool leaving, bool close)
    {
        if (immediate && onSelf) return EscortThreat.Immediate; // A landed hit outranks a foe already attacking the leader
        if (leaving) return EscortThreat.None;
        if (onLeader) return EscortThreat.Leader;
        if (onSelf) return EscortThreat.Self;
        return close ? EscortThreat.Close : EscortThreat.None;
    }
}

// This mutates the leader's own ZDO only in the owner's damage path.
[HarmonyPatch(typeof(Player), nameof(Player.OnDamaged))]
internal static class LeaderUnderAttack
{
    private const string Attacker = "zvc_recentAssailant";
    private static readonly int Until = "zvc_recentAssailantUntil".GetStableHashCode();
    private static readonly long Memory = TimeSpan.FromSeconds(3).Ticks;

    private static void Postfix(Player __instance, HitData hit)
    {
        // Only damage the local player takes counts, and it must be positive, from a non-player,
        // non-companion, unprotected attacker.
        if (__instance != Player.m_localPlayer || Companion.All.Count == 0 || hit.GetTotalDamage() <= 0.0f ||
            hit.GetAttacker() is not { } attacker || attacker is Player or Companion || EscortThreats.ProtectedAnimal(attacker)) return;
        // The write happens once, for the first companion following this player, and only if such
        // a companion exists.
        foreach (Companion candidate in Companion.All)
            if (candidate && candidate.Following && candidate.LeaderId == __instance.GetPlayerID())
            {
                ZDO zdo = CompanionBeds.Data(__instance);
                if (zdo is null || !zdo.IsOwner()) return;
                // The expiry uses the shared server clock, three seconds ahead.
                zdo.Set(Attacker, attacker.GetZDOID()); zdo.Set(Until, ZNet.instance.GetTime().Ticks + Memory);
                return;
            }
    }

    internal static bool HitBy(ZDO player, Character enemy)
    {
        if (player is null || player.GetZDOID(Attacker) != enemy.GetZDOID()) return false;
        long left = player.GetLong(Until, 0L) - ZNet.instance.GetTime().Ticks;
        // A deadline more than three seconds away is rejected as well as an expired one.
        return left > 0 && left <= Memory;
    }
}

// Livestock remains domestic; this specifically rejects Viking-id damage RPCs.
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class CompanionLivestockDamage
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        // The original damage runs when there is no attacker or when the attacker resolves to a
        // live creature that is not a companion. Unloaded or companion attackers continue to the
        // checks below.
        if (hit is null || !hit.HaveAttacker() || hit.GetAttacker() is { } native && native && native is not Companion) return true;
        // Resolve her live body, or only by the attacker id when Unity has already unloaded her.
        ZDO? attacker = hit.GetAttacker() is Companion live ? live.Data : ZDOMan.instance?.GetZDO(hit.m_attacker);
        if (attacker is null || attacker.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode()) return true;
        // A spirit or departing Viking deals no damage at all.
        if (attacker.GetBool("zsf_spirit", false) || attacker.GetString("zsf_falling", "").Length > 0) return false;
        // Returning false skips the original RPC_Damage, so no damage is applied.
        return __instance is Player or Companion || !EscortThreats.ProtectedAnimal(__instance);
    }
}
