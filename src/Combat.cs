/*
 * Follows hostile missiles across the network, estimates their velocity, and supplies the math
 * companions use to classify, key and learn from them. The owning machine's Setup postfix stores
 * the shooter id, launch velocity and launch time in the projectile's ZDO and attaches a fully set
 * tracker. Other machines attach a bare tracker on Awake, and Read fills in shooter, Pattern and
 * Family from the ZDO while the shooter is unset. Trackers sit in the static Active list until the
 * hit RPC or destruction removes them. Lesson vectors keep a trial count in x and Step and Cover
 * scores in y and z.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.SagaCompanions;

// Track active projectiles and read their velocity on demand: the
// owner asks the projectile itself, observers rebuild it from the ZDO.
internal sealed class IncomingMissile : MonoBehaviour {
    private const string ShooterKey = "zvc_missileShooter";
    /// <summary>
    /// Shared by every tracker on this machine: Track appends, while OnDestroy and the Impact
    /// postfix remove.
    /// </summary>
    internal static readonly List<IncomingMissile> Active = new List<IncomingMissile>();
    private static readonly int LaunchVelocity = StringExtensionMethods.GetStableHashCode("zvc_missileVelocity");
    private static readonly int LaunchTime = StringExtensionMethods.GetStableHashCode("zvc_missileTime");
    private Projectile missile;
    private ZNetView view;
    private Character shooter;
    internal int Pattern { get; private set; }
    internal MissileFamily Family { get; private set; }
    internal float Splash => missile.m_aoe;
    internal float Width => Mathf.Max(0.1f, missile.m_rayRadius);
    internal bool Dodgeable => missile.m_dodgeable;
    internal Character Shooter => shooter;
    internal float Gravity => missile.m_gravity;

    /// <summary>
    /// Returns the existing component when there is one, so a projectile never gets a second
    /// tracker or a second Active entry from this method.
    /// </summary>
    private static IncomingMissile Track(Projectile projectile, ZNetView network) {
        if (projectile.TryGetComponent(out IncomingMissile existing)) return existing;
        IncomingMissile missile = projectile.gameObject.AddComponent<IncomingMissile>();
        missile.missile = projectile;
        missile.view = network;
        Active.Add(missile);
        return missile;
    }

    private void OnDestroy() => Active.Remove(this);

    /// <summary>
    /// Returns false when the view is invalid, the shooter cannot be resolved, the missile is
    /// outside its lifetime window, or the resulting speed is 1 m/s or less.
    /// </summary>
    internal bool Read(out Vector3 velocity) {
        velocity = Vector3.zero;
        if (!view || !view.IsValid()) return false;
        ZDO data = view.GetZDO();
        // An observer's tracker starts without a shooter, so the id written at launch is looked up
        // here until a shooter with companion data is found.
        if (!shooter) {
            ZDOID id = data.GetZDOID(ShooterKey);
            GameObject found = id.IsNone() || !ZNetScene.instance
                ? null : ZNetScene.instance.FindInstance(id);
            if (!found || !found.TryGetComponent(out shooter)
                || CompanionBeds.Data(shooter) is not { } personal) return false;
            // Family uses the stored launch speed, the same input the owner passes in Launch, so
            // both sides classify alike.
            Pattern = ProjectileLesson.Key(personal.GetPrefab(), data.GetPrefab());
            Family = ProjectileLesson.Family(
                Gravity, Splash, data.GetVec3(LaunchVelocity, Vector3.zero).magnitude);
        }
        if (view.IsOwner()) velocity = missile.GetVelocity();
        else {
            // ZNet time ticks are 100 ns units, so a difference of 15,000,000 ticks gives 1.5 s. A
            // missing launch time reads as 0, which makes elapsed very large.
            float elapsed = (float)System.TimeSpan.FromTicks(
                ZNet.instance.GetTime().Ticks - data.GetLong(LaunchTime, 0L)).TotalSeconds;
            // Elapsed times down to -0.3 s and up to 0.4 s past m_ttl are accepted; a ttl of 0 or
            // less removes the upper limit.
            if (elapsed < -0.3f || (missile.m_ttl > 0f && elapsed > missile.m_ttl + 0.4f)) return false;
            // Living velocity belongs to the network writer. The ZDO
            // launch equation is only a lifetime limit and old-save guard.
            Vector3 live = data.GetVec3(ZDOVars.s_velHash, Vector3.positiveInfinity);
            if (!float.IsInfinity(live.x)) {
                velocity = live;
                return velocity.sqrMagnitude > 1f;
            }
            // Clamping keeps the small accepted negative times from reversing drag and gravity
            // below.
            elapsed = Mathf.Max(0f, elapsed);
            velocity = data.GetVec3(LaunchVelocity, Vector3.zero);
            // Drag is approximated as v0 / (1 + drag·|v0|·t): 40 m/s with drag 0.01 after 1 s
            // gives 40 / 1.4 ≈ 28.6 m/s, then gravity 5 adds 5 m/s downward.
            velocity /= 1f + missile.m_drag * velocity.magnitude * elapsed;
            velocity += Vector3.down * (missile.m_gravity * elapsed);
        }
        return velocity.sqrMagnitude > 1f;
    }

    // Observers track projectiles they do not own.
    [HarmonyPatch(typeof(Projectile), "Awake")]
    private static class RemoteLaunch {
        /// <summary>
        /// Only valid views this machine does not own are tracked here; owned projectiles are
        /// tracked in Launch, where the ZDO is written.
        /// </summary>
        private static void Postfix(Projectile __instance) {
            ZNetView network = __instance.GetComponent<ZNetView>();
            if (network && network.IsValid() && !network.IsOwner())
                IncomingMissile.Track(__instance, network);
        }
    }

    // Record the shooter, launch velocity and launch time of a hostile
    // missile so every machine can follow it.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class Launch {
        private static void Postfix(Projectile __instance, Character owner, Vector3 velocity) {
            // Skips missiles with no owner, from players, companions, characters without AI or
            // tamed ones, slower than 1 m/s, or dealing no damage.
            if (!owner || owner is Player || owner is Companion
                || !owner.GetBaseAI() || owner.IsTamed()
                || velocity.sqrMagnitude < 1f
                || __instance.m_damage.GetTotalDamage() <= 0f) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO shooter = CompanionBeds.Data(owner);
            // Only the owner writes the ZDO, and a shooter without companion data cannot form a
            // Pattern key.
            if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance || shooter == null) return;
            ZDO data = view.GetZDO();
            data.Set(ShooterKey, owner.GetZDOID());
            data.Set(LaunchVelocity, velocity);
            data.Set(LaunchTime, ZNet.instance.GetTime().Ticks);
            IncomingMissile incoming = IncomingMissile.Track(__instance, view);
            // Setting the shooter here lets Read skip the ZDO lookup on the owning machine.
            incoming.shooter = owner;
            incoming.Pattern = ProjectileLesson.Key(
                shooter.GetPrefab(), data.GetPrefab());
            incoming.Family = ProjectileLesson.Family(
                incoming.Gravity, incoming.Splash, velocity.magnitude);
        }
    }

    // Forget a missile as its shooter reports contact. The component also
    // removes itself when Unity destroys the projectile object.
    [HarmonyPatch(typeof(Projectile), "RPC_OnHit")]
    private static class Impact {
        /// <summary>
        /// Removing the list entry drops the missile from Active at once, before Unity destroys the
        /// object.
        /// </summary>
        private static void Postfix(Projectile __instance) {
            if (__instance.TryGetComponent(out IncomingMissile missile))
                IncomingMissile.Active.Remove(missile);
        }
    }
}

// A lesson belongs to a shooter and one projectile, and keeps how often
// each response was tried and how well it worked. Missiles are sorted
// into straight, arcing, and blast families.
internal static class ProjectileLesson {
    /// <summary>
    /// Splash of 1 or more is Blast; otherwise Arc needs gravity at least 4 and at least 0.23 ×
    /// speed. Gravity 5 at 20 m/s gives Arc (5 ≥ 4.6), while at 30 m/s it gives Direct (5 &lt;
    /// 6.9).
    /// </summary>
    internal static MissileFamily Family(float gravity, float splash, float speed)
        => splash >= 1f ? MissileFamily.Blast
            : gravity >= 4f && gravity >= 0.23f * speed
                ? MissileFamily.Arc : MissileFamily.Direct;
    /// <summary>
    /// Indexes Families by the enum's integer value, so only values 0 to 2 are valid, in line, arc,
    /// blast order.
    /// </summary>
    internal static int FamilyKey(MissileFamily family) => Families[(int)family];
    private static readonly int Salt = StringExtensionMethods.GetStableHashCode("zvc_projectileLesson");
    internal static readonly int Practice = StringExtensionMethods.GetStableHashCode("zvc_missilePractice");
    private static readonly int[] Families = new[] {
        StringExtensionMethods.GetStableHashCode("zvc_lineLesson"),
        StringExtensionMethods.GetStableHashCode("zvc_arcLesson"),
        StringExtensionMethods.GetStableHashCode("zvc_blastLesson") };

    // A new attack borrows evidence from a related lesson and practice;
    // the less the specific lesson knows, the more it borrows.
    internal static Vector3 Transfer(Vector3 specific, Vector3 related, int practice) {
        // Example: specific.x 1 gives weight 0.75; practice 3 adds 0.6 and related.x 2 adds 0.5,
        // so x becomes 1 + 0.75 × 1.1 = 1.825. From x of 4 up, nothing is borrowed.
        float weight = 1f - Mathf.Clamp01(specific.x / 4f);
        float level = Mathf.Min(1f, Mathf.Max(0, practice) * 0.2f)
            + Mathf.Min(1.25f, related.x * 0.25f);
        return new Vector3(specific.x + weight * level,
            specific.y + weight * 0.25f * related.y,
            specific.z + weight * 0.25f * related.z);
    }

    /// <summary>
    /// Multiplication binds tighter than XOR, so this is ((Salt·397) ^ species)·397 ^ projectile.
    /// </summary>
    internal static int Key(int species, int projectile)
        => (Salt * 397 ^ species) * 397 ^ projectile;

    /// <summary>
    /// Rises from 0.65 at x = 0 to 1.14 at x = 7 and stays there beyond.
    /// </summary>
    internal static float Horizon(Vector3 lesson)
        => 0.65f + 0.07f * Mathf.Clamp(lesson.x, 0f, 7f);

    /// <summary>
    /// x counts trials up to 8. Only the score of the response used moves 42% toward +1 when unhurt
    /// or −1 when hurt: 0 becomes 0.42 or −0.42; other responses leave y and z alone.
    /// </summary>
    internal static Vector3 Result(Vector3 lesson, MissileResponse used, bool hurt) {
        lesson.x = Mathf.Min(8f, lesson.x + 1f);
        float score = hurt ? -1f : 1f;
        if (used == MissileResponse.Step) lesson.y = Mathf.Lerp(lesson.y, score, 0.42f);
        if (used == MissileResponse.Cover) lesson.z = Mathf.Lerp(lesson.z, score, 0.42f);
        return lesson;
    }

    /// <summary>
    /// Solves for the time of closest approach, −offset·v / |v|², and rejects a missile moving away
    /// or arriving later than the horizon plus the time needed to cross the radius. It then tests
    /// distance at that time, capped at the horizon, with the gravity drop added. Example: offset
    /// (−10,0,0), velocity (20,0,0) gives 0.5 s; gravity 4 leaves a 0.5 m gap, inside radius 1.
    /// </summary>
    internal static bool Approaches(Vector3 offset, Vector3 relativeVelocity, float gravity,
        float radius, float horizon, out float time) {
        time = 0f;
        float speedSquared = relativeVelocity.sqrMagnitude;
        if (speedSquared < 1f || horizon <= 0f) return false;
        float closest = -Vector3.Dot(offset, relativeVelocity) / speedSquared;
        if (closest <= 0f || closest > horizon + radius / Mathf.Sqrt(speedSquared)) return false;
        time = Mathf.Min(closest, horizon);
        Vector3 relative = offset + relativeVelocity * time
            + Vector3.down * (0.5f * gravity * time * time);
        return relative.sqrMagnitude <= radius * radius;
    }
}
