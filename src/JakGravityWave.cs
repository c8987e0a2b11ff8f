/*
 * Launch sets a ring on the ground just ahead of the gun. Update grows the ring for ExpandTime,
 * and while it grows, Sweep turns each newly reached target into a Floater. For FloatTime after
 * that, each floater's bodies have gravity off and are eased toward a slow rise and a random spin,
 * with sosigs held unconscious. When FloatTime ends, Slam gives gravity back, throws each body
 * down and damages it once. m_hit stops a target from being caught twice, m_slammed stops a second
 * slam, and OnDestroy restores gravity if the object goes before the slam.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    // The gravity wave (Jak 3): a ring that spreads along the ground and turns everything it
    // passes gravity-free for a while - they drift up and spin, sosigs knocked out - then
    // lets go and slams them down at once.
    public class JakGravityWave : JakProjectile
    {
        public LayerMask HitMask;
        public LayerMask GroundMask;

        [Header("Wave")]
        public float MaxRadius = 30f;
        public float ExpandTime = 1.2f;
        public float Ahead = 1.5f;
        [Tooltip("Height above and below the ring that it reaches.")]
        public float Reach = 3f;

        [Header("Zero-g")]
        [Tooltip("Seconds aloft (play-tested: 8, up from 4).")]
        public float FloatTime = 8f;
        public float LiftSpeed = 1.2f;
        public float SpinSpeed = 1.5f;
        public float SlamSpeed = 9f;
        public float JakDamage = 4f;

        [Header("Look")]
        [Tooltip("Jak's gun-dark-2-ring model (1 m across at scale 1), scaled to the wave.")]
        public Transform Ring;
        public Renderer RingRenderer;

        /// <summary>
        /// Bodies holds the rigidbodies of all of a sosig's links, or the one non-kinematic
        /// rigidbody of a plain target, or nothing. Spin is the angular velocity the floater is
        /// eased toward, drawn once when the floater is caught.
        /// </summary>
        private class Floater
        {
            public Sosig Sosig;            // null for a bare rigidbody
            public Rigidbody[] Bodies;
            public Collider Collider;
            public Transform Aim;
            public Vector3 Spin;
        }

        private Rigidbody m_own;
        private int m_iff;
        private float m_age;
        private Vector3 m_origin;
        private readonly List<Floater> m_floaters = new List<Floater>();
        /// <summary>
        /// The keys of targets already caught during this wave.
        /// </summary>
        private readonly HashSet<object> m_hit = new HashSet<object>();
        private bool m_slammed;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            m_own = gun.RootRigidbody;
            m_iff = GM.CurrentPlayerBody.GetPlayerIFF();
            // The aim is flattened to the horizontal. If the gun points straight down, the
            // flattened aim is zero and the wave starts directly below the muzzle instead of Ahead
            // metres forward.
            var aim = muzzle.forward; aim.y = 0f;
            var ahead = muzzle.position + (aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector3.zero) * Ahead;
            RaycastHit hit;
            // Looks up to 4 m down for ground and sits 5 cm above it. If no ground is found, it
            // falls back to 1.2 m below the point ahead.
            m_origin = JakTargets.Probe(ahead, Vector3.down, 4f, GroundMask, m_own, out hit)
                ? hit.point + Vector3.up * 0.05f : ahead + Vector3.down * 1.2f;
            transform.position = m_origin;
            transform.rotation = Quaternion.identity;
            GM.CurrentSceneSettings.PingReceivers(m_origin);
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            m_age += dt;
            // For example, at 0.6 s of a 1.2 s expansion, expand is 0.5, which gives a 15 m radius
            // with MaxRadius 30.
            var expand = Mathf.Clamp01(m_age / ExpandTime);
            var radius = MaxRadius * expand;
            if (Ring != null)
            {
                // The ring model is 1 m across at scale 1, so it is scaled to the diameter.
                Ring.localScale = Vector3.one * Mathf.Max(radius * 2f, 0.01f);
                // Once the ring is fully spread it is hidden and Sweep stops, so targets that
                // arrive later are not caught.
                Ring.gameObject.SetActive(expand < 1f);
            }

            if (expand < 1f) Sweep(radius);

            // With the defaults, floating lasts until 1.2 + 8 = 9.2 s of age.
            var floating = m_age < ExpandTime + FloatTime;
            for (var i = 0; i < m_floaters.Count; i++)
            {
                var f = m_floaters[i];
                // Each frame the sosig's unconscious time is topped back up to at least 1 s, so it
                // cannot run out while the sosig is floating.
                if (f.Sosig != null && floating) f.Sosig.m_unconsciousTime = Mathf.Max(f.Sosig.m_unconsciousTime, 1f);
                for (var b = 0; b < f.Bodies.Length; b++)
                {
                    var body = f.Bodies[b];
                    if (body == null || !floating) continue;
                    body.useGravity = false;
                    // A lerp factor of 2·dt moves the velocity about 3% of the way toward a
                    // LiftSpeed rise each frame at 60 fps.
                    body.velocity = Vector3.Lerp(body.velocity, Vector3.up * LiftSpeed, 2f * dt);
                    body.angularVelocity = Vector3.Lerp(body.angularVelocity, f.Spin, 2f * dt);
                }
            }
            if (!floating && !m_slammed) Slam();
            // the wave itself goes a second after the slam
            if (m_slammed && m_age > ExpandTime + FloatTime + 1f) Destroy(gameObject);
        }

        private void Sweep(float radius)
        {
            foreach (var t in JakTargets.InSphere(m_origin, radius, HitMask, m_own))
            {
                if (m_hit.Contains(t.Key) || t.Aim == null) continue;
                // Targets outside the Reach band above or below the ring are not added to m_hit,
                // so they can still be caught if they enter the band while the ring is growing.
                if (Mathf.Abs(t.Aim.position.y - m_origin.y) > Reach) continue;
                m_hit.Add(t.Key);
                var f = new Floater { Collider = t.Collider, Aim = t.Aim, Spin = Random.onUnitSphere * SpinSpeed };
                f.Sosig = t.Key as Sosig;
                if (f.Sosig != null)
                {
                    f.Sosig.m_isUnconscious = true;
                    // The maximum unconscious time is raised to at least FloatTime + 2, so the
                    // FloatTime + 1 set on the next line fits under it.
                    f.Sosig.m_maxUnconsciousTime = Mathf.Max(f.Sosig.m_maxUnconsciousTime, FloatTime + 2f);
                    f.Sosig.m_unconsciousTime = FloatTime + 1f;
                    var list = new List<Rigidbody>();
                    foreach (var link in f.Sosig.Links) if (link != null && link.R != null) list.Add(link.R);
                    f.Bodies = list.ToArray();
                }
                else
                {
                    var rb = t.Collider.attachedRigidbody;
                    // A target with no rigidbody, or a kinematic one, gets no bodies to move but
                    // is still tracked so the slam damages it.
                    f.Bodies = rb != null && !rb.isKinematic ? new[] { rb } : new Rigidbody[0];
                }
                m_floaters.Add(f);
            }
        }

        private void Slam()
        {
            m_slammed = true;
            for (var i = 0; i < m_floaters.Count; i++)
            {
                var f = m_floaters[i];
                for (var b = 0; b < f.Bodies.Length; b++)
                {
                    var body = f.Bodies[b];
                    if (body == null) continue;
                    body.useGravity = true;
                    // The downward velocity replaces whatever motion the body had instead of
                    // adding to it.
                    body.velocity = Vector3.down * SlamSpeed;
                }
                // pushSpeed is 0, so the damage adds no extra force. The damage source is set one
                // metre above the target.
                if (f.Collider != null && f.Aim != null)
                    Jak3Guns.JakDamage.Hit(f.Collider, JakDamage, f.Aim.position, Vector3.down, Vector3.up, m_iff,
                                  f.Aim.position + Vector3.up, 0f);
            }
        }

        // destroyed before the slam: give every floater its gravity back
        private void OnDestroy()
        {
            // After a slam, gravity has already been restored to every body.
            if (m_slammed) return;
            foreach (var f in m_floaters)
                foreach (var body in f.Bodies) if (body != null) body.useGravity = true;
        }
    }
}
