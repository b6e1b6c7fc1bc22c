/*
 * Decides where new residents may be placed, and remembers which places were recently recruited
 * from. SettlementHome describes a home by the floor a resident stands on and the centre of the
 * location around it. Its Allows check applies spacing, shared-site and per-area limits against
 * existing homes. SettlementPopulation keeps a map of living, unhired residents, built lazily from
 * world objects by Index, and a table of recent hires keyed by biome and site centre. Reconcile
 * moves hired residents into that table and drops dead residents and old hires, and the table is
 * written to the saved global keys and read back during zone loading.
 */
namespace Ellavex.SagaCompanions;

using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

/// <summary>One place people live: the floor a resident stands on, the centre
/// of the site around it, its biome and whether that site holds several
/// households.</summary>
internal readonly struct SettlementHome
{
  internal readonly Vector3 Floor;
  internal readonly Vector3 Centre;
  internal readonly Heightmap.Biome Biome;
  internal readonly bool Village;

  internal SettlementHome(Vector3 floor, Vector3 centre,
    Heightmap.Biome biome, bool village)
  {
    Floor = floor;
    Centre = centre;
    Biome = biome;
    Village = village;
  }

  /// <summary>Whether both homes belong to the same site.</summary>
  internal bool SameSite(SettlementHome other) =>
    Utils.DistanceXZ(Centre, other.Centre) < 1F;

  /// <summary>The same site, or a site of the same biome within the given
  /// radius.</summary>
  internal bool InArea(SettlementHome other, float radius) =>
    SameSite(other)
    || Biome == other.Biome
      && Utils.DistanceXZ(Centre, other.Centre) <= radius;

  /// <summary>
  /// A site holds several households only if its exterior radius is at least 20 metres and its name
  /// is a fuling village or contains village, town or settlement in any case, so a camp named
  /// village with radius 15 stays single-household.
  /// </summary>
  internal static bool MultiHome(string name, float extent) =>
    extent >= 20F
    && (FulingVillage.IsVillage(name)
      || name.IndexOf("village", StringComparison.OrdinalIgnoreCase) >= 0
      || name.IndexOf("town", StringComparison.OrdinalIgnoreCase) >= 0
      || name.IndexOf("settlement", StringComparison.OrdinalIgnoreCase) >= 0);

  /// <summary>The distance two residents must keep. Households of one village
  /// may stand closer, down to a quarter of the spacing but never under eight
  /// metres.</summary>
  internal float Separation(SettlementHome other, float spacing)
  {
    if (!Village || !other.Village || !SameSite(other))
      return spacing;
    // Example: spacing 100 gives max(8, 25) = 25, spacing 20 gives max(8, 5) = 8, and spacing 6
    // gives min(6, 8) = 6, so the result never exceeds the normal spacing.
    return Mathf.Min(spacing, Mathf.Max(8F, spacing * 0.25F));
  }

  /// <summary>The home at a floor: on the server the nearest placed location
  /// whose exterior covers it, otherwise the location found there, otherwise
  /// the floor alone.</summary>
  internal static SettlementHome At(Vector3 floor, Heightmap.Biome biome)
  {
    ZoneSystem zones = ZoneSystem.instance;
    if (ZNet.instance.IsServer())
    {
      // Look through the placed locations of the surrounding zones.
      Vector2s centre = ZoneSystem.GetZone(floor);
      float best = float.PositiveInfinity;
      SettlementHome choice = default;
      // A location counts only if it is placed, has a location definition, and the floor lies
      // within its exterior radius both horizontally and in height; a candidate not closer than
      // the best so far is skipped, so the nearest wins.
      for (int dx = -2; dx <= 2; dx++)
      {
        for (int dz = -2; dz <= 2; dz++)
        {
          Vector2s zone = new Vector2s((short)(centre.x + dx), (short)(centre.y + dz));
          if (!zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance instance))
            continue;
          if (!instance.m_placed || instance.m_location == null)
            continue;
          float radius = instance.m_location.m_exteriorRadius;
          float distance = Utils.DistanceXZ(instance.m_position, floor);
          if (distance >= best || distance > radius
              || Mathf.Abs(instance.m_position.y - floor.y) > radius)
            continue;
          best = distance;
          choice = new SettlementHome(floor, instance.m_position,
            biome, MultiHome(instance.m_location.m_prefabName, radius));
        }
      }
      if (best < float.PositiveInfinity)
        return choice;
    }
    Location location = Location.GetLocation(floor, limitArea: true);
    // With no location, the floor is its own centre and never a village, so SameSite matches only
    // homes within a metre of it.
    if (!location)
      return new SettlementHome(floor, floor, biome, village: false);
    return new SettlementHome(floor, location.transform.position, biome,
      MultiHome(location.name, location.m_exteriorRadius));
  }

  /// <summary>
  /// Fails on the first conflict with any existing resident. A resident on the same site is allowed
  /// only when both homes are village households, every resident must be at least Separation away,
  /// and the area may already hold at most one resident: the second one met there brings inside to
  /// 2. With no residents the home is allowed.
  /// </summary>
  internal bool Allows(IEnumerable<SettlementHome> residents,
    float radius, float spacing)
  {
    int inside = 0;
    foreach (SettlementHome resident in residents)
    {
      if (SameSite(resident))
      {
        // Only households of one village may share a site.
        if (!Village || !resident.Village)
          return false;
      }
      if (Utils.DistanceXZ(Floor, resident.Floor) < Separation(resident, spacing))
        return false;
      if (InArea(resident, radius) && ++inside >= 2)
        return false;
    }
    return true;
  }
}

