/*
 * Runs several companion behaviours that all keep their state in the companion's ZDO (Data):
 * teaching weapon-matchup hints between idle companions of one patron, recording per-species
 * weapon experience and using it to choose melee weapons, picking ranged or melee weapons and
 * weak-spot aim points, picking up ground resources, guard posts and patrol routes, a
 * punch-and-kick exchange with the patron, and portal checks. Reported damage travels from the
 * victim's owner to the companion's owner, through ObserveDamage and the experience RPC into
 * AddExperience. A patron punch runs in a fixed order across clients: SendPatronPunch,
 * ReceivePatronPunch schedules a kick, TickPatronKick lands it at impact time, and
 * PatronKickContact sends the recoil that ReceivePatronRecoil applies on the patron's own client.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    public sealed partial class Companion : Humanoid, Interactable
    {
        /// <summary>
        /// Lets an idle companion learn from nearby idle teachers of the same patron. For each
        /// eligible teacher it reads one topic and copies a damped version of the teacher's lesson
        /// into a hint key. It never copies the teacher's own record.
        /// </summary>
        internal void ExchangeCombatAdvice()
        {
            if (Time.time < nextAdviceExchange)
                return;
            // The timer is moved forward before the eligibility checks, so a call that fails them
            // still waits. The uid hash masked with 3 adds 0 to 3 seconds, so each companion
            // retries every 8 to 11 s and companions do not all act on the same frame.
            nextAdviceExchange = Time.time + 8f + (Data.m_uid.GetHashCode() & 3);
            if (!Mine || Patron == 0L || !Learns || Spirit || PendingDeath ||
                Brain.GetTargetCreature() != null || Brain.IsAlerted())
                return;
            NearbyCharacters.Collect(transform.position, 10f, teachersNearby);
            foreach (var character in teachersNearby)
            {
                // The last clause checks the 10 m radius again as a squared distance (100 = 10²),
                // so only teachers within it are used, whatever Collect returned.
                if (character is not Companion other || other == this ||
                    other.Patron != Patron || other.Spirit || other.PendingDeath ||
                    !other.Learns || !other.Brain || other.Brain.GetTargetCreature() != null ||
                    other.Brain.IsAlerted() || (other.transform.position - transform.position).sqrMagnitude > 100f)
                    continue;
                int count = other.Data.GetInt(TopicCount, 0);
                // A teacher with no recorded topics has nothing to teach. A wall between the two
                // eye points also blocks the exchange.
                if (count <= 0 || Physics.Linecast(GetEyePoint(), other.GetEyePoint(),
                        CompanionAI.WallMask, QueryTriggerInteraction.Ignore))
                    continue;
                // The round number picks one topic per call. For example, round 7 with 3 topics
                // reads slot 1, and the next call reads slot 2.
                int source = other.Data.GetInt(TopicSlot(teachingRound % count));
                var teacherLesson = other.Data.GetVec3(source, Vector3.zero);
                // Only lessons where the teacher's count is at least 2 are taught. A learner whose
                // own count for the same key has reached 4 is no longer taught.
                if (teacherLesson.x < 2f || Data.GetVec3(source, Vector3.zero).x >= 4f)
                    continue;
                // The hint's x is fixed at 1. Its y and z are clamped to [-1, 1] and then
                // quartered. A teacher y of 3 becomes 0.25, so shared advice can never weigh more
                // than ±0.25.
                var matchup = new Vector3(1f, Mathf.Clamp(teacherLesson.y, -1f, 1f) * .25f, Mathf.Clamp(teacherLesson.z, -1f, 1f) * .25f);
                int key = DefenceLessons.Hint(source);
                // The hint is written only when its value differs, so repeated exchanges leave the
                // ZDO untouched.
                if (Data.GetVec3(key, Vector3.zero) != matchup)
                    Data.Set(key, matchup);
            }
            // Masking with int.MaxValue keeps the counter non-negative after it wraps. Without it,
            // the modulo above could produce a negative slot.
            teachingRound = (teachingRound + 1) & int.MaxValue;
        }

        /// <summary>
        /// Scales the base jump stamina by the equipment modifiers, lets status effects adjust it,
        /// applies the world stamina rate, and never returns less than zero. Example: a usage of 10
        /// with a movement modifier of -0.1 and a jump modifier of 0 gives 10 × 1.1 = 11 before the
        /// rate.
        /// </summary>
        internal float TravelJumpCost()
        {
            float cost = m_jumpStaminaUsage * (1f - GetEquipmentMovementModifier() + GetEquipmentJumpStaminaModifier());
            m_seman.ModifyJumpStaminaUsage(cost, ref cost);
            return Mathf.Max(0f, cost * Game.m_moveStaminaRate);
        }
        protected override void OnJump()
        {
            base.OnJump();
            // Only the owning instance spends stamina, so a jump seen on several clients is
            // charged once.
            if (Mine)
                UseStamina(TravelJumpCost());
        }

        /// <summary>
        /// Besides setting the animator flag, crouching cancels any prepared attack and any song in
        /// progress.
        /// </summary>
        internal void SneakPose(bool crouched)
        {
            if (m_zanim)
                m_zanim.SetBool("crouching", crouched);
            if (crouched)
            {
                StopPreparing();
                EndSong();
            }
        }

        /// <summary>
        /// The owner reads the brain's sneaking state. Other clients cannot use the brain, so they
        /// infer crouching from whether the current animation is "crouch".
        /// </summary>
        public override bool IsCrouching()
        {
            return Mine ? Brain && Brain.Sneaking
                : m_animator && GetCurrentAnimHash() == ZSyncAnimation.GetHash("crouch");
        }

        /// <summary>
        /// The base cost comes from the player prefab's dodge stamina, then status effects adjust
        /// it. Equipment modifiers are not applied here.
        /// </summary>
        internal float RollCost()
        {
            float cost = Game.instance.m_playerPrefab.GetComponent<Player>().m_dodgeStaminaUsage;
            m_seman.ModifyDodgeStaminaUsage(cost, ref cost);
            return cost;
        }

        /// <summary>
        /// A missing key counts as learning enabled. A missing ZDO counts as disabled.
        /// </summary>
        internal bool Learns => Data?.GetBool("zsf_learn", true) ?? false;

        /// <summary>
        /// When the weapon is known, a damage gap of more than 25% settles the choice either way.
        /// Example: 130 against 100 exceeds 125, so the candidate wins. Gaps inside that band fall
        /// through to CombatTactics.Prefer.
        /// </summary>
        private bool PreferKnownWeapon(ItemDrop.ItemData item, ItemDrop.ItemData best,
            ItemDrop.ItemData preferred, ItemDrop.ItemData held, bool known,
            HitData.DamageModifiers modifiers)
        {
            if (known && best != null)
            {
                float candidate = ExpectedDamage(item, null, modifiers);
                float current = ExpectedDamage(best, null, modifiers);
                if (candidate > current * 1.25f)
                    return true;
                if (current > candidate * 1.25f)
                    return false;
            }
            return CombatTactics.Prefer(item, best, preferred, held);
        }

        internal bool PreferMelee(ItemDrop.ItemData item, ItemDrop.ItemData best,
            ItemDrop.ItemData preferred, ItemDrop.ItemData held, bool known = false,
            HitData.DamageModifiers modifiers = default)
        {
            // Experience only decides between two weapon-skill weapons of different skill types,
            // against a known opponent species, for a companion that learns and has a patron.
            if (Learns && Patron != 0L && best != null && opponentSpecies != 0 &&
                item.m_shared.m_skillType != best.m_shared.m_skillType &&
                Experience.WeaponSkill(item.m_shared.m_skillType) && Experience.WeaponSkill(best.m_shared.m_skillType))
            {
                var weaponData = Data.GetVec3(Experience.Key(opponentSpecies, item.m_shared.m_skillType), Vector3.zero);
                var currentData = Data.GetVec3(Experience.Key(opponentSpecies, best.m_shared.m_skillType), Vector3.zero);
                // A non-zero result from comparing the recorded counts and averages settles the
                // choice at once.
                int order = Experience.Compare((int)weaponData.x, weaponData.y, (int)currentData.x, currentData.y);
                if (order != 0)
                    return order > 0;
                // Shared hints are consulted only while both weapons have fewer than 3
                // observations of their own. After that, the companion's own record or the damage
                // comparison decides.
                bool immatureComparison = weaponData.x < 3f &&
                    currentData.x < 3f;
                if (immatureComparison)
                {
                    var a = item.m_shared.m_skillType;
                    var b = best.m_shared.m_skillType;
                    int key = Experience.Pair(opponentSpecies, a, b);
                    var tactic = Data.GetVec3(DefenceLessons.Hint(key), Vector3.zero);
                    float advice = tactic.y;
                    if (advice != 0f)
                    {
                        // The hint's weight fades as the companion's own experience grows.
                        // Example: advice 0.25 with at most 1 observation gives 0.25 × (1 − 1/3) ≈
                        // 0.167. A candidate dealing 90 then counts as 105, which beats 100.
                        float tacticWeight = Mathf.Abs(advice) * (1f - Mathf.Max(weaponData.x, currentData.x) / 3f);
                        // A pair hint's sign is relative to the lower skill enum. A positive value
                        // favours the lower-numbered skill, the same convention AddExperience uses
                        // when it stores it.
                        bool aPreferred = (int)a < (int)b ? advice > 0f : advice < 0f;
                        float candidateDamage = ExpectedDamage(item, null, modifiers);
                        float currentDamage = ExpectedDamage(best, null, modifiers);
                        if (aPreferred && candidateDamage > 0f &&
                            candidateDamage * (1f + tacticWeight) >= currentDamage)
                            return true;
                        if (!aPreferred && currentDamage > 0f &&
                            currentDamage * (1f + tacticWeight) >= candidateDamage)
                            return false;
                    }
                }
            }
            // With no experience-based answer, the choice falls back to the known-weapon damage
            // margin and then to the general tactics rule.
            return PreferKnownWeapon(item, best, preferred, held, known, modifiers);
        }

        /// <summary>
        /// Only the client that owns the victim reports the hit, so each hit is counted once. When
        /// this companion is not owned here, the report goes by RPC through its network view.
        /// </summary>
        internal void ObserveDamage(Character victim, Skills.SkillType skill, float damage)
        {
            var nview = victim.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || !nview.IsOwner())
                return;
            if (Mine)
                AddExperience(nview.GetZDO().GetPrefab(), skill, damage);
            else
                m_nview.InvokeRPC("ZSF_Experience", nview.GetZDO().m_uid, (int)skill, damage);
        }

        private void ReceiveExperience(long sender, ZDOID enemy, int raw, float damage)
        {
            // Only the owner records experience. The report is accepted only if the sender owns
            // the enemy's ZDO and the enemy is within 25 m (625 = 25²).
            if (!Mine || ZDOMan.instance == null)
                return;
            var z = ZDOMan.instance.GetZDO(enemy);
            if (z == null || z.GetOwner() != sender || (z.GetPosition() - transform.position).sqrMagnitude > 625f)
                return;
            AddExperience(z.GetPrefab(), (Skills.SkillType)raw, damage);
        }

        /// <summary>
        /// Records one observation of a weapon skill against a species: x is the count, capped at
        /// 1000, and y is the running average damage. The negated comparisons also reject NaN and
        /// infinite damage.
        /// </summary>
        private void AddExperience(int species, Skills.SkillType skill, float damage)
        {
            if (!Learns || Spirit || Patron == 0L || !Experience.WeaponSkill(skill) ||
                !(damage > 0f) || !(damage <= 100000f))
                return;
            string key = Experience.Key(species, skill);
            var current = Data.GetVec3(key, Vector3.zero);
            current = new Vector3(Mathf.Min(1000f, current.x + 1f),
                Experience.Average((int)current.x, current.y, damage));
            Data.Set(key, current);
            // Pair tactics are formed only once this skill has at least 3 observations. The same
            // threshold applies to each rival skill below.
            if (current.x < 3f)
                return;
            foreach (var other in Experience.MeleeSkills)
            {
                if (other == skill)
                    continue;
                var rival = Data.GetVec3(Experience.Key(species, other), Vector3.zero);
                if (rival.x < 3f)
                    continue;
                int pair = Experience.Pair(species, skill, other);
                int leftResult = Experience.Compare((int)current.x, current.y, (int)rival.x, rival.y);
                // The comparison result is flipped when this skill has the higher enum value, so
                // the stored sign always refers to the lower-numbered skill. The tactic's x is the
                // smaller of the two counts.
                int expected = (int)skill < (int)other ? leftResult : -leftResult;
                // RememberTactic is called only when the stored sign would change.
                if (Data.GetVec3(pair, Vector3.zero).y != expected)
                    RememberTactic(pair, new Vector3(Mathf.Min(current.x, rival.x), expected));
            }
        }

        /// <summary>
        /// The handler, when set, takes precedence over the owner.
        /// </summary>
        internal static long FollowedBy(ZDO z)
        {
            long handler = z.GetLong(HandlerKey);
            return handler != 0L ? handler : z.GetLong(OwnerKey);
        }

        private void ReceiveFlank(long sender, int direction)
        {
            // The uint cast turns negative directions into large values, so only 0 to 2 pass. The
            // message must come from the server: on the server that is its own UID, and on a
            // client the server peer. A client without a server peer compares null and rejects it.
            if ((uint)direction > 2u || (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid) != sender)
                return;
            PlayVoice(Line.AllyThreat, direction, GetHeadPoint());
        }

        /// <summary>
        /// Stored values outside 0 to 2 are clamped into range. A missing ZDO reads as 0.
        /// </summary>
        internal FormationRole Formation => (FormationRole)Mathf.Clamp(Data?.GetInt(FormationKey) ?? 0, 0, 2);

        internal bool SetFormation(Player player, FormationRole role)
        {
            if ((uint)role > 2u || !MayPersonalize(player))
                return false;
            // On a real change, the next equipment check is made due at once and the cached
            // formation point is dropped. An unchanged role still returns true.
            if (Formation != role)
            {
                Data.Set(FormationKey, (int)role);
                nextEquipmentCheck = 0f;
                Brain.ForgetFormationPoint();
            }
            return true;
        }

        internal static bool RangedAttack(ItemDrop.ItemData weapon)
        {
            // A weapon counts as ranged if it is archery or a magic weapon whose primary attack
            // fires a projectile.
            return CombatTactics.Role(weapon) == WeaponRole.Archery || ProjectileStaff(weapon);
        }

        private static bool ProjectileStaff(ItemDrop.ItemData weapon)
        {
            return MagicWeapon(weapon) && weapon.m_shared.m_attack?.m_attackType == Attack.AttackType.Projectile;
        }

        /// <summary>
        /// Adds ammo damage to the weapon damage, applies the resistances, drops chop and pickaxe
        /// damage so tool damage is not counted against creatures, and scales by the attack's
        /// multiplier. The shared damageEstimate field is overwritten on every call.
        /// </summary>
        private float ExpectedDamage(ItemDrop.ItemData weapon, ItemDrop.ItemData ammo,
            HitData.DamageModifiers modifiers)
        {
            var attack = weapon.m_shared.m_attack;
            damageEstimate.m_damage = weapon.GetDamage();
            if (ammo != null)
                damageEstimate.m_damage.Add(ammo.GetDamage());
            damageEstimate.ApplyResistance(modifiers, out _);
            var damage = damageEstimate.m_damage;
            return (damage.GetTotalDamage() - damage.m_chop - damage.m_pickaxe) * attack.m_damageMultiplier;
        }

        internal Vector3 AimPoint(Character enemy, Vector3 origin, ItemDrop.ItemData weapon,
            ItemDrop.ItemData ammo)
        {
            var fallback = enemy.GetCenterPoint();
            // Without a patron, weak spots, a FieldGuide entry for the enemy or a weapon attack,
            // the companion aims at the body centre.
            if (Patron == 0L || enemy.m_weakSpots == null || enemy.m_weakSpots.Length == 0 ||
                !FieldGuide.Known(enemy) || weapon?.m_shared.m_attack == null)
                return fallback;

            // A weak spot must beat body damage by more than 10% to be chosen. After each accepted
            // spot the bar rises to that spot's damage. Example: body 100 sets the bar at 110; a
            // visible spot worth 150 becomes the aim and raises the bar to 150, so a later spot
            // worth 140 is skipped.
            float floor = ExpectedDamage(weapon, ammo, enemy.GetDamageModifiers()) * 1.1f;
            foreach (var spot in enemy.m_weakSpots)
            {
                if (!spot || !spot.m_collider || !spot.m_collider.enabled ||
                    !spot.gameObject.activeInHierarchy)
                    continue;
                float damage = ExpectedDamage(weapon, ammo, enemy.GetDamageModifiers(spot));
                if (damage <= floor)
                    continue;
                var center = spot.m_collider.bounds.center;
                var path = center - origin;
                // The ray reaches 0.15 m past the spot's centre so that it cannot fall short of
                // the collider.
                int hits = Physics.RaycastNonAlloc(origin, path.normalized,
                    aimHits, path.magnitude + .15f, AimMask, QueryTriggerInteraction.UseGlobal);
                // A full buffer may have dropped hits, so the nearest blocker is unknown and the
                // spot is skipped.
                if (hits == aimHits.Length)
                    continue;
                float nearest = float.PositiveInfinity;
                Collider first = null;
                for (int i = 0; i < hits; i++)
                {
                    var hit = aimHits[i];
                    // Colliders under the companion's own transform are ignored. The spot is
                    // accepted only if it is the first other collider along the ray.
                    if (hit.distance < nearest && !hit.collider.transform.IsChildOf(transform))
                    {
                        nearest = hit.distance;
                        first = hit.collider;
                    }
                }
                if (first == spot.m_collider)
                {
                    fallback = center;
                    floor = damage;
                }
            }
            return fallback;
        }

        private ItemDrop.ItemData RangedFormationWeapon(Character target, ItemDrop.ItemData melee,
            ItemDrop.ItemData ranged, ItemDrop.ItemData held, float distance, bool dive)
        {
            // When either weapon is missing, the other one (or null) is returned.
            if (ranged == null || melee == null)
                return ranged ?? melee;
            if (!dive && distance >= WorldRules.Ranged)
                return ranged;
            // Between melee and ranged distance, a melee weapon already in hand is kept, which
            // avoids swapping back and forth. Otherwise the ranged weapon is used.
            if (!dive && distance > WorldRules.Melee)
                return held == melee ? melee : ranged;

            var modifiers = target.GetDamageModifiers();
            float meleeDamage = ExpectedDamage(melee, null, modifiers);
            if (meleeDamage <= 0f)
                return ranged;
            // When diving in, a melee hit that would finish the target wins outright.
            if (dive && meleeDamage >= target.GetHealth())
                return melee;

            var ammo = CombatTactics.Role(ranged) == WeaponRole.Archery ? AllowedAmmo(ranged, target) : null;
            float rangedDamage = ExpectedDamage(ranged, ammo, modifiers);
            var attack = ranged.m_shared.m_attack;
            float rangedInterval = ranged.m_shared.m_aiAttackInterval;
            // A crossbow that is not already loaded also pays its reload time.
            if (attack.m_requiresReload && loadedCrossbow != ranged)
                rangedInterval = Mathf.Max(rangedInterval, attack.m_reloadTime);
            // The weapons are compared by damage per attack interval, with each interval floored
            // at 0.5 s. Ties go to melee: 30 damage every 1.5 s against 40 every 2 s is 20 per
            // second each, so melee is chosen.
            bool meleeIsTimelier = meleeDamage / Mathf.Max(.5f, melee.m_shared.m_aiAttackInterval) >=
                rangedDamage / Mathf.Max(.5f, rangedInterval);
            if (!meleeIsTimelier)
                return ranged;
            return melee;
        }

        internal void PublishGooOutfit()
        {
            if (!Mine || !loaded || loading || Spirit || PendingDeath)
                return;
            var z = Data;
            // The non-short-circuit | makes every slot projection run, even after one returns
            // true. Weapons go to the hand or back slots depending on handsOnBack. The wearer
            // becomes the patron if any projection reports true, otherwise 0.
            long wearer = GooOutfit.Project(z, GooOutfit.Right, handsOnBack ? null : m_rightItem) |
                GooOutfit.Project(z, GooOutfit.Left, handsOnBack ? null : m_leftItem) |
                GooOutfit.Project(z, GooOutfit.RightBack, handsOnBack ? m_rightItem : null) |
                GooOutfit.Project(z, GooOutfit.LeftBack, handsOnBack ? m_leftItem : null) |
                GooOutfit.Project(z, GooOutfit.Chest, m_chestItem) |
                GooOutfit.Project(z, GooOutfit.Legs, m_legItem) |
                GooOutfit.Project(z, GooOutfit.Helmet, m_helmetItem) |
                GooOutfit.Project(z, GooOutfit.Cape, m_shoulderItem) ? Patron : 0L;
            if (z.GetLong(GooOutfit.Wearer) != wearer)
                z.Set(GooOutfit.Wearer, wearer);
        }

        internal void SaveGooItem(ItemDrop.ItemData item)
        {
            // Items that belong to the bound kit are saved with the kit. Anything else goes
            // through the general pack save, with lastPack cleared first.
            if (BoundKit.ContainsItem(item))
                StoreKit();
            else
            {
                lastPack = null;
                SavePack();
            }
            // The outfit is republished and the visual equipment refreshed right away, so the
            // change shows without waiting for the next update.
            PublishGooOutfit();
            if (m_visEquipment)
                m_visEquipment.CustomUpdate(0f, Time.time);
        }

        /// <summary>
        /// Only 1 and 2 select an override. Any other value, and a missing ZDO, fall back to the
        /// patron's default.
        /// </summary>
        internal GroundPickupMode PickupMode => Data?.GetInt(PickupModeKey) switch
        {
            1 => GroundPickupMode.Enabled,
            2 => GroundPickupMode.Disabled,
            _ => GroundPickupMode.PlayerDefault
        };

        internal bool SetPickupMode(Player player, GroundPickupMode mode)
        {
            if (!WorldRules.AllowPickup || (uint)mode > 2u || !MayPersonalize(player))
                return false;
            Data.Set(PickupModeKey, (int)mode);
            return true;
        }

        /// <summary>
        /// Pickup requires the host to allow it and a patron. A per-companion override then wins
        /// over the patron's own setting.
        /// </summary>
        internal bool PickupEnabled => WorldRules.AllowPickup && Patron != 0L && PickupMode switch
        {
            GroundPickupMode.Enabled => true,
            GroundPickupMode.Disabled => false,
            _ => GroundPickupSettings.For(Patron)
        };

        internal string PickupChoice()
        {
            if (!WorldRules.AllowPickup)
                return Plugin.Text("Désactivé par l’hôte", "Disabled by the host");
            return PickupMode switch
            {
                GroundPickupMode.Enabled => Plugin.Text("Activé pour ce compagnon", "On for this companion"),
                GroundPickupMode.Disabled => Plugin.Text("Désactivé pour ce compagnon", "Off for this companion"),
                _ => GroundPickupSettings.For(Patron)
                    ? Plugin.Text("Réglage du propriétaire (activé)", "Owner setting (on)")
                    : Plugin.Text("Réglage du propriétaire (désactivé)", "Owner setting (off)")
            };
        }

        internal static bool CollectibleResource(ItemDrop.ItemData item)
        {
            // Only non-empty materials, fish and food that are neither quest items nor bound gear
            // are collected.
            return item?.m_shared != null && item.m_stack > 0 && !item.m_shared.m_questItem && !Gear.Bound(item) &&
                (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material ||
                 item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish ||
                 Gear.Food(item));
        }

        /// <summary>
        /// Picks up at most one drop per call, and nothing while the companion is encumbered. The
        /// query buffer doubles until a query no longer fills it, so no drop in range is missed.
        /// </summary>
        private void CollectGroundResources()
        {
            if (!PickupEnabled || IsEncumbered())
                return;
            if (itemMask == 0)
                itemMask = LayerMask.GetMask("item");
            var origin = transform.position + Vector3.up;
            float range = Prefabs.PlayerTemplate.m_autoPickupRange;
            int found;
            while ((found = Physics.OverlapSphereNonAlloc(origin, range, nearbyDrops, itemMask)) == nearbyDrops.Length)
                Array.Resize(ref nearbyDrops, nearbyDrops.Length * 2);
            for (int i = 0; i < found; i++)
            {
                var body = nearbyDrops[i].attachedRigidbody;
                if (!body)
                    continue;
                var drop = body.GetComponent<ItemDrop>();
                // A drop floating in water may be represented by a dummy body; its parent carries
                // the ItemDrop.
                if (!drop && body.TryGetComponent(out FloatingTerrainDummy dummy) && dummy.m_parent)
                    drop = dummy.m_parent.GetComponent<ItemDrop>();
                // The squared-distance check keeps the pickup to the player template's auto-pickup
                // range around the point 1 m above the feet. Pieces are ignored.
                if (drop && drop.m_autoPickup && !drop.IsPiece() &&
                    (drop.transform.position - origin).sqrMagnitude <= range * range && CollectDrop(drop))
                    break;
            }
            // The buffer is cleared after use so it keeps no references to scene colliders.
            Array.Clear(nearbyDrops, 0, found);
        }

        /// <summary>
        /// Returns true only when part of the stack was actually moved into the companion's pack.
        /// The whole stack's weight must fit under the carry limit.
        /// </summary>
        private bool CollectDrop(ItemDrop drop)
        {
            if (!drop.TryGetComponent(out ZNetView nview) || !nview.IsValid() || drop.InTar())
                return false;
            drop.Load();
            var item = drop.m_itemData;
            if (!CollectibleResource(item) || CarriedWeight + item.GetWeight() > CarryLimit)
                return false;
            // Without ownership, the companion requests it only when the stack could be placed,
            // and then reports failure. The pickup can succeed on a later call once ownership has
            // arrived.
            if (!nview.IsOwner())
            {
                if (PlanStack(item, item.m_stack))
                    drop.RequestOwn();
                return false;
            }
            if (!drop.CanPickup())
                return false;

            // The item is wrapped in a throwaway inventory so PlaceStack has a source to take
            // from. An unchanged stack size means nothing moved.
            var temporary = new Inventory(true);
            temporary.GetAllItems().Add(item);
            int before = item.m_stack;
            PlaceStack(temporary, item, before);
            if (before == item.m_stack)
                return false;
            // A fully taken drop is destroyed. A partly taken one has its remaining stack written
            // back to its ZDO.
            if (item.m_stack == 0)
                ZNetScene.instance.Destroy(drop.gameObject);
            else
                ItemDrop.SaveToZDO(item, nview.GetZDO());
            SavePack();
            return true;
        }

        /// <summary>
        /// With no post stored, the current position counts as the post. OnRestLevel accepts points
        /// within 1.25 m of the post's height.
        /// </summary>
        internal Vector3 GuardPost => Data.GetVec3(PostKey, transform.position);
        internal bool OnRestLevel(Vector3 point) => Mathf.Abs(point.y - GuardPost.y) <= 1.25f;

        /// <summary>
        /// The stop count is clamped to 0 to 3. A route is active only when the companion is not
        /// following, has a patron, has the patrol flag set and has at least 2 stops.
        /// </summary>
        internal int StopCount => Mathf.Clamp(Data?.GetInt("zsf_stops") ?? 0, 0, 3);
        internal bool RouteActive => !Following && Patron != 0L && Data.GetBool("zsf_patrolActive") &&
            StopCount >= 2;
        internal Vector3 StopAt(int i) => Data.GetVec3(Stops[i], transform.position);

        internal static bool ValidRoute(Vector3[] points, int count)
        {
            // A route needs 2 or 3 points, and every pair must be between 3 m and 80 m apart,
            // compared as squared distances. Example: two points 2 m apart give 4 < 9 and fail.
            // The negated comparisons also reject NaN.
            if (points == null || count < 2 || count > 3 || points.Length < count)
                return false;
            for (int i = 0; i < count; i++)
                for (int j = i + 1; j < count; j++)
                {
                    float distance = (points[i] - points[j]).sqrMagnitude;
                    if (!(distance >= 9f) || !(distance <= 80f * 80f))
                        return false;
                }
            return true;
        }

        internal bool StartRoute(Player p, Vector3[] points, int count, bool tracing = false)
        {
            // Tracing a route requires the local player in person, an owned and prepared
            // companion, and a distance of no more than 85 m. Otherwise, ordinary personalization
            // rights are required.
            if (tracing)
            {
                if (!p || p != Player.m_localPlayer || !Mine || !Prepare() || Spirit || PendingDeath ||
                    Patron == 0L || !MayInteract(p) || p.IsDead() || p.IsTeleporting() ||
                    Vector3.Distance(transform.position, p.transform.position) > 85f)
                    return false;
            }
            else if (!MayPersonalize(p))
                return false;
            // With null points, the stops already stored are reused. Slots beyond a new, shorter
            // count keep old values, but StopCount limits which ones are read.
            if (points != null)
            {
                if (!ValidRoute(points, count))
                    return false;
                for (int i = 0; i < count; i++)
                    Data.Set(Stops[i], points[i]);
                Data.Set("zsf_stops", count);
            }
            if (StopCount < 2)
                return false;
            // The patrol flag is set only after SetOrder(p, false) runs. The brain is then sent to
            // the first stop.
            SetOrder(p, false);
            Data.Set("zsf_patrolActive", true);
            Brain.GoToStop(0);
            return true;
        }

        /// <summary>
        /// Without a route, the area is a horizontal radius around the post. With a route, it is a
        /// band of that radius around each segment, including the closing segment from the last
        /// stop back to the first. With 2 stops, that is the same segment twice.
        /// </summary>
        internal bool InGuardArea(Vector3 point)
        {
            if (!RouteActive)
                return Utils.DistanceXZ(point, Data.GetVec3(PostKey, transform.position)) <= WorldRules.Radius;
            int stops = StopCount;
            for (int i = 0; i < stops; i++)
                if (EscortRules.SegmentDistance2(point, StopAt(i), StopAt((i + 1) % stops)) <=
                    WorldRules.Radius * WorldRules.Radius)
                    return true;
            return false;
        }

        internal bool AllowsPatronDamage(HitData hit)
        {
            // The punch currently being applied by ReceivePatronPunch is always allowed.
            if (Patron == 0L || hit == null || hit == acceptedPunch)
                return true;
            // Damage from the patron is refused unless that player has PvP enabled.
            if (hit.GetAttacker() is Player attacker)
                return attacker.GetPlayerID() != Patron || attacker.IsPVPEnabled();
            if (!hit.HaveAttacker())
                return true;
            // When the attacker object is not available here, its ZDO's player id and PvP flag
            // decide. Damage from an attacker with no ZDO is allowed.
            var z = ZDOMan.instance.GetZDO(hit.m_attacker);
            return z == null || z.GetLong(ZDOVars.s_playerID) != Patron || z.GetBool(ZDOVars.s_pvp);
        }

        internal void SendPatronPunch(HitData hit)
        {
            hit.m_weakSpot = WeakSpot.Invoke(this, hit.m_hitCollider);
            m_nview.InvokeRPC(PunchRpc, hit);
        }

        private void ReceivePatronPunch(long sender, HitData hit)
        {
            // Only the owner accepts a punch, and only an unarmed melee hit from the patron. The
            // patron's ZDO must be owned by the sender, and the patron must be within 4.5 m (20.25
            // = 4.5²).
            if (!Mine || Spirit || PendingDeath || IsDead() || Patron == 0L || hit == null ||
                hit.m_ranged || hit.m_skill != Skills.SkillType.Unarmed ||
                hit.GetAttacker() is not Player attacker || attacker.GetPlayerID() != Patron ||
                !attacker.TryGetComponent(out ZNetView attackerView) ||
                !attackerView.IsValid() || attackerView.GetZDO().GetOwner() != sender ||
                (attacker.transform.position - transform.position).sqrMagnitude > 20.25f)
                return;
            float before = GetHealth();
            var restore = acceptedPunch;
            // While the native hit runs, acceptedPunch equals this hit, so AllowsPatronDamage
            // permits it. The finally block restores the previous value even if the hit throws.
            acceptedPunch = hit;
            try { ApplyNativeHit.Invoke(this, sender, hit); }
            finally { acceptedPunch = restore; }
            // A kick back follows only if the punch actually lowered health without killing, the 2
            // s cooldown has passed, and the companion is free, not dodging and able to reach the
            // patron.
            if (GetHealth() >= before || IsDead() || GetHealth() <= 0f ||
                Time.time < nextPatronKick || Pose != RestPose.None || Committed ||
                InDodge() || !CanReachPatron(attacker))
                return;
            ReadyForDanger();
            Brain.StopMoving();
            SetLookDir(attacker.transform.position - transform.position);
            kickTarget = attacker;
            kickLanded = false;
            float rate = Mathf.Max(.1f, m_animator.speed);
            // The impact time is the first-hit time of the unarmed secondary attack at the current
            // animator speed (floored at 0.1), plus one physics step. The kick is then held for
            // 0.65 s after impact.
            kickImpact = Time.time + SwingTiming.FirstHit(
                attacker.m_unarmedWeapon.m_itemData.m_shared.m_secondaryAttack, rate) + Time.fixedDeltaTime;
            kickEnds = kickImpact + .65f;
            nextPatronKick = Time.time + 2f;
            m_zanim.SetTrigger("unarmed_kick");
        }

        private bool CanReachPatron(Player player)
        {
            // Reach is about 2.85 m (8.1225 = 2.85²), with a clear line between the centre points.
            return player && !player.IsDead() && player.GetPlayerID() == Patron &&
                (player.transform.position - transform.position).sqrMagnitude <= 8.122499f &&
                !Physics.Linecast(GetCenterPoint(), player.GetCenterPoint(),
                    KickObstacles, QueryTriggerInteraction.Ignore);
        }

        internal bool HoldingPatronKick
        {
            // Reading this property has a side effect: once the kick window has ended or the
            // companion is down, the target is cleared.
            get
            {
                if (kickTarget && Time.time < kickEnds && !IsDead() && !Spirit && !PendingDeath)
                    return true;
                kickTarget = null;
                return false;
            }
        }

        private void TickPatronKick()
        {
            // Contact is attempted once, when the impact time arrives.
            if (kickTarget && Mine && !kickLanded && Time.time >= kickImpact)
                PatronKickContact();
        }

        private bool PatronKickContact()
        {
            if (!Mine || !HoldingPatronKick)
                return false;
            if (kickLanded)
                return true;
            // The landed flag is set before the reach checks, so a kick that misses because of a
            // dodge, a stagger or distance is still spent. The result reports only whether a kick
            // was in progress.
            kickLanded = true;
            if (InDodge() || IsStaggering() || !CanReachPatron(kickTarget))
                return true;
            var nview = kickTarget.GetComponent<ZNetView>();
            // The recoil goes to the client owning the patron's ZDO, since only that client can
            // push its own player.
            if (nview && nview.IsValid())
                m_nview.InvokeRPC(nview.GetZDO().GetOwner(), RecoilRpc, kickTarget.GetZDOID());
            return true;
        }

        private void ReceivePatronRecoil(long sender, ZDOID target)
        {
            var local = Player.m_localPlayer;
            // Recoil is accepted only from the companion's owner, and only by the targeted local
            // player while still in reach.
            if (Data == null || sender != Data.GetOwner() || !local ||
                local.GetZDOID() != target || !CanReachPatron(local) || Spirit || PendingDeath)
                return;
            var fist = local.m_unarmedWeapon.m_itemData.m_shared;
            // The player is pushed directly away from the companion with half the fist's attack
            // force, scaled by the secondary attack's force multiplier.
            local.ApplyPushback((local.transform.position - transform.position).normalized,
                .5f * fist.m_attackForce * fist.m_secondaryAttack.m_forceMultiplier);
        }

        /// <summary>
        /// Both the carried inventory and the bound kit must be teleportable.
        /// </summary>
        internal bool PortalCargoAllowed(bool allowAll) =>
            GetInventory().IsTeleportable(allowAll) && BoundKit.IsTeleportable(allowAll);

        internal static bool CanTakePackThroughPortal(ZDO z, bool allowAll)
        {
            // A loaded, owned companion is checked through its live inventories. Otherwise, the
            // saved Base64 packages are decoded.
            var local = ZNetScene.instance.FindInstance(z.m_uid);
            if (local && local.TryGetComponent(out Companion companion) && companion.Mine &&
                companion.Prepare())
                return companion.PortalCargoAllowed(allowAll);
            var pack = new Inventory(true);
            foreach (string key in new[] { Pack, KitKey })
            {
                string text = z.GetString(key);
                if (text.Length == 0)
                    continue;
                // A corrupt or unreadable package blocks the trip instead of being ignored. Empty
                // keys are skipped.
                try { pack.Load(new ZPackage(Convert.FromBase64String(text))); }
                catch (Exception error) when (error is FormatException or System.IO.IOException or ArgumentException)
                { return false; }
                foreach (var item in pack.GetAllItems())
                    if (item.m_shared == null)
                    {
                        // Items missing shared data take it from their drop prefab. An item whose
                        // prefab cannot supply it blocks the trip.
                        if (!item.m_dropPrefab || !item.m_dropPrefab.TryGetComponent(out ItemDrop prefab) ||
                            prefab.m_itemData.m_shared == null)
                            return false;
                        item.m_shared = prefab.m_itemData.m_shared;
                    }
                if (!pack.IsTeleportable(allowAll))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Takes ownership of the ZDO for this session and, when the companion is loaded here,
        /// stops its journey, combat, orders and motion before moving its body. The ZDO is then
        /// reset to a standing, unlinked, motionless state at the landing point, with a floor
        /// request set, whether or not a local instance exists.
        /// </summary>
        internal static void LandAtPortal(ZDO z, Vector3 point)
        {
            var local = ZNetScene.instance.FindInstance(z.m_uid);
            z.SetOwner(ZDOMan.GetSessionID());
            if (local && local.TryGetComponent(out Companion companion))
            {
                companion.EndJourney();
                companion.Brain.ClearTarget();
                companion.Brain.ResetOrders();
                companion.CancelCombat();
                companion.Brain.StopMoving();
                // Velocities are zeroed only on a non-kinematic body. The fall-height reference is
                // set to the landing height, so the arrival is not treated as a fall.
                if (!companion.m_body.isKinematic)
                {
                    companion.m_body.linearVelocity = Vector3.zero;
                    companion.m_body.angularVelocity = Vector3.zero;
                }
                companion.m_maxAirAltitude = point.y;
                companion.MoveBody(point);
            }
            z.Set(PoseKey, (int)RestPose.None);
            z.Set(Link, "");
            z.Set("zvc_anchorId", ZDOID.None);
            z.Set(Night, 0L);
            z.Set(Woke, false);
            z.UpdateConnection(ZDOExtraData.ConnectionType.SyncTransform, ZDOID.None);
            z.Set(ZDOVars.s_velHash, Vector3.zero);
            z.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
            z.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
            z.Set(FloorRequest, true);
            z.SetPosition(point);
        }
    }
}
