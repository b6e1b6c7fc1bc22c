/*
 * Lets a following companion warn its leader of an enemy closing from the side or from behind. The
 * file also adds a double-tap recall signal, hands following over to CompanionAI, and tests
 * whether a point lies in a Fuling village free of monsters. A warning starts in TryWarn and
 * reaches Receive on the server, either directly or through the Request RPC. The server rechecks
 * it against ZDO state, applies cooldowns kept in static dictionaries that Register empties, and
 * sends the side code out as Deliver.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class FlankCalls
{
    const string Request = "ZVC_Flank43";
    internal const string Deliver = "ZVC_FlankCall43";
    static readonly Dictionary<ZDOID, float> listeners = new Dictionary<ZDOID, float>();
    static readonly Dictionary<ZDOID, float> threats = new Dictionary<ZDOID, float>();
    static readonly List<ZDOID> expired = new List<ZDOID>();
    static float nextPrune;

    internal static void Register()
    {
        listeners.Clear();
        threats.Clear();
        nextPrune = 0f;
        ZRoutedRpc.instance.Register<ZDOID, ZDOID, ZDOID>(Request, Receive);
    }

    /// <summary>
    /// Returns -1 when the flat delta is under 0.2 m, when forward has no flat length, or when the
    /// point lies ahead within about 77°. Returns 0 beyond about 130°; otherwise 2 or 1. Example:
    /// forward (0,0,1) and delta (1,0,0) give a dot of 0 and a cross y of 1, so the result is 2.
    /// </summary>
    internal static int Direction(Vector3 forward, Vector3 delta)
    {
        forward.y = delta.y = 0f;
        if (delta.sqrMagnitude < .04f || forward.sqrMagnitude < .01f) return -1;
        delta.Normalize();
        forward.Normalize();
        float facing = Vector3.Dot(forward, delta);
        if (facing > .22f) return -1; // on, or almost on, the line of sight
        if (facing < -.65f) return 0; // centred behind
        return Vector3.Cross(forward, delta).y >= 0f ? 2 : 1; // right or left
    }

    internal static bool IsFlanking(Player leader, Character enemy)
    {
        Vector3 delta = enemy.transform.position - leader.transform.position;
        return delta.sqrMagnitude <= 12f * 12f && Mathf.Abs(delta.y) <= 4f
            && Direction(leader.transform.forward, delta) >= 0
            // Closing from the side counts as a threat from the moment it enters
            // the ring (advance flankers drift up long before they connect).
            && (delta.sqrMagnitude <= 4f * 4f || enemy.InAttack()
                || Vector3.Dot(enemy.GetVelocity(), -delta.normalized) >= .7f);
    }

    /// <summary>
    /// The 8-second cooldown is charged on every call that gets past the first checks, even if the
    /// server later sends nothing. True means a request went out, not that a warning was given. On
    /// the server, the call passes its own UID so that Receive's owner check holds.
    /// </summary>
    internal static bool TryWarn(Companion npc, Player leader, Character enemy)
    {
        if (!leader || !enemy || Time.time < npc.NextFlankCheck) return false;
        npc.NextFlankCheck = Time.time + 8f;
        if (ZNet.instance.IsServer())
            Receive(ZNet.GetUID(), npc.GetZDOID(), leader.GetZDOID(), enemy.GetZDOID());
        else ZRoutedRpc.instance.InvokeRoutedRPC(Request, npc.GetZDOID(), leader.GetZDOID(), enemy.GetZDOID());
        return true;
    }

    static void Prune(Dictionary<ZDOID, float> entries, float now)
    {
        expired.Clear();
        foreach (var entry in entries) if (entry.Value <= now) expired.Add(entry.Key);
        foreach (var key in expired) entries.Remove(key);
    }

    static void Receive(long sender, ZDOID speaker, ZDOID listener, ZDOID target)
    {
        if (!ZNet.instance.IsServer()) return;
        ZDOMan man = ZDOMan.instance;
        ZDO creature = man.GetZDO(speaker), leader = man.GetZDO(listener), threat = man.GetZDO(target);
        // Only the peer that owns the companion may speak for it. The companion must be following
        // and owned, its followed player must be this leader, and it must be within 32 m of the
        // leader.
        if (creature == null || leader == null || threat == null
            || creature.GetOwner() != sender
            || creature.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode() || !creature.GetBool("zsf_follow")
            || creature.GetLong("zsf_owner", 0L) == 0L || leader.GetLong(ZDOVars.s_playerID) == 0L
            || Companion.FollowedBy(creature) != leader.GetLong(ZDOVars.s_playerID)
            || (creature.GetPosition() - leader.GetPosition()).sqrMagnitude > 32f * 32f)
            return;
        // If this server owns the enemy, it reads the AI's current target directly; otherwise it
        // uses the zsf_visible_threat id stored on the enemy's ZDO. The warning is sent only when
        // that target is the leader.
        ZDOID visibleTarget = ZNetScene.instance.FindInstance(target)?.GetComponent<Character>() is Character source
            && source.GetComponent<ZNetView>().IsOwner()
                ? (source.GetBaseAI()?.GetTargetCreature()?.GetZDOID() ?? ZDOID.None)
                : threat.GetZDOID("zsf_visible_threat");
        if (visibleTarget != listener) return;
        Vector3 delta = threat.GetPosition() - leader.GetPosition();
        // One metre wider than IsFlanking's 12 m ring, measured on the server's copy of the
        // positions.
        if (delta.sqrMagnitude > 13f * 13f || Mathf.Abs(delta.y) > 4f) return;
        Player listening = ZNetScene.instance.FindInstance(listener)?.GetComponent<Player>();
        int kind = Direction(listening
            ? listening.transform.forward
            : leader.GetRotation() * Vector3.forward, delta);
        if (kind < 0) return;
        // Expired entries are pruned at most once every 90 s, so the dictionaries do not grow with
        // every enemy seen.
        float now = Time.unscaledTime;
        if (now >= nextPrune) { Prune(listeners, now); Prune(threats, now); nextPrune = now + 90f; }
        if (listeners.TryGetValue(listener, out float ready) && ready > now
            || threats.TryGetValue(target, out ready) && ready > now) return;
        // A leader hears at most one warning per 50 s, and a given enemy triggers at most one per
        // 120 s. A blocked call records nothing.
        listeners[listener] = now + 50f;
        threats[target] = now + 120f;
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, speaker, Deliver, kind);
    }
}

/// <summary>
/// Runs after Player.UpdateHover for the local player only. It turns a double tap of the recall
/// key, or of Use when the key is None, into a timestamp on the player's ZDO.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateHover))]
internal static class FollowerRecall
{
    internal static readonly int Signal = "zvc_groupRecall57".GetStableHashCode();
    internal const double DoubleTapSeconds = .35;
    static readonly System.Func<Player,bool> TakesInput =
        AccessTools.MethodDelegate<System.Func<Player,bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    static double firstTap = double.NegativeInfinity;
    static Player inputPlayer;
    static KeyCode binding;

    internal static void Reset() => firstTap = double.NegativeInfinity;

    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        KeyCode key = Plugin.GroupRecallKey.Value;
        if (inputPlayer != __instance || key != binding) Reset();
        inputPlayer = __instance;
        binding = key;
        bool useButton = key == KeyCode.None;
        bool pressed = useButton ? ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")
            : ZInput.GetKeyDown(key);
        double now = Time.unscaledTimeAsDouble;
        // Checked before the press test, so that inside the window an open menu or lost input
        // still cancels the pending tap, even without a new press.
        bool secondTap = now - firstTap <= DoubleTapSeconds;
        if (!pressed && !secondTap) return;
        if (!Hud.instance || !WorldRules.Ready || Dialogue.MenuOpen || Hud.InRadial() || !TakesInput(__instance)) { Reset(); return; }
        if (!pressed) return;
        if (useButton)
        {
            GameObject activeUse = __instance.GetHoverObject();
            if (__instance.GetDoodadController() != null
                || activeUse && activeUse.GetComponentInParent<Interactable>() != null)
            {
                Reset(); // A chair, bed, door, or object already owns the Use prompt.
                return;
            }
        }
        // The first tap only arms the timer. A press more than 0.35 s later simply arms it again.
        if (!secondTap) { firstTap = now; return; }
        Reset();
        ZDO player = CompanionBeds.Data(__instance);
        if (player == null || !player.IsOwner()) return;
        // Server-time ticks give each recall a new value, and ForceSendZDO pushes it out without
        // waiting for the usual sync.
        player.Set(Signal, ZNet.instance.GetTime().Ticks);
        ZDOMan.instance.ForceSendZDO(player.m_uid);
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
internal static class CompanionFollowing
{
    /// <summary>
    /// Returning false skips the original Follow when FollowBehind reports it handled the movement.
    /// Other AIs, and frames that FollowBehind does not handle, run the original.
    /// </summary>
    static bool Prefix(BaseAI __instance, GameObject go, float dt)
        => __instance is not CompanionAI cohort || !cohort.FollowBehind(go, dt);
}

/// <summary>Interior bounds of a vanilla Fuling village.</summary>
internal readonly struct FulingVillage
{
    static readonly List<ZDO> inhabitants = new List<ZDO>();
    internal readonly Vector3 Centre;
    internal readonly float Radius;
    FulingVillage(Vector3 centre, float radius) { Centre = centre; Radius = radius; }

    internal static bool IsVillage(string name)
        => name == "GoblinCamp2" || name == "GoblinCamp2(Clone)";

    internal static bool At(string name, Vector3 centre, float radius, Vector3 point, out FulingVillage village)
    {
        village = default;
        // The test is a vertical cylinder: both the horizontal distance and the height difference
        // must be within radius. A radius of zero or less never matches.
        if (!IsVillage(name) || radius <= 0f || Utils.DistanceXZ(centre, point) > radius
            || Mathf.Abs(centre.y - point.y) > radius) return false;
        village = new FulingVillage(centre, radius);
        return true;
    }

    internal static bool At(Vector3 point, out FulingVillage village)
    {
        // A loaded Location is checked first. If that fails, only the server falls back to placed
        // location instances in the 3×3 zones around the point.
        Location location = Location.GetLocation(point);
        if (location && At(location.name, location.transform.position, location.m_exteriorRadius, point, out village))
            return true;
        village = default;
        if (!ZNet.instance.IsServer()) return false;
        var zone = ZoneSystem.GetZone(point);
        var instances = ZoneSystem.instance.m_locationInstances;
        for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++)
        {
            Vector2s area = new Vector2s((short)(zone.x + x), (short)(zone.y + y));
            if (instances.TryGetValue(area, out ZoneSystem.LocationInstance instance) && instance.m_placed
                && instance.m_location != null && instance.m_location.m_prefab.IsValid
                && At(instance.m_location.m_prefabName, instance.m_position,
                    instance.m_location.m_exteriorRadius, point, out village)) return true;
        }
        return false;
    }

    /// Refuses if any hostile creature still lives within the village
    /// (live server ZDOs).
    internal bool Clear()
    {
        // Covers the radius plus one extra zone; for example, a radius of 40 with a zone size of
        // 64 gives ceil(0.625) + 1 = 2.
        int zoneRange = Mathf.CeilToInt(Radius / ZoneSystem.c_ZoneSize) + 1;
        inhabitants.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Centre),
            new SimulationDistance(zoneRange, 0, true), inhabitants);
        foreach (ZDO zdo in inhabitants)
        {
            // Companions, tamed creatures, and ZDOs whose health is 0 or below are ignored. A
            // missing health value reads as 1, so creatures with no stored health still count as
            // alive.
            if (!zdo.IsValid() || Utils.DistanceXZ(Centre, zdo.GetPosition()) > Radius
                || Mathf.Abs(zdo.GetPosition().y - Centre.y) > Radius
                || zdo.GetPrefab() == "Ellavex_SagaCompanion".GetStableHashCode() || zdo.GetBool(ZDOVars.s_tamed)
                || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
            GameObject created = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // Only prefabs that have a MonsterAI count as hostile; other objects in range do not
            // block.
            if (created && created.GetComponent<MonsterAI>() != null) return false;
        }
        return true;
    }
}
