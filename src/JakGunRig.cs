using System;
using UnityEngine;

namespace Jak3Guns
{
    [Serializable]
    public class JakBonePose
    {
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.identity;
        public Vector3 Scale = Vector3.one;
    }

    [Serializable]
    public class JakGunPose
    {
        public string Name;
        public JakBonePose[] Bones;
    }

    // A clip, in the gun's own space: each track's keys hold their bone's local
    // pose, applied relative to the track's last key over the current hold, so one
    // clip plays on any model.
    [Serializable]
    public class JakClipTrack
    {
        public int Bone;
        public Vector3[] Pos;
        public Quaternion[] Rot;
        public Vector3[] Scale;
    }

    [Serializable]
    public class JakGunClip
    {
        public string Name;
        public float[] Times;
        public JakClipTrack[] Tracks;
    }

    // Drives the skinned gun from Jak 3's own animation: Bones[] are the exported
    // skeleton (index order), Poses[] are the idle holds and Clips[] the short
    // cycles, lerped between keys.
    public class JakGunRig : MonoBehaviour
    {
        public Transform[] Bones;
        public JakGunPose[] Poses;
        public JakGunClip[] Clips;
        public string CurrentPose;
        [Tooltip("Playback speed of Jak's clips (1 = the game's own timing).")]
        public float ClipSpeed = 1f;

        private JakGunClip m_clip;
        private float m_clipTime;
        private JakGunPose m_pose;

        private void Awake()
        {
            m_pose = Find(Poses, CurrentPose);
        }

        // The gun's idle hold (Jak's gun-idle-<mode>): a clip stops where it
        // lands, so a new hold has to be laid down and not left to the clip.
        public void ApplyPose(string name)
        {
            JakGunPose pose = Find(Poses, name);
            // With no pose of that name, the current hold and any running clip are left as they
            // are.
            if (pose == null) { Debug.LogWarning("[Jak3Guns] " + name + ": no gun pose '" + name + "'"); return; }
            m_pose = pose;
            CurrentPose = name;
            // The running clip is dropped so its next sample cannot overwrite the new hold.
            m_clip = null;
            SetPose(pose);
        }

        // Jak's short cycles over the hold they start from and return to.
        public void Play(string clipName)
        {
            JakGunClip clip = Find(Clips, clipName);
            if (clip == null || clip.Times == null || clip.Times.Length == 0) return;
            // The clip starts from the hold, not from wherever an earlier clip stopped.
            if (m_pose != null) SetPose(m_pose);
            m_clip = clip;
            m_clipTime = 0f;
            // Every track needs Pos, Rot and Scale arrays as long as Times, since Sample indexes
            // them by key.
            Sample(clip, 0f); // the first key, on the frame it is asked for
        }

        public bool IsPlaying { get { return m_clip != null; } }

        private void Update()
        {
            if (m_clip == null) return;
            m_clipTime += Time.deltaTime * ClipSpeed;
            // The clip's length is its last key time; a ClipSpeed of 2 halves it in real time.
            float end = m_clip.Times[m_clip.Times.Length - 1];
            if (m_clipTime >= end)
            {
                m_clip = null;
                // When the clip ends, the hold is laid down again.
                if (m_pose != null) SetPose(m_pose);
            }
            else Sample(m_clip, m_clipTime);
        }

        private void SetPose(JakGunPose pose)
        {
            // Bones beyond the shorter of the two lists are left untouched.
            int count = Mathf.Min(Bones.Length, pose.Bones.Length);
            for (int i = 0; i < count; i++)
            {
                Transform t = Bones[i];
                if (t == null) continue;
                JakBonePose bp = pose.Bones[i];
                t.localPosition = bp.Pos;
                t.localRotation = bp.Rot;
                t.localScale = bp.Scale;
            }
        }

        private void Sample(JakGunClip clip, float t)
        {
            float[] times = clip.Times;
            int last = times.Length - 1;
            int a = 0;
            while (a + 1 < times.Length && times[a + 1] <= t) a++;
            int b = Mathf.Min(a + 1, last);
            // When b equals a (past the last key), u is 0, which avoids dividing by zero.
            float u = b <= a ? 0f : Mathf.Clamp01((t - times[a]) / (times[b] - times[a]));

            for (int i = 0; i < clip.Tracks.Length; i++)
            {
                JakClipTrack tr = clip.Tracks[i];
                if (tr.Bone < 0 || tr.Bone >= Bones.Length || Bones[tr.Bone] == null) continue;
                Transform bone = Bones[tr.Bone];

                // A bone missing from the hold uses its current transform as its rest.
                JakBonePose rest = m_pose != null && tr.Bone < m_pose.Bones.Length ? m_pose.Bones[tr.Bone] : null;
                Vector3 restPos = rest == null ? bone.localPosition : rest.Pos;
                Quaternion restRot = rest == null ? bone.localRotation : rest.Rot;
                Vector3 restScale = rest == null ? bone.localScale : rest.Scale;

                Vector3 pos = Vector3.Lerp(tr.Pos[a], tr.Pos[b], u);
                Quaternion rot = Quaternion.Slerp(tr.Rot[a], tr.Rot[b], u);
                // The key's scale over its rest scale: the hold may be scaled too,
                // and the model need not be the capture's.
                Vector3 scale = Vector3.Lerp(tr.Scale[a], tr.Scale[b], u);
                Vector3 restBase = tr.Scale[last];

                // Each key is taken as an offset from the track's last key, so at that key the
                // bone sits exactly on the hold.
                bone.localPosition = restPos + (pos - tr.Pos[last]);
                bone.localRotation = restRot * (Quaternion.Inverse(tr.Rot[last]) * rot);
                bone.localScale = new Vector3(restScale.x * Ratio(scale.x, restBase.x),
                                              restScale.y * Ratio(scale.y, restBase.y),
                                              restScale.z * Ratio(scale.z, restBase.z));
            }
        }

        private static float Ratio(float value, float rest)
        {
            // A near-zero rest scale gives a ratio of 1 instead of a division blow-up.
            return Mathf.Abs(rest) >= 0.0001f ? value / rest : 1f;
        }

        private static JakGunPose Find(JakGunPose[] list, string name)
        {
            if (list == null || string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < list.Length; i++)
                if (list[i] != null && list[i].Name == name) return list[i];
            return null;
        }

        private static JakGunClip Find(JakGunClip[] list, string name)
        {
            if (list == null || string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < list.Length; i++)
                if (list[i] != null && list[i].Name == name) return list[i];
            return null;
        }
    }
}
