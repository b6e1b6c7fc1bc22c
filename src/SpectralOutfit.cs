/*
 * Gives a companion in spirit form a ghostly look. Remember copies the equipment visual values
 * from its ZDO into echo keys, and a transpiler sends every ZDO.GetInt(int, int) call in
 * VisEquipment.UpdateEquipmentVisuals through VisualInt, which serves those echoes while the
 * spirit flag is set. Each instance looks after one companion's renderers: Apply swaps their
 * materials for recoloured copies built on the FallenWarrior body material and keeps the
 * originals, and Dispose puts the originals back and destroys every copy it created or adopted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal sealed class SpectralOutfit
{
    internal const string Saved = "zvc_deathLook50";
    /// <summary>
    /// Maps each equipment visual ZDO key to the hash of its echo key; the static constructor fills
    /// it once.
    /// </summary>
    private static readonly Dictionary<int, int> slots = new();
    private static readonly int CompanionPrefabHash = "Ellavex_SagaCompanion".GetStableHashCode();

    static SpectralOutfit()
    {
        foreach (int key in new[]
                 {
                     ZDOVars.s_leftItem, ZDOVars.s_rightItem, ZDOVars.s_chestItem,
                     ZDOVars.s_legItem, ZDOVars.s_helmetItem, ZDOVars.s_shoulderItem,
                     ZDOVars.s_utilityItem, ZDOVars.s_trinketItem, ZDOVars.s_leftBackItem,
                     ZDOVars.s_rightBackItem, ZDOVars.s_shoulderItemVariant,
                     ZDOVars.s_leftItemVariant, ZDOVars.s_leftBackItemVariant,
                     ZDOVars.s_rightItemQuality, ZDOVars.s_rightBackItemQuality,
                     ZDOVars.s_shoulderItemQuality, ZDOVars.s_leftItemQuality,
                     ZDOVars.s_leftBackItemQuality
                 })
        {
            slots.Add(key, ("zvc_echo50_" + key.ToString(CultureInfo.InvariantCulture))
                .GetStableHashCode());
        }
    }

    internal static void Remember(ZDO z)
    {
        foreach (KeyValuePair<int, int> pair in slots)
        {
            // Unset slots are copied as 0; Saved is written after the copy, and VisualInt reads
            // echoes only while it is true.
            z.Set(pair.Value, z.GetInt(pair.Key), false);
        }
        z.Set(Saved, true);
    }

    /// <summary>
    /// After the snapshot, any echo slot still at 0 is filled from the bound kit by item type, so
    /// the spirit can appear equipped even when the ZDO recorded nothing. Shields go to the left
    /// slot, and one-handed weapons, two-handed weapons and bows to the right; other types are
    /// skipped, and the first matching item takes a slot.
    /// </summary>
    internal static void RememberLegacy(Companion c)
    {
        Remember(c.Data);
        foreach (ItemDrop.ItemData item in c.BoundKit.GetAllItems())
        {
            int equip = item.m_shared.m_itemType switch
            {
                ItemDrop.ItemData.ItemType.Helmet => ZDOVars.s_helmetItem,
                ItemDrop.ItemData.ItemType.Chest => ZDOVars.s_chestItem,
                ItemDrop.ItemData.ItemType.Legs => ZDOVars.s_legItem,
                ItemDrop.ItemData.ItemType.Shoulder => ZDOVars.s_shoulderItem,
                ItemDrop.ItemData.ItemType.Shield => ZDOVars.s_leftItem,
                ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow
                    or ItemDrop.ItemData.ItemType.TwoHandedWeapon => ZDOVars.s_rightItem,
                _ => 0
            };
            if (equip != 0 && item.m_dropPrefab
                && c.Data.GetInt(slots[equip], 0) == 0)
            {
                c.Data.Set(slots[equip], item.m_dropPrefab.name.GetStableHashCode());
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    private static class EchoEquipment
    {
        /// <summary>
        /// Each call to ZDO.GetInt(int, int) becomes a static call to VisualInt; the stack already
        /// holds the ZDO, the key and the fallback in the order VisualInt expects.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo read = AccessTools.Method(typeof(ZDO), nameof(ZDO.GetInt), new[] { typeof(int), typeof(int) });
            MethodInfo echo = AccessTools.Method(typeof(SpectralOutfit), nameof(VisualInt));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(read))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = echo;
                }
                yield return instruction;
            }
        }
    }

    // The normal dropped object still loads the wearer's clean sheet.  Only
    // actual rendering uses the echoed look while the companion is a spirit.
    internal static int VisualInt(ZDO z, int key, int fallback) =>
        z.GetPrefab() == CompanionPrefabHash && z.GetBool("zsf_spirit")
        && z.GetBool(Saved) && slots.TryGetValue(key, out int echo)
            ? z.GetInt(echo, 0) : z.GetInt(key, fallback);

    /// <summary>
    /// originals keeps each swapped renderer's own material array for Dispose, coatings reuses one
    /// copy per source material, and ownedMaterials is every copy this instance must recolour and
    /// destroy.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> originals = new();
    private readonly Dictionary<Material, Material> coatings = new();
    private readonly HashSet<Material> ownedMaterials = new();
    private readonly List<Material> wornMaterials = new();
    private readonly List<Renderer> meshes = new();
    private Material northern;
    private SpiritColor? appliedColor;
    private float next;
    private static readonly int SpiritTint = Shader.PropertyToID("_TintColor");
    private static readonly int BaseTint = Shader.PropertyToID("_Color");
    private const string SpectralName = "VikingCompanions spectral ";

    /// <summary>
    /// If the template's _TintColor has a largest component of 2.4, the linear tint is scaled by
    /// 2.4; anything below 1 scales by 1 and anything above 5 by 5, and the template's alpha is
    /// kept. Materials that have only _Color get the plain tint at 0.55 alpha.
    /// </summary>
    private void Recolor(Material copy, SpiritColor choice)
    {
        Color tint = SpiritPalette.Tint(choice);
        if (copy.HasProperty(SpiritTint))
        {
            Color baseTint = northern && northern.HasProperty(SpiritTint)
                ? northern.GetColor(SpiritTint) : Color.white;
            Color colour = tint.linear
                * Mathf.Clamp(baseTint.maxColorComponent, 1f, 5f);
            colour.a = baseTint.a;
            copy.SetColor(SpiritTint, colour);
        }
        else if (copy.HasProperty(BaseTint))
        {
            tint.a = .55f;
            copy.SetColor(BaseTint, tint);
        }
    }

    /// <summary>
    /// Materials on the renderer that carry the spectral name prefix but are not owned yet are
    /// adopted, recoloured and left to Dispose for cleanup.
    /// </summary>
    private void TrackWornCopies(Renderer mesh, SpiritColor choice)
    {
        mesh.GetSharedMaterials(wornMaterials);
        foreach (Material material in wornMaterials)
        {
            if (material && !ownedMaterials.Contains(material)
                && material.name.StartsWith(SpectralName, StringComparison.Ordinal))
            {
                ownedMaterials.Add(material);
                Recolor(material, choice);
            }
        }
    }

    internal void Apply(Companion actor)
    {
        SpiritColor choice = SpiritPalette.Resolve(Plugin.GhostColor.Value,
            actor.SoulId, actor.Data.m_uid.GetHashCode());
        // Runs again at most every 1.1 s, but a change of colour choice is applied at once.
        if ((Time.unscaledTime < next && appliedColor == choice)
            || !ZNetScene.instance)
        {
            return;
        }
        next = Time.unscaledTime + 1.1f;
        // The FallenWarrior template is looked up on each pass until found; copies made before
        // then start from the wearer's own material.
        if (!northern)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("FallenWarrior");
            SkinnedMeshRenderer body = prefab
                ? prefab.GetComponent<VisEquipment>()?.m_bodyModel : null;
            if (!body && prefab)
            {
                body = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            }
            if (body)
            {
                // Copied sheets receive northern Valheim normals and shading.
                northern = body.sharedMaterial;
            }
        }
        // A colour change recolours every owned copy in place rather than rebuilding it.
        if (appliedColor != choice)
        {
            foreach (Material material in ownedMaterials)
            {
                if (material)
                {
                    Recolor(material, choice);
                }
            }
            appliedColor = choice;
        }
        // Renderers already in originals are not copied twice; renderers that appear later are
        // swapped on the next pass.
        actor.GetComponentsInChildren(true, meshes);
        foreach (Renderer mesh in meshes)
        {
            // A particle system is also a Renderer but not a mesh.
            if (!(mesh is SkinnedMeshRenderer || mesh is MeshRenderer))
            {
                continue;
            }
            if (originals.ContainsKey(mesh))
            {
                TrackWornCopies(mesh, choice);
                continue;
            }
            Material[] source = mesh.sharedMaterials;
            Material[] copy = (Material[])source.Clone();
            for (int i = 0; i < source.Length; i++)
            {
                Material original = source[i];
                if (!original)
                {
                    continue;
                }
                // One copy per source material is shared by every renderer that uses that
                // material.
                if (!coatings.TryGetValue(original, out Material copied))
                {
                    // Copy the northern warrior sheet, not the wearer's own.
                    copied = new Material(northern ? northern : original)
                        {name = SpectralName + original.name};
                    foreach (string slot in new[] {"_MainTex", "_ChestTex", "_LegsTex", "_SkinTex",
                                                   "_ChestBumpMap", "_LegsBumpMap", "_SkinBumpMap"})
                    {
                        // Compositor skin/cloth layers are separate texture
                        // slots, not ordinary _MainTex.
                        if (copied.HasProperty(slot) && original.HasProperty(slot))
                        {
                            Texture texture = original.GetTexture(slot);
                            // Only slots present on both the template and the source are copied,
                            // and a null texture leaves the template's own texture in place.
                            if (texture is not null)
                            {
                                copied.SetTexture(slot, texture);
                            }
                        }
                    }
                    Recolor(copied, choice);
                    coatings.Add(original, copied);
                    ownedMaterials.Add(copied);
                }
                copy[i] = copied;
            }
            originals.Add(mesh, source);
            mesh.sharedMaterials = copy;
        }
    }

    /// <summary>
    /// Renderers that were destroyed are skipped. Live ones first adopt any late copies, so those
    /// are destroyed too, and then get their original arrays back before every owned copy is
    /// destroyed.
    /// </summary>
    internal void Dispose()
    {
        foreach (var pair in originals)
        {
            if (pair.Key)
            {
                TrackWornCopies(pair.Key, appliedColor ?? default);
                // Shared clothing materials must never remain in a destroyed
                // prefab's renderer slots.
                pair.Key.sharedMaterials = pair.Value;
            }
        }
        foreach (Material material in ownedMaterials)
        {
            if (material)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        originals.Clear();
        coatings.Clear();
        ownedMaterials.Clear();
    }
}
