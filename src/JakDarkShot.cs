/*
 * Runs as a three-phase state machine stepped from LateUpdate. In Charging, the object stays on
 * the muzzle and the ball scales up. In Flying, it moves along a spiral, sweeping a sphere cast
 * along each step. In Blast, it deals out the chain. Release is the only way into Flying and Burst
 * the only way into Blast. m_age restarts at Release, so Lifetime and the spin radius are counted
 * from the shot, not from the start of the charge. Burst collects the targets and hits the first
 * one at once. Chain then strikes the rest, queuing each hit in m_pending, and destroys the object
 * two seconds after the last hit lands.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    // The chargeable dark shot: hold the trigger and a ball grows at the barrel; release it
    // (after a minimum charge) and it flies the way the gun points, circling its line of
    // flight, and bursts at whatever it meets or at the end of its lifetime. Targets in the
    // blast, up to MaxTargets, are struck in a chain of lightning, ChainDelay apart, each
    // hit HitDelay after its strike.
    public class JakDarkShot : JakProjectile
    {
        public LayerMask HitMask;
        [Header("Charge")]
        public float MinCharge = 0.3f;
        public float GrowTime = 0.2f;

        [Header("Flight")]
        [Tooltip("Metres per second. Jak's is 108 (1.8 m a frame); play-tested twice as too fast.")]
        public float Speed = 35f;
        [Tooltip("Seconds before it bursts in the air (Jak: 1.5 s at its 108 m/s; longer here at the slower speed).")]
        public float Lifetime = 3f;
        public float CastRadius = 0.25f;
        [Tooltip("Degrees per second the ball circles its line of flight.")]
        public float SpinRate = 660f;
        [Tooltip("The circle opens to SpinRadius over SpinOpenTime, then tightens to SpinRadiusEnd by the end.")]
        public float SpinRadius = 0.5f;
        public float SpinRadiusEnd = 0.15f;
        public float SpinOpenTime = 0.3f;

        [Header("Blast")]
        public float BlastRadius = 10f;
        public int MaxTargets = 16;
        public float JakDamage = 16f;
        public float ChainDelay = 0.1f;
        public float HitDelay = 0.1f;
        public float PushSpeed = 6f;

        [Header("Look")]
        [Tooltip("The ball's glows and sparks; scaled with the charge.")]
        public Transform Ball;
        public Light BallLight;
        public JakLoopSound ChargeAudio;
        public AudioSource FireAudio;
        public AudioSource TrailAudio;
        public GameObject ExplosionPrefab;
        public JakLightning LightningPrefab;
        /// <summary>
        /// Pairs of a due time (measured in m_age) and a target. Chain adds to this list and
        /// empties it.
        /// </summary>
        private readonly List<KeyValuePair<float, JakTarget>> m_pending = new List<KeyValuePair<float, JakTarget>>();

        private Phase m_phase;
        private JakGun m_gun;
        private Transform m_muzzle;
        private Rigidbody m_own;
        private int m_iff;
        private float m_age;
        /// <summary>
        /// The light's intensity as set on the prefab, captured in Launch so that SetSize can scale
        /// from it.
        /// </summary>
        private float m_lightFull;
        // flight
        private Vector3 m_core;
        private Vector3 m_dir;
        private Vector3 m_perp;
        private float m_spinAngle;
        // blast
        private Vector3 m_blastPoint;
        private List<JakTarget> m_targets;
        /// <summary>
        /// Index of the next target to chain to. It counts down from the end of m_targets to 1.
        /// </summary>
        private int m_next;
        private float m_chainTimer;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            m_gun = gun;
            m_muzzle = muzzle;
            m_own = gun.RootRigidbody;
            m_iff = GM.CurrentPlayerBody.GetPlayerIFF();
            m_phase = Phase.Charging;
            m_age = 0f;
            if (BallLight != null) m_lightFull = BallLight.intensity;
            if (ChargeAudio != null) ChargeAudio.Play();
            Follow();
            SetSize(0f);
        }

        private void LateUpdate()
        {
            var dt = Time.deltaTime;
            m_age += dt;
            switch (m_phase)
            {
                case Phase.Charging:
                    Follow();
                    // Grows linearly. With GrowTime 0.2, the ball is half size at 0.1 s. A
                    // GrowTime of zero or less gives full size at once.
                    SetSize(GrowTime > 0f ? Mathf.Clamp01(m_age / GrowTime) : 1f);
                    var held = m_gun != null && m_gun.IsHeld && m_gun.TriggerHeld;
                    // Letting go before MinCharge does not cancel the shot: the ball keeps
                    // charging and fires on the first frame after MinCharge in which the trigger
                    // is not held. Dropping the gun counts as letting go.
                    if (m_age >= MinCharge && !held) Release();
                    break;
                case Phase.Flying:
                    Fly(dt);
                    break;
                case Phase.Blast:
                    Chain(dt);
                    break;
            }
        }

        private void Follow()
        {
            if (m_muzzle == null) return;
            transform.position = m_muzzle.position;
            transform.rotation = m_muzzle.rotation;
        }

        private void SetSize(float t)
        {
            // Scale is held at 0.01 or more, so the ball never collapses to zero scale.
            if (Ball != null) Ball.localScale = Vector3.one * Mathf.Max(t, 0.01f);
            if (BallLight != null) BallLight.intensity = m_lightFull * t;
        }

        private void Release()
        {
            m_phase = Phase.Flying;
            m_age = 0f;
            SetSize(1f);
            if (ChargeAudio != null) ChargeAudio.Stop();
            if (FireAudio != null) FireAudio.Play();
            if (TrailAudio != null) TrailAudio.Play();
            m_core = transform.position;
            m_dir = m_muzzle != null ? m_muzzle.forward : transform.forward;
            // When firing straight up or down, the cross product with up is near zero, so right is
            // used instead to get a valid perpendicular.
            m_perp = Vector3.Cross(m_dir, Vector3.up);
            if (m_perp.sqrMagnitude < 0.0001f) m_perp = Vector3.Cross(m_dir, Vector3.right);
            m_perp.Normalize();
            // The gun fires, then ends the charge.
            if (m_gun != null)
            {
                m_gun.Discharge();
                m_gun.EndCharge(this);
            }
        }

        private void Fly(float dt)
        {
            if (m_age >= Lifetime) { Burst(transform.position); return; }
            m_core += m_dir * Speed * dt;
            m_spinAngle += SpinRate * dt;
            // The spiral radius opens from 0 to SpinRadius over SpinOpenTime, then narrows toward
            // SpinRadiusEnd by Lifetime. With the defaults it is 0.5 at 0.3 s and 0.325 at 1.65 s.
            // The Max term keeps the division safe when Lifetime ≤ SpinOpenTime.
            var r = m_age < SpinOpenTime
                ? Mathf.Lerp(0f, SpinRadius, m_age / SpinOpenTime)
                : Mathf.Lerp(SpinRadius, SpinRadiusEnd, (m_age - SpinOpenTime) / Mathf.Max(Lifetime - SpinOpenTime, 0.01f));
            // At 660° per second the ball goes round about 1.8 times each second.
            var pos = m_core + Quaternion.AngleAxis(m_spinAngle, m_dir) * m_perp * r;
            var before = transform.position;
            var delta = pos - before;
            var len = delta.magnitude;
            if (len > 0.00001f)
            {
                // The sweep runs from where the ball was drawn last frame to its new spiral
                // position, so the spiral path is tested, not just the core line. Trigger
                // colliders are ignored.
                var hits = Physics.SphereCastAll(before, CastRadius, delta / len, len, HitMask, QueryTriggerInteraction.Ignore);
                var player = GM.CurrentPlayerBody;
                var best = float.MaxValue;
                var point = Vector3.zero;
                for (var i = 0; i < hits.Length; i++)
                {
                    var col = hits[i].collider;
                    if (m_own != null && col.attachedRigidbody == m_own) continue;
                    // Colliders on the gun's own rigidbody, and anything under the player's body,
                    // are passed through.
                    if (player != null && col.transform.IsChildOf(player.transform)) continue;
                    if (hits[i].distance < best)
                    {
                        best = hits[i].distance;
                        // Unity reports a zero point for a collider the cast already overlaps at
                        // its start. In that case the burst is placed along the sweep at the hit
                        // distance.
                        point = hits[i].point != Vector3.zero ? hits[i].point : before + (delta / len) * hits[i].distance;
                    }
                }
                // The nearest remaining hit ends the flight where it was struck; the ball is not
                // moved to pos.
                if (best < float.MaxValue) { Burst(point); return; }
            }
            transform.position = pos;
            transform.rotation = Quaternion.LookRotation(m_dir);
        }

        private void Burst(Vector3 point)
        {
            m_phase = Phase.Blast;
            m_blastPoint = point;
            transform.position = point;
            if (TrailAudio != null) TrailAudio.Stop();
            if (Ball != null) Ball.gameObject.SetActive(false);
            if (BallLight != null) BallLight.enabled = false;
            if (ExplosionPrefab != null) Instantiate(ExplosionPrefab, point, Quaternion.identity);
            GM.CurrentSceneSettings.PingReceivers(point);

            m_targets = JakTargets.InSphere(point, BlastRadius, HitMask, m_own);
            // Keeps the first MaxTargets targets, in the order InSphere returned them.
            if (m_targets.Count > MaxTargets)
                m_targets.RemoveRange(MaxTargets, m_targets.Count - MaxTargets);
            // With nothing to chain, the object lingers two seconds and is then destroyed.
            if (m_targets.Count == 0) { Destroy(gameObject, 2f); return; }
            // the first target is struck in the burst itself; the rest chain in from the end of the list
            var first = m_targets[0];
            Arc(null, point, first);
            Hit(first);
            // For example, with 4 targets: target 0 is hit in the burst, then targets 3, 2 and 1
            // are struck at 0.1, 0.2 and 0.3 s, and each is damaged HitDelay after its strike.
            m_next = m_targets.Count - 1;
            m_chainTimer = 0f;
        }

        private void Chain(float dt)
        {
            if (m_targets == null) return;
            m_chainTimer += dt;
            // The while loop lets several strikes fall in one long frame. Subtracting ChainDelay,
            // rather than zeroing the timer, keeps the spacing even.
            while (m_next >= 1 && m_chainTimer >= ChainDelay)
            {
                m_chainTimer -= ChainDelay;
                var t = m_targets[m_next--];
                // A target whose collider is gone still uses up its ChainDelay slot.
                if (t.Collider == null) continue;
                // Every chained bolt starts from the first target's Aim, with the blast point as
                // the position to use if that Aim is missing.
                Arc(m_targets[0].Aim, m_blastPoint, t);
                m_pending.Add(new KeyValuePair<float, JakTarget>(m_age + HitDelay, t));
            }
            // The loop runs backward so that RemoveAt does not skip the entry that follows.
            for (var i = m_pending.Count - 1; i >= 0; i--)
            {
                if (m_age < m_pending[i].Key) continue;
                Hit(m_pending[i].Value);
                m_pending.RemoveAt(i);
            }
            if (m_next < 1 && m_pending.Count == 0) { m_targets = null; Destroy(gameObject, 2f); }
        }

        private void Arc(Transform from, Vector3 fromPos, JakTarget to)
        {
            if (LightningPrefab == null || to.Aim == null) return;
            var arc = Instantiate(LightningPrefab, to.Aim.position, Quaternion.identity);
            arc.Strike(from, fromPos, to.Aim, to.Aim.position);
        }

        // pushed outward and upward so it lifts before it falls
        private void Hit(JakTarget t)
        {
            if (t.Collider == null) return;
            var point = t.Aim != null ? t.Aim.position : t.Collider.transform.position;
            var offset = point - m_blastPoint;
            var outward = offset.sqrMagnitude > 0.0001f ? offset.normalized : Vector3.up;
            // With a flat outward direction such as (1,0,0), the push becomes (0.89, 0.45, 0),
            // about 27° above horizontal. A target at the blast centre is pushed straight up.
            var push = (outward + Vector3.up * 0.5f).normalized;
            Jak3Guns.JakDamage.Hit(t.Collider, JakDamage, point, push, -outward, m_iff, m_blastPoint, PushSpeed);
        }

        private enum Phase { Charging, Flying, Blast }
    }
}
