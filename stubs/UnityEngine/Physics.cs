// Stand-in for the engine's physics queries, written from the mod's calls: spheres and boxes,
// placed, turned and scaled by their transforms. No simulation: bodies don't move by themselves.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every query walks the active scene objects whose layer bit is set in the mask, skipping
    /// triggers when told to ignore them, and asks each collider for an overlap or a sweep along
    /// the normalised direction; a zero direction makes a cast find nothing. Hits come back in
    /// scene order, not sorted, and a hit point lies on the collider, one radius back from the
    /// sphere's centre along the normal.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public enum ForceMode
    {
        VelocityChange = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Touches(position, radius)) found.Add(c);
            return found.ToArray();
        }

        // A collider that holds the ray's start is not hit.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 span = end - start;
            return Cast(start, 0f, span, span.magnitude, layerMask, queryTriggerInteraction, false).Count > 0;
        }

        // A collider the sphere already overlaps at the start is reported at distance 0, with
        // point zero and the normal against the sweep.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        // The nearest hit of the sweep; colliders the sphere starts in are not seen.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit h in Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction qti)
        {
            foreach (GameObject go in Frames.Objects.ToArray())
            {
                if (!go.InScene || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.m_components)
                {
                    Collider col = c as Collider;
                    if (col != null && Object.Alive(col) && !(col.isTrigger && qti == QueryTriggerInteraction.Ignore)) yield return col;
                }
            }
        }

        internal static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction qti, bool reportStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits;
            foreach (Collider c in Colliders(layerMask, qti))
            {
                if (c.Touches(origin, radius))
                {
                    if (reportStartOverlaps && radius > 0f) hits.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, collider = c });
                    continue;
                }
                float t;
                Vector3 normal;
                if (!c.Sweep(origin, radius, dir, out t, out normal) || t > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + dir * t - normal * radius, normal = normal, distance = t, collider = c });
            }
            return hits;
        }
    }
}
