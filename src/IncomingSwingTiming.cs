/*
 * Estimates how long an attacker's swing has until it lands, using the earliest hit event in its
 * playing animation clip, and decides when a dodge roll should start. ReadyToRoll uses the
 * ImpactIn estimate when one exists and otherwise compares elapsed windup time with FallbackDelay.
 */
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class IncomingSwingTiming
{
    private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator =
        AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly System.Collections.Generic.List<UnityEngine.AnimatorClipInfo> Clips = [];
    /// <summary>
    /// Earliest hit-event time per clip, found once and then kept; infinity marks a clip with no
    /// hit event.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<UnityEngine.AnimationClip, float> FirstImpact = [];

    internal static bool ImpactIn(Character attacker, out float seconds)
    {
        Animator animator = CharacterAnimator(attacker);
        if (animator && animator.isActiveAndEnabled)
        {
            bool transitioning = animator.IsInTransition(0);
            // During a transition the destination state is read, so the timing follows the state
            // being entered.
            if (transitioning) animator.GetNextAnimatorClipInfo(0, Clips);
            else animator.GetCurrentAnimatorClipInfo(0, Clips);
            AnimatorStateInfo state = transitioning
                ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            // Overall playback rate; a near-zero rate skips every clip below, so the method
            // returns false.
            float speed = Mathf.Abs(animator.speed * state.speed * state.speedMultiplier);
            foreach (AnimatorClipInfo clipInfo in Clips)
            {
                AnimationClip clip = clipInfo.clip;
                if (!clip || speed < 0.001f) continue;
                if (!FirstImpact.TryGetValue(clip, out float impact))
                {
                    impact = float.PositiveInfinity;
                    foreach (AnimationEvent animationEvent in clip.events)
                        if (animationEvent.functionName == "Hit" || animationEvent.functionName == "OnAttackTrigger")
                            impact = Mathf.Min(impact, animationEvent.time);
                    FirstImpact.Add(clip, impact);
                }
                if (!float.IsInfinity(impact))
                {
                    // Time left to contact: an impact at 0.6 s with normalizedTime 0.25 of a 1.2 s
                    // clip (0.3 s played) at speed 1.5 gives (0.6 - 0.3) / 1.5 = 0.2 s.
                    seconds = (impact - state.normalizedTime * clip.length) / speed;
                    // Estimate possible movement before contact, but do not block on an already
                    // missed swing.
                    if (seconds >= -0.08f) return true;
                }
            }
        }
        seconds = 0f;
        return false;
    }

    /// <summary>
    /// Windup seconds already spent: the remaining time to endTicks, at 10,000,000 ticks per
    /// second, is taken from WindupSeconds.
    /// </summary>
    internal static float Elapsed(long endTicks) => HeavyBlow.WindupSeconds - (endTicks - ZNet.instance.GetTime().Ticks) / 1e7f;

    internal static bool ReadyToRoll(Character attacker, long endTicks, Vector3 knowledge)
    {
        if (ImpactIn(attacker, out float seconds))
            return seconds <= 0.32f + 0.05f * Mathf.Clamp01(knowledge.x / 5f);
        return Elapsed(endTicks) >= FallbackDelay(knowledge);
    }

    /// <summary>
    /// With knowledge.x at least 2 and knowledge.z below 0.24, the delay is knowledge.y minus 0.32
    /// with a 0.04 floor (y 0.5 gives 0.18); otherwise it is 0.22 s.
    /// </summary>
    internal static float FallbackDelay(Vector3 knowledge) =>
        knowledge.x >= 2f && knowledge.z < 0.24f
            ? Mathf.Max(0.04f, knowledge.y - 0.32f) : 0.22f;
}
