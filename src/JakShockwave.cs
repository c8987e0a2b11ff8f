using System.Collections.Generic;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// A charged blast that rolls outward along the ground from below the gun.
    ///
    /// Hold the trigger and it winds up; let go and the ball of energy
    /// is set down on the ground under the shooter and travels away flat, clearing
    /// whatever is in its way. Not a ray: it has radius and takes about a second to get
    /// out, so something has time to see it coming.
    /// </summary>
    public class JakShockwave : JakProjectile
    {
        /// <summary>
        /// Done only stops LateUpdate from rolling again while the object waits out its delayed
        /// destroy.
        /// </summary>
        private enum Phase { Charging, Rolling, Done }

        [Header("Charge")]
        public float ChargeTime = 3f;
        public float MinCharge = 0.1f;

        [Header("Wave")]
        public float MinRadius = 3f;
        public float MaxRadius = 18f;
        public float ExpandTime = 0.7f;
        public float BaseDamage = 5f;
        [Tooltip("Within this the wave hits without needing a clear line.")]
        public float CloseRange = 6f;
        public float PushMin = 2f;
        public float PushMax = 9f;
        public LayerMask HitMask;
        [Tooltip("Ground under the gun: the wave starts there.")]
        public LayerMask GroundMask;

        [Header("Look")]
        [Tooltip("Grows and brightens as the charge builds (play-tested: the charge didn't show), pulsing once full.")]
        public ParticleSystem ChargeGlow;
        [Tooltip("One particle, laid flat and sized to the wave (shockwave sprite).")]
        public ParticleSystem Ring;
        [Tooltip("A glowing band standing round the wave (a unit cylinder), sized to it.")]
        public Transform Band;
        public Renderer BandRenderer;
        public Light WaveLight;
        [Tooltip("The burst at the start of the wave, scaled with the charge.")]
        public GameObject BurstPrefab;
        public AudioSource ChargeAudio;
        public float ChargeGlowMin = 0.2f;
        public float ChargeGlowMax = 1.6f;
        public Color RingColor = new Color(1f, 0.4f, 0.1f, 0.5f);
        public Color BandColor = new Color(1f, 0.35f, 0.08f, 0.6f);
        public float BandHeight = 1f;
        [Tooltip("The charge hum rises over the charge (pitch from 1 to this).")]
        public float ChargePitch = 1.4f;

        Phase m_phase;
        JakGun m_gun;
        Transform m_muzzle;
        Rigidbody m_own;
        int m_iff;
        float m_age;
        float m_strength;	// 0..1 charge
        float m_maxRadius;
        Vector3 m_origin;
        bool m_full;

        /// <summary>
        /// InSphere runs every frame while the wave grows, so this keeps each target to a single
        /// hit per wave.
        /// </summary>
        readonly HashSet<object> m_hit = new HashSet<object>();
        MaterialPropertyBlock m_block;
        /// <summary>
        /// One reused buffer, so the ring is rewritten each frame without allocating.
        /// </summary>
        readonly ParticleSystem.Particle[] m_ring = new ParticleSystem.Particle[1];

        public override void Launch(JakGun gun, Transform muzzle)
        {
            m_gun = gun;
            m_muzzle = muzzle;
            m_own = gun.RootRigidbody;
            m_iff = FistVR.GM.CurrentPlayerBody.GetPlayerIFF();
            m_phase = Phase.Charging;

            if (ChargeAudio != null) ChargeAudio.Play();
            if (Band != null) Band.gameObject.SetActive(false);
            if (WaveLight != null) WaveLight.enabled = false;
        }

        // After Gun.LateUpdate has moved the object, so it charges at the muzzle.
        void LateUpdate()
        {
            // Counts charge time until Release, which resets it to count roll time.
            m_age += Time.deltaTime;

            if (m_phase == Phase.Charging)
            {
                if (m_muzzle != null) transform.position = m_muzzle.position;
                // Example: ChargeTime 3 and 1.5 s held gives strength 0.5.
                m_strength = Mathf.Clamp01(m_age / ChargeTime);

                // Once full, the glow swings by 15% either way, at 25 radians per second.
                float pulse = m_strength >= 1f ? 1f + 0.15f * Mathf.Sin(m_age * 25f) : 1f;
                if (ChargeGlow != null)
                    ChargeGlow.transform.localScale = Vector3.one * Mathf.Lerp(ChargeGlowMin, ChargeGlowMax, m_strength) * pulse;
                if (ChargeAudio != null) ChargeAudio.pitch = Mathf.Lerp(1f, ChargePitch, m_strength);

                // m_full makes the charged buzz fire once, not every frame after full charge.
                if (m_strength >= 1f && !m_full)
                {
                    m_full = true;
                    // "charged" cue
                    if (m_gun != null && m_gun.m_hand != null) m_gun.m_hand.Buzz(m_gun.m_hand.Buzzer.Buzz_GunShot);
                }

                // With no gun, held is false, so the charge releases as soon as MinCharge passes.
                bool held = m_gun != null && m_gun.IsHeld && m_gun.TriggerHeld;
                if (m_age >= MinCharge && !held) Release();
            }
            else if (m_phase == Phase.Rolling)
            {
                Roll();
            }
        }

        void Release()
        {
            m_phase = Phase.Rolling;
            m_age = 0f;
            if (ChargeAudio != null) ChargeAudio.Stop();
            if (ChargeGlow != null) ChargeGlow.gameObject.SetActive(false);

            // How far this wave will reach. Example: strength 0.5 gives 3 + 0.5 × 15 = 10.5 m.
            m_maxRadius = Mathf.Lerp(MinRadius, MaxRadius, m_strength);

            Vector3 from = transform.position;
            // The wave starts where it hits the ground.
            RaycastHit g;
            // Looks up to 3 m down, skipping the gun's own body, and sits 5 cm above the hit. With
            // no ground it drops a fixed 1.2 m.
            m_origin = JakTargets.Probe(from, Vector3.down, 3f, GroundMask, m_own, out g)
                ? g.point + Vector3.up * 0.05f
                : from + Vector3.down * 1.2f;
            transform.position = m_origin;
            // Level rotation, so the ring and band lie flat whatever way the gun pointed.
            transform.rotation = Quaternion.identity;

            if (BurstPrefab != null)
            {
                GameObject burst = Instantiate(BurstPrefab, m_origin + Vector3.up * 0.3f, Quaternion.identity);
                burst.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 1.6f, m_strength);
            }
            if (Band != null) Band.gameObject.SetActive(true);
            if (WaveLight != null) WaveLight.enabled = true;
            // It travels along the ground: anything listening for it hears it here.
            FistVR.GM.CurrentSceneSettings.PingReceivers(m_origin);

            // Runs once, since the phase is already Rolling and Release is only reached from
            // Charging.
            if (m_gun != null)
            {
                m_gun.Discharge();	// the gun itself doesn't fire when the mode takes over
                m_gun.EndCharge(this);
            }
        }

        void Roll()
        {
            // Every wave grows at the same speed from MinRadius toward MaxRadius, but stops at its
            // own m_maxRadius. A weak charge stops growing early.
            float t = Mathf.Clamp01(m_age / ExpandTime);
            float radius = Mathf.Min(Mathf.Lerp(MinRadius, MaxRadius, t), m_maxRadius);
            // spent is how far along its own reach the wave is, 0 to 1. A zero-strength wave has
            // no reach beyond MinRadius, so it counts as spent.
            float spent = m_maxRadius > MinRadius ? (radius - MinRadius) / (m_maxRadius - MinRadius) : 1f;
            // Example: strength 0.5 (reach 10.5), radius 6 gives spent 3/7.5 = 0.4, so damage is
            // 0.5 × 0.6 = 0.3.
            float damage = Mathf.Lerp(m_strength, 0f, spent);

            // The charge goes away at the same rate the radius grows.

            List<JakTarget> found = JakTargets.InSphere(m_origin, radius, HitMask, m_own);
            for (int i = 0; i < found.Count; i++)
            {
                JakTarget target = found[i];
                if (target.Aim == null || m_hit.Contains(target.Key)) continue;

                Vector3 at = target.Aim.position;
                // Flattened, so CloseRange and the push direction use horizontal distance only.
                Vector3 away = at - m_origin; away.y = 0f;
                // The ball has width, so it doesn't need an exact crossing: within CloseRange
                // it counts whether or not a wall sits between them.
                if (away.magnitude > CloseRange &&
                    Physics.Linecast(m_origin + Vector3.up * 0.5f, at, GroundMask, QueryTriggerInteraction.Ignore)) continue;

                m_hit.Add(target.Key);
                // A target straight above the centre has no horizontal direction, so it is pushed
                // along world forward.
                Vector3 dir = away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.forward;
                // The shove is tilted upward so it lifts as well as pushes.
                Vector3 push = (dir + Vector3.up * 0.35f).normalized;

                // Blast damage with a shove away from the centre of the wave.
                JakDamage.Hit(target.Collider, Mathf.Max(1f, BaseDamage * damage), at, push, -dir, m_iff, m_origin, Mathf.Lerp(PushMin, PushMax, damage), 0f);
            }

            // Dims to a quarter as the wave reaches its edge, then fades to zero over the 0.3 s
            // after ExpandTime.
            float fade = Mathf.Lerp(1f, 0.25f, spent) * (t >= 1f ? Mathf.Clamp01(1f - (m_age - ExpandTime) / 0.3f) : 1f);

            if (Band != null)
            {
                Band.position = m_origin;
                Band.localScale = new Vector3(radius, BandHeight * Mathf.Lerp(0.4f, 1f, m_strength), radius);
                if (BandRenderer != null)
                {
                    if (m_block == null) m_block = new MaterialPropertyBlock();
                    // Read the current block first, so properties set elsewhere survive the tint
                    // change.
                    BandRenderer.GetPropertyBlock(m_block);
                    Color c = BandColor; c.a *= fade * Mathf.Lerp(0.5f, 1f, m_strength);
                    m_block.SetColor("_TintColor", c);
                    BandRenderer.SetPropertyBlock(m_block);
                }
            }
            if (WaveLight != null)
            {
                WaveLight.transform.position = m_origin + Vector3.up * 1.0f;
                WaveLight.range = radius + 4f;
                WaveLight.intensity = 4f * fade * Mathf.Lerp(0.5f, 1f, m_strength);
            }

            if (Ring != null)
            {
                Color c = RingColor; c.a *= fade;
                m_ring[0].position = m_origin + Vector3.up * 0.1f;
                // startSize is a diameter, hence twice the radius.
                m_ring[0].startSize = radius * 2f;
                m_ring[0].startColor = c;
                m_ring[0].startLifetime = 1f;
                // Lifetime is reset every frame, so the single particle never expires while the
                // wave runs.
                m_ring[0].remainingLifetime = 1f;
                Ring.SetParticles(m_ring, 1);
            }

            // Ends just as the 0.3 s fade-out reaches zero.
            if (m_age >= ExpandTime + 0.3f)
            {
                m_phase = Phase.Done;
                Destroy(gameObject, 0.1f);
            }
        }
    }
}
