/*
 * Builds and drives a companion's overhead HUD. Bind hangs stamina and eitr bars, a potion icon
 * row and two alert marks under the nameplate's health bar, and LateUpdate then refreshes them
 * every frame from the companion's state. Every piece is parented to the health RectTransform, so
 * the whole stack moves with it. The potion row anchors the alerts, which sit higher as more icon
 * rows appear, and Dialogue supplies each mark's scale and offset. Other code can hit-test the
 * marks, read the pointer relative to them, and ask for the whole element's screen rectangle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Ellavex.SagaCompanions;

/// Self-contained meter stack on the companion's nameplate. Bound to the
/// template's health RectTransform: health is template-native; stamina and Eitr
/// are mirrored bars parented under the same container so they follow for free.
internal sealed class CompanionMeters : MonoBehaviour
{
    /// <summary>
    /// The companion this stack belongs to; it is null until Bind runs, and LateUpdate does nothing
    /// while it is missing.
    /// </summary>
    Companion actor;
    RectTransform health;
    RectTransform stamina;
    RectTransform eitr;
    TMPro.TMP_Text nameplate;
    Canvas hudCanvas;
    RectTransform effectRow;
    /// <summary>
    /// Reused on each refresh for the companion's current consumables; its count drives both the
    /// icon pool and how high the alerts sit.
    /// </summary>
    readonly List<ItemDrop.ItemData> drinks = new();
    /// <summary>
    /// Icon pool that grows on demand and never shrinks; entries past drinks.Count are hidden
    /// rather than destroyed.
    /// </summary>
    readonly List<Image> effectImages = new();
    TMPro.TextMeshProUGUI arrowMark;
    Image weightMark;
    /// <summary>
    /// Shared by every instance and loaded once, on the first weight alert.
    /// </summary>
    static Sprite weightSprite;
    /// <summary>
    /// Unscaled time of the next allowed potion refresh.
    /// </summary>
    float nextEffects;
    float iconSize;
    int perRow;

    internal void Bind(Companion npc, RectTransform healthBar)
    {
        actor = npc;
        health = healthBar;
        // Registers this stack on the companion; OnDestroy clears it again.
        actor.OverheadMeters = this;
        // The root canvas decides which camera the screen-point conversions use.
        hudCanvas = health.GetComponentInParent<Canvas>().rootCanvas;
        var nameTransform = health.parent.Find("Name");
        if ((bool)nameTransform) nameplate = nameTransform.GetComponent<TMPro.TMP_Text>();
        // Secondary bars are 42% of the health height, kept between 2 and 5 units; a health height
        // of 8 gives 3.36.
        float slim = Mathf.Clamp(health.rect.height * 0.42f, 2f, 5f);
        stamina = Make(health, "Companion stamina", slim, 1f,
                       new Color(1f, 0.79f, 0.18f));
        // Eitr starts at slim + 2 below health, which is 5.36 in the same example, so it leaves a
        // 1-unit gap under stamina, which ends at 1 + slim.
        eitr = Make(health, "Companion eitr", slim, slim + 2f,
                    new Color(0.72f, 0.42f, 1f));
        effectRow = new GameObject("Active potion effects",
                                   typeof(RectTransform)).transform as RectTransform;
        effectRow.SetParent(health, false);
        // Anchored to health's top centre with zero size, so anchoredPosition is an offset above
        // that edge and the children place themselves around that point.
        effectRow.anchorMin = effectRow.anchorMax = new Vector2(0.5f, 1f);
        effectRow.sizeDelta = Vector2.zero;
        // Icon cell is twice the health height clamped to 16–24, plus 6; a height of 8 gives 22.
        iconSize = Mathf.Clamp(health.rect.height * 2f, 16f, 24f) + 6f;
        // Counts icons per row including a 2-unit gap, with a floor of 3; a 100-wide bar with
        // 22-unit icons fits floor(100 / 24) = 4.
        perRow = Mathf.Max(3, Mathf.FloorToInt(health.rect.width / (iconSize + 2f)));
        // Runs one refresh right away so the bars are correct before the first frame.
        LateUpdate();
    }

    void OnDestroy()
    {
        // Clears the reference only while it still points here, so a newer stack bound to the same
        // companion stays registered.
        if ((bool)actor && actor.OverheadMeters == this) actor.OverheadMeters = null;
    }

    /// Where an edge alert belongs—above the potion row. Low supplies lead a pair.
    Vector2 AlertAnchor(bool weight, bool paired, AlertLayout layout)
    {
        // Ceiling division: 5 drinks at 4 per row gives 2 rows, and 0 drinks gives 0.
        int rows = (drinks.Count + perRow - 1) / perRow;
        // When both marks show, each moves half a cell plus 5 units from centre, scaled: the
        // weight mark to the right, the arrow to the left.
        float spacing = paired ? (iconSize + 10f) * 0.5f * layout.Scale : 0f;
        // The height clears every potion row; 2 rows of 22-unit icons give 48, and the weight mark
        // sits 1 unit higher.
        return new Vector2(weight ? spacing : -spacing, rows * (iconSize + 2f) + (weight ? 1 : 0));
    }

    void PlaceMark(RectTransform mark, bool weight, bool paired)
    {
        // Dialogue supplies each mark's scale and an extra offset, which is added after the
        // row-based anchor.
        var layout = Dialogue.MarkerLayout(actor, weight);
        mark.localScale = Vector3.one * layout.Scale;
        mark.anchoredPosition = AlertAnchor(weight, paired, layout) + layout.Offset;
    }

    /// <summary>
    /// Screen-space-overlay canvases need a null camera for RectTransformUtility conversions.
    /// </summary>
    Camera HudCamera => hudCanvas.renderMode == RenderMode.ScreenSpaceOverlay
        ? null : hudCanvas.worldCamera;

    /// Edge alert the player can click—the nameplate's cue to open its panel.
    internal bool HitsMark(bool weight, Vector2 pointer)
    {
        RectTransform mark = weight ? weightMark?.rectTransform : arrowMark?.rectTransform;
        // A mark that was never created, or is hidden, does not count as hit.
        return mark && mark.gameObject.activeInHierarchy &&
               RectTransformUtility.RectangleContainsScreenPoint(mark, pointer, HudCamera);
    }

    /// Pointer expressed relative to a pair's low marker—the input frame it moves in.
    internal bool TryPointerOffset(bool weight, Vector2 pointer, out Vector2 offset)
    {
        offset = default;
        // Fails while this component is inactive or when the point cannot be mapped onto the row's
        // plane.
        if (!isActiveAndEnabled || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                effectRow, pointer, HudCamera, out var local)) return false;
        // Measured from the paired anchor, as if both marks showed, and without Dialogue's extra
        // offset.
        offset = local - AlertAnchor(weight, true, Dialogue.MarkerLayout(actor, weight));
        return true;
    }

    void UpdateAlerts(bool show, bool heavy, bool quest = false)
    {
        // Computed only while some mark is visible; otherwise it stays 1.
        float pulse = show || heavy ? ArrowAlert.Pulse(Plugin.PulseAlerts.Value) : 1f;
        // The arrow mark is built lazily, the first time it must show.
        if (show && !arrowMark)
        {
            var obj = new GameObject("Low arrows", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            arrowMark = obj.GetComponent<TMPro.TextMeshProUGUI>();
            var rect = arrowMark.rectTransform;
            rect.SetParent(effectRow, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(iconSize + 8f, iconSize + 10f);
            if (nameplate) arrowMark.font = nameplate.font;
            arrowMark.fontSize = iconSize + 6f;
            arrowMark.fontStyle = TMPro.FontStyles.Bold;
            arrowMark.faceColor = Color.white;
            arrowMark.outlineColor = new Color32(32, 23, 14, 255);
            arrowMark.outlineWidth = 0.13f;
            var tmpMaterial = arrowMark.fontMaterial;
            // Raises face dilation to at least 0.12 where the font material supports it,
            // thickening the glyph.
            if (tmpMaterial.HasProperty(TMPro.ShaderUtilities.ID_FaceDilate))
                tmpMaterial.SetFloat(TMPro.ShaderUtilities.ID_FaceDilate,
                    Mathf.Max(0.12f, tmpMaterial.GetFloat(TMPro.ShaderUtilities.ID_FaceDilate)));
            arrowMark.alignment = TMPro.TextAlignmentOptions.Center;
            arrowMark.raycastTarget = false;
            arrowMark.text = "!";
        }
        if (arrowMark)
        {
            if (arrowMark.gameObject.activeSelf != show) arrowMark.gameObject.SetActive(show);
            if (show)
            {
                // A commission turns the mark into a green question mark; otherwise it shows the
                // configured alert colour.
                arrowMark.text = quest ? "?" : "!";
                arrowMark.color = ArrowAlert.Tint(
                    quest ? ArrowColor.Green : Plugin.ArrowAlertColor.Value, pulse);
                // The arrow counts as paired only when the weight mark also shows.
                PlaceMark(arrowMark.rectTransform, false, heavy);
            }
        }
        if (heavy && !weightMark)
        {
            // The sprite is cached statically, so later companions reuse it.
            if (!weightSprite) weightSprite = CompanionSprites.Load("Hud", "carry-weight");
            weightMark = new GameObject("Encumbered", typeof(RectTransform),
                typeof(Image)).GetComponent<Image>();
            weightMark.sprite = weightSprite;
            weightMark.preserveAspect = true;
            weightMark.raycastTarget = false;
            var weightRect = weightMark.rectTransform;
            weightRect.SetParent(effectRow, false);
            weightRect.pivot = new Vector2(0.5f, 0f);
            weightRect.anchorMin = weightRect.anchorMax = new Vector2(0.5f, 0f);
            weightRect.sizeDelta = Vector2.one * (iconSize + 6f);
        }
        if (!weightMark) return;
        if (weightMark.gameObject.activeSelf != heavy) weightMark.gameObject.SetActive(heavy);
        if (!heavy) return;
        // Paired with the arrow when that shows; its colour then pulses from grey toward red.
        PlaceMark(weightMark.rectTransform, true, show);
        weightMark.color = Color.Lerp(new Color32(184, 186, 192, 255),
                                      new Color32(255, 70, 65, 255), pulse);
    }

    void PositionPotionRow()
    {
        // Minimum lift of 2 units above the health bar.
        float above = 2f;
        // The glyph row sits above the nameplate's text.
        if (nameplate)
        {
            var label = nameplate.rectTransform;
            // Maps a y in the label's local space into health's space and measures it from
            // health's top edge, which is where the row is anchored.
            float AboveHealth(float localY) => health.InverseTransformPoint(
                label.TransformPoint(new Vector3(0f, localY))).y - health.rect.yMax;
            var bounds = nameplate.bounds;
            // Uses the top of the rendered text when the text has bounds, else the top of the
            // label's rect.
            float labelTop = bounds.size.y > 0f ? bounds.max.y : label.rect.yMax;
            // Lifts the row 1.5 units over the text, never below the 2-unit minimum.
            above = Mathf.Max(above, AboveHealth(labelTop) + 1.5f);
        }
        effectRow.anchoredPosition = new Vector2(0f, above);
    }

    /// Screen-space extent of the companion's element—gauges, nameplate, and every
    /// status glyph—in the same top-left coordinates Dialogue.CompanionUnderCursor
    /// speaks. Returns false until the HUD holds something to report.
    internal bool TryScreenBounds(out Rect bounds)
    {
        bounds = default;
        // Also false before Bind, or once the health bar or canvas is gone.
        if (!isActiveAndEnabled || !health || !hudCanvas) return false;
        var camera = hudCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null : hudCanvas.worldCamera;
        // Starts inverted so the first corner sets both extremes.
        var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        void Include(RectTransform rect, Rect local)
        {
            void Corner(float x, float y)
            {
                // Each local corner goes to world space, then to screen pixels.
                var screen = RectTransformUtility.WorldToScreenPoint(
                    camera, rect.TransformPoint(new Vector3(x, y)));
                screen.y = Screen.height - screen.y;   // y-down, matching placement
                min = Vector2.Min(min, screen);
                max = Vector2.Max(max, screen);
            }
            Corner(local.xMin, local.yMin);
            Corner(local.xMax, local.yMin);
            Corner(local.xMin, local.yMax);
            Corner(local.xMax, local.yMax);
        }
        // Health is always included, so min and max are finite after this call.
        Include(health, health.rect);
        // The nameplate contributes its text bounds when they have area, else its whole rect.
        if ((bool)nameplate && nameplate.isActiveAndEnabled)
            Include(nameplate.rectTransform, nameplate.bounds.size.x > 0f &&
                nameplate.bounds.size.y > 0f ? Rect.MinMaxRect(nameplate.bounds.min.x,
                nameplate.bounds.min.y, nameplate.bounds.max.x, nameplate.bounds.max.y)
                : nameplate.rectTransform.rect);
        // Wrap the eitr gauge while it is shown, otherwise the stamina gauge.
        var gauge = (RectTransform)(eitr.parent.gameObject.activeSelf
            ? eitr.parent : stamina.parent);
        Include(gauge, gauge.rect);
        // Only icons and marks that are currently visible widen the rectangle.
        foreach (var icon in effectImages)
            if (icon.isActiveAndEnabled) Include(icon.rectTransform, icon.rectTransform.rect);
        if (arrowMark && arrowMark.isActiveAndEnabled)
            Include(arrowMark.rectTransform, arrowMark.rectTransform.rect);
        if (weightMark && weightMark.isActiveAndEnabled)
            Include(weightMark.rectTransform, weightMark.rectTransform.rect);
        bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        // A result with zero width or height counts as nothing to report.
        return bounds.width > 0f && bounds.height > 0f;
    }

    void UpdatePotionIcons()
    {
        // Throttled to four refreshes a second on unscaled time, so it keeps running when game
        // time is slowed or stopped.
        if (Time.unscaledTime < nextEffects) return;
        nextEffects = Time.unscaledTime + 0.25f;
        // Fills drinks from the companion, reusing the same list instead of allocating a new one.
        actor.GetConsumableIcons(drinks, true);
        for (int i = 0; i < drinks.Count; ++i)
        {
            // The pool grows one image at a time when the drink count outruns it.
            if (i == effectImages.Count)
            {
                var icon = new GameObject("Potion", typeof(RectTransform),
                    typeof(Image)).GetComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                var rect = icon.rectTransform;
                rect.SetParent(effectRow, false);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.sizeDelta = new Vector2(iconSize, iconSize);
                effectImages.Add(icon);
            }
            var image = effectImages[i];
            var sprite = drinks[i].GetIcon();
            // Sprite and active state are written only when they change.
            if (image.sprite != sprite) image.sprite = sprite;
            if (!image.gameObject.activeSelf) image.gameObject.SetActive(true);
            int row = i / perRow, column = i % perRow;
            // The last row may be short, and each row is centred on its own count.
            int inRow = Mathf.Min(perRow, drinks.Count - row * perRow);
            // With 5 drinks at 4 per row, row 0 places icons at -1.5, -0.5, 0.5 and 1.5 cells of
            // 24; the fifth icon sits centred at x 0, one cell up, because rows grow upward from
            // the bottom pivot.
            image.rectTransform.anchoredPosition = new Vector2(
                (column - (inRow - 1) * 0.5f) * (iconSize + 2f), row * (iconSize + 2f));
        }
        // Leftover pool images are hidden, not destroyed, so they can be reused.
        for (int i = drinks.Count; i < effectImages.Count; ++i)
            if (effectImages[i].gameObject.activeSelf)
                effectImages[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds a dark backing strip under health with a fill child and returns the fill; its
    /// anchorMax.x sets how full the bar looks, and its parent is the backing that gets shown or
    /// hidden.
    /// </summary>
    static RectTransform Make(RectTransform health, string label,
                              float height, float gap, Color color)
    {
        var barBack = new GameObject(label, typeof(RectTransform), typeof(Image));
        var back = barBack.transform as RectTransform;
        back.SetParent(health, false);
        back.anchorMin = Vector2.zero;
        back.anchorMax = Vector2.right;            // spans health's width
        // The strip is anchored to health's bottom edge with a top pivot, so a positive gap pushes
        // it downward.
        back.pivot = new Vector2(0.5f, 1f);
        back.sizeDelta = new Vector2(0f, height);
        back.anchoredPosition = new Vector2(0f, -gap);
        var backImage = barBack.GetComponent<Image>();
        backImage.color = new Color(0.08f, 0.07f, 0.06f, 0.9f);
        backImage.raycastTarget = false;

        var barFill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        var fill = barFill.transform as RectTransform;
        fill.SetParent(back, false);
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = Vector2.one;
        // The fill starts stretched across the whole backing; LateUpdate then narrows its right
        // anchor.
        fill.offsetMin = fill.offsetMax = Vector2.zero;
        var fillImage = barFill.GetComponent<Image>();
        fillImage.color = color;
        fillImage.raycastTarget = false;
        return fill;
    }

    void LateUpdate()
    {
        // Does nothing until Bind has run, or once the companion is gone.
        if (!actor || !stamina) return;
        UpdatePotionIcons();
        // While Dialogue is placing alerts, both marks show whatever the companion's state.
        bool placingAlerts = Dialogue.PlacingAlerts(actor);
        bool showServices = placingAlerts || actor.ShowSupplyMark;
        bool showCarry = placingAlerts || actor.VisibleCarryMark;
        bool showCommission = actor.HasCommission;
        // The row is repositioned only when something will sit on it.
        if (drinks.Count > 0 || showServices || showCarry || showCommission) PositionPotionRow();
        // A commission shows the arrow mark even without low supplies, as a question mark.
        UpdateAlerts(showServices || showCommission,
                     showCarry, showCommission);
        // Fill width follows the stamina fraction, clamped to 0–1; at 0.4 the fill spans 40% of
        // the backing.
        stamina.anchorMax = new Vector2(Mathf.Clamp01(actor.StaminaFraction), 1f);
        // Eitr shows only when there's a reservoir to read.
        bool hasMagic = actor.HasMagic;
        // The eitr backing is toggled, hiding the strip and its fill together.
        if (eitr.parent.gameObject.activeSelf != hasMagic)
            eitr.parent.gameObject.SetActive(hasMagic);
        if (hasMagic)
            eitr.anchorMax = new Vector2(Mathf.Clamp01(actor.GetEitrPercentage()), 1f);
    }
}
