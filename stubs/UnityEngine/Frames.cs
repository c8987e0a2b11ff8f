// The stand-in's own frame loop: what the engine does between frames, for the example and the
// tests to drive. Not part of Unity's API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Frames
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<KeyValuePair<Object, float>> s_destroys = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();

        // One frame: the clocks move by dt, then Start, Update, LateUpdate, the engine's own step
        // (particles, trails), and last the destroys that are due.
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            AudioSettings.dspTime = Time.time;

            // What is added during the frame is updated from the next one.
            GameObject[] objects = Objects.Where(go => go.InScene).ToArray();
            MonoBehaviour[] live = objects.SelectMany(go => go.m_components).OfType<MonoBehaviour>().Where(b => b.m_awoken).ToArray();
            foreach (MonoBehaviour b in live)
                if (Runs(b) && !b.m_started) { b.m_started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in live) if (Runs(b) && b.m_started) Send(b, "Update");
            foreach (MonoBehaviour b in live) if (Runs(b) && b.m_started) Send(b, "LateUpdate");
            foreach (Component c in objects.SelectMany(go => go.m_components).ToArray())
                if (Object.Alive(c) && c.gameObject.activeInHierarchy) c.EngineStep(dt);

            while (true)
            {
                int due = s_destroys.FindIndex(d => d.Value <= Time.time + 1e-5f);
                if (due < 0) break;
                Object o = s_destroys[due].Key;
                s_destroys.RemoveAt(due);
                DestroyNow(o);
            }
        }

        // Takes the object and its children out of the scene, as a prefab asset: no messages,
        // not seen by physics. Instantiate of it makes a live copy.
        public static void Prefab(GameObject go) { go.m_prefab = true; }

        // Empties the scene and sets the clocks back to 0.
        public static void Reset()
        {
            foreach (GameObject go in Objects)
            {
                go.m_destroyed = true;
                foreach (Component c in go.m_components) c.m_destroyed = true;
            }
            Objects.Clear();
            s_destroys.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
            AudioSettings.dspTime = 0.0;
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
        }

        static bool Runs(MonoBehaviour b) { return Object.Alive(b) && b.enabled && b.gameObject.activeInHierarchy; }

        internal static void DestroyAfter(Object obj, float t)
        {
            if (Object.Alive(obj)) s_destroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            GameObject go = o as GameObject;
            Component c = o as Component;
            if (go != null)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component k in go.m_components.ToArray()) if (!(k is Transform)) DestroyNow(k);
                go.transform.SetParentQuietly(null);
                go.transform.m_destroyed = true;
                go.m_destroyed = true;
                Objects.Remove(go);
            }
            else if (c != null && !(c is Transform))
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null && b.m_awoken && c.gameObject.InScene)
                {
                    if (b.enabled && c.gameObject.activeInHierarchy) Send(b, "OnDisable");
                    Send(b, "OnDestroy");
                }
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
            }
            else if (c == null) o.m_destroyed = true;
        }

        internal static void Awake(MonoBehaviour b)
        {
            if (b.m_awoken) return;
            b.m_awoken = true;
            Send(b, "Awake");
        }

        // Awake for what has not yet had it, in the active part of the tree.
        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray()) if (Object.Alive(b)) Awake(b);
            foreach (Transform child in go.transform.m_children.ToArray()) AwakeTree(child.gameObject);
        }

        // After an object was turned on or off, or moved in the hierarchy.
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (wasActive == now || !go.InScene) return;
            if (now) AwakeTree(go);
            else DisableTree(go);
        }

        static void DisableTree(GameObject go)
        {
            foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray())
                if (b.m_awoken && b.enabled) Send(b, "OnDisable");
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.activeSelf) DisableTree(child.gameObject);
        }

        // Calls a message on each awake MonoBehaviour of the object.
        internal static void SendAll(GameObject go, string message, object arg)
        {
            foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray())
                if (b.m_awoken && Object.Alive(b)) Send(b, message, arg);
        }

        // A message is found by name on the class or a base class, whatever its visibility.
        internal static void Send(MonoBehaviour b, string message, params object[] args)
        {
            Type type = b.GetType();
            string key = type.AssemblyQualifiedName + ":" + message;
            MethodInfo method;
            if (!s_messages.TryGetValue(key, out method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                s_messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
