/*
 * Runs an IMGUI front end for companions. It covers the speech bubble and reply list drawn beside
 * a companion's head, the barber, food, orders, patrol and release pages, a spirit shrine panel, a
 * settings window and a mouse tool for placing overhead markers. All state is static and switches
 * on one Page value. Begin and Close bracket every session: they save and restore the cursor and
 * the window layout, and they end any trade or marker placement still open. Update polls keys and
 * closes the menu when its conditions lapse, while OnGUI measures, places and draws the current
 * page. Settings are edited as drafts paired with their starting values, and SaveSettings writes
 * only what changed, sending world rules through ServerSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    /// <summary>
    /// One component receives the Unity callbacks (Update, LateUpdate, OnGUI, focus loss and
    /// destroy). Apart from menuControls, themedSize and themedTitle, every field is static, so the
    /// menu state is shared by the whole process rather than held by an instance.
    /// </summary>
    internal sealed class Dialogue : MonoBehaviour
    {
        /// <summary>
        /// Decides what Update checks and what OnGUI draws. Talk, Release and Orders are drawn as a
        /// speech bubble with replies. Patrol draws only the route HUD. Inventory draws nothing
        /// here and leaves rendering to tradePanel. AlertPlacement draws only the small marker
        /// toolbar, and Settings and Shrine use the themed window.
        /// </summary>
        private enum Page { Talk, Inventory, Food, Release, BarberPick, BarberStyle, Settings, Patrol, Orders, AlertPlacement, Shrine }
        /// <summary>
        /// The companion whose overhead meters are being edited on the AlertPlacement page.
        /// FinishAlertPlacement sets it back to null.
        /// </summary>
        private static Companion placementNpc;
        /// <summary>
        /// Copies of both marker drafts taken when placement begins. Cancelling copies them back,
        /// so edits made with the mouse are discarded.
        /// </summary>
        private static AlertLayout beforeArrow, beforeWeight;
        /// <summary>
        /// Distance between the point where the pointer pressed and the marker's stored offset.
        /// Each drag subtracts it, so the marker keeps its grip point instead of snapping its
        /// origin to the cursor.
        /// </summary>
        private static Vector2 grabOffset;
        /// <summary>
        /// Toolbar position stored as fractions from 0 to 1 of the free screen space, the same
        /// convention PlaceWindow uses for non-anchored windows.
        /// </summary>
        private static Vector2 toolbarPosition;
        private static bool weightSelected;
        /// <summary>
        /// IMGUI control id that holds hot control during a marker drag. A value of 0 means no drag
        /// is in progress.
        /// </summary>
        private static int dragControl;
        /// <summary>
        /// Barber candidates collected by OpenBarber. Close resets the list to empty.
        /// </summary>
        private static Companion[] followers = Array.Empty<Companion>();
        private static Barber station;
        /// <summary>
        /// Swatches offered by ChooseColor for skin. A draft colour counts as selected only when it
        /// lies within a tiny squared distance of one entry.
        /// </summary>
        private static readonly Vector3[] SkinTones = { new Vector3(0.34f, 0.2f, 0.15f), new Vector3(0.48f, 0.3f, 0.22f), new Vector3(0.63f, 0.42f, 0.3f), new Vector3(0.78f, 0.57f, 0.44f), new Vector3(0.91f, 0.73f, 0.59f), new Vector3(1f, 0.89f, 0.78f) };
        /// <summary>
        /// Swatches offered by ChooseColor for hair and beard. Selection uses the same nearness
        /// test as the skin swatches.
        /// </summary>
        private static readonly Vector3[] HairTints = { new Vector3(0.09f, 0.07f, 0.06f), new Vector3(0.25f, 0.15f, 0.1f), new Vector3(0.46f, 0.25f, 0.13f), new Vector3(0.66f, 0.31f, 0.16f), new Vector3(0.73f, 0.56f, 0.32f), new Vector3(0.89f, 0.77f, 0.51f), new Vector3(0.52f, 0.52f, 0.52f), new Vector3(0.84f, 0.83f, 0.78f) };
        private static Appearance draft;
        /// <summary>
        /// The companion being talked to. SelectSpeaker also records its Wounds in woundsAtOpen,
        /// and Update closes the conversation as soon as that count differs, except while a patrol
        /// route is being traced.
        /// </summary>
        private static Companion target;
        private static int woundsAtOpen;
        private static Page page;
        /// <summary>
        /// While notice is non-empty, CollectReplies shows it in place of the spoken line. opening
        /// holds the greeting returned once per session by BeginConversation or SpeakAsSpirit.
        /// </summary>
        private static string notice = "", opening = "";
        /// <summary>
        /// greeted makes the greeting run at most once per Begin. showing is the master flag that
        /// every page test and Harmony prefix checks first.
        /// </summary>
        private static bool greeted, showing;
        private static Vector2 playerScroll, npcScroll;
        /// <summary>
        /// Frame on which Close last ran. The Menu.Update prefix skips that frame, so the same
        /// Escape press that closed this menu does not also reach the game's menu.
        /// </summary>
        private static int closedFrame = -1;
        /// <summary>
        /// Unscaled time before which AskControl is not sent again. Callers push it one second
        /// ahead after each request.
        /// </summary>
        private static float retryAt;
        /// <summary>
        /// Cursor lock and visibility as they were before the first Begin. Close puts them back.
        /// </summary>
        private static CursorLockMode oldLock;
        private static bool oldVisible;
        private static string nameDraft;
        /// <summary>
        /// Frame of the last settings toggle. It starts at -10 so the one-frame debounce in
        /// ToggleSettings cannot swallow the very first press.
        /// </summary>
        private static int settingsFrame = -10;
        /// <summary>
        /// Set on key-down of the settings shortcut and cleared on key-up, so a held key with
        /// auto-repeat toggles only once.
        /// </summary>
        private static bool shortcutHeld;
        private static RevivalColourMode tintMode;
        private static RevivalColourMode initialTintMode;
        private static RevivalHue fixedTint;
        private static RevivalHue initialFixedTint;
        /// <summary>
        /// One hue per entry of CampRules.Regions, plus a copy of the values read, so
        /// SaveRevivalColours can write back only the regions that changed.
        /// </summary>
        private static readonly RevivalHue[] regionalTints = new RevivalHue[CampRules.Regions.Length], initialTints = new RevivalHue[CampRules.Regions.Length];
        private static int tintRegion;
        private static int markedCount;
        /// <summary>
        /// hueButtons has one button per RevivalHue value, cast from the indices 0 to 7.
        /// regionButtons has one per region, and its images are refreshed each frame to the hue
        /// currently chosen.
        /// </summary>
        private static readonly GUIContent[] regionButtons = new GUIContent[CampRules.Regions.Length], hueButtons = new GUIContent[8];
        private static readonly string[] tintModes = new string[2];
        /// <summary>
        /// Draft patrol stops. Only the first markedCount entries are valid, and MarkRoutePoint
        /// writes into the next slot before it decides whether to keep it.
        /// </summary>
        private static readonly Vector3[] marked = new Vector3[3];
        /// <summary>
        /// Each xDraft / initialX pair below follows one rule. ReadSettings fills both from the
        /// live value, widgets change only the draft, and SaveSettings writes a setting only when
        /// its draft differs from its initial value.
        /// </summary>
        private static bool subtitleDraft, initialSubtitle;
        private static bool mapDraft, initialMap;
        private static bool adminMapDraft, initialAdminMap;
        private static bool adviceDraft, initialAdvice;
        private static ArrowColor alertDraft, initialAlert;
        private static MenuTheme themeDraft, initialTheme;
        private static SpiritColor ghostDraft, initialGhost;
        private static RevivalStyle revivalDraft, initialRevival;
        private static InventoryLayout layoutDraft, initialLayout;
        private static bool pulseDraft, initialPulse;
        private static bool pickupDraft, initialPickup;
        private static bool previewDraft, initialPreview;
        private static bool legendDraft, initialLegend;
        private static bool showMarkerSliders;
        private static bool ammoDraft, initialAmmo, foodDraft, initialFood, overloadDraft, initialOverload;
        private static int rationDraft, initialRation, restDraft, initialRest;
        private static int songDanceDraft, initialSongDance;
        private static int nameWeightDraft, initialNameWeight, nameDaysDraft, initialNameDays;
        private static int villageRadiusDraft, initialVillageRadius, settleMinutesDraft, initialSettleMinutes;
        private static bool skyDraft, initialSky;
        private static KeyCode recallKeyDraft, initialRecallKey;
        private static bool pickingRecallKey;
        private static bool campDraft, initialCamp, questDraft, initialQuest, villageDraft, initialVillage;
        private static bool portalDraft, initialPortal, portalCargoDraft, initialPortalCargo;
        private static int[] oddsDraft, initialOdds;
        private static int reminderDraft, initialReminder;
        private static AlertLayout arrowLayoutDraft, initialArrowLayout;
        private static AlertLayout weightLayoutDraft, initialWeightLayout;
        /// <summary>
        /// Language the settings labels were last built for. It is nullable so the first
        /// SettingsPage always builds them.
        /// </summary>
        private static GameLanguage? labelsLanguage;
        private static bool bedDraft, boatDraft, initialBed, initialBoat;
        private static bool allowPickupDraft, initialAllowPickup, allowFollowDraft, initialAllowFollow;
        private static float sizeDraft, transparencyDraft, chantMix, initialChantMix;
        private static bool showVariants;
        private static int selectedBiome;
        private static int[][] variantDrafts, initialVariants;
        /// <summary>
        /// Text of the numeric settings, in the order of the values array in ReadSettings. initial
        /// keeps the text read at that moment, so a setting counts as changed only when its text
        /// differs, even if it parses to the same number.
        /// </summary>
        private static readonly string[] drafts = new string[24], initial = new string[drafts.Length];
        /// <summary>
        /// Bounds checked by SaveSettings for each drafts slot, index for index. The sliders in
        /// SettingsPage pass their own bounds for display and clamping.
        /// </summary>
        private static readonly int[] Minimum = { 0, 0, 0, 0, 5, 6, 0, 5, 10, 2, 4, 6, 10, 12, 0, 0, 0, 60, 0, 10, 0, 0, 1, 1 };
        private static readonly int[] Maximum = { 100, 60, 10000, 30000, 60, 60, 100, 60, 100, 15, 30, 100, 150, 96, 100, 100, 100, 1800, 32, 180, 600, 100, 12, 8 };
        /// <summary>
        /// Per-region recruitment and recall price texts, used only when the matching price table
        /// is regional.
        /// </summary>
        private static readonly string[] hireDrafts = new string[CampRules.Regions.Length], initialHire = new string[CampRules.Regions.Length];
        private static readonly string[] recallDrafts = new string[CampRules.Regions.Length], initialRecall = new string[CampRules.Regions.Length];
        /// <summary>
        /// Stays null until the player picks "take back" or "let keep" on the Release page. Confirm
        /// does nothing while it is null.
        /// </summary>
        private static Order? releaseOrder;
        /// <summary>
        /// Numbers are formatted and parsed with the invariant culture, so a draft written as "1.5"
        /// reads back the same on any system locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
        private static readonly string[] themeLabels = new string[3];
        private static readonly string[] layoutLabels = new string[3];
        private static readonly string[] ghostLabels = new string[7];
        private static readonly string[] revivalLabels = new string[RevivalAura.Choices.Length];
        private static readonly string[] alertLabels = new string[6];
        private static Vector2 speechScroll, bodyScroll;
        /// <summary>
        /// Companion whose consumable icons are cached, plus the time of the next refresh.
        /// ActiveIconCount compares both.
        /// </summary>
        private static Companion iconTarget;
        private static float nextIconCheck;
        private static float iconHeight, iconContentHeight;
        private static Vector2 iconScroll;
        private static int iconColumns;
        /// <summary>
        /// Reused buffer that GetConsumableIcons fills, so the list is not reallocated every
        /// refresh.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> consumables = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Icon cells are 30 px squares laid out every 33 px, which leaves a 3 px gap between
        /// neighbours.
        /// </summary>
        private const float IconPitch = 33f;

        /// <summary>
        /// True only while the menu is open on the placement page for this same companion. Code
        /// outside this class can use it to tell when a companion's meters are being edited.
        /// </summary>
        internal static bool PlacingAlerts(Companion npc) => showing && page == Page.AlertPlacement && npc && npc == placementNpc;
        /// <summary>
        /// While placing, the unsaved draft is returned so the meters preview each drag or resize
        /// at once. Otherwise the stored style is read.
        /// </summary>
        internal static AlertLayout MarkerLayout(Companion npc, bool weight) => PlacingAlerts(npc) ? (weight ? weightLayoutDraft : arrowLayoutDraft) : (weight ? Plugin.WeightStyle : Plugin.ArrowStyle).Read();
        /// <summary>
        /// Returns a reference, so callers change the selected draft in place rather than a copy.
        /// </summary>
        private static ref AlertLayout SelectedMarker() => ref weightSelected ? ref weightLayoutDraft : ref arrowLayoutDraft;
        /// <summary>
        /// Passes both the starting and the edited layout to each stored style, once for the supply
        /// marker and once for the overload marker.
        /// </summary>
        private static void SaveAlertLayouts()
        {
            Plugin.ArrowStyle.SaveChanges(initialArrowLayout, arrowLayoutDraft);
            Plugin.WeightStyle.SaveChanges(initialWeightLayout, weightLayoutDraft);
        }
        /// <summary>
        /// A companion qualifies only if it is alive, not a spirit, has overhead meters and its
        /// head projects inside the viewport. z &gt; 0 means in front of the camera, and x and y
        /// between 0 and 1 mean on screen.
        /// </summary>
        private static bool VisibleForPlacement(Companion npc, Camera camera)
        {
            if (!npc || npc.Spirit || npc.IsDead() || !npc.OverheadMeters || !camera) return false;
            Vector3 point = camera.WorldToViewportPoint(npc.GetHeadPoint());
            return point.z > 0f && point.x >= 0f && point.x <= 1f && point.y >= 0f && point.y <= 1f;
        }
        /// <summary>
        /// Placement targets the hovered companion if it qualifies. Otherwise it scans
        /// Companion.All for the qualifying one nearest the player by squared distance. If none is
        /// found it leaves a notice and stays on the current page; if one is found it snapshots
        /// both drafts for cancel and starts with the supply marker selected.
        /// </summary>
        private static void BeginAlertPlacement()
        {
            Player player = Player.m_localPlayer;
            Camera camera = Utils.GetMainCamera();
            placementNpc = player.GetHoverCreature() as Companion;
            if (!VisibleForPlacement(placementNpc, camera))
            {
                placementNpc = null;
                float nearest = float.PositiveInfinity;
                foreach (Companion npc in Companion.All)
                    if (VisibleForPlacement(npc, camera))
                    {
                        float distance = (npc.transform.position - player.transform.position).sqrMagnitude;
                        if (distance < nearest) { nearest = distance; placementNpc = npc; }
                    }
            }
            if (!placementNpc)
            {
                notice = Plugin.Text("Regarde un compagnon à proximité.", "Look at a nearby companion.");
                return;
            }
            beforeArrow = arrowLayoutDraft;
            beforeWeight = weightLayoutDraft;
            toolbarPosition = Plugin.AlertToolbarPosition.Value;
            weightSelected = false;
            notice = "";
            page = Page.AlertPlacement;
        }
        /// <summary>
        /// Releases hot control only if this drag still owns it, so a control that took over
        /// meanwhile is left alone.
        /// </summary>
        private static void EndMarkerDrag()
        {
            if (dragControl == 0) return;
            if (GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
            dragControl = 0;
        }
        /// <summary>
        /// Ends placement. On apply, the layouts are saved and then read back, so drafts and
        /// initial values both equal what is now stored and a later SaveSettings sees no change. On
        /// cancel, the snapshots from BeginAlertPlacement are restored. The toolbar position is
        /// written whenever it differs, and the page returns to Settings.
        /// </summary>
        private static void FinishAlertPlacement(bool apply)
        {
            EndMarkerDrag();
            if (apply) { SaveAlertLayouts(); initialArrowLayout = arrowLayoutDraft = Plugin.ArrowStyle.Read(); initialWeightLayout = weightLayoutDraft = Plugin.WeightStyle.Read(); }
            else { arrowLayoutDraft = beforeArrow; weightLayoutDraft = beforeWeight; }
            if (toolbarPosition != Plugin.AlertToolbarPosition.Value) Plugin.AlertToolbarPosition.Value = toolbarPosition;
            page = Page.Settings;
            placementNpc = null;
        }
        /// <summary>
        /// Handles one pointer event for the marker tool and returns true when the event was
        /// consumed. During a drag only MouseDrag and MouseUp belong to it. A new press or scroll
        /// is accepted only when no other control is hot and the pointer is not over the toolbar.
        /// </summary>
        private static bool MarkerPointer(int id, EventType type, Vector2 pointer, float wheel, bool overToolbar)
        {
            if (!placementNpc || !placementNpc.OverheadMeters) return false;
            CompanionMeters meters = placementNpc.OverheadMeters;
            if (dragControl == id)
            {
                // MouseUp ends the drag. Any event other than MouseDrag is returned unconsumed. A
                // drag moves the selected marker only when the meters can convert the pointer into
                // an offset.
                if (type == EventType.MouseUp) EndMarkerDrag();
                else if (type != EventType.MouseDrag) return false;
                else if (meters.TryPointerOffset(weightSelected, pointer, out Vector2 drag)) SelectedMarker().MoveTo(drag - grabOffset);
                return true;
            }
            if (GUIUtility.hotControl != 0 || overToolbar || type != EventType.MouseDown && type != EventType.ScrollWheel) return false;
            // The selected marker is tested first. A hit on the other marker switches the
            // selection, so where the two overlap the current choice wins.
            if (!meters.HitsMark(weightSelected, pointer)) { if (!meters.HitsMark(!weightSelected, pointer)) return false; weightSelected = !weightSelected; }
            ref AlertLayout selected = ref SelectedMarker();
            if (type == EventType.ScrollWheel)
            {
                // The wheel steps the size by 5 against the sign of the wheel delta. For example,
                // size 100 with a delta of +3 becomes 95 and with a delta of -3 becomes 105,
                // clamped between MinSize and MaxSize.
                selected.Size = Mathf.Clamp(selected.Size - (int)Mathf.Sign(wheel) * 5, AlertLayout.MinSize, AlertLayout.MaxSize);
                return true;
            }
            if (!meters.TryPointerOffset(weightSelected, pointer, out Vector2 press)) return false;
            // Stores where inside the marker the press landed, then claims hot control so later
            // drag events come back to this id.
            grabOffset = press - selected.Offset;
            GUIUtility.hotControl = dragControl = id;
            return true;
        }
        /// <summary>
        /// Draws the placement toolbar and sends raw pointer events to MarkerPointer before the
        /// window runs, so presses on a marker are consumed before the window can react.
        /// </summary>
        private static void DrawAlertPlacement()
        {
            // Base scale is screen height / 900 clamped to 0.55..2.4, times the window zoom,
            // capped so a 396 x 160 toolbar plus a 12 px margin still fits. At 1920 x 1080 with
            // zoom 1 the three terms are 1.2, about 4.82 and about 6.68, so the scale is 1.2.
            float uiScale = Mathf.Min(Mathf.Clamp(Screen.height / 900f, 0.55f, 2.4f) * zoom, (Screen.width - 12) / 396f, (Screen.height - 12) / 160f);
            Vector2 canvas = new Vector2(Screen.width / uiScale, Screen.height / uiScale);
            Rect window = PlaceWindow(canvas, new Vector2(396f, 160f), Vector2.zero, false, toolbarPosition);
            Event e = Event.current;
            int id = GUIUtility.GetControlID(0x534645, FocusType.Passive);
            if (e.button == 0 || e.type == EventType.ScrollWheel)
            {
                Vector2 mouse = e.mousePosition;
                // IMGUI measures y from the top, so the pointer is flipped to bottom-up screen
                // coordinates for the meters. The toolbar test divides by uiScale because the
                // window rectangle is in scaled canvas units.
                if (MarkerPointer(id, e.GetTypeForControl(id), new Vector2(mouse.x, Screen.height - mouse.y), e.delta.y, window.Contains(mouse / uiScale))) e.Use();
            }
            Matrix4x4 oldMatrix = GUI.matrix;
            Font oldFont = GUI.skin.font;
            Color oldBack = GUI.backgroundColor;
            try
            {
                GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
                Font custom = Words.InterfaceFont();
                if (custom) GUI.skin.font = custom;
                GUI.backgroundColor = Color.Lerp(Color.white, CompanionTheme.For(themeDraft).Band, 0.52f);
                Rect moved = GUILayout.Window(0x534644, window, DrawPlacementToolbar,
                    Plugin.Text("Placement des alertes", "Marker placement") + " · " + placementNpc.GetHoverName(), GUILayout.Width(396f), GUILayout.Height(160f));
                // Reverses PlaceWindow's mapping, where 408 and 172 are the toolbar size plus 12.
                // With a canvas 1600 wide, a toolbar moved to x = 602 gives (602 - 6) / 1192 =
                // 0.5. The page is checked again because pressing Confirm or Cancel inside the
                // window can already have ended placement.
                if (moved.position != window.position && page == Page.AlertPlacement)
                    toolbarPosition = new Vector2(Mathf.Clamp01((moved.x - 6f) / Mathf.Max(1f, canvas.x - 408f)), Mathf.Clamp01((moved.y - 6f) / Mathf.Max(1f, canvas.y - 172f)));
            }
            finally { GUI.matrix = oldMatrix; GUI.skin.font = oldFont; GUI.backgroundColor = oldBack; }
        }
        /// <summary>
        /// Only the top 20 px strip drags the window. The two button-styled toggles behave as a
        /// pair of radio buttons for the selected marker. Finishing waits until the horizontal
        /// group is closed, so layout stays balanced on this pass.
        /// </summary>
        private static void DrawPlacementToolbar(int windowId)
        {
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
            GUILayout.Label(Plugin.Text("Glisse une alerte. La molette change sa taille.", "Drag a marker. Scroll over it to change its size."));
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(!weightSelected, Plugin.Text("Alerte de ravitaillement", "Supply marker"), GUI.skin.button)) weightSelected = false;
            if (GUILayout.Toggle(weightSelected, Plugin.Text("Alerte de surcharge", "Overload marker"), GUI.skin.button)) weightSelected = true;
            GUILayout.EndHorizontal();
            ref AlertLayout edited = ref SelectedMarker();
            edited.Size = (int)SettingSlider(Plugin.Text("Échelle", "Scale"), edited.Size, AlertLayout.MinSize, AlertLayout.MaxSize, "%");
            GUILayout.BeginHorizontal();
            bool confirm = Button(Plugin.Text("Valider", "Confirm"));
            bool cancel = Button(Plugin.Text("Annuler", "Cancel"));
            GUILayout.EndHorizontal();
            if (confirm || cancel) FinishAlertPlacement(confirm);
        }

        /// <summary>
        /// Lists eligible companions sorted by name, then by squared distance from the player. It
        /// returns false without opening anything when none qualify. With exactly one candidate the
        /// picker page is skipped.
        /// </summary>
        internal static bool OpenBarber(Barber chair, Player p)
        {
            Companion[] list = Companion.All.Where(c => BarberShop.Eligible(chair, p, c))
                .OrderBy(c => c.DisplayName).ThenBy(c => (c.transform.position - p.transform.position).sqrMagnitude).ToArray();
            if (list.Length == 0) return false;
            Begin();
            followers = list;
            station = chair;
            page = Page.BarberPick;
            if (list.Length == 1) ChooseFollower(list[0]);
            return true;
        }
        /// <summary>
        /// Makes the companion the speaker and clears greeting and retry state, so Update greets
        /// and requests control as for a fresh talk. It then starts the draft from the companion's
        /// current appearance.
        /// </summary>
        private static void ChooseFollower(Companion c)
        {
            SelectSpeaker(c);
            retryAt = 0f;
            greeted = false;
            draft = c.CurrentAppearance();
            page = Page.BarberStyle;
            notice = "";
            BarberShop.Load();
        }
        /// <summary>
        /// Eligibility is checked again on every draw, so companions that stop qualifying drop out
        /// of the list without reopening the picker.
        /// </summary>
        private static void BarberPicker(Player p)
        {
            GUILayout.Label(Plugin.Text("Choisis le compagnon à coiffer.", "Choose a following companion."));
            playerScroll = GUILayout.BeginScrollView(playerScroll);
            foreach (Companion c in followers)
                if (BarberShop.Eligible(station, p, c) && Button(c.DisplayName)) ChooseFollower(c);
            GUILayout.EndScrollView();
            if (Button(Plugin.Text("Fermer", "Close"))) Close();
        }
        /// <summary>
        /// Edits the draft appearance only; nothing reaches the companion until Apply calls
        /// Restyle. The build button flips Model between 0 and 1 and shows it as 1 or 2.
        /// </summary>
        private static void BarberPage(Companion c, Player p)
        {
            GUILayout.Label(Plugin.Text("Établi de barbier", "Barber station"));
            if (Button(Plugin.Text("Silhouette", "Build") + "  ·  " + (draft.Model + 1))) draft.Model = 1 - draft.Model;
            draft.Hair = ChooseStyle(Plugin.Text("Cheveux", "Hair"), draft.Hair, BarberShop.Hair);
            draft.Beard = ChooseStyle(Plugin.Text("Barbe", "Beard"), draft.Beard, BarberShop.Beards);
            draft.Skin = ChooseColor(Plugin.Text("Teint", "Skin tone"), draft.Skin, SkinTones);
            draft.Tint = ChooseColor(Plugin.Text("Couleur des cheveux et de la barbe", "Hair and beard colour"), draft.Tint, HairTints);
            if (Button(Plugin.Text("Appliquer l’apparence", "Apply appearance")))
                notice = c.Restyle(p, station, draft) ? Plugin.Text("Apparence enregistrée.", "Appearance saved.") :
                    Plugin.Text("Rapproche-toi avec ton compagnon.", "Bring your follower closer.");
            // Going back to the picker ends this companion's dialogue and clears target. Update
            // skips the target checks on the picker page, so the menu stays open.
            if (followers.Length > 1 && Button(Plugin.Text("Autre compagnon", "Another companion")))
            { c.EndDialogue(); target = null; page = Page.BarberPick; }
        }

        /// <summary>
        /// Cycles through styles with wrap-around and expects at least one entry. An unknown
        /// current value falls back to index 0. Stepping back from 0 with five styles gives (0 + 5
        /// - 1) % 5 = 4. An empty style string is shown as "None"; any other string is looked up as
        /// an item prefab to get its localized name.
        /// </summary>
        private static string ChooseStyle(string label, string current, string[] styles)
        {
            int selected = Math.Max(0, Array.IndexOf(styles, current));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("‹", GUILayout.Width(38f))) selected = (selected + styles.Length - 1) % styles.Length;
            string style = styles[selected];
            string name = style.Length == 0 ? Plugin.Text("Aucun", "None") :
                Localization.instance.Localize(ObjectDB.instance.GetItemPrefab(style).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            GUILayout.Label(label + "  ·  " + name, GUILayout.ExpandWidth(true));
            if (GUILayout.Button("›", GUILayout.Width(38f))) selected = (selected + 1) % styles.Length;
            GUILayout.EndHorizontal();
            return styles[selected];
        }
        /// <summary>
        /// Each swatch button is tinted with its own colour. The tick goes on the swatch within
        /// 0.0001 squared distance of the current value, and the previous background colour is
        /// restored after the row.
        /// </summary>
        private static Vector3 ChooseColor(string label, Vector3 selected, Vector3[] colors)
        {
            GUILayout.Label(label);
            GUILayout.BeginHorizontal();
            Color back = GUI.backgroundColor;
            foreach (Vector3 color in colors)
            {
                GUI.backgroundColor = new Color(color.x, color.y, color.z);
                if (GUILayout.Button((color - selected).sqrMagnitude < 0.0001f ? "✓" : " ", GUILayout.Height(25f))) selected = color;
            }
            GUI.backgroundColor = back;
            GUILayout.EndHorizontal();
            return selected;
        }

        /// <summary>
        /// The menu counts as active only while it is shown and a local player exists. Every
        /// input-blocking prefix relies on this.
        /// </summary>
        private static bool Active => showing && Player.m_localPlayer;
        internal static bool MenuOpen => showing;
        internal static bool TalkingTo(Companion npc)
            => showing && target == npc;
        /// <summary>
        /// Pages that show a speech bubble. SpeechVisible combines this with TalkingTo so other
        /// code can tell when this companion's line is on screen.
        /// </summary>
        private static bool SpeechPage => page == Page.Talk || page == Page.Release || page == Page.Orders;
        internal static bool SpeechVisible(Companion npc) => TalkingTo(npc) && SpeechPage;
        /// <summary>
        /// Returns the local player only while talking to this companion with no route being traced
        /// and its Wounds unchanged since selection. Otherwise it returns null.
        /// </summary>
        internal static Player ConversationPartner(Companion npc)
        {
            if (!TalkingTo(npc) || Tracing || npc.Wounds != woundsAtOpen) return null;
            return Player.m_localPlayer;
        }
        /// <summary>
        /// Records the wound count at the moment of selection; Update and ConversationPartner
        /// compare against it.
        /// </summary>
        private static void SelectSpeaker(Companion npc) { target = npc; woundsAtOpen = npc.Wounds; }
        /// <summary>
        /// Starts or restarts a session. If the menu is already showing, any open trade or
        /// placement is finished and the layout saved first. Cursor state is remembered only on the
        /// first open, so a nested Begin does not record the cursor that this menu itself unlocked.
        /// The previous speaker's dialogue is ended and page state is reset; callers then set page.
        /// </summary>
        private static void Begin()
        {
            if (showing)
            {
                if (page == Page.Inventory) EndTrade();
                if (page == Page.AlertPlacement) FinishAlertPlacement(false);
                SaveLayout();
            }
            ReadLayout();
            if (!showing) { oldLock = Cursor.lockState; oldVisible = Cursor.visible; }
            if (target) target.EndDialogue();
            SpiritShrine.Close();
            target = null;
            station = null;
            notice = opening = "";
            editingName = focusName = greeted = false;
            retryAt = 0f;
            showing = true;
            playerScroll = npcScroll = Vector2.zero;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        /// <summary>
        /// Does nothing when the menu is hidden. Otherwise it ends trade or placement, saves the
        /// layout, ends the speaker's dialogue, restores the cursor saved by Begin and stamps
        /// closedFrame for the Escape prefix.
        /// </summary>
        private static void Close()
        {
            if (!showing) return;
            if (page == Page.Inventory) EndTrade();
            if (page == Page.AlertPlacement) FinishAlertPlacement(false);
            pickingRecallKey = false;
            SaveLayout();
            SpiritShrine.Close();
            if (target) target.EndDialogue();
            target = null;
            station = null;
            editingName = focusName = showing = false;
            followers = Array.Empty<Companion>();
            Cursor.lockState = oldLock;
            Cursor.visible = oldVisible;
            closedFrame = Time.frameCount;
        }
        /// <summary>
        /// When talk is refused, a bubble explains why: hostility is checked first, then bonding to
        /// another player, then a generic message. Otherwise a Talk session opens with fresh scroll
        /// positions, spirits also open the shrine ghost view, and any chat text floating over the
        /// companion is cleared.
        /// </summary>
        internal static void Open(Companion companion)
        {
            if (!companion.CanTalk(Player.m_localPlayer)) { companion.ShowBubble((companion.HostileTo(Player.m_localPlayer) ? Plugin.Text("Ce Viking est hostile.", "This Viking is hostile.") : !companion.MayInteract(Player.m_localPlayer) ? Plugin.Text("Ce compagnon est déjà lié à un autre Viking.", "This companion is bonded to another Viking.") : Plugin.Text("Interaction indisponible.", "Interaction unavailable."))); return; }
            Begin(); SelectSpeaker(companion); page = Page.Talk;
            iconScroll = bodyScroll = speechScroll = Vector2.zero; iconTarget = null;
            if (companion.Spirit) SpiritShrine.OpenGhost(companion);
            if (Chat.instance) Chat.instance.ClearNpcText(companion.gameObject);
        }
        /// <summary>
        /// Refuses while settings are disabled or any text input owns the keyboard: game menu,
        /// console, focused chat, name editing or an edit in the trade panel. A second call within
        /// one frame reports handled without toggling again, because both Update and OnGUI can see
        /// the same key press. The placement page cancels back to Settings, the Settings page
        /// closes, and any other state opens Settings.
        /// </summary>
        private static bool ToggleSettings()
        {
            if (!Plugin.SettingsEnabled.Value || !Player.m_localPlayer || Menu.IsVisible() || Console.IsVisible() || Chat.instance && Chat.instance.HasFocus() || editingName || showing && page == Page.Inventory && tradePanel && tradePanel.Editing) return false;
            if (Time.frameCount - settingsFrame <= 1) return true;
            settingsFrame = Time.frameCount;
            if (showing && page == Page.AlertPlacement) FinishAlertPlacement(false);
            else if (showing && page == Page.Settings) Close(); else { Begin(); page = Page.Settings; ReadSettings(); }
            return true;
        }
        /// <summary>
        /// On focus loss, held-key and drag state are dropped, since the matching key-up or
        /// mouse-up may arrive while the game is not focused.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            if (focused) return;
            shortcutHeld = false;
            FollowerRecall.Reset();
            EndMarkerDrag();
        }
        /// <summary>
        /// Key path for the settings shortcut during OnGUI, with shortcutHeld filtering out
        /// auto-repeat. The event is consumed only when ToggleSettings acted on it.
        /// </summary>
        private static void SettingsKeyEvent()
        {
            Event current = Event.current;
            if (!Plugin.SettingsEnabled.Value || Plugin.SettingsKey.Value == KeyCode.None || current.keyCode != Plugin.SettingsKey.Value) return;
            if (current.type == EventType.KeyUp) { shortcutHeld = false; return; }
            if (current.type != EventType.KeyDown || shortcutHeld) return;
            shortcutHeld = true;
            if (ToggleSettings()) current.Use();
        }
        /// <summary>
        /// Runs every frame, even with the menu closed, to publish shared services and watch the
        /// settings shortcut. While the menu is open, each page has its own exit conditions checked
        /// before any work, and every branch returns once it has handled its page.
        /// </summary>
        private void Update()
        {
            WorldRules.RequestIfNeeded();
            CompanionTravel.Publish();
            PlayerMeals.Publish();
            // Ignored while a recall key is being picked, so the settings key can be bound without
            // toggling the window.
            if (!pickingRecallKey && Plugin.SettingsEnabled.Value && ZInput.GetKeyDown(Plugin.SettingsKey.Value) && ToggleSettings()) return;
            if (!showing) return;
            // Any change in the speaker's wound count since selection closes the whole menu. Route
            // tracing is exempt.
            if (target && !Tracing && target.Wounds != woundsAtOpen) { Close(); return; }
            // Escape during key picking only cancels the picking, and the rest of this frame's
            // handling is skipped.
            if (pickingRecallKey && (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))) { pickingRecallKey = false; return; }
            Player p = Player.m_localPlayer;
            // The shrine panel closes when the player leaves reach, a game menu or console opens,
            // or Escape / B is pressed. Otherwise it only ticks the shrine.
            if (page == Page.Shrine)
            {
                if (!SpiritShrine.InReach(p) || Menu.IsVisible() || Console.IsVisible() ||
                    ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")) { Close(); return; }
                SpiritShrine.Tick(p);
                return;
            }
            if (page == Page.AlertPlacement)
            {
                // Placement needs a live player, settings still enabled and no game menu or
                // console. Losing sight of the companion cancels to Settings with a hint; Escape
                // cancels and Enter confirms.
                if (!p || p.IsDead() || !Plugin.SettingsEnabled.Value || Menu.IsVisible() || Console.IsVisible()) { Close(); return; }
                if (!VisibleForPlacement(placementNpc, Utils.GetMainCamera()))
                {
                    FinishAlertPlacement(false);
                    notice = Plugin.Text("Regarde un compagnon à proximité.", "Look at a nearby companion.");
                    return;
                }
                if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")) FinishAlertPlacement(false);
                else if (ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true)) FinishAlertPlacement(true);
                return;
            }
            // During route tracing the menu closes as soon as the player or companion can no
            // longer take part: death, teleport, loss of an owner, spirit state, pending death,
            // lost permission, open console or menu, or Escape. Control is requested again at most
            // once per second while it is not held.
            if (Tracing)
            {
                if (!p || p.IsDead() || p.IsTeleporting() || !target || target.Patron == 0 || target.Spirit ||
                    target.PendingDeath || !target.MayInteract(p) ||
                    Console.IsVisible() || Menu.IsVisible() || ZInput.GetKeyDown(KeyCode.Escape, true)) { Close(); return; }
                if (!target.Mine && target.CanTalk(p) && Time.unscaledTime >= retryAt)
                {
                    retryAt = Time.unscaledTime + 1f;
                    target.AskControl(p);
                }
                return;
            }
            // The common exit test. The barber pages require the station in reach, every page
            // except the picker and Settings requires a speaker willing to talk, and the style
            // page also requires the chosen companion to stay eligible.
            bool barber = page == Page.BarberPick || page == Page.BarberStyle;
            if (!p || page == Page.Settings && !Plugin.SettingsEnabled.Value || Menu.IsVisible() || Console.IsVisible() ||
                barber && !BarberShop.WithinReach(station, p) || page != Page.BarberPick && page != Page.Settings && (!target || !target.CanTalk(p)) ||
                (page == Page.BarberStyle && !BarberShop.Eligible(station, p, target))) { Close(); return; }
            if (page == Page.Inventory)
            {
                // If the game inventory was closed, or the companion became a spirit or lost its
                // owner, the trade page backs out to Talk.
                if (!InventoryGui.IsVisible() || target.Spirit || target.Patron == 0) { BackFromPage(); return; }
            }
            if (page == Page.Inventory && tradePanel) tradePanel.Render(target, p);
            if (target && target.Spirit) SpiritShrine.Tick(p);
            // Ownership of the companion is requested once per second until Mine is true, and the
            // greeting waits until HoldDialogue succeeds.
            if (target && !target.Mine && Time.unscaledTime >= retryAt)
            { retryAt = Time.unscaledTime + 1f; target.AskControl(p); }
            // Greets once per session: the commission is ensured first, then the spirit or living
            // opening line is stored in opening for CollectReplies to show.
            if (target && target.HoldDialogue(p) && !greeted) { greeted = true; target.EnsureCommission();
                opening = target.Spirit ? target.SpeakAsSpirit() : target.BeginConversation(p); }
            // Escape / B unwinds one level. In the inventory it cancels only a pending edit. Name
            // editing is dropped next. Talk, barber and settings close the menu, and other pages
            // go back one page.
            if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))
            { if (page == Page.Inventory) { if (tradePanel && tradePanel.Editing) tradePanel.CancelEdit(); }
                else if (editingName) { editingName = focusName = false; notice = ""; }
                else if (page == Page.Talk || barber || page == Page.Settings) Close();
                else BackFromPage(); }
        }
        /// <summary>
        /// Runs after other updates so the cursor state set here wins for the frame. The cursor is
        /// freed while the menu owns the controls, and locked while a route is traced without Alt
        /// held.
        /// </summary>
        private void LateUpdate()
        {
            if (CapturesControls) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            else if (Tracing) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }
        /// <summary>
        /// Body of the plain layout window used by the barber, food and settings-free pages. While
        /// the companion is not ready, every control is drawn disabled under a "one moment" label.
        /// </summary>
        private void Draw(int id)
        {
            Companion npc = target;
            Player p = Player.m_localPlayer;
            GUILayout.Space(8f);
            if (page == Page.Settings) { SettingsPage(); return; }
            if (page == Page.Shrine)
            {
                SpiritShrine.Draw(p);
                if (Button(Plugin.Text("Fermer", "Close"))) Close();
                return;
            }
            if (page == Page.BarberPick) { BarberPicker(p); return; }
            if (!npc) return;
            bool ready = WorldRules.Ready && npc.HoldDialogue(p);
            if (!ready) GUILayout.Label(Plugin.Text("Un instant…", "One moment…"));
            GUI.enabled = ready;
            if (page == Page.BarberStyle) BarberPage(npc, p);
            else if (page == Page.Food)
            {
                GUILayout.Label(Plugin.Text("Choisis la nourriture à lui offrir.", "Choose food to offer."));
                playerScroll = GUILayout.BeginScrollView(playerScroll);
                // Only food the player actually carries is listed. Picking one sends a heal order
                // with that item and returns to Talk with the order's result as the notice.
                var foods = p.GetInventory().GetAllItems().Where(Gear.Food).ToArray();
                if (foods.Length == 0) GUILayout.Label(Plugin.Text("Tu ne portes aucune nourriture.", "You have no food."));
                foreach (var food in foods)
                    if (GUILayout.Button(Label(food)))
                    { notice = npc.Execute(p, Order.Heal, food); page = Page.Talk; }
                GUILayout.EndScrollView();
            }
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            if (notice.Length > 0) GUILayout.Label(notice);
            // Talk and the barber pages get no Back button, because Escape or Close already leaves
            // them.
            if (page != Page.Talk && page != Page.BarberStyle && page != Page.BarberPick && Button(Plugin.Text("Retour", "Back"))) BackFromPage();
            if (Button(Plugin.Text("Fermer", "Close"))) Close();
        }

        private static bool Button(string label) => GUILayout.Button(label, GUILayout.MinHeight(28f));
        /// <summary>
        /// Opens the shrine as its own session with no speaker.
        /// </summary>
        internal static void OpenShrine(StartStone slab)
        {
            Begin();
            page = Page.Shrine;
            SpiritShrine.Open(slab);
        }
        /// <summary>
        /// Shown only if this companion's speech is on screen. Living companions also echo the
        /// result to the top-left message area.
        /// </summary>
        internal static void SpiritNotice(Companion c, string result)
        {
            if (!SpeechVisible(c)) return;
            notice = result;
            if (!c.Spirit && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, result);
        }
        /// <summary>
        /// Leaves the current sub-page. Trade is ended first, the patrol page goes back to Orders
        /// and everything else goes back to Talk.
        /// </summary>
        private static void BackFromPage()
        {
            if (page == Page.Inventory) EndTrade();
            page = page == Page.Patrol ? Page.Orders : Page.Talk;
            notice = "";
            contentScroll = Vector2.zero;
        }
        /// <summary>
        /// Appends quality and stack only when above 1. Quality 2 and a stack of 5 gives the
        /// localized name followed by "  ★2  ×5".
        /// </summary>
        private static string Label(ItemDrop.ItemData i) => Localization.instance.Localize(i.m_shared.m_name) + (i.m_quality > 1 ? "  ★" + i.m_quality : "") + (i.m_stack > 1 ? "  ×" + i.m_stack : "");
        /// <summary>
        /// Refreshes the commission text if this companion is being talked to, and puts guardian
        /// commissions on the quest map once accepted.
        /// </summary>
        internal static void QuestUpdate(Companion c, Player p)
        {
            if (target == c) notice = c.CommissionText(p);
            if (c.QuestAccepted(p) && c.GuardianCommission) QuestMap.Mark(c);
        }
        /// <summary>
        /// Runs the order and shows its result. An accepted guardian commission is marked on the
        /// quest map; otherwise the mark is cleared once the companion has an owner or the quest
        /// was changed. Release orders close the menu only when the companion really ended up
        /// without an owner; other orders return to Talk.
        /// </summary>
        private static void Do(Order order)
        {
            notice = target.Execute(Player.m_localPlayer, order);
            if (target.GuardianCommission && target.QuestAccepted(Player.m_localPlayer)) QuestMap.Mark(target);
            else if (target.Patron != 0 || order == Order.ChangeQuest) QuestMap.Clear(target);
            if (order == Order.Free || order == Order.FreeKeep) { if (target.Patron == 0) { target.ShowBubble(notice); Close(); } }
            else page = Page.Talk;
        }

        /// <summary>
        /// Copies mode, fixed hue and every regional hue into both the draft and initial values.
        /// </summary>
        private static void ReadRevivalColours()
        {
            initialTintMode = tintMode = RevivalColours.Mode.Value;
            initialFixedTint = fixedTint = RevivalColours.Fixed.Value;
            for (int i = 0; i < regionalTints.Length; i++) initialTints[i] = regionalTints[i] = RevivalColours.Regional[i].Value;
        }
        /// <summary>
        /// Writes each setting only when its draft differs from the value read.
        /// </summary>
        private static void SaveRevivalColours()
        {
            if (tintMode != initialTintMode) RevivalColours.Mode.Value = tintMode;
            if (fixedTint != initialFixedTint) RevivalColours.Fixed.Value = fixedTint;
            for (int i = 0; i < regionalTints.Length; i++) if (regionalTints[i] != initialTints[i]) RevivalColours.Regional[i].Value = regionalTints[i];
        }
        /// <summary>
        /// Builds the mode captions and one button per hue with its swatch image. It is rerun when
        /// the language changes.
        /// </summary>
        private static void LoadRevivalLabels()
        {
            tintModes[0] = Plugin.Text("Couleur unique", "One colour");
            tintModes[1] = Plugin.Text("Par biome d’origine", "Colour by home biome");
            for (int i = 0; i < hueButtons.Length; i++) hueButtons[i] = new GUIContent(RevivalColours.Label((RevivalHue)i), RevivalArt.Swatch((RevivalHue)i));
            for (int i = 0; i < regionButtons.Length; i++) regionButtons[i] = new GUIContent(CampRules.BiomeName(i));
        }
        /// <summary>
        /// In fixed mode a single hue grid is shown and the function returns. In regional mode the
        /// region grid shows each region's current swatch, and the hue grid below edits only the
        /// selected region.
        /// </summary>
        private static void DrawRevivalColours()
        {
            GUILayout.Label(Plugin.Text("Couleur de l’aura", "Aura colour"));
            tintMode = (RevivalColourMode)GUILayout.SelectionGrid((int)tintMode, tintModes, 2);
            if (tintMode == RevivalColourMode.Fixed) { fixedTint = (RevivalHue)GUILayout.SelectionGrid((int)fixedTint, hueButtons, 2); return; }
            for (int i = 0; i < regionButtons.Length; i++) regionButtons[i].image = RevivalArt.Swatch(regionalTints[i]);
            tintRegion = GUILayout.SelectionGrid(tintRegion, regionButtons, 3);
            regionalTints[tintRegion] = (RevivalHue)GUILayout.SelectionGrid((int)regionalTints[tintRegion], hueButtons, 2);
        }

        /// <summary>
        /// Tracing is the patrol page. Holding either Alt key turns on RoutePointer, which frees
        /// the cursor for the HUD buttons. CapturesControls is false in the inventory and during
        /// tracing without Alt, so the player can still walk to mark stops.
        /// </summary>
        private static bool Tracing => showing && page == Page.Patrol;
        private static bool RoutePointer => Tracing && (ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true));
        private static bool CapturesControls => Active && page != Page.Inventory && (!Tracing || RoutePointer);
        /// <summary>
        /// While placing markers, the game's scroll-wheel read returns 0, so scrolling over a
        /// marker resizes it without also zooming the camera.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
        private static class PlacementScroll
        {
            private static bool Prefix(ref float __result)
            {
                if (!Active || page != Page.AlertPlacement) return true;
                __result = 0f;
                return false;
            }
        }

        /// <summary>
        /// Reports no input to the player controller whenever the menu owns the controls.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class Input { private static bool Prefix(ref bool __result) { if (!CapturesControls) return true; __result = false; return false; } }
        /// <summary>
        /// Reports no input to the player character under the same condition.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class PlayerInput { private static bool Prefix(ref bool __result) { if (!CapturesControls) return true; __result = false; return false; } }
        /// <summary>
        /// Skips the camera's mouse capture while the menu owns the controls.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class CursorCapture { private static bool Prefix() => !CapturesControls; }
        /// <summary>
        /// Lets the game menu update only when this menu is inactive or on the inventory page, and
        /// never on the frame this menu was closed.
        /// </summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class Escape { private static bool Prefix() => (!Active || page == Page.Inventory) && Time.frameCount != closedFrame; }

        /// <summary>
        /// Starts route tracing: draft stops are cleared, the conversation ends so the companion is
        /// free, and the cursor is locked for walking.
        /// </summary>
        private static void OpenRoute(Companion c)
        {
            markedCount = 0;
            notice = "";
            c.EndDialogue();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        /// <summary>
        /// Stores the point in the next slot, then keeps it only if it is the first stop or the
        /// route is still valid. A rejected point is overwritten by the next attempt, and a full
        /// route of three ignores further calls.
        /// </summary>
        private static void MarkRoutePoint(Vector3 point)
        {
            if (markedCount >= marked.Length) return;
            marked[markedCount] = point;
            if (markedCount == 0 || Companion.ValidRoute(marked, markedCount + 1)) { markedCount++; notice = ""; }
            else notice = Plugin.Text("Espace les points de 3 à 80 mètres.", "Keep stops 3 to 80 metres apart.");
        }
        /// <summary>
        /// Draws the patrol HUD at its own scale, capped so a 345 x 315 area fits on screen. Rows
        /// are clickable only while Alt is held.
        /// </summary>
        private static void DrawRouteHud()
        {
            Matrix4x4 oldMatrix = GUI.matrix;
            Font oldFont = GUI.skin.font;
            bool oldEnabled = GUI.enabled;
            float uiScale = Mathf.Min(Mathf.Clamp(Screen.height / 900f, 0.55f, 2.4f) * speechZoom, Screen.width / 345f, Screen.height / 315f);
            try
            {
                GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
                Font custom = Words.InterfaceFont();
                if (custom) GUI.skin.font = custom;
                PrepareStyles();
                string message = notice.Length > 0 ? notice : Plugin.Text("Déplace-toi, puis maintiens Alt pour choisir une action.", "Walk to each stop, then hold Alt to choose an action.");
                string title = Plugin.Text("Ronde de garde", "Guard route") + " · " + string.Format(Plugin.Text("Points marqués · {0}/3", "Marked stops · {0}/3"), markedCount);
                float bodyHeight = bodyStyle.CalcHeight(new GUIContent(message), 301f) + 5f;
                // Height is the title strip, the measured message, and 4 rows of 29 px, or 5 when
                // a saved route of at least two stops can be resumed, plus 9 px padding.
                float used = IconPitch + bodyHeight + (target.StopCount >= 2 ? 5 : 4) * 29f + 9f;
                // The HUD sits 80 px from the top unless that would push its bottom off screen, in
                // which case it moves up.
                float hudTop = Mathf.Min(80f, Screen.height / uiScale - used - 6f);
                float y = IconPitch;
                // Draws one row at the running y and advances y by 29 whether or not the row is
                // clickable, so the rows keep fixed positions. GUI.enabled is restored after each
                // row.
                bool Pick(string label, bool available)
                {
                    Rect area = new Rect(6f, y, 313f, 26f);
                    y += 29f;
                    GUI.enabled = RoutePointer && available;
                    Fill(area, GUI.enabled && area.Contains(Event.current.mousePosition) ? Hover : Row);
                    GUI.Label(new Rect(14f, area.y, 297f, 26f), label, rowStyle);
                    bool clicked = GUI.Button(area, GUIContent.none, GUIStyle.none);
                    GUI.enabled = true;
                    return clicked;
                }
                GUI.BeginGroup(new Rect(12f, hudTop, 325f, used));
                Card(new Rect(0f, 0f, 325f, used), true);
                GUI.Label(new Rect(10f, 1f, 305f, 26f), title, speakerStyle);
                GUI.Label(new Rect(12f, y, 301f, bodyHeight), message, bodyStyle);
                y += bodyHeight;
                if (Pick(Plugin.Text("Marquer ma position", "Mark my position"), markedCount < 3))
                    MarkRoutePoint(Player.m_localPlayer.transform.position);
                if (Pick(Plugin.Text("Démarrer cette ronde", "Start this patrol"), markedCount >= 2)) FinishRoute(false);
                if (Pick(Plugin.Text("Effacer les points en préparation", "Clear draft stops"), markedCount > 0)) { markedCount = 0; notice = ""; }
                if (target && target.StopCount >= 2 && Pick(Plugin.Text("Reprendre la ronde enregistrée", "Resume saved patrol"), true)) FinishRoute(true);
                if (Pick(Plugin.Text("Annuler", "Cancel"), true)) Close();
                GUI.EndGroup();
            }
            finally { GUI.enabled = oldEnabled; GUI.matrix = oldMatrix; GUI.skin.font = oldFont; }
        }
        /// <summary>
        /// A saved route is started with no points; a drafted route passes the marked points and
        /// their count. The menu closes only when StartRoute accepts; otherwise the player is asked
        /// to move closer.
        /// </summary>
        private static void FinishRoute(bool saved)
        {
            if (target && target.StartRoute(Player.m_localPlayer, saved ? null : marked, saved ? 0 : markedCount, true)) Close();
            else notice = Plugin.Text("Rapproche-toi du compagnon pour lui confier la ronde.", "Move closer to give your companion the route.");
        }
        /// <summary>
        /// While picking, the first key-down with a real key is taken. Escape cancels and keeps the
        /// previous key. KeyCode.None means "use the game's Use binding", and its caption shows
        /// that binding's localized name.
        /// </summary>
        private static void RecallBinding()
        {
            if (pickingRecallKey)
            {
                Event current = Event.current;
                if (current.type == EventType.KeyDown && current.keyCode != KeyCode.None)
                {
                    if (current.keyCode != KeyCode.Escape) recallKeyDraft = current.keyCode;
                    pickingRecallKey = false;
                    current.Use();
                }
            }
            GUILayout.BeginHorizontal();
            string bound = recallKeyDraft == KeyCode.None ? Localization.instance.Localize("$KEY_Use") : recallKeyDraft.ToString();
            if (Button(pickingRecallKey ? Plugin.Text("Appuie sur une touche…", "Press a key…") :
                string.Format(Plugin.Text("Rappeler les suiveurs (double appui) · {0}", "Recall followers (double-tap) · {0}"), bound))) pickingRecallKey = !pickingRecallKey;
            if (Button(Plugin.Text("Touche Utiliser du jeu", "Use game binding"))) { recallKeyDraft = KeyCode.None; pickingRecallKey = false; }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Snapshots every editable setting into drafts and initial values. Arrays are cloned
        /// twice, so widget edits touch neither the live data nor the baseline used for change
        /// detection.
        /// </summary>
        private static void ReadSettings()
        {
            variantDrafts = RegionalKit.Groups.Select(g => (int[])g.Rates.Clone()).ToArray();
            initialVariants = variantDrafts.Select(a => (int[])a.Clone()).ToArray();
            float[] values = { Plugin.VoiceVolume.Value * 100f, Plugin.PersonalRadius.Value,
                WorldRules.Hire, WorldRules.Recall, WorldRules.Radius, WorldRules.Follow, WorldRules.Chance,
                Mathf.Round(WorldRules.Flee * 100f), Mathf.Round(WorldRules.Recover * 100f),
                WorldRules.Melee, WorldRules.Ranged, WorldRules.OwnerProximity, WorldRules.Spacing, WorldRules.PlainsBorder,
                WorldRules.NorthFrequency, WorldRules.GroundAccuracy, WorldRules.FlyingAccuracy, WorldRules.GreetingDelay,
                WorldRules.ChantRadius, WorldRules.ToastDelay, WorldRules.IdleDelay, WorldRules.WarChance,
                WorldRules.PackColumns, WorldRules.PackRows };
            // Numbers become invariant text with up to six decimals, so 0.5 stays "0.5" and 60
            // becomes "60".
            for (int i = 0; i < values.Length; i++) initial[i] = drafts[i] = values[i].ToString("0.######", Invariant);
            initialRation = rationDraft = WorldRules.RecruitRations;
            initialRest = restDraft = WorldRules.CampRestSeconds;
            initialSongDance = songDanceDraft = WorldRules.SongDancePercent;
            initialNameWeight = nameWeightDraft = CompanionNames.RepeatWeight;
            initialNameDays = nameDaysDraft = CompanionNames.RecoveryDays;
            initialVillageRadius = villageRadiusDraft = WorldRules.SettlementRadius;
            initialSettleMinutes = settleMinutesDraft = WorldRules.ResettlementMinutes;
            initialSky = skyDraft = Plugin.SkyComments.Value;
            pickingRecallKey = false; initialRecallKey = recallKeyDraft = Plugin.GroupRecallKey.Value;
            initialVillage = villageDraft = CampRules.Villages;
            initialCamp = campDraft = CampRules.Supplies;
            initialQuest = questDraft = CampRules.Quests;
            oddsDraft = (int[])CampRules.Odds.Clone();
            initialOdds = (int[])oddsDraft.Clone();
            for (int i = 0; i < hireDrafts.Length; i++)
            {
                Heightmap.Biome region = CampRules.Regions[i];
                initialHire[i] = hireDrafts[i] = RecruitmentPrices.For(region).ToString(Invariant);
                initialRecall[i] = recallDrafts[i] = RecallPrices.For(region).ToString(Invariant);
            }
            initialSubtitle = subtitleDraft = Plugin.Subtitles.Value; notice = ""; playerScroll = Vector2.zero;
            initialAdvice = adviceDraft = Plugin.RestAdvice.Value;
            // Clients ask the server for admin rights each time settings open, when the world
            // supports map changes.
            if (ZNet.instance && !ZNet.instance.IsServer() && WorldRules.MapChangesProtocol)
                ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_TravelAdminQuery");
            initialMap = mapDraft = Plugin.MapPortraits.Value;
            initialAdminMap = adminMapDraft = Plugin.AdminMap.Value;
            initialAlert = alertDraft = Plugin.ArrowAlertColor.Value;
            initialTheme = themeDraft = Plugin.Theme.Value;
            initialLayout = layoutDraft = Plugin.BagLayout.Value;
            initialGhost = ghostDraft = Plugin.GhostColor.Value;
            initialRevival = revivalDraft = Plugin.RevivalEffect.Value;
            ReadRevivalColours();
            initialPulse = pulseDraft = Plugin.PulseAlerts.Value;
            initialPickup = pickupDraft = Plugin.PickupDefault.Value;
            initialPreview = previewDraft = Plugin.ShowDepositPreview.Value;
            initialLegend = legendDraft = Plugin.ShowOwnershipLegend.Value;
            initialArrowLayout = arrowLayoutDraft = Plugin.ArrowStyle.Read();
            initialWeightLayout = weightLayoutDraft = Plugin.WeightStyle.Read();
            initialAmmo = ammoDraft = Plugin.AmmoAlerts.Value;
            initialFood = foodDraft = Plugin.FoodAlerts.Value;
            initialOverload = overloadDraft = Plugin.OverloadAlerts.Value;
            initialReminder = reminderDraft = Plugin.SupplyReminderMinutes.Value;
            initialChantMix = chantMix = Plugin.ChantVolume.Value * 100f;
            initialAllowPickup = allowPickupDraft = WorldRules.AllowPickup;
            initialAllowFollow = allowFollowDraft = WorldRules.AllowPersonalFollow;
            initialBed = bedDraft = WorldRules.Beds;
            initialBoat = boatDraft = WorldRules.Boarding;
            initialPortal = portalDraft = WorldRules.FollowPortals;
            initialPortalCargo = portalCargoDraft = WorldRules.FreePortalCargo;
            sizeDraft = Plugin.SpeechScale.Value * 100f;
            transparencyDraft = Plugin.SpeechTransparency.Value;
        }
        /// <summary>
        /// Edits a drafts slot. Only the personal follow radius gets the snap that keeps it at 0 or
        /// at least 6.
        /// </summary>
        private static void Number(Field field, string label, int min, int max)
            => Number(ref drafts[(int)field], label, min, max, field == Field.Personal);
        /// <summary>
        /// A text field with a slider bound to the same string. Unparsable text reads as 0, and the
        /// slider shows the text clamped into min..max. Only a real slider move rewrites the text,
        /// rounded to an integer, so typed decimals survive until the slider is touched.
        /// </summary>
        private static void Number(ref string input, string label, int min, int max, bool personal = false)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.ExpandWidth(true));
            float.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, Invariant, out float current);
            float clamped = Mathf.Clamp(current, min, max);
            float chosen = GUILayout.HorizontalSlider(clamped, min, max, GUILayout.Width(104f));
            if (!Mathf.Approximately(chosen, clamped))
            {
                int quantized = Mathf.RoundToInt(chosen);
                // Personal radius values from 1 to 5 are snapped. A drag to 2.4 becomes 0 ("host
                // limit") and a drag to 4 becomes 6.
                if (personal && quantized > 0 && quantized < 6) quantized = chosen < 3f ? 0 : 6;
                input = quantized.ToString(Invariant);
            }
            // The text field accepts at most 12 characters.
            input = GUILayout.TextField(input, 12, GUILayout.Width(68f));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Per-biome spawn rates, edited in tenths of a percent from 0 to 1000. The section is
        /// drawn only when expanded, one biome at a time.
        /// </summary>
        private static void VariantSettings()
        {
            showVariants = GUILayout.Toggle(showVariants, Plugin.Text("Variantes par biome", "Variants by biome"), GUI.skin.button);
            if (!showVariants) return;
            var groups = RegionalKit.Groups;
            Localization loc = Localization.instance;
            selectedBiome = GUILayout.SelectionGrid(selectedBiome,
                groups.Select(g => loc.Localize("$biome_" + g.Biome.ToString().ToLowerInvariant())).ToArray(), 3);
            VariantGroup group = groups[selectedBiome];
            var rates = variantDrafts[selectedBiome];
            bool enabled = rates.Any(v => v > 0);
            // Turning a biome off replaces its rates with zeros. Turning it on restores a clone of
            // the group's defaults.
            if (GUILayout.Toggle(enabled, Plugin.Text("Autoriser les apparitions dans ce biome", "Allow spawns in this biome")) != enabled)
                rates = variantDrafts[selectedBiome] = enabled ? new int[rates.Length] : (int[])group.Defaults.Clone();
            if (!rates.Any(v => v > 0)) return;
            for (int i = 0; i < rates.Length; i++)
            {
                RegionalKit kit = group.Kits[i];
                string Name(string prefab)
                { GameObject item = ObjectDB.instance.GetItemPrefab(prefab); if (!item) return prefab; return loc.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name); }
                // Ordinary kits are labelled with the first item of the biome's gear tier. Other
                // kits are labelled with their bows, crossbows and first item, without duplicates.
                var equipment = kit.Ordinary ? Gear.Tiers[Gear.InBiome(group.Biome)].Items.Take(1) :
                    kit.Equipment.Where(id => id.StartsWith("Bow") || id.StartsWith("Crossbow") || id == kit.Equipment[0]).Distinct();
                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Join(" · ", equipment.Select(Name)), GUILayout.ExpandWidth(true));
                float chosen = GUILayout.HorizontalSlider(rates[i], 0f, 1000f, GUILayout.Width(132f));
                // A rate of 125 is shown as "12.5 %".
                GUILayout.Label((rates[i] / 10f).ToString("0.#") + " %", GUILayout.Width(65f));
                GUILayout.EndHorizontal();
                int quantized = Mathf.RoundToInt(chosen);
                // Changes go through group.Adjust, which returns the array to keep, and later rows
                // of this pass draw from that returned array.
                if (quantized != rates[i]) rates = variantDrafts[selectedBiome] = group.Adjust(rates, i, quantized);
            }
        }
        /// <summary>
        /// Edits scale and horizontal and vertical offsets of one marker in place through the
        /// reference.
        /// </summary>
        private static void MarkerSliders(string label, ref AlertLayout layout)
        {
            GUILayout.Label(label);
            layout.Size = (int)SettingSlider(Plugin.Text("Échelle", "Scale"), layout.Size, AlertLayout.MinSize, AlertLayout.MaxSize, "%");
            layout.X = (int)SettingSlider(Plugin.Text("Décalage horizontal", "Horizontal offset"), layout.X, -AlertLayout.MaxOffset, AlertLayout.MaxOffset, "");
            layout.Y = (int)SettingSlider(Plugin.Text("Décalage vertical", "Vertical offset"), layout.Y, -AlertLayout.MaxOffset, AlertLayout.MaxOffset, "");
        }
        /// <summary>
        /// Returns the value unchanged unless the slider actually moved; then it returns the slider
        /// value rounded to a whole number. The label shows the rounded value followed by the
        /// suffix.
        /// </summary>
        private static float SettingSlider(string label, float value, int min, int max, string suffix = "%")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.ExpandWidth(true));
            float chosen = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(130f));
            float quantized = Mathf.Approximately(value, chosen) ? value : Mathf.Round(chosen);
            GUILayout.Label(Mathf.RoundToInt(quantized) + suffix, GUILayout.Width(54f));
            GUILayout.EndHorizontal();
            return quantized;
        }
        /// <summary>
        /// Settings body. Labels are rebuilt only when the game language changes. Personal options
        /// come first; world rules follow and are disabled unless this player is a ready travel
        /// admin and the inventory protocol is available. Saving validates everything before
        /// writing anything.
        /// </summary>
        private static void SettingsPage()
        {
            GameLanguage language = Words.Current;
            if (labelsLanguage != language)
            {
                labelsLanguage = language;
                for (int i = 0; i < 3; i++) { themeLabels[i] = CompanionTheme.Label((MenuTheme)i); layoutLabels[i] = CompanionTheme.Label((InventoryLayout)i); }
                for (int i = 0; i < ghostLabels.Length; i++) ghostLabels[i] = SpiritPalette.Label((SpiritColor)i);
                for (int i = 0; i < revivalLabels.Length; i++) revivalLabels[i] = RevivalAura.Label(RevivalAura.Choices[i]);
                LoadRevivalLabels();
            }
            bool canEditRules = WorldRules.Ready && WorldRules.TravelAdmin && WorldRules.InventoryProtocol;
            playerScroll = GUILayout.BeginScrollView(playerScroll);
            GUILayout.Label(Plugin.Text("Sur ce PC", "On this PC"), speakerStyle);
            sizeDraft = SettingSlider(Plugin.Text("Échelle des conversations et de la réinvocation", "Conversation and revival scale"), sizeDraft, 65, 165, "%");
            transparencyDraft = SettingSlider(Plugin.Text("Transparence du dialogue et des menus", "Dialogue and menu transparency"), transparencyDraft, 0, 100, "%");
            GUILayout.Label(Plugin.Text("Couleur des fantômes", "Spirit colour"));
            ghostDraft = (SpiritColor)GUILayout.SelectionGrid((int)ghostDraft, ghostLabels, 3);
            GUILayout.Label(Plugin.Text("Aura de réanimation", "Revival aura"));
            // An unknown stored aura falls back to the first choice.
            int auraChoice = GUILayout.SelectionGrid(Math.Max(0, Array.IndexOf(RevivalAura.Choices, revivalDraft)), revivalLabels, 2);
            revivalDraft = RevivalAura.Choices[auraChoice];
            // Aura colours are offered only when the aura is not off.
            if (revivalDraft != RevivalStyle.Off) DrawRevivalColours();
            Number(Field.Volume, Plugin.Text("Volume des voix (%)", "Voice volume (%)"), 0, 100);
            chantMix = SettingSlider(Plugin.Text("Volume des chants", "Singing volume"), chantMix, 0, 100, "%");
            RecallBinding();
            subtitleDraft = GUILayout.Toggle(subtitleDraft, Plugin.Text("Sous-titres des voix", "Voice subtitles"));
            adviceDraft = GUILayout.Toggle(adviceDraft, Plugin.Text("Conseils sur les créatures et les lieux (voix et texte)", "Creature and location tips (voice and text)"));
            if (WorldRules.SettlementProtocol) skyDraft = GUILayout.Toggle(skyDraft, Plugin.Text("Répliques de l’aube et du crépuscule (voix et texte)", "Dawn and dusk remarks (voice and text)"));
            // The personal pickup default can be changed only while the world allows ground
            // pickup.
            GUI.enabled = WorldRules.AllowPickup;
            pickupDraft = GUILayout.Toggle(pickupDraft, Plugin.Text("Ramasser les ressources au sol par défaut pour mes compagnons", "My companions pick up ground resources by default"));
            GUI.enabled = true;
            if (WorldRules.Ready && WorldRules.MapChangesProtocol && WorldRules.TravelAdmin)
                adminMapDraft = GUILayout.Toggle(adminMapDraft, Plugin.Text("Carte admin · tous les Vikings (losange ambre = non recruté)", "Admin map · all Vikings (amber diamond = unrecruited)"));
            mapDraft = GUILayout.Toggle(mapDraft, Plugin.Text("Afficher les compagnons recrutés sur la carte", "Show recruited Vikings on the map"));
            GUILayout.BeginHorizontal();
            GUILayout.Label(Plugin.Text("Couleur de l’alerte de ravitaillement", "Supply marker color"));
            // Previews the chosen alert colour, pulsing when pulse is enabled, on a "!" glyph.
            Color old = GUI.contentColor; GUI.contentColor = ArrowAlert.Tint(alertDraft, ArrowAlert.Pulse(pulseDraft));
            GUILayout.Label("!", GUILayout.ExpandWidth(false)); GUI.contentColor = old;
            GUILayout.EndHorizontal();
            for (int i = 0; i < alertLabels.Length; i++) alertLabels[i] = ArrowAlert.Label((ArrowColor)i);
            alertDraft = (ArrowColor)GUILayout.SelectionGrid((int)alertDraft, alertLabels, 3);
            ammoDraft = GUILayout.Toggle(ammoDraft, Plugin.Text("Alerter sous 10 flèches ou carreaux", "Warn below 10 arrows or bolts"));
            foodDraft = GUILayout.Toggle(foodDraft, Plugin.Text("Alerter quand le sac ne contient plus de nourriture", "Warn when the pack is out of food"));
            overloadDraft = GUILayout.Toggle(overloadDraft, Plugin.Text("Signaler la surcharge", "Warn about overload"));
            reminderDraft = (int)SettingSlider(Plugin.Text("Rappel pour un même besoin (min)", "Reminder for the same need (min)"), reminderDraft, 1, 60, "");
            pulseDraft = GUILayout.Toggle(pulseDraft, Plugin.Text("Faire clignoter les marqueurs de quête, de ravitaillement et de surcharge", "Pulse quest, supply and overload markers"));
            showMarkerSliders = GUILayout.Toggle(showMarkerSliders, Plugin.Text("Taille et position des alertes", "Marker sizes and positions"), GUI.skin.button);
            if (showMarkerSliders)
            {
                MarkerSliders(Plugin.Text("Alerte de ravitaillement", "Supply marker"), ref arrowLayoutDraft);
                MarkerSliders(Plugin.Text("Alerte de surcharge", "Overload marker"), ref weightLayoutDraft);
            }
            // Switches to the mouse tool; it returns to Settings when it ends, keeping the other
            // drafts.
            if (Button(Plugin.Text("Placer les alertes à la souris", "Place markers with the mouse"))) BeginAlertPlacement();
            GUILayout.Label(Plugin.Text("Palette du compagnon", "Companion palette"));
            themeDraft = (MenuTheme)GUILayout.SelectionGrid((int)themeDraft, themeLabels, 3);
            GUILayout.Label(Plugin.Text("Disposition de l’inventaire", "Inventory layout"));
            layoutDraft = (InventoryLayout)GUILayout.SelectionGrid((int)layoutDraft, layoutLabels, 3);
            previewDraft = GUILayout.Toggle(previewDraft, Plugin.Text("Afficher l’aperçu du dépôt (Échange)", "Show deposit preview (Exchange)"));
            legendDraft = GUILayout.Toggle(legendDraft, Plugin.Text("Afficher la légende des objets liés et confiés", "Show the bound and entrusted item legend"));
            GUI.enabled = WorldRules.CanChooseFollow;
            Number(Field.Personal, Plugin.Text("Mon rayon de suivi (m, 0 = limite de l’hôte)", "My follow radius (m, 0 = host limit)"), 0, 60);
            GUI.enabled = true;
            GUILayout.Space(8f);
            GUILayout.Label(canEditRules ? Plugin.Text("Règles du monde", "World rules") :
                Plugin.Text("Règles choisies par l’hôte", "Rules set by the host"), speakerStyle);
            GUI.enabled = canEditRules;
            Number(Field.PackColumns, Plugin.Text("Colonnes du sac de base", "Base bag columns"), 1, CompanionSlots.MaxColumns);
            if (WorldRules.RationProtocol) rationDraft = (int)SettingSlider(Plugin.Text("Vivres par pile au recrutement", "Food per stack at recruitment"), rationDraft, 1, 50, "");
            Number(Field.PackRows, Plugin.Text("Rangées du sac de base", "Base bag rows"), 1, CompanionSlots.MaxRows);
            // Capacity is shown only when both fields hold whole numbers in range, for example 5
            // columns and 4 rows show 20 slots.
            if (int.TryParse(drafts[(int)Field.PackColumns], out int columns) && int.TryParse(drafts[(int)Field.PackRows], out int rows) && columns >= 1 && columns <= CompanionSlots.MaxColumns && rows >= 1 && rows <= CompanionSlots.MaxRows)
                GUILayout.Label(string.Format(Plugin.Text("Capacité du sac : {0} cases", "Base bag capacity: {0} slots"), columns * rows));
            allowPickupDraft = GUILayout.Toggle(allowPickupDraft, Plugin.Text("Autoriser le ramassage au sol dans ce monde", "Allow ground pickup in this world"));
            // With regional prices there is one field per region with minimum 0; otherwise a
            // single field with minimum 1. The recall field's minimum follows whether recruitment
            // prices are regional.
            if (RecruitmentPrices.Regional)
                for (int i = 0; i < hireDrafts.Length; i++)
                    Number(ref hireDrafts[i], string.Format(Plugin.Text("Piastres pour recruter · {0}", "Recruitment coins · {0}"), CampRules.BiomeName(i)), 0, RecruitmentPrices.Max);
            else Number(Field.Hire, Plugin.Text("Piastres pour recruter", "Recruitment coins"), 1, RecruitmentPrices.Max);
            if (RecallPrices.Regional)
                for (int i = 0; i < recallDrafts.Length; i++)
                    Number(ref recallDrafts[i], string.Format(Plugin.Text("Piastres pour réanimer · {0}", "Revival coins · {0}"), CampRules.BiomeName(i)), 0, RecruitmentPrices.RecallMax);
            else Number(Field.Recall, Plugin.Text("Piastres pour réinvoquer", "Recall coins"), RecruitmentPrices.Regional ? 0 : 1, RecruitmentPrices.RecallMax);
            Number(Field.Guard, Plugin.Text("Rayon de garde (m)", "Guard radius (m)"), 5, 60);
            Number(Field.Limit, Plugin.Text("Rayon de suivi maximal (m)", "Maximum follow radius (m)"), 6, 60);
            allowFollowDraft = GUILayout.Toggle(allowFollowDraft, Plugin.Text("Autoriser un rayon de suivi personnel plus court en multijoueur", "Allow a shorter personal follow radius in multiplayer"));
            Number(Field.Chance, Plugin.Text("Chance de rencontre (%)", "Encounter chance (%)"), 0, 100);
            if (CompanionNames.Supported)
            {
                nameWeightDraft = Mathf.RoundToInt(SettingSlider(Plugin.Text("Poids d’un prénom juste après son tirage", "Name weight immediately after a draw"), nameWeightDraft, 1, 100, " %"));
                nameDaysDraft = Mathf.RoundToInt(SettingSlider(Plugin.Text("Jours de jeu avant le retour au poids normal", "Game days until normal name weight"), nameDaysDraft, 1, 30, ""));
            }
            Number(Field.Flee, Plugin.Text("PV de repli (%)", "Retreat health (%)"), 5, 60);
            Number(Field.Recover, Plugin.Text("PV de reprise (%)", "Return to combat health (%)"), 10, 100);
            Number(Field.Melee, Plugin.Text("Passer en mêlée (m)", "Switch to melee (m)"), 2, 15);
            Number(Field.Ranged, Plugin.Text("Reprendre le tir (m)", "Resume ranged combat (m)"), 4, 30);
            Number(Field.Owner, Plugin.Text("Proximité du propriétaire (m)", "Owner proximity (m)"), 6, 100);
            Number(Field.Spacing, Plugin.Text("Espacement des Vikings libres (m)", "Wild Viking spacing (m)"), 10, 150);
            if (WorldRules.SettlementProtocol)
            {
                villageRadiusDraft = Mathf.RoundToInt(SettingSlider(Plugin.Text("Rayon du village (mètres)", "Settlement radius (metres)"), villageRadiusDraft, 80, 400, ""));
                settleMinutesDraft = Mathf.RoundToInt(SettingSlider(Plugin.Text("Délai après recrutement (minutes réelles)", "Recruitment cooldown (real minutes)"), settleMinutesDraft, SettlementPopulation.MinimumMinutes, SettlementPopulation.MaximumMinutes, ""));
            }
            Number(Field.Border, Plugin.Text("Largeur de la bordure des Plaines (m)", "Plains border width (m)"), 12, 96);
            if (CampRules.VillageSetting)
                villageDraft = GUILayout.Toggle(villageDraft, Plugin.Text("Accueillir des Vikings dans les villages de Fulings vidés", "Allow Vikings to settle in cleared Fuling villages"));
            Number(Field.NorthFrequency, Plugin.Text("Fréquence relative du Grand Nord (%)", "Relative Deep North encounter rate (%)"), 0, 100);
            Number(Field.GroundAim, Plugin.Text("Précision au sol (%)", "Ground target accuracy (%)"), 0, 100);
            Number(Field.FlyingAim, Plugin.Text("Précision en vol (%)", "Flying target accuracy (%)"), 0, 100);
            Number(Field.Greeting, Plugin.Text("Intervalle entre ses salutations (s)", "Time between greetings (s)"), 60, 1800);
            Number(Field.IdleGesture, Plugin.Text("Attitudes au repos (s, 0 = désactivées)", "Idle gesture interval (s, 0 = off)"), 0, 600);
            if (WorldRules.CampDanceProtocol)
            {
                restDraft = Mathf.RoundToInt(SettingSlider(Plugin.Text("Durée minimale du repos assis", "Minimum seated rest"), restDraft, 30, 600, " s"));
                songDanceDraft = Mathf.RoundToInt(SettingSlider(Plugin.Text("Danser pendant un chant", "Dance while singing"), songDanceDraft, 0, 100, " %"));
            }
            Number(Field.WarChance, Plugin.Text("Chance de cri de guerre (%)", "Battle cry chance (%)"), 0, 100);
            Number(Field.ChantRadius, Plugin.Text("Rayon des chants (m, 0 = désactivés)", "Singing radius (m, 0 = off)"), 0, 32);
            Number(Field.ToastDelay, Plugin.Text("Pause entre les SKÅL ! (s)", "Quiet time between potion toasts (s)"), 10, 180);
            // Variants, bed, camp, quest and boat options need admin rights but not the inventory
            // protocol.
            GUI.enabled = WorldRules.Ready && WorldRules.TravelAdmin;
            VariantSettings();
            bedDraft = GUILayout.Toggle(bedDraft, Plugin.Text("Renaître au lit attribué", "Respawn at assigned bed"));
            if (CampRules.Supported)
            {
                campDraft = GUILayout.Toggle(campDraft, Plugin.Text("Ravitailler les compagnons dans les coffres du camp", "Restock companions from camp chests"));
                questDraft = GUILayout.Toggle(questDraft, Plugin.Text("Recrutement par quête", "Recruitment quests"));
                if (questDraft) for (int i = 0; i < oddsDraft.Length; i++) oddsDraft[i] = (int)SettingSlider(string.Format(Plugin.Text("Quêtes · {0}", "Quest chance · {0}"), CampRules.BiomeName(i)), oddsDraft[i], 0, 100, "%");
            }
            boatDraft = GUILayout.Toggle(boatDraft, Plugin.Text("Embarquer avec le joueur suivi", "Board boats while following"));
            if (WorldRules.PortalProtocol)
            {
                GUI.enabled = canEditRules;
                portalDraft = GUILayout.Toggle(portalDraft, Plugin.Text("Suivre le joueur à travers les portails", "Follow the player through portals"));
                // Portal cargo can be edited only while portal following is on in the draft.
                GUI.enabled = canEditRules && portalDraft;
                portalCargoDraft = GUILayout.Toggle(portalCargoDraft, Plugin.Text("Autoriser tous les objets dans le sac des PNJ au portail", "Allow all items in companion packs through portals"));
            }
            GUI.enabled = WorldRules.Ready && WorldRules.TravelAdmin;
            if (Button(Plugin.Text("Faire apparaître un compagnon recruté", "Spawn a recruited companion"))) CompanionSpawner.Request(true);
            if (Button(Plugin.Text("Faire apparaître un Viking libre", "Spawn a wild Viking"))) CompanionSpawner.Request(false);
            GUI.enabled = true;
            GUILayout.EndScrollView();
            if (notice.Length > 0) GUILayout.Label(notice);
            if (Button(Plugin.Text("Enregistrer les réglages", "Save settings"))) SaveSettings(canEditRules);
            if (Button(Plugin.Text("Fermer", "Close"))) Close();
        }
        /// <summary>
        /// Shows a spawn result only while the settings page is open.
        /// </summary>
        internal static void SpawnNotice(string result) { if (showing && page == Page.Settings) notice = result; }
        /// <summary>
        /// Background opacity. Settings use the transparency draft, so the slider previews live: a
        /// draft of 25 gives 0.75.
        /// </summary>
        private static float MenuAlpha => 1f - (page == Page.Settings ? transparencyDraft : Plugin.SpeechTransparency.Value) / 100f;
        /// <summary>
        /// Builds the themed skin used by DrawThemedWindow; OnDestroy disposes it.
        /// </summary>
        private readonly MenuControls menuControls = new MenuControls();
        private void OnDestroy() => menuControls.Dispose();
        private Vector2 themedSize;
        private string themedTitle;
        /// <summary>
        /// Validates first and returns with a notice on the first bad value, before any setting is
        /// written. Then it writes local preferences that changed, submits changed world rules as
        /// one batch of field values, pushes variant and travel rule changes, and closes the menu.
        /// </summary>
        private static void SaveSettings(bool editRules)
        {
            // A field counts as changed when its text differs from the text read, so "6" retyped
            // as "6.0" is sent.
            bool Changed(Field field) => drafts[(int)field] != initial[(int)field];
            Dictionary<Field, float> changes = new Dictionary<Field, float>();
            if (editRules && RecallPrices.Regional)
                for (int i = 0; i < recallDrafts.Length; i++)
                    if (recallDrafts[i] != initialRecall[i])
                    {
                        // Regional prices must be plain digits (no sign, spaces or decimals) no
                        // greater than the maximum. Only prices whose text changed are checked.
                        if (!int.TryParse(recallDrafts[i], System.Globalization.NumberStyles.None, Invariant, out int value) ||
                            value > RecruitmentPrices.RecallMax)
                        { notice = string.Format(Plugin.Text(
                            "Saisis un nombre entier de 0 à {0} piastres.",
                            "Enter a whole number from 0 to {0} coins."), RecruitmentPrices.RecallMax); return; }
                        changes.Add(RecallPrices.FieldAt(i), value);
                    }
            if (editRules && RecruitmentPrices.Regional)
                for (int i = 0; i < hireDrafts.Length; i++)
                    if (hireDrafts[i] != initialHire[i])
                    {
                        if (!int.TryParse(hireDrafts[i], System.Globalization.NumberStyles.None, Invariant, out int value) ||
                            value > RecruitmentPrices.Max)
                        { notice = string.Format(Plugin.Text(
                            "Saisis un nombre entier de 0 à {0} piastres.",
                            "Enter a whole number from 0 to {0} coins."), RecruitmentPrices.Max); return; }
                        changes.Add(RecruitmentPrices.FieldAt(i), value);
                    }
            float[] values = new float[drafts.Length];
            // Without rule rights only the first two slots, voice volume and personal radius, are
            // validated and saved.
            for (int i = 0; i < (editRules ? values.Length : 2); i++)
            {
                // Rejects text that fails to parse or lies outside Minimum..Maximum, non-regional
                // hire or recall below 1, a personal radius between 0 and 6, and fractions in the
                // whole-number fields (hire, recall, the Flee..Ranged range and the fields from
                // PackColumns on).
                if (!float.TryParse(drafts[i].Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, Invariant, out float value) ||
                    value < Minimum[i] || value > Maximum[i] || !RecruitmentPrices.Regional && (i == (int)Field.Hire || i == (int)Field.Recall) && value < 1f ||
                    i == (int)Field.Personal && value > 0f && value < 6f ||
                    ((i == (int)Field.Hire || i == (int)Field.Recall || i >= (int)Field.Flee && i <= (int)Field.Ranged || i >= (int)Field.PackColumns) && value != Mathf.Round(value)))
                { notice = Plugin.Text("Vérifie les valeurs. Le rayon personnel vaut 0 ou au moins 6 m.", "Check the values. Personal radius must be zero or at least 6 m."); return; }
                values[i] = value;
            }
            // Cross-field rules: return-to-combat health must be above retreat health, and ranged
            // distance above melee distance.
            if (editRules && (values[(int)Field.Flee] >= values[(int)Field.Recover] || values[(int)Field.Melee] >= values[(int)Field.Ranged]))
            { notice = Plugin.Text("La reprise doit dépasser le repli et la distance de tir doit dépasser celle de mêlée.", "Return health must exceed retreat health, and ranged distance must exceed melee distance."); return; }
            if (Changed(Field.Volume)) Plugin.VoiceVolume.Value = values[(int)Field.Volume] / 100f;
            if (!Mathf.Approximately(chantMix, initialChantMix)) Plugin.ChantVolume.Value = chantMix / 100f;
            if (Changed(Field.Personal)) Plugin.PersonalRadius.Value = values[(int)Field.Personal];
            if (subtitleDraft != initialSubtitle) Plugin.Subtitles.Value = subtitleDraft;
            if (adviceDraft != initialAdvice) Plugin.RestAdvice.Value = adviceDraft;
            if (skyDraft != initialSky) Plugin.SkyComments.Value = skyDraft;
            if (WorldRules.Ready && WorldRules.MapChangesProtocol && WorldRules.TravelAdmin && adminMapDraft != initialAdminMap) Plugin.AdminMap.Value = adminMapDraft;
            if (mapDraft != initialMap) Plugin.MapPortraits.Value = mapDraft;
            if (alertDraft != initialAlert) Plugin.ArrowAlertColor.Value = alertDraft;
            if (themeDraft != initialTheme) Plugin.Theme.Value = themeDraft;
            if (ghostDraft != initialGhost) Plugin.GhostColor.Value = ghostDraft;
            if (revivalDraft != initialRevival) Plugin.RevivalEffect.Value = revivalDraft;
            SaveRevivalColours();
            if (layoutDraft != initialLayout) Plugin.BagLayout.Value = layoutDraft;
            if (pulseDraft != initialPulse) Plugin.PulseAlerts.Value = pulseDraft;
            if (ammoDraft != initialAmmo) Plugin.AmmoAlerts.Value = ammoDraft;
            if (foodDraft != initialFood) Plugin.FoodAlerts.Value = foodDraft;
            if (overloadDraft != initialOverload) Plugin.OverloadAlerts.Value = overloadDraft;
            if (reminderDraft != initialReminder) Plugin.SupplyReminderMinutes.Value = reminderDraft;
            if (previewDraft != initialPreview) Plugin.ShowDepositPreview.Value = previewDraft;
            if (legendDraft != initialLegend) Plugin.ShowOwnershipLegend.Value = legendDraft;
            SaveAlertLayouts();
            if (pickupDraft != initialPickup) Plugin.PickupDefault.Value = pickupDraft;
            if (recallKeyDraft != initialRecallKey) Plugin.GroupRecallKey.Value = recallKeyDraft;
            // Scale is written only when it differs from the stored value. The live speech zoom
            // and slider then take the stored value at once.
            if (!Mathf.Approximately(sizeDraft, Plugin.SpeechScale.Value * 100f))
                Plugin.SpeechScale.Value = sizeDraft / 100f;
            speechZoom = speechSlider = Plugin.SpeechScale.Value;
            Plugin.SpeechTransparency.Value = transparencyDraft;
            if (editRules && WorldRules.TravelAdmin)
            {
                // With regional hire prices the loop starts at the recall field so the single hire
                // field is skipped; the per-region prices were already added above.
                for (int i = (int)(RecruitmentPrices.Regional ? Field.Recall : Field.Hire); i < values.Length; i++) if (Changed((Field)i)) changes.Add((Field)i, values[i]);
                if (CampRules.VillageSetting && villageDraft != initialVillage) changes.Add(Field.ClearedVillages, villageDraft ? 1f : 0f);
                if (WorldRules.RationProtocol && initialRation != rationDraft) changes.Add(Field.RecruitRations, rationDraft);
                if (WorldRules.CampDanceProtocol && initialRest != restDraft) changes.Add(Field.SeatedRest, restDraft);
                if (WorldRules.CampDanceProtocol && initialSongDance != songDanceDraft) changes.Add(Field.SongDance, songDanceDraft);
                if (CompanionNames.Supported && initialNameWeight != nameWeightDraft) changes.Add(Field.RecentNameWeight, nameWeightDraft);
                if (CompanionNames.Supported && initialNameDays != nameDaysDraft) changes.Add(Field.NameRecoveryDays, nameDaysDraft);
                if (WorldRules.SettlementProtocol && villageRadiusDraft != initialVillageRadius)
                    changes.Add(Field.SettlementRadius, villageRadiusDraft);
                if (WorldRules.SettlementProtocol && settleMinutesDraft != initialSettleMinutes)
                    changes.Add(Field.ResettlementMinutes, settleMinutesDraft);
                if (CampRules.Supported)
                {
                    if (initialCamp != campDraft) changes.Add(Field.CampSupplies, campDraft ? 1f : 0f);
                    if (initialQuest != questDraft) changes.Add(Field.QuestRecruit, questDraft ? 1f : 0f);
                    for (int i = 0; i < oddsDraft.Length; i++)
                        if (initialOdds[i] != oddsDraft[i]) changes.Add(CampRules.FieldAt(i), oddsDraft[i]);
                }
                if (initialBed != bedDraft) changes.Add(Field.Beds, bedDraft ? 1f : 0f);
                if (initialBoat != boatDraft) changes.Add(Field.Boarding, boatDraft ? 1f : 0f);
                if (WorldRules.PortalProtocol && initialPortal != portalDraft) changes.Add(Field.FollowPortals, portalDraft ? 1f : 0f);
                if (WorldRules.PortalProtocol && initialPortalCargo != portalCargoDraft) changes.Add(Field.FreePortalCargo, portalCargoDraft ? 1f : 0f);
                if (initialAllowPickup != allowPickupDraft) changes.Add(Field.AllowPickup, allowPickupDraft ? 1f : 0f);
                if (initialAllowFollow != allowFollowDraft) changes.Add(Field.AllowPersonalFollow, allowFollowDraft ? 1f : 0f);
                ServerSettings.Submit(changes);
            }
            // Variant rates go out per biome only where the array differs from the value read.
            if (WorldRules.TravelAdmin) for (int i = 0; i < variantDrafts.Length; i++)
                    if (!variantDrafts[i].SequenceEqual(initialVariants[i]))
                        WorldRules.SetVariantRates(RegionalKit.Groups[i], variantDrafts[i]);
            // Without the inventory protocol, bed and boat changes go through SetTravelRules.
            if (!WorldRules.InventoryProtocol && WorldRules.TravelAdmin && (bedDraft != initialBed || boatDraft != initialBoat))
                WorldRules.SetTravelRules(bedDraft, boatDraft);
            // Asks for fresh world rules before closing, so the next open reads the submitted
            // values.
            WorldRules.RequestIfNeeded();
            Close();
        }
        /// <summary>
        /// Colour shortcuts into the palette chosen by PrepareStyles. Edge and Accent map to the
        /// same palette colour.
        /// </summary>
        private static Color Panel => speechPalette.Panel;
        private static Color Band => speechPalette.Band;
        private static Color Edge => speechPalette.Accent;
        private static Color Accent => speechPalette.Accent;
        private static Color Row => speechPalette.Slot;
        private static Color Ink = new Color(.97f, .95f, .90f);
        private static Color Hover => Color.Lerp(Row, Accent, 0.22f);
        /// <summary>
        /// Rebuilds the cached styles only when the font or theme changed since the last build.
        /// preview lets the settings window show the draft theme before it is saved.
        /// </summary>
        private static void PrepareStyles(MenuTheme? preview = null)
        {
            MenuTheme theme = preview ?? Plugin.Theme.Value;
            if (speakerStyle != null && speechFont == GUI.skin.font && styledTheme == theme) return;
            styledTheme = theme;
            speechPalette = CompanionTheme.For(theme);
            speechFont = GUI.skin.font;
            speakerStyle = LabelStyle(15, Accent, TextAnchor.MiddleLeft, true);
            bodyStyle = LabelStyle(16, Ink, TextAnchor.MiddleLeft);
            statusStyle = LabelStyle(15, new Color(.91f, .88f, .8f), TextAnchor.MiddleLeft);
            statusStyle.fontStyle = FontStyle.Italic;
            healthStyle = LabelStyle(16, Ink, TextAnchor.MiddleRight);
            rowStyle = LabelStyle(15, Ink, TextAnchor.MiddleLeft);
            leaveStyle = new GUIStyle(rowStyle) { richText = true };
            dangerStyle = LabelStyle(15, new Color(1f, .48f, .46f), TextAnchor.MiddleLeft, true);
        }
        /// <summary>
        /// Draws a solid rectangle. Background fills are multiplied by MenuAlpha; pass false for
        /// ink that must stay opaque.
        /// </summary>
        private static void Fill(Rect rect, Color color, bool background = true)
        { if (background) color.a *= MenuAlpha; Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
        /// <summary>
        /// A 1 px edge on all four sides, then the panel below an optional header band of Header
        /// height.
        /// </summary>
        private static void Card(Rect rect, bool withHeader)
        {
            Fill(new Rect(rect.x, rect.y, rect.width, 1f), Edge);
            Fill(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Edge);
            Fill(new Rect(rect.x, rect.y, 1f, rect.height), Edge);
            Fill(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), Edge);
            float header = withHeader ? Header : 0f;
            Fill(new Rect(rect.x + 1f, rect.y + header + 1f, rect.width - 2f, rect.height - header - 2f), Panel);
            if (withHeader) Fill(new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, header), Band);
        }
        /// <summary>
        /// A blank draft is passed as a reset request. On success editing ends and focus is
        /// cleared; on failure the naming rules are shown and editing continues.
        /// </summary>
        private static void CommitName(Companion npc, Player p)
        {
            if (npc.Rename(p, nameDraft, string.IsNullOrWhiteSpace(nameDraft))) { editingName = focusName = false; GUI.FocusControl(""); notice = ""; }
            else notice = Plugin.Text("Le nom peut contenir jusqu’à 24 lettres, chiffres, espaces, apostrophes ou tirets.", "Use up to 24 letters, digits, spaces, apostrophes or hyphens.");
        }
        /// <summary>
        /// Header of the speech card. On the Talk page, with permission to personalize, a pencil
        /// button toggles name editing. While editing, a text field replaces the title, and a drag
        /// handle fills the space up to the close button, because the anchored bubble can be moved
        /// only in that mode.
        /// </summary>
        private static void SpeakerHeader(Companion npc, Player p)
        {
            bool renameable = page == Page.Talk && npc.MayPersonalize(p);
            if (!renameable) editingName = focusName = false;
            Rect edit = new Rect(speechLeft + 8f, 2f, 24f, 22f);
            float textLeft = renameable ? edit.xMax + 3f : speechLeft + 12f;
            float limit = speechLeft + speechWidth - textLeft - 38f;
            string full = SpeakerTitle(npc);
            float width = editingName ? Mathf.Max(38f, limit - 48f) : Mathf.Clamp(speakerStyle.CalcSize(new GUIContent(full)).x + 4f, 30f, limit);
            Rect label = new Rect(textLeft, 1f, width, Header - 1f);
            if (editingName)
            {
                Event e = Event.current;
                // Enter is consumed before the text field sees it, and it commits the name. The
                // field is drawn only if the commit left editing on.
                if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)) { e.Use(); CommitName(npc, p); }
                if (editingName) { GUI.SetNextControlName("VikingName"); nameDraft = GUI.TextField(label, nameDraft, 96); if (focusName) { GUI.FocusControl("VikingName"); focusName = false; } }
            }
            else GUI.Label(label, full, speakerStyle);
            if (renameable)
            {
                // The pencil glyph is twelve stepped squares on a diagonal; the first two and last
                // two use the ink colour.
                for (int i = 0; i < 12; i++) Fill(new Rect(edit.x + 5f + i, edit.y + 16f - i, i < 2 ? 2 : 3, i < 2 ? 2 : 3), i < 2 || i >= 10 ? Ink : Accent, false);
                string command = editingName ? Plugin.Text("Enregistrer le nom", "Save name") : Plugin.Text("Renommer", "Rename");
                if (GUI.Button(edit, new GUIContent("", command), GUIStyle.none))
                {
                    if (editingName) CommitName(npc, p); else { nameDraft = npc.SavedName; editingName = focusName = true; notice = ""; }
                }
            }
            if (!editingName) return;
            float handleLeft = label.xMax, handleRight = speechLeft + speechWidth - 32f;
            // No handle is drawn when the name field leaves no room before the close button.
            if (handleRight <= handleLeft) return;
            float x = (handleRight + handleLeft) * .5f - 7f;
            for (int i = 0; i < 3; i++) Fill(new Rect(x, 9f + 3f * i, 14f, 1f), Accent, false);
            GUI.DragWindow(new Rect(handleLeft, 0f, handleRight - handleLeft, Header));
        }
        private static float ScaleLabelWidth => TextWidth(rowStyle, Plugin.Text("Échelle", "Scale"));
        private static float ScalePercentWidth => TextWidth(rowStyle, "165%");
        /// <summary>
        /// Speech scale slider from 0.65 to 1.65 in steps of 0.01. The track shrinks to fit the row
        /// but never below 1 px or above ScaleTrackWidth.
        /// </summary>
        private static void DrawDialogueScale(Rect row)
        {
            float label = ScaleLabelWidth;
            float percent = ScalePercentWidth;
            float track = Mathf.Clamp(row.width - label - percent - ScaleSpacing * 2f, 1f, ScaleTrackWidth);
            GUI.Label(new Rect(row.x, row.y, label, row.height), Plugin.Text("Échelle", "Scale"), rowStyle);
            float sliderX = row.x + label + ScaleSpacing;
            float chosen = GUI.HorizontalSlider(new Rect(sliderX, row.y + 7f, track, 17f), speechSlider, 0.65f, 1.65f);
            if (!Mathf.Approximately(chosen, speechSlider)) speechSlider = Mathf.Round(chosen * 100f) / 100f;
            GUI.Label(new Rect(sliderX + track + ScaleSpacing, row.y, percent, row.height), Mathf.RoundToInt(speechSlider * 100f) + "%", rowStyle);
        }
        /// <summary>
        /// Width reserved for a vertical scrollbar, at least 18 px.
        /// </summary>
        private static float ScrollbarSpace => Mathf.Max(18f, GUI.skin.verticalScrollbar.fixedWidth + GUI.skin.verticalScrollbar.margin.left);
        /// <summary>
        /// Rounded-up text width plus 2 px, so measured labels do not wrap at their own width.
        /// </summary>
        private static float TextWidth(GUIStyle style, string text) => Mathf.Ceil(style.CalcSize(new GUIContent(text)).x) + 2f;
        /// <summary>
        /// Only a living companion on the Talk page shows icons. The list refreshes at most every
        /// 0.2 s, or at once when the speaker changes, which also resets the icon scroll.
        /// </summary>
        private static int ActiveIconCount()
        {
            if (page != Page.Talk || !target || target.Spirit) return 0;
            if (iconTarget != target || Time.unscaledTime >= nextIconCheck)
            {
                if (iconTarget != target) iconScroll = Vector2.zero;
                iconTarget = target;
                nextIconCheck = Time.unscaledTime + 0.2f;
                target.GetConsumableIcons(consumables, false);
            }
            return consumables.Count;
        }
        /// <summary>
        /// Icons may take up to 20 % of the height, rounded down to whole rows but at least one
        /// row. A height of 900 gives floor(180 / 33) * 33 = 165. With speechWidth 300 there are
        /// floor(272 / 33) = 8 columns, so 20 icons need 3 rows = 99 px. If the rows exceed the
        /// limit, columns are recounted with scrollbar space and the area scrolls.
        /// </summary>
        private static void MeasureIcons(int count, float screenHeight)
        {
            iconHeight = iconContentHeight = 0f;
            if (count == 0) return;
            float limit = Mathf.Max(IconPitch, Mathf.Floor(screenHeight * 0.20f / IconPitch) * IconPitch);
            iconColumns = Mathf.Max(1, Mathf.FloorToInt((speechWidth - 28f) / IconPitch));
            iconContentHeight = Mathf.CeilToInt((float)count / iconColumns) * IconPitch;
            if (iconContentHeight > limit)
            {
                iconColumns = Mathf.Max(1, Mathf.FloorToInt((speechWidth - 28f - ScrollbarSpace) / IconPitch));
                iconContentHeight = Mathf.CeilToInt((float)count / iconColumns) * IconPitch;
            }
            iconHeight = Mathf.Min(iconContentHeight, limit);
        }
        /// <summary>
        /// Draws icons row-major in the measured grid. Each sprite keeps its aspect ratio inside a
        /// 27 px square. The hovered item's name appears just above the area, but never above y =
        /// 26, so it stays below the header.
        /// </summary>
        private static void DrawIcons(float top)
        {
            if (iconHeight <= 0f) return;
            Rect area = new Rect(speechLeft + 14f, top, speechWidth - 28f, iconHeight);
            iconScroll = GUI.BeginScrollView(area, iconScroll, new Rect(0f, 0f, iconColumns * IconPitch, iconContentHeight));
            string hoverName = null;
            for (int i = 0; i < consumables.Count; i++)
            {
                Rect slot = new Rect(i % iconColumns * IconPitch, i / iconColumns * IconPitch, 30f, 30f);
                ItemDrop.ItemData item = consumables[i];
                Sprite sprite = item.GetIcon();
                Fill(slot, Row);
                Vector4 uv = UnityEngine.Sprites.DataUtility.GetOuterUV(sprite);
                float aspect = sprite.rect.width / Mathf.Max(1f, sprite.rect.height);
                float width = Mathf.Min(slot.width - 3f, (slot.height - 3f) * aspect);
                GUI.DrawTextureWithTexCoords(new Rect(0f, 0f, width, width / Mathf.Max(.001f, aspect)) { center = slot.center },
                    sprite.texture, new Rect(uv.x, uv.y, uv.z - uv.x, uv.w - uv.y));
                if (slot.Contains(Event.current.mousePosition)) hoverName = item.m_shared.m_name;
            }
            GUI.EndScrollView();
            if (hoverName == null || !area.Contains(Event.current.mousePosition)) return;
            string label = Localization.instance.Localize(hoverName);
            float tooltipHeight = rowStyle.CalcHeight(new GUIContent(label), speechWidth - 40f) + 6f;
            Rect tooltip = new Rect(speechLeft + 14f, Mathf.Max(26f, top - tooltipHeight), speechWidth - 28f, tooltipHeight);
            Fill(tooltip, Panel, false);
            GUI.Label(new Rect(tooltip.x + 4f, tooltip.y, tooltip.width - 8f, tooltipHeight), label, rowStyle);
        }
        /// <summary>
        /// Each reply row is at least 29 px, or its wrapped text height plus 8. Rows are separated
        /// by 3 px gaps included in choicesHeight.
        /// </summary>
        private static void MeasureRows(float labelWidth)
        {
            choicesHeight = 0f;
            heights.Clear();
            foreach (Choice choice in answers)
            {
                float height = Mathf.Max(29f, Mathf.Ceil(ReplyStyle(choice.Action).CalcHeight(new GUIContent(choice.Label), Mathf.Max(1f, labelWidth))) + 8f);
                if (heights.Count > 0) choicesHeight += 3f;
                heights.Add(height);
                choicesHeight += height;
            }
        }
        /// <summary>
        /// Release and Confirm use the warning style; Leave uses the rich-text style for its bold
        /// part.
        /// </summary>
        private static GUIStyle ReplyStyle(Reply action) => action == Reply.Release || action == Reply.Confirm ? dangerStyle :
            action == Reply.Leave ? leaveStyle : rowStyle;
        private static string RoleLabel(FormationRole role) => role == FormationRole.Melee ? Plugin.Text("Corps à corps · devant", "Melee · front line") :
            role == FormationRole.Ranged ? Plugin.Text("À distance · en retrait", "Ranged · back line") :
            Plugin.Text("Selon l’équipement", "Match equipment");
        private static string SpeakerTitle(Companion npc)
            => page == Page.Orders ? npc.GetHoverName() + " · " + Plugin.Text("Ordres", "Orders") : npc.GetHoverName();
        /// <summary>
        /// Lays out the spoken line, then, if a status exists, a divider gap and status and health.
        /// The two sit side by side when the status fits beside the health text; otherwise health
        /// drops below the status. It returns the total height.
        /// </summary>
        private static float MeasureBody(float width)
        {
            float Measure(GUIStyle style, string label, float innerWidth) =>
                Mathf.Ceil(style.CalcHeight(new GUIContent(label), Mathf.Max(1f, innerWidth)));
            width = Mathf.Max(1f, width);
            spokenRect = new Rect(0f, 0f, width, Measure(bodyStyle, speechLine, width));
            statusRect = healthRect = Rect.zero;
            if (statusLine == null) return Mathf.Max(28f, spokenRect.height);

            float healthWidth = Mathf.Min(width, TextWidth(healthStyle, healthLine));
            float stateWidth = width - healthWidth - StatusColumnGap;
            float y = spokenRect.yMax + StatusGap;
            bool wrapped = TextWidth(statusStyle, statusLine) > stateWidth;
            statusRect = new Rect(0f, y, wrapped ? width : stateWidth, Measure(statusStyle, statusLine, wrapped ? width : stateWidth));
            healthRect = new Rect(width - healthWidth, wrapped ? statusRect.yMax + 3f : y, healthWidth, Measure(healthStyle, healthLine, healthWidth));
            return Mathf.Max(statusRect.yMax, healthRect.yMax);
        }
        /// <summary>
        /// Draws the rectangles computed by MeasureBody, with a faint divider halfway into the gap.
        /// </summary>
        private static void DrawBody()
        {
            GUI.Label(spokenRect, speechLine, bodyStyle);
            if (statusLine == null) return;
            Fill(new Rect(0f, spokenRect.yMax + StatusGap * .5f, spokenRect.width, 1f), new Color(Edge.r, Edge.g, Edge.b, .65f));
            GUI.Label(statusRect, statusLine, statusStyle);
            GUI.Label(healthRect, healthLine, healthStyle);
        }
        /// <summary>
        /// Measures the bubble for a given screen area. It collects the replies, fits the width to
        /// the title, body, status, icons and, while editing, the scale row, capped at 520 px, then
        /// splits the height between body, icons and reply list. Body and replies are remeasured
        /// with scrollbar space when they overflow. A new spoken line resets the body scroll.
        /// </summary>
        private static Vector2 MeasureSpeech(Vector2 screen)
        {
            PrepareStyles();
            Player player = Player.m_localPlayer;
            CollectReplies(target, player, WorldRules.Ready && target.HoldDialogue(player));
            if (measuredLine != speechLine) { bodyScroll = Vector2.zero; measuredLine = speechLine; }

            bool renameable = page == Page.Talk && target.MayPersonalize(player);
            if (!renameable) editingName = focusName = false;
            float maximum = Mathf.Max(1f, Mathf.Min(520f, screen.x - 12f));
            int icons = ActiveIconCount();
            float ideal = (renameable ? 35f : 12f) + Mathf.Max(30f, TextWidth(speakerStyle, SpeakerTitle(target)) + 4f) + 38f;
            float bodyWidth = 28f + TextWidth(bodyStyle, speechLine);
            if (statusLine != null) bodyWidth = Mathf.Max(bodyWidth, 28f + TextWidth(statusStyle, statusLine) + StatusColumnGap + TextWidth(healthStyle, healthLine));
            speechWidth = Mathf.Max(ideal, Mathf.Max(bodyWidth, 28f + icons * IconPitch));
            nameToolsHeight = editingName ? 28f : 0f;
            if (editingName) speechWidth = Mathf.Max(speechWidth, 28f + ScaleLabelWidth + 16f + ScaleTrackWidth + ScalePercentWidth);
            speechWidth = Mathf.Min(maximum, speechWidth);
            MeasureIcons(icons, screen.y);
            float screenBody = Mathf.Max(1f, screen.y - StatusGap);
            // Space left for the body after the header (26), padding (18), icons, name tools, the
            // gap to the replies (7), their padding (10) and a minimum reply strip (32).
            float wanted = Mathf.Max(1f, screenBody - 26f - 18f - iconHeight - nameToolsHeight - 7f - 10f - 32f);
            bodyContentHeight = MeasureBody(speechWidth - 28f);
            if (bodyContentHeight > wanted) bodyContentHeight = MeasureBody(speechWidth - 28f - ScrollbarSpace);
            bodyHeight = Mathf.Min(bodyContentHeight, wanted);
            speechTop = 26f + bodyHeight + 18f + iconHeight + nameToolsHeight;

            float labelWidth = 0f;
            foreach (Choice choice in answers) labelWidth = Mathf.Max(labelWidth, TextWidth(ReplyStyle(choice.Action), choice.Label));
            const float inset = 30f;
            replyWidth = Mathf.Min(maximum, labelWidth + inset);
            MeasureRows(replyWidth - inset);
            if (choicesHeight > screenBody - speechTop - 7f - 10f)
            { replyWidth = Mathf.Min(maximum, labelWidth + inset + ScrollbarSpace); MeasureRows(replyWidth - inset - ScrollbarSpace); }
            float contentHeight = speechTop + 7f + choicesHeight + 10f;
            speechHeight = Mathf.Min(screenBody, contentHeight);
            // The height used to place the bubble against the head leaves out the name tools row,
            // so opening the editor does not shift the bubble.
            speechAnchorHeight = Mathf.Min(screenBody, contentHeight - nameToolsHeight);
            return new Vector2(Mathf.Max(speechWidth, replyWidth), speechHeight);
        }
        /// <summary>
        /// Draws a tail from the bubble toward the head, 1 px column by column, narrowing from 8
        /// px. It is skipped when the anchor is inside the bubble's horizontal span, and its base
        /// stays between the header and the bottom of the speech card.
        /// </summary>
        private static void Pointer(Rect bounds, Vector2 anchor)
        {
            bool left = anchor.x < bounds.center.x;
            float edge = left ? bounds.x : bounds.xMax;
            if (left && anchor.x >= edge || !left && anchor.x <= edge) return;
            float baseY = Mathf.Clamp(anchor.y - bounds.y, 32f, speechTop - 9f) + bounds.y;
            float length = Mathf.Min(SpeechPlacement.PointerLength, Mathf.Abs(edge - anchor.x));
            for (int i = 0; i < Mathf.CeilToInt(length); i++)
            {
                float t = i / Mathf.Max(1f, length);
                float half = 8f * (1f - t);
                float y = Mathf.Lerp(baseY, Mathf.Clamp(anchor.y, baseY - 9f, baseY + 9f), t);
                float x = edge + (left ? -i - 1 : i);
                Fill(new Rect(x, y - half, 1f, half * 2f + 1f), Edge);
                if (half > 1f) Fill(new Rect(x, y - half + 1f, 1f, half * 2f - 1f), Panel);
            }
        }
        /// <summary>
        /// Rebuilds the reply list and the speech lines for the current page on every measure.
        /// Orders and Release fall back to Talk when their conditions no longer hold. Settings and
        /// Leave are always added last. Every reply added through Add is disabled until the
        /// companion is ready.
        /// </summary>
        private static void CollectReplies(Companion c, Player p, bool ready)
        {
            answers.Clear(); healthLine = null; statusLine = null;
            if (page == Page.Orders)
            {
                if (c.Spirit || c.Patron == 0) { page = Page.Talk; }
                else
                {
                    bool following = c.Following && c.LeaderId == p.GetPlayerID();
                    speechLine = following ? Plugin.Text("Hors combat, je marche derrière toi.", "Out of combat, I walk behind you.") :
                        c.RouteActive ? Plugin.Text("En ronde", "On patrol") : c.Following ? Plugin.Text("Suit un autre Viking", "Following another Viking") : Plugin.Text("Je veille ici.", "I will guard this place.");
                    statusLine = Plugin.Text("Placement en combat", "Combat position") + " · " + RoleLabel(c.Formation);
                    healthLine = "";
                    Add(Reply.MatchEquipment, RoleLabel(FormationRole.Automatic), c.Formation != FormationRole.Automatic);
                    Add(Reply.FrontLine, RoleLabel(FormationRole.Melee), c.Formation != FormationRole.Melee);
                    Add(Reply.BackLine, RoleLabel(FormationRole.Ranged), c.Formation != FormationRole.Ranged);
                    if (following) Add(Reply.Guard, Plugin.Text("Monter la garde", "Stand guard"));
                    else Add(Reply.Follow, Plugin.Text("Me suivre", "Follow me"));
                    Add(Reply.Patrol, Plugin.Text("Ronde de garde", "Guard route"));
                    Add(Reply.Back, Plugin.Text("Revenir au dialogue", "Back to our conversation"));
                    return;
                }
            }
            if (page == Page.Release)
            {
                if (c.Patron != p.GetPlayerID() || c.Spirit) { page = Page.Talk; }
                else
                {
                    // Release is a two-step choice: the first screen asks return or keep; after a
                    // pick it describes the outcome and offers Back and Confirm.
                    if (releaseOrder == null)
                    {
                        speechLine = Plugin.Text("Avant qu’on se sépare, veux-tu reprendre ce que tu m’as confié ou me le laisser ?",
                            "Before we part, would you like your belongings back, or may I keep them?");
                        Add(Reply.ReturnGear, Plugin.Text("Reprendre mes affaires", "Take my belongings back"));
                        Add(Reply.LeaveGear, Plugin.Text("Lui laisser mes affaires", "Let them keep my belongings"));
                        Add(Reply.Back, Plugin.Text("Revenir au dialogue", "Back to our conversation"));
                        return;
                    }
                    speechLine = releaseOrder == Order.Free
                        ? Plugin.Text("Je te rendrai tes affaires et je reprendrai mon équipement. Si ton sac est plein, je poserai le reste à mes pieds. Puis je partirai et mon lit sera libre.",
                            "I’ll return your belongings and put my own gear back on. Anything you can’t carry, I’ll leave at my feet. Then I’ll go and my bed will be free.")
                        : Plugin.Text("Je partirai avec les affaires que tu m’as confiées. Merci pour le voyage. Mon lit sera libre.",
                            "I’ll take the things you gave me. Thank you for the journey. My bed will be free.");
                    if (notice.Length > 0) speechLine = notice;
                    Add(Reply.Back, Plugin.Text("Revoir mon choix", "Change my choice"));
                    Add(Reply.Confirm, Plugin.Text("Valider", "Confirm"));
                    return;
                }
            }
            if (c.Spirit)
            {
                speechLine = opening.Length > 0 ? opening : c.SpiritWords(0);
                if (notice.Length > 0) speechLine = notice;
                // Spirits show their home biome; an origin not in the region list falls back to
                // index 0.
                statusLine = CampRules.BiomeName(Math.Max(0, Array.IndexOf(CampRules.Regions, c.Origin)));
                if (SpiritShrine.CanOffer(c, p)) Add(Reply.Recall, string.Format(Plugin.Text("Réinvoquer · {0} piastres", "Recall · {0} coins"), c.RevivalCost), !c.AwaitingBed);
                if (p.GetPlayerID() == c.Patron)
                {
                    if (c.HauntsGrave) Add(Reply.ReturnToStones, Plugin.Text("Retourner aux stèles du départ", "Return to the Sacrificial Stones"), !c.AwaitingBed);
                    else if (c.HasBurial) Add(Reply.HauntGrave, Plugin.Text("Hanter sa tombe", "Haunt your grave"), !c.AwaitingBed);
                }
            }
            else if (c.Patron == 0)
            {
                // An unowned companion offers recruitment, a quest, or a delivery with an optional
                // alternative. When hiring is locked in its biome, the lock text is shown and the
                // offers are greyed out.
                bool canHire = Recruitment.CanHire(c.Origin);
                speechLine = opening.Length > 0 ? opening : Plugin.Text("Tu cherches quelqu’un pour faire route avec toi ?", "Looking for someone to travel with?");
                if (!canHire) speechLine = opening.Length > 0 ? opening + "\n" + Recruitment.LockedText(c.Origin) : Recruitment.LockedText(c.Origin);
                if (c.HasCommission)
                {
                    if (canHire) speechLine = c.CommissionText(p);
                    if (!c.QuestReservedForAnother(p))
                    {
                        bool accepted = c.QuestAccepted(p);
                        RecruitmentDelivery delivery = accepted && !c.GuardianCommission ? c.CurrentDelivery : null;
                        if (delivery != null && delivery.Alternative.Length > 0)
                        {
                            string template = Plugin.Text("Remettre {0}", "Hand over {0}");
                            Add(Reply.Hire, string.Format(template, Companion.DeliveryLabel(delivery.Goods)), canHire);
                            Add(Reply.AlternativeDelivery, string.Format(template, Companion.DeliveryLabel(delivery.Alternative)), canHire);
                        }
                        else
                            Add(accepted ? Reply.Hire : Reply.AcceptQuest, accepted ? Plugin.Text("Remettre la livraison", "Hand over the delivery") :
                                Plugin.Text("Accepter la quête", "Accept the quest"), canHire);
                        if (accepted && c.GuardianCommission) Add(Reply.ChangeQuest, Plugin.Text("Le paquetage est introuvable", "I cannot recover the pack"), canHire);
                    }
                }
                else if (c.QuestWaiting) speechLine = Companion.QuestWaitText();
                else Add(Reply.Hire, string.Format(Plugin.Text("Recruter · {0} piastres", "Recruit · {0} coins"), c.HirePrice), canHire);
            }
            else
            {
                // The status line reads a retreat flag from the companion's data; it wins over
                // following, patrolling and guarding.
                bool retreating = c.Data.GetBool("zsf_retreat"), following = c.Following, mine = following && c.LeaderId == p.GetPlayerID();
                string pose = retreating ? Plugin.Text("Se replie", "Falling back") : following ? mine ? Plugin.Text("Te suit", "Following you") : Plugin.Text("Suit un autre Viking", "Following another Viking") : c.RouteActive ? Plugin.Text("En ronde", "On patrol") : Plugin.Text("Monte la garde", "On guard");
                speechLine = opening.Length > 0 ? opening : Voices.Subtitle(Line.Talk, 0);
                if (ready)
                {
                    statusLine = pose;
                    healthLine = Mathf.CeilToInt(c.GetHealth()) + " / " + Mathf.CeilToInt(c.GetMaxHealth()) + " " + Plugin.Text("PV", "HP");
                }
                if (mine) Add(Reply.Guard, Plugin.Text("Monter la garde", "Stand guard"));
                else Add(Reply.Follow, Plugin.Text("Me suivre", "Follow me"));
                Add(Reply.Inventory, Plugin.Text("Inventaire", "Inventory"));
                if (c.GetHealth() < c.GetMaxHealth() - 0.01f) Add(Reply.Heal, Plugin.Text("Soigner", "Heal"));
                Add(Reply.Orders, Plugin.Text("Ordres", "Orders"));
                if (c.Patron == p.GetPlayerID())
                {
                    if (CompanionBeds.OffersBed(c, p, false)) Add(Reply.Bed, Plugin.Text("Attribuer un lit", "Assign a bed"));
                    Add(Reply.Release, Plugin.Text("Rendre la liberté", "Release companion"));
                }
            }
            // While not ready, the spoken line is replaced by "one moment"; otherwise a pending
            // notice takes its place.
            if (!ready) speechLine = Plugin.Text("Un instant…", "One moment…");
            else if (notice.Length > 0) speechLine = notice;
            if (Plugin.SettingsEnabled.Value) answers.Add(new Choice(Reply.Settings, Plugin.Text("Réglages des compagnons", "Companion settings")));
            answers.Add(new Choice(Reply.Leave, Plugin.Text("<b>Prendre congé</b> (Arrêter la conversation)", "<b>Say goodbye</b> (End conversation)")));
            void Add(Reply action, string label, bool enabled = true)
                => answers.Add(new Choice(action, label, ready && enabled));
        }
        /// <summary>
        /// Applies a reply. Notice, reply scroll and name editing are cleared first, so each choice
        /// starts clean. Spirit moves close the menu after the order runs.
        /// </summary>
        private static void Choose(Reply reply)
        {
            notice = "";
            speechScroll = Vector2.zero;
            editingName = focusName = false;
            switch (reply)
            {
                case Reply.Hire: Do(Order.Recruit); return;
                case Reply.AlternativeDelivery: Do(Order.AlternativeDelivery); return;
                case Reply.AcceptQuest: Do(Order.AcceptQuest); return;
                case Reply.ChangeQuest: Do(Order.ChangeQuest); return;
                case Reply.Recall: Do(Order.Recall); return;
                case Reply.HauntGrave: Do(Order.HauntGrave); Close(); return;
                case Reply.ReturnToStones: Do(Order.ReturnToStones); Close(); return;
                case Reply.Guard: Do(Order.Guard); return;
                case Reply.Follow: Do(Order.Follow); return;
                case Reply.Orders: page = Page.Orders; contentScroll = Vector2.zero; return;
                case Reply.MatchEquipment: target.SetFormation(Player.m_localPlayer, FormationRole.Automatic); return;
                case Reply.FrontLine: target.SetFormation(Player.m_localPlayer, FormationRole.Melee); return;
                case Reply.BackLine: target.SetFormation(Player.m_localPlayer, FormationRole.Ranged); return;
                case Reply.Patrol: page = Page.Patrol; contentScroll = Vector2.zero; OpenRoute(target); return;
                case Reply.Inventory: OpenTrade(); return;
                case Reply.Heal: page = Page.Food; return;
                case Reply.Bed:
                    if (CompanionBeds.OffersBed(target, Player.m_localPlayer, true)) { CompanionBeds.Select(target); Close(); }
                    return;
                case Reply.Release: releaseOrder = null; page = Page.Release; return;
                case Reply.ReturnGear:
                case Reply.LeaveGear:
                    if (page == Page.Release) releaseOrder = reply == Reply.ReturnGear ? Order.Free : Order.FreeKeep;
                    return;
                case Reply.Back:
                    if (page == Page.Release && releaseOrder.HasValue) { releaseOrder = null; return; }
                    page = Page.Talk;
                    return;
                case Reply.Confirm:
                    // Release is sent only from the Release page, with a choice made, and while
                    // the local player is still the owner.
                    if (page == Page.Release && releaseOrder.HasValue && target.Patron == Player.m_localPlayer.GetPlayerID()) Do(releaseOrder.Value);
                    return;
                case Reply.Settings: Begin(); page = Page.Settings; ReadSettings(); return;
                case Reply.Leave: Close(); return;
            }
        }
        /// <summary>
        /// Draws the bubble inside a borderless window the size of the measured area. The chosen
        /// reply is applied only after the scroll view ends, so a page change cannot cut the
        /// drawing short.
        /// </summary>
        private void DrawSpeech(int id)
        {
            Player p = Player.m_localPlayer;
            Companion c = target;
            if (!c || !p) return;
            Card(new Rect(speechLeft, 0f, speechWidth, speechTop), true);
            SpeakerHeader(c, p);
            if (GUI.Button(new Rect(speechLeft + speechWidth - 28f, 2f, 24f, 22f), "×")) { Close(); return; }
            float contentBottom = speechTop - nameToolsHeight;
            Rect bodyInner = new Rect(speechLeft + 14f, 33f, speechWidth - 28f, bodyHeight);
            if (bodyContentHeight > bodyHeight)
            {
                Rect bodyViewport = new Rect(0f, 0f, Mathf.Max(1f, bodyInner.width - ScrollbarSpace), bodyContentHeight);
                bodyScroll = GUI.BeginScrollView(bodyInner, bodyScroll, bodyViewport);
                DrawBody();
                GUI.EndScrollView();
            }
            else { GUI.BeginGroup(bodyInner); DrawBody(); GUI.EndGroup(); }
            DrawIcons(contentBottom - iconHeight - 3f);
            if (nameToolsHeight > 0f && editingName) DrawDialogueScale(new Rect(speechLeft + 14f, contentBottom, speechWidth - 28f, 24f));
            float replyTop = speechTop + 7f;
            Card(new Rect(replyLeft, replyTop, replyWidth, speechHeight - replyTop), false);
            Rect replyViewArea = new Rect(replyLeft + 6f, replyTop + 5f, replyWidth - 12f, Mathf.Max(1f, speechHeight - replyTop - 10f));
            // The reply rows shrink by the scrollbar width only when the rows are taller than the
            // view.
            float replyInner = replyViewArea.width - (choicesHeight > replyViewArea.height ? ScrollbarSpace : 0f);
            speechScroll = GUI.BeginScrollView(replyViewArea, speechScroll, new Rect(0f, 0f, replyInner, choicesHeight));
            Reply? chosen = null; float y = 0f;
            for (int i = 0; i < answers.Count; ++i)
            {
                Choice reply = answers[i];
                Rect row = new Rect(0f, y, replyInner, heights[i]);
                y += row.height + 3f;
                Fill(row, row.Contains(Event.current.mousePosition) && reply.Enabled ? Hover : Row);
                Color oldColor = GUI.color;
                if (!reply.Enabled) GUI.color = new Color(1f, 1f, 1f, .52f);
                GUI.Label(new Rect(10f, row.y, replyInner - 18f, row.height), reply.Label, ReplyStyle(reply.Action));
                GUI.color = oldColor;
                if (reply.Enabled && GUI.Button(row, GUIContent.none, GUIStyle.none)) chosen = reply.Action;
            }
            GUI.EndScrollView();
            if (chosen != null) Choose(chosen.Value);
        }
        /// <summary>
        /// Reads the stored scales and positions into both the applied values and the slider
        /// values, so nothing counts as changed.
        /// </summary>
        private static void ReadLayout()
        {
            zoom = sliderZoom = Plugin.WindowScale.Value;
            speechZoom = speechSlider = Plugin.SpeechScale.Value;
            menuPosition = new Vector2(Plugin.WindowX.Value, Plugin.WindowY.Value);
            talkOffset = new Vector2(Plugin.TalkX.Value, Plugin.TalkY.Value);
            contentScroll = Vector2.zero;
            layoutChanged = false;
        }
        private static void SaveLayout()
        {
            Plugin.WindowScale.Value = zoom;
            Plugin.SpeechScale.Value = speechZoom;
            Plugin.WindowX.Value = menuPosition.x;
            Plugin.WindowY.Value = menuPosition.y;
            Plugin.TalkX.Value = talkOffset.x;
            Plugin.TalkY.Value = talkOffset.y;
            layoutChanged = false;
        }
        /// <summary>
        /// Returns a window rectangle kept at least 6 px inside the screen. Anchored to a head, the
        /// window goes 18 px right of the anchor if it fits there, otherwise to the left, and the
        /// offset is a fraction of the whole screen. Unanchored, the offset is a fraction of the
        /// free space. For example, on a 1600 px screen a 350 px window with anchor x 800 starts at
        /// 818.
        /// </summary>
        internal static Rect PlaceWindow(Vector2 screen, Vector2 size, Vector2 anchor, bool byHead, Vector2 offset, float? anchorHeight = null)
        {
            float maximumX = Mathf.Max(0f, screen.x - size.x - 12f), maximumY = Mathf.Max(0f, screen.y - size.y - 12f);
            float left = byHead
                ? (anchor.x + size.x + 24f <= screen.x ? anchor.x + 18f : anchor.x - size.x - 18f) + offset.x * screen.x
                : 6f + offset.x * maximumX;
            float y = byHead ? anchor.y - (anchorHeight ?? size.y) * .28f + offset.y * screen.y : 6f + offset.y * maximumY;
            return new Rect(Mathf.Clamp(left, 6f, 6f + maximumX), Mathf.Clamp(y, 6f, 6f + maximumY), size.x, size.y);
        }
        /// <summary>
        /// Sliders change sliderZoom and speechSlider. OnGUI applies them to zoom and speechZoom
        /// only when no control is hot, so the window does not rescale mid-drag.
        /// </summary>
        private static float zoom, sliderZoom, speechZoom, speechSlider;
        private static bool layoutChanged;
        private static UnityEngine.Vector2 menuPosition;
        private static UnityEngine.Vector2 talkOffset;
        private static Vector2 contentScroll;
        /// <summary>
        /// Draws the active page. The inventory draws nothing here, tracing draws the HUD and
        /// placement draws its toolbar. Other pages are scaled and anchored near the speaker's head
        /// when there is a speaker, no barber station and a camera. Speech pages use the measured
        /// bubble and SpeechPlacement, Settings and Shrine use the themed window, and the rest use
        /// a layout window.
        /// </summary>
        private void OnGUI()
        {
            if (!pickingRecallKey) SettingsKeyEvent();
            if (!Active) return;
            if (page == Page.Inventory) return;
            if (Tracing) { DrawRouteHud(); return; }
            if (page == Page.AlertPlacement) { DrawAlertPlacement(); return; }
            bool speech = target && SpeechPage;
            // Speech and shrine pages scale with the speech zoom; others use the window zoom.
            float uiScale = Mathf.Clamp(Screen.height / 900f, 0.55f, 2.4f) * (speech || page == Page.Shrine ? speechZoom : zoom);
            Vector2 screen = new Vector2(Screen.width / uiScale, Screen.height / uiScale);
            Vector2 windowSize = new Vector2(Mathf.Min(screen.x - 12f, page == Page.Settings ? 570 : page == Page.Shrine ? SpiritShrine.Width : 350),
                Mathf.Min(screen.y - 12f, page == Page.Settings ? 598f : page == Page.Shrine ? SpiritShrine.PanelHeight : page == Page.Talk && target && target.Patron == 0 ? 188f : 470f));
            Camera camera = Utils.GetMainCamera();
            bool anchored = target && !station && page != Page.Settings && camera;
            Vector2 anchor = screen * .5f;
            if (anchored)
            {
                Vector3 head = Utils.WorldToScreenPointScaled(camera, target.GetHeadPoint() + Vector3.up * .24f);
                // The head point projects to bottom-up pixels, so it is divided by the scale and
                // flipped to top-down canvas units. A head behind the camera leaves the anchor at
                // the screen centre.
                if (head.z > 0f) anchor = new Vector2(head.x / uiScale, screen.y - head.y / uiScale);
            }
            Rect start = PlaceWindow(screen, windowSize, anchor, anchored, anchored ? talkOffset : menuPosition);
            Matrix4x4 oldMatrix = GUI.matrix;
            Font oldFont = GUI.skin.font;
            bool oldEnabled = GUI.enabled;
            Color oldBack = GUI.backgroundColor;
            try
            {
                GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
                Font custom = Words.InterfaceFont();
                if (custom) GUI.skin.font = custom;
                string title = page == Page.Settings ? Plugin.Text("Réglages des compagnons", "Companion settings") :
                    page == Page.Shrine ? SpiritShrine.Title : target ? target.GetHoverName() : Plugin.Text("Établi de barbier", "Barber station");
                Rect window;
                Vector2 moved;
                if (speech)
                {
                    windowSize = MeasureSpeech(screen);
                    if (anchored)
                    {
                        Rect marker = new Rect(anchor.x - 34f, anchor.y - 32f, 68f, 56f);
                        if (target.OverheadMeters && target.OverheadMeters.TryScreenBounds(out Rect bounds)) marker = new Rect(bounds.position / uiScale, bounds.size / uiScale);
                        SpeechPlacement placement = new SpeechPlacement(screen, marker, windowSize);
                        Vector2 available = placement.Preferred.size;
                        // If the preferred slot beside the head is smaller than the bubble, the
                        // bubble is measured again for that slot plus a small margin.
                        if (available.x < windowSize.x || available.y < windowSize.y) windowSize = MeasureSpeech(Vector2.Min(screen, available + new Vector2(12f, 14f)));
                        start = placement.Place(windowSize, anchor, speechAnchorHeight, Vector2.Scale(talkOffset, screen));
                    }
                    else start = PlaceWindow(screen, windowSize, anchor, false, menuPosition);
                    bool pointRight = anchor.x > start.center.x;
                    // When the head is to the right, the speech and reply cards align to the right
                    // edge of the window, so the tail meets the near side.
                    speechLeft = pointRight ? windowSize.x - speechWidth : 0f;
                    replyLeft = pointRight ? windowSize.x - replyWidth : 0f;
                    Pointer(new Rect(start.x + speechLeft, start.y, speechWidth, speechTop), anchor);
                    window = GUI.Window(0x534643, start, DrawSpeech, GUIContent.none, GUIStyle.none);
                }
                else if (page == Page.Settings || page == Page.Shrine)
                {
                    PrepareStyles(page == Page.Settings ? themeDraft : Plugin.Theme.Value);
                    if (page == Page.Shrine)
                    {
                        // The shrine window is only as wide as its content, the scale row or its
                        // title needs, whichever is widest, plus room for a scrollbar when the
                        // panel is taller than the window.
                        float controlWidth = ScaleLabelWidth + 16f + ScaleTrackWidth + ScalePercentWidth + 28f;
                        float shrineWidth = SpiritShrine.ContentWidth(rowStyle) + 42f + (SpiritShrine.PanelHeight > windowSize.y ? ScrollbarSpace : 0f);
                        windowSize.x = Mathf.Min(windowSize.x, Mathf.Max(controlWidth, shrineWidth, TextWidth(speakerStyle, title) + 54f));
                        start = PlaceWindow(screen, windowSize, anchor, false, menuPosition);
                    }
                    themedSize = windowSize;
                    themedTitle = title;
                    window = GUI.Window(0x534643, start, DrawThemedWindow, GUIContent.none, GUIStyle.none);
                }
                else
                {
                    GUI.backgroundColor = Color.Lerp(Color.white, CompanionTheme.For(Plugin.Theme.Value).Band, 0.52f);
                    window = GUILayout.Window(0x534643, start, DrawWindow, title,
                        GUILayout.Width(windowSize.x), GUILayout.Height(windowSize.y));
                }
                moved = window.position - start.position;
                // A moved window is saved as a new offset. Anchored windows add the move to their
                // head offset as a screen fraction; others store a fraction of the free space.
                // Speech bubbles count only while the name editor shows their drag handle.
                if (showing && (!speech || editingName) && moved.sqrMagnitude > .001f)
                {
                    Vector2 actual = new Vector2(Mathf.Clamp(window.x, 6f, screen.x - windowSize.x - 6f), Mathf.Clamp(window.y, 6f, screen.y - windowSize.y - 6f));
                    if (anchored) talkOffset += new Vector2((actual.x - start.x) / screen.x, (actual.y - start.y) / screen.y);
                    else menuPosition = new Vector2(Mathf.Clamp01((actual.x - 6f) / Mathf.Max(1f, screen.x - windowSize.x - 12f)),
                        Mathf.Clamp01((actual.y - 6f) / Mathf.Max(1f, screen.y - windowSize.y - 12f)));
                    layoutChanged = true;
                }
                if (showing && GUIUtility.hotControl == 0 && (zoom != sliderZoom || speechZoom != speechSlider || layoutChanged)) { zoom = sliderZoom; speechZoom = speechSlider; SaveLayout(); }
            }
            finally { GUI.enabled = oldEnabled; GUI.skin.font = oldFont; GUI.matrix = oldMatrix; GUI.backgroundColor = oldBack; }
        }
        /// <summary>
        /// The layout window is draggable by its top strip when there is no speaker or on the
        /// settings or barber style pages; otherwise it stays anchored.
        /// </summary>
        private void DrawWindow(int id)
        {
            if (!target || page == Page.Settings || page == Page.BarberStyle) GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
            DrawWindowContents(id);
        }
        /// <summary>
        /// Draws the themed card and title, then swaps in the themed skin only for the contents and
        /// restores the previous skin even if drawing throws.
        /// </summary>
        private void DrawThemedWindow(int id)
        {
            Card(new Rect(Vector2.zero, themedSize), true);
            GUI.Label(new Rect(12f, 0f, themedSize.x - 48f, 26f), themedTitle, speakerStyle);
            if (GUI.Button(new Rect(themedSize.x - 28f, 2f, 24f, 22f), "×")) { Close(); return; }
            GUISkin oldSkin = GUI.skin;
            try
            {
                GUI.skin = menuControls.Skin(oldSkin, speechPalette, MenuAlpha);
                GUI.DragWindow(new Rect(1f, 0f, themedSize.x - 32f, 26f));
                GUILayout.BeginArea(new Rect(10f, 31f, themedSize.x - 20f, themedSize.y - 39f));
                DrawWindowContents(id);
                GUILayout.EndArea();
            }
            finally { GUI.skin = oldSkin; }
        }
        /// <summary>
        /// Adds the scale control, the speech scale on the shrine page and the window zoom
        /// elsewhere, then wraps Draw in a scroll view except on pages that manage their own
        /// scrolling.
        /// </summary>
        private void DrawWindowContents(int id)
        {
            if (page == Page.Shrine)
                DrawDialogueScale(GUILayoutUtility.GetRect(1f, 24f, GUILayout.ExpandWidth(true)));
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(page == Page.Settings ? Plugin.Text("Échelle de F8", "F8 window scale") : Plugin.Text("Échelle", "Scale"), GUILayout.ExpandWidth(false));
                float chosen = GUILayout.HorizontalSlider(sliderZoom, .65f, 1.65f, GUILayout.MinWidth(56f));
                if (!Mathf.Approximately(chosen, sliderZoom)) sliderZoom = Mathf.Round(chosen * 100f) / 100f;
                GUILayout.Label(Mathf.RoundToInt(sliderZoom * 100f) + "%", GUILayout.Width(42f));
                GUILayout.EndHorizontal();
            }
            Page scrolled = page;
            bool arrangedPanel = scrolled != Page.Settings && scrolled != Page.Food && scrolled != Page.BarberPick;
            if (arrangedPanel) contentScroll = GUILayout.BeginScrollView(contentScroll);
            Draw(id);
            if (arrangedPanel) GUILayout.EndScrollView();
        }
        private static bool editingName, focusName;
        private static string speechLine, measuredLine, statusLine, healthLine;
        private static GUIStyle speakerStyle, bodyStyle, statusStyle, healthStyle, rowStyle, dangerStyle, leaveStyle;
        private static Font speechFont;
        private const float Header = 26f, Gap = 7f, ReplyInset = 6f, ReplyTop = 5f, RowPadding = 18f;
        private static readonly List<Choice> answers = new List<Choice>(12);
        private static readonly List<float> heights = new List<float>(12);
        private static CompanionTheme speechPalette;
        private static MenuTheme styledTheme;
        private static float speechLeft, replyLeft, speechWidth, replyWidth, speechHeight, speechTop, choicesHeight, speechAnchorHeight, nameToolsHeight;
        private static float bodyHeight, bodyContentHeight;
        private const float ScaleTrackWidth = 150f, ScaleSpacing = 8f;
        private static Rect spokenRect, statusRect, healthRect;
        private const float StatusGap = 14f, StatusColumnGap = 18f;
        /// <summary>
        /// Trade view created by OpenTrade. Update renders it and EndTrade destroys it.
        /// </summary>
        internal static CompanionTradeView tradePanel;
        /// <summary>
        /// True only when OpenTrade opened the game inventory itself, so EndTrade hides only an
        /// inventory it opened.
        /// </summary>
        private static bool openedNativePack;
        /// <summary>
        /// New word-wrapped, non-rich-text label style in the cached speech font. PrepareStyles
        /// calls it once per font or theme change.
        /// </summary>
        internal static GUIStyle LabelStyle(int size, Color color, TextAnchor anchor, bool bold = false) => new GUIStyle(GUI.skin.label)
        { font = speechFont, fontSize = size, alignment = anchor, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
          wordWrap = true, padding = new RectOffset(), richText = false, normal = { textColor = color } };
        private enum Reply { Hire, Recall, Follow, Guard, Patrol, Inventory, Heal, Bed, Release, Confirm, Back, Settings, Leave, ReturnGear, LeaveGear, Orders, MatchEquipment, FrontLine, BackLine, AcceptQuest, ChangeQuest, AlternativeDelivery, HauntGrave, ReturnToStones }
        /// <summary>
        /// One reply row: what it does, its text, and whether it may be clicked.
        /// </summary>
        private readonly struct Choice { internal readonly Reply Action; internal readonly string Label; internal readonly bool Enabled;
            internal Choice(Reply action, string label, bool enabled = true) { Action = action; Label = label; Enabled = enabled; } }

        /// <summary>
        /// Opens the inventory page only when no container is open and the companion is ready. The
        /// game inventory is shown first if it was hidden, and the trade view gets BackFromPage as
        /// its exit callback.
        /// </summary>
        private static void OpenTrade()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui || gui.IsContainerOpen() || !target || !target.HoldDialogue(Player.m_localPlayer)) return;
            notice = "";
            page = Page.Inventory;
            openedNativePack = !InventoryGui.IsVisible();
            if (openedNativePack) gui.Show(null);
            tradePanel = CompanionTradeView.Open(target, BackFromPage);
        }
        /// <summary>
        /// Finishes and destroys the trade view. The game inventory is hidden only if this code
        /// opened it and no container has been opened since.
        /// </summary>
        private static void EndTrade()
        {
            if (tradePanel) { tradePanel.Finish(); Destroy(tradePanel.gameObject); tradePanel = null; }
            if (openedNativePack && InventoryGui.instance && InventoryGui.IsVisible() && !InventoryGui.instance.IsContainerOpen()) InventoryGui.instance.Hide();
            openedNativePack = false;
        }
    }
}
