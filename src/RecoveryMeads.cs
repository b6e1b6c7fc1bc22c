/*
 * Decides when a companion needs health or stamina and scores status effects by what they deliver
 * within a 10 s decision window. The two Needs checks apply fixed thresholds. Healing and
 * Endurance add up the up-front amount, the share of any over-time amount that lands inside the
 * window, per-tick healing, and a regen bonus. Better compares two scores against what is missing.
 */
using System;

namespace Ellavex.SagaCompanions
{
    internal static class RecoveryMeads
    {
        internal const float CombatHealth = 0.7f;
        internal const float RestHealth = 0.55f;
        internal const float LowStamina = 0.35f;
        private const float DecisionWindow = 10f;

        /// <summary>
        /// Zero is excluded, so a companion at no health never qualifies; 0.6 qualifies in danger
        /// (≤ 0.7) but not at rest (≤ 0.55).
        /// </summary>
        internal static bool NeedsHealth(float fraction, bool danger) =>
            fraction > 0f && fraction <= (danger ? CombatHealth : RestHealth);

        internal static bool NeedsStamina(float fraction, bool combat) => combat && fraction <= LowStamina;

        internal static bool Stamina(SE_Stats effect) =>
            effect.m_staminaUpFront > 0f || effect.m_staminaOverTime > 0f || effect.m_staminaRegenMultiplier > 1f;

        internal static bool Health(SE_Stats effect) =>
            effect.m_healthUpFront > 0f || effect.m_healthOverTime > 0f || effect.m_healthPerTick > 0f || effect.m_healthRegenMultiplier > 1f;

        // The share of an over-time amount that lands within the decision window.
        private static float OverTime(float amount, float duration, float ttl)
        {
            // Uses the effect's own duration, or its ttl when no duration is set; the negated test
            // also rejects NaN, which yields 0.
            var span = duration > 0f ? duration : ttl;
            if (!(span > 0f))
                return 0f;
            // 50 health over 20 s counts as 25, because only 10 of the 20 s fit in the window;
            // over 5 s it counts fully as 50.
            return Math.Max(0f, amount) * Math.Min(1f, DecisionWindow / span);
        }

        internal static float Healing(SE_Stats effect, float healthFraction, float mealRegen)
        {
            var total = Math.Max(0f, effect.m_healthUpFront);
            // Over-time health counts only when a positive interval is set.
            if (effect.m_healthOverTimeInterval > 0f)
                total += OverTime(effect.m_healthOverTime, effect.m_healthOverTimeDuration, effect.m_ttl);
            // Per-tick healing counts only at or above the effect's minimum health share; a 2 s
            // tick gives 5 ticks in the window.
            if (effect.m_tickInterval > 0f && healthFraction >= effect.m_healthPerTickMinHealthPercentage)
                total += Math.Max(0f, effect.m_healthPerTick) * (DecisionWindow / effect.m_tickInterval);
            // Only the part of the regen multiplier above 1 adds healing, scaled by the meal regen
            // passed in.
            return total + mealRegen * Math.Max(0f, effect.m_healthRegenMultiplier - 1f);
        }

        internal static float Endurance(SE_Stats effect, float maxStamina, float regenPerSecond)
        {
            // When over-time stamina is a fraction, it is first converted to points using the
            // maximum stamina.
            var overTime = effect.m_staminaOverTime * (effect.m_staminaOverTimeIsFraction ? maxStamina : 1f);
            return Math.Max(0f, effect.m_staminaUpFront)
                + OverTime(overTime, effect.m_staminaOverTimeDuration, effect.m_ttl)
                + regenPerSecond * DecisionWindow * Math.Max(0f, effect.m_staminaRegenMultiplier - 1f);
        }

        /// <summary>
        /// With 30 missing, a 40 beats a 20 because 30 &gt; 20; a 35 beats a 50 because both cover
        /// the gap and 35 wastes less. A non-positive candidate never wins.
        /// </summary>
        internal static bool Better(float candidate, float best, float missing) =>
            candidate > 0f && (Math.Min(candidate, missing) > Math.Min(best, missing) || candidate >= missing && candidate < best);
    }
}
