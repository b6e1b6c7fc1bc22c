// Plain stand-in for the game, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : Object
{
    public string m_category = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    private int m_nameHash;

    public int NameHash() => m_nameHash != 0 ? m_nameHash : m_nameHash = name.GetStableHashCode();
    public StatusEffect Clone() => Instantiate(this);
    public void SetDuration(float t) => m_time = t;
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ApplyDamageModifiers(ref HitData.DamageModifiers mods) { }
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval, m_healthPerTickMinHealthPercentage, m_healthPerTick;
    public float m_healthOverTime, m_healthOverTimeDuration, m_healthOverTimeInterval = 5f;
    public float m_staminaOverTime, m_staminaOverTimeDuration;
    public bool m_staminaOverTimeIsFraction;
    public float m_healthUpFront, m_staminaUpFront, m_eitrUpFront, m_adrenalineUpFront;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f;
    public float m_addMaxCarryWeight, m_staminaUsageModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    private float m_tickTimer, m_healthOverTimeTimer, m_healthOverTimeTicks, m_healthOverTimeTickHP;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthOverTime > 0f && m_healthOverTimeInterval > 0f)
        {
            if (m_healthOverTimeDuration <= 0f) m_healthOverTimeDuration = m_ttl;
            m_healthOverTimeTicks = m_healthOverTimeDuration / m_healthOverTimeInterval;
            m_healthOverTimeTickHP = m_healthOverTime / Mathf.Max(1f, m_healthOverTimeTicks);
        }
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront, true);
        if (m_staminaUpFront > 0f) character.AddStamina(m_staminaUpFront);
        if (m_eitrUpFront > 0f) character.AddEitr(m_eitrUpFront);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval > 0f)
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_tickInterval)
            {
                m_tickTimer = 0f;
                if (m_character.GetHealthPercentage() >= m_healthPerTickMinHealthPercentage)
                {
                    if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick, true);
                    else if (m_healthPerTick < 0f) m_character.SetHealth(m_character.GetHealth() + m_healthPerTick);
                }
            }
        }
        if (m_healthOverTimeTicks > 0f)
        {
            m_healthOverTimeTimer += dt;
            if (m_healthOverTimeTimer > m_healthOverTimeInterval)
            {
                m_healthOverTimeTimer = 0f;
                m_healthOverTimeTicks -= 1f;
                m_character.Heal(m_healthOverTimeTickHP, true);
            }
        }
        if (m_staminaOverTime != 0f && m_time <= m_staminaOverTimeDuration && m_staminaOverTimeDuration > 0f)
        {
            float amount = m_staminaOverTime * (m_staminaOverTimeIsFraction ? m_character.GetMaxStamina() : 1f);
            m_character.AddStamina(amount / m_staminaOverTimeDuration * dt);
        }
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        if (m_healthRegenMultiplier > 1f) regenMultiplier += m_healthRegenMultiplier - 1f; else regenMultiplier *= m_healthRegenMultiplier;
    }
    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        if (m_staminaRegenMultiplier > 1f) staminaRegen += m_staminaRegenMultiplier - 1f; else staminaRegen *= m_staminaRegenMultiplier;
    }
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifyStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_staminaUsageModifier;
    public override void ApplyDamageModifiers(ref HitData.DamageModifiers mods) => mods.Apply(m_mods);
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    /// <summary>
    /// These five effects and their numbers, such as Burning's 2 health lost each 1-second tick for
    /// 5 seconds, are fixed in code only in this stub. In the game, status effects are assets that
    /// ObjectDB holds.
    /// </summary>
    internal static List<StatusEffect> BuiltInEffects()
    {
        List<StatusEffect> list = new List<StatusEffect>();
        SE_Stats burning = new SE_Stats { name = "Burning", m_category = "burning", m_ttl = 5f, m_tickInterval = 1f, m_healthPerTick = -2f };
        SE_Stats poison = new SE_Stats { name = "Poison", m_category = "poison", m_ttl = 10f, m_tickInterval = 1f, m_healthPerTick = -1f };
        SE_Stats encumbered = new SE_Stats { name = "Encumbered", m_category = "encumbered" };
        SE_Stats wet = new SE_Stats { name = "Wet", m_ttl = 60f, m_staminaRegenMultiplier = 0.85f };
        SE_Stats rested = new SE_Stats { name = "Rested", m_ttl = 480f, m_staminaRegenMultiplier = 2f };
        list.AddRange(new StatusEffect[] { burning, poison, encumbered, wet, rested });
        return list;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s && s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffectCategory(string cat) => cat.Length > 0 && m_statusEffects.Exists(s => s && s.m_category == cat);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, false, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect || !m_character) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect se = statusEffect.Clone();
        se.name = statusEffect.name;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && m_statusEffects.Remove(se);

    public void Update(ZDO zdo, float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            if (!se) { m_statusEffects.RemoveAt(i); continue; }
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.RemoveAt(i);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) => ModifyUsage(baseStaminaUse, ref staminaUse, minZero);
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) => ModifyUsage(baseStaminaUse, ref staminaUse, minZero);
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) => ModifyUsage(baseStaminaUse, ref staminaUse, minZero);
    private void ModifyUsage(float baseStaminaUse, ref float staminaUse, bool minZero)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
    public void ApplyDamageModifiers(ref HitData.DamageModifiers mods) { foreach (StatusEffect se in m_statusEffects) se.ApplyDamageModifiers(ref mods); }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, Crossbows, Swim = 103 }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_accumulator = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (skill == SkillType.None) return;
        float level = GetSkillLevel(skill);
        if (level >= 100f) return;
        float acc = (m_accumulator.TryGetValue(skill, out float a) ? a : 0f) + factor;
        float needed = Mathf.Pow(level + 1f, 1.5f) * 0.5f + 0.5f;
        if (acc >= needed) { acc = 0f; m_levels[skill] = level + 1f; }
        m_accumulator[skill] = acc;
    }

    /// <summary>
    /// Only the level of each skill is written here, with no format version and no accumulated
    /// progress. The game's Skills also writes a version number and each skill's accumulator, so a
    /// package saved by one cannot be loaded by the other.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_levels.Count);
        foreach (KeyValuePair<SkillType, float> pair in m_levels) { pkg.Write((int)pair.Key); pkg.Write(pair.Value); }
    }

    public void Load(ZPackage pkg)
    {
        m_levels.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_levels[(SkillType)pkg.ReadInt()] = pkg.ReadSingle();
    }
}
