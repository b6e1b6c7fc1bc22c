/*
 * Tests the settings-menu mode in which a player drags and resizes the low-arrow and encumbered
 * marks above a companion's head. Each test opens the settings with the settings key, scrolls to a
 * button and presses it through Press. It then works on the marks, reads back Plugin styles,
 * Dialogue state and the config file, and puts the saved layout back in a finally block. Confirm
 * must store the draft, while Escape must drop it and keep only the toolbar's new place.
 */
using System.IO;
using System.Linq;
using Ellavex.SagaCompanions;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace VikingCompanions.Tests;

/// <summary>
/// The overhead marker placement of the settings menu, played around (-650, 650).
/// </summary>
[Collection("World")]
public sealed class MarkerPlacementTests
{
    /// <summary>
    /// Three frames by default let the drawn controls catch up after an input.
    /// </summary>
    private static void Frames(int n = 3) { for (int i = 0; i < n; i++) Engine.Frame(); }
    /// <summary>
    /// Reads the config file again on each access, so each check sees what has been written so far.
    /// </summary>
    private static string Cfg => File.ReadAllText(World.ConfigFile);

    // Scrolls the settings list until the button is drawn whole, then clicks it.
    private static void Press(string text)
    {
        Drawn window = DrawnControls.FindAll("Window").First();
        // Turns the window centre's y, measured from the top, into a mouse position measured from
        // the bottom, so the wheel scrolls that window.
        Input.MoveMouse(new Vector2(window.Rect.center.x, Screen.height - window.Rect.center.y));
        Drawn found = DrawnControls.Find(text, "Button");
        // Up to 120 wheel steps are tried until the button is drawn at least 18 px tall; a shorter
        // rect is taken as partly scrolled out of view.
        for (int i = 0; i < 120 && (found == null || found.Rect.height < 18f); i++)
        {
            Input.SetAxis("Mouse ScrollWheel", -1f);
            Engine.Frame();
            found = DrawnControls.Find(text, "Button");
        }
        // The failure message prints every drawn control to show what was on screen instead.
        Assert.True(found != null, "Not drawn: " + text + "\n" + DrawnControls.Print());
        DrawnControls.Click(found);
        Frames();
    }

    private static RectTransform Mark(Companion v, string name) =>
        v.OverheadMeters.GetComponentsInChildren<RectTransform>().Single(r => r.name == name);

