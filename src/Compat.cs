/*
 * Holds the camp and quest settings, the combat math companions use, and several Harmony hooks
 * into the base game. CampRules binds config entries and copies them into static fields on the
 * host with ReadHost. It sends them to other peers through Write and Read, which must keep the
 * same field order. CombatTactics is pure item and geometry logic: it classifies weapons, picks
 * melee or archery, and predicts whether a moving target reaches swing range in time. The patches
 * route weapon choice, damage, aggravation and save timing through Companion members, and
 * AccessoryProgression turns boss global keys into an accessory slot count.
 */
namespace Ellavex.SagaCompanions;

using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

internal static class CampRules {
  private static ConfigEntry<bool> chests;
  private static ConfigEntry<bool> quests;
  private static ConfigEntry<bool> villages;
  /// <summary>
  /// Regions, BiomeKeys, chances and Odds are parallel arrays sharing one index, and Regions.Length
  /// sizes the others, so a new biome also needs a matching entry in BiomeKeys.
  /// </summary>
  internal static readonly Heightmap.Biome[] Regions = new[] {
    Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Mountain,
    Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.DeepNorth
  };
  private static readonly string[] BiomeKeys = {
    "meadows", "blackforest", "mountain", "plains", "mistlands", "deepnorth"
  };
  private static readonly ConfigEntry<int>[] chances = new ConfigEntry<int>[Regions.Length];
  internal static readonly int[] Odds = new int[Regions.Length];
  internal static bool Supplies;
  internal static bool Quests;
  internal static bool Supported;
  internal static bool Villages;
  internal static bool VillageSetting;
  /// <summary>
  /// Quest chance fields take consecutive Field values starting at 31, one per region index, so
  /// index 2 (Mountain) maps to (Field)33.
  /// </summary>
  internal static Field FieldAt(int i) => (Field)(31 + i);
  internal static string BiomeName(int i) =>
    Localization.instance.Localize("$biome_" + BiomeKeys[i]);

  internal static void Bind(ConfigFile config) {
    villages = config.Bind("Companions", "Settle cleared Fuling villages", true,
      "A cleared Fuling village with a surviving shelter can receive a wild Plains Viking, even away from the biome border.");
    chests = config.Bind("Inventory", "Restock from camp chests", false,
      "Idle guards may collect food and compatible ammunition from player-built camp chests accessible to their bonded player.");
    quests = config.Bind("Economy", "Recruitment quests", true,
      "Offer wild Vikings a regional commission instead of a coin price. Existing accepted quests resume when enabled again.");
    // Meadows (index 0) defaults to 70 percent and every other biome to 35, with accepted values
    // limited to 0-100.
    for (int i = 0; i < Regions.Length; i++) {
      chances[i] = config.Bind("Economy", "Quest chance " + Regions[i],
        i == 0 ? 70 : 35,
        new ConfigDescription("Percentage of newly offered recruitment contracts in this biome that use a quest.",
          new AcceptableValueRange<int>(0, 100)));
    }
  }

  /// <summary>
  /// Dictionary.Add throws on a duplicate key, so this may run only once per dictionary, and only
  /// after Bind has filled the entries.
  /// </summary>
  internal static void RegisterFields(Dictionary<Field, ConfigEntryBase> entries) {
    entries.Add(Field.ClearedVillages, villages);
    entries.Add(Field.CampSupplies, chests);
    entries.Add(Field.QuestRecruit, quests);
    for (int i = 0; i < Regions.Length; i++)
      entries.Add(FieldAt(i), chances[i]);
  }

  internal static void Reset() {
    // Leaves the state of a peer that has not yet received host settings.
    VillageSetting = Villages = Supplies = Quests = Supported = false;
    System.Array.Clear(Odds, 0, Odds.Length);
  }

  internal static void ReadHost() {
    // VillageSetting and Villages are set only here on the host, because Write does not send them.
    VillageSetting = true;
    Villages = villages.Value;
    Supported = true;
    Supplies = chests.Value;
    Quests = quests.Value;
    for (int i = 0; i < Regions.Length; i++) Odds[i] = chances[i].Value;
  }

  internal static void Write(ZPackage p) {
    // Layout is two bools, then one int per region in Regions order, and Read consumes it in
    // exactly this order.
    p.Write(Supplies); p.Write(Quests);
    foreach (int odds in Odds) p.Write(odds);
  }

  internal static void Read(ZPackage p) {
    Reset();
    // With six regions this needs 2 + 4*6 = 26 unread bytes, and a shorter package leaves
    // everything reset with Supported false.
    if (p.Size() - p.GetPos() < 2 + 4 * Odds.Length) return;
    Supported = true;
    Supplies = p.ReadBool();
    Quests = p.ReadBool();
    // Clamping keeps received odds within 0-100 whatever the sender wrote.
    for (int i = 0; i < Odds.Length; i++) Odds[i] = Mathf.Clamp(p.ReadInt(), 0, 100);
  }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SelectBestAttack))]
