/*
 * Sets up the companion mod under BepInEx. Awake stores the singleton and backs up the config
 * file. It then binds the world, combat, audio, interface and personal settings into static
 * ConfigEntry fields, applies the Harmony patches and attaches the dialogue component. The rest of
 * the mod reads those static entries and logs through the static helpers, which go through
 * Instance and so need Awake to have run first. Each frame Update drives a fixed sequence of
 * per-frame systems, OnGUI draws map hover labels and OnDestroy releases revival art.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;

namespace Ellavex.SagaCompanions
{
    /// <summary>
    /// Registers with BepInEx under this GUID and version. The two soft dependencies make BepInEx
    /// load those plugins first when they are installed, while this plugin still loads without
    /// them.
    /// </summary>
    [BepInPlugin("com.ellavex.sagacompanions", "VikingCompanions", "0.1.60")]
    [BepInDependency("Ellavex.VikingSeafarer", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("gnls.GooCosmetics", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned as the first step of Awake. LogInfo, Warn and Error dereference it, so calling
        /// them before Awake has run throws a NullReferenceException.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static handles shared across the mod. Each one is assigned once in Awake and read
        /// through .Value, so it is null until Awake runs. Where an entry is bound with an
        /// AcceptableValueRange, BepInEx clamps loaded and assigned values into that range.
        /// </summary>
        internal static ConfigEntry<int> Recall, PackColumns, PackRows, RecruitRations;
        internal static ConfigEntry<bool> AllowPickup;
        internal static ConfigEntry<bool> AllowPersonalFollow;
        internal static ConfigEntry<float> GreetingInterval, IdleGestureInterval, BattleCryChance;
        internal static ConfigEntry<int> CampRestMinimum, SingingDanceChance, RecentNameWeight, NameRecoveryDays;
        internal static ConfigEntry<int> ResettlementMinutes, SettlementRadius;
        internal static ConfigEntry<bool> SkyComments;
        internal static ConfigEntry<float> ChantVolume;
        internal static ConfigEntry<float> ChantRadius;
        internal static ConfigEntry<float> ToastInterval;
        internal static ConfigEntry<float> GuardRadius, VoiceVolume, SpawnChance, NorthFrequency, FollowLimit, PersonalRadius;
        internal static ConfigEntry<int> FleePercent, RecoverPercent, MeleeDistance, RangedDistance;
        internal static ConfigEntry<float> GroundAccuracy, FlyingAccuracy;
        /// <summary>
        /// Keys are stored as Unity KeyCode values. KeyCode.None is a valid setting for the recall
        /// key and, per its description, falls back to the game's Use binding.
        /// </summary>
        internal static ConfigEntry<KeyCode> SettingsKey, GroupRecallKey;
        internal static ConfigEntry<ArrowColor> ArrowAlertColor;
        internal static ConfigEntry<MenuTheme> Theme;
        internal static ConfigEntry<SpiritColor> GhostColor;
        internal static ConfigEntry<RevivalStyle> RevivalEffect;
        internal static ConfigEntry<InventoryLayout> BagLayout;
        internal static ConfigEntry<bool> PulseAlerts, PickupDefault, AmmoAlerts, FoodAlerts, OverloadAlerts;
        internal static ConfigEntry<int> SupplyReminderMinutes;
        internal static ConfigEntry<bool> ShowDepositPreview, ShowOwnershipLegend;
        /// <summary>
        /// These are not bound in this class. Awake constructs each one from Config and a label,
        /// and the entries live inside AlertStyleSettings.
        /// </summary>
        internal static AlertStyleSettings ArrowStyle;
        internal static AlertStyleSettings WeightStyle;
        /// <summary>
        /// This is a fraction of the available screen, not pixels. The default (0.04, 0.84) sits
        /// near the left edge.
        /// </summary>
        internal static ConfigEntry<Vector2> AlertToolbarPosition;
        internal static ConfigEntry<bool> Subtitles, RestAdvice, SettingsEnabled, BedRespawn, BoatTravel, MapPortraits, AdminMap;
        internal static ConfigEntry<bool> FollowPortals, FreePortalCargo;
        internal static ConfigEntry<float> WindowScale, WindowX, WindowY, TalkX, TalkY;
        internal static ConfigEntry<float> OwnerRange, WildSpacing, PlainsBorderRange;
        internal static ConfigEntry<float> SpeechScale, SpeechTransparency;
        internal static ConfigEntry<float> TradeScale, TradeOpacity, TradeX, TradeY;

        /// <summary>
        /// Binds the dialogue transparency entry (0 to 100 percent, default 40) on whatever
        /// ConfigFile it is given. Awake calls it with this plugin's Config. Its value later seeds
        /// the default of TradeOpacity, so it must be bound before that entry.
        /// </summary>
        internal static ConfigEntry<float> BindSpeechTransparency(ConfigFile file) => file.Bind(
            "Interface", "Dialogue background transparency", 40f,
            new ConfigDescription(
                "Personal background transparency for conversations, the revival slab and F8. Text stays legible at every setting.",
                new AcceptableValueRange<float>(0f, 100f)));

        /// <summary>
        /// Binds one entry per character by embedding the player id in lowercase hex in the key.
        /// For example, id 255 gives "Trade screen position ff", so several characters keep
        /// separate positions in one file. The default (-1, -1) is negative, which the description
        /// maps to the standard placement below the player inventory.
        /// </summary>
        internal static ConfigEntry<Vector2> TradePosition(ConfigFile file, long playerId) => file.Bind(
            "Interface", $"Trade screen position {playerId:x}", new Vector2(-1f, -1f),
            "Local companion inventory position for this character, relative to the screen. " +
            "Negative coordinates use the original placement below the player inventory.");

        /// <summary>
        /// Callers supply both the French and the English wording. Words.Translate chooses between
        /// them for the language held in Words.Current.
        /// </summary>
        internal static string Text(string fr, string en) => Words.Translate(Words.Current, fr, en);

        /// <summary>
        /// Lets static classes write to this plugin's BepInEx log without holding a reference to
        /// the instance.
        /// </summary>
        internal static void LogInfo(string message)
        {
            Instance.Logger.LogInfo(message);
        }

        internal static void Warn(string message)
        {
            Instance.Logger.LogWarning(message);
        }

        internal static void Error(string message)
        {
            Instance.Logger.LogError(message);
        }

        /// <summary>
        /// Unity calls this once per frame while the plugin component is enabled. The seven systems
        /// run in this fixed order each frame, all driven from this single component.
        /// </summary>
        private void Update()
        {
            CompanionMap.Update();
            SpiritShrine.ExpireOffers();
            TankardSongs.Update();
            VisitedZones.Sample();
            SeafarerRules.PublishDepth();
            SettlementPopulation.Update();
            SkyRemarks.Update();
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event, so the hover drawing
        /// runs on each of those passes.
        /// </summary>
        private void OnGUI()
        {
            CompanionMap.DrawHover();
        }

        /// <summary>
        /// Runs when the plugin's GameObject is destroyed and hands cleanup of the revival art to
        /// RevivalArt.Dispose.
        /// </summary>
        private void OnDestroy()
        {
            RevivalArt.Dispose();
        }

        /// <summary>
        /// The order of steps matters. Instance comes first so that logging works. The backup
        /// precedes any Bind, because binding can rewrite the file. Settings come before the
        /// Harmony patches so that patched code finds its entries already bound.
        /// </summary>
        void Awake()
        {
            Instance = this;
            LocalTestSaves.Apply();
            // Only I/O and permission failures are caught here. Any other exception from the
            // backup propagates out of Awake.
            try
            {
                ConfigUpgrade.Backup(Config.ConfigFilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.LogWarning("Could not back up the previous companion configuration. Settings will apply in memory this session. " + ex.Message);
                // With SaveOnConfigSet off, BepInEx does not write the file when entries are bound
                // or values change. The file on disk is left as it was, and any edits last only
                // for this session.
                Config.SaveOnConfigSet = false;
            }

            // These classes bind their own entries on the same Config before the core entries.
            // Each regional kit group then binds its own entries in turn.
            RecruitmentPrices.Bind(Config);
            CampRules.Bind(Config);
            foreach (var group in RegionalKit.Groups)
            {
                group.Bind(Config);
            }

            // The upper bound comes from RecruitmentPrices.RecallMax, which has already been bound
            // above, so the recall cost is clamped to it. Zero is inside the range and makes
            // recall free.
            Recall = Config.Bind("Economy", "Recall coins", 1000,
                new ConfigDescription("Coins to recall the same fallen companion at the Sacrificial Stones. Zero makes recall free.", new AcceptableValueRange<int>(0, RecruitmentPrices.RecallMax)));
            // Needs Recall to be bound first, because it receives the current recall cost: the
            // saved value, or 1000 when the entry is new.
            RecallPrices.Bind(Config, Recall.Value);
            // Columns from 1 to 12 and rows from 1 to 8 allow a base bag of 1 to 96 cells. The
            // defaults of 8 by 4 give 32 cells.
            PackColumns = Config.Bind("Inventory", "Base bag columns", 8,
                new ConfigDescription("Columns of ordinary cargo cells per Viking, set by the host.", new AcceptableValueRange<int>(1, 12)));
            // Bounded from 1 to 50 per stack. The description speaks of three issued stacks, so at
            // the default of 10 a recruit starts with up to 30 food items.
            RecruitRations = Config.Bind("Inventory", "Food per stack at recruitment", 10,
                new ConfigDescription("Maximum items in each of the three issued food stacks upon recruitment.", new AcceptableValueRange<int>(1, 50)));
            PackRows = Config.Bind("Inventory", "Base bag rows", 4,
                new ConfigDescription("Rows of ordinary cargo cells per Viking, set by the host. Excess items remain available for withdrawal.", new AcceptableValueRange<int>(1, 8)));
            AllowPersonalFollow = Config.Bind("Companions", "Allow shorter follow radius per player", false,
                "Allow players on this server to choose a shorter radius within the host limit. Otherwise companions use the host radius. Solo players can always choose their own radius.");
            AllowPickup = Config.Bind("Inventory", "Allow ground resource pickup", true,
                "Allow owners to opt their Vikings into ground pickup. Disabling this world rule stops all companion ground pickup.");
            GuardRadius = Config.Bind("Companions", "Guard radius", 18f,
                new ConfigDescription("Distance in metres from the guard post.", new AcceptableValueRange<float>(5f, 60f)));
            // A percent per spawn check, from 0 to 100. At 0 no natural encounter passes this
            // roll.
            SpawnChance = Config.Bind("Companions", "Encounter chance", 24f,
                new ConfigDescription("Percent chance per eligible 90-second spawn check.", new AcceptableValueRange<float>(0f, 100f)));
            // The description makes this a second filter after the encounter roll. With the
            // defaults, a Deep North check would succeed about 24 × 0.20 = 4.8 percent of the
            // time.
            NorthFrequency = Config.Bind("Companions", "Deep North encounter multiplier", 20f,
                new ConfigDescription("Percent of eligible natural Deep North encounters retained after the normal encounter roll. Menu spawning is independent.", new AcceptableValueRange<float>(0f, 100f)));
            GroundAccuracy = Config.Bind("Combat", "Ground target accuracy", 80f,
                new ConfigDescription("Aimed direct shots at ground targets, in percent.", new AcceptableValueRange<float>(0f, 100f)));
            FlyingAccuracy = Config.Bind("Combat", "Flying target accuracy", 95f,
                new ConfigDescription("Aimed direct shots at airborne creatures, in percent.", new AcceptableValueRange<float>(0f, 100f)));
            VoiceVolume = Config.Bind("Audio", "Voice volume", 0.8f,
                new ConfigDescription("Local voice volume.", new AcceptableValueRange<float>(0f, 1f)));
            Subtitles = Config.Bind("Audio", "Subtitles", true,
                "Show the meaning of nearby voice lines.");
            SkyComments = Config.Bind("Audio", "Dawn and dusk remarks", true,
                "Hear and see one nearby Viking speak at dawn or dusk. Personal setting.");
            // The minimum of 30 matches the default, so the cooldown can only be lengthened, up to
            // 240 real minutes.
            ResettlementMinutes = Config.Bind("Companions", "Recruitment cooldown minutes", 30,
                new ConfigDescription("Real minutes before natural settlers can return to the recruited Viking's village and its surroundings.",
                    new AcceptableValueRange<int>(30, 240)));
            SettlementRadius = Config.Bind("Companions", "Settlement radius", 160,
                new ConfigDescription("Radius in metres for local natural population and resettlement after recruitment. Distant villages in the same biome remain independent.",
                    new AcceptableValueRange<int>(80, 400)));
            RestAdvice = Config.Bind("Audio", "Combat tips at rest", true,
                "Show and play nearby companions' tips about creatures and places at rest and occasionally on entering a biome. Disable to avoid spoilers. This preference applies only on this PC.");
            // Measured in seconds, from one minute to thirty. The default of 300 is five minutes
            // between greetings from the same Viking to the same player.
            GreetingInterval = Config.Bind("Companions", "Time between greetings", 300f,
                new ConfigDescription("Minimum seconds between spoken passing greetings from the same Viking to the same player after leaving and returning.", new AcceptableValueRange<float>(60f, 1800f)));
            IdleGestureInterval = Config.Bind("Companions", "Idle gesture interval", 60f,
                new ConfigDescription("Minimum seconds between spontaneous gestures from an idle Viking who sees a friendly player. Zero disables idle gestures.", new AcceptableValueRange<float>(0f, 600f)));
            // The description allows each stay to run up to 50 percent longer. At the default of
            // 120 seconds, a rest can last up to 180 seconds.
            CampRestMinimum = Config.Bind("Companions", "Minimum seated rest", 120,
                new ConfigDescription("Minimum seconds for an undisturbed seat or ground rest. Each stay can last up to 50 percent longer.", new AcceptableValueRange<int>(30, 600)));
            // A percentage of the normal weight. At the default of 5, a name just given is one
            // twentieth as likely as usual. NameRecoveryDays then sets how many world days it
            // takes to return to full weight.
            RecentNameWeight = Config.Bind("Companions", "Recent name weight", 5,
                new ConfigDescription("Relative weight of a first name immediately after a Viking receives it, as a percent of its normal weight. At 100 all names have equal chances.",
                    new AcceptableValueRange<int>(1, 100)));
            NameRecoveryDays = Config.Bind("Companions", "Name recovery days", 3,
                new ConfigDescription("Days of world time for a recently drawn first name to return to its normal weight.", new AcceptableValueRange<int>(1, 30)));
            SingingDanceChance = Config.Bind("Companions", "Dance while singing", 35,
                new ConfigDescription("Percent chance per song that a standing singer dances. Nearby peaceful Vikings can also join a player's dance.", new AcceptableValueRange<int>(0, 100)));
            BattleCryChance = Config.Bind("Companions", "Battle cry chance", 30f,
                new ConfigDescription("Percent chance of a battle cry at the opening of a fight against a boss, a starred creature or multiple enemies. Zero disables battle cries.", new AcceptableValueRange<float>(0f, 100f)));
            ChantVolume = Config.Bind("Audio", "Chant volume", 0.75f,
                new ConfigDescription("Local singing volume relative to voice volume. Zero mutes songs.", new AcceptableValueRange<float>(0f, 1f)));
            // A radius of zero is inside the range and, per the description, turns off singing for
            // the whole world.
            ChantRadius = Config.Bind("Companions", "Tankard singing radius", 16f,
                new ConfigDescription("Recruited Vikings within this distance in metres can join a tankard song. Zero disables singing in this world.",
                    new AcceptableValueRange<float>(0f, 32f)));
            // The default comes from PotionToast.DefaultDelay rather than a literal. The range of
            // 10 to 180 seconds still bounds whatever value is saved.
            ToastInterval = Config.Bind("Companions", "Potion toast quiet time", PotionToast.DefaultDelay,
                new ConfigDescription("Seconds after a player's last potion before their nearby companion can toast again.",
                    new AcceptableValueRange<float>(10f, 180f)));
            // This host cap is bounded from 6 to 60 metres. PersonalRadius and AllowPersonalFollow
            // decide whether a player's own shorter choice applies within it.
            FollowLimit = Config.Bind("Companions", "Maximum follow radius", 18f,
                new ConfigDescription("Maximum pursuit distance from the followed player in metres.",
                    new AcceptableValueRange<float>(6f, 60f)));
            PickupDefault = Config.Bind("Personal", "Pick up ground resources by default", false,
                "Your recruited companions may collect loose materials, fish and food within carrying capacity. An individual choice in the companion inventory takes priority.");
            // Zero is the sentinel for using the host limit, which is why this range starts at 0
            // while FollowLimit starts at 6.
            PersonalRadius = Config.Bind("Personal", "Preferred follow radius", 0f,
                new ConfigDescription("Your followers' radius in metres. Zero uses the host limit.",
                    new AcceptableValueRange<float>(0f, 60f)));
            FleePercent = Config.Bind("Combat", "Retreat health percent", 25,
                new ConfigDescription("Health percentage at which a companion falls back.",
                    new AcceptableValueRange<int>(5, 60)));
            RecoverPercent = Config.Bind("Combat", "Return health percent", 50,
                new ConfigDescription("Health percentage to return to combat. Must exceed retreat health.",
                    new AcceptableValueRange<int>(10, 100)));
            MeleeDistance = Config.Bind("Combat", "Melee switch distance", 6,
                new ConfigDescription("Switch to a melee weapon within this many metres.",
                    new AcceptableValueRange<int>(2, 15)));
            RangedDistance = Config.Bind("Combat", "Ranged switch distance", 10,
                new ConfigDescription("Resume archery at this distance in metres. Must exceed melee distance.",
                    new AcceptableValueRange<int>(4, 30)));
            // Defaults to off, so the configuration and spawn menu stays hidden on a PC until it
            // is enabled there.
            SettingsEnabled = Config.Bind("Interface", "Enable configuration menu", false,
                "Show the optional companion configuration and spawn menu on this PC.");
            ArrowAlertColor = Config.Bind("Interface", "Low arrow alert color", ArrowColor.Yellow,
                "Local color of the exclamation mark for low ammunition or an empty food supply.");
            AmmoAlerts = Config.Bind("Interface", "Ammunition alerts", true,
                "Show the supply marker and hear a companion ask for compatible arrows or bolts below ten.");
            FoodAlerts = Config.Bind("Interface", "Food alerts", true,
                "Show the supply marker and hear a companion ask for food when their pack has no edible rations.");
            OverloadAlerts = Config.Bind("Interface", "Overload alerts", true,
                "Show the overhead weight and hear an exhausted companion's overload warning.");
            // Counted per companion and per supply type. At the default of 5, the same companion
            // asks about the same need at most once every five real minutes.
            SupplyReminderMinutes = Config.Bind("Interface", "Supply reminder minutes", 5,
                new ConfigDescription("Minimum real minutes between reminders from the same companion about the same supply. Each need is timed separately on this PC.",
                    new AcceptableValueRange<int>(1, 60)));
            Theme = Config.Bind("Interface", "Companion menu theme", MenuTheme.Fjord,
                "Local colour palette for companion menus and dialogue.");
            GhostColor = Config.Bind("Interface", "Spirit colour", SpiritColor.NorthernBlue,
                "Local colour of fallen companions. PerCompanion gives each Viking a lasting colour from the six presets.");
            RevivalEffect = Config.Bind("Interface", "Revival aura", RevivalStyle.ByLocation,
                "Personal five-second revival effect. ByLocation uses Guardian at the stones and Hearth at an assigned bed.");
            // Binds its own colour entries between the other interface settings. Nothing in this
            // method reads them.
            RevivalColours.Bind(Config);
            BagLayout = Config.Bind("Interface", "Companion inventory layout", InventoryLayout.Classic,
                "Local layout of the companion's inventory below the player's bag.");
            PulseAlerts = Config.Bind("Interface", "Pulse overload icon", true,
                "Pulse the overhead quest, supply and overload markers together. Disable for steady markers at full brightness.");
            ShowDepositPreview = Config.Bind("Interface", "Show deposit preview", true,
                "Show the deposit preview above equipment in the Exchange inventory layout.");
            ShowOwnershipLegend = Config.Bind("Interface", "Show ownership legend", false,
                "Show the bound and entrusted item legend at the bottom of the companion inventory.");
            // Each instance binds its own marker style entries under the given label, one for low
            // ammunition and one for overload.
            ArrowStyle = new AlertStyleSettings(Config, "Low arrow marker");
            WeightStyle = new AlertStyleSettings(Config, "Overload marker");
            AlertToolbarPosition = Config.Bind("Interface", "Alert placement toolbar position",
                new Vector2(0.04f, 0.84f), "Local position of the marker placement controls as a fraction of the available screen.");
            // Defaults to off. The Sacrificial Stones stay available either way, as the
            // description notes.
            BedRespawn = Config.Bind("Companions", "Respawn at assigned bed", false,
                "Allow a bonded Viking to return for free at their assigned, surviving bed. Without a bed the Sacrificial Stones remain available.");
            BoatTravel = Config.Bind("Companions", "Board boats while following", true,
                "Followers take a free passenger seat or a safe spot on deck when their leader boards a ship.");
            FollowPortals = Config.Bind("Companions", "Follow through portals", true,
                "Allow following companions to travel through a portal with their leader.");
            FreePortalCargo = Config.Bind("Companions", "Allow all companion portal cargo", false,
                "Allow any item in a companion's pack to pass through portals. The player's own portal restrictions still apply.");
            // WindowScale is bound before SpeechScale and TradeScale because its current value
            // becomes their default. For example, a saved window scale of 1.2 makes a newly
            // created dialogue scale start at 1.2. Entries already in the file keep their saved
            // values.
            WindowScale = Config.Bind("Interface", "Window scale", 1f,
                new ConfigDescription("Relative size of all companion windows, text and controls.", new AcceptableValueRange<float>(0.65f, 1.65f)));
            SpeechScale = Config.Bind("Interface", "Dialogue scale", WindowScale.Value,
                new ConfigDescription("Shared scale of conversations and the fallen companions menu, including text and controls.", new AcceptableValueRange<float>(0.65f, 1.65f)));
            // Must precede TradeOpacity, whose default is the complement: a transparency of 40
            // gives a new opacity entry of 60.
            SpeechTransparency = BindSpeechTransparency(Config);
            TradeScale = Config.Bind("Interface", "Trade inventory scale", WindowScale.Value,
                new ConfigDescription("Scale of the companion's inventory panel.", new AcceptableValueRange<float>(0.65f, 1.65f)));
            TradeOpacity = Config.Bind("Interface", "Trade inventory opacity", 100f - SpeechTransparency.Value,
                new ConfigDescription("Opacity of inventory backgrounds in percent. Item icons and text remain legible.", new AcceptableValueRange<float>(0f, 100f)));
            // Both trade coordinates are fractions from 0 to 1 of the available space. The
            // defaults of 0.035 and 0.08 place the panel near a corner.
            TradeX = Config.Bind("Interface", "Trade inventory horizontal position", 0.035f,
                new ConfigDescription("Horizontal fraction of available space for the companion inventory.", new AcceptableValueRange<float>(0f, 1f)));
            TradeY = Config.Bind("Interface", "Trade inventory vertical position", 0.08f,
                new ConfigDescription("Vertical fraction of available space for the companion inventory.", new AcceptableValueRange<float>(0f, 1f)));
            // Unlike the trade panel entries, these menu and dialogue offsets are bound without an
            // AcceptableValueRange, so BepInEx applies no clamping to them.
            WindowX = Config.Bind("Interface", "Menu horizontal position", 0.5f,
                "Horizontal fraction of available screen space.");
            WindowY = Config.Bind("Interface", "Menu vertical position", 0.5f,
                "Vertical fraction of available screen space.");
            TalkX = Config.Bind("Interface", "Dialogue horizontal offset", 0f,
                "Horizontal offset from the speaker, as a fraction of the screen.");
            TalkY = Config.Bind("Interface", "Dialogue vertical offset", 0f,
                "Vertical offset from the speaker, as a fraction of the screen.");
            // Bounded from 6 to 100 metres. Within this distance the bonded player has exclusive
            // interaction.
            OwnerRange = Config.Bind("Companions", "Owner proximity", 30f,
                new ConfigDescription("Distance in metres within which the bonded player has exclusive interaction.", new AcceptableValueRange<float>(6f, 100f)));
            WildSpacing = Config.Bind("Companions", "Wild companion spacing", 60f,
                new ConfigDescription("Minimum distance in metres from an existing wild companion.", new AcceptableValueRange<float>(10f, 150f)));
            PlainsBorderRange = Config.Bind("Companions", "Plains border width", 48f,
                new ConfigDescription("Maximum distance in metres from a Plains dwelling to adjacent Meadows or Black Forest across dry land.", new AcceptableValueRange<float>(12f, 96f)));
            // F8 by default. The speech transparency description refers to F8 as well.
            SettingsKey = Config.Bind("Personal", "Settings key", KeyCode.F8,
                "Open the companion settings in a world.");
            GroupRecallKey = Config.Bind("Personal", "Follower recall key", KeyCode.None,
                "Double-tap to regroup your followers. None uses your current Valheim Use binding.");
            AdminMap = Config.Bind("Personal", "Admin map includes wild Vikings", false,
                "Personal F8 map overlay for the host and listed server admins. Amber diamonds mark living unrecruited Vikings.");
            MapPortraits = Config.Bind("Personal", "Show recruited Vikings on map", true,
                "Show living recruited Vikings on your map and minimap. Hover over a portrait to see their name.");
            // Registered after all binds, so the values loaded during Awake do not trigger it.
            // Only later changes raise the flag.
            Config.SettingChanged += (_, e) =>
            {
                var section = e.ChangedSetting.Definition.Section;
                // The ordinal prefix test covers every section named "Regional variants - …"
                // without listing them. Interface, Audio and Personal changes are local
                // preferences and leave WorldRules.ConfigChanged untouched.
                if (section == "Companions" || section == "Combat" || section == "Economy"
                    || section == "Inventory" || section.StartsWith("Regional variants - ", StringComparison.Ordinal))
                    WorldRules.ConfigChanged = true;
            };
            // With no argument, PatchAll applies the Harmony patch classes in this assembly, under
            // the same id as the plugin GUID.
            new Harmony("com.ellavex.sagacompanions").PatchAll();
            GooWardrobe.Bind();
            // Attaching Dialogue to the plugin's own GameObject ties its lifetime to the plugin.
            gameObject.AddComponent<Dialogue>();
        }
    }
}
