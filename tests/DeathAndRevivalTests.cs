/*
 * These tests take a hired Viking companion through death in a shared world. A kill leaves a
 * spirit, and a grave that holds its unbound items. Coins paid to the Viking, or at the shrine by
 * the stones, bring it back. An assigned bed can return it for free, and it sleeps in that bed
 * while the player sleeps. Helpers place the player, spawn, kill, talk and click drawn controls,
 * then run the engine for set times so the world reacts before each check. Tests remove what they
 * spawn, and those that turn on BedRespawn turn it off again.
 */
using System.Linq;
using Ellavex.SagaCompanions;
using UnityEngine;
using Xunit;

namespace VikingCompanions.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another, so these never run at once in the same
/// world.
/// </summary>
[Collection("World")]
public sealed class DeathAndRevivalTests
{
    /// <summary>
    /// Clones the prefab's item data so that setting the stack changes only the copy handed out.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, int stack)
    {
        var item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    /// <summary>
    /// Inventory counting and removal match on the shared name token, so coins are looked up by
    /// that token rather than by prefab name.
    /// </summary>
    private static string CoinName => ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    private static int Coins() => World.Player.GetInventory().CountItems(CoinName);
    /// <summary>
    /// Removes whatever coins are held before adding, so SetCoins(107) leaves exactly 107 whatever
    /// came before; zero or less leaves none.
    /// </summary>
    private static void SetCoins(int n)
    {
        var pack = World.Player.GetInventory();
        pack.RemoveItem(CoinName, Coins());
        if (n > 0) pack.AddItem(Item("Coins", n));
    }

    // Moves the player to a ground point of this test's own, looking north.
    private static void GoTo(float x, float z)
    {
        ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float y);
        World.Player.transform.position = new Vector3(x, y, z);
        World.Player.SetLookDir(Vector3.forward);
        // Lets the move settle before anything is spawned at the new spot.
        Engine.Run(0.2f);
    }

    private static Companion Hired(float x, float z)
    {
        GoTo(x, z);
        // Passing true spawns a hired Viking; the wild one in the memorial test passes false.
        return Vikings.Spawn(true);
    }

    private static void Kill(Character c)
    {
        var hit = new HitData();
        // Far above any health here, so one hit kills; the second of running lets the death turn
        // into a spirit and a grave.
        hit.m_damage.m_damage = 10000f;
        hit.m_point = c.transform.position;
        c.Damage(hit);
        Engine.Run(1f);
    }

    private static void Talk(Companion c) => Vikings.Use(c, c.GetCenterPoint());

    private static void Reply(string text)
    {
        // On failure the message lists every drawn control, to show what was on screen instead.
        Assert.True(DrawnControls.Click(text), text + " not drawn:\n" + DrawnControls.Print());
        Engine.Run(0.3f);
    }

    /// <summary>
    /// Single throws on zero or several matches, so each Viking must have left exactly one grave
    /// tagged with its soul id.
    /// </summary>
    private static CompanionGrave GraveOf(Companion c) =>
        Object.FindObjectsByType<CompanionGrave>(FindObjectsSortMode.None)
            .Single(g => g.GetComponent<ZNetView>().GetZDO().GetString(CompanionGrave.Soul) == c.SoulId);

    private static void Remove(Companion c, CompanionGrave grave = null)
    {
        // Leaves the conversation first, so no dialogue stays open with a destroyed partner.
        if (Dialogue.ConversationPartner(c)) Input.Tap(KeyCode.Escape);
        Engine.Run(0.1f);
        // Unity's null check is false for destroyed objects, so a Viking or grave already gone is
        // skipped.
        if (c) ZNetScene.instance.Destroy(c.gameObject);
        if (grave) ZNetScene.instance.Destroy(grave.gameObject);
        // Lets the destroys take effect before the next test starts.
        Engine.Frame();
    }

    [Fact]
    public void HiredVikingLeavesAGraveWithItsUnboundItemsAndWalksAsASpiritInItsGear()
    {
        var viking = Hired(400f, 400f);
        viking.GetInventory().AddItem(Item("Amber", 10));
        // Read before death, to show the spirit is still drawn holding the same right-hand item.
        int rightItem = viking.Data.GetInt(ZDOVars.s_rightItem);
        Kill(viking);

        Assert.True(viking.Spirit);
        Assert.False(viking.PendingDeath);
        Assert.StartsWith("Spirit of ", viking.GetHoverName());
        Assert.DoesNotContain(viking.GetInventory().GetAllItems(), i => i.m_shared.m_name == "$item_amber");
        // The spirit is drawn in the gear it died in, with spectral copies of its materials.
        Assert.Equal(rightItem, SpectralOutfit.VisualInt(viking.Data, ZDOVars.s_rightItem, 0));
        Assert.Contains(viking.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials),
            m => m && m.name.StartsWith("VikingCompanions spectral "));

