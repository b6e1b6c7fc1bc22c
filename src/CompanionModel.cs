/*
 * Defines the shared vocabulary of the companion system as plain enums: orders, configuration
 * fields, weapon and formation roles, combat reactions, kinds of spoken line, escort threat
 * levels, rest and battle poses, missile and volley handling, menu themes, languages, revival
 * effects and colours, pickup and inventory layouts, and spirit colours. It also defines one
 * constant prefix for keys in the player's custom data. None of these types holds logic, so their
 * meaning comes entirely from the code that uses them.
 */
namespace Ellavex.SagaCompanions;
/// <summary>
/// Members take the values 0 through 12 in declaration order. Appending a member keeps the earlier
/// values, but inserting or reordering shifts every later one.
/// </summary>
internal enum Order
{
    Recruit, Free, Guard, Follow,
    Inventory, Heal, Recall, FreeKeep,
    AcceptQuest, ChangeQuest, AlternativeDelivery,
    HauntGrave, ReturnToStones
}

/// <summary>
/// Volume is 0 and each later member is one higher. Any integer copy of these values changes if
/// members are inserted or reordered.
/// </summary>
internal enum Field
{
    Volume, Personal, Hire, Recall, Guard, Limit,
    Chance, Flee, Recover, Melee, Ranged, Owner,
    Spacing, Border, NorthFrequency, GroundAim, FlyingAim,
    Greeting, ChantRadius, ToastDelay,
    IdleGesture, WarChance,
    PackColumns, PackRows, Beds, Boarding,
    AllowPickup, AllowPersonalFollow, RecruitRations, CampSupplies,
    QuestRecruit, QuestMeadows, QuestForest, QuestMountain,
    QuestPlains, QuestMist, QuestNorth,
    HireForest, HireMountain, HirePlains, HireMist, HireNorth,
    ClearedVillages, FollowPortals, FreePortalCargo,
    RecallMeadows, RecallForest, RecallMountain, RecallPlains, RecallMist, RecallNorth,
    SeatedRest, SongDance,
    RecentNameWeight, NameRecoveryDays, SettlementRadius, ResettlementMinutes
}

internal enum WeaponRole { Other, Melee, Archery }

internal enum FormationRole { Automatic, Melee, Ranged }

internal enum MeleeDefence { Guard, Roll, FallBack }

internal enum SwingReaction { Absorb, Block, Roll }

internal enum MissileResponse { None, Step, Cover }

internal enum Line
{
    Meet, Talk, Hire, Follow, Guard, Thanks,
    SelfThreat, AllyThreat, Free, Fallen, Recall, Retreat,
    PatrolAlert, MeetAgain, FirstTalk, SightEnemy, Engage,
    Skal, Rally, HeavyPack, LowAmmo, NoFood,
    LastWords, BossOath, Dawn, Dusk
}

/// <summary>
/// None is 0, so it is also the default value of an unset field of this type.
/// </summary>
internal enum EscortThreat
{
    None, Close, Self, Leader, Immediate
}

internal enum RestPose { None, Ship, Chair, Bed, SocialChair, Ground, CampChair, CampBed }

internal enum BattlePose { None, ShoulderRight, ShoulderLeft, LiftRight, LiftLeft }

internal enum MissileFamily { Direct, Arc, Blast }

internal enum VolleyTactic { Neutral, Cover, Spread }

internal enum MenuTheme { Fjord, BlackForest, Mists }

internal enum GameLanguage { English, French, Chinese, TraditionalChinese, Russian }

internal enum RevivalStyle
{
    ByLocation, Guardian, Runestone, Hearth, Off,
    Snowfall, Wisps, Aurora, ByOrigin
}

internal enum RevivalHue
{
    MeadowGreen, ThistleBlue, Frost, HarvestGold,
    EitrViolet, NorthernTeal, GuardianRed, EmberAmber
}

internal enum ArrowColor { Yellow, Orange, Red, Green, Blue, White }

internal enum RevivalColourMode { Fixed, ByBiome }

internal enum RevivalTexture { Spark, Halo, Trail, Flake, Veil }

internal enum GroundPickupMode { PlayerDefault, Enabled, Disabled }

internal enum InventoryLayout { Classic, Exchange, Compact }

internal enum SpiritColor
{
    NorthernBlue, Turquoise, AuroraGreen,
    Amethyst, Amber, Rose, PerCompanion
}

internal static class PatronData
{
    /// <summary>
    /// Prefix of the older per-patron ammo and food reminder keys in the player's custom data.
    /// </summary>
    internal const string Prefix = "zvc_patron_";
}
