using System.Collections.Generic;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// A straight shot with travel time (Jak 3's Blaster bolt).
    ///
    /// Moves a little along its velocity each frame and sweeps for what it would have hit
    /// along the way, so a fast bolt can't skip past a target between frames. The streak behind
    /// it is a line between where it was and where it is, capped to a few metres.
    /// </summary>
    public class JakShot : JakProjectile
    {
        [Header("Flight")]
        [Tooltip("Seconds before the bolt fizzles (Jak: 3 s).")]
        public float Lifetime = 3f;
        [Tooltip("Radius of the swept hit test. Jak's is 1 m with auto-aim; this is tighter for VR aiming.")]
        public float CastRadius = 0.1f;
        public LayerMask HitMask;

        [Header("Damage")]
        [Tooltip("Jak 3 damage (Blaster: 2).")]
        public float JakDamage = 2f;
        public float PushSpeed = 1.5f;
        [Tooltip("Share of the damage that reaches the body through a sosig's armor (JakDamage.Hit).")]
        public float ArmorPierce = 0.6f;

        [Header("Look")]
        public LineRenderer Beam;
        [Tooltip("Longest visible streak behind the head, metres.")]
        public float BeamLength = 4f;
        [Tooltip("Particle systems that keep fading after the bolt is gone (the trail).")]
        public ParticleSystem[] DetachOnImpact;
        public GameObject ImpactPrefab;
        public GameObject FizzlePrefab;

        [Header("Ricochet (Beam Reflexor)")]
        [Tooltip("Times the bolt glances off walls before it stops.")]
        public int WallBounces;
        [Tooltip("Times the bolt leaps from an enemy it hit to the next (Jak: 4).")]
        public int ActorDeflects;
        public float DeflectRange = 25f;
        [Tooltip("Damage after the first enemy (Jak: 1.5 first, then 1).")]
        public float LaterDamage = 1f;
        public AudioClip[] RicochetClips = new AudioClip[0];
        public float RicochetVolume = 0.5f;

        Vector3 m_velocity;
        Vector3 m_start;
        float m_age;
        Rigidbody m_ignore;
        bool m_done;
        int m_bounces;
        int m_deflects;
        /// <summary>
        /// -1 until Launch sets the shooter's IFF.
        /// </summary>
        int m_iff = -1;

        /// <summary>Everything it has already hit, so a bounce can't strike the same thing twice.</summary>
        readonly HashSet<object> m_struck = new HashSet<object>();

        public override void Launch(JakGun gun, Transform muzzle)
        {
            Launch(muzzle.forward * gun.ShotSpeed, FistVR.GM.CurrentPlayerBody.GetPlayerIFF(), gun.RootRigidbody);
        }

        public void Launch(Vector3 velocity, int iff, Rigidbody ignore)
        {
            m_velocity = velocity;
            m_iff = iff;
            m_ignore = ignore;
            // The visible streak is drawn back toward this point, and each bounce or leap resets
            // it.
            m_start = transform.position;
            // Each shot gets its own count from the inspector values.
            m_bounces = WallBounces;
            m_deflects = ActorDeflects;
            transform.rotation = Quaternion.LookRotation(velocity);
            DrawBeam();
        }

        /// <summary>Glances off a wall and keeps flying the new way (Jak: the Reflexor).</summary>
        void Bounce(Vector3 point, Vector3 normal)
        {
            // Moved off the wall by the cast radius plus 2 cm, so the next sweep does not start
            // inside it.
            m_bounces--;
            m_velocity = Vector3.Reflect(m_velocity, normal);
            transform.position = point + normal * (CastRadius + 0.02f);
            transform.rotation = Quaternion.LookRotation(m_velocity);
            m_start = transform.position;	// the visible streak starts over
            Ricochet(point);
        }

        /// <summary>
        /// Leaps from what it just hit to the nearest enemy in range, with the damage the
        /// Reflexor lowers it by (Jak: 1.5 first, 1 after).
        /// </summary>
        bool Deflect(Collider hit, Vector3 point)
        {
            // Recorded so neither the leap nor later sweeps pick this target again.
            m_struck.Add(JakTargets.KeyOf(hit));
            // The list is nearest first, so the first unstruck target is the nearest one.
            List<JakTarget> found = JakTargets.InSphere(point, DeflectRange, HitMask, m_ignore);
            for (int i = 0; i < found.Count; i++)
            {
                if (m_struck.Contains(found[i].Key) || found[i].Aim == null) continue;

                Vector3 toward = found[i].Aim.position - point;
                // A leap is only used up when a new target is found.
                m_deflects--;
                // Overwrites this bolt's damage for the rest of its flight.
                JakDamage = LaterDamage;
                // Keeps the speed and only turns it toward the new target.
                m_velocity = toward.normalized * m_velocity.magnitude;
                // Starts 0.4 m toward the new target, clear of the one just hit.
                transform.position = point + toward.normalized * 0.4f;
                transform.rotation = Quaternion.LookRotation(m_velocity);
                m_start = transform.position;
                Ricochet(point);
                return true;
            }
            return false;
        }

        void Ricochet(Vector3 point)
        {
            if (RicochetClips.Length == 0) return;
            AudioClip clip = RicochetClips[Random.Range(0, RicochetClips.Length)];
            if (clip != null) AudioSource.PlayClipAtPoint(clip, point, RicochetVolume);
        }

        void Update()
        {
            if (m_done) return;

            float dt = Time.deltaTime;
            m_age += dt;
            // Runs out of time: the fizzle effect faces back along the flight.
            if (m_age >= Lifetime)
            {
                End(transform.position, -m_velocity.normalized, FizzlePrefab);
                return;
            }

            Vector3 step = m_velocity * dt;
            float distance = step.magnitude;
            // A zero velocity or zero frame time leaves the bolt where it is.
            if (distance <= 0f) return;
            Vector3 dir = step / distance;

            // Swept sphere over this frame's step, so a fast bolt cannot pass through a target
            // between frames.
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, CastRadius, dir, distance, HitMask, QueryTriggerInteraction.Ignore);
            RaycastHit best = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                if (m_ignore != null && hits[i].collider.attachedRigidbody == m_ignore) continue;
                // Not one it has already struck: a bounce starts where it left off.
                if (m_struck.Count > 0 && m_struck.Contains(JakTargets.KeyOf(hits[i].collider))) continue;
                if (!found || hits[i].distance < best.distance) { best = hits[i]; found = true; }
            }

            if (found)
            {
                // A sweep that starts already overlapping reports a zero point, so the point is
                // rebuilt from the distance.
                Vector3 point = best.point != Vector3.zero ? best.point : transform.position + dir * best.distance;
                transform.position = point;
                DrawBeam();
                // Fully qualified because the JakDamage field hides the class name.
                bool landed = Jak3Guns.JakDamage.Hit(best.collider, JakDamage, point, dir, best.normal, m_iff, m_start, PushSpeed, ArmorPierce);

                // Who heard it: gunfire alerts anything listening nearby.
                FistVR.GM.CurrentSceneSettings.PingReceivers(point);

                // Damage that lands leaps on if a target is in range. It never glances off walls,
                // and with nothing to leap to it ends here.
                if (landed && m_deflects > 0 && Deflect(best.collider, point)) return;
                if (!landed && m_bounces > 0) { Bounce(point, best.normal); return; }
                End(point, best.normal, ImpactPrefab);
            }
            else
            {
                transform.position += step;
                DrawBeam();
            }
        }

        void DrawBeam()
        {
            if (Beam == null) return;
            Vector3 head = transform.position;
            Vector3 back = head - m_start;
            float length = Mathf.Min(back.magnitude, BeamLength);
            // Streak capped to BeamLength. Example: 10 m flown with 4 m cap puts the tail 4 m
            // back. With no travel it is a point.
            Vector3 tail = back.sqrMagnitude > 1e-8f ? head - back.normalized * length : head;
            Beam.SetPosition(0, tail);
            Beam.SetPosition(1, head);
        }

        void End(Vector3 point, Vector3 normal, GameObject effect)
        {
            m_done = true;
            if (effect != null)
            {
                // Placed 2 cm off the surface, facing out along the normal.
                Instantiate(effect, point + normal * 0.02f, Quaternion.LookRotation(normal));
            }
            // Let fading trails play out on their own so they don't vanish with the shot.
            if (DetachOnImpact != null)
            {
                for (int i = 0; i < DetachOnImpact.Length; i++)
                {
                    ParticleSystem p = DetachOnImpact[i];
                    if (p == null) continue;
                    // Detached in place, so the trail keeps fading after the bolt is destroyed.
                    p.transform.SetParent(null, true);
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    Destroy(p.gameObject, 1.5f);
                }
            }
            Destroy(gameObject);
        }
    }
}
