// Plain stand-in for the game, written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public float m_blockStaminaDrain = 10f, m_perfectBlockStaminaDrain = 0f;
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    public string m_beardItem = "", m_hairItem = "";
    [NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    [NonSerialized] public Attack m_currentAttack;
    public bool m_blocking;
    public float m_attackDrawTime, m_lastCombatTimer = 999f, m_blockTimer = 9999f;
    public VisEquipment m_visEquipment;
    [NonSerialized] public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    private bool m_defaultsGiven;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && !m_nview.GetZDO().GetBool("humanoid_defaults", false))
        {
            m_nview.GetZDO().Set("humanoid_defaults", true);
            m_defaultsGiven = true;
        }
    }

    protected virtual void Start()
    {
        if (m_defaultsGiven) GiveDefaultItems();
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
        foreach (RandomItem r in m_randomItems)
            if (r.m_prefab && UnityEngine.Random.value <= r.m_chance) GiveDefaultItem(r.m_prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        if (!prefab) return;
        ItemDrop.ItemData item = PickupPrefab(prefab, 0);
        if (item != null && item.IsEquipable() && !IsItemEquiped(item)) EquipItem(item, false);
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0) item.m_stack = stackSize;
        item.m_durability = item.GetMaxDurability();
        return m_inventory.AddItem(item) ? item : null;
    }

    public override void CustomFixedUpdate(float dt)
    {
        if (!IsDead())
        {
            m_lastCombatTimer += dt;
            m_blockTimer += dt;
            UpdateAttack(dt);
            UpdateBlock(dt);
        }
        base.CustomFixedUpdate(dt);
    }

    private void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone()) { m_currentAttack = null; SetAnimState(""); }
    }

    private void UpdateBlock(float dt)
    {
        if (m_blocking && !HaveStamina()) m_blocking = false;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        if (m_rightItem != null) return m_rightItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public float GetTimeSinceLastAttack() => m_lastCombatTimer;
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, weapon.m_shared.m_attack.m_drawDurationMin));
    }
    public virtual bool IsWeaponLoaded() => true;
    public virtual void ResetLoadedWeapon() { }
    public virtual Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public bool IsBlocking() => m_blocking && !InAttack();

    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsAttached() || !IsOnGround() && !IsSwimming()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (secondaryAttack && !weapon.HaveSecondaryAttack()) return false;
        if (!secondaryAttack && !weapon.HavePrimaryAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_zanim, null, m_visEquipment, weapon, null, m_lastCombatTimer, 1f)) return false;
        m_currentAttack = attack;
        m_lastCombatTimer = 0f;
        m_blocking = false;
        SetAnimState(attack.m_attackAnimation);
        return true;
    }

    public virtual void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }

    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking()) return false;
        ItemDrop.ItemData blocker = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking)) * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalBlockableDamage();
        float stamina = (parry ? m_perfectBlockStaminaDrain : m_blockStaminaDrain) * Mathf.Clamp01(total / Mathf.Max(1f, power)) * (1f + GetEquipmentBlockStaminaModifier());
        m_seman.ModifyBlockStaminaUsage(stamina, ref stamina, true);
        UseStamina(stamina);
        bool held = HaveStamina();
        float blocked = held ? Mathf.Min(total, power) : 0f;
        if (total > 0f) hit.m_damage.Modify(Mathf.Max(0f, total - blocked) / total);
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        if (parry && attacker) attacker.ApplyPushback(attacker.transform.position - transform.position, 10f);
        return held;
    }

    protected override void OnDamaged(HitData hit) { m_lastCombatTimer = 0f; }

    protected override float GetMovementModifier() => GetEquipmentMovementModifier();
    public float GetEquipmentMovementModifier() => SumEquipment(i => i.m_shared.m_movementModifier);
    public float GetEquipmentBlockStaminaModifier() => SumEquipment(i => i.m_shared.m_blockStaminaModifier);
    public float GetEquipmentJumpStaminaModifier() => SumEquipment(i => i.m_shared.m_jumpStaminaModifier);
    private float SumEquipment(Func<ItemDrop.ItemData, float> get)
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) sum += get(item);
        return sum;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem ||
        item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);

    /// <summary>
    /// In this stub triggerEquipEffects is never read and items at zero durability can still be
    /// equipped; the game plays equip effects when the flag is set and refuses to equip a broken
    /// durability item.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        if (InAttack()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) m_leftItem = item; else m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
            UnequipItem(item, false);
    }

    private void SetupEquipment()
    {
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
        m_inventory.Changed();
    }

    private void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && item.m_shared.m_equipStatusEffect) wanted.Add(item.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!wanted.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (StatusEffect se in wanted)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se, false);
        m_equipmentStatusEffects = wanted;
    }

    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab ? m_leftItem.m_dropPrefab.name.GetStableHashCode() : 0, m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 0);
            visEq.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0, m_rightItem?.m_quality ?? 0);
        }
        visEq.SetChestEquipped(m_chestItem != null && m_chestItem.m_dropPrefab ? m_chestItem.m_dropPrefab.name.GetStableHashCode() : 0);
        visEq.SetLegEquipped(m_legItem != null && m_legItem.m_dropPrefab ? m_legItem.m_dropPrefab.name.GetStableHashCode() : 0);
        visEq.SetHelmetEquipped(m_helmetItem != null && m_helmetItem.m_dropPrefab ? m_helmetItem.m_dropPrefab.name.GetStableHashCode() : 0);
        visEq.SetShoulderEquipped(m_shoulderItem != null && m_shoulderItem.m_dropPrefab ? m_shoulderItem.m_dropPrefab.name.GetStableHashCode() : 0, m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityEquipped(m_utilityItem != null && m_utilityItem.m_dropPrefab ? m_utilityItem.m_dropPrefab.name.GetStableHashCode() : 0);
        visEq.SetBeardItem(string.IsNullOrEmpty(m_beardItem) ? 0 : m_beardItem.GetStableHashCode());
        visEq.SetHairItem(string.IsNullOrEmpty(m_hairItem) ? 0 : m_hairItem.GetStableHashCode());
    }

    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        ItemDrop.ItemData best = null;
        float bestDamage = -1f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsWeapon() || !item.HavePrimaryAttack()) continue;
            if (!string.IsNullOrEmpty(item.m_shared.m_ammoType) && m_inventory.GetAmmoItem(item.m_shared.m_ammoType) == null) continue;
            float damage = item.GetDamage().GetTotalDamage();
            if (damage > bestDamage) { best = item; bestDamage = damage; }
        }
        if (best != null && !IsItemEquiped(best)) EquipItem(best, true);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsTeleporting() || !go) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop || !drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        int before = item.m_stack;
        ItemDrop.ItemData added = item.Clone();
        if (!m_inventory.AddItem(added)) return false;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(go); else Destroy(go);
        if (autoequip && added.IsWeapon() && m_rightItem == null && m_leftItem == null) EquipItem(added, true);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, before, null);
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null) return false;
        if (item.m_shared.m_questItem) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = amount;
        if (amount >= item.m_stack) inventory.RemoveItem(item); else inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(dropped, 0, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }
}
