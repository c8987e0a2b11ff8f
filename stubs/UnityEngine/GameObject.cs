// Stand-in for the engine's GameObject, written from the mod's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Components are kept in attachment order, Transform first, and lookups skip destroyed ones.
    /// Adding a component first adds any it requires, and a MonoBehaviour added to a live, active
    /// scene object is awoken at once.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_prefab;
        bool m_active = true;
        readonly Transform m_transform;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)Attach(new Transform());
            Frames.Objects.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        public int layer { get; set; }
        public bool activeSelf { get { return m_active; } }

        internal bool activeInHierarchy
        {
            get { return m_active && !m_destroyed && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        // In the scene: not destroyed, and neither it nor a parent made a prefab.
        internal bool InScene
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; !ReferenceEquals(t, null); t = t.parent)
                    if (t.gameObject.m_prefab) return false;
                return true;
            }
        }

        internal Component Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.Required) == null) AddComponent(r.Required);
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null && InScene && activeInHierarchy) Frames.Awake(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T && Alive(c)) return (T)(object)c;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && Alive(c)) return c;
            return null;
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            m_active = value;
            Frames.ActiveChanged(this, was);
        }

        internal void SetActiveQuietly(bool value) { m_active = value; }
    }
}
