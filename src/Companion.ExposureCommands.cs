/*
 * Harmony patches the five elemental damage adders on Character. After each one runs, a positive
 * amount taken by a Companion is passed to its Exposed method, along with the element picked from
 * the patched method's name.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game = global::Game;

namespace Ellavex.SagaCompanions
{
    // Reports every positive elemental damage a companion takes.
    [HarmonyPatch]
    internal static class CompanionExposure
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            new[] { "AddFireDamage", "AddFrostDamage", "AddPoisonDamage", "AddLightningDamage", "AddSpiritDamage" }
                .Select(name => AccessTools.Method(typeof(Character), name));

        private static void Postfix(Character __instance, float __0, System.Reflection.MethodBase __originalMethod)
        {
            // Zero or negative amounts and characters that are not companions are ignored.
            if (__0 <= 0f || __instance is not Companion npc) return;
            // Any name not matched above falls to Spirit, so this switch relies on TargetMethods
            // listing exactly these five names.
            npc.Exposed(__originalMethod.Name switch
            {
                "AddFireDamage" => HitData.DamageType.Fire,
                "AddFrostDamage" => HitData.DamageType.Frost,
                "AddPoisonDamage" => HitData.DamageType.Poison,
                "AddLightningDamage" => HitData.DamageType.Lightning,
                _ => HitData.DamageType.Spirit,
            }, __0);
        }
    }
}
