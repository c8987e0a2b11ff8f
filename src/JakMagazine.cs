/*
 * Each FVRUpdate decays the shot flash and recomputes a glow level from the share of rounds left.
 * That level is written as _EmissionColor into each glow renderer's property block, and it scales
 * the glow light. Flash sets the flash to full, and it decays over about a sixth of a second.
 */
using FistVR;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// A magazine whose glow follows how full it is and flashes when Flash is called.
    /// An empty magazine flickers.
    /// </summary>
    public class JakMagazine : FVRFireArmMagazine
    {
        [Header("Jak 3 magazine")]
        public JakGunColor AmmoColor = JakGunColor.Yellow;

        public Light GlowLight;
        public Renderer[] GlowRenderers = new Renderer[0];
        [Tooltip("Emission level when full; the emission map carries Jak's colour.")]
        public float GlowFull = 1f;
        public float GlowEmpty = 0.03f;
        public float LightFull = 0.6f;

        public float ShotFlash = 1.2f;

        /// <summary>
        /// Runs from 0 to 1. Flash sets it to 1 and it falls at 6 per second, reaching 0 in about
        /// 0.17 s.
        /// </summary>
        private float m_flash;
        /// <summary>
        /// Created in Awake; UpdateGlow does nothing until it exists.
        /// </summary>
        private MaterialPropertyBlock m_block;

        public override void Awake()
        {
            base.Awake();
            m_block = new MaterialPropertyBlock();
            UpdateGlow();
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            m_flash = Mathf.MoveTowards(m_flash, 0f, Time.deltaTime * 6f);
            UpdateGlow();
        }

        public void Flash()
        {
            m_flash = 1f;
        }

        private void UpdateGlow()
        {
            if (m_block == null) return;
            // A capacity of zero or less counts as empty, which avoids dividing by zero. With 5 of
            // 10 rounds, full is 0.5 and glow is 0.03 + 0.97 × 0.5 = 0.515.
            float full = m_capacity <= 0 ? 0f : (float)m_numRounds / m_capacity;
            float glow = Mathf.Lerp(GlowEmpty, GlowFull, full) + m_flash * ShotFlash;
            if (m_numRounds == 0) glow *= 0.5f + 0.5f * Mathf.PerlinNoise(Time.time * 6f, 0.5f);

            Color emission = Color.white * glow;
            for (int i = 0; i < GlowRenderers.Length; i++)
            {
                Renderer r = GlowRenderers[i];
                if (r == null) continue;
                // Reading the renderer's block first keeps its other properties when only the
                // emission colour is replaced.
                r.GetPropertyBlock(m_block);
                m_block.SetColor("_EmissionColor", emission);
                r.SetPropertyBlock(m_block);
            }

            if (GlowLight != null)
            {
                // Intensity scales with glow relative to GlowFull, and the 0.01 floor guards
                // against a zero GlowFull. Full gives 0.6; full plus a fresh flash gives a glow of
                // 2.2 and an intensity of 1.32.
                GlowLight.intensity = LightFull * glow / Mathf.Max(GlowFull, 0.01f);
                GlowLight.enabled = GlowLight.intensity > 0.02f;
            }
        }
    }
}
