/*
 * Builds one hidden item template by cloning the BarleyFlour prefab with its own item and shared
 * data, then renames, relabels and reweights it. The template is added to both ZNetScene and
 * ObjectDB, and its two localisation words are registered on setup and on every language change.
 * Drop spawns a persistent world item of that prefab carrying the contract token, weapon manifest
 * and claimant id taken from a companion's ZDO. Matches checks an item against all three values.
 * The pickup patch lets only the claimant pick the item up. Make has to have produced the template
 * before Drop runs, because Drop reads its ZNetView type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    // A sealed weapon pack, cloned from a plain sack item. Only the player named on it
    // can pick it up.
    internal static class QuestParcel
    {
        internal const string Name = "Ellavex_CompanionWeaponPack";
        private const string Owner = "zvc_packClaimant";
        private const string Contract = "zvc_packContract";
        private const string Contents = "zvc_packManifest";

        /// <summary>
        /// Delegate to Localization.AddWord, reached through AccessTools.
        /// </summary>
        private static readonly Action<Localization, string, string> Word =
            AccessTools.MethodDelegate<Action<Localization, string, string>>(AccessTools.Method(typeof(Localization), "AddWord"));
        /// <summary>
        /// Object.MemberwiseClone through reflection gives a shallow copy of SharedData, so edits
        /// do not touch the source item's shared data.
        /// </summary>
        private static readonly MethodInfo CloneShared = AccessTools.Method(typeof(object), "MemberwiseClone");

        /// <summary>
        /// Created once per process and kept under a DontDestroyOnLoad root across scene loads.
        /// </summary>
        private static GameObject template;

        private static GameObject Make(GameObject sack)
        {
            // Returns the existing template if there is one, or null when there is no template and
            // no sack to clone.
            if (template || !sack)
                return template;
            var root = new GameObject("Viking quest item template");
            // The root is inactive before the clone is made, so the template stays inactive in the
            // hierarchy even after SetActive(true) and never runs as a live object.
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            template = UnityEngine.Object.Instantiate(sack, root.transform, false);
            template.name = Name;
            var drop = template.GetComponent<ItemDrop>();
            drop.m_autoPickup = false;
            // Item data and shared data are both copied before any change, so the flour prefab
            // keeps its own values.
            var data = drop.m_itemData = drop.m_itemData.Clone();
            data.m_shared = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(data.m_shared, null);
            data.m_shared.m_name = "$zvc_weaponpack";
            data.m_shared.m_description = "$zvc_weaponpack_desc";
            data.m_shared.m_maxStackSize = 1;
            data.m_shared.m_weight = 2f;
            data.m_shared.m_value = 0;
            data.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // Pointing the drop prefab at the template makes spawned items report Name, which
            // Matches and the pickup patch check.
            data.m_dropPrefab = template;
            template.SetActive(true);
            return template;
        }

        internal static void Register(ZNetScene scene)
        {
            // Adds the template to the scene's prefabs only once, and only when the flour prefab
            // exists.
            if (Make(scene.m_prefabs.FirstOrDefault(p => p && p.name == "BarleyFlour")) && !scene.m_prefabs.Contains(template))
                scene.m_prefabs.Add(template);
        }

        private static void WordsForPack(Localization loc, string language)
        {
            string Text(string fr, string en) => Words.Translate(Words.Language(language), fr, en);

            Word(loc, "zvc_weaponpack", Text("Paquetage d’armes scellé", "Sealed weapon pack"));
            Word(loc, "zvc_weaponpack_desc", Text("Rapporte ces armes au compagnon qui te les a confiées.",
                "Return these weapons to the companion who sent you."));
        }

        /// <summary>
        /// An empty token or manifest never matches; the owner is compared as an invariant-culture
        /// decimal string, the same form Drop writes.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData item, string token, long owner, string manifest) =>
            item != null && item.m_dropPrefab && item.m_dropPrefab.name == Name
            && token.Length > 0 && manifest.Length > 0
            && item.m_customData.TryGetValue(Contract, out var contract) && contract == token
            && item.m_customData.TryGetValue(Owner, out var claimant) && claimant == owner.ToString(CultureInfo.InvariantCulture)
            && item.m_customData.TryGetValue(Contents, out var contents) && contents == manifest;

        internal static bool Drop(Vector3 point, ZDO npc)
        {
            // Missing contract or weapon data on the companion's ZDO means nothing is spawned and
            // false is returned.
            var contract = npc.GetString("zvc_contract43", "");
            var weapons = npc.GetString("zvc_lostWeapons43", "");
            var item = Gear.NewItem(Name, 1);
            if (item == null || contract.Length == 0 || weapons.Length == 0)
                return false;
            item.m_customData[Contract] = contract;
            item.m_customData[Contents] = weapons;
            // An unset quest player is written as "0".
            item.m_customData[Owner] = npc.GetLong("zvc_questPlayer43", 0L).ToString(CultureInfo.InvariantCulture);

            // Spawned 0.3 m above the point, with the prefab hash taken from Name so it resolves
            // to the registered template.
            var zdo = ZDOMan.instance.CreateNewZDO(point + Vector3.up * 0.3f, Name.GetStableHashCode());
            zdo.SetPrefab(Name.GetStableHashCode());
            // Persistent so the pack is saved with the world until it is picked up.
            zdo.Persistent = true;
            zdo.SetType(template.GetComponent<ZNetView>().m_type);
            zdo.SetRotation(Quaternion.identity);
            ItemDrop.SaveToZDO(item, zdo, -1);
            // Pushes the new ZDO to peers right away instead of waiting for the normal sync.
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            return true;
        }

        [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
        private static class ItemRegistry
        {
            private static void Prefix(ObjectDB __instance)
            {
                // Returns early when there is no template or it is already listed, so repeated
                // UpdateRegisters calls add it at most once.
                if (!Make(__instance.m_items.FirstOrDefault(p => p && p.name == "BarleyFlour")) || __instance.m_items.Contains(template))
                    return;
                // The list is replaced with a copy that includes the template before the original
                // method builds its registers from it.
                __instance.m_items = new List<GameObject>(__instance.m_items) { template };
                var loc = Localization.instance;
                if (loc != null)
                    WordsForPack(loc, loc.GetSelectedLanguage());
            }
        }

        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private static class Language
        {
            /// <summary>
            /// The first argument of SetupLanguage is the language name, passed on so the words
            /// follow language changes.
            /// </summary>
            private static void Postfix(Localization __instance, string __0) => WordsForPack(__instance, __0);
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class ClaimantPickup
        {
            private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
            {
                // Anything that is not this pack, or a missing template, falls through to the
                // normal pickup.
                if (!go || !go.TryGetComponent<ItemDrop>(out var drop) || drop.m_itemData.m_dropPrefab != template || !template)
                    return true;
                // Load reads the item's custom data from its ZDO, so the claimant check sees the
                // saved owner.
                drop.Load();
                if (__instance is Player player && drop.m_itemData.m_customData.TryGetValue(Owner, out var claimant)
                    && claimant == player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
                    return true;
                // Returning false skips the original Pickup, and __result reports that nothing was
                // picked up.
                __result = false;
                return false;
            }
        }
    }
}
