/*
 * Briefly poses a companion's arm so that it raises or shoulders its weapon, layering bone
 * rotations on top of the animated pose each frame. StartPose picks the side and pose style,
 * caches the bones and enables the component. Each LateUpdate then undoes the previous frame's
 * offsets, checks whether the gesture should end, and applies new rotations weighted by an
 * ease-in/ease-out curve. Shoulder poses also tilt the chest and head, and turn the hand so the
 * blade found by ReadWeapon points up across the body. Posed rotations are remembered so that
 * Restore puts a bone back only if nothing else has rewritten it since.
 */
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

/// <summary>
/// Execution order 100 makes this LateUpdate run after scripts with the default order, so the
/// offsets are applied on top of their results.
/// </summary>
[DefaultExecutionOrder(100)]
sealed class BattleSalute : MonoBehaviour
{
  /// <summary>
  /// Reads the trail's private _tip transform. Its position relative to the hand socket gives the
  /// blade direction.
  /// </summary>
  static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> TrailTip = AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_tip");

  Companion actor;
  Transform upper, forearm, hand, chest, head, socket;
  Quaternion baseRotation, posedRotation, baseElbow, posedElbow, baseHand, posedHand, baseChest, posedChest, baseHead, posedHead;
  Vector3 bladeAxis, bladeNormal;
  /// <summary>
  /// applied is true only while the bones hold rotations written by the last LateUpdate, which
  /// Restore may undo.
  /// </summary>
  bool applied, left, shoulder;
  /// <summary>
  /// Item value in the posed hand's slot when the pose starts. A different value in that slot ends
  /// the pose.
  /// </summary>
  int heldHash;
  float start, nextWeaponCheck;

  internal void StartPose(Companion npc, Animator animator, BattlePose pose, int weapon)
  {
    // Restore runs first so that a pose interrupted by a new one returns its bones before the bone
    // set, side or style changes.
    Restore();
    actor = npc;
    heldHash = weapon;
    left = pose is BattlePose.ShoulderLeft or BattlePose.LiftLeft;
    shoulder = pose is BattlePose.ShoulderLeft or BattlePose.ShoulderRight;
    upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
    forearm = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
    hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
    chest = shoulder ? animator.GetBoneTransform(HumanBodyBones.Chest) : null;
    head = chest ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
    var vis = npc.GetComponent<VisEquipment>();
    socket = vis ? left ? vis.m_leftHand : vis.m_rightHand : null;
    bladeAxis = bladeNormal = Vector3.zero;
    nextWeaponCheck = 0f;
    start = Time.time;
    // The component runs only when all three arm bones exist. The chest, head and socket may be
    // missing.
    enabled = upper && forearm && hand;
  }

  void ReadWeapon()
  {
    // Limits retries to one every 0.12 s while bladeAxis is still zero, for example before a
    // weapon model is found under the socket.
    nextWeaponCheck = Time.time + .12f;
    if(!socket)
      return;
    var trail = socket.GetComponentInChildren<MeleeWeaponTrail>(true);
    var tip = trail ? TrailTip(trail) : null;
    var axis = tip ? tip.position - socket.position : Vector3.zero;
    var outward = Vector3.zero;
    var normal = Vector3.zero;
    // A mesh counts only if its longest half-extent is over about 0.12 units (0.015 squared). The
    // largest qualifying mesh wins.
    var best = .015f;
    foreach(var filter in socket.GetComponentsInChildren<MeshFilter>())
    {
      if(!filter.sharedMesh || !filter.GetComponent<MeshRenderer>())
        continue;
      var bounds = filter.sharedMesh.bounds;
      var extents = bounds.extents;
      var xAxis = filter.transform.TransformVector(Vector3.right * extents.x);
      var yAxis = filter.transform.TransformVector(Vector3.up * extents.y);
      var zAxis = filter.transform.TransformVector(Vector3.forward * extents.z);
      var longest = xAxis.sqrMagnitude > yAxis.sqrMagnitude ? xAxis : yAxis;
      if(zAxis.sqrMagnitude > longest.sqrMagnitude)
        longest = zAxis;
      if(longest.sqrMagnitude <= best)
        continue;
      best = longest.sqrMagnitude;
      var center = filter.transform.TransformPoint(bounds.center) - socket.position;
      // This is the far end of the mesh as seen from the socket: the centre plus the long
      // half-axis, flipped to point away from the socket.
      outward = center + (Vector3.Dot(longest, center) < 0f ? -longest : longest);
      var shortest = xAxis.sqrMagnitude < yAxis.sqrMagnitude ? xAxis : yAxis;
      if(zAxis.sqrMagnitude < shortest.sqrMagnitude)
        shortest = zAxis;
      // The shortest axis is taken as the normal of the blade's flat side, which is later used to
      // turn the blade.
      normal = shortest;
    }
    // The trail tip is preferred. The mesh estimate is used only when the tip is missing or under
    // about 0.14 units away. If both fail, the blade stays unknown and is retried later.
    if(axis.sqrMagnitude < .02f)
      axis = outward;
    if(axis.sqrMagnitude < .02f)
      return;
    // Directions are stored in hand space so they follow the hand in later frames.
    bladeAxis = hand.InverseTransformDirection(axis.normalized);
    bladeNormal = hand.InverseTransformDirection(Vector3.ProjectOnPlane(normal, axis).normalized);
  }

