/*
 * Fires a fan of instant probes, then only animates what they leave. Launch first aims probes at
 * targets found ahead, pulled into the fan by ClampToFan, and fills the rest with random
 * directions. It sweeps each one through Nearest, lays a tracer along it and deals damage once per
 * target, set by distance. Awake gives the object its own copy of the cone mesh, which Update uses
 * with m_age to step the cone's vertex colours through ConeColors, grow the cone and fade the
 * tracers; OnDestroy frees that copy.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;

namespace Jak3Guns
{
    /// <summary>
    /// Scatter gun: a fan of rays fired instantly, with a cone flashing at the barrel.
    /// Rays fan within HalfPitch degrees up/down and HalfYaw side to side off the barrel; targets
    /// found in a sphere SeekAhead metres ahead get rays aimed at them first (kept inside the fan),
    /// the rest are random.
    /// Each target is struck once regardless of how many rays reached it.
    /// </summary>
    public class JakScatterShot : JakProjectile
    {
        [Header("Probes")]
        public int Probes = 19;
        public float Range = 15f;
        public float ProbeRadius = 0.2f;
        [Tooltip("Half the fan's height and width, degrees (Jak: 15 and 45).")]
        public float HalfPitch = 15f, HalfYaw = 45f;
        public LayerMask HitMask;

        [Header("Seek")]
        [Tooltip("Jak looks for targets in a sphere this far ahead, of this radius (10.6 m, 10.7 m).")]
        public float SeekAhead = 10.6f;
        public float SeekRadius = 10.7f;

        [Header("Damage")]
        public float CloseRange = 6f, CloseDamage = 3f;
        public float FarDamage = 2f;
        public float PushSpeed = 4f;
        [Tooltip("Share of the damage that reaches the body through a sosig's armor (JakDamage.Hit).")]
        public float ArmorPierce = 0.3f;
        [Tooltip("Spawned where each probe strikes something.")]
        public GameObject HitPrefab;

        [Header("Cone flash")]
        public MeshFilter Cone;
        [Tooltip("Vertices per ring; the cone's mesh holds its rings one after another, from the muzzle out.")]
        public int RingVertices = 24;
        [Tooltip("Jak's *red-shot-colors*: one row of four ring colours per step.")]
        public Color[] ConeColors = new Color[0];
        public float ConeStep = 1f / 60f;
        [Tooltip("The cone grows from this fraction of its length to full over GrowTime.")]
        public float StartLength = 0.3f;
        public float GrowTime = 3f / 60f;

        [Header("Hits (play-tested: where the blast lands was hard to see)")]
        [Tooltip("One per probe: a red streak from the muzzle to where it struck (or its 15 m end), fading fast.")]
        public LineRenderer[] Tracers = new LineRenderer[0];
        public Color TracerColor = new Color(1f, 0.25f, 0.1f, 0.5f);
        public float TracerFade = 0.18f;

        /// <summary>
        /// Per-instance copy of the cone mesh, whose vertex colours are rewritten every frame.
        /// </summary>
        Mesh m_mesh;
        /// <summary>
        /// Buffer reused for those colours, one per vertex.
        /// </summary>
        Color[] m_colors;
        float m_age;

        public override void Launch(JakGun gun, Transform muzzle)
        {
            Vector3 origin = muzzle.position;
            Quaternion aim = muzzle.rotation;
            int iff = GM.CurrentPlayerBody.GetPlayerIFF();
            Rigidbody own = gun.RootRigidbody;

            List<Vector3> dirs = new List<Vector3>(Probes);
            // The seek sphere is centred 10.6 m ahead with a 10.7 m radius, so it reaches 0.1 m
            // behind the muzzle and 21.3 m out, past the probes' 15 m Range.
            List<JakTarget> around = JakTargets.InSphere(origin + aim * Vector3.forward * SeekAhead, SeekRadius, HitMask, own, false);
            // Targets past the Probes count get no aimed probe; the order is that of the list
            // returned.
            for (int i = 0; i < around.Count && dirs.Count < Probes; i++)
                dirs.Add(ClampToFan(around[i].Aim.position - origin, aim));
            while (dirs.Count < Probes)
                dirs.Add(aim * Quaternion.Euler(-Random.Range(-HalfPitch, HalfPitch), Random.Range(-HalfYaw, HalfYaw), 0f) * Vector3.forward);

            HashSet<object> hurt = new HashSet<object>();
            bool pinged = false;
            for (int i = 0; i < dirs.Count; i++)
            {
                RaycastHit hit;
                bool struck = Nearest(origin, dirs[i], own, out hit);
                Vector3 end = struck
                    ? (hit.point == Vector3.zero ? origin + dirs[i] * hit.distance : hit.point)
                    : origin + dirs[i] * Range;

                // Probes beyond the tracer array get no streak, so with fewer tracers than probes
                // the target-aimed ones are drawn first.
                if (i < Tracers.Length && Tracers[i] != null)
                {
                    Tracers[i].useWorldSpace = true;
                    Tracers[i].SetPosition(0, origin);
                    Tracers[i].SetPosition(1, end);
                }

                if (!struck) continue;
                // Impact effects go to every striking probe, ahead of the duplicate test below;
                // the scene is pinged once per shot, at the first strike.
                if (HitPrefab != null) Instantiate(HitPrefab, end + hit.normal * 0.02f, Quaternion.LookRotation(hit.normal));
                if (!pinged) { GM.CurrentSceneSettings.PingReceivers(end); pinged = true; }
                if (!hurt.Add(JakTargets.KeyOf(hit.collider))) continue;     // one hit per target, however many pellets

                // Distance runs from the muzzle to the strike: a hit at 4 m deals 3 and one at 8 m
                // deals 2. The first probe to reach a target sets its damage, even if a later
                // probe struck it closer.
                float damage = Vector3.Distance(origin, end) < CloseRange ? CloseDamage : FarDamage;
                JakDamage.Hit(hit.collider, damage, end, dirs[i], hit.normal, iff, origin, PushSpeed, ArmorPierce);
            }
        }

        /// <summary>
        /// Returns the closest hit along one probe, skipping colliders on the gun's own rigidbody;
        /// the sweep's results aren't sorted, hence the loop. It returns false when nothing else
        /// was hit, and best is then a default hit.
        /// </summary>
        bool Nearest(Vector3 origin, Vector3 dir, Rigidbody own, out RaycastHit best)
        {
            RaycastHit[] hits = Physics.SphereCastAll(origin, ProbeRadius, dir, Range, HitMask, QueryTriggerInteraction.Ignore);
            best = new RaycastHit();
            bool struck = false;
            for (int i = 0; i < hits.Length; i++)
            {
                if (own != null && hits[i].collider.attachedRigidbody == own) continue;
                if (!struck || hits[i].distance < best.distance) { best = hits[i]; struck = true; }
            }
            return struck;
        }

        Vector3 ClampToFan(Vector3 dir, Quaternion aim)
        {
            Vector3 local = Quaternion.Inverse(aim) * dir;
            // Worked in the barrel's space: yaw is the angle left or right of forward, and pitch
            // is the angle above or below the barrel's horizontal plane. A target at local (10, 0,
            // 5) has a yaw of 63.4, clamped to 45, so its probe leaves along the fan's edge
            // instead of straight at it.
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            return aim * Quaternion.Euler(-Mathf.Clamp(pitch, -HalfPitch, HalfPitch), Mathf.Clamp(yaw, -HalfYaw, HalfYaw), 0f) * Vector3.forward;
        }

        void Awake()
        {
            if (Cone == null || Cone.sharedMesh == null) return;
            // Cloned so the vertex colours written later change only this shot's cone, not the
            // mesh shared by every copy of the prefab.
            m_mesh = Instantiate(Cone.sharedMesh);
            Cone.sharedMesh = m_mesh;
            m_colors = new Color[m_mesh.vertexCount];
            // Awake runs before Launch with m_age at 0, so the cone shows the first row straight
            // away.
            UpdateCone();
        }

        void Update()
        {
            m_age += Time.deltaTime;
            UpdateCone();

            // Example at the defaults: at 0.09 s the tracers are at half of their 0.5 alpha, and
            // from 0.18 s they are disabled. A TracerFade of 0 or less hides them on the first
            // Update.
            float fade = TracerFade > 0f ? Mathf.Clamp01(1f - m_age / TracerFade) : 0f;
            Color col = TracerColor;
            col.a *= fade;
            for (int i = 0; i < Tracers.Length; i++)
            {
                if (Tracers[i] == null) continue;
                Tracers[i].startColor = Tracers[i].endColor = col;
                Tracers[i].enabled = fade > 0f;
            }
        }

        void UpdateCone()
        {
            if (m_mesh == null) return;
            // ConeColors is read as rows of four; a trailing partial row is never used, and an
            // empty array hides the cone at once.
            int rings = ConeColors.Length / 4;
            // Here ring counts time steps: at ConeStep 1/60 s, row 0 shows for the first 1/60 s
            // and row 1 for the next, until the index reaches the row count.
            int ring = Mathf.Min(Mathf.FloorToInt(m_age / ConeStep), rings);
            bool done = ring >= rings;

            for (int i = 0; i < m_colors.Length; i++)
            {
                // Column by mesh ring: with 24 vertices per ring, vertices 0 to 23 take column 0,
                // 24 to 47 column 1, 48 to 71 column 2, and every later ring column 3.
                int from = Mathf.Min(i / RingVertices, 3);
                m_colors[i] = done ? Color.clear : ConeColors[ring * 4 + from];
            }
            m_mesh.colors = m_colors;

            float grow = GrowTime > 0f ? Mathf.Clamp01(m_age / GrowTime) : 1f;
            // Scaled evenly on all axes from StartLength to full size over GrowTime; at the
            // defaults that is 0.3 at launch, 0.65 at 1.5/60 s and 1 from 0.05 s.
            Cone.transform.localScale = Vector3.one * Mathf.Lerp(StartLength, 1f, grow);
            Cone.gameObject.SetActive(!done);
        }

        void OnDestroy()
        {
            if (m_mesh != null) Destroy(m_mesh);    // the instance, not the imported asset
        }
    }
}