    // A hired Viking in front of the player on ground of this test's own.
    private static Companion Hired(float x, float z)
    {
        ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float y);
        Player p = World.Player;
        p.transform.position = new Vector3(x, y, z);
        p.SetLookDir(Vector3.forward);
        Engine.Run(0.3f);
        Companion v = Vikings.Spawn(true);
        p.SetLookDir(v.GetCenterPoint() - p.GetEyePoint());
        Engine.Run(0.5f);
        return v;
    }

    private static void OpenSettings()
    {
        // Turns the menu on first, because the key alone may do nothing while it is off.
        Plugin.SettingsEnabled.Value = true;
        Input.Tap(Plugin.SettingsKey.Value);
        Frames();
        Assert.NotNull(DrawnControls.Find("Save settings", "Button"));
    }

    private static void CloseSettings()
    {
        // Up to three Escape taps are tried, since placement mode and the menu may each need one
        // to close.
        for (int i = 0; i < 3 && Dialogue.MenuOpen; i++)
        {
            Input.Tap(KeyCode.Escape);
            Frames();
        }
        Assert.False(Dialogue.MenuOpen);
    }

    [Fact]
    public void PlacementFromTheSettingsMovesAndResizesAMarkerAndSavesIt()
    {
        Companion v = Hired(-650f, 650f);
        AlertLayout saved = Plugin.ArrowStyle.Read();
        try
        {
            OpenSettings();
            Press("Place markers with the mouse");
            Assert.True(Dialogue.PlacingAlerts(v));
            Assert.NotNull(DrawnControls.Find("Marker placement", "Window"));
            // Both markers show while placing; the supply marker is dragged, then grown twice by the wheel.
            RectTransform arrow = Mark(v, "Low arrows");
            Assert.NotNull(Mark(v, "Encumbered"));
            Vector2 from = UIPointer.Center(arrow);
            // The mark is moved 40 px right and 24 px along y, which the config check below
            // expects as X + 40 and Y + 24.
            UIPointer.Drag(from, from + new Vector2(40f, 24f));
            // Two wheel notches over the mark are expected to add 10 to Size in total, 5 per
            // notch.
            for (int i = 0; i < 2; i++)
            {
                Input.MoveMouse(UIPointer.Center(arrow));
                Input.SetAxis("Mouse ScrollWheel", 1f);
                Frames(1);
            }
            // The stored style must stay unchanged until Confirm, so dragging and scrolling only
            // edit a draft.
            Assert.Equal(saved, Plugin.ArrowStyle.Read());
            Press("Confirm");
            Assert.False(Dialogue.PlacingAlerts(v));
            AlertLayout placed = Plugin.ArrowStyle.Read();
            Assert.Equal((saved.Size + 10, saved.X + 40, saved.Y + 24), (placed.Size, placed.X, placed.Y));
            Assert.Contains($"\nLow arrow marker scale percent = {placed.Size}\n", Cfg);
            Assert.Contains($"\nLow arrow marker horizontal offset = {placed.X}\n", Cfg);
            Assert.Contains($"\nLow arrow marker vertical offset = {placed.Y}\n", Cfg);
            CloseSettings();
            // Out of food, the Viking's own supply marker stands alone at the saved place and size.
            foreach (var food in v.GetInventory().GetAllItems().Where(Gear.ReadyFood).ToList()) v.GetInventory().RemoveItem(food);
            Engine.Run(3f);
            // Only the supply mark shows, because the Viking is out of food but not overloaded.
            Assert.True(v.ShowSupplyMark && !v.VisibleCarryMark);
            arrow = Mark(v, "Low arrows");
            // The shown mark must take the confirmed Scale and offset exactly.
            Assert.Equal(Vector3.one * placed.Scale, arrow.localScale);
            Assert.Equal(new Vector2(placed.X, placed.Y), arrow.anchoredPosition);
        }
        finally
        {
            CloseSettings();
            // Writes the original layout back whatever the test reached before failing.
            Plugin.ArrowStyle.SaveChanges(Plugin.ArrowStyle.Read(), saved);
            ZNetScene.instance.Destroy(v.gameObject);
        }
    }

    [Fact]
    public void PlacementNeedsAVisibleCompanionAndEscapeDropsTheDraftButKeepsTheToolbarPlace()
    {
        Vector2 toolbar = Plugin.AlertToolbarPosition.Value;
        // Single fails if the toolbar key is missing or written twice.
        string ToolbarLine() => Cfg.Split('\n').Single(l => l.StartsWith("Alert placement toolbar position = "));
        string line = ToolbarLine();
        AlertLayout saved = Plugin.WeightStyle.Read();
        Companion v = null;
        try
        {
            // With the player 12 m off and turned away from the only companion, the page stays on the settings with a hint.
            v = Hired(-700f, 650f);
            Player p = World.Player;
            // The away vector is flattened so that the 12 m step moves the player across the
            // ground rather than up or down.
            Vector3 spot = p.transform.position, away = p.transform.position - v.transform.position;
            away.y = 0f;
            p.transform.position += away.normalized * 12f;
            p.SetLookDir(away);
            Engine.Run(0.3f);
            OpenSettings();
            Press("Place markers with the mouse");
            Assert.False(Dialogue.PlacingAlerts(v));
            // With no companion in view the page stays open and shows this hint instead of
            // starting placement.
            Assert.NotNull(DrawnControls.Find("Look at a nearby companion.", "Label"));
            CloseSettings();
            // Back and facing it: the overload marker is dragged and the toolbar moved by its title, then Escape.
            p.transform.position = spot;
            p.SetLookDir(v.GetCenterPoint() - p.GetEyePoint());
            Engine.Run(0.3f);
            OpenSettings();
            Press("Place markers with the mouse");
            Assert.True(Dialogue.PlacingAlerts(v));
            Vector2 from = UIPointer.Center(Mark(v, "Encumbered"));
            UIPointer.Drag(from, from + new Vector2(-30f, 10f));
            Drawn title = DrawnControls.Find("Marker placement", "Window");
            // Takes a point 8 px from the top middle of the window's rect, so that the drag grabs
            // the title bar.
            Vector2 grab = DrawnControls.ScreenPoint(title, 0.5f, 0f) + new Vector2(0f, -8f);
            UIPointer.Drag(grab, grab + new Vector2(200f, -150f));
            // The draft layout has moved before Escape is pressed; the checks after Escape show
            // that the draft was dropped.
            Assert.NotEqual(saved.X, Dialogue.MarkerLayout(v, true).X);
            Input.Tap(KeyCode.Escape);
            Frames();
            Assert.False(Dialogue.PlacingAlerts(v));
            Assert.NotNull(DrawnControls.Find("Save settings", "Button"));
            Assert.Equal(saved, Plugin.WeightStyle.Read());
            Assert.Equal(saved, Dialogue.MarkerLayout(v, true));
            // The toolbar's new place outlives Escape and is written to the config, unlike the
            // marker draft.
            Assert.True(Plugin.AlertToolbarPosition.Value.x > toolbar.x && Plugin.AlertToolbarPosition.Value.y > toolbar.y);
            Assert.NotEqual(line, ToolbarLine());
        }
        finally
        {
            CloseSettings();
            Plugin.AlertToolbarPosition.Value = toolbar;
            // v may still be null if Hired failed, and the Unity bool check skips destroying it
            // then.
            if (v) ZNetScene.instance.Destroy(v.gameObject);
        }
    }
}
