/*
 * Bridges to the optional GooCosmetics plugin. GooOutfit reads an item's illusion string from its
 * custom data and copies it into a ZDO string whose key is hashed from the plugin id and a slot
 * name. GooWardrobe binds by reflection to Goo's window, classification, icon and name methods,
 * and patches two Goo methods. While a companion's item is edited through a CompanionTradeView,
 * Goo then treats it as owned and saves changes through the companion. Open, Showing, CoversTrade
 * and End share one static edit session (view and item). Bind must succeed before Available, Icon
 * or Name report Goo data.
 */
using System.Runtime.InteropServices;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;
using Splatform;

namespace Ellavex.SagaCompanions
{
    // Cosmetic compatibility with the optional GooCosmetics mod: an item's
    // illusion data is projected into per-slot ZDO strings.

    internal static class GooOutfit
    {
        /// <summary>
        /// Plugin GUID looked up in the BepInEx chainloader by Bind.
        /// </summary>
        internal const string Id = "gnls.GooCosmetics";
        internal static readonly int Wearer = "gnls.GooCosmetics.wearer".GetStableHashCode();
        /// <summary>
        /// Custom-data key on an item that holds its illusion string.
        /// </summary>
        internal const string Illusion = "gnls.GooCosmetics.illusion.v1";
        internal static readonly int Right = Slot("Right");
        internal static readonly int Left = Slot("Left");
        internal static readonly int RightBack = Slot("RightBack");
        internal static readonly int LeftBack = Slot("LeftBack");
        internal static readonly int Chest = Slot("Chest");
        internal static readonly int Legs = Slot("Legs");
        internal static readonly int Helmet = Slot("Helmet");
        internal static readonly int Cape = Slot("Cape");

        /// <summary>
        /// Example: Slot("Chest") hashes "gnls.GooCosmetics.slot.Chest".
        /// </summary>
        internal static int Slot(string name) => $"{Id}.slot.{name}".GetStableHashCode();
        /// <summary>
        /// Never returns null: a null item, missing custom data, a missing key or a null stored
        /// value all yield an empty string.
        /// </summary>
        internal static string Value(ItemDrop.ItemData? item, string key)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(key, out string value)
                ? value ?? "" : "";
        }

