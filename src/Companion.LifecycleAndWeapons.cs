/*
 * Chooses and equips this companion's weapon during combat, and loads, saves and ticks its state
 * over its lifetime. DecideCombat runs SelectEquipment when the target changes or at most every
 * 0.15 s; the chosen item goes through PrepareWeapon before it is equipped. Against the
 * MosquitoPrefab species, DecideCombat may raise a melee weapon's AI attack range until
 * EndAttackWindow puts it back. Awake registers RPCs, and Update ticks every 0.7 s, calling
 * Prepare, which builds or reloads the pack from the ZDO only on the owning peer. WritePack stores
 * the pack in the ZDO as Base64 and skips the write when nothing changed.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    public sealed partial class Companion : Humanoid, Interactable
    {
        /// <summary>
        /// The body is empty, so every skill gain the game reports for this character is dropped.
        /// </summary>
        public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
        {
            // No player progression, ever!
        }

        /// <summary>
        /// Mutates the item's shared data in place. OwnWeaponSettings(item) is called before each
        /// change. Wearable gear that uses durability has durability switched off. Projectile
        /// weapons that have a drop prefab get minimum AI attack values. Called on every item
        /// Prepare loads and on each weapon SelectEquipment switches to.
        /// </summary>
        internal static void PrepareWeapon(ItemDrop.ItemData item)
        {
            if (Gear.Wearable(item) && item.m_shared.m_useDurability)
            {
                OwnWeaponSettings(item);
                item.m_shared.m_useDurability = false;
            }

            if (!item.IsWeapon() || !item.m_dropPrefab || item.m_shared.m_attack?.m_attackType != Attack.AttackType.Projectile)
            {
                return;
            }

            OwnWeaponSettings(item);
            // These are floors only: a range of 12 becomes 18, and 25 stays 25. The interval floor
            // is 3.5 s for attacks that need a reload and 2 s otherwise.
            item.m_shared.m_aiAttackRange = Mathf.Max(18f, item.m_shared.m_aiAttackRange);
            item.m_shared.m_aiAttackMaxAngle = Mathf.Max(12f, item.m_shared.m_aiAttackMaxAngle);
            item.m_shared.m_aiAttackInterval = Mathf.Max(item.m_shared.m_attack.m_requiresReload ? 3.5f : 2f, item.m_shared.m_aiAttackInterval);
        }

        /// <summary>
        /// The item must pass CombatTactics.InRepair and be a weapon with a primary attack. It must
        /// have supplies, and the brain must allow the attack.
        /// </summary>
        private bool Usable(ItemDrop.ItemData item, Character enemy)
        {
            if (!CombatTactics.InRepair(item) || !item.IsWeapon() || !item.HavePrimaryAttack())
            {
                return false;
            }

            // Archery items that name an ammo type need AllowedAmmo to return ammo for this enemy.
            // Every other item is checked with CombatTactics.Supplied against the companion's own
            // inventory.
            if (CombatTactics.Role(item) == WeaponRole.Archery && !string.IsNullOrEmpty(item.m_shared.m_ammoType)
                ? AllowedAmmo(item, enemy) == null
                : !CombatTactics.Supplied(m_inventory, item))
            {
                return false;
            }
            return Brain.CanUseAttack(item);
        }

        /// <summary>
        /// Any lit lamp is stowed first. The best melee, archery, backup and ranged-staff
        /// candidates are then gathered from the inventory and from BoundKit. CombatTactics.Select
        /// picks a role, and formation, weakness, flight and torch rules override that pick in
        /// order before the result is equipped.
        /// </summary>
        private void SelectEquipment(Character target)
        {
            if (lamp != null) StowTorch();
            ItemDrop.ItemData current = GetCurrentWeapon();
            bool anyTorch = CarriedTorch() != null;
            // Weakness knowledge only counts while a patron is set.
            bool known = Patron != 0 && FieldGuide.Known(target);
            // Damage modifiers are only read from the target when a torch or known weakness needs
            // them; otherwise a default struct is used.
            HitData.DamageModifiers modifiers = (anyTorch || known) ? target.GetDamageModifiers() : new HitData.DamageModifiers();
            bool exposed = anyTorch && WeakToFire(modifiers);
            ItemDrop.ItemData torch = null;
            float torchScore = 0f;
            // Vanilla Fists are a fallback, not a real weapon.
            // A carried brand outranks weak barehanded damage.
            // Caller's preferences are still outranked by a feared weakness.
            float barehanded = (exposed && m_unarmedWeapon)
                ? MeleeDamageRate(m_unarmedWeapon.m_itemData, modifiers)
                : 0f;
            // A weapon saved as the last choice stands in for the per-role melee and ranged
            // preference when that preference is empty.
            ItemDrop.ItemData remembered = ReadChoice(LastChoice);
            ItemDrop.ItemData preferredMelee = ReadChoice(MeleeChoice) ?? remembered;
            ItemDrop.ItemData preferredArcher = ReadChoice(RangedChoice) ?? remembered;
            // Formation orders apply only while following a patron; otherwise the mode is
            // Automatic.
            FormationRole formation = Following && Patron != 0 ? Formation : FormationRole.Automatic;
            // A better melee weapon counts even without a fire weakness:
            ItemDrop.ItemData melee = null, archer = null, backup = null, ranged = null;
            // Main pass. When the target is weak to fire, torches and melee weapons compete
            // through ConsiderMelee, which updates the best torch, its score and the barehanded
            // baseline by ref. Torches then drop out of the role slots.
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                if (!Usable(item, target)) continue;
                if (exposed && (IsTorch(item) || CombatTactics.Role(item) == WeaponRole.Melee))
                    ConsiderMelee(item, modifiers, ref torch, ref torchScore, ref barehanded);
                if (IsTorch(item)) continue;
                switch (CombatTactics.Role(item))
                {
                    case WeaponRole.Melee:
                        if (PreferMelee(item, melee, preferredMelee, current, known, modifiers))
                            melee = item;
                        continue;
                    case WeaponRole.Archery:
                        if (CombatTactics.Prefer(item, archer, preferredArcher, current))
                            archer = item;
                        continue;
                    default:
                        if (CombatTactics.Prefer(item, backup, remembered, current))
                            backup = item;
                        // Staves only fill the ranged slot under a Ranged formation or against a
                        // known target, and only if they can cast now.
                        if ((formation == FormationRole.Ranged || known) && CanCastInFormation(item)
                            && PreferKnownWeapon(item, ranged, remembered, current, known, modifiers))
                            ranged = item;
                        continue;
                }
            }
            // Reserve bindings count too.
            foreach (ItemDrop.ItemData item in BoundKit.GetAllItems())
            {
                // Bound reserve items mostly fill a slot the inventory pass left empty. Against a
                // known target, melee and ranged items compete by preference as well. Usable is
                // checked per case, after the cheap IsWeapon filter.
                if (!item.IsWeapon()) continue;
                if (exposed && (IsTorch(item) || CombatTactics.Role(item) == WeaponRole.Melee)
                    && Usable(item, target))
                    ConsiderMelee(item, modifiers, ref torch, ref torchScore, ref barehanded);
                if (IsTorch(item)) continue;
                switch (CombatTactics.Role(item))
                {
                    case WeaponRole.Melee:
                        // Reads as melee == null || (known && PreferMelee(...)).
                        if (Usable(item, target) && (melee == null || known && PreferMelee(item, melee, preferredMelee, current, true, modifiers)))
                            melee = item;
                        continue;
                    case WeaponRole.Archery:
                        if (archer == null && Usable(item, target))
                            archer = item;
                        continue;
                    case WeaponRole.Other:
                        if (Usable(item, target))
                        {
                            if (backup == null)
                                backup = item;
                            if ((formation == FormationRole.Ranged || known) && CanCastInFormation(item)
                                && (ranged == null || known && PreferKnownWeapon(item, ranged, remembered, current, true, modifiers)))
                                ranged = item;
                        }
                        continue;
                }
            }
            // A torch replaces the melee pick only if its score strictly beats the barehanded
            // baseline. The torch is only ever set while the target is weak to fire.
            if (torch != null && torchScore > barehanded) melee = torch;
            // Gap to the target's edge, clamped at zero: a distance of 3 with radius 1.2 gives
            // 1.8.
            float range = Mathf.Max(0f, Vector3.Distance(transform.position, target.transform.position) - target.GetRadius());
            bool diving = false;
            bool holdFire = false;
            // Against this species, a melee pick counts as diving if ChargingMe is true or the
            // target arrives within max(0.85, hitTime + 0.25) s. A 0.4 s first hit gives a 0.85 s
            // window; 0.8 s gives 1.05 s.
            if (mosquito && melee != null)
            {
                Vector3 offset, targetVelocity;
                float reach;
                MeasureApproach(target, melee, out offset, out targetVelocity, out reach);
                float hitTime = SwingTiming.FirstHit(melee.m_shared.m_attack, m_animator.speed);
                diving = ChargingMe(target, offset, reach)
                    || CombatTactics.Incoming(offset, targetVelocity, reach, Mathf.Max(0.85f, hitTime + 0.25f));
                // Squared lengths avoid a square root. With a reach of 2, fire is held beyond 3
                // units.
                holdFire = offset.sqrMagnitude > (reach + 1f) * (reach + 1f);
            }
            WeaponRole chosen = CombatTactics.Select(
                CombatTactics.Role(current),
                melee != null,
                archer != null,
                range,
                diving,
                holdFire
            );
            // A backup that is also the remembered choice is kept whatever role was chosen.
            // Otherwise the chosen role decides.
            ItemDrop.ItemData selected = backup;
            if (backup == null || backup != remembered)
                switch (chosen)
                {
                    case WeaponRole.Archery: selected = archer; break;
                    case WeaponRole.Melee: selected = melee; break;
                    default: selected = backup; break;
                }
            // Against a known target, a castable staff replaces an empty pick or another
            // projectile staff.
            if (known && ranged != null && (selected == null || ProjectileStaff(selected))) selected = ranged;
            // A Melee formation forces melee whenever a melee candidate exists.
            if (formation == FormationRole.Melee && melee != null) selected = melee;
            // Ranged formation. The staff beats the archery weapon if the staff is remembered, or
            // if it is current and the archery weapon is not remembered; otherwise the order is
            // archery, then staff. RangedFormationWeapon settles between that and melee. If it
            // returns null, the backup is used only when it is not a projectile staff.
            if (formation == FormationRole.Ranged)
            {
                ItemDrop.ItemData formationRanged = archer != null && ranged != null && (remembered == ranged || remembered != archer && current == ranged)
                    ? ranged : archer ?? ranged;
                selected = RangedFormationWeapon(target, melee, formationRanged, current, range, diving);
                if (selected == null && !ProjectileStaff(backup)) selected = backup;
            }
            // A known flying target that is higher than melee reach forces a ranged option. With
            // an attack range of 2.5 and radius 0.5, it must be more than 3 units above this
            // companion's center.
            if (known && !diving && target.IsFlying() && melee != null
                && target.GetCenterPoint().y - GetCenterPoint().y > melee.m_shared.m_attack.m_attackRange + target.GetRadius())
                selected = ranged != null && (archer == null || remembered == ranged)
                    ? ranged : archer ?? selected;
            // Outside Ranged formation, a torch pick is weighed by RangedFormationWeapon against
            // an archery weapon or a castable backup, if either exists.
            if (IsTorch(selected) && formation != FormationRole.Ranged)
            {
                ItemDrop.ItemData standoffRanged = archer ?? (CanCastInFormation(backup) ? backup : null);
                if (standoffRanged != null)
                    selected = RangedFormationWeapon(target, selected, standoffRanged, current, range, diving);
            }
            // Reads as (!IsTorch(selected) && IsTorch(current)) || IsTorch(m_leftItem). `current`
            // is re-read because stowing changes what is held.
            if (!IsTorch(selected) && IsTorch(current) || IsTorch(m_leftItem))
            {
                StowTorch();
                current = GetCurrentWeapon();
            }
            // With nothing chosen, the held weapon is unequipped only if it belongs to the main
            // inventory.
            if (selected == null)
            {
                if (current != null && m_inventory.ContainsItem(current))
                    UnequipItem(current, false);
                return;
            }
            // PrepareWeapon runs before equipping, so the adjusted AI values are in place when the
            // weapon is first used.
            if (selected != current)
            {
                PrepareWeapon(selected);
                if (IsTorch(selected))
                {
                    // Both hand items and the opponent are saved before the right hand is cleared.
                    // If EquipTorch fails, StowTorch runs at once.
                    previousRight = m_rightItem;
                    previousLeft = m_leftItem;
                    torchOpponent = target;
                    if (m_rightItem != null) UnequipItem(m_rightItem, false);
                    if (!EquipTorch(selected)) StowTorch();
                }
                else
                {
                    EquipItem(selected, false);
                }
            }
            // The torch opponent is refreshed on every pass the torch is really held, even without
            // a switch.
            if (IsTorch(selected) && GetCurrentWeapon() == selected) torchOpponent = target;
            // A one-handed weapon in hand with an empty left hand gets a shield back.
            if (selected.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && m_leftItem == null
                && GetCurrentWeapon() == selected)
                RestoreShield();
        }

        /// <summary>
        /// The weapon must be a projectile staff whose attack either costs no eitr or costs eitr
        /// this companion has.
        /// </summary>
        private bool CanCastInFormation(ItemDrop.ItemData weapon)
        {
            return ProjectileStaff(weapon) && (weapon.m_shared.m_attack.m_attackEitr <= 0f
                || HaveEitr(weapon.m_shared.m_attack.GetAttackEitr(this, weapon)));
        }

        /// <summary>
        /// A repaired shield matching ShieldChoice wins at once. Otherwise the highest base block
        /// power wins, and ties keep the earlier item. BasePiece supplies a shield when none is
        /// found.
        /// </summary>
        private void RestoreShield()
        {
            ItemDrop.ItemData backup = null;
            ItemDrop.ItemData preferred = ReadChoice(ShieldChoice);
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield || !CombatTactics.InRepair(item))
                    continue;
                if (item == preferred) { backup = item; break; }
                if (backup == null || item.GetBaseBlockPower() > backup.GetBaseBlockPower())
                    backup = item;
            }
            backup = backup ?? BasePiece(ItemDrop.ItemData.ItemType.Shield);
            if (backup != null) EquipItem(backup, false);
        }

        /// <summary>
        /// The attack origin is lifted by the attack height and shifted right by the attack offset.
        /// Velocity is relative to this companion, and reach is attack range plus target radius.
        /// </summary>
        private void MeasureApproach(Character target, ItemDrop.ItemData weapon, out Vector3 offset, out Vector3 velocity, out float reach)
        {
            Attack attack = weapon.m_shared.m_attack;
            Vector3 attacker = transform.position + transform.up * attack.m_attackHeight
                + transform.right * attack.m_attackOffset;
            offset = target.GetCenterPoint() - attacker;
            velocity = target.GetVelocity() - GetVelocity();
            reach = attack.m_attackRange + target.GetRadius();
        }

        /// <summary>
        /// Only flying targets count, and only on the owning peer while not withdrawing or evading.
        /// The peer that owns the target asks its AI directly; other peers read the ZDOID stored
        /// under "zsf_visible_threat". The target must then arrive within reach + 0.45 inside 1.15
        /// s.
        /// </summary>
        private bool ChargingMe(Character target, Vector3 offset, float reach)
        {
            if (!target.IsFlying() || !Mine || Withdrawing || Brain.Evading) return false;
            BaseAI ai = target.GetBaseAI();
            ZNetView netView = target.GetComponent<ZNetView>();
            if (!ai || !netView || !netView.IsValid()) return false;
            bool targetsMe = netView.IsOwner()
                ? ai.GetTargetCreature() == this
                : netView.GetZDO().GetZDOID("zsf_visible_threat") == GetZDOID();
            return targetsMe && CombatTactics.Incoming(offset, target.GetVelocity(), reach + 0.45f, 1.15f);
        }

        /// <summary>
        /// True only for the target that the latest DecideCombat call marked as braced.
        /// </summary>
        internal bool HoldsDive(Character target)
        {
            return bracedTarget && bracedTarget == target;
        }

        /// <summary>
        /// Returns false when there is no target, this peer is not the owner, the pack is not
        /// loaded, or there is no brain; otherwise returns true with the weapon to use. While a
        /// spirit, pending death, withdrawing or mid-attack, the current weapon is returned without
        /// reselecting.
        /// </summary>
        internal bool DecideCombat(Character target, out ItemDrop.ItemData selected)
        {
            selected = null;
            bracedTarget = null;
            if (!target || !Mine || !loaded || !Brain) return false;
            selected = GetCurrentWeapon();
            if (Spirit || PendingDeath || Withdrawing || InAttack() || m_currentAttack != null && !m_currentAttack.IsDone())
                return true;
            // A new target resets the cached species. A target without a valid net view gets
            // species 0.
            bool changedTarget = equipmentTarget != target;
            if (changedTarget)
            {
                equipmentTarget = target;
                ZNetView targetNetView = target.GetComponent<ZNetView>();
                opponentSpecies = targetNetView && targetNetView.IsValid()
                    ? targetNetView.GetZDO().GetPrefab() : 0;
                mosquito = opponentSpecies == MosquitoPrefab;
            }
            // A new target triggers selection at once; otherwise selection happens at most every
            // 0.15 s.
            if (changedTarget || Time.time >= nextEquipmentCheck)
            {
                nextEquipmentCheck = Time.time + 0.15f;
                SelectEquipment(target);
                selected = GetCurrentWeapon();
            }
            // Keep pursuing the hit that will land.
            if (mosquito && CombatTactics.Role(selected) == WeaponRole.Melee && selected.m_dropPrefab
                && (m_inventory.ContainsItem(selected) || BoundKit.ContainsItem(selected)))
            {
                // This range is not clamped, unlike the one in SelectEquipment.
                float range = Vector3.Distance(transform.position, target.transform.position) - target.GetRadius();
                Vector3 offset;
                Vector3 targetVelocity;
                float reach;
                MeasureApproach(target, selected, out offset, out targetVelocity, out reach);
                if (ChargingMe(target, offset, reach) && Brain.CanSeeTarget(target)) bracedTarget = target;
                // Only applies beyond the AI attack range and more than 0.2 s after the last
                // attack. A braced stand uses absolute velocities for InterceptFromStand;
                // otherwise SwingWillConnect uses the relative velocity.
                if (range > selected.m_shared.m_aiAttackRange && this.GetTimeSinceLastAttack() > 0.2f)
                {
                    float hitTime = SwingTiming.FirstHit(selected.m_shared.m_attack, m_animator.speed);
                    bool swingWillConnect = bracedTarget
                        ? CombatTactics.InterceptFromStand(offset, target.GetVelocity(), GetVelocity(), transform.forward, reach, hitTime)
                        : CombatTactics.SwingWillConnect(offset, targetVelocity, transform.forward, reach, hitTime);
                    if (swingWillConnect)
                    {
                        // The saved range is stretched just past the current gap so the AI swings
                        // now. A normal 2.2 at a gap of 3.4 becomes 3.45. EndAttackWindow writes
                        // normalDecisionRange back.
                        OwnWeaponSettings(selected);
                        extendedWeapon = selected;
                        normalDecisionRange = selected.m_shared.m_aiAttackRange;
                        selected.m_shared.m_aiAttackRange = range + 0.05f;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless a range was stretched; otherwise it restores the range and forgets
        /// the weapon.
        /// </summary>
        internal void EndAttackWindow()
        {
            if (extendedWeapon == null) return;
            extendedWeapon.m_shared.m_aiAttackRange = normalDecisionRange;
            extendedWeapon = null;
        }

        /// <summary>
        /// Null when the net view is missing or invalid. The properties below then fall back to 0,
        /// false or "".
        /// </summary>
        internal ZDO Data => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        internal long Patron => Data?.GetLong(OwnerKey, 0) ?? 0;
        internal bool Spirit => Data?.GetBool(SpiritKey, false) ?? false;
        internal bool Following => Data?.GetBool(FollowKey, false) ?? false;
        internal bool Mine => m_nview && m_nview.IsOwner();
        internal int Wounds => Data?.GetInt(WoundKey, 0) ?? 0;
        /// <summary>
        /// Derived from the stored seed and body model; returns 0 without data.
        /// </summary>
        internal int VoiceStyle
        {
            get
            {
                ZDO data = Data;
                if (data == null) return 0;
                return Voices.Style(data.GetInt(SeedKey, 0), BodyModel(data));
            }
        }
        internal string SoulId => Data?.GetString("zsf_soulId", "") ?? "";
        internal int PackRevision { get; private set; }
        /// <summary>
        /// Compares capacity and accessory count with the values cached by the last
        /// UpdateCargoSpace.
        /// </summary>
        private bool PackSizeChanged => packedCapacity != CompanionSlots.Capacity
            || packedUtilities != AccessoryProgression.Count;
        /// <summary>
        /// Brain is fetched before the data check. RPC handlers, the inventory save hook and
        /// membership in All are set up only when a valid ZDO exists.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            Brain = GetComponent<CompanionAI>();
            if (Data == null) return;
            rallyReadyAt = Time.time + 3.2f;
            m_inventory.m_onChanged += SavePack;
            m_nview.Register<ZDOID>("ZSF_Request", GrantControl);
            m_nview.Register<int, int, Vector3>("ZSF_VoiceAt", HearVoice);
            m_nview.Register<int, int>("ZVC_FieldAdvice48", HearAdvice);
            m_nview.Register<int>("ZVC_SpiritVoice50", HearSpirit);
            m_nview.Register<int>("ZVC_Exposure25", HearCondition);
            m_nview.Register<int, int>("ZVC_Salute25", HearSalute);
            m_nview.Register<long>("ZVC_EndChant17", ReceiveSongEnd);
            m_nview.Register<ZDOID, int, float>("ZSF_Experience", ReceiveExperience);
            m_nview.Register<HitData>(PunchRpc, ReceivePatronPunch);
            m_nview.Register<ZDOID>(RecoilRpc, ReceivePatronRecoil);
            m_nview.Register<int>("ZVC_FlankCall43", ReceiveFlank);
            m_nview.Register<int, int>("ZVC_SkySay54", HearSky);
            m_nview.Register<int, long>(CampSongRpc, HearCampSong);
            RegisterJourney();
            All.Add(this);
        }

        /// <summary>
        /// Prepare may return false here; Update keeps calling it every tick until it succeeds.
        /// </summary>
        protected override void Start()
        {
            Prepare();
        }

        /// <summary>
        /// The pack is saved before teardown. SavePack itself skips non-owners and unloaded state.
        /// </summary>
        protected override void OnDestroy()
        {
            SavePack();
            spectralLook?.Dispose();
            revivalRibbons?.Dispose();
            All.Remove(this);
            m_inventory.m_onChanged -= SavePack;
            base.OnDestroy();
        }

        /// <summary>
        /// Returns false until the world systems are ready and this peer owns the companion. A
        /// non-owner clears loaded and priorOwner, so regaining ownership reloads from the ZDO.
        /// Once loaded, only the pack shape and menu outfit are reconciled.
        /// </summary>
        internal bool Prepare()
        {
            if (Data == null || !ObjectDB.instance || !ZoneSystem.instance || !WorldRules.Ready) return false;
            if (!Mine) { loaded = priorOwner = false; return false; }
            // The reward ledger shapes the pack. Never freeze the shape before it exists.
            if (!AccessoryProgression.Ready(ZoneSystem.instance)) return false;
            if (priorOwner && loaded)
            {
                if (PackSizeChanged)
                {
                    bool moved = UpdateCargoSpace();
                    RefreshAccessories();
                    if (moved) WritePack();
                }
                FinishMenuOutfit();
                return true;
            }
            string generated = null;
            // An empty stored name marks an unborn companion. ForBirth may return null, and the
            // birth is retried on a later tick.
            if (Data.GetString(NameKey, "").Length == 0)
            {
                generated = CompanionNames.ForBirth(Data, ref nextNameRequest);
                if (generated == null) return false;
            }

            // The row count makes cargo index 95 fit, giving room for indices 0 to 95.
            int cargoWidth = m_inventory.GetWidth();
            m_inventory.SetHeight(CompanionSlots.CargoPosition(cargoWidth, 95).y + 1);
            WaitingForFloor();
            // `loading` stays true while items load and equip, so SavePack ignores the inventory
            // change events this fires; finally resets it.
            loading = true;
            try
            {
                ZDO data = Data;
                lamp = previousRight = previousLeft = null;
                torchOpponent = null;
                handsOnBack = data.GetBool(HandsOnBackKey, false);
                gestureAfterStowing = null;
                RememberOrigin();
                // Created once, as a GUID in 32-digit "N" format.
                if (string.IsNullOrEmpty(SoulId)) data.Set("zsf_soulId", Guid.NewGuid().ToString("N"));
                if (Patron != 0)
                {
                    data.Set("zsf_hiredOnce", true);
                    data.Set("zsf_lastPatron", Patron);
                }
                Brain.RestoreDisposition(this);
                // Tier comes from the origin biome, capped at world tier for origins where hiring
                // is not allowed. A menu outfit issues tier 0 gear. If no regional kit issues
                // gear, Gear.Outfit and provisions are used.
                if (generated != null)
                {
                    int seed = data.GetInt(SeedKey, 0);
                    int tier = Gear.InBiome(Origin);
                    // Rare off-coast volunteers stay below native biome gear.
                    if (!Recruitment.CanHire(Origin)) tier = Math.Min(tier, Gear.WorldTier());
                    data.Set(TierKey, tier);
                    RegionalKit regional = RegionalKit.Saved(this) ?? RegionalKit.Roll(Origin, seed);
                    // Birth gear adapts to the frontier that produced the companion.
                    int issue = data.GetBool("zsf_menuOutfit", false) ? 0 : tier;
                    if (regional == null || !regional.IssueAtBirth(this, issue))
                    {
                        Gear.Outfit(this, issue);
                        IssueProvisions(regional ?? RegionalKit.Legacy(Origin));
                    }
                    WritePack();
                    data.Set(SupplyOriginKnown, true);
                    data.Set(NameKey, generated);
                }
                else
                {
                    // Without a saved pack there is nothing to load, so the companion stays
                    // unloaded.
                    string saved = data.GetString(Pack, "");
                    if (string.IsNullOrEmpty(saved)) return false;

                    UnequipAllItems();
                    m_inventory.Load(new ZPackage(Convert.FromBase64String(saved)));
                    BackupClosedUtilities(saved);
                    // A one-time slot migration. The pre-migration pack is copied once to
                    // "zvc_beforePackSlots", then items are arranged.
                    if (!data.GetBool("zvc_packSlots_v1", false))
                    {
                        if (data.GetString("zvc_beforePackSlots", "").Length == 0)
                            data.Set("zvc_beforePackSlots", saved);
                        CompanionSlots.Arrange(m_inventory);
                    }
                    LoadKit(saved);
                    MigrateSupplies(saved);
                    MigrateRecruitRations(saved);
                    foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
                        PrepareWeapon(item);
                    // The array snapshot guards the loop while equipping changes items. Each item
                    // flagged equipped in the save has its flag cleared and is equipped again.
                    foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToArray())
                    {
                        item.m_equipped = false;
                        EquipItem(item, false);
                    }
                    RestoreBaseEquipment();
                    // Clearing lastPack stops the next WritePack from skipping.
                    lastPack = null;
                }

                // The flag is set only after the pack is written, so the migration write happens
                // once.
                if (!data.GetBool("zvc_packSlots_v1", false))
                {
                    WritePack();
                    data.Set("zvc_packSlots_v1", true);
                }

                FinishMenuOutfit();
                LoadResources();
                LoadMeals();
                LoadDrinks();
                ResetLoadedWeapon();
                equipmentTarget = sightTarget = null;
                nextSightCheck = nextEquipmentCheck = 0f;
                ApplyAppearance();
                sampledLeader = null;
                // If UpdateCargoSpace moved items, the pack is rewritten; WritePack refreshes
                // supply alerts itself.
                loaded = priorOwner = true;
                bool moved = UpdateCargoSpace();
                RefreshAccessories();
                if (moved) WritePack();
                else RefreshSupplyAlerts();
                return true;
            }
            finally
            {
                loading = false;
                if (loaded) PublishGooOutfit();
            }
        }

        /// <summary>
        /// Copies the saved pack once to BeforeUtilityProgression when any item sits in a utility
        /// slot whose rank is above the unlocked accessory count.
        /// </summary>
        private void BackupClosedUtilities(string saved)
        {
            if (string.IsNullOrEmpty(saved))
                return;
            if (Data.GetString(BeforeUtilityProgression, "").Length == 0
                && m_inventory.GetAllItems().Any(i => CompanionSlots.UtilityRank(
                    CompanionSlots.Index(m_inventory, i.m_gridPos)) > AccessoryProgression.Count))
                Data.Set(BeforeUtilityProgression, saved);
        }

        /// <summary>
        /// Caches the current counts, then relocates every item in an unavailable slot. Locked
        /// utility items go to an open accessory slot if there is one. Others go to the first empty
        /// cargo slot, scanning from a shared index so earlier slots are not rescanned. Returns
        /// whether anything moved.
        /// </summary>
        private bool UpdateCargoSpace()
        {
            // Fewer accessories than last time means some utility slots just closed, so their
            // contents are backed up first.
            if (packedUtilities > AccessoryProgression.Count) BackupClosedUtilities(Data.GetString(Pack, ""));
            packedUtilities = AccessoryProgression.Count;
            packedCapacity = CompanionSlots.Capacity;
            excessCargo = false;
            int cargoIndex = 0;
            int backpackWidth = m_inventory.GetWidth();
            bool moved = false;
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                if (CompanionSlots.Available(m_inventory, item.m_gridPos)) continue;
                if (CompanionSlots.UtilityRank(CompanionSlots.Index(m_inventory,
                        item.m_gridPos)) > packedUtilities && FindAccessorySlot(item, out Vector2i open))
                {
                    item.m_gridPos = open;
                    moved = true;
                    continue;
                }
                while (cargoIndex < packedCapacity)
                {
                    Vector2i target = CompanionSlots.CargoPosition(backpackWidth, cargoIndex++);
                    if (m_inventory.GetItemAt(target.x, target.y) != null) continue;
                    // Before the first cargo move, the current pack is kept once under
                    // "zvc_packBeforeResize35".
                    if (!moved && Data.GetString("zvc_packBeforeResize35", "").Length == 0)
                        Data.Set("zvc_packBeforeResize35", Data.GetString(Pack, ""));
                    item.m_gridPos = target;
                    moved = true;
                    break;
                }
                // An item still in an unavailable slot marks the pack as over capacity, which
                // makes SavePack reconcile it again.
                if (!CompanionSlots.Available(m_inventory, item.m_gridPos)) excessCargo = true;
            }
            return moved;
        }

        /// <summary>
        /// Only the loaded owner saves, and never during loading. The pack shape is reconciled
        /// before meals, resources and the pack are written.
        /// </summary>
        internal void SavePack()
        {
            if (!Mine || !loaded || loading) return;
            if (excessCargo || PackSizeChanged) UpdateCargoSpace();
            StoreMeals();
            PublishResources();
            WritePack();
        }

        /// <summary>
        /// Runs only on the patron's own client while the menu outfit flag is set; the flag is
        /// cleared and the pack is written after outfitting.
        /// </summary>
        private void FinishMenuOutfit()
        {
            if (!Data.GetBool("zsf_menuOutfit", false) || !Player.m_localPlayer
                || Player.m_localPlayer.GetPlayerID() != Patron) return;
            OutfitAtHire(Player.m_localPlayer);
            Data.Set("zsf_menuOutfit", false);
            WritePack();
        }

        /// <summary>
        /// Derived inventory state and alerts are refreshed on every call. The write is skipped
        /// when the ZDO already holds lastPack and the contents snapshot still matches. The ZDO is
        /// set only when the string differs, but PackRevision rises on every write that is not
        /// skipped.
        /// </summary>
        private void WritePack()
        {
            RefreshMagicInventory();
            RefreshSupplyAlerts();
            if (lastPack != null && lastPack == Data.GetString(Pack, "") && savedContents.Matches(m_inventory))
                return;
            ZPackage package = new ZPackage();
            SavePackWithTravelGear(package);
            string encoded = Convert.ToBase64String(package.GetArray());
            if (lastPack != encoded || Data.GetString(Pack, "") != encoded)
                Data.Set(Pack, encoded);
            lastPack = encoded;
            savedContents.Capture(m_inventory);
            PackRevision++;
        }

        /// <summary>
        /// Visual and per-frame steps run on every peer; the rest runs at most every 0.7 s.
        /// </summary>
        private void Update()
        {
            if (Data == null) return;
            if (revivalAura) AdvanceRevivalAura();
            TickPatronKick();
            if (gestureAfterStowing != null) FinishStowing();
            Hearts();
            if (!Mine) priorOwner = loaded = false;
            if (Time.time < nextTick) return;
            nextTick = Time.time + 0.7f;
            // A spirit or a dying companion can neither be targeted nor target others.
            m_aiSkipTarget = m_aiCannotTargetOthers = Spirit || PendingDeath;
            UpdateSpiritAppearance();
            UpdateRevivalAura();
            CheckLocalSupplyNotice();
            if (!Prepare()) return;
            RefreshAccessories();
            if (PendingDeath)
            {
                FinishDeath();
                return;
            }

            if (Spirit)
            {
                if (!TryBedReturn()) UpdateSpirit();
                return;
            }

            EnsureCommission();
            DeliverOutstandingProvisions();

            if (pendingOutfit) RestoreBaseEquipment();
            RefreshDrinks();
            CheckConditions();
            if (WaitingForFloor()) return;
            // Without a patron the stored tier is used; with one, at least the world tier.
            int tier = Patron == 0 ? Data.GetInt(TierKey, 0)
                : Math.Max(Data.GetInt(TierKey, 0), Gear.WorldTier());
            // Tier 2 at world level 1 gives (85 + 70) × 2 = 310 base health.
            float baseHealth = (85f + 35f * tier) * (1 + Game.m_worldLevel);
            float wanted = baseHealth + FoodBonus(FoodHealth);
            // A base change rescales current health: a base of 155 rising to 310 turns 100 health
            // into 200. On the first check with no food bonus, health is set from the current
            // percentage. The result is capped at the new maximum.
            if (Mathf.Abs(GetMaxHealth() - wanted) > 0.1f)
            {
                float health = GetHealth();
                if (previousBaseHealth > 0f && previousBaseHealth != baseHealth)
                    health *= baseHealth / previousBaseHealth;
                else if (previousBaseHealth == 0f && FoodBonus(FoodHealth) == 0f)
                    health = wanted * Mathf.Clamp01(GetHealthPercentage());
                SetMaxHealth(wanted);
                SetHealth(Mathf.Min(wanted, health));
            }
            previousBaseHealth = baseHealth;
            RefreshHandler();
            ExchangeCombatAdvice();
            UpdateDance();
            bool talking = Dialogue.ConversationPartner(this);
            if (!Dancing && !talking) TravelTick();
            UpdateLamp();
            CheckCarryCall();
            RestPose pose = Pose;
            TryDrink();
            // Bed poses stop before orders and voice. Other rest poses also skip gathering and
            // pack saves.
            if (pose == RestPose.Bed || pose == RestPose.CampBed) return;
            if (pose == RestPose.None) Brain.UpdateOrder(this);
            if (!talking) UpdateVoice();
            if (pose != RestPose.None) return;
            CollectGroundResources();
            if (Time.time >= nextPackCheck)
            {
                // The pack is saved every 1.5 s while the brain has a target and every 10 s
                // otherwise.
                nextPackCheck = Time.time + (Brain.GetTargetCreature() ? 1.5f : 10f);
                SavePack();
            }
        }

        public override string GetHoverName()
        {
            string name = DisplayName;
            // The French and English strings are passed to Plugin.Text together.
            return Spirit ? string.Format(Plugin.Text("Esprit de {0}", "Spirit of {0}"), name) : name;
        }

        public override string GetHoverText()
        {
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                + Plugin.Text("Parler", "Talk"));
        }

        /// <summary>
        /// Only a press (not a hold) by the local player opens the dialogue.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer || Data == null) return false;
            Dialogue.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Requires a living, non-teleporting player within 5.5 units who is not hostile. A spirit
        /// only talks when no offer is active or it is reserved for this player; otherwise
        /// MayInteract decides.
        /// </summary>
        internal bool CanTalk(Player p)
        {
            if (p == null || p.IsDead() || p.IsTeleporting() || Data == null || PendingDeath
                || Vector3.Distance(p.transform.position, transform.position) > 5.5f)
                return false;
            return (Spirit ? !OfferActive || ReservedFor(p) : MayInteract(p)) && !HostileTo(p);
        }

        /// <summary>
        /// Sends the player's ZDOID through "ZSF_Request"; GrantControl handles it.
        /// </summary>
        internal void AskControl(Player player)
            => m_nview.InvokeRPC("ZSF_Request", player.GetZDOID());

        /// <summary>
        /// A dialogue lease kept in the ZDO. Ticks are 100 ns, so 20,000,000 is 2 s and 50,000,000
        /// is 5 s. Another peer's unexpired lease blocks. The lease is renewed to 5 s only when
        /// under 2 s remain, so an active holder writes about every 3 s.
        /// </summary>
        internal bool HoldDialogue(Player p)
        {
            if (!CanTalk(p) || !Mine || !Prepare()) return false;
            long now = ZNet.instance.GetTime().Ticks;
            long self = ZNet.GetUID();
            if (Data.GetLong("zsf_leaseEnd", 0) > now && Data.GetLong("zsf_leasePeer", 0) != self) return false;
            // Roll an active holder forward every tick without storing a timestamp every tick.
            if (Data.GetLong("zsf_leaseEnd", 0) < now + 20000000L)
            {
                Data.Set("zsf_leasePeer", self);
                Data.Set("zsf_leaseEnd", now + 50000000L);
            }
            return true;
        }

        /// <summary>
        /// Only the owning peer that holds the lease clears it, by setting the end to 0.
        /// </summary>
        internal void EndDialogue()
        {
            if (Mine && Data.GetLong("zsf_leasePeer", 0) == ZNet.GetUID()) Data.Set("zsf_leaseEnd", 0L);
        }
    }
}
