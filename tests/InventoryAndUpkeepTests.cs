/*
 * Drives a hired Viking through its trade panel, item use, panel editor, upkeep, overhead meters
 * and ground pickup, as a player would. Each test puts the player on its own stretch of ground (x
 * from 450 m east) and hires a Viking there with Hired. Input then goes through the shared Input,
 * UIPointer and DrawnControls helpers, with short Engine.Run or Engine.Frame steps after each. The
 * checks read the companion, its inventory and Plugin settings. Each test destroys its companions
 * and puts changed settings back, because the "World" collection shares one world and config
 * between tests.
 */
using System;
using System.Linq;
using Ellavex.SagaCompanions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace VikingCompanions.Tests;

[Collection("World")]
public sealed class InventoryAndUpkeepTests
{
    // A hired Viking on ground of this test's own (x from 450 m east), the player 2 m south of it looking at it.
    static Companion Hired(float x, float z)
    {
        // Places the player on the terrain height at (x, z), so separate x values keep tests from
        // meeting each other's drops and companions.
        Player p = World.Player;
        ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float y);
        p.transform.position = new Vector3(x, y, z);
        p.SetLookDir(Vector3.forward);
        Engine.Run(0.2f);
        // The look direction is reset after spawning so that the player's eye points at the
        // companion's centre, which the E tap in OpenInventory relies on.
        Companion v = Vikings.Spawn(true);
        p.SetLookDir(v.GetCenterPoint() - p.GetEyePoint());
        Engine.Frame();
        return v;
    }

    static ItemDrop.ItemData Item(string name, int stack)
    {
        // Works on a Clone of the prefab's m_itemData rather than the prefab's own, so setting
        // m_stack below leaves the prefab's item as it was.
        var item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    // Talks to the Viking (Use) and picks the Inventory reply: the native pack opens with the companion's panel.
    static CompanionTradeView OpenInventory()
    {
        Input.Tap(KeyCode.E);
        Engine.Run(0.2f);
        // Click returns false when no "Inventory" reply is drawn, and the assert then stops the
        // test here rather than at a later, less clear step.
        Assert.True(DrawnControls.Click("Inventory"));
        Engine.Run(0.2f);
        Assert.True(InventoryGui.IsVisible());
        return Dialogue.tradePanel;
    }

    static void Close(Companion v)
    {
        Input.Tap(KeyCode.Escape);
        Engine.Run(0.2f);
        // Escape first closes the open panel; the Frame after Destroy gives the removal a frame to
        // happen before the next test.
        ZNetScene.instance.Destroy(v.gameObject);
        Engine.Frame();
    }

    /// <summary>
    /// Matches the player-grid element by grid position, so the item must already sit in the
    /// player's inventory; First throws if no element has that position.
    /// </summary>
    static RectTransform NativeCell(ItemDrop.ItemData item) => (RectTransform)InventoryGui.instance.m_playerGrid.m_elements
        .First(e => e.m_pos == item.m_gridPos).transform;
    /// <summary>
    /// Only cells active in the hierarchy count, so hidden or pooled cells with a stale Item cannot
    /// match.
    /// </summary>
    static CompanionTradeCell Cell(CompanionTradeView view, Func<CompanionTradeCell, bool> which) =>
        view.Cells.First(c => c.gameObject.activeInHierarchy && which(c));

    /// <summary>
    /// Sums stacks across every slot with that shared name, so split stacks count together and an
    /// absent item gives 0.
    /// </summary>
    static int Count(Inventory inventory, string name) =>
        inventory.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    /// <summary>
    /// Accepts either the shared name ("$item_deerhide") or the drop prefab name ("DeerHide"),
    /// which lets callers use whichever name they added the item by.
    /// </summary>
    static ItemDrop.ItemData Find(Inventory inventory, string name) =>
        inventory.GetAllItems().First(i => i.m_shared.m_name == name || i.m_dropPrefab && i.m_dropPrefab.name == name);

    [Fact]
    public void InventoryDepositsTakesBackRearrangesRefusesTheFixedCellAndShowsEachVikingItsOwnKit()
    {
        Companion v = Hired(450f, -450f);
        Inventory pack = World.Player.GetInventory(), bag = v.GetInventory();
        const string hides = "$item_deerhide";
        pack.AddItem(Item("DeerHide", 20));
        CompanionTradeView view = OpenInventory();
        Engine.Frame();
        // Dragged from the player's grid onto an empty pack cell of the companion.
        var empty = Cell(view, c => c.Special == -1 && c.Item == null);
        UIPointer.Drag(NativeCell(Find(pack, hides)), (RectTransform)empty.transform);
        Engine.Frame();
        Assert.Equal(0, Count(pack, hides));
        // The ?. turns an empty cell into null, which fails the assert against 20 instead of
        // throwing.
        Assert.Equal(20, bag.GetItemAt(empty.Position.x, empty.Position.y)?.m_stack);
        // Dragged to another empty pack cell: rearranged.
        var other = Cell(view, c => c.Special == -1 && c.Item == null && c != empty);
        // Both cells belong to the companion, so this drag moves within its bag; the item must
        // leave empty and appear at other.
        UIPointer.Drag((RectTransform)empty.transform, (RectTransform)other.transform);
        Engine.Frame();
        Assert.Equal(hides, bag.GetItemAt(other.Position.x, other.Position.y)?.m_shared.m_name);
        Assert.Null(bag.GetItemAt(empty.Position.x, empty.Position.y));
        // Selected and taken back with the button.
        UIPointer.Click((RectTransform)other.transform);
        Engine.Run(0.1f);
        UIPointer.Click((RectTransform)view.Take.transform);
        Engine.Run(0.1f);
        Assert.Equal(20, Count(pack, hides));
        Assert.Equal(0, Count(bag, hides));
        // Deposited again, then dragged out onto the player's pack.
        UIPointer.Drag(NativeCell(Find(pack, hides)), (RectTransform)empty.transform);
        Engine.Frame();
        Assert.Equal(20, Count(bag, hides));
        // Dropping on the player grid's own transform, not on a cell, is enough to move the whole
        // stack back.
        UIPointer.Drag((RectTransform)empty.transform, (RectTransform)InventoryGui.instance.m_playerGrid.transform);
        Engine.Frame();
        Assert.Equal(20, Count(pack, hides));
        // The companion's fixed weapon cell refuses a deposit with its message.
        var fixedCell = Cell(view, c => c.Special == CompanionTradeCell.KitSlot);
        // Selecting the native cell and then clicking the kit cell tries the click-to-deposit
        // path, which the fixed slot must refuse.
        UIPointer.Click(NativeCell(Find(pack, hides)));
        Engine.Run(0.1f);
        UIPointer.Click((RectTransform)fixedCell.transform);
        Engine.Run(0.1f);
        Assert.Equal(20, Count(pack, hides));
        Assert.Contains(view.GetComponentsInChildren<Text>(), t => t.text.Contains("Fixed slot"));
        // The hides are removed so the kit checks that follow look at a pack holding only issued
        // gear.
        pack.RemoveItem(Find(pack, hides));
        ShowsItsOwnKit(v);
        // A second Viking hired: each one's panel shows its own kit.
        Input.Tap(KeyCode.Tab);
        Engine.Run(0.2f);
        Input.Tap(KeyCode.Escape);
        Engine.Run(0.2f);
        // The second Viking stands 10 m north of the first, on the same test ground.
        Companion w = Hired(450f, -440f);
        OpenInventory();
        ShowsItsOwnKit(w);
        Input.Tap(KeyCode.Tab);
        Engine.Run(0.2f);
        Input.Tap(KeyCode.Escape);
        Engine.Run(0.2f);
        // The player must turn back to the first Viking, so that OpenInventory talks to it and not
        // to the one it is facing.
        World.Player.SetLookDir(v.GetCenterPoint() - World.Player.GetEyePoint());
        Engine.Frame();
        OpenInventory();
        ShowsItsOwnKit(v);
        Close(v);
        Vikings.Clean(w);
    }

    // The kit the panel shows is the one issued to this Viking.
    static void ShowsItsOwnKit(Companion v)
    {
        Engine.Frame();
        // A kit item is any active cell whose item carries the issued key in m_customData; cells
        // with no item are left out before that key is read.
        var kit = Dialogue.tradePanel.Cells.Where(c => c.gameObject.activeInHierarchy && c.Item != null && c.Item.m_customData.ContainsKey("Ellavex.SagaCompanions.Issued")).ToList();
        Assert.Contains(kit, c => c.Special == CompanionTradeCell.KitSlot);
        // Every issued item shown must carry this Viking's SoulId, so gear from another Viking on
        // this panel fails the check.
        Assert.All(kit, c => Assert.Equal(v.SoulId, c.Item.m_customData["Ellavex.SagaCompanions.Issued"]));
    }

    static void Deposit(ItemDrop.ItemData item)
    {
        var view = Dialogue.tradePanel;
        // Always drops on the first empty ordinary cell, so repeated deposits fill the pack in
        // cell order.
        UIPointer.Drag(NativeCell(item), (RectTransform)Cell(view, c => c.Special == -1 && c.Item == null).transform);
        Engine.Frame();
    }

    // Selects the item's cell and presses the action button (Drink, Equip, Reserved/Ordinary).
    static void Use(ItemDrop.ItemData item)
    {
        var view = Dialogue.tradePanel;
        UIPointer.Click((RectTransform)Cell(view, c => c.Item == item).transform);
        Engine.Run(0.1f);
        // Single throws unless exactly one button named "Use" is drawn, which keeps a duplicate
        // action button from passing.
        UIPointer.Click((RectTransform)view.GetComponentsInChildren<Button>().Single(b => b.name == "Use").transform);
        Engine.Run(0.1f);
    }

    /// <summary>
    /// Last picks the final match in child order when several RectTransforms share a name.
    /// </summary>
    static RectTransform Named(string name) => (RectTransform)Dialogue.tradePanel.GetComponentsInChildren<RectTransform>().Last(r => r.name == name);

    [Fact]
    public void InventoryUseDrinksEquipsAndMarksAmmo()
    {
        Companion v = Hired(470f, -450f);
        Inventory pack = World.Player.GetInventory(), bag = v.GetInventory();
        string[] names = { "MeadHealthMinor", "HelmetBronze", "HelmetLeather", "ArrowFlint" };
        // Arrows come as a stack of 20; the mead and both helmets come as single items.
        foreach (string name in names) pack.AddItem(Item(name, name == "ArrowFlint" ? 20 : 1));
        OpenInventory();
        Engine.Frame();
        foreach (string name in names) Deposit(Find(pack, name));
        // Items are looked up again in the bag by prefab name, because deposit moves them out of
        // the player's pack.
        var items = names.Select(n => Find(bag, n)).ToArray();
        var (mead, better, helmet, arrows) = (items[0], items[1], items[2], items[3]);
        // One helmet is put on as it comes in; the other one waits for Equip.
        if (v.IsItemEquiped(helmet)) (helmet, better) = (better, helmet);
        Assert.True(v.IsItemEquiped(better) && !v.IsItemEquiped(helmet));
        Use(mead);
        Assert.False(bag.ContainsItem(mead));
        Use(helmet);
        Assert.True(v.IsItemEquiped(helmet));
        // Only a change in Reserved is checked, so the test holds whichever state the arrows start
        // in.
        bool reserved = v.Reserved(arrows);
        Use(arrows);
        Assert.NotEqual(reserved, v.Reserved(arrows));
        Close(v);
    }

    [Fact]
    public void InventoryEditorRenamesRestylesTogglesAndSavesThePanelPerCharacter()
    {
        Companion v = Hired(490f, -450f);
        // Values are saved first so the test can put back every setting it changes.
        var theme = Plugin.Theme.Value;
        var layout = Plugin.BagLayout.Value;
        var pickup = v.PickupMode;
        float zoom = Plugin.TradeScale.Value, opaque = Plugin.TradeOpacity.Value;
        CompanionTradeView view = OpenInventory();
        UIPointer.Click((RectTransform)view.Pencil.transform);
        Engine.Run(0.1f);
        Assert.True(view.Editing && view.NameField.isFocused);
        // Thirty backspaces clear the current name before "Halla" is typed.
        Input.Type(new string('\b', 30) + "Halla");
        Engine.Frame();
        Input.Tap(KeyCode.Return);
        Engine.Run(0.1f);
        Assert.Equal("Halla", v.SavedName);
        // The editor again: scale and opacity sliders, palette, layout and pickup buttons.
        UIPointer.Click((RectTransform)view.Pencil.transform);
        Engine.Run(0.1f);
        var scale = UIPointer.ScreenRect((RectTransform)view.ScaleSlider.transform);
        // Clicking one pixel inside the slider's right end sets its top value, which the assert
        // below expects to be 1.65.
        Input.MoveMouse(new Vector2(scale.xMax - 1f, scale.center.y));
        Input.ClickMouse(0);
        Engine.Run(0.1f);
        var opacity = UIPointer.ScreenRect((RectTransform)view.OpacitySlider.transform);
        // One pixel inside the left end sets the lowest opacity, checked below as 0 to
        // whole-number precision.
        Input.MoveMouse(new Vector2(opacity.xMin + 1f, opacity.center.y));
        Input.ClickMouse(0);
        Engine.Run(0.1f);
        foreach (string button in new[] { "Palette", "Layout", "Ground pickup" })
        {
            UIPointer.Click(Named(button));
            Engine.Run(0.1f);
        }
        Assert.NotEqual(theme, Plugin.Theme.Value);
        Assert.NotEqual(layout, Plugin.BagLayout.Value);
        Assert.NotEqual(pickup, v.PickupMode);
        // The panel dragged by its handle keeps that place for this character.
        var handle = UIPointer.Center(Named("Drag inventory"));
        UIPointer.Drag(handle, handle + new Vector2(-120f, 90f));
        Engine.Run(0.1f);
        string file = System.IO.File.ReadAllText(World.ConfigFile);
        Assert.Equal(1.65f, Plugin.TradeScale.Value);
        Assert.Equal(0f, Plugin.TradeOpacity.Value, 0);
        // The position key holds the player ID in lowercase hex, so each character has its own
        // saved panel place.
        Assert.Contains($"Trade screen position {World.Player.GetPlayerID():x} = ", file);
        // (-1, -1) is the value the test writes back at the end, so any other value shows the drag
        // was stored.
        Assert.NotEqual(new Vector2(-1f, -1f), Plugin.TradePosition(Plugin.Instance.Config, World.Player.GetPlayerID()).Value);
        // The combat toggles write to the companion.
        UIPointer.Click((RectTransform)view.Combat.transform);
        Engine.Run(0.1f);
        bool learns = v.Learns;
        UIPointer.Click(Named("Learn"));
        Engine.Run(0.1f);
        Assert.NotEqual(learns, v.Learns);
        // Theme and layout are put back before Close, while the panel is still open; scale,
        // opacity and position are put back after it.
        Plugin.Theme.Value = theme;
        Plugin.BagLayout.Value = layout;
        Close(v);
        Plugin.TradeScale.Value = zoom;
        Plugin.TradeOpacity.Value = opaque;
        Plugin.TradePosition(Plugin.Instance.Config, World.Player.GetPlayerID()).Value = new Vector2(-1f, -1f);
    }

    static bool Says(Companion v, string words) =>
        Chat.instance.m_npcTexts.Any(t => t.m_go == v.gameObject && t.m_text.Contains(words));

    static void Starve(Companion v)
    {
        // ToList takes a snapshot before removal, so the inventory is not changed while its items
        // are still being enumerated.
        foreach (var food in v.GetInventory().GetAllItems().Where(Gear.ReadyFood).ToList()) v.GetInventory().RemoveItem(food);
    }

    [Fact]
    public void UpkeepEatsAsManyMealsAsThePatronDrinksWhenHurtAndCallsForFoodOncePerInterval()
    {
        Companion v = Hired(510f, -450f);
        Player p = World.Player;
        // Two foods eaten by the player should lead the Viking to want, and fill, two meal slots.
        foreach (string food in new[] { "CookedMeat", "Honey" }) Assert.True(p.EatFood(Item(food, 1)));
        Engine.Run(3f);
        Assert.Equal(2, v.WantedMeals);
        Assert.Equal(2, v.FedSlots);
        // Hurt, it drinks the healing mead from its pack.
        var mead = Item("MeadHealthMinor", 1);
        v.GetInventory().AddItem(mead);
        // Health at 30% of maximum is the hurt state in which it should drink the mead added just
        // above.
        v.SetHealth(v.GetMaxHealth() * 0.3f);
        Engine.Run(2f);
        Assert.False(v.GetInventory().ContainsItem(mead));
        // With no food left, the supply mark shows and the reminder is said once.
        Starve(v);
        Engine.Run(3f);
        Assert.True(v.NoFood && v.ShowSupplyMark);
        Assert.True(Says(v, "eat") || Says(v, "food"));
        // After the chat is cleared, a further 3 s must pass with no new food reminder, which
        // tests the once-per-interval rule.
        Chat.instance.ClearNpcText(v.gameObject);
        Engine.Run(3f);
        Assert.False(Says(v, "eat") || Says(v, "food"));
        ZNetScene.instance.Destroy(v.gameObject);
    }

    [Fact]
    public void OverheadHudCarriesTheMetersAndTheSupplyAndOverloadMarks()
    {
        Companion v = Hired(530f, -450f);
        Engine.Run(0.5f);
        CompanionMeters meters = v.OverheadMeters;
        Assert.NotNull(meters);
        // Passing true includes inactive children, so the stamina and eitr parts only need to
        // exist, not be shown.
        var parts = meters.GetComponentsInChildren<RectTransform>(true).Select(r => r.name).ToList();
        Assert.Contains("Companion stamina", parts);
        Assert.Contains("Companion eitr", parts);
        // No food: the "!" mark; a load past the limit: the weight mark.
        Starve(v);
        // Two dragon eggs are added to push the load past its limit.
        v.GetInventory().AddItem(Item("DragonEgg", 1));
        v.GetInventory().AddItem(Item("DragonEgg", 1));
        Engine.Run(2f);
        Assert.True(v.IsEncumbered());
        // With no argument only active children are listed, so both marks must now be shown.
        var shown = meters.GetComponentsInChildren<RectTransform>().Select(r => r.name).ToList();
        Assert.Contains("Low arrows", shown);
        Assert.Contains("Encumbered", shown);
        // A positive width means the meters have a real place on screen.
        Assert.True(meters.TryScreenBounds(out Rect bounds) && bounds.width > 0f);
        ZNetScene.instance.Destroy(v.gameObject);
    }

    [Fact]
    public void GroundPickupCollectsLooseGoodsWithinCapacityAndNothingWhenTheWorldRuleIsOff()
    {
        Companion v = Hired(550f, -450f);
        Assert.True(v.SetPickupMode(World.Player, GroundPickupMode.Enabled));
        Inventory bag = v.GetInventory();
        // Drops land half a metre beside the companion and slightly above the ground, close enough
        // to pick up.
        Vector3 At() => v.transform.position + new Vector3(0.5f, 0.3f, 0f);
        var drops = new[] { "DeerHide", "Fish5", "Honey" }.Select(n => ItemDrop.DropItem(Item(n, 1), 1, At(), Quaternion.identity)).ToList();
        Engine.Run(3f);
        // A picked-up ItemDrop has been destroyed, and a destroyed Unity object compares as false.
        Assert.All(drops, d => Assert.False(d));
        Assert.True(new[] { "$item_deerhide", "$item_fish5", "$item_honey" }.All(n => bag.GetAllItems().Any(i => i.m_shared.m_name == n)));
        // What would carry it past its limit stays on the ground.
        var eggs = new[] { 0, 1 }.Select(_ => ItemDrop.DropItem(Item("DragonEgg", 1), 1, At(), Quaternion.identity)).ToList();
        Engine.Run(3f);
        // At least one egg must still be lying there, since taking both would break the carry
        // limit.
        Assert.Contains(eggs, e => e);
        Assert.True(v.CarriedWeight <= v.CarryLimit);
        foreach (var egg in eggs) if (egg) ZNetScene.instance.Destroy(egg.gameObject);
        // With the world rule off, nothing is picked up.
        Plugin.AllowPickup.Value = false;
        Engine.Run(0.5f);
        Assert.False(WorldRules.AllowPickup);
        var hide = ItemDrop.DropItem(Item("DeerHide", 1), 1, At(), Quaternion.identity);
        Engine.Run(3f);
        Assert.True(hide);
        Plugin.AllowPickup.Value = true;
        ZNetScene.instance.Destroy(hide.gameObject);
        ZNetScene.instance.Destroy(v.gameObject);
    }
}
