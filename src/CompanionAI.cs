/*
 * Runs a companion creature as a MonsterAI subclass. Its per-frame UpdateAI gives control to the
 * first behaviour that claims the frame: conversation, recall to the leader, defence against a
 * nearby swing, swimming after the leader, missile footwork, camp and seat walks, escort regroup,
 * follow-and-fight, patrol or guard duty. The native monster AI is the fallback for target choice
 * and pathing. Most movement choices are cached in fields with their own timers. Shared state such
 * as retreat, regroup, post, stop index, recall stamps, the current target and learned defence
 * values lives on the companion's ZDO, where other clients can read it. Enemy swings and missiles
 * are read from values other code publishes, and each swing or volley becomes a lesson whose
 * outcome is written back to the companion's data.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{

/// <summary>
/// Instance fields are plain per-object state on whichever client runs this component; anything
/// that must be visible to other clients is written through actor.Data. UpdateAI runs the custom
/// logic only where the companion is owned (actor.Mine) and falls back to the native AI elsewhere.
/// </summary>
public sealed class CompanionAI : MonsterAI
{
    /// <summary>
    /// Reflective access to the base class's private creature and static target fields, so
    /// ClearTarget and AssignThreat can empty them directly before or without calling the native
    /// setter.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> Structure =
        AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
    /// <summary>
    /// Delegate to the private MonsterAI.SetTarget. AssignThreat and RegainFiringLine use it to
    /// switch targets without waiting for the native target search.
    /// </summary>
    private static readonly System.Action<MonsterAI, Character> SelectTarget =
        AccessTools.MethodDelegate<System.Action<MonsterAI, Character>>(
            AccessTools.Method(typeof(MonsterAI), "SetTarget"));
    /// <summary>
    /// Shelter bearings in degrees, tried in order: straight away from the threat first, then
    /// alternating sides at growing angles.
    /// </summary>
    private static readonly float[] ShelterAngles = { 0f, 55f, -55f, 100f, -100f };
    /// <summary>
    /// Delegate to the base DoAttack. Counter uses it to strike a staggered enemy outside the
    /// native attack cycle.
    /// </summary>
    private static readonly System.Func<MonsterAI, Character, bool, bool> NativeStrike =
        AccessTools.MethodDelegate<System.Func<MonsterAI, Character, bool, bool>>(
            AccessTools.Method(typeof(MonsterAI), "DoAttack"));
    /// <summary>
    /// The same layer set as WallMask. It is used only for the fallback line-of-sight test in
    /// ThreateningSwing.
    /// </summary>
    private static readonly int SwingObstacles = LayerMask.GetMask(
        "terrain", "piece", "static_solid", "Default", "Default_small", "viewblock");
    /// <summary>
    /// The three salts are string hashes computed once and combined with SwingKey, so strength,
    /// parry and timing records for the same swing land under different integer keys on the
    /// companion's data.
    /// </summary>
    private static readonly int StrengthSalt = StringExtensionMethods.GetStableHashCode("zvc_force57");
    private static readonly int ParrySalt = StringExtensionMethods.GetStableHashCode("zvc_parry57");
    private static readonly int SwingLessonSalt = StringExtensionMethods.GetStableHashCode("zvc_swingLesson");

    /// <summary>
    /// AssignThreat publishes these two keys on the companion's ZDO: the current target id and
    /// whether the weapon is melee. AssignedToMelee reads them for fellows this client does not
    /// own.
    /// </summary>
    internal const string SharedTarget = "zsf_fighting";
    internal const string SharedMelee = "zsf_fightingMelee";

    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    private static class GuardWander
    {
        // A guard without orders walks around his own post instead of the native idle wander.
        private static bool Prefix(BaseAI __instance, float dt)
        {
            if (__instance is not CompanionAI self || !self.actor || !self.actor.Mine ||
                self.actor.Patron == 0 || self.actor.Following || self.actor.RouteActive ||
                __instance.GetTargetCreature()) return true;
            self.RestWalk(dt);
            return false;
        }
    }
    /// <summary>
    /// Private BaseAI path timer. The code writes -1000 whenever the destination changes, so the
    /// native path timer treats the next path search as long overdue.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, float> LastPath =
        AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
    /// <summary>
    /// Layers treated as solid for walking, jumping, line-of-sight and wall probes in most helpers
    /// below.
    /// </summary>
    internal static readonly int WallMask = LayerMask.GetMask(
        "terrain", "piece", "static_solid", "Default", "Default_small", "viewblock");
    /// <summary>
    /// Detour bearings in degrees, alternating sides and widening. They are shared by FindDetour on
    /// land and the swim detour in FollowByWater.
    /// </summary>
    private static readonly float[] DetourAngles = { 40f, -40f, 75f, -75f };
    /// <summary>
    /// LastRecall stores the tick of the newest recall signal already handled. ReturningTo stores
    /// the player id being returned to, and 0 means no recall is in progress.
    /// </summary>
    private static readonly int LastRecall = StringExtensionMethods.GetStableHashCode("zvc_recallReceived57");
    private static readonly int ReturningTo = StringExtensionMethods.GetStableHashCode("zvc_returningTo57");
    /// <summary>
    /// Delegate to BaseAI.SetPatrolPoint(Vector3). It sets the native post that idle movement
    /// circles.
    /// </summary>
    private static readonly System.Action<BaseAI, Vector3> SetNativePost =
        AccessTools.MethodDelegate<System.Action<BaseAI, Vector3>>(
            AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));

    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    private static class DiveBuoyancy
    {
        /// <summary>
        /// Runs only for an owned, following companion with no rest pose whose brain holds a live
        /// water order (waterOrderUntil in the future) with positive immersion while in water. When
        /// it returns early, __state keeps its default of 0, and the postfix leaves the depth
        /// alone.
        /// </summary>
        private static void Prefix(Character __instance, ref float __state)
        {
            if (__instance is not Companion self || !self.Mine || !self.Following ||
                self.Pose != RestPose.None || !SeafarerRules.Enabled ||
                !self.Brain || Time.time >= self.Brain.waterOrderUntil ||
                self.Brain.immersion <= 0f || !__instance.InWater()) return;
            // The swim depth moves toward the ordered immersion for this update only.
            float waterline = __instance.GetLiquidLevel() - self.transform.position.y;
            // The original depth is kept in __state so the postfix can put it back after
            // UpdateSwimming.
            __state = __instance.m_swimDepth;
            // The depth only grows: the target moves from the current waterline at most 0.5 toward
            // the ordered immersion. Example: waterline 1.0, immersion 3.0 gives 1.5; with a
            // stored depth of 1.8 the result stays 1.8.
            __instance.m_swimDepth = Mathf.Max(__state,
                Mathf.MoveTowards(waterline, self.Brain.immersion, 0.5f));
        }
        private static void Postfix(Character __instance, float __state)
        {
            // Restores the depth saved by the prefix, so the deeper value only affects this one
            // UpdateSwimming call.
            if (__state > 0f) __instance.m_swimDepth = __state;
        }
    }
    /// <summary>
    /// CoverMask adds non-solid pieces and vehicles to the wall layers. Missile cover and firing
    /// lines use it, because such objects can stop a projectile.
    /// </summary>
    private static readonly int CoverMask = LayerMask.GetMask(
        "terrain", "piece", "piece_nonsolid", "static_solid", "Default", "Default_small", "vehicle");
    /// <summary>
    /// Obstacles for swimming. Terrain is left out because open-water legs check the seabed with
    /// GetGroundHeight instead.
    /// </summary>
    private static readonly int WaterObstacles = LayerMask.GetMask(
        "piece", "piece_nonsolid", "static_solid", "Default", "Default_small", "vehicle");

    /// <summary>
    /// The Companion on the same GameObject. Several entry points fetch it lazily because they can
    /// be called before the first UpdateAI.
    /// </summary>
    private Companion actor;
    /// <summary>
    /// returning is the post hysteresis flag from UpdateAI. hasShelter says whether the cached
    /// shelter point is valid.
    /// </summary>
    private bool returning, hasShelter;
    private float nextShelter, nextRetreatCall;
    private Vector3 shelter;
    private float nextDodge;
    private float nextAssignment;
    private bool escapeFound;
    private Vector3 escape;
    /// <summary>
    /// priorityTarget is the escort threat picked by AssignThreat's last scan. It is cleared at the
    /// start of every scan.
    /// </summary>
    private Character priorityTarget;
    /// <summary>
    /// The swing plan is keyed by attacker and impact tick. RespondToSwing rolls parry, cover and
    /// evade choices only when that pair changes.
    /// </summary>
    private Character plannedAttacker;
    private long plannedSwing;
    private bool aimForParry;
    /// <summary>
    /// Defence lesson state: which enemy and ZDO are being judged, when the swing is due, which
    /// topic is being taught and which defence was used.
    /// </summary>
    private Character lessonEnemy;
    private ZDO lessonSwing;
    private long lessonEnd;
    private int lessonTopic;
    private MeleeDefence usedDefence;
    /// <summary>
    /// Lesson outcome flags filled by DefenceContact and BlockLanded while the lesson is open.
    /// </summary>
    private bool atRisk, contact, blocked;
    private float receivedDamage, healthBudget;
    /// <summary>
    /// True only while the native AI update runs from FightOrEvade or the dancing branch of
    /// UpdateAI. The finally blocks reset it even when the update throws.
    /// </summary>
    internal bool EvaluatingTargets;
    /// <summary>
    /// lastAggressor stays significant until aggressorUntil. nearAttacker caches NearbyAssailant's
    /// result until nextThreatCheck.
    /// </summary>
    private Character lastAggressor, nearAttacker;
    private float aggressorUntil, nextThreatCheck;
    /// <summary>
    /// Trail recovery state for RecoverTrail, SteerAirborne and FindDetour: stuck sampling, detour
    /// target, side and expiry, and jump heading and timers.
    /// </summary>
    private Vector3 samplePosition, detour, jumpHeading;
    private float sampleAt, lastWalkAt, detourUntil, jumpUntil, nextJump;
    private int detourSide;
    /// <summary>
    /// Idle walk around the guard post for RestWalk.
    /// </summary>
    private Vector3 idleDestination;
    private bool walkingAtPost;
    private float nextIdleWalk, endIdleWalk;
    private float progressAt, nextAlarm;
    private Character alarmTarget;
    private float nextMissileScan;
    /// <summary>
    /// The water order lives until waterOrderUntil; FollowByWater renews it every frame it claims.
    /// immersion is the depth the DiveBuoyancy patch steers toward.
    /// </summary>
    private float nextChannelCheck, waterOrderUntil, immersion;
    private bool crossing, restingInWater;
    /// <summary>
    /// Timing observation for one enemy swing. ObserveSwing fills it and SettleSwing turns it into
    /// a learned windup estimate.
    /// </summary>
    private ZDO watchedSwing;
    private ZDOID watchedCreature;
    private int swingKey;
    private long watchedStart;
    /// <summary>
    /// Reused buffers, so the repeated scans do not allocate a new list each time.
    /// </summary>
    private readonly List<Character> threatCandidates = new List<Character>();
    private readonly List<Vector3> furniturePath = new List<Vector3>();

    /// <summary>
    /// Reports whether a player or a bound companion stands in the firing lane to the target.
    /// Unbound companions and a missing target report a clear lane.
    /// </summary>
    internal bool BlockedShot(Character target)
    {
        if (!actor) actor = GetComponent<Companion>();
        if (!actor || actor.Patron == 0 || !target) return false;
        return BlockedFrom(actor.GetEyePoint(), target);
    }

    /// <summary>
    /// Screens two lanes from origin: one straight to the target's centre and one to the point the
    /// shot would lead to at the combined weapon and ammo projectile speed. If neither item has a
    /// speed, the sum is 0 and the lead is whatever CombatTactics.Lead gives for 0.
    /// </summary>
    private bool BlockedFrom(Vector3 origin, Character target)
    {
        Vector3 end = target.GetCenterPoint();
        // Predict with the weapon and ammunition speed so both the current and the led lane are screened.
        float speed = (actor.GetCurrentWeapon()?.m_shared.m_attack?.m_projectileVel ?? 0f) +
                      (actor.GetAmmoItem()?.m_shared.m_attack?.m_projectileVel ?? 0f);
        Vector3 predicted = origin + CombatTactics.Lead(end - origin, target.GetVelocity(), speed, 0f);
        // An ally blocks if any of three points on its body lies within its radius plus 0.22 of
        // either lane. The points are its centre and the centre shifted up and down by half its
        // height minus its radius. Example: height 1.8, radius 0.5 gives points at the centre and
        // 0.4 above and below it.
        bool Screens(Character ally)
        {
            if (!ally || ally == actor || ally == target || ally.IsDead()) return false;
            Vector3 midpoint = ally.GetCenterPoint();
            float courtesy = ally.GetRadius() + 0.22f;
            bool Crosses(Vector3 middle)
            {
                return EscortRules.InLane(origin, end, middle, courtesy) ||
                       EscortRules.InLane(origin, predicted, middle, courtesy);
            }
            float span = Mathf.Max(0f, ally.GetHeight() * 0.5f - ally.GetRadius());
            return Crosses(midpoint) || Crosses(midpoint + Vector3.up * span) ||
                   Crosses(midpoint - Vector3.up * span);
        }
        // Every player counts as a screen, as does every bound companion other than this one and
        // the target.
        foreach (Player player in Player.GetAllPlayers()) if (Screens(player)) return true;
        foreach (Companion fellow in Companion.All) if (fellow && fellow.Patron != 0 && Screens(fellow)) return true;
        return false;
    }

    private bool hasSide;
    private Vector3 sidePoint, sideOrigin;
    private Character laneTarget;
    private float nextSide;

    /// <summary>
    /// Moves an archer sideways until an ally no longer blocks its shot. It gives up when the
    /// weapon is not archery, the target is not allowed or not visible, or the target is beyond
    /// attack range plus its radius.
    /// </summary>
    private void Sidestep(float dt, Character target)
    {
        ItemDrop.ItemData weapon = actor.GetCurrentWeapon();
        if (!target || CombatTactics.Role(weapon) != WeaponRole.Archery || !AllowsTarget(target) ||
            !CanSeeTarget(target) || Vector3.Distance(transform.position, target.transform.position) > weapon.m_shared.m_aiAttackRange + target.GetRadius()) { EndFiringStep(); return; }
        // A new target ends the old step, so the step origin is re-taken below.
        if (laneTarget != target) EndFiringStep();
        // A clear lane ends the sideways step.
        if (!BlockedShot(target))
        {
            // The step is dropped only if one was in progress for a lane target; the companion
            // then holds still and aims.
            if (laneTarget) { hasSide = false; StopMoving(); LookAt(target.GetCenterPoint()); }
            return;
        }
        // The origin of the step is kept for the whole engagement.
        if (!laneTarget) { laneTarget = target; sideOrigin = transform.position; nextSide = 0f; }
        // While an attack is committed the companion does not move, but the lane state is kept.
        if (actor.Committed) { StopMoving(); return; }
        if (hasSide)
        {
            // A chosen step ends when the point is reached within 0.65 m or after 1.8 s.
            if (Utils.DistanceXZ(transform.position, sidePoint) < 0.65f || Time.time >= nextSide) hasSide = false;
        }
        if (!hasSide && Time.time >= nextSide)
        {
            // A failed search is retried after 0.4 s; a success holds for 1.8 s.
            nextSide = Time.time + 0.4f;
            // A 3 m step at right angles to the line from the step origin to the target. The
            // parity of the ZDO id hash picks the first side, so two companions behind the same
            // ally tend to step opposite ways.
            Vector3 step = Vector3.Cross(Vector3.up, target.transform.position - sideOrigin).normalized * 3f;
            if ((actor.Data.m_uid.GetHashCode() & 1) != 0) step = -step;
            // Tries one side and then the other. Each candidate must be steppable ground with a
            // clear lane from eye height at that spot.
            for (int i = 0; i < 2; i++)
            {
                if (CanStep(sideOrigin + step, out Vector3 ground) &&
                    // The lane is judged from the eyes at the new position.
                    !BlockedFrom(ground + actor.GetEyePoint() - transform.position, target))
                {
                    sidePoint = ground; hasSide = true; nextSide = Time.time + 1.8f;
                    // Resets the native path timer so MoveTo plans to the new side point at once.
                    LastPath(this) = -1000f;
                    break;
                }
                step = -step;
            }
        }
        if (hasSide)
        {
            MoveTo(dt, sidePoint, 0.45f, false);
            // The step is abandoned when the current motion would carry the companion past 3.5 m
            // from the step origin.
            if (EscortRules.CrossingEdge(transform.position - sideOrigin,
                actor.GetMoveDir() * actor.m_speed, Vector3.zero, 3.5f)) { hasSide = false; StopMoving(); }
        }
        else { StopMoving(); LookAt(target.GetCenterPoint()); }
    }

    internal void EndFiringStep() { hasSide = false; laneTarget = null; }

    /// <summary>
    /// Runs an ordered rally pose against the enemy and returns false when there is no pose or the
    /// enemy cannot be engaged or seen. FightOrEvade then falls through to the native AI.
    /// </summary>
    private bool RallyMovement(float dt, Character enemy)
    {
        BattlePose pose = actor.RallyFor(enemy);
        if (pose == BattlePose.None || !AllowsTarget(enemy) || !CanSeeTarget(enemy)) return false;
        if (pose == BattlePose.ShoulderRight || pose == BattlePose.ShoulderLeft)
        {
            float gap = Vector3.Distance(transform.position, enemy.transform.position) - enemy.GetRadius();
            // Shoulder poses advance only while the enemy's edge is between 4 and 20 m away and a
            // path exists. MoveTo stops 2.8 m short of the enemy.
            if (gap < 4f || gap > 20f || !HavePath(enemy.transform.position)) return false;
            LookAt(enemy.GetCenterPoint());
            MoveTo(dt, enemy.transform.position, 2.8f, true);
        }
        else
        {
            // Other poses hold and aim, but only when the enemy is more than 5 m away (25 is 5
            // squared) and no ally blocks the shot.
            if ((enemy.transform.position - transform.position).sqrMagnitude < 25f ||
                BlockedShot(enemy)) return false;
            StopMoving();
            LookAt(enemy.GetCenterPoint());
        }
        return true;
    }

    protected override void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attackerID)
    {
        // The attacker id is resolved to a scene object. A player the companion is not hostile to
        // is ignored; everything else goes to the native near-miss handling.
        GameObject source = ZNetScene.instance.FindInstance(attackerID);
        // A friendly player's missile does not alarm the companion.
        if (source && source.TryGetComponent(out Player owner) &&
            !GetComponent<Companion>().HostileTo(owner)) return;
        base.RPC_OnNearProjectileHit(sender, center, range, attackerID);
    }

    internal void RestoreDisposition(Companion npc)
    {
        // Bound companions forget any provoker. An aggravated companion with no provoker left
        // calms down, clears the synced aggravated flag and drops a player target.
        if (npc.Patron != 0) npc.Data.Set("zsf_provoker", 0L);
        if (npc.Data.GetLong("zsf_provoker", 0) == 0 && npc.Data.GetBool(ZDOVars.s_aggravated, false))
        {
            SetAggravated(false, AggravatedReason.Damage);
            npc.Data.Set(ZDOVars.s_aggravated, false);
            if (GetTargetCreature() is Player) ClearTarget();
        }
    }

    internal void ClearTarget()
    {
        // Both target fields are emptied directly and the synced target info is cleared, so no
        // stale target survives to the next native update.
        Target(this) = null;
        Structure(this) = null;
        SetTargetInfo(ZDOID.None);
        ChargeStop();
        SetAlerted(false);
    }

    protected override void OnDamaged(float damage, Character attacker)
    {
        // Spirits and companions about to die ignore damage entirely, including the base handling.
        if (m_character is Companion memorial && (memorial.Spirit || memorial.PendingDeath)) return;
        if (damage > 0f && m_character is Companion civilian && civilian.Mine)
        {
            civilian.NoticeInjury();
            civilian.InterruptSocialRest();
            if (attacker && attacker is not Player && attacker is not Companion && !EscortThreats.ProtectedAnimal(attacker))
            {
                BreakStealth();
                lastAggressor = attacker;
                // A hostile creature is remembered as the aggressor for 3 s while following and 12
                // s otherwise. Zeroing the two timers makes the next AssignThreat and
                // NearbyAssailant rescan at once.
                aggressorUntil = Time.time + (civilian.Following ? 3f : 12f);
                nextAssignment = nextThreatCheck = 0f;
            }
        }
        // A player who strikes an unbound companion provokes it.
        if (m_character is Companion ward && attacker is Player striker)
        {
            // These returns also skip base.OnDamaged: a player hitting a bound companion or a
            // spirit, or hitting with no damage or on a client that does not own the companion,
            // gets no native damage reaction here.
            if (ward.Patron != 0 || ward.Spirit) return;
            if (damage <= 0f || !ward.Mine) return;
            // The striking player's id becomes the synced provoker that RestoreDisposition later
            // clears. A target other than this player is dropped so the native AI can pick the
            // provoker.
            ward.Data.Set("zsf_provoker", striker.GetPlayerID());
            SetAggravated(true, AggravatedReason.Damage);
            if (GetTargetCreature() != attacker) ClearTarget();
        }
        // Any damaging hit from a hostile source puts the companion on guard. Players are judged
        // by HostileTo, other attackers by IsEnemy.
        if (damage > 0f && attacker && m_character is Companion companion && companion.Mine && !companion.Spirit &&
            (attacker is Player playerAttacker ? companion.HostileTo(playerAttacker) : IsEnemy(attacker)))
            companion.ReadyForDanger();
        base.OnDamaged(damage, attacker);
    }

    /// <summary>
    /// Syncs the native follow target with the order: the living active leader while following,
    /// otherwise none. A change of follower clears the native patrol point. A guard without a
    /// native post gets zsf_post, or its current position when no post is stored.
    /// </summary>
    internal void UpdateOrder(Companion npc)
    {
        if (npc.Patron == 0) return;
        Player leader = npc.Following ? npc.ActiveLeader() : null;
        GameObject followed = leader && !leader.IsDead() ? leader.gameObject : null;
        if (GetFollowTarget() != followed)
        {
            SetFollowTarget(followed);
            if (followed) ResetPatrolPoint();
        }
        if (!npc.Following && !GetPatrolPoint(out _)) SetNativePost(this, npc.Data.GetVec3("zsf_post", transform.position));
    }

    /// <summary>
    /// True while the current target is still allowed, or when NearbyAssailant finds a close
    /// attacker.
    /// </summary>
    internal bool InMeadCombat()
    {
        Character engaged = GetTargetCreature();
        if (engaged && AllowsTarget(engaged)) return true;
        return NearbyAssailant();
    }

    /// <summary>
    /// The order of checks sets priority. Talk and recall pre-empt everything for an owned live
    /// companion. Resting, spirit and dying states return false without the native AI. Non-owned
    /// copies run only the native AI. The owned path settles lessons first, then goes through
    /// danger, water, missiles and duty in that order.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        if (!actor) actor = GetComponent<Companion>();
        if (actor && actor.Mine && !actor.Spirit && !actor.PendingDeath)
        {
            // A companion in conversation gives up combat, stands still and, unless seated or
            // resting, faces the speaker.
            Player listening = Dialogue.ConversationPartner(actor);
            if (listening)
            {
                // Being addressed is an order to stand.
                actor.CancelCombat();
                StopMoving();
                if (actor.Pose == RestPose.None) LookAt(listening.GetEyePoint());
                return true;
            }
            if (AnswerRecall(dt)) return true;
        }
        if (!actor || actor.Spirit || actor.PendingDeath || actor.Pose != RestPose.None)
        {
            // Leaving sneak when resting or dead keeps the sneak pose from sticking.
            if (actor && actor.Mine && Sneaking) SetSneaking(false);
            return false;
        }
        if (!actor.Mine)
        {
            regroup = false;
            return UpdateNativeAI(dt);
        }
        // Open timing and defence lessons are closed before new swings are read this frame.
        SettleSwing();
        SettleDefence();
        if (actor.HoldingPatronKick) { StopMoving(); return true; }
        Character enemy = GetTargetCreature();
        // A target that is a protected animal, is invulnerable to a bound companion, or does not
        // threaten the guarded leader while following, is dropped. The assignment timer is zeroed
        // so the next scan happens at once.
        if (enemy && (EscortThreats.ProtectedAnimal(enemy) || (actor.Patron != 0 &&
                FieldGuide.InvulnerablePhase(enemy)) ||
            (actor.Following && Leader() is Player guarded && ThreatToEscort(enemy, guarded) == EscortThreat.None)))
        {
            ClearTarget();
            actor.CancelCombat();
            enemy = null;
            priorityTarget = null;
            nextAssignment = 0f;
        }
        UpdateStealth(enemy);
        if (enemy && !enemy.IsDead()) actor.ReadyForDanger();
        // Unbound companions also drop targets they may no longer engage.
        if (enemy && actor.Patron == 0 && !AllowsTarget(enemy)) { ClearTarget(); enemy = null; }
        if (actor.Following && Leader() is Player trailed) RecordTrail(trailed);
        if (DefendNearby(dt)) return true;
        if (FollowByWater(enemy)) return true;
        if (RespondToMissiles()) return true;
        // A dancing companion without an enemy lets the native AI look for targets but does not
        // wander. If it found a target, the companion gets ready for danger.
        if (!enemy && actor.Dancing)
        {
            EvaluatingTargets = true;
            try { if (!UpdateNativeAI(dt)) return false; }
            finally { EvaluatingTargets = false; }
            if (!GetTargetCreature()) StopMoving();
            else actor.ReadyForDanger();
            return true;
        }
        actor.NoticeNewOpponent(enemy);
        if (!enemy && actor.WalkToCamp(dt)) return true;
        if (!enemy && actor.Following && actor.WalkToSeat(dt)) return true;
        // An unbound companion has no patrol or escort.
        if (actor.Patron == 0)
        {
            regroup = false;
            if (enemy) return FightOrEvade(dt, false);
            Evading = false;
            return UpdateNativeAI(dt);
        }
        if (actor.Following && UpdateEscort(dt, enemy)) return true;
        if (!actor.Following) regroup = false;
        bool retreat = actor.Data.GetBool("zsf_retreat", false);
        // CompanionRules.ShouldRetreat decides from the current retreat flag, health fraction and
        // whether a live enemy is near. The flag is synced only when it changes, and the retreat
        // line is spoken at most every 15 s.
        bool desireRetreat = CompanionRules.ShouldRetreat(retreat, actor.GetHealthPercentage(), enemy && !enemy.IsDead());
        if (desireRetreat != retreat)
        {
            actor.Data.Set("zsf_retreat", desireRetreat);
            if (desireRetreat && Time.time >= nextRetreatCall)
            {
                actor.Speak(Line.Retreat, true);
                nextRetreatCall = Time.time + 15f;
            }
            // A change of retreat state discards the cached shelter and forces a new search.
            nextShelter = 0f; hasShelter = false;
        }
        // While retreating the flee threshold is 1.01, above any health fraction. Otherwise the
        // world setting applies.
        m_fleeIfLowHealth = desireRetreat ? 1.01f : WorldRules.Flee;
        m_fleeTimeSinceHurt = float.MaxValue;
        if (actor.Following) return FollowAndFight(dt, desireRetreat);
        if (actor.RouteActive) return Patrol(dt, desireRetreat);
        Vector3 post = actor.Data.GetVec3("zsf_post", transform.position);
        float home = Utils.DistanceXZ(transform.position, post);
        // Hysteresis around the post: leaving farther than the radius starts the return, and it
        // ends only inside 45% of it. Example: radius 20 starts returning beyond 20 m and stops
        // inside 9 m.
        if (home > WorldRules.Radius) returning = true;
        if (home < WorldRules.Radius * 0.45f) returning = false;
        // A retreating guard more than 55% of the radius from post runs the native AI and then
        // heads for shelter between post and enemy. Shelter is searched again at most every 1.5 s.
        if (desireRetreat && home > WorldRules.Radius * 0.55f)
        {
            if (!UpdateNativeAI(dt)) return false;
            if (!enemy) return true;
            if (Time.time >= nextShelter)
            {
                nextShelter = Time.time + 1.5f;
                hasShelter = FindShelter(post, enemy.transform.position, out shelter);
            }
            if (hasShelter) MoveTo(dt, shelter, 1.2f, true); else StopMoving();
            return true;
        }
        if (!returning || desireRetreat) return FightOrEvade(dt, desireRetreat);
        if (GetTargetCreature()) ClearTarget();
        // Target selection is suppressed only for this walk home. The finally block sets the flag
        // back to false, not to its earlier value.
        actor.m_aiCannotTargetOthers = true;
        try
        {
            if (!UpdateNativeAI(dt)) return false;
            MoveTo(dt, post, 1.5f, true);
            return true;
        }
        finally { actor.m_aiCannotTargetOthers = false; }
    }

    private bool UpdateNativeAI(float dt)
    {
        // The attack window is closed after every native update, even when the update throws.
        try { return base.UpdateAI(dt); }
        finally { actor.EndAttackWindow(); }
    }

    // Candidate points around the post, away from the threat, on dry pathable ground.
    private bool FindShelter(Vector3 anchor, Vector3 threat, out Vector3 result)
    {
        // Direction from the threat toward the post. If the two nearly coincide, the companion's
        // own offset from the threat is used, and failing that its facing.
        Vector3 away = Vector3.ProjectOnPlane(anchor - threat, Vector3.up);
        if (away.sqrMagnitude < .01f) away = Vector3.ProjectOnPlane(transform.position - threat, Vector3.up);
        if (away.sqrMagnitude < .01f) away = transform.forward;
        // Each candidate is 70% of the post radius out from the post. Candidates under water
        // level, on lava or without a path are rejected.
        away = away.normalized * WorldRules.Radius * .7f;
        foreach (float angle in ShelterAngles)
        {
            result = anchor + Quaternion.Euler(0f, angle, 0f) * away;
            if (ZoneSystem.instance.GetSolidHeight(result, out float ground) && ground > ZoneSystem.instance.m_waterLevel)
            {
                result.y = ground;
                if (!ZoneSystem.instance.IsLava(result) && HavePath(result)) return true;
            }
        }
        result = default; return false;
    }

    internal bool Evading
    {
        // Reads true during either a swing evasion or a live missile response. The setter touches
        // only the swing part.
        get => evadingSwing || MissileAction != MissileResponse.None;
        private set => evadingSwing = value;
    }
    private bool evadingSwing;

    /// <summary>
    /// True when the enemy's ZDO shows a windup that has not reached its impact tick, this
    /// companion is inside the published reach and arc, and the swing can be seen. An enemy swing
    /// can be seen through CanSeeTarget or, failing that, by being in front, unobstructed and not
    /// hidden by mist. A seen swing starts a timing observation.
    /// </summary>
    private bool ThreateningSwing(Character enemy, out float reach)
    {
        reach = 0f;
        // A committed attack gives no chance to react, so no threat is reported then.
        if (!enemy || actor.Committed || !enemy.TryGetComponent(out ZNetView netView) || !netView.IsValid()) return false;
        ZDO z = netView.GetZDO();
        long impactTick = z.GetLong("zsf_trollWindup", 0);
        if (impactTick <= ZNet.instance.GetTime().Ticks) return false;
        reach = z.GetFloat("zsf_trollReach", 0f);
        if (!HeavyBlow.InArc(actor.transform.position - enemy.transform.position, enemy.transform.forward, reach, z.GetFloat("zsf_trollArc", 0f))) return false;
        Vector3 eyes = actor.GetEyePoint();
        Vector3 target = enemy.GetCenterPoint();
        bool seen = CanSeeTarget(enemy) ||
            Vector3.Dot(target - eyes, actor.transform.forward) > 0f &&
            !Physics.Linecast(eyes, target, SwingObstacles, QueryTriggerInteraction.Ignore) &&
            (m_mistVision || !ParticleMist.IsMistBlocked(eyes, target));
        if (seen) ObserveSwing(enemy, z);
        return seen;
    }

    /// <summary>
    /// Returns false only when the reaction is Absorb, so the caller fights on. Otherwise it
    /// guards, takes cover, waits to roll, rolls or walks away and reports the frame as handled.
    /// </summary>
    private bool RespondToSwing(float dt, Character enemy, ZDO z, float reach, bool canRoll)
    {
        SetAlerted(true);
        float swing = ExpectedSwing(z);
        SwingReaction reaction = actor.Reaction(swing, z.GetBool("zvc_swingBlockable", false));
        if (reaction == SwingReaction.Absorb) return false;
        // Rolling also needs a free load and stamina for one roll.
        canRoll = canRoll && !actor.IsEncumbered() && actor.HaveStamina(actor.RollCost());
        // The lesson topic combines the swing's identity key with a band from expected swing
        // power, guard strength and body armour.
        int band = DefenceLessons.Band(swing, actor.GuardStrength, actor.GetBodyArmor());
        int topic = DefenceLessons.Topic(SwingKey(z), band);
        long impact = z.GetLong("zsf_trollWindup", 0);
        // Choices are made once per swing. A new attacker also drops any cover plan left from the
        // previous one.
        if (plannedAttacker != enemy || plannedSwing != impact)
        {
            if (plannedAttacker != enemy) coverUntil = 0f;
            plannedAttacker = enemy; plannedSwing = impact; raisedGuard = false;
            Vector3 known = actor.KnownDefence(topic);
            int parry = actor.Learns ? actor.Data.GetInt(ParryKey(z)) : 0;
            // Parry attempts need a bound companion, an enemy that staggers when blocked, a shield
            // timed-block bonus above 1, stamina for two perfect-block drains, and a random roll
            // against a chance from parry practice and the topic's known value.
            aimForParry = actor.Patron != 0 && enemy.m_staggerWhenBlocked && actor.Blocker?.m_shared.m_timedBlockBonus > 1f &&
                actor.HaveStamina(actor.m_perfectBlockStaminaDrain * 2f) &&
                Random.value < DefenceLessons.TimedChance(parry, known.y);
            // Cover is preferred when the topic's third learned component is below -0.2 or rolling
            // is impossible. Evading is tried with 85% chance when the second component is below
            // -0.4.
            tryingCover = known.z < -0.2f || !canRoll;
            tryEvading = known.y < -0.4f && Random.value < 0.85f;
        }
        // Blocking is used unless an evade was chosen and a roll is possible.
        if (reaction == SwingReaction.Block && !(tryEvading && canRoll))
        {
            Attempt(enemy, z, topic, MeleeDefence.Guard);
            StopMoving();
            LookAt(enemy.GetCenterPoint());
            if (aimForParry && !raisedGuard && !actor.IsBlocking())
            {
                Vector3 estimate = actor.Learns ? actor.Data.GetVec3(SwingKey(z), Vector3.zero) : Vector3.zero;
                // Time left to impact comes from the live swing when available. Otherwise it comes
                // from the learned windup (y) if it rests on at least 2 samples (x) with a spread
                // (z) under 0.18 s. Example: learned windup 1.1 s with 0.9 s elapsed leaves 0.2 s,
                // which is still too early.
                float elapsed = IncomingSwingTiming.Elapsed(impact);
                bool live = IncomingSwingTiming.ImpactIn(enemy, out float remaining);
                if (!live && estimate.x >= 2f && estimate.z < .18f)
                {
                    remaining = estimate.y - elapsed;
                    live = true;
                }
                // For a timed parry the guard goes up only in the last 0.16 s, or after 0.24 s
                // elapsed when no timing is known.
                bool tooEarly = live ? remaining > .16f : elapsed < .24f;
                if (tooEarly) return true;
            }
            raisedGuard = true;
            actor.Brace();
            return true;
        }
        if (tryingCover && TakeCoverByLeader(dt, enemy, z, reach, topic)) return true;
        // A rolling companion holds still and faces the attacker until ReadyForSwing says the roll
        // timing is right.
        if (canRoll && !ReadyForSwing(enemy, z)) { StopMoving(); LookAt(enemy.GetCenterPoint()); return true; }
        // New escape or cover choices are made at most every 0.35 s, the cooldown set by
        // ChooseEscape. Between choices the companion walks to the last escape point.
        if (Time.time >= nextDodge)
        {
            if (ChooseEscape(enemy, z, reach, canRoll)) { Attempt(enemy, z, topic, MeleeDefence.Roll); StopMoving(); return true; }
            if (TakeCoverByLeader(dt, enemy, z, reach, topic)) return true;
        }
        if (escapeFound) WalkLeg(dt, transform.position, escape, true);
        else StopMoving();
        return true;
    }

    // Uses the leader as cover from the swing, never stepping through the swing itself.
    private bool TakeCoverByLeader(float dt, Character attacker, ZDO z, float reach, int topic)
    {
        Player guarded = Leader();
        // Cover needs a leader who is not swimming and within 14 m (196 is 14 squared).
        if (!guarded || guarded.IsSwimming() ||
            (guarded.transform.position - transform.position).sqrMagnitude > 196f)
            return false;
        // A chosen cover point is kept for 2 s before a new one is searched.
        if (Time.time >= coverUntil)
        {
            Vector3 direction = Vector3.ProjectOnPlane(
                guarded.transform.position - attacker.transform.position, Vector3.up).normalized;
            if (direction.sqrMagnitude < .5f) return false;
            // Depth behind the leader grows with how far the swing reaches past him, plus 1.1 m,
            // clamped to 2.5 to 6.5 m. Example: reach 5 m and leader 2 m from the attacker give
            // 4.1 m.
            float depth = Mathf.Clamp(reach - Utils.DistanceXZ(guarded.transform.position, attacker.transform.position) + 1.1f, 2.5f, 6.5f);
            Vector3 beyond = Vector3.Cross(Vector3.up, direction) * 1.5f;
            float side = Vector3.Dot(transform.position - guarded.transform.position, beyond);
            // A 1.5 m side offset on the companion's side of the leader. When the companion stands
            // almost exactly behind, ZDO id parity picks the side.
            if (side < -.1f || (Mathf.Abs(side) <= .1f && (actor.Data.m_uid.GetHashCode() & 1) != 0)) beyond = -beyond;
            bool found = false;
            for (int attempt = 0; attempt < 2; attempt++, beyond = -beyond)
            {
                // Both sides are tried. A candidate must be steppable and outside the swing's arc.
                if (!CanStep(guarded.transform.position + direction * depth + beyond, out Vector3 candidate) ||
                    HeavyBlow.InArc(candidate - attacker.transform.position,
                        attacker.transform.forward, reach, z.GetFloat("zsf_trollArc", 0f))) continue;
                // A route that would pass through the leader goes around his side first.
                float clearance = guarded.GetRadius() + actor.GetRadius() + .4f;
                bool passes = EscortRules.SegmentDistance2(guarded.transform.position, transform.position, candidate) < clearance * clearance;
                if (passes)
                {
                    Vector3 ground = guarded.transform.position + beyond.normalized * (clearance + .5f);
                    if (!CombatFooting(transform.position, ground, out coverFlank)) continue;
                    if (!ClearWalk(coverFlank, candidate)) continue;
                }
                else if (!ClearWalk(transform.position, candidate)) continue;
                // passingPatron makes MoveBehindLeader go to the flank point first.
                passingPatron = passes;
                behindLeader = candidate; coverUntil = Time.time + 2f;
                found = true;
                break;
            }
            if (!found) return false;
        }
        Attempt(attacker, z, topic, MeleeDefence.FallBack);
        MoveBehindLeader(dt, attacker);
        return true;
    }
    private bool tryingCover, raisedGuard;
    private bool tryEvading;
    private bool passingPatron;
    private float coverUntil;
    private Vector3 behindLeader;
    private Vector3 coverFlank;

    private void MoveBehindLeader(float dt, Character attacker)
    {
        Vector3 here = transform.position;
        // The flank leg ends within 0.5 m of the flank point.
        if (passingPatron && Utils.DistanceXZ(here, coverFlank) < .5f) passingPatron = false;
        Vector3 goal = passingPatron ? coverFlank : behindLeader;
        Vector3 travel = Vector3.ProjectOnPlane(goal - here, Vector3.up);
        // Within 0.4 m of the goal (0.16 squared) the companion stops.
        if (travel.sqrMagnitude < .16f)
        {
            StopMoving();
            return;
        }
        // When the first metre has footing, the companion strafes while facing the attacker.
        // Otherwise it walks the leg with path fallback.
        if (CombatFooting(here, here + Vector3.ClampMagnitude(travel, 1f), out _)) Strafe(travel, attacker);
        else WalkLeg(dt, here, goal, true);
    }

    /// <summary>
    /// Per-frame combat step. It runs a swing response, a counter on a staggered target, the cover
    /// hold, and rally movement; if none claims the frame, the native AI runs and its target is
    /// refined with a dive hold, counter, formation or sidestep. A retreating companion skips all
    /// but the native update.
    /// </summary>
    private bool FightOrEvade(float dt, bool retreat)
    {
        Character target = GetTargetCreature();
        // During a dodge the companion neither moves nor decides.
        if (actor.InDodge()) { StopMoving(); return true; }
        bool wasEvading = Evading;
        float reach = 0f;
        Evading = !retreat && ThreateningSwing(target, out reach);
        // The threatening swing is read from the target's own ZDO, which ThreateningSwing has just
        // checked is valid.
        ZDO threatening = Evading ? target.GetComponent<ZNetView>().GetZDO() : null;
        bool melee = CombatTactics.Role(actor.GetCurrentWeapon()) == WeaponRole.Melee;
        if (threatening != null && RespondToSwing(dt, target, threatening, reach, melee)) return true;
        // When evasion ends, the dodge cooldown and the native path timer are reset so normal
        // movement resumes at once.
        Evading = false; if (wasEvading != Evading) { nextDodge = 0f; LastPath(this) = -1000f; }
        if (!retreat && target && target.IsStaggering() && Counter(dt, target)) return true;
        // An active cover plan against the same attacker continues after the swing itself is over.
        if (!retreat && Time.time < coverUntil && target == plannedAttacker) { MoveBehindLeader(dt, target); return true; }
        if (!retreat && !Evading && !actor.HoldsDive(target) && RallyMovement(dt, target)) return true;
        EvaluatingTargets = true;
        try { if (!UpdateNativeAI(dt)) return false; }
        finally { EvaluatingTargets = false; }
        if (!retreat && target && actor.HoldsDive(target) && target == GetTargetCreature())
        {
            StopMoving();
            LookAt(target.GetCenterPoint());
        }
        else if (!retreat && GetTargetCreature() && !Counter(dt, GetTargetCreature()) &&
                 !MoveInFormation(dt, GetTargetCreature())) Sidestep(dt, GetTargetCreature());
        return true;
    }

    private bool ChooseEscape(Character enemy, ZDO threat, float reach, bool canRoll)
    {
        // A new escape is computed at most every 0.35 s. Until one is found, escapeFound stays
        // false.
        nextDodge = Time.time + .35f; escapeFound = false;
        Vector3 away = Vector3.ProjectOnPlane(transform.position - enemy.transform.position, Vector3.up).normalized;
        if (away.sqrMagnitude < .1f) away = -enemy.transform.forward;
        Vector3 side = Vector3.Cross(Vector3.up, away);
        // Without a free lane the roll still goes to the first reachable point.
        Vector3 displaced = transform.position;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Tries a 4 m step to the left, then to the right, then straight back out of reach
            // plus 2 m (at least 3 m). Example: reach 6 m at 2 m distance gives a 6 m back step.
            Vector3 direction = attempt == 0 ? side : attempt == 1 ? -side : away;
            Vector3 target = transform.position + direction * (attempt == 2
                ? Mathf.Max(3f, reach - Vector3.Distance(transform.position, enemy.transform.position) + 2f) : 4f);
            if (CanStep(target, out Vector3 ground))
            {
                // The first steppable point is kept as a fallback, so a roll still moves even when
                // every point stays inside the arc.
                if (displaced == transform.position) displaced = ground;
                if (!HeavyBlow.InArc(ground - enemy.transform.position, enemy.transform.forward, reach,
                        threat.GetFloat("zsf_trollArc", 0f)))
                {
                    escape = ground; escapeFound = true; LastPath(this) = -1000f; break;
                }
            }
        }
        // Only a rolling companion acts here; the walk toward escape is left to RespondToSwing.
        // The roll is keyed by the impact tick.
        if (canRoll) return actor.RollToward(escapeFound ? escape : displaced, threat.GetLong("zsf_trollWindup", 0));
        return false;
    }

    // Strikes a staggered or recovering enemy in melee reach.
    private bool Counter(float dt, Character enemy)
    {
        // Counters only an enemy that is staggering or whose published recovery tick is still
        // ahead, and that may be engaged and can be seen.
        if (!enemy || actor.Committed || !enemy.TryGetComponent(out ZNetView netView) || !netView.IsValid() ||
            !enemy.IsStaggering() && netView.GetZDO().GetLong("zsf_trollRecovery", 0) <= ZNet.instance.GetTime().Ticks ||
            !AllowsTarget(enemy) || !CanSeeTarget(enemy)) return false;
        ItemDrop.ItemData weapon = actor.GetCurrentWeapon();
        if (CombatTactics.Role(weapon) != WeaponRole.Melee || !CanUseAttack(weapon)) return false;
        float gap = Vector3.Distance(transform.position, enemy.transform.position) - enemy.GetRadius();
        // Within 2 m beyond weapon range the companion closes in; farther away it leaves the enemy
        // to other logic.
        if (gap >= weapon.m_shared.m_aiAttackRange)
        {
            if (gap > weapon.m_shared.m_aiAttackRange + 2f) return false;
            MoveTo(dt, enemy.transform.position, 1f, true);
            return true;
        }
        LookAt(enemy.GetCenterPoint());
        // Strikes only when the native attack interval, the weapon's AI interval and the facing
        // angle all allow it. The frame counts as handled even without a strike.
        if (actor.GetTimeSinceLastAttack() >= m_minAttackInterval &&
            Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval && !IsTakingOff() &&
            IsLookingAt(enemy.transform.position, weapon.m_shared.m_aiAttackMaxAngle, weapon.m_shared.m_aiInvertAngleCheck))
            NativeStrike(this, enemy, false);
        return true;
    }

    private bool MeleePartner(Companion c)
    {
        // A partner is a different living companion bound to the same patron within 32 m.
        return c && c != actor && c.Patron == actor.Patron && !c.Spirit && !c.PendingDeath && (c.transform.position - transform.position).sqrMagnitude < 32f * 32f;
    }

    internal bool AssignedToMelee(Character enemy)
    {
        if (!enemy) return false;
        foreach (Companion fellow in Companion.All)
        {
            if (!MeleePartner(fellow)) continue;
            // Owned fellows are read from their live brain. Others are read from the target id and
            // melee flag they publish through AssignThreat.
            bool assigned = fellow.Mine
                ? fellow.Brain.GetTargetCreature() == enemy && CombatTactics.Role(fellow.GetCurrentWeapon()) == WeaponRole.Melee
                : fellow.Data.GetBool(SharedMelee, false) && fellow.Data.GetZDOID(SharedTarget) == enemy.GetZDOID();
            if (assigned) return true;
        }
        return false;
    }

    // Chooses the most pressing threat to the escorted leader within the follow radius.
    internal void AssignThreat(ref bool heard, ref bool seen)
    {
        // Runs only for an owned, bound companion. The scan below is throttled to every 0.22 s,
        // while the switch at the end runs on every call.
        if (!actor || !actor.Mine || actor.Patron == 0) return;
        Character current = GetTargetCreature();
        Player leader = Leader();
        if (Time.time >= nextAssignment)
        {
            nextAssignment = Time.time + .22f; priorityTarget = null;
            bool melee = CombatTactics.Role(actor.GetCurrentWeapon()) == WeaponRole.Melee;
            ZDOID currentId = current ? current.GetZDOID() : ZDOID.None;
            // The current target and melee role are published even when no scan follows, so
            // fellows see up-to-date assignments.
            if (actor.Data.GetZDOID(SharedTarget) != currentId) actor.Data.Set(SharedTarget, currentId);
            if (actor.Data.GetBool(SharedMelee, false) != melee) actor.Data.Set(SharedMelee, melee);
            // No new threat is picked without a leader, while regrouping, sneaking, barred from
            // targeting or withdrawing, or when the companion is outside the follow radius.
            if (!leader || regroup || Sneaking || actor.m_aiCannotTargetOthers || actor.Withdrawing) return;
            float radius = FollowRadius;
            if (!EscortRules.Inside(transform.position, leader.transform.position, radius)) return;
            EscortThreat worst = EscortThreat.None; float severity = float.MaxValue;
            NearbyCharacters.Collect(leader.transform.position, radius, threatCandidates);
            foreach (Character candidate in threatCandidates)
            {
                if (!candidate || candidate == actor || candidate == leader || !EscortRules.Inside(candidate.transform.position, leader.transform.position, radius) || !IsEnemy(candidate)) continue;
                EscortThreat rank = ThreatToEscort(candidate, leader);
                if (rank == EscortThreat.None || rank < worst || !PerceivesThreat(candidate)) continue;
                // Leader-rank threats are measured from the leader, others from the companion. The
                // current target gets a 1.25 m bonus, so a near tie does not switch targets.
                Vector3 toLeader = candidate.transform.position - (rank == EscortThreat.Leader ? leader.transform.position : transform.position);
                float distance = toLeader.magnitude - (candidate == current ? 1.25f : 0f);
                if (!melee && rank == EscortThreat.Leader)
                {
                    // A ranged companion prefers foes no melee partner has taken, and those behind the leader.
                    if (AssignedToMelee(candidate)) distance += radius;
                    // A foe a melee partner already took counts a full radius farther; one behind
                    // the leader counts 2 m closer.
                    if (Vector3.Dot(toLeader, leader.transform.forward) < 0f) distance -= 2f;
                }
                // Since lower ranks were skipped, rank != worst means a higher rank.
                if (rank != worst || distance < severity) { worst = rank; severity = distance; priorityTarget = candidate; }
            }
        }
        // A target change needs a new priority target, an uncommitted companion that may target,
        // and a target that is allowed and noticed.
        if (!priorityTarget || priorityTarget == current || actor.Committed || actor.Withdrawing || actor.m_aiCannotTargetOthers ||
            !AllowsTarget(priorityTarget) || !PerceivesThreat(priorityTarget)) return;
        // The old target is nulled first so SetTarget installs the new one from scratch. The
        // caller's heard and seen flags are updated to match.
        Target(this) = null; SelectTarget(this, priorityTarget); SetAlerted(true); SetTargetInfo(priorityTarget.GetZDOID());
        heard = CanHearTarget(priorityTarget); seen = CanSeeTarget(priorityTarget);
    }

    private bool PerceivesThreat(Character target)
    {
        // Perception also counts a shooter just seen or anything within 4 m (16 squared) with no
        // wall between.
        return RemembersShot(target) || CanSeeTarget(target) || CanHearTarget(target) ||
            (transform.position - target.transform.position).sqrMagnitude <= 16f &&
            !Physics.Linecast(actor.GetCenterPoint(), target.GetCenterPoint(), WallMask, QueryTriggerInteraction.Ignore);
    }

    internal static int ParryKey(ZDO attacker)
    {
        // Parry and strength keys mix their own salt with the swing key, so each swing type keeps
        // separate records.
        return ParrySalt * 397 ^ SwingKey(attacker);
    }
    private static int StrengthKey(ZDO z)
    {
        return StrengthSalt * 397 ^ SwingKey(z);
    }
    /// <summary>
    /// Scales the swing's published power by the strength factor this companion has learned for
    /// that swing, clamped to 1..2.5. Example: power 40 with a factor of 1.6 is expected as 64.
    /// Unlearning or unbound companions use the raw power.
    /// </summary>
    internal float ExpectedSwing(ZDO z)
    {
        float stored = z.GetFloat("zvc_swingPower", 0f);
        float learned = actor.Learns && actor.Patron != 0 ?
            Mathf.Clamp(actor.Data.GetFloat(StrengthKey(z), 1f), 1f, 2.5f) : 1f;
        return stored * learned;
    }

    private static bool ActiveSwing(ZDO z)
    {
        // A swing counts as active from windup until its recovery tick, and only when it has
        // positive published power.
        if (z == null || z.GetFloat("zvc_swingPower", 0f) <= 0f) return false;
        long now = ZNet.instance.GetTime().Ticks;
        return z.GetLong("zsf_trollWindup", 0) > now || z.GetLong("zsf_trollRecovery", 0) > now;
    }

    private void Attempt(Character enemy, ZDO z, int topic, MeleeDefence action)
    {
        // Lessons are kept only by learning, bound companions, and never against players or
        // companions.
        if (!actor.Learns || actor.Patron == 0 || enemy is Player or Companion) return;
        long impact = z.GetLong("zsf_trollWindup", 0);
        // A new lesson opens for each swing, identified by the enemy ZDO and the impact tick, and
        // closes the previous one first.
        if (lessonSwing != z || lessonEnd != impact)
        {
            FinishDefenceLesson(); lessonEnemy = enemy; lessonSwing = z; lessonEnd = impact; lessonTopic = topic;
            atRisk = Threatens(enemy, actor); blocked = contact = false; receivedDamage = 0f;
            // The damage budget for a good guard is 12% of current health, at most 16. Example:
            // 100 health gives 12, and 200 health gives 16.
            healthBudget = Mathf.Min(16f, actor.GetHealth() * .12f);
        }
        usedDefence = action;
    }

    internal void DefenceContact(Character attacker, float raw, float loss)
    {
        if (!actor || !actor.Learns || actor.Patron == 0 || !attacker || attacker is Player or Companion) return;
        ZDO z = CompanionBeds.Data(attacker);
        if (!ActiveSwing(z)) return;
        int key = StrengthKey(z);
        // The learned strength factor moves halfway toward the observed ratio of raw damage to
        // published power, clamped to 1..2.5. Example: known 1, raw 80, power 40 gives a ratio of
        // 2 and a new factor of 1.5.
        float used = Mathf.Clamp(raw / z.GetFloat("zvc_swingPower", 0f), 1f, 2.5f);
        float known = actor.Data.GetFloat(key, 1f);
        if (!Mathf.Approximately(used, known))
            actor.Data.Set(key, Mathf.Lerp(known, used, .5f));
        // Contact and damage count toward the open lesson only when they come from its enemy.
        if (lessonEnemy == attacker) { contact = true; receivedDamage += loss; }
    }
    internal void BlockLanded(Character attacker, bool perfect)
    {
        // The block mark is set before the learning filters, so the open lesson sees it even when
        // no parry practice is recorded.
        if (lessonEnemy == attacker) blocked = true;
        if (!actor || !actor.Learns || actor.Patron == 0 || !attacker || attacker is Player or Companion) return;
        ZDO z = CompanionBeds.Data(attacker);
        if (!ActiveSwing(z)) return;
        int parryKey = ParryKey(z);
        int parries = actor.Data.GetInt(parryKey, 0);
        // Parry practice grows by 2 for a perfect block and 1 otherwise, capped at 16.
        if (parries < 16) actor.Data.Set(parryKey, Mathf.Min(16, parries + (perfect ? 2 : 1)), false);
    }
    private void FinishDefenceLesson()
    {
        if (lessonSwing == null) return;
        if (lessonEnemy && lessonSwing.m_uid == lessonEnemy.GetZDOID() && actor.Learns && actor.Patron != 0)
        {
            // The lesson counts only if the enemy's recorded impact falls within 4 s (40000000
            // ticks) before the expected end, and the companion was in danger or was hit.
            long impact = lessonSwing.GetLong(HeavyBlow.ImpactAt, 0);
            const long window = 40000000;
            if (impact >= lessonEnd - window && impact <= lessonEnd && (atRisk || contact))
            {
                // Guarding succeeds when the block landed and damage stayed within budget. Other
                // defences succeed on no contact or under 0.1 damage. A guard never touched by the
                // swing teaches nothing.
                bool good = usedDefence == MeleeDefence.Guard ? blocked && receivedDamage <= healthBudget : !contact || receivedDamage < .1f;
                if (usedDefence != MeleeDefence.Guard || contact)
                    actor.RememberTactic(lessonTopic, DefenceLessons.Outcome(actor.Data.GetVec3(lessonTopic, Vector3.zero), usedDefence, good));
            }
        }
        // The lesson is cleared whether or not it was recorded.
        lessonSwing = null; lessonEnemy = null;
    }

    // Cancelled swings and lost attackers end the lesson without waiting for a repeat.
    internal void SettleDefence(bool final = false)
    {
        if (lessonSwing == null) return;
        long now = ZNet.instance.GetTime().Ticks;
        long impact = lessonSwing.GetLong(HeavyBlow.ImpactAt, 0);
        const long window = 40000000;
        // A lesson also closes when forced, when the enemy is gone, when its end has passed, or
        // 0.25 s (2500000 ticks) after an impact inside the window.
        if (final || !lessonEnemy || now > lessonEnd ||
            impact >= lessonEnd - window && now - impact > 2500000) FinishDefenceLesson();
    }

    // The leader is resolved at most every half second.
    internal Player Leader()
    {
        if (!actor) actor = GetComponent<Companion>();
        if (!actor || !actor.Following || actor.Patron == 0) return null;
        // The cache refreshes when the leader id changes or every 0.5 s.
        if (checkedLeader != actor.LeaderId || Time.time >= checkLeaderAt)
        {
            checkedLeader = actor.LeaderId;
            checkLeaderAt = Time.time + .5f;
            leader = actor.ActiveLeader();
            leaderView = leader ? leader.GetComponent<ZNetView>() : null;
        }
        // A dead or teleporting leader reads as none, though the cache keeps him.
        return leader && !leader.IsDead() && !leader.IsTeleporting() ? leader : null;
    }
    private Player leader;
    private ZNetView leaderView;
    private long checkedLeader;
    private float checkLeaderAt;
    private bool regroup;

    /// <summary>
    /// The follow radius comes from world rules, adjusted by the leader's published preference when
    /// leaders may choose it.
    /// </summary>
    internal float FollowRadius => EscortRules.Radius(WorldRules.Follow,
        WorldRules.CanChooseFollow && leaderView && leaderView.IsValid()
            ? leaderView.GetZDO().GetFloat(WorldRules.PreferenceKey, 0f) : 0f);

    internal bool AllowsTarget(Character target)
    {
        // Sneaking and recalled companions engage nothing.
        if (!target || target.IsDead() || Sneaking || CalledBack || EscortThreats.ProtectedAnimal(target)) return false;
        if (!actor) actor = GetComponent<Companion>();
        if (!actor) return false;
        if (actor.Patron == 0) return WildMayEngage(target);
        if (FieldGuide.InvulnerablePhase(target)) return false;
        // A guard may engage only inside its guard area.
        if (!actor.Following) return actor.InGuardArea(target.transform.position);
        // A follower only engages threats to the escort inside the follow radius.
        Player leader = Leader();
        return leader && !regroup && EscortRules.Inside(transform.position, leader.transform.position, FollowRadius) &&
               EscortRules.Inside(target.transform.position, leader.transform.position, FollowRadius) &&
               ThreatToEscort(target, leader) != EscortThreat.None;
    }

    private bool UpdateEscort(float dt, Character enemy)
    {
        // Handles regrouping. far means the enemy is outside the follow radius. EscortRules.Return
        // decides from the previous synced regroup state, the leader's offset and velocity, the
        // radius and far, so the state has memory.
        Player leader = Leader(); float radius = FollowRadius;
        bool far = enemy && leader && !EscortRules.Inside(enemy.transform.position, leader.transform.position, radius);
        bool wasRegrouping = actor.Data.GetBool("zsf_regroup", false);
        bool veryFar = !leader || EscortRules.Return(wasRegrouping,
            leader ? leader.transform.position - transform.position : Vector3.zero, leader ? leader.GetVelocity() : Vector3.zero, radius, far);
        if (veryFar != regroup || far) LastPath(this) = -1000f;
        regroup = veryFar;
        if (veryFar != wasRegrouping) actor.Data.Set("zsf_regroup", veryFar);
        if (far) actor.CancelCombat();
        // An enemy outside the radius is always dropped. While regrouping, any target or alert is
        // dropped too.
        if (far || veryFar && (enemy || IsAlerted())) ClearTarget();
        if (!veryFar) return false;
        actor.CancelCombat();
        GameObject followed = leader ? leader.gameObject : null;
        if (GetFollowTarget() != followed) SetFollowTarget(followed);
        bool previous = actor.m_aiCannotTargetOthers;
        actor.m_aiCannotTargetOthers = true;
        // While regrouping the native AI may not pick targets. A false from it still reports the
        // frame as handled.
        try { if (!UpdateNativeAI(dt)) return true; }
        finally { actor.m_aiCannotTargetOthers = previous; }
        if (leader) FollowTrail(dt, leader, true);
        else StopMoving();
        return true;
    }

    private bool FollowAndFight(float dt, bool retreat)
    {
        returning = false; if (!FightOrEvade(dt, retreat)) return false;
        Player player = Leader();
        // When the companion's running direction would carry it across the follow edge, it starts
        // regrouping at once and drops the fight.
        if (player && EscortRules.CrossingEdge(transform.position - player.transform.position,
                actor.GetMoveDir() * actor.m_runSpeed, player.GetVelocity(), FollowRadius))
        { regroup = true; actor.Data.Set("zsf_regroup", true); ClearTarget(); actor.CancelCombat(); LastPath(this) = -1000f; FollowTrail(dt, player, true); }
        return true;
    }

    internal bool CanStep(Vector3 candidate, out Vector3 ground)
    {
        ground = candidate;
        // Ground must be solid, above water level and within 1.7 m of the current height. The
        // point is then lifted 0.08 m.
        if (!ZoneSystem.instance.GetSolidHeight(candidate, out float height) || height <= ZoneSystem.instance.m_waterLevel ||
            Mathf.Abs(height - transform.position.y) > 1.7f) return false;
        ground.y = height + .08f;
        if (actor.Following)
        {
            Player leader = Leader();
            if (!leader) return false;
            // While regrouping, the limit widens to the current distance from the leader, so a
            // companion already outside may still step.
            float cap = regroup ? Mathf.Max(FollowRadius, Vector3.Distance(transform.position, leader.transform.position)) : FollowRadius;
            if (!EscortRules.Inside(ground, leader.transform.position, cap))
                return false;
        }
        else if (actor.Patron != 0 && !actor.InGuardArea(ground)) return false;
        return !ZoneSystem.instance.IsLava(ground) && HavePath(ground);
    }

    // Every new order starts from fresh movement state.
    internal void ResetOrders()
    {
        // All movement caches, the trail, recall state, regroup and target picks are cleared. The
        // native path timer is reset so the new order plans fresh.
        ForgetFormationPoint();
        ResetTrailRecovery();
        ResetMissileFootwork();
        trailLeader = null; trailCount = 0; nextTrailCheck = 0f;
        if (!actor) actor = GetComponent<Companion>();
        ResetRecall();
        regroup = returning = Evading = false;
        priorityTarget = null; nextAssignment = 0f; EndFiringStep();
        alarmTarget = null; actor.Data.Set("zsf_regroup", false); LastPath(this) = -1000f;
    }

    internal bool Sneaking { get; private set; }

    internal void BreakStealth()
    {
        // Stealth stays off for 4 s after any break.
        fightUntil = Time.time + 4f;
        SetSneaking(false);
    }
    private void SetSneaking(bool value)
    {
        if (Sneaking == value) return;
        Sneaking = value;
        // Visible pose follows the flag only on changes.
        actor?.SneakPose(value);
    }
    private readonly List<Character> scouts = new List<Character>();
    private void UpdateStealth(Character opponent)
    {
        Player leader = actor.Following ? Leader() : null;
        // Sneaking only mirrors a crouching leader on land while following.
        if (!leader || actor.IsSwimming() || !leader.IsCrouching()) { SetSneaking(false); return; }
        // Stealth breaks for a live opponent only while not yet sneaking. It also breaks when the
        // leader attacks, or when the leader's PlayerOpener tick lies in the future.
        if ((opponent && !opponent.IsDead() && !Sneaking) ||
            leader.InAttack() || leaderView && leaderView.IsValid() && leaderView.GetZDO().GetLong(PlayerOpener.Key, 0) > ZNet.instance.GetTime().Ticks)
        { BreakStealth(); return; }
        if (Time.time < fightUntil) return;
        if (Time.time >= stealthCheck)
        {
            stealthCheck = Time.time + .18f;
            Vector3 here = transform.position;
            // Every 0.18 s, any non-protected creature within 32 m that targets the companion or
            // leader and can be seen or heard breaks stealth.
            NearbyCharacters.Collect(here, 32f, scouts);
            foreach (Character candidate in scouts)
                if (candidate && !candidate.IsDead() && !EscortThreats.ProtectedAnimal(candidate) && (candidate.transform.position - here).sqrMagnitude <= 1024f &&
                    (Threatens(candidate, actor) || Threatens(candidate, leader)) && (CanSeeTarget(candidate) || CanHearTarget(candidate)))
                { BreakStealth(); return; }
        }
        SetSneaking(true);
    }

    /// <summary>
    /// True when an attack now would leave too little stamina for the roll or block a swing already
    /// aimed at this companion would call for. It returns false early when stamina covers the
    /// attack plus a block drain.
    /// </summary>
    internal bool ReserveDefence(Character target, ItemDrop.ItemData weapon, bool secondary)
    {
        Attack attack = secondary ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
        if (attack == null || attack.m_attackStamina <= 0f || actor.Patron == 0 || target.IsFlying() ||
            actor.HaveStamina(attack.m_attackStamina + actor.m_blockStaminaDrain)) return false;
        Character swinger = NearbyAssailant();
        if (!swinger || !swinger.TryGetComponent(out ZNetView net) || !net.IsValid()) return false;
        ZDO z = net.GetZDO(); long now = ZNet.instance.GetTime().Ticks;
        if (z.GetLong("zsf_trollWindup", 0) <= now ||
            !HeavyBlow.InArc(transform.position - swinger.transform.position, swinger.transform.forward,
                z.GetFloat("zsf_trollReach", 0f), z.GetFloat("zsf_trollArc", 0f))) return false;
        SwingReaction response = actor.Reaction(ExpectedSwing(z), z.GetBool("zvc_swingBlockable", false));
        float stamina = response == SwingReaction.Roll ? actor.RollCost() :
                        response == SwingReaction.Block ? actor.m_blockStaminaDrain : 0f;
        return stamina > 0f && !actor.HaveStamina(attack.m_attackStamina + stamina);
    }
    private EscortThreat ThreatToEscort(Character enemy, Player player)
    {
        // Only creatures run by a MonsterAI can threaten the escort; players and companions never
        // do.
        if (!enemy || !player || enemy is Player or Companion || enemy.IsDead() || enemy.GetBaseAI() is not MonsterAI ai)
            return EscortThreat.None;
        Vector3 aboutLeader = enemy.transform.position - player.transform.position;
        Vector3 aboutMark = enemy.transform.position - transform.position;
        bool shotLeader = LeaderUnderAttack.HitBy(leaderView ? leaderView.GetZDO() : null, enemy);
        // watching means the enemy targets the leader or has shot him. advancing means it is the
        // recent aggressor.
        bool watching = Threatens(enemy, player) || shotLeader, advancing = enemy == lastAggressor && Time.time < aggressorUntil;
        bool holdingFire = RemembersShot(enemy);
        bool aggressive = Threatens(enemy, actor) || advancing || holdingFire;
        Vector3 nearest = watching ? aboutLeader : aboutMark, velocity = enemy.GetVelocity(); nearest.y = velocity.y = 0f;
        // Charging means closing faster than 1.25 m/s from beyond 6 m without attacking or holding
        // fire. A ranged foe that already shot the leader does not count as charging.
        bool charging = nearest.sqrMagnitude > 36f && !enemy.InAttack() &&
            Vector3.Dot(velocity, nearest.normalized) > 1.25f && !holdingFire &&
            (!shotLeader || enemy is not Humanoid foe || !Companion.RangedAttack(foe.GetCurrentWeapon()));
        // Imminent means within 4 m and attacking or advancing, or within about 2.2 m (5 squared)
        // of the companion.
        bool imminent = aboutMark.sqrMagnitude <= 16f && (advancing || enemy.InAttack() || aboutMark.sqrMagnitude <= 5f);
        // Within 3.5 m of leader or companion, an untamed creature threatens the ward unless it is
        // aggravatable and still calm.
        bool threatensWard = Mathf.Min(aboutLeader.sqrMagnitude, aboutMark.sqrMagnitude) <= 12.25f &&
            !enemy.TryGetComponent(out Tameable _) &&
            (!ai.IsAggravatable() || ai.IsAggravated());
        return EscortThreats.Rank(watching, aggressive, imminent, charging, threatensWard);
    }
    internal bool CalledBack => actor && actor.Data != null && actor.Data.GetLong(ReturningTo) != 0;
    internal void ResetRecall()
    {
        closeToLeaderSince = -1f;
        // Stamps now as the last recall received, so only signals sent later trigger a new return.
        actor.Data.Set(LastRecall, ZNet.instance.GetTime().Ticks);
        if (CalledBack) actor.Data.Set(ReturningTo, 0L);
    }
    private float closeToLeaderSince = -1f;
    private bool AnswerRecall(float dt)
    {
        if (!actor.Following || actor.Patron == 0) return false;
        Player leader = Leader();
        if (!leader || !leaderView || !leaderView.IsValid()) return false;
        long leaderId = leader.GetPlayerID();
        long signal = leaderView.GetZDO().GetLong(FollowerRecall.Signal);
        ZDO data = actor.Data;
        // A recall newer than the last one received, and not from the future, drops the current fight.
        if (signal > data.GetLong(LastRecall) && signal <= ZNet.instance.GetTime().AddSeconds(2d).Ticks)
        {
            data.Set(LastRecall, signal); data.Set(ReturningTo, leaderId);
            closeToLeaderSince = -1f;
            ClearTarget(); actor.CancelCombat();
            actor.InterruptSocialRest();
            EndFiringStep(); ResetMissileFootwork(); coverUntil = 0f; ForgetFormationPoint();
            Evading = false; priorityTarget = lastAggressor = null; nearAttacker = null;
            data.Set(SharedTarget, ZDOID.None); LastPath(this) = -1000f;
        }
        long to = data.GetLong(ReturningTo);
        if (to == 0) return false;
        // A recall to a different leader is dropped.
        if (to != leaderId)
        { data.Set(ReturningTo, 0L); return false; }
        if (GetTargetCreature() || IsAlerted()) ClearTarget();
        Vector3 gap = leader.transform.position - transform.position;
        // The return is done after 3 s within 4 m and 1.5 m height of the leader with a clear
        // walk, or at once when the companion sits on the leader's vessel.
        bool reached = actor.Pose == RestPose.Ship && CompanionTravel.Vessel(leader) ||
            gap.sqrMagnitude <= 16f && Mathf.Abs(gap.y) <= 1.5f &&
            ClearWalk(transform.position, leader.transform.position);
        if (!reached) closeToLeaderSince = -1f;
        else if (closeToLeaderSince < 0f) closeToLeaderSince = Time.time;
        else if (Time.time - closeToLeaderSince >= 3f)
        { data.Set(ReturningTo, 0L); return false; }
        // A resting companion on the vessel keeps the recall but does not move.
        if (actor.Pose != RestPose.None) return true;
        RecordTrail(leader);
        if (!FollowByWater(null)) FollowTrail(dt, leader, !reached);
        return true;
    }

    internal bool ClearWalk(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        // More than 2 m of height difference is never a clear walk.
        if (Mathf.Abs(delta.y) > 2f) return false;
        float distance = delta.magnitude;
        // A 0.25 m sphere swept at knee height (0.85 m) along the segment. A segment under 0.05 m
        // always counts as clear.
        return distance < .05f || !Physics.SphereCast(from + Vector3.up * .85f, .25f, delta / distance, out _, distance, WallMask, QueryTriggerInteraction.Ignore);
    }

    internal bool CanApproachSeat(Vector3 point) =>
        actor && (actor.WithinSeatReach(point) || HavePath(point));

    internal void ApproachSeat(float dt, Vector3 point)
    {
        if (actor.WithinSeatReach(point)) { StopMoving(); return; }
        MoveTo(dt, point, 0.6f, false);
    }

    private bool singleFile;
    private float nextPassageCheck;

    private bool Passage(Vector3 here, Vector3 towards)
    {
        // With fewer than two companions there is nothing to queue behind.
        if (Companion.All.Count < 2 || towards.sqrMagnitude < .09f) return false;
        if (Time.time < nextPassageCheck) return singleFile;
        nextPassageCheck = Time.time + .18f;
        Vector3 forward = Vector3.ProjectOnPlane(towards, Vector3.up).normalized;
        Vector3 beyond = Vector3.Cross(Vector3.up, forward);
        Vector3 eyes = here + Vector3.up * .85f + forward * .55f;
        // A passage is narrow when walls lie within 1.5 m on both sides just ahead. The result is
        // cached for 0.18 s.
        singleFile = Physics.Raycast(eyes, beyond, 1.5f, WallMask, QueryTriggerInteraction.Ignore) &&
                     Physics.Raycast(eyes, -beyond, 1.5f, WallMask, QueryTriggerInteraction.Ignore);
        return singleFile;
    }

    // In a narrow passage a companion waits behind a fellow who is ahead of him.
    private bool QueueThrough(Vector3 here, Vector3 goal, Player player)
    {
        if (!Passage(here, goal - here)) return false;
        Vector3 forward = Vector3.ProjectOnPlane(goal - here, Vector3.up).normalized;
        foreach (Companion fellow in Companion.All)
        {
            if (!fellow || fellow == actor || !fellow.Following || fellow.Spirit || fellow.PendingDeath ||
                fellow.LeaderId != player.GetPlayerID()) continue;
            // Only fellows of the same leader within 1.5 m and 0.8 m height count.
            Vector3 gap = fellow.transform.position - here;
            if (gap.sqrMagnitude > 2.25f || Mathf.Abs(gap.y) > .8f) continue;
            float ahead = Vector3.Dot(gap, forward);
            // A tie is broken by identity so only one of two level companions waits.
            if (ahead < -.12f || ahead < .12f && string.CompareOrdinal(fellow.SoulId, actor.SoulId) >= 0) continue;
            if (!ClearWalk(here, fellow.transform.position)) continue;
            ResetTrailRecovery();
            StopMoving();
            return true;
        }
        return false;
    }

    private bool FollowTrail(float dt, Player player, bool hurry)
    {
        Vector3 here = transform.position, goal = player.transform.position;
        float gap = Utils.DistanceXZ(here, goal);
        bool direct = ClearWalk(here, goal);
        // Stand-still hysteresis: stop inside the calm radius, then stay stopped until past the
        // settle radius. Example: radius 10 gives 3.3 and 4.8 m; radius 6 gives 2.7 and about 4.3
        // m.
        float calmRadius = Mathf.Min(3.3f, FollowRadius * .45f);
        float settleRadius = Mathf.Min(4.8f, FollowRadius * .72f);
        if (!hurry && direct && Mathf.Abs(here.y - goal.y) < 1.3f &&
            gap <= (settled ? settleRadius : calmRadius))
        {
            settled = true;
            ResetTrailRecovery();
            StopMoving();
            return true;
        }
        settled = false;
        if (!direct)
        {
            // Trail points already reached are dropped.
            for (int index = 0; index < trailCount; index++)
            {
                // Index 0 is the newest trail point. Finding a reached point drops it and every
                // older point.
                Vector3 passed = trail[(trailHead - index + trail.Length) % trail.Length];
                if (Mathf.Abs(here.y - passed.y) < .85f && Utils.DistanceXZ(here, passed) < .75f)
                {
                    trailCount = index;
                    break;
                }
            }
            for (int index = 0; index < trailCount; index++)
            {
                Vector3 candidate = trail[(trailHead - index + trail.Length) % trail.Length];
                float distance = Utils.DistanceXZ(here, candidate);
                // The companion walks to the newest remaining point 0.45 to 9 m away with a clear
                // walk.
                if (distance < .45f || distance > 9f || !ClearWalk(here, candidate)) continue;
                if (!QueueThrough(here, candidate, player)) WalkLeg(dt, here, candidate, hurry || distance > 4f);
                return true;
            }
            if (Time.time >= nextRouteCheck)
            {
                LastPath(this) = -1000f;
                nextRouteCheck = Time.time + .8f;
            }
            // With no usable trail point, path search is retried at most every 0.8 s toward the
            // leader.
            if (!RecoverTrail(here, goal, !Sneaking)) MoveTo(dt, goal, .8f, !Sneaking);
            return true;
        }
        if (Passage(here, goal - here))
        {
            if (!QueueThrough(here, goal, player)) WalkLeg(dt, here, goal, hurry);
            return true;
        }
        Vector3 attention = travelHeading.sqrMagnitude > .1f ? travelHeading : player.transform.forward;
        int place = EscortIndex(player);
        // The escort slot lies behind the leader along his travel heading, 2.5 m plus 0.35 m per
        // earlier escort, capped at 45% of the radius, and 1.05 m to a side that alternates by
        // index. Example: index 2 with radius 10 sits 3.2 m back.
        float side = (place % 2 == 0 ? 1f : -1f) * 1.05f;
        Vector3 slot = goal - attention * Mathf.Min(2.5f + place * .35f, FollowRadius * .45f) +
                       Vector3.Cross(Vector3.up, attention) * side;
        // The slot falls back to the leader's own position if it cannot be walked to or has no
        // ground beneath.
        if (!ClearWalk(goal, slot) || !ClearWalk(here, slot) || !Physics.Raycast(slot + Vector3.up * .5f, Vector3.down, 1.2f, WallMask, QueryTriggerInteraction.Ignore)) slot = goal;
        WalkLeg(dt, here, slot, hurry || gap > 6f);
        return true;
    }

    private void WalkLeg(float dt, Vector3 here, Vector3 goal, bool run)
    {
        run &= !Sneaking;
        Vector3 distance = goal - here;
        // Within 0.5 m (0.25 squared) the companion stops.
        if (distance.sqrMagnitude < .25f) { StopMoving(); return; }
        if (RecoverTrail(here, goal, run)) return;
        Vector3 probe = here + Vector3.ClampMagnitude(distance, 1.1f);
        // Short legs up to 8 m with ground 1.1 m ahead are walked directly without pathfinding.
        if (distance.sqrMagnitude <= 64f && Mathf.Abs(distance.y) < 1.1f &&
            SupportedLanding(probe, here.y, .8f, .75f, out _))
        {
            MoveTowards(Vector3.ProjectOnPlane(distance, Vector3.up), run);
            return;
        }
        MoveTo(dt, goal, .55f, run);
    }

    private bool Threatens(Character enemy, Character victim)
    {
        if (!enemy || !victim || enemy.GetBaseAI() is not MonsterAI ai) return false;
        ZNetView view = enemy.GetComponent<ZNetView>();
        // The enemy's owner reads its live target. Other clients rely on the target id it
        // publishes.
        if (view && view.IsValid()) return view.IsOwner() ? ai.GetTargetCreature() == victim : view.GetZDO().GetZDOID("zsf_visible_threat") == victim.GetZDOID();
        return false;
    }

    internal bool WildMayEngage(Character other)
    {
        if (!actor) actor = GetComponent<Companion>();
        // Unbound companions never fight companions and only fight players they are hostile to.
        if (!actor || !other || other == actor || other.IsDead() || EscortThreats.ProtectedAnimal(other) || other is Companion) return false;
        if (other is Player victim) return actor.HostileTo(victim);
        if (other == lastAggressor && Time.time < aggressorUntil) return true;
        if (other.GetBaseAI() is not MonsterAI ai) return false;
        // A creature hunting any player or companion may be engaged.
        if (ai.GetTargetCreature() is Player or Companion) return true;
        ZNetView view = other.GetComponent<ZNetView>();
        return view && view.IsValid() && !view.IsOwner() && view.GetZDO().GetZDOID("zsf_visible_threat") != ZDOID.None;
    }

    private readonly List<Character> assailantCandidates = new List<Character>();
    internal Character NearbyAssailant()
    {
        if (!actor) actor = GetComponent<Companion>();
        if (!actor) return null;
        // The result is cached for 0.18 s; a cached attacker that died meanwhile reads as none.
        if (Time.time < nextThreatCheck)
            return nearAttacker && !nearAttacker.IsDead() && !EscortThreats.ProtectedAnimal(nearAttacker) ? nearAttacker : null;
        nextThreatCheck = Time.time + .18f;
        nearAttacker = null;
        float closest = 81f; bool attacking = false;
        Vector3 here = transform.position;
        long now = ZNet.instance.GetTime().Ticks;
        NearbyCharacters.Collect(here, 9f, assailantCandidates);
        foreach (Character candidate in assailantCandidates)
        {
            if (!candidate || candidate == actor) continue;
            float distance = (candidate.transform.position - here).sqrMagnitude;
            // Candidates must be within 9 m and either target the companion, be the recent
            // aggressor, or be a hostile player mid-attack.
            if (distance > 81f || candidate.IsDead() || EscortThreats.ProtectedAnimal(candidate) ||
                !Threatens(candidate, actor) && (candidate != lastAggressor || Time.time >= aggressorUntil) &&
                    (candidate is not Player player || !actor.HostileTo(player) || !candidate.InAttack())) continue;
            // An attacker whose swing is aimed at this companion is preferred.
            ZNetView netView = candidate.GetComponent<ZNetView>();
            ZDO z = netView && netView.IsValid() ? netView.GetZDO() : null;
            bool aimedHere = z != null && z.GetLong("zsf_trollWindup", 0) > now &&
                HeavyBlow.InArc(here - candidate.transform.position, candidate.transform.forward,
                    z.GetFloat("zsf_trollReach", 0f), z.GetFloat("zsf_trollArc", 0f));
            // A swing aimed here beats any other candidate; among equals the nearer wins.
            // Candidates behind walls are skipped.
            if (attacking && !aimedHere || attacking == aimedHere && distance >= closest || Physics.Linecast(actor.GetCenterPoint(), candidate.GetCenterPoint(), WallMask, QueryTriggerInteraction.Ignore)) continue;
            nearAttacker = candidate; closest = distance; attacking = aimedHere;
        }
        return nearAttacker;
    }
    private bool DefendNearby(float dt)
    {
        Character attacker = NearbyAssailant();
        // Acts only on a visible, threatening swing while the companion is free to move.
        if (!attacker || actor.InDodge() || actor.IsStaggering() || !ThreateningSwing(attacker, out float reach)) return false;
        ZDO z = attacker.GetComponent<ZNetView>().GetZDO();
        SetAlerted(true);
        actor.ReadyForDanger();
        Evading = RespondToSwing(dt, attacker, z, reach, true);
        return Evading;
    }

    /// <summary>
    /// Ring buffer of the leader's positions. trailHead holds the newest entry and trailCount how
    /// many are valid.
    /// </summary>
    private readonly Vector3[] trail = new Vector3[48];
    private int trailHead, trailCount;
    private Player trailLeader;
    private Vector3 travelHeading;
    private bool settled;
    private float nextTrailCheck, nextRouteCheck;

    // Records the leader's footsteps so followers can retrace his route around obstacles.
    private void RecordTrail(Player player)
    {
        Vector3 position = player.transform.position;
        // A new leader or a jump of more than 18 m restarts the trail.
        if (trailLeader != player || trailCount > 0 && (trail[trailHead] - position).sqrMagnitude > 18f * 18f)
        {
            trailLeader = player; trailCount = 0; settled = false;
            travelHeading = player.transform.forward;
            ResetTrailRecovery();
        }
        if (Time.time < nextTrailCheck) return;
        nextTrailCheck = Time.time + .12f;
        // Points are taken every 0.12 s and only while the leader is grounded or swimming, at
        // least 0.6 m apart. The travel heading follows each new step.
        if (!player.IsOnGround() && !(player.IsSwimming() && player.InWater())) return;
        if (trailCount > 0)
        {
            Vector3 step = position - trail[trailHead]; step.y = 0f;
            if (step.sqrMagnitude < .36f) return;
            travelHeading = step.normalized;
        }
        trailHead = (trailHead + 1) % trail.Length;
        trail[trailHead] = position;
        trailCount = Mathf.Min(trail.Length, trailCount + 1);
    }

    private void ResetTrailRecovery()
    {
        sampleAt = lastWalkAt = detourUntil = jumpUntil = 0f;
        detourSide = 0;
    }

    private bool SteerAirborne()
    {
        // After a jump the companion keeps pushing along the jump heading until it lands, for at
        // most 1.05 s.
        if (Time.time >= jumpUntil || actor.IsOnGround() || actor.IsSwimming() || actor.Committed ||
            actor.InDodge() || actor.IsKnockedBack() || actor.IsStaggering()) return false;
        MoveTowards(jumpHeading, true);
        return true;
    }

    // A companion blocked while walking jumps a low obstacle or takes a short detour.
    private bool RecoverTrail(Vector3 here, Vector3 goal, bool run)
    {
        if (SteerAirborne()) return true;
        if (!actor.IsOnGround() || actor.IsSwimming() || actor.Committed || !actor.CanMove()) return false;
        float now = Time.time;
        // A pause of more than 0.65 s between walking frames discards old stuck samples.
        if (now - lastWalkAt > .65f) ResetTrailRecovery();
        lastWalkAt = now;
        if (detourUntil > now && Utils.DistanceXZ(here, detour) > .38f && ClearWalk(here, detour))
        {
            MoveTowards(detour - here, run);
            return true;
        }
        detourUntil = 0f;
        if (now < sampleAt) return false;
        // Position is sampled every 0.38 s; under 0.18 m of movement (0.0324 squared) between
        // samples means stuck.
        bool stuck = sampleAt > 0f && (here - samplePosition).sqrMagnitude < .0324f;
        samplePosition = here;
        sampleAt = now + .38f;
        Vector3 heading = Vector3.ProjectOnPlane(goal - here, Vector3.up);
        if (heading.sqrMagnitude < .65f * .65f) return false;
        heading.Normalize();
        float radius = Mathf.Clamp(actor.GetRadius() * .88f, .22f, .45f);
        // A steep wall (normal y under 0.68) just ahead at shin height triggers a jump attempt
        // when not sneaking and the jump cooldown has passed.
        if (Physics.SphereCast(here + Vector3.up * .32f, .14f, heading, out RaycastHit wall, radius + .95f, WallMask, QueryTriggerInteraction.Ignore) &&
            wall.normal.y < .68f && !Sneaking && now >= nextJump && JumpPast(here, heading, radius)) return true;
        if (!stuck) return false;
        LastPath(this) = -1000f;
        if (!FindDetour(here, goal, heading, radius)) return false;
        detourUntil = now + 1.15f;
        MoveTowards(detour - here, run);
        return true;
    }

    private bool SupportedLanding(Vector3 probe, float floorY, float rise, float drop, out Vector3 point)
    {
        point = probe;
        // A landing needs walkable ground (normal y at least 0.69) found by a ray from rise above
        // the floor down to drop below, above water level and not lava.
        if (!Physics.Raycast(new Vector3(probe.x, floorY + rise + .08f, probe.z), Vector3.down, out RaycastHit hit, rise + drop + .08f, WallMask, QueryTriggerInteraction.Ignore) ||
            hit.normal.y < .69f || !ZoneSystem.instance || hit.point.y <= ZoneSystem.instance.m_waterLevel || ZoneSystem.instance.IsLava(hit.point)) return false;
        point = hit.point;
        // The landing must also stay inside the guard area, or within the follow radius widened to
        // the current distance from the leader.
        if (!actor.Following) return actor.Patron == 0 || actor.InGuardArea(point);
        Player player = Leader();
        if (!player) return false;
        float cap = Mathf.Max(FollowRadius, Vector3.Distance(transform.position, player.transform.position));
        return EscortRules.Inside(point, player.transform.position, cap);
    }

    private bool CapsuleClear(Vector3 feet, Vector3 displacement, float radius)
    {
        Vector3 bottom = feet + Vector3.up * (radius + .1f);
        Vector3 top = feet + Vector3.up * Mathf.Max(radius + .1f, actor.GetHeight() - radius);
        // The capsule must be clear where it stands and along the displacement.
        return !Physics.CheckCapsule(bottom, top, radius, WallMask, QueryTriggerInteraction.Ignore) &&
               !Physics.CapsuleCast(bottom, top, radius, displacement.normalized, displacement.magnitude, WallMask, QueryTriggerInteraction.Ignore);
    }

    private bool JumpPast(Vector3 here, Vector3 direction, float radius)
    {
        if (actor.IsEncumbered() || actor.IsStaggering() || actor.IsKnockedBack() || actor.InDodge() || actor.m_jumpForce <= 0f ||
            !actor.HaveStamina(Mathf.Max(actor.m_jumpStaminaUsage, actor.TravelJumpCost()))) return false;
        // Jump height is the ballistic v^2/(2g), clamped to 0.1..2.8 m. Example: jump force 6 with
        // gravity -9.81 gives about 1.83 m, of which the usable rise is capped at 0.95 m.
        float height = Mathf.Clamp(actor.m_jumpForce * actor.m_jumpForce / Mathf.Max(1f, -2f * Physics.gravity.y), .1f, 2.8f);
        float rise = Mathf.Min(.95f, height * .72f);
        // Landing 1.85 m ahead, the jump arc and the headroom above must all be clear.
        if (!SupportedLanding(here + direction * 1.85f, here.y, rise, .65f, out Vector3 landing) ||
            !CapsuleClear(here + Vector3.up * rise, direction * 1.85f, radius) ||
            !CapsuleClear(landing + Vector3.up * .08f, Vector3.up * .05f, radius)) return false;
        Vector3 head = here + Vector3.up * (actor.GetHeight() - radius);
        if (Physics.SphereCast(head, radius, Vector3.up, out _, height, WallMask, QueryTriggerInteraction.Ignore) ||
            Physics.SphereCast(head + Vector3.up * height, radius, direction, out _, 1.85f, WallMask, QueryTriggerInteraction.Ignore)) return false;
        MoveTowards(direction, true);
        // The companion first turns; the jump happens only once it faces within 30 degrees.
        if (!IsLookingTowards(direction, 30f)) return true;
        actor.Jump(false);
        // Still being on the ground after Jump means it failed, and the timers are not set.
        if (actor.IsOnGround()) return false;
        nextJump = Time.time + 1.15f;
        jumpUntil = Time.time + 1.05f;
        jumpHeading = direction;
        return true;
    }

    private bool FindDetour(Vector3 here, Vector3 goal, Vector3 direction, float radius)
    {
        float best = float.PositiveInfinity;
        int chosen = 0;
        foreach (float angle in DetourAngles)
        {
            Vector3 heading = Quaternion.Euler(0f, angle, 0f) * direction;
            if (!SupportedLanding(here + heading * .9f, here.y, .7f, .65f, out Vector3 first) ||
                !SupportedLanding(here + heading * 1.8f, first.y, .7f, .65f, out Vector3 second) ||
                !CapsuleClear(here + Vector3.up * .15f, second - here, radius)) continue;
            int side = angle > 0f ? 1 : -1;
            // The side already taken is slightly preferred.
            float score = Vector3.Distance(second, goal) + (ClearWalk(second, goal) ? 0f : 1.2f) - (side == detourSide ? .35f : 0f);
            if (score >= best) continue;
            best = score; detour = second; chosen = side;
        }
        if (chosen == 0) return false;
        detourSide = chosen;
        return true;
    }

    private float stealthCheck;
    private float fightUntil;

    private Vector3 formationPoint, lastFormationHeading;
    private Player formationLeader;
    private Character formationEnemy;
    private bool hasFormationPoint;
    private float checkFormationAt;

    internal void ForgetFormationPoint()
    {
        hasFormationPoint = false;
        checkFormationAt = 0f;
    }

    private int EscortIndex(Player player)
    {
        // Counts fellows of the same leader within the radius whose SoulId sorts earlier, giving
        // each escort a stable slot index.
        int count = 0;
        foreach (Companion fellow in Companion.All)
            if (fellow && fellow != actor && fellow.Following && !fellow.Spirit && !fellow.PendingDeath && fellow.LeaderId == player.GetPlayerID() && (fellow.transform.position - player.transform.position).sqrMagnitude < FollowRadius * FollowRadius && string.CompareOrdinal(fellow.SoulId, actor.SoulId) < 0) count++;
        return count;
    }

    private bool FormationPosition(Player player, Character enemy, Vector3 forward, out Vector3 point)
    {
        Vector3 around = player.transform.position, beyond = Vector3.Cross(Vector3.up, forward);
        // Melee stands up to 3.2 m ahead at 1.2 m to the side. Ranged stands 2.4 m behind at 2.8 m
        // to the side. The offset is capped at 70% of the radius (at least 1.5 m).
        float side = (EscortIndex(player) & 1) == 0 ? 1f : -1f, ahead;
        if (actor.Formation == FormationRole.Melee)
        {
            side *= 1.2f;
            ahead = Mathf.Min(3.2f, Utils.DistanceXZ(enemy.transform.position, around) * .6f);
        }
        else { side *= 2.8f; ahead = -2.4f; }
        float radius = Mathf.Max(1.5f, FollowRadius * .7f);
        // Tries the chosen side, then the other, then straight on the line.
        for (int attempt = 0; attempt < 3; attempt++, side = -side)
        {
            Vector3 candidate = Vector3.ClampMagnitude(forward * ahead + beyond * (attempt == 2 ? 0f : side), radius);
            // A ranged point must keep the enemy within weapon range and give a clear firing line
            // from eye height there.
            if (CanStep(around + candidate, out point)) { if (actor.Formation != FormationRole.Ranged || Vector3.Distance(point, enemy.transform.position) <= actor.GetCurrentWeapon().m_shared.m_aiAttackRange + enemy.GetRadius() && ClearFiringPosition(point + actor.GetEyePoint() - transform.position, enemy)) return true; }
        }
        point = default; return false;
    }
    internal bool FollowBehind(GameObject leaderObject, float dt)
    {
        if (actor && actor.Mine && !GetTargetCreature() && !Evading && !actor.Data.GetBool("zsf_retreat", false))
            if (Leader() is Player player && player.gameObject == leaderObject) return SteerAirborne() || MoveInFormation(dt, null);
        return false;
    }

    private bool MoveInFormation(float dt, Character enemy)
    {
        if (!actor.Following || regroup || actor.Committed || actor.IsStaggering() || actor.IsSwimming() || !actor.IsOnGround()) return false;
        Player leader = Leader();
        if (!leader || leader.IsSwimming() || CompanionTravel.Vessel(leader)) return false;
        // While a lease tick on the data lies in the future, formation is suspended.
        if (actor.Data.GetLong("zsf_leaseEnd", 0) > ZNet.instance.GetTime().Ticks) return false;
        if (!enemy) return FollowTrail(dt, leader, false);
        if (actor.Formation == FormationRole.Automatic || !AllowsTarget(enemy) || !CanSeeTarget(enemy)) return false;
        Vector3 forward = Vector3.ProjectOnPlane(enemy.transform.position - leader.transform.position, Vector3.up).normalized;
        if (actor.Formation == FormationRole.Melee)
        {
            // Melee formation gives way once the companion is 1.3 m ahead of the leader or within
            // 3.5 m of the enemy.
            if (CombatTactics.Role(actor.GetCurrentWeapon()) != WeaponRole.Melee ||
                Vector3.Dot(transform.position - leader.transform.position, forward) >= 1.3f ||
                Utils.DistanceXZ(transform.position, enemy.transform.position) <= 3.5f) return false;
        }
        else if (!Companion.RangedAttack(actor.GetCurrentWeapon()) || laneTarget) return false;

        // The point is kept while leader, enemy and heading stay roughly the same.
        if (formationLeader != leader || formationEnemy != enemy || Vector3.Dot(lastFormationHeading, forward) < .7f) ForgetFormationPoint();
        if (Time.time >= checkFormationAt)
        {
            checkFormationAt = Time.time + .35f; formationLeader = leader; formationEnemy = enemy; lastFormationHeading = forward;
            Vector3 previous = formationPoint; bool tracked = hasFormationPoint;
            hasFormationPoint = FormationPosition(leader, enemy, forward, out formationPoint);
            // A new or moved (over 2 m) formation point resets the native path timer.
            if (hasFormationPoint && (!tracked || (previous - formationPoint).sqrMagnitude > 4f))
                LastPath(this) = -1000f;
        }
        if (!hasFormationPoint) return false;
        if (Utils.DistanceXZ(transform.position, formationPoint) > .85f) MoveTo(dt, formationPoint, .6f, true);
        else { StopMoving(); LookAt(enemy.GetCenterPoint()); }
        return true;
    }

    internal bool CanReachCamp(Vector3 point)
    {
        if (!actor) actor = GetComponent<Companion>();
        if (actor.WithinSeatReach(point)) return true;
        if (!Pathfinding.instance || !Pathfinding.instance.GetPath(transform.position, point, furniturePath, m_pathAgentType, false, true)) return false;
        // Every waypoint must lie on the rest level, so camp walks never leave it.
        foreach (Vector3 waypoint in furniturePath) if (!actor.OnRestLevel(waypoint)) return false;
        return true;
    }

    internal void GuardAt(Vector3 point)
    {
        SetNativePost(this, point);
        ResetRandomMovement();
        walkingAtPost = false;
        // The first idle walk starts after 8 to 14 s.
        nextIdleWalk = Time.time + Random.Range(8f, 14f);
        StopMoving();
    }

    // Every step along the walk is checked for floor height and clearance.
    private bool LevelWalk(Vector3 from, Vector3 to, out Vector3 feet)
    {
        feet = from;
        if (!actor.OnRestLevel(from) || !actor.OnRestLevel(to) || !ClearWalk(from, to)) return false;
        // Probes every 0.7 m at most, each cast 1.05 m down from 0.48 m above the last foot,
        // requiring walkable floor above water and off lava.
        int segments = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(from, to) / .7f));
        for (int index = 1; index <= segments; index++)
        {
            Vector3 probe = Vector3.Lerp(from, to, index / (float)segments); probe.y = feet.y + .48f;
            if (!Physics.Raycast(probe, Vector3.down, out RaycastHit step, 1.05f, WallMask, QueryTriggerInteraction.Ignore) || step.normal.y < .68f || !actor.OnRestLevel(step.point) || step.point.y <= ZoneSystem.instance.m_waterLevel || ZoneSystem.instance.IsLava(step.point)) return false;
            feet = step.point;
        }
        return true;
    }

    private void RestWalk(float dt)
    {
        Vector3 here = transform.position, post = actor.GuardPost;
        // Walks stay within the native random move range, capped at the post radius. A companion
        // beyond it, or off the rest level, walks back to the post.
        float limit = Mathf.Min(m_randomMoveRange, WorldRules.Radius);
        if (Utils.DistanceXZ(here, post) > limit + 1f || !actor.OnRestLevel(here)) { walkingAtPost = false; MoveTo(dt, post, .7f, false); return; }
        if (walkingAtPost && (Time.time >= endIdleWalk || Utils.DistanceXZ(here, idleDestination) < .45f || !ClearWalk(here, idleDestination))) walkingAtPost = false;
        if (!walkingAtPost && Time.time >= nextIdleWalk)
        {
            // A new walk is tried every 22 to 38 s with up to 5 random targets and lasts at most 5
            // s.
            nextIdleWalk = Time.time + Random.Range(22f, 38f);
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Vector2 ring = Random.insideUnitCircle * limit;
                Vector3 target = post + new Vector3(ring.x, 0f, ring.y);
                if (Utils.DistanceXZ(here, target) < .8f) continue;
                if (LevelWalk(here, target, out idleDestination))
                {
                    walkingAtPost = true; endIdleWalk = Time.time + 5f; break;
                }
            }
        }
        if (walkingAtPost) MoveTowards(idleDestination - here, false);
        else StopMoving();
    }

    internal void GoToStop(int index)
    {
        if (!actor) actor = GetComponent<Companion>();
        actor.Data.Set("zsf_stopIndex", index);
        Vector3 point = actor.StopAt(index);
        actor.Data.Set("zsf_post", point);
        SetNativePost(this, point);
        // Progress tracking restarts for the new stop.
        bestToStop = float.PositiveInfinity;
        progressAt = Time.time;
        LastPath(this) = -1000f;
    }
    private float bestToStop = float.PositiveInfinity;

    private bool Patrol(float dt, bool retreat)
    {
        // The synced stop index is clamped into range before use.
        int index = Mathf.Clamp(actor.Data.GetInt("zsf_stopIndex"), 0, actor.StopCount - 1);
        Vector3 target = actor.StopAt(index);
        // Outside the guard area the companion walks back to its stop without picking targets, and
        // restores the previous targeting flag afterwards.
        if (!actor.InGuardArea(transform.position))
        {
            if (GetTargetCreature()) ClearTarget();
            bool previous = actor.m_aiCannotTargetOthers;
            actor.m_aiCannotTargetOthers = true;
            try { if (!UpdateNativeAI(dt)) return false; }
            finally { actor.m_aiCannotTargetOthers = previous; }
            MoveTo(dt, target, 1.5f, true);
            return true;
        }
        if (!FightOrEvade(dt, retreat)) return false;
        Character enemy = GetTargetCreature();
        if (enemy)
        {
            progressAt = Time.time;
            // Each new visible enemy raises the patrol alert, at most every 10 s.
            if (enemy != alarmTarget && Time.time >= nextAlarm && CanSeeTarget(enemy)) { alarmTarget = enemy; nextAlarm = Time.time + 10f; actor.Speak(Line.PatrolAlert, true); }
            return true;
        }
        alarmTarget = null;
        float distance = Vector3.Distance(transform.position, target);
        if (distance < bestToStop - .5f) { bestToStop = distance; progressAt = Time.time; }
        // A stop counts as reached within 2 m. A stop with no 0.5 m improvement for 18 s is
        // skipped.
        if (distance < 2f || Time.time - progressAt > 18f) GoToStop((index + 1) % actor.StopCount);
        else MoveTo(dt, target, 1.25f, false);
        return true;
    }

    /// <summary>
    /// A missile response counts only until its step finishes.
    /// </summary>
    internal MissileResponse MissileAction => Time.time < finishStep ? response : MissileResponse.None;
    private static bool BehindCover(Vector3 source, Vector3 body, float splash)
    {
        // Cover counts only if the first hit is farther than the splash range from the body and a
        // second line to a point 0.55 m higher is also blocked.
        if (Physics.Linecast(source, body, out RaycastHit blocked, CoverMask, QueryTriggerInteraction.Ignore) &&
            (blocked.point - body).sqrMagnitude > splash * splash)
            return Physics.Linecast(source, body + Vector3.up * .55f, CoverMask, QueryTriggerInteraction.Ignore);
        return false;
    }

    private bool CombatFooting(Vector3 origin, Vector3 candidate, out Vector3 end)
    {
        end = origin;
        // Footing needs support at the midpoint and end, a clear walk and room for a slimmer
        // capsule at the end.
        return SupportedLanding((origin + candidate) * .5f, origin.y, .7f, .8f, out Vector3 middle) &&
               SupportedLanding(candidate, middle.y, .7f, .8f, out end) && ClearWalk(origin, end) &&
               CapsuleClear(end + Vector3.up * .14f, Vector3.up * .05f, actor.GetRadius() * .75f);
    }

    // Moves in the given direction while facing the source.
    private void Strafe(Vector3 direction, Character source)
    {
        if (source) LookAt(source.GetCenterPoint());
        actor.SetMoveDir(direction.normalized);
        actor.SetRun(true);
    }

    private bool VisibleMissile(IncomingMissile shot, Vector3 offset)
    {
        // A missile more than 2 m away and well behind the look direction (dot under -0.35) goes
        // unnoticed.
        if (offset.sqrMagnitude > 4f && Vector3.Dot(actor.GetLookDir(), offset.normalized) < -.35f) return false;
        Vector3 position = shot.transform.position;
        return !Physics.Linecast(actor.GetEyePoint(), position, WallMask, QueryTriggerInteraction.Ignore) &&
               (m_mistVision || !ParticleMist.IsMistBlocked(actor.GetEyePoint(), position));
    }

    private IncomingMissile FindMissile(out Vector3 incoming, out float arrival, out Vector3 experience)
    {
        IncomingMissile found = null; Vector3 body = actor.GetCenterPoint();
        experience = incoming = Vector3.zero;
        arrival = float.PositiveInfinity;
        foreach (IncomingMissile shot in IncomingMissile.Active)
        {
            if (!shot) continue;
            Vector3 offset = shot.transform.position - body;
            // Shots more than 55 m away, unreadable shots, and shots from non-enemies are skipped.
            if (offset.sqrMagnitude > 55f * 55f || !shot.Read(out Vector3 velocity)) continue;
            if (!shot.Shooter || !BaseAI.IsEnemy(shot.Shooter, actor)) continue;
            // The learned horizon limits how far ahead a shot is considered, from pattern, family
            // and general practice.
            Vector3 transferred = actor.Learns ?
                ProjectileLesson.Transfer(actor.KnownDefence(shot.Pattern),
                    actor.Data.GetVec3(ProjectileLesson.FamilyKey(shot.Family), Vector3.zero),
                    actor.Data.GetInt(ProjectileLesson.Practice, 0)) : Vector3.zero;
            float clearance = actor.GetRadius() + .35f;
            Vector3 closing = velocity - actor.GetVelocity();
            float remaining = ProjectileLesson.Horizon(transferred);
            if (!ProjectileLesson.Approaches(offset, closing, shot.Gravity, clearance + shot.Width,
                remaining, out float byPhysics))
            {
                if (shot.Splash <= 0f || !ProjectileLesson.Approaches(offset, closing, shot.Gravity,
                    clearance + shot.Splash, remaining, out byPhysics)) continue;
                // A splash shot counts only if its predicted impact lands within blast range of the body.
                float preArrival = Mathf.Min(remaining + .15f, byPhysics + (clearance + shot.Splash) / velocity.magnitude);
                // The splash impact point is predicted ballistically, with gravity applied over
                // the time before arrival.
                Vector3 predicted = velocity * preArrival + Vector3.down * (.5f * shot.Gravity * preArrival * preArrival);
                if (!Physics.SphereCast(shot.transform.position, shot.Width, predicted.normalized, out RaycastHit lethal, predicted.magnitude, CoverMask, QueryTriggerInteraction.Ignore)) continue;
                if ((lethal.point - (body + actor.GetVelocity() * byPhysics)).sqrMagnitude > (clearance + shot.Splash) * (clearance + shot.Splash)) continue;
            }
            // The earliest visible, uncovered threat wins.
            if (byPhysics >= arrival || !VisibleMissile(shot, offset) || BehindCover(shot.transform.position, body, shot.Splash + actor.GetRadius())) continue;
            found = shot; incoming = velocity; arrival = byPhysics; experience = transferred;
        }
        return found;
    }

    private bool EscapePoint(IncomingMissile shot, Vector3 velocity, float arrival, Vector3 knowledge, out Vector3 point, out MissileResponse choice)
    {
        Vector3 from = transform.position, away = Vector3.ProjectOnPlane(velocity, Vector3.up).normalized;
        if (away.sqrMagnitude < .1f) away = Vector3.ProjectOnPlane(from - shot.Shooter.transform.position, Vector3.up).normalized;
        if (away.sqrMagnitude < .1f) away = transform.forward;
        Vector3 beyond = Vector3.Cross(Vector3.up, away), aim = actor.GetCenterPoint() - from;
        VolleyTactic tactic = FieldGuide.For(shot.Shooter).Missiles;
        // The step length is what running covers before arrival, clamped to 0.85..4.25 m. Example:
        // run speed 7 with 0.5 s to arrival gives about 2.87 m.
        float distance = Mathf.Clamp(actor.m_runSpeed * Mathf.Max(.12f, arrival - .09f), .85f, 4.25f);
        float extent = actor.GetRadius() + .35f + Mathf.Max(shot.Width, shot.Splash);
        float score = float.NegativeInfinity; point = from; choice = MissileResponse.None;
        // Three rings at 100%, 70% and 40% of the step; each tries six directions, either side,
        // square to the shot's horizontal path or angled 0.48 along it either way.
        for (int ring = 0; ring < 3; ring++)
        {
            float stride = distance * (1f - ring * .3f);
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float attemptSide = attempt < 2 ? 0f : attempt < 4 ? -.48f : .48f;
                Vector3 candidate = ((attempt % 2 == 0 ? beyond : -beyond) + away * attemptSide).normalized;
                if (!CombatFooting(from, from + candidate * stride, out Vector3 stand)) continue;
                Vector3 body = stand + aim;
                bool covered = BehindCover(shot.transform.position, body, shot.Splash + actor.GetRadius()) &&
                    BehindCover(shot.Shooter.GetCenterPoint(), body, shot.Splash + actor.GetRadius());
                Vector3 incoming = shot.transform.position + velocity * arrival + Vector3.down * (.5f * shot.Gravity * arrival * arrival);
                float centerline = Vector3.ProjectOnPlane(incoming - body, velocity.normalized).magnitude;
                // Score is the miss distance relative to the shot's size, capped at 1.5, plus a
                // cover bonus shaped by learned knowledge, minus small costs for stride and lean.
                float candidateScore = Mathf.Min(centerline / extent, 1.5f) + (covered ? 1.45f + 1.55f * knowledge.z : knowledge.y) -
                    stride * .075f - attemptSide * .08f;
                if (covered && tactic == VolleyTactic.Cover) candidateScore += .42f;
                if (!covered && (tactic == VolleyTactic.Spread || shot.Family == MissileFamily.Blast))
                    candidateScore += .48f * Mathf.Min(centerline / extent, 1.6f);
                if (candidateScore <= score) continue;
                score = candidateScore; point = stand;
                choice = covered ? MissileResponse.Cover : MissileResponse.Step;
            }
        }
        return choice != MissileResponse.None;
    }

    internal void FinishLesson()
    {
        // Pattern and family knowledge are updated, and general practice grows to at most 5.
        if (observedVolley && learningVolley && actor && actor.Mine && actor.Learns && actor.Patron != 0)
        {
            Vector3 known = actor.Data.GetVec3(volleyPattern, Vector3.zero);
            actor.RememberTactic(volleyPattern, ProjectileLesson.Result(known, lessonResponse, volleyHurt));
            int family = ProjectileLesson.FamilyKey(volleyFamily);
            actor.Data.Set(family, ProjectileLesson.Result(actor.Data.GetVec3(family, Vector3.zero), lessonResponse, volleyHurt));
            int practice = actor.Data.GetInt(ProjectileLesson.Practice);
            if (practice < 5) actor.Data.Set(ProjectileLesson.Practice, practice + 1, false);
        }
        observedVolley = false; volleySource = null; volleyHurt = false; lessonResponse = MissileResponse.None;
    }

    // A volley is one lesson per shooter and pattern until it settles.
    private void Witness(IncomingMissile shot, float until)
    {
        Character source = shot.Shooter; int pattern = shot.Pattern;
        // A new shooter or pattern closes the previous volley lesson. Each shot keeps the lesson
        // alive until its settle time.
        if (!observedVolley || volleySource != source || volleyPattern != pattern)
        {
            FinishLesson(); observedVolley = true; learningVolley = actor.Learns;
            volleySource = source; volleyPattern = pattern; volleyFamily = shot.Family;
        }
        else learningVolley &= actor.Learns;
        settleLesson = until;
    }

    internal bool RemembersShot(Character source) => source && source == seenShooter && Time.time < rememberShooterUntil &&
        (source.transform.position - shooterPosition).sqrMagnitude < 16f;
    private void RememberShooter(Character source)
    {
        Vector3 eyes = actor.GetEyePoint(), body = source.GetCenterPoint();
        if (Physics.Linecast(eyes, body, WallMask, QueryTriggerInteraction.Ignore) ||
            !m_mistVision && ParticleMist.IsMistBlocked(eyes, body)) return;
        // A newly seen shooter triggers an immediate reassignment and threat scan.
        if (!RemembersShot(source)) nextAssignment = nextThreatCheck = 0f;
        seenShooter = source; shooterPosition = source.transform.position; rememberShooterUntil = Time.time + 3.5f;
    }

    internal void HurtByMissile(Character source)
    {
        if (!actor || !actor.Mine || !actor.Learns || actor.Patron == 0 || !source || source is Player or Companion) return;
        if (volleySource != source)
        {
            // A hit from a shooter not under study opens a lesson on the nearest active shot from
            // that source that could have reached the body.
            IncomingMissile active = null; float closest = float.PositiveInfinity;
            foreach (IncomingMissile shot in IncomingMissile.Active)
            {
                if (!shot || !shot.Read(out _) || shot.Shooter != source) continue;
                float distance = Vector3.Distance(shot.transform.position, actor.GetCenterPoint());
                if (distance > shot.Splash + actor.GetHeight() + 1f || distance >= closest) continue;
                closest = distance; active = shot;
            }
            if (!active) return;
            Witness(active, Time.time + .85f);
        }
        volleyHurt = true;
    }

    // While in cover, a shot from the same source about to hit that cover extends the wait.
    private void WaitForVolley(float now)
    {
        if (response != MissileResponse.Cover || now >= finishStep || now >= coverLimit || !volleySource) return;
        Vector3 body = actor.GetCenterPoint();
        foreach (IncomingMissile shot in IncomingMissile.Active)
        {
            if (!shot || (shot.transform.position - body).sqrMagnitude > 100f) continue;
            if (!shot.Read(out Vector3 velocity) || shot.Shooter != volleySource) continue;
            if (!BehindCover(shot.transform.position, body, shot.Splash + actor.GetRadius())) continue;
            if (!Physics.SphereCast(shot.transform.position, shot.Width, velocity.normalized, out RaycastHit finish,
                    velocity.magnitude * .24f, CoverMask, QueryTriggerInteraction.Ignore)) continue;
            if ((finish.point - body).sqrMagnitude <= 25f)
            {
                // Each shot about to strike the cover within 5 m extends the wait by 0.4 s, up to
                // the 2 s cover limit.
                finishStep = Mathf.Min(coverLimit, Mathf.Max(finishStep, now + .4f));
                return;
            }
        }
    }

    private bool ReachableFiringLine(Vector3 origin, Vector3 candidate, Character enemy, out Vector3 point)
    {
        if (!CombatFooting(origin, candidate, out point)) return false;
        Vector3 eyes = point + (actor.GetEyePoint() - transform.position);
        return ClearFiringPosition(eyes, enemy);
    }

    private bool ClearFiringPosition(Vector3 eyes, Character enemy) =>
        !Physics.Linecast(eyes, enemy.GetCenterPoint(), CoverMask, QueryTriggerInteraction.Ignore) &&
        (m_mistVision || !ParticleMist.IsMistBlocked(eyes, enemy.GetCenterPoint())) && !BlockedFrom(eyes, enemy);

    // After taking cover, a ranged companion steps out to a point with a clear shot at the shooter.
    private bool RegainFiringLine(float now)
    {
        if (!lastCoverSource) return false;
        Character enemy = lastCoverSource;
        if (!GetTargetCreature() && RemembersShot(enemy) && !actor.m_aiCannotTargetOthers && AllowsTarget(enemy))
        {
            SelectTarget(this, enemy);
            SetAlerted(true);
        }
        // Stepping out stops 2.5 s after the response ends, or when the shooter is no longer the
        // allowed target or the weapon is not ranged.
        if (now > finishStep + 2.5f || enemy.IsDead() || GetTargetCreature() != enemy ||
            !AllowsTarget(enemy) || !Companion.RangedAttack(actor.GetCurrentWeapon())) { lastCoverSource = null; return false; }
        if (!actor.IsOnGround() || actor.Committed) return false;
        // A clear line already means no step is needed.
        if (!Physics.Linecast(actor.GetEyePoint(), enemy.GetCenterPoint(), CoverMask, QueryTriggerInteraction.Ignore))
        {
            lastCoverSource = null;
            return false;
        }
        Vector3 here = transform.position;
        if (now >= nextFiringStep)
        {
            nextFiringStep = now + .28f;
            // The exposed point is reused if within 5 m; otherwise side steps of 2 and 3.5 m are
            // tried. The search runs at most every 0.28 s.
            if ((exposedPoint - here).sqrMagnitude > 25f ||
                !ReachableFiringLine(here, exposedPoint, enemy, out firingStep))
            {
                Vector3 sideways = Vector3.Cross(Vector3.up, enemy.transform.position - here).normalized;
                if (Vector3.Dot(exposedPoint - here, sideways) < 0f) sideways = -sideways;
                bool found = false;
                for (int attempt = 0; attempt < 4 && !found; attempt++)
                {
                    float distance = attempt < 2 ? 2f : 3.5f;
                    found = ReachableFiringLine(here, here + sideways * (attempt % 2 == 0 ? distance : -distance), enemy, out firingStep);
                }
                if (!found) firingStep = here;
            }
        }
        Vector3 movement = Vector3.ProjectOnPlane(firingStep - here, Vector3.up);
        if (movement.sqrMagnitude < .09f || !ClearWalk(here, firingStep)) return false;
        Strafe(movement, enemy);
        return true;
    }

    private bool RespondToMissiles()
    {
        float now = Time.time;
        // The volley lesson closes after its settle time.
        if (observedVolley && now >= settleLesson) FinishLesson();
        // Missile footwork stops while unbound, withdrawing, swimming, attached, staggered,
        // regrouping or outside the follow radius.
        if (actor.Patron == 0 || actor.Withdrawing || actor.IsSwimming() || actor.IsAttached() || actor.IsStaggering() || regroup) { finishStep = 0f; return false; }
        if (actor.Following && (!Leader() || !EscortRules.Inside(transform.position, leader.transform.position, FollowRadius))) { finishStep = 0f; return false; }
        if (now >= nextMissileScan)
        {
            // Missiles are scanned every 0.085 s. A new dodge needs a new shot and waits at least
            // 0.2 s between choices.
            nextMissileScan = now + .085f;
            IncomingMissile shot = FindMissile(out Vector3 velocity, out float arrival, out Vector3 knowledge);
            if (!shot) WaitForVolley(now);
            if (shot)
            {
                RememberShooter(shot.Shooter);
                Witness(shot, now + arrival + .75f);
                bool newShot = shot != lastMissile;
                if (!actor.Committed && !actor.InDodge() && newShot && now >= reassessAt &&
                    EscapePoint(shot, velocity, arrival, knowledge, out Vector3 away, out MissileResponse chosen))
                {
                    stepPoint = away; response = lessonResponse = chosen;
                    if (chosen == MissileResponse.Cover && lastCoverSource != shot.Shooter)
                    {
                        exposedPoint = transform.position; lastCoverSource = shot.Shooter; nextFiringStep = 0f;
                    }
                    if (chosen == MissileResponse.Step) lastCoverSource = null;
                    lastMissile = shot;
                    // The step lasts from 0.25 to 1.3 s, a little past arrival, with more time
                    // when taking cover.
                    finishStep = now + Mathf.Clamp(arrival + (chosen == MissileResponse.Cover ? .24f : .08f), .25f, 1.3f);
                    coverLimit = now + 2f;
                    reassessAt = now + .2f;
                    // A late shot (0.27 s or less) that can be dodged is rolled away from when
                    // stamina covers 1.6 rolls.
                    if (chosen == MissileResponse.Step && shot.Dodgeable && arrival <= .27f && actor.HaveStamina(actor.RollCost() * 1.6f))
                        actor.RollToward(away, shot.GetInstanceID());
                }
            }
        }

        if (actor.Committed) return false;
        if (now >= finishStep) return RegainFiringLine(now);
        if (actor.InDodge()) { StopMoving(); return true; }

        Vector3 movement = Vector3.ProjectOnPlane(stepPoint - transform.position, Vector3.up);
        if (movement.sqrMagnitude > .12f && ClearWalk(transform.position, stepPoint)) Strafe(movement, volleySource);
        else { StopMoving(); if (volleySource) LookAt(volleySource.GetCenterPoint()); }
        return true;
    }

    private void ResetMissileFootwork()
    {
        finishStep = reassessAt = 0f;
        lastMissile = null;
        lastCoverSource = seenShooter = null;
    }
    private float finishStep, reassessAt, settleLesson;
    private IncomingMissile lastMissile;
    private Character volleySource, lastCoverSource, seenShooter;
    private float coverLimit;
    private Vector3 stepPoint, exposedPoint, firingStep;
    private float nextFiringStep;
    private Vector3 shooterPosition;
    private float rememberShooterUntil;
    private int volleyPattern;
    private MissileFamily volleyFamily;
    private bool volleyHurt, observedVolley, learningVolley;
    private MissileResponse response, lessonResponse;

    internal bool RestingInWater => restingInWater && Time.time < waterOrderUntil;

    internal bool ChangingDiveDepth => Time.time < waterOrderUntil && immersion > 0f &&
        Mathf.Abs(actor.GetLiquidLevel() - transform.position.y - immersion) > .45f;

    // Looks for deep open water between the companion and the leader.
    private bool ChannelAhead(Vector3 here, Vector3 end)
    {
        if (!ZoneSystem.instance || Mathf.Abs(here.y - ZoneSystem.instance.m_waterLevel) > 3.5f) return false;
        Vector3 flat = Vector3.ProjectOnPlane(end - here, Vector3.up);
        float length = flat.magnitude;
        if (length < 4f) return false;
        // Samples every 2 m up to 12 m toward the leader for water at least 0.55 m deep that is
        // unobstructed from above.
        for (float step = 2f; step <= Mathf.Min(12f, length); step += 2f)
        {
            Vector3 probe = here + flat.normalized * step;
            if (!ZoneSystem.instance.GetGroundHeight(probe, out float ground) || ground > ZoneSystem.instance.m_waterLevel - .55f) continue;
            probe.y = ZoneSystem.instance.m_waterLevel;
            if (Floating.GetLiquidLevel(probe, 1f, LiquidType.Water) <= ground + .55f || ZoneSystem.instance.IsLava(probe) ||
                Physics.Raycast(probe + Vector3.up * 3.5f, Vector3.down, 4f, WaterObstacles, QueryTriggerInteraction.Ignore)) continue;
            return true;
        }
        return false;
    }

    private bool OpenSwimLeg(Vector3 direction, float stride)
    {
        // A swim leg needs open water and no rising ground blocking the leg's end.
        if (Physics.SphereCast(actor.GetCenterPoint(), actor.GetRadius() * .72f, direction, out _, stride, WaterObstacles, QueryTriggerInteraction.Ignore)) return false;
        Vector3 end = transform.position + direction * stride;
        return ZoneSystem.instance.GetGroundHeight(end, out float ground) && ground < transform.position.y + actor.GetHeight() + .15f &&
               !ZoneSystem.instance.IsLava(end);
    }

    // Swims after the leader, resting in the water when stamina runs low and diving to his depth.
    private bool FollowByWater(Character enemy)
    {
        Player player = actor.Following ? Leader() : null;
        if (!player || actor.IsAttached() || actor.Pose != RestPose.None || CompanionTravel.Vessel(player))
        {
            crossing = restingInWater = false;
            waterOrderUntil = 0f;
            return false;
        }
        Vector3 here = transform.position, goal = player.transform.position;
        bool swimming = actor.IsSwimming() && actor.InWater();
        if (Time.time >= nextChannelCheck)
        {
            nextChannelCheck = Time.time + .5f;
            crossing = ChannelAhead(here, goal);
        }
        float leaderDepth = SeafarerRules.LeaderDepth(player);
        // Water following starts only when swimming, crossing, following a swimmer or diving. A
        // fight near a surface leader stays on land.
        if (!swimming && !crossing && !(player.IsSwimming() && player.InWater()) && leaderDepth <= 0f ||
            !swimming && Mathf.Abs(here.y - ZoneSystem.instance.m_waterLevel) > 3.5f ||
            enemy && !swimming && leaderDepth == 0f && EscortRules.Inside(here, goal, FollowRadius * .65f))
        {
            restingInWater = false;
            waterOrderUntil = 0f;
            return false;
        }
        bool ordered = Time.time < waterOrderUntil;
        waterOrderUntil = Time.time + .7f;
        if (enemy)
        {
            ClearTarget();
            actor.CancelCombat();
        }
        float depth = swimming ? Mathf.Max(0f, actor.GetLiquidLevel() - here.y) : 0f;
        bool submerged = swimming && actor.GetEyePoint().y < actor.GetLiquidLevel() - .1f && SeafarerRules.RestRate(true, depth, 8f) > 0f;
        bool canRest = submerged || SeafarerRules.RestRate(false, 0f, 8f) > 0f;
        // Resting in water follows stamina with hysteresis: start at 23%, stop at 70%.
        if (!swimming || !SeafarerRules.Enabled || actor.IsEncumbered() || !canRest) restingInWater = false;
        else if (actor.StaminaFraction <= .23f) restingInWater = true;
        else if (actor.StaminaFraction >= .7f) restingInWater = false;
        float swimDepth = actor.m_swimDepth;
        float wanted = restingInWater ? submerged ? depth : swimDepth : Mathf.Max(swimDepth, leaderDepth);
        immersion = 0f;
        if (SeafarerRules.Enabled && swimming && wanted > swimDepth + .12f && ZoneSystem.instance.GetGroundHeight(here, out float floor))
        {
            // The ordered depth stays 0.5 m above the floor and must exceed the current depth by
            // 0.12.
            wanted = Mathf.Min(wanted, actor.GetLiquidLevel() - floor - .5f);
            if (wanted > swimDepth + .12f) immersion = wanted;
        }
        Vector3 gap = Vector3.ProjectOnPlane(goal - here, Vector3.up);
        // The companion stops 0.72 m from a leader on shore and 2 m otherwise.
        float stop = swimming && !player.IsSwimming() && player.IsOnGround() ? .72f : 2f;
        if (restingInWater || gap.sqrMagnitude < stop * stop)
        {
            StopMoving();
            return true;
        }
        Vector3 heading = gap.normalized;
        float stride = Mathf.Min(2.3f, gap.magnitude);
        if (!OpenSwimLeg(heading, stride))
        {
            bool open = false;
            // A blocked direct leg tries recent trail points 1 to 7 m away, then the detour
            // bearings.
            for (int index = 0; index < trailCount && !open; index++)
            {
                Vector3 leg = Vector3.ProjectOnPlane(trail[(trailHead - index + trail.Length) % trail.Length] - here, Vector3.up);
                if (leg.sqrMagnitude < 1f || leg.sqrMagnitude > 49f || Vector3.Dot(leg, heading) < -.5f ||
                    !OpenSwimLeg(leg.normalized, Mathf.Min(leg.magnitude, 2.3f))) continue;
                heading = leg.normalized;
                open = true;
            }
            if (!open)
            {
                foreach (float angle in DetourAngles)
                {
                    Vector3 turned = Quaternion.Euler(0f, angle, 0f) * heading;
                    if (!OpenSwimLeg(turned, stride)) continue;
                    heading = turned;
                    open = true;
                    break;
                }
            }
            if (!open)
            {
                if (!swimming) return false;
                StopMoving();
                return true;
            }
        }
        if (!ordered) ResetTrailRecovery();
        LookAt(here + heading * 4f);
        actor.SetMoveDir(heading);
        actor.SetRun(false);
        return true;
    }

    private static int SwingKey(ZDO enemy)
    {
        // Combines the enemy prefab and published pattern number into one key per swing type.
        return (SwingLessonSalt * 397 ^ enemy.GetPrefab()) * 397 ^ enemy.GetInt(HeavyBlow.Pattern, 0);
    }

    // Starts timing a seen swing so its windup length can be learned.
    private void ObserveSwing(Character enemy, ZDO data)
    {
        if (actor.Patron == 0 || !actor.Learns || enemy is Player) return;
        // The swing is taken to start 4 s before its windup tick.
        long start = data.GetLong("zsf_trollWindup", 0) - 40000000;
        if (watchedSwing == data && watchedStart == start) return;
        SettleSwing();
        watchedSwing = data;
        watchedCreature = data.m_uid;
        watchedStart = start;
        swingKey = SwingKey(data);
    }

    private void SettleSwing()
    {
        if (watchedSwing == null) return;
        if (watchedSwing.m_uid != watchedCreature)
        {
            watchedSwing = null;
            return;
        }
        long impact = watchedSwing.GetLong(HeavyBlow.ImpactAt, 0);
        if (impact <= watchedStart)
        {
            // A swing with no impact after 4 s is discarded.
            if (ZNet.instance.GetTime().Ticks - watchedStart > 40000000) watchedSwing = null;
            return;
        }
        float seconds = (impact - watchedStart) / 1e7f;
        if (seconds <= 4f && actor.Learns && actor.Patron != 0 && swingKey == SwingKey(watchedSwing))
        {
            Vector3 known = actor.Data.GetVec3(swingKey, Vector3.zero);
            // Running average over up to 6 samples. Example: first sample sets the mean to its
            // time; with 2 samples, mean 1.2 and new time 1.5 give a mean of 1.3.
            float weight = 1f / Mathf.Min(known.x + 1f, 6f);
            actor.Data.Set(swingKey, new Vector3(Mathf.Min(8f, known.x + 1f), Mathf.Lerp(known.y, seconds, weight),
                known.x == 0f ? 0f : Mathf.Lerp(known.z, Mathf.Abs(seconds - known.y), weight)));
        }
        watchedSwing = null;
    }

    private bool ReadyForSwing(Character enemy, ZDO data)
    {
        return IncomingSwingTiming.ReadyToRoll(enemy, data.GetLong("zsf_trollWindup", 0),
            actor.Patron != 0 && actor.Learns && enemy is not Player ? actor.Data.GetVec3(SwingKey(data), Vector3.zero) : Vector3.zero);
    }

}
}
