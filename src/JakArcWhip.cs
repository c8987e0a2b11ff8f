/*
 * Keeps a chain of points strung out from the muzzle while the gun is held with its trigger down,
 * and damages whatever those points touch. Launch lays the points in a straight line and sizes the
 * line renderers. Each frame, LateUpdate eases every point toward a swaying target, clamps the
 * chain at walls and redraws it with fresh jitter; every 0.1 s it also runs Scan. A round is taken
 * every DrainEvery seconds, and dropping the gun, releasing the trigger or failing to take a round
 * sends control to Stop, which ends the charge on the gun and destroys the object.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    // The arc whip (Jak 3): a lightning lash held out from the barrel while the trigger is held,
    // drawing a round from the canister every so often. Every point of it hurts what it touches,
    // and the tip reaches further, arcing its lightning out to what it reaches.
    public class JakArcWhip : JakProjectile
    {
        public LayerMask HitMask;
        [Tooltip("What the whip can't pass and its arcs can't see through (walls, the ground).")]
        public LayerMask WallMask;

        [Header("Whip")]
        public int Points = 12;
        public float Length = 8f;
        [Tooltip("How quickly each point catches up with the barrel: the base snappy, the tip lagging.")]
        public float BaseFollow = 30f;
        public float TipFollow = 6f;
        public float Sway = 0.25f;
        public float TouchRadius = 0.5f;
        public float TipReach = 3.5f;

        [Header("Look")]
        public LineRenderer Whip;
        [Tooltip("A soft glow along the whip under the lightning (play-tested: the lightning alone barely showed).")]
        public LineRenderer Glow;
        public Light TipLight;
        public JakLightning ArcPrefab;
        public AudioSource Loop;

        [Header("Damage")]
        public float JakDamage = 2f;
        public float HitEvery = 0.4f;
        public float PushSpeed = 1f;
        [Tooltip("A round from the canister this often while it runs.")]
        public float DrainEvery = 0.2f;
        public float Rejitter = 0.05f;
        public float Jitter = 0.12f;
        /// <summary>
        /// Records, for each target key, the m_age at which the target was last damaged. Both the
        /// damage loop and the tip arcs measure HitEvery against it, so a target is struck no more
        /// than once per HitEvery.
        /// </summary>
        private readonly Dictionary<object, float> m_lastHit = new Dictionary<object, float>();

        private JakGun m_gun;
        private Transform m_muzzle;
        private Rigidbody m_own;
        private int m_iff;
        /// <summary>
        /// The simulated positions of the whip points. This array is null before Launch and after
        /// Stop, and LateUpdate checks that null to do nothing.
        /// </summary>
        private Vector3[] m_points;
        /// <summary>
        /// Jitter offsets that are added only to the Whip line, never to Glow. Slot 0 stays zero so
        /// the lightning stays on the muzzle.
        /// </summary>
        private Vector3[] m_drawn;
        private float m_age;
        private float m_nextJitter;
        private float m_nextDrain;
        private float m_nextScan;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            m_gun = gun;
            m_muzzle = muzzle;
            m_own = gun.RootRigidbody;
            m_iff = GM.CurrentPlayerBody.GetPlayerIFF();
            m_points = new Vector3[Points];
            m_drawn = new Vector3[Points];
            // Spaces the points evenly along the barrel, from the muzzle out to Length. For
            // example, 12 points over 8 m puts one every 8/11 ≈ 0.73 m.
            for (var i = 0; i < Points; i++) m_points[i] = muzzle.position + muzzle.forward * Length * i / (Points - 1);
            if (Whip != null) { Whip.useWorldSpace = true; Whip.positionCount = Points; }
            if (Glow != null) { Glow.useWorldSpace = true; Glow.positionCount = Points; }
            // The first round is drawn DrainEvery seconds after launch, not at launch.
            m_nextDrain = DrainEvery;
            if (Loop != null) Loop.Play();
        }

        private void LateUpdate()
        {
            if (m_points == null) return;
            var dt = Time.deltaTime;
            m_age += dt;
            var on = m_gun != null && m_gun.IsHeld && m_gun.TriggerHeld && m_muzzle != null;
            // Only one round is taken per frame. After a long frame the schedule falls behind and
            // catches up over the following frames, because m_nextDrain steps forward by
            // DrainEvery instead of restarting from now.
            if (on && m_age >= m_nextDrain)
            {
                m_nextDrain += DrainEvery;
                on = m_gun.TakeAmmo(1);
            }
            if (!on) { Stop(); return; }

            transform.position = m_muzzle.position;
            var fwd = m_muzzle.forward;
            var up = m_muzzle.up;
            for (var i = 0; i < Points; i++)
            {
                // t runs from 0 at the base to 1 at the tip. Because the sway is scaled by t, the
                // base holds still and the tip swings by up to Sway.
                var t = i / (float)(Points - 1);
                var aim = m_muzzle.position + fwd * Length * t
                        + (m_muzzle.right * Mathf.Sin(m_age * 6f + t * 4f) + up * Mathf.Cos(m_age * 5f + t * 3f)) * Sway * t;
                var follow = Mathf.Lerp(BaseFollow, TipFollow, t);
                // 1 - exp(-follow·dt) makes the easing independent of frame rate. At 60 fps the
                // base (30) closes about 39% of its gap each frame, while the tip (6) closes about
                // 9.5%, which is why the tip trails. Point 0 is pinned to the muzzle.
                m_points[i] = i == 0 ? m_muzzle.position : Vector3.Lerp(m_points[i], aim, 1f - Mathf.Exp(-follow * dt));
            }

            // the wall ends it: the first segment that crosses a wall clamps the rest of the whip to the spot
            StopAtWalls();

            if (m_age >= m_nextJitter)
            {
                // New jitter is rolled only every Rejitter seconds, so the lightning flickers at
                // that rate and not every frame. Each offset is at most Jitter metres long.
                m_nextJitter = m_age + Rejitter;
                for (var i = 0; i < Points; i++) m_drawn[i] = i == 0 ? Vector3.zero : Random.insideUnitSphere * Jitter;
            }
            if (Whip != null) for (var i = 0; i < Points; i++) Whip.SetPosition(i, m_points[i] + m_drawn[i]);
            if (Glow != null) for (var i = 0; i < Points; i++) Glow.SetPosition(i, m_points[i]);
            if (TipLight != null)
            {
                TipLight.transform.position = m_points[Points - 1];
                // The intensity is picked fresh each frame between 2 and 3.
                TipLight.intensity = 2f + Random.value;
            }

            if (m_age >= m_nextScan)
            {
                // Targets are scanned every 0.1 s of age. At HitEvery 0.4, a target held in the
                // whip is damaged about once every fourth scan.
                m_nextScan = m_age + 0.1f;
                Scan();
            }
        }

        private void StopAtWalls()
        {
            // Walks the segments from the base outward. The first segment that Probe finds
            // crossing WallMask moves its end point, and every point after it, to 5 cm off the
            // wall. The next frame the points ease outward again from that spot.
            for (var i = 1; i < Points; i++)
            {
                var seg = m_points[i] - m_points[i - 1];
                var len = seg.magnitude;
                // A segment this short has no usable direction to cast along, so it is skipped.
                if (len < 0.0001f) continue;
                RaycastHit hit;
                if (!JakTargets.Probe(m_points[i - 1], seg / len, len, WallMask, m_own, out hit)) continue;
                var stop = hit.point + hit.normal * 0.05f;
                for (var j = i; j < Points; j++) m_points[j] = stop;
                break;
            }
        }

        private void Scan()
        {
            // Keyed by target, so a target touched by several points at once counts only once.
            // Scanning starts at point 1, so the muzzle point itself deals no damage.
            var hit = new Dictionary<object, JakTarget>();
            for (var i = 1; i < Points; i++)
                foreach (var t in JakTargets.InSphere(m_points[i], TouchRadius, HitMask, m_own))
                    if (t.Aim != null && JakTargets.InSight(m_points[i], t.Aim.position, WallMask, m_own)) hit[t.Key] = t;
            // The tip reaches further, and arcs its lightning to what it reaches.
            var tip = m_points[Points - 1];
            // The tip searches a wider sphere (TipReach) than the other points. It only adds
            // targets the body of the whip has not already touched.
            foreach (var t in JakTargets.InSphere(tip, TipReach, HitMask, m_own))
                if (t.Aim != null && !hit.ContainsKey(t.Key) && JakTargets.InSight(tip, t.Aim.position, WallMask, m_own))
                {
                    if (ArcPrefab != null)
                    {
                        float last;
                        // This uses the same cooldown test as the damage loop below, so an arc is
                        // spawned only on a scan where that target will actually be damaged.
                        if (!m_lastHit.TryGetValue(t.Key, out last) || m_age - last >= HitEvery)
                        {
                            var arc = Instantiate(ArcPrefab, t.Aim.position, Quaternion.identity);
                            arc.Strike(null, tip, t.Aim, t.Aim.position);
                        }
                    }
                    hit[t.Key] = t;
                }

            foreach (var kv in hit)
            {
                float last;
                // The cooldown is checked before any other test, and the time is recorded before
                // the damage is dealt.
                if (m_lastHit.TryGetValue(kv.Key, out last) && m_age - last < HitEvery) continue;
                var t = kv.Value;
                if (t.Collider == null || t.Aim == null) continue;
                m_lastHit[kv.Key] = m_age;
                // The push runs from the muzzle (the object sits there) toward the target, and the
                // hit normal is its reverse.
                var dir = (t.Aim.position - transform.position).normalized;
                Jak3Guns.JakDamage.Hit(t.Collider, JakDamage, t.Aim.position, dir, -dir, m_iff, transform.position, PushSpeed);
            }
            // The hand buzzes on every scan that found anything, even if every target was still on
            // cooldown.
            if (hit.Count > 0 && m_gun != null && m_gun.m_hand != null) m_gun.m_hand.Buzz(m_gun.m_hand.Buzzer.Buzz_GunShot);
        }

        private void Stop()
        {
            if (m_gun != null) m_gun.EndCharge(this);
            m_points = null;
            if (Loop != null) Loop.Stop();
            Destroy(gameObject);
        }
    }
}
