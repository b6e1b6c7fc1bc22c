/*
 * Tags trolls and stone golems standing near certain landmarks as quest guardians, lets the server
 * match companions to them, and pays out when one dies. ObserveQuestGuard attaches QuestGuardian
 * on Awake. It polls on the owning client until it writes an identity, the landmark position and a
 * home position into the ZDO. GuardianQuests runs a server-side search over nearby sectors for the
 * closest eligible guardian and returns the result by RPC, or by a direct call on the server, to
 * the companion's owner. RecoverQuestGear reports a guardian killed by a player or companion so
 * the server can drop a parcel once per contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using Splatform;

namespace Ellavex.SagaCompanions
{
    // Marks a troll or stone golem that guards a nearby landmark (troll cave,
    // log cabin or mountain cave) with a unique identity, the landmark's
    // position and its own home position.
    internal sealed class QuestGuardian : MonoBehaviour
    {
        internal const string Identity = "zvc_guardId43";
        internal const string Landmark = "zvc_landmark43";
        internal const string Home = "zvc_guardHome43";
        internal static readonly int Troll = "Troll".GetStableHashCode();
        internal static readonly int Golem = "StoneGolem".GetStableHashCode();
        /// <summary>
        /// Reflected private static list of all Location instances, read in Observe.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Locations = AccessTools.Field(typeof(Location), "s_allLocations");
        private ZNetView view = null!;
        /// <summary>
        /// First check after one second, then every eight seconds until a landmark is found.
        /// </summary>
        private void Start() { view = GetComponent<ZNetView>(); InvokeRepeating(nameof(Observe), 1f, 8f); }

        internal void Observe()
        {
            // Only the ZDO owner writes the tags, so one client assigns the identity.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ZDO data = view.GetZDO();
            // An already tagged guardian stops polling.
            if (data.GetString(Identity, "") != "") { CancelInvoke(nameof(Observe)); return; }
            bool cave = data.GetPrefab() == Troll;
            foreach (Location location in (System.Collections.Generic.List<Location>)Locations.GetValue(null))
            {
                if (!location) continue;
                Vector3 place = location.transform.position;
                // Only landmarks within 95 m horizontally are considered.
                if (Utils.DistanceXZ(place, transform.position) > 95f) continue;
                bool valid;
                if (cave)
                {
                    if (!location.name.StartsWith("TrollCave", StringComparison.OrdinalIgnoreCase)) continue;
                    valid = false;
                    // A troll qualifies if some teleport in the cave leads to a point more than 80
                    // m above or below the landmark origin, and that point lies within 48 m of the
                    // troll.
                    foreach (Teleport portal in location.GetComponentsInChildren<Teleport>(true))
                    {
                        Teleport? destination = portal.m_targetPoint;
                        if (destination && Math.Abs(destination.transform.position.y - place.y) > 80f
                            && (destination.transform.position - transform.position).sqrMagnitude <= 48f * 48f)
                        { valid = true; break; }
                    }
                }
                else
                {
                    valid = location.name.StartsWith("AbandonedLogCabin", StringComparison.OrdinalIgnoreCase)
                        || location.name.StartsWith("MountainCave", StringComparison.OrdinalIgnoreCase);
                    // A golem must also be within 42 m of the landmark in 3D, unlike the
                    // horizontal 95 m pre-check.
                    if ((place - transform.position).sqrMagnitude > 42f * 42f) continue;
                }
                if (!valid) continue;
                // The first qualifying landmark in list order is used.
                data.Set(Landmark, place);
                data.Set(Home, transform.position);
                // Format "N" gives 32 hex digits, which is the length every check in
                // GuardianQuests requires.
                data.Set(Identity, Guid.NewGuid().ToString("N"));
                CancelInvoke(nameof(Observe));
                return;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class ObserveQuestGuard
    {
        private static void Postfix(Character __instance)
        {
            ZDO z = CompanionBeds.Data(__instance);
            if (z is not null && (z.GetPrefab() == QuestGuardian.Troll || z.GetPrefab() == QuestGuardian.Golem))
                __instance.gameObject.AddComponent<QuestGuardian>();
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class RecoverQuestGear
    {
        /// <summary>
        /// Runs before death handling. Only the owner of a tagged guardian reports, and only for a
        /// player or companion killer.
        /// </summary>
        private static void Prefix(Character __instance, HitData? ___m_lastHit)
        {
            ZDO z = CompanionBeds.Data(__instance);
            if (z is null || !z.IsOwner() || z.GetString(QuestGuardian.Identity, "") == "") return;
            Character? killer = ___m_lastHit?.GetAttacker();
            if (killer is Player || killer is Companion) GuardianQuests.Fell(z, killer!);
        }
    }

    internal static class GuardianQuests
    {
        private const string Query = "ZVC_GuardQuery43";
        private const string Reply = "ZVC_GuardReply43";
        private const string Fallen = "ZVC_GuardFell43";
        /// <summary>
        /// Starting best distance: guardians whose landmark is 480 m or more from the companion are
        /// never chosen.
        /// </summary>
        private const int Range = 480;
        private static readonly List<ZDO> nearby = new();
        // A claimed identity is reserved briefly after a successful choice, so
        // concurrent candidates choose a different living guard.
        private static readonly Dictionary<string, float> reservations = new();
        // Contracts already paid out, so each parcel drops only once.
        private static readonly HashSet<string> issued = new();
        internal static void Register()
        {
            reservations.Clear();
            issued.Clear();
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, string>(Query, Search);
            ZRoutedRpc.instance.Register<ZPackage>(Reply, Answer);
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(Fallen, OnDeath);
        }
        internal static void Find(Companion c) => Ask(c, ZDOID.None, "");
        internal static void Confirm(Companion c, Player p) => Ask(c, p.GetZDOID(), c.Data.GetString("zvc_guardian43", ""));
        /// <summary>
        /// On the server the search runs in place with its own UID as sender. A client first forces
        /// the companion's ZDO out so the server checks current data.
        /// </summary>
        private static void Ask(Companion c, ZDOID p, string target)
        {
            if (ZNet.instance.IsServer()) Search(ZNet.GetUID(), c.GetZDOID(), p, target);
            else { ZDOMan.instance.ForceSendZDO(c.GetZDOID()); ZRoutedRpc.instance.InvokeRoutedRPC(Query, c.GetZDOID(), p, target); }
        }
        // Gathers the objects in the sectors around a point, nine zones out.
        private static void Around(Vector3 origin)
        {
            nearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin), new SimulationDistance(9, 0, true), nearby, null);
        }
        /// <summary>
        /// True when another companion holds an unexpired quest on this guardian tag with a quest
        /// player set; expiry is compared in network-time ticks.
        /// </summary>
        private static bool Booked(string tag, ZDO except) => nearby.Any(z => !ReferenceEquals(z, except)
            && z.GetPrefab() == "Ellavex_SagaCompanion".GetStableHashCode() && z.GetString("zvc_guardian43", "") == tag
            && z.GetLong("zvc_questPlayer43", 0L) != 0 && z.GetLong("zvc_questUntil43", 0L) > ZNet.instance.GetTime().Ticks);

        /// <summary>
        /// The sender must own the companion ZDO, and the companion must be unowned, not a spirit,
        /// and born in the Black Forest or Mountains.
        /// </summary>
        private static void Search(long sender, ZDOID npcId, ZDOID person, string target)
        {
            if (!ZNet.instance.IsServer() || !CampRules.Quests) return;
            ZDO? me = ZDOMan.instance.GetZDO(npcId);
            if (me is null || me.GetOwner() != sender || me.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode()
                || me.GetLong("zsf_owner", 0L) != 0 || me.GetBool("zsf_spirit", false)) return;
            var biome = (Heightmap.Biome)me.GetInt("zvc_birthBiome", 0);
            if (biome != Heightmap.Biome.BlackForest && biome != Heightmap.Biome.Mountain) return;
            bool specific = person != ZDOID.None;
            if (specific)
            {
                var asker = ZDOMan.instance.GetZDO(person);
                // A specific query also needs a player character owned by the sender within 7 m of
                // the companion, and a 32-character target tag.
                if (asker is null || asker.GetOwner() != sender || asker.GetLong(ZDOVars.s_playerID, 0L) == 0
                    || (asker.GetPosition() - me.GetPosition()).sqrMagnitude > 7f * 7f || target.Length != 32) return;
            }
            // Black Forest companions look for trolls; Mountain companions look for stone golems.
            int prefab = biome == Heightmap.Biome.BlackForest ? QuestGuardian.Troll : QuestGuardian.Golem;
            Around(me.GetPosition()); ZDO? best = null; float distance = Range;
            foreach (ZDO z in nearby)
            {
                if (z.GetPrefab() != prefab || z.GetFloat(ZDOVars.s_health, 1f) <= 0f
                    || z.GetBool(ZDOVars.s_tamed)) continue;
                string guard = z.GetString(QuestGuardian.Identity, "");
                if (guard.Length != 32 || (specific && guard != target)) continue;
                // Guardians that have wandered more than 48 m from their recorded home are
                // skipped.
                if ((z.GetPosition() - z.GetVec3(QuestGuardian.Home, Vector3.zero)).sqrMagnitude > 48f * 48f) continue;
                float meters = Utils.DistanceXZ(me.GetPosition(), z.GetVec3(QuestGuardian.Landmark, Vector3.zero));
                // The nearest landmark wins. Example: guardians with landmarks at 300 m and 120 m
                // leave the 120 m one as best, as long as it is not booked or reserved.
                if (meters >= distance || Booked(guard, me)
                    || (reservations.TryGetValue(guard, out float until) && until > Time.unscaledTime)) continue;
                best = z; distance = meters;
            }
            string identity = best?.GetString(QuestGuardian.Identity, "") ?? "";
            // Only a successful specific query reserves, for ten seconds, after expired
            // reservations are pruned.
            if (specific && best is not null)
            {
                foreach (string expired in reservations.Where(kv => kv.Value <= Time.unscaledTime)
                    .Select(kv => kv.Key).ToArray()) reservations.Remove(expired);
                reservations[identity] = Time.unscaledTime + 10f;
            }
            // Write order must match the read order in Answer.
            var answer = new ZPackage();
            answer.Write(npcId); answer.Write(person); answer.Write(target); answer.Write(identity);
            answer.Write(best?.GetVec3(QuestGuardian.Landmark, Vector3.zero) ?? Vector3.zero);
            // A local reply rewinds the package so Answer reads it from the start.
            if (sender == ZNet.GetUID()) { answer.SetPos(0); Answer(sender, answer); }
            else ZRoutedRpc.instance.InvokeRoutedRPC(sender, Reply, answer);
        }

        private static void Answer(long sender, ZPackage p)
        {
            // Accepts replies only from the server, or from itself when this instance is the
            // server.
            if (sender != (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid)) return;
            var me = ZNetScene.instance.FindInstance(p.ReadZDOID())?.GetComponent<Companion>();
            ZDOID person = p.ReadZDOID(); string contract = p.ReadString(), found = p.ReadString();
            Vector3 place = p.ReadVector3();
            if (!me || !me!.Mine || me.Patron != 0 || me.Spirit || me.PendingDeath || !CampRules.Quests) return;
            // An untargeted search sets the hunt even when nothing was found, with an empty
            // identity and zero position.
            if (person == ZDOID.None) { me.SetHunt(found, place); return; }
            var player = Player.m_localPlayer;
            if (!player || player.GetZDOID() != person || !me.CanTalk(player) || me.HostileTo(player)
                || !Recruitment.CanHire(me.Origin) || !me.GuardianCommission || contract != me.Data.GetString("zvc_guardian43", "")
                || me.QuestReservedForAnother(player) || me.QuestAccepted(player)) return;
            // No guardian clears the delivery, the confirmed tag claims the quest for the player,
            // and any other result is ignored.
            if (found == "") me.SetDelivery(null);
            else if (found == contract) me.Claim(player);
            else return;
            Dialogue.QuestUpdate(me, player);
        }

        internal static void Fell(ZDO zdo, Character killer)
        { if (ZNet.instance.IsServer()) OnDeath(ZNet.GetUID(), zdo.m_uid, killer.GetZDOID()); else ZRoutedRpc.instance.InvokeRoutedRPC(Fallen, zdo.m_uid, killer.GetZDOID()); }
        /// <summary>
        /// The sender must own the victim's ZDO. The paying owner is the companion's owner or the
        /// killing player's ID.
        /// </summary>
        private static void OnDeath(long sender, ZDOID victim, ZDOID killer)
        {
            if (!ZNet.instance.IsServer() || !CampRules.Quests) return;
            ZDO? v = ZDOMan.instance.GetZDO(victim), k = ZDOMan.instance.GetZDO(killer);
            if (v is null || v.GetOwner() != sender || k is null || (v.GetPrefab() != QuestGuardian.Troll && v.GetPrefab() != QuestGuardian.Golem)) return;
            string guard = v.GetString(QuestGuardian.Identity, "");
            long owner = k.GetPrefab() == "Ellavex_SagaCompanion".GetStableHashCode() ? k.GetLong("zsf_owner", 0L) : k.GetLong(ZDOVars.s_playerID, 0L);
            if (guard.Length != 32 || owner == 0) return;
            // Searches around the recorded landmark, falling back to the victim's position.
            Around(v.GetVec3(QuestGuardian.Landmark, v.GetPosition()));
            foreach (ZDO z in nearby)
            {
                if (z.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode() || z.GetString("zvc_guardian43", "") != guard
                    || z.GetLong("zvc_questPlayer43", 0L) != owner || z.GetLong("zsf_owner", 0L) != 0 || z.GetBool("zsf_spirit", false)) continue;
                long until = z.GetLong("zvc_questUntil43", 0L);
                if (until <= ZNet.instance.GetTime().Ticks) continue;
                string tag = z.GetString("zvc_contract43", "");
                // Only the first matching companion with a live quest is considered. If its
                // contract was already paid or the drop fails, the loop stops without recording
                // it.
                if (issued.Contains(tag) || !QuestParcel.Drop(v.GetPosition(), z)) break;
                issued.Add(tag);
                return;
            }
        }
    }

}