/// <summary>
/// Keeps track of the residents living at their homes and of recent hires, so
/// that a place is not settled again while its last hire is still cooling down.
/// </summary>
internal static class SettlementPopulation
{
  internal const int DefaultRadius = 160;
  /// <summary>
  /// Cooling never waits less than MinimumMinutes, and MaximumMinutes bounds how long a hire is
  /// kept in memory and in saves.
  /// </summary>
  internal const int MinimumMinutes = 30;
  internal const int MaximumMinutes = 240;
  /// <summary>
  /// Kind is set to 1 for residents recorded by Born and 2 for those made from the menu, and Index
  /// skips kind 2.
  /// </summary>
  private const string Kind = "zvc_settlement54";
  private const string HomeFloor = "zvc_homeFloor54";
  private const string Record = "zvc_hire54 ";
  private static readonly Dictionary<ZDOID, SettlementHome> residents = new();
  private static readonly List<ZDOID> departed = new();
  /// <summary>
  /// Keyed by biome and the site centre's x and z, valued by the hire time in UTC ticks.
  /// </summary>
  private static readonly Dictionary<(Heightmap.Biome, float, float), long> hires = new();
  private static readonly List<(Heightmap.Biome, float, float)> expired = new();
  private static ZoneSystem world;
  private static bool indexed;
  private static bool loading;
  private static float nextCheck;
  private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

  /// <summary>
  /// Example: minutes 10 is raised to 30, which is 30 × 600,000,000 = 18,000,000,000 ticks, so a
  /// hire 20 minutes old is still cooling.
  /// </summary>
  internal static bool Cooling(long now, long recruited, int minutes) =>
    now - recruited < TimeSpan.TicksPerMinute * Math.Max(MinimumMinutes, minutes);

  private static void Use(ZoneSystem instance)
  {
    if (world == instance) return;
    world = instance;
    indexed = false;
    nextCheck = 0F;
    residents.Clear();
    hires.Clear();
  }

