/*
 * Two Harmony patches steer projectiles fired by locally owned companions toward their current
 * target. The first patch resets an archery attack's aim direction when its spawn point is chosen.
 * The second patch, run when the projectile is set up, recomputes the lead with the projectile's
 * actual speed and gravity, and rolls an accuracy check that may send the shot high. Both patches
 * leave the shot alone when there is no live target or the solution points behind the companion.
 */
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

[HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
static class CompanionProjectileAim
{
  static void Postfix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_ammoItem, ref Vector3 spawnPoint, ref Vector3 aimDir)
  {
    if(___m_character is not Companion npc || !npc.Mine || CombatTactics.Role(___m_weapon) != WeaponRole.Archery)
      return;
    var target = npc.Brain.GetTargetCreature();
    if(!target || target.IsDead() || !npc.Brain.CanSeeTarget(target))
      return;
    var arrow = ___m_ammoItem?.m_shared.m_attack;
    var projectile = arrow != null && arrow.m_attackProjectile;
    var original = projectile ? arrow.m_attackProjectile : __instance.m_attackProjectile;
    // The ammo's projectile velocity is added to the weapon's launch velocity only when the ammo
    // defines its own projectile.
    var speed = __instance.m_projectileVel + (projectile ? arrow.m_projectileVel : 0f);
    var prefab = original ? original.GetComponent<Projectile>() : null;
    var direction = CombatTactics.Lead(npc.AimPoint(target, spawnPoint, ___m_weapon, ___m_ammoItem) - spawnPoint, target.GetVelocity(), speed, prefab ? prefab.m_gravity : 0f);
    if(direction.sqrMagnitude < .001f || Vector3.Dot(direction, npc.transform.forward) <= 0f)
      return;
    aimDir = direction.normalized;
    // The attack's launch angle is reapplied by pitching the aim about the horizontal axis
    // perpendicular to it.
    if(__instance.m_launchAngle != 0f)
      aimDir = Quaternion.AngleAxis(-__instance.m_launchAngle, Vector3.Cross(Vector3.up, aimDir)) * aimDir;
  }
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
static class CompanionDirectShot
{
  /// <summary>
  /// The chance is a percentage. For example, a chance of 70 hits when roll &lt; 0.7, and a chance
  /// of 100 or more always hits.
  /// </summary>
  internal static bool OnTarget(float chance, float roll) => chance >= 100f || roll * 100f < chance;
  static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
  {
    if(owner is not Companion npc || !npc.Mine || !npc.Brain || item?.m_shared?.m_attack is not { } attack || attack.m_attackType != Attack.AttackType.Projectile || CombatTactics.Role(item) != WeaponRole.Archery && !Companion.MagicWeapon(item))
      return;
    var expected = ammo?.m_shared.m_attack?.m_attackProjectile;
    if(!expected)
      expected = attack.m_attackProjectile;
    // Only the projectile the ammo or attack is expected to fire is redirected, matched by prefab
    // name. Other projectiles set up with the same item keep their velocity.
    if(!expected || Utils.GetPrefabName(__instance.gameObject) != expected.name)
      return;
    var target = npc.Brain.GetTargetCreature();
    if(!target || target.IsDead() || !npc.Brain.AllowsTarget(target))
      return;
    var speed = velocity.magnitude;
    var direction = npc.AimPoint(target, __instance.transform.position, item, ammo) - __instance.transform.position;
    if(speed < 1f || Vector3.Dot(npc.transform.forward, direction) <= 0f)
      return;
    var hit = CombatTactics.Lead(direction, target.GetVelocity(), speed, __instance.m_gravity);
    // Flying targets and the Deathsquito prefab use the flying accuracy. A failed roll raises the
    // aim point by half the target's height, plus the ray radius, plus the area size, plus 1.1, so
    // the shot passes overhead.
    if(!OnTarget(target.IsFlying() || target.GetZDOID() != ZDOID.None && target.GetComponent<ZNetView>().GetZDO().GetPrefab() == "Deathsquito".GetStableHashCode() ? WorldRules.FlyingAccuracy : WorldRules.GroundAccuracy, Random.value))
      hit += Vector3.up * (target.GetHeight() * .5f + __instance.m_rayRadius + __instance.m_aoe + 1.1f);
    var aimed = hit.normalized;
    // Multi-projectile attacks keep part of their spread: each shot turns from the aimed line back
    // toward its original direction by up to min(accuracy, 6) degrees.
    if(attack.m_projectiles > 1)
      aimed = Vector3.RotateTowards(aimed, velocity.normalized, Mathf.Min(attack.m_projectileAccuracy, 6f) * Mathf.Deg2Rad, 0f);
    velocity = aimed * speed;
    __instance.transform.rotation = Quaternion.LookRotation(aimed);
  }
}