internal static class SelectCompanionWeapon {
  /// <summary>
  /// Returning true runs the game's own selection, so the original is skipped only when
  /// DecideCombat reports a weapon, which becomes the result.
  /// </summary>
  private static bool Prefix(MonsterAI __instance, Humanoid humanoid, ref ItemDrop.ItemData __result) {
    if (humanoid is not Companion bodyguard ||
        !bodyguard.DecideCombat(__instance.GetTargetCreature(), out ItemDrop.ItemData weapon)) return true;
    __result = weapon;
    return false;
  }
}

internal static class CombatTactics {
  internal const float DrawSteel = 6f, TakeAim = 10f;
  internal const float DiveLookahead = 0.85f;

  /// <summary>
  /// A null item is never usable, and an item without durability always counts as usable.
  /// </summary>
  internal static bool InRepair(ItemDrop.ItemData item) =>
    item is not null && (!item.m_shared.m_useDurability || item.m_durability > 0f);

  internal static bool Supplied(Inventory inventory, ItemDrop.ItemData item) {
    // Weapons with no ammo type need no supply, and otherwise a matching ammo stack of at least
    // one must exist.
    if (string.IsNullOrEmpty(item.m_shared.m_ammoType)) return true;
    ItemDrop.ItemData ammo = inventory.GetAmmoItem(item.m_shared.m_ammoType, null);
    return ammo is not null && ammo.m_stack > 0;
  }

  /// <summary>
  /// The preferred item always wins. Otherwise higher total damage wins, and a tie goes to the held
  /// item, so a held 40-damage candidate beats a 40-damage best.
  /// </summary>
  internal static bool Prefer(
      ItemDrop.ItemData candidate,
      ItemDrop.ItemData best,
      ItemDrop.ItemData preferred,
      ItemDrop.ItemData held) {
    if (best is null || candidate == preferred) return true;
    if (best == preferred) return false;
    float force = candidate.GetDamage().GetTotalDamage();
    float strongest = best.GetDamage().GetTotalDamage();
    return force > strongest || (force == strongest && candidate == held);
  }

  internal static WeaponRole Role(ItemDrop.ItemData item) {
    if (item?.m_shared?.m_attack is null || !item.IsWeapon() || !item.HavePrimaryAttack()) return WeaponRole.Other;
    ItemDrop.ItemData.SharedData shared = item.m_shared;
    switch (shared.m_attack.m_attackType) {
      case Attack.AttackType.Projectile:
        // Only bow or crossbow projectiles count as archery, and projectiles using other skills
        // fall to Other.
        return shared.m_skillType == Skills.SkillType.Bows ||
               shared.m_skillType == Skills.SkillType.Crossbows
          ? WeaponRole.Archery : WeaponRole.Other;
      case Attack.AttackType.Horizontal:
      case Attack.AttackType.Vertical:
      case Attack.AttackType.Area:
        return WeaponRole.Melee;
      default:
        return WeaponRole.Other;
    }
  }

  internal static WeaponRole Select(
      WeaponRole held,
      bool melee,
      bool ranged,
      float distance,
      bool diving,
      bool circling) {
    // Single-role loadouts are settled first. Diving forces melee, while circling or reaching
    // WorldRules.Ranged forces archery. Between the Melee and Ranged distances the held archery
    // role is kept, so the weapon does not flip at one boundary.
    if (!melee) return ranged ? WeaponRole.Archery : WeaponRole.Other;
    if (!ranged) return WeaponRole.Melee;
    if (diving) return WeaponRole.Melee;
    if (circling || distance >= WorldRules.Ranged) return WeaponRole.Archery;
    if (distance <= WorldRules.Melee) return WeaponRole.Melee;
    return held == WeaponRole.Archery ? WeaponRole.Archery : WeaponRole.Melee;
  }

  internal static bool Incoming(
      Vector3 offset,
      Vector3 relativeVelocity,
      float reach,
      float horizon) {
    float speedSquared = relativeVelocity.sqrMagnitude;
    // offset points from the observer to the target, so closing is the negated dot product.
    float closing = -Vector3.Dot(offset, relativeVelocity);
    // speedSquared holds the squared magnitude, so relative motion under 2 m/s never counts.
    // closing must be positive, meaning the gap is closing.
    if (speedSquared < 4f || closing <= 0f || horizon <= 0f || reach <= 0f) return false;
    // current is the squared distance beyond reach, and a value at or below zero means the target
    // is already within reach.
    float current = offset.sqrMagnitude - reach * reach;
    if (current <= 0f) return true;
    float discriminant = closing * closing - speedSquared * current;
    // A negative discriminant means the straight path passes outside reach altogether.
    if (discriminant < 0f) return false;
    // Earliest root of |offset + v·t|² = reach², written as current / (closing + √discriminant) to
    // avoid cancellation. Offset 10 m closing at 5 m/s with reach 2 gives 96 / (50 + 10) = 1.6 s.
    return current / (closing + Mathf.Sqrt(discriminant)) <= horizon;
  }

  internal static bool SwingWillConnect(Vector3 offset, Vector3 velocity, Vector3 forward,
      float reach, float windup) {
    // Arrival within the windup is not enough: the position after windup must still be inside
    // reach and in front, with a non-negative dot against forward, because a target can pass
    // through and leave.
    if (!Incoming(offset, velocity, reach, windup)) return false;
    Vector3 arrival = offset + velocity * windup;
    return arrival.sqrMagnitude <= reach * reach && Vector3.Dot(arrival, forward) >= 0f;
  }