        var grave = GraveOf(viking);
        Assert.StartsWith(viking.SavedName, grave.GetComponent<TombStone>().GetHoverText());
        Assert.True(grave.GetComponent<Container>().CheckAccess(World.Player.GetPlayerID()));
        Assert.Equal(10, grave.GetComponent<Container>().GetInventory().CountItems("$item_amber"));
        Remove(viking, grave);
    }

    [Fact]
    public void OnlyAHiredVikingLeavesAGraveAndAMemorialStaysUntilRespectsArePaid()
    {
        GoTo(430f, 400f);
        var wild = Vikings.Spawn(false);
        // Counted before the wild kill, so an equal count afterwards shows no grave was made.
        int graves = Object.FindObjectsByType<CompanionGrave>(FindObjectsSortMode.None).Length;
        Kill(wild);
        // Unity's null check: the wild Viking's object is gone entirely.
        Assert.False(wild);
        Assert.Equal(graves, Object.FindObjectsByType<CompanionGrave>(FindObjectsSortMode.None).Length);

        // Nothing unbound to leave: the grave is an empty memorial that does not despawn.
        var viking = Hired(430f, 400f);
        Kill(viking);
        var memorial = GraveOf(viking);
        // A full second passes to show the memorial does not despawn on its own.
        Engine.Run(1f);
        Assert.True(memorial);
        Assert.Contains("Pay respects", memorial.GetComponent<TombStone>().GetHoverText());
        // Using the memorial pays respects, which removes it.
        Vikings.Use(memorial, memorial.transform.position);
        Engine.Run(0.5f);

        Assert.False(memorial);
        Remove(viking);
    }

    /// <summary>
    /// Searches inactive children too, matching on a name prefix.
    /// </summary>
    private static Transform Aura(Companion c) =>
        c.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.StartsWith("VikingCompanions revival "));

    [Fact]
    public void ThePatronRecallsTheSpiritForItsBiomePriceAndTheAuraRunsFiveSeconds()
    {
        var viking = Hired(460f, 400f);
        Kill(viking);
        int price = viking.RevivalCost;
        Assert.True(price > 0);
        // One coin short; with a price of 100 the player holds 99, the recall fails and all 99
        // remain.
        SetCoins(price - 1);
        Talk(viking);
        Reply("Recall · " + price + " coins");
        Assert.True(viking.Spirit);
        Assert.Equal(price - 1, Coins());
        Assert.NotNull(DrawnControls.Find("You need more coins."));

        // With price + 7 held, paying leaves exactly 7.
        SetCoins(price + 7);
        Reply("Recall · " + price + " coins");
        Assert.False(viking.Spirit);
        Assert.Equal(7, Coins());
        Assert.Equal(viking.GetMaxHealth(), viking.GetHealth());
        Assert.True(viking.Following);
        Assert.NotNull(Aura(viking));
        // Just past the aura's five seconds, so it must be gone by then.
        Engine.Run(5.2f);
        Assert.Null(Aura(viking));
        Remove(viking, GraveOf(viking));
    }

    [Fact]
    public void AnotherPlayerMayOfferForASpiritWhosePatronIsAway()
    {
        var viking = Hired(490f, 400f);
        Kill(viking);
        // An owner id that is not online makes the player a guest while the patron is away.
        viking.Data.Set("zsf_owner", 777L); // the patron is another player, not in the world
        int price = viking.RevivalCost;
        SetCoins(price);
        Talk(viking);
        Reply("Recall · " + price + " coins");
        Engine.Run(0.5f);
        Assert.False(viking.Spirit);
        Assert.Equal(0, Coins());
        Assert.Equal(777L, viking.Patron);
        // Revived for its absent patron, so it does not follow the paying guest.
        Assert.False(viking.Following);
        Remove(viking, GraveOf(viking));
    }

    [Fact]
    public void TheShrineAtTheStonesListsTheFallenAndRevivesThePaidOne()
    {
        var viking = Hired(520f, 400f);
        Kill(viking);
        Assert.True(Companion.Stones(out Vector3 stones));
        Assert.True(viking.AtShrine());
        int price = viking.RevivalCost;
        SetCoins(price);
        var p = World.Player;
        // Stands 2 m south of the stones and 0.6 m up, facing them, so E opens the shrine.
        p.transform.position = stones + Vector3.up * 0.6f + Vector3.back * 2f;
        p.SetLookDir(stones - p.GetEyePoint());
        Engine.Run(0.2f);
        Input.Tap(KeyCode.E);
        Engine.Run(0.5f);
        Assert.NotNull(DrawnControls.Find("Fallen companions"));
        var row = DrawnControls.Find(viking.SavedName + " · ", "Button");
        // Row format: name, birth biome, price, joined by middots.
        Assert.Equal(viking.SavedName + " · Meadows · " + price + " coins", row.Text);
        Reply(row.Text);
        Engine.Run(0.5f);
        Assert.False(viking.Spirit);
        Assert.Equal(0, Coins());
        // The revived Viking appears beside the player at the shrine.
        Assert.True(Vector3.Distance(viking.transform.position, p.transform.position) < 3f);
        Remove(viking, GraveOf(viking));
    }

    private static Bed PlaceBed(Vector3 at) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), at, Quaternion.identity).GetComponent<Bed>();

    // The Viking's own bed: "Assign a bed" in its card, then Use on the bed.
    private static Bed AssignBed(Companion viking)
    {
        // Turned on here; each test that calls AssignBed turns it off at its end.
        Plugin.BedRespawn.Value = true;
        var bed = PlaceBed(World.Player.transform.position + new Vector3(3f, 0f, 3f));
        Engine.Run(0.5f);
        Talk(viking);
        Reply("Assign a bed");
        Vikings.Use(bed, bed.transform.position);
        return bed;
    }

    private static void SetNight(bool night)
    {
        double now = ZNet.instance.GetTimeSeconds(), day = EnvMan.instance.m_dayLengthSec;
        // Jumps into the next day: with day length L and now at 2.3L, floor gives 2L, and night
        // lands at 3.9L, day at 3.5L.
        double at = System.Math.Floor(now / day) * day + day * (night ? 1.9 : 1.5);
        // SetTimeSeconds is not public, so it is invoked through reflection.
        typeof(ZNet).GetMethod("SetTimeSeconds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ZNet.instance, new object[] { at });
    }

    [Fact]
    public void AnAssignedBedIsTheVikingsAndItSleepsThereWhileThePlayerSleeps()
    {
        var viking = Hired(580f, 400f);
        var bed = AssignBed(viking);
        var zdo = bed.GetComponent<ZNetView>().GetZDO();
        Assert.Equal(viking.SoulId, zdo.GetString(CompanionBeds.Soul));
        Assert.Equal(viking.DisplayName + "’s bed", bed.GetHoverText());
        // The player using the Viking's bed does not claim it: owner stays 0.
        Vikings.Use(bed, bed.transform.position);
        Assert.Equal(0L, zdo.GetLong(ZDOVars.s_owner));

        // The player claims a bed of their own, sleeps at night: the follower goes to its bed, and rises at dawn.
        var own = PlaceBed(bed.transform.position + new Vector3(-2.5f, 0f, 0f));
        Engine.Run(0.2f);
        Vikings.Use(own, own.transform.position);
        Assert.Equal(World.Player.GetPlayerID(), own.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner));
        SetNight(true);
        // Using one's own claimed bed at night puts the player to sleep.
        Vikings.Use(own, own.transform.position);
        bool slept = false;
        // Waits at most 120 frames for the Viking to lie down.
        for (int i = 0; i < 120 && !slept; i++) { Engine.Frame(); slept = viking.Pose == RestPose.Bed; }
        Assert.True(slept);
        Engine.Run(1f);
        // After a second the player is awake and the Viking up, showing it rises with the player.
        Assert.False(World.Player.IsSleeping());
        Assert.Equal(RestPose.None, viking.Pose);
        Input.Tap(KeyCode.Space);
        Engine.Run(0.2f);
        Remove(viking);
        ZNetScene.instance.Destroy(bed.gameObject);
        ZNetScene.instance.Destroy(own.gameObject);
        Plugin.BedRespawn.Value = false;
    }

    [Fact]
    public void WithBedRespawnOnAFallenVikingReturnsToItsBedForFree()
    {
        var viking = Hired(610f, 400f);
        var bed = AssignBed(viking);
        // No coins, so a revival here can only be the free bed return.
        SetCoins(0);
        Kill(viking);
        Engine.Run(1f);
        Assert.False(viking.Spirit);
        // Back within 1 m of the bed's spawn point.
        Assert.True(Vector3.Distance(viking.transform.position, bed.GetSpawnPoint()) < 1f);
        Assert.Equal(0, Coins());
        Remove(viking, GraveOf(viking));
        ZNetScene.instance.Destroy(bed.gameObject);
        Plugin.BedRespawn.Value = false;
    }

    [Fact]
    public void RecallPricesFollowTheBirthBiomeAndOnlyThePatronOrAGuestWhileThePatronIsAwayPays()
    {
        // Each region has its own price from the settings; a biome outside the list pays the first.
        Assert.True(RecallPrices.Regional);
        Assert.Equal(100, RecallPrices.For(Heightmap.Biome.Meadows));
        // Regions at index 1 and 5 carry the prices 250 and 1000 from the settings.
        Assert.Equal(250, RecallPrices.For(CampRules.Regions[1]));
        Assert.Equal(1000, RecallPrices.For(CampRules.Regions[5]));
        // None is not in the region list, so it falls back to the first price, 100.
        Assert.Equal(100, RecallPrices.For(Heightmap.Biome.None));

        var online = new System.Collections.Generic.HashSet<long> { 7 };
        // The online set is the only world input here; the last two cases show that a set holding
        // 0, or a first id of 0, refuses payment.
        Assert.True(SpiritShrine.MayPay(5, 5, online));
        Assert.True(SpiritShrine.MayPay(5, 7, online));
        Assert.False(SpiritShrine.MayPay(7, 5, online));
        Assert.False(SpiritShrine.MayPay(5, 7, new System.Collections.Generic.HashSet<long> { 7, 0 }));
        Assert.False(SpiritShrine.MayPay(0, 7, online));
    }
}
