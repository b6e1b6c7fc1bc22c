// Plain stand-in for the game, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage }

    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f;
    public bool m_mistVision, m_aggravatable, m_attackPlayerObjects = true;
    public float m_randomMoveRange = 10f, m_randomMoveInterval = 5f, m_fleeRange = 25f, m_fleeInterval = 2f;
    public float m_idleSoundChance = 0.5f;
    public EffectList m_alertedEffects = new EffectList(), m_idleSound = new EffectList();
    public Pathfinding.AgentType m_pathAgentType;
    public Character m_character;
    public ZNetView m_nview;
    protected bool m_alerted, m_aggravated, m_patrol;
    protected Vector3 m_patrolPoint, m_spawnPoint, m_randomMoveTarget;
    protected float m_randomMoveTimer, m_lastFindPathTime = -1000f, m_timeSinceHurt = 99999f;
    protected bool m_haveRandomTarget;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<Vector3, float, ZDOID>("OnNearProjectileHit", RPC_OnNearProjectileHit);
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetVec3(ZDOVars.s_spawnPoint, Vector3.zero) == Vector3.zero && m_nview.IsOwner()) zdo.Set(ZDOVars.s_spawnPoint, transform.position);
            m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, transform.position);
            m_aggravated = zdo.GetBool(ZDOVars.s_aggravated, false);
        }
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    public static List<BaseAI> GetAllInstances() => s_instances;

    public virtual bool UpdateAI(float dt)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        m_timeSinceHurt += dt;
        return true;
    }

    public virtual Character GetTargetCreature() => null;

    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.m_faction, fb = b.m_faction;
        bool aPlayerSide = fa == Character.Faction.Players || a.IsTamed(), bPlayerSide = fb == Character.Faction.Players || b.IsTamed();
        if (aPlayerSide && bPlayerSide) return a is Player pa && b is Player pb && pa.IsPVPEnabled() && pb.IsPVPEnabled();
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.Dverger) return bPlayerSide ? a.GetBaseAI() && a.GetBaseAI().IsAggravated() : fb != Character.Faction.Dverger;
        if (fb == Character.Faction.Dverger) return aPlayerSide ? b.GetBaseAI() && b.GetBaseAI().IsAggravated() : true;
        if (aPlayerSide != bPlayerSide) return true;
        return fa != fb && fa != Character.Faction.Boss && fb != Character.Faction.Boss;
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    public bool CanSeeTarget(Character target)
    {
        if (!target || !m_character) return false;
        // No line-of-sight test is made in this stub, whereas the game's version also checks that
        // nothing blocks the view to the target.
        Vector3 to = target.GetCenterPoint() - m_character.GetEyePoint();
        if (to.magnitude > m_viewRange) return false;
        if (target.IsCrouching() && to.magnitude > m_viewRange * 0.5f) return false;
        Vector3 flat = new Vector3(to.x, 0f, to.z);
        return m_alerted || flat.magnitude < 3f || Vector3.Angle(transform.forward, flat) <= m_viewAngle;
    }

    public bool CanHearTarget(Character target)
    {
        if (!target || !m_character) return false;
        float d = Vector3.Distance(target.transform.position, transform.position);
        return d <= m_hearRange && d <= Mathf.Max(target.GetNoiseRange(), target.IsCrouching() ? 0f : 3f);
    }

    public bool CanUseAttack(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        bool flying = m_character.IsFlying(), swimming = m_character.IsSwimming();
        if (flying && !item.m_shared.m_aiWhenFlying || swimming && !item.m_shared.m_aiWhenSwiming || !flying && !swimming && !item.m_shared.m_aiWhenWalking) return false;
        return true;
    }

    /// <summary>
    /// This is always true here, whereas the game asks its pathfinding whether a path to the point
    /// exists.
    /// </summary>
    public bool HavePath(Vector3 target) => true;
    /// <summary>
    /// This is always false here, whereas the game reports whether a flying creature is still
    /// taking off.
    /// </summary>
    public bool IsTakingOff() => false;
    /// <summary>
    /// The body is empty in this stub, whereas the game ends a charge attack that is under way.
    /// </summary>
    public void ChargeStop() { }
    public bool IsAlerted() => m_alerted;
    public virtual void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAggravatable() => m_aggravatable;
    public bool IsAggravated() => m_aggravated;
    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (!m_aggravatable || m_aggravated == aggro) return;
        m_aggravated = aggro;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_aggravated, aggro);
    }

    public void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_haveTargetHash, !targetID.IsNone());
    }

    public void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) { StopMoving(); return; }
        m_character.SetMoveDir(dir.normalized);
        m_character.SetRun(run);
        m_character.SetLookDir(dir.normalized);
    }

    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(point, transform.position) <= Mathf.Max(dist, 0.2f)) { StopMoving(); return true; }
        // The creature heads straight at the point in this stub, whereas the game moves it along a
        // path found by its pathfinding.
        MoveTowards(point - transform.position, run);
        return false;
    }

    public void Follow(GameObject go, float dt)
    {
        if (!go) { StopMoving(); return; }
        float d = Utils.DistanceXZ(go.transform.position, transform.position);
        if (d < 3f) { StopMoving(); return; }
        MoveTo(dt, go.transform.position, 0f, d > 10f);
    }

    public void LookAt(Vector3 point)
    {
        Vector3 dir = point - m_character.GetEyePoint();
        if (dir.sqrMagnitude > 0.0001f) m_character.SetLookDir(dir.normalized);
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 to = point - transform.position; to.y = 0f;
        if (to.sqrMagnitude < 0.0001f) return true;
        bool inside = Vector3.Angle(to, transform.forward) <= Mathf.Max(minAngle, 1f);
        return inverted ? !inside : inside;
    }

    public bool IsLookingTowards(Vector3 dir, float minAngle)
    {
        dir.y = 0f;
        return dir.sqrMagnitude < 0.0001f || Vector3.Angle(dir, transform.forward) <= minAngle;
    }

    private void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        ResetRandomMovement();
    }
    public void ResetPatrolPoint() { m_patrol = false; ResetRandomMovement(); }
    public bool GetPatrolPoint(out Vector3 point) { point = m_patrolPoint; return m_patrol; }
    public void ResetRandomMovement() { m_haveRandomTarget = false; m_randomMoveTimer = 0f; }

    protected void IdleMovement(float dt)
    {
        Vector3 center = m_patrol ? m_patrolPoint : m_spawnPoint;
        m_randomMoveTimer -= dt;
        if (!m_haveRandomTarget || m_randomMoveTimer <= 0f)
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = center + new Vector3(r.x, 0f, r.y);
            m_haveRandomTarget = true;
            m_randomMoveTimer = m_randomMoveInterval;
        }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, false)) StopMoving();
    }

    protected void Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        MoveTowards(away.sqrMagnitude > 0.01f ? away : transform.forward, true);
    }

    internal void NearProjectileHit(Vector3 center, float range, ZDOID attacker)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("OnNearProjectileHit", center, range, attacker);
    }

    protected virtual void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attacker)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        SetAlerted(true);
        GameObject source = ZNetScene.instance ? ZNetScene.instance.FindInstance(attacker) : null;
        Character shooter = source ? source.GetComponent<Character>() : null;
        if (shooter && IsEnemy(shooter)) OnNoticedAttacker(shooter);
    }

    protected virtual void OnNoticedAttacker(Character attacker) { }

    protected virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
        if (attacker is Player && m_aggravatable) SetAggravated(true, AggravatedReason.Damage);
    }

    internal void Damaged(float damage, Character attacker) => OnDamaged(damage, attacker);
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 20f, m_fleeIfLowHealth, m_fleeTimeSinceHurt = 20f, m_maxChaseDistance, m_minAttackInterval;
    public bool m_enableHuntPlayer, m_sleeping;
    public EffectList m_sleepEffects = new EffectList(), m_wakeupEffects = new EffectList();
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;
    protected GameObject m_follow;
    protected float m_timeSinceAttacking, m_updateTargetTimer, m_wakeUpTimer, m_timeSinceTarget;

    public override Character GetTargetCreature() => m_targetCreature;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_timeSinceAttacking += dt;
        if (m_sleeping)
        {
            m_wakeUpTimer += dt;
            Player near = Player.GetClosestPlayer(transform.position, m_alertRange);
            if (m_timeSinceHurt < 1f || near && m_wakeUpTimer > 1f && IsEnemy(near)) m_sleeping = false;
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature && m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth && m_timeSinceHurt < m_fleeTimeSinceHurt)
        {
            Flee(dt, m_targetCreature.transform.position);
            return true;
        }
        if (!m_targetCreature)
        {
            if (m_follow) Follow(m_follow, dt); else IdleMovement(dt);
            return true;
        }
        ItemDrop.ItemData weapon = humanoid ? SelectBestAttack(humanoid, dt) : null;
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        Vector3 target = m_targetCreature.transform.position;
        if (Vector3.Distance(target, transform.position) > range + m_targetCreature.GetRadius())
        {
            MoveTo(dt, target, 0f, true);
            return true;
        }
        StopMoving();
        LookAt(m_targetCreature.GetCenterPoint());
        if (weapon != null && CanUseAttack(weapon) && m_timeSinceAttacking >= m_minAttackInterval && Time.time - weapon.m_lastAttackTime >= weapon.m_shared.m_aiAttackInterval &&
            IsLookingAt(target, weapon.m_shared.m_aiAttackMaxAngle, weapon.m_shared.m_aiInvertAngleCheck))
            DoAttack(m_targetCreature, false);
        return true;
    }

    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature is not null && (!m_targetCreature || m_targetCreature.IsDead() || !IsEnemy(m_targetCreature) ||
            m_maxChaseDistance > 0f && Vector3.Distance(m_targetCreature.transform.position, m_spawnPoint) > m_maxChaseDistance * 2f))
            SetTarget(null);
        if (m_updateTargetTimer <= 0f && !m_character.m_aiCannotTargetOthers)
        {
            m_updateTargetTimer = m_targetCreature ? 2f : 0.5f;
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == m_character || c.IsDead() || c.m_aiSkipTarget || !IsEnemy(c)) continue;
                if (c is Player && !m_enableHuntPlayer && !m_alerted && !CanSeeTarget(c)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < bestDistance && (CanSeeTarget(c) || CanHearTarget(c))) { best = c; bestDistance = d; }
            }
            if (best && (!m_targetCreature || bestDistance < Vector3.Distance(m_targetCreature.transform.position, transform.position) - 5f)) SetTarget(best);
        }
        canHearTarget = m_targetCreature && CanHearTarget(m_targetCreature);
        canSeeTarget = m_targetCreature && CanSeeTarget(m_targetCreature);
        // The alert ends after a quiet spell with no target.
        m_timeSinceTarget = m_targetCreature ? 0f : m_timeSinceTarget + dt;
        if (m_targetCreature) SetAlerted(true);
        else if (m_alerted && m_timeSinceTarget > 10f && m_timeSinceHurt > 10f) SetAlerted(false);
        return true;
    }

    public void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
        m_targetStatic = null;
        SetTargetInfo(attacker ? attacker.GetZDOID() : ZDOID.None);
    }

    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        if (m_targetCreature || m_targetStatic) humanoid.EquipBestWeapon(m_targetCreature, m_targetStatic, null, null);
        return humanoid.GetCurrentWeapon();
    }

    private bool DoAttack(Character target, bool isFriend)
    {
        if (!(m_character is Humanoid humanoid) || !humanoid.StartAttack(target, false)) return false;
        m_timeSinceAttacking = 0f;
        return true;
    }

    protected override void OnNoticedAttacker(Character attacker) { if (!m_targetCreature) SetTarget(attacker); }

    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_sleeping = false;
        if (attacker && (!m_targetCreature || m_targetCreature.IsDead()) && IsEnemy(attacker)) SetTarget(attacker);
    }
}

/// <summary>
/// Only the hunger check is imitated here, whereas the game's Tameable also handles feeding, taming
/// progress and interaction.
/// </summary>
public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f, m_fedDuration = 30f;
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
    public bool IsHungry()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return true;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return (ZNet.instance.GetTime() - new System.DateTime(fed)).TotalSeconds > m_fedDuration;
    }
}

/// <summary>
/// This class is empty in this stub, whereas the game's StaticTarget holds the data monsters use to
/// pick and aim at non-creature targets.
/// </summary>
public class StaticTarget : MonoBehaviour
{
}
