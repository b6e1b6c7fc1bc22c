/*
 * Chooses, sends and plays a companion's spoken lines, and holds fields that the rest of the
 * partial class shares. Speak picks a take for a line, rotating from a random start, and SayTake
 * broadcasts it by RPC with the head position. HearVoice accepts it only from the ZDO owner or the
 * server and only with an in-range line and take, then PlayVoice plays it if the local listener is
 * within 32 units. UpdateVoice scans nearby enemies to choose threat, approach, engage or
 * battle-cry lines; once threats have been quiet for 5 seconds it falls back to travel advice,
 * field advice and greetings. AlertLayout and AlertStyleSettings keep a marker's clamped size and
 * offset and persist them through BepInEx config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    public sealed partial class Companion : Humanoid, Interactable
    {
        /// <summary>
        /// Starting at -100 lets the first 5- and 9-second gap checks in UpdateVoice pass at once,
        /// since Time.time - (-100) is already over 100.
        /// </summary>
        private float lastWarning = -100f, lastThreatSeen = -100f;
        /// <summary>
        /// Last take played per line by Speak. It lives only on this instance, not in the ZDO, so
        /// the rotation restarts from a random take whenever the component is recreated.
        /// </summary>
        private readonly Dictionary<Line, int> lastTakes = new Dictionary<Line, int>();
        /// <summary>
        /// Rotates a take stored in the ZDO under key, so the sequence persists and is shared
        /// through the ZDO. With nothing stored, prior is -1 and the result is a random take in [0,
        /// initialCount). With prior 2 and count 4 it returns 3; with prior 3 it returns 0.
        /// </summary>
        private int NextVerse(int key, int count, int initialCount)
        {
            int prior = Data.GetInt(key, -1);
            // The uint cast makes -1 a huge value, so one comparison catches both a missing value
            // and a stored take that is no longer below count; both cases fall back to a random
            // pick.
            int take = (uint)prior < count ? (prior + 1) % count : UnityEngine.Random.Range(0, initialCount);
            Data.Set(key, take);
            return take;
        }
        private void SpeakLastWords()
        {
            int lastWordTakes = Voices.Takes(Line.LastWords);
            // With a patron there is one extra slot, equal to lastWordTakes, that plays the generic Fallen
            // line. With 3 last-words takes, 0 to 2 are last words and 3 is Fallen. The random first
            // pick never lands on 3, but the rotation reaches it.
            int take = NextVerse(LastFarewell, Patron == 0L ? lastWordTakes : lastWordTakes + 1, lastWordTakes);
            if (take == lastWordTakes) Speak(Line.Fallen, important: true);
            else SayTake(Line.LastWords, take, important: true);
        }
        /// <summary>
        /// Only the owning peer speaks. Important lines skip the nextSocial cooldown, but ordinary
        /// lines are dropped while it runs.
        /// </summary>
        internal void Speak(Line line, bool important = false)
        {
            if (!Mine || !important && Time.time < nextSocial) return;
            // Stamping lastWarning here makes UpdateVoice wait its 5- or 9-second gap before its
            // own warnings, so these alerts are not talked over.
            if (line == Line.PatrolAlert || line == Line.Retreat) lastWarning = Time.time;
            int count = Voices.Takes(line);
            // The first use of a line picks a random take; later uses step through the takes in
            // order and wrap around.
            int take = lastTakes.TryGetValue(line, out int prior) ? (prior + 1) % count : UnityEngine.Random.Range(0, count);
            lastTakes[line] = take;
            SayTake(line, take, important);
        }
        private void SayTake(Line line, int take, bool important)
        {
            // Any line that is not a greeting ends a song in progress before it is sent.
            if (!Voices.Greeting(line)) EndSong();
            // Sets the cooldown that gates non-important Speak calls: 3 s after an important line,
            // 5 s after an ordinary one.
            nextSocial = Time.time + (important ? 3f : 5f);
            // The line is sent as an int together with the take and this peer's head point, so
            // each receiver plays the same take and fallen lines can be placed where the speaker
            // was.
            m_nview.InvokeRPC(ZNetView.Everybody, "ZSF_VoiceAt", (int)line, take, GetHeadPoint());
        }
        /// <summary>
        /// Drops the message if the sender fails VoiceAuthority, if raw is outside 0 to 23, or if
        /// take is out of range for the line. It also drops Skal, the values 20 and 21, and
        /// BossOath while the companion is a spirit or dying.
        /// </summary>
        private void HearVoice(long sender, int raw, int take, Vector3 origin)
        {
            Line line = (Line)raw;
            if (!VoiceAuthority(sender) || raw < 0 || raw > 23 || take < 0 || take >= Voices.Takes(line)
                || (line == Line.Skal || (int)line >= 20 && (int)line <= 21)
                || line == Line.BossOath && (Spirit || PendingDeath)) return;
            PlayVoice(line, take, origin);
        }
        private void PlayVoice(Line line, int take, Vector3 origin)
        {
            // HeavyPack is filtered on the receiving side, so each PC's OverloadAlerts setting
            // decides whether it is heard there.
            if (line == Line.HeavyPack && !Plugin.OverloadAlerts.Value) return;
            // With no audio manager or no local player there is no listener, and nothing is
            // played.
            AudioListener listener = AudioMan.instance && Player.m_localPlayer ? AudioMan.instance.GetActiveAudioListener() : null;
            if (!listener) return;
            bool fallen = line == Line.Fallen || line == Line.LastWords;
            // Fallen lines use the origin sent with the message. All other lines use this peer's
            // current head point.
            Vector3 source = fallen ? origin : GetHeadPoint();
            if (Vector3.Distance(listener.transform.position, source) > 32f) return;
            // Greetings have a local 3.5 s throttle in unscaled time, so they keep their spacing
            // even when the time scale changes.
            if (Voices.Greeting(line) && Time.unscaledTime < nextLocalGreeting) return;
            if (Voices.Greeting(line)) nextLocalGreeting = Time.unscaledTime + 3.5f;
            AudioClip clip = Voices.Clip(VoiceStyle, line, take);
            if (!clip) return;
            // The regular speaker is created on first use, attached to m_head, and reused for
            // later lines.
            if (!fallen && !speaker) speaker = CompanionVoice.Create(m_head, source);
            // Last words get a fresh voice created without a head, so they can outlive the
            // companion's own speaker. That speaker is stopped and the chat bubble cleared below.
            CompanionVoice voice = fallen ? CompanionVoice.Create(null, source) : speaker;
            if (fallen)
            {
                if (speaker) speaker.StopForDeath();
                if (Chat.instance) Chat.instance.ClearNpcText(gameObject);
                voice.gameObject.name = DisplayName;
            }
            // The caption is anchored 0.3 up on the detached voice for fallen lines, or 0.43 above
            // the head point relative to the companion for other lines.
            voice.Say(clip, listener, line, take, fallen ? voice.gameObject : gameObject, fallen ? Vector3.up * .3f : GetHeadPoint() - transform.position + Vector3.up * .43f);
            // The detached voice is destroyed 0.6 s after its caption time ends.
            if (fallen) UnityEngine.Object.Destroy(voice.gameObject, Voices.CaptionSeconds(line, clip.length, take) + .6f);
        }
        /// <summary>
        /// Accepts the ZDO owner from any peer. On a client it also accepts the server peer. With
        /// no ZDO it returns false.
        /// </summary>
        internal bool VoiceAuthority(long sender)
        {
            return Data != null && (sender == Data.GetOwner() || ZNet.instance && !ZNet.instance.IsServer() && sender == ZNet.instance.GetServerPeer()?.m_uid);
        }
        /// <summary>
        /// Plays one Skal take per round; a repeat call for the same round does nothing.
        /// lastToastRound is set only after a clip is found, so a missing clip lets a later call
        /// for that round try again.
        /// </summary>
        internal void Cheer(int take, AudioListener listener, double beat, float gain, bool caption, long round)
        {
            if (round == lastToastRound) return;
            Vector3 source = GetHeadPoint();
            if (!speaker) speaker = CompanionVoice.Create(m_head, source);
            AudioClip clip = Voices.Clip(VoiceStyle, Line.Skal, take);
            if (!clip) return;
            lastToastRound = round;
            speaker.Toast(clip, listener, beat, gain);
            // The caption is shown only when subtitles are enabled and no dialogue speech is
            // visible for this companion.
            if (caption && Plugin.Subtitles.Value && Chat.instance && Hud.instance && !Dialogue.SpeechVisible(this))
                Chat.instance.SetNpcText(gameObject, source - transform.position + Vector3.up * .43f, 32f, 2f, "", Voices.Subtitle(Line.Skal, take), false);
        }
        private void UpdateVoice()
        {
            // There is a leader only while a patron is set and the companion is following.
            Player leader = Patron != 0L && Following ? ActiveLeader() : null;
            // Passage is observed before the sneaking check, so biome passage is still tracked
            // while sneaking.
            var passedBiome = ObservePassage(leader);
            if (Brain.Sneaking) return;
            Line? line = null;
            Character threatener = null;
            float nearestAllySquared = float.MaxValue;
            bool threatMoving = false;
            int combatants = 0;
            Character active = Brain.GetTargetCreature();
            NearbyCharacters.Collect(transform.position, 32f, audibleCreatures);
            foreach (Character creature in audibleCreatures)
            {
                if (!creature || creature == this || creature.IsDead()) continue;
                // Collect gathers by a 32-unit radius; this exact squared-distance check discards
                // anything beyond 32 units.
                if ((creature.transform.position - transform.position).sqrMagnitude > 32f * 32f) continue;
                BaseAI ai = creature.GetBaseAI();
                if (!ai || !Brain.IsEnemy(creature)) continue;
                ZNetView view = creature.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                Character target = ai.GetTargetCreature();
                // The creature's owner reads its AI target directly. Other peers read the ZDOID
                // published on the creature's ZDO under "zsf_visible_threat".
                ZDOID targetID = view.IsOwner() ? (target ? target.GetZDOID() : ZDOID.None) : view.GetZDO().GetZDOID("zsf_visible_threat");
                bool commandedAttack = leader && targetID == leader.GetZDOID();
                Vector3 towardMe = (transform.position - creature.transform.position);
                // Counts as approaching within 24 units when the velocity component toward this
                // companion is over 0.5 units per second.
                bool movingAtMe = towardMe.sqrMagnitude < 24f * 24f && Vector3.Dot(creature.GetVelocity(), towardMe.normalized) > .5f;
                bool withCompanion = false;
                // The check for a creature fighting an ally runs only while this companion has its
                // own target and only until one such creature is found. Because of that,
                // combatants ends as 0 or 1. It also needs WarChance above zero, an untamed
                // creature that has a target, and a distance of 20 units or less.
                if (active && creature != active && combatants == 0 && WorldRules.WarChance > 0f && !creature.IsTamed() && targetID != ZDOID.None
                    && towardMe.sqrMagnitude <= 20f * 20f)
                {
                    Character allied = target;
                    // On non-owners target is null, so the ZDOID is resolved through the scene
                    // instead.
                    if (!allied && ZNetScene.instance) allied = ZNetScene.instance.FindInstance(targetID)?.GetComponent<Character>();
                    // A creature counts as fighting an ally when its target is the leader, this
                    // companion, a player this companion is not hostile to, or a patron-bound
                    // companion that is not an enemy.
                    withCompanion = commandedAttack || targetID == GetZDOID()
                        || allied is Player firstPlayer && !HostileTo(firstPlayer)
                        || allied is Companion firstCompanion && firstCompanion.Patron != 0L && !Brain.IsEnemy(firstCompanion);
                }
                // Creatures that are not targeting the leader or this companion, not approaching,
                // and not fighting an ally are ignored.
                if (!commandedAttack && targetID != GetZDOID() && !movingAtMe && !withCompanion) continue;
                if (!Brain.CanSeeTarget(creature)) continue;
                if (withCompanion) combatants++;
                threatMoving |= movingAtMe;
                // Any creature targeting the leader sets AllyThreat, which overrides SelfThreat.
                // threatener stays the flanking creature nearest the leader, or null if none
                // flanks.
                if (commandedAttack)
                {
                    float diff = (creature.transform.position - leader.transform.position).sqrMagnitude;
                    if (diff < nearestAllySquared && FlankCalls.IsFlanking(leader, creature))
                    {
                        threatener = creature;
                        nearestAllySquared = diff;
                    }
                    line = Line.AllyThreat;
                }
                else if (targetID == GetZDOID() && line == null)
                    line = Line.SelfThreat;
            }
            active = Brain.GetTargetCreature();
            bool engaged = active && !active.IsDead() && Brain.CanSeeTarget(active);
            // Any threat ends a song and prepares for danger. A successful battle cry then
            // replaces every other line for this update.
            if ((line != null || threatMoving || engaged))
            {
                EndSong();
                ReadyForDanger();
                if (engaged && TryBattleCry(active, combatants))
                {
                    lastThreatSeen = Time.time; return;
                }
                // The warnings are tried in order: ally flank warning, self threat, approach, then
                // engage. Only the first one that qualifies speaks. lastWarning is updated only
                // when TryWarn reports that it warned.
                if (line == Line.AllyThreat && Time.time - lastWarning > 5f && FlankCalls.TryWarn(this, leader, threatener))
                    lastWarning = Time.time;
                else if (line == Line.SelfThreat && line != lastThreat && Time.time - lastWarning > 9f)
                {
                    Speak(line.Value, true);
                    lastWarning = Time.time;
                    lastThreat = line;
                }
                else if (threatMoving && line == null && !announcedApproach && Time.time - lastWarning > 5f)
                {
                    Speak(Line.SightEnemy, true);
                    announcedApproach = true;
                    lastWarning = Time.time;
                }
                else if (engaged && !ReferenceEquals(criedAt, active) && !Withdrawing && Time.time - lastWarning > 5f)
                {
                    Speak(Line.Engage, true);
                    criedAt = active;
                    lastWarning = Time.time;
                }
                lastThreatSeen = Time.time; return;
            }
            // Flags reset only after 5 quiet seconds. If a threat was last seen at t=100, the
            // update at t=104 returns, and the one at t=105.1 clears the streak flags.
            if (Time.time - lastThreatSeen < 5f) return;
            lastThreat = null;
            criedAt = null;
            announcedApproach = false;
            if (TryTravelAdvice(leader, passedBiome) || TryFieldAdvice()) return;
            // Greeting only happens when the companion is not posed, singing or dancing and the
            // conditions value in the ZDO is 0.
            if (Pose == RestPose.None && !Singing && !Dancing && Data.GetInt(ConditionsKey) == 0) GreetVisitors();
        }
        private readonly List<Player> greetedHere = new List<Player>();
        /// <summary>
        /// ZDO keys are hashed with GetStableHashCode, so every peer computes the same int for the
        /// same name.
        /// </summary>
        private static readonly int LowAmmoKey = "zvc_lowArrows".GetStableHashCode(), NoFoodKey = "zvc_noFood".GetStableHashCode();
        private static readonly int ConditionsKey = "zvc_conditions".GetStableHashCode();
        private static readonly int FireSaid = "zvc_fireSaid".GetStableHashCode();
        private static readonly int PoisonSaid = "zvc_poisonSaid".GetStableHashCode();
        private static readonly int WarRoll = "zvc_warRoll".GetStableHashCode(), WarSaid = "zvc_warSaid".GetStableHashCode();
        /// <summary>
        /// Explicit values fix each member's number even if members are reordered.
        /// </summary>
        private enum Memory
        {
            Mist = 0, Enemy = 1, Fire = 2, Frost = 3, Poison = 4, Fall = 5, Water = 6
        }
        /// <summary>
        /// One slot of the three in meals, holding a food item and its remaining amount; MealName
        /// and MealTime give one key name per slot.
        /// </summary>
        private struct Meal
        {
            internal ItemDrop Food;
            internal float Left;
        }
        internal static readonly int LastAdvice = "zvc_lastFieldAdvice".GetStableHashCode();
        internal static readonly int AdviceTopic = "zvc_fieldAdviceTopic".GetStableHashCode();
        /// <summary>
        /// MemberwiseClone is protected on object, so reflection is needed to call it on another
        /// instance.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CloneShared = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// ConditionalWeakTable does not keep its keys alive, so an entry goes away once its
        /// SharedData key is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> OriginalSettings = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Runs at most once every 2.5 s. A networked effect prefab is spawned only by the owner; a
        /// local-only one is spawned on any peer that has a local player.
        /// </summary>
        private void Hearts()
        {
            if (!HeartsActive || Time.time < nextHeart || !ZNetScene.instance) return;
            nextHeart = Time.time + 2.5f;
            GameObject effect = ZNetScene.instance.GetPrefab("fx_creature_tamed");
            if (effect && (effect.GetComponent<ZNetView>() ? Mine : Player.m_localPlayer))
                UnityEngine.Object.Instantiate(effect, GetCenterPoint() + Vector3.up * .3f, Quaternion.identity);
        }
        internal void ShowBubble(string message)
        {
            if (Chat.instance && Hud.instance)
                Chat.instance.SetNpcText(gameObject, GetHeadPoint() - transform.position + Vector3.up * .43f, 20f, 4f, "", message, false);
        }
        /// <summary>
        /// Eight by one slot inventory.
        /// </summary>
        internal readonly Inventory BoundKit = new Inventory("Viking equipment", null, 8, 1);
        private readonly List<ItemDrop.ItemData> pendingEquipment = new List<ItemDrop.ItemData>();
        private readonly List<Chair> campSeats = new List<Chair>();
        private readonly List<Piece> campPieces = new List<Piece>();
        private readonly PackSnapshot savedContents = new PackSnapshot();
        private readonly HashSet<StatusEffect> accessoryEffects = new HashSet<StatusEffect>();
        private readonly HashSet<StatusEffect> desiredAccessories = new HashSet<StatusEffect>();
        private readonly List<ItemDrop> activeDrinks = new List<ItemDrop>();
        private readonly List<ItemDrop> visibleDrinks = new List<ItemDrop>();
        private string poseAnimation = "";
        private readonly List<Collider> ignoredContacts = new List<Collider>();
        private readonly Meal[] meals = new Meal[3];
        private static readonly int MosquitoPrefab = "Deathsquito".GetStableHashCode();
        internal static readonly HashSet<Companion> All = new HashSet<Companion>();
        /// <summary>
        /// FieldRefAccess gives direct read and write access to the private field without per-call
        /// reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> NativeDead = AccessTools.FieldRefAccess<Character, bool>("m_isDead");
        private static readonly int WoundKey = "zvc_wounds58".GetStableHashCode();
        private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> NativeEquipmentEffects = AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");
        private static readonly AccessTools.FieldRef<SE_Stats, float> HealthTicks = AccessTools.FieldRefAccess<SE_Stats, float>("m_healthOverTimeTicks");
        private static readonly AccessTools.FieldRef<SE_Stats, float> HealthTickTimer = AccessTools.FieldRefAccess<SE_Stats, float>("m_healthOverTimeTimer");
        private static readonly AccessTools.FieldRef<SE_Stats, float> PeriodicTimer = AccessTools.FieldRefAccess<SE_Stats, float>("m_tickTimer");
        private float lastFighting = -1000f;
        private static readonly int DodgeTag = ZSyncAnimation.GetHash("dodge");
        private static readonly AccessTools.FieldRef<Humanoid, float> NativeBlockTime = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        private static readonly int FloorRequest = "zvc_waitForFloor".GetStableHashCode();
        private static readonly Vector3[] ChairExits = new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
        private static readonly Vector3[] ExitDirections = new[] { Vector3.right, Vector3.left, Vector3.back, Vector3.forward };
        /// <summary>
        /// Tried angles: straight, then 30 degrees to either side.
        /// </summary>
        private static readonly float[] BankAngles = new[] { 0f, -30f, 30f };
        private static readonly string[] MealName = new[] { "zvc_food0", "zvc_food1", "zvc_food2" };
        private static readonly string[] MealTime = new[] { "zvc_foodTime0", "zvc_foodTime1", "zvc_foodTime2" };
        /// <summary>
        /// After a successful "dance" emote by the local player, the owner of that player's ZDO
        /// writes the network time in ticks under DanceCue.
        /// </summary>
        [HarmonyPatch(typeof(Player), "StartEmote")]
        private static class PlayerDance
        {
            private static void Postfix(Player __instance, string emote, bool __result)
            {
                if (!__result || emote != "dance" || __instance != Player.m_localPlayer || !ZNet.instance) return;
                ZDO playerData = CompanionBeds.Data(__instance);
                // Only the owner of the player's ZDO writes the cue. Network-time ticks let every peer
                // compare against the same clock.
                if (playerData == null || !playerData.IsOwner()) return;
                playerData.Set(DanceCue, ZNet.instance.GetTime().Ticks);
            }
        }
        /// <summary>
        /// Delegate to the private UpdateTotalWeight, called with the inventory as its first
        /// argument.
        /// </summary>
        private static readonly Action<Inventory> Reweigh = AccessTools.MethodDelegate<Action<Inventory>>(AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"));
        /// <summary>
        /// When the dodge's DodgeMortal animation event fires on a companion, its rollProtection is
        /// cleared.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "DodgeMortal")]
        private static class RollWindow
        {
            private static void Postfix(Character ___m_character)
            {
                if (___m_character is Companion ally) ally.rollProtection = false;
            }
        }
        private static readonly int TopicCount = "zvc_topics57".GetStableHashCode();
        private static readonly int AimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        /// <summary>
        /// Static buffers for non-allocating physics queries, shared by every companion instance.
        /// nearbyDrops is not readonly and can be replaced with a larger array.
        /// </summary>
        private static readonly RaycastHit[] aimHits = new RaycastHit[32];
        private static Collider[] nearbyDrops = new Collider[32];
        private static readonly int[] Stops = new[] { "zsf_stop0".GetStableHashCode(), "zsf_stop1".GetStableHashCode(), "zsf_stop2".GetStableHashCode() };
        /// <summary>
        /// Open-instance delegates to private Character methods; the character is passed as the
        /// first argument.
        /// </summary>
        private static readonly Func<Character, Collider, short> WeakSpot = AccessTools.MethodDelegate<Func<Character, Collider, short>>(AccessTools.Method(typeof(Character), "FindWeakSpotIndex"));
        private static readonly Action<Character, long, HitData> ApplyNativeHit = AccessTools.MethodDelegate<Action<Character, long, HitData>>(AccessTools.Method(typeof(Character), "RPC_Damage"));
        private static readonly int KickObstacles = LayerMask.GetMask("terrain", "piece", "static_solid", "Default", "Default_small", "viewblock");
        private static readonly RaycastHit[] spiritHits = new RaycastHit[16];
        internal static readonly int RevivalTimestamp = "zvc_revived59".GetStableHashCode();
        private static readonly int RevivedAtBed = "zvc_revivedAtBed59".GetStableHashCode();
        private static readonly int GuardianPose = Animator.StringToHash("Base Layer.gpower");
        private static readonly int IdleGestureKey = "zvc_idleGesture".GetStableHashCode(), HandsOnBackKey = "zvc_handsOnBack".GetStableHashCode();
        private static readonly string[] IdleGestures = new[] { "flex", "thumbsup", "cheer" };
        private static readonly int LastFarewell = "zvc_lastFarewell52".GetStableHashCode(), LastBossOath = "zvc_lastBossOath52".GetStableHashCode();
        private readonly List<Character> teachersNearby = new List<Character>();
        private readonly HitData damageEstimate = new HitData();
        private readonly List<Character> audibleCreatures = new List<Character>();
    }
    /// <summary>
    /// Marker size in percent from 50 to 250 and offset up to 200 units each way. A Size of 150
    /// gives a Scale of 1.5.
    /// </summary>
    internal struct AlertLayout
    {
        internal const int MinSize = 50, MaxSize = 250, MaxOffset = 200;
        internal int Size, X, Y;
        internal float Scale => Size / 100f;
        internal Vector2 Offset => new Vector2(X, Y);

        /// <summary>
        /// Rounds and clamps each axis; the point (250.6, -12.4) becomes X 200, Y -12.
        /// </summary>
        internal void MoveTo(Vector2 point)
        {
            X = Mathf.Clamp(Mathf.RoundToInt(point.x), -MaxOffset, MaxOffset);
            Y = Mathf.Clamp(Mathf.RoundToInt(point.y), -MaxOffset, MaxOffset);
        }
    }

    /// <summary>
    /// Binds three entries per marker in the Interface section, named after the marker. The
    /// acceptable ranges mirror AlertLayout's limits.
    /// </summary>
    internal sealed class AlertStyleSettings
    {
        private readonly BepInEx.Configuration.ConfigEntry<int> size, x, y;
        internal AlertStyleSettings(BepInEx.Configuration.ConfigFile file, string marker)
        {
            size = file.Bind("Interface", marker + " scale percent", 100,
                new BepInEx.Configuration.ConfigDescription("Size of this overhead marker on this PC, in percent.", new BepInEx.Configuration.AcceptableValueRange<int>(AlertLayout.MinSize, AlertLayout.MaxSize)));
            x = file.Bind("Interface", marker + " horizontal offset", 0,
                new BepInEx.Configuration.ConfigDescription("Offset from the marker's normal position in HUD units. Positive values move right.", new BepInEx.Configuration.AcceptableValueRange<int>(-AlertLayout.MaxOffset, AlertLayout.MaxOffset)));
            y = file.Bind("Interface", marker + " vertical offset", 0,
                new BepInEx.Configuration.ConfigDescription("Offset from the active potion rows in HUD units. Positive values move up.", new BepInEx.Configuration.AcceptableValueRange<int>(-AlertLayout.MaxOffset, AlertLayout.MaxOffset)));
        }
        /// <summary>
        /// Copies the current config values. The entries' acceptable ranges keep them within
        /// AlertLayout's limits.
        /// </summary>
        internal AlertLayout Read() => new AlertLayout { Size = size.Value, X = x.Value, Y = y.Value };
        /// <summary>
        /// Only fields that differ from previous are assigned. Setting a BepInEx entry's Value
        /// raises its change event, so unchanged entries are left alone.
        /// </summary>
        internal void SaveChanges(AlertLayout previous, AlertLayout next)
        {
            if (next.Size != previous.Size) size.Value = next.Size;
            if (next.X != previous.X) x.Value = next.X;
            if (next.Y != previous.Y) y.Value = next.Y;
        }
    }
}
