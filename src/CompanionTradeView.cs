/*
 * Builds a screen-space overlay panel that shows a companion's inventory beside the game's own
 * inventory screen and lets the player move items between the two. Open creates the canvas and
 * reads the saved scale, opacity and position. It subscribes to the companion's pack and bound
 * kit, builds every widget once, then does a first Render. Render is called again after that: it
 * re-themes, resizes the pack grid, refreshes cells only when something changed, and recomputes
 * scale and position from the screen size and the native pack's screen rectangle. Cell and drag
 * components call back into Receive, Rearrange, DragOut, Inspect and Hover, which read and clear
 * the native drag state through private accessors. Sliders and panel dragging set a dirty flag
 * that Save writes back to configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ellavex.SagaCompanions;

/// <summary>
/// A negative execution order makes Unity run this component's Update and LateUpdate before scripts
/// left at the default order of 0.
/// </summary>
[DefaultExecutionOrder(-80)]
internal sealed class CompanionTradeView : MonoBehaviour
{
    /// <summary>
    /// Accessors into InventoryGui's private drag state: the dragged item, the inventory it was
    /// picked from, and the amount picked up. Receive and DrawDepositPreview use them only when the
    /// drag source is the local player's inventory.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Dragged = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> Source = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    private static readonly AccessTools.FieldRef<InventoryGui, int> Amount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
    /// <summary>
    /// Delegate to InventoryGui.SetupDragItem. After a successful deposit, Receive calls it with a
    /// null item and inventory to clear the native drag.
    /// </summary>
    private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetDrag = AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
    /// <summary>
    /// Delegate to the setter of InventoryGui.IsSplitDropping. Receive sets it to false after a
    /// deposit succeeds.
    /// </summary>
    private static readonly Action<InventoryGui, bool> EndSplit = AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.PropertySetter(typeof(InventoryGui), "IsSplitDropping"));
    /// <summary>
    /// Section buttons used only by the compact layout. Index 0 is the pack, 1 is equipment and 2
    /// is provisions, matching the values stored in tab.
    /// </summary>
    private readonly Button[] tabs = new Button[3];
    internal Companion Npc;
    /// <summary>
    /// The native pack's screen rectangle, with y measured down from the top of the screen. Render
    /// refreshes it and DragOut tests drop points against it.
    /// </summary>
    internal Rect PlayerBounds;
    /// <summary>
    /// The panel's on-screen rectangle in the same top-down coordinates. Its width and height
    /// already include the current scale, so StartMove and Move can clamp against it directly.
    /// </summary>
    internal Rect PanelBounds;
    internal TradeWidget Widgets;
    internal RectTransform Panel, Grid;
    private RectTransform bagPane, gearPane, foodPane, ammoPane, miscPane, navigation, preview;
    /// <summary>
    /// The first CompanionSlots.Count entries are the fixed equipment, food, ammo and misc cells,
    /// in slot order. Pack cells follow up to physicalCells. Anything after that is a pool of extra
    /// cells for reserve-kit and overflow items, reused from one refresh to the next.
    /// </summary>
    internal readonly List<CompanionTradeCell> Cells = new();
    private ScrollRect scroll;
    internal InputField NameField;
    internal Slider ScaleSlider, OpacitySlider, QuantitySlider;
    internal Button Pencil, Take, Back, Combat, AppearanceButton;
    private Button action;
    private Toggle learn, reserve;
    /// <summary>
    /// Cached carry values last written to the header. A value of -1 forces UpdateCarry to rewrite
    /// the text on its next call.
    /// </summary>
    private int shownWeight = -1, shownLimit = -1;
    /// <summary>
    /// quantity is the amount Take back will move. dragFrame holds the frame number of the last
    /// drop Receive handled, so a second drop in that same frame is ignored.
    /// </summary>
    private int quantity = 1, dragFrame = -1;
    private RectTransform settings, actions, preferences, viewport, tip, header;
    private Text selectedText, tipText, nameText, active, legend, count, scaleValue, opacityValue, scaleTitle, opacityTitle, carryCaption, carryValue, themeLabel, layoutLabel, previewText, foldLabel, pickupLabel;
    /// <summary>
    /// Status text. When it is non-empty it replaces the ownership legend, or the selection line
    /// when an item is selected.
    /// </summary>
    private string message = "";
    private bool shownOverload, shownFlash;
    private Image panelBackground, headerBackground, backing;
    private Button themeButton, layoutButton, pickupButton, fold;
    private RectTransform moveHandle, legendLock, legendGift;
    private int tab;
    private bool expanded;
    private InventoryLayout lastLayout;
    /// <summary>
    /// Null until PaintTheme first runs, so the first call always paints, even when the configured
    /// theme equals the default value.
    /// </summary>
    private MenuTheme? appliedTheme;
    internal CompanionTheme Palette { get; private set; }
    private ItemDrop.ItemData selected;
    private CompanionTradeCell hovered;
    private float tipWidthLimit;
    /// <summary>
    /// options shows the combat preference rows. dirty marks unsaved scale, opacity or position
    /// changes. finished is set by Finish and turns Render and LateUpdate into no-ops.
    /// </summary>
    private bool options, dirty, finished;
    internal bool Editing { get; private set; }
    private bool draggingPanel;
    private Vector2 pressOffset;
    /// <summary>
    /// Fractions from 0 to 1 of the free horizontal and vertical space, used to place the panel
    /// while it is anchored under the native pack.
    /// </summary>
    private Vector2 normalized;
    /// <summary>
    /// The panel's top-left corner as fractions of screen width and height. A negative coordinate
    /// means the player never placed it, which makes FreePosition false so the panel anchors below
    /// the native pack.
    /// </summary>
    private Vector2 screenPosition;
    private bool FreePosition => screenPosition.x >= 0f && screenPosition.y >= 0f;
    private ConfigEntry<Vector2> savedPosition;
    /// <summary>
    /// reserveKit holds bound-kit items without a fixed cell: every weapon, plus other items for
    /// which no empty accepting equipment slot exists. overflow holds pack items whose grid
    /// position is not an available slot.
    /// </summary>
    private readonly List<ItemDrop.ItemData> reserveKit = new(), overflow = new();
    /// <summary>
    /// The item shown in each fixed slot index. RefreshSlots rebuilds it from pack positions plus
    /// the bound-kit items placed into it.
    /// </summary>
    private readonly ItemDrop.ItemData[] displayed = new ItemDrop.ItemData[CompanionSlots.Count];
    private bool slotsDirty = true;
    private int shownRevision = -1, shownAccessories = -1;
    /// <summary>
    /// Snapshots of the pack and the bound kit, compared during the periodic audit to catch changes
    /// that raised no change event.
    /// </summary>
    private readonly PackSnapshot seenBag = new(), seenKit = new();
    private float zoom;
    private float alpha;
    /// <summary>
    /// Each cell is 46 units with a 2-unit gap, giving the 48-unit row and column step that
    /// PlacePanes uses as a literal.
    /// </summary>
    private const float Cell = 46, Gap = 2f;
    /// <summary>
    /// physicalCells counts the fixed cells plus the pack cells; every cell after that index
    /// belongs to the pool. shownColumns and shownRows are the pack dimensions the grid was last
    /// built for.
    /// </summary>
    private int physicalCells, shownColumns, shownRows;
    private Text excessLabel;
    private float shownOpacity;
    /// <summary>
    /// Unscaled time before which an unchanged view skips the snapshot comparison. Each audit
    /// pushes it forward by 0.15 s.
    /// </summary>
    private float nextSlotAudit;
    private MenuTheme? slotTheme;
    /// <summary>
    /// Four-element buffer reused by NativePackRect, because GetWorldCorners fills an array that
    /// must hold four corners.
    /// </summary>
    private readonly Vector3[] corners = new[] { default(Vector3), default(Vector3), default(Vector3), default(Vector3) };

    /// <summary>
    /// Returns at once while the configured theme equals the one last painted. Otherwise it
    /// recolors every Selectable under Panel, inactive ones included: slider tracks (found through
    /// a child named "Track") get the band color, toggles get slot and accent colors, input fields
    /// get the slot color and all other controls get the blended track color.
    /// </summary>
    private void PaintTheme()
    {
        if (appliedTheme is { } painted && painted == Plugin.Theme.Value) return;
        appliedTheme = Plugin.Theme.Value;
        Palette = CompanionTheme.For(Plugin.Theme.Value);
        // A color 20% of the way from the slot color toward the accent color.
        var tracks = Color.Lerp(Palette.Slot, Palette.Accent, 0.2f);
        foreach (var control in Panel.GetComponentsInChildren<Selectable>(true))
            if (control is Slider slider) slider.transform.Find("Track").GetComponent<Image>().color = Palette.Band;
            else if (control is Toggle toggle) { toggle.targetGraphic.color = Palette.Slot; toggle.graphic.color = Palette.Accent; }
            else control.targetGraphic.color = control is InputField ? Palette.Slot : tracks;
    }

    /// <summary>
    /// Called once from Build, after settings, Panel and Grid exist. The theme, layout and pickup
    /// buttons each cycle through three values with modulo 3; for example, value 2 plus 1 gives 3,
    /// and 3 % 3 wraps back to 0.
    /// </summary>
    internal void BuildLayoutControls()
    {
        var ui = Widgets;
        themeButton = ui.Button(settings, "Palette", "", () => Plugin.Theme.Value = (MenuTheme)((int)(Plugin.Theme.Value + 1) % 3));
        layoutButton = ui.Button(settings, "Layout", "", () => Plugin.BagLayout.Value = (InventoryLayout)((int)(Plugin.BagLayout.Value + 1) % 3));
        themeLabel = themeButton.GetComponentInChildren<Text>();
        layoutLabel = layoutButton.GetComponentInChildren<Text>();
        // Pickup mode changes go through the companion together with the local player rather than
        // writing the value directly.
        pickupButton = ui.Button(settings, "Ground pickup", "", () => Npc.SetPickupMode(Player.m_localPlayer, (GroundPickupMode)((int)(Npc.PickupMode + 1) % 3)));
        pickupLabel = pickupButton.GetComponentInChildren<Text>();
        foreach (var label in new[] { themeLabel, layoutLabel, pickupLabel })
        {
            label.resizeTextForBestFit = true; label.resizeTextMinSize = 10; label.resizeTextMaxSize = 14;
        }
        moveHandle = ui.Rect(settings, "Drag inventory");
        ui.Image(moveHandle, ui.PanelSprite, Palette.Band, true);
        // Lets this handle drag the panel as well as the header; StartMove ignores drags unless
        // the editor is open.
        moveHandle.gameObject.AddComponent<CompanionPanelDrag>().View = this;
        var moveLabel = ui.Localize(ui.Label(moveHandle, "Label", "", 14, FontStyle.Bold),
            () => Plugin.Text("Glisser pour déplacer l’inventaire", "Drag to move the inventory"));
        ui.Stretch(moveLabel.rectTransform, 2f);
        moveLabel.alignment = TextAnchor.MiddleCenter;
        navigation = ui.Rect(Panel, "Inventory sections");
        Func<string>[] tabNames = { () => Plugin.Text("Sac", "Pack"), () => Plugin.Text("Équipement", "Equipment"), () => Plugin.Text("Provisions", "Provisions") };
        for (var index = 0; index < tabs.Length; index++)
        {
            // Copies the loop index because C# shares a single for-loop variable across closures;
            // capturing index directly would leave every button setting tab to 3.
            var page = index;
            tabs[index] = ui.Localize(ui.Button(navigation, $"Section {index}", "", () => { tab = page; SwitchSection(); }), tabNames[index]);
            // Buttons sit 150 units apart and are 145 units wide, so sections 0, 1 and 2 start at
            // x 0, 150 and 300.
            ui.At(tabs[index], index * 150, 1, 145, 26);
        }
        // Shown only in the exchange layout, where the tabs are hidden, so its position at x 3
        // does not overlap them.
        fold = ui.Button(navigation, "Show equipment", "", () => { expanded = !expanded; SwitchSection(); });
        foldLabel = fold.GetComponentInChildren<Text>();
        ui.At(fold, 3, 1, 365, 26);
        // Parented under Grid so the deposit preview scrolls together with the panes.
        preview = ui.Rect(Grid, "Deposit preview");
        var previewTitle = ui.Localize(ui.Label(preview, "Preview title", "", 15, FontStyle.Bold), () => Plugin.Text("Aperçu du dépôt", "Deposit preview"));
        ui.At(previewTitle, 0, 0, 332, 25);
        previewText = ui.Label(preview, "Projected weight", "", 14, FontStyle.Normal);
        ui.At(previewText, 0, 26, 332, 67);
    }

    /// <summary>
    /// Callers change tab, expanded or the layout first. This then clears the selection, the
    /// message and the tooltip, and scrolls back to the top; the new layout appears on the next
    /// Render.
    /// </summary>
    private void SwitchSection()
    {
        selected = null;
        message = "";
        Hover(null);
        scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Lays out the editor rows for the current width. Called only from Render while Editing is
    /// true.
    /// </summary>
    private void PlaceEditor()
    {
        var ui = Widgets;
        // Two columns with 20 units of margin in total. With a width of 746, half is (746 - 20) *
        // 0.5 = 363, so the opacity row starts at x 372 and each slider is 243 wide.
        var half = (Width - 20) * .5f;
        void sliderRow(Text title, Slider slider, Text value, float x)
        {
            ui.At(title, x + 3, 1f, 62, 26);
            ui.At(slider, x + 66, 4f, half - 120, 22);
            ui.At(value, x + half - 49, 1f, Cell, 26);
        }
        sliderRow(scaleTitle, ScaleSlider, scaleValue, 3);
        sliderRow(opacityTitle, OpacitySlider, opacityValue, half + 9);
        ui.At(pickupButton, 6, 63, Width - 22, 26);
        ui.At(moveHandle, 6, 94, Width - 22, 26);
        // The pickup button is usable only when the local player can manage the companion and the
        // world rules allow pickup; its label appends the companion's current choice.
        if (Editing)
        {
            pickupButton.interactable = CanManage() && WorldRules.AllowPickup;
            pickupLabel.text = Plugin.Text("Ramassage au sol", "Ground pickup") + " · " + Npc.PickupChoice();
        }
        ui.At(themeButton, 6, 33, half - 4, 26);
        ui.At(layoutButton, half + 9, 33, half - 4, 26);
        themeLabel.text = Plugin.Text("Palette du compagnon", "Companion palette") + " · " + CompanionTheme.Label(Plugin.Theme.Value);
        layoutLabel.text = Plugin.Text("Disposition de l’inventaire", "Inventory layout") + " · " + CompanionTheme.Label(Plugin.BagLayout.Value);
    }

    /// <summary>
    /// Calls SetActive only when the state differs, so a per-frame layout pass does not toggle
    /// objects that are already in the wanted state.
    /// </summary>
    private static void Visible(Component part, bool show) { if (part.gameObject.activeSelf != show) part.gameObject.SetActive(show); }

    /// <summary>
    /// The toggle spans the row and its label starts 24 units in, leaving room for the checkbox.
    /// </summary>
    private void PlacePreference(Toggle toggle, float y, float height)
    {
        Widgets.At(toggle, 10, y, Width - 20, height);
        Widgets.At(toggle.GetComponentInChildren<Text>(), 24, 0, Width - 55, height);
    }

    /// <summary>
    /// Shows, hides and positions the pane groups for the current layout, then returns the content
    /// height for the scrolling Grid. Classic shows every pane without navigation. Compact shows
    /// tabs and one section at a time at the left edge. Exchange always shows the pack, shows
    /// equipment and supplies only when expanded, and can add a deposit preview above them.
    /// </summary>
    private float PlacePanes()
    {
        void Place(RectTransform pane, bool visible, float x, float y, float w, float height)
        {
            Visible(pane, visible); if (visible) Widgets.At(pane, x, y, w, height);
        }
        var layout = Plugin.BagLayout.Value;
        // Switching layout resets the selection, the tooltip and the scroll position.
        if (layout != lastLayout) { lastLayout = layout; SwitchSection(); }
        var compact = layout == InventoryLayout.Compact;
        var exchange = layout == InventoryLayout.Exchange;
        Visible(navigation, compact || exchange);
        Visible(fold, exchange);
        for (var index = 0; index < tabs.Length; index++)
        {
            Visible(tabs[index], compact);
            if (compact) tabs[index].interactable = index != tab;
        }
        // In compact mode only the chosen tab's panes show. Otherwise the pack always shows, and
        // the other panes show unless the exchange layout is folded.
        var bagCells = !compact || tab == 0;
        var gearCells = compact ? tab == 1 : !exchange || expanded;
        var foodCells = compact ? tab == 2 : !exchange || expanded;
        // A 25-unit title plus 48 per row; for example, 4 rows give 25 + 192 = 217.
        var bagHeight = 25 + shownRows * 48;
        Visible(excessLabel, overflow.Count > 0);
        // Overflow items get a label below the grid, then ceil(count / columns) extra rows. For
        // example, 5 items with 8 columns give (5 + 7) / 8 = 1 row, adding 23 + 48.
        if (overflow.Count > 0)
        {
            Widgets.At(excessLabel, 0, bagHeight - 2, Mathf.Max(140, GearX - 5), 23);
            bagHeight += 23 + (overflow.Count + shownColumns - 1) / shownColumns * 48;
        }
        // Three fixed equipment rows plus ceil(reserveKit / 3) extra rows. For example, 4 reserve
        // items give (4 + 2) / 3 = 2 rows, so 25 + 5 * 48 = 265. The food, ammo and misc columns
        // are always three rows tall.
        float gearHeight = 25 + (3 + (reserveKit.Count + 2) / 3) * 48, foodHeight = 25 + 3 * 48;
        var showPreview = exchange && Plugin.ShowDepositPreview.Value;
        // When the preview shows, the equipment and supply panes move down by its 96-unit height
        // plus a 4-unit gap.
        float previewHeight = 96, stackY = showPreview ? previewHeight + 4 : 0;
        Place(bagPane, bagCells, 3, 0, GearX - 5, bagHeight);
        // Side by side at GearX in the wide layouts, with food at +152, ammo at +212 and misc at
        // +287. In compact mode they start near the left edge instead: gear at 3, and food, ammo
        // and misc at 3, 115 and 231 on the provisions tab.
        Place(gearPane, gearCells, compact ? 3 : GearX, stackY, 148, gearHeight);
        Place(foodPane, foodCells, compact ? 3 : GearX + 152, stackY, 59, foodHeight);
        Place(ammoPane, foodCells, compact ? 115 : GearX + 212, stackY, 72, foodHeight);
        Place(miscPane, foodCells, compact ? 231 : GearX + 287, stackY, 59, foodHeight);
        Place(preview, showPreview, GearX, 0, 337, previewHeight);
        if (exchange)
        {
            foldLabel.text = expanded ? Plugin.Text("Replier l’équipement et les provisions", "Collapse equipment and supplies") : Plugin.Text("Voir l’équipement et les provisions", "Show equipment and supplies");
            if (showPreview) DrawDepositPreview();
        }
        // The content height is the taller of the pack pane and the right-hand stack, counting the
        // preview offset and only the panes that are visible.
        var otherHeight = Mathf.Max(gearCells ? gearHeight : 0f, foodCells ? foodHeight : 0f);
        return Mathf.Max(bagCells ? bagHeight : 0f, stackY + otherHeight);
    }

    /// <summary>
    /// Shows the companion's weight as it would be if the stack currently dragged from the player's
    /// inventory were deposited. Drags from any other inventory count as no drag.
    /// </summary>
    private void DrawDepositPreview()
    {
        var native = InventoryGui.instance;
        // The native drag item is used only when its source inventory is the local player's.
        var dragged = Source(native) == Player.m_localPlayer.GetInventory() ? Dragged(native) : null;
        previewText.color = Palette.Accent;
        if (dragged == null || dragged.m_stack <= 0)
        {
            previewText.text = Plugin.Text("Saisis une pile dans ton inventaire.", "Pick up a stack in your inventory.");
            return;
        }
        // The amount is clamped between 1 and the stack size, and the weight is scaled by that
        // share. For example, if GetWeight(-1) returns 20 for a stack of 10 and 4 are moved, 8 is
        // added.
        var moved = Mathf.Clamp(Amount(native), 1, dragged.m_stack);
        var weight = Npc.CarriedWeight + dragged.GetWeight(-1) * moved / dragged.m_stack;
        var result = ItemName(dragged) + " × " + moved + "\n" + Plugin.Text("Poids après dépôt", "Weight after deposit") + "  " + Mathf.CeilToInt(weight);
        // Items with an equip status effect show only the projected weight, without the limit or
        // the encumbered warning.
        if (dragged.m_shared.m_equipStatusEffect) { previewText.text = result; return; }
        var limit = Npc.CarryLimit;
        previewText.text = result + " / " + Mathf.CeilToInt(limit);
        if (weight > limit) { previewText.text += " · " + Plugin.Text("Surcharge", "Encumbered"); previewText.color = new Color(1f, .65f, .55f); }
    }

    /// <summary>
    /// Creates a standalone overlay canvas that sorts 4 above the native inventory's root canvas,
    /// clamped to the range 4 to 32000, or at 200 when no native canvas is found. Stored settings
    /// are read before Build because the sliders start from zoom and alpha.
    /// </summary>
    internal static CompanionTradeView Open(Companion npc, Action back)
    {
        var game = new GameObject("VikingCompanions • companion inventory", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        var canvas = game.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var native = InventoryGui.instance.GetComponentInParent<Canvas>();
        // For example, a native root sorting order of 10 gives 14; a negative native order still
        // yields at least 4.
        canvas.sortingOrder = native ? Mathf.Clamp(native.rootCanvas.sortingOrder + 4, 4, 32000) : 200;
        var view = game.AddComponent<CompanionTradeView>();
        view.Npc = npc;
        view.zoom = Plugin.TradeScale.Value;
        view.alpha = Plugin.TradeOpacity.Value;
        view.Palette = CompanionTheme.For(Plugin.Theme.Value);
        view.normalized = new Vector2(Plugin.TradeX.Value, Plugin.TradeY.Value);
        // The saved position is a configuration entry keyed by the local player's ID, so each
        // player keeps their own placement.
        view.savedPosition = Plugin.TradePosition(Plugin.Instance.Config, Player.m_localPlayer.GetPlayerID());
        view.screenPosition = view.savedPosition.Value;
        view.Widgets = new TradeWidget(InventoryGui.instance);
        // Any change to either companion inventory marks the cells dirty. OnDestroy removes both
        // handlers.
        npc.GetInventory().m_onChanged += view.SlotsChanged;
        npc.BoundKit.m_onChanged += view.SlotsChanged;
        // Build has to come first, because Render and UpdateCarry write into widgets that Build
        // creates.
        view.Build(back);
        view.Render(npc, Player.m_localPlayer);
        view.UpdateCarry(npc);
        return view;
    }

    /// <summary>
    /// Creates the whole widget tree once. The order matters: settings must exist before
    /// BuildLayoutControls puts buttons into it, and Grid must exist before BuildSlots and the
    /// preview are parented under it.
    /// </summary>
    private void Build(Action back)
    {
        var ui = Widgets;
        Panel = ui.Rect(transform, "NPC inventory");
        panelBackground = ui.Image(Panel, ui.PanelSprite, Palette.Panel, true);
        var backingBand = ui.Rect(Panel, "Panel backing");
        ui.Stretch(backingBand, 1f);
        // A sprite-less fill inset by 1 unit. Render sets its alpha to 0.75 × opacity / 100 and
        // its color to 40% of the panel color.
        backing = ui.Image(backingBand, null, Palette.Panel, false);
        // Drops anywhere on the panel reach Receive through this component.
        Panel.gameObject.AddComponent<CompanionDropTarget>().View = this;
        header = ui.Rect(Panel, "Name bar");
        headerBackground = ui.Image(header, ui.PanelSprite, Palette.Band, true);
        header.gameObject.AddComponent<CompanionPanelDrag>().View = this;
        Pencil = ui.Button(header, "Pencil", "", ToggleEditor);
        ui.Pen(Pencil.transform as RectTransform);
        nameText = ui.Label(header, "Name", "", 21, FontStyle.Bold);
        nameText.resizeTextForBestFit = true; nameText.resizeTextMinSize = 14; nameText.resizeTextMaxSize = 21;
        carryCaption = ui.Label(header, "Carry status", "", 12, FontStyle.Normal);
        carryCaption.alignment = TextAnchor.MiddleCenter;
        carryValue = ui.Label(header, "Carry weight", "", 17, FontStyle.Bold);
        carryValue.alignment = TextAnchor.MiddleCenter;
        carryValue.supportRichText = true;
        carryValue.color = InventoryGui.instance.m_weight.color;
        carryValue.resizeTextForBestFit = true; carryValue.resizeTextMinSize = 11; carryValue.resizeTextMaxSize = 17;
        active = ui.Label(header, "Meals", "", 13, FontStyle.Normal);
        active.alignment = TextAnchor.MiddleRight;
        active.resizeTextForBestFit = true; active.resizeTextMinSize = 9; active.resizeTextMaxSize = 13;
        Back = ui.Localize(ui.Button(header, "Back", "", () => back()), () => Plugin.Text("Retour", "Back"));
        NameField = ui.Input(header);
        settings = ui.Rect(Panel, "Editor");
        // Rounds to hundredths, so 1.234 becomes 1.23. Only the dirty flag is set here; Render
        // saves once the mouse is released.
        ScaleSlider = ui.Slider(settings, "Scale", .65f, 1.65f, zoom, v => { zoom = Mathf.Round(v * 100f) / 100f; dirty = true; });
        // Opacity is kept as a whole number from 0 to 100 percent.
        OpacitySlider = ui.Slider(settings, "Opacity", 0, 100, alpha, v => { alpha = Mathf.Round(v); dirty = true; });
        scaleTitle = ui.Localize(ui.Label(settings, "Scale title", "", 14, FontStyle.Normal), () => Plugin.Text("Échelle", "Scale"));
        opacityTitle = ui.Localize(ui.Label(settings, "Opacity title", "", 14, FontStyle.Normal), () => Plugin.Text("Opacité", "Opacity"));
        scaleValue = ui.Label(settings, "Scale value", "", 13, FontStyle.Normal);
        opacityValue = ui.Label(settings, "Opacity value", "", 13, FontStyle.Normal);
        // Starting positions for the editor row. PlaceEditor moves these controls to width-based
        // spots whenever the editor is shown.
        ui.At(scaleTitle, 8, 1, 70, 28); ui.At(opacityTitle, 321, 1, 82, 28);
        ui.At(ScaleSlider, 79, 4, 170, 24); ui.At(OpacitySlider, 404, 4, 167, 24);
        ui.At(scaleValue, 252, 1, 57, 28); ui.At(opacityValue, 575, 1, 62, 28);
        viewport = ui.Rect(Panel, "Slots viewport");
        // A nearly transparent image, so the viewport stays visually empty while RectMask2D clips
        // the cells to its rectangle.
        ui.Image(viewport, null, new Color(0, 0, 0, .001f), true);
        viewport.gameObject.AddComponent<RectMask2D>();
        scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.horizontal = false;
        // Vertical-only scrolling that stops at the content edges. Render turns vertical scrolling
        // off when the content fits.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 34;
        Grid = ui.Rect(viewport, "Slots");
        scroll.content = Grid;
        actions = ui.Rect(Panel, "Actions");
        selectedText = ui.Label(actions, "Selection", "", 14, FontStyle.Normal);
        count = ui.Label(actions, "Quantity value", "", 14, FontStyle.Normal);
        // The maximum of 100 is only initial; DrawActions resets it to the selected stack size.
        QuantitySlider = ui.Slider(actions, "Quantity", 1, 100, 1, v => quantity = Mathf.RoundToInt(v));
        QuantitySlider.wholeNumbers = true;
        Take = ui.Localize(ui.Button(actions, "Take back", "", TakeSelected), () => Plugin.Text("Reprendre", "Take back"));
        action = ui.Button(actions, "Use", "", UseSelected);
        AppearanceButton = ui.Localize(ui.Button(actions, "Appearance", "", OpenAppearance), () => Plugin.Text("Apparence", "Appearance"));
        Combat = ui.Localize(ui.Button(actions, "Combat", "", () => options = !options), () => Plugin.Text("Combat", "Combat"));
        legend = ui.Label(actions, "Ownership", "", 14, FontStyle.Normal);
        legendLock = ui.Lock(actions);
        legendGift = ui.GiftMark(actions);
        preferences = ui.Rect(Panel, "Combat settings");
        // Both toggles write companion data only when the local player can manage the companion.
        // Render syncs them without notification, so a refresh never triggers these callbacks.
        learn = ui.Localize(ui.Toggle(preferences, "Learn", v => { if (CanManage()) Npc.Data.Set("zsf_learn", v); }), () => Plugin.Text("Apprendre des combats", "Learn from combat"));
        reserve = ui.Localize(ui.Toggle(preferences, "Reserve", v => { if (CanManage()) Npc.Data.Set("zsf_saveAmmo", v); }), () => Plugin.Text("Réserver les munitions spéciales aux ennemis étoilés et aux boss", "Save special ammunition for starred enemies and bosses"));
        ui.At(learn, 12, 0, 650, 23); ui.At(reserve, 12, 24, 650, 23);
        // Parented to the root transform rather than Panel, so the viewport mask does not clip the
        // tooltip and it is positioned in screen space. PositionTip copies the panel's scale onto
        // it.
        tip = ui.Rect(transform, "Item tooltip");
        ui.Image(tip, null, new Color(.025f, .05f, .055f, .97f), false);
        tipText = ui.Label(tip, "Text", "", 14, FontStyle.Normal);
        tip.gameObject.SetActive(false);
        BuildLayoutControls();
        BuildSlots();
    }

    /// <summary>
    /// Compact needs at least 482 units, or the pack plus 10. The other layouts need at least 746,
    /// or the pack plus 357, which covers misc ending at GearX + 346 plus a margin.
    /// </summary>
    private float Width => Plugin.BagLayout.Value == InventoryLayout.Compact ? Mathf.Max(482, GearX + 10) : Mathf.Max(746, GearX + 357);
    /// <summary>
    /// The left edge of the equipment column: 5 plus 48 per pack column, at least 155. For example,
    /// 8 columns give 5 + 384 = 389.
    /// </summary>
    private float GearX => Mathf.Max(155, 5 + WorldRules.PackColumns * (Cell + Gap));

    /// <summary>
    /// Creates the five titled panes and one cell for each fixed slot. Pack cells are added later
    /// by ResizeBagGrid, once the world's pack size is known.
    /// </summary>
    private void BuildSlots()
    {
        var ui = Widgets;
        RectTransform Group(Func<string> title, float width)
        {
            var group = ui.Rect(Grid, title());
            var label = ui.Localize(ui.Label(group, "Title", "", 13, FontStyle.Bold), title);
            label.resizeTextForBestFit = true; label.resizeTextMinSize = 9; label.resizeTextMaxSize = 13;
            ui.At(label, 0, 0, width, 23);
            return group;
        }
        bagPane = Group(()=>Plugin.Text("Sac","Pack"), GearX - 5);
        gearPane = Group(()=>Plugin.Text("Équipement","Equipment"), 147);
        foodPane = Group(()=>Plugin.Text("Repas","Food"), 59);
        ammoPane = Group(()=>Plugin.Text("Munitions","Ammo"), 72);
        miscPane = Group(()=>Plugin.Text("Divers","Misc"), 59);
        excessLabel = ui.Localize(ui.Label(bagPane, "Excess cargo", "", 13, FontStyle.Bold), () => Plugin.Text("À récupérer", "Items to withdraw"));
        excessLabel.resizeTextForBestFit = true; excessLabel.resizeTextMinSize = 9; excessLabel.resizeTextMaxSize = 13;

        var inventory = Npc.GetInventory();
        for (var i = 0; i < CompanionSlots.Count; i++)
        {
            RectTransform pane; var column = 0; int row;
            // Slot indices below Equipment form a three-wide grid in the gear pane. Food, ammo and
            // misc are single columns whose row is the index minus that group's start.
            if (i < CompanionSlots.Equipment) { pane = gearPane; column = i % 3; row = i / 3; }
            else if (i < CompanionSlots.AmmoStart) { pane = foodPane; row = i - CompanionSlots.FoodStart; }
            else if (i < CompanionSlots.MiscStart) { pane = ammoPane; row = i - CompanionSlots.AmmoStart; }
            else { pane = miscPane; row = i - CompanionSlots.MiscStart; }
            // The 23-unit offset keeps cells below the pane title.
            AddCell(pane, column * (Cell + Gap), 23 + row * (Cell + Gap), i, CompanionSlots.Position(inventory, i), SlotName(i));
        }
    }

    /// <summary>
    /// Rebuilds the pack cells only when the world's pack columns or rows differ from the ones
    /// shown. The first call always rebuilds, because both start at 0.
    /// </summary>
    private void ResizeBagGrid()
    {
        // Pooled extra cells sit after the pack cells, so the loop below destroys them too.
        // RefreshSlots then recreates them as needed.
        if (shownColumns == WorldRules.PackColumns && shownRows == WorldRules.PackRows) return;
        slotsDirty = true;
        shownColumns = WorldRules.PackColumns;
        shownRows = WorldRules.PackRows;
        for (var index = Cells.Count - 1; index >= CompanionSlots.Count; index--)
        {
            // Deactivated before Destroy because Unity defers the actual destruction until the end
            // of the frame.
            Component part = Cells[index]; part.gameObject.SetActive(false); Destroy(part.gameObject); Cells.RemoveAt(index);
        }
        // The inventory's own width drives the mapping from cell index to grid position, while
        // shownColumns only sets the visual layout.
        var columns = Npc.GetInventory().GetWidth();
        for (var index = 0; index < CompanionSlots.Capacity; index++)
            AddCell(bagPane, index % shownColumns * (Cell + Gap), 23 + index / shownColumns * (Cell + Gap), -1,
                 CompanionSlots.CargoPosition(columns, index), "");
        // Everything added after this index forms the pool for reserve-kit and overflow items.
        physicalCells = Cells.Count;
    }

    /// <summary>
    /// Labels the named equipment slot indices. Any other equipment index is labelled as utility,
    /// and indices from Equipment upward get no label.
    /// </summary>
    private string SlotName(int i) => i switch { >=CompanionSlots.Equipment=>"", 0=>Plugin.Text("Tête","Head"), 1=>Plugin.Text("Dos","Back slot"), 3=>Plugin.Text("Torse","Chest"), 4=>Plugin.Text("Bouclier","Shield"), 6=>Plugin.Text("Jambes","Legs"), 7=>Plugin.Text("Bijou","Trinket"), _=>Plugin.Text("Utilitaire","Utility") };

    /// <summary>
    /// special is -1 for pack cells, the slot index for fixed cells, and KitSlot for pooled extras.
    /// pos is the inventory grid position the cell represents.
    /// </summary>
    private CompanionTradeCell AddCell(RectTransform parent, float x, float y, int special, Vector2i pos, string label)
    {
        var rect = Widgets.Rect(parent, "Slot");
        Widgets.At(rect, x, y, Cell, Cell);
        var cell = rect.gameObject.AddComponent<CompanionTradeCell>();
        cell.Build(this, special, pos, label);
        Cells.Add(cell);
        return cell;
    }

    /// <summary>
    /// Handler for both inventory change events. It only sets a flag; the real work happens on the
    /// next Render.
    /// </summary>
    private void SlotsChanged() => slotsDirty = true;

    /// <summary>
    /// Ends any wardrobe session tied to this view, then unsubscribes from the companion's
    /// inventories if the companion still exists.
    /// </summary>
    private void OnDestroy()
    {
        GooWardrobe.End(this);
        if (!Npc) return;
        Npc.GetInventory().m_onChanged -= SlotsChanged;
        Npc.BoundKit.m_onChanged -= SlotsChanged;
    }

    /// <summary>
    /// Cheap per-call checks catch dirty flags, pack revision, theme, opacity and accessory-count
    /// changes. With none of these, the snapshot comparison runs at most every 0.15 s.
    /// </summary>
    private void RefreshSlotsIfChanged()
    {
        var inventory = Npc.GetInventory();
        var changed = slotsDirty || shownRevision != Npc.PackRevision || slotTheme != Plugin.Theme.Value ||
            shownOpacity != alpha || shownAccessories != AccessoryProgression.Count;
        // For example, with Render running every frame at 60 fps, the audit below runs roughly
        // every ninth frame.
        if (!changed && Time.unscaledTime < nextSlotAudit) return;
        nextSlotAudit = Time.unscaledTime + .15f;
        // An audit that finds both snapshots unchanged ends here, without redrawing any cell.
        if (!changed && seenBag.Matches(inventory) && seenKit.Matches(Npc.BoundKit)) return;
        slotsDirty = false;
        // The compared values are recorded before redrawing, so the next call compares against
        // what this refresh shows.
        shownRevision = Npc.PackRevision; shownAccessories = AccessoryProgression.Count; shownOpacity = alpha; slotTheme = Plugin.Theme.Value;
        RefreshSlots();
        // Snapshots are taken after the refresh, so the next audit compares against the state just
        // drawn.
        seenBag.Capture(inventory); seenKit.Capture(Npc.BoundKit);
    }

    /// <summary>
    /// Recomputes what each cell shows, then lays out pooled cells for reserve-kit and overflow
    /// items, growing the pool as needed.
    /// </summary>
    private void RefreshSlots()
    {
        var inventory = Npc.GetInventory();
        reserveKit.Clear(); overflow.Clear();
        // Pack items sitting on positions that are not available slots are collected as overflow.
        foreach (var item in inventory.GetAllItems()) if (!CompanionSlots.Available(inventory, item.m_gridPos)) overflow.Add(item);
        // Fixed slots first show whatever the pack holds at that slot's mapped position.
        for (var index = 0; index < displayed.Length; index++)
        {
            var position = CompanionSlots.Position(inventory, index);
            displayed[index] = inventory.GetItemAt(position.x, position.y);
        }
        // Weapons always go to reserve; the loop for them runs first, so weapons come before other
        // items in reserveKit. Each non-weapon fills the first empty equipment slot that accepts
        // it, or else goes to reserve.
        var fixedItems = Npc.BoundKit.GetAllItems();
        foreach (var item in fixedItems) if (item.IsWeapon()) reserveKit.Add(item);
        foreach (var item in fixedItems) if (!item.IsWeapon())
            {
                var slot = -1;
                // Only the equipment range is searched, so bound items never land in food, ammo or
                // misc slots.
                for (var index = 0; index < CompanionSlots.Equipment; index++) if (displayed[index] == null && CompanionSlots.Accepts(index, item)) { slot = index; break; }
                if (slot >= 0) displayed[slot] = item; else reserveKit.Add(item);
            }

        for (var index = 0; index < physicalCells; index++)
        {
            var cell = Cells[index];
            if (cell.Special >= 0)
            {
                // Slots still locked for the current accessory count are hidden, and any item they
                // show is cleared.
                var unlocked = CompanionSlots.Unlocked(cell.Special, AccessoryProgression.Count);
                Visible(cell, unlocked);
                if (!unlocked) { if (cell.Item != null) cell.Display(null, alpha); continue; }
            }
            cell.Display(cell.Special < 0 ? inventory.GetItemAt(cell.Position.x, cell.Position.y) : displayed[cell.Special], alpha);
        }

        // Reserve items go in the gear pane below its three fixed rows, three per row. Overflow
        // items go in the pack pane below the grid and its 23-unit label. For example, overflow
        // index 9 with 8 columns and 4 rows lands at x 48, y 23 + 5 * 48 + 23 = 286.
        for (var ordinal = 0; ordinal < reserveKit.Count + overflow.Count; ordinal++)
        {
            var weapon = ordinal < reserveKit.Count;
            var index = weapon ? ordinal : ordinal - reserveKit.Count;
            var item = weapon ? reserveKit[index] : overflow[index];
            var parent = weapon ? gearPane : bagPane;
            var x = (weapon ? index % 3 : index % shownColumns) * (Cell + Gap);
            // The trailing 23 applies only to overflow cells, to clear the excess label.
            var y = 23 + (weapon ? 3 + index / 3 : shownRows + index / shownColumns) * (Cell + Gap) + (weapon ? 0 : 23);
            // The pool grows by exactly one cell when the next ordinal reaches its end; otherwise
            // an existing cell is reused.
            if (physicalCells + ordinal == Cells.Count) AddCell(parent, x, y, CompanionTradeCell.KitSlot, item.m_gridPos, "");
            var cell = Cells[physicalCells + ordinal];
            // Reserve cells use KitSlot and overflow cells use -3; Receive refuses drops on either
            // and shows a message instead.
            cell.Special = weapon ? CompanionTradeCell.KitSlot : -3;
            cell.Position = item.m_gridPos;
            if (cell.transform.parent != parent) cell.transform.SetParent(parent, false);
            Widgets.At(cell, x, y, Cell, Cell);
            cell.gameObject.SetActive(true); cell.Display(item, alpha);
        }
        // Pooled cells that are no longer needed are hidden rather than destroyed.
        for (var index = physicalCells + reserveKit.Count + overflow.Count; index < Cells.Count; index++) Cells[index].gameObject.SetActive(false);
        // A hovered cell that has just been hidden is dropped; Hover then refreshes or hides the
        // tooltip.
        if (hovered)
        {
            hovered = hovered.gameObject.activeInHierarchy ? hovered : null;
            Hover(hovered);
        }
    }

    /// <summary>
    /// Returns the native player inventory's screen rectangle with a top-left origin. It covers the
    /// player panel together with its grid, or the grid alone when the panel is very large.
    /// </summary>
    internal Rect NativePackRect()
    {
        var native = InventoryGui.instance;
        var grid = native.m_playerGrid;
        var canvas = grid.GetComponentInParent<Canvas>();
        // RectTransformUtility expects a null camera for overlay canvases.
        Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        Rect bounds(RectTransform rt)
        {
            rt.GetWorldCorners(corners);
            var min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            var max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            // Corner 0 is bottom-left and corner 2 is top-right; subtracting y from the screen
            // height flips screen coordinates to top-down.
            return Rect.MinMaxRect(min.x, Screen.height - max.y, max.x, Screen.height - min.y);
        }
        var bag = bounds(native.m_player);
        var gridBounds = bounds(grid.transform as RectTransform);
        // A player panel taller than 80% or wider than 84% of the screen is ignored in favor of
        // the grid alone; otherwise the union of both is used.
        if (bag.height > Screen.height * .8f || bag.width > Screen.width * .84f) bag = gridBounds;
        else bag = Rect.MinMaxRect(Mathf.Min(bag.xMin, gridBounds.xMin), Mathf.Min(bag.yMin, gridBounds.yMin), Mathf.Max(bag.xMax, gridBounds.xMax), Mathf.Max(bag.yMax, gridBounds.yMax));
        return bag;
    }

    /// <summary>
    /// Lays the panel out again. Each call refreshes theme, cells, the header and the action bar,
    /// and positions the panel from screen size, scale and either the free position or the native
    /// pack's rectangle.
    /// </summary>
    internal void Render(Companion npc, Player player)
    {
        if (finished || !npc || !player || !InventoryGui.instance) return;
        // The panel stays hidden while the native split dialog is open or the wardrobe covers this
        // view.
        if (InventoryGui.instance.m_splitDialog.IsActive || GooWardrobe.CoversTrade(this)) { HidePanel(); return; }
        if (!Panel.gameObject.activeSelf) Panel.gameObject.SetActive(true);
        // Clears the selection once the item has left both the pack and the bound kit.
        if (selected != null && !npc.GetInventory().ContainsItem(selected) && !npc.BoundKit.ContainsItem(selected)) { selected = null; message = ""; }
        // After a language change, slot labels are rebuilt, the tooltip width is recomputed and
        // cells and carry text are forced to redraw.
        if (Widgets.RefreshLanguage(transform))
        {
            tipWidthLimit = 0f;
            foreach (var slot in Cells) if (slot.Special >= 0) slot.EmptyLabel = SlotName(slot.Special);
            slotsDirty = true; shownWeight = -1; message = "";
            if (hovered != null) Hover(hovered);
        }
        PaintTheme();
        ResizeBagGrid();
        RefreshSlotsIfChanged();
        PlayerBounds = NativePackRect();
        var ui = Widgets;
        // A free position uses 4 as the top limit. Otherwise the panel sits 8 units below the
        // native pack, clamped so at least 96 pixels remain at the bottom of the screen.
        var ySpace = FreePosition ? 4f : Mathf.Clamp(PlayerBounds.yMax + 8, 4, Screen.height - 96);
        // The base scale is screen height / 900, clamped to 0.55–2.4, times zoom, and never wider
        // than the screen. For example, at 1920×1080 with zoom 1 this is 1.2, since 1910 / 746 ≈
        // 2.56 does not limit it.
        var scale = Mathf.Min(Mathf.Clamp(Screen.height / 900f, .55f, 2.4f) * zoom, (Screen.width - 10) / Width);
        var compact = Plugin.BagLayout.Value == InventoryLayout.Compact;
        // The editor, navigation and preference heights depend on the editing state and the
        // layout; classic has no navigation bar.
        float editorHeight = Editing ? 127 : 0, navigationHeight = Plugin.BagLayout.Value == InventoryLayout.Classic ? 0 : 31, preferenceHeight = compact ? 76 : 50;
        var paneHeight = PlacePanes();
        // The action bar is 67 tall with a selection, 37 for the legend or a message, and 0
        // otherwise.
        var barHeight = selected != null ? 67 : Plugin.ShowOwnershipLegend.Value || message.Length > 0 ? 37 : 0;
        var fixedHeight = 38f + editorHeight + navigationHeight + (options ? preferenceHeight : 0) + barHeight + 8f;
        // Scale is lowered further so the fixed parts plus at least 58 units of list fit below
        // ySpace, but never below 0.2.
        scale = Mathf.Min(scale, Mathf.Max(.2f, (Screen.height - ySpace - 7) / (fixedHeight + 58)));
        // List height in unscaled units: the full content height if it fits in the remaining
        // screen space, at least 45, and scrollable beyond that.
        var listHeight = Mathf.Max(45, Mathf.Min(paneHeight, (Screen.height - ySpace - 7) / scale - fixedHeight));
        var height = fixedHeight + listHeight;
        // In anchored mode the panel starts at the native pack's left edge and slides right by the
        // normalized fraction of the remaining width.
        var xMin = Mathf.Clamp(PlayerBounds.xMin, 4, Mathf.Max(4, Screen.width - Width * scale - 4));
        var xSpace = Mathf.Max(0, Screen.width - Width * scale - xMin - 4);
        var yMaximum = Mathf.Max(0, Screen.height - ySpace - height * scale - 4);
        // Free mode converts the stored fractions to pixels, clamped so the scaled panel stays at
        // least 4 pixels inside the screen.
        var x = FreePosition ? Mathf.Clamp(screenPosition.x * Screen.width, 4, Mathf.Max(4, Screen.width - Width * scale - 4)) : xMin + normalized.x * xSpace;
        var y = FreePosition ? Mathf.Clamp(screenPosition.y * Screen.height, 4, Mathf.Max(4, Screen.height - height * scale - 4)) : ySpace + normalized.y * yMaximum;
        Panel.localScale = new Vector3(scale, scale, 1f);
        ui.At(Panel, x, y, Width, height);
        PanelBounds = new Rect(x, y, Width * scale, height * scale);
        // The backing alpha is opacity × 0.0075, meaning 75% of the panel's alpha; for example,
        // opacity 80 gives 0.6.
        backing.color = CompanionTheme.Opacity(Palette.Panel * .4f, alpha * .0075f);
        panelBackground.color = CompanionTheme.Opacity(Palette.Panel, alpha / 100f);
        headerBackground.color = CompanionTheme.Opacity(Palette.Band, alpha / 100f);
        nameText.color = Palette.Accent;

        // Compact without the legend uses the narrowest header widths; each name and weight width
        // below chooses among the three cases.
        var wide = compact && !Plugin.ShowOwnershipLegend.Value;
        var carryWidth = wide ? 111f : compact ? 142f : 276f;
        ui.At(header, 0, 0, Width, 37);
        ui.At(Pencil, 9, 5, 27, 26);
        ui.At(nameText, 44, 0, carryWidth, 35);
        ui.At(NameField, 44, 5, Mathf.Min(carryWidth, 235), 27);
        var weightX = wide ? 156f : compact ? 188f : 323f;
        var weightWidth = wide ? 70f : compact ? 83f : 142f;
        ui.At(carryCaption, weightX, 0, weightWidth, 16);
        ui.At(carryValue, weightX, 14, weightWidth, 22);
        var backWidth = compact ? 60f : 80f; var combatX = Width - 96 - backWidth;
        var chipEnd = Plugin.ShowOwnershipLegend.Value ? Width - 96 : combatX - 4;
        var chipStart = compact || !Plugin.ShowOwnershipLegend.Value ? weightX + weightWidth + 3 : Width - 277f;
        ui.At(active, chipStart, 0, chipEnd - chipStart, 36);
        ui.At(Back, Width - 91, 5, 81, 26);
        // The Combat button lives in the action bar when the legend is shown, and otherwise in the
        // header just left of Back.
        var actionsBar = Plugin.ShowOwnershipLegend.Value ? actions : header;
        if (Combat.transform.parent != actionsBar) Combat.transform.SetParent(actionsBar, false);
        if (Plugin.ShowOwnershipLegend.Value) ui.At(Combat, Width - 90, 3, 80, 26);
        else ui.At(Combat, combatX, 5, backWidth, 26);
        nameText.text = npc.GetHoverName();
        // The name label and the name field are mutually exclusive; the field appears only while
        // editing and only when the player may personalize the companion.
        nameText.gameObject.SetActive(!Editing || !npc.MayPersonalize(player));
        NameField.gameObject.SetActive(Editing && npc.MayPersonalize(player));
        active.text = string.Format(Plugin.Text("Aliments actifs · {0}/{1}", "Active foods · {0}/{1}"), npc.FedSlots, npc.WantedMeals);
        settings.gameObject.SetActive(Editing);
        ui.At(settings, 4, 37, Width - 8, editorHeight);
        if (Editing) PlaceEditor();
        scaleValue.text = Mathf.RoundToInt(zoom * 100f) + "%";
        opacityValue.text = Mathf.RoundToInt(alpha) + "%";

        // Sections stack top to bottom from a running y: a 38-unit header, editor, navigation,
        // list viewport, action bar, then preferences.
        float cursor = 38 + editorHeight;
        ui.At(navigation, 5, cursor, Width - 10, navigationHeight);
        cursor += navigationHeight;
        ui.At(viewport, 5, cursor, Width - 10, listHeight);
        Grid.sizeDelta = new Vector2(Width - 10, paneHeight);
        // Scrolling turns on only when the content exceeds the viewport by more than 1 unit.
        scroll.vertical = paneHeight > listHeight + 1;
        cursor += listHeight;
        ui.At(actions, 0, cursor, Width, barHeight);
        actions.gameObject.SetActive(barHeight > 0);
        DrawActions();
        cursor += barHeight;
        ui.At(preferences, 0, cursor, Width, preferenceHeight);
        preferences.gameObject.SetActive(options);
        if (options) { PlacePreference(learn, 0, preferenceHeight / 2); PlacePreference(reserve, preferenceHeight / 2, preferenceHeight / 2); }
        // Set without notification so syncing does not run the toggle callbacks that write data;
        // the ammo setting defaults to true.
        if (options) { learn.SetIsOnWithoutNotify(npc.Learns); reserve.SetIsOnWithoutNotify(npc.Data.GetBool("zsf_saveAmmo", true)); }
        // Saving waits until the mouse button is released and no panel drag is running, so slider
        // drags do not write configuration every frame.
        if (dirty && !ZInput.GetMouseButton(0) && !draggingPanel) Save();
        // Keeps the visible tooltip following the pointer on each layout pass.
        if (hovered != null && tip.gameObject.activeSelf) PositionTip();
    }

    /// <summary>
    /// Hides the panel and, through Hover(null), the tooltip; each is changed only when it is
    /// currently active.
    /// </summary>
    private void HidePanel() { if (Panel.gameObject.activeSelf) Panel.gameObject.SetActive(false); if (tip.gameObject.activeSelf) Hover(null); }

    /// <summary>
    /// The carry display updates every frame, but only while this companion is Mine.
    /// </summary>
    private void LateUpdate() { if (!finished && Npc && Npc.Mine) UpdateCarry(Npc); }

    /// <summary>
    /// Rewrites the header only when the rounded weight, the limit, the overload state or the flash
    /// phase changed since the last call.
    /// </summary>
    private void UpdateCarry(Companion npc)
    {
        var weight = npc.CarriedWeight;
        var limit = npc.CarryLimit;
        var overload = weight > limit;
        // While overloaded, the number turns red whenever sin(10t) is positive: half of each
        // period of about 0.63 s.
        var flash = overload && Mathf.Sin(Time.time * 10f) > 0f;
        var shown = Mathf.CeilToInt(weight);
        var total = Mathf.CeilToInt(limit);
        // A negative shownWeight means nothing has been shown yet, so the text is always written
        // on that call.
        if (shownWeight >= 0 && shown == shownWeight && total == shownLimit && overload == shownOverload && flash == shownFlash) return;
        // The caption changes only on the first call or when the overload state flips.
        if (shownWeight < 0 || overload != shownOverload) carryCaption.text = overload ? Plugin.Text("Surcharge", "Encumbered") : Plugin.Text("Poids", "Weight");
        carryValue.text = flash ? $"<color=red>{shown}</color>/{total}" : $"{shown}/{total}";
        shownWeight = shown; shownLimit = total; shownOverload = overload; shownFlash = flash;
    }

    /// <summary>
    /// Starts a panel drag only from the left button while editing. It records the pointer's offset
    /// from the panel's top-left corner in top-down coordinates.
    /// </summary>
    internal void StartMove(PointerEventData e)
    {
        if (!Editing || e.button != PointerEventData.InputButton.Left) return;
        draggingPanel = true;
        // Pointer y is flipped with Screen.height to match PanelBounds, which has a top-left
        // origin.
        pressOffset = new Vector2(e.position.x, Screen.height - e.position.y) - PanelBounds.position;
    }

    /// <summary>
    /// Moves the panel so the pointer keeps its recorded offset and stores the result as screen
    /// fractions. Saving is left to EndMove.
    /// </summary>
    internal void Move(PointerEventData e)
    {
        if (!Editing || !draggingPanel) return;
        var point = new Vector2(e.position.x, Screen.height - e.position.y) - pressOffset;
        // The corner is clamped to keep the scaled panel 4 pixels inside the screen, then divided
        // by screen size; for example, x 960 on a 1920-wide screen is stored as 0.5.
        screenPosition = new Vector2(Mathf.Clamp(point.x, 4, Mathf.Max(4, Screen.width - PanelBounds.width - 4)) / Screen.width,
            Mathf.Clamp(point.y, 4, Mathf.Max(4, Screen.height - PanelBounds.height - 4)) / Screen.height);
        dirty = true;
    }

    /// <summary>
    /// Ends a drag and saves at once, because Render defers saving while draggingPanel is true.
    /// </summary>
    internal void EndMove()
    {
        if (draggingPanel) { draggingPanel = false; Save(); }
    }

    /// <summary>
    /// Writes scale, opacity and position to configuration, then clears the dirty flag.
    /// </summary>
    private void Save()
    {
        Plugin.TradeScale.Value = zoom;
        Plugin.TradeOpacity.Value = alpha;
        savedPosition.Value = screenPosition;
        dirty = false;
    }

    /// <summary>
    /// True only when the companion exists, is Mine, and lets the local player personalize it.
    /// </summary>
    private bool CanManage() => Npc && Npc.Mine && Npc.MayPersonalize(Player.m_localPlayer);

    /// <summary>
    /// Leaving the editor applies the rename when the player may manage the companion. Entering
    /// loads the saved name and redraws at once so the field exists before it is focused.
    /// </summary>
    private void ToggleEditor()
    {
        if (Editing)
        {
            // A rejected rename keeps the editor open and shows the naming rule. The last argument
            // passes whether the field is blank.
            if (CanManage() && !Npc.Rename(Player.m_localPlayer, NameField.text, string.IsNullOrWhiteSpace(NameField.text)))
            {
                message = Plugin.Text("Le nom peut contenir jusqu’à 24 lettres, chiffres, espaces, apostrophes ou tirets.",
                    "Use up to 24 letters, digits, spaces, apostrophes or hyphens.");
                return;
            }
            CancelEdit();
        }
        else
        {
            // Render runs here so the name field is active before Select and ActivateInputField
            // are called.
            Editing = true; message = ""; NameField.text = Npc.SavedName; Render(Npc, Player.m_localPlayer);
            if (CanManage()) { NameField.Select(); NameField.ActivateInputField(); }
        }
    }

    /// <summary>
    /// Game bindings whose presses are reset while the name field has focus, so typing does not
    /// also trigger them.
    /// </summary>
    private static readonly string[] nameBindings = { "Inventory", "Use" };
    /// <summary>
    /// Runs only while editing with the name field focused. It swallows the listed bindings and
    /// lets Return or keypad Enter confirm the name.
    /// </summary>
    private void Update()
    {
        if (!Editing || !NameField.isFocused) return;
        foreach (var binding in nameBindings) if (ZInput.GetButtonDown(binding)) ZInput.ResetButtonStatus(binding);
        // Confirming goes through ToggleEditor, so a rejected name keeps the editor open just as
        // clicking the pencil would.
        if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) ToggleEditor();
    }

    /// <summary>
    /// Ends any panel drag (which saves), closes the editor, clears the message, and saves pending
    /// slider changes.
    /// </summary>
    internal void CancelEdit() { EndMove(); Editing = false; message = ""; if (dirty) Save(); }
    /// <summary>
    /// Saves pending changes and deactivates the object instead of destroying it; finished makes
    /// later Render and LateUpdate calls do nothing.
    /// </summary>
    internal void Finish() { GooWardrobe.End(this); if (dirty) Save(); finished = true; gameObject.SetActive(false); }

    /// <summary>
    /// Ownership text: personal items are shown as bound to the companion, and all others as
    /// takeable.
    /// </summary>
    internal string Origin(ItemDrop.ItemData it) => Npc.IsPersonalItem(it)
        ? string.Format(Plugin.Text("Lié à {0}", "Bound to {0}"), Npc.GetHoverName())
        : Plugin.Text("Non lié · récupérable", "Unbound · can be taken back");

    /// <summary>
    /// Prefers the wardrobe's name for the item and falls back to the localized shared name when
    /// that is null.
    /// </summary>
    private static string ItemName(ItemDrop.ItemData item) => GooWardrobe.Name(item) ?? Localization.instance.Localize(item.m_shared.m_name);

    /// <summary>
    /// Records the hovered cell and shows the tooltip only when that cell holds an item. A change
    /// of text resets the width cache so PositionTip measures it again.
    /// </summary>
    internal void Hover(CompanionTradeCell cell)
    {
        hovered = cell;
        var item = cell ? cell.Item : null;
        tip.gameObject.SetActive(item != null);
        if (item == null) return;
        var binding = cell.FixedWeapon
            ? string.Format(Plugin.Text("Arme liée à {0} · Case bonus fixe", "Bound to {0} · Fixed bonus slot"), Npc.GetHoverName())
            : Origin(item);
        var overlay = ItemName(item) + "\n" + binding;
        // Setting tipWidthLimit to 0 makes PositionTip recompute the tooltip size for the new
        // text.
        if (tipText.text != overlay) { tipText.text = overlay; tipWidthLimit = 0; }
        PositionTip();
    }

    /// <summary>
    /// Sizes the tooltip to its text and places it below and to the right of the pointer, clamped
    /// inside the screen.
    /// </summary>
    private void PositionTip()
    {
        var pointer = ZInput.pointerPosition;
        var zoom = Panel.localScale.x;
        // The tooltip copies the panel's scale so its text matches the panel size.
        if (tip.localScale.x != zoom) tip.localScale = new Vector3(zoom, zoom, 1);
        var margin = 3f;
        var maxWidth = Mathf.Max(1f, Mathf.Min(365f, (Screen.width - 6) / zoom));
        // Width and height are recomputed only when the width cap changes, which includes the 0
        // reset after new text or a language change.
        if (maxWidth != tipWidthLimit)
        {
            tipWidthLimit = maxWidth;
            // Preferred text width plus 22, kept between min(118, cap) and the cap, which is at
            // most 365 units and no wider than the screen at this scale.
            var tipWidth = Mathf.Clamp(tipText.preferredWidth + 22f, Mathf.Min(118f, maxWidth), maxWidth);
            var contentWidth = Mathf.Max(1f, tipWidth - 16f);
            tipText.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, contentWidth);
            // Height must describe the final wrap, not the old full-width text.
            var height = Mathf.Max(45f, tipText.preferredHeight + 8f);
            tip.sizeDelta = new Vector2(tipWidth, height);
            Widgets.At(tipText, 9, 2, contentWidth, height - 4);
        }
        // Offsets the tooltip 14 pixels right of and 19 below the pointer. Both axes are clamped 3
        // pixels inside the screen using the scaled size, and y is negated for the top-anchored
        // position.
        var x = Mathf.Clamp(pointer.x + 14, margin, Screen.width - tip.sizeDelta.x * zoom - margin);
        var lowerY = Screen.height - pointer.y + 19;
        var y = Mathf.Clamp(lowerY, margin, Screen.height - tip.sizeDelta.y * zoom - margin);
        tip.anchoredPosition = new Vector2(x, -y);
    }

    /// <summary>
    /// Selects the item with its whole stack as the take-back quantity and redraws. Null is
    /// ignored.
    /// </summary>
    internal void Inspect(ItemDrop.ItemData item)
    {
        if (item == null) return;
        selected = item; quantity = item.m_stack; message = ""; Hover(null); Render(Npc, Player.m_localPlayer);
    }

    /// <summary>
    /// Cosmetic edits need an unfinished view that is the active trade panel, a visible native
    /// inventory, a manager, this item selected, and the item still held in the pack or the bound
    /// kit.
    /// </summary>
    internal bool AllowsCosmeticEdit(ItemDrop.ItemData item)
    {
        return !finished && item != null && selected == item && Dialogue.tradePanel == this && InventoryGui.IsVisible() &&
            CanManage() && (Npc.GetInventory().ContainsItem(item) || Npc.BoundKit.ContainsItem(item));
    }

    /// <summary>
    /// Forces the next Render to refresh every cell.
    /// </summary>
    internal void InvalidateCosmeticSlots() => slotsDirty = true;

    /// <summary>
    /// While the wardrobe is open the panel is hidden, and Render keeps it hidden as long as the
    /// wardrobe covers this view.
    /// </summary>
    private void OpenAppearance()
    {
        Hover(null);
        // When the wardrobe does not open, a message asks the player to reopen the inventory.
        if (GooWardrobe.Open(this, selected))
        {
            Panel.gameObject.SetActive(false);
            return;
        }
        message = Plugin.Text("Ferme et rouvre l’inventaire pour modifier l’apparence.", "Reopen the inventory to edit this appearance.");
    }

    /// <summary>
    /// Fills the action bar. With nothing selected it shows the legend or the message. With a
    /// selection it shows the item line, and for non-personal items the quantity, take-back and
    /// action buttons; the appearance button shows only when a cosmetic edit is allowed.
    /// </summary>
    private void DrawActions()
    {
        var ui = Widgets;
        var item = selected;
        // entrusted holds for items that are not personal. Only these show the quantity, take-back and
        // use controls.
        var entrusted = item != null && !Npc.IsPersonalItem(item);
        // The legend shows only when nothing is selected, no message is pending, and the legend
        // setting is on.
        var showOwnershipLegend = item == null && message.Length == 0 && Plugin.ShowOwnershipLegend.Value;
        legend.gameObject.SetActive(item == null && (showOwnershipLegend || message.Length > 0));
        legendLock.gameObject.SetActive(showOwnershipLegend);
        legendGift.gameObject.SetActive(showOwnershipLegend);
        if (showOwnershipLegend)
        {
            var boundText = string.Format(Plugin.Text("Lié à {0}", "Bound to {0}"), Npc.GetHoverName());
            legend.text = boundText;
            // The bound text is measured alone so the gift mark can sit after it, at x = 7 + 22 +
            // 3 + width + 12 = width + 44.
            var boundWidth = legend.preferredWidth;
            legend.text = boundText + "          " + Plugin.Text("Non lié · récupérable", "Unbound · can be taken back");
            const float markStep = 22f; const float markWidth = 14f;
            ui.At(legendLock, 10, 10, markWidth, markWidth);
            // The gift mark is a 9-unit square one unit lower than the 14-unit lock mark.
            ui.At(legendGift, 7 + markStep + 3 + boundWidth + 12, 11, 9, 9);
        }
        else if (item == null && message.Length > 0) legend.text = message;
        ui.At(legend, showOwnershipLegend ? 31 : 12, 0, Width - 127, 34);
        selectedText.gameObject.SetActive(item != null); count.gameObject.SetActive(entrusted && item.m_stack > 1);
        QuantitySlider.gameObject.SetActive(entrusted && item.m_stack > 1); Take.gameObject.SetActive(entrusted);
        action.gameObject.SetActive(false);
        var appearance = GooWardrobe.Available(item) && AllowsCosmeticEdit(item);
        AppearanceButton.gameObject.SetActive(appearance);
        if (item == null) return;
        selectedText.text = message.Length > 0 ? message : ItemName(item) + "   ·   " + Origin(item);
        ui.At(selectedText, 12, 0, Width - 118, 28);
        // Keeps the quantity valid if the stack shrank; for example, 12 chosen from a stack that
        // dropped to 5 becomes 5.
        quantity = Mathf.Clamp(quantity, 1, item.m_stack);
        QuantitySlider.maxValue = item.m_stack;
        QuantitySlider.SetValueWithoutNotify(quantity);
        count.text = quantity + " / " + item.m_stack;
        ui.At(count, 12, 30, 71, 26);
        ui.At(QuantitySlider, 89, 32, 160, 22);
        // Buttons shift right to x 263 only when the quantity controls are shown, which requires a
        // stack larger than 1.
        var buttonX = item.m_stack > 1 ? 263f : 12f;
        ui.At(Take, buttonX, 30, 104, 27);
        if (appearance) ui.At(AppearanceButton, entrusted ? buttonX + 226f : 12f, 30, 117, 27);
        if (!entrusted) return;
        // Action label: potions drink, and ammo shows its reserved state. A wearable that is
        // neither equipped nor an active accessory gets Equip, except a utility item needs a free
        // accessory slot. Any other item shows no action button.
        var text =
            Gear.Potion(item) ? Plugin.Text("Boire", "Drink") :
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ?
                (Npc.Reserved(item) ? Plugin.Text("Réservée", "Reserved") : Plugin.Text("Ordinaire", "Ordinary")) :
            Gear.Wearable(item) && !Npc.IsItemEquiped(item) && !Npc.AccessoryActive(item) &&
                (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || Npc.FindAccessorySlot(item, out _)) ? Plugin.Text("Équiper", "Equip") : null;
        if (text == null) return;
        action.gameObject.SetActive(true);
        action.GetComponentInChildren<Text>().text = text;
        ui.At(action, buttonX + 113f, 30, 105, 27);
    }

    /// <summary>
    /// Acts on the selected item only if the companion exists, is held in dialogue with the player,
    /// and the item is in its pack; bound-kit items are excluded.
    /// </summary>
    private void UseSelected()
    {
        var player = Player.m_localPlayer;
        // A failed check returns without touching the message, so the previous status stays.
        if (!Npc || !Npc.HoldDialogue(player) || !Npc.GetInventory().ContainsItem(selected)) return;
        if (Gear.Potion(selected))
        {
            message = Npc.Drink(selected) ? "" : Npc.StaminaOutsideCombat(selected)
                ? Plugin.Text("Endurance · En combat uniquement", "Stamina · Combat only")
                : Plugin.Text("Potion en recharge.", "Potion on cooldown.");
        }
        else if (selected.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) Npc.ToggleAmmo(player, selected);
        else if (selected.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
        {
            if (Npc.FindAccessorySlot(selected, out var accessory)) Npc.MoveInPack(player, selected, accessory);
        }
        else { Npc.ChooseItem(selected); Npc.SavePack(); }
    }

    /// <summary>
    /// Moves the chosen quantity of a non-personal selection to the player. Transfer returns an
    /// error message, and an empty string means success.
    /// </summary>
    internal void TakeSelected()
    {
        if (selected == null || Npc.IsPersonalItem(selected)) return;
        // false selects the take-back direction of Transfer; Receive passes true for deposits.
        message = Npc.Transfer(Player.m_localPlayer, selected, false, quantity);
        if (message.Length == 0) selected = null;
        Hover(null);
    }

    /// <summary>
    /// Called by drop targets. It returns false when the game should handle the drop itself, which
    /// covers a missing GUI or player, an open split dialog, or a drag that did not come from the
    /// player's inventory. Otherwise it consumes the drop and returns true.
    /// </summary>
    internal bool Receive(int special = -1)
    {
        var native = InventoryGui.instance;
        var player = Player.m_localPlayer;
        if (!native || native.m_splitDialog.IsActive || !player || !Npc ||
            Source(native) != player.GetInventory() || Dragged(native) == null) return false;
        // Drops on reserve or overflow cells are consumed with a message instead of being moved.
        if (special == CompanionTradeCell.KitSlot) { message = Plugin.Text("Case fixe", "Fixed slot"); return true; }
        if (special == -3) { message = Plugin.Text("À récupérer", "Items to withdraw"); return true; }
        var dragged = Dragged(native);
        // A second drop in the same frame returns true without transferring again.
        if (dragFrame == Time.frameCount) return true;
        dragFrame = Time.frameCount;
        selected = null;
        // Deposits the native drag amount, passing the target slot (-1 for any pack position).
        message = Npc.Transfer(player, dragged, true, Amount(native), special);
        if (message.Length == 0)
        {
            // Only a successful deposit clears the native drag and ends split-dropping, so a
            // failed one leaves the item on the cursor.
            SetDrag(native, null, null, 1);
            EndSplit(native, false);
        }
        Hover(null);
        return true;
    }

    /// <summary>
    /// Moves an item between two cells of this view. Drops onto reserve cells are refused, and a
    /// redraw follows only when the companion accepts the move.
    /// </summary>
    internal bool Rearrange(CompanionTradeCell from, CompanionTradeCell to)
    {
        // Both cells must belong to this view and differ, and the source must hold an item.
        if (!from || !to || from == to || from.Item == null || from.NpcView != this || to.NpcView != this || to.Special == CompanionTradeCell.KitSlot) return false;
        if (!Npc.MoveInPack(Player.m_localPlayer, from.Item, to.Position)) return false;
        Hover(null);
        Render(Npc, Player.m_localPlayer);
        return true;
    }

    /// <summary>
    /// Dragging a non-personal item out onto the native pack selects it, then takes the whole
    /// stack, since Inspect set quantity to the stack size.
    /// </summary>
    internal void DragOut(ItemDrop.ItemData item, PointerEventData e)
    {
        if (item == null || Npc.IsPersonalItem(item)) return;
        // Drop points are flipped to top-down coordinates to match PlayerBounds.
        if (!PlayerBounds.Contains(new Vector2(e.position.x, Screen.height - e.position.y))) return;
        Inspect(item);
        // Holding either Shift key only selects the item with quantity 1, so the player can adjust
        // the amount before taking it.
        if (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true)) { quantity = 1; return; }
        TakeSelected();
    }

    /// <summary>
    /// Harmony postfix on InventoryGui.ShowSplitDialog. If the split dialog is active while a trade
    /// panel exists, it hides the panel right away instead of waiting for the next Render.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "ShowSplitDialog")]
    private static class NativeSplit
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (__instance.m_splitDialog.IsActive && Dialogue.tradePanel) Dialogue.tradePanel.HidePanel();
        }
    }
}
