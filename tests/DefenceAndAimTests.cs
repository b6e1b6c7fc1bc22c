using System.Collections.Generic;
using System.Linq;
using Ellavex.SagaCompanions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VikingCompanions.Tests;

/// <summary>
/// Defence and aim: bracing or rolling out of a telegraphed swing and learning from it, sidestepping
/// an arrow, shooting with the set accuracy, the battle cry with its salute, and flank warnings.
/// </summary>
[Collection("World")]
public sealed class DefenceAndAimTests
{
    // A hired follower beside the player at the given place, holding only the given kit.
    private static Companion Hire(Vector3 at, params string[] kit)
    {
        World.Player.transform.position = at;
        World.Player.SetHealth(World.Player.GetMaxHealth());
        Engine.Run(4.5f);
        Companion c = Vikings.Spawn(true);
        // "Follow me" from its Orders page starts it on a fresh order (no stale recall from earlier tests).
        c.Execute(World.Player, Order.Follow);
        c.UnequipAllItems();
        c.GetInventory().RemoveAll();
        c.BoundKit.RemoveAll();
        foreach (string name in kit) c.PickupPrefab(ObjectDB.instance.GetItemPrefab(name), name.StartsWith("Arrow") ? 50 : 0);
        foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems().ToArray()) if (item.IsEquipable()) c.EquipItem(item, true);
        Engine.Run(1f);
        return c;
    }

    // A creature standing still at a place, facing a point, its AI off, hard to kill, after its first frame.
    private static Humanoid Foe(string prefab, Vector3 at, Vector3 facing)
    {
        Humanoid foe = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at,
            Quaternion.LookRotation(Vector3.ProjectOnPlane(facing - at, Vector3.up))).GetComponent<Humanoid>();
        foe.GetBaseAI().enabled = false;
        foe.SetMaxHealth(5000f); foe.SetHealth(5000f);
        Engine.Frame();
        return foe;
    }

    // The creature roars and its first blow lands on the leader (a stone thrown from afar): the followers take it on.
    private static void Provoke(Humanoid foe, Player p)
    {
        foe.AddNoise(30f);
        ((MonsterAI)foe.GetBaseAI()).SetTarget(p);
        var blow = new HitData { m_point = p.GetCenterPoint() };
        blow.m_damage.m_blunt = 1f;
        blow.SetAttacker(foe);
        p.Damage(blow);
    }

    private static int SwingKey(ZDO z) => (int)AccessTools.Method(typeof(CompanionAI), "SwingKey").Invoke(null, new object[] { z });

    // The creature swings its club at the companion once; what the companion did and the health it lost.
    private static (bool braced, bool rolled, float lost) Swing(Humanoid foe, Companion c)
    {
        Vikings.RunUntil(() => !c.InAttack(), 3f);
        foe.transform.position = c.transform.position + new Vector3(1.6f, 0f, 0f);
        foe.transform.rotation = Quaternion.LookRotation(Vector3.left);
        foe.SetLookDir(Vector3.left);
        float health = c.GetHealth();
        Assert.True(foe.StartAttack(c, false));
        bool braced = false, rolled = false;
        Vikings.RunUntil(() => { braced |= c.IsBlocking(); rolled |= c.IsDodgeInvincible(); return !foe.InAttack(); }, 2f);
        return (braced, rolled, health - c.GetHealth());
    }

    [Fact]
    public void AFollowerBracesOrRollsOutOfATelegraphedSwingAndLearnsFromIt()
    {
        Companion c = Hire(new Vector3(900f, 32f, 300f), "AxeBronze", "ShieldWood");
        Humanoid foe = Foe("Greydwarf", c.transform.position + new Vector3(1.6f, 0f, 0f), c.transform.position);
        foe.SetLevel(3);
        ((MonsterAI)foe.GetBaseAI()).SetTarget(c);
        ZDO z = foe.GetComponent<ZNetView>().GetZDO();

        // Its shield (block 40) holds the telegraphed blow (10 × 2 for two stars): it braces, the blow lands on the shield.
        (bool braced, bool rolled, float lost) = Swing(foe, c);
        Assert.Equal(20f, z.GetFloat(HeavyBlow.Power, 0f));
        Assert.True(braced);
        Assert.False(rolled);
        Assert.Equal(0f, lost);
        Assert.Equal(1, c.Data.GetInt(CompanionAI.ParryKey(z)));
        float shield = c.GuardStrength;

        // Its axe alone (block 10) would not hold it: it rolls, and the blow passes through the dodge.
        ItemDrop.ItemData held = c.m_leftItem;
        c.UnequipItem(held, false);
        c.GetInventory().RemoveItem(held);
        (braced, rolled, lost) = Swing(foe, c);
        Assert.False(braced);
        Assert.True(rolled);
        Assert.Equal(0f, lost);
        Engine.Run(1f);

        // It learned the windup (the blows fell 0.3 s after the raise) and that both defences worked.
        int swing = SwingKey(z);
        Vector3 timing = c.Data.GetVec3(swing, Vector3.zero);
        Assert.Equal(2f, timing.x);
        Assert.Equal(0.3f, timing.y, 0.05f);
        Assert.True(c.KnownDefence(DefenceLessons.Topic(swing, DefenceLessons.Band(20f, shield, 0f))).y > 0f);
        Assert.True(c.KnownDefence(DefenceLessons.Topic(swing, DefenceLessons.Band(20f, c.GuardStrength, 0f))).z > 0f);
        Vikings.Clean(c, foe);
    }

    // An arrow loosed by the given owner from above its head at a point, aimed over it by its fall.
    private static void Loose(Character owner, Vector3 to)
    {
        Vector3 from = owner.transform.position + Vector3.up * 2f;
        GameObject arrow = Object.Instantiate(ZNetScene.instance.GetPrefab("arrow_projectile"), from, Quaternion.identity);
        float flight = Vector3.Distance(from, to) / 40f;
        to += Vector3.up * (0.5f * arrow.GetComponent<Projectile>().m_gravity * flight * flight);
        var hit = new HitData(); hit.m_damage.m_pierce = 20f;
        arrow.GetComponent<Projectile>().Setup(owner, (to - from).normalized * 40f, 10f, hit, null, null);
    }

    [Fact]
    public void AFollowerSidestepsAnArrowItSeesComingAndIsNotAlarmedByItsLeadersShots()
    {
        Player p = World.Player;
        Companion c = Hire(new Vector3(900f, 32f, -300f), "AxeBronze");
        p.transform.position = c.transform.position + new Vector3(4f, 0f, 0f);
        Engine.Run(3f);
        Vector3 side = Vector3.Cross(Vector3.up, p.transform.position - c.transform.position).normalized;
        // The leader's arrow landing beside it does not alarm it.
        Loose(p, c.transform.position + side * 2.5f);
        Engine.Run(1f);
        Assert.False(c.Brain.IsAlerted());

        // A creature's arrow flying at it (off the leader's line) is seen coming and stepped out of.
        Humanoid foe = Foe("Greydwarf", c.transform.position + side * 25f, c.transform.position);
        Vector3 stand = c.transform.position;
        float health = c.GetHealth();
        bool stepped = false;
        Loose(foe, c.GetCenterPoint());
        Vikings.RunUntil(() => { stepped |= c.Brain.MissileAction == MissileResponse.Step; return false; }, 1.2f);
        Assert.True(stepped);
        Assert.InRange(Utils.DistanceXZ(stand, c.transform.position), 0.6f, 4.5f);
        Assert.Equal(health, c.GetHealth());
        Assert.True(c.Brain.IsAlerted());
        // The volley is remembered as a lesson: one sidestep that kept it unhurt.
        Engine.Run(1f);
        Vector3 lesson = c.Data.GetVec3(ProjectileLesson.Key("Greydwarf".GetStableHashCode(), "arrow_projectile".GetStableHashCode()), Vector3.zero);
        Assert.Equal(1f, lesson.x);
        Assert.True(lesson.y > 0f);
        Assert.Equal(1, c.Data.GetInt(ProjectileLesson.Practice));
        Vikings.Clean(c, foe);
    }

    [Fact]
    public void AnArcherHitsAsOftenAsTheSetAccuracyAllowsAndPastItsLeaderBesideTheLine()
    {
        Player p = World.Player;
        Companion c = Hire(new Vector3(-900f, 32f, 300f), "Bow", "ArrowWood");
        Humanoid foe = Foe("Greydwarf", p.transform.position + new Vector3(15f, 0f, 0f), p.transform.position);
        float saved = Plugin.GroundAccuracy.Value;
        try
        {
            foreach (float accuracy in new[] { 0f, 100f })
            {
                // The setting reaches the world rules the shots read.
                Plugin.GroundAccuracy.Value = accuracy;
                Engine.Frame();
                Assert.Equal(accuracy, WorldRules.GroundAccuracy);
                Provoke(foe, p);
                int quiver = c.GetInventory().CountItems("$item_arrowwood"), hits = 0;
                float health = foe.GetHealth();
                bool Count(bool wait)
                {
                    if (foe.GetHealth() < health && foe.m_lastHit.m_ranged) hits++;
                    health = foe.GetHealth();
                    return !wait && quiver - c.GetInventory().CountItems("$item_arrowwood") >= 2;
                }
                Vikings.RunUntil(() => Count(false), 12f);
                Vikings.RunUntil(() => Count(true), 1f);
                int shots = quiver - c.GetInventory().CountItems("$item_arrowwood");
                Assert.Equal(2, shots);
                Assert.Equal(accuracy == 0f ? 0 : shots, hits);
            }
            // Its leader standing just beside the line of fire, outside the lane it keeps clear, does not stop its arrows.
            Vector3 from = c.GetEyePoint(), to = foe.GetCenterPoint(), side = Vector3.Cross(Vector3.up, to - from).normalized;
            p.transform.position = Vector3.ProjectOnPlane(Vector3.Lerp(from, to, 0.5f), Vector3.up) + side * 0.78f + Vector3.up * c.transform.position.y;
            int left = c.GetInventory().CountItems("$item_arrowwood"), struck = 0;
            float before = foe.GetHealth();
            Provoke(foe, p);
            Vikings.RunUntil(() =>
            {
                if (foe.GetHealth() < before && foe.m_lastHit.m_ranged) struck++;
                before = foe.GetHealth();
                return left - c.GetInventory().CountItems("$item_arrowwood") >= 2 && struck >= 2;
            }, 12f);
            Assert.Equal(2, struck);
        }
        finally { Plugin.GroundAccuracy.Value = saved; Engine.Frame(); }
        Vikings.Clean(c, foe);
    }

    private static List<string> Heard(Companion c, int from) => AudioSource.Played.Skip(from)
        .Where(x => x.source && x.source.GetComponentInParent<Companion>() == c).Select(x => x.clip.name).ToList();

    [Fact]
    public void AStarredFoeDrawsABattleCryWithASaluteAndAFoeAtTheLeadersBackIsCalledOut()
    {
        Player p = World.Player;
        Companion c = Hire(new Vector3(-900f, 32f, -300f), "AxeBronze");
        float saved = Plugin.BattleCryChance.Value;
        try
        {
            Plugin.BattleCryChance.Value = 100f;
            Engine.Frame();
            Assert.Equal(100f, WorldRules.WarChance);
            int from = AudioSource.Played.Count;
            p.SetLookDir(Vector3.forward);
            Humanoid foe = Foe("Greydwarf", p.transform.position + new Vector3(0f, 0f, 8f), p.transform.position);
            foe.SetLevel(2);
            Provoke(foe, p);
            // The fight's opening against a two-star foe: a rallying cry, and the axe raised to the shoulder.
            BattleSalute salute = null;
            Vikings.RunUntil(() => (salute = c.GetComponent<BattleSalute>()) != null, 6f);
            Assert.NotNull(salute);
            Assert.True(salute.enabled);
            Assert.NotEqual(0L, c.Data.GetLong("zvc_warSaid".GetStableHashCode()));
            Assert.Contains(Heard(c, from), clip => clip.Split('_')[1] is "Rally" or "Engage");
            Transform arm = c.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.RightUpperArm);
            Vikings.RunUntil(() => Quaternion.Angle(arm.localRotation, Quaternion.identity) > 10f, 0.5f);
            Assert.True(Quaternion.Angle(arm.localRotation, Quaternion.identity) > 10f);

            // A foe closing on the leader's back is called out to him from behind (take 0).
            Engine.Run(6f);
            from = AudioSource.Played.Count;
            Humanoid behind = Foe("Greydwarf", p.transform.position + new Vector3(0f, 0f, -3f), p.transform.position);
            ((MonsterAI)behind.GetBaseAI()).SetTarget(p);
            Vikings.RunUntil(() => Heard(c, from).Count > 0, 6f);
            Assert.Equal("AllyThreat_0", string.Join("_", Heard(c, from).Single().Split('_').Skip(1)));
            Vikings.Clean(foe, behind);
        }
        finally { Plugin.BattleCryChance.Value = saved; Engine.Frame(); }
        Vikings.Clean(c);
    }
}
