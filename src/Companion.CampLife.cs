/*
 * Lets a companion live at camp: restock from chests, dance, rest at camp furniture, sing by the
 * fire, and remember chosen weapons. CampTick drives a rest loop. It picks a nearby bed, chest or
 * chair, and WalkToCamp steers toward it until the companion either uses the chest or asks for the
 * seat. It then watches that pose until the rest time runs out, night falls or danger appears.
 * Dance and song state live in the networked Data, as tick timestamps, so peers can agree on
 * timing. Weapon choices are stored as grid-slot codes plus prefab names, so they can be found
 * again after the inventory changes.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

namespace Ellavex.SagaCompanions {
public sealed partial class Companion: Humanoid, Interactable {
 /// <summary>
 /// Returns how many of an item the companion still wants from outside. Bound items, quest items
 /// and empty stacks get 0. Ready food is topped up to the smaller of RecruitRations and the max
 /// stack, unless none of it is held and three or more other kinds are already carried. For
 /// example, with rations 10, stack 20 and 4 held, the result is 6. Ammo is topped up to a full
 /// stack, but only if the kit or pack already uses that ammo type. All other item types get 0.
 /// </summary>
 private int MissingFrom(ItemDrop.ItemData item){ if(item?.m_shared==null||item.m_stack<=0||Gear.Bound(item)||item.m_shared.m_questItem)return 0; var own=m_inventory.GetAllItems(); if(Gear.ReadyFood(item)){int have=0;var names=new HashSet<string>();foreach(var x in own)if(Gear.ReadyFood(x)){names.Add(x.m_shared.m_name);if(x.m_shared.m_name==item.m_shared.m_name)have+=x.m_stack;}if(have==0&&names.Count>=3)return 0;return Math.Max(0,Math.Min(WorldRules.RecruitRations,item.m_shared.m_maxStackSize)-have);}switch(item.m_shared.m_itemType){case ItemDrop.ItemData.ItemType.Ammo: case ItemDrop.ItemData.ItemType.AmmoNonEquipable: string ammo=item.m_shared.m_ammoType;bool UsesAmmo(ItemDrop.ItemData a)=>SameAmmo(a,ammo);if(!BoundKit.GetAllItems().Any(UsesAmmo)&&!own.Any(UsesAmmo))return 0;return Math.Max(0,item.m_shared.m_maxStackSize-own.Where(a=>a.m_shared.m_name==item.m_shared.m_name).Sum(a=>a.m_stack));}return 0;}
 /// <summary>Whether the item uses or is ammunition of that type.</summary>
 private static bool SameAmmo(ItemDrop.ItemData item,string ammo)=>item.m_shared.m_ammoType==ammo;
 /// <summary>
 /// True when at least one item in the chest would actually be taken, after weight limits are
 /// applied.
 /// </summary>
 internal bool WantsFrom(Container chest) =>chest.GetInventory()?.GetAllItems().Any(i=>AmountFrom(i)>0)==true;
 /// <summary>
 /// Caps the wanted count by the stack size, then by the remaining carry weight divided by the unit
 /// weight. For example, limit 300, carried 290 and unit 0.5 gives at most 20. If weight is already
 /// over the limit, the result is clamped to 0. Division by m_stack is reached only when the stack
 /// is positive.
 /// </summary>
 private int AmountFrom(ItemDrop.ItemData item){int amount=Math.Min(item.m_stack,MissingFrom(item));if(amount<=0)return 0;float unit=item.GetWeight()/item.m_stack;if(unit>0f)amount=Math.Min(amount,Mathf.FloorToInt((CarryLimit-CarriedWeight)/unit));return Math.Max(0,amount);}
 /// <summary>
 /// Runs only on the owner of both the companion and the chest. It loops over a snapshot array, so
 /// stacks can be moved out while iterating. The pack is saved once, and only if something moved.
 /// The next chest visit comes after 3 s on success, or 15 s otherwise.
 /// </summary>
 internal void TakeSupplies(Container chest){if(!Mine||!chest.IsOwner()||!CampChest.Allowed(this,chest))return;var source=chest.GetInventory();bool changed=false;foreach(var item in source.GetAllItems().ToArray()){int amount=AmountFrom(item);if(amount>0&&PlaceStack(source,item,amount,out _,-1))changed=true;}if(changed)SavePack();nextCampChest=Time.time+(changed?3:15);}
 internal bool Dancing=>Data!=null&&Data.GetLong(DanceStart,0)!=0;
 /// <summary>
 /// Finds the closest player within 8 m (64 is 8 squared) who is doing the dance emote. That
 /// player's cue must be newer than the last interrupt, no more than 1 s in the future, and younger
 /// than one DanceLength. The player must not be hostile and must be visible head to head.
 /// Tightening best to each hit keeps the nearest match.
 /// </summary>
 private Player DancingGuest(long now){Player result=null;float best=64f;foreach(Player player in Player.GetAllPlayers()){if(!player||player.IsDead()||player.IsTeleporting())continue;float d=(player.transform.position-transform.position).sqrMagnitude;if(d>best)continue;if(CompanionBeds.Data(player) is not ZDO data||data.GetString(ZDOVars.s_emote,"")!="dance")continue;long cue=data.GetLong(DanceCue,0);if(cue>ignoredDanceThrough&&cue<=now+TimeSpan.TicksPerSecond&&now-cue<DanceLength&&!HostileTo(player)&&!Physics.Linecast(GetHeadPoint(),player.GetHeadPoint(),CompanionAI.WallMask,QueryTriggerInteraction.Ignore)){best=d;result=player;}}return result;}
 /// <summary>
 /// Stores the current chantEnd as a marker. UpdateDance dances for a song only while this marker
 /// equals chantEnd, so the roll applies to this one song.
 /// </summary>
 private void ChooseSongDance(){if(!Mine||Pose!=RestPose.None||!WorldRules.CampDanceProtocol||WorldRules.SongDancePercent<=0)return;if(UnityEngine.Random.Range(0,100)<WorldRules.SongDancePercent)Data.Set(SongDanceEnd,chantEnd);}
 /// <summary>
 /// Stops if there is no song dance and no guest to follow, or during a revival gesture. Any busy,
 /// unsafe or distant state instead goes through InterruptDance, so the same cue is not picked up
 /// again. A chair must be exited before dancing, and an already running dance is left alone.
 /// Starting the dance clears camp or social rest, halts movement, and faces the guest if they are
 /// more than 0.1 m away. It then stamps DanceStart in server ticks.
 /// </summary>
 private void UpdateDance(){long now=ZNet.instance.GetTime().Ticks;bool shouldDance=Singing&&now>=chantStart&&Data.GetLong(SongDanceEnd,0)==chantEnd;Player guest=WorldRules.CampDanceProtocol?DancingGuest(now):null;if((!shouldDance&&!(bool)guest)||PerformingRevivalGesture(now)){StopDance();return;}RestPose pose=Pose;Player assignment=Following?ActiveLeader():null;if(RestingTonight||RouteActive||(pose!=RestPose.None&&pose!=RestPose.CampChair&&pose!=RestPose.Ground&&pose!=RestPose.SocialChair)||(pose!=RestPose.None&&Singing)||(pose==RestPose.None&&!IsOnGround())||IsSwimming()||InAttack()||InDodge()||IsBlocking()||IsStaggering()||Withdrawing||Brain.Sneaking||Brain.IsAlerted()||Brain.GetTargetCreature()||Time.time<startledUntil||Brain.NearbyAssailant()||Dialogue.ConversationPartner(this)||(assignment&&((bool)CompanionTravel.Vessel(assignment)||assignment.IsTeleporting()||(assignment.transform.position-transform.position).sqrMagnitude>Mathf.Pow(Mathf.Min(DanceRadius,WorldRules.Follow),2)))){InterruptDance();return;}if(Dancing||(IsChairPose(pose)&&!TryChairExit(out _)))return;if(campTarget||IsCampPose(pose))LeaveCamp();else if(pose==RestPose.Ground||pose==RestPose.SocialChair)LeaveSocialRest();StopSocialGesture();Brain.StopMoving();SetMoveDir(Vector3.zero);if(guest){Vector3 look=Vector3.ProjectOnPlane(guest.transform.position-transform.position,Vector3.up);if(look.sqrMagnitude>0.01f)SetLookDir(look.normalized);}SetHandsOnBack(true);Data.Set(DanceStart,now);DanceAnimation();}
 private void StopDance(){if(!Dancing)return;Data.Set(DanceStart,0L);DanceAnimation();SetHandsOnBack(false);}
 /// <summary>
 /// Records the current time so DancingGuest ignores every cue up to now; a player must restart the
 /// emote to draw the companion back. It also clears the song marker.
 /// </summary>
 private void InterruptDance(){if(Dancing)ignoredDanceThrough=ZNet.instance.GetTime().Ticks;StopDance();if(Data!=null&&Data.GetLong(SongDanceEnd,0)!=0)Data.Set(SongDanceEnd,0L);}
 /// <summary>
 /// A spirit, a pending death or any rest pose forces the stop path. The stop trigger fires only if
 /// a dance was playing. The dance trigger is refired once per phrase: an elapsed time of 2.5
 /// DanceLength gives phrase 2. The same start and phrase never retrigger.
 /// </summary>
 private void DanceAnimation(){if(!m_animator||!ZNet.instance)return;long start=Spirit||PendingDeath||Pose!=RestPose.None?0:Data.GetLong(DanceStart,0);if(start==0){if(performedDance!=0){m_animator.ResetTrigger("emote_dance");m_animator.SetTrigger("emote_stop");}performedDance=0;return;}int phrase=(int)(Math.Max(0,ZNet.instance.GetTime().Ticks-start)/DanceLength);if(performedDance==start&&performedPhrase==phrase)return;m_animator.ResetTrigger("emote_stop");m_animator.SetTrigger("emote_dance");performedDance=start;performedPhrase=phrase;}
 internal static bool IsCampPose(RestPose pose)=>pose==RestPose.CampChair||pose==RestPose.CampBed;
 /// <summary>
 /// Camp behaviour needs a patron and an idle companion that is not following, routing, a spirit or
 /// dying.
 /// </summary>
 private bool IdleGuard=>Patron!=0&&!Following&&!RouteActive&&!Spirit&&!PendingDeath;
 internal static float WorkRadius(CraftingStation bench)=>Mathf.Max(bench.m_rangeBuild,bench.GetStationBuildRange());
 private static bool Covered(CraftingStation bench,Vector3 point)=>bench&&(bench.transform.position-point).sqrMagnitude<=Mathf.Pow(WorkRadius(bench),2);
 /// <summary>
 /// Reuses the cached bench while it still covers both the guard post and the current position.
 /// Otherwise it searches at most every 4 s for a player-placed workbench that covers both points.
 /// </summary>
 internal CraftingStation CampBench(){if(!IdleGuard)return null;Vector3 post=Data.GetVec3(PostKey,transform.position);if(Covered(campBench,post)&&Covered(campBench,transform.position))return campBench;campBench=null;if(Time.time<nextBenchSearch)return null;nextBenchSearch=Time.time+4f;foreach(var instance in CraftingStation.Instances) if(instance is CraftingStation station&&station&&station.m_name=="$piece_workbench"&&Covered(station,post)&&Covered(station,transform.position)&&station.TryGetComponent<Piece>(out var piece)&&piece.IsPlacedByPlayer()){campBench=station;break;}return campBench;}
 /// <summary>
 /// The fire must be burning and within 6 m (36 is 6 squared) and 2.5 m vertically. A raised sight
 /// line from seat to fire must be clear of walls.
 /// </summary>
 private static bool NearFire(Chair chair,Fireplace fire){if(!chair||!chair.m_attachPoint||!fire||!fire.IsBurning())return false;Vector3 d=fire.transform.position-chair.m_attachPoint.position;if(d.sqrMagnitude>36f||Mathf.Abs(d.y)>2.5f)return false;return!Physics.Linecast(chair.m_attachPoint.position+Vector3.up*.85f,fire.transform.position+Vector3.up*.8f,CompanionAI.WallMask,QueryTriggerInteraction.Ignore);}
 /// <summary>
 /// Checks the cached fire first. On a hit within 6.5 m, the new fire is cached.
 /// </summary>
 private Fireplace FindFire(Chair chair){if(NearFire(chair,campFire))return campFire;List<Piece> pieces=new();Piece.GetAllPiecesInRadius(chair.transform.position,6.5f,pieces);foreach(Piece piece in pieces)if(piece&&piece.TryGetComponent<Fireplace>(out var candidate)&&NearFire(chair,candidate))return campFire=candidate;return null;}
 /// <summary>
 /// Chairs need only a Chair that is not on a ship. Beds also need bench coverage, night and the
 /// sleep check. Any other pose is refused.
 /// </summary>
 internal bool CampSeatAllowed(ZNetView view,RestPose pose){if(!IdleGuard||!view||!view.IsValid()||!OnRestLevel(view.transform.position)||!InGuardArea(view.transform.position))return false;if(pose==RestPose.CampChair)return!view.GetComponentInParent<Ship>()&&view.GetComponentInChildren<Chair>();CraftingStation bench=CampBench();if(!bench||!Covered(bench,view.transform.position))return false;return pose==RestPose.CampBed&&EnvMan.IsNight()&&view.GetComponent<Bed>()&&CompanionBeds.CanSleepIn(this,view.GetZDO());}
 private void ResetCampActivity(){campBench=null;campTarget=null;campFire=null;campChair=null;nextBenchSearch=0;unreachableFurniture=ZDOID.None;scanCampAfter=Time.time+3f;}
 /// <summary>
 /// Ends the song only if the camp started it. It cancels camp requests and delays the next scan by
 /// 5 s.
 /// </summary>
 private void LeaveCamp(){if(campChant!=0&&chantStart==campChant)EndSong();campChant=0;campTarget=null;campFire=null;campChair=null;scanCampAfter=Time.time+5f;Data.Set(RestUntilKey,0L);if(IsCampPose(wanted)){wanted=RestPose.None;requestedSeat=ZDOID.None;}if(IsCampPose(Pose))StandUp(Bedside());else if(Pose==RestPose.Ground)LeaveSocialRest();}
 /// <summary>
 /// The rest deadline is CampRestSeconds scaled by 1 to 1.5, stored as server ticks.
 /// </summary>
 private void BeginCampRest(){campChairAtNight=EnvMan.IsNight();float rest=WorldRules.CampRestSeconds*UnityEngine.Random.Range(1f,1.5f);Data.Set(RestUntilKey,ZNet.instance.GetTime().AddSeconds(rest).Ticks);}
 /// <summary>
 /// With no deadline set, this starts one and reports the rest as not finished.
 /// </summary>
 private bool CampRestFinished(){long until=Data.GetLong(RestUntilKey,0);if(until!=0)return ZNet.instance.GetTime().Ticks>=until;BeginCampRest();return false;}
 /// <summary>
 /// True only on the first check after night begins, since the previous state is overwritten each
 /// call. After that, a reachable and allowed bed must exist within the guard radius.
 /// </summary>
 private bool Bedtime(){bool night=EnvMan.IsNight();bool began=night&&!campChairAtNight;campChairAtNight=night;if(!began||!WorldRules.Beds||!CampBench())return false;campPieces.Clear();Piece.GetAllPiecesInRadius(GuardPost,WorldRules.Radius,campPieces);foreach(Piece piece in campPieces)if(piece&&piece.TryGetComponent<Bed>(out var bed)&&CampSeatAllowed(CompanionBeds.View(bed),RestPose.CampBed)&&Brain.CanReachCamp(bed.GetSpawnPoint()))return true;return false;}
 /// <summary>
 /// Matches the chair whose attach point lies within 0.2 m (0.04 is 0.2 squared) of the stored
 /// seat, and that belongs to this furniture.
 /// </summary>
 private Chair AttachedCampChair(){Vector3 seat=furniture.transform.TransformPoint(Data.GetVec3(Local,Vector3.zero));if(campChair&&campChair.m_attachPoint&&(campChair.m_attachPoint.position-seat).sqrMagnitude<.04f)return campChair;furniture.GetComponentsInChildren(false,campSeats);foreach(Chair candidate in campSeats)if(candidate.m_attachPoint&&(candidate.m_attachPoint.position-seat).sqrMagnitude<.04f&&CompanionBeds.View(candidate)==furniture)return campChair=candidate;return null;}
 /// <summary>
 /// Handles states in order: a foreign pose, danger, lying on the ground, seated or in bed, heading
 /// to a target, then a throttled scan. Scores are lower-wins: a bed is 0, a chest 100, a chair by
 /// a fire 200 and other chairs 300, each plus distance. So a bed 10 m away (10) beats a fire chair
 /// 3 m away (203). Seats already occupied within 0.8 m are skipped. A chest is used within 2.7 m.
 /// A failed target is blocked for 45 s, and arrival times out after 18 s. With no target, the
 /// companion sits on the ground.
 /// </summary>
 private void CampTick(){RestPose pose=Pose;bool lying=pose==RestPose.Ground;if(pose!=RestPose.None&&!IsCampPose(pose)&&!lying){StandUp(Bedside());return;}if(!IdleGuard||Time.time<startledUntil||Brain.GetTargetCreature()||Brain.IsAlerted()||InAttack()||IsSwimming()||((campTarget||IsCampPose(pose))|lying&&Brain.NearbyAssailant())){if(campTarget||IsCampPose(pose)||lying)LeaveCamp();return;}if(lying){if(CampRestFinished()||Bedtime()||!IsOnGround()||!OnRestLevel(transform.position))LeaveCamp();return;}if(IsCampPose(pose)){if(!ResolveFurniture()){if(missingSince>0&&Time.unscaledTime-missingSince>4f)LeaveCamp();return;}if(!CampSeatAllowed(furniture,pose)){LeaveCamp();return;}if(pose==RestPose.CampChair){Chair chair=AttachedCampChair();if(!chair||(CampRestFinished()&&!Singing)||Bedtime()){LeaveCamp();return;}if(CampBench()&&FindFire(chair))SingAtFire();else if(campChant!=0&&chantStart==campChant){EndSong();campChant=0;}}return;}if(campTarget){if(campIntent==RestPose.CampChair&&(!campTarget.IsValid()||!CompanionTravel.FreeChair(campChair,campTarget))){LeaveCamp();scanCampAfter=Time.time;return;}if(campIntent==RestPose.CampBed&&!CampSeatAllowed(campTarget,campIntent)){LeaveCamp();return;}if(!campTarget.IsValid()||!OnRestLevel(campTarget.transform.position)||Time.time>campArrivalBy||(campIntent==RestPose.None&&(!CampRules.Supplies||!Covered(CampBench(),campTarget.transform.position)))){if(campTarget.IsValid()){unreachableFurniture=campTarget.GetZDO().m_uid;retryFurnitureAfter=Time.time+45f;}LeaveCamp();return;}if(campIntent==RestPose.None){if((transform.position-campPoint).sqrMagnitude<=7.2900004f&&CampChest.Use(this,campTarget.GetComponent<Container>())){campTarget=null;scanCampAfter=Time.time+1f;}}else if(WithinSeatReach(campPoint))AskSeat(campTarget,campIntent);return;}if(Time.time<scanCampAfter)return;scanCampAfter=Time.time+UnityEngine.Random.Range(6f,10f);CraftingStation bench=CampBench();campPieces.Clear();Piece.GetAllPiecesInRadius(GuardPost,WorldRules.Radius,campPieces);ZNetView best=null;Chair bestSeat=null;float bestScore=float.MaxValue;RestPose bestIntent=RestPose.None;Vector3 bestPoint=default;bool chestDuty=bench&&CampRules.Supplies&&Time.time>=nextCampChest;foreach(Piece piece in campPieces){if(!piece||!OnRestLevel(piece.transform.position)||!piece.TryGetComponent<ZNetView>(out var view)||!view.IsValid()||(Time.time<retryFurnitureAfter&&view.GetZDO().m_uid==unreachableFurniture))continue;Vector3 dest;RestPose intent;float candidateScore;if(piece.TryGetComponent<Bed>(out var bed)&&CampSeatAllowed(view,RestPose.CampBed)){dest=bed.GetSpawnPoint();intent=RestPose.CampBed;candidateScore=0;}else if(chestDuty&&piece.TryGetComponent<Container>(out var chest)&&CampChest.Allowed(this,chest)&&WantsFrom(chest)){dest=piece.transform.position;intent=RestPose.None;candidateScore=100;}else{if(view.GetComponentInParent<Ship>())continue;piece.GetComponentsInChildren(false,campSeats);foreach(Chair chair in campSeats){if(!CompanionTravel.FreeChair(chair,view))continue;dest=chair.m_attachPoint.position;if(!OnRestLevel(dest)||!InGuardArea(dest))continue;float score=(bench&&FindFire(chair)?200:300)+Vector3.Distance(transform.position,dest);if(score<bestScore&&Brain.CanReachCamp(dest)){bestScore=score;best=view;bestSeat=chair;bestPoint=dest;bestIntent=RestPose.CampChair;}}continue;}if(intent!=RestPose.None&&(Player.GetClosestPlayer(dest,.8f)||All.Any(c=>c&&c!=this&&IsCampPose(c.Pose)&&(c.transform.position-dest).sqrMagnitude<.8f)))continue;candidateScore+=Vector3.Distance(transform.position,dest);if(candidateScore<bestScore&&Brain.CanReachCamp(dest)){bestScore=candidateScore;best=view;bestSeat=null;bestPoint=dest;bestIntent=intent;}}if(!best){if(IsOnGround()&&OnRestLevel(transform.position)&&InGuardArea(transform.position)&&!Brain.NearbyAssailant()&&!Dialogue.ConversationPartner(this)){BeginCampRest();SitOnGround();}return;}campTarget=best;campChair=bestSeat;campPoint=bestPoint;campIntent=bestIntent;campArrivalBy=Time.time+18f;}
 /// <summary>
 /// Returns false whenever there is nothing to approach, so the caller can fall back to other
 /// movement.
 /// </summary>
 internal bool WalkToCamp(float dt){if(!IdleGuard||!campTarget||!campTarget.IsValid()||Pose!=RestPose.None)return false;Brain.ApproachSeat(dt,campPoint);return true;}
 /// <summary>
 /// Needs a living player within min(10, ChantRadius) and a fire roughly ahead, where the dot
 /// product is at least 0.15. The companion defers to seated peers within 12 m who are singing or
 /// have an ordinally smaller SoulId, so one companion leads. Songs rotate from a seeded index.
 /// Starting 1 s ahead (1e7 ticks) gives the RPC time to arrive. The next song waits 300 s (3e9
 /// ticks).
 /// </summary>
 private void SingAtFire(){Player player=Player.GetClosestPlayer(transform.position,Mathf.Min(10f,WorldRules.ChantRadius));Vector3 ember=campFire?Vector3.ProjectOnPlane(campFire.transform.position-transform.position,Vector3.up):Vector3.zero;if(WorldRules.ChantRadius<=0||!player||player.IsDead()||Vector3.Dot(transform.forward,ember.normalized)<.15f){if(campChant!=0&&chantStart==campChant)EndSong();campChant=0;return;}long now=ZNet.instance.GetTime().Ticks;if(Singing||!CanSing||now<Data.GetLong("zvc_campNextSong",0))return;foreach(Companion peer in All)if(peer&&peer!=this&&peer.Pose==RestPose.CampChair&&(peer.transform.position-transform.position).sqrMagnitude<144f&&(peer.Data.GetLong("zvc_campSingingUntil",0)>now||string.CompareOrdinal(peer.SoulId,SoulId)<0))return;int song=Data.GetInt("zvc_campScore",Math.Abs(Data.GetInt(SeedKey)%TankardSongs.Count))%TankardSongs.Count;long start=now+TimeSpan.TicksPerSecond;Data.Set("zvc_campScore",(song+1)%TankardSongs.Count);Data.Set("zvc_campNextSong",now+3000000000);Data.Set("zvc_campSingingUntil",start+(long)(TankardSongs.Length(song)*1e7f));campChant=start;m_nview.InvokeRPC(ZNetView.Everybody,CampSongRpc,song,start);}
 /// <summary>
 /// The offset is the number of seconds until the start. Songs more than 3 s ahead, or already
 /// over, are ignored. Playback is scheduled on the DSP clock.
 /// </summary>
 private void HearCampSong(long sender,int song,long start){if(!VoiceAuthority(sender)||song<0||song>2||Spirit||Following)return;double offset=(start-ZNet.instance.GetTime().Ticks)/1e7;if(offset>3||offset<-TankardSongs.Length(song))return;campChant=start;JoinSong(song,start,AudioSettings.dspTime+offset,1,true);}
 private static string ChoiceKey(ItemDrop.ItemData item)=>CombatTactics.Role(item)==WeaponRole.Melee?MeleeChoice:CombatTactics.Role(item)==WeaponRole.Archery?RangedChoice:null;
 /// <summary>
 /// Torches skip the choice records. A new weapon first saves the previous choice into its role
 /// slot, but only if that slot is empty. During an attack or dodge, equipping is queued; Remove
 /// then Add prevents duplicates.
 /// </summary>
 internal void ChooseItem(ItemDrop.ItemData item){if(!Mine||!m_inventory.ContainsItem(item))return;if(item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Utility&&!AccessoryActive(item))return;if(IsTorch(item)){PrepareWeapon(item);nextEquipmentCheck=0f;return;}if(lamp!=null&&(item.IsWeapon()||item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Shield))StowTorch();if(handsOnBack&&(item.IsWeapon()||item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Shield))ReadyForDanger();PrepareWeapon(item);if(item.IsWeapon()){var previous=ReadChoice(LastChoice);var oldKey=ChoiceKey(previous);if(oldKey!=null&&Data.GetInt(oldKey+"Slot",0)==0)WriteChoice(oldKey,previous);WriteChoice(LastChoice,item);var key=ChoiceKey(item);if(key!=null)WriteChoice(key,item);}else if(item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Shield)WriteChoice(ShieldChoice,item);if(InAttack()||InDodge()){pendingEquipment.Remove(item);pendingEquipment.Add(item);pendingOutfit=true;}else EquipItem(item,false);nextEquipmentCheck=0f;}
 /// <summary>
 /// Encodes the slot as 1 + x + 100y, with 0 meaning none. For example, (3,2) becomes 204.
 /// </summary>
 private void WriteChoice(string key,ItemDrop.ItemData item){Data.Set(key+"Slot",item==null?0:1+item.m_gridPos.x+100*item.m_gridPos.y);Data.Set(key+"Name",item?.m_dropPrefab?item.m_dropPrefab.name:"");}
 /// <summary>
 /// Decodes 204 into 203, giving x 3 and y 2. If the prefab name there differs, any item with that
 /// name is used.
 /// </summary>
 private ItemDrop.ItemData ReadChoice(string key){int code=Data.GetInt(key+"Slot",0)-1;if(code<0)return null;string name=Data.GetString(key+"Name","");var item=m_inventory.GetItemAt(code%100,code/100);if(item?.m_dropPrefab&&item.m_dropPrefab.name==name)return item;foreach(var other in m_inventory.GetAllItems())if(other.m_dropPrefab&&other.m_dropPrefab.name==name)return other;return null;}
 internal void ClearWeaponChoices(){WriteChoice(LastChoice,null);WriteChoice(MeleeChoice,null);WriteChoice(RangedChoice,null);WriteChoice(ShieldChoice,null);}
 /// <summary>
 /// Clones the shared data once, mapping the clone to its original. An item already on a clone is
 /// found in the map and skipped.
 /// </summary>
 private static void OwnWeaponSettings(ItemDrop.ItemData item){if(OriginalSettings.TryGetValue(item.m_shared,out _))return;var original=item.m_shared;item.m_shared=(ItemDrop.ItemData.SharedData)CloneShared.Invoke(item.m_shared,null);OriginalSettings.Add(item.m_shared,original);}
 /// <summary>
 /// Only items whose current shared data is a registered clone are reverted.
 /// </summary>
 private static void RestoreWeaponSettings(ItemDrop.ItemData item){if(OriginalSettings.TryGetValue(item.m_shared,out var original))item.m_shared=original;}
}}
