/*
 * Harmony patches keep companion overhead displays readable. After EnemyHud.ShowHud, a companion
 * in dialogue or with a mark or commission has its hover timer reset, and a HUD created by that
 * call gets CompanionMeters bound to its Health element. After Chat.UpdateNpcTexts, a carry or
 * supply caption is moved so it does not cover those meters.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Ellavex.SagaCompanions
{
    // A companion that is being talked to or has a mark or commission to show keeps
    // its hover HUD visible. Newly created companion HUDs get the companion meters.
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class CompanionHud
    {
        /// <summary>
        /// Reflected fields of EnemyHud's private HudData entries, read and written on the entry
        /// taken from m_huds.
        /// </summary>
        private static readonly FieldInfo Gui = AccessTools.Field(
            AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");
        private static readonly FieldInfo Hover = AccessTools.Field(
            AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_hoverTimer");

        private static void Prefix(Character c,
            IDictionary ___m_huds, out bool __state)
        {
            // True only when the companion had no HUD before ShowHud, so meters are added once, to
            // the HUD that call creates.
            __state = c is Companion && !___m_huds.Contains(c);
        }

        private static void Postfix(Character c,
            IDictionary ___m_huds, bool __state)
        {
            if (!(c is Companion companion)) return;
            bool resolving = Dialogue.TalkingTo(companion) ||
                             Dialogue.PlacingAlerts(companion) ||
                             companion.ShowSupplyMark ||
                             companion.VisibleCarryMark || companion.HasCommission;
            if (!__state && !resolving) return;
            var data = ___m_huds[companion];
            if (data == null) return;
            // Zeroing the hover timer on each call keeps it from running out while the companion
            // has something to show.
            if (resolving) Hover.SetValue(data, 0f);
            if (__state)
            {
                var gui = (GameObject)Gui.GetValue(data);
                gui.AddComponent<CompanionMeters>().Bind(companion,
                    (RectTransform)gui.transform.Find("Health"));
            }
        }
    }

    // Lifts a companion's chat caption clear of its overhead meters when the two
    // would overlap on screen.
    [HarmonyPatch(typeof(Chat), "UpdateNpcTexts")]
    internal static class CarryCaptionPlacement
    {
        private static void Postfix(List<Chat.NpcText> ___m_npcTexts)
        {
            foreach (Chat.NpcText item in ___m_npcTexts)
            {
                // Only captions of a companion with a visible carry or supply mark and known meter
                // bounds on screen are considered.
                if (!item.m_go || !item.m_go.TryGetComponent(out Companion companion))
                    continue;
                if (!companion.VisibleCarryMark && !companion.ShowSupplyMark)
                    continue;
                if (!companion.OverheadMeters ||
                    !companion.OverheadMeters.TryScreenBounds(out Rect limit))
                    continue;
                var label = item.m_textField;
                if (!label || !label.isActiveAndEnabled) continue;
                Bounds b = label.bounds;
                if (b.size.y <= 0f) continue;
                var canvas = label.canvas.rootCanvas;
                Camera camera = canvas.renderMode ==
                    RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                Vector2 Pixel(Vector3 local) => RectTransformUtility
                    .WorldToScreenPoint(camera,
                        label.rectTransform.TransformPoint(local));
                // Caption corners in screen pixels; a caption not overlapping the meters
                // horizontally is left alone.
                Vector2 low = Pixel(b.min), high = Pixel(b.max);
                if (high.x < limit.xMin || low.x > limit.xMax) continue;
                float gap = Mathf.Max(4f, Screen.height / 160f);
                // limit's y is flipped against Screen.height, so this lifts the caption's bottom a
                // gap above the meters' top. With height 1080, gap 6.75, limit.yMin 300 and low.y
                // 760, dy is 26.75.
                float dy = Screen.height - limit.yMin + gap - low.y;
                if (dy <= 0f) continue;
                // If lifting would push the caption past the top margin, it is moved instead so
                // its top sits a gap below the meters.
                if (high.y + dy > Screen.height - gap)
                    dy = Screen.height - limit.yMax - gap - high.y;
                item.m_gui.transform.position += Vector3.up * dy;
            }
        }
    }
}
