// Stand-in for Unity's 2D physics: colliders (box, circle, capsule, polygon, edge), rigidbodies
// that move by their velocity, and the Physics2D queries (ray and circle casts, overlaps,
// distance) answered geometrically over the colliders present.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum CapsuleDirection2D { Vertical, Horizontal }

    /// <summary>A collider's world shape: rounded segments, plus a filled outline where it has one.</summary>
    internal sealed class Shape
    {
        internal readonly List<(Vector2 a, Vector2 b, float r)> Segments = new List<(Vector2, Vector2, float)>();
        internal readonly List<Vector2[]> Solids = new List<Vector2[]>();

        internal static Vector2 Closest(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / l);
        }

        internal bool InSolid(Vector2 p)
        {
            foreach (Vector2[] poly in Solids)
            {
                bool inside = false;
                for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                    if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                        inside = !inside;
                if (inside) return true;
            }
            return false;
        }

        /// <summary>Signed distance from a point to the shape (negative inside).</summary>
        internal float Distance(Vector2 p, out Vector2 closest)
        {
            float best = float.PositiveInfinity; closest = p;
            foreach (var s in Segments)
            {
                Vector2 c = Closest(p, s.a, s.b);
                float d = (p - c).magnitude - s.r;
                if (d < best) { best = d; Vector2 n = (p - c).magnitude > 1e-6f ? (p - c).normalized : Vector2.up; closest = c + n * s.r; }
            }
            if (InSolid(p)) { best = -Mathf.Abs(best); }
            return best;
        }

        internal bool Contains(Vector2 p) { return Distance(p, out Vector2 _) <= 0f; }

        /// <summary>The first point where a circle of castRadius moving from o along d touches the shape.</summary>
        internal bool Cast(Vector2 o, Vector2 d, float max, float castRadius, out float t, out Vector2 normal, out Vector2 point)
        {
            t = float.PositiveInfinity; normal = -d; point = o;
            if (Distance(o, out Vector2 near) <= castRadius)
            {
                t = 0f; point = castRadius > 0f ? near : o;
                if (!InSolid(o) && (o - near).sqrMagnitude > 1e-12f) normal = (o - near).normalized;
                return true;
            }
            foreach (var s in Segments)
            {
                float r = s.r + castRadius;
                if (!RaySegment(o, d, s.a, s.b, r, out float hit) || hit > max || hit >= t) continue;
                t = hit;
                Vector2 centre = o + d * hit;
                Vector2 c = Closest(centre, s.a, s.b);
                Vector2 n = centre - c;
                if (n.sqrMagnitude < 1e-12f) { Vector2 ab = (s.b - s.a).normalized; n = new Vector2(-ab.y, ab.x); if (Vector2.Dot(n, d) > 0f) n = -n; }
                normal = n.normalized;
                point = c + normal * s.r;
            }
            return !float.IsPositiveInfinity(t);
        }

        private static bool RaySegment(Vector2 o, Vector2 d, Vector2 a, Vector2 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            if (r > 1e-6f)
            {
                Circle(o, d, a, r, ref t);
                Circle(o, d, b, r, ref t);
            }
            Vector2 ab = b - a; float len = ab.magnitude;
            if (len < 1e-6f) return !float.IsPositiveInfinity(t);
            Vector2 u = ab / len, n = new Vector2(-u.y, u.x);
            foreach (float side in r > 1e-6f ? new[] { r, -r } : new[] { 0f })
            {
                Vector2 start = a + n * side;
                float denom = Vector2.Dot(d, n);
                if (Mathf.Abs(denom) < 1e-9f) continue;
                float hit = Vector2.Dot(start - o, n) / denom;
                if (hit < 0f) continue;
                float along = Vector2.Dot(o + d * hit - start, u);
                if (along >= 0f && along <= len && hit < t) t = hit;
            }
            return !float.IsPositiveInfinity(t);
        }

        private static void Circle(Vector2 o, Vector2 d, Vector2 c, float r, ref float t)
        {
            Vector2 m = o - c;
            float b = Vector2.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc > 0f && b > 0f) return;
            float disc = b * b - cc;
            if (disc < 0f) return;
            float hit = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            if (hit < t) t = hit;
        }

        internal static float Between(Shape a, Shape b, out Vector2 pointA, out Vector2 pointB)
        {
            float best = float.PositiveInfinity; pointA = pointB = Vector2.zero;
            foreach (var s in a.Segments)
                foreach (var q in b.Segments)
                {
                    SegmentClosest(s.a, s.b, q.a, q.b, out Vector2 pa, out Vector2 pb);
                    float d = (pa - pb).magnitude - s.r - q.r;
                    if (d < best)
                    {
                        best = d;
                        Vector2 n = (pb - pa).sqrMagnitude > 1e-12f ? (pb - pa).normalized : Vector2.up;
                        pointA = pa + n * s.r; pointB = pb - n * q.r;
                    }
                }
            bool inside = a.Segments.Any(s => b.InSolid(s.a)) || b.Segments.Any(s => a.InSolid(s.a));
            if (inside) best = -Mathf.Abs(best);
            return best;
        }

        private static void SegmentClosest(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2, out Vector2 c1, out Vector2 c2)
        {
            if (SegmentsCross(p1, q1, p2, q2, out Vector2 x)) { c1 = c2 = x; return; }
            Vector2 best1 = p1, best2 = Closest(p1, p2, q2);
            float bestD = (best1 - best2).sqrMagnitude;
            void Try(Vector2 a, Vector2 b) { float d = (a - b).sqrMagnitude; if (d < bestD) { bestD = d; best1 = a; best2 = b; } }
            Try(q1, Closest(q1, p2, q2));
            Try(Closest(p2, p1, q1), p2);
            Try(Closest(q2, p1, q1), q2);
            c1 = best1; c2 = best2;
        }

        private static bool SegmentsCross(Vector2 p, Vector2 p2, Vector2 q, Vector2 q2, out Vector2 x)
        {
            x = Vector2.zero;
            Vector2 r = p2 - p, s = q2 - q;
            float denom = r.x * s.y - r.y * s.x;
            if (Mathf.Abs(denom) < 1e-12f) return false;
            float t = ((q.x - p.x) * s.y - (q.y - p.y) * s.x) / denom;
            float u = ((q.x - p.x) * r.y - (q.y - p.y) * r.x) / denom;
            if (t < 0f || t > 1f || u < 0f || u > 1f) return false;
            x = p + r * t;
            return true;
        }

        internal Bounds Bounds()
        {
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity), max = -min;
            foreach (var s in Segments)
                foreach (Vector2 p in new[] { s.a, s.b })
                {
                    min = new Vector2(Mathf.Min(min.x, p.x - s.r), Mathf.Min(min.y, p.y - s.r));
                    max = new Vector2(Mathf.Max(max.x, p.x + s.r), Mathf.Max(max.y, p.y + s.r));
                }
            if (Segments.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            return new Bounds((Vector3)((min + max) * 0.5f), (Vector3)(max - min));
        }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }

        public Rigidbody2D attachedRigidbody { get { return GetComponentInParent<Rigidbody2D>(); } }

        public Bounds bounds { get { return WorldShape().Bounds(); } }

        public bool OverlapPoint(Vector2 point) { return WorldShape().Contains(point); }

        public Vector2 ClosestPoint(Vector2 point)
        {
            return WorldShape().Distance(point, out Vector2 closest) <= 0f ? point : closest;
        }

        internal Vector2 World(Vector2 local) { return transform.TransformPoint(local + offset); }

        internal float WorldScale
        {
            get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)); }
        }

        internal abstract Shape WorldShape();

        internal static Shape Outline(Vector2[] points, float radius, bool closed)
        {
            Shape shape = new Shape();
            int count = closed ? points.Length : points.Length - 1;
            for (int i = 0; i < count; i++) shape.Segments.Add((points[i], points[(i + 1) % points.Length], radius));
            if (points.Length == 1) shape.Segments.Add((points[0], points[0], radius));
            if (closed && points.Length > 2) shape.Solids.Add(points);
            return shape;
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }

        internal override Shape WorldShape()
        {
            Vector2 h = size * 0.5f;
            return Outline(new[] { World(new Vector2(-h.x, -h.y)), World(new Vector2(h.x, -h.y)), World(new Vector2(h.x, h.y)), World(new Vector2(-h.x, h.y)) }, edgeRadius * WorldScale, true);
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape WorldShape()
        {
            Shape shape = new Shape();
            Vector2 c = World(Vector2.zero);
            shape.Segments.Add((c, c, radius * WorldScale));
            return shape;
        }
    }

    public sealed class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            Vector2 world = new Vector2(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y));
            bool vertical = direction == CapsuleDirection2D.Vertical;
            float r = (vertical ? world.x : world.y) * 0.5f;
            float half = Mathf.Max(0f, (vertical ? world.y : world.x) * 0.5f - r);
            Vector2 centre = World(Vector2.zero);
            Vector2 axis = (Vector2)(transform.rotation * (vertical ? Vector3.up : Vector3.right));
            Shape shape = new Shape();
            shape.Segments.Add((centre - axis * half, centre + axis * half, r));
            return shape;
        }
    }

    public sealed class PolygonCollider2D : Collider2D
    {
        private readonly List<Vector2[]> paths = new List<Vector2[]> { new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) } };

        public int pathCount
        {
            get { return paths.Count; }
            set { while (paths.Count < value) paths.Add(new Vector2[0]); while (paths.Count > value) paths.RemoveAt(paths.Count - 1); }
        }

        public Vector2[] GetPath(int index) { return (Vector2[])paths[index].Clone(); }

        internal override Shape WorldShape()
        {
            Shape shape = new Shape();
            foreach (Vector2[] path in paths)
            {
                Shape part = Outline(path.Select(World).ToArray(), 0f, true);
                shape.Segments.AddRange(part.Segments);
                shape.Solids.AddRange(part.Solids);
            }
            return shape;
        }
    }

    public sealed class EdgeCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        public float edgeRadius { get; set; }

        internal override Shape WorldShape() { return Outline(points.Select(World).ToArray(), edgeRadius * WorldScale, false); }
    }

    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool simulated { get; set; } = true;

        public Vector2 position { get { return transform.position; } set { transform.position = new Vector3(value.x, value.y, transform.position.z); } }
        public float rotation { get { return transform.eulerAngles.z; } set { transform.rotation = Quaternion.Euler(0f, 0f, value); } }

        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            velocity += mode == ForceMode2D.Impulse ? force / Mathf.Max(1e-4f, mass) : force / Mathf.Max(1e-4f, mass) * Time.fixedDeltaTime;
        }

        /// <summary>Moves dynamic bodies by their velocity; there is no contact solver.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody2D body in Resources.FindObjectsOfTypeAll<Rigidbody2D>())
            {
                if (!body.simulated || body.bodyType != RigidbodyType2D.Dynamic || !body.gameObject.activeInHierarchy) continue;
                body.position += body.velocity * dt;
                if (body.angularVelocity != 0f) body.rotation += body.angularVelocity * dt;
            }
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public Vector2 centroid { get; set; }
        public float distance { get; set; }
        public Rigidbody2D rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }

        public static implicit operator bool(RaycastHit2D hit) { return hit.collider != null; }
    }

    public struct ColliderDistance2D
    {
        public float distance { get; set; }
        public Vector2 pointA { get; set; }
        public Vector2 pointB { get; set; }
        public Vector2 normal { get; set; }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~4;

        private static IEnumerable<Collider2D> Candidates(int layerMask)
        {
            foreach (Collider2D c in Resources.FindObjectsOfTypeAll<Collider2D>())
            {
                if (!c.isActiveAndEnabled) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance) { return RaycastAll(origin, direction, distance, DefaultRaycastLayers); }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            return Cast(origin, 0f, direction, distance, layerMask);
        }

        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
        {
            return Cast(origin, Mathf.Max(0f, radius), direction, distance, layerMask);
        }

        private static RaycastHit2D[] Cast(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
        {
            Vector2 d = direction.normalized;
            if (d.sqrMagnitude < 1e-12f) d = Vector2.right;
            if (float.IsNaN(distance) || distance < 0f) distance = 0f;
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Candidates(layerMask))
            {
                Shape shape = c.WorldShape();
                if (!shape.Cast(origin, d, distance, radius, out float t, out Vector2 normal, out Vector2 point)) continue;
                hits.Add(new RaycastHit2D
                {
                    collider = c, distance = t, point = point, normal = normal, centroid = origin + d * t,
                });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) { return OverlapCircleAll(point, radius, DefaultRaycastLayers); }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            return Candidates(layerMask).Where(c => c.WorldShape().Distance(point, out Vector2 _) <= radius).ToArray();
        }

        public static Collider2D[] OverlapPointAll(Vector2 point) { return OverlapPointAll(point, DefaultRaycastLayers); }

        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask)
        {
            return Candidates(layerMask).Where(c => c.OverlapPoint(point)).ToArray();
        }

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle) { return OverlapBoxAll(point, size, angle, DefaultRaycastLayers); }

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask)
        {
            Quaternion r = Quaternion.Euler(0f, 0f, angle);
            Vector2 h = size * 0.5f;
            Vector2[] corners = { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) };
            Shape box = Collider2D.Outline(corners.Select(c => point + (Vector2)(r * (Vector3)c)).ToArray(), 0f, true);
            return Candidates(layerMask).Where(c => Shape.Between(box, c.WorldShape(), out Vector2 _, out Vector2 _) <= 0f).ToArray();
        }

        public static ColliderDistance2D Distance(Collider2D colliderA, Collider2D colliderB)
        {
            float d = Shape.Between(colliderA.WorldShape(), colliderB.WorldShape(), out Vector2 a, out Vector2 b);
            Vector2 n = (b - a).sqrMagnitude > 1e-12f ? (b - a).normalized : Vector2.up;
            return new ColliderDistance2D { distance = d, pointA = a, pointB = b, normal = d < 0f ? -n : n };
        }

        public static void SyncTransforms() { }
    }
}
