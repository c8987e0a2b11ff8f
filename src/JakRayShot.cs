/*
 * Fires one instant shot: Launch leans the barrel's forward line by a random angle, sweeps a
 * sphere along it, damages the nearest hit that isn't part of the holding gun, and stretches the
 * tracer from the muzzle to the impact or to full range. After that the object only animates its
 * tracer. Update and UpdateTracer drive this from m_age: the flash colour for FlashTime, then a
 * fading, widening trail, with the object destroyed once both have run out.
 */
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// Blaster: one hitscan ray per shot, damage instantly.
    /// A shot wanders up to Spread degrees off the barrel's line; the nearest hit along the
    /// ray (a sphere cast of CastRadius) takes the damage.
    /// </summary>
    public class JakRayShot : JakProjectile
    {
        [Header("Ray")]
        public float Range = 80f;
        [Tooltip("Largest angle off the barrel, degrees (Jak: 1.1).")]
        public float Spread = 1.1f;
        [Tooltip("Radius of the hit test. Jak's is 1 m against enemies (with auto-aim); tighter for VR aiming.")]
        public float CastRadius = 0.1f;
        public LayerMask HitMask;

        [Header("Damage")]
        public float JakDamage = 2f;
        public float PushSpeed = 0.8f;                  // Jak: the flinch nudges the enemy, doesn't yeet it
        [Tooltip("Share of the damage that reaches the body through a sosig's armor (JakDamage.Hit).")]
        public float ArmorPierce = 0.4f;
        public Color FlashColor = new Color(0f, 1f, 1f, 0.125f);
        public Color TrailColor = new Color(0.25f, 0.5f, 1f, 0.19f);
        public float FlashTime = 0.05f;
        public float TrailFade = 1.2f;
        [Tooltip("Width added per second as the trail hangs (Jak's tracer spreads like smoke).")]
        public float TrailWiden = 0.05f;

        [Header("Look")]
        public LineRenderer Tracer;
        public GameObject ImpactPrefab;

        /// <summary>
        /// Seconds since launch; it starts at 0, so the colour and width in UpdateTracer count from
        /// the shot.
        /// </summary>
        float m_age;
        /// <summary>
        /// The tracer's width as set on the prefab, taken in Launch so widening adds to it instead
        /// of compounding every frame.
        /// </summary>
        float m_width;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            Vector3 origin = muzzle.position;
            // The random roll around the barrel picks which way the shot leans, and the second
            // rotation picks how far, 0 to Spread degrees. Because the angle is drawn evenly
            // rather than the area, shots bunch toward the centre.
            Vector3 dir = muzzle.rotation
                * Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward)
                * Quaternion.AngleAxis(Random.Range(0f, Spread), Vector3.up) * Vector3.forward;

            Rigidbody own = gun.RootRigidbody;
            // nearest hit that isn't the gun held in the hand
            RaycastHit[] hits = Physics.SphereCastAll(origin, CastRadius, dir, Range, HitMask, QueryTriggerInteraction.Ignore);
            RaycastHit hit = new RaycastHit();
            bool struck = false;
            for (int i = 0; i < hits.Length; i++)
            {
                if (own != null && hits[i].collider.attachedRigidbody == own) continue;
                // The sweep's results are not sorted by distance, so the loop keeps the smallest;
                // struck stays false when the only things hit belong to the gun.
                if (!struck || hits[i].distance < hit.distance) { hit = hits[i]; struck = true; }
            }

            Vector3 end = origin + dir * Range;
            if (struck)
            {
                // A sweep that starts already overlapping a collider reports a zero point, so the
                // end is placed along the ray at the reported distance instead.
                end = hit.point == Vector3.zero ? origin + dir * hit.distance : hit.point;
                Jak3Guns.JakDamage.Hit(hit.collider, JakDamage, end, dir, hit.normal,
                    GM.CurrentPlayerBody.GetPlayerIFF(), origin, PushSpeed, ArmorPierce);
                GM.CurrentSceneSettings.PingReceivers(end);
                // Lifted 2 cm off the surface and turned along the normal so the effect doesn't
                // sink into what it hit.
                if (ImpactPrefab != null) Instantiate(ImpactPrefab, end + hit.normal * 0.02f, Quaternion.LookRotation(hit.normal));
            }

            if (Tracer != null)
            {
                Tracer.useWorldSpace = true;
                Tracer.SetPosition(0, origin);
                Tracer.SetPosition(1, end);
                m_width = Tracer.widthMultiplier;
            }
            UpdateTracer();
        }

        void Update()
        {
            m_age += Time.deltaTime;
            UpdateTracer();
            // The whole life is FlashTime plus TrailFade, 0.05 + 1.2 = 1.25 s at the defaults.
            if (m_age >= FlashTime + TrailFade) Destroy(gameObject);
        }

        void UpdateTracer()
        {
            if (Tracer == null) return;
            Color c;
            if (m_age < FlashTime) c = FlashColor;
            else
            {
                c = TrailColor;
                // Example at the defaults: at 0.65 s the trail is (0.65 - 0.05) / 1.2 = half
                // faded, so alpha is 0.19 * 0.5 = 0.095.
                c.a *= 1f - Mathf.Clamp01((m_age - FlashTime) / TrailFade);
            }
            Tracer.startColor = Tracer.endColor = c;
            // Widening counts from launch, not from the end of the flash: at 0.65 s the width is
            // the prefab's plus 0.0325.
            Tracer.widthMultiplier = m_width + TrailWiden * m_age;
        }
    }
}
