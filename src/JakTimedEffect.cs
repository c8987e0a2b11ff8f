/*
 * Fades a short-lived flash by age alone: Start records the light's intensity and each line's
 * colour, then each frame Update scales them down and destroys the object once Lifetime has
 * passed.
 */
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// Tears an effect down without a particle system: a light that fades to nothing and
    /// lines that thin out (Jak's muzzle flash -- a light, and two crossed streaks).
    /// </summary>
    public class JakTimedEffect : MonoBehaviour
    {
        public float Lifetime = 2f;
        public Light FlashLight;
        public float LightFadeTime = 0.3f;
        [Tooltip("Streaks drawn as lines (Jak's muzzle flash sprite), faded out over FadeTime.")]
        public LineRenderer[] FadeLines = new LineRenderer[0];
        public float FadeTime = 0.12f;

        float m_age;
        float m_startIntensity;
        Color[] m_startColors;

        void Start()
        {
            if (FlashLight != null) m_startIntensity = FlashLight.intensity;
            m_startColors = new Color[FadeLines.Length];
            for (int i = 0; i < FadeLines.Length; i++)
                if (FadeLines[i] != null) m_startColors[i] = FadeLines[i].startColor;
        }

        void Update()
        {
            m_age += Time.deltaTime;

            if (FlashLight != null)
            {
                // k falls linearly from 1 to 0 and is squared, so the light dims fast: halfway
                // through, k = 0.5 gives a quarter of the intensity. A fade time of zero or less
                // turns it off at once.
                float k = LightFadeTime > 0f ? Mathf.Clamp01(1f - m_age / LightFadeTime) : 0f;
                FlashLight.intensity = m_startIntensity * k * k;
                FlashLight.enabled = k > 0f;
            }

            // Lines fade linearly: with FadeTime 0.12, at 0.06 s alpha is half its starting value.
            float f = FadeTime > 0f ? Mathf.Clamp01(1f - m_age / FadeTime) : 0f;
            for (int i = 0; i < FadeLines.Length; i++)
            {
                LineRenderer line = FadeLines[i];
                if (line == null) continue;
                Color c = m_startColors[i];
                c.a *= f;
                line.startColor = c;
                line.endColor = c;
                line.enabled = f > 0f;
            }

            // Lifetime is separate from both fade times, so with the defaults the object stays
            // dark for the rest of its 2 s.
            if (m_age >= Lifetime) Destroy(gameObject);
        }
    }
}