  internal static bool InterceptFromStand(
      Vector3 offset,
      Vector3 flyer,
      Vector3 swordsman,
      Vector3 forward,
      float reach,
      float windup) {
    // The swordsman's own drift is counted for at most 0.08 s of the windup, and reach shrinks to
    // 74 percent, so a reach of 2 is tested as 1.48.
    Vector3 startDrift = swordsman * Mathf.Min(windup, 0.08f);
    return SwingWillConnect(offset - startDrift, flyer, forward, reach * 0.74f, windup);
  }

  internal static Vector3 Lead(Vector3 offset, Vector3 targetVelocity, float speed,
      float gravity) {
    if (speed < 1f || offset.sqrMagnitude < 0.001f) return offset;
    // Two-pass lead: the flight time from the current distance predicts a point, then the time is
    // recomputed from that point, each capped at DiveLookahead. Offset 10 m and speed 20 give 0.5
    // s; a target receding at 4 m/s gives 12 m and 0.6 s; gravity 10 then adds 1.8 m upward.
    float time = Mathf.Min(DiveLookahead, offset.magnitude / speed);
    Vector3 adjusted = offset + targetVelocity * time;
    time = Mathf.Min(DiveLookahead, adjusted.magnitude / speed);
    return offset + targetVelocity * time + Vector3.up * (0.5f * gravity * time * time);
  }

  /// <summary>
  /// Mathf.Lerp clamps skill to 0-1, so skill 0 keeps baseTime, 1 halves it, and 0.5 with a 2 s
  /// base gives 1.5 s.
  /// </summary>
  internal static float ReloadSeconds(float baseTime, float skill) =>
    Mathf.Lerp(baseTime, baseTime * 0.5f, skill);
}

[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
internal static class FlushCompanionPacks {
  private static void Prefix() {
    // Runs before the game prepares ZDOs for saving, so each live companion writes its pack first,
    // and destroyed ones fail the Unity null check.
    foreach (Companion companion in Companion.All)
      if (companion) companion.SavePack();
  }
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class WornArmour {
  private static bool Prefix(Character __instance, HitData hit, out Vector2 __state) {
    __state = Vector2.zero;
    if (__instance is not Companion c) return true;
    // Returning false drops the hit entirely for spirits, companions pending death, or hits
    // AllowsPatronDamage rejects.
    if (c.Spirit || c.PendingDeath || !c.AllowsPatronDamage(hit)) return false;
    if (c.Mine && hit is not null) {
      if (!hit.m_ranged && c.Patron != 0 && c.Learns)
        __state = new Vector2(c.GetHealth(), hit.GetTotalBlockableDamage() + hit.m_damage.m_damage);
      hit.ApplyArmor(c.GetBodyArmor());
    }
    return true;
  }

  private static void Postfix(Character __instance, HitData hit, Vector2 __state) {
    // Health loss is clamped at zero, so a health gain during the hit never reports a negative
    // amount.
    if (__state.y <= 0f || __instance is not Companion c || !c.Brain) return;
    c.Brain.DefenceContact(hit.GetAttacker(), __state.y, Mathf.Max(0f, __state.x - c.GetHealth()));
  }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetAggravated))]
internal static class CompanionProvocation {
  private static bool Prefix(BaseAI __instance, bool aggro) {
    // Non-aggro calls and other AIs pass. A companion may be aggravated only while unbonded
    // (Patron 0) with a nonzero zsf_provoker value.
    if (!aggro || __instance is not CompanionAI) return true;
    Companion c = __instance.GetComponent<Companion>();
    return c && c.Patron == 0 && c.Data is not null && c.Data.GetLong("zsf_provoker", 0L) != 0L;
  }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_GlobalKeys))]
internal static class AccessoryProgression {
  internal static int Count { get; private set; } = 1;
  private static bool received;
  /// <summary>
  /// Yagluth gives 3 slots, else Bonemass gives 2, else 1, with the Yagluth flag read from
  /// defeated_goblinking.
  /// </summary>
  internal static int SlotsFor(bool bonemass, bool yagluth) => yagluth ? 3 : bonemass ? 2 : 1;
  internal static void Reset() { received = false; Count = 1; }
  private static void Read(ZoneSystem zones) {
    Count = SlotsFor(zones.GetGlobalKeyExact("defeated_bonemass"), zones.GetGlobalKeyExact("defeated_goblinking"));
    received = true;
  }
  internal static bool Ready(ZoneSystem zones) {
    // The server reads keys itself on each call, while a client stays unready with Count 1 until
    // the server peer sends keys.
    if (ZNet.instance.IsServer()) Read(zones);
    return received;
  }

  [HarmonyPostfix]
  private static void AfterKeys(ZoneSystem __instance, long sender) {
    // Keys are accepted only when the sender matches the server peer's uid.
    if (ZNet.instance.GetServerPeer()?.m_uid == sender) Read(__instance);
  }
}
