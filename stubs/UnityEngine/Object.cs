// Stand-in for the engine's Object, written from the mod's calls: Instantiate copies, Destroy
// takes effect at the end of the frame (or after a delay), and a destroyed Object equals null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects compare equal to null once destroyed. Instantiate copies a whole tree: fresh
    /// components for every object first, then their fields, so references into the copied tree
    /// point at the copies while outside references are kept, and arrays and List&lt;T&gt; are
    /// rebuilt element by element.
    /// </summary>
    public class Object
    {
        internal bool m_destroyed;
        string m_name = "";

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_name; }
        internal virtual void SetName(string value) { m_name = value; }

        internal static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.m_destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = Alive(x), yAlive = Alive(y);
            if (!xAlive || !yAlive) return xAlive == yAlive;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public override bool Equals(object other) { return other is Object ? this == (Object)other : other == null && !Alive(this); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Copy(original, null); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Copy(original, new KeyValuePair<Vector3, Quaternion>(position, rotation));
        }

        public static Object Instantiate(Object original) { return Copy(original, null); }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Copy(original, new KeyValuePair<Vector3, Quaternion>(position, rotation));
        }

        public static void Destroy(Object obj) { Frames.DestroyAfter(obj, 0f); }
        public static void Destroy(Object obj, float t) { Frames.DestroyAfter(obj, t); }

        // The T components (or GameObjects) of active objects in the scene.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Frames.Objects.ToArray())
            {
                if (!go.InScene || !go.activeInHierarchy) continue;
                if (go is T) found.Add(go as T);
                foreach (Component c in go.m_components)
                    if (c is T && Alive(c)) found.Add(c as T);
            }
            return found.ToArray();
        }

        // Copies a GameObject with its children and components (from a Component, its whole
        // GameObject) or a Mesh. Awake runs on the live copy before it is returned.
        static Object Copy(Object original, KeyValuePair<Vector3, Quaternion>? place)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Mesh mesh = original as Mesh;
            if (mesh != null) return mesh.Copy();
            GameObject source = original as GameObject ?? ((Component)original).gameObject;

            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, null, map);
            foreach (var pair in map.ToList())
            {
                Component from = pair.Key as Component;
                if (from != null && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            copy.transform.localPosition = place.HasValue ? place.Value.Key : source.transform.position;
            copy.transform.localRotation = place.HasValue ? place.Value.Value : source.transform.rotation;
            if (copy.activeInHierarchy) Frames.AwakeTree(copy);
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActiveQuietly(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParentQuietly(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
                if (!(c is Transform) && Alive(c)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in source.transform.m_children.ToArray())
                CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        // The copy keeps what the inspector would save: public fields of the mod's and the
        // game's classes, and the engine's own component state.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || !(engine || f.IsPublic)) continue;
                    // Other values are shared: a [Serializable] class such as an audio set is the
                    // same instance in original and clone, unlike Unity, which gives the clone its
                    // own copy; private SerializeField fields are skipped, while Unity copies
                    // them.
                    f.SetValue(to, Map(f.GetValue(from), map));
                }
            }
        }

        static object Map(object value, Dictionary<Object, Object> map)
        {
            Object o = value as Object;
            if (!ReferenceEquals(o, null)) { Object c; return map.TryGetValue(o, out c) ? c : o; }
            Array array = value as Array;
            if (array != null)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Map(array.GetValue(i), map), i);
                return copy;
            }
            IList list = value as IList;
            if (list != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Map(item, map));
                return copy;
            }
            return value;
        }
    }
}
