// Stand-in for the engine's physics components (engine): colliders, bodies and joints keep what is set; shapes answer bounds, closest points and overlap depth, nothing is simulated.
using System;

namespace UnityEngine
{
    // Shape arithmetic shared by the colliders and Physics. A "point map" takes a local point to
    // world space: transform.TransformPoint for the live pose, or a given position/rotation/scale.
    internal static class Shape
    {
        internal static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
        internal static float MaxAbs(float a, float b) { return Mathf.Max(Mathf.Abs(a), Mathf.Abs(b)); }
        internal static Func<Vector3, Vector3> At(Vector3 p, Quaternion r, Vector3 s) { return v => p + r * Vector3.Scale(s, v); }

        // World AABB of the local box c ± e: all eight corners mapped, then enclosed.
        internal static Bounds Corners(Func<Vector3, Vector3> point, Vector3 c, Vector3 e)
        {
            Bounds b = new Bounds(point(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(point(c + Vector3.Scale(e, new Vector3((i & 1) != 0 ? 1f : -1f, (i & 2) != 0 ? 1f : -1f, (i & 4) != 0 ? 1f : -1f))));
            return b;
        }

        // Nearest point of the ball (c, r) to p; p itself when inside.
        internal static Vector3 Toward(Vector3 c, Vector3 p, float r)
        {
            Vector3 d = p - c;
            float m = d.magnitude;
            return m <= r ? p : c + d * (r / m);
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public Bounds bounds { get { return WorldBox(transform.TransformPoint, transform.lossyScale); } }
        public Vector3 ClosestPoint(Vector3 position) { return Closest(position); }

        // The shape's world AABB under a point map, with the lossy scale that map applies.
        internal abstract Bounds WorldBox(Func<Vector3, Vector3> point, Vector3 scale);
        internal abstract Vector3 Closest(Vector3 p);

        // Oriented box c ± e in the transform's local space: clamp there, map back (exact without skew).
        internal Vector3 ClosestOnBox(Vector3 p, Vector3 c, Vector3 e)
        {
            Vector3 l = transform.InverseTransformPoint(p) - c;
            Vector3 q = new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
            return q.x == l.x && q.y == l.y && q.z == l.z ? p : transform.TransformPoint(c + q);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius(Vector3 s) { return Mathf.Abs(radius) * Mathf.Max(Mathf.Abs(s.x), Shape.MaxAbs(s.y, s.z)); }
        internal override Bounds WorldBox(Func<Vector3, Vector3> point, Vector3 scale) { return new Bounds(point(center), Vector3.one * (2f * WorldRadius(scale))); }
        internal override Vector3 Closest(Vector3 p) { return Shape.Toward(transform.TransformPoint(center), p, WorldRadius(transform.lossyScale)); }
    }

    public class BoxCollider : Collider
    {
        internal Vector3 center = Vector3.zero;
        internal Vector3 size = Vector3.one;

        internal override Bounds WorldBox(Func<Vector3, Vector3> point, Vector3 scale) { return Shape.Corners(point, center, Shape.Abs(size) * 0.5f); }
        internal override Vector3 Closest(Vector3 p) { return ClosestOnBox(p, center, Shape.Abs(size) * 0.5f); }
    }

    public class CapsuleCollider : Collider
    {
        internal Vector3 center = Vector3.zero;
        internal float radius = 0.5f, height = 2f;
        internal int direction = 1; // 0 = x, 1 = y, 2 = z

        // The core segment a–b and world radius r: the radius scales by the larger cross axis,
        // the height by the axis along the capsule, and never drops below the two caps.
        internal void Segment(Func<Vector3, Vector3> point, Vector3 s, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            r = Mathf.Abs(radius) * (direction == 0 ? Shape.MaxAbs(s.y, s.z) : direction == 2 ? Shape.MaxAbs(s.x, s.y) : Shape.MaxAbs(s.x, s.z));
            float half = Mathf.Max(Mathf.Abs(height) * 0.5f * along, r) - r;
            Vector3 c = point(center), dir = (point(center + axis) - c).normalized;
            a = c - dir * half;
            b = c + dir * half;
        }

        internal override Bounds WorldBox(Func<Vector3, Vector3> point, Vector3 scale)
        {
            Vector3 a, b; float r;
            Segment(point, scale, out a, out b, out r);
            return new Bounds((a + b) * 0.5f, Shape.Abs(b - a) + Vector3.one * (2f * r));
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 a, b; float r;
            Segment(transform.TransformPoint, transform.lossyScale, out a, out b, out r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Shape.Toward(a + ab * t, p, r);
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        internal Bounds shapeBounds = new Bounds(Vector3.zero, Vector3.one); // local box; there is no mesh

        internal override Bounds WorldBox(Func<Vector3, Vector3> point, Vector3 scale) { return Shape.Corners(point, shapeBounds.center, Shape.Abs(shapeBounds.extents)); }
        // Convex: the oriented local box; a concave mesh is unsupported and gives the point back.
        internal override Vector3 Closest(Vector3 p) { return convex ? ClosestOnBox(p, shapeBounds.center, Shape.Abs(shapeBounds.extents)) : p; }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
    }

    public class Joint : Component
    {
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Rigidbody connectedBody { get; set; }
    }

    public class ConfigurableJoint : Joint { }

    public static class Physics
    {
        // Depth and the direction that moves A out of B, with both shapes at the given poses:
        // sphere against sphere exactly, any other pair by their world boxes.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            Vector3 sa = colliderA.transform.lossyScale, sb = colliderB.transform.lossyScale;
            Func<Vector3, Vector3> pa = Shape.At(positionA, rotationA, sa), pb = Shape.At(positionB, rotationB, sb);
            SphereCollider ka = colliderA as SphereCollider, kb = colliderB as SphereCollider;
            if (ka != null && kb != null)
            {
                Vector3 d = pa(ka.center) - pb(kb.center);
                float m = d.magnitude, depth = ka.WorldRadius(sa) + kb.WorldRadius(sb) - m;
                if (!(depth > 0f)) return false;
                direction = m > 1e-6f ? d / m : Vector3.up;
                distance = depth;
                return true;
            }
            Bounds a = colliderA.WorldBox(pa, sa), b = colliderB.WorldBox(pb, sb);
            Vector3 o = a.center - b.center, e = a.extents + b.extents;
            float ox = e.x - Mathf.Abs(o.x), oy = e.y - Mathf.Abs(o.y), oz = e.z - Mathf.Abs(o.z);
            if (!(ox > 0f && oy > 0f && oz > 0f)) return false;
            if (ox <= oy && ox <= oz) { direction = new Vector3(o.x >= 0f ? 1f : -1f, 0f, 0f); distance = ox; }
            else if (oy <= oz) { direction = new Vector3(0f, o.y >= 0f ? 1f : -1f, 0f); distance = oy; }
            else { direction = new Vector3(0f, 0f, o.z >= 0f ? 1f : -1f); distance = oz; }
            return true;
        }

        public static void SyncTransforms() { }
    }
}