  static void RestoreBone(Transform bone, Quaternion posed, Quaternion original)
  {
    // The bone is put back only if it still holds the posed rotation (within 0.02°). If something
    // has written a new value since, that value is kept.
    if(bone && Quaternion.Angle(bone.localRotation, posed) < .02f)
      bone.localRotation = original;
  }

  void Restore()
  {
    if(!applied)
      return;
    RestoreBone(upper, posedRotation, baseRotation);
    RestoreBone(forearm, posedElbow, baseElbow);
    // Hand, chest and head are written only by shoulder poses, so only those poses restore them.
    if(shoulder)
    {
      RestoreBone(hand, posedHand, baseHand);
      RestoreBone(chest, posedChest, baseChest);
      RestoreBone(head, posedHead, baseHead);
    }
    applied = false;
  }

  void PresentBlade(Vector3 side, float weight)
  {
    // Target for the blade: mostly across the body, away from the posing arm, and tilted up and
    // forward.
    var up = (-side * .79f + Vector3.up * .38f + transform.forward * .54f).normalized;
    var settled = Quaternion.FromToRotation(hand.TransformDirection(bladeAxis), up) * hand.rotation;
    // When the flat side is known, the blade is also twisted about its own axis toward the
    // companion's forward direction. It uses whichever face needs the smaller turn, and the twist
    // is limited to 65°.
    if(bladeNormal.sqrMagnitude > .5f)
    {
      var normal = settled * bladeNormal;
      var forward = Vector3.ProjectOnPlane(transform.forward, up).normalized;
      if(Vector3.Dot(normal, forward) < 0f)
        forward = -forward;
      settled = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(normal, forward, up), -65f, 65f), up) * settled;
    }
    hand.rotation = Quaternion.Slerp(hand.rotation, settled, weight);
  }

  void OnDisable() => Restore();

  void LateUpdate()
  {
    Restore();
    var age = Time.time - start;
    var duration = shoulder ? 1.12f : .95f;
    // Any of these ends the pose: time is up, the companion is gone, dead or resting, it attacks,
    // dodges, staggers or blocks, or the item in the posing hand changed.
    if(age >= duration || !actor || actor.Data == null || actor.IsDead() || actor.Pose != RestPose.None ||
      actor.InAttack() || actor.InDodge() || actor.IsStaggering() || actor.IsBlocking() ||
      actor.Data.GetInt(left ? ZDOVars.s_leftItem : ZDOVars.s_rightItem) != heldHash)
    {
      // Disabling triggers OnDisable, whose Restore does nothing here because the bones were
      // already restored above.
      enabled = false;
      return;
    }
    if(shoulder && bladeAxis == Vector3.zero && Time.time >= nextWeaponCheck)
      ReadWeapon();
    var outward = transform.right * (left ? -1f : 1f);
    var upperArmAim = shoulder ?
      (outward * .64f + Vector3.up * .9f + transform.forward * .13f).normalized :
      (outward * .5f + Vector3.up * .55f + transform.forward * .6f).normalized;
    // Eases in over 0.22 s and out over the last 0.27 s. For example, a shoulder pose (1.12 s) at
    // age 0.11 s gives min(0.5, 3.74) = 0.5, and SmoothStep clamps the result to 0..1.
    var weight = Mathf.SmoothStep(0f, 1f, Mathf.Min(age / .22f, (duration - age) / .27f));
    // These are captured after Restore, so they are this frame's rotations, which the next Restore
    // returns to.
    baseRotation = upper.localRotation;
    baseElbow = forearm.localRotation;
    baseHand = hand.localRotation;
    // The chest and head turn before the arm because the arm aims below are built from bone
    // positions that the chest tilt moves.
    if(chest)
    {
      baseChest = chest.localRotation;
      chest.rotation = Quaternion.AngleAxis(12f * weight, transform.right) * chest.rotation;
      posedChest = chest.localRotation;
      if(head)
      {
        baseHead = head.localRotation;
        head.rotation = Quaternion.AngleAxis(-15f * weight, transform.right) * head.rotation;
        posedHead = head.localRotation;
      }
    }
    // Slerping from identity scales the world-space swing that points the upper arm at its aim, so
    // a weight of 0 leaves the bone untouched.
    upper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(forearm.position - upper.position, upperArmAim), weight) * upper.rotation;
    var forearmAim = shoulder ?
      (Vector3.up * .95f - outward * .12f + transform.forward * .34f).normalized :
      (Vector3.up * .72f + outward * .18f + transform.forward * .56f).normalized;
    forearm.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(hand.position - forearm.position, forearmAim), weight) * forearm.rotation;
    if(shoulder && bladeAxis != Vector3.zero)
      PresentBlade(outward, weight);
    // Recorded after every write so that Restore can tell whether the bones still hold this
    // frame's pose.
    posedHand = hand.localRotation;
    posedRotation = upper.localRotation;
    posedElbow = forearm.localRotation;
    applied = true;
  }
}
