using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellavex.SagaCompanions;
using UnityEngine;
using Xunit;

namespace VikingCompanions.Tests;

/// <summary>
/// The settings menu (F8), the world rules it edits and their sync, the map pins, the languages and
/// the soft dependencies, played in an x/z area of their own (around -300, -700).
/// </summary>
[Collection("World")]
public sealed class SettingsAndMapTests
{
    private static void Frames(int n = 3) { for (int i = 0; i < n; i++) Engine.Frame(); }
    private static bool MenuOpen => DrawnControls.Find("Save settings", "Button") != null;
    private static string Cfg => File.ReadAllText(World.ConfigFile);

    private static void GoTo(float x, float z)
    {
        ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float y);
        World.Player.transform.position = new Vector3(x, y, z);
        World.Player.SetLookDir(Vector3.forward);
        Engine.Run(0.3f);
    }

    private static void OpenMenu()
    {
        Plugin.SettingsEnabled.Value = true;
        Input.Tap(Plugin.SettingsKey.Value);
        Frames();
        Assert.True(MenuOpen);
    }

    // Scrolls the settings list until the control's row is drawn whole, as the player scrolls.
    private static Drawn ScrollTo(string text)
    {
        Drawn window = DrawnControls.FindAll("Window").First();
        Input.MoveMouse(new Vector2(window.Rect.center.x, Screen.height - window.Rect.center.y));
        for (int i = 0; i < 120; i++)
        {
            Drawn found = DrawnControls.Find(text);
            if (found != null && found.Rect.height >= 18f) return found;
            Input.SetAxis("Mouse ScrollWheel", -1f);
            Engine.Frame();
        }
        throw new Xunit.Sdk.XunitException("Not drawn: " + text + "\n" + DrawnControls.Print());
    }

    // Clicks the text field on the row of the label, clears it and types the value.
    private static void Enter(string label, string value)
    {
        Drawn row = ScrollTo(label);
        DrawnControls.Click(DrawnControls.FindAll("TextField").First(t => Mathf.Abs(t.Rect.center.y - row.Rect.center.y) < 16f));
        Frames(2);
        Input.Type(new string('\b', 12) + value);
        Frames(2);
    }

    private static void Press(string button)
    {
        DrawnControls.Click(ScrollTo(button));
        Frames();
    }

    [Fact]
    public void SettingsKeyOpensTheMenuOnlyWhenEnabledAndSavesPersonalAndWorldSettings()
    {
        float guard = Plugin.GuardRadius.Value;
        bool subtitles = Plugin.Subtitles.Value;
        Plugin.SettingsEnabled.Value = false;
        Input.Tap(Plugin.SettingsKey.Value);
        Frames();
        Assert.False(MenuOpen);
        try
        {
            OpenMenu();
            Press("Voice subtitles");
            Enter("Guard radius (m)", "30");
            Press("Save settings");
            Assert.False(MenuOpen);
            // The personal setting and the world rule both land in the .cfg; the rule reaches the
            // companions' rules through the host's edit path.
            Assert.Contains("\nSubtitles = " + (subtitles ? "false" : "true"), Cfg);
            Assert.Contains("\nGuard radius = 30", Cfg);
            Assert.Equal(30f, WorldRules.Radius);
        }
        finally
        {
            if (MenuOpen) Press("Close");
            Plugin.Subtitles.Value = subtitles;
            Plugin.GuardRadius.Value = guard;
            Frames();
        }
        Assert.Equal(guard, WorldRules.Radius);
    }

    [Fact]
    public void MenuRefusesReturnHealthNotAboveRetreatHealth()
    {
        OpenMenu();
        try
        {
            Enter("Return to combat health (%)", "20");
            Press("Save settings");
            Assert.NotNull(DrawnControls.Find("Return health must exceed retreat health, and ranged distance must exceed melee distance.", "Label"));
            Assert.True(MenuOpen);
            Assert.Equal(50, Plugin.RecoverPercent.Value);
            Assert.Contains("\nReturn health percent = 50", Cfg);
        }
        finally
        {
            if (MenuOpen) Press("Close");
        }
        Assert.False(MenuOpen);
    }

    [Fact]
    public void MenuSpawnsARecruitedAndAWildVikingInFrontOfThePlayer()
    {
        GoTo(-300f, -700f);
        var before = Companion.All.ToHashSet();
        OpenMenu();
        Press("Spawn a recruited companion");
        Engine.Run(4.2f);
        Press("Spawn a wild Viking");
        Engine.Run(0.5f);
        var spawned = Companion.All.Where(c => c && !before.Contains(c)).ToList();
        try
        {
            Assert.Equal(2, spawned.Count);
            Companion hired = spawned.Single(c => c.Data.GetLong("zsf_owner") != 0);
            Companion wild = spawned.Single(c => c.Data.GetLong("zsf_owner") == 0);
            Assert.Equal(World.Player.GetPlayerID(), hired.Data.GetLong("zsf_owner"));
            Assert.True(Utils.DistanceXZ(hired.transform.position, World.Player.transform.position) < 8f);
            Assert.True(Utils.DistanceXZ(wild.transform.position, World.Player.transform.position) < 8f);
        }
        finally
        {
            Input.Tap(KeyCode.Escape);
            Frames();
            foreach (Companion c in spawned) ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    [Fact]
    public void WorldEditsAreCheckedForRangeTypeAndOrderBeforeAnyIsApplied()
    {
        int flee = Plugin.FleePercent.Value, recover = Plugin.RecoverPercent.Value, melee = Plugin.MeleeDistance.Value;
        float guard = Plugin.GuardRadius.Value;
        string cfg = Cfg;
        // Out of range, not whole, not a bool, recover not above flee, ranged not above melee: each
        // batch is refused as a whole, so the valid guard radius beside it is not applied either.
        var refused = new[]
        {
            new Dictionary<Field, float> { [Field.Guard] = 40f, [Field.Recall] = 40000f },
            new Dictionary<Field, float> { [Field.Guard] = 40f, [Field.PackColumns] = 3.5f },
            new Dictionary<Field, float> { [Field.Guard] = 40f, [Field.Beds] = 2f },
            new Dictionary<Field, float> { [Field.Guard] = 40f, [Field.Flee] = 40f, [Field.Recover] = 40f },
            new Dictionary<Field, float> { [Field.Guard] = 40f, [Field.Melee] = 12f },
        };
        foreach (var batch in refused) ServerSettings.Submit(batch);
        Frames();
        Assert.Equal(guard, Plugin.GuardRadius.Value);
        Assert.Equal(cfg, Cfg);
        try
        {
            // A batch that moves both ends in order is applied, written once and re-read as rules.
            ServerSettings.Submit(new Dictionary<Field, float> { [Field.Flee] = 40f, [Field.Recover] = 45f, [Field.Melee] = 3f });
            Frames();
            Assert.Equal((40, 45, 3), (Plugin.FleePercent.Value, Plugin.RecoverPercent.Value, Plugin.MeleeDistance.Value));
            Assert.Contains("\nRetreat health percent = 40", Cfg);
            Assert.Equal((0.4f, 0.45f, 3f), (WorldRules.Flee, WorldRules.Recover, WorldRules.Melee));
        }
        finally
        {
            Plugin.FleePercent.Value = flee;
            Plugin.RecoverPercent.Value = recover;
            Plugin.MeleeDistance.Value = melee;
            Frames();
        }
    }

    [Fact]
    public void HostRulesAreReadyAndFollowAHostConfigChange()
    {
        Assert.True(WorldRules.Ready);
        Assert.Equal(Plugin.GuardRadius.Value, WorldRules.Radius);
        Assert.Equal(Plugin.PackColumns.Value, WorldRules.PackColumns);
        int flee = Plugin.FleePercent.Value, recover = Plugin.RecoverPercent.Value;
        // A host edit of the config reaches the rules at the next frame; return health is kept
        // above retreat health even when the file says otherwise.
        try
        {
            Plugin.FleePercent.Value = 40;
            Plugin.RecoverPercent.Value = 30;
            Frames(1);
            Assert.Equal(0.4f, WorldRules.Flee);
            Assert.Equal(0.41f, WorldRules.Recover, 4);
        }
        finally
        {
            Plugin.FleePercent.Value = flee;
            Plugin.RecoverPercent.Value = recover;
            Frames(1);
        }
        Assert.Equal(recover / 100f, WorldRules.Recover);
    }

    private static Minimap.PinData PinAt(Companion c) => Minimap.instance.m_pins
        .Where(p => Utils.DistanceXZ(p.m_pos, c.transform.position) < 2f).OrderBy(p => Utils.DistanceXZ(p.m_pos, c.transform.position)).FirstOrDefault();

    // Points at the pin's image on the open map and returns the names box drawn under the cursor.
    private static string HoverText(Minimap.PinData pin)
    {
        var corners = new Vector3[4];
        pin.m_uiElement.GetWorldCorners(corners);
        Input.MoveMouse((corners[0] + corners[2]) / 2f);
        Frames(2);
        return DrawnControls.FindAll("Box").LastOrDefault()?.Text;
    }

    [Fact]
    public void RecruitedVikingsGetPortraitPinsAndWildOnesAmberPinsOnTheAdminOverlay()
    {
        GoTo(-300f, -760f);
        Companion hired = Vikings.Spawn(true), wild = null;
        try
        {
            Engine.Run(0.5f);
            Minimap.PinData pin = PinAt(hired);
            Assert.NotNull(pin);
            Assert.Equal(Companion.BodyModel(hired.Data) == 1 ? "VikingCompanions.female" : "VikingCompanions.male", pin.m_icon.name);
            Assert.True(pin.m_uiElement.gameObject.activeInHierarchy);
            Input.Tap(KeyCode.M);
            Frames();
            Assert.Equal(Companion.StoredName(hired.Data), HoverText(pin));

            // With the admin overlay on, a wild Viking gets the amber diamond and is named unrecruited.
            Plugin.AdminMap.Value = true;
            Engine.Run(4f);
            wild = Vikings.Spawn(false);
            Engine.Run(0.5f);
            Minimap.PinData amber = PinAt(wild);
            Assert.Equal("VikingCompanions.Wild", amber.m_icon.name);
            Assert.Contains(Companion.StoredName(wild.Data) + " (unrecruited)", HoverText(amber));
            Plugin.AdminMap.Value = false;
            Engine.Run(0.5f);
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p == amber);

            // The portrait goes when the Viking falls.
            var hit = new HitData();
            hit.m_damage.m_damage = 100000f;
            hit.m_point = hired.transform.position;
            hired.Damage(hit);
            Engine.Run(1f);
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p == pin);
        }
        finally
        {
            Plugin.AdminMap.Value = false;
            if (Minimap.instance.m_mode == Minimap.MapMode.Large) { Input.Tap(KeyCode.M); Frames(); }
            foreach (Companion c in new[] { hired, wild }) if (c) ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    [Fact]
    public void RulesPacketReadsBackInTheOrderItIsWritten()
    {
        int columns = Plugin.PackColumns.Value, rations = Plugin.RecruitRations.Value, rest = Plugin.CampRestMinimum.Value, radius = Plugin.SettlementRadius.Value;
        Plugin.PackColumns.Value = 10;
        Plugin.RecruitRations.Value = 20;
        Plugin.CampRestMinimum.Value = 200;
        Plugin.SettlementRadius.Value = 300;
        Plugin.FollowPortals.Value = false;
        Frames(1);
        try
        {
            // The head, in the order the peers' ZSF_Rules3 handler reads it.
            var wire = new ZPackage(WorldRules.Packet().GetArray());
            Assert.Equal(WorldRules.Hire, wire.ReadInt());
            Assert.Equal(WorldRules.Recall, wire.ReadInt());
            Assert.Equal(WorldRules.Radius, wire.ReadSingle());
            Assert.Equal(WorldRules.Chance, wire.ReadSingle());
            for (int i = 0; i < 8; i++) wire.ReadSingle();
            Assert.Equal((WorldRules.Beds, WorldRules.Boarding), (wire.ReadBool(), wire.ReadBool()));
            Assert.Equal(WorldRules.NorthFrequency, wire.ReadSingle());
            Assert.Equal(WorldRules.GroundAccuracy, wire.ReadSingle());
            Assert.Equal(WorldRules.FlyingAccuracy, wire.ReadSingle());
            Assert.True(wire.ReadBool());
            for (int i = 0; i < 5; i++) wire.ReadSingle();
            foreach (var group in RegionalKit.Groups) foreach (int rate in group.Rates) Assert.Equal(rate, wire.ReadInt());
            Assert.True(wire.ReadBool());
            // The tail lands back in the rules as a peer reads it, to the last byte.
            WorldRules.ReadInventoryRules(wire);
            Assert.Equal(wire.Size(), wire.GetPos());
            Assert.True(WorldRules.InventoryProtocol && WorldRules.MapChangesProtocol && WorldRules.PortalProtocol && WorldRules.SettlementProtocol);
            Assert.Equal((10, 20, 200, 300), (WorldRules.PackColumns, WorldRules.RecruitRations, WorldRules.CampRestSeconds, WorldRules.SettlementRadius));
            Assert.False(WorldRules.FollowPortals);
        }
        finally
        {
            Plugin.PackColumns.Value = columns;
            Plugin.RecruitRations.Value = rations;
            Plugin.CampRestMinimum.Value = rest;
            Plugin.SettlementRadius.Value = radius;
            Plugin.FollowPortals.Value = true;
            Frames(1);
        }
    }

    [Fact]
    public void FrenchComesFromTheCodeOtherLanguagesFromTheTableAndChineseGetsACjkFont()
    {
        try
        {
            Localization.instance.SetupLanguage("French");
            Plugin.SettingsEnabled.Value = true;
            Input.Tap(Plugin.SettingsKey.Value);
            Frames();
            Assert.NotNull(DrawnControls.Find("Réglages des compagnons", "Label"));
            Assert.NotNull(DrawnControls.Find("Enregistrer les réglages", "Button"));
            Assert.NotNull(DrawnControls.Find("Fermer", "Button"));

            // Other languages read Saga.Translations, which holds no rows yet: the text stays English.
            Localization.instance.SetupLanguage("Russian");
            Frames();
            Assert.NotNull(DrawnControls.Find("Save settings", "Button"));
            Assert.NotNull(DrawnControls.Find("Close", "Button"));
            Assert.Null(Words.InterfaceFont());

            Localization.instance.SetupLanguage("Chinese");
            Frames();
            Assert.Equal("Microsoft YaHei", Words.InterfaceFont().name);
        }
        finally
        {
            Localization.instance.SetupLanguage("English");
            Frames();
            if (MenuOpen) Press("Close");
        }
        Assert.False(MenuOpen);
        Assert.Null(Words.InterfaceFont());
    }

    [Fact]
    public void WithoutTheSoftDependenciesDivingAndTheAppearanceButtonStayOff()
    {
        Assert.False(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(SeafarerRules.Id));
        Assert.False(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(GooOutfit.Id));
        Frames();
        Assert.False(SeafarerRules.Enabled);
        Assert.Equal(0f, SeafarerRules.LeaderDepth(World.Player));
        Assert.Equal(-1f, CompanionBeds.Data(World.Player).GetFloat("zvc_swimmerDepth", -1f));
        var item = ObjectDB.instance.GetItemPrefab("HelmetLeather").GetComponent<ItemDrop>().m_itemData;
        Assert.False(GooWardrobe.Available(item));
        Assert.Null(GooWardrobe.Name(item));
        Assert.Same(item.GetIcon(), GooWardrobe.Icon(item));
        Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("com.ellavex.sagacompanions.goowardrobe"));
    }
}
