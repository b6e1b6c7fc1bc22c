// Plain stand-in for the game, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
    public Collider m_collider;
    private void Awake() { if (!m_collider) m_collider = GetComponent<Collider>(); }
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, MountainMonsters, PlainsMonsters, Boss, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_maxHealthKey = "max_health".GetStableHashCode();
    private static readonly int s_levelKey = "level".GetStableHashCode();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss, m_canSwim = true, m_deathAnimation = true, m_staggerWhenBlocked = true;
    public bool m_aiSkipTarget, m_aiCannotTargetOthers, m_tamed;
    public float m_health = 10f, m_speed = 4f, m_runSpeed = 7f, m_swimSpeed = 2f, m_swimDepth = 1.5f, m_jumpForce = 8f;
    public float m_regenAllHPTime = 3600f, m_jumpStaminaUsage = 10f, m_maxAirAltitude = -10000f, m_staggerDamageFactor = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;
    public WeakSpot[] m_weakSpots = new WeakSpot[0];
    public Transform m_head, m_eye;
    [System.NonSerialized] public HitData m_lastHit;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected bool m_isDead;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward, m_currentVel;
    protected bool m_run, m_crouch, m_swimming, m_onGround = true;
    protected float m_staggerDamage, m_localHealth = -1f, m_pushbackTimer, m_jumpTimer;
    protected int m_animHash;
    protected float m_noise;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (!m_head) m_head = transform;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
            // The stagger call here ignores both of its arguments and only clears the built-up
            // stagger damage, whereas a stagger in the game also plays the character's stagger
            // animation.
            m_nview.Register<Vector3, float>("RPC_Stagger", (s, dir, f) => m_staggerDamage = 0f);
            if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
                m_nview.GetZDO().Set(ZDOVars.s_health, GetMaxHealth());
            m_tamed = m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public virtual void CustomFixedUpdate(float dt)
    {
        if (IsDead()) return;
        m_seman.Update(m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null, dt);
        if (m_baseAI && m_baseAI.enabled) m_baseAI.UpdateAI(dt);
        UpdateSwimming(dt);
        UpdateMotion(dt);
        m_noise = Mathf.Max(0f, m_noise - dt * 4f);
        m_pushbackTimer -= dt; m_jumpTimer -= dt;
        if (!IsPlayer() && m_regenAllHPTime > 0f && GetHealth() > 0f && GetHealth() < GetMaxHealth() && (m_lastHit == null || m_staggerDamage <= 0f)) SetHealth(GetHealth() + GetMaxHealth() / m_regenAllHPTime * dt);
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.05f * dt);
        if (!IsDead() && GetHealth() <= 0f) { m_isDead = true; OnDeath(); }
    }

    /// <summary>
    /// Motion is done by writing the position straight to the transform each step, with a fixed
    /// rise during a jump, while the game moves its characters through physics on their rigidbody.
    /// </summary>
    protected virtual void UpdateMotion(float dt)
    {
        Vector3 dir = CanMove() && !IsDead() ? m_moveDir : Vector3.zero;
        dir.y = 0f;
        float speed = m_swimming ? m_swimSpeed : m_run ? m_runSpeed : m_speed;
        speed *= Mathf.Max(0.1f, 1f + GetMovementModifier());
        Vector3 wanted = dir * speed;
        if (m_pushbackTimer > 0f) wanted += m_currentVel;
        m_currentVel = wanted;
        Vector3 p = transform.position + wanted * dt;
        float liquid = GetLiquidLevel();
        if (m_jumpTimer > 0f) p.y += m_jumpForce * 0.5f * dt;
        else if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(p, out float ground))
        {
            // It rests on the collider below its knees, a floor or the terrain, and never below the terrain.
            if (ZoneSystem.instance.GetSolidHeight(p, out float floor, 1)) ground = Mathf.Max(ground, floor);
            // The water holds a swimmer up at its swim depth: its body does not keep falling.
            if (m_swimming) { p.y = Mathf.Max(ground, liquid - m_swimDepth); if (m_body) m_body.linearVelocity = Vector3.zero; }
            else p.y = Ship.Deck(p, ground);
        }
        m_onGround = !m_swimming && m_jumpTimer <= 0f;
        if (!IsAttached()) transform.position = p;
        if (m_lookDir.sqrMagnitude > 0.001f)
        {
            Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
            if (look.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
        }
        if (m_body) m_body.position = transform.position;
    }

    protected virtual float GetMovementModifier() => 0f;

    private void UpdateSwimming(float dt)
    {
        float depth = GetLiquidLevel() - transform.position.y;
        m_swimming = m_canSwim && depth > m_swimDepth - 0.05f && !IsAttached();
        if (m_swimming) m_maxAirAltitude = transform.position.y;
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_levelKey, 1) : 1;
    public void SetLevel(int level) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_levelKey, level, false); }
    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health); else m_localHealth = health;
    }
    public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealthKey, m_health) : m_health;
    public void SetMaxHealth(float health)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_maxHealthKey, health); else m_health = health;
        if (GetHealth() > health) SetHealth(health);
    }
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(1f, GetMaxHealth());
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f) return;
        if (IsOwner() || !m_nview) RPC_Heal(0L, hp, showText); else m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }
    private void RPC_Heal(long sender, float hp, bool showText) { if (!IsDead()) SetHealth(GetHealth() + hp); }

    public virtual float GetMaxStamina() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual float GetStaminaPercentage() => 1f;
    public virtual float GetEitrPercentage() => 0f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual bool HaveEitr(float amount = 0f) => false;
    public virtual void AddStamina(float v) { }
    public virtual void AddEitr(float v) { }
    public virtual void UseStamina(float v) { }
    public virtual void UseEitr(float v) { }
    public virtual bool IsEncumbered() => false;
    public virtual bool CanMove() => !IsStaggering() && !IsDead() && !InAttack();
    public virtual float GetBodyArmor() => 0f;

    public virtual bool IsDead() => m_isDead;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsCrouching() => m_crouch;
    public virtual bool IsAttached() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsPVPEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_pvp, false);
    /// <summary>
    /// Flying, taking off and staggering always report false in this stub, whatever the character
    /// is doing, whereas in the game they follow the character's real state.
    /// </summary>
    public bool IsFlying() => false;
    public bool IsTakingOff() => false;
    public bool IsKnockedBack() => m_pushbackTimer > 0f;
    public bool IsStaggering() => false;
    public bool IsOnGround() => m_onGround;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f;
    public bool IsSwimming() => m_swimming;
    public bool InWater() => GetLiquidLevel() > transform.position.y;
    public bool IsTamed() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }
    public bool IsSensed() => false;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / Mathf.Max(1f, GetMaxHealth() * m_staggerDamageFactor));

    public float GetLiquidLevel() => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
    public Ship GetStandingOnShip() => IsOnGround() ? Ship.Under(transform.position) : null;
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = Vector3.ClampMagnitude(dir, 1f);
    public void SetRun(bool run) => m_run = run;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float turnSpeed = 0f) { if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized; }
    public float GetRadius() => m_collider ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider ? m_collider.height : 1.8f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * GetHeight() * 0.5f;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * GetHeight() * 0.9f;
    public Vector3 GetHeadPoint() => m_head && m_head != transform ? m_head.position : transform.position + Vector3.up * GetHeight();
    public void AddNoise(float range) => m_noise = Mathf.Max(m_noise, range);
    public float GetNoiseRange() => m_noise;
    public int GetCurrentAnimHash() => m_animHash;
    public int GetNextOrCurrentAnimHash() => m_animHash;
    internal void SetAnimState(string name) => m_animHash = string.IsNullOrEmpty(name) ? 0 : ZSyncAnimation.GetHash(name);

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || !CanMove() || !HaveStamina(m_jumpStaminaUsage))) return;
        UseStamina(m_jumpStaminaUsage);
        m_jumpTimer = 0.5f; m_onGround = false;
        OnJump();
    }
    protected virtual void OnJump() { }

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce <= 0f) return;
        m_currentVel = dir.normalized * pushForce * 0.1f;
        m_pushbackTimer = 0.3f;
    }

    public virtual bool GetRelativePosition(out ZDOID parent, out string attachJoint, out Vector3 relativePos, out Quaternion relativeRot, out Vector3 relativeVel)
    {
        parent = ZDOID.None; attachJoint = ""; relativePos = Vector3.zero; relativeRot = Quaternion.identity; relativeVel = Vector3.zero;
        return false;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public virtual string GetHoverText() => "";
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = weakspot ? weakspot.m_damageModifiers : m_damageModifiers;
        ApplyDamageModifiers(ref mods);
        return mods;
    }
    protected virtual void ApplyDamageModifiers(ref HitData.DamageModifiers mods) => m_seman.ApplyDamageModifiers(ref mods);

    private short FindWeakSpotIndex(Collider c)
    {
        if (!c || m_weakSpots == null) return -1;
        for (short i = 0; i < m_weakSpots.Length; i++)
            if (m_weakSpots[i] && m_weakSpots[i].m_collider == c) return i;
        return -1;
    }

    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (hit.m_weakSpot < 0) hit.m_weakSpot = FindWeakSpotIndex(hit.m_hitCollider);
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDebugFlying() || !m_nview || !m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting() || InCutscene()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        if (hit.m_blockable) BlockAttack(hit, attacker);
        if (m_baseAI && attacker) m_baseAI.Damaged(hit.GetTotalDamage(), attacker);
        WeakSpot spot = hit.m_weakSpot >= 0 && m_weakSpots != null && hit.m_weakSpot < m_weakSpots.Length ? m_weakSpots[hit.m_weakSpot] : null;
        hit.ApplyResistance(GetDamageModifiers(spot), out _);
        float physical = hit.m_damage.m_damage + hit.m_damage.GetTotalPhysicalDamage();
        ApplyDamage(hit, physical);
        AddFireDamage(hit.m_damage.m_fire);
        AddFrostDamage(hit.m_damage.m_frost);
        AddPoisonDamage(hit.m_damage.m_poison);
        AddLightningDamage(hit.m_damage.m_lightning);
        AddSpiritDamage(hit.m_damage.m_spirit);
        m_staggerDamage += hit.m_damage.GetTotalPhysicalDamage() * hit.m_staggerMultiplier;
        if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce);
        m_lastHit = hit;
        if (this is Player player) player.OnDamaged(hit); else OnDamaged(hit);
    }

    private bool InCutscene() => false;

    private void ApplyDamage(HitData hit, float damage)
    {
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
    }

    private void AddFireDamage(float damage) { if (damage > 0f) { SetHealth(GetHealth() - damage); m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true); } }
    private void AddFrostDamage(float damage) { if (damage > 0f) SetHealth(GetHealth() - damage); }
    private void AddPoisonDamage(float damage) { if (damage > 0f) { SetHealth(GetHealth() - damage * 0.2f); m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true); } }
    private void AddLightningDamage(float damage) { if (damage > 0f) SetHealth(GetHealth() - damage); }
    private void AddSpiritDamage(float damage) { if (damage > 0f) SetHealth(GetHealth() - damage); }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    protected virtual void OnDamaged(HitData hit) { }

    /// <summary>
    /// Death here only sets the flag and the stored dead value, and lets the owner destroy the
    /// object, without the death effects the game plays.
    /// </summary>
    public virtual void OnDeath()
    {
        m_isDead = true;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    protected Character m_character;
    private Animator m_animator;
    private float m_dodgeTimer = -1f;

    private void Awake() { m_character = GetComponentInParent<Character>(); m_animator = GetComponent<Animator>(); }

    private void Update()
    {
        if (!m_character || !m_animator) return;
        if (m_dodgeTimer < 0f && m_animator.GetBool("dodge")) { m_animator.ResetTrigger("dodge"); m_dodgeTimer = 0f; m_character.SetAnimState("dodge"); }
        if (m_dodgeTimer >= 0f && (m_dodgeTimer += Time.deltaTime) > 0.6f) { m_dodgeTimer = -1f; DodgeMortal(); }
    }

    public void DodgeMortal() { if (m_character && m_character.GetCurrentAnimHash() == ZSyncAnimation.GetHash("dodge")) m_character.SetAnimState(""); }
}

public class FootStep : MonoBehaviour { }

public class MeleeWeaponTrail : MonoBehaviour
{
    private Transform _tip, _base;
    public bool Emit { get; set; }
}
