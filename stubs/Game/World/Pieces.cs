// Plain stand-in for the game, written from this project's callers: building pieces and world furniture.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IMonoUpdater { }

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>
    /// The variant argument is ignored in this stub, so every enabled effect is made; the game
    /// skips an effect whose own variant is set and differs from a given one.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            go.transform.localScale = Vector3.one * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class Piece : MonoBehaviour
{
    static readonly List<Piece> s_allPieces = new();
    public string m_name = "";
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public void SetCreator(long uid) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class CraftingStation : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;
    public int m_level = 1;

    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (m_level - 1);
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
    }

    long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    bool IsMine() => Player.m_localPlayer && GetOwner() == Player.m_localPlayer.GetPlayerID();
    public Vector3 GetSpawnPoint() => m_spawnPoint ? m_spawnPoint.position : transform.position;
    public string GetHoverName() => "$piece_bed";

    public string GetHoverText()
    {
        string owner = GetOwnerName();
        string text = owner.Length == 0 ? "$piece_bed_unclaimed" : owner;
        string action = owner.Length == 0 ? "$piece_bed_claim" : IsMine() ? "$piece_bed_sleep" : "";
        if (action.Length > 0) text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + action;
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || human is not Player player) return false;
        if (GetOwner() == 0L)
        {
            m_nview.InvokeRPC("SetOwner", player.GetPlayerID(), player.GetPlayerName());
            return true;
        }
        if (!IsMine()) return false;
        if (!EnvMan.instance || !EnvMan.instance.CanSleep())
        {
            human.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    void RPC_SetOwner(long sender, long uid, string name)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public float m_useDistance = 2f;
    public bool m_inShip;

    public string GetHoverName() => "$piece_chair";
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool IsInUse()
    {
        foreach (Player p in Player.GetAllPlayers())
            if (p && p.IsAttached() && p.GetAttachPoint() == m_attachPoint) return true;
        return false;
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || human is not Player player || IsInUse() || Vector3.Distance(human.transform.position, m_attachPoint.position) > m_useDistance) return false;
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, new Vector3(0f, 0.5f, 0f));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// This ship only tracks which players stand over its deck; unlike the game's ship, it neither
/// floats nor sails.
/// </summary>
public class Ship : MonoBehaviour
{
    public BoxCollider m_floatCollider;
    readonly List<Player> m_players = new();
    static readonly List<Ship> s_ships = new();

    void Awake() => s_ships.Add(this);
    void OnDestroy() => s_ships.Remove(this);

    void FixedUpdate()
    {
        // Players standing over the deck count as aboard.
        m_players.Clear();
        foreach (Player p in Player.GetAllPlayers())
            if (p && Over(p.transform.position)) m_players.Add(p);
    }

    bool Over(Vector3 at)
    {
        Bounds deck = m_floatCollider ? m_floatCollider.bounds : new Bounds(transform.position, new Vector3(4f, 2f, 10f));
        Vector3 min = deck.min, max = deck.max + Vector3.up * 4f;
        return at.x >= min.x && at.x <= max.x && at.y >= min.y - 0.5f && at.y <= max.y && at.z >= min.z && at.z <= max.z;
    }

    // The ship whose deck is under a point, and the height of its hull's top there (else the given ground).
    internal static Ship Under(Vector3 at) => s_ships.Find(s => s && s.Over(at));

    internal static float Deck(Vector3 at, float ground)
    {
        Ship ship = Under(at);
        if (!ship) return ground;
        foreach (Collider c in ship.GetComponentsInChildren<Collider>())
            if (c.enabled && !c.isTrigger && c != ship.m_floatCollider && c.Raycast(new Ray(at + Vector3.up * 2f, Vector3.down), out RaycastHit hit, 4f))
                ground = Mathf.Max(ground, hit.point.y);
        return ground;
    }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
}

public class ShipControlls : MonoBehaviour
{
    /// <summary>
    /// This stub holds only the helm's attach point; the game's ship controls are interactable and
    /// let a player take the helm and steer.
    /// </summary>
    public Transform m_attachPoint;
}

public class Teleport : MonoBehaviour
{
    /// <summary>
    /// This stub holds only the linked target; the game's teleport moves a player who enters its
    /// trigger to the target point.
    /// </summary>
    public Teleport m_targetPoint;
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void Update()
    {
        // An unlinked portal connects to another portal with the same tag.
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || HaveTarget()) return;
        ZDO self = m_nview.GetZDO();
        string tag = self.GetString(ZDOVars.s_tag);
        foreach (ZDO other in ZDOMan.instance.AllZDOs)
        {
            if (other == self || other.GetPrefab() != self.GetPrefab() || other.GetString(ZDOVars.s_tag) != tag || !other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            self.UpdateConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.UpdateConnection(ZDOExtraData.ConnectionType.Portal, self.m_uid);
            break;
        }
    }

