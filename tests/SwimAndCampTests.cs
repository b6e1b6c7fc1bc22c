using System.Linq;
using BepInEx.Configuration;
using Ellavex.SagaCompanions;
using UnityEngine;
using Xunit;

namespace VikingCompanions.Tests;

[Collection("World")]
public sealed class SwimAndCampTests
{
    private static Companion Hire(Vector3 at)
    {
        World.Player.transform.position = at;
        World.Player.SetLookDir(Vector3.forward);
        World.Player.SetHealth(World.Player.GetMaxHealth());
        Engine.Run(4.5f);
        return Vikings.Spawn(true);
    }

    // A guard at its post, the player standing a few metres off.
    private static Companion Guard(Vector3 at)
    {
        EnvMan.instance.SkipToMorning();
        Companion c = Hire(at);
        c.Execute(World.Player, Order.Guard);
        World.Player.transform.position = c.GuardPost + new Vector3(3f, 0f, -3f);
        return c;
    }

    // A piece the player built.
    private static GameObject Build(string prefab, Vector3 at)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        go.GetComponent<Piece>().SetCreator(World.Player.GetPlayerID());
        return go;
    }

    private static ItemDrop.ItemData Item(string name, int stack)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    private static void SetNight()
    {
        double now = ZNet.instance.GetTimeSeconds(), day = EnvMan.instance.m_dayLengthSec;
        typeof(ZNet).GetMethod("SetTimeSeconds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .Invoke(ZNet.instance, new object[] { System.Math.Floor(now / day) * day + day * 1.9 });
    }

    [Fact]
    public void FollowerSwimsAcrossTheLakeBehindItsLeaderAndWalksOutWithHim()
    {
        // The lake fills the zone north of this shore: its floor lies 4 m under the water.
        Player p = World.Player;
        Companion c = Hire(new Vector3(448f, 32f, 726f));
        c.transform.position = p.transform.position + new Vector3(0f, 0f, -3f);
        Input.Press(KeyCode.W);
        Vikings.RunUntil(() => p.transform.position.z > 756f, 20f);
        Input.Release(KeyCode.W);
        Engine.Run(4f);
        Assert.True(p.IsSwimming());
        // It swims at the surface and waits 2 m from its leader instead of taking a formation slot.
        Assert.True(c.IsSwimming() && c.InWater());
        Assert.Equal(c.GetLiquidLevel() - c.m_swimDepth, c.transform.position.y, 1);
        Assert.InRange(Utils.DistanceXZ(c.transform.position, p.transform.position), 1.5f, 2.6f);

        // On the far shore it climbs out after him.
        Input.Press(KeyCode.W);
        Vikings.RunUntil(() => p.transform.position.z > 812f, 40f);
        Input.Release(KeyCode.W);
        Assert.True(Vikings.RunUntil(() => c.transform.position.z > 802f && c.IsOnGround(), 15f));
        Assert.False(c.IsSwimming());
        Assert.InRange(Utils.DistanceXZ(c.transform.position, p.transform.position), 1f, 8f);
        Vikings.Clean(c);
    }

    [Fact]
    public void AGuardThatHasFoughtAndWonRestocksFromTheCampChestThenSingsInTheChairByTheFire()
    {
        Plugin.Instance.Config.TryGetEntry("Inventory", "Restock from camp chests", out ConfigEntry<bool> supplies);
        Companion c = Guard(new Vector3(-520f, 32f, 760f));
        // First a creature comes at its post from the way it looks out, the player behind it, and it fights and wins.
        Vector3 ahead = c.transform.forward;
        World.Player.transform.position = c.GuardPost - ahead * 3f;
        GameObject foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), c.GuardPost + ahead * 8f, Quaternion.LookRotation(-ahead));
        Assert.True(Vikings.RunUntil(() => !foe, 30f));
        // The player steps back beside the post, clear of the pieces built next.
        World.Player.transform.position = c.GuardPost + new Vector3(3f, 0f, -3f);
        c.UnequipAllItems(); c.GetInventory().RemoveAll(); c.BoundKit.RemoveAll();
        c.PickupPrefab(ObjectDB.instance.GetItemPrefab("Bow"), 0);
        c.PickupPrefab(ObjectDB.instance.GetItemPrefab("ArrowWood"), 10);
        Vector3 post = c.GuardPost;
        GameObject bench = Build("piece_workbench", post + new Vector3(4f, 0f, 0f));
        Container chest = Build("piece_chest_wood", post + new Vector3(-5f, 0f, 3f)).GetComponent<Container>();
        Inventory box = chest.GetInventory();
        foreach ((string name, int n) in new[] { ("CookedMeat", 10), ("ArrowWood", 80), ("DeerHide", 5) })
            box.AddItem(Item(name, n));
        // The restock is a world rule, off by default.
        Engine.Run(0.5f);
        Assert.False(CampChest.Allowed(c, chest));
        supplies.Value = true;
        Engine.Run(0.5f);
        Assert.True(CampChest.Allowed(c, chest));

        // It walks to the chest and takes food and arrows for its bow, not the hide.
        GameObject chair = Build("piece_chair", post + new Vector3(0f, 0f, 3f));
        GameObject fire = Build("fire_pit", post + new Vector3(0f, 0f, 5.5f));
        Assert.True(Vikings.RunUntil(() => box.NrOfItems() == 1, 20f));
        Assert.Equal(10, c.GetInventory().CountItems("$item_cookedmeat"));
        Assert.Equal(90, c.GetInventory().CountItems("$item_arrowwood"));
        Assert.Equal(5, box.CountItems("$item_deerhide"));

        // Then it takes the chair facing the fire and starts a camp song for the player close by.
        Assert.True(Vikings.RunUntil(() => c.Pose == RestPose.CampChair && c.Singing, 20f));
        Assert.True(Utils.DistanceXZ(c.transform.position, chair.transform.position) < 1f);
        Assert.True(c.Data.GetLong("zvc_campSingingUntil", 0L) > ZNet.instance.GetTime().Ticks);
        supplies.Value = false;
        Vikings.Clean(c, bench, chest, chair, fire);
    }

    [Fact]
    public void AtNightfallAGuardLeavesItsCampChairForItsAssignedBedAndRisesAtDawn()
    {
        Plugin.BedRespawn.Value = true;
        Companion c = Guard(new Vector3(-440f, 32f, 860f));
        Vector3 post = c.GuardPost;
        GameObject bench = Build("piece_workbench", post + new Vector3(4f, 0f, 0f));
        Bed bed = Build("bed", post + new Vector3(-3f, 0f, -4f)).GetComponent<Bed>();
        Engine.Run(0.5f);
        // "Assign a bed" in its card, then Use on the bed.
        Vikings.Use(c, c.GetCenterPoint());
        Assert.True(DrawnControls.Click("Assign a bed"), DrawnControls.Print());
        Engine.Run(0.3f);
        Vikings.Use(bed, bed.transform.position);
        Assert.Equal(c.SoulId, bed.GetComponent<ZNetView>().GetZDO().GetString(CompanionBeds.Soul));
        World.Player.transform.position = post + new Vector3(0f, 0f, -12f);

        // By day it rests in the chair; the bed is for the night.
        GameObject chair = Build("piece_chair", post + new Vector3(2f, 0f, 3f));
        Assert.True(Vikings.RunUntil(() => c.Pose == RestPose.CampChair, 20f));
        SetNight();
        Assert.True(Vikings.RunUntil(() => c.Pose == RestPose.CampBed, 30f));
        Assert.True(Vector3.Distance(c.transform.position, bed.GetSpawnPoint()) < 1.5f);
        EnvMan.instance.SkipToMorning();
        Assert.True(Vikings.RunUntil(() => c.Pose != RestPose.CampBed, 5f));
        Plugin.BedRespawn.Value = false;
        Vikings.Clean(c, bench, bed, chair);
    }

    [Fact]
    public void AnIdleGuardRestsWandersOnlyNearItsPostAndJoinsAPlayersDance()
    {
        int rest = Plugin.CampRestMinimum.Value;
        Plugin.CampRestMinimum.Value = 30;
        Companion c = Guard(new Vector3(380f, 32f, 880f));
        Vector3 post = c.GuardPost;
        World.Player.transform.position = post + new Vector3(0f, 0f, -20f);
        // With no camp furniture it sits on the ground, then gets up and strolls about its post.
        bool sat = false;
        float farthest = 0f;
        for (int i = 0; i < 200 && (!sat || farthest < 1f); i++)
        {
            Engine.Run(0.5f);
            sat |= c.Pose == RestPose.Ground;
            farthest = Mathf.Max(farthest, Utils.DistanceXZ(c.transform.position, post));
        }
        Assert.True(sat);
        Assert.True(farthest >= 1f);
        Engine.Run(20f);
        Assert.True(Utils.DistanceXZ(c.transform.position, post) <= Mathf.Min(c.Brain.m_randomMoveRange, WorldRules.Radius) + 1f);

        // A player dancing beside it draws it into the dance.
        World.Player.transform.position = c.transform.position + new Vector3(2f, 0f, 2f);
        Engine.Run(0.2f);
        World.Player.Emote("dance");
        Assert.True(Vikings.RunUntil(() => c.Dancing, 5f));
        // It stops when the player walks off.
        Input.Tap(KeyCode.W);
        Assert.True(Vikings.RunUntil(() => !c.Dancing, 3f));
        Plugin.CampRestMinimum.Value = rest;
        Vikings.Clean(c);
    }
}
