// Plain stand-in for the game, written from this project's callers.
using System;
using UnityEngine;

/// <summary>
/// Holds an attack's tuning and runs it on a timer. Start checks stamina, eitr, reload and ammo,
/// then spends the costs. Update calls the character's OnAttackTrigger once m_triggerTime has
/// passed. OnAttackTrigger here branches by attack type to the melee, projectile or drink path.
/// Projectile moves itself in FixedUpdate and tests characters, ground and water each step. On its
/// first hit it deals damage, alerts nearby AI, sends RPC_OnHit and removes itself.
/// </summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "", m_drawAnimationState = "", m_reloadAnimation = "";
    public int m_attackRandomAnimations, m_attackChainLevels, m_projectiles = 1;
    public bool m_consumeItem, m_bowDraw, m_requiresReload;
    public float m_attackStamina = 10f, m_attackEitr, m_reloadTime = 2f, m_drawDurationMin = 1f;
    public float m_attackRange = 1.5f, m_attackHeight = 1f, m_attackOffset, m_attackAngle = 90f;
    public float m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileAccuracy = 10f, m_launchAngle;
    public float m_triggerTime = 0.3f, m_duration = 0.8f;

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon, m_ammoItem;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_triggered, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// Only character, zanim and weapon are read here. The game's Start also uses the previous
    /// attack, the time since it and the draw percentage for attack chains and bow draw, which this
    /// stub skips.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina + 0.1f)) return false;
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && !character.HaveEitr(eitr + 0.1f)) return false;
        if (m_requiresReload && !character.IsWeaponLoaded()) return false;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = FindAmmo(character, weapon);
            if (m_ammoItem == null) return false;
        }
        character.UseStamina(m_attackStamina);
        character.UseEitr(eitr);
        m_character = character;
        m_weapon = weapon;
        m_time = 0f; m_triggered = m_done = false;
        if (zanim && !string.IsNullOrEmpty(m_attackAnimation)) zanim.SetTrigger(m_attackAnimation);
        weapon.m_lastAttackTime = Time.time;
        return true;
    }

    /// <summary>
    /// The hit fires on a plain timer at m_triggerTime seconds. In the game it fires from an
    /// animation event instead.
    /// </summary>
    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt;
        if (!m_triggered && m_time >= m_triggerTime) { m_triggered = true; m_character.OnAttackTrigger(); }
        if (m_time >= m_duration) m_done = true;
    }

    public bool IsDone() => m_done;
    public void Stop() => m_done = true;
    public float GetAttackEitr(Humanoid character, ItemDrop.ItemData weapon) => m_attackEitr;

    public bool StartDraw(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = FindAmmo(character, weapon);
        if (ammo == null) return false;
        if (ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && !character.IsItemEquiped(ammo)) character.EquipItem(ammo, true);
        return true;
    }

    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return ammo;
        return character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
    }

    internal void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
            case AttackType.Area: DoMeleeAttack(); break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile: ProjectileAttackTriggered(); break;
            case AttackType.None: DoNonAttack(); break;
        }
        if (m_consumeItem && m_character.GetInventory().ContainsItem(m_weapon))
        {
            if (m_weapon.m_stack <= 1) m_character.UnequipItem(m_weapon, false);
            m_character.GetInventory().RemoveOneItem(m_weapon);
        }
        if (m_requiresReload) m_character.ResetLoadedWeapon();
    }

    private HitData MakeHit(ItemDrop.ItemData ammo)
    {
        HitData hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType, m_blockable = m_weapon.m_shared.m_blockable, m_staggerMultiplier = m_staggerMultiplier };
        if (ammo != null) hit.m_damage.Add(ammo.GetDamage());
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>
    /// Targets are picked from every character by range and angle, and a non-area attack stops at
    /// the first one hit. The game sweeps physics casts over colliders instead.
    /// </summary>
    public void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight + t.right * m_attackOffset;
        Vector3 forward = m_character.GetLookDir(); forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f) forward = t.forward;
        bool hitSomething = false;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (!target || target == m_character || target.IsDead()) continue;
            Vector3 to = target.GetCenterPoint() - origin;
            if (to.magnitude > m_attackRange + target.GetRadius()) continue;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 0.01f && Vector3.Angle(forward, flat) > m_attackAngle * 0.5f + 10f) continue;
            if (!(m_character is Player) && !BaseAI.IsEnemy(m_character, target)) continue;
            if (m_character is Player && target is Player && (!target.IsPVPEnabled() || !m_character.IsPVPEnabled())) continue;
            HitData hit = MakeHit(null);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = to.normalized;
            hit.m_hitCollider = target.GetComponent<Collider>();
            hit.m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            target.Damage(hit);
            hitSomething = true;
            if (m_attackType != AttackType.Area) break;
        }
        if (hitSomething)
        {
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
            if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        }
    }

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        spawnPoint = t.position + Vector3.up * m_attackHeight + t.forward * 0.5f + t.right * m_attackOffset;
        aimDir = m_character.GetAimDir(spawnPoint);
        if (m_launchAngle != 0f) aimDir = Quaternion.AngleAxis(-m_launchAngle, Vector3.Cross(Vector3.up, aimDir)) * aimDir;
    }

    private void ProjectileAttackTriggered()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        GameObject prefab = m_attackProjectile;
        float speed = m_projectileVel;
        if (m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile)
        {
            prefab = m_ammoItem.m_shared.m_attack.m_attackProjectile;
            speed += m_ammoItem.m_shared.m_attack.m_projectileVel;
        }
        if (!prefab) return;
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 dir = aimDir;
            float spread = m_projectileAccuracy * (1f - m_character.GetSkillFactor(m_weapon.m_shared.m_skillType));
            if (spread > 0f)
                dir = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread) * 0.5f, UnityEngine.Random.Range(-spread, spread) * 0.5f, 0f) * dir;
            GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(dir));
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile) projectile.Setup(m_character, dir * speed, 10f, MakeHit(m_ammoItem), m_weapon, m_ammoItem);
        }
        if (m_ammoItem != null && m_ammoItem != m_weapon)
        {
            if (m_ammoItem.m_stack <= 1) m_character.UnequipItem(m_ammoItem, false);
            m_character.GetInventory().RemoveItem(m_ammoItem, 1);
        }
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    public void DoNonAttack()
    {
        if (m_ammoItem == null || !m_character.GetInventory().ContainsItem(m_ammoItem)) return;
        StatusEffect effect = m_ammoItem.m_shared.m_consumeStatusEffect;
        if (effect) m_character.GetSEMan().AddStatusEffect(effect, true);
        if (m_ammoItem.m_shared.m_food > 0f && m_character is Player player) player.EatFood(m_ammoItem);
        m_character.GetInventory().RemoveItem(m_ammoItem, 1);
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe, m_ttl = 4f, m_gravity, m_drag, m_rayRadius;
    public bool m_dodgeable = true, m_blockable = true;
    private Character m_owner;
    private ZNetView m_nview;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private bool m_didHit;
    private float m_age;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register("RPC_OnHit", RPC_OnHit);
    }

    /// <summary>
    /// hitNoise and ammo are ignored here, while the game keeps both on the projectile.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (hitData != null) { m_damage = hitData.m_damage; m_blockable = hitData.m_blockable; }
        m_weapon = item;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity.normalized);
    }

    public Vector3 GetVelocity() => m_vel;

    /// <summary>
    /// Collision is worked out by hand, against character capsules and the ZoneSystem ground height
    /// and water level. The game uses physics casts instead.
    /// </summary>
    private void FixedUpdate()
    {
        if (m_didHit || m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_ttl > 0f && m_age > m_ttl) { Remove(); return; }
        Vector3 from = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        m_vel /= 1f + m_drag * m_vel.magnitude * dt;
        Vector3 to = from + m_vel * dt;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (!c || c == m_owner || c.IsDead()) continue;
            // The body: an upright capsule of the character's radius and height standing on its position.
            Vector3 foot = c.transform.position, seg = to - from, flat = new Vector3(seg.x, 0f, seg.z);
            float r = c.GetRadius(), k = flat.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(foot - from, flat) / flat.sqrMagnitude) : 0f;
            Vector3 closest = from + seg * k;
            Vector3 axis = new Vector3(foot.x, Mathf.Clamp(closest.y, foot.y + r, foot.y + Mathf.Max(r, c.GetHeight() - r)), foot.z);
            if ((closest - axis).magnitude <= r + m_rayRadius)
            {
                transform.position = closest;
                OnHit(c.GetComponent<Collider>(), closest, false);
                return;
            }
        }
        transform.position = to;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(to, out float ground) && to.y <= ground)
            OnHit(null, new Vector3(to.x, ground, to.z), false);
        else if (ZoneSystem.instance && to.y < ZoneSystem.instance.m_waterLevel)
            OnHit(null, to, true);
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character hitCharacter = collider ? collider.GetComponentInParent<Character>() : null;
        if (m_aoe > 0f)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (c && c != m_owner && (c.GetCenterPoint() - hitPoint).magnitude <= m_aoe + c.GetRadius()) DamageCharacter(c, hitPoint, c.GetComponent<Collider>());
        }
        else if (hitCharacter) DamageCharacter(hitCharacter, hitPoint, collider);
        foreach (BaseAI ai in BaseAI.GetAllInstances().ToArray())
            if (ai && (ai.transform.position - hitPoint).magnitude < 10f) ai.NearProjectileHit(hitPoint, 10f, m_owner ? m_owner.GetZDOID() : ZDOID.None);
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_OnHit");
        Remove();
    }

    private void DamageCharacter(Character target, Vector3 point, Collider collider)
    {
        if (m_owner && !(m_owner is Player) && !BaseAI.IsEnemy(m_owner, target)) return;
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
        hit.m_damage = m_damage;
        hit.m_ranged = true;
        hit.m_dodgeable = m_dodgeable;
        hit.m_blockable = m_blockable;
        hit.m_point = point;
        hit.m_dir = m_vel.normalized;
        hit.m_hitCollider = collider;
        if (m_owner) hit.SetAttacker(m_owner);
        target.Damage(hit);
    }

    private void RPC_OnHit(long sender) => m_didHit = true;

    private void Remove()
    {
        if (ZNetScene.instance && m_nview && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}
