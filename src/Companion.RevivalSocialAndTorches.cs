/*
 * Handles a companion's paid return from spirit form, its revival effect, its remarks and
 * greetings, its singing, and the torch it carries at night or indoors. The networked object
 * (Data) holds the shared state: the revival timestamp token, timestamped social records, the
 * hands-on-back flag and the pose. Each client rebuilds the revival aura from the token's age, so
 * every client shows the same effect. A gesture may first stow held items and leave the emote in
 * gestureAfterStowing for FinishStowing, while ReadyForDanger cancels any gesture or dance when
 * fighting starts. Torch work saves the previous grip in previousRight and previousLeft, and
 * StowTorch puts it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Ellavex.SagaCompanions
{
public sealed partial class Companion : Humanoid, Interactable
{
#region Confirmed revival

/// <summary>
/// Returns a message for the caller to show. Revival needs this instance to own the object (Mine),
/// the companion to be a spirit not awaiting death or a bed, a player who can talk, and either the
/// patron or an approved offer.
/// </summary>
internal string ReviveFor(Player p, bool approvedOffer = false)
{
// && binds tighter than ||, so the last clause rejects only a player who is not the patron and has
// no approved offer.
if (!Mine || !Spirit || PendingDeath || AwaitingBed || !CanTalk(p) ||
p.GetPlayerID() != Patron && !approvedOffer)
return Plugin.Text("Interaction indisponible.", "Interaction unavailable.");
// Payment comes first, so a failed payment leaves the spirit unchanged and returns the TooPoor
// message.
if (!Pay(p, RevivalCost)) return TooPoor();
// The patron gets the companion back at their side. Anyone else passes null, and the companion
// rests where it is.
bool withPatron = p.GetPlayerID() == Patron;
ReturnToLife(withPatron ? p : null, false);
ZDOMan.instance.ForceSendZDO(GetZDOID());
return withPatron
? string.Format(Plugin.Text("{0} revient à tes côtés.", "{0} has returned to your side."), GetHoverName())
: string.Format(Plugin.Text("{0} reprend vie et se repose ici.", "{0} is alive again and resting here."), GetHoverName());
}

/// <summary>
/// Takes ownership for this session before any write, so the position and velocity changes below
/// are sent as owner updates.
/// </summary>
internal static void RelocateSpirit(ZDO z, Vector3 point)
{
z.SetOwner(ZDOMan.GetSessionID());
GameObject go = ZNetScene.instance.FindInstance(z.m_uid);
// A loaded instance moves its body and drops its spirit goal. An unloaded object only has its
// stored position set.
if (go && go.TryGetComponent(out Companion drifting))
{
drifting.spiritHasGoal = false;
drifting.MoveBody(point);
}
else z.SetPosition(point);
// All three stored velocities are zeroed so the moved body keeps no motion from before the move.
z.Set(ZDOVars.s_velHash, Vector3.zero);
z.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
z.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
ZDOMan.instance.ForceSendZDO(z.m_uid);
}
#endregion

#region Revival effect

/// <summary>
/// True for three seconds after the stored revival time. A zero token or a time earlier than the
/// token gives false. For example, since = T and now = T + 2 s gives 20,000,000 ticks, which is
/// under 30,000,000, so the result is true.
/// </summary>
private bool PerformingRevivalGesture(long now)
{
long since = Data.GetLong(RevivalTimestamp);
return since != 0 && now >= since && now - since < 3 * TimeSpan.TicksPerSecond;
}

// Each client advances an identical effect from the same revival token.
private void AdvanceRevivalAura()
{
// With no network instance the age is set to the full duration, and the aura is cleared.
long age = ZNet.instance ? ZNet.instance.GetTime().Ticks - seenRevival : RevivalAura.DurationTicks;
if (age < 0 || age >= RevivalAura.DurationTicks || Plugin.RevivalEffect.Value == RevivalStyle.Off) { ClearRevivalAura(); return; }
// Converts the age to seconds; the ribbons, pose and light all use this time.
float t = age / (float)TimeSpan.TicksPerSecond;
revivalRibbons?.Draw(t);
// Let the return read before posing.
if (pendingGuardianPose && t >= .16f && m_animator && m_animator.isInitialized)
{
// The flag is cleared before the checks below, so the pose is tried only once per aura.
pendingGuardianPose = false;
// The pose starts only within the first second and only when no attack, stagger or dodge is
// running.
if (t < 1 && !InAttack() && !IsStaggering() && !InDodge())
{
// The offset t - .16 starts the state partway in, matching time already spent. Without that state,
// the "gpower" trigger is used instead.
if (m_animator.HasState(0, GuardianPose)) m_animator.CrossFadeInFixedTime(GuardianPose, .08f, 0, t - .16f);
else m_animator.SetTrigger("gpower");
}
}
// Rises over the first 0.35 s and fades to zero by 5 s. At t = 0.35 the intensity is about 1.3 × 1
// × 0.986, roughly 1.28.
if (hearthGlow) hearthGlow.intensity = 1.3f * Mathf.SmoothStep(0, 1, t / .35f) * Mathf.SmoothStep(1, 0, t / 5);
}

/// <summary>
/// Later calls do nothing, because the ribbons use a null check and a missing aura returns early.
/// The light and the pending pose are cleared along with the aura.
/// </summary>
private void ClearRevivalAura()
{
revivalRibbons?.Dispose(); revivalRibbons = null;
if (!revivalAura) return;
revivalAura.SetActive(false);
UnityEngine.Object.Destroy(revivalAura);
revivalAura = null; hearthGlow = null; pendingGuardianPose = false;
}

/// <summary>
/// Builds the aura once for each new revival token; AdvanceRevivalAura then animates it every
/// frame.
/// </summary>
private void UpdateRevivalAura()
{
// Keep effect components out of headless server memory.
if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
long token = Data.GetLong(RevivalTimestamp);
// No token, spirit form or pending death removes any aura still shown.
if (token == 0 || Spirit || PendingDeath) { ClearRevivalAura(); return; }
// Marking the token as seen stops this revival from playing later if the setting is turned back
// on.
if (Plugin.RevivalEffect.Value == RevivalStyle.Off) { seenRevival = token; ClearRevivalAura(); return; }
// The same token is never rebuilt, and no aura is built before the network and scene exist.
if (token == seenRevival || !ZNet.instance || !ZNetScene.instance) return;
long age = ZNet.instance.GetTime().Ticks - token;
// A token ahead of the local clock is not marked seen, so it is tried again once the clock passes
// it.
if (age < 0) return;
// A late joiner sees the same current aura without old events replaying.
seenRevival = token;
ClearRevivalAura();
// An expired token is still recorded as seen, so it is never checked again.
if (age >= RevivalAura.DurationTicks) return;
// The elapsed seconds let a late joiner's aura start partway through, not from the beginning.
float elapsed = (float)(age / (double)TimeSpan.TicksPerSecond);
Heightmap.Biome biome = Origin;
// The style comes from the setting, whether the revival happened at a bed, and the companion's
// origin biome.
RevivalStyle style = RevivalAura.Resolve(Plugin.RevivalEffect.Value, Data.GetBool(RevivedAtBed), biome);
Color colour = RevivalColours.Tint(RevivalColours.For(biome));
// The token's low 32 bits are the seed, so every client receiving the same token gets the same
// ribbons.
revivalAura = RevivalAura.Create(transform, style, colour, elapsed, (uint)token, out revivalRibbons);
// Only the Hearth style has a light for AdvanceRevivalAura to animate.
if (style == RevivalStyle.Hearth) hearthGlow = revivalAura.GetComponentInChildren<Light>();
// Late joiners begin on foot; original revivals get the amulet ritual.
pendingGuardianPose = elapsed < 1f;
}
#endregion

#region Sky observations

/// <summary>
/// Shared by CanRemark and HearSky. Health defaults to 1 when unset, and the lease must have ended
/// by network time.
/// </summary>
internal static bool SkyState(ZDO z) =>
!z.GetBool(SpiritKey) && z.GetString(DeathEvent).Length == 0 &&
z.GetFloat(ZDOVars.s_health, 1f) > 0 &&
(RestPose)z.GetInt(PoseKey) != RestPose.CampBed && (RestPose)z.GetInt(PoseKey) != RestPose.Bed &&
!z.GetBool("zsf_retreat") && z.GetInt(ConditionsKey) == 0 &&
z.GetZDOID("zsf_visible_threat") == ZDOID.None &&
z.GetLong("zsf_leaseEnd") <= ZNet.instance.GetTime().Ticks;

/// <summary>
/// When Mine is true, the social cooldown and five calm seconds since the last threat also apply.
/// Other clients skip those two checks.
/// </summary>
internal bool CanRemark(Player listener) =>
Data != null && Brain && SkyState(Data) && !IsDead() && !InInterior() &&
!InAttack() && !IsSwimming() && !Brain.Sneaking && !Brain.GetTargetCreature() &&
!Singing && !Dancing && !HostileTo(listener) && !Dialogue.ConversationPartner(this) &&
(!speaker || speaker.CanCallForSupplies) && (!Mine || Time.time >= nextSocial && Time.time - lastThreatSeen > 5);

/// <summary>
/// The server accepts its own UID and a client accepts only its server peer. Messages from anyone
/// else, or before Data exists, are ignored.
/// </summary>
private void HearSky(long sender, int stamp, int take)
{
if (sender != (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid) ||
Data == null) return;
// The owner delays its next social act by at least six seconds, even if this client never hears
// the remark.
if (Mine) nextSocial = Mathf.Max(nextSocial, Time.time + 6);
Player listener = Player.m_localPlayer;
AudioListener ear = listener && AudioMan.instance
? AudioMan.instance.GetActiveAudioListener() : null;
if (!ear || !SkyState(Data) || Singing || Dancing ||
Dialogue.SpeechVisible(this) || speaker && !speaker.CanCallForSupplies ||
(GetHeadPoint() - ear.transform.position).sqrMagnitude > 32 * 32 ||
!SkyRemarks.BeginHearing(listener, stamp, take)) return;
PlayVoice(SkyRemarks.Cue(stamp), take, GetHeadPoint());
}
#endregion

#region Social conversations
/// <summary>
/// Whole seconds of network time, the unit used by every social stamp.
/// </summary>
private static long SocialNow => ZNet.instance.GetTime().Ticks / TimeSpan.TicksPerSecond;

/// Common social record; callers supply the line.
private int Record(int key, long previous, long now, Line line)
{
// SocialMemory.Take gets the previous stamp, a random index and the take count. The chosen take is
// stored with the current time under the given key.
int total = Voices.Takes(line), take = SocialMemory.Take(previous, UnityEngine.Random.Range(0, total), total);
Data.Set(key, SocialMemory.Stamp(now, take));
return take;
}

// Existing Vikings notice late-arriving players.
private void GreetVisitors()
{
Vector3 here = transform.position;
// Drops players who are gone, dead or beyond 13 m (169 = 13²). A player who walks away and comes
// back can be greeted again.
for (int i = greetedHere.Count - 1; i >= 0; i--)
{
Player listed = greetedHere[i];
if (listed && !listed.IsDead() && (listed.transform.position - here).sqrMagnitude <= 169) continue;
greetedHere.RemoveAt(i);
}
// Nothing is greeted during the social cooldown or while a lease is still running.
if(UnityEngine.Time.time<nextSocial||Data.GetLong("zsf_leaseEnd")>ZNet.instance.GetTime().Ticks)return;
// The reach starts at 8 m squared and shrinks to each closer candidate, so the nearest eligible
// player wins.
Player nearest=null;float reach=8*8;long now=SocialNow,nearestPrevious=0;int nearestKey=0;
foreach(Player p in Player.GetAllPlayers())
if(p&&!p.IsDead()&&!p.IsTeleporting()&&!greetedHere.Contains(p)&&
(p.transform.position-here).sqrMagnitude<=reach&&
p.GetPlayerID()!=0&&!HostileTo(p)){int key=SocialMemory.Key(p.GetPlayerID(),false);long previous=Data.GetLong(key);
// A player whose greeting is not yet due is marked as greeted, so they are skipped for the rest of
// this visit.
if(!SocialMemory.Due(previous,now,WorldRules.GreetingDelay)){greetedHere.Add(p);continue;}
// Players out of sight are not marked, so they are checked again on the next call.
if(!Brain.CanSeeTarget(p))continue;
nearest=p;reach=(p.transform.position-here).sqrMagnitude;nearestKey=key;nearestPrevious=previous;}
// With no one to greet, the idle gesture is tried instead.
if(!nearest){TryIdleGesture();return;}
greetedHere.Add(nearest);
// A player with no stored stamp gets Meet, and anyone else gets MeetAgain.
Line line=nearestPrevious==0?Line.Meet:Line.MeetAgain;int take=Record(nearestKey,nearestPrevious,now,line);
// A first meeting or an even take waves. An odd MeetAgain take, such as 3, gives a thumbs-up.
TrySocialGesture(nearest,line==Line.Meet||take%2==0?"wave":"thumbsup");
// Resetting nextIdleGesture makes TryIdleGesture pick a new idle time after the greeting.
nextIdleGesture=0;SayTake(line,take,false);
}

internal string BeginConversation(Player guest)
{
// Returns the subtitle, a waiting message, or "" when the player ID is 0, this instance does not
// own the companion, or it is a spirit.
long player=guest.GetPlayerID(),now=SocialNow;
if(player==0||!Mine||Spirit)return"";
int key=SocialMemory.Key(player,true);long previous=Data.GetLong(key);
// Talks are at least 20 seconds apart. A current target, or a threat within 3 s, also gives the
// waiting message.
if(!SocialMemory.Due(previous,now,20)||Brain.GetTargetCreature()||Time.time-lastThreatSeen<3)
return Plugin.Text("Ce Viking attend ta réponse.","The Viking waits for your answer.");
// The greeting stamp gets the current time and keeps its old value modulo 8 as the take, so the
// greeting timer restarts from this talk.
int welcomeKey=SocialMemory.Key(player,false);long welcome=Data.GetLong(welcomeKey);Data.Set(welcomeKey,SocialMemory.Stamp(now,(int)(welcome%8)));
if(!greetedHere.Contains(guest))greetedHere.Add(guest);
Line line=previous==0?Line.FirstTalk:Line.Talk;int take=Record(key,previous,now,line);
// A bow marks only the first conversation.
if(previous==0)TrySocialGesture(guest,"bow");
SayTake(line,take,true);return Voices.Subtitle(line,take);
}

// Occasional acknowledgement each greeted player.
private void TryIdleGesture()
{
// A delay of zero or less, or no greeted players, turns idle gestures off.
float delay=WorldRules.IdleDelay;
if(delay<=0||greetedHere.Count==0){nextIdleGesture=0;return;}
// Moving faster than 0.4 m/s (0.16 squared) or any busy state resets settledSince, so a gesture
// needs 3 s of standing still.
if(Withdrawing||speaker&&speaker.Cheering||
GetVelocity().sqrMagnitude>.16f||!IsOnGround()||IsSwimming()||InAttack()||InDodge())
{settledSince=Time.time;return;}
// Schedules the first gesture 1 to 1.5 delays ahead. It also pulls back a time set further out
// than 1.5 delays, for example after the delay setting was shortened.
if(nextIdleGesture==0||nextIdleGesture>Time.time+delay*1.5f)nextIdleGesture=Time.time+delay*UnityEngine.Random.Range(1f,1.5f);
if(Time.time<nextIdleGesture||Time.time-settledSince<3)return;
// Each attempt past this point pushes the next one 3 to 6 s ahead, even if a later check fails.
nextIdleGesture=Time.time+UnityEngine.Random.Range(3f,6f);
long now=SocialNow,previous=Data.GetLong(IdleGestureKey);
// The companion's own stored idle stamp must also be due, which limits gestures across sessions.
if(!SocialMemory.Due(previous,now,delay))return;
Player target=null;float reach=8*8;
foreach(Player p in greetedHere){Vector3 to=p.transform.position-transform.position;float distance=to.sqrMagnitude;
// The target must be within 8 m, visible and in front. A dot product of at least .2 is about 78°
// either side of facing.
if(distance>reach||p.IsTeleporting()||HostileTo(p)||Vector3.Dot(transform.forward,to.normalized)<.2f||!Brain.CanSeeTarget(p))continue;
target=p;reach=distance;}
if(!target)return;
// Another nearby Viking's recent idle act holds the whole area.
foreach(Companion c in All)if(c&&c!=this&&c.Data!=null&&(c.transform.position-transform.position).sqrMagnitude<=81&&
!SocialMemory.Due(c.Data.GetLong(IdleGestureKey),now,8))return;
// Each variant gets one turn per shuffled round.
if(idleRemaining==0){idleOrder=idleOrder??new[]{0,1,2};
// A Fisher–Yates shuffle of the three variant indices.
for(int i=idleOrder.Length-1;i>0;i--){int other=UnityEngine.Random.Range(0,i+1),x=idleOrder[i];idleOrder[i]=idleOrder[other];idleOrder[other]=x;}
// The new round does not start with the variant stored last (previous % 8), so no variant plays
// twice in a row across rounds.
if(previous!=0&&idleOrder[0]==(int)(previous%8)){int x=idleOrder[0];idleOrder[0]=idleOrder[1];idleOrder[1]=x;}
idleRemaining=idleOrder.Length;}
// With idleRemaining = 3 the index is 0, and it reaches 2 when one turn is left.
int variant=idleOrder[idleOrder.Length-idleRemaining];
// A refused stance keeps its turn instead of repeating the newest variant.
if(!TrySocialGesture(target,IdleGestures[variant]))return;idleRemaining--;
// The chosen variant is stored with the time so nearby companions and the next round can see it.
Data.Set(IdleGestureKey,SocialMemory.Stamp(now,variant));nextIdleGesture=Time.time+delay*UnityEngine.Random.Range(1f,1.5f);
}

// One social gesture at a time, turned toward the guest.
private bool TrySocialGesture(Player guest,string gesture)
{
// Refused while dancing, during a running or revival gesture, when not standing free, when moving
// faster than 1.5 m/s (2.25 squared), or when a target exists.
if(Dancing||Time.time<gestureEnds||
PerformingRevivalGesture(ZNet.instance.GetTime().Ticks)||Pose!=RestPose.None||
!IsOnGround()||IsSwimming()||InAttack()||InDodge()||IsBlocking()||IsStaggering()||IsKnockedBack()||
GetVelocity().sqrMagnitude>2.25f||Brain.GetTargetCreature())return false;
// Turns on the horizontal plane only, and not at all when the guest is within 0.1 m.
Vector3 turn=guest.transform.position-transform.position;turn.y=0;
if(turn.sqrMagnitude>.01f)SetLookDir(turn.normalized);
// Flex and thumbs-up stow held items first.
if((gesture=="flex"||gesture=="thumbsup")&&!handsOnBack&&(m_leftItem!=null||m_rightItem!=null))
{SetHandsOnBack(true);m_zanim.SetTrigger("equip_hip");
// The emote waits 0.45 s for the stow animation and is then played by FinishStowing. gestureEnds
// covers the stow plus the 2.5 s emote.
gestureAfterStowing=gesture;handsReadyAt=Time.time+.45f;gestureEnds=handsReadyAt+2.5f;}
else{m_zanim.SetTrigger("emote_"+gesture);gestureEnds=Time.time+2.5f;}
return true;
}

private void FinishStowing()
{
// Losing ownership, spirit form, pending death or a rest pose drops the pending emote.
if(!Mine||Spirit||PendingDeath||Pose!=RestPose.None){gestureAfterStowing=null;gestureEnds=0;return;}
// Danger cancels the emote and brings the items back to the hands.
if(Brain.GetTargetCreature()||InAttack()||IsBlocking()||IsStaggering()){ReadyForDanger();return;}
if(Time.time<handsReadyAt)return;
string gesture=gestureAfterStowing;gestureAfterStowing=null;
// A companion that has left the ground or is moving gets no emote, and the gesture window closes.
if(!IsOnGround()||IsSwimming()||GetVelocity().sqrMagnitude>2.25f){gestureEnds=0;return;}
m_zanim.SetTrigger("emote_"+gesture);
}

private void SetHandsOnBack(bool stowed)
{
// The flag is written to Data so other clients render the same stowed state. CustomUpdate then
// applies the visuals right away.
if(handsOnBack==stowed)return;handsOnBack=stowed;Data.Set(HandsOnBackKey,stowed);
SetupVisEquipment(m_visEquipment,false);m_visEquipment.CustomUpdate(0,Time.time);
}
protected override void SetupVisEquipment(VisEquipment vis,bool isRagdoll)
{
base.SetupVisEquipment(vis,isRagdoll);if(isRagdoll)return;
// When not stowed, both back items are set to 0. When stowed, the hand slots are emptied and the
// held items appear on the back.
ItemDrop.ItemData left=handsOnBack?m_leftItem:null,right=handsOnBack?m_rightItem:null;
if(handsOnBack){vis.SetLeftItem(0,0,0);
vis.SetRightItem(0,0);}
// Stowed hand items show on the back.
vis.SetLeftBackItem(left?.m_dropPrefab?left.m_dropPrefab.name.GetStableHashCode():0,left?.m_variant??0,left?.m_quality??0);
vis.SetRightBackItem(right?.m_dropPrefab?right.m_dropPrefab.name.GetStableHashCode():0,right?.m_quality??0);
// Only the companion's own equipment publishes the outfit; ragdoll and other VisEquipment do not.
if(vis==m_visEquipment)PublishGooOutfit();
}

// Combat and social behaviour compete for one body and one animation state.
internal void ReadyForDanger()
{
// Only the owner interrupts a dance.
if(Mine&&Dancing)InterruptDance();
// With no stowed items and no gesture running there is nothing to undo.
if(!handsOnBack&&gestureEnds==0)return;
// Only the owner writes the unstowed state back to Data.
StopSocialGesture();if(handsOnBack&&Mine)SetHandsOnBack(false);
}
private void StopSocialGesture()
{
// emote_stop is sent only while a gesture is still within its window.
gestureAfterStowing=null;if(Time.time<gestureEnds)m_zanim.SetTrigger("emote_stop");gestureEnds=0;
}
#endregion

#region Local needs
private void CheckLocalSupplyNotice()
{Player p=Player.m_localPlayer;
// Runs only for the local player. Supply marks must be shown, the companion must be free to speak,
// and subtitles or voice must be on.
if(!p||p.IsDead()||Mine&&!loaded||Time.unscaledTime<nextLocalSupplyVoice||!ShowSupplyMark||Pose==RestPose.Bed||ShowingCondition||Dialogue.TalkingTo(this)||Singing||speaker&&!speaker.CanCallForSupplies||
(!Plugin.Subtitles.Value&&Plugin.VoiceVolume.Value<=0f))return;
if((p.transform.position-transform.position).sqrMagnitude>32*32)return;if(!AudioMan.instance)return;
AudioListener ear=AudioMan.instance.GetActiveAudioListener();if(!ear||(ear.transform.position-GetHeadPoint()).sqrMagnitude>=32*32)return;
// The keys are built once SoulId is known and include the world UID, so each companion in each
// world has its own reminder stamps.
if(ammoNoticeKey==null){if(SoulId.Length==0)return;string begin=NoticePrefix+ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)+"_"+SoulId;
ammoNoticeKey=begin+"_ammo";foodNoticeKey=begin+"_food";}
// Reminders use wall-clock Unix seconds. A 10-minute setting gives a 600 s interval.
long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),interval=Plugin.SupplyReminderMinutes.Value*60L,
ammo=NextNoticeDue(Plugin.AmmoAlerts.Value&&LowAmmo,ammoNoticeKey),food=NextNoticeDue(Plugin.FoodAlerts.Value&&NoFood,foodNoticeKey);
// long.MaxValue from both checks means neither reminder is due.
long dueTime=Math.Min(ammo,food);if(dueTime==long.MaxValue)return;
// Ammo wins a tie with food.
bool ammoFirst=ammo<=food;Line line=ammoFirst?Line.LowAmmo:Line.NoFood;int total=Voices.Takes(line);
int take=SocialMemory.Take(dueTime,UnityEngine.Random.Range(0,total),total);AudioClip clip=Voices.Clip(VoiceStyle,line,take);
// The voice component is created only when a clip exists.
if(!clip)return;if(!speaker)speaker=CompanionVoice.Create(m_head,GetHeadPoint());
speaker.Say(clip,ear,line,take,gameObject,GetHeadPoint()-transform.position+Vector3.up*.43f);
// Local reminders are at least 3.6 s apart, or the clip length plus 0.8 s if that is longer.
nextLocalSupplyVoice=Time.unscaledTime+Mathf.Max(3.6f,clip.length+.8f);
// Removes stored reminder keys before writing the new one. When NoticePrefix is empty, every key
// starts with it, so only the two PatronData keys are removed.
foreach(string key in p.m_customData.Where(kv=>(NoticePrefix.Length!=0||kv.Key==PatronData.Prefix+"ammo"||kv.Key==PatronData.Prefix+"food")&&
(kv.Key.StartsWith(NoticePrefix,StringComparison.Ordinal)||kv.Key.StartsWith(PatronData.Prefix,StringComparison.Ordinal))).Select(kv=>kv.Key).ToArray())p.m_customData.Remove(key);
// Only the reminder just spoken is stored, with its time and take.
p.m_customData[ammoFirst?ammoNoticeKey:foodNoticeKey]=SocialMemory.Stamp(now,take).ToString(CultureInfo.InvariantCulture);
// The stored stamp once its interval has passed (0 when never reminded), long.MaxValue when not due.
long NextNoticeDue(bool active,string key){if(!active)return long.MaxValue;long stamp=p.m_customData.TryGetValue(key,out string text)&&long.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out long value)?value:0;
return SocialMemory.Due(stamp,now,interval)?stamp:long.MaxValue;}}
#endregion
#region Singing
/// <summary>
/// Needs a patron and a living, awake, unengaged companion, with no target either locally or in
/// Data.
/// </summary>
internal bool CanSing => Patron!=0&&!Spirit&&!PendingDeath&&!IsDead()&&Pose!=RestPose.Bed&&Pose!=RestPose.CampBed&&!Withdrawing&&!InAttack()&&!InDodge()&&!Brain.GetTargetCreature()&&!Data.GetBool(ZDOVars.s_haveTargetHash);
/// <summary>
/// Based on network time, so every client ends the song at the same moment.
/// </summary>
internal bool Singing => chantEnd>0&&ZNet.instance&&ZNet.instance.GetTime().Ticks<chantEnd;
// Each antiphon follows the player's selected tune.
internal void JoinSong(int song,long start,double dspStart,int count,bool announce)
{if(start<=chantStart||!CanSing)return;
// A song whose DSP time since dspStart already exceeds its length is not joined.
if(AudioSettings.dspTime-dspStart>=TankardSongs.Length(song))return;
// chantEnd is start plus the song length in ticks; a 90 s song adds 900,000,000. The chant state
// is set before the audio checks, so a companion no one can hear still sings and dances.
chantStart=start;chantEnd=start+(long)(TankardSongs.Length(song)*(float)TimeSpan.TicksPerSecond);ChooseSongDance();
AudioListener ear=Player.m_localPlayer&&AudioMan.instance?AudioMan.instance.GetActiveAudioListener():null;
if(!ear||Plugin.ChantVolume.Value<=0f)return;if(!speaker)speaker=CompanionVoice.Create(m_head,GetHeadPoint());
AudioClip clip=Voices.Song(VoiceStyle,song);
if(!clip)return;
// Instruments play only for the companion that announces the song.
speaker.Sing(clip,announce?Voices.Instruments(song):null,ear,dspStart,song,count,announce);
if(announce)StartCoroutine(AnnounceSong(song,start,dspStart));}
private IEnumerator AnnounceSong(int song,long start,double dspStart)
{while(Singing&&chantStart==start&&(AudioSettings.dspTime<dspStart||(speaker&&speaker.Cheering)))yield return null;
AudioListener ear=Player.m_localPlayer&&AudioMan.instance?AudioMan.instance.GetActiveAudioListener():null;
// The title subtitle appears only if the same song is still playing, subtitles are on and no
// speech is visible within 32 m.
if(Singing&&chantStart==start&&ear&&Plugin.Subtitles.Value&&Chat.instance&&Hud.instance&&!Dialogue.SpeechVisible(this)&&(ear.transform.position-GetHeadPoint()).sqrMagnitude<32*32)
Chat.instance.SetNpcText(gameObject,GetHeadPoint()-transform.position+Vector3.up*.43f,32,3,"","♫ "+TankardSongs.Title(song),false);}
/// <summary>
/// The owner also tells every client to end the chant, using the song's start token.
/// </summary>
private void EndSong(){if(!Singing)return;CancelSong(chantStart);if(Mine)m_nview.InvokeRPC(ZNetView.Everybody,"ZVC_EndChant17",chantStart);}
/// <summary>
/// A mismatched token is ignored, so an old end message cannot stop a newer song.
/// </summary>
private void CancelSong(long token){if(chantStart!=token)return;chantEnd=0;if(speaker)speaker.StopSinging();}
/// <summary>
/// Only a sender that VoiceAuthority accepts can end the song.
/// </summary>
private void ReceiveSongEnd(long sender,long token){if(VoiceAuthority(sender))CancelSong(token);}
#endregion

#region Torch work
internal static bool IsTorch(ItemDrop.ItemData item)=>item!=null&&item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Torch;
// The torch gate admits only torches equipped through EquipTorch.
internal bool PermitsTorchEquip(ItemDrop.ItemData item)=>!IsTorch(item)||equippingTorch;
private bool StillCarried(ItemDrop.ItemData item)=>item!=null&&(m_inventory.ContainsItem(item)||BoundKit.ContainsItem(item));
/// <summary>
/// equippingTorch is true only during this EquipItem call, and finally resets it even if the call
/// throws.
/// </summary>
private bool EquipTorch(ItemDrop.ItemData item){equippingTorch=true;try{return EquipItem(item,false);}finally{equippingTorch=false;}}

private ItemDrop.ItemData CarriedTorch()
{
foreach(ItemDrop.ItemData item in m_inventory.GetAllItems())if(IsTorch(item)&&CombatTactics.InRepair(item))return item;
foreach(ItemDrop.ItemData item in BoundKit.GetAllItems())if(IsTorch(item)&&CombatTactics.InRepair(item))return item;
return null;
}
// Fire weapons are reserved for enemies weak to fire.
private static bool WeakToFire(HitData.DamageModifiers mods)=>
mods.m_fire==HitData.DamageModifier.Weak||mods.m_fire==HitData.DamageModifier.VeryWeak||
mods.m_fire==HitData.DamageModifier.SlightlyWeak;
#endregion

// Compare each weapon against this enemy, not an absolute damage number.
private float MeleeDamageRate(ItemDrop.ItemData weapon,HitData.DamageModifiers mods)
=>weapon?.m_shared.m_attack==null?0:ExpectedDamage(weapon,null,mods)/
Mathf.Max(.5f,weapon.m_shared.m_aiAttackInterval);
// Torches are ranked apart from ordinary melee weapons.
private void ConsiderMelee(ItemDrop.ItemData item,HitData.DamageModifiers mods,
ref ItemDrop.ItemData torch,ref float bestTorch,ref float bestOrdinary)
{
// For example, 30 expected damage every 2 s gives 15. An interval of 0.2 counts as 0.5, which
// gives 60.
float rate=MeleeDamageRate(item,mods);
if(!IsTorch(item)){bestOrdinary=Mathf.Max(bestOrdinary,rate);return;}
// A torch counts only if it deals fire damage. On a tie the first torch found is kept.
if(item.GetDamage().m_fire>0&&rate>bestTorch){torch=item;bestTorch=rate;}
}
// Stowing unequips the held torch and restores the earlier grip.
private void StowTorch()
{
// The left hand is checked before the right.
ItemDrop.ItemData held=IsTorch(m_leftItem)?m_leftItem:IsTorch(m_rightItem)?m_rightItem:null;
if(held!=null)UnequipItem(held,false);
// The earlier grip is restored only after torch work, each item only if still carried and its hand
// is empty, right before left.
if(lamp!=null||torchOpponent){
if(StillCarried(previousRight)&&m_rightItem==null)EquipItem(previousRight,false);
if(StillCarried(previousLeft)&&m_leftItem==null)EquipItem(previousLeft,false);
}
lamp=previousRight=previousLeft=null;torchOpponent=null;
}
// Save the real grip, not transient worn work gear.
private void SavePackWithTravelGear(ZPackage package)
{
// The work torch is the lamp, or the right-hand torch while fighting a torch opponent.
ItemDrop.ItemData work=lamp??(torchOpponent&&IsTorch(m_rightItem)?m_rightItem:null);
// With no work torch the inventory is saved as it is.
if(work==null){m_inventory.Save(package);return;}
// Persist the ordinary grip used for travel, not the work torch or shield.
bool equippedTorch=work.m_equipped,hadRight=previousRight?.m_equipped??false,hadLeft=previousLeft?.m_equipped??false;
// Equip flags are swapped only during Save, so the saved data shows the travel grip; finally puts
// them back even if Save throws.
try{
work.m_equipped=false;
if(previousRight!=null)previousRight.m_equipped=true;
if(previousLeft!=null)previousLeft.m_equipped=true;
m_inventory.Save(package);
}finally{
work.m_equipped=equippedTorch;
if(previousRight!=null)previousRight.m_equipped=hadRight;
if(previousLeft!=null)previousLeft.m_equipped=hadLeft;
}
}
// Carry a torch indoors and at night.
private void UpdateLamp()
{
// No torch changes while committed, dodging or holding the patron kick.
if(Committed||InDodge()||HoldingPatronKick)return;
Character target=Brain.GetTargetCreature();
// A living target leaves equipment to combat.
if(target&&!target.IsDead())return;
bool carrying=IsTorch(m_leftItem)||IsTorch(m_rightItem);
bool working=!Brain.Sneaking&&!IsSwimming()&&Pose==RestPose.None&&!handsOnBack&&
(InInterior()||EnvMan.instance&&EnvMan.IsNight());
if(carrying
    &&working&&lamp!=null&&StillCarried(lamp))return;  // Keep the held torch across the update.
// Any torch or lamp is put away and the base equipment restored before the check below.
if(carrying||lamp!=null){StowTorch();RestoreBaseEquipment();}
if(!working)return;
ItemDrop.ItemData torch=CarriedTorch();
if(torch==null)return;
// The grip is saved before the off hand is freed, so StowTorch can restore both hands.
previousRight=m_rightItem;previousLeft=m_leftItem;
// A torch beside a one-handed weapon takes the off hand.
if(m_rightItem?.m_shared.m_itemType==ItemDrop.ItemData.ItemType.OneHandedWeapon&&m_leftItem!=null)
UnequipItem(m_leftItem,false);
// lamp is set before equipping, so a failed EquipTorch still lets StowTorch restore the saved
// grip.
lamp=torch;
if(!EquipTorch(torch))StowTorch();
}
}
}
