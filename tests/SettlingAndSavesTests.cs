using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Ellavex.SagaCompanions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VikingCompanions.Tests;

[Collection("World")]
public sealed class SettlingAndSavesTests
{
    // The stand-in world's abandoned, roofed house (location WoodHouse1) and a place 55 m from it.
    static readonly Vector3 House = new(64f, 32f, 20f), Outside = new(64f, 32.3f, 75f);
    // An open meadow of this test class's own, far from the start and the house.
    static readonly Vector3 Meadow = new(-420f, 32.3f, 310f);
    static readonly string[] AllNames = CompanionNames.Pools.SelectMany(p => p).ToArray();

    static void MoveTo(Vector3 point)
    {
        World.Player.transform.position = point;
        Engine.Run(0.5f);
    }

    // The player waits outside while a night or two pass, so every spawner's interval has run out.
    static void WaitOutside()
    {
        MoveTo(Outside);
        EnvMan.instance.SkipToMorning();
        EnvMan.instance.SkipToMorning();
        Engine.Run(5f);
    }

    // Vikings at the house: within its location's 12 m radius (a settled one wanders a little).
    static Companion[] In(Vector3 home) =>
        Companion.All.Where(c => c && Utils.DistanceXZ(c.transform.position, home) < 12f).ToArray();

    static void Hire(Companion viking)
    {
        viking.Data.Set("zsf_owner", World.Player.GetPlayerID());
        viking.Data.Set("zsf_hiredOnce", true);
        Engine.Run(2.5f);
    }

    [Fact]
    public void WildVikingSettlesInAVisitedRoofedHomeOnceUntilAHire()
    {
        float chance = Plugin.SpawnChance.Value;
        Plugin.SpawnChance.Value = 100f;
        try
        {
            // Nobody has entered the house's zone yet: nobody settles there.
            WaitOutside();
            Assert.Empty(In(House));
            // The player walks through the house and steps back out: a wild Viking moves in.
            MoveTo(House + Vector3.up * 0.5f);
            WaitOutside();
            Companion viking = Assert.Single(In(House));
            ZDO data = viking.Data;
            Assert.Equal((int)Heightmap.Biome.Meadows, data.GetInt("zvc_birthBiome"));
            Assert.Contains(data.GetString("zvc_regionalKit"), new[] { "meadow-club", "meadow-axes" });
            Assert.Contains(data.GetString("zsf_name"), AllNames);
            Assert.Equal(0L, data.GetLong("zsf_owner"));
            Assert.NotEmpty(viking.GetInventory().GetAllItems());
            // Another round: no second one beside it.
            WaitOutside();
            Assert.Single(In(House));
            // Once hired away, the house stays empty for the resettlement time.
            Hire(viking);
            ZNetScene.instance.Destroy(viking.gameObject);
            WaitOutside();
            Assert.Empty(In(House));
        }
        finally { Plugin.SpawnChance.Value = chance; }
    }

