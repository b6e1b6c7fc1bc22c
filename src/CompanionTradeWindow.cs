/*
 * Builds and drives the companion trade panel in Unity UI. TradeWidget creates controls anchored
 * at their parent's top-left and tracks localized labels, so a language switch can reapply font
 * and text. CompanionTradeCell draws one inventory cell and routes clicks, drops and drags to its
 * CompanionTradeView. Drags it does not handle go to the enclosing ScrollRect. CompanionPanelDrag
 * and CompanionDropTarget forward header moves and panel-wide drops to the same view. VariantGroup
 * keeps a biome's kit spawn rates as per-mille values bound to percentage config entries and
 * normalized to a total of 1000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ellavex.SagaCompanions
{
    // Builds the trade window's controls; labels follow the current language and font.
    internal sealed class TradeWidget
    {
        internal readonly Sprite SlotSprite, PanelSprite;
        private readonly Font nativeFont;
        private Font font;
        private GameLanguage language;
        /// <summary>
        /// Pairs each localized Text with the function that produces its string; RefreshLanguage
        /// reruns these functions.
        /// </summary>
        private readonly List<(Text Label, Func<string> Text)> labels = new List<(Text, Func<string>)>();

        /// <summary>
        /// Registers the control's own Text, or else the first Text beneath it with inactive
        /// children included, and sets its string at once.
        /// </summary>
        internal T Localize<T>(T control, Func<string> translate) where T : Component
        {
            Text text = control as Text ?? control.GetComponentInChildren<Text>(true);
            labels.Add((text, translate));
            text.text = translate();
            return control;
        }
        /// <summary>
        /// Returns false and does nothing while Words.Current matches the cached language.
        /// Otherwise it swaps the font on every Text under root, inactive ones too, reruns every
        /// registered translator and returns true.
        /// </summary>
        internal bool RefreshLanguage(Transform root)
        {
            if (language == Words.Current) return false;
            language = Words.Current;
            font = Words.InterfaceFont() ?? nativeFont;
            foreach (Text text in root.GetComponentsInChildren<Text>(true)) text.font = font;
            foreach (var label in labels) label.Label.text = label.Text();
            return true;
        }
        /// <summary>
        /// Takes the native inventory element's font, or the built-in LegacyRuntime font if that is
        /// missing. PanelSprite is the first sprite-bearing image named bkg, Bkg or Background
        /// under the player panel, and stays null if none matches.
        /// </summary>
        internal TradeWidget(InventoryGui native)
        {
            InventoryElement element = native.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>();
            SlotSprite = CompanionInventoryArt.Cell;
            foreach (Image image in native.m_player.GetComponentsInChildren<Image>(true))
                if (image.sprite && (image.name == "bkg" || image.name == "Bkg" || image.name == "Background")) { PanelSprite = image.sprite; break; }
            nativeFont = element.m_amount.font?.sourceFontFile ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            language = Words.Current;
            font = Words.InterfaceFont() ?? nativeFont;
        }

        internal RectTransform Rect(Transform parent, string name)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            // Pivot and anchors at the parent's top-left, so positions are pixels measured right
            // and down from that corner.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0, 1);
            return rect;
        }
        internal void At(Component component, float x, float y, float w, float h)
        {
            var r = component.transform as RectTransform;
            // The y is negated because UI y grows upward while callers measure downward from the
            // top.
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }
        internal void Stretch(RectTransform r, float margin = 0)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.one * margin; r.offsetMax = -Vector2.one * margin;
        }
        /// <summary>
        /// Images ignore raycasts unless hit is set, so decoration does not block clicks. Sprites
        /// with borders are sliced, so their corners stay intact when stretched.
        /// </summary>
        internal Image Image(RectTransform r, Sprite sprite, Color color, bool hit = false)
        {
            var image = r.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = hit;
            if (sprite && sprite.border.sqrMagnitude > 0) image.type = UnityEngine.UI.Image.Type.Sliced;
            return image;
        }
        /// <summary>
        /// Uses the current font, wraps horizontally and truncates vertically, turns rich text off,
        /// and adds a dark shadow one pixel down and to the right.
        /// </summary>
        internal Text Label(Transform parent, string name, string text, int size, FontStyle style = FontStyle.Normal)
        {
            var rect = Rect(parent, name);
            var label = rect.gameObject.AddComponent<Text>();
            label.font = font; label.fontSize = size; label.fontStyle = style;
            label.alignment = TextAnchor.MiddleLeft;
            label.verticalOverflow = VerticalWrapMode.Truncate; label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.supportRichText = false;
            label.raycastTarget = false; label.text = text;
            var shadow = rect.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.85f);
            shadow.effectDistance = new Vector2(1, -1);
            return label;
        }
        private RectTransform Bar(RectTransform r, string name, Color c, float x, float y, float w, float h)
        {
            RectTransform sign = Rect(r, name);
            Image(sign, null, c);
            At(sign, x, y, w, h);
            return sign;
        }
        // Protection lock: pictograph instead of a font glyph.
        internal RectTransform Lock(Transform parent)
        {
            RectTransform sign = Rect(parent, "Bound");
            Image(sign, CompanionInventoryArt.Padlock, Color.white);
            return sign;
        }
        // Character-free entrustment mark drawn from two bars.
        internal RectTransform GiftMark(Transform parent)
        {
            RectTransform sign = Rect(parent, "Entrusted");
            Color c = new Color(0.54f, 0.94f, 0.88f);
            // Together with the next bar this forms an L-shaped corner: an 8×2 top bar and a 2×6
            // bar below its left end.
            Bar(sign, "Top", c, 0, 0, 8, 2);
            Bar(sign, "Left", c, 0, 2, 2, 6);
            return sign;
        }
        // Annotation pen: a tilted bar.
        internal void Pen(RectTransform r)
        {
            // A 17×3 bar rotated 43 degrees about its top-left pivot.
            RectTransform nib = Bar(r, "Stylus", new Color(1, 0.82f, 0.42f), 6, 16, 17, 3);
            nib.localEulerAngles = new Vector3(0, 0, 43);
        }
        internal Button Button(Transform parent, string name, string label, UnityEngine.Events.UnityAction onClick)
        {
            var rect = Rect(parent, name);
            // The slot-sprite background is the button's click and tint target; the label is
            // stretched over it and centred.
            var image = Image(rect, SlotSprite, new Color(0.37f, 0.47f, 0.44f), true);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(onClick);
            Text text = Label(rect, "Label", label, 14);
            text.alignment = TextAnchor.MiddleCenter;
            Stretch(text.rectTransform, 0);
            return button;
        }
        internal Slider Slider(Transform parent, string name, float min, float max, float value, UnityEngine.Events.UnityAction<float> changed)
        {
            var rect = Rect(parent, name);
            // The transparent root is the hit area. The visible track is the middle band from 38%
            // to 62% of the height.
            Image(rect, null, Color.clear, true);
            RectTransform trackBox = Rect(rect, "Track");
            Image(trackBox, null, new Color(0.18f, 0.28f, 0.28f));
            trackBox.anchorMin = new Vector2(0, 0.38f); trackBox.anchorMax = new Vector2(1, 0.62f);
            trackBox.offsetMin = new Vector2(6, 0); trackBox.offsetMax = new Vector2(-6, 0);
            RectTransform area = Rect(rect, "Slide area");
            // Inset by 6 pixels like the track, so the handle centre stops at the track's ends.
            Stretch(area, 0); area.offsetMin = new Vector2(6, 0); area.offsetMax = new Vector2(-6, 0);
            RectTransform grip = Rect(area, "Handle");
            var handle = Image(grip, SlotSprite, new Color(0.95f, 0.76f, 0.4f), true);
            grip.pivot = new Vector2(0.5f, 0.5f);
            // Twelve pixels wide. Once the Slider drives the handle's anchors to the full area
            // height, the −4 makes it 4 pixels shorter than the area.
            grip.sizeDelta = new Vector2(12, -4);
            var slider = rect.gameObject.AddComponent<Slider>();
            slider.handleRect = grip;
            slider.targetGraphic = handle;
            slider.minValue = min; slider.maxValue = max;
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.AddListener(changed);
            return slider;
        }
        internal Toggle Toggle(Transform parent, string title, UnityEngine.Events.UnityAction<bool> changed)
        {
            var rect = Rect(parent, title);
            Image(rect, null, Color.clear, true);
            RectTransform box = Bar(rect, "Box", new Color(0.25f, 0.36f, 0.35f), 2, 4, 16, 16);
            // The 8×8 check at (6, 8) is centred in the 16×16 box at (2, 4); the Toggle shows it
            // only while on.
            RectTransform check = Bar(rect, "Check", new Color(0.57f, 0.91f, 0.78f), 6, 8, 8, 8);
            Text text = Label(rect, "Label", title, 14);
            At(text, 24, 0, 625, 24);
            var toggle = rect.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box.GetComponent<Image>();
            toggle.graphic = check.GetComponent<Image>();
            toggle.onValueChanged.AddListener(changed);
            return toggle;
        }
        internal InputField Input(Transform parent)
        {
            var rect = Rect(parent, "Name field");
            var image = Image(rect, SlotSprite, new Color(0.21f, 0.34f, 0.34f), true);
            Text text = Label(rect, "Text", "", 17, FontStyle.Bold);
            Stretch(text.rectTransform, 3);
            var input = rect.gameObject.AddComponent<InputField>();
            input.textComponent = text;
            input.targetGraphic = image;
            input.characterLimit = 96;
            return input;
        }
    }

    // One slot of the trade grid. Entrusted items drag out; other drags scroll the view.
    internal sealed class CompanionTradeCell : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        /// <summary>
        /// Special value that marks the cell holding the companion's kit weapon rather than a
        /// numbered grid slot.
        /// </summary>
        internal const int KitSlot = -2;
        internal int Special; internal Vector2i Position; internal ItemDrop.ItemData Item;
        internal RectTransform Mark, Gift;
        /// <summary>
        /// True only for a personal weapon shown in the kit cell.
        /// </summary>
        internal static bool IsKitWeapon(int slot, ItemDrop.ItemData item, bool personal)
            => slot == KitSlot && personal && item != null && item.IsWeapon();
        internal bool FixedWeapon { get; private set; }
        internal Text Caption; internal CompanionTradeView NpcView => view;
        internal string EmptyLabel { private get; set; }
        private CompanionTradeView view;
        private Image background, icon, durability, equipped, kitStripe;
        private Text amount, quality;
        private bool dragging;

        /// <summary>
        /// Layers the parts over a clickable background: icon inset 2 pixels, slot caption
        /// top-left, quality top-right, stack count bottom-right, durability and equipped bars near
        /// the bottom, and the lock and entrusted marks in the top-left corner.
        /// </summary>
        internal void Build(CompanionTradeView v, int special, Vector2i pos, string label)
        {
            view = v;
            Special = special; Position = pos; EmptyLabel = label;
            TradeWidget widgets = v.Widgets;
            var r = transform as RectTransform;
            background = widgets.Image(r, widgets.SlotSprite, new Color(0.18f, 0.3f, 0.32f), true);
            icon = widgets.Image(widgets.Rect(r, "Item"), null, Color.white);
            widgets.Stretch(icon.rectTransform, 2f);
            icon.preserveAspect = true;
            Caption = widgets.Label(r, "Slot", label, 10, FontStyle.Bold);
            widgets.At(Caption, 3, 1, 41, 13);
            Caption.color = new Color(0.73f, 0.86f, 0.87f);
            quality = widgets.Label(r, "Quality", "", 12, FontStyle.Bold);
            quality.alignment = TextAnchor.UpperRight;
            quality.color = new Color(1, 0.81f, 0.34f);
            widgets.At(quality, 22, 0, 21, 17);
            amount = widgets.Label(r, "Count", "", 12, FontStyle.Bold);
            amount.alignment = TextAnchor.LowerRight;
            widgets.At(amount, 0, 27, 44, 18);
            durability = widgets.Image(widgets.Rect(r, "Durability"), null, new Color(0.91f, 0.9f, 0.84f));
            equipped = widgets.Image(widgets.Rect(r, "Equipped"), null, new Color(0.51f, 0.87f, 1.0f));
            widgets.At(equipped, 3, 43, 40, 2);
            Mark = widgets.Lock(r);
            widgets.At(Mark, 1, 1, 15, 15);
            Gift = widgets.GiftMark(r);
            widgets.At(Gift, 2, 2, 9, 9);
        }

        /// <summary>
        /// Opacity is a percentage and is scaled by 0.01. The weapon stripe is created the first
        /// time a kit weapon shows and is only toggled afterwards. Its alpha runs from 0.55 to 1,
        /// so opacity 50 gives 0.775.
        /// </summary>
        internal void Display(ItemDrop.ItemData item, float opacity)
        {
            Item = item;
            bool has = item != null;
            bool personal = has && view.Npc.IsPersonalItem(item);
            FixedWeapon = IsKitWeapon(Special, item, personal);
            if (FixedWeapon && !kitStripe)
            {
                kitStripe = view.Widgets.Image(view.Widgets.Rect(transform, "Fixed weapon"), null, Color.white);
                view.Widgets.At(kitStripe, 2, 18, 2, 19);
            }
            if (kitStripe)
            {
                kitStripe.enabled = FixedWeapon;
                kitStripe.color = CompanionTheme.Opacity(view.Palette.Accent, Mathf.Lerp(0.55f, 1f, opacity * 0.01f));
            }
            // Fixed weapon: tinted cell with an accent rail
            Color fill = FixedWeapon ? Color.Lerp(view.Palette.Slot, view.Palette.Accent, 0.18f) : view.Palette.Slot;
            background.color = CompanionTheme.Opacity(fill, opacity * 0.01f);
            Caption.color = view.Palette.Accent;
            icon.enabled = has;
            icon.sprite = GooWardrobe.Icon(item);
            Mark.gameObject.SetActive(personal);
            // The lock marks personal gear and the entrusted mark any other item. An empty cell
            // shows neither and shows its slot caption instead.
            Gift.gameObject.SetActive(has && !personal);
            Caption.text = has ? "" : EmptyLabel;
            // Only stackable items show a count, written as stack/max, for example 20/50.
            amount.text = has && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            quality.text = has && item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            durability.enabled = has && item.m_shared.m_useDurability;
            // Bar width follows durability: 50% draws 20 of 40 pixels.
            if (durability.enabled) view.Widgets.At(durability, 3, 40, 40 * Mathf.Clamp01(item.GetDurabilityPercentage()), 2);
            equipped.enabled = has && (view.Npc.IsItemEquiped(item) || view.Npc.AccessoryActive(item));
        }

        public void OnPointerEnter(PointerEventData e) { view.Hover(this); }
        public void OnPointerExit(PointerEventData e) { view.Hover(null); }
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            // The view first gets the chance to receive into this slot; only if it reports nothing
            // received does the click inspect the cell's item.
            if (view.Receive(Special)) return;
            view.Inspect(Item);
        }
        public void OnDrop(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || view.Receive(Special)) return;
            // A drop the view does not receive is treated as a move from the dragged object's cell
            // to this one.
            if (e.pointerDrag) view.Rearrange(e.pointerDrag.GetComponentInParent<CompanionTradeCell>(), this);
        }
        // Only entrusted items drag out; the companion's personal gear stays.
        public void OnBeginDrag(PointerEventData e)
        {
            // Decided once at drag start. For personal items and empty cells the whole drag, from
            // begin to end, goes to the scroll view, so scrolling still works over cells.
            dragging = Item != null && !view.Npc.IsPersonalItem(Item);
            view.Hover(null);
            if (!dragging) Forward(e, 0);
        }
        public void OnDrag(PointerEventData e) { if (!dragging) Forward(e, 1); }
        public void OnEndDrag(PointerEventData e)
        {
            if (dragging) view.DragOut(Item, e); else Forward(e, 2);
            dragging = false;
        }
        /// <summary>
        /// Action 0 begins the drag, 1 continues it and any other value ends it, all on the nearest
        /// parent ScrollRect; with no ScrollRect the event is dropped.
        /// </summary>
        private void Forward(PointerEventData e, int action)
        {
            ScrollRect scroll = GetComponentInParent<ScrollRect>();
            if (!scroll) return;
            if (action == 0) scroll.OnBeginDrag(e);
            else if (action == 1) scroll.OnDrag(e);
            else scroll.OnEndDrag(e);
        }
    }

    // Header handle that moves the panel.
    internal sealed class CompanionPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal CompanionTradeView View;
        public void OnBeginDrag(PointerEventData e) { View.StartMove(e); }
        public void OnDrag(PointerEventData e) { View.Move(e); }
        public void OnEndDrag(PointerEventData e) { View.EndMove(); }
    }

    // Left click or drop on the panel receives into no particular slot.
    internal sealed class CompanionDropTarget : MonoBehaviour, IPointerClickHandler, IDropHandler
    {
        internal CompanionTradeView View;
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) View.Receive(-1); }
        public void OnDrop(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) View.Receive(-1); }
    }

    // One biome's weighted regional kits, bound to the config file.
    internal sealed class VariantGroup
    {
        internal readonly Heightmap.Biome Biome;
        internal readonly RegionalKit[] Kits;
        /// <summary>
        /// Defaults are per-mille rates. Each config default is that value divided by 10, read as a
        /// percentage.
        /// </summary>
        internal readonly int[] Defaults;
        internal int[] Rates;
        private readonly ConfigEntry<float>[] settings;
        private ConfigFile config;
        internal VariantGroup(Heightmap.Biome biome, RegionalKit[] kits, params int[] defaults)
        { Biome = biome; Kits = kits; Defaults = defaults; Rates = (int[])defaults.Clone(); settings = new ConfigEntry<float>[kits.Length]; }
        internal void Bind(ConfigFile file)
        {
            config = file;
            for (int i = 0; i < Kits.Length; i++)
                settings[i] = file.Bind("Regional variants - " + Biome, Kits[i].Id, Defaults[i] / 10f,
                    new ConfigDescription("Spawn chance (%). Values in this biome are normalized to 100%. Zero excludes this variant. All zero disables this biome.", new AcceptableValueRange<float>(0, 100)));
        }
        // Reads the configured percentages as per-mille rates that sum to 1000.
        internal void ReadConfig()
        {
            int[] weights = new int[Kits.Length];
            for (int i = 0; i < weights.Length; i++)
            {
                float value = settings[i].Value;
                // NaN or infinite percentages fall back to the default. Other values are clamped
                // to 0–100 and scaled to per-mille, so 33.4 becomes 334.
                weights[i] = float.IsNaN(value) || float.IsInfinity(value) ? Defaults[i] : (int)Math.Round(Math.Max(0, Math.Min(100, value)) * 10);
            }
            Rates = Apportion(weights, 1000);
        }
        /// <summary>
        /// Largest-remainder split. Each count is the floor of its share of total, then each
        /// leftover unit goes to the next largest remainder. All-zero weights give all zeros.
        /// Weights 300, 300 and 300 into 1000 each floor to 333 with remainder 300, leaving one
        /// unit, so the result is 334, 333, 333.
        /// </summary>
        internal static int[] Apportion(int[] weights, int total)
        {
            int[] counts = new int[weights.Length];
            int sum = weights.Sum();
            if (sum == 0) return counts;
            int[] remainders = new int[weights.Length];
            for (int i = 0; i < weights.Length; i++)
            {
                int raw = weights[i] * total;
                counts[i] = raw / sum;
                remainders[i] = raw % sum;
            }
            // OrderByDescending is stable, so equal remainders keep index order.
            foreach (int i in Enumerable.Range(0, weights.Length).OrderByDescending(i => remainders[i]).Take(total - counts.Sum())) counts[i]++;
            return counts;
        }
        // Sets one kit's rate and spreads the remainder over the others in proportion to their previous rates
        internal int[] Adjust(int[] previous, int index, int value)
        {
            int[] weights = (int[])previous.Clone();
            weights[index] = 0;
            // If no other kit had any weight, their defaults seed the split.
            if (weights.Sum() == 0)
                for (int i = 0; i < weights.Length; i++) if (i != index) weights[i] = Defaults[i];
            // Previous 500, 300, 200 with kit 0 set to 800: the remaining 200 is split 300:200,
            // giving 800, 120, 80.
            int[] counts = Apportion(weights, 1000 - value);
            counts[index] = value;
            return counts;
        }
        /// <summary>
        /// Walks the cumulative rates. With 334, 333, 333 a roll of 500 passes the first (leaving
        /// 166) and picks the second. A roll at or past the rates' sum, or any roll when all rates
        /// are zero, gives null.
        /// </summary>
        internal RegionalKit Select(int roll)
        {
            for (int i = 0; i < Rates.Length; i++) { if (roll < Rates[i]) return Kits[i]; roll -= Rates[i]; }
            return null;
        }
        internal bool Enabled { get { return Rates.Any(rate => rate > 0); } }
        internal bool Valid(int[] values)
        { return values.Length == Kits.Length && values.All(v => v >= 0 && v <= 1000) && (values.Sum() == 0 || values.Sum() == 1000); }
        internal void Save(int[] values)
        {
            if (!Valid(values)) return;
            // Per-entry saving is switched off while all entries are written, so the file is
            // written once afterwards and only if auto-save was on. The finally restores the flag
            // even if a write throws.
            bool save = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
            try { for (int i = 0; i < values.Length; i++) settings[i].Value = values[i] / 10f; }
            finally { config.SaveOnConfigSet = save; }
            if (save) config.Save();
            // Re-derives Rates from the stored percentages.
            ReadConfig();
            WorldRules.ConfigChanged = true;
        }
    }
}
