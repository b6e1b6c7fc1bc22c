/*
 * Harmony patches on the barber station let its alternate use open a companion styling dialogue
 * and add a hint about it to the hover text. The hair and beard lists come from the item database
 * and are rebuilt only when that database instance changes. Both patches are gated by reach
 * checks. The player must be alive, not teleporting and within the station's use distance. A
 * companion must also follow that player, not be a spirit, be able to talk, and stand within 6
 * units of the attach point.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    /// <summary>
    ///     The barber's station. Its alternate use opens a dialogue to style a following
    ///     companion that stands close to the station.
    /// </summary>
    internal static class BarberShop
    {
        /// <summary>
        /// Holds the database the cached lists were built from, so Load can tell when a new
        /// instance replaces it.
        /// </summary>
        private static ObjectDB catalogue;

        /// <summary>
        ///     The shop's hair styles.
        /// </summary>
        internal static string[] Hair;

        /// <summary>
        ///     The shop's beards.
        /// </summary>
        internal static string[] Beards;

        private static string[] Styles(string prefix)
        {
            // Drops names containing an underscore and the prefix plus "None" entry, then sorts by
            // localized display name, case-insensitively. The empty string is put first to stand
            // for no style.
            return ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, prefix)
                .Where(i => !i.name.Contains("_") && i.name != prefix + "None")
                .OrderBy(i => Localization.instance.Localize(i.m_itemData.m_shared.m_name),
                    StringComparer.CurrentCultureIgnoreCase)
                .Select(i => i.name)
                .Prepend("")
                .ToArray();
        }

        internal static void Load()
        {
            if (catalogue == ObjectDB.instance && Hair != null)
            {
                return;
            }

            Hair = Styles("Hair");
            Beards = Styles("Beard");
            catalogue = ObjectDB.instance;
        }

        internal static bool Allows(string hair, string beard)
        {
            Load();
            // An empty hair or beard passes, because Styles always puts "" in both lists.
            return Array.IndexOf(Hair, hair) >= 0 && Array.IndexOf(Beards, beard) >= 0;
        }

        internal static bool WithinReach(Barber station, Player p)
        {
            // Compares squared distances to avoid a square root, with a strict less-than against
            // the use distance.
            return station && station.m_attachPoint && p && !p.IsDead() && !p.IsTeleporting() &&
                   (station.m_attachPoint.position - p.transform.position).sqrMagnitude <
                   station.m_useDistance * station.m_useDistance;
        }

        internal static bool Eligible(Barber station, Player p, Companion c)
        {
            // 36 is 6 squared, so a companion exactly 6 units from the attach point still
            // qualifies.
            return WithinReach(station, p) && c && c.Following && !c.Spirit && c.LeaderId == p.GetPlayerID() &&
                   c.CanTalk(p) &&
                   (c.transform.position - station.m_attachPoint.position).sqrMagnitude <= 36f;
        }

        [HarmonyPatch(typeof(Barber), nameof(Barber.Interact))]
        private static class Use
        {
            private static bool Prefix(Barber __instance, Humanoid human, bool hold, bool alt, ref bool __result)
            {
                // A plain use keeps the vanilla behaviour. Only the alt key opens the companion dialogue.
                if (!alt || hold || human != Player.m_localPlayer || !WithinReach(__instance, Player.m_localPlayer))
                {
                    return true;
                }

                __result = Dialogue.OpenBarber(__instance, Player.m_localPlayer);
                // Skips the original Interact only when the dialogue opened. If opening failed,
                // the vanilla Interact runs and sets the result itself.
                return !__result;
            }
        }

        [HarmonyPatch(typeof(Barber), nameof(Barber.GetHoverText))]
        private static class Hint
        {
            private static void Postfix(Barber __instance, ref string __result)
            {
                Player p = Player.m_localPlayer;
                if (string.IsNullOrEmpty(__result) || !WithinReach(__instance, p))
                {
                    return;
                }

                foreach (Companion c in Companion.All)
                {
                    if (!Eligible(__instance, p, c))
                    {
                        continue;
                    }

                    string key = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                        ? "$KEY_AltKeys"
                        : "$KEY_AltPlace";
                    __result += Localization.instance.Localize("\n[<color=yellow><b>" + key + " + " + "$KEY_Use" +
                                                               "</b></color>] " + Plugin.Text("Coiffer un compagnon", "Style a companion"));
                    // One hint line is added no matter how many companions qualify.
                    return;
                }
            }
        }
    }
}
