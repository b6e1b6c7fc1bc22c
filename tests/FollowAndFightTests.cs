using System.Linq;
using Ellavex.SagaCompanions;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace VikingCompanions.Tests;

[Collection("World")]
public sealed class FollowAndFightTests
{
    private static Companion Hire(Vector3 at, params string[] kit)
    {
        World.Player.transform.position = at;
        World.Player.SetLookDir(Vector3.forward);
        World.Player.SetHealth(World.Player.GetMaxHealth());
        Engine.Run(4.5f);
        Companion c = Vikings.Spawn(true);
        if (kit.Length == 0) return c;
        c.UnequipAllItems();
        c.GetInventory().RemoveAll();
        c.BoundKit.RemoveAll();
        foreach (string name in kit) c.PickupPrefab(ObjectDB.instance.GetItemPrefab(name), name.StartsWith("Arrow") ? 50 : 0);
        return c;
    }

    // A creature placed facing the player.
    private static Humanoid Foe(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at,
        Quaternion.LookRotation(Vector3.ProjectOnPlane(World.Player.transform.position - at, Vector3.up))).GetComponent<Humanoid>();

    [Fact]
    public void FollowerWalksBehindTheLeaderSneaksWithHimAndAnswersARecall()
    {
        Player p = World.Player;
        Companion c = Hire(new Vector3(-700f, 32f, 300f));
        Input.Press(KeyCode.W);
        Engine.Run(6f);
        Input.Release(KeyCode.W);
        Engine.Run(1f);
        Assert.True(p.transform.position.z > 320f);
        float gap = Utils.DistanceXZ(c.transform.position, p.transform.position);
        Assert.InRange(gap, 1f, 8f);
        Assert.True(c.transform.position.z < p.transform.position.z);

        // Crouching makes the follower sneak; standing up ends it.
        Input.Tap(KeyCode.LeftControl);
        Engine.Run(0.5f);
        Assert.True(p.IsCrouching());
        Assert.True(c.Brain.Sneaking);
        Input.Tap(KeyCode.LeftControl);
        Engine.Run(0.5f);
        Assert.False(c.Brain.Sneaking);

        // A double tap of Use (the default recall binding) drops its fight and brings it back.
        Humanoid foe = Foe("Greydwarf", p.transform.position + new Vector3(9f, 0f, 0f));
        Vikings.RunUntil(() => c.Brain.GetTargetCreature() == foe, 5f);
        Assert.Equal(foe, c.Brain.GetTargetCreature());
        Input.Tap(KeyCode.E); Engine.Frame(); Engine.Frame();
        Input.Tap(KeyCode.E); Engine.Frame(); Engine.Frame();
        Assert.True(c.Brain.CalledBack);
        Assert.Null(c.Brain.GetTargetCreature());
        Vikings.RunUntil(() => Utils.DistanceXZ(c.transform.position, p.transform.position) < 4f, 5f);
        Assert.True(Utils.DistanceXZ(c.transform.position, p.transform.position) < 4f);
        Vikings.Clean(c, foe);
    }

    [Fact]
    public void FollowerFightsWhatAttacksItsLeaderWithBowAfarAndMeleeClose()
    {
        Player p = World.Player;
        Companion c = Hire(new Vector3(-700f, 32f, -400f), "AxeBronze", "Bow", "ArrowWood");
        Engine.Run(0.5f);
        Humanoid foe = Foe("Greydwarf", p.transform.position + new Vector3(0f, 0f, 16f));
        foe.SetMaxHealth(400f); foe.SetHealth(400f);
        foe.GetBaseAI().enabled = false;
        // The creature's first blow lands on the leader (a stone thrown from afar).
        var blow = new HitData { m_point = p.GetCenterPoint() };
        blow.m_damage.m_blunt = 1f;
        blow.SetAttacker(foe);
        p.Damage(blow);
        Vikings.RunUntil(() => c.Brain.GetTargetCreature() == foe, 3f);
        Assert.Equal(foe, c.Brain.GetTargetCreature());
        // It shoots while the foe is beyond the ranged distance and draws its axe within the melee one.
        bool bowAfar = false, axeClose = false;
        Vikings.RunUntil(() =>
        {
            float gap = Utils.DistanceXZ(c.transform.position, foe.transform.position);
            string held = c.GetCurrentWeapon()?.m_shared.m_name;
            bowAfar |= held == "$item_bow" && gap >= WorldRules.Ranged;
            foe.GetBaseAI().enabled = bowAfar; // then it charges
            axeClose |= held == "$item_axebronze" && gap <= WorldRules.Melee;
            Assert.False(held == "$item_axebronze" && gap >= WorldRules.Ranged + 1f);
            return bowAfar && axeClose;
        }, 12f);
        Assert.True(bowAfar);
        Assert.True(axeClose);
        // Its axe hits are recorded as weapon experience on the foe's species.
        int species = "Greydwarf".GetStableHashCode();
        Vikings.RunUntil(() => c.Data.GetVec3(Experience.Key(species, Skills.SkillType.Axes), Vector3.zero).x >= 1f, 10f);
        Assert.True(c.Data.GetVec3(Experience.Key(species, Skills.SkillType.Axes), Vector3.zero).x >= 1f);
        Assert.True(foe.GetHealth() < 400f);
        Vikings.Clean(c, foe);
    }

