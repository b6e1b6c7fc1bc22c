// Plain stand-in for the game, written from this project's callers.
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    public static bool m_localPlayerExists;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f, m_autoPickupRange = 2f, m_maxInteractDistance = 5f;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_eitrRegen = 2f;
    public float m_dodgeStaminaUsage = 10f, m_encumberedStaminaDrain = 10f, m_swimStaminaDrainMinSkill = 5f, m_swimStaminaDrainMaxSkill = 2f;
    public GameObject m_tombstone;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [System.NonSerialized] public List<Food> m_foods = new List<Food>();
    [System.NonSerialized] private HashSet<string> m_knownMaterial = new HashSet<string>(), m_knownRecipes = new HashSet<string>();
    private Skills m_skills;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private float m_stamina = 50f, m_eitr, m_staminaRegenTimer, m_eitrRegenTimer, m_deadTimer, m_bedTimer;
    private bool m_sleeping, m_attached, m_attachedToBed, m_teleporting, m_distantTeleport;
    private Transform m_attachPoint;
    private Vector3 m_teleportTargetPos, m_respawnPoint;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private float m_teleportTimer;
    private string m_emote = "";
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_foods = new List<Food>();
        m_skills = GetComponent<Skills>();
        m_respawnPoint = transform.position;
        m_inventory.m_onChanged += OnInventoryChanged;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<bool>("SetSleeping", (sender, sleep) => SetSleeping(sleep));
            m_playerID = m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
            if (!m_localPlayer && m_nview.IsOwner()) SetLocalPlayer();
        }
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) { m_localPlayer = null; m_localPlayerExists = false; }
        base.OnDestroy();
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        m_localPlayerExists = true;
        if (!EnemyHud.instance)
        {
            // The overhead HUDs live on the game's HUD canvas.
            var hud = new GameObject("EnemyHud", typeof(RectTransform));
            if (Hud.instance) hud.transform.SetParent(Hud.instance.transform, false);
            else hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            hud.AddComponent<EnemyHud>();
        }
        if (!AudioMan.instance) new GameObject("AudioMan").AddComponent<AudioMan>();
        if (m_playerID == 0L)
        {
            m_playerID = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 16) ^ UnityEngine.Random.Range(1, 65535);
            if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
        }
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "Player") : "Player";
    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.GetPlayerID() == playerID);
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }
    public static bool IsPlayerInRange(Vector3 point, float range) => GetClosestPlayer(point, range);

    private void Update()
    {
        if (m_localPlayer != this || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (IsDead())
        {
            m_deadTimer += dt;
            if (m_deadTimer > 3f) Respawn();
            return;
        }
        UpdateTeleport(dt);
        UpdateHover();
        if (m_attachedToBed && !m_sleeping && (m_bedTimer += dt) > 1f && EnvMan.instance && EnvMan.instance.CanSleep()) SetSleeping(true);
        if (TakeInput())
        {
            if (ZInput.GetButtonDown("Use") && m_hovering) Interact(m_hovering, false, ZInput.GetKey(KeyCode.LeftShift, true));
            if (m_attached && (ZInput.GetButtonDown("Jump") || ZInput.GetKey(KeyCode.W, true))) AttachStop();
            m_blocking = ZInput.GetMouseButton(1);
            if (m_blocking && m_blockTimer > 1f) m_blockTimer = 0f;
            if (ZInput.GetMouseButton(0) && !InAttack()) StartAttack(null, false);
            if (ZInput.GetKeyDown(KeyCode.LeftControl, true)) m_crouch = !m_crouch;
        }
    }

    private bool TakeInput() =>
        !(Chat.instance && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !m_teleporting;

    public void UpdateHover()
    {
        if (InPlaceMode() || m_attached && !m_attachedToBed) { m_hovering = null; m_hoveringCreature = null; return; }
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    /// <summary>
    /// Always false in this stub. In the game it is true while the player is placing a build piece,
    /// and UpdateHover then clears the hover targets, so that path never runs here.
    /// </summary>
    private bool InPlaceMode() => false;

    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Vector3 eye = GetEyePoint(), look = GetLookDir();
        float best = float.MaxValue, bestCreature = float.MaxValue;
        foreach (MonoBehaviour mb in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!mb || mb == this || !(mb is Hoverable) || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
            Vector3 to = (mb is Character c ? c.GetCenterPoint() : mb.transform.position) - eye;
            float d = to.magnitude;
            float angle = d < 0.5f ? 0f : Vector3.Angle(look, to);
            if (angle > 45f) continue;
            float score = d * (1f + angle / 30f);
            if (mb is Character creature)
            {
                if (d <= 10f && score < bestCreature) { bestCreature = score; hoverCreature = creature; }
                if (d > m_maxInteractDistance) continue;
            }
            else if (d > m_maxInteractDistance) continue;
            if (score < best) { best = score; hover = mb.gameObject; }
        }
        // Nothing to use in sight: the first collider the look ray meets within reach is hovered.
        if (!hover)
            foreach (RaycastHit hit in Physics.RaycastAll(eye, look, m_maxInteractDistance).OrderBy(h => h.distance))
                if (!hit.collider.transform.IsChildOf(transform)) { hover = hit.collider.attachedRigidbody ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject; break; }
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    /// <summary>
    /// Always null in this stub. In the game it returns the controller of whatever the player is
    /// attached to and steering, if any.
    /// </summary>
    public MonoBehaviour GetDoodadController() => null;
    /// <summary>
    /// Always null in this stub. In the game it returns the ship whose controls the player holds.
    /// </summary>
    public Ship GetControlledShip() => null;

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || InAttack() || IsDead()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public override float GetMaxStamina()
    {
        float max = m_baseStamina;
        foreach (Food f in m_foods) max += f.m_stamina;
        return max;
    }
    public override float GetMaxEitr()
    {
        float max = 0f;
        foreach (Food f in m_foods) max += f.m_eitr;
        return max;
    }
    public override float GetStaminaPercentage() => m_stamina / Mathf.Max(1f, GetMaxStamina());
    public override float GetEitrPercentage() => GetMaxEitr() > 0f ? m_eitr / GetMaxEitr() : 0f;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public override void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    public override void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());
    public override void UseStamina(float v) { if (v > 0f) { m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = 0f; } }
    public override void UseEitr(float v) { if (v > 0f) { m_eitr = Mathf.Max(0f, m_eitr - v); m_eitrRegenTimer = 0f; } }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    public override bool CanMove() => base.CanMove() && !m_attached && !m_teleporting;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills) m_skills.RaiseSkill(skill, value); }
    public override bool IsTeleporting() => m_teleporting;
    internal Vector3 TeleportTarget => m_teleportTargetPos;
    public override bool IsAttached() => m_attached;

    public override void CustomFixedUpdate(float dt)
    {
        if (!IsDead() && GetHealth() > 0f)
        {
            UpdateFood(dt);
            UpdateStats(dt);
            // Moving ends an emote such as a dance.
            if (m_emote != "" && m_moveDir.sqrMagnitude > 0.01f) { m_emote = ""; if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_emote, ""); }
            bool encumbered = IsEncumbered();
            if (encumbered != m_seman.HaveStatusEffect(SEMan.s_statusEffectEncumbered))
            {
                if (encumbered) m_seman.AddStatusEffect(SEMan.s_statusEffectEncumbered); else m_seman.RemoveStatusEffect(SEMan.s_statusEffectEncumbered);
            }
        }
        base.CustomFixedUpdate(dt);
    }

    private void UpdateStats(float dt)
    {
        m_staminaRegenTimer += dt; m_eitrRegenTimer += dt;
        if (IsEncumbered() && m_moveDir.sqrMagnitude > 0.01f) UseStamina(m_encumberedStaminaDrain * dt);
        if (IsSwimming() && m_moveDir.sqrMagnitude > 0.01f) UseStamina(Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, GetSkillFactor(Skills.SkillType.Swim)) * dt);
        if (IsRunning()) UseStamina(4f * dt);
        if (m_staminaRegenTimer > m_staminaRegenDelay && !IsRunning())
        {
            float rate = 1f;
            m_seman.ModifyStaminaRegen(ref rate);
            AddStamina(m_staminaRegen * rate * dt);
        }
        if (m_eitrRegenTimer > 2f) AddEitr(m_eitrRegen * dt);
        float hpRegen = 0f;
        foreach (Food f in m_foods) hpRegen += f.m_item.m_shared.m_foodRegen;
        if (hpRegen > 0f)
        {
            float mult = 1f;
            m_seman.ModifyHealthRegen(ref mult);
            SetHealth(GetHealth() + hpRegen * mult * dt / 10f);
        }
    }

    private void UpdateFood(float dt)
    {
        float maxHealth = m_baseHP;
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food f = m_foods[i];
            f.m_time -= dt;
            if (f.m_time <= 0f) { m_foods.RemoveAt(i); continue; }
            maxHealth += f.m_health;
        }
        if (Mathf.Abs(maxHealth - GetMaxHealth()) > 0.01f) SetMaxHealth(maxHealth);
        if (m_stamina > GetMaxStamina()) m_stamina = GetMaxStamina();
        if (m_eitr > GetMaxEitr()) m_eitr = GetMaxEitr();
    }

    public List<Food> GetFoods() => m_foods;

    /// <summary>
    /// showMessages is ignored, so a refusal is silent. In the game, setting it shows the player a
    /// message saying why the food cannot be eaten.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name && f.m_time > item.m_shared.m_foodBurnTime * 0.5f) return false;
        return m_foods.Count < 3 || m_foods.Exists(f => f.m_time < f.m_item.m_shared.m_foodBurnTime * 0.5f);
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null)
        {
            if (m_foods.Count >= 3)
            {
                Food oldest = m_foods[0];
                foreach (Food f in m_foods) if (f.m_time < oldest.m_time) oldest = f;
                m_foods.Remove(oldest);
            }
            food = new Food { m_name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name };
            m_foods.Add(food);
        }
        food.m_item = item.Clone();
        food.m_item.m_stack = 1;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f);
        Heal(item.m_shared.m_food * 0.5f, false);
        AddStamina(item.m_shared.m_foodStamina);
        AddEitr(item.m_shared.m_foodEitr);
        return true;
    }

    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return ConsumeItem(inventory, item);
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item, true); else EquipItem(item, true);
            return true;
        }
        return false;
    }

    private bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (food && !CanEat(item, true)) return false;
        if (effect && m_seman.HaveStatusEffect(effect.NameHash()) && !food) return false;
        if (effect) m_seman.AddStatusEffect(effect, true);
        if (food) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }

    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public bool IsTeleportable(bool allowAll = false) => m_inventory.IsTeleportable(allowAll);

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || IsDead()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        StopMoving();
        return true;
    }

    private void StopMoving() { m_moveDir = Vector3.zero; m_currentVel = Vector3.zero; }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { m_teleportTimer = 0f; return; }
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f && (!ZNetScene.instance || ZNetScene.instance.IsAreaReady(m_teleportTargetPos)))
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_lookDir = m_teleportTargetRot * Vector3.forward;
            if (m_body) m_body.position = m_teleportTargetPos;
            m_teleporting = false;
        }
    }

    /// <summary>
    /// Only the attach point, the bed flag and the player's pose are kept. hideWeapons, onShip,
    /// attachAnimation, detachOffset and cameraPos are ignored, so weapons stay visible and no
    /// attach animation plays, unlike in the game. AttachStop also steps the player one unit along
    /// the point's forward axis instead of using detachOffset as the game does.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachedToBed = isBed;
        m_attachPoint = attachPoint;
        m_bedTimer = 0f;
        StopMoving();
        if (attachPoint) transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_sleeping) SetSleeping(false);
        m_attached = m_attachedToBed = false;
        if (m_attachPoint) transform.position = m_attachPoint.position + m_attachPoint.forward;
        m_attachPoint = null;
    }

    public Transform GetAttachPoint() => m_attachPoint;
    public bool InBed() => m_attached && m_attachedToBed;
    public bool IsSleeping() => m_sleeping;
    /// <summary>
    /// Always false in this stub. In the game it is true while the intro plays after arrival.
    /// </summary>
    public bool InIntro() => false;

    private void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (!sleep) m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
    }

    public void SetPVP(bool enabled) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_pvp, enabled); }

    /// <summary>
    /// oneshot is ignored, so every emote behaves the same way here. Any emote ends when the player
    /// moves, through CustomFixedUpdate. In the game, a oneshot emote plays once, while other
    /// emotes loop.
    /// </summary>
    private bool StartEmote(string emote, bool oneshot = true)
    {
        if (InAttack() || IsAttached() || !IsOnGround() || IsDead()) return false;
        m_emote = emote;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_emote, emote);
        if (m_zanim) m_zanim.SetTrigger("emote_" + emote);
        return true;
    }

    public bool Emote(string emote) => StartEmote(emote, true);

    public new void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
        if (m_sleeping) SetSleeping(false);
        if (m_attached) AttachStop();
    }

    public override void OnDeath()
    {
        if (m_tombstone && m_inventory.NrOfItems() > 0)
        {
            UnequipAllItems();
            GameObject tomb = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
            Container container = tomb.GetComponent<Container>();
            if (container)
            {
                foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) container.GetInventory().AddItem(item.Clone());
                m_inventory.RemoveAll();
            }
            TombStone stone = tomb.GetComponent<TombStone>();
            if (stone) stone.Setup(GetPlayerName(), GetPlayerID());
        }
        m_foods.Clear();
        m_isDead = true;
        m_deadTimer = 0f;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        AttachStop();
    }

    private void Respawn()
    {
        m_isDead = false;
        m_deadTimer = 0f;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, false);
        SetMaxHealth(m_baseHP);
        SetHealth(m_baseHP);
        m_stamina = GetMaxStamina();
        transform.position = m_respawnPoint;
    }

    public override string GetHoverText() => "";
    public override string GetHoverName() => GetPlayerName();
}

public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private bool m_keyMoving;

    private void Awake() => m_character = GetComponent<Player>();

    private void FixedUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer) return;
        if (!TakeInput()) { if (m_keyMoving) m_character.SetMoveDir(Vector3.zero); m_keyMoving = false; return; }
        Vector3 forward = m_character.GetLookDir(); forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        forward.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Vector3 dir = Vector3.zero;
        if (ZInput.GetKey(KeyCode.W, true)) dir += forward;
        if (ZInput.GetKey(KeyCode.S, true)) dir -= forward;
        if (ZInput.GetKey(KeyCode.D, true)) dir += right;
        if (ZInput.GetKey(KeyCode.A, true)) dir -= right;
        if (dir.sqrMagnitude > 0f)
        {
            m_character.SetMoveDir(dir.normalized);
            m_character.SetRun(ZInput.GetKey(KeyCode.LeftShift, true));
            m_keyMoving = true;
        }
        else if (m_keyMoving) { m_character.SetMoveDir(Vector3.zero); m_keyMoving = false; }
    }

    private bool TakeInput() => !InventoryGui.IsVisible() && !(Chat.instance && Chat.instance.HasFocus()) && !Menu.IsVisible() && !Console.IsVisible();
}
