/*
 * Prepares and gates this companion's attacks, raises supply and burn or poison alerts, plays war
 * cries, keeps its bound starting kit, and paces camp and travel advice. UpdateReadiness draws a
 * bow or reloads a crossbow ahead of time, and StartAttack refuses a bow shot until that draw is
 * complete. The owning client decides most state and stores it in the ZDO: alert flags, condition
 * bits, cooldown timestamps, the loaded flag and the serialised kit. Other clients read those
 * values, and events reach every client by RPC ("ZVC_Exposure25", "ZVC_Salute25",
 * "ZVC_FieldAdvice48"), where HearCondition, HearSalute and HearAdvice first check VoiceAuthority
 * and then show the reaction locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    public sealed partial class Companion : Humanoid, Interactable
    {
        // ---- Animation funnel ---------------------------------------------
        public override bool IsWeaponLoaded() =>
            !Mine ? Data?.GetBool(ZDOVars.s_weaponLoaded) ?? false : loadedCrossbow != null && loadedCrossbow == GetCurrentWeapon();

        /// <summary>
        /// Called with the frame time. It prepares only archery weapons that draw or reload, and
        /// only while a visible, allowed target is in range; any interruption cancels the
        /// preparation through StopPreparing.
        /// </summary>
        private void UpdateReadiness(float dt)
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            // Switching weapons abandons the preparation of the previous one.
            if (preparing != null && preparing != weapon) StopPreparing();
            // A crossbow already stored in loadedCrossbow needs no further reload until it is
            // fired.
            if (CombatTactics.Role(weapon) != WeaponRole.Archery || loadedCrossbow == weapon) return;
            Attack attack = weapon.m_shared.m_attack;
            if (!attack.m_bowDraw && !attack.m_requiresReload) return;

            bool talking = Dialogue.ConversationPartner(this);
            // During a conversation there is no target, so the check below cancels any
            // preparation.
            Character target = talking ? null : Brain.GetTargetCreature();
            if (!(bool)target || target.IsDead() || !Brain.AllowsTarget(target) || Withdrawing || InAttack() || IsStaggering() ||
                IsKnockedBack() || (m_currentAttack != null && !m_currentAttack.IsDone()))
            {
                if (preparing != null) StopPreparing();
                return;
            }

            // Range, repair, ammunition and line of sight are rechecked at most
            // every 0.15 seconds unless the weapon or target changes.
            if (sightTarget != target || sightWeapon != weapon || Time.time >= nextSightCheck)
            {
                sightTarget = target;
                sightWeapon = weapon;
                nextSightCheck = Time.time + 0.15f;
                // Example: an attack range of 30 plus a target radius of 0.5 plus 3 gives 33.5 m.
                // Squared distances are compared, so no square root is taken.
                float range = weapon.m_shared.m_aiAttackRange + target.GetRadius() + 3f;
                inSight = (target.transform.position - transform.position).sqrMagnitude <= range * range &&
                          CombatTactics.InRepair(weapon) && CombatTactics.Supplied(m_inventory, weapon) &&
                          Brain.CanSeeTarget(target);
            }
            if (!inSight) { if (preparing != null) StopPreparing(); return; }
            if (preparing == null)
            {
                // If ammunition cannot be loaded or the draw cannot start, preparing stays null
                // and the whole attempt repeats on the next call.
                if (!LoadPermittedAmmo(weapon, target) || !attack.StartDraw(this, weapon)) return;
                preparing = weapon;
                // Reload weapons animate through their reload state and draw weapons through their
                // draw state; either is set only when the name is not empty.
                string state = attack.m_requiresReload ? attack.m_reloadAnimation : attack.m_drawAnimationState;
                if (!string.IsNullOrEmpty(state)) m_zanim.SetBool(state, true);
            }

            // Reload time scales with the weapon skill.
            // Draw weapons build up their normal draw time.
            if (attack.m_requiresReload)
            {
                // Reload time adds up over calls until it reaches the skill-scaled reload
                // duration.
                reloadProgress += dt;
                if (reloadProgress < CombatTactics.ReloadSeconds(attack.m_reloadTime, GetSkillFactor(weapon.m_shared.m_skillType)))
                    return;
                // After the reload completes, the weapon counts as loaded. The ZDO flag is what
                // IsWeaponLoaded reads on clients that do not own this companion.
                StopPreparing();
                loadedCrossbow = weapon;
                Data.Set(ZDOVars.s_weaponLoaded, true);
                if (!string.IsNullOrEmpty(attack.m_reloadAnimation))
                    m_zanim.SetTrigger(attack.m_reloadAnimation + "_done");
            }
            else if (m_attackDrawTime == 0f || GetAttackDrawPercentage() < 1f)
            {
                // A zero draw time always lets the first tick start the draw. After that, drawing
                // continues until GetAttackDrawPercentage reaches 1, and StartAttack waits for
                // that value.
                m_attackDrawTime += dt;
                if (!string.IsNullOrEmpty(attack.m_drawAnimationState))
                    m_zanim.SetFloat("drawpercent", GetAttackDrawPercentage());
            }
        }

        /// <summary>Fires only a permitted attack; a drawn bow must be fully drawn.</summary>
        public override bool StartAttack(Character target, bool secondaryAttack)
        {
            // Talking, withdrawing, sneaking, evading or being called back cannot fire.
            if (Spirit || PendingDeath || Dialogue.ConversationPartner(this) || Withdrawing ||
                (Brain && (Brain.Sneaking || Brain.Evading || Brain.CalledBack || (target && !Brain.AllowsTarget(target)))))
                return false;
            // Only the owner calls ReadyForDanger, and it runs before the rally, torch, defence
            // and ammunition checks that can still refuse the attack.
            if (Mine && target) ReadyForDanger();
            // While a raised-weapon war cry is still playing, a distant rally
            // target is not attacked yet.
            if (target && Time.time < rallyUntil - 0.62f &&
                (rallyPose == BattlePose.LiftLeft || rallyPose == BattlePose.LiftRight) &&
                target == rallyTarget && GetCurrentWeapon() == rallyWeapon &&
                (target.transform.position - transform.position).sqrMagnitude > 25f)
                return false;

            // A torch attacks only its assigned torchOpponent, and only when that target's damage
            // modifiers pass WeakToFire.
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            if (HoldingPatronKick || (IsTorch(weapon) && (!target || target != torchOpponent ||
                !WeakToFire(target.GetDamageModifiers(null)))))
                return false;
            // The brain can keep this target in reserve for defence, which vetoes the attack.
            if (target && Brain && Brain.ReserveDefence(target, weapon, secondaryAttack)) return false;
            bool ranged = CombatTactics.Role(weapon) == WeaponRole.Archery;
            // A ranged attack needs a target, an unblocked shot and permitted ammunition loaded
            // first.
            if (ranged && (!target || Brain.BlockedShot(target) || !LoadPermittedAmmo(weapon, target))) return false;
            // A secondary attack skips the full-draw requirement.
            bool bow = !secondaryAttack && CombatTactics.Role(weapon) == WeaponRole.Archery && weapon.m_shared.m_attack.m_bowDraw;
            if (bow && (preparing != weapon || GetAttackDrawPercentage() < 1f)) return false;
            bool fired = base.StartAttack(target, secondaryAttack);
            // shotTarget is recorded only for ranged shots and is cleared for melee. A refused
            // attack returns at once and leaves shotTarget unchanged.
            if (fired) shotTarget = ranged ? target : null;
            else return fired;
            // Clearing the bow preparation makes UpdateReadiness draw again from the start before
            // the next shot.
            if (bow) StopPreparing();
            return fired;
        }

        /// <summary>
        /// Aims straight at the centre point of the brain's current target, and uses the base aim
        /// when there is no brain or no target.
        /// </summary>
        public override Vector3 GetAimDir(Vector3 origin)
        {
            Character target = Brain ? Brain.GetTargetCreature() : null;
            return target ? (target.GetCenterPoint() - origin).normalized : base.GetAimDir(origin);
        }

        // ---- World assistance alerts as health-bar corner pips -------------
        internal bool LowAmmo => Patron != 0L && !Spirit && !PendingDeath && Data.GetBool(LowAmmoKey, false);
        /// <summary>
        /// These flags are written only by the owner in RefreshSupplyAlerts but can be read on any
        /// client. They are false without a patron, while a spirit, or during a pending death.
        /// </summary>
        internal bool NoFood => Patron != 0L && !Spirit && !PendingDeath && Data.GetBool(NoFoodKey, false);
        /// <summary>
        /// Each alert kind shows only when its plugin setting is on.
        /// </summary>
        internal bool ShowSupplyMark => (Plugin.AmmoAlerts.Value && LowAmmo) || (Plugin.FoodAlerts.Value && NoFood);
        /// <summary>
        /// An item uses ammunition only if it is an archery weapon that names an ammo type.
        /// </summary>
        private static bool UsesAmmunition(ItemDrop.ItemData item) =>
            item?.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_ammoType) &&
            CombatTactics.Role(item) == WeaponRole.Archery;

        /// <summary>
        /// If the equipped weapon uses ammunition, it alone decides the result. Otherwise the
        /// result is true only when some launcher exists in the pack or kit and none of them is
        /// stocked, and false when there is no launcher at all.
        /// </summary>
        private bool ShortOnAmmunition()
        {
            // Equipped launcher first, then any launcher in the pack or the
            // bound kit. Ten shots counts as enough.
            var cargo = m_inventory.GetAllItems();
            // The equipped weapon is checked before doing a full kit/pack scan.
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            if (UsesAmmunition(weapon))
            {
                return !Stocked(weapon);
            }

            // Start without assuming a ranged weapon: most companions carry melee gear.
            bool hasLauncher = false;
            // The kit is scanned only when no pack launcher is stocked. Both local functions share
            // hasLauncher and cargo.
            if (SuppliedLauncher(cargo) || SuppliedLauncher(BoundKit.GetAllItems()))
                return false;
            return hasLauncher;

            bool SuppliedLauncher(List<ItemDrop.ItemData> items)
            {
                foreach (ItemDrop.ItemData item in items)
                {
                    if (!UsesAmmunition(item)) continue;
                    hasLauncher = true;
                    if (Stocked(item)) return true;
                }
                return false;
            }

            bool Stocked(ItemDrop.ItemData launcher)
            {
                int shots = 0;
                // Ammunition is counted only in the pack, even for a launcher found in the kit.
                // Example: 6 and 5 arrows of the matching ammo type give 11 shots.
                foreach (ItemDrop.ItemData item in cargo)
                {
                    ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
                    if ((type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable) &&
                        item.m_shared.m_ammoType == launcher.m_shared.m_ammoType)
                        shots += item.m_stack;
                    // The count returns as soon as the running total reaches ArrowAlert.Threshold.
                    if (shots >= ArrowAlert.Threshold) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Recomputes both alerts on the owner and writes each ZDO flag only when its value
        /// changes.
        /// </summary>
        private void RefreshSupplyAlerts()
        {
            ZDO data = Data;
            // Only the owner writes the alerts; other clients read them from the ZDO.
            if (!Mine || data == null) return;
            bool active = Patron != 0L && !Spirit && !PendingDeath;
            bool low = active && ShortOnAmmunition();
            // The companion is hungry when no pack item passes Gear.ReadyFood.
            bool hungry = active && !m_inventory.GetAllItems().Exists(Gear.ReadyFood);
            if (data.GetBool(LowAmmoKey) != low) data.Set(LowAmmoKey, low);
            if (data.GetBool(NoFoodKey) != hungry) data.Set(NoFoodKey, hungry);
        }

        // ---- Condition complaints and war cry -----------------------------
        internal bool ShowingCondition => Time.unscaledTime < captionUntil;

        /// <summary>
        /// Each new opponent is handled once. A null enemy clears noticedTarget, so the same enemy
        /// can be noticed again later.
        /// </summary>
        internal void NoticeNewOpponent(Character enemy)
        {
            if (enemy == noticedTarget) return;
            noticedTarget = enemy;
            if (!enemy) return;
            // A weak enemy is only announced when another hostile creature is
            // near, and only once the companion can actually see it.
            if (WorldRules.WarChance <= 0f || (triedRally && Time.time - lastFighting <= 8f) || enemy.IsDead() || !Brain.AllowsTarget(enemy)) return;
            // For a weak enemy, another untamed, living AI character must be within 20 m (400 is
            // 20 squared) and count as an enemy of the brain.
            if (!enemy.IsBoss() && enemy.GetLevel() <= 1)
            {
                bool ally = false;
                foreach (Character c in Character.GetAllCharacters())
                    if (c && c != this && c != enemy && c.GetBaseAI() && !c.IsDead() && !c.IsTamed() &&
                        (c.transform.position - transform.position).sqrMagnitude < 400f && Brain.IsEnemy(c))
                    { ally = true; break; }
                if (!ally) return;
            }
            // The voice is updated only once the enemy is in sight.
            if (Brain.CanSeeTarget(enemy)) UpdateVoice();
        }

        /// <summary>
        /// Condition bits are 1 for burning and 2 for poison. The ZDO keeps the last mask, so only
        /// a condition that newly starts triggers a reaction.
        /// </summary>
        private void CheckConditions()
        {
            int now = ((m_seman.HaveStatusEffect(SEMan.s_statusEffectBurning) ? 1 : 0) |
                       (m_seman.HaveStatusEffect(SEMan.s_statusEffectPoison) ? 2 : 0));
            int before = Data.GetInt(ConditionsKey);
            if (now == before) return;
            Data.Set(ConditionsKey, now);

            // Example: going from 1 to 3 gives fresh = 2. Going from 1 to 0 stores the 0, but
            // fresh is 0, so nothing is voiced.
            int fresh = now & ~before;
            if (fresh == 0) return;
            // The companion visibly reacts at once; each complaint is voiced at
            // most once every twelve seconds.
            StopSocialGesture();
            EndSong();
            long time = ZNet.instance.GetTime().Ticks;
            // Uses network time in ticks, so the twelve-second spacing is measured on the same
            // clock for every client that reads the stored timestamps.
            bool Due(int key) => time - Data.GetLong(key) >= 12 * TimeSpan.TicksPerSecond;
            int mask = 0;
            if ((fresh & 1) != 0 && Due(FireSaid)) { Data.Set(FireSaid, time); mask |= 1; }
            if ((fresh & 2) != 0 && Due(PoisonSaid)) { Data.Set(PoisonSaid, time); mask |= 2; }
            // Only the complaints that passed their cooldown are sent to every client.
            if (mask != 0) m_nview.InvokeRPC(ZNetView.Everybody, "ZVC_Exposure25", mask);
        }

        /// <summary>
        /// Shows the complaint caption only for a valid mask from 1 to 3, with subtitles enabled,
        /// to a local player within 32 m.
        /// </summary>
        private void HearCondition(long sender, int mask)
        {
            if (!VoiceAuthority(sender) || mask < 1 || mask > 3 || !Plugin.Subtitles.Value ||
                !Chat.instance || !Hud.instance || !Player.m_localPlayer ||
                (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 32f * 32f)
                return;
            // While a caption still shows, a new mask merges with it. Example: a burning caption
            // showing (1) plus poison (2) gives 3, which shows both lines.
            captionMask = ShowingCondition ? captionMask | mask : mask;
            captionUntil = Time.unscaledTime + 3.6f;
            string burning = Plugin.Text("Aaah ! Je brûle !", "Aaah! I'm burning!");
            string poison = Plugin.Text("Un nuage toxique !!", "A toxic cloud!!");
            string complaint = captionMask == 3 ? burning + "\n" + poison : captionMask == 1 ? burning : poison;
            Chat.instance.SetNpcText(gameObject, GetHeadPoint() - transform.position + Vector3.up * 0.43f,
                32f, 3.6f, "", complaint);
        }

        // ---- War cry / rallying shout -------------------------------------
        internal static BattlePose PoseFor(ItemDrop.ItemData weapon, bool left)
        {
            // Magic and archery weapons raise the weapon on their hand, one-handed melee swords,
            // clubs, spears and axes are shouldered, and every other weapon has no pose.
            if (weapon == null) return BattlePose.None;
            if (MagicWeapon(weapon) || CombatTactics.Role(weapon) == WeaponRole.Archery)
                return left ? BattlePose.LiftLeft : BattlePose.LiftRight;
            if (weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                CombatTactics.Role(weapon) != WeaponRole.Melee)
                return BattlePose.None;
            return weapon.m_shared.m_skillType switch
            {
                Skills.SkillType.Swords or Skills.SkillType.Clubs or
                Skills.SkillType.Spears or Skills.SkillType.Axes => left ? BattlePose.ShoulderLeft : BattlePose.ShoulderRight,
                _ => BattlePose.None,
            };
        }

        /// <summary>
        /// Returns true only when the cry is actually voiced. It also keeps the fight window:
        /// lastFighting and combatOpened track when the current fight began.
        /// </summary>
        private bool TryBattleCry(Character enemy, int otherAttackers)
        {
            // Only the opening seconds of a fight may start a cry. A weak enemy
            // alone is not worth one.
            float now = Time.time;
            // A gap of more than 8 seconds since the last call starts a new fight and allows one
            // new attempt.
            if (now - lastFighting > 8f) { combatOpened = now; triedRally = false; }
            lastFighting = now;
            // The cry must start within 6 seconds of the fight opening, at most once per fight,
            // against a non-player, untamed enemy, while the companion is free to act and has no
            // burning or poison condition.
            if (WorldRules.WarChance <= 0f || triedRally || now < rallyReadyAt || now - combatOpened > 6f ||
                enemy is Player || enemy.IsTamed() || ((!enemy.IsBoss() && enemy.GetLevel() <= 1 && otherAttackers == 0) ||
                (Pose != RestPose.None || Committed || Withdrawing || Brain.Evading || InDodge() || IsStaggering() ||
                 !Brain.AllowsTarget(enemy) || Data.GetInt(ConditionsKey) != 0))) return false;
            // The attempt is used up before the rolls, so a failed roll is not retried in this
            // fight.
            triedRally = true;

            // At most one roll a minute, and none while a nearby companion
            // cried out in the last eight seconds.
            long time = ZNet.instance.GetTime().Ticks;
            // The minute cooldown is stored even when a nearby cry or the chance roll suppresses
            // this one.
            if (time - Data.GetLong(WarRoll) < 60 * TimeSpan.TicksPerSecond) return false;
            Data.Set(WarRoll, time);
            // Another companion within 20 m that cried out in the last 8 seconds suppresses this
            // cry.
            foreach (Companion other in All)
                if (other && other != this && other.Data != null &&
                    (other.transform.position - transform.position).sqrMagnitude < 400f &&
                    time - other.Data.GetLong(WarSaid) < 8L * TimeSpan.TicksPerSecond)
                    return false;
            // WarChance is a percentage. Example: 25 passes when Random.value is below 0.25, and
            // values of 100 or more always pass.
            if (WorldRules.WarChance < 100f &&
                UnityEngine.Random.value >= WorldRules.WarChance / 100f)
                return false;
            Data.Set(WarSaid, time);

            rallyWeapon = GetCurrentWeapon();
            // The left-side pose is used when the weapon is held in the left hand.
            rallyPose = PoseFor(rallyWeapon, rallyWeapon != null && rallyWeapon == m_leftItem);
            rallyTarget = enemy;
            // StartAttack holds back a target more than 5 m away while Time.time is below
            // rallyUntil minus 0.62, which is the first 0.63 seconds of this 1.25-second window.
            rallyUntil = now + 1.25f;
            // The pose and the stable hash of the weapon prefab name go to every client, where
            // HearSalute plays them.
            if (rallyPose != BattlePose.None)
                m_nview.InvokeRPC(ZNetView.Everybody, "ZVC_Salute25", (int)rallyPose,
                    StringExtensionMethods.GetStableHashCode(rallyWeapon.m_dropPrefab.name));
            // Bosses get an oath; other enemies the ordinary rally call.
            if (enemy.IsBoss())
            {
                int count = Voices.Takes(Line.BossOath);
                SayTake(Line.BossOath, NextVerse(LastBossOath, count, count), true);
            }
            else
                Speak(Line.Rally, true);
            criedAt = enemy; lastWarning = now;
            return true;
        }

        /// <summary>
        /// Returns the rally pose only inside the rally window, for the same living target and
        /// weapon, while the companion is on the ground and is not dodging, staggering, withdrawing
        /// or committed.
        /// </summary>
        internal BattlePose RallyFor(Character enemy)
        {
            if (Time.time >= rallyUntil || enemy != rallyTarget || !enemy || enemy.IsDead() ||
                Withdrawing || Committed || InDodge() || IsStaggering() || !IsOnGround() ||
                GetCurrentWeapon() != rallyWeapon) return BattlePose.None;
            return rallyPose;
        }

        private void HearSalute(long sender, int pose, int weapon)
        {
            // Poses outside 1 to 4 are ignored, as are headless batch mode and non-humanoid
            // animators.
            if (!VoiceAuthority(sender) || pose < 1 || pose > 4 || Application.isBatchMode ||
                !m_animator || !m_animator.isHuman) return;
            // One BattleSalute component is added on first use and reused for later salutes.
            if (!salute) salute = gameObject.AddComponent<BattleSalute>();
            salute.StartPose(this, m_animator, (BattlePose)pose, weapon);
        }

        internal bool IsPersonalItem(ItemDrop.ItemData item) => item != null &&
            (Gear.Bound(item) || BoundKit.ContainsItem(item));

        /// <summary>
        /// Returns the first kit item of the given type, or null when there is none.
        /// </summary>
        internal ItemDrop.ItemData BasePiece(ItemDrop.ItemData.ItemType type) =>
            BoundKit.GetAllItems().Find(i => i.m_shared.m_itemType == type);

        /// <summary>Only a companion who actually spawned in the Mountains carries
        /// and wears a wolf cape, and only while the kit has no shoulder piece.</summary>
        internal bool EnsureWolfCape()
        {
            // A shoulder piece already in the kit prevents a second cape.
            if (Origin != Heightmap.Biome.Mountain || BasePiece(ItemDrop.ItemData.ItemType.Shoulder) != null) return false;
            ItemDrop.ItemData cape = Gear.NewItem("CapeWolf", 1);
            if (cape == null) return false;
            // The cape is tagged with this companion's SoulId, like every other kit item.
            cape.m_customData["Ellavex.SagaCompanions.Issued"] = SoulId;
            // Returns whether the kit accepted the cape; callers store the kit only on true.
            return BoundKit.AddItem(cape);
        }

        /// <summary>
        /// Serialises the kit into a ZPackage and stores its bytes as a Base64 string under KitKey.
        /// LoadKit reads the same format back.
        /// </summary>
        internal void StoreKit()
        {
            var package = new ZPackage();
            BoundKit.Save(package);
            Data.Set(KitKey, Convert.ToBase64String(package.GetArray()));
        }

        /// <summary>
        /// Rebuilds the kit from the ZDO and tags items with SoulId. It then moves tagged pack
        /// items into the kit, outfits a brand-new companion and adds a Mountains cape when
        /// eligible, saving whenever something changed.
        /// </summary>
        private void LoadKit(string oldPack)
        {
            string kit = Data.GetString(KitKey);
            pendingEquipment.Clear();
            BoundKit.RemoveAll();
            // An empty stored string leaves the kit empty.
            if (kit.Length > 0) BoundKit.Load(new ZPackage(Convert.FromBase64String(kit)));
            // Every item in the kit carries this companion's soul id.
            bool personalised = false;
            foreach (var item in BoundKit.GetAllItems())
            {
                // Items with no tag, or with the tag "1", receive this companion's SoulId.
                if (!item.m_customData.TryGetValue("Ellavex.SagaCompanions.Issued", out string owner) || owner == "1")
                {
                    item.m_customData["Ellavex.SagaCompanions.Issued"] = SoulId; personalised = true;
                }
                PrepareWeapon(item);
            }
            if (personalised)
            {
                // The kit string as it was before tagging is saved only the first time.
                if (Data.GetString("zvc_kitBeforeIdentity").Length == 0) Data.Set("zvc_kitBeforeIdentity", kit);
                StoreKit();
            }
            // Issued items still in the pack move into the kit; the pack as it
            // was before is kept once.
            ItemDrop.ItemData[] stockKit = m_inventory.GetAllItems().Where(i => i.m_customData.ContainsKey("Ellavex.SagaCompanions.Issued")).ToArray();
            // oldPack is saved only when the ZDO has no earlier copy.
            if (stockKit.Length > 0)
            {
                if (Data.GetString("zvc_packBeforeBoundKit").Length == 0)
                    Data.Set("zvc_packBeforeBoundKit", oldPack);
                foreach (var item in stockKit)
                {
                    if (item.m_customData["Ellavex.SagaCompanions.Issued"] == "1") item.m_customData["Ellavex.SagaCompanions.Issued"] = SoulId;
                    // An item is added to the kit only when the kit has no piece of its type. A
                    // failed add throws, which stops the rest of LoadKit.
                    if (BasePiece(item.m_shared.m_itemType) == null && !BoundKit.AddItem(item)) throw new InvalidOperationException("Could not move starting equipment to the companion's kit.");
                    m_inventory.RemoveItem(item);
                }
                // A pending death whose pack is now empty keeps its death event.
                if (PendingDeath && m_inventory.NrOfItems() == 0)
                    Data.Set(MigratedEmptyDeath, Data.GetString(DeathEvent));
                // Both the kit and the pack are saved after items move.
                StoreKit(); WritePack();
            }
            // A fresh outfit is given only when there was no stored kit and the kit is still
            // empty.
            if (BoundKit.NrOfItems() == 0 && kit.Length == 0)
            {
                Player patron = Player.GetPlayer(Patron);
                int tier = Data.GetInt(TierKey);
                // A companion hired before whose patron is absent starts over at tier 0.
                if (Data.GetBool("zsf_hiredOnce") == true && !patron &&
                    Origin != Heightmap.Biome.DeepNorth) tier = 0;
                // A companion from the Deep North is outfitted without a patron.
                Gear.Outfit(this, tier, Origin == Heightmap.Biome.DeepNorth ? null : patron);
            }
            if (EnsureWolfCape()) StoreKit();
        }

        /// <summary>
        /// Runs only on the owner. It first equips pending items that are still in the inventory,
        /// then fills each empty slot from the kit, and finally restores a shield beside a
        /// one-handed weapon.
        /// </summary>
        internal void RestoreBaseEquipment()
        {
            if (!Mine || Spirit || PendingDeath) return;
            // Re-equipping waits while the companion attacks or dodges.
            pendingOutfit = InAttack() || InDodge(); if (pendingOutfit) return;
            foreach (ItemDrop.ItemData item in pendingEquipment)
                if (m_inventory.ContainsItem(item)) EquipItem(item, false);
            pendingEquipment.Clear();
            foreach (ItemDrop.ItemData item in BoundKit.GetAllItems())
            {
                // Torches and shields from the kit are never equipped here. A weapon is equipped
                // only when the right hand is empty and the left hand is empty or holds a shield.
                // A utility item also needs AccessoryActive.
                bool empty = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ? m_chestItem == null :
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ? m_legItem == null :
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder ? m_shoulderItem == null :
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ? m_helmetItem == null :
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ? m_utilityItem == null && AccessoryActive(item) :
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ||
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? false :
                    item.IsWeapon() && m_rightItem == null && (m_leftItem == null || m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
                if (!empty) continue;
                // A broken kit item is repaired to its maximum durability before it is equipped.
                if (item.m_durability <= 0f) item.m_durability = item.GetMaxDurability();
                EquipItem(item, false);
            }
            if (m_leftItem == null && m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                RestoreShield();
        }

        // ---- Refuge help: paced camp speech and donated travel knowledge ---
        private bool CalmForAdvice => Patron != 0L && !Spirit && !PendingDeath && !Singing && !Dancing && !Withdrawing &&
            !Brain.Sneaking && !Brain.GetTargetCreature() && !InAttack() && !InDodge() && !IsStaggering() &&
            !IsSwimming() && Data.GetInt(ConditionsKey) == 0;

        /// <summary>
        /// 0.16 is 0.4 m/s squared. Resting means sitting in a chair, being in a pose from Ship
        /// through Bed, or standing on the ground.
        /// </summary>
        private bool RestingForAdvice => CalmForAdvice && GetVelocity().sqrMagnitude < 0.16f &&
            (Pose is RestPose.Chair or (>= RestPose.Ship and <= RestPose.Bed) ||
             (Pose == RestPose.None && IsOnGround()));

        /// <summary>Samples the followed player's biome every two seconds while
        /// they are near, and reports a biome they have just entered.</summary>
        private Heightmap.Biome ObservePassage(Player leader)
        {
            // Being out of range, dead or teleporting resets the passage tracking and makes the
            // next sample immediate.
            if (!leader || leader.IsDead() || leader.IsTeleporting() ||
                (leader.transform.position - transform.position).sqrMagnitude > 32f * 32f)
            {
                passage = default;
                nextBiomeSample = 0f;
                return Heightmap.Biome.None;
            }
            // Sampling takes place at most every two seconds; between samples the result is None.
            if (Time.time < nextBiomeSample) return Heightmap.Biome.None;
            nextBiomeSample = Time.time + 2f;
            return passage.Observe(leader.GetPlayerID(), Recruitment.At(leader.transform.position), Time.time);
        }

        private bool TryTravelAdvice(Player leader, Heightmap.Biome entered)
        {
            // Needs a newly entered biome, a calm companion and leader with no cooldown or
            // conversation, eyes within 12 m of each other, and a clear line between them.
            if (entered == Heightmap.Biome.None || !leader || !CalmForAdvice || Time.time < nextSocial ||
                Dialogue.ConversationPartner(this) || leader.InBed() || leader.InAttack() || leader.IsSwimming() ||
                (GetEyePoint() - leader.GetEyePoint()).sqrMagnitude > 12f * 12f ||
                Physics.Linecast(GetEyePoint(), leader.GetEyePoint(), CompanionAI.WallMask, QueryTriggerInteraction.Ignore))
                return false;
            long now = SocialNow;
            // Offer only a tip this patron has not already taken from someone.
            return AdviceDue(now) && BiomePassage.OffersTip(leader.GetPlayerID(), entered, now) && ShareAdvice(leader, entered, Heightmap.Biome.None, now);
        }

        /// <summary>
        /// Gives resting advice once the companion has stayed calm and still long enough and a
        /// suitable player is within 7 m.
        /// </summary>
        internal bool TryFieldAdvice()
        {
            float now = Time.time;
            // Any disturbance restarts the quiet timer.
            if (!RestingForAdvice || now < nextSocial || Dialogue.ConversationPartner(this))
            { quietSince = now; return false; }
            // Calls more than 2.5 seconds apart are not treated as continuous, so the quiet timer
            // restarts.
            if (now - lastQuietCheck > 2.5f) quietSince = now;
            lastQuietCheck = now;
            // The required quiet time is 20 to 35 seconds, taken from the low four seed bits.
            // Example: seed & 15 = 7 gives 27 seconds. Later checks wait at least 3 seconds.
            if (now - quietSince < 20f + (Data.GetInt(SeedKey) & 15) || now < nextAdviceCheck) return false;
            nextAdviceCheck = now + 3f;
            long seconds = SocialNow;
            if (!AdviceDue(seconds)) return false;
            Player listener = null;
            // The first matching player is the listener. That player must be alive, awake, nearly
            // still, not hostile, within 7 m and in clear view.
            foreach (var player in Player.GetAllPlayers())
                if (player && !player.IsDead() && !player.InBed() && !player.IsTeleporting() && !player.InAttack() &&
                    player.GetVelocity().sqrMagnitude <= 1f && !HostileTo(player) &&
                    (player.transform.position - transform.position).sqrMagnitude <= 7f * 7f &&
                    !Physics.Linecast(GetEyePoint(), player.GetEyePoint(), CompanionAI.WallMask, QueryTriggerInteraction.Ignore)) { listener = player; break; }
            if (!listener) { quietSince = now; return false; }
            return ShareAdvice(listener, Recruitment.At(transform.position), Origin, seconds);
        }

        /// <summary>
        /// True when no advice has been given yet or AdviceInterval has passed, measured in
        /// SocialNow units.
        /// </summary>
        private bool AdviceDue(long seconds)
        {
            long own = Data.GetLong(LastAdvice);
            return own <= 0L || seconds - own >= AdviceInterval;
        }

        /// <summary>
        /// Advice is refused when any other companion within 16 m of the listener has given advice
        /// within AdviceInterval.
        /// </summary>
        private bool ShareAdvice(Player listener, Heightmap.Biome here, Heightmap.Biome home, long seconds)
        {
            foreach (var ally in All)
                if (ally && ally != this && ally.Data != null &&
                    (ally.transform.position - listener.transform.position).sqrMagnitude <= 16f * 16f)
                {
                    long last = ally.Data.GetLong(LastAdvice);
                    if (last > 0L && seconds - last < AdviceInterval) return false;
                }
            // The ZDO stores topic + 1, so a stored 0 means no topic yet and own becomes -1.
            int own = Data.GetInt(AdviceTopic) - 1;
            // The search starts after the last topic, wrapping around. Example: 10 topics with
            // last topic 9 start at 0. The first search starts from the non-negative seed.
            int start = own >= 0 ? (own + 1) % FieldGuide.Topics.Length : (Data.GetInt(SeedKey) & int.MaxValue) % FieldGuide.Topics.Length;
            int topic = FieldGuide.NextTopic(here, home, start, own);
            if (topic < 0) return false;      // Complete advice is not an endless chatter source.
            Data.Set(AdviceTopic, topic + 1);
            Data.Set(LastAdvice, seconds);
            nextSocial = Time.time + 9f;
            // A random voice take from 0 to Takes - 1 goes with the topic to every client.
            m_nview.InvokeRPC(ZNetView.Everybody, "ZVC_FieldAdvice48", topic, UnityEngine.Random.Range(0, Voices.Takes(Line.Talk)));
            return true;
        }

        private void HearAdvice(long sender, int index, int take)
        {
            var local = Player.m_localPlayer;
            // The uint casts also reject negative indices. Advice is skipped while another caption
            // or speech is showing, or when the listener is more than 12 m away.
            if (!VoiceAuthority(sender) || !local || !Plugin.RestAdvice.Value || (uint)index >= FieldGuide.Topics.Length ||
                (uint)take >= Voices.Takes(Line.Talk) || Time.unscaledTime < nextHeardAdvice || local.IsDead() || local.InBed() ||
                Dialogue.SpeechVisible(this) || ShowingCondition || (GetHeadPoint() - local.GetEyePoint()).sqrMagnitude > 12f * 12f ||
                (speaker && !speaker.CanCallForSupplies)) return;
            var listener = AudioMan.instance ? AudioMan.instance.GetActiveAudioListener() : null;
            if (!listener) return;
            var clip = Voices.Clip(VoiceStyle, Line.Talk, take);
            if (!clip) return;
            // The voice source is created once at the head and reused for later advice.
            if (!speaker) speaker = CompanionVoice.Create(m_head, GetHeadPoint());
            speaker.TellAdvice(clip, listener);
            nextHeardAdvice = Time.unscaledTime + AdviceInterval; // local cooldown shared by all companions on this client
            if (Plugin.Subtitles.Value && Chat.instance && Hud.instance)
                Chat.instance.SetNpcText(gameObject, GetHeadPoint() - transform.position + Vector3.up * 0.43f, 12f, 9f,
                    "", FieldGuide.Topics[index].Caption());
        }
    }
}
