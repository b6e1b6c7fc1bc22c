/*
 * Lets a companion take supplies from a player-built chest near its camp bench. Allowed applies
 * the placement, access, range and ward rules. Use checks reach and, when this peer does not own
 * the chest's ZDO, asks the owner over a routed RPC to hand it over. Grant runs on the owner,
 * rechecks the request and passes ownership to the companion's owner, so a later Use can load the
 * chest and take from it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

static class CampChest
{
  /// <summary>
  /// These are delegates to private game methods, resolved once through reflection.
  /// </summary>
  private static readonly Func<Container, long, bool> Access = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
  private static readonly Func<PrivateArea, bool> Enabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
  private static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
  private static readonly Func<PrivateArea, Vector3, float, bool> Inside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
  private static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
  private static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
  private const string HandOff = "ZVC_CampChest43";

  internal static void Register()
  {
    // The handler must be registered on every peer that can own a chest, because the hand-off
    // request is routed to the chest's current owner.
    ZRoutedRpc.instance.Register<ZDOID, ZDOID>(HandOff, Grant);
  }

  internal static bool Allowed(Companion actor, Container chest)
  {
    if(!CampRules.Supplies || !actor || actor.Patron == 0 || actor.Following || actor.RouteActive || actor.Spirit || actor.PendingDeath || !chest || chest.IsInUse() ||
      !chest.TryGetComponent(out Piece piece) || !piece.IsPlacedByPlayer() || chest.GetComponentInParent<Ship>() || chest.GetComponentInParent<Vagon>() ||
      chest.GetComponent<TombStone>() || !chest.TryGetComponent(out ZNetView view) || !view.IsValid() || !Access(chest, actor.Patron))
      return false;
    var bench = actor.CampBench();
    if(!bench || !actor.InGuardArea(chest.transform.position) || !actor.OnRestLevel(chest.transform.position) ||
      (chest.transform.position - bench.transform.position).sqrMagnitude > Mathf.Pow(Companion.WorkRadius(bench), 2f))
      return false;
    if(!chest.m_checkGuardStone)
      return true;
    // With ward checks on, a chest inside any enabled ward is allowed only if one of those wards
    // was built by the patron or permits them. A chest outside every ward is allowed.
    var guarded = false;
    foreach(var area in (List<PrivateArea>)Areas.GetValue(null))
    {
      if(!area || !Enabled(area) || !Inside(area, chest.transform.position, 0f))
        continue;
      guarded = true;
      if(area.GetComponent<Piece>()?.GetCreator() == actor.Patron || Permitted(area, actor.Patron))
        return true;
    }
    return !guarded;
  }

  private static bool InReach(Companion actor, Container chest)
  {
    // 7.29 is 2.7 squared, the reach distance compared against the squared offset.
    if(!Allowed(actor, chest) || (actor.transform.position - chest.transform.position).sqrMagnitude > 7.29f)
      return false;
    // The line from the companion's centre to just above the chest's base must be clear of walls,
    // or its first hit must be the chest itself.
    return !Physics.Linecast(actor.GetCenterPoint(), chest.transform.position + Vector3.up * .55f, out var hit, CompanionAI.WallMask, QueryTriggerInteraction.Ignore) ||
      hit.collider.GetComponentInParent<Container>() == chest;
  }

  private static void Grant(long sender, ZDOID npc, ZDOID id)
  {
    var actor = ZNetScene.instance.FindInstance(npc)?.GetComponent<Companion>();
    var chest = ZNetScene.instance.FindInstance(id)?.GetComponent<Container>();
    // Only the chest's owner acts, and only for the peer that owns the companion. Reach is
    // rechecked with this peer's copy of the positions.
    if(actor && actor.Data?.GetOwner() == sender && chest && chest.IsOwner() && InReach(actor, chest))
    {
      var zdo = CompanionBeds.Data(chest);
      // The ZDO is pushed to the sender before ownership changes hands.
      ZDOMan.instance.ForceSendZDO(sender, id);
      zdo.SetOwner(sender);
    }
  }

  internal static bool Use(Companion actor, Container chest)
  {
    // True means there is nothing to wait for: the chest is unusable, or supplies were taken.
    // False means the chest is out of reach or ownership is still pending, so a later call can
    // retry.
    if(!actor.Mine || !Allowed(actor, chest))
      return true;
    if(!InReach(actor, chest))
      return false;
    if(!chest.IsOwner())
    {
      var zdo = CompanionBeds.Data(chest);
      if(zdo.HasOwner())
        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), HandOff, actor.GetZDOID(), zdo.m_uid);
      return false;
    }
    Load(chest);
    actor.TakeSupplies(chest);
    return true;
  }
}