    [Fact]
    public void AMeleeFollowerKeepsItsWeaponBetweenSwingsAndTheOneLeadingItsRecordByMoreThanFifteenPercent()
    {
        Player p = World.Player;
        foreach (string name in new[] { "AxeEarly", "KnifeCopper" })
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone());
        Companion c = Hire(new Vector3(-300f, 32f, -700f), "Club");
        // Beyond the Viking, not on the spot ahead of the player where it was brought in.
        Humanoid foe = Foe("Greydwarf", c.transform.position + new Vector3(0f, 0f, 1.5f));
        foe.GetBaseAI().enabled = false;
        foe.SetMaxHealth(5000f); foe.SetHealth(5000f);
        // Each weapon alone first, kept in hand between its swings until it has three hits on record:
        // per hit the club takes 12, the axe 14, the knife 16.
        Swings(c, "Club", Skills.SkillType.Clubs);
        Hand(c, foe, "Club", "AxeEarly");
        Swings(c, "AxeEarly", Skills.SkillType.Axes);
        Hand(c, foe, "AxeEarly", "KnifeCopper");
        Swings(c, "KnifeCopper", Skills.SkillType.Knives);
        // Handed the club, its choice now, it draws the knife that leads the club by a third and keeps it.
        Hand(c, foe, null, "Club");
        Swings(c, "KnifeCopper", Skills.SkillType.Knives);
        // Handed the axe, it keeps the axe: the knife leads the axe by less than 15%.
        Hand(c, foe, null, "AxeEarly");
        Swings(c, "AxeEarly", Skills.SkillType.Axes);
        Vikings.Clean(c, foe);
    }

    // The follower draws the weapon and strikes the foe with it three more times, holding it all along.
    private static void Swings(Companion c, string weapon, Skills.SkillType skill)
    {
        string key = Experience.Key("Greydwarf".GetStableHashCode(), skill);
        Vector3 Record() => c.Data.GetVec3(key, Vector3.zero);
        Assert.True(Vikings.RunUntil(() => c.GetCurrentWeapon()?.m_dropPrefab.name == weapon, 3f));
        float hits = Record().x;
        Vikings.RunUntil(() =>
        {
            Assert.Equal(weapon, c.GetCurrentWeapon()?.m_dropPrefab.name);
            return Record().x >= hits + 3f;
        }, 10f);
        Assert.True(Record().x >= hits + 3f);
    }

    // Talks to the follower (from its side away from the foe) and in its inventory panel takes a weapon
    // back and hands it one from the player's pack, which becomes its choice.
    private static void Hand(Companion c, Character foe, string take, string give)
    {
        Player p = World.Player;
        p.transform.position = c.transform.position + Vector3.ProjectOnPlane(c.transform.position - foe.transform.position, Vector3.up).normalized * 2f;
        p.SetLookDir(c.GetCenterPoint() - p.GetEyePoint());
        Engine.Frame();
        Input.Tap(KeyCode.E);
        Engine.Run(0.2f);
        Assert.True(DrawnControls.Click("Inventory"));
        Engine.Run(0.2f);
        var cells = Dialogue.tradePanel.Cells;
        InventoryGrid grid = InventoryGui.instance.m_playerGrid;
        if (take != null)
        {
            UIPointer.Drag((RectTransform)cells.First(e => e.gameObject.activeInHierarchy && e.Item?.m_dropPrefab.name == take).transform, (RectTransform)grid.transform);
            Engine.Frame();
        }
        ItemDrop.ItemData item = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == give);
        UIPointer.Drag((RectTransform)grid.m_elements.First(e => e.m_pos == item.m_gridPos).transform,
            (RectTransform)cells.First(e => e.gameObject.activeInHierarchy && e.Special == -1 && e.Item == null).transform);
        Engine.Frame();
        Assert.True(c.GetInventory().ContainsItem(item));
        // The inventory key closes the pack and Escape the talk.
        Input.Tap(KeyCode.Tab);
        Engine.Run(0.2f);
        Input.Tap(KeyCode.Escape);
        Engine.Run(0.2f);
        Assert.False(Dialogue.MenuOpen);
    }

    [Fact]
    public void PatronsBarePunchGetsAKickBackOtherPatronHitsNeedPvpAndTamingAnimalsAreSpared()
    {
        Player p = World.Player;
        Companion c = Hire(new Vector3(600f, 32f, -600f));
        p.UnequipAllItems();
        Engine.Run(2f);
        c.transform.position = p.transform.position + new Vector3(0f, 0f, 1.2f);
        p.SetLookDir(Vector3.forward);
        float health = c.GetHealth();
        Vector3 stance = p.transform.position;
        Input.ClickMouse(0);
        Vikings.RunUntil(() => c.HoldingPatronKick, 1.5f);
        Assert.True(c.HoldingPatronKick);
        Assert.True(c.GetHealth() < health);
        Engine.Run(1.5f);
        Assert.True(Utils.DistanceXZ(p.transform.position, stance) > 0.3f);

        // Any other blow from the patron lands only with PvP on.
        health = c.GetHealth();
        var blow = new HitData { m_skill = Skills.SkillType.Clubs, m_point = c.GetCenterPoint() };
        blow.m_damage.m_blunt = 10f;
        blow.SetAttacker(p);
        c.Damage(blow);
        Assert.Equal(health, c.GetHealth());
        p.SetPVP(true);
        c.Damage(blow);
        p.SetPVP(false);
        Assert.True(c.GetHealth() < health);

        // A wolf the player has started to tame is no foe of the companion.
        Humanoid wolf = Foe("Wolf", p.transform.position + new Vector3(3f, 0f, 0f));
        wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 100f);
        wolf.GetBaseAI().enabled = false;
        Assert.False(BaseAI.IsEnemy(c, wolf));
        Engine.Run(3f);
        Assert.NotEqual<Character>(wolf, c.Brain.GetTargetCreature());
        Assert.Equal(wolf.GetMaxHealth(), wolf.GetHealth());
        Vikings.Clean(c, wolf);
    }

    [Fact]
    public void GuardWalksBackFromBeyondItsRadiusAndRestsInACampChairThere()
    {
        Player p = World.Player;
        Companion c = Hire(new Vector3(300f, 32f, 700f), "AxeBronze");
        c.Execute(p, Order.Guard);
        Vector3 post = c.Data.GetVec3("zsf_post", Vector3.zero);
        Assert.False(c.Following);
        p.transform.position = post + new Vector3(0f, 0f, -25f);

        // Put beyond the radius, it walks back inside it.
        c.transform.position = post + new Vector3(WorldRules.Radius + 4f, 0f, 0f);
        Vikings.RunUntil(() => Utils.DistanceXZ(c.transform.position, post) < WorldRules.Radius - 1f, 6f);
        Engine.Run(2f);
        Assert.True(Utils.DistanceXZ(c.transform.position, post) < WorldRules.Radius);
        c.transform.position = post;

        // Idle at its post, it takes a camp chair standing inside the guard area.
        GameObject chair = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chair"), post + new Vector3(-4f, 0f, 2f), Quaternion.identity);
        Vikings.RunUntil(() => c.Pose == RestPose.CampChair, 30f);
        Assert.Equal(RestPose.CampChair, c.Pose);
        Assert.True(Utils.DistanceXZ(c.transform.position, chair.transform.position) < 1.5f);
        Vikings.Clean(c, chair.transform);
    }

    [Fact]
    public void AHurtGuardRetreatsAtTheFleeHealthAndFightsAgainAtTheReturnHealth()
    {
        Player p = World.Player;
        Companion c = Hire(new Vector3(-300f, 32f, 700f), "AxeBronze");
        c.Execute(p, Order.Guard);
        p.transform.position += new Vector3(0f, 0f, -20f);
        Humanoid foe = Foe("Greydwarf", c.transform.position + new Vector3(4f, 0f, 0f));
        foe.GetBaseAI().enabled = false;
        foe.SetMaxHealth(5000f); foe.SetHealth(5000f);
        Vikings.RunUntil(() => c.Brain.GetTargetCreature() == foe, 3f);
        Assert.Equal(foe, c.Brain.GetTargetCreature());
        float max = c.GetMaxHealth();
        c.SetHealth(max * 0.3f); Engine.Run(0.5f);
        Assert.False(c.Data.GetBool("zsf_retreat", false));
        c.SetHealth(max * WorldRules.Flee); Engine.Run(0.5f);
        Assert.True(c.Data.GetBool("zsf_retreat", false));
        c.SetHealth(max * (WorldRules.Recover - 0.05f)); Engine.Run(0.5f);
        Assert.True(c.Data.GetBool("zsf_retreat", false));
        c.SetHealth(max * (WorldRules.Recover + 0.02f)); Engine.Run(0.5f);
        Assert.False(c.Data.GetBool("zsf_retreat", false));
        Vikings.Clean(c, foe);
    }
}
