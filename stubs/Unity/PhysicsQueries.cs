// Stand-in for the Unity engine's Physics (queries over the live colliders by simple geometry, and rigid body steps).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- sweeps ----

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        /// <summary>
        /// Both CapsuleCast overloads here report a collider that the capsule already overlaps at
        /// the start as a hit at distance 0. Unity's CapsuleCast leaves such colliders out and
        /// reports them only from CapsuleCastAll.
        /// </summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlaps(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlaps(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlaps(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        /// <summary>
        /// The direction and distance that move collider A (placed at positionA/rotationA) out of
        /// collider B (placed at positionB/rotationB); false when they don't overlap.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Unity computes the penetration of the actual collider shapes. Here two box shapes
            // are compared only by the world bounds of their corners, so two rotated boxes can
            // report an overlap that Unity would not.
            Shape a = colliderA.GetShape(positionA, rotationA), b = colliderB.GetShape(positionB, rotationB);
            float separation = Separation(a, b, out Vector3 normal, out _);
            if (separation >= 0f)
            {
                direction = Vector3.zero;
                distance = 0f;
                return false;
            }
            direction = normal;
            distance = -separation;
            return true;
        }

        /// <summary>
        /// One physics step: gravity changes each body's velocity, the velocity moves it,
        /// and its colliders are pushed out of the solid colliders they then overlap.
        /// </summary>
        public static void Simulate(float step)
        {
            // Unity's solver applies mass, damping, friction, bounciness and joints, and sends
            // collision and trigger messages. This step does none of these. A contact changes only
            // the position and the part of the linear velocity that points into the surface, and
            // angular velocity is never changed by contacts.
            if (step <= 0f)
                return;
            Rigidbody.s_All.RemoveAll(b => b.m_Destroyed);
            Collider.s_All.RemoveAll(c => c.m_Destroyed);
            foreach (Rigidbody body in Rigidbody.s_All.ToArray())
            {
                if (!body.IsLive)
                    continue;
                Vector3 v = body.linearVelocity;
                if (body.useGravity)
                    v += gravity * step;
                Transform t = body.transform;
                t.position += v * step;
                Vector3 w = body.angularVelocity;
                if (w.sqrMagnitude > 1e-12f)
                    t.rotation = Quaternion.AngleAxis(w.magnitude * step * Mathf.Rad2Deg, w) * t.rotation;
                v = Depenetrate(body, v);
                body.linearVelocity = v;
            }
        }

        private static Vector3 Depenetrate(Rigidbody body, Vector3 velocity)
        {
            Collider[] own = body.GetComponentsInChildren<Collider>();
            for (int pass = 0; pass < 4; pass++)
            {
                bool moved = false;
                foreach (Collider mine in own)
                {
                    if (!mine.IsLive || mine.isTrigger || mine.attachedRigidbody != body)
                        continue;
                    foreach (Collider other in Collider.s_All.ToArray())
                    {
                        if (other == mine || !other.IsLive || other.isTrigger || other.attachedRigidbody == body)
                            continue;
                        float separation = Separation(mine.GetShape(), other.GetShape(), out Vector3 normal, out _);
                        if (separation >= 0f)
                            continue;
                        body.transform.position += normal * -separation;
                        float into = Vector3.Dot(velocity, normal);
                        if (into < 0f)
                            velocity -= normal * into;
                        moved = true;
                    }
                }
                if (!moved)
                    break;
            }
            return velocity;
        }

        // ---- query core ----

        private static List<Collider> Live(int layerMask, QueryTriggerInteraction qti)
        {
            // In Unity, UseGlobal follows Physics.queriesHitTriggers. This stub always treats
            // UseGlobal as Collide, so triggers are hit even when that setting is off.
            bool triggers = qti == QueryTriggerInteraction.Collide || qti == QueryTriggerInteraction.UseGlobal;
            var live = new List<Collider>();
            List<Collider> all = Collider.s_All;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (c.IsLive && (layerMask & (1 << c.m_GameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    live.Add(c);
            }
            return live;
        }

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
                return hits;
            foreach (Collider c in Live(layerMask, qti))
                if (RayShape(c.GetShape(), origin, dir, maxDistance, out float t, out Vector3 normal))
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = t, m_Point = origin + dir * t, m_Normal = normal });
            return hits;
        }

        /// <summary>A sphere or capsule (segment p1-p2, radius) moved along a direction; overlaps at the start report distance 0.</summary>
        private static List<RaycastHit> SweepHits(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
                return hits;
            float limit = float.IsInfinity(maxDistance) ? 1e5f : maxDistance;
            foreach (Collider c in Live(layerMask, qti))
            {
                Shape target = c.GetShape();
                var moving = new Shape { Kind = 0, A = p1, B = p2, Radius = radius };
                float s = Separation(moving, target, out Vector3 normal, out Vector3 point);
                if (s <= 0f)
                {
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = 0f, m_Point = Vector3.zero, m_Normal = -dir });
                    continue;
                }
                // Conservative advancement: the gap shrinks by at most the distance moved.
                float t = 0f;
                for (int i = 0; i < 100 && t <= limit; i++)
                {
                    moving.A = p1 + dir * t;
                    moving.B = p2 + dir * t;
                    s = Separation(moving, target, out normal, out point);
                    if (s <= 1e-4f)
                    {
                        hits.Add(new RaycastHit { m_Collider = c, m_Distance = t, m_Point = point, m_Normal = normal });
                        break;
                    }
                    t += s;
                }
            }
            return hits;
        }

        private static List<Collider> Overlaps(Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction qti)
        {
            var query = new Shape { Kind = 0, A = p0, B = p1, Radius = radius };
            var result = new List<Collider>();
            foreach (Collider c in Live(layerMask, qti))
                if (Separation(query, c.GetShape(), out _, out _) <= 0f)
                    result.Add(c);
            return result;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit nearest)
        {
            nearest = default;
            bool found = false;
            foreach (RaycastHit h in hits)
                if (!found || h.m_Distance < nearest.m_Distance)
                {
                    nearest = h;
                    found = true;
                }
            return found;
        }

        private static int Fill<T>(List<T> items, T[] results)
        {
            int n = Math.Min(items.Count, results.Length);
            for (int i = 0; i < n; i++)
                results[i] = items[i];
            return n;
        }

        // ---- geometry ----

        internal static Bounds ShapeBounds(Shape s)
        {
            if (s.Kind == 0)
            {
                var b = new Bounds(s.A, Vector3.zero);
                b.Encapsulate(s.B);
                b.Expand(s.Radius * 2f);
                return b;
            }
            var box = new Bounds(s.Center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(s.Center + s.Rotation * new Vector3((i & 1) == 0 ? -s.HalfExtents.x : s.HalfExtents.x, (i & 2) == 0 ? -s.HalfExtents.y : s.HalfExtents.y, (i & 4) == 0 ? -s.HalfExtents.z : s.HalfExtents.z));
            return box;
        }

        internal static Vector3 ClosestPointOnShape(Shape s, Vector3 p)
        {
            if (s.Kind == 1)
                return ClosestOnBox(s, p);
            Vector3 core = ClosestOnSegment(s.A, s.B, p);
            Vector3 d = p - core;
            return d.magnitude <= s.Radius ? p : core + d.normalized * s.Radius;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f)
                return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        private static Vector3 ClosestOnBox(Shape box, Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(box.Rotation) * (p - box.Center);
            Vector3 h = box.HalfExtents;
            local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return box.Center + box.Rotation * local;
        }

        /// <summary>Closest points of two segments (p on a0-a1, q on b0-b1).</summary>
        private static void ClosestSegmentSegment(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1, out Vector3 p, out Vector3 q)
        {
            Vector3 d1 = a1 - a0, d2 = b1 - b0, r = a0 - b0;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f)
            {
                p = a0;
                q = b0;
                return;
            }
            if (a <= 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            p = a0 + d1 * s;
            q = b0 + d2 * t;
        }

        /// <summary>
        /// Signed gap between two shapes (negative = penetration depth), the unit normal that
        /// pushes the first away from the second, and the contact point on the second.
        /// </summary>
        internal static float Separation(Shape a, Shape b, out Vector3 normal, out Vector3 point)
        {
            if (a.Kind == 1 && b.Kind == 1)
                return BoxBox(a, b, out normal, out point);
            if (a.Kind == 1)
            {
                float s = Separation(b, a, out normal, out point);
                point = point + normal * (s > 0f ? s : 0f);
                normal = -normal;
                return s;
            }
            if (b.Kind == 0)
            {
                ClosestSegmentSegment(a.A, a.B, b.A, b.B, out Vector3 p, out Vector3 q);
                Vector3 d = p - q;
                float dist = d.magnitude;
                normal = dist > 1e-6f ? d / dist : FallbackNormal(a, b);
                point = q + normal * b.Radius;
                return dist - a.Radius - b.Radius;
            }
            return SegmentBox(a, b, out normal, out point);
        }

        private static Vector3 FallbackNormal(Shape a, Shape b)
        {
            Vector3 d = (a.A + a.B) * 0.5f - (b.A + b.B) * 0.5f;
            return d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
        }

        /// <summary>Segment-with-radius against an oriented box, in the box's space.</summary>
        private static float SegmentBox(Shape seg, Shape box, out Vector3 normal, out Vector3 point)
        {
            Quaternion inv = Quaternion.Inverse(box.Rotation);
            Vector3 a = inv * (seg.A - box.Center), b = inv * (seg.B - box.Center);
            Vector3 h = box.HalfExtents;
            // The distance from a point on the segment to the box is convex along the segment.
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (BoxDistance(Vector3.LerpUnclamped(a, b, m1), h) <= BoxDistance(Vector3.LerpUnclamped(a, b, m2), h))
                    hi = m2;
                else
                    lo = m1;
            }
            Vector3 p = Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
            Vector3 clamped = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            Vector3 d = p - clamped;
            float dist = d.magnitude;
            Vector3 localNormal;
            float gap;
            if (dist > 1e-6f)
            {
                localNormal = d / dist;
                gap = dist - seg.Radius;
            }
            else
            {
                // The core is inside: push out through the nearest face.
                float best = float.MaxValue;
                localNormal = Vector3.up;
                for (int axis = 0; axis < 3; axis++)
                {
                    float toPos = h[axis] - p[axis], toNeg = p[axis] + h[axis];
                    if (toPos < best) { best = toPos; localNormal = Vector3.zero; localNormal[axis] = 1f; }
                    if (toNeg < best) { best = toNeg; localNormal = Vector3.zero; localNormal[axis] = -1f; }
                }
                clamped = p + localNormal * best;
                gap = -best - seg.Radius;
            }
            normal = box.Rotation * localNormal;
            point = box.Center + box.Rotation * clamped;
            return gap;
        }

        private static float BoxDistance(Vector3 p, Vector3 h)
        {
            Vector3 q = new Vector3(Mathf.Abs(p.x) - h.x, Mathf.Abs(p.y) - h.y, Mathf.Abs(p.z) - h.z);
            Vector3 outside = new Vector3(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f), Mathf.Max(q.z, 0f));
            return outside.magnitude + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
        }

        /// <summary>Two boxes as axis-aligned bounds of their world corners (plain approximation).</summary>
        private static float BoxBox(Shape a, Shape b, out Vector3 normal, out Vector3 point)
        {
            Bounds ba = ShapeBounds(a), bb = ShapeBounds(b);
            float best = float.MinValue;
            normal = Vector3.up;
            for (int axis = 0; axis < 3; axis++)
            {
                float gapPos = ba.min[axis] - bb.max[axis], gapNeg = bb.min[axis] - ba.max[axis];
                if (gapPos > best) { best = gapPos; normal = Vector3.zero; normal[axis] = 1f; }
                if (gapNeg > best) { best = gapNeg; normal = Vector3.zero; normal[axis] = -1f; }
            }
            point = bb.ClosestPoint(ba.center);
            return best;
        }

        /// <summary>First entry of a ray into a shape; a ray starting inside does not hit.</summary>
        internal static bool RayShape(Shape s, Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (s.Kind == 1)
                return RayBox(s, origin, dir, maxDistance, out t, out normal);
            // Ray against a capsule: the nearest of the end spheres and the side cylinder.
            float best = float.PositiveInfinity;
            Vector3 bestNormal = Vector3.zero;
            if (Separation(new Shape { A = origin, B = origin }, s, out _, out _) < 0f)
                return false;
            foreach (Vector3 c in new[] { s.A, s.B })
                if (RaySphere(origin, dir, c, s.Radius, out float ts) && ts < best)
                {
                    best = ts;
                    bestNormal = (origin + dir * ts - c).normalized;
                }
            Vector3 axis = s.B - s.A;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axis / len;
                Vector3 oc = origin - s.A;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), op = oc - u * Vector3.Dot(oc, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - s.Radius * s.Radius;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(oc + dir * tc, u);
                    if (tc >= 0f && along >= 0f && along <= len && tc < best)
                    {
                        best = tc;
                        Vector3 hit = origin + dir * tc;
                        bestNormal = (hit - (s.A + u * along)).normalized;
                    }
                }
            }
            if (best > maxDistance)
                return false;
            t = best;
            normal = bestNormal;
            return true;
        }

        private static bool RaySphere(Vector3 origin, Vector3 dir, Vector3 center, float radius, out float t)
        {
            Vector3 oc = origin - center;
            float b = Vector3.Dot(oc, dir), c = Vector3.Dot(oc, oc) - radius * radius;
            float disc = b * b - c;
            t = 0f;
            if (disc < 0f)
                return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        private static bool RayBox(Shape box, Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(box.Rotation);
            Vector3 o = inv * (origin - box.Center), d = inv * dir, h = box.HalfExtents;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 n = Vector3.zero;
            t = 0f;
            normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < -h[axis] || o[axis] > h[axis])
                        return false;
                    continue;
                }
                float t1 = (-h[axis] - o[axis]) / d[axis], t2 = (h[axis] - o[axis]) / d[axis];
                float sign = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    sign = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    n = Vector3.zero;
                    n[axis] = sign;
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
            if (tMin < 0f || tMin > maxDistance)
                return false;
            t = tMin;
            normal = box.Rotation * n;
            return true;
        }
    }
}
