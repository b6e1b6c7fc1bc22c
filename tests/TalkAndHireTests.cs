/*
 * Exercises the talk card that a Viking companion opens on Use, by clicking its drawn reply
 * buttons and checking the data each reply leaves on the companion. It covers closing the card,
 * hiring for coins or for goods, boss locks on biome prices, orders and guard routes, feeding,
 * release with a bed assigned, renaming and barber styling, and the cave-guardian quest. Viking
 * clears the companions near a spot and spawns a fresh one with its offer and birth biome written
 * to its data. Talk opens the card, and Reply clicks a line and waits so its effect can be
 * asserted. Give, Take and Count work on the player's inventory, and Done closes the card and
 * destroys the companion.
 */
using System.Linq;
using Ellavex.SagaCompanions;
using UnityEngine;
using Xunit;

namespace VikingCompanions.Tests;

[Collection("World")]
public sealed class TalkAndHireTests
{
    /// <summary>
    /// Default spawn spot for this class when no position is given.
    /// </summary>
    private static readonly Vector3 Spot = new Vector3(-620f, 32f, 380f);
    // A Viking spawned through the settings-menu path 3 m ahead of the player, at this class's own
    // spot or the one given, with the given offer (a coin contract by default) and birth biome.
    private static Companion Wild(string offer = "coins", Heightmap.Biome origin = Heightmap.Biome.Meadows, Vector3? at = null) => Viking(false, offer, origin, at);

    /// <summary>
    /// Moves the player to the spot facing +z and destroys every companion within 150 m, so only
    /// the new one is near. After 0.7 s it spawns one and writes the offer string, and the biome as
    /// an int, into its ZDO. The nearby list is copied with ToList before any destroy, so
    /// Companion.All is not enumerated while it may change.
    /// </summary>
    private static Companion Viking(bool recruited, string offer = "coins", Heightmap.Biome origin = Heightmap.Biome.Meadows, Vector3? at = null)
    {
        Player p = World.Player;
        Vector3 spot = at ?? Spot;
        p.transform.position = spot;
        p.transform.rotation = Quaternion.identity;
        p.SetLookDir(Vector3.forward);
        foreach (Companion old in Companion.All.Where(o => o && Vector3.Distance(o.transform.position, spot) < 150f).ToList())
            ZNetScene.instance.Destroy(old.gameObject);
        Engine.Run(0.7f);
        Companion c = Vikings.Spawn(recruited);
        c.Data.Set(Companion.OfferKey, offer);
        c.Data.Set(Recruitment.OriginKey, (int)origin);
        return c;
    }

    /// <summary>
    /// Uses the companion at its centre point and asserts that the dialogue is now with it; every
    /// reply in these tests goes through this first.
    /// </summary>
    private static void Talk(Companion c)
    {
        Vikings.Use(c, c.GetCenterPoint());
        Assert.True(Dialogue.TalkingTo(c));
    }

    /// <summary>
    /// True while a drawn control matching text is on screen.
    /// </summary>
    private static bool Shown(string text) => DrawnControls.Find(text) != null;

    /// <summary>
    /// Fails with a dump of every drawn control when no control matches, and runs 0.2 s after a
    /// click so its effects apply before the caller checks them.
    /// </summary>
    private static void Reply(string text)
    {
        Assert.True(DrawnControls.Click(text), "no reply " + text + "\n" + DrawnControls.Print());
        Engine.Run(0.2f);
    }

    /// <summary>
    /// Counts by the item's shared name, so stacks of the same item anywhere in the player's
    /// inventory add up.
    /// </summary>
    private static int Count(string item) => World.Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    /// <summary>
    /// Sets m_dropPrefab on the cloned data, which later checks read through m_dropPrefab.name, and
    /// sets the stack to the exact amount.
    /// </summary>
    private static void Give(string item, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        World.Player.GetInventory().AddItem(data);
    }

