/*
 * Handles the orders and item exchanges a player can make with a companion character: recruiting,
 * guarding, following, healing with food, releasing, renaming, restyling, trading items and
 * choosing which ammunition it may fire. Execute dispatches each order by state. A spirit
 * companion gets its own branch, an unhired companion can only take recruit or quest orders, and a
 * hired companion takes guard, follow, heal and free orders. Persistent choices are kept in the
 * networked ZDO under string keys, while the fields hold runtime state for targets, timers and
 * poses. Most changes first require CanTalk, Mine, Prepare() and MayInteract to pass.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using HarmonyLib;

namespace Ellavex.SagaCompanions
{
public sealed partial class Companion
{
    /// <summary>
    /// Creature an archery attack was started against; OnAttackTrigger cancels the shot when the
    /// brain's current target no longer matches it.
    /// </summary>
    Character shotTarget;
    /// <summary>
    /// preparing is the weapon whose draw or reload animation is running, and StopPreparing clears
    /// it; ResetLoadedWeapon drops loadedCrossbow.
    /// </summary>
    ItemDrop.ItemData preparing, loadedCrossbow, sightWeapon;
    Character sightTarget;
    /// <summary>
    /// ToggleAmmo zeroes nextSightCheck so the next sight check is not delayed after an ammo choice
    /// changes.
    /// </summary>
    float reloadProgress, nextSightCheck;
    bool inSight;
    float captionUntil;
    float combatOpened;
    float rallyUntil, rallyReadyAt;
    int captionMask;
    bool triedRally;
    Character rallyTarget;
    Character noticedTarget;
    ItemDrop.ItemData rallyWeapon;
    BattlePose rallyPose;
    BattleSalute salute;

    internal const string KitKey = "zvc_boundKit_v1";
    internal const string MigratedEmptyDeath = "zvc_emptyKitDeath";
    bool pendingOutfit;

    internal const int AdviceInterval = 480;
    float quietSince, lastQuietCheck, nextAdviceCheck;
    BiomePassage passage;
    float nextBiomeSample;
    static float nextHeardAdvice;

    const string DanceCue = "zvc_playerDance51", DanceStart = "zvc_danceStart51", SongDanceEnd = "zvc_songDanceEnd51";
    const long DanceLength = 351_684_685;
    const float DanceRadius = 8f;
    long performedDance, ignoredDanceThrough;
    int performedPhrase;

    const string CampSongRpc = "ZVC_CampSong43", RestUntilKey = "zvc_campRestUntil";
    CraftingStation campBench;
    ZNetView campTarget;
    Vector3 campPoint;
    RestPose campIntent;
    Fireplace campFire;
    float scanCampAfter, campArrivalBy, nextCampChest, nextBenchSearch;
    Chair campChair;
    long campChant;
    bool campChairAtNight;
    ZDOID unreachableFurniture;
    float retryFurnitureAfter;

    const string LastChoice = "zsf_weapon";
    const string MeleeChoice = "zsf_melee";
    const string RangedChoice = "zsf_archery";
    const string ShieldChoice = "zsf_shield";
    Character equipmentTarget;
    /// <summary>
    /// Also zeroed by ToggleAmmo, forcing the equipment choice to be re-evaluated on the next
    /// check.
    /// </summary>
    float nextEquipmentCheck;

    Character bracedTarget;
    ItemDrop.ItemData extendedWeapon;
    float normalDecisionRange;

    const string NameKey = "zsf_name", TierKey = "zsf_birthTier", SeedKey = "zsf_seed", Pack = "zsf_pack_v1";
    internal const string OwnerKey = "zsf_owner", SpiritKey = "zsf_spirit", FollowKey = "zsf_follow", PostKey = "zsf_post";
    internal CompanionAI Brain;
    string lastPack;
    bool loaded, loading, priorOwner, mosquito;
    float nextTick, nextPackCheck, nextNameRequest;
    int packedCapacity, packedUtilities;
    bool excessCargo;
    const string BeforeUtilityProgression = "zvc_packBeforeUtility37";

    internal const string HandlerKey = "zsf_guestFollow";
    ZDOID guestCharacter;
    float guestLastSeen;

    const string PotionIcons = "zvc_activePotions", HealingFood = "zvc_healingFood", DrinkEnd = "zvc_resistEnd_";
    byte[] lastDrinkBytes;

    float braceUntil, nextRoll, rollUntil;
    long handledSwing;
    bool rollProtection;
    internal const string DeathEvent = "zsf_falling", DeathPoint = "zsf_fallPos";

    ZNetView furniture;
    const string PoseKey = "zvc_pose", Link = "zvc_anchor", Local = "zvc_seatPos";
    const string Rotation = "zvc_seatRot", Animation = "zvc_seatAnim", Night = "zvc_night", Woke = "zvc_morning", Pillow = "zvc_pillow";
    ZDOID requestedSeat;
    RestPose wanted;
    float retrySeat, lastOnBoard, nightStarted, missingSince;
    float nextAnchorSearch;
    bool held, savedGravity, savedKinematic;
    ZNetView ignoredFurniture;
    float nextPositionSync, queryAfter;
    string noBedFor;
    Vector2s physicsSector;
    bool hasPhysicsSector, terrainReady, terrainHold, bodyWasKinematic;
    float nextFloorCheck;
    Vector3 suspendedVelocity, suspendedSpin;
    Vector3? socialDestination;
    float approachUntil, ignoreChairsUntil, startledUntil;

    const string FoodHealth = "zvc_foodHP", FoodStamina = "zvc_foodSta", FoodEitr = "zvc_foodEitr";
    float mealClock, regenClock, mealSaveClock, previousBaseHealth, activeMealRegen;
    bool mealsLoaded;

    const string SupplyOriginKnown = "zvc_supplyOrigin_v1", WildPackBackup = "zvc_wildPackBeforeBinding", SupplyCredit = "zvc_recruitSupplies";

    const string StaminaKey = "zsf_stamina", EitrKey = "zsf_eitr", MagicKey = "zsf_hasMagic";
    float stamina, eitr, staminaDelay, eitrDelay, publishIn;
    bool resourcesLoaded;
    const string EncumberedKey = "zvc_encumbered";
    internal const string CarryCalledKey = "zvc_heavyPackCalled";
    Player sampledLeader;
    Vector3 nearestLeaderPosition;
    const float BaseStaminaRegen = 8f;

    float nextAdviceExchange;
    int teachingRound;
    int opponentSpecies;
    internal float NextFlankCheck;

    const string FormationKey = "zvc_formationRole";
    internal const string PickupModeKey = "zvc_resourcePickupMode";
    static int itemMask;

    const string PunchRpc = "ZVC_PatronPunch42", RecoilRpc = "ZVC_PatronRecoil42";
    HitData acceptedPunch;
    Player kickTarget;
    float kickImpact, kickEnds, nextPatronKick;
    bool kickLanded;
    float recentHurtUntil;

    internal const string OfferKey = "zvc_offer43";
    internal const string ClaimKey = "zvc_questPlayer43";
    internal const string ContractKey = "zvc_contract43";
    internal const string TargetKey = "zvc_guardian43";
    internal const string SiteKey = "zvc_questSite43";
    internal const string EscrowKey = "zvc_lostWeapons43";
    internal const string CountKey = "zvc_questQty43";
    internal const string LeaseKey = "zvc_questUntil43";
    const string Hunt = "hunt", Looking = "search", Coins = "coins";
    float askGuardianAfter;
    int exposure;
    float exposureUntil;

    internal const string HauntKey = "zvc_hauntsGrave50", GraveIdKey = "zvc_lastGrave50", GraveGoneKey = "zvc_graveGone50";
    internal const string ShrineOfferUntil = "zvc_shrineOffer50", OfferPayer = "zvc_offeringPlayer50", OfferMoved = "zvc_offeringMoved50";
    const string MemoryKey = "zvc_lastMemory50", EnemyKey = "zvc_lastEnemy50", MurmurKey = "zvc_murmur50", LastVoice = "zvc_spokeAsSpirit50";

    SpectralOutfit spectralLook;
    bool spiritHasGoal;
    float nextSpiritStep, nextSpiritVoice;
    Vector3 spiritGoal;
    static float nextAudibleSpirit;
    long seenRevival;
    GameObject revivalAura;
    Light hearthGlow;
    RevivalRibbons revivalRibbons;

    bool pendingGuardianPose;
    float gestureEnds;
    float nextIdleGesture;
    float settledSince;
    bool handsOnBack;
    string gestureAfterStowing;
    float handsReadyAt;
    int[] idleOrder;
    int idleRemaining;

    const string NoticePrefix = "zvc_supplyNotice_";
    static float nextLocalSupplyVoice;
    string ammoNoticeKey, foodNoticeKey;

    long chantStart, chantEnd;

    ItemDrop.ItemData lamp, previousRight, previousLeft;
    Character torchOpponent;
    bool equippingTorch;

    CompanionVoice speaker;
    static float nextLocalGreeting;
    float nextSocial, nextHeart;

    Line? lastThreat;
    Character criedAt;

    bool announcedApproach;
    long lastToastRound;

    /// <summary>
    /// Returns the text to show the player, in French and English variants; an empty string means
    /// the order was handled with nothing to report, or was not recognised.
    /// </summary>
    internal string Execute(Player player, Order order, ItemDrop.ItemData food = null)
    {
        if (!CanTalk(player) || !Mine || !Prepare() || !WorldRules.Ready)
            return Plugin.Text("Interaction indisponible.", "Interaction unavailable.");
        long playerId = player.GetPlayerID();
        // A spirit only answers its patron's haunt and return orders or a recall. A recall by the
        // patron revives the spirit, while a recall by anyone else makes a shrine offer.
        if (Spirit)
        {
            if (playerId == 0L || AwaitingBed) return Plugin.Text("Interaction indisponible.", "Interaction unavailable.");
            if (order == Order.HauntGrave || order == Order.ReturnToStones)
            {
                if (Patron != playerId) return Plugin.Text("Interaction indisponible.", "Interaction unavailable.");
                SpiritShrine.ChangeHaunt(player, this, order == Order.HauntGrave);
                return "";
            }
            if (order != Order.Recall) return Plugin.Text("Interaction indisponible.", "Interaction unavailable.");
            return Patron == playerId ? ReviveFor(player, false) : SpiritShrine.OfferHere(this, player);
        }
        // Player id 0 is treated as unusable here, like a refused MayInteract.
        if (playerId == 0L || !MayInteract(player)) return Plugin.Text("Ce compagnon a déjà un allié.", "This companion already has an ally.");
        if (Patron == 0L)
        {
            // Precedence makes this reject either an order outside the four recruit and quest
            // orders or any player this companion is hostile to.
            if (order != Order.Recruit && order != Order.AcceptQuest && order != Order.ChangeQuest &&
                order != Order.AlternativeDelivery || HostileTo(player))
                return Plugin.Text("Recrutement indisponible.", "Recruitment unavailable.");
            if (!Recruitment.CanHire(Origin)) return Recruitment.LockedText(Origin);
            // If EnsureCommission leaves a commission in place, PerformCommission must return null
            // to proceed to bonding. Otherwise only a plain Recruit that is not waiting or
            // reserved for another player can hire, and it must pay HirePrice.
            EnsureCommission();
            if (HasCommission)
            {
                var questFailure = PerformCommission(player, order);
                if (questFailure != null) return questFailure;
            }
            else
            {
                if (order != Order.Recruit || QuestWaiting) return QuestWaitText();
                if (QuestReservedForAnother(player)) return QuestBusyText();
                if (!Pay(player, HirePrice)) return TooPoor();
                FinishCommission();
            }
            // Both hiring paths end here, so the bond, the hire line and the join message happen
            // only after payment or a completed commission.
            Bond(player);
            Speak(Line.Hire, true);
            return Plugin.Text(string.Format("{0} te rejoint.", GetHoverName()), string.Format("{0} joins you.", GetHoverName()));
        }
        switch (order)
        {
            case Order.Guard:
            case Order.Follow:
                bool follow = order == Order.Follow;
                SetOrder(player, follow);
                Speak(follow ? Line.Follow : Line.Guard, true);
                return follow ? Plugin.Text("Je te suis.", "I will follow.") : Plugin.Text("Je veille ici.", "I will guard this place.");
            case Order.Heal:
                // The .01 margin treats health within a hundredth of the maximum as full, so
                // rounding cannot allow a wasted meal.
                if (GetHealth() >= GetMaxHealth() - .01f) return Plugin.Text("Déjà en pleine santé.", "Already at full health.");
                if (HeartsActive) return Plugin.Text("Le soin est encore actif.", "Healing is still active.");
                if (food == null || !player.GetInventory().ContainsItem(food) || !Gear.Food(food))
                    return Plugin.Text("Choisis une nourriture.", "Choose some food.");
                if (!player.GetInventory().RemoveItem(food, 1)) return Plugin.Text("Nourriture indisponible.", "Food unavailable.");
                // Heals by the food's value plus three times its regen, with a floor of 15. For
                // example, food 30 with regen 2 gives 36, while food 5 with regen 1 gives 8, which
                // is raised to 15.
                Heal(Mathf.Max(15f, food.m_shared.m_food + food.m_shared.m_foodRegen * 3f));
                // Records the stable hash of the eaten food's prefab, or 0 when it has no drop
                // prefab.
                Data.Set(HealingFood, food.m_dropPrefab ? food.m_dropPrefab.name.GetStableHashCode() : 0);
                // Stores an expiry 15 seconds ahead in network time, which HeartsActive compares
                // against the current ticks to block another meal.
                Data.Set("zsf_hearts", (ZNet.instance.GetTime().AddSeconds(15d)).Ticks);
                Speak(Line.Thanks, true);
                return Plugin.Text(string.Format("{0} vous remercie !", GetHoverName()), string.Format("{0} thanks you!", GetHoverName()));
            case Order.Free:
            case Order.FreeKeep:
                if (Patron != playerId) return Plugin.Text("Seul son propriétaire peut lui rendre la liberté.",
                                                            "Only the owner can release this companion.");
                if (InAttack()) return Plugin.Text("Attends la fin de l'attaque.", "Wait for the attack to finish.");
                // Only Free hands items back. If anything cannot be returned, the companion stays
                // bound with its base equipment restored and the player is asked to empty it.
                // FreeKeep skips the return and keeps the weapon choices.
                if (order == Order.Free && !ReturnBelongings(player))
                {
                    RestoreBaseEquipment();
                    return Plugin.Text("Récupère les objets restants dans son inventaire.",
                                       "Collect the remaining items from the inventory.");
                }
                if (order == Order.Free) ClearWeaponChoices();
                RestoreBaseEquipment();
                SetOrder(player, false);
                // Releases beds, meals, supply credit, patrol point and pickup mode before
                // clearing OwnerKey and untaming, then saves the pack so the released state
                // persists.
                CompanionBeds.ReleaseFor(player, SoulId);
                ClearMeals();
                Data.Set(SupplyCredit, "");
                Brain.ResetPatrolPoint();
                Data.Set(PickupModeKey, 0);
                Data.Set(OwnerKey, 0L);
                PublishGooOutfit();
                SetTamed(false); SavePack();
                Speak(Line.Free, true);
                return Plugin.Text(string.Format("{0} reprend sa route.", GetHoverName()), string.Format("{0} sets off on their own.", GetHoverName()));
            default: return "";
        }
    }

    /// <summary>
    /// Records the new patron and clears the provoker. The starting outfit is applied only on the
    /// very first hire, only if the kit was never returned and the bound kit holds items.
    /// </summary>
    internal void Bond(Player player)
    {
        // Captured before anything is written, so provisions and the settlement hire count happen
        // only when there was no patron.
        bool firstBond = Patron == 0L;
        Data.Set(OwnerKey, player.GetPlayerID());
        Data.Set("zsf_lastPatron", player.GetPlayerID());
        Data.Set("zsf_provoker", 0L);
        if (!Data.GetBool("zsf_hiredOnce", false) &&
            !Data.GetBool("zvc_returnedKit43", false) && BoundKit.NrOfItems() > 0) OutfitAtHire(player);
        Data.Set("zsf_hiredOnce", true);
        // Uses the kit saved for this companion, or falls back to the legacy kit for its origin
        // when none is saved.
        if (firstBond) IssueProvisions(RegionalKit.Saved(this) ?? RegionalKit.Legacy(Origin));
        Brain.MakeTame();
        Brain.RestoreDisposition(this);
        SetOrder(player, true);
        PublishGooOutfit();
        SavePack();
        if (firstBond) SettlementPopulation.Hired(Data);
    }

    /// <summary>
    /// A zero price always passes, even without a coin prefab. A negative price or a missing coin
    /// prefab fails. Otherwise coins are counted by their shared item name.
    /// </summary>
    internal static bool CanPay(Player p, int amount)
    {
        if (amount == 0) return true;
        var coins = ObjectDB.instance.GetItemPrefab("Coins");
        if (!coins || amount < 0) return false;
        return p.GetInventory().CountItems(coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) >= amount;
    }

    /// <summary>
    /// Removes coins only for a positive amount, after CanPay has confirmed the player holds
    /// enough.
    /// </summary>
    static bool Pay(Player p, int amount)
    {
        if (!CanPay(p, amount)) return false;
        if (amount > 0) p.GetInventory().RemoveItem(
            ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name, amount, -1, false);
        return true;
    }
    static string TooPoor() { return Plugin.Text("Tu n'as pas assez de piastres.", "You need more coins."); }

    /// <summary>
    /// False when the ZDO or network instance is missing; otherwise true until the tick stored by
    /// the heal order has passed.
    /// </summary>
    internal bool HeartsActive
    { get { return Data != null && ZNet.instance && Data.GetLong("zsf_hearts", 0L) > ZNet.instance.GetTime().Ticks; } }

    /// <summary>
    /// Room is the empty slots times the stack size, plus the free space on existing stacks with
    /// the same name, quality and world level. Example: a 8 by 4 grid with 30 items and stack size
    /// 50 gives 100, and a matching stack of 20 adds 30, for 130. Items with stack size 1 can only
    /// use empty slots.
    /// </summary>
    static bool CanFit(Inventory inv, ItemDrop.ItemData item, int amount)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = (inv.GetWidth() * inv.GetHeight() - inv.NrOfItems()) * max;
        if (max > 1)
            room += inv.GetAllItems().Where(i => i.m_shared.m_name == item.m_shared.m_name &&
                                                    i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel)
                .Sum(i => Math.Max(0, max - i.m_stack));
        return room >= amount;
    }

    bool ReturnBelongings(Player player)
    {
        var inventory = player.GetInventory();
        // Quest items sort first, so a quest item that cannot fit aborts before any ordinary item
        // has moved. The array copy lets the loop change the inventory safely while iterating.
        foreach (var item in m_inventory.GetAllItems().OrderByDescending(i => i.m_shared.m_questItem).ToArray())
        {
            // Bound items stay with the companion and never block the return.
            if (Gear.Bound(item)) continue;
            bool fits = CanFit(inventory, item, item.m_stack);
            if (!fits && item.m_shared.m_questItem) return false;
            UnequipItem(item, false);
            RestoreWeaponSettings(item);
            if (fits) inventory.MoveItemToThis(m_inventory, item);
            else DropItem(m_inventory, item, item.m_stack);
            // If the item is still here after the move, its weapon settings are prepared again and
            // the return stops unfinished.
            if (m_inventory.ContainsItem(item)) { PrepareWeapon(item); return false; }
        }
        return true;
    }

    internal string Transfer(Player p, ItemDrop.ItemData item, bool give) { return Transfer(p, item, give, item != null ? item.m_stack : 0); }
    internal string Transfer(Player p, ItemDrop.ItemData item, bool give, int amount) { return Transfer(p, item, give, amount, -1); }
    /// <summary>
    /// give moves from the player to the companion, otherwise the reverse. preferredSlot of -1
    /// means any slot. The check order keeps personal companion equipment from ever changing hands.
    /// </summary>
    internal string Transfer(Player p, ItemDrop.ItemData item, bool give, int amount, int preferredSlot)
    {
        if (!p || !CanTalk(p) || Spirit || Patron == 0L || !Mine || !Prepare() || !MayInteract(p))
            return Plugin.Text("Échange indisponible.", "Cannot trade right now.");
        var source = give ? p.GetInventory() : m_inventory;
        var target = give ? m_inventory : p.GetInventory();
        if (item == null || !source.ContainsItem(item) || IsPersonalItem(item))
            return Plugin.Text("Équipement personnel du compagnon.", "This equipment belongs to the companion.");
        if (amount < 1 || amount > item.m_stack) return Plugin.Text("Échange indisponible.", "Cannot trade right now.");
        // Capacity is checked up front only when taking; giving checks capacity inside each
        // placement path.
        if (!give && !CanFit(target, item, amount)) return Plugin.Text("Inventaire plein.", "Inventory full.");
        ItemDrop.ItemData placed = item;
        if (give)
        {
            if (preferredSlot >= 0 && !CompanionSlots.Accepts(preferredSlot, item))
                return Plugin.Text("Cet objet ne va pas dans cet emplacement.", "This item does not fit this slot.");
            if (Gear.ReadyFood(item))
            {
                if (!DepositFood(source, item, amount, preferredSlot, out placed))
                    return Plugin.Text("Inventaire plein.", "Inventory full.");
            }
            else if (item.m_shared.m_maxStackSize == 1)
            {
                // Items that cannot stack need a free slot accepted by CompanionSlots. The item
                // leaves the player first and is put back if the companion's AddItem then fails.
                var seat = CompanionSlots.FreeSlots(m_inventory, item, preferredSlot)
                    .Cast<Vector2i?>().FirstOrDefault();
                if (seat == null) return Plugin.Text("Inventaire plein.", "Inventory full.");
                p.UnequipItem(item, false);
                if (!source.RemoveItem(item)) return Plugin.Text("Échange indisponible.", "Cannot trade right now.");
                if (!m_inventory.AddItem(item, seat.Value))
                {
                    source.AddItem(item);
                    return Plugin.Text("Inventaire plein.", "Inventory full.");
                }
            }
            else
            {
                if (!PlaceStack(source, item, amount, out placed, preferredSlot))
                    return Plugin.Text("Inventaire plein.", "Inventory full.");
            }
        }
        else if (amount == item.m_stack)
        {
            UnequipItem(item, false);
            RestoreWeaponSettings(item);
            target.MoveItemToThis(source, item);
            if (source.ContainsItem(item))
            {
                PrepareWeapon(item);
                return Plugin.Text("Échange indisponible.", "Cannot trade right now.");
            }
        }
        else
        {
            // Taking part of a stack adds an unequipped clone carrying the requested amount. On
            // failure, the code treats the clone's remaining stack as what was left unadded and
            // removes only the difference. For example, amount 10 with 4 left over removes 6.
            placed = item.Clone();
            placed.m_stack = amount;
            placed.m_equipped = false;
            RestoreWeaponSettings(placed);
            bool added = target.AddItem(placed);
            int remaining = added ? amount : amount - placed.m_stack;
            if (remaining > 0) source.RemoveItem(item, remaining);
            if (!added) return Plugin.Text("Inventaire plein.", "Inventory full.");
        }
        // A wearable item that was given is chosen for wear only if it actually landed in the
        // companion inventory.
        if (give && Gear.Wearable(placed) && m_inventory.ContainsItem(placed)) ChooseItem(placed);
        RestoreBaseEquipment();
        RefreshAccessories();
        SavePack();
        return "";
    }

    /// <summary>
    /// Uses the custom name when it is non-empty, otherwise the generated name, and finally
    /// "Viking" when the ZDO or both keys are missing.
    /// </summary>
    internal static string StoredName(ZDO data) { return data?.GetString("zsf_called", "") is { Length: > 0 } custom ? custom : data?.GetString(NameKey, "Viking") ?? "Viking"; }
    internal string SavedName { get { return StoredName(Data); } }
    /// <summary>
    /// Before styling, the body model comes from the low bit of the seed, so it is 0 or 1.
    /// </summary>
    internal static int BodyModel(ZDO data) { return data.GetBool("zsf_styled", false) ? data.GetInt("zsf_body", 0) : (data.GetInt(SeedKey, 0)) & 1; }
    internal string DisplayName
    {
        get
        {
            string custom = Data?.GetString("zsf_called", "");
            // Only a custom name passes through the user-generated-content filter, keyed by the
            // player who set it.
            return string.IsNullOrEmpty(custom) ? Data?.GetString(NameKey, Plugin.Text("Viking", "Viking")) ?? Plugin.Text("Viking", "Viking") :
                CensorShittyWords.FilterUGC(custom, UGCType.CharacterName, Data.GetLong("zsf_namedBy", 0L));
        }
    }
    internal bool MayPersonalize(Player player) { return player && Patron != 0L && MayInteract(player) && !Spirit && HoldDialogue(player); }
    /// <summary>
    /// With restore set, validation is skipped and an empty name is stored, so the stored and
    /// displayed names fall back to the generated one.
    /// </summary>
    internal bool Rename(Player player, string input, bool restore = false)
    {
        if (!MayPersonalize(player)) return false;
        string accepted = "";
        if (!restore && !CompanionRules.TryName(input, out accepted)) return false;
        Data.Set("zsf_namedBy", player.GetPlayerID()); Data.Set("zsf_called", accepted); return true;
    }
    internal Appearance CurrentAppearance()
    {
        return Data.GetBool("zsf_styled", false) ? new Appearance {
            Model = BodyModel(Data), Hair = Data.GetString("zsf_hair", ""), Beard = Data.GetString("zsf_beard", ""),
            Skin = Data.GetVec3("zsf_skin", Vector3.one), Tint = Data.GetVec3("zsf_tint", Vector3.one) } :
            Appearance.FromSeed(Data.GetInt(SeedKey, 0));
    }
    void ApplyAppearance()
    {
        Appearance look = CurrentAppearance();
        m_visEquipment.SetModel(look.Model);
        m_hairItem = look.Hair;
        m_beardItem = look.Beard;
        // An empty hair or beard name maps to 0 instead of hashing an empty string.
        m_visEquipment.SetHairItem(string.IsNullOrEmpty(look.Hair) ? 0 : look.Hair.GetStableHashCode());
        m_visEquipment.SetBeardItem(string.IsNullOrEmpty(look.Beard) ? 0 : look.Beard.GetStableHashCode());
        m_visEquipment.SetSkinColor(look.Skin);
        m_visEquipment.SetHairColor(look.Tint);
    }
    internal bool Restyle(Player player, Barber station, Appearance look)
    {
        // Rejects a model index outside the visual equipment's models, invalid skin or hair
        // colour, or disallowed hair and beard before anything is written.
        if (!BarberShop.Eligible(station, player, this) || !MayPersonalize(player) || look.Model < 0 ||
            look.Model >= m_visEquipment.m_models.Length || !Appearance.ValidColor(look.Skin) ||
            !Appearance.ValidColor(look.Tint) || !BarberShop.Allows(look.Hair, look.Beard)) return false;
        Data.Set("zsf_body", look.Model); Data.Set("zsf_hair", look.Hair); Data.Set("zsf_beard", look.Beard);
        // zsf_styled makes CurrentAppearance and BodyModel read these keys instead of deriving the
        // look from the seed.
        Data.Set("zsf_skin", look.Skin); Data.Set("zsf_tint", look.Tint); Data.Set("zsf_styled", true); ApplyAppearance();
        return true;
    }
    internal static bool OrdinaryAmmo(string name) { return name == "ArrowWood" || name == "ArrowFlint" || name == "BoltBone"; }
    /// <summary>
    /// Without conservation all ammo ranks 0. With it, reserved ammo ranks 1 against elite foes and
    /// -1 otherwise, which AllowedAmmo skips, and common ammo stays 0.
    /// </summary>
    internal static int AmmoPriority(bool conserve, bool reserved, bool elite)
    { return conserve ? (reserved ? elite ? 1 : -1 : 0) : 0; }
    /// <summary>
    /// By default, bound ammo and the three ordinary types count as common and everything else as
    /// reserved, until ToggleAmmo writes the per-prefab flag.
    /// </summary>
    internal bool Reserved(ItemDrop.ItemData ammo) { return !Data.GetBool("zsf_common_" + ammo.m_dropPrefab.name, Gear.Bound(ammo) || OrdinaryAmmo(ammo.m_dropPrefab.name)); }
    internal void ToggleAmmo(Player p, ItemDrop.ItemData ammo)
    {
        if (!MayPersonalize(p) || !m_inventory.ContainsItem(ammo) || ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return;
        // Writes the current reserved state into the common flag, which flips it: reserved ammo
        // becomes common and common ammo becomes reserved.
        Data.Set("zsf_common_" + ammo.m_dropPrefab.name, Reserved(ammo));
        nextEquipmentCheck = nextSightCheck = 0f;
    }

    /// <summary>
    /// Picks ammo of the weapon's ammo type by priority first, then by expected damage. Example:
    /// against a level 2 foe with conservation on, reserved ammo at priority 1 beats common ammo at
    /// 0 whatever its damage. Returns null when nothing qualifies.
    /// </summary>
    internal ItemDrop.ItemData AllowedAmmo(ItemDrop.ItemData weapon, Character enemy)
    {
        ItemDrop.ItemData chosen = null;
        int chosenPriority = -1;
        // Elite means a boss or any creature above level 1.
        bool elite = enemy != null && (enemy.IsBoss() || enemy.GetLevel() > 1);
        bool conserveAmmo = Patron != 0L && Data.GetBool("zsf_saveAmmo", true);
        // Damage is weighed against the foe's modifiers only when the foe is in the field guide;
        // otherwise raw total damage is compared.
        bool knownEnemy = Patron != 0L && FieldGuide.Known(enemy);
        var profile = knownEnemy ? enemy.GetDamageModifiers() : default(HitData.DamageModifiers);
        float chosenDamage = -1f;
        foreach (var ammo in m_inventory.GetAllItems())
        {
            // Skips empty stacks, other ammo types, non-ammo items and items without a drop
            // prefab, which the reserved check needs.
            if (ammo.m_stack <= 0 || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType ||
                ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
                ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable ||
                !ammo.m_dropPrefab) continue;
            int priority = AmmoPriority(conserveAmmo, conserveAmmo && Reserved(ammo), elite);
            if (priority < 0 || priority < chosenPriority) continue;
            float expected = knownEnemy ? ExpectedDamage(weapon, ammo, profile) :
                ammo.GetDamage().GetTotalDamage();
            // Against a known foe, ammo expected to deal no damage is never chosen.
            if (knownEnemy && expected <= 0f) continue;
            if (chosen == null || priority > chosenPriority || expected > chosenDamage)
            {
                chosen = ammo;
                chosenPriority = priority;
                chosenDamage = expected;
            }
        }
        return chosen;
    }

    internal bool CanShootAt(Character enemy)
    {
        // Looks through the carried inventory first, then the bound kit, for any usable archery
        // weapon against this enemy.
        foreach (var item in m_inventory.GetAllItems())
            if (CombatTactics.Role(item) == WeaponRole.Archery && Usable(item, enemy)) return true;
        foreach (var item in BoundKit.GetAllItems())
            if (CombatTactics.Role(item) == WeaponRole.Archery && Usable(item, enemy)) return true;
        return false;
    }

    bool LoadPermittedAmmo(ItemDrop.ItemData weapon, Character target)
    {
        // Weapons without an ammo type need nothing loaded.
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        var ammo = AllowedAmmo(weapon, target);
        // Equips the chosen ammo only if it is not already the current ammo item.
        return ammo != null && (GetAmmoItem() == ammo || EquipItem(ammo, false));
    }

    internal void CancelCombat()
    {
        if (preparing != null) StopPreparing();
        if (m_currentAttack != null && !m_currentAttack.IsDone()) m_currentAttack.Stop();
        m_currentAttack = null; shotTarget = null;
    }
    internal bool Committed { get { return InAttack() || m_currentAttack != null && !m_currentAttack.IsDone(); } }

    public override void OnAttackTrigger()
    {
        // Spirits, companions about to die and those in conversation never deliver attack hits. A
        // landed patron kick also consumes the trigger.
        if (Spirit || PendingDeath || Dialogue.ConversationPartner(this) != null) return;
        if (PatronKickContact()) return;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        // A shot is dropped if the target changed, died, became disallowed, unseen or blocked.
        // LoadPermittedAmmo comes last in the chain, so ammo is only equipped once every other
        // check has passed.
        if (Mine && CombatTactics.Role(weapon) == WeaponRole.Archery && m_currentAttack != null &&
            (shotTarget == null || shotTarget != Brain.GetTargetCreature() || shotTarget.IsDead() ||
             !Brain.AllowsTarget(shotTarget) || !Brain.CanSeeTarget(shotTarget) ||
             Brain.BlockedShot(shotTarget) || !LoadPermittedAmmo(weapon, shotTarget))) { CancelCombat(); return; }
        base.OnAttackTrigger();
        // Supply alerts are refreshed after the shot has spent ammunition.
        if (Mine && UsesAmmunition(weapon)) RefreshSupplyAlerts();
        if (Mine && CombatTactics.Role(weapon) == WeaponRole.Archery && Brain != null)
            Brain.EndFiringStep();
    }
    /// <summary>
    /// True only for a hired companion that has the retreat flag set or is at or below the flee
    /// health fraction.
    /// </summary>
    internal bool Withdrawing { get { return Patron != 0L && (Data.GetBool("zsf_retreat", false) || GetHealthPercentage() <= WorldRules.Flee); } }

    void StopPreparing()
    {
        Attack attack = preparing?.m_shared.m_attack;
        if (attack != null )
        {
            // Weapons needing a reload use the reload animation flag and others the draw flag, so
            // only the flag that was set is cleared.
            string animation = attack.m_requiresReload ? attack.m_reloadAnimation : attack.m_drawAnimationState;
            if (!string.IsNullOrEmpty(animation)) m_zanim.SetBool(animation, false);
        }
        preparing = null; m_attackDrawTime = reloadProgress = 0f;
    }

    public override void ResetLoadedWeapon()
    {
        StopPreparing(); loadedCrossbow = null;
        // Writes the shared loaded flag only when it is currently true, avoiding a redundant ZDO
        // write.
        if (Mine && Data != null && Data.GetBool(ZDOVars.s_weaponLoaded, false)) Data.Set(ZDOVars.s_weaponLoaded, false);
    }
}
}
