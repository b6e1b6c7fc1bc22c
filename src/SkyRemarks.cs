/*
 * Schedules one companion remark for each dawn and dusk window and keeps it from repeating. Update
 * runs on each client: it turns the world clock into an event stamp, skips a player who already
 * heard that stamp, picks a nearby companion at random and asks the server through Consider. The
 * server checks the request against its own clock and positions. Claim then allows one speaker per
 * 64 m group and one remark per listener, a take other than the listener's last one is drawn, and
 * Deliver goes to everybody. BeginHearing records what a player heard in their custom data, and
 * the ZoneSystem patches carry the server's spoken points through a world save and load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class SkyRemarks
{
    /// <summary>
    /// The trailing space in SavedCamp separates the prefix from the stamp, which ReadCamp splits
    /// off with Substring before reading the fields.
    /// </summary>
    private const string Request = "ZVC_SkyRequest54", SavedCamp = "zvc_sky54 ";
    internal const string Deliver = "ZVC_SkySay54";
    internal const float Audience = 20f, GroupRadius = 64f;
    /// <summary>
    /// hostEvent, spokenAt and audience are the server's claim state for one stamp; offered is the
    /// last stamp this client already requested or heard, so Update stops asking for it.
    /// </summary>
    private static int hostEvent, offered;
    private static float nextLook;
    private static string dawnKey, duskKey;
    private static readonly List<Vector3> spokenAt = new();
    private static readonly HashSet<long> audience = new();
    private static ZoneSystem world;
    private static bool loading;

    /// <summary>
    /// Turns world time into an event stamp: odd for dawn (14 to 19 percent of a day), even for
    /// dusk (84 to 89 percent), and 0 outside both windows or on bad input. With a 1800 s day, 2100
    /// s is day 1 at 0.167 and gives 3, while 3400 s is day 1 at 0.889 and gives 4.
    /// </summary>
    internal static int Window(double seconds, long dayLength)
    {
        if (seconds < 0 || dayLength <= 0)
        {
            return 0;
        }
        int day = (int)(seconds / dayLength);
        double point = (seconds - (double)day * dayLength) / dayLength;
        return point is >= 0.14 and < 0.19
            ? day * 2 + 1
            : point is >= 0.84 and < 0.89 ? day * 2 + 2 : 0;
    }

    /// <summary>
    /// A time skip counts as no window, so sleeping through dawn raises no event.
    /// </summary>
    private static int Current() => !EnvMan.instance || EnvMan.instance.IsTimeSkipping()
        ? 0
        : Window(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec);

    internal static Line Cue(int stamp) => ((stamp & 1) == 0 ? Line.Dusk : Line.Dawn);

    /// <summary>
    /// Reverses Window: (stamp - 1) / 2 is the day, so stamp 3 starts at 1.14 × 1800 = 2052 s. The
    /// stamp stays timely from 3 s before that start until 3 s after its 5 percent window ends,
    /// here from 2049 s up to 2145 s.
    /// </summary>
    internal static bool Timely(int stamp, double seconds, long dayLength)
    {
        if (stamp <= 0 || dayLength <= 0)
        {
            return false;
        }
        double wanted = ((stamp - 1) / 2 + ((stamp & 1) != 0 ? 0.14 : 0.84))
                        * dayLength;
        double age = seconds - wanted;
        return age >= -3 && age < 0.05 * dayLength + 3;
    }

    /// <summary>
    /// Maps a ticket drawn from count - 1 values onto every take except previous by shifting
    /// tickets at or above it up by one; the uint casts make a previous of -1 mean none. With count
    /// 4 and previous 2, tickets 0, 1 and 2 become 0, 1 and 3.
    /// </summary>
    internal static int Take(int count, int previous, int ticket) =>
        (uint)previous < (uint)count && ticket >= previous ? ticket + 1 : ticket;

    private static bool InRange(Vector3 a, Vector3 b, float radius) =>
        (a - b).sqrMagnitude <= radius * radius;

    /// <summary>
    /// Keys are built once per world from its UID and cleared by Register; dawn and dusk keep
    /// separate records, so each remembers its own last take.
    /// </summary>
    private static string Key(int stamp)
    {
        if (dawnKey == null)
        {
            string key = "zvc_sky54_" + ZNet.instance.GetWorldUID()
                .ToString(CultureInfo.InvariantCulture);
            dawnKey = key + "d";
            duskKey = key + "n";
        }
        return (stamp & 1) == 0 ? duskKey : dawnKey;
    }

    /// <summary>
    /// Returns the stored stamp × 16 + take, or -1 when the key is absent or not plain digits;
    /// callers split it with / 16 and % 16, which holds while takes stay below 16.
    /// </summary>
    private static long Heard(Player player, int stamp) =>
        player.m_customData.TryGetValue(Key(stamp), out string value)
        && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture,
            out long stored) ? stored : -1;

    /// <summary>
    /// Clears per-session state, so a new world or connection starts without cached keys or an
    /// already-offered stamp.
    /// </summary>
    internal static void Register()
    {
        offered = 0;
        nextLook = 0;
        duskKey = dawnKey = null;
        // receiver, speaker, stamp, previous.
        ZRoutedRpc.instance.Register<ZDOID, ZDOID, int, int>(Request, Consider);
    }

    /// <summary>
    /// Claim state belongs to one ZoneSystem instance; a different instance drops every old claim.
    /// </summary>
    private static void Use(ZoneSystem instance)
    {
        if (instance == world)
        {
            return;
        }
        world = instance;
        hostEvent = 0;
        spokenAt.Clear();
        audience.Clear();
    }

    /// <summary>
    /// Allows at most one remark per listener, and one per point within GroupRadius of an earlier
    /// speaker, for a given stamp; a new stamp wipes both records. State is recorded only when the
    /// claim succeeds.
    /// </summary>
    internal static bool Claim(int stamp, long listener, Vector3 point)
    {
        if (hostEvent != stamp)
        {
            hostEvent = stamp;
            spokenAt.Clear();
            audience.Clear();
        }
        if (audience.Contains(listener))
        {
            return false;
        }
        foreach (Vector3 at in spokenAt)
        {
            if (InRange(at, point, GroupRadius))
            {
                return false;
            }
        }
        spokenAt.Add(point);
        audience.Add(listener);
        return true;
    }

    internal static void Update()
    {
        // Does its work at most once every 2 s of unscaled time, and only while the world rule and
        // the SkyComments option are both on.
        if (!WorldRules.SettlementProtocol || !Plugin.SkyComments.Value
            || Time.unscaledTime < nextLook)
        {
            return;
        }
        nextLook = Time.unscaledTime + 2f;
        Player player = Player.m_localPlayer;
        if (!player || !ZNet.instance || player.IsDead() || player.InBed()
            || player.InIntro() || player.IsTeleporting() || player.IsSleeping()
            || player.InInterior() || player.InAttack())
        {
            return;
        }
        int stamp = Current();
        if (stamp == 0 || offered == stamp)
        {
            return;
        }
        long heard = Heard(player, stamp);
        // A record holding this same stamp means the player already heard it, so the event is
        // closed without a request.
        if (heard >= 0 && heard / 16 == stamp)
        {
            offered = stamp;
            return;
        }
        Companion speaker = null;
        int count = 0;
        // Reservoir pick: the k-th eligible companion replaces the choice with chance 1/k, so each
        // of n companions within 20 m is chosen with chance 1/n.
        foreach (Companion actor in Companion.All)
        {
            if (actor && InRange(actor.transform.position,
                    player.transform.position, Audience)
                && actor.CanRemark(player) && UnityEngine.Random.Range(0, ++count) == 0)
            {
                speaker = actor;
            }
        }
        if (!speaker)
        {
            return;
        }
        // Marked before sending, so a refused or lost request is not retried for this stamp.
        offered = stamp;
        int previous = heard < 0 ? -1 : (int)(heard % 16);
        // A hosting server runs the check at once with its own UID as sender; a client routes
        // Request to the server instead.
        if (ZNet.instance.IsServer())
        {
            Consider(ZNet.GetUID(), player.GetZDOID(), speaker.GetZDOID(),
                stamp, previous);
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(Request, player.GetZDOID(),
            speaker.GetZDOID(), stamp, previous);
    }

    // Receiving server is the world authority.  The local player supplies an
    // inexpensive possible-audience prefilter.
    private static void Consider(long sender, ZDOID listener, ZDOID speaker,
        int stamp, int previous)
    {
        // The request is dropped unless the server's own clock is inside the same window.
        if (!ZNet.instance.IsServer() || stamp <= 0 || Current() != stamp)
        {
            return;
        }
        ZDO data = CompanionBeds.PlayerData(sender, listener);
        ZDO actor = ZDOMan.instance.GetZDO(speaker);
        // A dead player, a missing or invalid companion, another prefab or a failed sky state ends
        // it; the 22 m limit is a little wider than the client's 20 m Audience check.
        if (data == null || data.GetBool(ZDOVars.s_dead, false) || actor == null
            || !actor.IsValid()
            || actor.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode()
            || !Companion.SkyState(actor)
            || !InRange(data.GetPosition(), actor.GetPosition(), 22f))
        {
            return;
        }
        long id = data.GetLong(ZDOVars.s_playerID);
        Vector3 point = actor.GetPosition();

        // Adds every player within 32 m of the speaker to the audience, so none of them can claim
        // a second remark for this stamp.
        void Mark(ZDO viewer)
        {
            if (viewer != null
                && InRange(viewer.GetPosition(), point, 32f))
            {
                audience.Add(viewer.GetLong(ZDOVars.s_playerID));
            }
        }
        // Use runs before Claim so claims from another world session are dropped first; nearby
        // players are marked only after a successful claim.
        Use(ZoneSystem.instance);
        if (!Claim(stamp, id, point))
        {
            return;
        }
        if (Player.m_localPlayer)
        {
            Mark(CompanionBeds.Data(Player.m_localPlayer));
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            Mark(ZDOMan.instance.GetZDO(peer.m_characterID));
        }
        int count = Voices.Takes(Cue(stamp));
        // A valid previous take is left out of the draw, which is why only count - 1 tickets are
        // drawn; Take then shifts the ticket past it.
        int ticket = UnityEngine.Random.Range(0, (uint)previous < (uint)count
            ? count - 1 : count);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, speaker,
            Deliver, stamp, Take(count, previous, ticket));
    }

    /// <summary>
    /// Handles a remark as it arrives and returns false for an invalid take, an unfit player, a
    /// stamp already heard or one no longer timely on the local clock. On success it stores stamp ×
    /// 16 + take, so stamp 3 with take 2 becomes "50", and marks the stamp offered.
    /// </summary>
    internal static bool BeginHearing(Player player, int stamp, int take)
    {
        if (!player || !Plugin.SkyComments.Value || stamp <= 0
            || (uint)take >= (uint)Voices.Takes(Cue(stamp))
            || player.IsDead() || player.IsSleeping() || player.InBed()
            || player.IsTeleporting() || player.InInterior())
        {
            return false;
        }
        long heard = Heard(player, stamp);
        if (heard >= 0 && heard / 16 == stamp)
        {
            return false;
        }
        if (!EnvMan.instance || EnvMan.instance.IsTimeSkipping()
            || !Timely(stamp, ZNet.instance.GetTimeSeconds(),
                EnvMan.instance.m_dayLengthSec))
        {
            return false;
        }
        player.m_customData[Key(stamp)] = (stamp * 16L + take)
            .ToString(CultureInfo.InvariantCulture);
        offered = stamp;
        return true;
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PrepareSave))]
    private static class SaveCamps
    {
        /// <summary>
        /// While the window is still open, each spoken point is added to the save copy of the
        /// global keys as "zvc_sky54 stamp x y z", so a reload in the middle of the window keeps
        /// the groups that already spoke; R formatting lets the floats parse back.
        /// </summary>
        private static void Postfix(ZoneSystem __instance,
            HashSet<string> ___m_tempGlobalKeysSaveClone)
        {
            Use(__instance);
            if (hostEvent <= 0 || !ZNet.instance || Current() != hostEvent)
            {
                return;
            }
            foreach (Vector3 at in spokenAt)
            {
                ___m_tempGlobalKeysSaveClone.Add(FormattableString.Invariant(
                    $"{SavedCamp}{hostEvent} {at.x:R} {at.y:R} {at.z:R}"));
            }
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Load))]
    private static class LoadCamps
    {
        /// <summary>
        /// Clears the claims and raises the loading flag that lets ReadCamp accept saved points;
        /// the Finalizer lowers it again even if Load throws.
        /// </summary>
        private static void Prefix(ZoneSystem __instance)
        {
            Use(__instance);
            hostEvent = 0;
            spokenAt.Clear();
            audience.Clear();
            loading = true;
        }

        private static void Finalizer() => loading = false;
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyAdd))]
    private static class ReadCamp
    {
        /// <summary>
        /// Saved points never become real global keys: outside loading they are discarded, and
        /// during loading they are parsed instead. A key counts only with four fields, a positive
        /// stamp that matches the first one read, and three finite coordinates.
        /// </summary>
        private static bool Prefix(string keyStr)
        {
            if (!keyStr.StartsWith(SavedCamp, StringComparison.Ordinal))
            {
                return true;
            }
            if (!loading)
            {
                return false;
            }
            string[] fields = keyStr.Substring(SavedCamp.Length).Split(' ');
            if (fields.Length == 4
                && int.TryParse(fields[0], NumberStyles.None,
                    CultureInfo.InvariantCulture, out int stamp) && stamp > 0
                && (hostEvent == 0 || hostEvent == stamp)
                && Coordinate(1, out float x) && Coordinate(2, out float y) && Coordinate(3, out float z))
            {
                hostEvent = stamp;
                spokenAt.Add(new Vector3(x, y, z));
            }
            return false;

            bool Coordinate(int i, out float n) =>
                float.TryParse(fields[i], NumberStyles.Float,
                CultureInfo.InvariantCulture, out n)
                && !float.IsNaN(n) && !float.IsInfinity(n);
        }
    }

}
