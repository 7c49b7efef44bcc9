// Stand-in for Unity's UnityEngine physics (Physics, colliders, Rigidbody, RaycastHit, LayerMask) (the engine is not available here): queries against the enabled colliders' world shapes, bodies move by their velocity, no collision response.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each query collects every registered collider that is alive, enabled, active, on a layer in
    /// the mask and allowed by the trigger setting. It rebuilds that collider's world shape from
    /// its transform at call time and tests the shape analytically. Casts keep either the nearest
    /// hit or all hits, overlap tests collect the colliders that match, and the NonAlloc variants
    /// copy only as many results as the given array holds.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public partial struct LayerMask
    {
        int m_Mask;
        static readonly string[] s_Names = new string[32];
        static LayerMask()
        {
            // The layer names are fixed in this stub, unlike Unity, where NameToLayer and GetMask
            // read the names set in the project's Tags and Layers settings.
            string[] fixedNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain", "item", "ghost",
                "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker",
                "viewblock", "character_net", "character_noenv", "vehicle", "smoke" };
            Array.Copy(fixedNames, s_Names, fixedNames.Length);
        }
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    // World shape of a collider: sphere (a, r), capsule (segment a-b, r) or oriented box (a, rot, half).
    internal struct PhysicsShape
    {
        public int kind; public Vector3 a, b; public float r; public Quaternion rot; public Vector3 half;
        public static PhysicsShape Sphere(Vector3 c, float r) => new PhysicsShape { kind = 0, a = c, b = c, r = r, rot = Quaternion.identity };
        public static PhysicsShape Capsule(Vector3 a, Vector3 b, float r) => new PhysicsShape { kind = 1, a = a, b = b, r = r, rot = Quaternion.identity };
        public static PhysicsShape Box(Vector3 c, Quaternion rot, Vector3 half) => new PhysicsShape { kind = 2, a = c, b = c, rot = rot, half = half };

        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = Vector3.Dot(ab, ab);
            return l < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        public float Distance(Vector3 p)
        {
            switch (kind)
            {
                case 0: return (p - a).magnitude - r;
                case 1: return (p - OnSegment(a, b, p)).magnitude - r;
                default:
                    Vector3 l = Quaternion.Inverse(rot) * (p - a);
                    Vector3 q = new Vector3(Mathf.Abs(l.x) - half.x, Mathf.Abs(l.y) - half.y, Mathf.Abs(l.z) - half.z);
                    return Vector3.Max(q, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
            }
        }
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (Distance(p) <= 0f) return p;
            switch (kind)
            {
                case 0: return a + (p - a).normalized * r;
                case 1: { Vector3 s = OnSegment(a, b, p); return s + (p - s).normalized * r; }
                default:
                    Vector3 l = Quaternion.Inverse(rot) * (p - a);
                    l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                    return a + rot * l;
            }
        }
        public Vector3 Normal(Vector3 p)
        {
            switch (kind)
            {
                case 0: return (p - a).normalized;
                case 1: return (p - OnSegment(a, b, p)).normalized;
                default:
                    if (Distance(p) > 1E-4f) return (p - ClosestPoint(p)).normalized;
                    Vector3 l = Quaternion.Inverse(rot) * (p - a);
                    int axis = 0; float best = float.NegativeInfinity;
                    for (int i = 0; i < 3; i++) { float d = Mathf.Abs(l[i]) - half[i]; if (d > best) { best = d; axis = i; } }
                    Vector3 n = Vector3.zero; n[axis] = l[axis] >= 0f ? 1f : -1f;
                    return rot * n;
            }
        }
        public Bounds bounds
        {
            get
            {
                switch (kind)
                {
                    case 0: return new Bounds(a, Vector3.one * (2f * r));
                    case 1: { var bb = new Bounds(a, Vector3.one * (2f * r)); bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r))); return bb; }
                    default:
                        Vector3 x = rot * Vector3.right, y = rot * Vector3.up, z = rot * Vector3.forward;
                        var e = new Vector3(
                            Mathf.Abs(x.x) * half.x + Mathf.Abs(y.x) * half.y + Mathf.Abs(z.x) * half.z,
                            Mathf.Abs(x.y) * half.x + Mathf.Abs(y.y) * half.y + Mathf.Abs(z.y) * half.z,
                            Mathf.Abs(x.z) * half.x + Mathf.Abs(y.z) * half.y + Mathf.Abs(z.z) * half.z);
                        return new Bounds(a, e * 2f);
                }
            }
        }

        // First contact of a sphere of radius `radius` moving from o along the unit direction d (radius 0: a ray).
        public bool Cast(Vector3 o, Vector3 d, float radius, out float t)
        {
            switch (kind)
            {
                case 0: return RaySphere(o, d, a, r + radius, out t);
                case 1: return RayCapsule(o, d, a, b, r + radius, out t);
                default:
                    if (radius <= 0f) return RayBox(o, d, a, rot, half, out t);
                    t = float.PositiveInfinity; bool hit = false;
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 h = half; h[i] += radius;
                        if (RayBox(o, d, a, rot, h, out float ti) && ti < t) { t = ti; hit = true; }
                    }
                    for (int axis = 0; axis < 3; axis++)
                        for (int s1 = -1; s1 <= 1; s1 += 2)
                            for (int s2 = -1; s2 <= 1; s2 += 2)
                            {
                                int i1 = (axis + 1) % 3, i2 = (axis + 2) % 3;
                                Vector3 p = Vector3.zero; p[i1] = s1 * half[i1]; p[i2] = s2 * half[i2];
                                Vector3 q = p; p[axis] = -half[axis]; q[axis] = half[axis];
                                if (RayCapsule(o, d, a + rot * p, a + rot * q, radius, out float ti) && ti < t) { t = ti; hit = true; }
                            }
                    if (!hit) t = 0f;
                    return hit;
            }
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc > 0f && b > 0f) return false;
            float h = b * b - cc; if (h < 0f) return false;
            t = -b - Mathf.Sqrt(h);
            return t >= 0f;
        }
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float r, out float t)
        {
            t = float.PositiveInfinity; bool hit = false;
            Vector3 ba = pb - pa, oa = o - pa;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1E-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float A = baba - bard * bard, B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - r * r * baba;
                if (A > 1E-9f * baba)
                {
                    float h = B * B - A * C;
                    if (h >= 0f)
                    {
                        float tc = (-B - Mathf.Sqrt(h)) / A, y = baoa + tc * bard;
                        if (tc >= 0f && y > 0f && y < baba) { t = tc; hit = true; }
                    }
                }
            }
            if (RaySphere(o, d, pa, r, out float t1) && t1 < t) { t = t1; hit = true; }
            if (RaySphere(o, d, pb, r, out float t2) && t2 < t) { t = t2; hit = true; }
            if (!hit) t = 0f;
            return hit;
        }
        static bool RayBox(Vector3 o, Vector3 d, Vector3 c, Quaternion rot, Vector3 half, out float t)
        {
            t = 0f;
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - c), ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1E-12f) { if (Mathf.Abs(lo[i]) > half[i]) return false; continue; }
                float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
            }
            if (tmin > tmax || tmin < 0f) return false;
            t = tmin;
            return true;
        }

        // Smallest signed distance from this shape to the points of segment p0-p1 (convex in the segment parameter).
        public float SegmentDistance(Vector3 p0, Vector3 p1)
        {
            if ((p1 - p0).sqrMagnitude < 1E-12f) return Distance(p0);
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 48; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.LerpUnclamped(p0, p1, m1)) <= Distance(Vector3.LerpUnclamped(p0, p1, m2))) hi = m2; else lo = m1;
            }
            return Mathf.Min(Distance(Vector3.LerpUnclamped(p0, p1, (lo + hi) * 0.5f)), Mathf.Min(Distance(p0), Distance(p1)));
        }

        public bool OverlapsSphere(Vector3 c, float radius) => Distance(c) <= radius;
        public bool OverlapsCapsule(Vector3 p0, Vector3 p1, float radius) => SegmentDistance(p0, p1) <= radius;
        public bool OverlapsBox(Vector3 c, Quaternion orientation, Vector3 halfExtents)
        {
            PhysicsShape box = Box(c, orientation, halfExtents);
            switch (kind)
            {
                case 0: return box.Distance(a) <= r;
                case 1: return box.SegmentDistance(a, b) <= r;
                default:
                    Vector3[] ax = { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
                    Vector3[] bx = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
                    var axes = new List<Vector3>(ax); axes.AddRange(bx);
                    foreach (Vector3 u in ax) foreach (Vector3 v in bx) axes.Add(Vector3.Cross(u, v));
                    Vector3 dc = c - a;
                    foreach (Vector3 l in axes)
                    {
                        if (l.sqrMagnitude < 1E-10f) continue;
                        float ra = 0f, rb = 0f;
                        for (int i = 0; i < 3; i++) { ra += half[i] * Mathf.Abs(Vector3.Dot(ax[i], l)); rb += halfExtents[i] * Mathf.Abs(Vector3.Dot(bx[i], l)); }
                        if (Mathf.Abs(Vector3.Dot(dc, l)) > ra + rb) return false;
                    }
                    return true;
            }
        }
    }

    public partial class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;
        public Bounds bounds => TryGetShape(out PhysicsShape s) ? s.bounds : new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => TryGetShape(out PhysicsShape s) ? s.ClosestPoint(position) : position;
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.CastCollider(this, ray.origin, ray.direction, 0f, maxDistance, out hitInfo);
        internal virtual bool TryGetShape(out PhysicsShape shape) { shape = default; return false; }
        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
    }

    public sealed partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Vector3 s = Vector3.Scale(size, transform.lossyScale);
            shape = PhysicsShape.Box(transform.TransformPoint(center), transform.rotation, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f);
            return true;
        }
    }

    public sealed partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = PhysicsShape.Sphere(transform.TransformPoint(center), radius * MaxAbs(transform.lossyScale));
            return true;
        }
    }

    public sealed partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Vector3 ls = transform.lossyScale, axis = Vector3.zero;
            int d = Mathf.Clamp(direction, 0, 2); axis[d] = 1f;
            float r = radius * Mathf.Max(Mathf.Abs(ls[(d + 1) % 3]), Mathf.Abs(ls[(d + 2) % 3]));
            float halfLen = Mathf.Max(height * Mathf.Abs(ls[d]) * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis;
            shape = PhysicsShape.Capsule(c - w * halfLen, c + w * halfLen, r);
            return true;
        }
    }

    public sealed partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// A mesh collider is tested here as the world-axis-aligned box around its mesh bounds,
        /// whether or not it is convex, unlike Unity, which tests against the mesh itself or its
        /// convex hull.
        /// </summary>
        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = default;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds; Matrix4x4 m = transform.localToWorldMatrix;
            var world = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
            shape = PhysicsShape.Box(world.center, Quaternion.identity, world.extents);
            return true;
        }
    }

    public sealed partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// These set the transform at once in this stub, unlike Unity, where MovePosition and
        /// MoveRotation take effect during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }

    public partial class Joint : Component
    {
    }

    public partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();

        internal static void Reset() { gravity = new Vector3(0f, -9.81f, 0f); queriesHitTriggers = true; s_Ignored.Clear(); }

        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in EngineLoop.s_Bodies.ToArray())
            {
                if (rb.m_Destroyed || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                Transform t = rb.transform;
                t.position += rb.velocity * dt;
                Vector3 w = rb.angularVelocity;
                if (w.sqrMagnitude > 0f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            }
        }

        /// <summary>
        /// This is empty in this stub, unlike Unity, which pushes pending Transform changes to the
        /// physics scene. Here every query reads the transforms directly, so nothing is ever
        /// pending.
        /// </summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            var key = PairKey(collider1, collider2);
            if (ignore) s_Ignored.Add(key); else s_Ignored.Remove(key);
        }
        static (int, int) PairKey(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }

        static bool Accept(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.m_Destroyed || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) return false;
            if (((1 << c.gameObject.layer) & layerMask) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }
        static IEnumerable<(Collider c, PhysicsShape s)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in EngineLoop.s_Colliders.ToArray())
                if (Accept(c, layerMask, q) && c.TryGetShape(out PhysicsShape s)) yield return (c, s);
        }

        internal static bool CastCollider(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (direction.sqrMagnitude < 1E-12f || !c.TryGetShape(out PhysicsShape s)) return false;
            Vector3 d = direction.normalized;
            if (s.Distance(origin) < radius || !s.Cast(origin, d, radius, out float t) || t > maxDistance) return false;
            Vector3 center = origin + d * t, point = s.ClosestPoint(center);
            Vector3 n = radius > 0f && (center - point).sqrMagnitude > 1E-12f ? (center - point).normalized : s.Normal(point);
            hit = new RaycastHit { point = point, normal = n, distance = t, collider = c };
            return true;
        }

        static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool initialOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits;
            foreach (var (c, s) in Candidates(layerMask, q))
            {
                if (s.Distance(origin) < radius || (radius <= 0f && s.Distance(origin) < 0f))
                {
                    if (initialOverlaps) hits.Add(new RaycastHit { point = Vector3.zero, normal = -direction.normalized, distance = 0f, collider = c });
                    continue;
                }
                if (CastCollider(c, origin, direction, radius, maxDistance, out RaycastHit h)) hits.Add(h);
            }
            return hits;
        }
        static bool CastNearest(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default; bool found = false;
            foreach (RaycastHit h in CastAll(origin, radius, direction, maxDistance, layerMask, q, false))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }
        static int Fill<T>(List<T> found, T[] results) { int n = Math.Min(found.Count, results.Length); for (int i = 0; i < n; i++) results[i] = found[i]; return n; }

        public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(origin, direction, out _, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastNearest(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray.origin, ray.direction, out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) => RaycastAll(origin, direction, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results) => RaycastNonAlloc(origin, direction, results, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance) => RaycastNonAlloc(origin, direction, results, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) => RaycastNonAlloc(origin, direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo) => SphereCast(origin, radius, direction, out hitInfo, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => SphereCast(origin, radius, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastNearest(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance) => SphereCastAll(origin, radius, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) => SphereCastAll(origin, radius, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results) => SphereCastNonAlloc(origin, radius, direction, results, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance) => SphereCastNonAlloc(origin, radius, direction, results, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) => SphereCastNonAlloc(origin, radius, direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool Linecast(Vector3 start, Vector3 end) => Linecast(start, end, out _, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, out _, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) => Linecast(start, end, out hitInfo, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) => Linecast(start, end, out hitInfo, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        static List<Collider> Overlap(Func<PhysicsShape, bool> test, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var (c, s) in Candidates(layerMask, q)) if (test(s)) found.Add(c);
            return found;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Overlap(s => s.OverlapsSphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results) => OverlapSphereNonAlloc(position, radius, results, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) => OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(Overlap(s => s.OverlapsSphere(position, radius), layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius) => OverlapCapsule(point0, point1, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask) => OverlapCapsule(point0, point1, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Overlap(s => s.OverlapsCapsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results) => OverlapCapsuleNonAlloc(point0, point1, radius, results, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask) => OverlapCapsuleNonAlloc(point0, point1, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(Overlap(s => s.OverlapsCapsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => OverlapBox(center, halfExtents, orientation, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) => OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Overlap(s => s.OverlapsBox(center, orientation, halfExtents), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation) => OverlapBoxNonAlloc(center, halfExtents, results, orientation, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask) => OverlapBoxNonAlloc(center, halfExtents, results, orientation, mask, QueryTriggerInteraction.UseGlobal);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction) => Fill(Overlap(s => s.OverlapsBox(center, orientation, halfExtents), mask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius) => CheckSphere(position, radius, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => CheckSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Overlap(s => s.OverlapsSphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius) => CheckCapsule(start, end, radius, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask) => CheckCapsule(start, end, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Overlap(s => s.OverlapsCapsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => CheckBox(center, halfExtents, Quaternion.identity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => CheckBox(center, halfExtents, orientation, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask) => CheckBox(center, halfExtents, orientation, layermask, QueryTriggerInteraction.UseGlobal);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction) => Overlap(s => s.OverlapsBox(center, orientation, halfExtents), layermask, queryTriggerInteraction).Count > 0;
    }
}