    [Fact]
    public void OnlyAVacantRoofedHomeAwayFromOtherWildVikingsQualifies()
    {
        // Roof, floor and walls inside the house; not on the doorstep, nor in an open meadow.
        Assert.True(AbandonedHomes.Interior(House + Vector3.up * 1.5f, out Vector3 floor));
        Assert.Equal(32.28f, floor.y, 2);
        Assert.False(AbandonedHomes.Interior(House + new Vector3(0f, 1.5f, -7f), out _));
        Assert.False(AbandonedHomes.Interior(Meadow + Vector3.up, out _));
        // Vacant only with no player within 24 m and no workbench nearby.
        MoveTo(House + new Vector3(0f, 0.3f, 15f));
        Assert.False(AbandonedHomes.Vacant(floor));
        MoveTo(Outside);
        Assert.True(AbandonedHomes.Vacant(floor));
        GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), House + new Vector3(0f, 0f, 12f), Quaternion.identity);
        Assert.False(AbandonedHomes.Vacant(floor));
        ZNetScene.instance.Destroy(bench);
        // A wild Viking keeps others out within the spacing (60 m), not beyond.
        MoveTo(Meadow);
        Companion wild = Vikings.Spawn(false);
        Assert.True(AbandonedHomes.WildNearby(wild.transform.position + new Vector3(40f, 0f, 0f), true));
        Assert.False(AbandonedHomes.WildNearby(wild.transform.position + new Vector3(70f, 0f, 0f), true));
        ZNetScene.instance.Destroy(wild.gameObject);
        // Households of one village may live a quarter of the spacing apart (at least 8 m), and
        // no more than two residents share an area.
        var centre = new Vector3(500f, 32f, 0f);
        SettlementHome Home(float x, bool village) => new(centre + new Vector3(x, 0f, 0f), centre, Heightmap.Biome.Meadows, village);
        Assert.Equal(15f, Home(0f, true).Separation(Home(20f, true), 60f));
        Assert.Equal(60f, Home(0f, false).Separation(Home(20f, false), 60f));
        Assert.True(Home(0f, true).Allows(new[] { Home(20f, true) }, 160f, 60f));
        Assert.False(Home(0f, true).Allows(new[] { Home(10f, true) }, 160f, 60f));
        Assert.False(Home(0f, false).Allows(new[] { Home(70f, false) }, 160f, 60f));
        Assert.False(Home(0f, true).Allows(new[] { Home(20f, true), Home(-20f, true) }, 160f, 60f));
    }

    [Fact]
    public void RecentlyDrawnNamesWeighLessUntilTheyRecover()
    {
        // Three days of 1200 s: a name drawn just now weighs 5 %, half way 52.5 %, then fully.
        Assert.Equal(0.05, CompanionNames.Weight(1000L, 1000.0, 3600.0, 5), 6);
        Assert.Equal(0.525, CompanionNames.Weight(1000L, 2800.0, 3600.0, 5), 6);
        Assert.Equal(1.0, CompanionNames.Weight(1000L, 9000.0, 3600.0, 5), 6);
        Assert.Equal(1.0, CompanionNames.Weight(-1L, 1000.0, 3600.0, 5), 6);
        // The roll that draws Einar from a fresh ledger passes him by once he was just drawn.
        var fresh = new Dictionary<string, long>();
        var drawn = new Dictionary<string, long> { ["Einar"] = 1000L };
        Assert.Equal("Einar", CompanionNames.Pick(0, fresh, 1000.0, 3600.0, 5, 0.03));
        Assert.Equal("Haldorik", CompanionNames.Pick(0, drawn, 1000.0, 3600.0, 5, 0.03));
        Assert.Equal("Einar", CompanionNames.Pick(0, drawn, 4600.0, 3600.0, 5, 0.03));
        // Newborns one after another, with the host's weight of a recent name at its lowest (1 %)
        // and every older draw recovered (four mornings on): of the first 14 names drawn from
        // each pool, at most 3 repeat one drawn before (an even draw would repeat about 9).
        int weight = Plugin.RecentNameWeight.Value;
        Plugin.RecentNameWeight.Value = 1;
        try
        {
            for (int i = 0; i < 4; i++) EnvMan.instance.SkipToMorning();
            MoveTo(Meadow);
            var seen = new[] { new HashSet<string>(), new HashSet<string>() };
            int[] count = { 0, 0 };
            int repeats = 0;
            while (count.Min() < 14)
            {
                Companion viking = Vikings.Spawn(false);
                string name = viking.Data.GetString("zsf_name");
                Vikings.Clean(viking);
                Engine.Run(0.2f);
                // The host's draw lands in the ledger at the world's time.
                long now = (long)ZNet.instance.GetTimeSeconds();
                Assert.InRange(CompanionNames.LastDraw(name), now - 2L, now);
                int pool = CompanionNames.Pools[0].Contains(name) ? 0 : 1;
                if (count[pool]++ < 14 && !seen[pool].Add(name)) repeats++;
            }
            Assert.InRange(repeats, 0, 3);
        }
        finally { Plugin.RecentNameWeight.Value = weight; }
    }

    static Companion NewWild()
    {
        MoveTo(Meadow);
        Companion viking = Vikings.Spawn(false);
        Engine.Run(1f);
        return viking;
    }

    [Fact]
    public void SavingAndLoadingTheWorldKeepsLedgerVisitsHiresAndPacks()
    {
        Companion viking = NewWild();
        ZDOID id = viking.GetZDOID();
        string name = viking.Data.GetString("zsf_name"), kit = viking.Data.GetString("zvc_regionalKit");
        long drawn = CompanionNames.LastDraw(name);
        // A resident of this meadow, hired: its home closes for the resettlement time.
        SettlementHome home = SettlementHome.At(viking.transform.position, Heightmap.Biome.Meadows);
        SettlementPopulation.Born(viking.Data, home);
        // Hurt by blows, it eats from its rations.
        for (int i = 0; i < 20 && viking.GetHealthPercentage() >= 0.8f; i++)
        {
            HitData blow = new HitData();
            blow.m_damage.m_blunt = 50f;
            viking.Damage(blow);
            Engine.Run(0.1f);
        }
        Assert.True(Vikings.RunUntil(() => viking.Data.GetFloat("zvc_foodTime0") > 0f, 3f));
        Hire(viking);
        Assert.False(SettlementPopulation.Allows(home));
        ItemDrop.ItemData amber = ObjectDB.instance.GetItemPrefab("Amber").GetComponent<ItemDrop>().m_itemData.Clone();
        amber.m_stack = 7;
        Assert.True(viking.GetInventory().AddItem(amber));
        // Dawn comes (the clock set forward to the next one) and the Viking remarks on it: the
        // camp where one spoke is kept for the rest of the window. The clock set forward ends its
        // rest on the ground, and one that rises to greet its patron keeps quiet a few seconds.
        long day = EnvMan.instance.m_dayLengthSec;
        long dawn = (long)(ZNet.instance.GetTimeSeconds() / day) + 1L;
        Traverse.Create(ZNet.instance).Field("m_netTime").SetValue((dawn + 0.15) * day);
        int heard = AudioSource.Played.Count;
        Assert.True(Vikings.RunUntil(() => AudioSource.Played.Skip(heard).Any(p => p.clip.name.Contains("_Dawn_")), 10f));

        // Its meal digests by the second but is written only now and then: the world is saved 4 s
        // after the last write.
        float written = -1f, quiet = 0f;
        Assert.True(Vikings.RunUntil(() =>
        {
            float left = viking.Data.GetFloat("zvc_foodTime0");
            quiet = left == written ? quiet + Engine.FrameTime : 0f;
            written = left;
            return quiet >= 4f;
        }, 20f));
        GameWorld.Save();
        string saved = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(GameWorld.WorldFile));
        Assert.Contains($"zvc_names53 {name} {drawn}", saved);
        Assert.Contains("zvc_hire54 1 ", saved);
        Assert.Contains("zvc_visited_v1 ", saved);
        Assert.Contains($"zvc_sky54 {dawn * 2 + 1} ", saved);
        // A zone first entered after the save is forgotten by the load; the rest comes back
        // (read before any frame runs, so nothing is merely sampled again).
        Vector3 later = Meadow + new Vector3(200f, 0f, 0f);
        MoveTo(later);
        Assert.True(VisitedZones.Has(later, Heightmap.Biome.Meadows));
        GameWorld.Load();
        Assert.False(VisitedZones.Has(later, Heightmap.Biome.Meadows));
        Assert.True(VisitedZones.Has(Meadow, Heightmap.Biome.Meadows));
        Assert.Equal(drawn, CompanionNames.LastDraw(name));
        Assert.False(SettlementPopulation.Allows(home));
        Assert.DoesNotContain(ZoneSystem.instance.GetGlobalKeys(), k => k.StartsWith("zvc_"));
        // The meal comes back digested as far as at the save, not as at the last write.
        Assert.InRange(ZDOMan.instance.GetZDO(id).GetFloat("zvc_foodTime0"), 1f, written - 2.5f);

        // Back at its meadow, the Viking returns with its name, kit and pack; the world goes on.
        MoveTo(Meadow);
        Companion back = Assert.Single(Companion.All, c => c && c.GetZDOID() == id);
        Assert.NotSame(viking, back);
        Assert.Equal(name, back.Data.GetString("zsf_name"));
        Assert.Equal(kit, back.Data.GetString("zvc_regionalKit"));
        Assert.Equal(7, back.GetInventory().CountItems(amber.m_shared.m_name));
        Assert.True(World.Player && !World.Player.IsDead());
        ZNetScene.instance.Destroy(back.gameObject);
        Companion next = NewWild();
        ZNetScene.instance.Destroy(next.gameObject);
        // On into the day, as others expect daylight.
        EnvMan.instance.SkipToMorning();
        Engine.Frame();
    }

    [Fact]
    public void LocalTestSavesNeedTheMarkerAndAMatchingSaveDirArgument()
    {
        // In this process (no -savedir on its command line) the marker alone changes nothing.
        string marker = Path.Combine(Paths.ConfigPath, "SagaCompanions.local-test");
        string saves = Path.Combine(World.Folder, "local-saves");
        Directory.CreateDirectory(saves);
        string before = Utils.GetSaveDataPath();
        File.WriteAllText(marker, saves);
        try
        {
            LocalTestSaves.Apply();
            Assert.False(LocalTestSaves.Active);
            Assert.Equal(before, Utils.GetSaveDataPath());
            Assert.True(FileHelpers.CloudStorageSupported);
        }
        finally { File.Delete(marker); }
        // The start, launched with the marker in its config folder: a matching -savedir moves the
        // saves there, with cloud storage reported unsupported, so the world it saves on quitting
        // lands in the local worlds of that folder; another folder changes nothing.
        string folder = Path.Combine(World.Folder, "start");
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        File.WriteAllText(Path.Combine(folder, "config", "SagaCompanions.local-test"), saves);
        string world = Path.Combine(saves, "worlds_local", "World.db");
        Assert.Contains("Local TEST saves: " + saves, RunTheStart(folder, "-savedir", saves));
        Assert.True(File.Exists(world));
        File.Delete(world);
        Assert.DoesNotContain("Local TEST saves", RunTheStart(folder, "-savedir", World.Folder));
        Assert.False(File.Exists(world));
    }

    static string RunTheStart(string folder, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(folder);
        start.ArgumentList.Add("0.2");
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
