/*
 * Runs a companion's per-tick state, death and revival, ownership handoff, order rights, accessory
 * effects, drink timers and defensive reactions. CustomFixedUpdate picks one of three paths each
 * tick: a held pose, normal living AI, or a frozen, wandering spirit. A death starts in OnDeath,
 * which records it under DeathEvent so PendingDeath holds, and ends in FinishDeath, which deposits
 * a grave and then either runs the native death (no patron) or turns the companion into a spirit
 * sent to a bed or to the start stones. ReturnToLife undoes that spirit state, and SetOrder writes
 * the follow, handler and post fields that LeaderId and MayHandle read. Drinks persist as a byte
 * array of prefab-name hashes plus per-drink end times in the ZDO, and the defence methods share
 * one damage model, Residual, to choose between block, absorb and roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    public sealed partial class Companion : Humanoid, Interactable
    {
        /// <summary>
        /// Hands ZDO ownership to the peer that sent the request, but only when this side holds the
        /// object, Prepare() passes, the sender owns the named player's ZDO, and that player can
        /// talk to the companion.
        /// </summary>
        private void GrantControl(long sender, ZDOID playerId)
        {
            if (!Mine || !Prepare())
                return;

            GameObject player = ZNetScene.instance.FindInstance(playerId);
            Player pilot = player ? player.GetComponent<Player>() : null;
            ZNetView playerView = pilot ? pilot.GetComponent<ZNetView>() : null;
            // The owner check ties the request to the character that peer controls, so the sender
            // id and the player id must match.
            if (!playerView || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender || !CanTalk(pilot))
                return;

            long leaseEnd = Data.GetLong("zsf_leaseEnd", 0L);
            // A lease held by another peer blocks the request until it expires, but the same peer
            // may renew. Example: granted at T until T+5s, so a second peer asking at T+3s is
            // refused and one asking at T+6s is accepted.
            if (leaseEnd > ZNet.instance.GetTime().Ticks && Data.GetLong("zsf_leasePeer", 0L) != sender)
                return;

            // Save before losing ownership so Patron and equipped items cannot be lost to a stale client.
            SavePack();
            Data.Set("zsf_leasePeer", sender);
            // DateTime ticks are 100 ns, so the lease spans 5e7 ticks of network time.
            Data.Set("zsf_leaseEnd", ZNet.instance.GetTime().AddSeconds(5.0).Ticks);
            // The current ZDO is pushed to the new owner before ownership changes, so it starts
            // from the state just saved.
            ZDOMan.instance.ForceSendZDO(sender, Data.m_uid);
            Data.SetOwner(sender);
            // Clearing loaded stops the owner-only tick work gated on it here until it is set
            // again.
            priorOwner = loaded = false;
        }

        /// <summary>
        /// A spirit reports as dead to every caller that checks IsDead, as well as a natively dead
        /// body.
        /// </summary>
        public override bool IsDead() => Spirit || base.IsDead();

        public override void CustomFixedUpdate(float dt)
        {
            bool waitingForFloor = WaitingForFloor();
            // The posed path runs while waiting for a floor, or while a living companion holds any
            // pose other than None or Ground. It never calls the base update.
            if (waitingForFloor || (!Spirit && !PendingDeath && Pose != RestPose.None && Pose != RestPose.Ground))
            {
                if (!waitingForFloor)
                    HoldPose();
                if (Mine && loaded)
                {
                    // The base update is skipped on this path, so status effects, meals and
                    // resources are ticked by hand.
                    m_seman.Update(Data, dt);
                    if (GetHealth() > 0f)
                        TickMeals(dt);
                    TickResources(dt);
                    // Without the base update nothing else notices zero health here, so the native
                    // dead flag is set first and the death path is run directly.
                    if (GetHealth() <= 0f && !IsDead())
                    {
                        NativeDead(this) = true;
                        OnDeath();
                    }
                }
                return;
            }

            // This is the living path. Owner work also needs Brain, but the base update runs on
            // every client.
            if (!Spirit && !PendingDeath)
            {
                if (Mine && loaded && Brain)
                {
                    UpdateDefenceState();
                    if (GetHealth() > 0f)
                        TickMeals(dt);
                    TickResources(dt);
                    UpdateReadiness(dt);
                }
                base.CustomFixedUpdate(dt);
                return;
            }

            // A spirit does not move under physics.
            if (Mine && m_body && !m_body.isKinematic)
            {
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
                m_body.isKinematic = true;
            }
            // Wandering waits until the death is finished, so a spirit whose grave step is still
            // pending stays still.
            if (Mine && Spirit && loaded && !PendingDeath)
                WanderAsSpirit(dt);
        }

        /// <summary>
        /// The first call records the death and tears down AI and combat. A later call while
        /// PendingDeath holds skips that block and only retries FinishDeath. If Prepare() fails,
        /// DeathEvent stays set and the death remains pending.
        /// </summary>
        public override void OnDeath()
        {
            if (!Mine || Spirit)
                return;
            if (!PendingDeath)
            {
                // This also clears the timestamp that ReturnToLife writes, so a revival cooldown
                // never outlasts a death.
                if (Data.GetLong(RevivalTimestamp, 0L) != 0L)
                    Data.Set(RevivalTimestamp, 0L); // A fatal cooldown never survives a spirit period.
                ClearRevivalAura();    // death paths do not pass through ReturnToLife
                InterruptDance();
                StopSocialGesture();    // a recall mid-laugh must not strand him in place
                RememberDeath();
                Data.Set(DeathPoint, transform.position);
                // A fresh id tells each loaded guest this is a new death, even at the exact same place.
                Data.Set(DeathEvent, Guid.NewGuid().ToString("N"));
                SpeakLastWords();
                Brain.FinishLesson();   // a fall still closes the last session cleanly
                Brain.SettleDefence(true);
                CancelCombat();
                kickTarget = null;
                Brain.ClearTarget();
                Brain.SetFollowTarget(null);
                Brain.StopMoving();
                m_aiSkipTarget = m_aiCannotTargetOthers = true;
                EndJourney();          // a fall breaks the travelling order, and its seat
            }
            if (Prepare())
                FinishDeath();
        }

        /// <summary>
        /// Finishes a recorded death in a fixed order: grave deposit, meal and drink clearing,
        /// saving the pack, then ending the pending state. Only after that does it pick between
        /// native death and spirit.
        /// </summary>
        private void FinishDeath()
        {
            Data.Set(SupplyCredit, ""); // a dead hand does not deliver a late kit
            // Deposit before any of the gear goes — the grave is the only place it can survive.
            if ((Patron != 0L || Data.GetBool("zsf_hiredOnce", false)) && !CompanionGrave.Deposit(this))
                return;
            // A dead man digests nothing. Clearing here, not on revive, runs on every death path.
            ClearMeals();
            ClearDrinksOnDeath();
            SavePack();
            // The death id moves to "zvc_fall" before DeathEvent is emptied, and emptying it is
            // what ends PendingDeath.
            Data.Set("zvc_fall", Data.GetString(DeathEvent, ""));
            Data.Set(DeathEvent, "");
            // An unowned companion takes the native death. Only a companion with a patron becomes
            // a spirit.
            if (Patron == 0L)
            {
                base.OnDeath();
                return;
            }

            Data.Set(SpiritKey, true);
            // The spirit stands up instead of keeping the corpse animation.
            m_zanim.SetBool("dead", false);
            Data.Set(FollowKey, false);
            Data.Set(HauntKey, false);
            Data.Set(GraveGoneKey, false);
            Data.Set(ShrineOfferUntil, 0L);
            Data.Set(OfferPayer, 0L);
            // This is the same field as StonesKey. Clearing it lets MoveSoulToStones place the
            // spirit again for this death.
            Data.Set("zsf_atStones", false);
            Data.Set("zsf_hearts", 0L);
            Brain.ClearTarget();
            Brain.SetFollowTarget(null);
            Brain.StopMoving();
            m_aiSkipTarget = m_aiCannotTargetOthers = true;
            // A bed return is tried first, and only if it fails is the soul sent to the stones.
            if (!TryBedReturn())
                MoveSoulToStones();
        }

        const string StonesKey = "zsf_atStones";
        /// <summary>
        /// Static cache of the start-location position, tied to the ZoneSystem instance it was
        /// looked up in.
        /// </summary>
        static ZoneSystem stoneWorld;
        static bool stoneFound;
        static Vector3 stonePosition;
        static float nextStoneLookup;

        /// <summary>
        /// Returns the cached start point. While it is not yet found, it retries at most once per
        /// unscaled second. Once found, it is reused until ZoneSystem.instance changes, and with no
        /// world it returns false.
        /// </summary>
        internal static bool Stones(out Vector3 point)
        {
            // New saves must not inherit a stale point. Repeated lookups are cheap enough for
            // a once-per-second death heartbeat, but never for every animation frame.
            ZoneSystem world = ZoneSystem.instance;
            if (world != stoneWorld)
            {
                stoneWorld = world;
                stoneFound = false;
                nextStoneLookup = 0f;
            }
            if (!stoneFound && world && Game.instance && Time.unscaledTime >= nextStoneLookup)
            {
                nextStoneLookup = Time.unscaledTime + 1f;
                stoneFound = world.GetLocationIcon(Game.instance.m_StartLocation, out stonePosition);
            }
            point = stonePosition;
            return world && stoneFound;
        }

        /// <summary>
        /// Does nothing while haunting a grave, while an offer is active, or when the stones are
        /// unknown. Otherwise it places the spirit once per spirit period, guarded by StonesKey.
        /// </summary>
        private void MoveSoulToStones()
        {
            // A graveyard, uncollected corpse, or pending altar lecture has its own stage.
            if (HauntsGrave || OfferActive || !Stones(out Vector3 point))
                return;
            if (!Data.GetBool(StonesKey, false))
            {
                // Place the transparent soul on the far ring before his normal death AI waits there.
                float angle = (Data.GetInt(SeedKey, 0) % 360) * Mathf.Deg2Rad;
                Vector3 dock = point + new Vector3(Mathf.Cos(angle) * 6.5f, 0.5f, Mathf.Sin(angle) * 6.5f);
                MoveBody(dock);
                Data.Set(StonesKey, true);
                // The ZDO is forced out so remote clients see the new position without waiting for
                // normal sync.
                ZDOMan.instance.ForceSendZDO(Data.m_uid);
            }
        }

        /// <summary>
        /// Moves the transform, the rigidbody and the ZDO position together, then syncs the
        /// transform at once, so no layer keeps the old spot.
        /// </summary>
        private void MoveBody(Vector3 point)
        {
            transform.position = point;
            m_body.position = point;
            Data.SetPosition(point);
            GetComponent<ZSyncTransform>()?.SyncNow();
        }

        /// <summary>
        /// True only after the spirit was placed at the stones and is still within 15 m of them
        /// horizontally.
        /// </summary>
        internal bool AtShrine() =>
            Data.GetBool(StonesKey, false) && Stones(out Vector3 point) && Utils.DistanceXZ(point, transform.position) < 15f;
        // The healed follower revives and finally walks off to his own following.

        internal void ReturnToLife(Player player, bool atBed = false)
        {
            // Only the owner can revive, and only a finished spirit. A death still pending is
            // ignored.
            if (!Mine || !Spirit || PendingDeath) return;

            // The spirit flags, offer state and stone placement are cleared first, so the
            // appearance update below sees a living companion.
            NativeDead(this) = false;
            Data.Set(SpiritKey, false);
            Data.Set(ShrineOfferUntil, 0L);
            Data.Set(OfferPayer, 0L);
            Data.Set(HauntKey, false);
            Data.Set(StonesKey, false);
            spiritHasGoal = false;
            UpdateSpiritAppearance();
            m_zanim.SetFloat("forward_speed", 0f);
            m_aiSkipTarget = m_aiCannotTargetOthers = false;
            // Physics resumes, undoing the kinematic freeze set while he was a spirit.
            m_body.isKinematic = false; m_body.WakeUp();
            m_zanim.SetBool("dead", false);
            SetHealth(GetMaxHealth());
            m_lastHit = null;
            RestoreResources();
            RestoreBaseEquipment();
            PublishGooOutfit();
            // He follows only when a player is given. With null he stops and guards where he
            // stands.
            SetOrder(player, player != null);
            Data.Set(RevivedAtBed, atBed);
            // This timestamp is cleared by OnDeath, so the revival state lasts only until the next
            // death.
            Data.Set(RevivalTimestamp, ZNet.instance.GetTime().Ticks);
            UpdateRevivalAura();
            Speak(Line.Recall, true);
        }

        /// <summary>
        /// Replaces all standing orders. The current position becomes the post, whether he follows
        /// or guards.
        /// </summary>
        internal void SetOrder(Player player, bool follow)
        {
            Vector3 post = transform.position;
            // An ongoing journey survives only a follow order to the same leader while he is
            // seated in the ship pose. Any other order ends it.
            if (!follow || !player || !Following || LeaderId != player.GetPlayerID() || Pose != RestPose.Ship)
                EndJourney();
            ResetCampActivity();
            Data.Set("zsf_patrolActive", false);
            Brain.ResetOrders();
            Data.Set(FollowKey, follow);
            // A handler is stored only when a non-patron gets a follow order. The patron, or a
            // stop, stores 0, so LeaderId falls back to Patron.
            Data.Set(HandlerKey, follow && player && player.GetPlayerID() != Patron ? player.GetPlayerID() : 0);
            Data.Set(PostKey, post);
            // A neutral stop freezes him; a follow re-engages hostiles around.
            Brain.ClearTarget();
            if (follow) Brain.ResetPatrolPoint();
            else Brain.GuardAt(post);
            Brain.SetFollowTarget(follow ? player.gameObject : null);
        }

        /// <summary>
        /// Sums the armor of the four armour slots, with an empty slot counting as 0.
        /// </summary>
        public override float GetBodyArmor() =>
            (m_helmetItem?.GetArmor() ?? 0f) + (m_chestItem?.GetArmor() ?? 0f) +
            (m_legItem?.GetArmor() ?? 0f) + (m_shoulderItem?.GetArmor() ?? 0f);

        // ---- order rights, guest handler ----

        // What the player is led by. Written when the command lands — never derived from who is near.
        internal long LeaderId => Data?.GetLong(HandlerKey, 0L) is long id && id != 0 ? id : Patron;

        // The connected character, by ZDOID. A log-off leaves the old Player object behind.
        private static Player ConnectedPlayer(long id)
        {
            // Returns null for id 0, with no network, or for a player who is dead or teleporting.
            // The local player is accepted directly; any other must appear by ZDOID in the synced
            // player list.
            if (id == 0 || !ZNet.instance) return null;
            Player player = Player.GetPlayer(id);
            if (!player || player.IsDead() || player.IsTeleporting()) return null;
            if (player == Player.m_localPlayer) return player;
            ZDOID zid = player.GetZDOID();
            foreach (var info in ZNet.instance.GetPlayerList())
                if (info.m_characterID == zid) return player;
            return null;
        }

        internal Player ActiveLeader() => ConnectedPlayer(LeaderId);

        private bool OwnerNearby()
        {
            Player owner = ConnectedPlayer(Patron);
            // Compares squared distances, so no square root is taken.
            return owner && (owner.transform.position - transform.position).sqrMagnitude <=
                WorldRules.OwnerProximity * WorldRules.OwnerProximity;
        }

        internal bool MayInteract(Player p) => p && MayHandle(p.GetPlayerID());

        /// <summary>
        /// Id 0 is always refused. An unowned companion accepts anyone and the patron is always
        /// accepted; any other player is accepted only while he is alive and the owner is not near.
        /// </summary>
        internal bool MayHandle(long id)
        {
            // While the owner is near, or the companion is a spirit, no other player may talk to or
            // command him.
            return id != 0 && (Patron == 0 || Patron == id || (!Spirit && !OwnerNearby()));
        }

        /// <summary>
        /// Only an unowned, living companion is hostile, and only to the player id stored as the
        /// provoker.
        /// </summary>
        internal bool HostileTo(Player p) => p && Patron == 0 && !Spirit && Data != null
            && Data.GetLong("zsf_provoker", 0L) != 0 && Data.GetLong("zsf_provoker", 0L) == p.GetPlayerID();

        /// <summary>
        /// Keeps the stored guest handler only while the owner is away and the guest is still
        /// present. Every other case clears the handler, which returns leadership to the patron.
        /// </summary>
        private void RefreshHandler()
        {
            long handler = Data.GetLong(HandlerKey, 0);
            if (handler == 0)
            {
                guestCharacter = ZDOID.None;
                return;
            }

            // When the owner is near, the handler is dropped at once.
            if (!OwnerNearby())
            {
                Player candidate = Player.GetPlayer(handler);
                // A dead guest takes neither branch and is cleared below.
                if (candidate && !candidate.IsDead())
                {
                    guestCharacter = candidate.GetZDOID();
                    guestLastSeen = Time.unscaledTime;
                    if (candidate == Player.m_localPlayer || GuestOnline())
                        return;
                }
                // Keep a local identity briefly if its object is stale. If the guest is still in the
                // synchronized player list, follow the live object when it returns to load here.
                else if (!candidate && Time.unscaledTime - guestLastSeen < 60f && GuestOnline())
                {
                    return;
                }
            }

            Data.Set(HandlerKey, 0L);
            guestCharacter = ZDOID.None;
        }

        /// <summary>
        /// Matches the remembered character ZDOID against the synced player list, and is false when
        /// no guest is remembered.
        /// </summary>
        private bool GuestOnline() => guestCharacter != ZDOID.None && ZNet.instance &&
            ZNet.instance.GetPlayerList().Exists(entry => entry.m_characterID == guestCharacter);

        // ---- accessory passives ----

        internal bool AccessoryActive(ItemDrop.ItemData item)
        {
            // A null, non-utility or broken item is never active, and nothing is active while he
            // is a spirit or his death is pending.
            if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || Spirit || PendingDeath
                || (item.m_shared.m_useDurability && item.m_durability <= 0f)) return false;
            // Inventory is authoritative once it holds the item.
            if (m_inventory.ContainsItem(item))
                return CompanionSlots.UtilitySlot(CompanionSlots.Index(m_inventory, item.m_gridPos));
            // Bound-kit utility items fill the seats left after the inventory's own utility slots,
            // in kit order. Example: 3 seats with one item in an inventory utility slot leaves 2,
            // so only the first two kit utility items are active.
            if (!BoundKit.ContainsItem(item)) return false;
            int seats = AccessoryProgression.Count;
            foreach (ItemDrop.ItemData other in m_inventory.GetAllItems())
                if (other.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility &&
                    CompanionSlots.UtilitySlot(CompanionSlots.Index(m_inventory, other.m_gridPos))) seats--;
            foreach (ItemDrop.ItemData kitItem in BoundKit.GetAllItems())
            {
                if (kitItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) continue;
                if (seats <= 0) break;
                if (kitItem == item) return true;
                seats--;
            }
            return false;
        }

        /// <summary>
        /// Syncs accessory status effects with the items that are currently active. Only the owner
        /// does this.
        /// </summary>
        internal void RefreshAccessories()
        {
            if (!Mine || m_seman == null) return;
            // An equipped utility item that is no longer active is unequipped first.
            if (m_utilityItem != null && !AccessoryActive(m_utilityItem))
                UnequipItem(m_utilityItem, false);
            desiredAccessories.Clear();
            void Collect(List<ItemDrop.ItemData> items)
            {
                foreach (ItemDrop.ItemData item in items)
                {
                    StatusEffect effect = item.m_shared.m_equipStatusEffect;
                    if (!effect || !AccessoryActive(item)) continue;
                    desiredAccessories.Add(effect);
                }
            }
            Collect(m_inventory.GetAllItems());
            Collect(BoundKit.GetAllItems());
            // Effects added earlier are removed only when no active accessory wants them and
            // native equipment does not provide them, so a shared effect from equipped gear stays.
            foreach (StatusEffect effect in accessoryEffects)
                if (!desiredAccessories.Contains(effect) &&
                    !NativeEquipmentEffects(this).Contains(effect))
                    m_seman.RemoveStatusEffect(effect.NameHash(), false);
            foreach (StatusEffect effect in desiredAccessories)
                if (!m_seman.HaveStatusEffect(effect.NameHash()))
                    m_seman.AddStatusEffect(effect, false);
            // The applied set is recorded so the next refresh knows which effects it owns.
            accessoryEffects.Clear();
            accessoryEffects.UnionWith(desiredAccessories);
        }

        /// <summary>
        /// Finds the first empty utility slot, in equipment index order. Non-utility items never
        /// get a slot.
        /// </summary>
        internal bool FindAccessorySlot(ItemDrop.ItemData item, out Vector2i position)
        {
            position = default;
            if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility)
                return false;
            for (int i = 0; i < CompanionSlots.Equipment; i++)
            {
                if (!CompanionSlots.UtilitySlot(i))
                    continue;
                Vector2i slot = CompanionSlots.Position(m_inventory, i);
                if (m_inventory.GetItemAt(slot.x, slot.y) == null)
                {
                    position = slot;
                    return true;
                }
            }
            return false;
        }

        internal bool MoveInPack(Player player, ItemDrop.ItemData item, Vector2i dest)
        {
            // Moves need an owned, living companion with a patron, a talking player, an item from
            // this pack that is not personal, and a destination inside the grid.
            if (!player || !Mine || !CanTalk(player) || !Prepare() || Spirit || Patron == 0 || item == null
                || IsPersonalItem(item) || !m_inventory.ContainsItem(item) ||
                dest.x < 0 || dest.y < 0 || dest.x >= m_inventory.GetWidth() || dest.y >= m_inventory.GetHeight())
                return false;

            int oldIndex = CompanionSlots.Index(m_inventory, item.m_gridPos), index = CompanionSlots.Index(m_inventory, dest);
            // The destination must be available, and a special slot must accept the item.
            if (!CompanionSlots.Available(m_inventory, dest) || (CompanionSlots.Special(index) && !CompanionSlots.Accepts(index, item)))
                return false;
            ItemDrop.ItemData other = m_inventory.GetItemAt(dest.x, dest.y);
            // For a swap, the displaced item must not be personal and must fit the source slot
            // under the same rules.
            if (other != null && (IsPersonalItem(other) || !CompanionSlots.Available(m_inventory, item.m_gridPos) || (CompanionSlots.Special(oldIndex) && !CompanionSlots.Accepts(oldIndex, other))))
                return false;

            // The two items swap grid positions. Accessories are refreshed because a utility-slot
            // change alters which items are active, and then the pack is saved.
            if (other != null) other.m_gridPos = item.m_gridPos;
            item.m_gridPos = dest;
            RefreshAccessories();
            SavePack();
            return true;
        }

        // ---- food, potion, and drink display ----

        private static ItemDrop ItemByHash(int hash)
        {
            // Hash 0, a missing ObjectDB or an unknown hash all give null.
            GameObject prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            return prefab && prefab.TryGetComponent(out ItemDrop drop) ? drop : null;
        }

        private static void ReadDrinks(byte[] bytes, List<ItemDrop> result)
        {
            result.Clear();
            // Each entry is one 4-byte int hash. Example: 12 bytes hold 3 hashes. A length that is
            // not a multiple of 4 yields an empty list, and unknown or non-potion hashes are
            // skipped.
            if (bytes == null || bytes.Length % 4 != 0) return;
            ZPackage package = new ZPackage(bytes);
            for (int i = 0; i < bytes.Length / 4; i++)
            {
                ItemDrop item = ItemByHash(package.ReadInt());
                if (item && Gear.Potion(item.m_itemData)) result.Add(item);
            }
        }

        private void PublishDrinks()
        {
            ZPackage package = new ZPackage();
            // Each drink is written as the stable hash of its prefab name, which ReadDrinks
            // resolves back to a prefab.
            foreach (ItemDrop item in activeDrinks)
                package.Write(item.gameObject.name.GetStableHashCode());
            Data.Set(PotionIcons, package.GetArray());
        }

        /// <summary>
        /// Rebuilds drink effects from the stored end times after a load, so each resumes with its
        /// remaining time and does not restart.
        /// </summary>
        private void LoadDrinks()
        {
            ReadDrinks(Data.GetByteArray(PotionIcons, null), activeDrinks);
            foreach (ItemDrop item in activeDrinks)
            {
                StatusEffect effect = item.m_itemData.m_shared.m_consumeStatusEffect;
                long ends = Data.GetLong(DrinkEnd + item.gameObject.name, 0L);
                if (ends == 0 || effect.m_ttl <= 0f || Spirit || PendingDeath) continue;
                // Network ticks are 100 ns, so dividing by 1e7 gives seconds. Example: an end 3e8
                // ticks away leaves 30 s.
                float remaining = (ends - ZNet.instance.GetTime().Ticks) / 1E+07f;
                StatusEffect existing = m_seman.GetStatusEffect(effect.NameHash());
                // An expired drink has its effect removed if present, and is then dropped by
                // RefreshDrinks.
                if (remaining <= 0f)
                {
                    if (existing) m_seman.RemoveStatusEffect(existing, true);
                    continue;
                }
                if (!existing && effect is SE_Stats stats)
                {
                    var clone = (SE_Stats)stats.Clone();
                    // The clone has all up-front gains zeroed, so a restored drink does not grant
                    // its instant bonus a second time.
                    clone.m_healthUpFront = clone.m_staminaUpFront = clone.m_eitrUpFront = clone.m_adrenalineUpFront = 0f;
                    existing = m_seman.AddStatusEffect(clone, false);
                }
                if (!existing) continue;
                // With ttl 600 and 30 s remaining, spent is 570.
                float spent = Mathf.Max(0f, existing.m_ttl - remaining);
                existing.SetDuration(spent);
                if (existing is SE_Stats kept)
                {
                    if (kept.m_tickInterval > 0f) PeriodicTimer(kept) = spent % kept.m_tickInterval;
                    if (kept.m_healthOverTime > 0f && kept.m_healthOverTimeInterval > 0f)
                    {
                        float interval = kept.m_healthOverTimeInterval;
                        // Remaining heal ticks are the total minus the ticks already due. Example:
                        // duration 10, interval 2, spent 5 gives 5 - 2 = 3 ticks left, with the
                        // tick timer at 1.
                        HealthTicks(kept) = Mathf.Max(0f, kept.m_healthOverTimeDuration / interval -
                            Mathf.Floor(spent / interval));
                        HealthTickTimer(kept) = spent % interval;
                    }
                }
            }
            RefreshDrinks();
        }

        private void RefreshDrinks()
        {
            bool changed = false;
            // The loop walks backwards so RemoveAt never skips an entry. It publishes only when
            // something was removed.
            for (int i = activeDrinks.Count - 1; i >= 0; i--)
            {
                ItemDrop item = activeDrinks[i];
                if (!item || !m_seman.HaveStatusEffect(item.m_itemData.m_shared.m_consumeStatusEffect.NameHash()))
                {
                    activeDrinks.RemoveAt(i);
                    changed = true;
                }
            }
            if (changed) PublishDrinks();
        }

        private void RecordDrink(ItemDrop.ItemData item)
        {
            ItemDrop drop = item.m_dropPrefab ? item.m_dropPrefab.GetComponent<ItemDrop>() : null;
            if (!drop) return;
            // An end time is stored only for timed stat drinks that restore health or stamina or
            // give protection. Other drinks are shown without one.
            if (item.m_shared.m_consumeStatusEffect is SE_Stats stats && stats.m_ttl > 0f &&
                (RecoveryMeads.Health(stats) || RecoveryMeads.Stamina(stats) || ResistanceMeads.Protection(item) != 0))
                Data.Set(DrinkEnd + drop.gameObject.name, ZNet.instance.GetTime().AddSeconds(stats.m_ttl).Ticks);
            // A repeat drink refreshes only its end time and is not listed twice.
            if (activeDrinks.Contains(drop)) return;
            activeDrinks.Add(drop);
            PublishDrinks();
        }

        /// <summary>
        /// Removes every listed drink's effect and publishes an empty list, so remote icons clear
        /// as well.
        /// </summary>
        private void ClearDrinksOnDeath()
        {
            if (activeDrinks.Count == 0) return;
            foreach (ItemDrop item in activeDrinks)
                if (item)
                    m_seman.RemoveStatusEffect(item.m_itemData.m_shared.m_consumeStatusEffect.NameHash(), true);
            activeDrinks.Clear();
            PublishDrinks();
        }

        /// <summary>
        /// Fills result with icons of eaten meals, the active healing food and active drinks. A
        /// spirit shows none, and potionsOnly skips the food part.
        /// </summary>
        internal void GetConsumableIcons(List<ItemDrop.ItemData> result, bool potionsOnly)
        {
            result.Clear();
            ZDO zdo = Data;
            if (zdo == null || Spirit || !ObjectDB.instance) return;
            if (!potionsOnly)
            {
                // Only the first FedSlots meal names are read, clamped to the number of meal keys.
                int meals = Mathf.Clamp(FedSlots, 0, MealName.Length);
                for (int i = 0; i < meals; i++)
                {
                    string name = zdo.GetString(MealName[i], "");
                    if (name.Length == 0) continue;
                    ItemDrop item = ItemByHash(StringExtensionMethods.GetStableHashCode(name));
                    if (item && item.m_itemData.GetIcon()) result.Add(item.m_itemData);
                }
                ItemDrop healing = HeartsActive ? ItemByHash(zdo.GetInt(HealingFood, 0)) : null;
                if (healing && healing.m_itemData.GetIcon() && !result.Contains(healing.m_itemData))
                    result.Add(healing.m_itemData);
            }
            byte[] bytes = zdo.GetByteArray(PotionIcons, null);
            // This compares array references, so the drink list is parsed again only when the ZDO
            // hands back a different array.
            if (bytes != lastDrinkBytes)
            {
                ReadDrinks(bytes, visibleDrinks);
                lastDrinkBytes = bytes;
            }
            foreach (ItemDrop item in visibleDrinks)
                if (item && item.m_itemData.GetIcon()) result.Add(item.m_itemData);
        }

        // ---- melee block and combat dodge ----

        internal ItemDrop.ItemData Blocker => m_leftItem ?? GetCurrentWeapon();

        /// <summary>
        /// Guard is 0 unless CombatTactics reports the blocker as usable.
        /// </summary>
        internal float GuardStrength => CombatTactics.InRepair(Blocker)
            ? Blocker.GetBlockPower(this.GetSkillFactor(Skills.SkillType.Blocking))
            : 0f;

        /// <summary>
        /// Small armour subtracts directly. Once armour is more than half the damage, the loss
        /// falls off as d²/4a instead. Example: 100 vs 30 gives 70, and 100 vs 60 gives about 41.7.
        /// The two forms meet at a = d/2.
        /// </summary>
        internal static float Residual(float damage, float armour)
        {
            if (armour > 0.5f * damage && armour > 0f)
                return damage * damage / (4f * armour);

            return Mathf.Max(0f, damage - armour);
        }

        internal static SwingReaction AssessSwing(float damage, float armour, float block,
            bool blockable, float health, bool canBrace)
        {
            float throughBody = Residual(damage, armour);
            // Survival is 18% of health, capped at 22 and at least 1. Example: 100 health gives
            // 18.
            float survival = Mathf.Max(1f, Mathf.Min(health * 0.18f, 22f));
            // Only a survivable hit is parried; anything heavier is absorbed or rolled.
            bool afterGuard = blockable && canBrace && block > 0f && damage <= block * 1.25f &&
                Residual(throughBody, block) <= survival;
            if (afterGuard)
                return SwingReaction.Block;
            return throughBody <= survival ? SwingReaction.Absorb : SwingReaction.Roll;
        }

        internal SwingReaction Reaction(float damage, bool blockable)
        {
            float armour = GetBodyArmor(), block = GuardStrength, throughBody = Residual(damage, armour);
            float blocked = Residual(throughBody, block);
            // The stamina cost scales with the share of body damage the guard stops, then
            // equipment and status effects modify it.
            float needed = m_blockStaminaDrain * Mathf.Clamp01(
                    (throughBody - blocked) / Mathf.Max(0.01f, block)) *
                (1f + GetEquipmentBlockStaminaModifier());
            GetSEMan().ModifyBlockStaminaUsage(needed, ref needed, false);
            float staggerHit = GetMaxHealth() * m_staggerDamageFactor;
            // Bracing is refused when the blocked remainder would fill the rest of the stagger
            // bar.
            bool noSecondStagger = staggerHit <= 0f || blocked < (1f - GetStaggerPercentage()) * staggerHit;
            return AssessSwing(damage, armour, block, blockable, GetHealth(), noSecondStagger &&
                HaveStamina(Mathf.Max(0f, needed)) && !IsEncumbered());
        }

        protected override bool BlockAttack(HitData hit, Character attacker)
        {
            ItemDrop.ItemData blocker = Blocker;
            float before = hit.GetTotalBlockableDamage();
            float age = NativeBlockTime(this);
            // A timed-block bonus counts when the block was raised less than 0.25 s before the
            // hit.
            bool charged = blocker != null && blocker.m_shared.m_timedBlockBonus > 1f &&
                age >= 0f && age < 0.25f;
            bool blocked = base.BlockAttack(hit, attacker);
            // BlockLanded is reported only for melee hits whose blockable damage actually fell.
            if (blocked && Mine && Brain && !hit.m_ranged && hit.GetTotalBlockableDamage() < before)
                Brain.BlockLanded(attacker, charged);
            return blocked;
        }

        internal void Brace()
        {
            // Keep the block raised for a short window after the request.
            m_blocking = true;
            // The 0.22 s window is released by UpdateDefenceState on a later tick.
            braceUntil = Time.time + 0.22f;
        }

        /// <summary>
        /// Each swing id is handled once. A roll needs at least 1 m of flat direction, the cooldown
        /// passed, firm footing, enough stamina, no stagger, and no pose.
        /// </summary>
        internal bool RollToward(Vector3 point, long swing)
        {
            Vector3 direction = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
            float cost = RollCost();
            if (swing == handledSwing || direction.sqrMagnitude < 1f || Time.time < nextRoll ||
                !IsOnGround() || Committed || IsEncumbered() || !HaveStamina(cost) ||
                IsStaggering() || IsKnockedBack() || IsSwimming() || Pose != RestPose.None) return false;
            // Never roll through a wall or a placed piece.
            if (Physics.SphereCast(GetCenterPoint(), GetRadius() * 0.8f, direction.normalized,
                out RaycastHit block, Mathf.Min(3f, direction.magnitude),
                LayerMask.GetMask("piece", "static_solid", "Default", "Default_small"), QueryTriggerInteraction.Ignore))
                return false;

            // Protection lasts 1.05 s and the next roll waits 1.3 s, and a raised block is dropped
            // for the roll.
            handledSwing = swing;
            nextRoll = Time.time + 1.3f;
            rollUntil = Time.time + 1.05f;
            m_blocking = false;
            rollProtection = true;
            transform.rotation = Quaternion.LookRotation(direction);
            m_body.rotation = transform.rotation;
            m_zanim.SetTrigger("dodge");
            UseStamina(cost);
            AddNoise(5f);
            return true;
        }

        public override bool InDodge() => m_animator && GetNextOrCurrentAnimHash() == DodgeTag;

        /// <summary>
        /// The owner computes the state from its roll window and the dodge animation, and
        /// UpdateDefenceState copies it into the ZDO for other clients.
        /// </summary>
        public override bool IsDodgeInvincible()
        {
            if (!Mine)
                // Other clients read the replicated ZDO field.
                return Data?.GetBool(ZDOVars.s_dodgeinv, false) == true;
            return rollProtection && Time.time < rollUntil && InDodge();
        }

        /// <summary>
        /// Expired brace and roll windows are released. The ZDO field is written only when it
        /// differs, so an unchanged state does not rewrite it each tick.
        /// </summary>
        private void UpdateDefenceState()
        {
            // Release the brace and the roll protection once their windows have passed.
            if (Time.time >= braceUntil)
                m_blocking = false;
            if (Time.time >= rollUntil)
                rollProtection = false;
            bool invincible = IsDodgeInvincible();
            if (Data.GetBool(ZDOVars.s_dodgeinv, false) != invincible)
                Data.Set(ZDOVars.s_dodgeinv, invincible);
        }

        /// <summary>
        /// A death is pending while DeathEvent is non-empty, from OnDeath until FinishDeath clears
        /// it.
        /// </summary>
        internal bool PendingDeath => Data != null && Data.GetString(DeathEvent, "").Length != 0;

        /// <summary>
        /// Serialises a fresh inventory holding grave copies of every unbound item. Bound items are
        /// left out.
        /// </summary>
        internal static byte[] GraveContents(Inventory inventory)
        {
            Inventory grave = new Inventory(true);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (!Gear.Bound(item)) grave.GetAllItems().Add(Gear.CopyForGrave(item));
            ZPackage package = new ZPackage();
            grave.Save(package);
            return package.GetArray();
        }

        internal void EmptyPackAfterDeath()
        {
            UnequipAllItems();
            // The list is copied with ToArray before removal, since the inventory list is changed
            // while it is walked.
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => !Gear.Bound(i)).ToArray())
                m_inventory.RemoveItem(item);
            // Selection is non-ownership, but equipped ItemData is still destroyed with the pack.
            // A held-weapon preference must not outlive that object and field an unarmed replacement.
            ClearWeaponChoices();
            SavePack();
        }

        internal RestPose Pose => Data != null ? (RestPose)Data.GetInt(PoseKey, 0) : RestPose.None;
        internal bool RestingTonight => Data != null && Data.GetLong(Night, 0L) != 0;

        /// <summary>
        /// True when he is posed at the given link key within 0.9 m of the local position.
        /// </summary>
        internal bool SeatedAt(string key, Vector3 pos) =>
            Pose != RestPose.None && Data.GetString(Link, "") == key &&
            (Data.GetVec3(Local, Vector3.zero) - pos).sqrMagnitude < 0.9f * 0.9f;

        private void RegisterJourney()
        {
            m_nview.Register<ZPackage>("ZVC_SeatGranted", AcceptSeat);
            m_nview.Register<ZDOID, long, bool>("ZVC_Sleep", ReceiveSleep);
            m_nview.Register<ZDOID, ZDOID, int>("ZVC_PortalBag49", (sender, player, portal, number) =>
                PortalEscort.InspectBag(this, sender, player, portal, number));
        }

        /// <summary>
        /// The owner handles the sleep notice directly with its own UID as sender. Other clients
        /// send it to the owner over RPC.
        /// </summary>
        internal void NotifySleep(Player leader, long night, bool sleeping)
        {
            if (Mine)
                ReceiveSleep(ZNet.GetUID(), leader.GetZDOID(), night, sleeping);
            else
                m_nview.InvokeRPC("ZVC_Sleep", leader.GetZDOID(), night, sleeping);
        }
    }

}
