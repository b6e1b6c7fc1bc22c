// Plain stand-in for the game, written from this project's callers.
using UnityEngine;

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Lightning }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float f)
        {
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
            m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost,
            DamageType.Lightning => m_lightning, DamageType.Poison => m_poison, _ => m_spirit,
        };

        /// <summary>
        /// Every pair except Ignore simply overwrites the stored modifier, so the last pair for a
        /// type wins; the game's version instead keeps whichever modifier ranks as the stronger one
        /// and only replaces it when the new one outranks it.
        /// </summary>
        public void Apply(System.Collections.Generic.List<DamageModPair> mods)
        {
            foreach (DamageModPair p in mods)
            {
                if (p.m_modifier == DamageModifier.Ignore) continue;
                switch (p.m_type)
                {
                    case DamageType.Blunt: m_blunt = p.m_modifier; break;
                    case DamageType.Slash: m_slash = p.m_modifier; break;
                    case DamageType.Pierce: m_pierce = p.m_modifier; break;
                    case DamageType.Chop: m_chop = p.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = p.m_modifier; break;
                    case DamageType.Fire: m_fire = p.m_modifier; break;
                    case DamageType.Frost: m_frost = p.m_modifier; break;
                    case DamageType.Lightning: m_lightning = p.m_modifier; break;
                    case DamageType.Poison: m_poison = p.m_modifier; break;
                    case DamageType.Spirit: m_spirit = p.m_modifier; break;
                }
            }
        }
    }

    [System.Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true, m_blockable = true, m_ranged;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public short m_weakSpot = -1;
    public Collider m_hitCollider;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void ApplyArmor(float armor)
    {
        if (armor <= 0f) return;
        float before = m_damage.GetTotalPhysicalDamage() + m_damage.GetTotalElementalDamage();
        if (before <= 0f) return;
        float after = before < armor / 2f ? before * before / armor : before - armor / 2f;
        m_damage.Modify(after / before);
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float total = 0f;
        void One(ref float v, DamageType t, ref DamageModifier sig, ref float max)
        {
            if (v <= 0f) return;
            DamageModifier m = modifiers.GetModifier(t);
            if (v > max) { max = v; sig = m; }
            v *= Factor(m);
        }
        One(ref m_damage.m_blunt, DamageType.Blunt, ref significantModifier, ref total);
        One(ref m_damage.m_slash, DamageType.Slash, ref significantModifier, ref total);
        One(ref m_damage.m_pierce, DamageType.Pierce, ref significantModifier, ref total);
        One(ref m_damage.m_chop, DamageType.Chop, ref significantModifier, ref total);
        One(ref m_damage.m_pickaxe, DamageType.Pickaxe, ref significantModifier, ref total);
        One(ref m_damage.m_fire, DamageType.Fire, ref significantModifier, ref total);
        One(ref m_damage.m_frost, DamageType.Frost, ref significantModifier, ref total);
        One(ref m_damage.m_lightning, DamageType.Lightning, ref significantModifier, ref total);
        One(ref m_damage.m_poison, DamageType.Poison, ref significantModifier, ref total);
        One(ref m_damage.m_spirit, DamageType.Spirit, ref significantModifier, ref total);
    }

    public static float Factor(DamageModifier m) => m switch
    {
        DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
        DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
        DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f,
    };
}
