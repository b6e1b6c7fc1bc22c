/*
 * Records which resident biomes players have stood in for each world zone, and stores that record
 * in the world save. On the server, Sample checks the host player and every connected peer's
 * character every 0.4 seconds, and Observe ORs the biome under each one into that zone's flags.
 * Clients only publish, on their own player object, whether they should be counted. Harmony
 * patches write the map as one hex global key when the zone system prepares a save, and read it
 * back during Load without letting it become a live global key.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

static class VisitedZones
{
    /// <summary>
    /// SaveKey, including its trailing space, prefixes the saved record; Exploring names the flag
    /// each client writes on its own player object.
    /// </summary>
    const string SaveKey = "zvc_visited_v1 ", Exploring = "zvc_exploring";
    /// <summary>
    /// Maps each zone to the OR of every resident biome seen there; encoded caches the save string
    /// and is cleared whenever the map gains a bit.
    /// </summary>
    static readonly Dictionary<Vector2s, Heightmap.Biome> visits = new();
    static ZoneSystem world;
    static float nextSample;
    static string encoded;
    static bool loading;

    /// <summary>
    /// Resets all state when a different ZoneSystem appears, so a new world never inherits the
    /// previous world's visits.
    /// </summary>
    static void Use(ZoneSystem instance)
    {
        if (world == instance) return;
        world = instance; visits.Clear(); encoded = null; nextSample = 0f;
    }

    internal static void Sample()
    {
        if (!ZoneSystem.instance || !ZNet.instance || !WorldRules.Ready || WorldGenerator.instance == null || ZDOMan.instance == null) return;
        Use(ZoneSystem.instance);
        // Uses unscaled time so that time scaling does not change the 0.4 second cadence.
        if (Time.unscaledTime < nextSample) return;
        nextSample = Time.unscaledTime + .4f;
        Player owner = Player.m_localPlayer;
        bool searching = owner && owner.GetPlayerID() != 0L && !owner.IsDead() && !owner.IsTeleporting() && !owner.InIntro();
        if (!ZNet.instance.IsServer())
        {
            // Clients write only when the flag is missing or disagrees: (current != 0) !=
            // searching is true exactly then, so the object is not re-set on every sample.
            if (owner && owner.TryGetComponent(out ZNetView view) && view.IsValid() && view.IsOwner() &&
                (!view.GetZDO().GetInt(Exploring, out int current) || current != 0 != searching)) view.GetZDO().Set(Exploring, searching);
            return;
        }
        if (searching) Observe(owner.transform.position);
        // A peer counts only if its character object is owned by that peer, has a player id, is
        // not dead and has not cleared the flag; a missing flag reads as true.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.m_characterID != ZDOID.None && ZDOMan.instance.GetZDO(peer.m_characterID) is ZDO zdo &&
                zdo.GetOwner() == peer.m_uid && zdo.GetLong(ZDOVars.s_playerID, 0L) != 0L && !zdo.GetBool(ZDOVars.s_dead) && zdo.GetBool(Exploring, true)) Observe(zdo.GetPosition());
    }

    static void Observe(Vector3 point)
    {
        if (Character.InInterior(point) || float.IsNaN(point.sqrMagnitude) || float.IsInfinity(point.sqrMagnitude)) return;
        Heightmap.Biome biome = Recruitment.At(point);
        if (!Recruitment.HasResidents(biome)) return;
        Vector2s zone = ZoneSystem.GetZone(point);
        visits.TryGetValue(zone, out Heightmap.Biome known);
        // An already-set bit changes nothing and keeps the cache; a zone holding biome A that now
        // sees B becomes A|B and forces a re-encode.
        if ((known & biome) != 0) return;
        visits[zone] = known | biome;
        encoded = null;
    }

    internal static bool Has(Vector3 point, Heightmap.Biome biome)
    {
        if (!ZoneSystem.instance) return false;
        Use(ZoneSystem.instance);
        return Recruitment.HasResidents(biome) && visits.TryGetValue(ZoneSystem.GetZone(point), out Heightmap.Biome known) && (known & biome) != 0;
    }

    [HarmonyPatch(typeof(ZoneSystem), "PrepareSave")]
    static class Save
    {
        static void Postfix(ZoneSystem __instance, HashSet<string> ___m_tempGlobalKeysSaveClone)
        {
            Use(__instance);
            // Each entry becomes 12 hex digits, x, y and biome as unsigned 16-bit values, so x =
            // -3 is written fffd.
            if (encoded == null && visits.Count > 0)
            {
                StringBuilder data = new(visits.Count * 12);
                foreach (System.Collections.Generic.KeyValuePair<Vector2s, Heightmap.Biome> item in visits)
                {
                    data.Append(((ushort)item.Key.x).ToString("x4"));
                    data.Append(((ushort)item.Key.y).ToString("x4"));
                    data.Append(((ushort)item.Value).ToString("x4"));
                }
                encoded = data.ToString();
            }
            if (!string.IsNullOrEmpty(encoded)) ___m_tempGlobalKeysSaveClone.Add(SaveKey + encoded);
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "Load")]
    static class Load
    {
        /// <summary>
        /// loading gates ReadRecord; as a Harmony finalizer, the Finalizer clears it even if Load
        /// throws.
        /// </summary>
        static void Prefix(ZoneSystem __instance) { Use(__instance); visits.Clear(); encoded = null; loading = true; }
        static void Finalizer() => loading = false;
    }

    [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
    static class ReadRecord
    {
        static bool Prefix(string keyStr)
        {
            // Returning false skips the original GlobalKeyAdd, so a record is consumed here and,
            // outside Load, simply dropped.
            if (!keyStr.StartsWith(SaveKey, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (!loading) return false;
            string record = keyStr.Substring(SaveKey.Length);
            // A record is all or nothing: a length not divisible by 12 or any bad hex digit
            // discards it before anything is merged.
            if (record.Length % 12 != 0) return false;
            Dictionary<Vector2s, Heightmap.Biome> parsed = new();
            for (int at = 0; at < record.Length; at += 12)
            {
                if (!ushort.TryParse(record.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort zx) ||
                    !ushort.TryParse(record.Substring(at + 4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort zy) ||
                    !ushort.TryParse(record.Substring(at + 8, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort state)) return false;
                // Casting back to short restores negative coordinates (fffd gives -3); a zone
                // repeated in the record keeps its last value.
                parsed[new Vector2s((short)zx, (short)zy)] = (Heightmap.Biome)state;
            }
            foreach (KeyValuePair<Vector2s, Heightmap.Biome> item in parsed) visits[item.Key] = item.Value;
            // Keeping the text as the cache lets the next save reuse it until Observe adds a
            // visit.
            encoded = record;
            return false;
        }
    }
}
