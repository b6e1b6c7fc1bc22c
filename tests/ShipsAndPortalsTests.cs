/*
 * Drives a loaded game world through the shared Engine clock to check how hired companions travel
 * with their leader. It covers taking passenger seats on a Karve and landing when the leader goes
 * ashore, the seat list a ship offers, crossing wood portals with a staggered arrival, the cargo
 * check that can block a crossing, and the two settings that relax or disable portal following.
 * Each test moves the player with Goto, hires with Hire, places prefabs, advances simulated time
 * and then asserts. It removes what it spawned in a finally block, so the next test in the shared
 * "World" collection starts clear. Plugin settings a test changes are also put back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellavex.SagaCompanions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VikingCompanions.Tests;

// Followers ride ships on passenger seats and cross portals with their leader.
[Collection("World")]
public sealed class ShipsAndPortalsTests
{
    /// <summary>
    /// Moves the player by setting the transform directly, then lets half a simulated second pass
    /// before the caller asserts on anything that depends on position.
    /// </summary>
    static void Goto(Vector3 p)
    {
        World.Player.transform.position = p;
        Engine.Run(0.5f);
    }

    /// <summary>
    /// Spawns count recruited companions, letting 0.7 s pass before each spawn; with count 0 it
    /// returns an empty list without running the engine.
    /// </summary>
    static List<Companion> Hire(int count)
    {
        var party = new List<Companion>();
        for (int i = 0; i < count; i++) { Engine.Run(0.7f); party.Add(Vikings.Spawn(true)); }
        return party;
    }

    /// <summary>
    /// Instantiates a registered prefab by name at p, turned yaw degrees about the vertical axis
    /// only.
    /// </summary>
    static GameObject Place(string prefab, Vector3 p, float yaw = 0f) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p, Quaternion.Euler(0f, yaw, 0f));

    /// <summary>
    /// Skips entries that Unity already reports as destroyed (the implicit bool check), so a
    /// companion that died during the test does not break cleanup; then runs 0.1 s so the
    /// destruction takes effect.
    /// </summary>
    static void Remove(IEnumerable<Component> things)
    {
        foreach (Component c in things) if (c) ZNetScene.instance.Destroy(c.gameObject);
        Engine.Run(0.1f);
    }

    /// <summary>
    /// Places two wood portals with the exit turned 90 degrees, and gives both the same tag only
    /// after 0.1 s has passed since placement; another 0.2 s passes before the pair is returned for
    /// teleporting.
    /// </summary>
    static (TeleportWorld, TeleportWorld) Portals(Vector3 entrance, Vector3 exit, string tag)
    {
        TeleportWorld a = Place("portal_wood", entrance).GetComponent<TeleportWorld>(), b = Place("portal_wood", exit, 90f).GetComponent<TeleportWorld>();
        Engine.Run(0.1f);
        a.SetText(tag); b.SetText(tag);
        Engine.Run(0.2f);
        return (a, b);
    }

    /// <summary>
    /// Compares squared lengths, so no square root is needed: with d = 0.1, points 0.05 apart give
    /// 0.0025 &lt; 0.01 and count as near.
    /// </summary>
    static bool Near(Vector3 a, Vector3 b, float d) => (a - b).sqrMagnitude < d * d;

    /// <summary>
    /// Counts companions that are still alive in Unity's sense, following, led by the test player
    /// and within 5 m of p on the ground plane; DistanceXZ ignores height.
    /// </summary>
    static int LandedNear(Vector3 p) => Companion.All.Count(c => c && c.Following && c.LeaderId == World.Player.GetPlayerID() && Utils.DistanceXZ(c.transform.position, p) < 5f);
    /// <summary>
    /// Text of the most recent HUD message, with a null text mapped to an empty string so that the
    /// equality check below compares strings only.
    /// </summary>
    static string LastMessage => MessageHud.instance.m_messages.LastOrDefault().text ?? "";

    [Fact]
    public void FollowersTakeShipSeatsRideAlongAndLandWhenTheLeaderLeaves()
    {
        Goto(new Vector3(620f, 32f, -540f));
        List<Companion> party = Hire(2);
        // The ship lies 6 m east of the player; the next Goto puts the player on its deck, and
        // Vessel must then report this ship.
        Ship ship = Place("Karve", new Vector3(626f, 32f, -540f)).GetComponent<Ship>();
        try
        {
            Goto(new Vector3(626f, 32f, -541f));
            Assert.Equal(ship, CompanionTravel.Vessel(World.Player));
            // Followers get 4 s to reach and take their seats before each one must be within 0.1 m
            // of some chair's attach point.
            Engine.Run(4f);
            Chair[] chairs = ship.GetComponentsInChildren<Chair>();
            foreach (Companion c in party)
            {
                Assert.Equal(RestPose.Ship, c.Pose);
                Assert.Contains(chairs, chair => Near(chair.m_attachPoint.position, c.transform.position, 0.1f));
            }
            // Seated followers count as using their chairs.
            Assert.All(chairs, chair => Assert.True(chair.IsInUse()));

            // The ship sails on with its leader aboard: the passengers stay in their seats.
            ship.transform.position += new Vector3(0f, 0f, 10f);
            // Ship and player move by the same 10 m, so the player stays aboard; the seated
            // followers must travel with the ship rather than stay where they were.
            World.Player.transform.position += new Vector3(0f, 0f, 10f);
            Engine.Run(2f);
            foreach (Companion c in party)
            {
                Assert.Equal(RestPose.Ship, c.Pose);
                Assert.Contains(chairs, chair => Near(chair.m_attachPoint.position, c.transform.position, 0.1f));
            }

            // The leader steps ashore: they land on dry ground.
            Goto(new Vector3(634f, 32f, -528f));
            // The new spot is on land, 12 m north and 8 m east of the ship's starting point. After
            // 3 s both followers must be out of their pose, standing on no ship and within 12 m of
            // the player on the ground plane.
            Engine.Run(3f);
            foreach (Companion c in party)
            {
                Assert.Equal(RestPose.None, c.Pose);
                Assert.Null(c.GetStandingOnShip());
                Assert.True(Utils.DistanceXZ(c.transform.position, World.Player.transform.position) < 12f);
            }
        }
        finally { Remove(party.Append<Component>(ship)); }
    }

    [Fact]
    public void WithTheLeaderInAChairTheOtherFollowerSitsOnDeckAwayFromHelmAndChairs()
    {
        Goto(new Vector3(-620f, 32f, -560f));
        List<Companion> party = Hire(2);
        Ship ship = Place("Karve", new Vector3(-626f, 32f, -560f)).GetComponent<Ship>();
        try
        {
            // A short run after placement comes before any seat is queried.
            Engine.Run(0.2f);
            Chair[] chairs = ship.GetComponentsInChildren<Chair>();
            Transform helm = ship.GetComponentInChildren<ShipControlls>().m_attachPoint;
            ZNetView view = ship.GetComponent<ZNetView>();
            // With no one in a chair, the free-seat list for the Ship pose starts with both
            // chairs.
            List<PassengerSeat> free = PassengerSeats.On(view, RestPose.Ship, null).ToList();
            // Both chairs first (slots 0 and 1), then deck spots on the hull, clear of the helm and the chairs.
            Assert.Equal(new[] { 0, 1 }, free.Take(2).Select(s => s.Slot));
            Assert.All(free.Take(2), s => Assert.Equal("attach_chair", s.Animation));
            // Every seat after the two chairs is a deck spot: at least ten of them, each at 32.68
            // m within 1 cm, 1 m or more from the helm attach point, 0.94 m or more from every
            // chair, numbered from 2 with no slot repeated.
            List<PassengerSeat> deck = free.Skip(2).ToList();
            Assert.True(deck.Count >= 10);
            Assert.All(deck, s =>
            {
                Assert.Equal("emote_sit", s.Animation);
                Assert.True(s.Slot >= 2 && Mathf.Abs(s.Position.y - 32.68f) < 0.01f);
                Assert.False(Near(s.Position, helm.position, 1f));
                Assert.DoesNotContain(chairs, chair => Near(chair.m_attachPoint.position, s.Position, 0.94f));
            });
            Assert.Equal(deck.Count, deck.Select(s => s.Slot).Distinct().Count());
            // Other poses find no seat on a ship; a ship pose finds none off a ship.
            Assert.Empty(PassengerSeats.On(view, RestPose.Chair, null));
            // A plain chair, off any ship, must offer no Ship seat; it is destroyed straight away
            // so only the ship remains for the rest of the test.
            GameObject stool = Place("piece_chair", new Vector3(-615f, 32f, -556f));
            Engine.Run(0.1f);
            Assert.Empty(PassengerSeats.On(stool.GetComponent<ZNetView>(), RestPose.Ship, null));
            ZNetScene.instance.Destroy(stool);

            // The leader takes chair 0: its slot is gone, chair 1 keeps its number.
            Goto(chairs[0].m_attachPoint.position + Vector3.right);
            Assert.True(chairs[0].Interact(World.Player, false, false));
            Assert.Equal(ship, CompanionTravel.Vessel(World.Player));
            // With chair 0 taken, the first free slot is 1: slots keep their numbers and do not
            // shift down.
            Assert.Equal(1, PassengerSeats.On(view, RestPose.Ship, null).First().Slot);
            Engine.Run(4f);
            Assert.All(party, c => Assert.Equal(RestPose.Ship, c.Pose));
            // Of the two followers, exactly one ends in chair 1 and exactly one on a deck spot
            // from the list read before the leader sat down.
            Assert.Single(party, c => Near(c.transform.position, chairs[1].m_attachPoint.position, 0.1f));
            Assert.Single(party, c => deck.Any(s => Near(s.Position, c.transform.position, 0.1f)));
        }
        finally
        {
            // Detaches the shared player from the chair before the ship is destroyed, so later
            // tests do not start seated.
            World.Player.AttachStop();
            Remove(party.Append<Component>(ship));
        }
    }

    [Fact]
    public void FollowersWalkIntoAPortalBehindTheLeaderAndLandOneByOneAroundAFarExit()
    {
        Goto(new Vector3(-703f, 32f, 644f));
        List<Companion> party = Hire(2);
        // The exit stands several zones away, beyond the zones loaded around the player.
        (TeleportWorld entrance, TeleportWorld exit) = Portals(new Vector3(-703f, 32f, 650f), new Vector3(-640f, 32f, 250f), "ships-test-1");
        try
        {
            // The player walks into the entrance.
            World.Player.SetLookDir(Vector3.forward);
            // Holding W walks the player forward along +z toward the entrance 6 m ahead. The key
            // is released before the assertion, so a failed entry does not leave it held.
            Input.Press(KeyCode.W);
            bool entered = Vikings.RunUntil(() => World.Player.IsTeleporting(), 4f);
            Input.Release(KeyCode.W);
            Assert.True(entered);
            // The crossing must end within 5 s, with the player within 3 m of the exit on the
            // ground plane.
            Assert.True(Vikings.RunUntil(() => !World.Player.IsTeleporting(), 5f));
            Vector3 arrival = World.Player.transform.position;
            Assert.True(Utils.DistanceXZ(arrival, exit.transform.position) < 3f);
            // Followers land one at a time, every 0.4 s.
            Assert.True(Vikings.RunUntil(() => LandedNear(arrival) > 0, 2f));
            // Checked as soon as the first landing is seen: with the 0.4 s stagger, a second
            // follower must not have arrived yet.
            Assert.Equal(1, LandedNear(arrival));
            Assert.True(Vikings.RunUntil(() => party.All(c => Utils.DistanceXZ(c.transform.position, arrival) < 5f), 10f));
            foreach (Companion c in party)
            {
                // Each follower ends between 0.5 m and 5 m from the arrival point, so none lands
                // on the leader, and the two must also be at least 0.95 m apart.
                Assert.True(Utils.DistanceXZ(c.transform.position, arrival) < 5f);
                Assert.True(Utils.DistanceXZ(c.transform.position, arrival) > 0.5f);
                Assert.True(c.Following);
            }
            Assert.False(Near(party[0].transform.position, party[1].transform.position, 0.95f));
        }
        finally { Remove(party.Concat<Component>(new[] { entrance, exit })); }
    }

    [Fact]
    public void ForbiddenCargoHoldsThePartyBackUnlessAllowedAndPortalFollowingCanBeOff()
    {
        Vector3 start = new Vector3(700f, 32f, 620f);
        Goto(start);
        List<Companion> party = Hire(2);
        (TeleportWorld entrance, TeleportWorld exit) = Portals(start + new Vector3(3f, 0f, 0f), new Vector3(740f, 32f, 660f), "ships-test-2");
        // A cloned DragonEgg item, used as cargo that the portal refuses unless cargo is allowed.
        ItemDrop.ItemData egg = ObjectDB.instance.GetItemPrefab("DragonEgg").GetComponent<ItemDrop>().m_itemData.Clone();
        try
        {
            Assert.True(party[1].GetInventory().AddItem(egg));
            // Teleport is called directly instead of walking in. With the egg in the second
            // follower's pack, the crossing is refused, the player stays put, and the HUD names
            // the carrier.
            entrance.Teleport(World.Player);
            Engine.Run(0.2f);
            Assert.False(World.Player.IsTeleporting());
            Assert.Equal($"The portal cannot transport an item in {party[1].GetHoverName()}’s pack.", LastMessage);

            // "Allow all companion portal cargo": the egg passes with its carrier.
            Plugin.FreePortalCargo.Value = true;
            // A short run lets the changed setting apply before the next attempt.
            Engine.Run(0.1f);
            entrance.Teleport(World.Player);
            // Both followers must arrive within 7 m of the exit within 12 s, and the egg must
            // still be in its carrier's pack.
            Assert.True(Vikings.RunUntil(() => party.All(c => Utils.DistanceXZ(c.transform.position, exit.transform.position) < 7f), 12f));
            Assert.True(party[1].GetInventory().ContainsItem(egg));
            Plugin.FreePortalCargo.Value = false;

            // "Follow through portals" off: the leader crosses alone.
            Plugin.FollowPortals.Value = false;
            Goto(start);
            // Both the transform and the Rigidbody position are set, so physics does not carry the
            // followers back to where they stood before.
            foreach (Companion c in party) { c.transform.position = start + Vector3.back * 2f; c.GetComponent<Rigidbody>().position = c.transform.position; }
            Engine.Run(0.2f);
            entrance.Teleport(World.Player);
            Assert.True(Vikings.RunUntil(() => !World.Player.IsTeleporting(), 5f));
            // An extra second after the crossing gives followers time to follow if they were going
            // to; all must still be within 10 m of the start.
            Engine.Run(1f);
            Assert.True(Utils.DistanceXZ(World.Player.transform.position, exit.transform.position) < 3f);
            Assert.All(party, c => Assert.True(Utils.DistanceXZ(c.transform.position, start) < 10f));
        }
        finally
        {
            // Both settings go back to the values the other tests rely on, even when an assertion
            // above fails.
            Plugin.FreePortalCargo.Value = false;
            Plugin.FollowPortals.Value = true;
            Engine.Run(0.1f);
            Remove(party.Concat<Component>(new[] { entrance, exit }));
        }
    }

    [Fact]
    public void AStoredPackIsCheckedForCargoThatMayNotPass()
    {
        Goto(new Vector3(-660f, 32f, -600f));
        Companion c = Hire(1)[0];
        try
        {
            // A fresh ZDO receives a copy of the companion's saved pack string under the same key,
            // so CanTakePackThroughPortal is tested on data not attached to a live companion.
            ZDO stored = ZDOMan.instance.CreateNewZDO(new Vector3(-660f, 32f, -600f), 0);
            // SavePack runs before each read of the key so the string matches the current
            // inventory; after the egg is added, the check fails unless its second argument allows
            // all cargo.
            c.SavePack();
            stored.Set("zsf_pack_v1", c.Data.GetString("zsf_pack_v1"));
            Assert.True(Companion.CanTakePackThroughPortal(stored, false));
            c.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("DragonEgg").GetComponent<ItemDrop>().m_itemData.Clone());
            c.SavePack();
            stored.Set("zsf_pack_v1", c.Data.GetString("zsf_pack_v1"));
            Assert.False(Companion.CanTakePackThroughPortal(stored, false));
            Assert.True(Companion.CanTakePackThroughPortal(stored, true));
            // A live companion owned here is checked directly; an unreadable pack refuses the trip.
            Assert.False(Companion.CanTakePackThroughPortal(c.Data, false));
            stored.Set("zsf_pack_v1", "not a pack");
            Assert.False(Companion.CanTakePackThroughPortal(stored, true));
            ZDOMan.instance.DestroyZDO(stored);
        }
        finally { Remove(new[] { c }); }
    }
}
