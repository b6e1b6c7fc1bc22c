// Plain stand-in for the game, written from this project's callers: map, chat texts, messages, menus, input, camera, words.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_id;
        public PlatformUserID(string id) => m_id = id;
        public override string ToString() => m_id ?? "";
    }
}

public enum UGCType { CharacterName = 2 }

public static class CensorShittyWords
{
    static readonly string[] s_banned = { "shit", "fuck" };

    public static string FilterUGC(string text, UGCType type, long playerId = 0L)
    {
        if (string.IsNullOrEmpty(text)) return text;
        foreach (string word in s_banned)
            text = Regex.Replace(text, Regex.Escape(word), m => new string('*', m.Length), RegexOptions.IgnoreCase);
        return text;
    }
}

public static class FileHelpers
{
    /// <summary>
    /// Cloud storage is always reported as supported here, whatever the platform, whereas the game
    /// answers from the platform it runs on.
    /// </summary>
    static bool s_cloudStorage = true;
    public static bool CloudStorageSupported => s_cloudStorage;
}

public static class Utils
{
    static string s_saveDataPath;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera() => Camera.main;
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    public static string GetSaveDataPath() => s_saveDataPath;
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 p) => camera.WorldToScreenPoint(p);
}

public static class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new()
    {
        ["Use"] = KeyCode.E, ["Crouch"] = KeyCode.LeftControl, ["Jump"] = KeyCode.Space, ["Run"] = KeyCode.LeftShift,
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Inventory"] = KeyCode.Tab, ["Map"] = KeyCode.M, ["Attack"] = KeyCode.Mouse0, ["Block"] = KeyCode.Mouse1,
        ["SecondaryAttack"] = KeyCode.Mouse2, ["Hide"] = KeyCode.R, ["Sit"] = KeyCode.X, ["AutoRun"] = KeyCode.Q,
        ["AltPlace"] = KeyCode.LeftShift, ["AltKeys"] = KeyCode.LeftAlt, ["Chat"] = KeyCode.Return, ["Console"] = KeyCode.F5,
    };
    static readonly HashSet<string> s_reset = new();

    public static Vector2 pointerPosition => Input.mousePosition;

    static bool Bound(string name, out KeyCode key) => s_buttons.TryGetValue(name, out key) && key != KeyCode.None;

    public static bool GetButton(string name)
    {
        if (!Bound(name, out KeyCode key)) return false;
        if (!Input.GetKey(key)) s_reset.Remove(name);
        return Input.GetKey(key) && !s_reset.Contains(name);
    }

    public static bool GetButtonDown(string name) => GetButton(name) && Input.GetKeyDown(s_buttons[name]);
    public static void ResetButtonStatus(string name) { if (Bound(name, out _)) s_reset.Add(name); }
    public static string GetBoundKeyString(string name) => Bound(name, out KeyCode key) ? key.ToString() : name;
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    /// <summary>
    /// Always false in this stub, so callers never take their gamepad paths, whereas the game
    /// reports true while a gamepad is the active input.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
}

public class Localization
{
    static Localization s_instance;
    static readonly Dictionary<string, string> s_english = new()
    {
        ["piece_bed"] = "Bed", ["piece_bed_unclaimed"] = "Unclaimed bed", ["piece_bed_claim"] = "Claim", ["piece_bed_sleep"] = "Sleep",
        ["piece_chair"] = "Chair", ["piece_use"] = "Use", ["piece_portal"] = "Portal", ["piece_portal_connected"] = "(connected)",
        ["piece_portal_unconnected"] = "(not connected)", ["piece_chest"] = "Chest", ["piece_container_open"] = "Open",
        ["piece_barber"] = "Barber station", ["piece_barber_use"] = "Change hairstyle", ["piece_workbench"] = "Workbench",
        ["msg_cantsleep"] = "You can only sleep at night", ["msg_noteleport"] = "Some items cannot pass through portals",
        ["inventory_pickup"] = "Pick up",
    };
    // The creatures and bosses of the stand-in world: its own creatures, and those its biomes and the plug-in's texts name.
    const string Creatures =
        "abomination Abomination|blobtar Blobtar|bonemass Bonemass|charred_melee_Dyrnwyn Dyrnwyn|deathsquito Deathsquito|dragon Dragon|drake Drake|" +
        "dverger Dverger|eikthyr Eikthyr|fader Fader|fallenvalkyrie Fallen valkyrie|fenringcultist_hildir Fenring cultist|frozenking Frozen king|" +
        "frozenking_p3 Frozen king|gdking Elder|gjall Gjall|goblin_hildir Goblin|goblinbrute Goblin brute|goblinbrute_hildir Goblin brute|" +
        "goblinbrute_hildircombined Goblin brothers|goblinking Goblin king|greydwarf Greydwarf|jotun_witch Jotun witch|morgen Morgen|neck Neck|" +
        "seekerbrute Seeker brute|seekerqueen Seeker queen|serpent Serpent|skeletonfire Fire skeleton|stonegolem Stone golem|troll Troll|" +
        "trollfrost Frost troll|wolf Wolf";
    // The biomes of Heightmap.Biome.
    const string Biomes =
        "meadows Meadows|swamp Swamp|mountain Mountain|blackforest Black Forest|plains Plains|ashlands Ashlands|deepnorth Deep North|" +
        "ocean Ocean|mistlands Mistlands";

