/*
 * Gives each companion a stable name chosen on the host. ForBirth and StageOnHost first make sure
 * the companion's ZDO holds a soul id and a seed. On the host they then go through Assign, which
 * draws with Pick and Weight against the lastDraw ledger. A client instead sends a routed request,
 * and the reply handler set up in Register writes the host's choice onto the companion that client
 * owns. The ledger and names drawn but not yet written are tied to one ZoneSystem through Use,
 * written as prefixed global keys at save and read back only while Load runs.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // World-scoped names. The host draws each companion's name from a pool,
    // favouring names not drawn for a long time, and keeps a ledger of draw times
    // (game seconds) in the world's saved global keys. Clients ask the host for a
    // name; without host support they fall back to a local draw from the seed.
    internal static class CompanionNames
    {
        /// <summary>
        /// Keys on the companion's ZDO: the name it was born with, its per-companion seed, and a
        /// soul id stored as a Guid in N form.
        /// </summary>
        internal const string BirthName = "zsf_name";
        internal const string Seed = "zsf_seed";
        internal const string Soul = "zsf_soulId";
        /// <summary>
        /// Holds a name the host chose, written by the owner; kept apart from BirthName, which
        /// Assign reads first.
        /// </summary>
        private const string Assigned = "zvc_assignedName53";
        /// <summary>
        /// Routed RPC names for a client's name request and for the host's reply that carries the
        /// name.
        /// </summary>
        private const string Request = "ZVC_NameRequest53";
        private const string Reply = "ZVC_NameReply53";
        /// <summary>
        /// Prefix of the saved global-key records; its trailing space separates it from the
        /// payload, so a record reads prefix, first field, space, second field.
        /// </summary>
        private const string SaveKey = "zvc_names53 ";

        /// <summary>
        /// Percent of full weight a name keeps right after being drawn, and the number of in-game
        /// days it takes to climb back to full; Register resets both to the defaults.
        /// </summary>
        internal static int RepeatWeight = DefaultWeight;
        internal static int RecoveryDays = DefaultDays;
        internal const int DefaultWeight = 5;
        internal const int DefaultDays = 3;
        /// <summary>
        /// While false, a client's ForBirth picks locally from its seed instead of asking the host;
        /// Register sets it false.
        /// </summary>
        internal static bool Supported;
        internal static readonly string[][] Pools =
        {
            new[] // masculine
            {
                "Einar", "Haldorik", "Leif", "Brynjar", "Torsten", "Vidar", "Sten", "Sigurd",
                "Ragnar", "Rollo", "Bjorn", "Floki", "Ivar", "Ubbe", "Hvitserk", "Harald"
            },
            new[] // feminine
            {
                "Sigrid", "Runa", "Astrid", "Thyra", "Kara", "Freydis", "Yrsa", "Solveig",
                "Lagertha", "Aslaug", "Torvi", "Helga", "Siggy", "Gunnhild", "Ingrid", "Gyda"
            }
        };
        /// <summary>
        /// Every name in both pools; names from saved records and from host replies are accepted
        /// only when they appear here.
        /// </summary>
        private static readonly HashSet<string> known = new(
            Pools.SelectMany(pool => pool), StringComparer.Ordinal);
        /// <summary>
        /// Name to the game time, in whole seconds, when it was last drawn or found already in use.
        /// </summary>
        private static readonly Dictionary<string, long> lastDraw = new(
            StringComparer.Ordinal);
        /// <summary>
        /// Soul id to a name the host drew while not owning the companion, so repeated requests for
        /// the same companion get the same name until an owner writes it.
        /// </summary>
        private static readonly Dictionary<string, string> pending = new(
            StringComparer.Ordinal);
        /// <summary>
        /// The ZoneSystem the ledger belongs to; seeded records whether the ledger was filled from
        /// existing companions or a save, and loading is true only while ZoneSystem.Load runs.
        /// </summary>
        private static ZoneSystem world;
        private static bool seeded;
        private static bool loading;

        internal static double Weight(long last, double now, double interval,
            int floorPercent)
        {
            // A name never drawn (last is -1) or a non-positive interval gets full weight.
            if (last < 0L || interval <= 0.0) return 1.0;
            double progress = Math.Max(0.0, Math.Min(1.0, (now - last) / interval));
            double floor = floorPercent / 100.0;
            // Example: floor 5 percent with half the interval gone gives 0.05 + 0.95 × 0.5 =
            // 0.525; a name drawn just now gets 0.05 and one drawn a full interval ago gets 1.
            return floor + (1.0 - floor) * progress;
        }

        internal static string Pick(int model,
            IReadOnlyDictionary<string, long> draws, double now, double interval,
            int floorPercent, double roll)
        {
            // Weight of one name, treating a name missing from draws as never drawn.
            double Score(string name) =>
                Weight(draws.TryGetValue(name, out long t) ? t : -1L, now, interval,
                    floorPercent);

            // model selects the pool; Assign passes seed & 1, so it is 0 or 1.
            string[] pool = Pools[model];
            double total = 0.0;
            foreach (string name in pool) total += Score(name);
            // Roulette selection: roll scales the total weight, then names are subtracted in order
            // until the cursor goes negative. With 16 names at weight 1 and roll 0.1, cursor 1.6
            // drops below zero on the second name.
            double cursor = roll * total;
            foreach (string name in pool)
            {
                cursor -= Score(name);
                if (cursor < 0.0) return name;
            }
            // Reached when the cursor never goes below zero, for example roll exactly 1 leaves it
            // at zero after the last name.
            return pool[pool.Length - 1];
        }

        // A host may load another world without a process restart. Ledger state
        // belongs to its current ZoneSystem, not merely to the process.
        private static void Use(ZoneSystem instance)
        {
            // A different instance drops the ledger, pending names and seeded flag, so one world's
            // draw times are never saved into another.
            if (world == instance) return;
            world = instance;
            lastDraw.Clear();
            pending.Clear();
            seeded = false;
        }

        internal static long LastDraw(string name) =>
            lastDraw.TryGetValue(name, out long t) ? t : -1L;

        // Companions named before the ledger existed count as drawn just now.
        private static void ImportOlderNames(long now)
        {
            // Skipped once any ledger record has been read from the save, so existing companions
            // are only stamped for a world with no saved ledger.
            if (seeded) return;
            int prefab = "Ellavex_SagaCompanion".GetStableHashCode();
            // Scans ZDOs carrying a BirthName string, keeps companion prefabs whose name is in a
            // pool, and stamps each with now so those names start at the floor weight.
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(
                ZDOExtraData.Type.String, BirthName.GetStableHashCode()))
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z != null && z.GetPrefab() == prefab &&
                    known.Contains(z.GetString(BirthName, "")))
                    lastDraw[z.GetString(BirthName, "")] = now;
            }
            seeded = true;
        }

        internal static void EnsureIdentity(ZDO z)
        {
            // The soul id is created once; the request handler rejects companions whose soul does
            // not parse in this N form.
            if (z.GetString(Soul, "").Length == 0)
                z.Set(Soul, Guid.NewGuid().ToString("N"));
            // The seed is the ZDO id's hash with the sign bit cleared, so it is never negative;
            // bit 0 later picks the pool.
            if (!z.GetInt(Seed, out _))
                z.Set(Seed, z.m_uid.GetHashCode() & int.MaxValue);
        }

        private static string Assign(ZDO z)
        {
            // Rebind state first in case a different world is now loaded.
            Use(ZoneSystem.instance);
            // A birth name wins, then an assigned name; only an unnamed companion reaches the
            // draw.
            string name = z.GetString(BirthName, "");
            if (name.Length == 0) name = z.GetString(Assigned, "");
            if (name.Length != 0) return name;
            string soul = z.GetString(Soul, "");
            // A name still pending for this soul is reused instead of drawing again and stamping a
            // second name.
            if (!pending.TryGetValue(soul, out name))
            {
                long now = (long)ZNet.instance.GetTimeSeconds();
                ImportOlderNames(now);
                // Recovery interval in game seconds, with day length taken as at least 1; if a day
                // were 1200 s, three days give 3600 s.
                double interval = (double)RecoveryDays *
                                  Math.Max(1L, EnvMan.instance.m_dayLengthSec);
                name = Pick(z.GetInt(Seed, 0) & 1, lastDraw, now, interval, RepeatWeight,
                        UnityEngine.Random.value);
                // Stamping the drawn name drops it to the floor weight for the following draws.
                lastDraw[name] = now;
            }
            // Only the owner may write the ZDO; otherwise the name waits in pending, keyed by
            // soul, for the reply or the next call here.
            if (z.IsOwner()) { z.Set(Assigned, name); pending.Remove(soul); }
            else pending[soul] = name;
            return name;
        }

        internal static void StageOnHost(ZDO z)
        {
            // The returned name is not needed: Assign has already stored it on the ZDO or in
            // pending.
            EnsureIdentity(z);
            Assign(z);
        }

        internal static string ForBirth(ZDO z, ref float retryAt)
        {
            EnsureIdentity(z);
            // The host draws directly.
            if (ZNet.instance.IsServer()) return Assign(z);
            string assigned = z.GetString(Assigned, "");
            if (assigned.Length != 0) return assigned;
            // Without the host's request/reply service, keep the old local draw.
            int seed = z.GetInt(Seed, 0);
            // Bit 0 picks the pool and the rest picks among the first eight names, e.g. seed 13
            // gives pool 1, index 6.
            if (!Supported) return Pools[seed & 1][(seed / 2) % 8];
            // Requests go out at most once a second per caller-held retryAt and only when a host
            // peer exists; null tells the caller no name is known yet.
            if (Time.unscaledTime >= retryAt)
            {
                var host = ZNet.instance.GetServerPeer();
                if (host != null)
                {
                    retryAt = Time.unscaledTime + 1f;
                    // The ZDO is pushed to the host first so its copy carries the soul and seed
                    // the request handler checks.
                    ZDOMan.instance.ForceSendZDO(host.m_uid, z.m_uid);
                    ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid, Request, z.m_uid);
                }
            }
            return null;
        }

        internal static void Register()
        {
            // Redundant with the default, but makes the negotiated state explicit:
            // a host without this build cannot service the routed name request.
            Supported = false;
            RepeatWeight = DefaultWeight;
            RecoveryDays = DefaultDays;
            var rpc = ZRoutedRpc.instance;
            rpc.Register<ZDOID>(Request, (long sender, ZDOID id) =>
            {
                // The host answers only connected peers, and only for a companion ZDO the sender
                // owns that already has a valid soul and a seed.
                if (!ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) == null)
                    return;
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null || z.GetPrefab() !=
                        "Ellavex_SagaCompanion".GetStableHashCode() ||
                    z.GetOwner() != sender ||
                    !Guid.TryParseExact(z.GetString(Soul, ""), "N", out _) ||
                    !z.GetInt(Seed, out _)) return;
                // Assign runs on the host, which does not own this ZDO, so the name lands in
                // pending and is sent back.
                rpc.InvokeRoutedRPC(sender, Reply, id, Assign(z));
            });
            rpc.Register<ZDOID, string>(Reply, (long sender, ZDOID id, string name) =>
            {
                // Replies count only from the host, only with a pool name, and only for a
                // companion this client owns that has no name yet.
                if (ZNet.instance.IsServer() ||
                    sender != ZNet.instance.GetServerPeer()?.m_uid) return;
                if (!known.Contains(name)) return;
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null || !z.IsOwner() ||
                    z.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode() ||
                    z.GetString(BirthName, "").Length != 0 ||
                    z.GetString(Assigned, "").Length != 0) return;
                z.Set(Assigned, name);
                // Sending the ZDO back lets the host see the written name, so its own Assign
                // returns it from then on.
                ZDOMan.instance.ForceSendZDO(sender, id);
            });
        }

        [HarmonyPatch(typeof(ZoneSystem), "PrepareSave")]
        private static class Save
        {
            private static void Postfix(ZoneSystem __instance,
                HashSet<string> ___m_tempGlobalKeysSaveClone)
            {
                // Bind to the world being saved; each ledger entry becomes one key of prefix,
                // name, space and invariant-culture seconds.
                Use(__instance);
                foreach (var draw in lastDraw)
                    ___m_tempGlobalKeysSaveClone.Add(
                        SaveKey + draw.Key + " " + draw.Value.ToString(
                            CultureInfo.InvariantCulture));
                // Pending names are pruned: only souls whose companion still exists unnamed are
                // kept, saved and left pending.
                if (pending.Count == 0) return;
                var saved = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(
                    ZDOExtraData.Type.String, Soul.GetStableHashCode()))
                {
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    if (z != null &&
                        z.GetPrefab() == "Ellavex_SagaCompanion".GetStableHashCode() &&
                        z.GetString(BirthName, "").Length == 0 &&
                        z.GetString(Assigned, "").Length == 0 &&
                        pending.TryGetValue(z.GetString(Soul, ""), out string name))
                        saved[z.GetString(Soul, "")] = name;
                }
                // pending is rebuilt from the pruned set, so dropped souls are forgotten in memory
                // as well as in the save.
                pending.Clear();
                foreach (var assignment in saved)
                {
                    pending.Add(assignment.Key, assignment.Value);
                    ___m_tempGlobalKeysSaveClone.Add(
                        SaveKey + assignment.Key + " " + assignment.Value);
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Load")]
        private static class Load
        {
            private static void Prefix(ZoneSystem __instance)
            {
                // Resetting after Use also clears state when the same ZoneSystem loads again;
                // loading opens ReadRecord for ledger keys.
                Use(__instance);
                lastDraw.Clear();
                pending.Clear();
                seeded = false;
                loading = true;
            }

            // A failed load must not leave ledger keys readable afterwards.
            private static void Finalizer() { loading = false; }
        }

        // ZoneSystem.Load publishes saved globals this way; ledger keys are read
        // here and never become real global keys.
        [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
        private static class ReadRecord
        {
            private static bool Prefix(string keyStr)
            {
                // Keys without the prefix pass to the original method unchanged.
                if (!keyStr.StartsWith(SaveKey, StringComparison.Ordinal)) return true;
                if (!loading) return false; // cannot corrupt the ledger mid-session
                // Names and N-form Guids contain no spaces, so a valid record splits into exactly
                // two parts.
                string[] kv = keyStr.Substring(SaveKey.Length).Split(' ');
                if (kv.Length != 2) return false;
                // Either a name with its non-negative draw time, or a pending
                // companion soul with its assigned name; anything else is ignored.
                if (known.Contains(kv[0]) &&
                    long.TryParse(kv[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out long last))
                {
                    // Any loaded ledger record marks the ledger seeded, so ImportOlderNames will
                    // not restamp existing companions.
                    lastDraw[kv[0]] = last;
                    seeded = true;
                }
                else if (Guid.TryParseExact(kv[0], "N", out _) && known.Contains(kv[1]))
                    pending[kv[0]] = kv[1];
                // Returning false skips GlobalKeyAdd, so no record ever becomes a real global key.
                return false;
            }
        }
    }
}
