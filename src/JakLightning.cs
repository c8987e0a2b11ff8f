using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// A jagged lightning arc between two ends, redrawn every frame, re-kinked every
    /// Rejitter seconds and fading from StartColor to FadeColor over its lifetime.
    /// Each arc plays a zap picked at random at its tip.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class JakLightning : MonoBehaviour
    {
        [Tooltip("Alternatives for Zap, one picked at random per arc.")]
        public AudioClip[] ZapClips = new AudioClip[0];
        public AudioSource Zap;

        public int Points = 12;
        [Tooltip("Largest sideways kink, as a fraction of the arc's length (capped at MaxJitter metres).")]
        public float Jitter = 0.12f;
        public float MaxJitter = 0.6f;
        public float Rejitter = 0.05f;
        public float Lifetime = 0.5f;

        public Color StartColor = new Color(1f, 1f, 1f, 0.5f);
        public Color FadeColor = new Color(0.75f, 0f, 0.56f, 0.02f);

        private LineRenderer m_line;
        private Transform m_from, m_to;
        private Vector3 m_fromPos, m_toPos;
        private float m_age;
        private float m_nextJitter;
        private Vector3[] m_offsets;

        /// <summary>
        /// Each end is either a transform, followed frame by frame, or just a spot.
        /// </summary>
        public void Strike(Transform from, Vector3 fromPos, Transform to, Vector3 toPos)
        {
            m_from = from; m_to = to;
            m_fromPos = from != null ? from.position : fromPos;
            m_toPos = to != null ? to.position : toPos;
            if (Zap != null && ZapClips.Length > 0) Zap.clip = ZapClips[Random.Range(0, ZapClips.Length)];
            // The zap sounds from where the target end was at the strike. It is not moved
            // afterwards.
            if (Zap != null && Zap.clip != null) { Zap.transform.position = m_toPos; Zap.Play(); }
            Redraw(jitter: true);
        }

        private void Awake()
        {
            m_line = GetComponent<LineRenderer>();
            m_line.useWorldSpace = true;
            // Points is read only here. The line and the offsets are sized to it, so it must not
            // change after Awake.
            m_line.positionCount = Points;
            m_offsets = new Vector3[Points];
        }

        private void Update()
        {
            m_age += Time.deltaTime;
            // A finished arc destroys its whole GameObject, including the Zap source if that is a
            // child.
            if (m_age >= Lifetime) { Destroy(gameObject); return; }
            Redraw(m_age >= m_nextJitter);
        }

        private void Redraw(bool jitter)
        {
            // A followed transform that has been destroyed compares equal to null, so that end
            // freezes at its last position.
            if (m_from != null) m_fromPos = m_from.position;
            if (m_to != null) m_toPos = m_to.position;
            Vector3 span = m_toPos - m_fromPos;
            float len = span.magnitude;

            if (jitter)
            {
                m_nextJitter = m_age + Rejitter;
                // For example, a 3 m arc kinks up to 0.36 m, while a 10 m arc would kink 1.2 m but
                // is capped at 0.6 m.
                float kick = Mathf.Min(len * Jitter, MaxJitter);
                for (int i = 0; i < Points; i++)
                {
                    // Only the points in the middle wander; the two ends stay on their joints.
                    float t = Points <= 1 ? 0f : (float)i / (Points - 1);
                    m_offsets[i] = (i == 0 || i == Points - 1)
                        ? Vector3.zero
                        : Random.insideUnitSphere * kick * Mathf.Sin(t * Mathf.PI);
                }
            }

            for (int i = 0; i < Points; i++)
            {
                float t = Points <= 1 ? 0f : (float)i / (Points - 1);
                // Offsets persist between re-kinks, so a moving arc keeps its shape until the next
                // jitter.
                m_line.SetPosition(i, m_fromPos + span * t + m_offsets[i]);
            }

            // The fraction stays below 1 because Update destroys the arc at Lifetime.
            Color c = Color.Lerp(StartColor, FadeColor, m_age / Lifetime);
            m_line.startColor = m_line.endColor = c;
        }
    }
}
