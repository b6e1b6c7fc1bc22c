/*
 * Runs a companion's self-care, recruitment quests and spirit life, all kept in its networked ZDO
 * so every client reads the same state. Drinking flows from TryDrink to TryRecovery or
 * TryProtection, and both end in Drink, which checks the item and applies its effect before
 * removing it. Hiring quests go from EnsureCommission, which rolls an offer from the stored seed,
 * to Claim, which leases it to one player, and then to PerformCommission, which takes payment and
 * calls FinishCommission. After death, RememberDeath records how the companion died, and that
 * record chooses the spirit's lines, which are broadcast by RPC and moved around by the grave or
 * stone wandering code.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace Ellavex.SagaCompanions
{
    public sealed partial class Companion : Humanoid, Interactable
    {
        /// <summary>
        /// Damage is handled by the base class first. Only positive hits on a companion that is
        /// Mine add a wound, and only ranged hits tell the brain who fired.
        /// </summary>
        protected override void OnDamaged(HitData hit)
        {
            base.OnDamaged(hit);
            if (!Mine || hit.GetTotalDamage() <= 0f)
                return;
            Data.Set(WoundKey, Wounds + 1);
            if (hit.m_ranged && Brain)
                Brain.HurtByMissile(hit.GetAttacker());
        }

        /// <summary>
        /// Opens a five-second window in which TryDrink treats the companion as endangered even
        /// outside mead combat.
        /// </summary>
        internal void NoticeInjury()
        {
            recentHurtUntil = Time.time + 5f;
        }

        /// <summary>
        /// An effect is free only when the same effect is not already running and, if it has a
        /// category, no other effect of that category is running.
        /// </summary>
        private bool EffectAvailable(StatusEffect effect)
        {
            return !m_seman.HaveStatusEffect(effect.NameHash()) &&
                (string.IsNullOrEmpty(effect.m_category) || !m_seman.HaveStatusEffectCategory(effect.m_category));
        }

        /// <summary>
        /// True for stamina meads while the brain is missing or not in mead combat. Drink and
        /// TryRecovery both refuse such meads so they are kept for fights.
        /// </summary>
        internal bool StaminaOutsideCombat(ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_consumeStatusEffect is SE_Stats stats && RecoveryMeads.Stamina(stats) &&
                (!Brain || !Brain.InMeadCombat());
        }

        /// <summary>
        /// Every guard must pass before anything is used. The item is removed only after
        /// AddStatusEffect succeeds, so a refused effect never costs a potion.
        /// </summary>
        internal bool Drink(ItemDrop.ItemData item)
        {
            if (!Mine || PendingDeath || IsDead() || GetHealth() <= 0f || item == null || item.m_stack <= 0 ||
                !m_inventory.ContainsItem(item) || !Gear.Potion(item) || StaminaOutsideCombat(item))
                return false;
            StatusEffect effect = item.m_shared.m_consumeStatusEffect;
            if (!EffectAvailable(effect) || !m_seman.AddStatusEffect(effect))
                return false;
            RecordDrink(item);
            m_inventory.RemoveOneItem(item);
            return true;
        }

        /// <summary>
        /// Meads are considered only below 70% health or 35% stamina. If no recovery mead is drunk,
        /// a companion with a patron falls through to resistance meads.
        /// </summary>
        private void TryDrink()
        {
            float health = GetHealthPercentage();
            float stamina = StaminaFraction;
            if (health <= 0f || IsDead() || PendingDeath)
                return;
            if (health <= 0.7f || stamina <= 0.35f)
            {
                // Combat alone decides the stamina need, while health also counts the
                // recent-injury window from NoticeInjury.
                bool combat = Brain && Brain.InMeadCombat();
                bool endangered = combat || Time.time < recentHurtUntil;
                bool heal = RecoveryMeads.NeedsHealth(health, endangered);
                bool refreshStamina = RecoveryMeads.NeedsStamina(stamina, combat);
                if ((heal || refreshStamina) && TryRecovery(health, heal, refreshStamina, combat))
                    return;
            }
            if (Patron != 0L)
                TryProtection();
        }

        /// <summary>
        /// Picks at most one best healing mead and one best endurance mead from the inventory and
        /// tries the healing one first. If it is absent or Drink fails, the endurance one is tried
        /// next.
        /// </summary>
        private bool TryRecovery(float health, bool heal, bool recoverStamina, bool combat)
        {
            ItemDrop.ItemData healing = null;
            ItemDrop.ItemData endurance = null;
            float healScore = 0f;
            float enduranceScore = 0f;
            float maximumHealth = GetMaxHealth();
            float missingHealth = maximumHealth - GetHealth();
            float maximumStamina = GetMaxStamina();
            // This uses the stamina field, not the fraction TryDrink passed in, so missingStamina
            // is in absolute points.
            float missingStamina = maximumStamina - stamina;
            // The natural regen rate that a stamina mead is scored against is zero when no stamina
            // is needed or the companion is encumbered. Only then can swimming rules replace it.
            float restRate = recoverStamina && !IsEncumbered() ? BaseStaminaRegen : 0f;
            if (restRate > 0f && SeafarerRules.Enabled && IsSwimming() && InWater())
            {
                // Depth is how far the water surface sits above the body origin, clamped at zero.
                // The surface flag compares the eyes with 0.1 below the water level.
                float depth = Mathf.Max(0f, GetLiquidLevel() - transform.position.y);
                bool surface = GetEyePoint().y < GetLiquidLevel() - 0.1f;
                restRate = Mathf.Max(0f, SeafarerRules.RestRate(surface, depth, restRate));
            }
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                if (item.m_stack <= 0 || !Gear.Potion(item) ||
                    !(item.m_shared.m_consumeStatusEffect is SE_Stats stats))
                    continue;
                // Outside combat, stamina meads are skipped entirely, which matches the refusal in
                // Drink.
                if (!combat && RecoveryMeads.Stamina(stats))
                    continue;
                if (!EffectAvailable(stats))
                    continue;
                if (heal)
                {
                    // Each candidate's healing score is compared with the best so far, bounded by
                    // the health actually missing.
                    float score = RecoveryMeads.Healing(stats, health, activeMealRegen);
                    if (RecoveryMeads.Better(score, healScore, missingHealth))
                    {
                        healing = item;
                        healScore = score;
                    }
                }
                // While healing is wanted and a meal is regenerating health, a mead that lowers
                // health regen is never picked for stamina, so it cannot undercut the meal.
                if (recoverStamina && !(heal && stats.m_healthRegenMultiplier < 1f && activeMealRegen > 0f))
                {
                    float score = RecoveryMeads.Endurance(stats, maximumStamina, restRate);
                    if (RecoveryMeads.Better(score, enduranceScore, missingStamina))
                    {
                        endurance = item;
                        enduranceScore = score;
                    }
                }
            }
            return healing != null && Drink(healing) || endurance != null && Drink(endurance);
        }

        /// <summary>
        /// The birth biome is stored as an int under its own key. None means either no ZDO or not
        /// yet remembered.
        /// </summary>
        internal Heightmap.Biome Origin
        {
            get
            {
                ZDO data = Data;
                return data == null ? Heightmap.Biome.None : (Heightmap.Biome)data.GetInt("zvc_birthBiome");
            }
        }

        /// <summary>
        /// The hire price depends only on the remembered birth biome.
        /// </summary>
        internal int HirePrice => RecruitmentPrices.For(Origin);

        /// <summary>
        /// Runs once per companion. It uses the saved spawn point when present and the current
        /// position otherwise, so the biome reflects where it first appeared.
        /// </summary>
        private void RememberOrigin()
        {
            if (Origin != Heightmap.Biome.None)
                return;
            Vector3 birthplace = Data.GetVec3(ZDOVars.s_spawnPoint, transform.position);
            Data.Set("zvc_birthBiome", (int)Recruitment.At(birthplace));
        }

        /// <summary>
        /// Stores the gear tier for the birth biome before outfitting. A saved non-ordinary
        /// regional kit is left untouched. DeepNorth companions are outfitted without passing the
        /// hiring player.
        /// </summary>
        private void OutfitAtHire(Player player)
        {
            int tier = Gear.InBiome(Origin);
            Data.Set(TierKey, tier);
            RegionalKit kit = RegionalKit.Saved(this);
            if (kit != null && !kit.Ordinary)
                return;
            Gear.Outfit(this, tier, Origin == Heightmap.Biome.DeepNorth ? null : player);
        }

        /// <summary>
        /// A missing ZDO reads as an empty offer, which EnsureCommission treats as not yet rolled.
        /// </summary>
        private string Offer => Data?.GetString(OfferKey, "") ?? "";

        internal RecruitmentDelivery CurrentDelivery =>
            RecruitmentDeliveries.Resolve(Origin, Offer, Data.GetInt(CountKey));

        /// <summary>
        /// Wild means unowned, alive, not a spirit and never hired before. Every quest query below
        /// requires it.
        /// </summary>
        private bool AvailableWild => Data != null && Patron == 0L && !Spirit && !PendingDeath &&
            !Data.GetBool("zsf_hiredOnce");

        internal bool QuestWaiting => CampRules.Quests && AvailableWild && Offer == Looking;
        internal bool GuardianCommission => Offer == Hunt;
        /// <summary>
        /// A commission is any real offer. Empty, the plain coin price and the waiting state for a
        /// guardian hunt are all excluded.
        /// </summary>
        internal bool HasCommission => CampRules.Quests && AvailableWild && Offer != "" && Offer != Coins && Offer != Looking;

        internal static string QuestWaitText() =>
            Plugin.Text("Laisse-moi vérifier la piste…", "Let me check the trail…");

        internal static string QuestBusyText() =>
            Plugin.Text("Un autre voyageur s’en occupe déjà.", "Another traveller is already helping me.");

        /// <summary>
        /// Quest time uses network time ticks of 100 ns, so leases agree across clients instead of
        /// depending on local frame time.
        /// </summary>
        private static long QuestNow => ZNet.instance.GetTime().Ticks;
        /// <summary>
        /// A claim counts only while its lease lies in the future. An expired claim id stays stored
        /// until EnsureCommission clears it.
        /// </summary>
        private bool HasClaim => Data.GetLong(ClaimKey) != 0L && Data.GetLong(LeaseKey) > QuestNow;
        internal bool QuestReservedForAnother(Player p) => HasClaim && Data.GetLong(ClaimKey) != p.GetPlayerID();
        internal bool QuestAccepted(Player p) => HasClaim && Data.GetLong(ClaimKey) == p.GetPlayerID();

        /// <summary>
        /// Keeps the offer in a valid state each time it runs on the ZDO owner. It releases expired
        /// claims, migrates legacy offers, rolls an offer when none exists and, while a hunt is
        /// awaited, searches for a guardian target.
        /// </summary>
        internal void EnsureCommission()
        {
            if (!Mine || !WorldRules.Ready || !CampRules.Quests || !AvailableWild)
                return;
            // An expired lease gives back any escrowed weapons and wipes the claim. An unclaimed
            // hunt goes back to being a delivery, so the next player gets a fresh offer.
            if (Data.GetLong(ClaimKey) != 0L && !HasClaim)
            {
                RestoreEscrow();
                ClearClaim();
                if (GuardianCommission)
                    SetDelivery(null);
            }
            string offer = Offer;
            string legacyItem = RecruitmentDeliveries.LegacyItem(offer);
            if (legacyItem != null && !HasClaim)
                SetDelivery(legacyItem);
            else if (offer == "")
            {
                // The roll is seeded from the stored seed, so every reload reproduces the same
                // draws. Odds are a percent chance of a commission: with odds 40, a draw of 25
                // gives a commission and a draw of 70 gives the plain coin price.
                int regionIndex = Array.IndexOf(CampRules.Regions, Origin);
                System.Random draw = new System.Random(Data.GetInt(SeedKey) ^ 0x4A7891);
                if (regionIndex < 0 || draw.Next(100) >= CampRules.Odds[regionIndex])
                    Data.Set(OfferKey, Coins);
                else if ((Origin == Heightmap.Biome.BlackForest || Origin == Heightmap.Biome.Mountain) &&
                    draw.Next(3) == 0 && BoundKit.GetAllItems().Any(QuestWeapon))
                    Data.Set(OfferKey, Looking);
                else
                    SetDelivery();
            }
            // The guardian search is throttled to once every eight unscaled seconds while the
            // offer stays in the waiting state.
            if (QuestWaiting && Time.unscaledTime >= askGuardianAfter)
            {
                askGuardianAfter = Time.unscaledTime + 8f;
                GuardianQuests.Find(this);
            }
        }

        /// <summary>
        /// Chooses a delivery from the birth biome and seed, passing the previous item along. With
        /// no result the offer becomes the coin price with a count of zero. The hunt target is
        /// always cleared.
        /// </summary>
        internal void SetDelivery(string previousItem = null)
        {
            if (!ObjectDB.instance)
                return;
            RecruitmentDelivery selected = RecruitmentDeliveries.Select(Origin, Data.GetInt(SeedKey), previousItem,
                id => ObjectDB.instance.GetItemPrefab(id));
            Data.Set(OfferKey, selected?.Key ?? Coins);
            Data.Set(CountKey, selected?.Goods[0].Count ?? 0);
            Data.Set(TargetKey, "");
        }

        /// <summary>
        /// Only a waiting offer can become a hunt, and an empty target turns it into a delivery
        /// instead. The site is stored before the offer flips to Hunt, so CommissionText can read
        /// it.
        /// </summary>
        internal void SetHunt(string target, Vector3 place)
        {
            if (!Mine || !QuestWaiting)
                return;
            if (string.IsNullOrEmpty(target))
            {
                SetDelivery();
                return;
            }
            Data.Set(TargetKey, target);
            Data.Set(SiteKey, place);
            Data.Set(OfferKey, Hunt);
        }

        /// <summary>
        /// Text comes in three kinds: a busy notice for other claimants, the hunt story with
        /// horizontal distance to the site, or the goods to bring, joined with any alternative by
        /// "or".
        /// </summary>
        internal string CommissionText(Player p)
        {
            if (QuestReservedForAnother(p))
                return QuestBusyText();
            if (GuardianCommission)
            {
                Vector3 site = Data.GetVec3(SiteKey, transform.position);
                string subject = Origin == Heightmap.Biome.BlackForest
                    ? Plugin.Text("J’ai perdu mes armes dans la grotte du troll. Tue le troll qui les garde et rapporte-moi mon paquetage.",
                        "I lost my weapons in a troll cave. Kill the troll guarding them and bring me my pack.")
                    : Plugin.Text("Mon paquetage est près d’un abri de montagne. Tue le golem qui le garde et rapporte-le-moi.",
                        "I left my pack by a mountain shelter. Kill the golem guarding it and bring it back.");
                // The distance ignores height and is rounded to whole metres. A missing site falls
                // back to the companion's own position.
                return subject + "\n" + string.Format(Plugin.Text("Distance du lieu · {0} m", "Distance to site · {0} m"),
                    Mathf.RoundToInt(Utils.DistanceXZ(p.transform.position, site)));
            }
            RecruitmentDelivery payment = CurrentDelivery;
            if (payment == null)
                return QuestWaitText();
            string label = DeliveryLabel(payment.Goods);
            if (payment.Alternative.Length != 0)
                label = string.Format(Plugin.Text("{0} ou {1}", "{0} or {1}"), label, DeliveryLabel(payment.Alternative));
            string text = string.Format(Plugin.Text("Apporte-moi {0} et je ferai route avec toi.", "Bring me {0} and I’ll travel with you."), label);
            if (payment.Goods[0].Id == "TrophyFenring")
                text += " " + Plugin.Text("J’ai entendu son hurlement après la tombée de la nuit.",
                    "I heard it howl after nightfall.");
            return text;
        }

        /// <summary>
        /// Joins goods in order by nesting the "and" format, so three goods read "2 × A and 1 × B
        /// and 3 × C". An unknown prefab shows its raw id. The goods array must hold at least one
        /// entry.
        /// </summary>
        internal static string DeliveryLabel(CommissionGood[] goods)
        {
            string ItemLabel(CommissionGood good)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(good.Id);
                string name = item
                    ? Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)
                    : good.Id;
                return good.Count + " × " + name;
            }
            string text = ItemLabel(goods[0]);
            for (int i = 1; i < goods.Length; i++)
                text = string.Format(Plugin.Text("{0} et {1}", "{0} and {1}"), text, ItemLabel(goods[i]));
            return text;
        }

        private static bool QuestWeapon(ItemDrop.ItemData i) =>
            i.IsWeapon() || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        /// <summary>
        /// Writes escrow at most once per claim. Copies of the weapons and shields are serialized
        /// into the ZDO as base64 before the originals are unequipped and removed, so the escrow
        /// exists before anything leaves the kit.
        /// </summary>
        private void StoreLostWeapons()
        {
            if (Data.GetString(EscrowKey) != "")
                return;
            ItemDrop.ItemData[] lost = BoundKit.GetAllItems().Where(QuestWeapon).ToArray();
            Inventory store = new Inventory("Lost weapons", null, 8, 1);
            foreach (ItemDrop.ItemData item in lost)
                store.GetAllItems().Add(Gear.CopyForGrave(item));
            ZPackage package = new ZPackage();
            store.Save(package);
            Data.Set(EscrowKey, Convert.ToBase64String(package.GetArray()));
            foreach (ItemDrop.ItemData item in lost)
            {
                UnequipItem(item, false);
                BoundKit.RemoveItem(item);
            }
            StoreKit();
            RestoreBaseEquipment();
            SavePack();
        }

        /// <summary>
        /// Adds back only escrowed items whose prefab and grid position are not already in the
        /// bound kit, so running it twice never duplicates gear. The escrow is emptied afterwards.
        /// </summary>
        private void RestoreEscrow()
        {
            string encoded = Data.GetString(EscrowKey);
            if (encoded == "")
                return;
            Inventory store = new Inventory("Lost weapons", null, 8, 1);
            store.Load(new ZPackage(Convert.FromBase64String(encoded)));
            foreach (ItemDrop.ItemData item in store.GetAllItems())
            {
                bool missing = !BoundKit.GetAllItems().Any(b => b.m_dropPrefab == item.m_dropPrefab && b.m_gridPos == item.m_gridPos);
                if (!missing)
                    continue;
                PrepareWeapon(item);
                BoundKit.GetAllItems().Add(item);
            }
            // Items were appended straight to the kit's list above, so the kit is reweighed before
            // it is stored.
            Reweigh.Invoke(BoundKit);
            StoreKit();
            Data.Set(EscrowKey, "");
            RestoreBaseEquipment();
            SavePack();
        }

        private void ClearClaim()
        {
            Data.Set(ClaimKey, 0L);
            Data.Set(LeaseKey, 0L);
            Data.Set(ContractKey, "");
        }

        /// <summary>
        /// Ends a quest by returning any escrow, flagging the kit as returned, dropping the claim
        /// and setting the offer to the coin price. A non-empty offer stops EnsureCommission from
        /// rolling again.
        /// </summary>
        private void FinishCommission()
        {
            if (Data.GetString(EscrowKey) != "")
            {
                RestoreEscrow();
                Data.Set("zvc_returnedKit43", true);
            }
            ClearClaim();
            Data.Set(OfferKey, Coins);
        }

        /// <summary>
        /// Returns null when the commission is fulfilled and otherwise a line to show. Order
        /// matters here: another player's claim blocks everything, then quest changes and
        /// acceptance are handled, and only the claimant can pay.
        /// </summary>
        private string PerformCommission(Player p, Order order)
        {
            if (QuestReservedForAnother(p))
                return QuestBusyText();
            // Only the accepting player can swap a hunt for a delivery. The weapons are returned
            // and the claim dropped before the new delivery is chosen.
            if (order == Order.ChangeQuest && QuestAccepted(p) && GuardianCommission)
            {
                RestoreEscrow();
                ClearClaim();
                SetDelivery();
                return CommissionText(p);
            }
            if (order == Order.AcceptQuest)
            {
                if (QuestAccepted(p))
                    return CommissionText(p);
                if (GuardianCommission)
                {
                    // Confirm may assign the hunt or turn it back into a delivery. The wait text
                    // appears only if neither happened for this player.
                    GuardianQuests.Confirm(this, p);
                    return QuestAccepted(p) || !GuardianCommission ? CommissionText(p) : QuestWaitText();
                }
                Claim(p);
                return CommissionText(p);
            }
            if ((order != Order.Recruit && order != Order.AlternativeDelivery) || !QuestAccepted(p))
                return Plugin.Text("Accepte d’abord ma quête.", "Accept my quest first.");
            Inventory bag = p.GetInventory();
            if (GuardianCommission)
            {
                if (order != Order.Recruit)
                    return CommissionText(p);
                // The sealed pack must match this claim's contract, the player id and the current
                // escrow, and it has to be removed from the bag before the quest can finish.
                ItemDrop.ItemData parcel = bag.GetAllItems().Find(i => QuestParcel.Matches(i, Data.GetString(ContractKey),
                    p.GetPlayerID(), Data.GetString(EscrowKey)));
                if (parcel == null || !bag.RemoveItem(parcel))
                    return Plugin.Text("Rapporte-moi mon paquetage scellé.", "Bring me my sealed pack.");
            }
            else
            {
                RecruitmentDelivery payment = CurrentDelivery;
                if (payment == null)
                    return QuestWaitText();
                // AlternativeDelivery pays with the alternative goods and Recruit with the main
                // ones. TryPay matches items by drop prefab name and removes them through the bag.
                CommissionGood[] goods = order == Order.AlternativeDelivery ? payment.Alternative : payment.Goods;
                if (!RecruitmentDelivery.TryPay(goods, bag.GetAllItems(), item => item.m_dropPrefab != null ? item.m_dropPrefab.name : null,
                    (item, count) => bag.RemoveItem(item, count)))
                    return CommissionText(p);
            }
            FinishCommission();
            return null;
        }

        /// <summary>
        /// Each claim gets a new contract id that parcels must match. The lease of 108,000,000,000
        /// ticks is three hours of network time.
        /// </summary>
        internal void Claim(Player p)
        {
            Data.Set(ContractKey, Guid.NewGuid().ToString("N"));
            Data.Set(ClaimKey, p.GetPlayerID());
            Data.Set(LeaseKey, QuestNow + 108000000000L);
            if (GuardianCommission)
                StoreLostWeapons();
            // The ZDO is pushed right away so other clients see the claim and refuse it.
            ZDOMan.instance.ForceSendZDO(GetZDOID());
        }

        /// <summary>
        /// Builds a bitmask of elements that recently did real damage. An expired window starts a
        /// new mask, and each hit extends the window by five seconds.
        /// </summary>
        internal void Exposed(HitData.DamageType element, float actual)
        {
            if (actual <= 0f || !Mine || Patron == 0L || Spirit || PendingDeath)
                return;
            if (Time.time > exposureUntil)
                exposure = 0;
            exposure |= ResistanceMeads.ElementBit(element);
            exposureUntil = Time.time + 5f;
        }

        /// <summary>
        /// The needed protections combine the patron's meals, recent exposure and the current
        /// target's mask. The target counts only when that mask is nonzero, it is alive, within 22
        /// m and visible. The first inventory mead that covers any needed bit and is actually drunk
        /// ends the search.
        /// </summary>
        private void TryProtection()
        {
            int needed = PlayerMeals.ProtectionFor(Patron) |
                (Time.time <= exposureUntil ? exposure : 0);
            Character target = Brain.GetTargetCreature();
            int hostile = FieldGuide.Protection(target);
            if (hostile != 0 && !target.IsDead() &&
                (transform.position - target.transform.position).sqrMagnitude <= 22f * 22f && Brain.CanSeeTarget(target))
                needed |= hostile;
            if (needed == 0)
                return;
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                int protection = ResistanceMeads.Protection(item);
                if ((needed & protection) == 0 || !Drink(item))
                    continue;
                // Covered bits leave the exposure mask. For example, exposure of fire and frost
                // with a frost mead leaves only fire pending.
                exposure &= ~protection;
                return;
            }
        }

        internal bool HauntsGrave => Data.GetBool(HauntKey);
        internal bool OfferActive => Data.GetLong(ShrineOfferUntil) > ZNet.instance.GetTime().Ticks;
        internal bool ReservedFor(Player p) => p && Data.GetLong(OfferPayer) == p.GetPlayerID() && OfferActive;
        internal int RevivalCost => RecallPrices.For(Origin);

        /// <summary>
        /// A burial counts unless the grave is flagged gone, and needs either a grave object id or
        /// written grave data.
        /// </summary>
        internal bool HasBurial => !Data.GetBool(GraveGoneKey) &&
            (Data.GetZDOID(GraveIdKey) != ZDOID.None || Data.GetString("zsf_graveWritten").Length != 0);

        /// <summary>
        /// Saves what the spirit will recall. Checks run in order: a fall, then fire or lightning,
        /// poison, frost, a named non-player killer and drowning while swimming. Mist is the
        /// fallback when nothing matches or no hit was recorded.
        /// </summary>
        private void RememberDeath()
        {
            SpectralOutfit.Remember(Data);
            HitData hit = m_lastHit;
            Character killer = hit?.GetAttacker();
            // Only killers whose name is a localization token starting with "$" are kept, so the
            // name can be localized later.
            string enemy = killer && !(killer is Player) && killer.m_name != null && killer.m_name.StartsWith("$", StringComparison.Ordinal) ? killer.m_name : "";
            Memory memory = Memory.Mist;
            if (hit != null)
            {
                HitData.DamageTypes damage = hit.m_damage;
                if (hit.m_hitType == HitData.HitType.Fall)
                    memory = Memory.Fall;
                else if (damage.m_fire > 0f || hit.m_hitType == HitData.HitType.Lightning)
                    memory = Memory.Fire;
                else if (damage.m_poison > 0f)
                    memory = Memory.Poison;
                else if (damage.m_frost > 0f)
                    memory = Memory.Frost;
                else if (enemy.Length != 0)
                    memory = Memory.Enemy;
                else if (IsSwimming())
                    memory = Memory.Water;
            }
            Data.Set(MemoryKey, (int)memory);
            Data.Set(EnemyKey, enemy);
            // The seed picks the starting line of the six-part cycle, and LastVoice is reset so
            // the first utterance is not throttled.
            Data.Set(MurmurKey, Data.GetInt(SeedKey) % 6);
            Data.Set(LastVoice, 0L);
        }

        /// <summary>
        /// Parts 1, 3 and 5 are fixed pleas. Every other value speaks from the recorded memory of
        /// death.
        /// </summary>
        internal string SpiritWords(int part)
        {
            if (part == 1)
                return Plugin.Text("Je connais ta voix… Redis mon nom. Peut-être que je retrouverai le chemin.",
                    "I know your voice… Say my name again. Maybe I can find my way back.");
            if (part == 3)
                return Plugin.Text("Tiens-moi la main. Je ne sens plus mes doigts.", "Take my hand. I can't feel my fingers.");
            if (part == 5)
                return Plugin.Text("Tu m’entends ? Je t’en prie… ramène-moi auprès des vivants.",
                    "Can you hear me? Please… bring me back to the living.");
            switch ((Memory)Data.GetInt(MemoryKey))
            {
                case Memory.Enemy:
                    return string.Format(Plugin.Text("{0}… Je me rappelle ce bruit. Est-ce que la bataille continue ?",
                        "{0}… I remember that sound. Is the battle still raging?"), Localization.instance.Localize(Data.GetString(EnemyKey)));
                case Memory.Fire:
                    return Plugin.Text("Mes manches brûlaient… Pourquoi ai-je si froid maintenant ?",
                        "My sleeves were burning… Why am I so cold now?");
                case Memory.Frost:
                    return Plugin.Text("Du givre sur mes cils… Je n’arrivais plus à ouvrir les yeux.",
                        "Frost on my lashes… I couldn't open my eyes.");
                case Memory.Poison:
                    return Plugin.Text("L’air avait un goût amer… J’ai voulu t’appeler.",
                        "The air tasted bitter… I tried to call your name.");
                case Memory.Fall:
                    return Plugin.Text("Le sol a disparu sous mes pieds… Est-ce que je tombe encore ?",
                        "The ground slipped away beneath me… Am I still falling?");
                case Memory.Water:
                    return Plugin.Text("La rive était si près… J’entends encore l’eau.",
                        "The shore was so close… I can still hear the water.");
                default:
                    return Plugin.Text("Il y avait un chemin… puis du silence. Où sont passés mes pas ?",
                        "There was a path… then silence. Where did my footsteps go?");
            }
        }

        /// <summary>
        /// A call within five seconds of the last voice repeats the current line locally. Otherwise
        /// the cycle advances, for example from 5 to 0, and the new part is stored and broadcast to
        /// everyone.
        /// </summary>
        internal string SpeakAsSpirit()
        {
            long now = ZNet.instance.GetTime().Ticks;
            if (now - Data.GetLong(LastVoice) < 50_000_000L)
                return SpiritWords(Data.GetInt(MurmurKey));
            int part = (Data.GetInt(MurmurKey) + 1) % 6;
            Data.Set(MurmurKey, part);
            Data.Set(LastVoice, now);
            m_nview.InvokeRPC(ZNetView.Everybody, "ZVC_SpiritVoice50", part);
            return SpiritWords(part);
        }

        /// <summary>
        /// Listeners ignore spirits that are not spirits, senders without voice authority, parts
        /// outside 0 to 5 and local players farther than 18 m.
        /// </summary>
        private void HearSpirit(long sender, int part)
        {
            if (!Spirit || !VoiceAuthority(sender) || part < 0 || part >= 6 || !Player.m_localPlayer ||
                (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 18f * 18f)
                return;
            bool visible = Dialogue.SpeechVisible(this);
            // When the speech bubble is not visible, audio and subtitles are limited to one every
            // five unscaled seconds.
            if (!visible && Time.unscaledTime < nextAudibleSpirit)
                return;
            nextAudibleSpirit = Time.unscaledTime + 5f;
            AudioListener ear = AudioMan.instance ? AudioMan.instance.GetActiveAudioListener() : null;
            if (ear)
            {
                if (!speaker)
                    speaker = CompanionVoice.Create(m_head, GetHeadPoint());
                // Even parts use LastWords clips and odd parts use Fallen. The take is part/2
                // modulo the number of takes, so part 5 asks for take 2 wrapped by that count.
                Line line = part % 2 == 0 ? Line.LastWords : Line.Fallen;
                AudioClip clip = Voices.Clip(VoiceStyle, line, part / 2 % Voices.Takes(line));
                if (clip)
                    speaker.TellAdvice(clip, ear);
            }
            if (!visible && Plugin.Subtitles.Value)
                ShowBubble(SpiritWords(part));
        }

        /// <summary>
        /// A device type of Null means Unity has no graphics, as on a headless server, so no
        /// spectral material is built. Leaving spirit form disposes the outfit.
        /// </summary>
        private void UpdateSpiritAppearance()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;
            if (Spirit)
                (spectralLook ?? (spectralLook = new SpectralOutfit())).Apply(this);
            else if (spectralLook != null)
            {
                spectralLook.Dispose();
                spectralLook = null;
            }
        }

        /// <summary>
        /// Once a shrine offer expires, its timestamps and payer are cleared, a body moved for the
        /// offer goes back to its death point or leaves the stones, and the current goal is
        /// dropped. With no active offer, MoveSoulToStones runs every update.
        /// </summary>
        private void UpdateSpirit()
        {
            if (!Data.GetBool("zvc_deathLook50"))
                SpectralOutfit.RememberLegacy(this);
            if (!OfferActive)
            {
                if (Data.GetLong(ShrineOfferUntil) != 0L)
                {
                    Data.Set(ShrineOfferUntil, 0L);
                    Data.Set(OfferPayer, 0L);
                    if (Data.GetBool(OfferMoved))
                    {
                        if (HauntsGrave)
                            MoveBody(Data.GetVec3(DeathPoint, transform.position));
                        else
                            Data.Set("zsf_atStones", false);
                    }
                    spiritHasGoal = false;
                }
                MoveSoulToStones();
            }
            if (Time.time < nextSpiritVoice)
                return;
            // Each check happens after a random 8 to 15 second pause. Speech also needs 48 to 70
            // seconds of network time since the last voice for a non-negative seed, no active
            // lease and a player within 10 m.
            nextSpiritVoice = Time.time + UnityEngine.Random.Range(8f, 15f);
            long now = ZNet.instance.GetTime().Ticks;
            if (now - Data.GetLong(LastVoice) < 10_000_000L * (48 + Data.GetInt(SeedKey) % 23) ||
                Data.GetLong("zsf_leaseEnd") > ZNet.instance.GetTime().Ticks)
                return;
            if (Player.GetClosestPlayer(transform.position, 10f))
                SpeakAsSpirit();
        }

        /// <summary>
        /// Finds where a spirit stands at a sample point. A downward ray from 2.2 m above the base
        /// height reaches 2.6 m below it and is accepted on surfaces flatter than a normal y of
        /// 0.55. Without such a hit, terrain is used unless a grave haunter would end up 2.4 m or
        /// more from its anchor height.
        /// </summary>
        private bool SpiritGround(Vector3 sample, Vector3 anchor, out Vector3 feet)
        {
            feet = sample;
            float terrain;
            if (!ZoneSystem.instance.GetGroundHeight(sample, out terrain))
                return false;
            float floor = HauntsGrave ? anchor.y : terrain;
            if (SpiritObstacle(new Vector3(sample.x, floor + 2.2f, sample.z), Vector3.down, 4.8f,
                out RaycastHit surface) && surface.normal.y > 0.55f)
                floor = surface.point.y;
            else if (!HauntsGrave || Mathf.Abs(terrain - anchor.y) < 2.4f)
                floor = terrain;
            feet.y = floor + 0.16f;
            return true;
        }

        /// <summary>
        /// Doors do not block spirits. If the first hit is a door, every hit along the ray is
        /// gathered and the nearest non-door one is returned instead.
        /// </summary>
        private static bool SpiritObstacle(Vector3 origin, Vector3 direction, float length, out RaycastHit nearest)
        {
            int mask = CompanionAI.WallMask;
            if (!Physics.Raycast(origin, direction, out nearest, length, mask, QueryTriggerInteraction.Ignore))
                return false;
            if (!nearest.collider.GetComponentInParent<Door>())
                return true;
            RaycastHit[] hits = spiritHits;
            int found = Physics.RaycastNonAlloc(origin, direction, hits, length, mask, QueryTriggerInteraction.Ignore);
            // A full shared buffer may have dropped hits, so the query falls back to an allocating
            // RaycastAll.
            if (found == hits.Length)
            {
                hits = Physics.RaycastAll(origin, direction, length, mask, QueryTriggerInteraction.Ignore);
                found = hits.Length;
            }
            float closest = float.PositiveInfinity;
            for (int i = 0; i < found; i++)
            {
                if (hits[i].distance >= closest || hits[i].collider.GetComponentInParent<Door>())
                    continue;
                nearest = hits[i];
                closest = nearest.distance;
            }
            return closest < float.PositiveInfinity;
        }

        /// <summary>
        /// Checks at 0.8 m above the start. Near-zero spans count as clear, which avoids
        /// normalizing a zero vector.
        /// </summary>
        internal static bool SpiritPathClear(Vector3 from, Vector3 to)
        {
            Vector3 span = to - from;
            return span.sqrMagnitude < 0.0001f ||
                !SpiritObstacle(from + Vector3.up * 0.8f, span.normalized, span.magnitude, out RaycastHit blocking);
        }

        /// <summary>
        /// Spirits stand still during offers, bed waits or leases. Grave haunters stay near the
        /// death point and others stay near the stones. A goal is picked after a random 1.3 to 3.8
        /// second pause, within 3.2 m or 8 m of the anchor, then walked towards at 0.82 m/s.
        /// </summary>
        private void WanderAsSpirit(float dt)
        {
            if (OfferActive || AwaitingBed || Data.GetLong("zsf_leaseEnd") > ZNet.instance.GetTime().Ticks)
            {
                m_zanim.SetFloat("forward_speed", 0f);
                return;
            }
            Vector3 anchor = Data.GetVec3(DeathPoint, transform.position);
            if (!HauntsGrave && (!Data.GetBool("zsf_atStones") || !Stones(out anchor)))
                return;
            if (!ZNetScene.instance.IsAreaReady(transform.position))
                return;
            if (!spiritHasGoal)
            {
                if (Time.time < nextSpiritStep)
                    return;
                nextSpiritStep = Time.time + UnityEngine.Random.Range(1.3f, 3.8f);
                float radius = HauntsGrave ? 3.2f : 8f;
                Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
                Vector3 origin = transform.position;
                if (!SpiritGround(origin, anchor, out Vector3 ground))
                    return;
                // A body more than 0.55 m off the ground is snapped onto it before planning.
                if (Mathf.Abs(origin.y - ground.y) > 0.55f)
                {
                    MoveBody(ground);
                    origin = ground;
                }
                // Goals under 1 m away or behind an obstacle are dropped, and another is tried
                // after the next pause.
                if (!SpiritGround(anchor + new Vector3(offset.x, 0f, offset.y), anchor, out spiritGoal) ||
                    (spiritGoal - origin).sqrMagnitude < 1f || !SpiritPathClear(origin, spiritGoal))
                    return;
                spiritHasGoal = true;
            }
            Vector3 current = m_body.position;
            Vector3 delta = spiritGoal - current;
            delta.y = 0f;
            Vector3 next = Vector3.MoveTowards(current, current + delta, 0.82f * dt);
            // Movement stops when the goal is within about 0.28 m horizontally, when no ground is
            // found or when a single step would change height by more than 0.6 m.
            if (delta.sqrMagnitude < 0.08f || !SpiritGround(next, anchor, out next) ||
                Mathf.Abs(current.y - next.y) > 0.6f)
            {
                spiritHasGoal = false;
                m_zanim.SetFloat("forward_speed", 0f);
                return;
            }
            m_body.MovePosition(next);
            // The body turns towards the flat direction of travel at no more than 135 degrees per
            // second.
            m_body.MoveRotation(Quaternion.RotateTowards(m_body.rotation, Quaternion.LookRotation(delta), 135f * dt));
            m_zanim.SetBool("onGround", true);
            m_zanim.SetFloat("forward_speed", 0.82f);
        }
    }
}
