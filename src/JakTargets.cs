using System.Collections.Generic;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// One thing a shot can land on, with the best point to aim at.
    /// </summary>
    public struct JakTarget
    {
        /// <summary>Per-thing key so two colliders of one sosig count as one.</summary>
        public object Key;
        /// <summary>The collider hit, used for the impact pose.</summary>
        public Collider Collider;
        /// <summary>Where to aim: the torso for a sosig, the part otherwise.</summary>
        public Transform Aim;
        /// <summary>
        /// From the query centre to the aim point, and used for both sorting and choosing per key.
        /// </summary>
        public float Distance;
    }

    /// <summary>
    /// Everything a straight or round shot can land on.
    ///
    /// InSphere gathers enemy sosigs and other damageable bodies within a sphere, nearest
    /// first. All colliders of one sosig share a key so they count once, and dead sosigs
    /// or those on the player's side are left out.
    /// </summary>
    public static class JakTargets
    {
        /// <summary>
        /// Everything within reach that counts, nearest first: sosigs that are not dead and
        /// not on the player's side (aimed at their torso), and, unless livingOnly, any other
        /// damageable body.
        /// </summary>
        public static List<JakTarget> InSphere(Vector3 center, float radius, int mask, Rigidbody ignore, bool livingOnly = false)
        {
            Dictionary<object, JakTarget> best = new Dictionary<object, JakTarget>();
            Collider[] cols = Physics.OverlapSphere(center, radius, mask, QueryTriggerInteraction.Ignore);
            FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
            // -1 with no player body, so no sosig is treated as friendly then.
            int playerIFF = body != null ? body.GetPlayerIFF() : -1;

            for (int i = 0; i < cols.Length; i++)
            {
                Collider col = cols[i];
                Rigidbody rb = col.attachedRigidbody;
                // Colliders with no rigidbody, or on the ignored one, never count.
                if (rb == null || rb == ignore) continue;
                // Not the player's own body.
                if (body != null && col.transform.IsChildOf(body.transform)) continue;

                Collider aim = col;
                object key;

                FistVR.SosigLink link = rb.GetComponent<FistVR.SosigLink>();
                if (link != null && link.S != null)
                {
                    FistVR.Sosig sosig = link.S;
                    if (sosig.BodyState == FistVR.Sosig.SosigBodyState.Dead || sosig.GetIFF() == playerIFF) continue;
                    key = sosig;
                    FistVR.SosigLink torso = Torso(sosig);
                    // Aims at the torso when there is one, so distance is measured to the torso
                    // too.
                    if (torso != null && torso.C != null) aim = torso.C;
                }
                else
                {
                    // Bodies that are not sosigs count only if they can take damage, and never
                    // when livingOnly is set.
                    if (livingOnly || JakDamage.FindDamageable(col) == null) continue;
                    key = rb;
                }

                float dist = Vector3.Distance(center, aim.transform.position);
                JakTarget known;
                // Per key, keeps only the nearest collider.
                if (best.TryGetValue(key, out known) && known.Distance <= dist) continue;
                best[key] = new JakTarget { Key = key, Collider = aim, Aim = aim.transform, Distance = dist };
            }

            List<JakTarget> found = new List<JakTarget>(best.Values);
            // Ascending distance. List.Sort is unstable, so equal distances come back in any
            // order.
            found.Sort(delegate(JakTarget a, JakTarget b) { return a.Distance.CompareTo(b.Distance); });
            return found;
        }

        /// <summary>Which thing a collider belongs to: the sosig for any of its parts.</summary>
        public static object KeyOf(Collider c)
        {
            Rigidbody rb = c.attachedRigidbody;
            // With no rigidbody, the collider itself is the key.
            if (rb == null) return c;
            FistVR.SosigLink link = rb.GetComponent<FistVR.SosigLink>();
            if (link != null && link.S != null) return link.S;
            return rb;
        }

        /// <summary>
        /// The nearest hit along a ray, ignoring the given body, the player's own body
        /// and loose physics objects.
        /// </summary>
        public static bool Probe(Vector3 from, Vector3 dir, float distance, int mask, Rigidbody ignore, out RaycastHit best)
        {
            RaycastHit[] hits = Physics.RaycastAll(from, dir, distance, mask, QueryTriggerInteraction.Ignore);
            FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
            best = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (ignore != null && col.attachedRigidbody == ignore) continue;
                if (body != null && col.transform.IsChildOf(body.transform)) continue;
                // Free-moving physics objects stop nothing.
                if (col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic) continue;
                if (!found || hits[i].distance < best.distance) { best = hits[i]; found = true; }
            }
            return found;
        }

        /// <summary>True if nothing of the wall mask stands between two points.</summary>
        public static bool InSight(Vector3 from, Vector3 to, int wallMask, Rigidbody ignore)
        {
            Vector3 off = to - from;
            // Example: points 10 m apart are probed for 9.7 m. Points within 0.3 m always count as
            // in sight.
            float far = off.magnitude - 0.3f; // don't trip on the target's own surface
            RaycastHit hit;
            return far <= 0f || !Probe(from, off.normalized, far, wallMask, ignore, out hit);
        }

        /// <summary>
        /// A living, conscious sosig.
        /// </summary>
        public static bool IsLiving(JakTarget t)
        {
            FistVR.Sosig s = t.Key as FistVR.Sosig;
            return s != null && s.BodyState != FistVR.Sosig.SosigBodyState.Dead && !s.IsUnconscious;
        }

        /// <summary>
        /// Returns the first torso link, or null if there is none.
        /// </summary>
        static FistVR.SosigLink Torso(FistVR.Sosig s)
        {
            if (s.Links == null) return null;
            for (int i = 0; i < s.Links.Count; i++)
            {
                FistVR.SosigLink link = s.Links[i];
                if (link != null && link.BodyPart == FistVR.SosigLink.SosigBodyPart.Torso) return link;
            }
            return null;
        }
    }
}
