/*
 * Launches a hovering turret projectile that moves through phases kept in m_phase. Launch records
 * the gun's rigidbody and the player's IFF and sends the saucer along the barrel with a level
 * heading; Update spins the model and hands each frame to Glide or Hover. Glide slows it, bounces
 * it off what it meets, and switches to Hover after GlideTime or once it is nearly stopped. Hover
 * holds it above the ground, fires a bolt every FireInterval through Shoot, and destroys the
 * object when FireTime is up.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// Burster: a saucer that glides off the barrel, then hovers and fires bolts by itself for
    /// FireTime seconds. Bolts are aimed at living things within Range of the saucer, one after
    /// another; with none in range they spray downward.
    /// </summary>
    public class JakSaucer : JakProjectile
    {
        enum Phase { Gliding, Hovering, Done }

        [Header("Flight")]
        public float LaunchSpeed = 25f;
        [Tooltip("Speed lost per second while gliding.")]
        public float Drag = 18f;
        public float GlideTime = 0.8f;
        [Tooltip("Metres above the ground below it (play-tested: 5), kept under any ceiling.")]
        public float HoverHeight = 5f;
        public float CeilingGap = 0.6f;
        public float RiseSpeed = 4f;
        public float Radius = 0.25f;                    // the glider's sphere collider
        public LayerMask HitMask;
        public LayerMask GroundMask;

        [Header("Burster")]
        public float FireTime = 4f;
        public float FireInterval = 0.12f;
        public float Range = 35f;
        public float SpinRate = 720f;
        public float BoltSpeed = 200f;
        public float BoltDamage = 1f;
        public JakShot BoltPrefab;
        [Tooltip("With no target, bolts go this far out, downward (Jak: 10 m, 0.3 to 0.85 down).")]
        public float SprayDistance = 10f;
        public AudioSource ShotAudio;
        public AudioClip[] ShotClips = new AudioClip[0];
        public AudioClip[] BounceClips = new AudioClip[0];
        [Tooltip("A flash on the saucer for each bolt it fires.")]
        public ParticleSystem ShotFlash;
        [Header("Look")]
        public Transform Model;
        public GameObject BurnOutPrefab;

        Phase m_phase;
        Vector3 m_velocity;
        Rigidbody m_own;
        int m_iff;
        /// <summary>
        /// Time in the current phase: Glide compares it with GlideTime, and it is reset to 0 on
        /// entering Hover so FireTime and the shot schedule count from there.
        /// </summary>
        float m_age;
        /// <summary>
        /// Starts at 0, so the first bolt fires on the first hovering frame.
        /// </summary>
        float m_nextShot;
        /// <summary>
        /// Never reset; each shot moves it on, so consecutive bolts go to different entries of the
        /// living list.
        /// </summary>
        int m_targetIndex;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            m_own = gun.RootRigidbody;
            m_iff = GM.CurrentPlayerBody.GetPlayerIFF();
            m_velocity = muzzle.forward * LaunchSpeed;
            // Only the yaw is kept, so the saucer flies level whatever the barrel's pitch, while
            // the velocity still follows the barrel up or down.
            transform.rotation = Quaternion.Euler(0f, muzzle.eulerAngles.y, 0f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            m_age += dt;
            // Spins at full rate while hovering and at 40% otherwise.
            if (Model != null) Model.Rotate(0f, SpinRate * dt * (m_phase == Phase.Hovering ? 1f : 0.4f), 0f, Space.Self);

            switch (m_phase)
            {
                case Phase.Gliding: Glide(dt); break;
                case Phase.Hovering: Hover(dt); break;
            }
        }

        void Glide(float dt)
        {
            // Speed falls linearly: at the defaults, 25 m/s less 18 m/s² over the 0.8 s glide
            // leaves 10.6 m/s, so GlideTime ends the glide unless a bounce has already halved the
            // speed.
            float speed = Mathf.Max(0f, m_velocity.magnitude - Drag * dt);
            m_velocity = m_velocity.normalized * speed;

            Vector3 step = m_velocity * dt;
            float stepDist = step.magnitude;
            // A near-zero step is skipped, since dividing by its length to get the cast direction
            // would not work.
            if (stepDist > 1e-5f)
            {
                RaycastHit hit;
                if (Physics.SphereCast(transform.position, Radius, step / stepDist, out hit, stepDist, HitMask, QueryTriggerInteraction.Ignore)
                    && (m_own == null || hit.collider.attachedRigidbody != m_own))
                {
                    // Set back off the surface by its radius plus 2 cm so the next frame's cast
                    // doesn't start inside the collider; the reflected velocity keeps half its
                    // speed.
                    transform.position = hit.point + hit.normal * (Radius + 0.02f);
                    m_velocity = Vector3.Reflect(m_velocity, hit.normal) * 0.5f;
                    if (BounceClips.Length > 0) AudioSource.PlayClipAtPoint(BounceClips[Random.Range(0, BounceClips.Length)], hit.point, 0.4f);
                }
                else transform.position += step;
            }

            // The speed test catches saucers slowed by bounces: one that bounces at 20 m/s moves
            // on at 10 and drops under 2 about 0.44 s later.
            if (m_age >= GlideTime || speed < 2f)
            {
                m_phase = Phase.Hovering;
                m_age = 0f;
            }
        }

        void Hover(float dt)
        {
            // ride above whatever is below, never into a ceiling
            RaycastHit ground;
            Vector3 p = transform.position;
            // With no ground within 30 m of the probe, the height is left as it is while firing
            // goes on.
            if (JakTargets.Probe(p + Vector3.up * 0.5f, Vector3.down, 30f, GroundMask, m_own, out ground))
            {
                float goal = ground.point.y + HoverHeight;
                RaycastHit ceiling;
                // Example: ground at y 0 and a ceiling at y 4 give a goal of min(5, 3.4) = 3.4,
                // which the saucer then approaches at RiseSpeed, 4 m/s.
                if (JakTargets.Probe(ground.point + Vector3.up * 0.1f, Vector3.up, HoverHeight + CeilingGap, GroundMask, m_own, out ceiling))
                    goal = Mathf.Min(goal, ceiling.point.y - CeilingGap);
                transform.position = new Vector3(p.x, Mathf.MoveTowards(p.y, goal, RiseSpeed * dt), p.z);
            }

            if (m_age >= m_nextShot)
            {
                // The next shot is scheduled from the frame that fired, so frame lag is never made
                // up; the defaults give at most about 34 bolts over 4 s.
                m_nextShot = m_age + FireInterval;
                Shoot();
            }

            // Tested after firing, so the last frame may still shoot before the saucer is removed.
            if (m_age >= FireTime)
            {
                m_phase = Phase.Done;
                if (BurnOutPrefab != null) Instantiate(BurnOutPrefab, transform.position, Quaternion.identity);
                Destroy(gameObject);
            }
        }

        static System.Predicate<JakTarget> s_living = JakTargets.IsLiving;    // cached JakTargets.IsLiving delegate

        void Shoot()
        {
            List<JakTarget> found = JakTargets.InSphere(transform.position, Range, HitMask, m_own, true);
            List<JakTarget> living = found.FindAll(s_living);

            Vector3 origin = transform.position;
            // Cycles through living targets by position: with three found, successive shots take
            // entries 0, 1, 2, 0. The list is rebuilt for each shot, so a position can name a
            // different target as things die or move.
            Transform aim = living.Count > 0 ? living[m_targetIndex++ % living.Count].Aim : null;
            Vector3 dir = aim != null
                ? aim.position - origin
                : new Vector3(Random.Range(-1f, 1f), Random.Range(-0.85f, -0.3f), Random.Range(-1f, 1f)) * SprayDistance;

            if (BoltPrefab != null)
            {
                JakShot bolt = Instantiate(BoltPrefab, origin, Quaternion.LookRotation(dir));
                bolt.JakDamage = BoltDamage;
                // The bolt carries the player's IFF and the gun's rigidbody taken at launch.
                bolt.Launch(dir.normalized * BoltSpeed, m_iff, m_own);
            }
            if (ShotFlash != null) ShotFlash.Emit(1);
            if (ShotAudio != null && ShotClips.Length > 0) ShotAudio.PlayOneShot(ShotClips[Random.Range(0, ShotClips.Length)]);
        }
    }
}
