// Stand-in for the engine's Transform, written from the mod's calls: a hierarchy of local
// position, rotation and scale, with the world values following from it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        /// <summary>
        /// Only Self is defined here, while Unity's Space also has World = 0; Rotate treats every
        /// value other than Self as world space.
        /// </summary>
        Self = 1
    }

    public class Transform : Component
    {
        Vector3 m_position;
        Quaternion m_rotation = Quaternion.identity;
        Vector3 m_scale = Vector3.one;
        Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent { get { return m_parent; } }

        public Vector3 localPosition { get { return m_position; } set { m_position = value; } }
        public Quaternion localRotation { get { return m_rotation; } set { m_rotation = value; } }
        public Vector3 localScale { get { return m_scale; } set { m_scale = value; } }

        public Vector3 position
        {
            get { return m_parent == null ? m_position : m_parent.TransformPoint(m_position); }
            set { m_position = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_rotation : m_parent.rotation * m_rotation; }
            set { m_rotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 lossyScale { get { return m_parent == null ? m_scale : Vector3.Scale(m_parent.lossyScale, m_scale); } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            SetParentQuietly(parent);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                m_scale = parent == null ? s : Divide(s, parent.lossyScale);
            }
            Frames.ActiveChanged(gameObject, wasActive);
        }

        internal void SetParentQuietly(Transform parent)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
        }

        // True for itself too.
        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null)) return false;
            for (Transform t = this; !ReferenceEquals(t, null); t = t.m_parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_position + m_rotation * Vector3.Scale(m_scale, position);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(m_rotation) * (p - m_position), m_scale);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) m_rotation = m_rotation * turn;
            else rotation = turn * rotation;
        }

        static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(Over(a.x, b.x), Over(a.y, b.y), Over(a.z, b.z));
        }

        static float Over(float a, float b) { return Math.Abs(b) > 1e-9f ? a / b : 0f; }
    }
}
