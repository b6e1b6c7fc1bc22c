/*
 * Runs the companion's food, issued supplies, encumbrance and stamina/eitr upkeep, plus a small
 * store of learned defence topics. TickMeals burns meal timers, refills from the inventory through
 * NextRation, and ApplyMeals writes the resulting food bonuses into Data. Issued provisions go
 * IssueProvisions → Stock → FillOneStack → AddPersonalSupply → PlaceStack, where PlanStack is
 * checked before any item moves. Prefabs that could not be delivered are kept as a comma list
 * under SupplyCredit and retried by DeliverOutstandingProvisions. Stamina and eitr live in fields
 * while this instance owns the companion and LoadResources has run, and are published to Data for
 * other peers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.SagaCompanions;

public sealed partial class Companion : Humanoid, Interactable {
    /// <summary>
    /// Custom-data key that marks an item as issued to one companion; the stored value is that
    /// companion's SoulId.
    /// </summary>
    private const string ProvisionKey = "Ellavex.VikingCompanions.Provision";

    /// <summary>
    /// Work is batched to once per second of accumulated time: with dt 0.4 per frame, the third
    /// frame processes elapsed 1.2 and resets the clock.
    /// </summary>
    private void TickMeals(float dt) {
        if (!mealsLoaded) return;
        mealClock += dt; if (mealClock < 1f) return;
        float elapsed = mealClock; mealClock = 0;
        bool changed = false; int count = 0;
        // Expired meals are dropped and survivors are compacted to the front, so count is the
        // number of live entries.
        for (int i = 0; i < meals.Length; i++) {
            Meal meal = meals[i]; if (!meal.Food) continue;
            meal.Left -= elapsed * Game.m_foodRate;
            if (meal.Left > 0f) meals[count++] = meal;
            else changed = true;
        }
        // Clears the tail so entries past count never hold stale meals.
        for (int i = count; i < meals.Length; i++) meals[i] = default;

        // A hired companion eats as many meals as PlayerMeals gives for its patron; a wild one
        // uses WildAppetite.
        int target = Patron != 0 ? PlayerMeals.For(Patron) : WildAppetite(count);
        while (count < target) {
            // Breaks when no ration is found or removal fails, so the loop cannot spin without
            // progress.
            ItemDrop.ItemData next = NextRation(); if (next == null || !m_inventory.RemoveItem(next, 1)) break;
            meals[count++] = new() { Food = next.m_dropPrefab.GetComponent<ItemDrop>(), Left = next.m_shared.m_foodBurnTime };
            changed = true;
        }
        // Survivors can outnumber a lowered target, so only the first target meals give bonuses.
        ApplyMeals(Mathf.Min(target, count), out float tickRegen);

        regenClock += elapsed;
        // Regen heals once per 10 seconds and keeps the remainder, e.g. 10.7 becomes 0.7.
        if (regenClock >= 10f) {
            regenClock %= 10f;
            if (tickRegen > 0f && GetHealth() < GetMaxHealth()) {
                // Status effects scale a base rate of 1 before the summed food regen is applied.
                float rate = 1f; m_seman.ModifyHealthRegen(ref rate); Heal(tickRegen * rate, false);
            }
        }
        mealSaveClock += elapsed;
        // Meals are stored on any change, and at least every 10 seconds otherwise.
        if (changed || mealSaveClock >= 10f) { StoreMeals(); mealSaveClock = 0; }
    }

    /// <summary>
    /// Picks ready food not already being eaten, compared by shared name. Rank adds 2 for an issued
    /// ration and 1 for food outside the food slots, so food in the food slots that is not issued
    /// is eaten first (0), then other food that is not issued (1), then issued rations in the food
    /// slots (2), then issued rations elsewhere (3).
    /// </summary>
    private ItemDrop.ItemData NextRation() => (
        from item in m_inventory.GetAllItems()
        where Gear.ReadyFood(item)
        let notBeingEaten = !meals.Any(m => m.Food && m.Food.m_itemData.m_shared.m_name == item.m_shared.m_name)
        let slot = CompanionSlots.Index(m_inventory, item.m_gridPos)
        let rank = (IssuedMeal(item) ? 2 : 0) + (slot is >= CompanionSlots.FoodStart and < CompanionSlots.AmmoStart ? 0 : 1)
        where notBeingEaten && rank < 4
        orderby rank
        select item).FirstOrDefault();

    /// <summary>
    /// Each meal's bonus is scaled by (remaining/burn time)^0.30, so half the time left still gives
    /// about 0.81 of the bonus. Regen is not scaled. Max(1, …) avoids dividing by a zero burn time.
    /// </summary>
    private void ApplyMeals(int count, out float regen) {
        float health = 0, stamina = 0, eitr = 0; regen = 0;
        for (int i = 0; i < count; i++) {
            ItemDrop.ItemData.SharedData food = meals[i].Food.m_itemData.m_shared;
            float quality = Mathf.Pow(Mathf.Clamp01(meals[i].Left / Mathf.Max(1f, food.m_foodBurnTime)), 0.30f);
            health += food.m_food * quality;
            stamina += food.m_foodStamina * quality;
            eitr += food.m_foodEitr * quality;
            regen += food.m_foodRegen;
        }
        // Totals are rounded before storing. Current stamina and eitr are then clamped because a
        // lost meal can shrink the maximum below the current value.
        Data.Set("zvc_meals", count); activeMealRegen = regen;
        Data.Set(FoodHealth, Mathf.Round(health));
        Data.Set(FoodStamina, Mathf.Round(stamina));
        Data.Set(FoodEitr, Mathf.Round(eitr));
        this.stamina = Mathf.Min(this.stamina, GetMaxStamina());
        if (HasMagic) this.eitr = Mathf.Min(this.eitr, GetMaxEitr());
    }

    /// <summary>
    /// Runs once per companion, guarded by SupplyOriginKnown. Only a never-hired wild companion
    /// with a saved kit is changed. It backs up the original pack once, tags matching untagged food
    /// as provisions, and replaces matching arrows with one tagged stack of the kit's arrows. A
    /// throw leaves the flag unset.
    /// </summary>
    private void MigrateSupplies(string originalPack) {
        if (Data.GetBool(SupplyOriginKnown)) return;
        RegionalKit kit = RegionalKit.Saved(this);
        if (Patron == 0 && !Data.GetBool("zsf_hiredOnce") && kit != null) {
            if (Data.GetString(WildPackBackup).Length == 0) Data.Set(WildPackBackup, originalPack);
            // Only items with no custom data at all are considered, so already tagged items keep
            // their owner.
            ItemDrop.ItemData[] untagged = m_inventory.GetAllItems().Where(it => it.m_dropPrefab && it.m_customData.Count == 0).ToArray();
            foreach (ItemDrop.ItemData item in untagged)
                if (kit.Meals.Contains(item.m_dropPrefab.name) || kit.RawMushroom && item.m_dropPrefab.name == "MagicallyStuffedShroomUncooked")
                    item.m_customData[ProvisionKey] = SoulId;

            if (kit.Arrows != null) {
                // For the "north-bow" kit, ArrowBloodGold counts as the former arrow type; for any
                // other kit, the kit's own arrows do.
                string former = kit.Id == "north-bow" ? "ArrowBloodGold" : kit.Arrows;
                ItemDrop.ItemData[] arrows = untagged.Where(it => it.m_dropPrefab.name == former ||
                    it.m_dropPrefab.name == kit.Arrows || it.m_dropPrefab.name == "ArrowFlint" &&
                    (kit.Id == "mountain-bow" || kit.Id == "mist-polearm" || kit.Id == "north-bow")).ToArray();
                if (arrows.Length != 0) {
                    ItemDrop.ItemData supply = Gear.NewItem(kit.Arrows, 1)
                        ?? throw new InvalidOperationException("Missing regional ammunition " + kit.Arrows);
                    // The amount is the sum of former-type stacks, or else the largest matched
                    // stack. For example, 30+20 former gives 50, while lone flint stacks of 15 and
                    // 40 give 40. It is capped at one full stack below.
                    int total = arrows.Where(it => it.m_dropPrefab.name == former).Sum(it => it.m_stack);
                    if (total == 0) total = arrows.Max(it => it.m_stack);
                    // Old arrows are removed first so their slots are free for the replacement
                    // stack.
                    foreach (ItemDrop.ItemData old in arrows) m_inventory.RemoveItem(old);
                    if (!AddPersonalSupply(supply, Math.Min(total, supply.m_shared.m_maxStackSize)))
                        throw new InvalidOperationException("Could not restore the Viking's ammunition");
                }
            }
            WritePack();
        }
        Data.Set(SupplyOriginKnown, true);
    }

    /// <summary>
    /// For a hired companion, existing issued rations are trimmed first and the rations flag is set
    /// afterwards, so MigrateRecruitRations will not trim again.
    /// </summary>
    internal void IssueProvisions(RegionalKit kit) {
        if (Patron != 0) TrimRecruitRations();
        List<string> due = new(kit.Meals);
        if (RegionalAmmunition(kit) is { } arrow) due.Add(arrow);
        Stock(due);
        if (Patron != 0) Data.Set("zvc_rations40", true);
    }

    /// <summary>
    /// True only for ready food tagged with this companion's SoulId.
    /// </summary>
    private bool IssuedMeal(ItemDrop.ItemData item) => Gear.ReadyFood(item) && item.m_customData.TryGetValue(ProvisionKey, out string owner) && owner == SoulId;
    /// <summary>
    /// Each prefab gets a budget of min(RecruitRations, max stack), used up across its stacks in
    /// inventory order. With a budget of 10 and stacks of 6 and 8, the first is kept and the second
    /// drops 4.
    /// </summary>
    private void TrimRecruitRations() {
        Dictionary<string, int> remaining = new();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(IssuedMeal).ToArray()) {
            string prefab = item.m_dropPrefab.name;
            if (!remaining.TryGetValue(prefab, out int need)) need = Math.Min(WorldRules.RecruitRations, item.m_shared.m_maxStackSize);
            int keep = Math.Min(need, item.m_stack);
            if (keep < item.m_stack) m_inventory.RemoveItem(item, item.m_stack - keep);
            remaining[prefab] = need - keep;
        }
    }
    /// <summary>
    /// One-time trim for hired companions, done only if some prefab's issued total exceeds
    /// RecruitRations; the saved pack is backed up once before trimming.
    /// </summary>
    private void MigrateRecruitRations(string saved) {
        if (Patron == 0 || Data.GetBool("zvc_rations40")) return;
        if (m_inventory.GetAllItems().Where(IssuedMeal).GroupBy(i => i.m_dropPrefab.name)
            .Any(g => g.Sum(i => i.m_stack) > WorldRules.RecruitRations)) {
            if (Data.GetString("zvc_beforeRations40").Length == 0) Data.Set("zvc_beforeRations40", saved);
            TrimRecruitRations();
            WritePack();
        }
        Data.Set("zvc_rations40", true);
    }
    /// <summary>
    /// Uses the kit's arrows if set. Otherwise it finds an archery weapon (current, then bound kit,
    /// then inventory) and picks ammunition by Origin biome, bolts for the crossbow skill. It
    /// returns null when there is no archery weapon.
    /// </summary>
    private string RegionalAmmunition(RegionalKit kit) {
        if (kit.Arrows != null) return kit.Arrows;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (CombatTactics.Role(weapon) != WeaponRole.Archery)
            weapon = BoundKit.GetAllItems().Concat(m_inventory.GetAllItems()).FirstOrDefault(i => CombatTactics.Role(i) == WeaponRole.Archery);
        if (weapon == null) return null;
        bool bolts = weapon.m_shared.m_skillType == Skills.SkillType.Crossbows;
        return Origin switch {
            Heightmap.Biome.BlackForest => bolts ? "BoltBone" : "ArrowFlint",
            Heightmap.Biome.Mountain => bolts ? "BoltBone" : "ArrowObsidian",
            Heightmap.Biome.Plains => bolts ? "BoltBone" : "ArrowNeedle",
            Heightmap.Biome.Mistlands => bolts ? "BoltCarapace" : "ArrowCarapace",
            Heightmap.Biome.DeepNorth => bolts ? "BoltCharred" : "ArrowCharred",
            _ => bolts ? "BoltWood" : "ArrowWood"
        };
    }
    /// <summary>
    /// Prefabs for which FillOneStack returns true are removed; the rest become the comma list
    /// under SupplyCredit, written only when it differs, and an empty list clears it.
    /// </summary>
    private void Stock(List<string> due) {
        due.RemoveAll(FillOneStack);
        string pending = string.Join(",", due);
        if (Data.GetString(SupplyCredit, "") != pending) Data.Set(SupplyCredit, pending);
    }
    /// <summary>
    /// Returns true when the prefab needs no retry: it is missing, its reserved food slots are
    /// taken, enough is already held, or placement succeeded. False keeps it pending.
    /// </summary>
    private bool FillOneStack(string prefab) {
        ItemDrop.ItemData supply = Gear.NewItem(prefab, 1);
        if (supply == null) { Plugin.Error("Missing regional provision " + prefab); return true; }
        // Counts only stacks of this prefab tagged for this companion.
        int have = m_inventory.GetAllItems().Where(item =>
            item.m_dropPrefab == supply.m_dropPrefab && item.m_customData.TryGetValue(ProvisionKey, out string owner)
            && owner == SoulId).Sum(item => item.m_stack);
        int limit = supply.m_shared.m_maxStackSize;
        // A hired companion's issued food is capped at RecruitRations and needs a reserved food
        // slot. If every reserved slot holds ready food that is not this issued prefab, the supply
        // is dropped rather than retried.
        if (Patron != 0 && Gear.ReadyFood(supply)) {
            limit = Math.Min(limit, WorldRules.RecruitRations);
            bool reservedSlotsTaken = true;
            for (int i = 0; i < CompanionSlots.Meals; i++) {
                Vector2i pos = CompanionSlots.Position(m_inventory, CompanionSlots.FoodStart + i);
                ItemDrop.ItemData occupant = m_inventory.GetItemAt(pos.x, pos.y);
                if (!Gear.ReadyFood(occupant) || (IssuedMeal(occupant) && occupant.m_dropPrefab == supply.m_dropPrefab))
                { reservedSlotsTaken = false; break; }
            }
            if (reservedSlotsTaken) return true;
        }
        // At least one item is always wanted; with limit 10 and 3 held, 7 are added.
        int missing = Math.Max(1, limit) - have;
        return missing <= 0 || AddPersonalSupply(supply, missing);
    }

    internal bool AddPersonalSupply(string prefab, int amount) {
        ItemDrop.ItemData item = Gear.NewItem(prefab, amount);
        return item != null && AddPersonalSupply(item, amount);
    }
    /// <summary>
    /// The tagged item is wrapped in a temporary inventory so MoveItemToThis has a source to move
    /// it from.
    /// </summary>
    private bool AddPersonalSupply(ItemDrop.ItemData item, int amount) {
        item.m_customData[ProvisionKey] = SoulId;
        item.m_stack = amount;
        Inventory source = new(true);
        source.GetAllItems().Add(item);
        return PlaceStack(source, item, amount);
    }
    private bool PlaceStack(Inventory source, ItemDrop.ItemData item, int amount)
        => PlaceStack(source, item, amount, out _);
    /// <summary>
    /// The whole amount is planned before anything moves. received is the item in the first planned
    /// cell. Reweigh runs only when there is no local player.
    /// </summary>
    private bool PlaceStack(Inventory source, ItemDrop.ItemData item, int amount,
        out ItemDrop.ItemData received, int preferred = -1) {
        received = null;
        List<(int X, int Y, int Amount)> slots = new();
        if (!PlanStack(item, amount, preferred, slots)) return false;

        // Every path asks the pure planner first, so an item cannot be removed
        // from its loadout source unless this inventory can keep every piece.
        foreach ((int X, int Y, int Amount) in slots) {
            if (!m_inventory.MoveItemToThis(source, item, Amount, X, Y)) return false;
            received ??= m_inventory.GetItemAt(X, Y);
        }
        if (!Player.m_localPlayerExists) Reweigh(m_inventory);
        return true;
    }
    /// <summary>
    /// Custom data must match exactly, so an issued ration and bought food of the same prefab never
    /// share a stack.
    /// </summary>
    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.IsSameType(b) && a.m_dropPrefab == b.m_dropPrefab && a.m_customData.Count == b.m_customData.Count
            && a.m_customData.All(p => b.m_customData.TryGetValue(p.Key, out string v) && v == p.Value);
    /// <summary>
    /// Chooses a food slot by rank: 0 is a matching stack with room, 1 is an issued ration of the
    /// same prefab, 2 is empty, 3 is another issued ration, and 4 is the preferred slot holding a
    /// different item, which is moved aside. With no slot, or more than one stack's worth, it falls
    /// back to PlaceStack.
    /// </summary>
    private bool DepositFood(Inventory source, ItemDrop.ItemData item, int amount, int preferred,
        out ItemDrop.ItemData received) {
        received = null;
        int target = -1, targetRank = int.MaxValue;
        for (int i = 0; i < CompanionSlots.Meals; i++) {
            int slot = CompanionSlots.FoodStart + i;
            if (preferred >= 0 && preferred != slot) continue;
            Vector2i cell = CompanionSlots.Position(m_inventory, slot);
            ItemDrop.ItemData occupant = m_inventory.GetItemAt(cell.x, cell.y);
            int rank = occupant == null ? 2
                : SameStack(occupant, item) && amount <= occupant.m_shared.m_maxStackSize - occupant.m_stack ? 0
                : IssuedMeal(occupant) ? occupant.m_dropPrefab == item.m_dropPrefab ? 1 : 3
                : preferred == slot && !SameStack(occupant, item) ? 4 : int.MaxValue;
            if (rank < targetRank) { target = slot; targetRank = rank; }
        }
        if (target < 0 || amount > item.m_shared.m_maxStackSize)
            return PlaceStack(source, item, amount, out received, preferred);

        Vector2i to = CompanionSlots.Position(m_inventory, target);
        ItemDrop.ItemData blocker = m_inventory.GetItemAt(to.x, to.y);
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        // Rank 4 moves the occupant to a free non-special slot first; ranks 1 and 3 take the
        // issued occupant out of the item list, and it stays out if the move succeeds.
        bool hadBlocker = targetRank == 4;
        bool pulledBlocker = targetRank is 1 or 3;
        if (hadBlocker) {
            Vector2i? free = CompanionSlots.FreeSlots(m_inventory, blocker, -1).Where(pos =>
                !CompanionSlots.Special(CompanionSlots.Index(m_inventory, pos))).Select(pos => new Vector2i?(pos)).FirstOrDefault();
            if (free == null) return false;
            blocker.m_gridPos = free.Value;
        }
        if (pulledBlocker) items.Remove(blocker);
        bool moved = false;
        try {
            moved = m_inventory.MoveItemToThis(source, item, amount, to.x, to.y);
            if (moved) received = m_inventory.GetItemAt(to.x, to.y);
            return moved;
        } finally {
            if (!moved && hadBlocker) blocker.m_gridPos = to;
            if (!moved && pulledBlocker) items.Add(blocker);
            Reweigh(m_inventory);
        }
    }
    /// <summary>
    /// Does not change the inventory. It tops up matching stacks in available cells, then fills
    /// free slots a full stack at a time. With amount 70, max 50 and an existing stack of 40, it
    /// plans 10, 50 and 10.
    /// </summary>
    private bool PlanStack(ItemDrop.ItemData item, int amount, int preferred = -1,
        List<(int X, int Y, int Amount)> slots = null) {
        int remaining = amount;
        foreach (ItemDrop.ItemData current in m_inventory.GetAllItems()) {
            if (!CompanionSlots.Available(m_inventory, current.m_gridPos) || !SameStack(item, current)) continue;
            int take = Math.Min(remaining, current.m_shared.m_maxStackSize - current.m_stack);
            if (take > 0) {
                slots?.Add((current.m_gridPos.x, current.m_gridPos.y, take));
                remaining -= take;
                if (remaining == 0) break;
            }
        }
        if (remaining > 0)
            foreach (Vector2i free in CompanionSlots.FreeSlots(m_inventory, item, preferred)) {
                int take = Math.Min(remaining, item.m_shared.m_maxStackSize);
                slots?.Add((free.x, free.y, take));
                remaining -= take;
                if (remaining == 0) break;
            }
        return remaining == 0;
    }
    /// <summary>
    /// Needs an empty slot. Pending ids are kept only if they are kit meals, with duplicates
    /// dropped. Any pending arrow or bolt is replaced by whatever RegionalAmmunition gives now.
    /// </summary>
    private void DeliverOutstandingProvisions() {
        string pending = Data.GetString(SupplyCredit, "");
        if (pending.Length == 0 || !m_inventory.HaveEmptySlot()) return;
        RegionalKit kit = RegionalKit.Saved(this) ?? RegionalKit.Legacy(Origin);
        string[] due = pending.Split(',');
        List<string> retry = due.Where(id => kit.Meals.Contains(id)).Distinct().ToList();
        if (due.Any(id => id.StartsWith("Arrow") || id.StartsWith("Bolt")) && RegionalAmmunition(kit) is { } arrow) retry.Add(arrow);
        Stock(retry);
    }

    internal CompanionMeters OverheadMeters { get; set; }

    internal bool ShowCarryMark => !Spirit && !PendingDeath && IsEncumbered();
    internal bool VisibleCarryMark => Plugin.OverloadAlerts.Value && ShowCarryMark;
    /// <summary>
    /// Speaks once while hired, following, not resting, encumbered and out of stamina. It keeps the
    /// leader's nearest sampled position and resamples on a new leader, beyond 32 m, or when the
    /// leader is closer. It speaks when the leader is at least 4 m away and 1 m farther than the
    /// sample; TickResources clears the flag.
    /// </summary>
    private void CheckCarryCall() {
        if (!Following || Patron == 0 || Pose != 0 || !IsEncumbered()
            || HaveStamina() || Data.GetBool(CarryCalledKey)) { sampledLeader = null; return; }
        Player leader = ActiveLeader();
        if (!leader) { sampledLeader = null; return; }
        Vector3 ownPosition = transform.position, leaderPosition = leader.transform.position;
        float levelDistance = Utils.DistanceXZ(ownPosition, leaderPosition), pulledAway = levelDistance - Utils.DistanceXZ(ownPosition, nearestLeaderPosition);
        if (sampledLeader != leader || Vector3.Distance(ownPosition, leaderPosition) > 32f
            || levelDistance < Utils.DistanceXZ(ownPosition, nearestLeaderPosition)) {
            sampledLeader = leader; nearestLeaderPosition = leaderPosition; return;
        }
        if (levelDistance < 4f || pulledAway < 1f) return;
        Data.Set(CarryCalledKey, true);
        Speak(Line.HeavyPack, true);
    }

    /// <summary>
    /// Includes the bound kit as well as the inventory.
    /// </summary>
    internal float CarriedWeight => m_inventory.GetTotalWeight() + BoundKit.GetTotalWeight();
    internal float CarryLimit {
        get {
            // Starts from the player template's carry weight, lets status effects modify it, then
            // applies the world carry rate.
            float limit = Prefabs.PlayerTemplate.m_maxCarryWeight;
            m_seman.ModifyMaxCarryWeight(limit, ref limit);
            return limit * Game.m_carryWeightRate;
        }
    }

    /// <summary>
    /// The owner with loaded state computes the weight; other peers read the replicated
    /// EncumberedKey flag.
    /// </summary>
    public override bool IsEncumbered()
        => Mine && loaded ? CarriedWeight > CarryLimit : Data?.GetBool(EncumberedKey, false) ?? false;

    /// <summary>
    /// An encumbered companion can still move while it has stamina left.
    /// </summary>
    public override bool CanMove() => (!IsEncumbered() || HaveStamina()) && base.CanMove();
    internal bool HasMagic => Data?.GetBool(MagicKey) ?? false;

    public override float GetMaxStamina() => 100 + FoodBonus(FoodStamina);
    public override float GetMaxEitr() => HasMagic ? 100 + FoodBonus(FoodEitr) : 0;
    /// <summary>
    /// Uses the live field when owned and loaded, otherwise the published Data value, which
    /// defaults to 100.
    /// </summary>
    internal float StaminaFraction => (Mine && resourcesLoaded ? stamina : Data?.GetFloat(StaminaKey, 100) ?? 100) / GetMaxStamina();
    public override float GetEitrPercentage() => HasMagic ? (Mine && resourcesLoaded ? eitr : Data.GetFloat(EitrKey, 100)) / GetMaxEitr() : 0;
    internal static bool MagicWeapon(ItemDrop.ItemData item)
        => item is { m_shared: { } s } && item.IsWeapon() && (s.m_skillType is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic
            || s.m_attack?.m_attackEitr > 0 || s.m_secondaryAttack?.m_attackEitr > 0);
    private void RefreshMagicInventory() {
        bool magic = m_inventory.GetAllItems().Exists(MagicWeapon) || BoundKit.GetAllItems().Exists(MagicWeapon);
        if (Data.GetBool(MagicKey) != magic) Data.Set(MagicKey, magic);
    }
    /// <summary>
    /// Magic is refreshed first so the eitr clamp sees the right HasMagic; without magic, eitr is
    /// clamped to 100.
    /// </summary>
    private void LoadResources() {
        RefreshMagicInventory();
        stamina = Mathf.Clamp(Data.GetFloat(StaminaKey, 100), 0, GetMaxStamina());
        eitr = Mathf.Clamp(Data.GetFloat(EitrKey, 100), 0, HasMagic ? GetMaxEitr() : 100);
        staminaDelay = eitrDelay = publishIn = 0; resourcesLoaded = true;
    }
    private void RestoreResources() { stamina = eitr = 100; PublishResources(); }
    internal void PublishResources() {
        if (!resourcesLoaded || !Mine) return;
        // Values are stored in quarter steps, so 37.6 is stored as 37.5.
        Data.Set(StaminaKey, Mathf.Round(stamina * 4) / 4);
        Data.Set(EitrKey, Mathf.Round(eitr * 4) / 4);
    }

    public override bool HaveStamina(float amount = 0f) => StaminaFraction * GetMaxStamina() > amount;
    public override bool HaveEitr(float amount = 0f) => GetEitrPercentage() * GetMaxEitr() > amount;
    public override void AddStamina(float v) { if (Mine && resourcesLoaded) stamina = Mathf.Clamp(stamina + v, 0, GetMaxStamina()); }
    public override void AddEitr(float v) { if (Mine && resourcesLoaded && HasMagic) eitr = Mathf.Clamp(eitr + v, 0, GetMaxEitr()); }
    /// <summary>
    /// Spending stamina pauses regen for 1.2 seconds; spending eitr pauses it for 2.5 seconds.
    /// </summary>
    public override void UseStamina(float v) { if (v > 0f && Mine) { AddStamina(-v); staminaDelay = 1.2f; } }
    public override void UseEitr(float v) { if (v > 0f && Mine) { AddEitr(-v); eitrDelay = 2.5f; } }
    private float StaminaRegenRate() { float modifier = 1f; m_seman.ModifyStaminaRegen(ref modifier); return BaseStaminaRegen * Mathf.Max(0, modifier); }
    /// <summary>
    /// Syncs encumbrance into Data and the status effect, then changes stamina by one mode:
    /// swimming under SeafarerRules, drain while encumbered and moving, 3 per second while running,
    /// or regen after the delay. Eitr regains 4 per second, and values are published every 0.45
    /// seconds.
    /// </summary>
    private void TickResources(float dt) {
        staminaDelay -= dt; eitrDelay -= dt;
        bool encumbered = IsEncumbered();
        if (Data.GetBool(CarryCalledKey) && (!encumbered || HaveStamina()))
            Data.Set(CarryCalledKey, false);
        if (Data.GetBool(EncumberedKey) != encumbered) Data.Set(EncumberedKey, encumbered);
        if (encumbered != m_seman.HaveStatusEffect(SEMan.s_statusEffectEncumbered)) {
            if (encumbered) m_seman.AddStatusEffect(SEMan.s_statusEffectEncumbered, false, 0, 0f);
            else m_seman.RemoveStatusEffect(SEMan.s_statusEffectEncumbered, false);
        }

        if (SeafarerRules.Enabled && IsSwimming() && InWater() && Pose == RestPose.None) {
            float depth = Mathf.Max(0, GetLiquidLevel() - transform.position.y);
            // A squared move threshold of 0.04 means an input of 0.2, or a change of dive depth,
            // counts as active swimming.
            if (GetMoveDir().sqrMagnitude > 0.04f || Brain && Brain.ChangingDiveDepth) {
                UseStamina(dt * (SeafarerRules.SwimCost(depth) +
                    (encumbered ? Prefabs.PlayerTemplate.m_encumberedStaminaDrain : 0)));
            } else {
                // The rest rate depends on whether the eyes are more than 0.1 below the surface
                // and on the depth; regen is zero while encumbered or during the delay.
                float rate = SeafarerRules.RestRate(GetEyePoint().y < GetLiquidLevel() - 0.1f,
                    depth, encumbered || staminaDelay > 0 ? 0 : StaminaRegenRate());
                AddStamina(rate * dt);
            }
        } else if (encumbered) {
            if (Pose == RestPose.None && GetMoveDir().sqrMagnitude > 0.01f) UseStamina(dt * Prefabs.PlayerTemplate.m_encumberedStaminaDrain);
        } else {
            if (IsRunning() && GetVelocity().sqrMagnitude > 2) UseStamina(dt * 3);
            else if (staminaDelay <= 0 && stamina < GetMaxStamina()) AddStamina(dt * StaminaRegenRate());
        }
        if (eitrDelay <= 0 && eitr < GetMaxEitr()) AddEitr(dt * 4);
        publishIn -= dt; if (publishIn <= 0) { PublishResources(); publishIn = .45f; }
    }

    /// <summary>
    /// Data keys are made by multiplying the TopicCount key and xoring in the index or topic; *
    /// binds before ^.
    /// </summary>
    private static int TopicSlot(int n) => TopicCount * 397 ^ n;
    private static int Indexed(int topic) => TopicCount * 7919 ^ topic;

    /// <summary>
    /// Returns zero unless Learns; otherwise combines the stored vector with its hint through
    /// DefenceLessons.WithAdvice.
    /// </summary>
    internal UnityEngine.Vector3 KnownDefence(int topic) {
        if (!Learns) return Vector3.zero;
        return DefenceLessons.WithAdvice(Data.GetVec3(topic, Vector3.zero), Data.GetVec3(DefenceLessons.Hint(topic), Vector3.zero));
    }

    /// <summary>
    /// The vector is always stored. The topic is added to the list only once, and only when x is at
    /// least 2: it goes at slot count, then the count is raised.
    /// </summary>
    internal void RememberTactic(int topic, Vector3 direct) {
        Data.Set(topic, direct);
        if (direct.x < 2f || Data.GetBool(Indexed(topic))) return;
        int count = Data.GetInt(TopicCount, 0);
        Data.Set(TopicSlot(count), topic);
        Data.Set(Indexed(topic), true);
        Data.Set(TopicCount, count + 1);
    }
}
