// Plain stand-in for the game, written from this project's callers.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;

// A cell of the inventory grid: a left click picks up or places, a right click uses; a drag picks up where it starts.
public class InventoryElement : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    public TMP_Text m_amount;
    public Vector2i m_pos;
    InventoryGrid Grid => GetComponentInParent<InventoryGrid>();
    public void OnPointerClick(PointerEventData e) => Grid.OnClick(this, e.button == PointerEventData.InputButton.Right);
    public void OnBeginDrag(PointerEventData e) { if (InventoryGui.instance.GetDragItem() == null) Grid.OnClick(this, false); }
    public void OnDrag(PointerEventData e) { }
    public void OnEndDrag(PointerEventData e) { }
    public void OnDrop(PointerEventData e) { if (InventoryGui.instance.GetDragItem() != null) Grid.OnClick(this, false); }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Drop }
    public GameObject m_elementPrefab;
    public Inventory m_inventory;
    public readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public float m_elementSpace = 70f;

    public Inventory GetInventory() => m_inventory;

    internal void OnClick(InventoryElement e, bool right)
    {
        ItemDrop.ItemData item = m_inventory?.GetItemAt(e.m_pos.x, e.m_pos.y);
        if (right) InventoryGui.instance.OnRightClickItem(this, item, e.m_pos);
        else InventoryGui.instance.OnSelectedItem(this, item, e.m_pos, ZInput.GetKey(KeyCode.LeftShift, true) ? Modifier.Split : Modifier.Select);
    }

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        int count = inventory.GetWidth() * inventory.GetHeight();
        ((RectTransform)transform).sizeDelta = new Vector2(inventory.GetWidth(), inventory.GetHeight()) * m_elementSpace;
        while (m_elements.Count < count)
        {
            GameObject go = Instantiate(m_elementPrefab, transform, false);
            go.SetActive(true);
            m_elements.Add(go.GetComponent<InventoryElement>());
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            InventoryElement e = m_elements[i];
            e.gameObject.SetActive(i < count);
            if (i >= count) continue;
            e.m_pos = new Vector2i(i % inventory.GetWidth(), i / inventory.GetWidth());
            ((RectTransform)e.transform).anchoredPosition = new Vector2((e.m_pos.x + 0.5f - inventory.GetWidth() * 0.5f) * m_elementSpace, (inventory.GetHeight() * 0.5f - e.m_pos.y - 0.5f) * m_elementSpace);
            ItemDrop.ItemData item = inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        }
    }
}

