/*
 * Turns the start platform by the spawn stones into a shrine. A hover patch swaps the hovered
 * object for a StartStone on that platform, and its hover text and Interact open the shrine
 * dialogue for the local player near the centre.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal sealed class StartStone : MonoBehaviour, Hoverable, Interactable
{
    // The start platform near the spawn stones becomes a shrine target.
    internal static StartStone OnSlab(GameObject hit)
    {
        if (!hit) return null;
        // Walks up from the hit object, and the first transform named StartPlatform decides the
        // result: with no stones, or stones more than 6 m away on XZ, it returns null without
        // searching higher.
        for (Transform t = hit.transform; t; t = t.parent)
        {
            if (!string.Equals(t.name, "StartPlatform", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(t.name, "StartPlatform(Clone)",
                    StringComparison.OrdinalIgnoreCase))
                continue;
            if (!Companion.Stones(out Vector3 stone) || Utils.DistanceXZ(t.position, stone) > 6f)
                return null;
            if (t.TryGetComponent(out StartStone existing)) return existing;
            // If the platform root already is an Interactable, a child carries
            // the shrine.  Reuse it on later hits.
            if (t.GetComponent<Interactable>() == null) return t.gameObject.AddComponent<StartStone>();
            Transform slot = t.Find("VikingCompanions shrine");
            if (!slot)
            {
                slot = new GameObject("VikingCompanions shrine").transform;
                slot.SetParent(t, false);
            }
            return slot.TryGetComponent(out StartStone added)
                ? added : slot.gameObject.AddComponent<StartStone>();
        }
        return null;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
    private static class RecognizeSlab
    {
        private static void Postfix(Player __instance, ref GameObject hover)
        {
            // Only the local player is affected, and only with regional recall prices on and near
            // the shrine centre; otherwise the game's own hover stays.
            if (!hover || __instance != Player.m_localPlayer
                || !RecallPrices.Regional || !SpiritShrine.NearCentre(__instance.transform.position)) return;
            if (StartStone.OnSlab(hover) is StartStone slab) hover = slab.gameObject;
        }
    }

    public string GetHoverName() => SpiritShrine.Title;
    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] "
            + Plugin.Text("Écouter les esprits", "Listen to the spirits"));
    }

    public bool Interact(Humanoid who, bool hold, bool alt)
    {
        // Held presses, other characters and use away from the centre are refused.
        if (hold || who != Player.m_localPlayer || !SpiritShrine.NearCentre(who.transform.position))
        {
            return false;
        }
        Dialogue.OpenShrine(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
