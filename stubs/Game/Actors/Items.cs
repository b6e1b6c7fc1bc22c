// Plain stand-in for the game, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value;
            public float m_weight = 1f, m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public float m_armor, m_armorPerLevel, m_blockPower, m_blockPowerPerLevel, m_timedBlockBonus = 1.5f;
            public float m_movementModifier, m_blockStaminaModifier, m_jumpStaminaModifier;
            public bool m_useDurability, m_questItem, m_teleportable = true, m_blockable = true;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f;
            public Skills.SkillType m_skillType = Skills.SkillType.Unarmed;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_attackForce = 30f;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 5f;
            public bool m_aiInvertAngleCheck, m_aiWhenFlying = true, m_aiWhenWalking = true, m_aiWhenSwiming = true;
            public StatusEffect m_consumeStatusEffect, m_equipStatusEffect;
            public Material m_armorMaterial;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1, m_variant, m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_equipped, m_pickedUp, m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public float m_lastAttackTime;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow
            or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch
            or ItemType.Utility or ItemType.Tool or ItemType.Trinket;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch;
        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation) || m_shared.m_attack.m_attackType == Attack.AttackType.None;
        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name &&
            (m_dropPrefab == null && other.m_dropPrefab == null || m_dropPrefab == other.m_dropPrefab);
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower() => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower(float skillFactor) => GetBaseBlockPower() * (1f + skillFactor * 0.5f);
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() => m_shared.m_useDurability ? Mathf.Clamp01(m_durability / Mathf.Max(1f, GetMaxDurability())) : 1f;
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1));
            return d;
        }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        m_itemData = m_itemData.Clone();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) { m_itemData.m_dropPrefab = prefab; m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared; }
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register("RequestOwn", RPC_RequestOwn);
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("saved_item", false)) SaveToZDO(m_itemData, m_nview.GetZDO());
            Load();
        }
    }

    public void Load()
    {
        if (m_nview && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public void RequestOwn()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("RequestOwn");
    }
    private void RPC_RequestOwn(long uid) { if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid); }

    public bool CanPickup(bool autoPickupDelay = true) => !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    /// <summary>
    /// Always false in this stub; the game reports whether the dropped item is actually sitting in
    /// tar.
    /// </summary>
    public bool InTar() => false;
    public bool IsPiece() => false;

    public static void SaveToZDO(ItemData item, ZDO zdo) => SaveToZDO(item, zdo, -1);
    public static void SaveToZDO(ItemData item, ZDO zdo, int index)
    {
        string k = index < 0 ? "" : index + "_";
        zdo.Set("saved_item", true);
        zdo.Set(k + "durability", item.m_durability);
        zdo.Set(k + "stack", item.m_stack, false);
        zdo.Set(k + "quality", item.m_quality, false);
        zdo.Set(k + "variant", item.m_variant, false);
        zdo.Set(k + "crafterID", item.m_crafterID);
        zdo.Set(k + "crafterName", item.m_crafterName);
        zdo.Set(k + "worldLevel", item.m_worldLevel, false);
        zdo.Set(k + "pickedUp", item.m_pickedUp);
        zdo.Set(k + "dataCount", item.m_customData.Count, false);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set(k + "data_" + i, pair.Key);
            zdo.Set(k + "data__" + i++, pair.Value);
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index = -1)
    {
        string k = index < 0 ? "" : index + "_";
        item.m_durability = zdo.GetFloat(k + "durability", item.m_durability);
        item.m_stack = zdo.GetInt(k + "stack", item.m_stack);
        item.m_quality = zdo.GetInt(k + "quality", item.m_quality);
        item.m_variant = zdo.GetInt(k + "variant", item.m_variant);
        item.m_crafterID = zdo.GetLong(k + "crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString(k + "crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt(k + "worldLevel", item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool(k + "pickedUp", item.m_pickedUp);
        int count = zdo.GetInt(k + "dataCount", 0);
        if (count > 0) item.m_customData.Clear();
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString(k + "data_" + i, "")] = zdo.GetString(k + "data__" + i, "");
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsValid()) SaveToZDO(drop.m_itemData, view.GetZDO());
        return drop;
    }

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character.Pickup(gameObject, true, false);
    public bool UseItem(Humanoid user, ItemData item) => false;
}

