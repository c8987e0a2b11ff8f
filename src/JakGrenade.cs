/*
 * A JakProjectile that moves itself each frame instead of through a Rigidbody. Launch records the
 * gun's root rigidbody, the player's IFF and a muzzle-forward velocity. Update then adds gravity,
 * sphere-casts along the frame's move, and bounces off what it meets. It bursts when the fuse runs
 * out, when a target is in range, or on touching something damageable. Burst is the single exit:
 * it sets m_done, damages every target found in the blast sphere, detaches the trail and destroys
 * the object.
 */
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    // A grenade that flies under its own gravity and bounces off walls until its
    // fuse runs out; a target within range, or anything damageable it touches,
    // sets it off early. The burst damages and pushes every target in its radius.
    public class JakGrenade : JakProjectile
    {
        [Header("Flight")]
        public float Speed = 40f;
        public float Gravity = 12f;
        public float Lifetime = 3f;
        public float Radius = 0.15f;
        [Tooltip("Speed kept off a bounce.")]
        public float Bounciness = 0.45f;

        [Header("Burst")]
        public float ProximityRange = 2f;
        public float BlastRadius = 20f;
        /// <summary>
        /// Also gates the contact burst: at zero or below, damageable things bounce the grenade
        /// like walls. Jak3Guns.JakDamage is written out in full below because this field shares
        /// the class's name.
        /// </summary>
        public float JakDamage = 12f;
        public float PushSpeed = 7f;
        public LayerMask HitMask;
        public GameObject ExplosionPrefab;
        public AudioClip[] BounceClips = new AudioClip[0];
        public float BounceVolume = 0.4f;
        [Tooltip("Keep fading after the grenade is gone (its trail).")]
        public ParticleSystem[] DetachOnBurst = new ParticleSystem[0];

        public TrailRenderer Trail;

        /// <summary>
        /// World-space velocity, integrated by hand each frame and applied by setting
        /// transform.position.
        /// </summary>
        private Vector3 m_velocity;
        private Rigidbody m_own;
        /// <summary>
        /// Taken when the grenade is launched and passed to every Hit in Burst.
        /// </summary>
        private int m_iff;
        private float m_age;
        /// <summary>
        /// Set first in Burst, so Update does nothing more while the deferred Destroy waits for the
        /// end of the frame.
        /// </summary>
        private bool m_done;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            m_own = gun.RootRigidbody;
            m_iff = GM.CurrentPlayerBody.GetPlayerIFF();
            m_velocity = muzzle.forward * Speed;
        }

        private void Update()
        {
            if (m_done) return;
            float dt = Time.deltaTime;
            m_age += dt;

            if (m_age >= Lifetime)
            {
                Burst(transform.position);
                return;
            }

            // A walker close enough sets it off, whether or not it is moving.
            if (JakTargets.InSphere(transform.position, ProximityRange, HitMask, m_own).Count > 0)
            {
                Burst(transform.position);
                return;
            }

            // Gravity is added before the move is taken, so a fresh grenade already drops in its
            // first frame.
            m_velocity += Vector3.down * Gravity * dt;
            Vector3 move = m_velocity * dt;
            float dist = move.magnitude;
            // A near-zero move is skipped, which also keeps the move / dist divisions below from
            // dividing by zero.
            if (dist <= 1e-5f) return;

            // SphereCastAll returns its hits in no set order, so the loop below keeps the nearest
            // one.
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, Radius, move / dist, dist,
                HitMask, QueryTriggerInteraction.Ignore);
            RaycastHit first = new RaycastHit();
            bool found = false;
            var player = GM.CurrentPlayerBody;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                // Skips the gun's own colliders and the player's body, so the grenade does not hit
                // its shooter at the muzzle.
                if (m_own != null && c.attachedRigidbody == m_own) continue;
                if (player != null && c.transform.IsChildOf(player.transform)) continue;
                if (!found || hits[i].distance < first.distance) { first = hits[i]; found = true; }
            }

            if (found)
            {
                // Unity reports a zero point for a cast that starts already overlapping. With that
                // hit's zero distance, the fallback is the grenade's own position.
                Vector3 point = first.point != Vector3.zero ? first.point : transform.position + move / dist * first.distance;

                // Anything damageable sets it off on contact, where it met it; off a
                // wall or the floor it bounces.
                if (JakDamage > 0f && Jak3Guns.JakDamage.FindDamageable(first.collider) != null)
                {
                    Burst(point);
                    return;
                }

                // Pushes the grenade out along the normal by its radius plus 1 cm, so the next
                // cast does not start inside the surface. The rest of this frame's move is
                // dropped.
                transform.position = point + first.normal * (Radius + 0.01f);
                m_velocity = Vector3.Reflect(m_velocity, first.normal) * Bounciness;
                // Below 2 m/s the bounce is silent, so small rolling contacts make no sound.
                if (BounceClips.Length > 0 && m_velocity.magnitude > 2f)
                {
                    AudioClip clip = BounceClips[Random.Range(0, BounceClips.Length)];
                    if (clip != null) AudioSource.PlayClipAtPoint(clip, point, BounceVolume);
                }
            }
            else transform.position += move;
        }

        private void Burst(Vector3 point)
        {
            m_done = true;

            if (ExplosionPrefab != null) Instantiate(ExplosionPrefab, point, Quaternion.identity);

            GM.CurrentSceneSettings.PingReceivers(point);

            var hits = JakTargets.InSphere(point, BlastRadius, HitMask, m_own);
            for (int i = 0; i < hits.Count; i++)
            {
                if (hits[i].Aim == null) continue;
                Vector3 aim = hits[i].Aim.position;
                Vector3 dir = (aim - point);
                dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
                // The pushing direction is tilted upward by half a unit. For a target straight
                // ahead along x it becomes (1, 0.5, 0) normalised, about (0.894, 0.447, 0).
                Jak3Guns.JakDamage.Hit(hits[i].Collider, JakDamage, aim, (dir + Vector3.up * 0.5f).normalized, -dir, m_iff, point, PushSpeed);
            }

            // The trail stays behind while it fades.
            for (int i = 0; i < DetachOnBurst.Length; i++)
            {
                ParticleSystem ps = DetachOnBurst[i];
                if (ps == null) continue;
                // Unparenting with worldPositionStays keeps the particles where they are when the
                // grenade is destroyed.
                ps.transform.SetParent(null, true);
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(ps.gameObject, 1.5f);
            }
            // With autodestruct set, the TrailRenderer removes its own object once its last points
            // have faded.
            if (Trail != null) { Trail.transform.SetParent(null, true); Trail.autodestruct = true; }

            Destroy(gameObject);
        }
    }
}
