// Stand-in for the engine's Component, Behaviour and MonoBehaviour, written from the mod's calls.
// Frames finds a MonoBehaviour's messages (Awake, Start, Update...) by name, as Unity does.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public Transform transform { get { return m_gameObject.transform; } }
        public GameObject gameObject { get { return m_gameObject; } }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }

        internal override string GetName() { return m_gameObject.name; }
        internal override void SetName(string value) { m_gameObject.name = value; }

        // The engine's own work on this component each frame, after LateUpdate.
        internal virtual void EngineStep(float dt) { }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                MonoBehaviour b = this as MonoBehaviour;
                if (!value && b != null && b.m_awoken && gameObject.InScene && gameObject.activeInHierarchy)
                    Frames.Send(b, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;
    }
}