public class Inventory
{
    private int m_width, m_height;
    private float m_totalWeight;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The name and background sprite are discarded here, while the game's inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }
    public Inventory(bool scratch) : this("Inventory", null, scratch ? 64 : 8, scratch ? 64 : 4) { }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => FindEmptySlot(out _);
    public bool IsTeleportable(bool allowAll = false) => allowAll || m_inventory.All(i => i.m_shared.m_teleportable);

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private ItemDrop.ItemData FindFreeStack(ItemDrop.ItemData like) =>
        m_inventory.FirstOrDefault(i => i != like && i.IsSameType(like) && i.m_quality == like.m_quality && i.m_worldLevel == like.m_worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.IsSameType(item) && i.m_quality == item.m_quality) room += Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) room += item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        while (item.m_stack > 0 && item.m_shared.m_maxStackSize > 1)
        {
            ItemDrop.ItemData stack = FindFreeStack(item);
            if (stack == null) break;
            int moved = Mathf.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved; item.m_stack -= moved;
        }
        while (item.m_stack > 0 && FindEmptySlot(out Vector2i pos))
        {
            ItemDrop.ItemData part = item;
            if (item.m_stack > item.m_shared.m_maxStackSize)
            {
                part = item.Clone();
                part.m_stack = item.m_shared.m_maxStackSize;
                item.m_stack -= part.m_stack;
            }
            part.m_gridPos = pos;
            m_inventory.Add(part);
            if (part == item) break;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (!there.IsSameType(item) || there.m_quality != item.m_quality || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed(); fromInventory.Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        bool moved;
        if (there == null)
        {
            // The moved part is a copy; the source stack shrinks by it and leaves its inventory when empty.
            ItemDrop.ItemData moving = item.Clone();
            moving.m_stack = amount;
            item.m_stack -= amount;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
            moving.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(moving);
            moved = true;
        }
        else if (there.IsSameType(item) && there.m_quality == item.m_quality)
        {
            int n = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            there.m_stack += n; item.m_stack -= n;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
            moved = n > 0;
        }
        else moved = false;
        Changed(); if (fromInventory != this) fromInventory.Changed();
        return moved;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>
    /// worldLevelBased is ignored in this stub, so items of every world level are taken; the game
    /// also uses it to filter by world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || itemQuality >= 0 && item.m_quality != itemQuality) continue;
            int n = Mathf.Min(item.m_stack, amount);
            item.m_stack -= n; amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    /// <summary>
    /// matchWorldLevel is ignored in this stub and every world level is counted; the game uses it
    /// to restrict the count by world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.Where(i => (i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable or ItemDrop.ItemData.ItemType.Consumable)
            && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || i.m_dropPrefab && i.m_dropPrefab.name == matchPrefabName))
            .OrderBy(i => i.m_gridPos.y * m_width + i.m_gridPos.x).FirstOrDefault();

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }

    public void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The leading version number is read and dropped, so every entry is parsed with one fixed
        // layout; the game branches on that version to read older saves.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> data = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int i = 0; i < pairs; i++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_customData = data; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null)
            {
                if (!FindEmptySlot(out pos)) { m_width = Mathf.Max(m_width, 1); pos = new Vector2i(0, m_height++); }
            }
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        if (m_StatusEffects.Count == 0) m_StatusEffects.AddRange(SEMan.BuiltInEffects());
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.NameHash() == nameHash);

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Where(i => i && i.name.StartsWith(startWith)).Select(i => i.GetComponent<ItemDrop>())
            .Where(d => d && d.m_itemData.m_shared.m_itemType == type).ToList();
}
