/*
 * Harmony patches and a small struct that adapt equipment code to companions. EquipItem's
 * inventory check is rewritten so companions may also wear items from their bound kit, under their
 * own rules. EquipBestWeapon is followed by restoring a kitted companion's base outfit. Chest
 * armor overlays are skipped on companions whose material lacks a chest texture. BiomePassage
 * debounces biome changes per leading player, and OffersTip gives a repeatable one-in-five roll.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
static class EquipBoundPiece
{
  static bool CanEquip(Inventory inventory, ItemDrop.ItemData item, Humanoid wearer)
  {
    // Non-companions get exactly the original ContainsItem check.
    if(wearer is not Companion actor)
      return inventory.ContainsItem(item);
    if(!actor.PermitsTorchEquip(item) || (!inventory.ContainsItem(item) && !actor.BoundKit.ContainsItem(item)))
      return false;
    Companion.PrepareWeapon(item);
    // Utility items also require AccessoryActive; every other item type passes here.
    return item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || actor.AccessoryActive(item);
  }

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    var contains = AccessTools.Method(typeof(Inventory), nameof(Inventory.ContainsItem), new[] { typeof(ItemDrop.ItemData) });
    var check = AccessTools.Method(typeof(EquipBoundPiece), nameof(CanEquip));
    // Each ContainsItem call is swapped for CanEquip. The inventory and item already on the stack
    // become its first two arguments, and Ldarg_0 adds the Humanoid. Labels are moved so that
    // jumps to the old call still land.
    foreach(var code in instructions)
      if(code.Calls(contains))
      {
        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0).MoveLabelsFrom(code);
        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, check);
      }
      else
        yield return code;
  }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipBestWeapon))]
static class RestoreNativeOutfit
{
  static void Postfix(Humanoid __instance)
  {
    if(__instance is Companion npc && npc.BoundKit.NrOfItems() > 0)
      npc.RestoreBaseEquipment();
  }
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetChestEquipped))]
static class CompanionChestOverlay
{
  static readonly int ChestTexture = Shader.PropertyToID("_ChestTex");

  /// <summary>
  /// Non-companions keep the original test that the material exists. Companions also need the
  /// _ChestTex property.
  /// </summary>
  static bool HasOverlay(Material material, VisEquipment visuals) =>
    material && (material.HasProperty(ChestTexture) || !visuals.TryGetComponent(out Companion _));

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    var material = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_armorMaterial));
    var exists = AccessTools.Method(typeof(Object), "op_Implicit");
    var check = AccessTools.Method(typeof(CompanionChestOverlay), nameof(HasOverlay));
    var found = false;
    foreach(var code in instructions)
    {
      if(found && code.Calls(exists))
      {
        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0).MoveLabelsFrom(code);
        yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, check);
      }
      else
        yield return code;
      // found holds only for the instruction right after a load of m_armorMaterial, so only the
      // existence test on that material is replaced.
      found = code.LoadsField(material);
    }
  }
}

struct BiomePassage
{
  long leader;
  Heightmap.Biome settled, candidate;
  float since;

  /// <summary>
  /// Reports a biome only once the player has stayed in a new one for 10 s. For example, when
  /// settled in biome A and entering B at 100 s, B is returned by the first call at or after 110 s,
  /// but stepping back into A at 105 s cancels it.
  /// </summary>
  internal Heightmap.Biome Observe(long player, Heightmap.Biome here, float now)
  {
    // No player or no biome resets all state.
    if(player == 0 || here == (Heightmap.Biome)0)
    {
      this = default;
      return (Heightmap.Biome)0;
    }
    // A new leader's first biome is taken as settled without being reported.
    if(leader != player)
    {
      leader = player;
      settled = candidate = here;
      since = now;
      return (Heightmap.Biome)0;
    }
    if(candidate != here)
    {
      candidate = here;
      since = now;
    }
    if(here == settled || now - since < 10f)
      return (Heightmap.Biome)0;
    settled = here;
    return here;
  }

  /// <summary>
  /// The seed combines the player id folded to 32 bits, the biome, and the 480 s time window, so
  /// equal inputs give the same answer. Next(5) == 0 holds for one of its five values.
  /// </summary>
  internal static bool OffersTip(long player, Heightmap.Biome here, long seconds) =>
    new System.Random(((int)(player ^ player >> 32) * 397 ^ (int)here) * 397 ^ (int)(seconds / 480L)).Next(5) == 0;
}
