/*
 * Provides escort geometry for companions. It clamps the follow radius, tests points against
 * circles, segments and lanes, predicts when a companion will cross the edge of the escort area,
 * and decides when she should head back. PlayerOpener stamps the local player's ZDO with a
 * deadline roughly four seconds ahead each time a non-consuming attack starts.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class EscortRules
{
    // The established cap is preserved by default; a saner per-player value may only keep her tighter, never wider.
    internal static float Radius(float cap, float personal)
    {
        // A non-finite cap falls back to 18; any other value is clamped to 6..60. For example, a
        // cap of 100 becomes 60.
        cap = float.IsNaN(cap) || float.IsInfinity(cap) ? 18.0f : Mathf.Clamp(cap, 6.0f, 60.0f);
        // The negated comparison also catches NaN. With cap 30, a personal value of 4 gives 6 and
        // a value of 50 gives 30, while 0 or NaN gives 30.
        return !(personal > 0.0f) || float.IsInfinity(personal) ? cap : Mathf.Clamp(personal, 6.0f, cap);
    }

    // The assigned region is judged from the ward's centre, not from the post's body footprint.
    internal static bool Inside(Vector3 point, Vector3 centre, float r) => (point - centre).sqrMagnitude <= r * r;

    // Prediction catches a foe pulling a guarded companion past the edge before an impact occurs; opposing movement does not.
    internal static bool CrossingEdge(Vector3 fromOwner, Vector3 movement, Vector3 ownerVelocity, float radius)
    {
        // For example, with fromOwner at (10,0,0), movement (8,0,0), a stationary owner and radius
        // 12, the prediction is 12.8 units out and moving outward, so this returns true.
        Vector3 predicted = fromOwner + (movement - ownerVelocity) * 0.35f;
        return predicted.sqrMagnitude > radius * radius && predicted.sqrMagnitude > fromOwner.sqrMagnitude;
    }

    /// <summary>
    /// Uses hysteresis. Once she is inside the arrival ring she stops returning, but she starts
    /// again only at the edge margin or when she is being outpaced. With radius 18: arrival is at
    /// 6, the edge threshold is 16, and the outpacing check applies beyond 9.
    /// </summary>
    internal static bool Return(bool returning, Vector3 separation, Vector3 playerVelocity, float radius, bool lostTarget)
    {
        float arrival = Mathf.Min(6.0f, radius / 3.0f);
        if (separation.sqrMagnitude <= arrival * arrival) return false;
        if (returning | lostTarget) return true;
        float threshold = radius - Mathf.Min(2.0f, radius * 0.15f);
        if (separation.sqrMagnitude >= threshold * threshold) return true;
        // This holds when the player's velocity component along the separation exceeds 1.2.
        return separation.sqrMagnitude > radius * radius * 0.25f &&
            Vector3.Dot(separation, playerVelocity) > separation.magnitude * 1.2f;
    }

    internal static float SegmentDistance2(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 d = b - a;
        // For a segment shorter than 0.01 units, t is 0, so the result is the squared distance to
        // a.
        float t = d.sqrMagnitude > 1.0e-4f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0.0f;
        return (p - a - d * t).sqrMagnitude;
    }

    internal static bool InLane(Vector3 from, Vector3 to, Vector3 centre, float radius)
    {
        Vector3 d = to - from;
        if (d.sqrMagnitude < 0.01f) return false;
        float along = Vector3.Dot(centre - from, d) / d.sqrMagnitude;
        // The projection must fall strictly between the endpoints, so a centre level with either
        // endpoint is outside the lane. Moves shorter than 0.1 units never count.
        return along is > 0.0f and < 1.0f && (centre - from - d * along).sqrMagnitude <= radius * radius;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class PlayerOpener
{
    internal static readonly int Key = "zvc_attackUntil41".GetStableHashCode();

    private static void Postfix(Humanoid __instance, bool __result)
    {
        // The pattern match also exits when there is no weapon or no primary attack. Only the
        // primary attack's flag is checked, even for a secondary swing.
        if (!__result || __instance is not Player p || p != Player.m_localPlayer || !ZNet.instance ||
            __instance.GetCurrentWeapon()?.m_shared.m_attack is not { m_consumeItem: false }) return;
        var view = p.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        ZDO zdo = view.GetZDO(); long now = ZNet.instance.GetTime().Ticks;
        // Refreshes only when fewer than two seconds remain, so continuous attacking writes at
        // most about once every two seconds.
        if (zdo.GetLong(Key, 0L) < now + TimeSpan.TicksPerSecond * 2) zdo.Set(Key, now + TimeSpan.TicksPerSecond * 4);
    }
}