public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeSelf;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public TMP_Text m_weight;
    public SplitDialog m_splitDialog;
    private bool m_visible;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    public bool IsSplitDropping { get; private set; }

    private void Awake()
    {
        instance = this;
        if (!GetComponentInParent<Canvas>()) gameObject.AddComponent<Canvas>();
        if (!m_player)
        {
            // The player's pack panel sits in the upper half of the screen.
            m_player = NewRect("Player", transform);
            m_player.sizeDelta = new Vector2(600f, 320f);
            m_player.anchoredPosition = new Vector2(-300f, 250f);
        }
        if (!m_playerGrid)
        {
            m_playerGrid = NewRect("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
            RectTransform element = NewRect("InventoryElement", transform);
            element.gameObject.SetActive(false);
            element.sizeDelta = new Vector2(64f, 64f);
            element.gameObject.AddComponent<UnityEngine.UI.Image>();
            InventoryElement e = element.gameObject.AddComponent<InventoryElement>();
            e.m_amount = NewRect("amount", element).gameObject.AddComponent<TextMeshProUGUI>();
            m_playerGrid.m_elementPrefab = element.gameObject;
        }
        if (!m_weight) m_weight = NewRect("Weight", m_player).gameObject.AddComponent<TextMeshProUGUI>();
        if (!m_splitDialog) { m_splitDialog = NewRect("SplitDialog", transform).gameObject.AddComponent<SplitDialog>(); m_splitDialog.gameObject.SetActive(false); }
        m_player.gameObject.SetActive(false);
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        return rt;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer;

    /// <summary>
    /// The container is only remembered, and activeGroup is ignored: only the player's pack is
    /// shown, whereas the game's inventory screen also shows the contents of the opened container.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        if (!Player.m_localPlayer) return;
        m_visible = true;
        m_currentContainer = container;
        m_player.gameObject.SetActive(true);
        UpdateGui();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
        m_splitDialog.gameObject.SetActive(false);
        m_player.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!Player.m_localPlayer) return;
        if (ZInput.GetKeyDown(KeyCode.Tab, true) && !(Chat.instance && Chat.instance.HasFocus())) { if (m_visible) Hide(); else Show(null); }
        if (m_visible) UpdateGui();
    }

    private void UpdateGui()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_playerGrid.UpdateInventory(player.GetInventory());
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
    }

    public ItemDrop.ItemData GetDragItem() => m_dragItem;

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsTeleporting()) return;
        if (m_dragItem != null)
        {
            Inventory target = grid.GetInventory();
            if (!m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
            if (player.IsItemEquiped(m_dragItem) && m_dragInventory != target) player.UnequipItem(m_dragItem, true);
            bool moved = target.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            if (moved || m_dragItem.m_stack <= 0) SetupDragItem(null, null, 1);
            IsSplitDropping = false;
            UpdateGui();
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) ShowSplitDialog(item, grid.GetInventory());
        else if (mod == InventoryGrid.Modifier.Drop) player.DropItem(grid.GetInventory(), item, item.m_stack);
        else SetupDragItem(item, grid.GetInventory(), item.m_stack);
        UpdateGui();
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer) { Player.m_localPlayer.UseItem(grid.GetInventory(), item, true); UpdateGui(); }
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>
    /// This only turns the dialog on: the item and the source inventory are ignored, so no split
    /// amount is ever chosen or applied, unlike the game's dialog, where the player picks how many
    /// to split off.
    /// </summary>
    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitDialog.gameObject.SetActive(true);
    }
}

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public RectTransform m_healthRoot;
        public TMP_Text m_name;
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 30f, m_hoverShowDuration = 60f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Character hover = player.GetHoverCreature();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == player || c.IsDead()) continue;
            bool near = Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance;
            BaseAI ai = c.GetBaseAI();
            if (near && (c == hover || c.IsBoss() || ai && ai.IsAlerted() || m_huds.ContainsKey(c))) ShowHud(c, false);
        }
        UpdateHuds(player, hover, Time.deltaTime);
    }

    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.TryGetValue(c, out HudData data))
        {
            if (c == Player.m_localPlayer?.GetHoverCreature()) data.m_hoverTimer = 0f;
            return;
        }
        GameObject gui = new GameObject("EnemyHud " + c.m_name, typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        RectTransform health = (RectTransform)new GameObject("Health", typeof(RectTransform)).transform;
        health.SetParent(gui.transform, false);
        health.sizeDelta = new Vector2(100f, 10f);
        // The health bar's fill shrinks with the health left; the bar itself keeps its size.
        RectTransform fill = (RectTransform)new GameObject("Fill", typeof(RectTransform)).transform;
        fill.SetParent(health, false);
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = Vector2.one;
        fill.pivot = new Vector2(0f, 0.5f);
        fill.sizeDelta = Vector2.zero;
        RectTransform label = (RectTransform)new GameObject("Name", typeof(RectTransform)).transform;
        label.SetParent(gui.transform, false);
        label.sizeDelta = new Vector2(200f, 20f);
        label.anchoredPosition = new Vector2(0f, 16f);
        data = new HudData { m_character = c, m_ai = c.GetBaseAI(), m_gui = gui, m_healthRoot = fill, m_name = label.gameObject.AddComponent<TextMeshProUGUI>() };
        data.m_name.text = c.GetHoverName();
        if (c == Player.m_localPlayer?.GetHoverCreature()) data.m_hoverTimer = 0f;
        m_huds[c] = data;
    }

    private void UpdateHuds(Player player, Character hover, float dt)
    {
        List<Character> remove = null;
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            HudData data = pair.Value;
            Character c = pair.Key;
            data.m_hoverTimer += dt;
            bool keep = c && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance &&
                (data.m_hoverTimer < m_hoverShowDuration || c.IsBoss() || data.m_ai && data.m_ai.IsAlerted());
            if (!keep) { (remove ??= new List<Character>()).Add(c); continue; }
            data.m_healthRoot.localScale = new Vector3(c.GetHealthPercentage(), 1f, 1f);
            data.m_name.text = c.GetHoverName();
            Camera cam = Utils.GetMainCamera();
            if (cam) data.m_gui.transform.position = cam.WorldToScreenPoint(c.GetHeadPoint() + Vector3.up * 0.3f);
        }
        if (remove == null) return;
        foreach (Character c in remove)
        {
            if (m_huds[c].m_gui) Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    public float m_sfxVolume = 1f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static float GetSFXVolume() => instance ? instance.m_sfxVolume : 1f;
    public AudioListener GetActiveAudioListener()
    {
        foreach (AudioListener l in FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
            if (l && l.enabled && l.gameObject.activeInHierarchy) return l;
        return null;
    }
}
