// Stand-in for UnityEngine's physics queries: colliders, RaycastHit, Physics, LayerMask (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;

        // Distance along the ray (unit direction) to where it enters the shape, from outside; or false.
        internal virtual bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) { t = 0; n = Vector3.zero; return false; }
        internal virtual bool Overlaps(Vector3 c, float r) => false;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !Hit(ray.origin, ray.direction, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * t, normal = n, distance = t, collider = this };
            return true;
        }

        internal static bool Sphere(Vector3 o, Vector3 d, Vector3 c, float r, float max, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), k = Vector3.Dot(oc, oc) - r * r, h = b * b - k;
            t = h < 0 ? -1 : -b - (float)Math.Sqrt(h);
            return k > 0 && t >= 0 && t <= max;
        }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        // Tested in the collider's local space: a slab test against centre +- size/2.
        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Transform tr = transform;
            Vector3 lo = tr.InverseTransformPoint(o), ld = tr.InverseTransformPoint(o + d) - lo;
            Vector3 min = center - size * 0.5f, mx = center + size * 0.5f;
            float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float p = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, v = i == 0 ? ld.x : i == 1 ? ld.y : ld.z;
                float a = i == 0 ? min.x : i == 1 ? min.y : min.z, b = i == 0 ? mx.x : i == 1 ? mx.y : mx.z;
                if (Math.Abs(v) < 1e-9f) { if (p < a || p > b) { t = 0; n = Vector3.zero; return false; } continue; }
                float t1 = (a - p) / v, t2 = (b - p) / v, s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tin) { tin = t1; axis = i; sign = s; }
                tout = Math.Min(tout, t2);
            }
            t = tin;
            Vector3 ln = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            Vector3 ls = tr.lossyScale;
            n = tr.TransformDirection(new Vector3(ln.x / ls.x, ln.y / ls.y, ln.z / ls.z)).normalized;
            return axis >= 0 && tin <= tout && tin >= 0 && tin <= max;
        }

        internal override bool Overlaps(Vector3 c, float r)
        {
            Vector3 l = transform.InverseTransformPoint(c), h = size * 0.5f;
            Vector3 q = new Vector3(Mathf.Clamp(l.x, center.x - h.x, center.x + h.x), Mathf.Clamp(l.y, center.y - h.y, center.y + h.y),
                Mathf.Clamp(l.z, center.z - h.z, center.z + h.z));
            return (transform.TransformPoint(q) - c).sqrMagnitude <= r * r;
        }
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;

        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Vector3 c = transform.TransformPoint(center);
            bool hit = Sphere(o, d, c, WorldRadius, max, out t);
            n = (o + d * t - c).normalized;
            return hit;
        }
        internal override bool Overlaps(Vector3 c, float r) => (transform.TransformPoint(center) - c).magnitude <= r + WorldRadius;
    }

    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public int direction { get; set; } = 1;

        // The end points of the axis segment and the radius, in world space.
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale, axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float sa = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float so = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y))
                : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * so;
            float half = Math.Max(0f, height * sa * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis);
            a = c - w * half;
            b = c + w * half;
        }

        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            if (Overlaps(o, 0f)) { t = 0; n = Vector3.zero; return false; }
            t = float.PositiveInfinity;
            Vector3 ba = b - a, oa = o - a, c = a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard, qb = baba * Vector3.Dot(d, oa) - baoa * bard, qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
            float h = qb * qb - qa * qc;
            if (qa > 1e-9f && h >= 0)
            {
                float tb = (-qb - (float)Math.Sqrt(h)) / qa, y = baoa + tb * bard;
                if (tb >= 0 && y > 0 && y < baba) { t = tb; c = a + ba * (y / baba); }
            }
            if (Sphere(o, d, a, r, max, out float ta) && ta < t) { t = ta; c = a; }
            if (Sphere(o, d, b, r, max, out float tb2) && tb2 < t) { t = tb2; c = b; }
            n = (o + d * t - c).normalized;
            return t <= max;
        }

        internal override bool Overlaps(Vector3 p, float r2)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ba = b - a;
            float k = ba.sqrMagnitude < 1e-12f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ba) / ba.sqrMagnitude);
            return (p - (a + ba * k)).magnitude <= r + r2;
        }
    }

    // An infinite heightfield (glue: heightAt(x, z) gives the ground height).
    public class TerrainCollider : Collider
    {
        public Func<float, float, float> heightAt;

        internal override bool Hit(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            if (heightAt == null) return false;
            float Above(float s) { Vector3 p = o + d * s; return p.y - heightAt(p.x, p.z); }
            // The ray length is capped at 2000 here, so ground beyond that is missed even when max
            // is larger.
            float f = Above(0), end = Math.Min(max, 2000f);
            if (f < 0) return false;
            if (d.x * d.x + d.z * d.z < 1e-10f)
            {
                if (d.y >= 0 || f > end) return false;
                t = f;
            }
            else
            {
                float s0 = 0, s1 = 0, f1 = f;
                while (f1 >= 0)
                {
                    if (s1 >= end) return false;
                    s0 = s1;
                    s1 = Math.Min(end, s1 + Math.Max(0.25f, f1 * 0.25f));
                    f1 = Above(s1);
                }
                for (int i = 0; i < 24; i++)
                {
                    float m = (s0 + s1) * 0.5f;
                    if (Above(m) >= 0) s0 = m; else s1 = m;
                }
                t = s0;
            }
            Vector3 q = o + d * t;
            const float e = 0.1f;
            n = new Vector3(heightAt(q.x - e, q.z) - heightAt(q.x + e, q.z), 2 * e, heightAt(q.x, q.z - e) - heightAt(q.x, q.z + e)).normalized;
            return true;
        }

        /// <summary>
        /// Unity's TerrainCollider reads a TerrainData heightmap of finite size; this one has no
        /// bounds, asks heightAt, and with heightAt unset it neither hits nor overlaps.
        /// </summary>
        internal override bool Overlaps(Vector3 c, float r) => heightAt != null && c.y - r <= heightAt(c.x, c.z);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Always the collider's own transform here; Unity gives the transform of the attached
        /// Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        // Every enabled collider on a live object active in the hierarchy whose layer is in the mask.
        static IEnumerable<Collider> Colliders(int layerMask) =>
            Engine.s_objects.Where(g => g && (layerMask & (1 << g.layer)) != 0 && g.activeInHierarchy)
                .SelectMany(g => g.m_comps.OfType<Collider>()).Where(c => c.enabled);

        static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < 0.5f) return hits;
            foreach (Collider c in Colliders(layerMask).ToList())
                if (c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers)
        {
            List<RaycastHit> all = Hits(origin, direction, maxDistance, layerMask);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Count > 0;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers) =>
            Colliders(layerMask).Any(c => c.Overlaps(position, radius));
    }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            // The layer names are fixed here, while Unity reads them from the project's layer
            // settings; NameToLayer gives -1 for any name not listed.
            foreach (var (n, i) in new[] { ("Default", 0), ("TransparentFX", 1), ("Ignore Raycast", 2), ("Water", 4), ("UI", 5),
                ("character", 9), ("piece", 10), ("terrain", 11), ("item", 12), ("static_solid", 15), ("piece_nonsolid", 16),
                ("Default_small", 20), ("vehicle", 28) })
                s_names[i] = n;
        }
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }
}
