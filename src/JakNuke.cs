/*
 * Launch aims the shell along the muzzle and starts its trail sound. Each Update accelerates the
 * shell and sphere-casts its step. The shell detonates at the nearest hit that is neither the gun
 * nor the player's body, or where it is when Lifetime runs out. Detonate flags it done and spawns
 * the explosion, then pings the scene's receivers. It calls JakDamage.Hit on every target
 * JakTargets.InSphere returns, frees the listed particle systems and destroys the shell.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// A shell that flies straight along the gun's aim, speeding up to TopSpeed. At the
    /// end of its lifetime, or on the first thing it touches, it explodes, pings the
    /// scene's receivers and damages everything within BlastRadius.
    /// </summary>
    public class JakNuke : JakProjectile
    {
        public LayerMask HitMask;
        public GameObject ExplosionPrefab;
        public AudioSource TrailAudio;

        [Header("Flight")]
        public float Speed = 20f;
        public float TopSpeed = 40f;
        public float Acceleration = 10f;
        public float Lifetime = 4f;
        public float CastRadius = 0.2f;

        [Header("Blast")]
        public float BlastRadius = 50f;
        public float JakDamage = 32f;
        public float PushSpeed = 12f;
        public ParticleSystem[] DetachOnBlast = new ParticleSystem[0];

        private Vector3 m_velocity;
        private Rigidbody m_own;
        private int m_iff;
        private float m_age;
        /// <summary>
        /// Set by Detonate so that Update does nothing more before the deferred Destroy takes
        /// effect.
        /// </summary>
        private bool m_done;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            m_own = gun.RootRigidbody;
            m_iff = GM.CurrentPlayerBody.GetPlayerIFF();
            m_velocity = muzzle.forward * Speed;
            transform.rotation = Quaternion.LookRotation(m_velocity);
            if (TrailAudio != null) TrailAudio.Play();
        }

        private void Update()
        {
            if (m_done) return;
            float dt = Time.deltaTime;
            m_age += dt;
            if (m_age >= Lifetime) { Detonate(transform.position); return; }

            // From 20 at 10 per second, the shell reaches 40 after 2 s. Over a 4 s lifetime it
            // travels at most 60 + 80 = 140 m.
            m_velocity = m_velocity.normalized * Mathf.Min(TopSpeed, m_velocity.magnitude + Acceleration * dt);
            Vector3 step = m_velocity * dt;
            float dist = step.magnitude;
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, CastRadius, step / dist, dist,
                                                      HitMask, QueryTriggerInteraction.Ignore);
            FVRPlayerBody body = GM.CurrentPlayerBody;
            float nearest = float.MaxValue;
            Vector3 point = Vector3.zero;
            // The hits come in no particular order; the gun and the player are skipped.
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (m_own != null && c.attachedRigidbody == m_own) continue;
                if (body != null && c.transform.IsChildOf(body.transform)) continue;
                if (hits[i].distance >= nearest) continue;
                nearest = hits[i].distance;
                // A zero point marks an overlap at the cast's start, so the point is placed along
                // the step direction at the hit distance instead.
                point = hits[i].point == Vector3.zero ? transform.position + step / dist * hits[i].distance : hits[i].point;
            }
            if (nearest < float.MaxValue) { Detonate(point); return; }

            transform.position += step;
        }

        private void Detonate(Vector3 point)
        {
            m_done = true;
            if (TrailAudio != null) TrailAudio.Stop();
            if (ExplosionPrefab != null)
                Instantiate(ExplosionPrefab, point, Quaternion.identity);
            GM.CurrentSceneSettings.PingReceivers(point);

            List<JakTarget> targets = JakTargets.InSphere(point, BlastRadius, HitMask, m_own, false);

            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i].Aim == null) continue;
                Vector3 at = targets[i].Aim.position;
                Vector3 away = at - point;
                // A target exactly at the blast point, with no direction away from it, is pushed
                // straight up.
                away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
                // A horizontal away of (1,0,0) becomes about (0.86,0.51,0). The final argument is
                // 0 here, where needles pass ArmorPierce.
                Jak3Guns.JakDamage.Hit(targets[i].Collider, this.JakDamage, at,
                                    (away + Vector3.up * 0.6f).normalized,   // knock upward too
                                    -away, m_iff, point, PushSpeed, 0f);
            }

            // Detached particles stop emitting and fade out on their own.
            for (int i = 0; i < DetachOnBlast.Length; i++)
            {
                ParticleSystem p = DetachOnBlast[i];
                if (p == null) continue;
                p.transform.SetParent(null, true);
                p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Each freed system is destroyed 3 s later.
                Destroy(p.gameObject, 3f);
            }
            Destroy(gameObject);
        }
    }
}
