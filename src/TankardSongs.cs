/*
 * Lets the local player start a shared song by drinking from a tankard. The patched postfix sends
 * a request with a suggested song. The server validates the drinker, gathers eligible companions
 * within the chant radius and broadcasts the song, start time and singer list to all peers. Each
 * peer checks that the broadcast came from the server and queues one entry per singer. Update
 * hands each entry to a loaded companion, or drops it 2 s after the start. VocalGain and Length
 * expose the mix and duration of each song.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ellavex.SagaCompanions;

[HarmonyPatch(typeof(Attack), nameof(Attack.DoNonAttack))]
internal static class TankardSongs
{
    private const string Toast = "ZVC_Toast17";
    private const string Chorus = "ZVC_Chorus17";
    private const string NextSong = "zvc_nextSong";   // client-only rotation memory

    /// <summary>
    /// Count, SongSeconds, RefrainAt and the Title cases must stay in step, since song indices are
    /// checked only against Count before the arrays are indexed.
    /// </summary>
    internal const int Count = 3;
    internal const float DefaultRadius = 16f;
    private static readonly float[] SongSeconds = [44f, 50f, 50f];
    // Time at which each song's singers come together in unison.
    private static readonly float[] RefrainAt = [19.7f, 23f, 21.7f];

    internal static float Length(int song) => SongSeconds[song];
    internal static float VocalGain(int song, float seconds, bool lead, int singers)
    {
        // A lone singer plays at full gain with no refrain blend.
        if (singers <= 1) return 1f;
        // Ramps from 0 at 0.45 s before the refrain to 1 at 0.15 s after it.
        float unison = Mathf.InverseLerp(RefrainAt[song] - .45f, RefrainAt[song] + .15f, seconds);
        float backup = lead ? 1f : .12f / (singers - 1);
        // Keep the unison roughly constant in loudness regardless of the number of singers.
        float chorus = 1.55f / (singers + .1f);
        // Example with three singers: before the refrain the lead plays at 1 and each backup at
        // 0.06; after it, chorus is 1.55 / 3.1 = 0.5, so the lead plays at 0.55 and each backup at
        // 0.5.
        return Mathf.Lerp(backup, lead ? 1.1f * chorus : chorus, unison);
    }
    internal static string Title(int song) => song switch
    {
        0 => Plugin.Text("Les rames de fer", "Iron Oars"),
        1 => Plugin.Text("Sous la braise", "Beneath the Embers"),
        _ => Plugin.Text("Aux portes du Valhalla", "At the Gates of Valhalla")
    };

    private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
    {
        // A request starts only from the local player's own drink, only while the chant rule is on
        // with a positive radius, and only when the item used is a tankard.
        if (___m_character is not Player local || local != Player.m_localPlayer ||
            !WorldRules.ChantProtocol || WorldRules.ChantRadius <= 0f || !IsCup(___m_weapon)) return;
        int song = 0;
        // A missing or out-of-range stored value falls back to song 0; the server may still
        // replace this suggestion with its own rotation.
        if (local.m_customData.TryGetValue(NextSong, out string next) &&
            int.TryParse(next, out int value) && value is >= 0 and < Count) song = value;
        // A host calls Request directly with its own UID, which passes the same checks as a routed
        // call.
        if (ZNet.instance.IsServer()) Request(ZNet.GetUID(), local.GetZDOID(), song);
        else ZRoutedRpc.instance.InvokeRoutedRPC(Toast, local.GetZDOID(), song);
    }

    /// <summary>
    /// Matches on the stable hash of the drop prefab name, the same hash that Register collects.
    /// </summary>
    internal static bool IsCup(ItemDrop.ItemData item) =>
        item?.m_dropPrefab && cups.Contains(item.m_dropPrefab.name.GetStableHashCode());

    /// <summary>
    /// Stable hashes of tankard prefab names, filled by Register.
    /// </summary>
    private static readonly HashSet<int> cups = [];
    /// <summary>
    /// nearby, singers and expired are scratch buffers, cleared before each use in Request.
    /// </summary>
    private static readonly List<ZDO> nearby = [];
    private static readonly List<ZDOID> singers = [];
    private static readonly List<ZDOID> expired = [];
    /// <summary>
    /// For each sender, the unscaled time before which further requests are ignored.
    /// </summary>
    private static readonly Dictionary<long, float> requests = [];
    /// <summary>
    /// For each avatar or companion, when its last song's memory ends and which song it was; used
    /// to block overlaps and to continue the rotation.
    /// </summary>
    private static readonly Dictionary<ZDOID, (float untilTime, int song)> last = [];
    /// <summary>
    /// Singer entries that have been received but not yet handed to a loaded companion.
    /// </summary>
    private static readonly List<(ZDOID avatar, int song, long start, double dspStart, int singerCount, bool lead)> waiting = [];

    internal static void Register()
    {
        // Register clears the held state before refilling it, so each run starts fresh.
        waiting.Clear(); requests.Clear(); last.Clear(); cups.Clear();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            if (prefab && prefab.name.StartsWith("Tankard", StringComparison.OrdinalIgnoreCase) && prefab.GetComponent<ItemDrop>())
                cups.Add(prefab.name.GetStableHashCode());
        ZRoutedRpc.instance.Register<ZDOID, int>(Toast, (long sender, ZDOID drinker, int suggested) =>
            Request(sender, drinker, suggested));
        ZRoutedRpc.instance.Register<ZPackage>(Chorus, Receive);
    }

    private static void Request(long sender, ZDOID drinker, int suggested)
    {
        if (!ZNet.instance.IsServer() || !WorldRules.ChantProtocol ||
            WorldRules.ChantRadius <= 0f || suggested is < 0 or >= Count) return;
        ZDO avatar = ZDOMan.instance.GetZDO(drinker);
        // The sender must own the drinker's ZDO, and that ZDO must belong to a living player.
        if (avatar == null || avatar.GetOwner() != sender || avatar.GetLong(ZDOVars.s_playerID) == 0 ||
            avatar.GetFloat(ZDOVars.s_health, 1f) <= 0f) return;
        if (sender != ZNet.GetUID() &&
            (ZNet.instance.GetPeer(sender) is not { } peer || peer.m_characterID != drinker))
            return;   // the owner may sing only for its joined avatar
        // The server checks the item hashes stored in the avatar's ZDO for either hand, not the
        // client's own check.
        if (!cups.Contains(avatar.GetInt(ZDOVars.s_rightItem)) &&
            !cups.Contains(avatar.GetInt(ZDOVars.s_leftItem))) return;
        float realtime = Time.unscaledTime;
        if (requests.TryGetValue(sender, out float nextRequest) && realtime < nextRequest) return;
        // The 2 s window starts here, so a request rejected further down still uses it up.
        requests[sender] = realtime + 2f;
        expired.Clear();
        // Memories more than 600 s past their end are dropped, which keeps the dictionary from
        // growing without bound.
        foreach (KeyValuePair<ZDOID, (float, int)> entry in last)
            if (realtime - entry.Value.Item1 > 600f) expired.Add(entry.Key);
        foreach (ZDOID stale in expired) last.Remove(stale);

        Vector3 drinkerPosition = avatar.GetPosition();
        nearby.Clear(); singers.Clear();
        // Gathers ZDOs from the drinker's zone and its neighbours; the radius check below narrows
        // them down.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(drinkerPosition),
            new SimulationDistance(1, 0, true), nearby, null);

        float previous = float.NegativeInfinity;
        float bestDistance = float.PositiveInfinity;
        int song = suggested;
        // The drinker's own memory blocks it while its song is still active; otherwise the
        // rotation continues after that song.
        if (last.TryGetValue(drinker, out var remembered))
        {
            if (remembered.untilTime > realtime) return;
            previous = remembered.untilTime;
            song = (remembered.song + 1) % Count;
        }
        ZDOID nearestSinger = ZDOID.None;
        foreach (ZDO zdo in nearby)
        {
            // Skips companions that are ineligible, posed in bed, retreating or holding a target.
            if (!CompanionMap.Eligible(zdo) || zdo.GetInt("zvc_pose") == (int)RestPose.Bed ||
                zdo.GetBool("zsf_retreat") || zdo.GetBool(ZDOVars.s_haveTargetHash)) continue;
            float distanceSquared = (zdo.GetPosition() - drinkerPosition).sqrMagnitude;
            if (distanceSquared > WorldRules.ChantRadius * WorldRules.ChantRadius) continue;
            GameObject body = ZNetScene.instance.FindInstance(zdo.m_uid);
            // CanSing is checked only for a locally owned companion; remote or unloaded ones are
            // kept.
            if (body && body.TryGetComponent(out Companion npc) && npc.Mine && !npc.CanSing) continue;
            // A companion that is still singing blocks a new song; otherwise the rotation
            // continues after the most recent song among the singers.
            if (last.TryGetValue(zdo.m_uid, out var occupied))
            {
                // Any singer still active aborts the whole request, not just this companion.
                if (occupied.untilTime > realtime) return;
                if (occupied.untilTime > previous)
                {
                    previous = occupied.untilTime;
                    song = (occupied.song + 1) % Count;
                }
            }
            // The nearest singer leads.
            singers.Add(zdo.m_uid);
            if (distanceSquared < bestDistance) { bestDistance = distanceSquared; nearestSinger = zdo.m_uid; }
        }
        if (singers.Count == 0) return;

        // The start is set 1.2 s ahead of network time, which leaves room for the broadcast to
        // reach peers.
        long start = ZNet.instance.GetTime().AddSeconds(1.2).Ticks;
        ZPackage packet = new();
        packet.Write(drinker);
        packet.Write(song);
        packet.Write(start);
        packet.Write(nearestSinger);
        // Layout: drinker, song, start ticks, lead singer and count, then count singer ZDOIDs;
        // Receive reads them in the same order.
        packet.Write(singers.Count);
        var memory = (realtime + 1.2f + Length(song) + 3f, song);   // remembered from song start, not from now
        last[drinker] = memory;
        // The drinker and every singer share one memory; for song 0 it ends 1.2 + 44 + 3 = 48.2 s
        // after this request.
        foreach (ZDOID singer in singers) { packet.Write(singer); last[singer] = memory; }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Chorus, packet);
    }

    private static void Receive(long sender, ZPackage packet)
    {
        // A missing server peer makes the comparison fail, so a client without a server connection
        // ignores the packet.
        if (!ZNet.instance || !WorldRules.ChantProtocol ||
            sender != (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid))
            return;   // only the server's verified event may start a song locally
        try
        {
            ZDOID drinker = packet.ReadZDOID();
            int song = packet.ReadInt();
            long start = packet.ReadLong();
            ZDOID leadSinger = packet.ReadZDOID();
            int count = packet.ReadInt();
            // Exactly 12 bytes per ZDOID; reject any impossible count before reserving buffers.
            if (song is < 0 or >= Count || count < 1 || count > (packet.Size() - packet.GetPos()) / 12) return;
            Player local = Player.m_localPlayer;
            // Only the drinker's own peer stores the next song in its rotation memory.
            if (local && local.GetZDOID() == drinker)
                local.m_customData[NextSong] = ((song + 1) % Count).ToString();
            // Every peer anchors its own start from the server timestamp rather than the
            // receipt time. High latency therefore changes when the refrain lands, not its tempo.
            double dspStart = AudioSettings.dspTime + (start - ZNet.instance.GetTime().Ticks) / 1e7;
            for (int i = 0; i < count; i++)
            {
                ZDOID singer = packet.ReadZDOID();
                // Only the singer the server chose as nearest is flagged as lead.
                waiting.Add((singer, song, start, dspStart, count, singer == leadSinger));
            }
            // Hands entries off at once to any singer whose companion body is already loaded.
            Update();
        }
        catch (EndOfStreamException) { }
    }

    internal static void Update()
    {
        if (waiting.Count == 0 || !ZNet.instance || !ZNetScene.instance) return;
        long now = ZNet.instance.GetTime().Ticks;
        // Walks backward so that RemoveAt does not skip the next entry.
        for (int i = waiting.Count - 1; i >= 0; i--)
        {
            var entry = waiting[i];
            GameObject body = ZNetScene.instance.FindInstance(entry.avatar);
            if (body && body.TryGetComponent(out Companion npc))
            {
                // An entry is consumed once its companion body is found; entries whose bodies are
                // not loaded yet stay queued.
                npc.JoinSong(entry.song, entry.start, entry.dspStart, entry.singerCount, entry.lead);
                waiting.RemoveAt(i);
            }
            else if (now >= entry.start + 20000000L) waiting.RemoveAt(i);   // gone 2 seconds later
        }
    }
}
