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

    // The last control of the kind drawn on the row of the label (its text field, or the value
    // beside its slider).
    private static Drawn OnRow(string label, string kind)
    {
        Drawn row = ScrollTo(label);
        return DrawnControls.FindAll(kind).Last(t => t != row && Mathf.Abs(t.Rect.center.y - row.Rect.center.y) < 16f);
    }

    // Clicks the text field on the row of the label, clears it and types the value.
    private static void Enter(string label, string value)
    {
        DrawnControls.Click(OnRow(label, "TextField"));
        Frames(2);
        Input.Type(new string('\b', 12) + value);
        Frames(2);
    }

    private static void Press(string button)
    {
        DrawnControls.Click(ScrollTo(button));
        Frames();
    }

    // The other machines: what the last call of a name sent to a peer carried, and a call that a
    // peer's machine sends here.
    private static object[] Last(ZNetPeer peer, string method) => peer.m_received.FindLast(c => c.Method == method).Parameters;

    private static void From(ZNetPeer peer, string method, params object[] parameters)
    {
        ZRoutedRpc.instance.Receive(peer.m_uid, method, parameters);
        Frames(1);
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
    public void WorldEditsFromAClientAreAppliedByTheHostOnlyForAnAdmin()
    {
        ZNet net = ZNet.instance;
        float guard = Plugin.GuardRadius.Value, edited = guard == 40f ? 35f : 40f;
        string cfg = Cfg;
        try
        {
            // On the host, an admin's machine asks for the rules and its rights.
            ZNetPeer admin = net.Connect(2401, "Astrid", ZDOID.None, true);
            From(admin, "ZSF_Query3");
            From(admin, "ZVC_TravelAdminQuery");
            object[] rules = Last(admin, "ZSF_Rules3"), rights = Last(admin, "ZVC_TravelAdmin");

            // The admin's own machine, a client of that host: the edit saved in F8 goes to the
            // server and changes nothing here.
            ZNetPeer host = net.Connect(2400, "Host", ZDOID.None, false);
            net.Join(host);
            From(host, "ZSF_Rules3", rules);
            From(host, "ZVC_TravelAdmin", rights);
            OpenMenu();
            Assert.NotNull(ScrollTo("World rules"));
            Enter("Guard radius (m)", edited.ToString());
            Press("Save settings");
            object[] edit = Last(host, "ZVC_WorldEdits35");
            Assert.NotNull(edit);
            Assert.Equal(cfg, Cfg);
            Assert.Equal(guard, WorldRules.Radius);

            // Back on the host: from a player who is not an admin the edit is refused and that
            // player is told so; from the admin a batch with a value out of range is refused whole,
            // and the edit itself is applied, written and pushed back.
            net.Join(null);
            admin = net.Connect(2401, "Astrid", ZDOID.None, true);
            ZNetPeer player = net.Connect(2402, "Bjorn", ZDOID.None, false);
            From(admin, "ZSF_Query3");
            From(player, "ZVC_WorldEdits35", edit);
            Assert.NotNull(Last(player, "ZVC_WorldEditRefused35"));
            Assert.Equal(cfg, Cfg);
            var wide = new ZPackage();
            wide.Write((int)Field.Guard);
            wide.Write(edited);
            wide.Write((int)Field.Recall);
            wide.Write(40000f);
            From(admin, "ZVC_WorldEdits35", wide);
            object[] refusal = Last(admin, "ZVC_WorldEditRefused35");
            Assert.NotNull(refusal);
            Assert.Equal(cfg, Cfg);
            From(admin, "ZVC_WorldEdits35", edit);
            Assert.Contains("\nGuard radius = " + edited, Cfg);
            Assert.Equal(edited, WorldRules.Radius);
            Assert.Equal(2, admin.m_received.Count(c => c.Method == "ZSF_Rules3"));
            object[] pushed = Last(admin, "ZSF_Rules3");

            // The host's file goes back; on the admin's machine the pushed rules show the edit and
            // the refused batch its message.
            Plugin.GuardRadius.Value = guard;
            Frames(1);
            net.Join(host);
            From(host, "ZSF_Rules3", pushed);
            From(host, "ZVC_WorldEditRefused35", refusal);
            Assert.Equal("The server declined the change. Reopen F8.", MessageHud.instance.m_messages.Last().text);
            OpenMenu();
            Assert.Equal(edited.ToString(), OnRow("Guard radius (m)", "TextField").Text);
        }
        finally
        {
            if (MenuOpen) Press("Close");
            net.Join(null);
            Plugin.GuardRadius.Value = guard;
            Frames();
        }
        Assert.Equal(guard, WorldRules.Radius);
        Assert.Equal(cfg, Cfg);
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
    public void ClientsHoldTheHostRulesAndFollowAHostConfigChange()
    {
        ZNet net = ZNet.instance;
        float guard = Plugin.GuardRadius.Value, changed = guard == 25f ? 35f : 25f;
        int columns = Plugin.PackColumns.Value, settlement = Plugin.SettlementRadius.Value;
        try
        {
            // On the host, a player's machine (not an admin) asks for the rules and its rights, and
            // a later change of the host's file is pushed to it; then the file goes back.
            ZNetPeer player = net.Connect(2501, "Sigrid", ZDOID.None, false);
            From(player, "ZSF_Query3");
            From(player, "ZVC_TravelAdminQuery");
            Plugin.GuardRadius.Value = changed;
            Plugin.PackColumns.Value = 10;
            Plugin.SettlementRadius.Value = 300;
            Frames(1);
            var rules = player.m_received.FindAll(c => c.Method == "ZSF_Rules3");
            Assert.Equal(2, rules.Count);
            object[] rights = Last(player, "ZVC_TravelAdmin");
            Plugin.GuardRadius.Value = guard;
            Plugin.PackColumns.Value = columns;
            Plugin.SettlementRadius.Value = settlement;
            Frames(1);

            // That player's machine, a client of the host, takes the rules from its server only.
            ZNetPeer host = net.Connect(2500, "Host", ZDOID.None, false), other = net.Connect(2502, "Ulf", ZDOID.None, true);
            net.Join(host);
            Assert.False(net.IsServer());
            From(host, "ZSF_Rules3", rules[0].Parameters);
            From(host, "ZVC_TravelAdmin", rights);
            Assert.Equal(guard, WorldRules.Radius);
            From(other, "ZSF_Rules3", rules[1].Parameters);
            Assert.Equal(guard, WorldRules.Radius);
            From(host, "ZSF_Rules3", rules[1].Parameters);

            // The player sees the host's changed rules in F8, and may not edit them.
            OpenMenu();
            Assert.NotNull(ScrollTo("Rules set by the host"));
            Assert.Equal("10", OnRow("Base bag columns", "TextField").Text);
            Drawn radius = OnRow("Guard radius (m)", "TextField");
            Assert.Equal((changed.ToString(), false), (radius.Text, radius.Enabled));
            Assert.Equal("300", OnRow("Settlement radius (metres)", "Label").Text);
        }
        finally
        {
            if (MenuOpen) Press("Close");
            net.Join(null);
            Plugin.GuardRadius.Value = guard;
            Plugin.PackColumns.Value = columns;
            Plugin.SettlementRadius.Value = settlement;
            Frames();
        }
        Assert.True(net.IsServer());
        Assert.Equal(guard, WorldRules.Radius);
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
