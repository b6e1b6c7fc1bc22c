/*
 * Decides who counts as hostile between companions, players and escorted animals, and records
 * monster targets near companions. IsEnemy results are overridden or narrowed for companions.
 * Monster target updates are throttled per AI and stored in the monster's ZDO under a shared key,
 * while companion AIs assign threats themselves.
 */
namespace Ellavex.SagaCompanions;

using HarmonyLib;
using System;
using UnityEngine;

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new Type[] { typeof(Character), typeof(Character) })]
internal static class GuardBoundary {
  private static void Postfix(Character a, Character b, ref bool __result) {
    // Order matters: player checks overwrite the result either way, protected animals are never
    // enemies, and unbonded companions decide through WildMayEngage. Only after that can a true
    // result from the game be narrowed by spirits, the guard area, or AllowsTarget.
    if (a is Companion c && b is Player p) { __result = c.HostileTo(p); return; }
    if (b is Companion npc && a is Player player) { __result = npc.HostileTo(player); return; }
    if (b is Companion && EscortThreats.ProtectedAnimal(a)) { __result = false; return; }
    if (a is Companion && EscortThreats.ProtectedAnimal(b)) { __result = false; return; }
    if (a is Companion w && w.Patron == 0 && w.Brain) {
      __result = !w.Spirit && w.Brain.WildMayEngage(b);
      return;
    }
    if (!__result) return;
    if (b is Companion fellow && fellow.Spirit) { __result = false; return; }
    if (a is Companion companion && companion.Patron != 0 && companion.Brain) {
      if (!companion.Following)
        __result = !companion.Spirit && companion.InGuardArea(b.transform.position);
      else if (companion.Brain.EvaluatingTargets)
        __result = companion.Brain.AllowsTarget(b);
    }
  }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
internal static class ThreatTarget {
  internal const string Key = "zsf_visible_threat";

  private sealed class Observation { internal float Next; }
  /// <summary>
  /// Kept weakly per AI, so an entry goes away with its monster.
  /// </summary>
  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, Observation>
    Observations = new();

  private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget) {
    if (__instance is CompanionAI companion) {
      companion.AssignThreat(ref canHearTarget, ref canSeeTarget);
      return;
    }
    if (Companion.All.Count == 0) return;
    Observation observation = Observations.GetValue(__instance, _ => new Observation());
    if (Time.time < observation.Next) return;
    // Limits recording to once every 0.2 seconds per monster.
    observation.Next = Time.time + 0.2f;
    Record(__instance);
  }

  internal static void Record(MonsterAI ai) {
    if (Companion.All.Count == 0 || ai is CompanionAI) return;
    ZNetView view = ai.GetComponent<ZNetView>();
    if (!view || !view.IsValid() || !view.IsOwner()) return;
    ZDO zdo = view.GetZDO();
    Character target = ai.GetTargetCreature();
    ZDOID visible = ZDOID.None;
    // A player or companion target is stored only when a non-spirit companion is within 45 m,
    // otherwise ZDOID.None, and the ZDO is written only on change.
    if (target is Player or Companion) {
      foreach (Companion companion in Companion.All) {
        if (!companion || companion.Spirit || (companion.transform.position -
            ai.transform.position).sqrMagnitude >= 45f * 45f) continue;
        visible = target.GetZDOID();
        break;
      }
    }
    if (zdo.GetZDOID(Key) != visible) zdo.Set(Key, visible);
  }
}