  /// <summary>
  /// Builds the map once per world from objects carrying the soul id string, keeping only companion
  /// prefabs that are not menu-made, unhired, unowned and alive. The floor falls back from the
  /// stored home floor to the spawn point to the position, and a missing birth biome is looked up
  /// with Recruitment.At.
  /// </summary>
  private static void Index()
  {
    Use(ZoneSystem.instance);
    if (indexed) return;
    foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String,
      "zsf_soulId".GetStableHashCode()))
    {
      ZDO z = ZDOMan.instance.GetZDO(id);
      if (z == null
        || z.GetPrefab() != "Ellavex_SagaCompanion".GetStableHashCode()
        || z.GetInt(Kind) == 2
        || z.GetBool("zsf_hiredOnce")
        || z.GetLong("zsf_owner") != 0L
        || !Living(z))
        continue;
      Vector3 floor = z.GetVec3(HomeFloor,
        z.GetVec3(ZDOVars.s_spawnPoint, z.GetPosition()));
      Heightmap.Biome biome = (Heightmap.Biome)z.GetInt("zvc_birthBiome");
      residents[id] = SettlementHome.At(floor,
        biome == Heightmap.Biome.None ? Recruitment.At(floor) : biome);
    }
    indexed = true;
  }

  private static bool Living(ZDO z) =>
    !z.GetBool("zsf_spirit")
    && z.GetString("zsf_falling").Length == 0
    && z.GetFloat(ZDOVars.s_health, 1F) > 0F;

  /// <summary>
  /// Index runs first so that a world switch detected in Use clears the map before this resident is
  /// added rather than after.
  /// </summary>
  internal static void Born(ZDO actor, SettlementHome home)
  {
    Index();
    actor.Set(Kind, 1);
    actor.Set(HomeFloor, home.Floor);
    residents[actor.m_uid] = home;
  }

  internal static void FromMenu(ZDO actor) => actor.Set(Kind, 2);

  /// <summary>
  /// A client pushes the actor's object to the server, whose Update runs Reconcile every two
  /// seconds and then sees the owner or hired flag.
  /// </summary>
  internal static void Hired(ZDO actor)
  {
    if (ZNet.instance.IsServer())
    {
      Reconcile();
      return;
    }
    ZNetPeer server = ZNet.instance.GetServerPeer();
    if (server != null)
      ZDOMan.instance.ForceSendZDO(server.m_uid, actor.m_uid);
  }

  /// <summary>
  /// Hired residents become hire records at their site centre, while missing or dead ones are
  /// dropped without blocking their site. Removals go through departed and expired because a
  /// dictionary cannot change while it is enumerated.
  /// </summary>
  private static void Reconcile()
  {
    Index();
    long now = DateTime.UtcNow.Ticks;
    departed.Clear();
    foreach (KeyValuePair<ZDOID, SettlementHome> resident in residents)
    {
      ZDO z = ZDOMan.instance.GetZDO(resident.Key);
      if (z != null && (z.GetLong("zsf_owner") != 0L || z.GetBool("zsf_hiredOnce")))
      {
        // A hired resident leaves its home and marks the place as recently taken.
        SettlementHome past = resident.Value;
        hires[(past.Biome, past.Centre.x, past.Centre.z)] = now;
        departed.Add(resident.Key);
        continue;
      }
      if (z != null && Living(z)) continue;
      departed.Add(resident.Key);
    }
    foreach (ZDOID id in departed) residents.Remove(id);
    expired.Clear();
    foreach (KeyValuePair<(Heightmap.Biome, float, float), long> hire in hires)
      if (!Cooling(now, hire.Value, MaximumMinutes)) expired.Add(hire.Key);
    foreach ((Heightmap.Biome, float, float) key in expired) hires.Remove(key);
  }

  /// <summary>
  /// Runs only on the server once every needed system exists, and at most once per two seconds of
  /// unscaled time.
  /// </summary>
  internal static void Update()
  {
    if (!ZNet.instance || !ZNet.instance.IsServer()
      || !WorldRules.Ready || !ZoneSystem.instance || ZDOMan.instance == null
      || WorldGenerator.instance == null || Time.unscaledTime < nextCheck)
      return;
    Reconcile();
    nextCheck = Time.unscaledTime + 2F;
  }

  /// <summary>
  /// Hires older than MaximumMinutes were already pruned by Reconcile, so they cannot block a home
  /// however long ResettlementMinutes is.
  /// </summary>
  internal static bool Allows(SettlementHome home)
  {
    Reconcile();
    long now = DateTime.UtcNow.Ticks;
    foreach (KeyValuePair<(Heightmap.Biome, float, float), long> hire in hires)
    {
      Vector3 place = new(hire.Key.Item2, 0F, hire.Key.Item3);
      // A recent hire keeps its area closed until the resettlement time has passed.
      if (Cooling(now, hire.Value, WorldRules.ResettlementMinutes)
        && home.InArea(new SettlementHome(place, place, hire.Key.Item1, false),
          WorldRules.SettlementRadius))
        return false;
    }
    return home.Allows(residents.Values, WorldRules.SettlementRadius,
      WorldRules.Spacing);
  }

  /// <summary>
  /// Each hire becomes a global key of the prefix, biome number, x and z in round-trip format, and
  /// ticks, all written with invariant formatting.
  /// </summary>
  [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PrepareSave))]
  private static class Save
  {
    private static void Postfix(ZoneSystem __instance,
      HashSet<string> ___m_tempGlobalKeysSaveClone)
    {
      Use(__instance);
      // Only reconcile once the residents have been indexed.
      if (indexed && ZDOMan.instance != null) Reconcile();
      foreach (KeyValuePair<(Heightmap.Biome, float, float), long> hire in hires)
        ___m_tempGlobalKeysSaveClone.Add(FormattableString.Invariant(
          $"{Record}{(int)hire.Key.Item1} {hire.Key.Item2:R} {hire.Key.Item3:R} {hire.Value}"));
    }
  }

  [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Load))]
  private static class Load
  {
    /// <summary>
    /// Clearing here means only hire keys read during this load fill the table, and loading lets
    /// the Read patch accept them.
    /// </summary>
    private static void Prefix(ZoneSystem __instance)
    {
      Use(__instance);
      residents.Clear();
      hires.Clear();
      indexed = false;
      loading = true;
    }

    /// <summary>
    /// A Harmony finalizer runs even if Load throws, so loading does not stay set.
    /// </summary>
    private static void Finalizer() => loading = false;
  }

  [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GlobalKeyAdd))]
  private static class Read
  {
    /// <summary>
    /// Hire keys never reach the real global key set, because the prefix returns false for them in
    /// every case. During loading, a key is kept only if it has four fields, a biome with
    /// residents, finite coordinates, unsigned ticks no later than DateTime.MaxValue, and a hire
    /// still within MaximumMinutes.
    /// </summary>
    private static bool Prefix(string keyStr)
    {
      if (!keyStr.StartsWith(Record, StringComparison.Ordinal)) return true;
      if (!loading) return false;
      string[] parts = keyStr[Record.Length..].Split(' ');
      if (parts.Length == 4
        && int.TryParse(parts[0], NumberStyles.Integer, invariant, out int biome)
        && Recruitment.HasResidents((Heightmap.Biome)biome)
        && float.TryParse(parts[1], NumberStyles.Float, invariant, out float x)
        && float.TryParse(parts[2], NumberStyles.Float, invariant, out float z)
        && !float.IsNaN(x) && !float.IsInfinity(x)
        && !float.IsNaN(z) && !float.IsInfinity(z)
        && long.TryParse(parts[3], NumberStyles.None, invariant, out long recruited)
        && recruited <= DateTime.MaxValue.Ticks)
      {
        if (Cooling(DateTime.UtcNow.Ticks, recruited, MaximumMinutes))
          hires[((Heightmap.Biome)biome, x, z)] = recruited;
      }
      return false;
    }
  }
}
