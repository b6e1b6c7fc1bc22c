// Plain stand-in for the game, written from this project's callers.
using System;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel { }

    private static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    private static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    private static readonly int s_hairColor = "HairColor".GetStableHashCode();
    private static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    private static readonly int s_hairItem = "HairItem".GetStableHashCode();

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand, m_rightHand;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer, m_randomModelIndex;
    public Player m_playerComponent;

    public int m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_beardItem, m_hairItem;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public int m_currentChestItemHash;
    public Material m_chestMaterial;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_randomModelIndex && m_models.Length > 0 && m_nview && m_nview.IsValid() && m_nview.IsOwner())
            SetModel(UnityEngine.Random.Range(0, m_models.Length));
    }

    private void LateUpdate() => CustomUpdate(Time.deltaTime, Time.time);

    public void CustomUpdate(float deltaTime, float time) => UpdateEquipmentVisuals();

    private ZDO Zdo => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
    private void Write(int key, int value) { if (Zdo != null && m_nview.IsOwner()) Zdo.Set(key, value, false); }

    public void SetModel(int index) { Write(s_modelIndex, index); }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; if (Zdo != null && m_nview.IsOwner()) Zdo.Set(s_skinColor, color); }
    public void SetHairColor(Vector3 color) { m_hairColor = color; if (Zdo != null && m_nview.IsOwner()) Zdo.Set(s_hairColor, color); }
    public void SetBeardItem(int hash) { m_beardItem = hash; Write(s_beardItem, hash); }
    public void SetHairItem(int hash) { m_hairItem = hash; Write(s_hairItem, hash); }
    public void SetLeftItem(int hash, int variant, int quality) { m_leftItem = hash; Write(ZDOVars.s_leftItem, hash); Write(ZDOVars.s_leftItemVariant, variant); Write(ZDOVars.s_leftItemQuality, quality); }
    public void SetRightItem(int hash, int quality) { m_rightItem = hash; Write(ZDOVars.s_rightItem, hash); Write(ZDOVars.s_rightItemQuality, quality); }
    public void SetLeftBackItem(int hash, int variant, int quality) { Write(ZDOVars.s_leftBackItem, hash); Write(ZDOVars.s_leftBackItemVariant, variant); Write(ZDOVars.s_leftBackItemQuality, quality); }
    public void SetRightBackItem(int hash, int quality) { Write(ZDOVars.s_rightBackItem, hash); Write(ZDOVars.s_rightBackItemQuality, quality); }
    public void SetLegEquipped(int hash) { m_legItem = hash; Write(ZDOVars.s_legItem, hash); }
    public void SetHelmetEquipped(int hash) { m_helmetItem = hash; Write(ZDOVars.s_helmetItem, hash); }
    public void SetShoulderEquipped(int hash, int variant) { m_shoulderItem = hash; Write(ZDOVars.s_shoulderItem, hash); Write(ZDOVars.s_shoulderItemVariant, variant); }
    public void SetUtilityEquipped(int hash) { m_utilityItem = hash; Write(ZDOVars.s_utilityItem, hash); }

    /// <summary>
    /// Here the visuals are only the equipment fields and the chest material, copied from the ZDO.
    /// Unlike the game's VisEquipment, no item or body models are attached or swapped.
    /// </summary>
    public void UpdateEquipmentVisuals()
    {
        ZDO zdo = Zdo;
        if (zdo != null)
        {
            m_leftItem = zdo.GetInt(ZDOVars.s_leftItem, 0);
            m_rightItem = zdo.GetInt(ZDOVars.s_rightItem, 0);
            m_chestItem = zdo.GetInt(ZDOVars.s_chestItem, 0);
            m_legItem = zdo.GetInt(ZDOVars.s_legItem, 0);
            m_helmetItem = zdo.GetInt(ZDOVars.s_helmetItem, 0);
            m_shoulderItem = zdo.GetInt(ZDOVars.s_shoulderItem, 0);
            m_utilityItem = zdo.GetInt(ZDOVars.s_utilityItem, 0);
            m_beardItem = zdo.GetInt(s_beardItem, 0);
            m_hairItem = zdo.GetInt(s_hairItem, 0);
            m_skinColor = zdo.GetVec3(s_skinColor, m_skinColor);
            m_hairColor = zdo.GetVec3(s_hairColor, m_hairColor);
        }
        SetChestEquipped(m_chestItem);
    }

    public bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash) return false;
        m_currentChestItemHash = hash;
        m_chestMaterial = null;
        GameObject prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return true;
        if (drop.m_itemData.m_shared.m_armorMaterial)
            m_chestMaterial = drop.m_itemData.m_shared.m_armorMaterial;
        return true;
    }
}
