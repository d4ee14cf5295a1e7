// Stand-in for the Unity engine: Object, the base of everything the engine keeps; every live object is
// in a registry so FindObjectsOfType answers from what exists, and a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        static int s_nextId;

        string m_name = "";
        int m_id;
        internal bool m_destroyed;

        public Object()
        {
            lock (s_live)
            {
                m_id = ++s_nextId;
                s_live.Add(this);
            }
        }

        // What exists now (tests may make objects on several threads).
        internal static Object[] Snapshot()
        {
            lock (s_live) return s_live.ToArray();
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";

        public int GetInstanceID() => m_id;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_destroyed;
        }

        public override int GetHashCode() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- making and removing ----

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (original is Material material)
                return new Material(material) { name = material.name + "(Clone)" };
            if (sourceGo == null)
            {
                // A shallow copy: reference fields such as lists stay shared with the original,
                // and non-serialized fields are copied too, unlike Unity, which clones through
                // serialized data.
                Object copy = (Object)original.MemberwiseClone();
                lock (s_live)
                {
                    copy.m_id = ++s_nextId;
                    s_live.Add(copy);
                }
                copy.m_destroyed = false;
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) so.Created();
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = GameObject.CloneTree(sourceGo, map);
            root.name = sourceGo.name + "(Clone)";
            Transform t = root.transform;
            Transform src = sourceGo.transform;
            if (parent != null)
            {
                t.AttachTo(parent);
                if (position.HasValue)
                {
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else if (worldSpace)
                {
                    t.position = src.position;
                    t.rotation = src.rotation;
                }
            }
            else
            {
                t.localPosition = position ?? src.position;
                t.localRotation = rotation ?? src.rotation;
            }
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component c && !(c is Transform)) RemapFields(c, map);
            root.ActivateTree();
            return map[original];
        }

        // A clone's serialized fields that point into the original's tree point into the clone's tree.
        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour)
                 && type != typeof(Component); type = type.BaseType)
            {
                // Every instance field is remapped, private and [NonSerialized] ones included,
                // unlike Unity, which remaps only serialized references.
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o)
                    {
                        if (map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    }
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                    else if (v is IList list && v.GetType().IsGenericType &&
                             typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list)
                            copy.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
                        f.SetValue(c, copy);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys at once, unlike Unity, where Destroy takes effect after the current Update
        /// loop; Destroy(obj, t) with t at or below zero also destroys at once.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) DestroyImmediate(obj);
            else StandInLoop.DestroyLater(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.Unregister();
        }

        /// <summary>
        /// allowDestroyingAssets is ignored, unlike Unity, which refuses to destroy an asset unless
        /// it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        internal void Unregister()
        {
            m_destroyed = true;
            lock (s_live) s_live.Remove(this);
        }

        // One scene only: nothing is ever unloaded, so there is nothing to keep.
        public static void DontDestroyOnLoad(Object target) { }

        // ---- finding ----

        internal static bool IsLiveAndActive(Object o)
        {
            if (o.m_destroyed) return false;
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Snapshot())
                if (o is T t && !o.m_destroyed && (includeInactive || IsLiveAndActive(o))) found.Add(t);
            return found.ToArray();
        }

        /// <summary>
        /// sortMode is ignored and results always come in registry order, unlike Unity, which sorts
        /// by instance ID when given InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
    }
}
