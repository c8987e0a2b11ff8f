/*
 * While the gun is held, each LateUpdate casts a ray from the muzzle and takes the nearest hit
 * that is not part of the gun. The beam is stretched from the emitter to that point. Two particles
 * are then written by hand: a dot at the tip and a glow at the emitter. The dot is sized by its
 * distance from the player's head and grows when IsEnemy accepts the hit collider within
 * FireRange. When the gun is not held, or the component is disabled, the beam is hidden and the
 * particles are cleared.
 */
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// The laser sight: a beam from the emitter to whatever the muzzle points at, capped
    /// with a dot that grows with distance and lights up when an enemy is within range.
    /// </summary>
    public class JakLaser : MonoBehaviour
    {
        public JakGun Gun;
        [Tooltip("Jak's laser joint: where the beam starts.")]
        public Transform Emitter;
        public LayerMask HitMask;
        public LineRenderer Beam;
        [Tooltip("Holds two particles, placed by hand each frame: the dot [0] and the emitter glow [1].")]
        public ParticleSystem Sprites;

        public float Range = 40f;
        [Tooltip("An enemy closer than this lights the lock-on dot (Jak's fire-range for the form).")]
        public float FireRange = 15f;

        public Color DotColor = new Color(1f, 0f, 0f, 0.5f);
        public Color LockColor = new Color(1f, 0.25f, 0.25f, 0.5f);
        public Color EmitterColor = new Color(1f, 0.12f, 0.12f, 0.2f);

        [Tooltip("Dot size per metre away, and its smallest and largest (Jak's is 0.4 m, 1.2 m locked on).")]
        public float DotPerMetre = 0.012f;
        public float DotMin = 0.025f;
        public float DotMax = 0.22f;
        public float LockScale = 2.2f;
        public float EmitterSize = 0.06f;

        /// <summary>
        /// Reused every frame and written in full by Place, then pushed with SetParticles; index 0
        /// is the dot and index 1 the emitter glow.
        /// </summary>
        private readonly ParticleSystem.Particle[] m_sprites = new ParticleSystem.Particle[2];

        private void OnDisable()
        {
            if (Beam != null) Beam.enabled = false;
            if (Sprites != null) Sprites.Clear();
        }

        private void LateUpdate()
        {
            // A missing Gun counts as not held, so the beam is turned off and the sprites are
            // cleared on every such frame.
            bool held = Gun != null && Gun.IsHeld;
            if (Beam != null) Beam.enabled = held;
            if (!held)
            {
                if (Sprites != null) Sprites.Clear();
                return;
            }

            // The gun's own colliders are skipped so the beam does not stop on it.
            Transform muzzle = Gun.GetMuzzle();
            Vector3 from = muzzle.position, dir = muzzle.forward;
            // RaycastAll returns its hits in no set order, so the loop below keeps the shortest
            // distance instead of taking the first hit.
            RaycastHit[] hits = Physics.RaycastAll(from, dir, Range, HitMask, QueryTriggerInteraction.Ignore);
            // Starting at Range means a miss puts the tip at full range with no collider, so there
            // is no lock-on.
            float len = Range;
            Collider hitCollider = null;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c.transform.IsChildOf(Gun.transform)) continue;
                // This skips colliders that ride on the gun's rigidbody even when they are not
                // children of the gun's transform.
                if (Gun.RootRigidbody != null && c.attachedRigidbody == Gun.RootRigidbody) continue;
                if (hits[i].distance < len) { len = hits[i].distance; hitCollider = c; }
            }
            Vector3 tip = from + dir * len;

            Vector3 emitterPos = Emitter != null ? Emitter.position : from;
            if (Beam != null)
            {
                Beam.SetPosition(0, emitterPos);
                Beam.SetPosition(1, tip);
            }
            // Without Sprites the beam is still drawn, but the lock test and the dot are skipped.
            if (Sprites == null) return;

            bool locked = hitCollider != null && len <= FireRange && IsEnemy(hitCollider);

            // The dot is sized by its distance to the player's head.
            Vector3 eye = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head.position : tip - dir;
            // The lock scale is applied after the clamp, so a locked dot can exceed DotMax. At 10
            // m the size is 0.12; locked it is 0.264.
            float dotSize = Mathf.Clamp(Vector3.Distance(eye, tip) * DotPerMetre, DotMin, DotMax)
                            * (locked ? LockScale : 1f);
            // Pulled 2 cm toward the eye so the dot sits in front of the surface it lands on.
            Place(0, tip + (eye - tip).normalized * 0.02f, dotSize, locked ? LockColor : DotColor);
            Place(1, emitterPos, EmitterSize, EmitterColor);
            Sprites.SetParticles(m_sprites, 2);
        }

        private void Place(int i, Vector3 pos, float size, Color color)
        {
            m_sprites[i].position = pos;
            m_sprites[i].startSize = size;
            m_sprites[i].startColor = color;
            // Lifetime and remaining lifetime are reset to 1 on every call, so each frame's
            // particles start out fresh.
            m_sprites[i].startLifetime = 1f;
            m_sprites[i].remainingLifetime = 1f;
        }

        /// <summary>A living sosig of another faction than the player.</summary>
        private static bool IsEnemy(Collider c)
        {
            Rigidbody rb = c.attachedRigidbody;
            // Colliders without a rigidbody are never enemies. With no player body, every living
            // sosig counts as one.
            if (rb == null) return false;
            SosigLink link = rb.GetComponent<SosigLink>();
            if (link == null || link.S == null || link.S.BodyState == Sosig.SosigBodyState.Dead) return false;
            return GM.CurrentPlayerBody == null || link.S.GetIFF() != GM.CurrentPlayerBody.GetPlayerIFF();
        }
    }
}
