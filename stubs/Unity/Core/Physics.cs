// Plain stand-in for the Unity engine, written from this project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        internal bool u_enabled = true;
        public bool enabled { get => u_enabled; set => u_enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => WorldBounds();
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Cast(ray.origin, ray.direction, 0f, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = t, point = ray.origin + ray.direction * t, normal = n };
            return true;
        }

        // Shape tests in world space: the first contact of a sphere of the given radius moving along dir
        // (dir normalised, the shape inflated by radius), and the closest point of the shape.
        protected internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, out float distance, out Vector3 normal) { distance = 0f; normal = Vector3.up; return false; }
        protected internal virtual Vector3 Closest(Vector3 p) => transform.position;
        protected internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual float Reach => float.PositiveInfinity;

        // Quick test: can anything of this collider lie within `extra` of the segment from o along d (normalised) for len?
        internal bool Near(Vector3 o, Vector3 d, float len, float extra)
        {
            float reach = Reach + extra;
            if (float.IsInfinity(reach)) return true;
            Vector3 p = transform.position;
            float px = p.x - o.x, py = p.y - o.y, pz = p.z - o.z, t = px * d.x + py * d.y + pz * d.z;
            t = t < 0f ? 0f : t > len ? len : t;
            px -= d.x * t; py -= d.y * t; pz -= d.z * t;
            return px * px + py * py + pz * pz <= reach * reach;
        }

        internal float Scale { get { Vector3 s = transform.lossyScale; return MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); } }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - MathF.Sqrt(disc);
            return true;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override float Reach => (center.magnitude + MathF.Max(height * 0.5f, radius)) * Scale;

        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = MathF.Abs(s[direction]), other = direction == 1 ? MathF.Max(MathF.Abs(s.x), MathF.Abs(s.z)) : direction == 0 ? MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)) : MathF.Max(MathF.Abs(s.x), MathF.Abs(s.y));
            r = radius * other;
            float half = MathF.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis;
            a = c - w * half; b = c + w * half;
        }

        protected internal override bool Cast(Vector3 o, Vector3 d, float extra, float max, out float t, out Vector3 n)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            r += extra;
            t = 0f; n = Vector3.up;
            if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            float best = float.MaxValue;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba;
            if (qa > 1e-9f)
            {
                float h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    float tt = (-qb - MathF.Sqrt(h)) / qa, y = baoa + tt * bard;
                    if (tt >= 0f && y > 0f && y < baba) best = tt;
                }
            }
            if (RaySphere(o, d, a, r, out float ta) && ta < best) best = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < best) best = tb;
            if (best > max) return false;
            t = best;
            Vector3 p = o + d * t;
            n = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }

        protected internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = ClosestOnSegment(a, b, p), v = p - s;
            return v.sqrMagnitude <= r * r ? p : s + v.normalized * r;
        }
        protected internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            var box = new Bounds(a, Vector3.one * 2f * r);
            box.Encapsulate(b - Vector3.one * r); box.Encapsulate(b + Vector3.one * r);
            return box;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override float Reach => (center.magnitude + size.magnitude * 0.5f) * Scale;
        Vector3 Half { get { Vector3 s = transform.lossyScale; return new Vector3(MathF.Abs(size.x * s.x), MathF.Abs(size.y * s.y), MathF.Abs(size.z * s.z)) * 0.5f; } }

        protected internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            Quaternion rot = transform.rotation, inv = Quaternion.Inverse(rot);
            Vector3 c = transform.TransformPoint(center), lo = inv * (o - c), ld = inv * d, h = Half + Vector3.one * r;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0; float sign = 1f;
            t = 0f; n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ld[i]) < 1e-9f) { if (MathF.Abs(lo[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > max) return false;
            t = tmin;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            n = rot * ln;
            if (r > 0f) { Vector3 p = o + d * t, q = Closest(p); if ((p - q).sqrMagnitude > 1e-8f) n = (p - q).normalized; }
            return true;
        }

        protected internal override Vector3 Closest(Vector3 p)
        {
            Quaternion rot = transform.rotation;
            Vector3 c = transform.TransformPoint(center), l = Quaternion.Inverse(rot) * (p - c), h = Half;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + rot * l;
        }
        protected internal override Bounds WorldBounds()
        {
            Vector3 c = transform.TransformPoint(center), h = Half, e = Vector3.zero;
            Quaternion rot = transform.rotation;
            foreach (var axis in new[] { Vector3.right * h.x, Vector3.up * h.y, Vector3.forward * h.z })
            {
                Vector3 w = rot * axis;
                e += new Vector3(MathF.Abs(w.x), MathF.Abs(w.y), MathF.Abs(w.z));
            }
            return new Bounds(c, e * 2f);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Sets the transform at once in this stub, whereas Unity applies the move during the next
        /// physics step, with interpolation for kinematic bodies.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        /// <summary>
        /// Empty here because this stub has no sleeping bodies to wake, unlike Unity, where this
        /// wakes a body the engine has put to sleep.
        /// </summary>
        public void WakeUp() { }
    }


    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var col in Scene.AllColliders())
                if (col.u_enabled && col.gameObject.activeInHierarchy && (mask & (1 << col.gameObject.layer)) != 0 && (triggers || !col.isTrigger))
                    yield return col;
        }

        static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return hits;
            foreach (var c in Colliders(mask, q))
                if (c.Near(origin, d, maxDistance, radius) && c.Cast(origin, d, radius, maxDistance, out float t, out Vector3 n))
                {
                    Vector3 p = origin + d * t;
                    hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = radius > 0f ? c.Closest(p) : p });
                }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            // Approximates a capsule sweep, unlike Unity's exact one, by sphere casts from points
            // along point1 to point2 and keeping the nearest hit. Samples gives n = ceil(length /
            // max(radius/2, 0.05)) intervals, clamped to 1..64, so n+1 points: length 2 with
            // radius 0.5 gives steps of 0.25, n = 8, nine sphere casts.
            foreach (var p in Samples(point1, point2, radius))
                if (SphereCast(p, radius, direction, out var h, maxDistance, layerMask, queryTriggerInteraction) && (!any || h.distance < hitInfo.distance)) { hitInfo = h; any = true; }
            return any;
        }

        static IEnumerable<Vector3> Samples(Vector3 a, Vector3 b, float radius)
        {
            int n = Math.Clamp((int)MathF.Ceiling((b - a).magnitude / MathF.Max(radius * 0.5f, 0.05f)), 1, 64);
            for (int i = 0; i <= n; i++) yield return Vector3.Lerp(a, b, i / (float)n);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Near(position, Vector3.zero, 0f, radius) && (c.Closest(position) - position).sqrMagnitude <= radius * radius) list.Add(c);
            return list.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 axis = end - start; float len = axis.magnitude;
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Near(start, len > 0f ? axis / len : Vector3.zero, len, radius))
                foreach (var p in Samples(start, end, radius))
                {
                    Vector3 q = c.Closest(p), s = Collider.ClosestOnSegment(start, end, q);
                    if ((q - s).sqrMagnitude <= radius * radius) return true;
                }
            return false;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            // Pairs stored here are read only by GetIgnoreCollision. Step and Triggers never
            // consult them, unlike Unity, where an ignored pair stops colliding.
            if (ignore) { s_ignored.Add((collider1, collider2)); s_ignored.Add((collider2, collider1)); }
            else { s_ignored.Remove((collider1, collider2)); s_ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_ignored.Contains((collider1, collider2));

        // Moves the bodies one physics step: gravity and velocity, stopping a fall on the collider below.
        internal static void Step(float dt)
        {
            // Unlike Unity, no other contact is resolved. A body moving sideways or upward passes
            // through colliders, and mass and friction play no part.
            foreach (var c in Scene.AllComponents())
            {
                if (c is not Rigidbody rb || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                Vector3 v = rb.linearVelocity, pos = rb.transform.position, next = pos + v * dt;
                if (v.y < 0f && rb.useGravity)
                {
                    foreach (var h in Sweep(pos + Vector3.up * 0.5f, 0f, Vector3.down, 0.5f - v.y * dt, AllLayers, QueryTriggerInteraction.Ignore))
                    {
                        if (h.collider.transform.IsChildOf(rb.transform)) continue;
                        next.y = h.point.y; rb.linearVelocity = new Vector3(v.x, 0f, v.z);
                        break;
                    }
                }
                rb.transform.position = next;
                if (rb.angularVelocity.sqrMagnitude > 0f)
                    rb.transform.rotation = Quaternion.AngleAxis(rb.angularVelocity.magnitude * dt * Mathf.Rad2Deg, rb.angularVelocity) * rb.transform.rotation;
            }
            Triggers();
        }

        static HashSet<(Collider, Collider)> s_inside = new HashSet<(Collider, Collider)>();

        // A body's collider that comes to overlap a trigger collider raises OnTriggerEnter on the trigger's object.
        static void Triggers()
        {
            // Unity also raises OnTriggerStay and OnTriggerExit and sends the messages to the
            // other object as well. This stub raises only OnTriggerEnter, only on the trigger's
            // object, once per pair until a step finds the pair apart.
            var inside = new HashSet<(Collider, Collider)>();
            var all = Scene.AllColliders().ToArray();
            foreach (var trigger in all)
            {
                if (!trigger.isTrigger || !trigger.u_enabled || !trigger.gameObject.activeInHierarchy) continue;
                foreach (var body in all)
                {
                    if (body.isTrigger || !body.u_enabled || !body.gameObject.activeInHierarchy || !trigger.Near(body.transform.position, Vector3.zero, 0f, body.Reach) || !body.attachedRigidbody) continue;
                    Vector3 p = body.Closest(trigger.Closest(body.WorldBounds().center));
                    if ((trigger.Closest(p) - p).sqrMagnitude > 1e-6f || !inside.Add((trigger, body)) || s_inside.Contains((trigger, body))) continue;
                    Scene.Send(trigger.gameObject, "OnTriggerEnter", body);
                }
            }
            s_inside = inside;
        }
    }
}
