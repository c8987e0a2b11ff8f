/*
 * The gun calls Launch on one spawned needle, which turns itself and Count − 1 copies into a fan
 * around the barrel. Targets from Ahead are dealt out to them in turn. Each needle's Update
 * accelerates it and rechecks its target, then steers. It sphere-casts the frame's step. On the
 * nearest hit that is neither the gun nor the player, it calls JakDamage.Hit and ends; otherwise
 * it moves on. End leaves the trail behind in the world and destroys the needle.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// A volley of seeking needles fanned out around the barrel's axis. Each needle is
    /// handed a living enemy ahead that is in sight, speeds up to TopSpeed, turns toward
    /// its target (twice as fast when close) and picks a new one when the old is hidden,
    /// dead or unconscious.
    /// </summary>
    public class JakNeedle : JakProjectile
    {
        public LayerMask HitMask;
        [Tooltip("What hides a target from the needles (walls, the ground).")]
        public LayerMask WallMask;
        public GameObject ImpactPrefab;
        public TrailRenderer Trail;

        [Header("Volley (on the prefab the gun fires)")]
        public int Count = 3;
        public float Spread = 8f;
        public float SeekRange = 40f;
        [Tooltip("Half-angle of the cone ahead of the barrel where targets are picked.")]
        public float SeekCone = 40f;

        [Header("Flight")]
        public float StartSpeed = 30f;
        public float TopSpeed = 100f;
        public float Acceleration = 140f;
        public float TurnRate = 360f;
        [Tooltip("Turn rate doubles as the needle closes within this.")]
        public float CloseRange = 12f;
        public float Lifetime = 3f;
        public float CastRadius = 0.08f;

        [Header("Damage")]
        public float JakDamage = 1f;
        public float PushSpeed = 0.6f;
        [Tooltip("Share of the damage that reaches the body through a sosig's armor (JakDamage.Hit).")]
        public float ArmorPierce = 0.75f;

        private Vector3 m_velocity;
        private Transform m_target;
        /// <summary>
        /// The key from the JakTarget, used only when it is a Sosig to notice that the target has
        /// died or been knocked out.
        /// </summary>
        private object m_targetKey;
        private Rigidbody m_own;
        private int m_iff;
        private float m_age;
        private bool m_flying;
        /// <summary>
        /// The age at which sight to the target is next checked; it starts at 0, so the first frame
        /// checks.
        /// </summary>
        private float m_nextLook;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            Rigidbody own = gun.RootRigidbody;
            // Captured once here and carried into every needle's damage call.
            int iff = GM.CurrentPlayerBody.GetPlayerIFF();
            List<JakTarget> ahead = Ahead(muzzle.position, muzzle.forward, own);
            for (int i = 0; i < Count; i++)
            {
                // Needle 0 is this instance; the others are copies of it.
                JakNeedle n = i == 0 ? this : Instantiate(this, muzzle.position, muzzle.rotation);
                // With Count 3, the rolls are 0°, 120° and 240°, and each is tilted Spread degrees
                // off the barrel axis, forming a cone of half-angle Spread.
                float roll = i * 360f / Count;
                Vector3 dir = muzzle.rotation * Quaternion.AngleAxis(roll, Vector3.forward)
                              * Quaternion.AngleAxis(Spread, Vector3.right) * Vector3.forward;
                // Spread over the scan's order so three needles can take three different
                // targets instead of piling onto the nearest one.
                JakTarget? target = ahead.Count > 0 ? ahead[i % ahead.Count] : (JakTarget?)null;
                n.Fly(dir, target, own, iff);
            }
        }

        /// <summary>Living enemy bodies out front that have nothing between them and the needle.</summary>
        private List<JakTarget> Ahead(Vector3 from, Vector3 forward, Rigidbody own)
        {
            List<JakTarget> found = new List<JakTarget>();
            foreach (JakTarget t in JakTargets.InSphere(from, SeekRange, HitMask, own, true))
            {
                if (t.Aim == null || !JakTargets.IsLiving(t)) continue;
                // The angle is measured from the barrel's forward to the line toward the target's
                // Aim.
                if (Vector3.Angle(forward, t.Aim.position - from) > SeekCone) continue;
                if (!JakTargets.InSight(from, t.Aim.position, WallMask, own)) continue;
                found.Add(t);
            }
            return found;
        }

        private void Fly(Vector3 dir, JakTarget? target, Rigidbody own, int iff)
        {
            m_velocity = dir * StartSpeed;
            m_own = own;
            m_iff = iff;
            if (target != null) { m_target = target.Value.Aim; m_targetKey = target.Value.Key; }
            transform.rotation = Quaternion.LookRotation(dir);
            m_flying = true;
        }

        private void Update()
        {
            if (!m_flying) return;
            float dt = Time.deltaTime;
            m_age += dt;
            // At the end of its lifetime the needle ends where it is, with no impact effect and
            // the normal facing back along its flight.
            if (m_age >= Lifetime) { End(transform.position, -m_velocity.normalized, null); return; }

            // Starting at 30 and adding 140 per second, speed reaches the 100 cap after 0.5 s,
            // about 2.33 per frame at 60 fps.
            float speed = Mathf.Min(TopSpeed, m_velocity.magnitude + Acceleration * dt);
            Vector3 dir = m_velocity.normalized;

            // Line of sight to the target is checked ten times a second; a target that is
            // hidden, dead or unconscious is swapped for the first one found ahead.
            FistVR.Sosig victim = m_targetKey as FistVR.Sosig;
            bool lost = m_target != null && m_age >= m_nextLook;
            if (lost) { m_nextLook = m_age + 0.1f; lost = !JakTargets.InSight(transform.position, m_target.position, WallMask, m_own); }
            // A replacement is sought along the current flight direction and the first in scan
            // order is taken. If there is none, the needle stops steering.
            if (m_target != null && (lost || (victim != null && (victim.BodyState == FistVR.Sosig.SosigBodyState.Dead || victim.IsUnconscious))))
            {
                List<JakTarget> found = Ahead(transform.position, dir, m_own);
                m_target = found.Count > 0 ? found[0].Aim : null;
                m_targetKey = found.Count > 0 ? found[0].Key : null;
            }
            if (m_target != null)
            {
                Vector3 to = m_target.position - transform.position;
                // At 360°/s and 60 fps the needle turns 6° a frame, or 12° within CloseRange. A
                // magnitude delta of 0 keeps dir a unit vector.
                float rate = TurnRate * (to.magnitude < CloseRange ? 2f : 1f) * dt;
                dir = Vector3.RotateTowards(dir, to.normalized, rate * Mathf.Deg2Rad, 0f);
            }
            m_velocity = dir * speed;

            Vector3 step = m_velocity * dt;
            float dist = step.magnitude;
            // The whole step is swept, so a fast needle (about 1.67 m a frame at 100 m/s and 60
            // fps) can still strike thin colliders it would otherwise jump past.
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, CastRadius, dir, dist,
                                                      HitMask, QueryTriggerInteraction.Ignore);
            RaycastHit best = default(RaycastHit);
            bool struck = false;
            FVRPlayerBody body = GM.CurrentPlayerBody;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (m_own != null && c.attachedRigidbody == m_own) continue;
                // The player's own body is never hit.
                if (body != null && c.transform.IsChildOf(body.transform)) continue;
                // The hits are unordered, so the closest remaining one is kept.
                if (!struck || hits[i].distance < best.distance) { best = hits[i]; struck = true; }
            }

            if (struck)
            {
                // A zero point marks a collider that already overlapped at the start of the cast,
                // so the point is rebuilt from the distance along dir.
                Vector3 hit = best.point == Vector3.zero ? transform.position + dir * best.distance : best.point;
                transform.position = hit;
                Jak3Guns.JakDamage.Hit(best.collider, this.JakDamage, hit, dir, best.normal,
                                    m_iff, hit - dir, PushSpeed, ArmorPierce);
                End(hit, best.normal, ImpactPrefab);
            }
            else
            {
                transform.position += step;
                transform.rotation = Quaternion.LookRotation(dir);
            }
        }

        private void End(Vector3 point, Vector3 normal, GameObject effect)
        {
            m_flying = false;
            if (effect != null) Instantiate(effect, point + normal * 0.02f, Quaternion.LookRotation(normal));
            if (Trail != null)
            {
                // Unparenting keeps the trail in place after the needle is destroyed, and
                // autodestruct lets it remove itself once it has faded.
                Trail.transform.SetParent(null, true);
                Trail.autodestruct = true;
            }
            Destroy(gameObject);
        }
    }
}
