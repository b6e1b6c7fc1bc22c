using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

// Seats for a resting companion: a bed's spawn point, free chairs on
// the same piece, and on a ship flat deck spots found by casting down
// onto the hull's solid colliders. Spots at the helm, next to a chair,
// or above the waterline band are rejected.
internal readonly struct PassengerSeat {
    internal readonly int Slot;
    internal readonly Vector3 Position;
    internal readonly Quaternion Rotation;
    internal readonly string Animation;
    internal PassengerSeat(int slot, Vector3 pos, Quaternion rot, string animation) {
        Slot = slot; Position = pos; Rotation = rot; Animation = animation;
    }
}

internal static class PassengerSeats {
    /// <summary>
    /// Fractions of the waterline half-extents: 7 × 3 = 21 deck candidates, tried in this order.
    /// </summary>
    private static readonly float[] Rows = { 0.18f, -0.2f, 0.48f, -0.5f, 0f, 0.68f, -0.68f };
    private static readonly float[] Columns = { -0.42f, 0.42f, 0f };

    internal static IEnumerable<PassengerSeat> On(ZNetView view, RestPose pose, Companion npc) {
        // Bed poses give at most one seat and never offer chairs.
        if (pose == RestPose.Bed || pose == RestPose.CampBed) {
            Bed bed = view.GetComponent<Bed>();
            if (bed && bed.m_spawnPoint && CompanionBeds.CanSleepIn(npc, view.GetZDO()))
                yield return new PassengerSeat(0, bed.GetSpawnPoint(), bed.m_spawnPoint.rotation, "attach_bed");
            yield break;
        }
        Ship ship = view.GetComponent<Ship>();
        // The ship pose requires a Ship component, and every other pose requires its absence.
        if ((pose == RestPose.Ship) != (bool)ship) yield break;
        Chair[] chairs = view.GetComponentsInChildren<Chair>();
        ShipControlls[] helm = ship ? ship.GetComponentsInChildren<ShipControlls>() : null;
        int index = 0;
        foreach (Chair chair in chairs) {
            Transform point = chair.m_attachPoint;
            if (point && CompanionBeds.View(chair) == view && !chair.IsInUse()
                && chair.m_attachAnimation != "attach_mast" && !AtHelm(point.position, helm))
                yield return new PassengerSeat(index, point.position, point.rotation, chair.m_attachAnimation);
            // Counts every chair, including rejected ones, so each chair keeps a stable slot
            // number.
            index++;
        }
        if (!ship) yield break;
        // Measure the hull in ship space from its solid child colliders.
        Collider[] hull = ship.GetComponentsInChildren<Collider>();
        Bounds bounds = default;
        bool measured = false;
        foreach (Collider collider in hull) {
            if (!Solid(collider, ship)) continue;
            Bounds box = collider.bounds;
            // The eight corners of each world box are moved into ship space. The result can
            // overestimate a rotated hull.
            for (int corner = 0; corner < 8; corner++) {
                Vector3 world = box.center + Vector3.Scale(box.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 local = ship.transform.InverseTransformPoint(world);
                // The first corner seeds the bounds; encapsulating into default bounds would also
                // include the origin.
                if (!measured) { bounds = new Bounds(local, Vector3.zero); measured = true; }
                else bounds.Encapsulate(local);
            }
        }
        // Without a solid collider there are no deck spots.
        if (!measured) yield break;
        BoxCollider waterline = ship.m_floatCollider;
        Transform frame = waterline ? waterline.transform : ship.transform;
        Vector3 center = waterline ? waterline.center : bounds.center;
        Vector3 ext = waterline ? waterline.size * 0.5f : bounds.extents;
        // Ray length is the hull height plus 2, converted to world units.
        float limit = ship.transform.TransformVector(Vector3.up * (bounds.size.y + 2f)).magnitude;
        // Deck slots are numbered after the chairs, and each grid spot keeps its number even when
        // rejected.
        int slot = chairs.Length;
        foreach (float row in Rows) foreach (float side in Columns) {
            int seat = slot++;
            Vector3 plane = frame.TransformPoint(center + new Vector3(side * ext.x, 0f, row * ext.z));
            Vector3 local = ship.transform.InverseTransformPoint(plane);
            // Starts 1 unit above the highest hull point.
            local.y = bounds.max.y + 1f;
            Ray probe = new Ray(ship.transform.TransformPoint(local), -ship.transform.up);
            RaycastHit best = default;
            bool found = false;
            foreach (Collider collider in hull) {
                // Accepts only near-level surfaces, with the normal within about 44° of the ship's
                // up.
                if (!Solid(collider, ship) || !collider.Raycast(probe, out RaycastHit hit, limit) || Vector3.Dot(hit.normal, ship.transform.up) < 0.72f) continue;
                // The nearest hit is the topmost surface under the probe.
                if (!found || hit.distance < best.distance) { best = hit; found = true; }
            }
            // Direct overhead casting is necessary but not sufficient:
            // it can reach a roof above the open area, so a hit above
            // the waterline band is another deck.
            if (!found || AtHelm(best.point, helm)
                || (waterline && frame.InverseTransformPoint(best.point).y - center.y > ext.y + 1.4f)) continue;
            bool occupied = false;
            // Spots within about 0.95 m (√0.9) of a chair attach point count as taken.
            foreach (Chair chair in chairs) if (chair.m_attachPoint && (chair.m_attachPoint.position - best.point).sqrMagnitude < 0.9f) { occupied = true; break; }
            // Raised 0.08 m along the ship's up axis and facing the ship's heading.
            if (!occupied) yield return new PassengerSeat(seat, best.point + ship.transform.up * 0.08f, ship.transform.rotation, "emote_sit");
        }
    }

    private static bool Solid(Collider c, Ship ship)
        => c && c.enabled && !c.isTrigger && c != ship.m_floatCollider && c.GetComponentInParent<Ship>() == ship;

    private static bool AtHelm(Vector3 position, ShipControlls[] controls) {
        // Within 1 m of a helm attach point.
        if (controls != null) foreach (ShipControlls control in controls) if (control.m_attachPoint && (control.m_attachPoint.position - position).sqrMagnitude < 1f) return true;
        return false;
    }

    // Chair::IsInUse asks Valheim's nearby-character search, which can
    // miss a companion sitting on the seat. Keep the search for everyone
    // else; add every actual companion body at its attach point so
    // another passenger cannot displace it.
    [HarmonyPatch(typeof(Chair), nameof(Chair.IsInUse))]
    private static class Occupied {
        private static void Postfix(Chair __instance, ref bool __result) {
            // Only turns false into true, so it never frees a seat.
            if (__result || !__instance.m_attachPoint) return;
            Vector3 seat = __instance.m_attachPoint.position;
            foreach (Companion other in Companion.All)
                if (other && other.Pose != RestPose.None && other.Pose != RestPose.Ground
                    && (other.transform.position - seat).sqrMagnitude < 0.35f) {
                    __result = true;
                    return;
                }
        }
    }
}
