// Stand-in for the engine's Collider, SphereCollider, BoxCollider and Rigidbody, written from the
// mod's calls. A collider's layer is its object's.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Colliders answer two questions for the physics queries: the nearest point to a position,
    /// used for overlap tests, and where a swept sphere first meets them, with a ray as radius
    /// zero. A sphere's radius is scaled by its largest absolute scale axis, and a box is tested in
    /// its own rotated frame.
    /// </summary>
    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }

        // The Rigidbody on its object or the nearest parent.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // The point of the collider nearest to p (p itself when inside).
        internal abstract Vector3 Closest(Vector3 p);

        internal bool Touches(Vector3 p, float radius) { return (Closest(p) - p).sqrMagnitude <= radius * radius; }

        // Where a sphere of the radius, moving from origin along dir, first meets the collider.
        internal abstract bool Sweep(Vector3 origin, float radius, Vector3 dir, out float distance, out Vector3 normal);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter { get { return transform.TransformPoint(center); } }

        float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = WorldCenter, off = p - c;
            float r = WorldRadius;
            return off.sqrMagnitude <= r * r ? p : c + off.normalized * r;
        }

        internal override bool Sweep(Vector3 origin, float radius, Vector3 dir, out float distance, out Vector3 normal)
        {
            Vector3 c = WorldCenter, m = origin - c;
            float r = WorldRadius + radius;
            float b = Vector3.Dot(m, dir), k = m.sqrMagnitude - r * r;
            distance = 0f;
            normal = Vector3.zero;
            float disc = b * b - k;
            if ((k > 0f && b > 0f) || disc < 0f) return false;
            distance = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            normal = (origin + dir * distance - c).normalized;
            return true;
        }
    }

    // Against a sweep, the box grown by the sphere's radius.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 Half
        {
            get { Vector3 s = transform.lossyScale; return Vector3.Scale(size * 0.5f, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))); }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Quaternion r = transform.rotation;
            Vector3 c = transform.TransformPoint(center), h = Half;
            Vector3 local = Quaternion.Inverse(r) * (p - c);
            local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return c + r * local;
        }

        internal override bool Sweep(Vector3 origin, float radius, Vector3 dir, out float distance, out Vector3 normal)
        {
            Quaternion r = transform.rotation, inverse = Quaternion.Inverse(r);
            Vector3 o = inverse * (origin - transform.TransformPoint(center)), d = inverse * dir;
            Vector3 h = Half + Vector3.one * radius;
            float[] oa = { o.x, o.y, o.z }, da = { d.x, d.y, d.z }, ha = { h.x, h.y, h.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            distance = 0f;
            normal = -dir;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(da[i]) < 1e-8f)
                {
                    if (Math.Abs(oa[i]) > ha[i]) return false;
                    continue;
                }
                float t1 = (-ha[i] - oa[i]) / da[i], t2 = (ha[i] - oa[i]) / da[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
                if (near > far || far < 0f) return false;
            }
            if (axis < 0 || near < 0f) return true;
            distance = near;
            Vector3 n = Vector3.zero;
            float sign = da[axis] > 0f ? -1f : 1f;
            if (axis == 0) n.x = sign; else if (axis == 1) n.y = sign; else n.z = sign;
            normal = r * n;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        // A change of velocity, whatever the mass; a kinematic body is not moved by it.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            // Position and mode are ignored, so no spin results, unlike Unity, where an off-centre
            // position also adds torque.
            if (!isKinematic) velocity += force;
        }
    }
}