    /// <summary>
    /// Removes up to 100000 of the item by shared name, so a test can start from zero before Give
    /// sets an exact amount.
    /// </summary>
    private static void Take(string item)
    {
        Inventory bag = World.Player.GetInventory();
        bag.RemoveItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 100000);
    }

    /// <summary>
    /// Escape closes an open card first. After 0.2 s the companion, if still alive, is destroyed,
    /// and one frame lets that take effect. Passing null only closes the card.
    /// </summary>
    private static void Done(Companion c)
    {
        if (Dialogue.MenuOpen) Input.Tap(KeyCode.Escape);
        Engine.Run(0.2f);
        if (c) ZNetScene.instance.Destroy(c.gameObject);
        Engine.Frame();
    }

    [Fact]
    public void TalkingOpensTheSpeechCardThatClosesOnEscapeDistanceAndWounds()
    {
        Companion c = Wild();
        // The hover text is compared with the exact rich-text markup of the E key prompt.
        Assert.Contains("[<color=yellow><b>E</b></color>] Talk", c.GetHoverText());
        Talk(c);
        Assert.True(Shown(c.GetHoverName()));
        // A coin offer with the default Meadows birth biome shows a price of 50.
        Assert.True(Shown("Recruit · 50 coins"));
        Assert.True(Shown("Say goodbye"));
        Input.Tap(KeyCode.Escape);
        Engine.Run(0.2f);
        Assert.False(Dialogue.MenuOpen);
        Assert.False(Shown("Say goodbye"));
        Talk(c);
        // Stepping 10 m back must close the card within 0.2 s.
        World.Player.transform.position += Vector3.back * 10f;
        Engine.Run(0.2f);
        Assert.False(Dialogue.MenuOpen);
        // A wound taken while talking ends the talk.
        Talk(c);
        // A 5-point blunt hit is enough to end the talk; the same HitData is reused below with a
        // lethal amount.
        HitData hit = new HitData();
        hit.m_damage.m_blunt = 5f;
        c.Damage(hit);
        Engine.Run(0.2f);
        Assert.False(Dialogue.MenuOpen);
        Done(c);
        // A fallen companion answers as a spirit, with the recall reply.
        c = Viking(true);
        hit.m_damage.m_blunt = 100000f;
        c.Damage(hit);
        Engine.Run(2f);
        Assert.True(c && c.Spirit);
        Talk(c);
        Assert.True(Shown("Spirit of " + c.DisplayName));
        Assert.True(Shown("Recall · "));
        Done(c);
    }

    [Fact]
    public void HiringTakesTheCoinsOrRefusesWithoutThem()
    {
        // Clears every coin first, so the first recruit attempt is sure to be refused.
        Take("Coins");
        // The host hands out 4 of each meal at recruitment.
        int rations = Plugin.RecruitRations.Value;
        Plugin.RecruitRations.Value = 4;
        try
        {
            Companion c = Wild();
            Talk(c);
            Reply("Recruit · 50 coins");
            // Without coins the card refuses, and Patron stays 0.
            Assert.True(Shown("You need more coins."));
            Assert.Equal(0L, c.Patron);
            // 80 coins cover the 50 fee, leaving 30; hiring writes the player's ID under the owner
            // key and starts following.
            Give("Coins", 80);
            Reply("Recruit · 50 coins");
            Assert.Equal(30, Count("Coins"));
            Assert.Equal(World.Player.GetPlayerID(), c.Data.GetLong(Companion.OwnerKey));
            Assert.True(c.Following);
            // Its three meals, as many of each as the host's rations.
            Assert.Equal(new[] { 4, 4, 4 }, c.GetInventory().GetAllItems().Where(Gear.ReadyFood).Select(i => i.m_stack));
            Assert.True(Shown("Stand guard"));
            Assert.True(Shown("Release companion"));
            Done(c);
        }
        finally { Plugin.RecruitRations.Value = rations; }
    }

    [Fact]
    public void PricesFollowTheBirthBiomeAndBossesLockTheirRegion()
    {
        Take("Coins");
        Give("Coins", 200);
        // The player has carried a bronze axe, so knows it.
        Give("AxeBronze", 1);
        Take("AxeBronze");
        // A Viking in plain gear (a club, not a regional kit of its own), born in the forest.
        Companion c = null;
        // Respawns up to ten times until the bound kit holds a club; each Wild call destroys the
        // previous Viking. If no club ever shows up, the last spawn is used anyway.
        for (int i = 0; i < 10 && !(c && c.BoundKit.GetAllItems().Any(k => k.m_dropPrefab.name == "Club")); i++)
            c = Wild("coins", Heightmap.Biome.BlackForest);
        Talk(c);
        // The Black Forest price is 125 coins. With no Eikthyr key, the hire is refused and all
        // 200 coins stay.
        Assert.True(Shown("Defeat"));
        Reply("Recruit · 125 coins");
        Assert.Equal(0L, c.Patron);
        Assert.Equal(200, Count("Coins"));
        Assert.True(Shown("Defeat Eikthyr in this world to recruit this Viking."));
        // The global key is removed in finally, so other tests see it unset.
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        try
        {
            Engine.Run(0.2f);
            Reply("Recruit · 125 coins");
            // 200 − 125 leaves 75 coins.
            Assert.Equal(75, Count("Coins"));
            Assert.Equal(World.Player.GetPlayerID(), c.Patron);
            // Hired, it is fitted with the forest's outfit as far as the player knows its pieces.
            Assert.Contains(c.BoundKit.GetAllItems(), i => i.m_dropPrefab.name == "AxeBronze");
            Assert.Contains(c.BoundKit.GetAllItems(), i => i.m_dropPrefab.name == "ArmorRagsChest");
        }
        finally { ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"); }
        Done(c);
    }

    [Fact]
    public void ADeliveryIsPaidWithGoodsAndRefusedWhileAnyIsMissing()
    {
        // An empty offer string followed by SetDelivery gives a goods delivery instead of a coin
        // price.
        Companion c = Wild("");
        c.SetDelivery();
        RecruitmentDelivery delivery = c.CurrentDelivery;
        // Every listed good is cleared from the player first, so the counts below are exact.
        foreach (CommissionGood good in delivery.Goods) Take(good.Id);
        Talk(c);
        Assert.True(Shown("Bring me"));
        Reply("Accept the quest");
        Assert.True(c.QuestAccepted(World.Player));
        CommissionGood last = delivery.Goods[^1];
        // Every good is given in full except the last, which is one short; the hand-over must then
        // fail, leave Patron at 0 and leave the short good untouched.
        foreach (CommissionGood good in delivery.Goods) Give(good.Id, good.Id == last.Id ? good.Count - 1 : good.Count);
        Reply("Hand over");
        Assert.Equal(0L, c.Patron);
        Assert.Equal(last.Count - 1, Count(last.Id));
        // With the missing piece added, the hand-over hires the Viking and uses up every listed
        // good.
        Give(last.Id, 1);
        Reply("Hand over");
        Assert.Equal(World.Player.GetPlayerID(), c.Patron);
        foreach (CommissionGood good in delivery.Goods) Assert.Equal(0, Count(good.Id));
        Done(c);
    }

    [Fact]
    public void OrdersAreStoredAndFollowed()
    {
        Companion c = Viking(true);
        Talk(c);
        Reply("Orders");
        // Orders opens a sub-card whose text describes the current follow behaviour.
        Assert.True(Shown("Out of combat, I walk behind you."));
        Reply("Stand guard");
        Assert.False(c.Following);
        Reply("Follow me");
        Assert.True(c.Following);
        Reply("Orders");
        Reply("Melee · front line");
        Assert.Equal(FormationRole.Melee, c.Formation);
        Reply("Ranged · back line");
        Assert.Equal(FormationRole.Ranged, c.Formation);
        Reply("Match equipment");
        Assert.Equal(FormationRole.Automatic, c.Formation);
        // The combat-position line shows the Automatic role under the label Match equipment.
        Assert.True(Shown("Combat position · Match equipment"));
        // A guard route: two stops marked with Alt held, then started.
        Reply("Guard route");
        Player p = World.Player;
        Vector3 first = p.transform.position, second = first + Vector3.right * 12f;
        // Left Alt stays held across both marks and the start. Each Engine.Frame lets the held key
        // or the new position register before the next click.
        Input.Press(KeyCode.LeftAlt);
        Engine.Frame();
        Reply("Mark my position");
        p.transform.position = second;
        Engine.Frame();
        Reply("Mark my position");
        Reply("Start this patrol");
        Input.Release(KeyCode.LeftAlt);
        // Starting the patrol closes the card and stores two stops, the second exactly at the
        // second position.
        Assert.False(Dialogue.MenuOpen);
        Assert.True(c.RouteActive);
        Assert.Equal(2, c.StopCount);
        Assert.Equal(second, c.StopAt(1));
        // It walks its round: on to the second stop once at the first.
        float before = Utils.DistanceXZ(c.transform.position, second);
        Engine.Run(3f);
        Assert.True(Utils.DistanceXZ(c.transform.position, second) < before - 3f);
        Done(c);
    }

    [Fact]
    public void FeedingHealsWithTheChosenFood()
    {
        Companion c = Viking(true);
        // Exactly two cooked meats, so one is left after feeding.
        Take("CookedMeat");
        Give("CookedMeat", 2);
        // Wounded by blows until well below its full health.
        for (int i = 0; i < 10 && c.GetHealth() > c.GetMaxHealth() - 45f; i++)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 50f;
            c.Damage(hit);
            Engine.Run(0.1f);
        }
        Talk(c);
        Reply("Heal");
        float wounded = c.GetHealth();
        Assert.True(wounded < c.GetMaxHealth() - 40f);
        Reply("Cooked meat");
        Assert.Equal(1, Count("CookedMeat"));
        // Cooked meat (30 health, 2 regeneration) heals 30 + 2 × 3.
        Assert.Equal(wounded + 36f, c.GetHealth(), 0.5f);
        Assert.True(c.HeartsActive);
        Assert.True(Shown("thanks you!"));
        // The companion's spoken line is read from Chat's NPC texts for its own GameObject.
        Assert.Equal("Thank you!", Chat.instance.m_npcTexts.FirstOrDefault(t => t.m_go == c.gameObject)?.m_text);
        Done(c);
    }

    [Fact]
    public void ReleaseReturnsOrLeavesTheBelongingsAndFreesTheBed()
    {
        bool beds = Plugin.BedRespawn.Value;
        Plugin.BedRespawn.Value = true;
        try
        {
            // Runs once taking the belongings back and once leaving them, each time with a fresh
            // Viking and a new bed.
            foreach (bool takeBack in new[] { true, false })
            {
                Companion c = Viking(true);
                Take("Feathers");
                Give("Feathers", 5);
                // Handed over through its pack: dragged from the player's grid onto a free cell.
                Talk(c);
                Reply("Inventory");
                Inventory pack = World.Player.GetInventory();
                ItemDrop.ItemData feathers = pack.GetAllItems().First(i => i.m_dropPrefab.name == "Feathers");
                // The source is the player-grid cell at the feathers' grid position; the target is
                // the first visible, empty trade-panel cell whose Special is -1.
                var cell = (RectTransform)InventoryGui.instance.m_playerGrid.m_elements.First(e => e.m_pos == feathers.m_gridPos).transform;
                CompanionTradeCell free = Dialogue.tradePanel.Cells.First(e => e.gameObject.activeInHierarchy && e.Special == -1 && e.Item == null);
                UnityEngine.EventSystems.UIPointer.Drag(cell, (RectTransform)free.transform);
                Engine.Frame();
                Input.Tap(KeyCode.Tab);
                Engine.Run(0.2f);
                // After the drag and 0.2 s, the player must hold no feathers, so all five moved
                // across.
                Assert.Equal(0, Count("Feathers"));
                // Its own bed: "Assign a bed", then Use on the bed.
                Bed bed = Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), c.transform.position + Vector3.right * 3f, Quaternion.identity).GetComponent<Bed>();
                // The bed's ZDO is kept so its soul mark can still be read after the release.
                ZDO marks = bed.GetComponent<ZNetView>().GetZDO();
                Engine.Run(0.3f);
                Talk(c);
                Reply("Assign a bed");
                Vikings.Use(bed, bed.transform.position);
                Assert.Equal(c.SoulId, marks.GetString(CompanionBeds.Soul));
                Talk(c);
                Reply("Release companion");
                Reply(takeBack ? "Take my belongings back" : "Let them keep my belongings");
                Reply("Confirm");
                Assert.Equal(0L, c.Patron);
                Assert.False(Dialogue.MenuOpen);
                // Taking the belongings back returns all 5 feathers to the player, while leaving
                // them keeps them in the companion's inventory; either way the bed's mark is
                // cleared to an empty string.
                Assert.Equal(takeBack ? 5 : 0, Count("Feathers"));
                Assert.Equal(!takeBack, c.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == "Feathers"));
                Assert.Equal("", marks.GetString(CompanionBeds.Soul));
                Done(c);
                ZNetScene.instance.Destroy(bed.gameObject);
            }
        }
        finally { Plugin.BedRespawn.Value = beds; }
    }

    [Fact]
    public void RenamingThroughThePencilAndRestylingAtTheBarber()
    {
        Companion c = Viking(true);
        Talk(c);
        DrawnControls.Click(DrawnControls.Find("Rename"));
        Engine.Run(0.2f);
        // Thirty backspaces clear the field before typing. A name with angle brackets is refused
        // with the length hint, and nothing is stored under zsf_called.
        Input.Type(new string('\b', 30) + "<Astrid>");
        Engine.Frame();
        Input.Tap(KeyCode.Return);
        Engine.Run(0.2f);
        Assert.True(Shown("Use up to 24 letters"));
        Assert.Equal("", c.Data.GetString("zsf_called"));
        Input.Type(new string('\b', 30) + "Astrid Oakheart");
        Engine.Frame();
        Input.Tap(KeyCode.Return);
        Engine.Run(0.2f);
        Assert.Equal("Astrid Oakheart", c.Data.GetString("zsf_called"));
        Assert.True(Shown("Astrid Oakheart"));
        // Only closes the card; the companion is kept for the barber step.
        Done(null);
        // Alt+Use at a barber station with the follower beside it.
        Player p = World.Player;
        // The station stands half a metre ahead and the companion 2 m to its side. The player
        // looks at the station from eye height so that its hover text can be read.
        GameObject station = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_barber"), p.transform.position + Vector3.forward * 0.5f, Quaternion.identity);
        c.transform.position = station.transform.position + Vector3.right * 2f;
        p.SetLookDir(station.transform.position - p.GetEyePoint());
        Engine.Frame();
        Assert.Contains("Style a companion", station.GetComponent<Barber>().GetHoverText());
        // E is tapped with LeftShift held, and the card is checked after the key is released.
        Input.Press(KeyCode.LeftShift);
        Input.Tap(KeyCode.E);
        Engine.Run(0.2f);
        Input.Release(KeyCode.LeftShift);
        Engine.Run(0.2f);
        Assert.True(Shown("Barber station"));
        Appearance look = c.CurrentAppearance();
        // Predicts the next beard: the index of the current beard (0 if it is missing, through
        // Max) plus one, wrapped with modulo. A missing beard gives index 1, and the last beard
        // wraps to the first.
        string nextBeard = BarberShop.Beards[(System.Math.Max(0, System.Array.IndexOf(BarberShop.Beards, look.Beard)) + 1) % BarberShop.Beards.Length];
        Reply("Build");
        Reply("›");
        Reply("Apply appearance");
        Assert.True(Shown("Appearance saved."));
        Assert.True(c.Data.GetBool("zsf_styled"));
        // Build flips the body model, so the stored body is 1 − look.Model, which maps 0 to 1 and
        // 1 to 0.
        Assert.Equal(1 - look.Model, c.Data.GetInt("zsf_body"));
        Assert.Equal(nextBeard, c.Data.GetString("zsf_beard"));
        Done(c);
        ZNetScene.instance.Destroy(station);
    }

    // Waits by a cave of the started world until the plug-in has marked its guardian, which it returns.
    private static Character Guardian(string cave, string creature, Vector3 wait)
    {
        // The cave's location icon gives its site; the player waits at the given offset from it.
        Assert.True(ZoneSystem.instance.GetLocationIcon(cave, out Vector3 site));
        World.Player.transform.position = site + wait;
        Character guard = null;
        // Polls for up to 12 s for a living character whose name starts with the creature name and
        // whose ZDO carries a non-empty QuestGuardian.Identity; the assignment inside the lambda
        // keeps the one that was found.
        Vikings.RunUntil(() => (guard = Character.GetAllCharacters().FirstOrDefault(g => g && !g.IsDead() && g.name.StartsWith(creature)
            && g.GetComponent<ZNetView>().GetZDO().GetString(QuestGuardian.Identity) != "")) != null, 12f);
        Assert.NotNull(guard);
        return guard;
    }

    /// <summary>
    /// Counts the weapons in the bound kit. Accepting a guardian quest takes this to zero, and
    /// finishing or abandoning the quest restores it.
    /// </summary>
    private static int Weapons(Companion c) => c.BoundKit.GetAllItems().Count(i => i.IsWeapon());

    [Fact]
    public void TheGuardianQuestRunsFromAcceptingToTheSealedPackHandedOver()
    {
        // Both boss keys are set for the two quests and removed in finally.
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
        Companion c = null;
        try
        {
            // The troll living in the hall of the Black Forest cave, marked by the plug-in.
            Character troll = Guardian("TrollCave", "Troll", new Vector3(-30f, 0f, -30f));
            ZoneSystem.instance.GetLocationIcon("TrollCave", out Vector3 cave);
            // The troll must stand more than 80 m above the cave icon.
            Assert.True(troll.transform.position.y > cave.y + 80f);
            // The Viking checks the trail (every 8 s) and then offers the hunt.
            c = Wild("search", Heightmap.Biome.BlackForest, cave + new Vector3(-30f, 0f, -30f));
            Assert.True(Vikings.RunUntil(() => c.GuardianCommission, 10f));
            Talk(c);
            Assert.True(Shown("Kill the troll guarding them"));
            int weapons = Weapons(c);
            Reply("Accept the quest");
            Assert.True(c.QuestAccepted(World.Player));
            Assert.True(weapons > 0);
            // Accepting strips every weapon from a bound kit that held at least one.
            Assert.Equal(0, Weapons(c));
            // Handing over without the pack only shows a reminder.
            Reply("Hand over the delivery");
            Assert.True(Shown("Bring me my sealed pack."));
            Engine.Run(3.5f);
            // After 3.5 s, a minimap pin named from SavedName and "Lost pack" must sit exactly at
            // the cave icon.
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == c.SavedName + " · Lost pack" && pin.m_pos == cave);
            // Into the hall: the player stands on its floor and kills the troll. The sealed pack
            // drops, and only the claimant may take it.
            Player p = World.Player;
            p.transform.position = troll.transform.position + Vector3.back * 4f;
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 100000f;
            // The player is set as the attacker of the lethal hit.
            hit.SetAttacker(p);
            troll.Damage(hit);
            Engine.Run(0.5f);
            Assert.False(troll);
            ItemDrop pack = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.name.StartsWith(QuestParcel.Name));
            Assert.Equal("Sealed weapon pack\n[<color=yellow><b>E</b></color>] Pick up", pack.GetHoverText());
            // The companion's own pickup must fail.
            Assert.False(c.Pickup(pack.gameObject, false, false));
            p.transform.position = pack.transform.position + Vector3.back;
            Engine.Frame();
            Assert.True(p.transform.position.y > cave.y + 80f);
            p.SetLookDir(pack.transform.position - p.GetEyePoint());
            Engine.Frame();
            Input.Tap(KeyCode.E);
            Engine.Run(0.3f);
            // Exactly one sealed pack must now be in the player's inventory.
            Assert.Equal(1, p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab && i.m_dropPrefab.name == QuestParcel.Name));
            Talk(c);
            Reply("Hand over the delivery");
            // Handing the pack over hires the companion, restores its earlier weapon count and
            // removes the pack from the player.
            Assert.Equal(p.GetPlayerID(), c.Patron);
            Assert.Equal(weapons, Weapons(c));
            Assert.Equal(0, p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab && i.m_dropPrefab.name == QuestParcel.Name));
            Engine.Run(3.5f);
            // After 3.5 s, no Lost pack pin remains.
            Assert.DoesNotContain(Minimap.instance.m_pins, pin => pin.m_name.EndsWith("Lost pack"));
            Done(c);
            // A golem quest by the mountain cave, given up: the weapons come back and a delivery is asked instead.
            Guardian("MountainCave", "StoneGolem", new Vector3(-80f, 0f, 0f));
            ZoneSystem.instance.GetLocationIcon("MountainCave", out cave);
            c = Wild("search", Heightmap.Biome.Mountain, cave + new Vector3(-80f, 0f, 0f));
            Assert.True(Vikings.RunUntil(() => c.GuardianCommission, 10f));
            Talk(c);
            Assert.True(Shown("Kill the golem guarding it"));
            weapons = Weapons(c);
            Reply("Accept the quest");
            Assert.True(c.QuestAccepted(World.Player));
            Assert.Equal(0, Weapons(c));
            // Giving up returns the weapons, ends both the commission and the accepted quest, and
            // the card falls back to a delivery offer.
            Reply("I cannot recover the pack");
            Assert.Equal(weapons, Weapons(c));
            Assert.False(c.GuardianCommission);
            Assert.False(c.QuestAccepted(World.Player));
            Assert.True(Shown("Bring me"));
        }
        finally
        {
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
        }
        Done(c);
    }
}