    static Localization()
    {
        foreach (var (prefix, rows) in new[] { ("enemy_", Creatures), ("biome_", Biomes) })
            foreach (string row in rows.Split('|')) s_english[prefix + row.Substring(0, row.IndexOf(' '))] = row.Substring(row.IndexOf(' ') + 1);
    }

    // A word of the stand-in world, added as its items are built.
    internal static void Word(string key, string text)
    {
        s_english[key] = text;
        s_instance?.AddWord(key, text);
    }
    readonly Dictionary<string, string> m_words = new();
    string m_language = "English";

    public static Localization instance => s_instance ??= Create();

    static Localization Create()
    {
        s_instance = new Localization();
        s_instance.SetupLanguage("English");
        return s_instance;
    }

    public string GetSelectedLanguage() => m_language;

    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        foreach (var kv in s_english) AddWord(kv.Key, kv.Value);
        return true;
    }

    void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m =>
        {
            string word = m.Groups[1].Value;
            if (word.StartsWith("KEY_", StringComparison.Ordinal)) return ZInput.GetBoundKeyString(word.Substring(4));
            return m_words.TryGetValue(word, out string value) ? value : "[" + word + "]";
        });
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon3, None }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_largeRoot, m_smallRoot;
    public float m_largeScale = 2f, m_smallScale = 1f;
    public readonly List<PinData> m_pins = new();
    bool m_pinUpdateRequired;

    void Awake()
    {
        instance = this;
        m_largeRoot = Panel("map_large", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_smallRoot = Panel("map_small", Vector2.one, Vector2.one, new Vector2(-148f, -148f), new Vector2(256f, 256f));
        SetMapMode(MapMode.Small);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    GameObject Panel(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(transform, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return go;
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_pinUpdateRequired = true;
    }

    void Update()
    {
        if (ZInput.GetButtonDown("Map") && !Console.IsVisible() && !(Chat.instance && Chat.instance.HasFocus()))
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdatePins();
    }

    /// <summary>
    /// The save, checked, owner and author arguments are dropped here, whereas the game keeps them
    /// on the pin it returns.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public void ClearPins()
    {
        foreach (PinData pin in m_pins.ToArray()) RemovePin(pin);
    }

    void UpdatePins()
    {
        // Each pin is an image on the open map panel, placed around the local player at the panel's scale.
        GameObject root = m_mode == MapMode.Large ? m_largeRoot : m_mode == MapMode.Small ? m_smallRoot : null;
        Vector3 centre = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        float scale = m_mode == MapMode.Large ? m_largeScale : m_smallScale;
        foreach (PinData pin in m_pins)
        {
            if (!root) { if (pin.m_uiElement) pin.m_uiElement.gameObject.SetActive(false); continue; }
            if (!pin.m_uiElement)
            {
                var go = new GameObject("pin", typeof(RectTransform));
                pin.m_uiElement = go.GetComponent<RectTransform>();
                pin.m_uiElement.sizeDelta = new Vector2(24f, 24f);
                pin.m_iconElement = go.AddComponent<Image>();
            }
            if (pin.m_uiElement.parent != root.transform) pin.m_uiElement.SetParent(root.transform, false);
            if (m_pinUpdateRequired) pin.m_iconElement.sprite = pin.m_icon;
            Vector2 offset = new Vector2(pin.m_pos.x - centre.x, pin.m_pos.z - centre.z) / scale;
            pin.m_uiElement.anchorMin = pin.m_uiElement.anchorMax = new Vector2(0.5f, 0.5f);
            pin.m_uiElement.anchoredPosition = offset;
            Rect area = root.GetComponent<RectTransform>().rect;
            pin.m_uiElement.gameObject.SetActive(Mathf.Abs(offset.x) <= area.width / 2f && Mathf.Abs(offset.y) <= area.height / 2f);
        }
        m_pinUpdateRequired = false;
    }
}

public class Chat : MonoBehaviour
{
    public class NpcText
    {
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance, m_ttl, m_time;
        public string m_topic, m_text;
        public GameObject m_gui;
        public TMP_Text m_textField;
    }

    public static Chat instance;
    public List<NpcText> m_npcTexts = new();
    bool m_focused;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate() => UpdateNpcTexts(Time.deltaTime);

    /// <summary>
    /// Nothing in this stub ever sets the focus flag, so this is always false, whereas the game
    /// returns true while the chat input field is open.
    /// </summary>
    public bool HasFocus() => m_focused;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large = false)
    {
        NpcText npc = m_npcTexts.Find(t => t.m_go == talker);
        if (npc == null)
        {
            npc = new NpcText { m_go = talker, m_gui = new GameObject("npc text", typeof(RectTransform)) };
            npc.m_gui.transform.SetParent(transform, false);
            npc.m_textField = npc.m_gui.AddComponent<TextMeshProUGUI>();
            m_npcTexts.Add(npc);
        }
        npc.m_offset = offset;
        npc.m_cullDistance = cullDistance;
        npc.m_ttl = ttl;
        npc.m_time = 0f;
        npc.m_topic = Localization.instance.Localize(topic);
        npc.m_text = Localization.instance.Localize(text);
        npc.m_textField.fontSize = large ? 28f : 20f;
        npc.m_textField.text = npc.m_topic.Length > 0 ? npc.m_topic + "\n" + npc.m_text : npc.m_text;
        UpdateNpcTexts(0f);
    }

    public void ClearNpcText(GameObject talker)
    {
        foreach (NpcText npc in m_npcTexts.FindAll(t => t.m_go == talker)) Remove(npc);
    }

    void Remove(NpcText npc)
    {
        if (npc.m_gui) Destroy(npc.m_gui);
        m_npcTexts.Remove(npc);
    }

    void UpdateNpcTexts(float dt)
    {
        Camera camera = Utils.GetMainCamera();
        foreach (NpcText npc in m_npcTexts.ToArray())
        {
            npc.m_time += dt;
            if (!npc.m_go || npc.m_time > npc.m_ttl) { Remove(npc); continue; }
            Vector3 at = npc.m_go.transform.position + npc.m_offset;
            bool shown = camera && Vector3.Distance(camera.transform.position, at) <= npc.m_cullDistance;
            Vector3 screen = shown ? camera.WorldToScreenPoint(at) : Vector3.zero;
            shown &= screen.z > 0f;
            npc.m_gui.SetActive(shown);
            if (shown) npc.m_gui.transform.position = new Vector3(screen.x, screen.y, 0f);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<(MessageType type, string text)> m_messages = new();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The message is only localized and recorded in the list, and the icon is ignored, whereas the
    /// game shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_messages.Add((type, text));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // This stand-in has no radial menu, so it is never open.
    public static bool InRadial() => false;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide();
        else if (!InventoryGui.IsVisible()) Show();
    }

    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    bool m_visible;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (ZInput.GetButtonDown("Console")) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_height = 2f;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player)
        {
            Vector3 forward = player.transform.forward;
            Vector3 eye = player.transform.position + Vector3.up * m_height - forward * m_distance;
            transform.SetPositionAndRotation(eye, Quaternion.LookRotation(player.transform.position + Vector3.up * 1.5f - eye));
        }
        UpdateMouseCapture();
    }

    void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