    public void SetText(string tag) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, tag); }
    bool HaveTarget() => ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;
    public string GetHoverName() => "$piece_portal";
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + (HaveTarget() ? " $piece_portal_connected" : " $piece_portal_unconnected"));
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    void OnTriggerEnter(Collider collider)
    {
        if (collider.GetComponentInParent<Player>() is Player player && player == Player.m_localPlayer) Teleport(player);
    }

    public void Teleport(Player player)
    {
        if (!m_nview || !m_nview.IsValid() || !HaveTarget()) return;
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rotation = target.GetRotation();
        Vector3 position = target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(position, rotation, true);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Only a public setting exists here, so CheckAccess below always returns true; the game also
    /// has private and group settings that restrict who may open a chest.
    /// </summary>
    public enum PrivacySetting { Public }

    public string m_name = "$piece_chest";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    ZNetView m_nview;
    Inventory m_inventory;
    bool m_loading;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }

    void Update()
    {
        if (m_autoDestroyEmpty && m_nview && m_nview.IsOwner() && !IsInUse() && m_inventory.NrOfItems() == 0) ZNetScene.instance.Destroy(gameObject);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview && m_nview.IsOwner();
    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public) return true;
        Piece piece = GetComponent<Piece>();
        return piece && piece.GetCreator() == playerID;
    }

    void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    bool Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        return true;
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character != Player.m_localPlayer || !CheckAccess(Player.m_localPlayer.GetPlayerID())) return false;
        if (!IsOwner()) m_nview.ClaimOwnership();
        Load();
        InventoryGui.instance.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public StatusEffect m_lootStatusEffect;
    ZNetView m_nview;
    Container m_container;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    void Update() => UpdateDespawn(Time.deltaTime);

    void UpdateDespawn(float dt)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_container || m_container.IsInUse()) return;
        if (m_container.GetInventory().NrOfItems() <= 0) ZNetScene.instance.Destroy(gameObject);
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    public string GetHoverName() => GetOwnerName();
    public string GetHoverText() => Localization.instance.Localize(GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_container) return false;
        if (character is Player player && m_lootStatusEffect && m_nview.GetZDO().GetLong(ZDOVars.s_owner) == player.GetPlayerID())
            player.GetSEMan().AddStatusEffect(m_lootStatusEffect.Clone(), true);
        return m_container.Interact(character, false, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// This ward has no public access check, so it restricts no one; the game's ward stops players
    /// who are not permitted from building and interacting inside its radius.
    /// </summary>
    static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    void OnDestroy() => m_allAreas.Remove(this);

    bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    bool IsPermitted(long playerID)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        foreach (string id in m_nview.GetZDO().GetString(ZDOVars.s_permitted).Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (id == playerID.ToString()) return true;
        return false;
    }
}

public class Fireplace : MonoBehaviour
{
    /// <summary>
    /// No way to add fuel exists in this stub, so a fire only burns down from its starting fuel;
    /// the game's fireplace also takes fuel items from the player.
    /// </summary>
    public float m_startFuel = 3f, m_secPerFuel = 3000f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && !m_nview.GetZDO().GetBool("fuel_set"))
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
            m_nview.GetZDO().Set("fuel_set", true);
        }
    }

    void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    public bool IsBurning() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;
}

public class Barber : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_attachPoint;
    public float m_useDistance = 2f;

    public string GetHoverName() => "$piece_barber";

    public string GetHoverText()
    {
        Player p = Player.m_localPlayer;
        if (!p || Vector3.Distance(p.transform.position, transform.position) > m_useDistance * 2f) return "";
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_barber_use");
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        // A customer sits at the station; leaving it ends the visit.
        if (hold || human is not Player player || !m_attachPoint) return false;
        player.AttachStart(m_attachPoint, null, false, false, false, "attach_chair", new Vector3(0f, 0.5f, 0.5f));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// This door has no behaviour; the game's door opens and closes on interaction.
/// </summary>
public class Door : MonoBehaviour { }

/// <summary>
/// This cart has no behaviour; the game's cart can be attached to a player and pulled.
/// </summary>
public class Vagon : MonoBehaviour { }
