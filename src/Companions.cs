/*
 * Keeps a companion in its rest poses and undoes them: sleeping in a bed, sitting in a chair,
 * riding a ship, sitting on the ground beside a seated leader, and camp seats. It also freezes the
 * body while terrain loads, revives a spirit at a bed, and saves meals. ReceiveSleep and
 * TravelTick decide when a seat is wanted and call AskSeat, which records requestedSeat and wanted
 * before sending the request. AcceptSeat checks the reply against those two fields and writes the
 * anchor link, local offset, rotation, animation and pose into the ZDO. LateUpdate then calls
 * HoldPose every frame to pin the body to the furniture until StandUp or ReleasePhysics clears
 * that state.
 */
using System;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Ellavex.SagaCompanions
{
    public sealed partial class Companion : Humanoid, Interactable
    {
        /// <summary>
        /// Handles a player's sleep signal. It acts only on the owned, following, living companion
        /// that is not on a ship, and only when the player and sender match the active leader and
        /// its owner.
        /// </summary>
        private void ReceiveSleep(long sender, ZDOID player, long night, bool sleeping)
        {
            if (!Mine || !Following || Spirit || PendingDeath || Pose == RestPose.Ship) return;
            Player leader = ActiveLeader();
            if (!leader || leader.GetZDOID() != player || leader.GetOwner() != sender) return;
            // The radius is max(14, Follow + 6), compared squared: with Follow = 10 the limit is
            // 16 m, checked as 256.
            if ((leader.transform.position - transform.position).sqrMagnitude >
                Mathf.Pow(Mathf.Max(14f, WorldRules.Follow + 6f), 2f)) return;
            // Falling asleep starts the night: it stores the start time, the night id, Woke =
            // false and the leader's position as the Pillow reference.
            if (sleeping)
            { nightStarted = Time.unscaledTime; Data.Set(Night, night); Data.Set(Woke, false);
                Data.Set(Pillow, leader.transform.position); }
            else
            {
                // A wake signal for a night other than the recorded one is ignored.
                if (Data.GetLong(Night, 0L) != night) return;
                Data.Set(Woke, true); Data.Set(Pillow, leader.transform.position);
                // A bed sleeper gets up at once at a free spot. A chair sitter falls through to
                // TravelTick, which weighs Woke and Pillow.
                if (Pose == RestPose.Bed)
                { StandUp(Bedside()); ForgetNight(); return; }
            }
            // Clearing retrySeat lets TravelTick search for a seat now instead of waiting out its
            // 1.2 s throttle.
            retrySeat = 0f; TravelTick();
        }

        /// <summary>
        /// Finds a standing spot next to the current place, trying the chair exits first. Each
        /// ExitDirections offset is turned by the facing and ray-cast down 2.5 m from 0.85 m up.
        /// The hit must have normal.y &gt; 0.6 and a clear 0.3 m capsule from 0.42 to 1.45 m above
        /// it. If no side qualifies, it returns 0.2 m above the current position.
        /// </summary>
        private Vector3 Bedside()
        {
            Vector3 chairPoint;
            if (IsChairPose(Pose) && TryChairExit(out chairPoint)) return chairPoint;
            Vector3 start = transform.position;
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small");
            foreach (Vector3 side in ExitDirections)
                if (Physics.Raycast(start + transform.rotation * side + Vector3.up * 0.85f,
                        Vector3.down, out RaycastHit hit, 2.5f, mask, QueryTriggerInteraction.Ignore) &&
                    hit.normal.y > 0.6f && !Physics.CheckCapsule(hit.point + Vector3.up * 0.42f,
                        hit.point + Vector3.up * 1.45f, 0.3f, mask, QueryTriggerInteraction.Ignore))
                    return hit.point + Vector3.up * 0.1f;
            return start + Vector3.up * 0.2f;
        }

        private static bool IsChairPose(RestPose pose)
        {
            return pose == RestPose.Chair || pose == RestPose.SocialChair || pose == RestPose.CampChair;
        }

        /// <summary>
        /// Tries each ChairExits offset scaled by 1.1. A spot is skipped when it is on the chair
        /// itself, cut off by a wall at 0.8 m height, or crowded by a player within 0.7 m or
        /// another companion within 0.65 m. On failure point stays at the seat position.
        /// </summary>
        private bool TryChairExit(out Vector3 point)
        {
            Vector3 seat = transform.position; point = seat;
            int mask = CompanionAI.WallMask;
            foreach (Vector3 side in ChairExits)
            {
                Vector3 target = seat + transform.rotation * side * 1.1f;
                if (!Physics.Raycast(target + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit,
                        2.4f, mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.65f) continue;
                // Landing on one of the chair's own colliders would put the companion back on the
                // seat.
                if (furniture && hit.collider.transform.IsChildOf(furniture.transform)) continue;
                if (Physics.Linecast(seat + Vector3.up * 0.8f, target + Vector3.up * 0.8f,
                        mask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.CheckCapsule(hit.point + Vector3.up * 0.42f, hit.point + Vector3.up * 1.45f,
                        0.32f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (Player.GetClosestPlayer(hit.point, 0.7f)) continue;
                bool occupied = false;
                // Squared distances are compared, so 0.65 m becomes 0.4225.
                foreach (Companion companion in All)
                    if (companion && companion != this && (companion.transform.position - hit.point).sqrMagnitude < 0.65f * 0.65f)
                    {
                        occupied = true; break;
                    }
                if (occupied) continue;
                point = hit.point + Vector3.up * 0.1f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The night record is cleared only while RestingTonight is true. The pending seat request
        /// is always dropped.
        /// </summary>
        private void ForgetNight()
        {
            if (RestingTonight) { Data.Set(Night, 0L); Data.Set(Woke, false); }
            wanted = RestPose.None; requestedSeat = ZDOID.None;
        }

        /// <summary>
        /// Makes the per-tick rest decision. Camp handling comes first, then standing up when the
        /// companion has no leader to follow, then keeping or leaving the current pose, and last
        /// the throttled search for a new seat.
        /// </summary>
        private void TravelTick()
        {
            RestPose pose = Pose;
            // A companion with a patron that is not following runs camp behaviour instead, after
            // dropping any night in progress.
            if (!Following && Patron != 0L)
            { if (RestingTonight) ForgetNight(); CampTick(); return; }
            // From here on the companion is following or has no patron, so leftover camp poses are
            // ended.
            if (IsCampPose(pose)) LeaveCamp();
            if (!Following || Patron == 0L)
            {
                if (pose != RestPose.None) StandUp(transform.position);
                if (RestingTonight) ForgetNight();
                return;
            }
            Player leader = ActiveLeader();
            if (pose == RestPose.Ground || pose == RestPose.SocialChair)
            {
                // A social chair may go missing for 2 s before the companion gets up, which gives
                // ResolveFurniture's 0.8 s search time to find it again.
                if (!CanRestWith(leader) || (pose == RestPose.SocialChair && !ResolveFurniture() &&
                        Time.unscaledTime - missingSince > 2f)) LeaveSocialRest();
                return;
            }
            if (pose != RestPose.None)
            {
                if (!ResolveFurniture())
                {
                    // The companion gets up only when its area is loaded and the furniture has
                    // been missing for over 6 s, so an unloaded zone does not count as lost
                    // furniture.
                    if (ZNetScene.instance.IsAreaReady(transform.position) &&
                        Time.unscaledTime - missingSince > 6f) { StandUp(transform.position); ForgetNight(); }
                    return;
                }
                if (pose == RestPose.Ship)
                {
                    if (!leader) return;
                    Ship ship = furniture.GetComponent<Ship>();
                    Ship vessel = CompanionTravel.Vessel(leader);
                    // While the leader is still on this ship, by Vessel or IsPlayerInBoat,
                    // lastOnBoard is refreshed. The companion then stays seated for 1.75 s after
                    // the leader leaves.
                    if (vessel == ship || (!vessel && ship && ship.IsPlayerInBoat(leader))) { lastOnBoard = Time.unscaledTime; return; }
                    if (Time.unscaledTime - lastOnBoard < 1.75f) return;
                    // If the leader is on a different vessel within Follow + 5 m, the companion
                    // moves to a seat on that vessel.
                    if (WorldRules.Boarding && vessel && Vector3.Distance(transform.position, leader.transform.position) < WorldRules.Follow + 5f)
                    { StandUp(transform.position); AskSeat(CompanionBeds.View(vessel), RestPose.Ship); return; }
                    // If the leader is on dry ground, not swimming and not aboard, the companion
                    // stands at a landing point. Otherwise it stays on the ship.
                    if (!vessel && !leader.IsSwimming() && leader.IsOnGround() && Landing(leader, out Vector3 landing))
                        StandUp(landing);
                    return;
                }
                // Leaves a bed or chair when any of these holds: there is no leader, no night is
                // active, the bed is disallowed, after waking the leader has moved over 3 m from
                // Pillow or is sensed, or before waking the leader is still out of bed 3 s after
                // the night began.
                if (!leader || !RestingTonight ||
                    (pose == RestPose.Bed && !CompanionBeds.CanSleepIn(this, furniture.GetZDO())) ||
                    (Data.GetBool(Woke, false) && ((leader.transform.position -
                        Data.GetVec3(Pillow, transform.position)).sqrMagnitude > 3f * 3f ||
                        leader.IsSensed())) ||
                    (!leader.InBed() && !Data.GetBool(Woke, false) &&
                     Time.unscaledTime - nightStarted > 3f))
                { StandUp(Bedside()); ForgetNight(); }
                return;
            }
            // With no leader there is nothing to rest beside, so a pending night is dropped.
            if (!leader) { if (RestingTonight) ForgetNight(); return; }
            if (Time.unscaledTime < retrySeat) return;
            retrySeat = Time.unscaledTime + 1.2f;
            // Boarding comes before night rest: a leader on a vessel within Follow + 5 m pulls the
            // companion onto it.
            if (WorldRules.Boarding && (leader.transform.position - transform.position).sqrMagnitude <=
                Mathf.Pow(WorldRules.Follow + 5f, 2f))
            {
                Ship vessel = CompanionTravel.Vessel(leader);
                if (vessel)
                { if (RestingTonight) ForgetNight(); AskSeat(CompanionBeds.View(vessel), RestPose.Ship); return; }
            }
            // Outside a night the companion only tries to rest socially with a seated leader.
            if (!RestingTonight) { JoinSeatedLeader(leader); return; }
            bool woke = Data.GetBool(Woke, false);
            // The Pillow default is the leader's own position, so a missing Pillow gives distance
            // 0 and never ends the night by itself.
            if ((leader.transform.position - Data.GetVec3(Pillow, leader.transform.position)).sqrMagnitude > 3f * 3f ||
                (!woke && !leader.InBed() && Time.unscaledTime - nightStarted > 3f))
            { ForgetNight(); return; }
            // Only a Bed the companion may sleep in gives the Bed pose; any other anchor gives
            // Chair. Once awake, finding no furniture ends the night, while an asleep companion
            // keeps searching.
            ZNetView anchor = CompanionTravel.Furnishing(this, leader, !woke);
            if (anchor) AskSeat(anchor, anchor.GetComponent<Bed>() && CompanionBeds.CanSleepIn(this, anchor.GetZDO())
                ? RestPose.Bed : RestPose.Chair);
            else if (woke) ForgetNight();
        }

        /// <summary>
        /// A seat is in reach within 2.1 m (4.41 squared) when nothing on WallMask blocks the line
        /// from the body centre to 0.65 m above the point.
        /// </summary>
        internal bool WithinSeatReach(Vector3 point)
        {
            return (transform.position - point).sqrMagnitude <= 2.1f * 2.1f &&
                   !Physics.Linecast(GetCenterPoint(), point + Vector3.up * 0.65f, CompanionAI.WallMask,
                       QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Social rest needs a leader who is sitting and not sensed. The companion must have no
        /// target or nearby assailant, must not be alerted, attacking or swimming, and its startle
        /// window must have passed.
        /// </summary>
        private bool CanRestWith(Player leader)
        {
            return CompanionTravel.Sitting(leader) && !leader.IsSensed() &&
                   !Brain.GetTargetCreature() && !Brain.IsAlerted() && !InAttack() &&
                   !IsSwimming() && Time.time >= startledUntil && !Brain.NearbyAssailant();
        }

        /// <summary>
        /// Sets a 5 s startle window, which makes CanRestWith fail until it ends.
        /// </summary>
        internal void InterruptSocialRest()
        {
            InterruptDance(); startledUntil = Time.time + 5f;
            if (IsCampPose(Pose) || campTarget) LeaveCamp();
            if (Pose == RestPose.SocialChair || Pose == RestPose.Ground) LeaveSocialRest();
            socialDestination = null;
        }

        /// <summary>
        /// Ground rest has no furniture, so it is cleared in place. A social chair is left at a
        /// free spot beside it.
        /// </summary>
        private void LeaveSocialRest()
        {
            if (Pose == RestPose.Ground)
            { Data.Set(PoseKey, 0); ClearAnimation(); }
            else StandUp(Bedside());
            // Zeroing retrySeat lets the next TravelTick look again immediately.
            socialDestination = null; retrySeat = 0f;
        }

        /// <summary>
        /// Returns true while it steers toward socialDestination. The target is dropped once the
        /// leader stops sitting or a creature is targeted.
        /// </summary>
        internal bool WalkToSeat(float dt)
        {
            if (!socialDestination.HasValue) return false;
            if (!CompanionTravel.Sitting(ActiveLeader()) || Brain.GetTargetCreature())
            { socialDestination = null; return false; }
            Brain.ApproachSeat(dt, socialDestination.Value);
            return true;
        }

        /// <summary>
        /// Tries a chair near the seated leader and falls back to sitting on the ground beside
        /// them. The companion must be within Follow + 4 m.
        /// </summary>
        private void JoinSeatedLeader(Player leader)
        {
            if (!CanRestWith(leader) ||
                (transform.position - leader.transform.position).sqrMagnitude >
                Mathf.Pow(WorldRules.Follow + 4f, 2f))
            { socialDestination = null; return; }
            Vector3 chairPoint = default(Vector3);
            // After a failed chair approach, chairs are skipped until ignoreChairsUntil.
            ZNetView chair = Time.time >= ignoreChairsUntil
                ? CompanionTravel.Furnishing(this, leader, false, true, out chairPoint) : null;
            if (chair)
            {
                // A chair point that moved more than 0.5 m (0.25 squared) starts a new 7 s
                // approach window.
                if (!socialDestination.HasValue || (socialDestination.Value - chairPoint).sqrMagnitude > 0.25f)
                    approachUntil = Time.time + 7f;
                socialDestination = chairPoint;
                if (Time.time < approachUntil)
                {
                    if (WithinSeatReach(chairPoint))
                        AskSeat(chair, RestPose.SocialChair);
                    return;
                }
                // When the window runs out, chairs are ignored for 10 s. For example, an approach
                // started at t = 100 gives up at 107 and ignores chairs until 117.
                ignoreChairsUntil = Time.time + 10f;
            }
            socialDestination = null;
            // Sitting on the ground needs footing, the leader within 5 m and a clear walk to the
            // leader.
            if (!IsOnGround() || (transform.position - leader.transform.position).sqrMagnitude > 5f * 5f ||
                !Brain.ClearWalk(transform.position, leader.transform.position)) return;
            SetLookDir((leader.GetCenterPoint() - GetCenterPoint()).normalized, 0f);
            SitOnGround();
        }

        /// <summary>
        /// The Ground pose has no furniture, so HoldPose only sets the sit animation for it and
        /// leaves physics alone.
        /// </summary>
        private void SitOnGround()
        {
            Brain.StopMoving(); SetMoveDir(Vector3.zero);
            Data.Set(PoseKey, (int)RestPose.Ground); HoldPose();
        }

        /// <summary>
        /// First asks the spawner for ground near a leader within Follow + 8 m horizontally.
        /// Failing that, it tries 3, 6, 9, 12 and 15 m toward the leader, each turned by every
        /// BankAngles entry.
        /// </summary>
        private bool Landing(Player leader, out Vector3 point)
        {
            point = default(Vector3);
            Vector3 away = leader.transform.position - transform.position; away.y = 0f;
            if (away.magnitude <= WorldRules.Follow + 8f &&
                CompanionSpawner.ChooseGround(leader, out Vector3 target) && DryFloor(target, out point))
                return true;
            // With the leader under 1 m away horizontally there is no usable direction.
            if (away.sqrMagnitude < 1f) return false;
            Vector3 direction = away.normalized;
            for (int distance = 3; distance <= 15; distance += 3)
                foreach (float turn in BankAngles)
                    if (DryFloor(transform.position + Quaternion.Euler(0f, turn, 0f) * direction * distance, out point))
                        return true;
            return false;
        }

        /// <summary>
        /// Casts from 2.2 m above the target down 4.8 m, so it reaches 2.6 m below. The floor must
        /// have normal.y of at least 0.65, sit above water level, not belong to a Ship, and leave a
        /// 0.32 m capsule from 0.43 to 1.6 m clear.
        /// </summary>
        private static bool DryFloor(Vector3 target, out Vector3 point)
        {
            point = default(Vector3); int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small");
            if (!Physics.Raycast(target + Vector3.up * 2.2f, Vector3.down, out RaycastHit floor, 4.8f,
                    mask, QueryTriggerInteraction.Ignore) ||
                floor.normal.y < 0.65f || floor.point.y < ZoneSystem.instance.m_waterLevel ||
                floor.collider.GetComponentInParent<Ship>() ||
                Physics.CheckCapsule(floor.point + Vector3.up * 0.43f,
                    floor.point + Vector3.up * 1.6f, 0.32f, mask, QueryTriggerInteraction.Ignore))
                return false;
            point = floor.point + Vector3.up * 0.1f; return true;
        }

        /// <summary>
        /// The stored id and pose are what AcceptSeat later demands from the reply.
        /// </summary>
        private void AskSeat(ZNetView anchor, RestPose pose)
        {
            if (!anchor || !anchor.IsValid()) return;
            requestedSeat = anchor.GetZDO().m_uid; wanted = pose;
            CompanionTravel.Request(this, anchor, pose);
        }

        /// <summary>
        /// Reads the package in sender order: anchor id, link key and pose, then the local offset,
        /// rotation and animation name.
        /// </summary>
        internal void AcceptSeat(long sender, ZPackage p)
        {
            ZDOID id = p.ReadZDOID(); string key = p.ReadString(); RestPose pose = (RestPose)p.ReadInt();
            bool camp = IsCampPose(pose);
            // Camp poses are accepted only when not following, and other poses only when
            // following. Any reply that does not match the pending request, or that arrives while
            // already seated, is dropped.
            if (!Mine || (camp ? Following : !Following) || Spirit || PendingDeath || Pose != RestPose.None ||
                wanted != pose || requestedSeat != id) return;
            GameObject instance = ZNetScene.instance.FindInstance(id);
            if (!instance) return;
            ZNetView view = instance.GetComponent<ZNetView>(); Player leader = ActiveLeader();
            // The anchor's ZDO must be owned by the sender of the reply.
            if (!view || !view.IsValid() || view.GetZDO().GetOwner() != sender || (!camp && !leader)) return;
            Vector3 local = p.ReadVector3();
            switch (pose)
            {
                case RestPose.CampChair: case RestPose.CampBed:
                    if (!CampSeatAllowed(view, pose) ||
                        !WithinSeatReach(view.transform.TransformPoint(local))) return;
                    break;
                case RestPose.Ship: if (!WorldRules.Boarding) return; break;
                case RestPose.SocialChair:
                    if (!CanRestWith(leader) || !WithinSeatReach(view.transform.TransformPoint(local))) return;
                    break;
                case RestPose.Bed:
                    if (!RestingTonight || Data.GetBool(Woke, false) || !CompanionBeds.CanSleepIn(this, view.GetZDO())) return;
                    break;
                case RestPose.Chair: if (!RestingTonight) return; break;
                default: return;
            }
            // Camp seats also start camp rest and record whether it was night when the companion
            // sat down.
            if (pose == RestPose.CampChair || pose == RestPose.CampBed)
            {
                campTarget = null; BeginCampRest(); campChairAtNight = EnvMan.IsNight();
                StopSocialGesture(); SetHandsOnBack(true);
            }
            socialDestination = null;
            // Clearing the request here means a duplicate reply fails the wanted and requestedSeat
            // check.
            furniture = view; requestedSeat = ZDOID.None; wanted = RestPose.None;
            Data.Set(Link, key); Data.Set("zvc_anchorId", id);
            Data.Set(Local, local); Data.Set(Rotation, p.ReadQuaternion());
            Data.Set(Animation, p.ReadString()); Data.Set(PoseKey, (int)pose);
            lastOnBoard = Time.unscaledTime; Brain.ClearTarget(); Brain.StopMoving();
            if (m_currentAttack != null) m_currentAttack.Stop(); SetMoveDir(Vector3.zero);
            // Placing the body at once and force-sending the ZDO lets other peers see the seat
            // without waiting for normal sync.
            HoldPose(); ZDOMan.instance.ForceSendZDO(GetZDOID());
        }

        /// <summary>
        /// The cached furniture stands when its zvc_furniture string still equals Link. Otherwise a
        /// throttled search runs: the stored anchor id first, then a scan of every Ship, Bed or
        /// Chair, chosen by pose.
        /// </summary>
        private bool ResolveFurniture()
        {
            if (furniture && furniture.IsValid() &&
                furniture.GetZDO().GetString("zvc_furniture", "") == Data.GetString(Link, ""))
                return true;
            if (Time.unscaledTime < nextAnchorSearch) return false;
            nextAnchorSearch = Time.unscaledTime + 0.8f;
            // A missingSince of 0 means the furniture is not missing, and Matches sets it back to
            // 0.
            if (missingSince == 0f) missingSince = Time.unscaledTime;
            string key = Data.GetString(Link, "");
            GameObject instance = ZNetScene.instance.FindInstance(Data.GetZDOID("zvc_anchorId"));
            if (instance && Matches(instance.GetComponent<ZNetView>(), key)) return true;
            Component[] candidates = Pose == RestPose.Ship ? (Component[])UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None) :
                Pose == RestPose.Bed || Pose == RestPose.CampBed
                    ? (Component[])UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None)
                    : (Component[])UnityEngine.Object.FindObjectsByType<Chair>(FindObjectsSortMode.None);
            foreach (Component piece in candidates)
                if (Matches(CompanionBeds.View(piece), key)) return true;
            return false;
        }

        /// <summary>
        /// An empty key is rejected outright. Only the owner writes the found id back to the ZDO.
        /// </summary>
        private bool Matches(ZNetView view, string key)
        {
            if (!view || !view.IsValid() || key.Length == 0 ||
                view.GetZDO().GetString("zvc_furniture", "") != key) return false;
            furniture = view; missingSince = 0f;
            if (Mine) Data.Set("zvc_anchorId", view.GetZDO().m_uid);
            return true;
        }

        /// <summary>
        /// Pins the body to its furniture. The first call saves gravity and kinematic state, and
        /// held keeps that from happening twice. Collisions with the furniture's solid colliders
        /// are switched off, and only those are recorded, so RestoreContacts re-enables just them.
        /// </summary>
        private void HoldPose()
        {
            if (Pose == RestPose.Ground)
            {
                poseAnimation = "emote_sit"; m_animator.SetBool(poseAnimation, true); return;
            }
            if (!held)
            {
                held = true; savedGravity = m_body.useGravity; savedKinematic = m_body.isKinematic;
                // Velocity is zeroed only on a dynamic body, because Unity does not support
                // setting velocity on kinematic bodies.
                if (!m_body.isKinematic) { m_body.linearVelocity = Vector3.zero; m_body.angularVelocity = Vector3.zero; }
                m_body.isKinematic = true; m_body.useGravity = false;
            }
            if (!ResolveFurniture()) return;
            if (ignoredFurniture != furniture)
            {
                RestoreContacts(); ignoredFurniture = furniture;
                foreach (Collider collider in furniture.GetComponentsInChildren<Collider>())
                    if (collider.enabled && !collider.isTrigger && collider != m_collider &&
                        !Physics.GetIgnoreCollision(m_collider, collider))
                    { Physics.IgnoreCollision(m_collider, collider); ignoredContacts.Add(collider); }
            }
            // The world pose is rebuilt from the Local and Rotation values stored relative to the
            // furniture, so the body follows moving pieces such as ships.
            Vector3 position = furniture.transform.TransformPoint(Data.GetVec3(Local, Vector3.zero));
            Quaternion rotation = furniture.transform.rotation * Data.GetQuaternion(Rotation, Quaternion.identity);
            m_body.position = position; m_body.rotation = rotation; transform.SetPositionAndRotation(position, rotation);
            string animation = Data.GetString(Animation, "");
            if (poseAnimation != animation) { ClearAnimation(); poseAnimation = animation; }
            if (poseAnimation.Length > 0) m_animator.SetBool(poseAnimation, true);
            // The owner writes the ZDO position at most every 0.2 s.
            if (Mine && Time.unscaledTime >= nextPositionSync)
            { Data.SetPosition(position); nextPositionSync = Time.unscaledTime + 0.2f; }
        }

        private void LateUpdate()
        {
            // Runs after Update each frame, so the pinned pose wins over any movement. With no
            // active pose, held state or animation is released once.
            if (Data != null && Pose != RestPose.None && !Spirit && !PendingDeath) HoldPose();
            else if (held || poseAnimation.Length > 0) ReleasePhysics();
            if (Data != null) DanceAnimation();
        }

        private void ClearAnimation()
        {
            if (poseAnimation.Length > 0 && m_animator) m_animator.SetBool(poseAnimation, false);
            poseAnimation = "";
        }

        /// <summary>
        /// Ends the hold. The owned, living companion always becomes dynamic; others get their
        /// saved kinematic flag back. For example, savedKinematic = true with Mine true and alive
        /// gives false.
        /// </summary>
        private void ReleasePhysics()
        {
            ClearAnimation(); furniture = null; missingSince = nextAnchorSearch = 0f;
            if (!held) return;
            held = false; RestoreContacts(); m_body.useGravity = savedGravity;
            m_body.isKinematic = (!Mine || Spirit || PendingDeath) && savedKinematic;
        }

        private void RestoreContacts()
        {
            foreach (Collider collider in ignoredContacts)
                if (collider && m_collider) Physics.IgnoreCollision(m_collider, collider, false);
            ignoredContacts.Clear(); ignoredFurniture = null;
        }

        /// <summary>
        /// Clearing pose, link and anchor id first stops LateUpdate from holding again before the
        /// body is moved.
        /// </summary>
        private void StandUp(Vector3 point)
        {
            if (IsCampPose(Pose)) SetHandsOnBack(false);
            Data.Set(PoseKey, (int)RestPose.None); Data.Set(Link, ""); Data.Set("zvc_anchorId", ZDOID.None);
            ReleasePhysics(); MoveBody(point); wanted = RestPose.None; requestedSeat = ZDOID.None;
        }

        /// <summary>
        /// A ship rider stands in place, and other seated poses stand at a free spot beside the
        /// furniture.
        /// </summary>
        private void EndJourney()
        {
            InterruptDance();
            if (IsCampPose(Pose) || campTarget || campChant != 0L) LeaveCamp();
            socialDestination = null;
            if (Pose == RestPose.Ground) LeaveSocialRest();
            else if (Pose != RestPose.None) StandUp(Pose == RestPose.Ship ? transform.position : Bedside());
            ForgetNight();
        }

        /// <summary>
        /// While seated, the position is reported relative to the furniture's ZDO with zero
        /// velocity, so synced peers place the companion on the piece.
        /// </summary>
        public override bool GetRelativePosition(out ZDOID parent, out string joint, out Vector3 pos,
            out Quaternion rot, out Vector3 velocity)
        {
            if (Pose != RestPose.None && furniture && furniture.IsValid())
            { parent = furniture.GetZDO().m_uid; joint = ""; pos = Data.GetVec3(Local, Vector3.zero);
              rot = Data.GetQuaternion(Rotation, Quaternion.identity); velocity = Vector3.zero; return true; }
            return base.GetRelativePosition(out parent, out joint, out pos, out rot, out velocity);
        }

        /// <summary>
        /// noBedFor holds the fall id for which no bed was found. The query is re-sent at most
        /// every 1.5 s, and the method returns true while an answer is still awaited.
        /// </summary>
        private bool TryBedReturn()
        {
            if (!WorldRules.Beds) { noBedFor = null; return false; }
            string fall = Data.GetString("zvc_fall", "");
            if (noBedFor == fall) return false;
            if (Time.unscaledTime >= queryAfter)
            { queryAfter = Time.unscaledTime + 1.5f; CompanionBeds.Query(this, fall); }
            return noBedFor != fall;
        }

        internal bool AwaitingBed => WorldRules.Beds && noBedFor != Data.GetString("zvc_fall", "");

        /// <summary>
        /// Ignored unless this is the owned spirit whose fall id matches. No bed sends the soul to
        /// the stones. A bed moves the body, revives it and sets FloorRequest so WaitingForFloor
        /// holds it until the area is ready.
        /// </summary>
        internal void BedAnswer(string fall, bool found, Vector3 point)
        {
            if (!Mine || !Spirit || !WorldRules.Beds || Data.GetString("zvc_fall", "") != fall) return;
            if (!found)
            { noBedFor = fall; MoveSoulToStones(); return; }
            MoveBody(point); Data.Set("zsf_atStones", false);
            ReturnToLife(null, true);
            Data.Set(FloorRequest, true);
            ZDOMan.instance.ForceSendZDO(GetZDOID());
        }

        /// <summary>
        /// Returns true while the body is frozen kinematic waiting for ground. Entering a new zone
        /// resets readiness, and ground is rechecked every 0.2 s.
        /// </summary>
        private bool WaitingForFloor()
        {
            ZDO data = Data;
            if (data == null || !Mine) { hasPhysicsSector = false; ReleaseTerrainHold(false); return false; }
            Vector3 position = transform.position;
            Vector2s sector = ZoneSystem.GetZone(position);
            if (!hasPhysicsSector || !physicsSector.Equals(sector))
            {
                hasPhysicsSector = true; physicsSector = sector; terrainReady = false; nextFloorCheck = 0f;
            }
            bool revival = data.GetBool(FloorRequest, false);
            if (terrainReady && !revival) return false;
            // Spirits, dying bodies and seated bodies are released without getting their old
            // velocity back.
            if (Spirit || PendingDeath || Pose != RestPose.None) { ReleaseTerrainHold(false); return false; }
            if (Time.unscaledTime >= nextFloorCheck)
            {
                nextFloorCheck = Time.unscaledTime + 0.2f;
                // A revival also needs the area ready before it clears FloorRequest.
                if (ZoneSystem.instance &&
                    ZoneSystem.instance.GetGroundHeight(position, out float _) &&
                    (!revival || (ZNetScene.instance && ZNetScene.instance.IsAreaReady(position))))
                {
                    if (revival) data.Set(FloorRequest, false);
                    ReleaseTerrainHold(true); terrainReady = true; return false;
                }
            }
            // The pre-hold state is saved only once per hold.
            if (!terrainHold)
            {
                terrainHold = true; bodyWasKinematic = m_body.isKinematic;
                suspendedVelocity = m_body.linearVelocity; suspendedSpin = m_body.angularVelocity;
            }
            m_body.isKinematic = true; return true;
        }

        /// <summary>
        /// Velocity and spin are restored only when resuming a body that was dynamic before the
        /// hold.
        /// </summary>
        private void ReleaseTerrainHold(bool resume)
        {
            if (!terrainHold) return;
            terrainHold = false; m_body.isKinematic = bodyWasKinematic;
            if (resume && !bodyWasKinematic) { m_body.linearVelocity = suspendedVelocity; m_body.angularVelocity = suspendedSpin; }
        }

        internal int FedSlots => Data?.GetInt("zvc_meals", 0) ?? 0;
        /// <summary>
        /// A companion without a patron uses its own appetite, and one with a patron uses that
        /// patron's setting.
        /// </summary>
        internal int WantedMeals => Patron == 0L ? WildAppetite(FedSlots) : PlayerMeals.For(Patron);

        /// <summary>
        /// Combat or health below 85% asks for 3 meals. Low stamina, or low eitr for a magic user,
        /// asks for at least 1: for example, 0 active with 40% stamina gives 1.
        /// </summary>
        private int WildAppetite(int active)
        {
            if (Brain && Brain.GetTargetCreature() || GetHealthPercentage() < 0.85f) return 3;
            if (StaminaFraction < 0.5f || (HasMagic && GetEitrPercentage() < 0.5f)) return Mathf.Max(active, 1);
            return active;
        }

        private float FoodBonus(string key) { return Data?.GetFloat(key, 0f) ?? 0f; }

        /// <summary>
        /// A slot loads empty when its name is empty, its time is not positive, the prefab is
        /// missing or the item is not food.
        /// </summary>
        private void LoadMeals()
        {
            for (int i = 0; i < meals.Length; i++)
            {
                string name = Data.GetString(MealName[i], "");
                float left = Data.GetFloat(MealTime[i], 0f);
                GameObject prefab = name.Length > 0 && left > 0f ? ObjectDB.instance.GetItemPrefab(name) : null;
                meals[i] = prefab && prefab.TryGetComponent(out ItemDrop drop) && Gear.Food(drop.m_itemData)
                    ? new Meal { Food = drop, Left = left } : default(Meal);
            }
            mealsLoaded = true; mealClock = regenClock = mealSaveClock = activeMealRegen = 0f;
        }

        /// <summary>
        /// Only the owner writes, and only after a load. Names are written when changed and times
        /// when they differ by 0.1 or more, which keeps ZDO updates few.
        /// </summary>
        private void StoreMeals()
        {
            if (!mealsLoaded || !Mine) return;
            for (int i = 0; i < meals.Length; i++)
            {
                string name = meals[i].Food ? meals[i].Food.gameObject.name : "";
                if (Data.GetString(MealName[i], "") != name) Data.Set(MealName[i], name);
                float left = meals[i].Left;
                if (Mathf.Abs(Data.GetFloat(MealTime[i], 0f) - left) >= 0.1f) Data.Set(MealTime[i], left);
            }
        }

        /// <summary>
        /// Empties every slot, saves the empty slots, applies zero meals and resets the clocks.
        /// </summary>
        private void ClearMeals()
        {
            Array.Clear(meals, 0, meals.Length); StoreMeals(); ApplyMeals(0, out float _);
            mealSaveClock = regenClock = mealClock = 0f;
        }
    }
}