        /// <summary>
        /// Illusions longer than 2100 characters are written as empty. The ZDO is set only when the
        /// stored string differs, and the result tells whether the slot now carries an illusion.
        /// </summary>
        internal static bool Project(ZDO data, int slot, ItemDrop.ItemData? item)
        {
            string raw = Value(item, Illusion);
            if (raw.Length > 2100) raw = "";
            if (data.GetString(slot) != raw) data.Set(slot, raw);
            return raw.Length > 0;
        }
    }

    // Opens GooCosmetics' illusion window for a companion's item; Goo then
    // names, classifies and shows the selected item itself.
    internal static class GooWardrobe
    {
        /// <summary>
        /// These stay null until Bind succeeds. Open is assigned last, so a non-null open means
        /// every other delegate is set; the members below rely on that when they use the
        /// null-forgiving operator.
        /// </summary>
        private static System.Action<ItemDrop.ItemData>? open;
        private static System.Action? close;
        private static System.Func<ItemDrop.ItemData?>? target;
        private static System.Func<ItemDrop.ItemData, bool>? eligible;
        private static System.Func<string?>? problem;
        private static System.Func<ItemDrop.ItemData, Sprite?>? icon;
        private static System.Func<ItemDrop.ItemData?, string?>? name;
        /// <summary>
        /// The single edit session: the trade view that opened it and the item being edited. End
        /// clears both.
        /// </summary>
        private static CompanionTradeView? view;
        private static ItemDrop.ItemData? editing;
        /// <summary>
        /// True only while Goo's Open call runs, so OwnsSelected can grant ownership before the
        /// window's target points at the item.
        /// </summary>
        private static bool opening;
        /// <summary>
        /// Snapshot of the edited item's illusion and both name keys, taken by Remember and
        /// compared by SaveChange to detect a real change.
        /// </summary>
        private static string raw = "", currentName = "", legacyName = "";

        /// <summary>
        /// Does nothing unless the plugin is loaded, has a live instance, and its General/Enabled
        /// config entry exists and is true.
        /// </summary>
        internal static void Bind()
        {
            if (!Chainloader.PluginInfos.TryGetValue(GooOutfit.Id, out var info) || !info.Instance
                || !info.Instance.Config.TryGetEntry("General", "Enabled", out ConfigEntry<bool>? enabled)
                || !enabled!.Value) return;
            var a = new Access { assembly = info.Instance!.GetType().Assembly };
            var harmony = new Harmony("com.ellavex.sagacompanions.goowardrobe");
            // Patches go in before the delegates are built. If any lookup or patch throws, the
            // catch undoes the patches, and open stays null because it is assigned last.
            try
            {
                var openMethod = Method("IllusionWindow", "Open", a, typeof(ItemDrop.ItemData));
                var closeMethod = Method("IllusionWindow", "Close", a);
                var targetMethod = Method("IllusionWindow", "get_Target", a);
                var eligibleMethod = Method("Classification", "Eligible", a, typeof(ItemDrop.ItemData));
                var problemMethod = Method("Features", "ApplicationProblem", a);
                var iconMethod = Method("ItemIcons", "Display", a, typeof(ItemDrop.ItemData));
                var nameMethod = Method("ItemNames", "Shown", a, typeof(ItemDrop.ItemData));
                var owns = Method("Illusions", "Owns", a, typeof(ItemDrop.ItemData));
                var saved = Method("Illusions", "NotifyChanged", a, typeof(bool));
                harmony.Patch(owns, postfix: new HarmonyMethod(typeof(GooWardrobe), nameof(OwnsSelected)));
                harmony.Patch(saved, prefix: new HarmonyMethod(typeof(GooWardrobe), nameof(SaveChange)));
                var openDelegate = (System.Action<ItemDrop.ItemData>)openMethod.CreateDelegate(typeof(System.Action<ItemDrop.ItemData>));
                close = (System.Action)closeMethod.CreateDelegate(typeof(System.Action));
                target = (System.Func<ItemDrop.ItemData?>)targetMethod.CreateDelegate(typeof(System.Func<ItemDrop.ItemData?>));
                eligible = (System.Func<ItemDrop.ItemData, bool>)eligibleMethod.CreateDelegate(typeof(System.Func<ItemDrop.ItemData, bool>));
                problem = (System.Func<string?>)problemMethod.CreateDelegate(typeof(System.Func<string?>));
                icon = (System.Func<ItemDrop.ItemData, Sprite?>)iconMethod.CreateDelegate(typeof(System.Func<ItemDrop.ItemData, Sprite?>));
                name = (System.Func<ItemDrop.ItemData?, string?>)nameMethod.CreateDelegate(typeof(System.Func<ItemDrop.ItemData?, string?>));
                open = openDelegate;
                Plugin.LogInfo("GooCosmetics companion wardrobe enabled.");
            }
            catch (System.Exception e)
            {
                harmony.UnpatchSelf();
                Plugin.Warn($"GooCosmetics companion wardrobe unavailable: {e.Message}");
            }
        }
        /// <summary>
        /// Without a binding, or for a null item, this falls back to the item's own icon, which is
        /// null when the item is null.
        /// </summary>
        internal static Sprite? Icon(ItemDrop.ItemData? item)
            => item is not null && open is not null ? icon!(item) : item?.GetIcon();
        internal static string? Name(ItemDrop.ItemData? item) => open is null ? null : name!(item);
        /// <summary>
        /// Requires a binding, an item, no application problem reported by Goo, and Goo judging the
        /// item eligible.
        /// </summary>
        internal static bool Available(ItemDrop.ItemData? item)
            => open is not null && item is not null && problem!() is null && eligible!(item);
        /// <summary>
        /// Uses Unity's object truth test, so a destroyed view counts as not authorized.
        /// </summary>
        private static bool Authorized => view && view!.AllowsCosmeticEdit(editing);
        /// <summary>
        /// Postfix on Goo's ownership check that can only turn false into true. It applies to the
        /// exact edited item (Harmony passes the first argument as __0), while opening or while the
        /// window targets it, and while authorized.
        /// </summary>
        private static void OwnsSelected(ItemDrop.ItemData __0, ref bool __result)
        {
            if (!__result && editing is not null && ReferenceEquals(editing, __0)
                && (opening || ReferenceEquals(target!(), editing)) && Authorized) __result = true;
        }
        /// <summary>
        /// Must run whenever the session starts or a change is saved, so SaveChange compares
        /// against the latest known values.
        /// </summary>
        private static void Remember()
        {
            raw = GooOutfit.Value(editing, GooOutfit.Illusion);
            currentName = GooOutfit.Value(editing, "gnls.GooCosmetics.name.v2");
            legacyName = GooOutfit.Value(editing, "gnls.GooCosmetics.name.v1");
        }
        // A changed illusion or name on the edited item is saved through the
        // companion instead of Goo's own handling.
        private static bool SaveChange()
        {
            // Edits of other items, a window that moved elsewhere, or lapsed authority return
            // true, so Goo's own handling runs.
            if (editing is null || !ReferenceEquals(target!(), editing) || !Authorized) return true;
            // If none of the three values changed, Goo's handling also runs unaltered.
            if (raw == GooOutfit.Value(editing, GooOutfit.Illusion)
                && currentName == GooOutfit.Value(editing, "gnls.GooCosmetics.name.v2")
                && legacyName == GooOutfit.Value(editing, "gnls.GooCosmetics.name.v1")) return true;
            // The snapshot is refreshed before saving, so a repeated notify with the same data
            // passes through to Goo.
            Remember();
            view!.Npc.SaveGooItem(editing);
            view.InvalidateCosmeticSlots();
            // Returning false from the prefix skips Goo's original method.
            return false;
        }
        internal static bool Open(CompanionTradeView owner, ItemDrop.ItemData? item)
        {
            // End(owner) closes only a session this owner started. The new state is set before Goo
            // is called so the ownership patch sees it.
            if (!Available(item) || !owner.AllowsCosmeticEdit(item)) return false;
            End(owner);
            view = owner;
            editing = item;
            Remember();
            opening = true;
            // An exception from Goo is logged rather than thrown, and opening is reset in every
            // case. The result then depends on whether the window actually targets the item.
            try { open!(item!); }
            catch (System.Exception e) { Plugin.Warn($"Opening companion wardrobe: {e.Message}"); }
            finally { opening = false; }
            return Showing(owner);
        }
        /// <summary>
        /// Also ends the session when the window has moved to another item or authority lapsed, so
        /// polling this keeps the state current.
        /// </summary>
        internal static bool Showing(CompanionTradeView owner)
        {
            if (editing is null || view != owner) return false;
            if (ReferenceEquals(target!(), editing) && Authorized) return true;
            End(owner);
            return false;
        }
        // Goo's window may stay open after authority lapses; it still covers
        // the trade panel then.
        internal static bool CoversTrade(CompanionTradeView owner)
            => Showing(owner) || (open is not null && target!() is not null);
        /// <summary>
        /// Goo's window is closed only if it still shows the edited item, so a window opened for
        /// something else stays open.
        /// </summary>
        internal static void End(CompanionTradeView owner)
        {
            if (editing is null || view != owner) return;
            bool wasVisible = ReferenceEquals(target!(), editing);
            editing = null;
            view = null;
            if (wasVisible) close!();
        }
        [StructLayout(LayoutKind.Auto)] private struct Access { public System.Reflection.Assembly assembly; }
        /// <summary>
        /// GetType is asked to throw on a missing type, and a missing method becomes
        /// MissingMethodException. Both reach Bind's catch.
        /// </summary>
        private static System.Reflection.MethodInfo Method(string type, string method, Access a, params System.Type[] parameters)
            => AccessTools.Method(a.assembly.GetType("GooCosmetics." + type, true), method, parameters) ?? throw new System.MissingMethodException(type, method);
    }
}
