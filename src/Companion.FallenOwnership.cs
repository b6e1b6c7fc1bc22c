/*
 * Stops companions that are spirits or pending death from landing attacks or missile hits. Such a
 * companion's attack trigger is skipped. A projectile fired by a companion records the shooter's
 * ZDOID and its zvc_fall string in the projectile's ZDO. On impact the shooter's ZDO is looked up
 * again, and the missile is dropped if that shooter no longer matches what was recorded at launch.
 */
using HarmonyLib;

namespace Ellavex.SagaCompanions
{
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class FallenAttack
    {
        private static bool Prefix(Humanoid ___m_character) => ___m_character is not Companion npc ||
            (!npc.Spirit && !npc.PendingDeath);
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class CompanionMissileLife
    {
        private const string Source = "zvc_shooterSoul50";
        private const string Life = "zvc_shooterFall50";
        private static void Postfix(Projectile __instance, Character owner)
        {
            // Only companions with loaded Data stamp their missiles; other projectiles keep no
            // shooter id and take the live-owner path on impact.
            if (owner is not Companion npc || npc.Data == null) return;
            var zdo = CompanionBeds.Data(__instance);
            if (zdo == null) return;
            zdo.Set(Source, npc.GetZDOID());
            zdo.Set(Life, npc.Data.GetString("zvc_fall"));
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Impact
        {
            private static bool Prefix(Projectile __instance, Character ___m_owner, ZNetView ___m_nview)
            {
                if (!___m_nview || !___m_nview.IsValid()) return true;
                var missile = ___m_nview.GetZDO();
                var sourceId = missile.GetZDOID(Source);
                if (sourceId == ZDOID.None)
                {
                    // Recovery cannot retain loaded Character references; only a
                    // currently executing attack can prove the missile's author.
                    return ___m_owner is not Companion npc || (!npc.Spirit && !npc.PendingDeath);
                }
                var source = ZDOMan.instance.GetZDO(sourceId);
                // The hit goes ahead only while the shooter's ZDO is loaded, is not a spirit, has
                // an empty zsf_falling string and still carries the zvc_fall value copied at
                // launch; a ZDO that can't be found counts as fallen.
                if (source != null && !source.GetBool("zsf_spirit") &&
                    source.GetString("zsf_falling").Length == 0 &&
                    source.GetString("zvc_fall") == missile.GetString(Life)) return true;
                // Only the owning peer destroys the missile; on other peers the hit is simply
                // skipped by returning false.
                if (___m_nview.IsOwner()) ZNetScene.instance.Destroy(__instance.gameObject);
                return false;
            }
        }
    }
}
