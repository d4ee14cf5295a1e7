// Stand-in for the Unity engine: GameObject, a named node holding components, with a Transform in a tree.
// AddComponent calls the component's Awake then OnEnable as the engine does; activation is tracked through the tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when a tag that is not defined in the
        /// project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            ChangeTree(this, () => m_activeSelf = value);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // A GameObject has one transform: a special kind of transform takes the plain one's place.
                if (componentType.IsInstanceOfType(m_transform)) return null;
                var t = (Transform)Activator.CreateInstance(componentType, true);
                t.m_gameObject = this;
                m_transform.HandOver(t);
                m_components[m_components.IndexOf(m_transform)] = t;
                m_transform.Unregister();
                m_transform = t;
                return t;
            }
            c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) c.WakeAndEnable();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            GetComponents(found);
            return found.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in m_transform.m_children)
            {
                T found = child.m_gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(result, includeInactive);
        }

        void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) found.Add(t);
            foreach (Transform child in m_transform.m_children)
                child.m_gameObject.CollectInChildren(found, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                T found = t.m_gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>A GameObject with a (blank) mesh, a renderer and the collider of its shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            // Unity gives a primitive's renderer the default material; here no material is set on
            // it.
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        // ---- the engine's part ----

        // Runs a change to the tree under root and calls Awake / OnEnable / OnDisable on every object whose
        // activeInHierarchy the change turned.
        internal static void ChangeTree(GameObject root, Action change)
        {
            var before = new List<KeyValuePair<GameObject, bool>>();
            Collect(root, before);
            change();
            foreach (KeyValuePair<GameObject, bool> pair in before)
            {
                GameObject go = pair.Key;
                if (go.m_destroyed) continue;
                bool now = go.activeInHierarchy;
                if (now == pair.Value) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c.m_destroyed) continue;
                    if (now) c.WakeAndEnable();
                    else if (c is Behaviour b && b.enabled) b.Call("OnDisable");
                }
            }
        }

        static void Collect(GameObject go, List<KeyValuePair<GameObject, bool>> into)
        {
            into.Add(new KeyValuePair<GameObject, bool>(go, go.activeInHierarchy));
            foreach (Transform child in go.m_transform.m_children) Collect(child.m_gameObject, into);
        }

        // Awake and OnEnable for a freshly made tree (Instantiate).
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
                if (!c.m_destroyed) c.WakeAndEnable();
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.ActivateTree();
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform)) c.Retire(wasActive);
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyTree();
            m_transform.AttachTo(null);
            foreach (Component c in m_components) c.Unregister();
            m_components.Clear();
            Unregister();
        }

        // Copies a tree: the GameObjects, their transforms' local values and their components' serialized fields.
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            foreach (Component c in source.m_components)
            {
                if (c.m_destroyed) continue;
                if (c is Transform st)
                {
                    if (st.GetType() != typeof(Transform)) go.AddComponent(st.GetType());
                    CopyFields(st, go.m_transform);
                    go.m_transform.localPosition = st.localPosition;
                    go.m_transform.localRotation = st.localRotation;
                    go.m_transform.localScale = st.localScale;
                    map[st] = go.m_transform;
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                CopyFields(c, copy);
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.m_transform.m_children)
            {
                GameObject childCopy = CloneTree(child.m_gameObject, map);
                childCopy.m_transform.AttachTo(go.m_transform);
            }
            return go;
        }

        // The engine's own components copy whole; others copy their public and [SerializeField] fields.
        static void CopyFields(Component from, Component to)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                bool own = type.Assembly == typeof(GameObject).Assembly;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!own && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (own && type == typeof(Transform)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), 0));
                }
            }
        }

        // Arrays and lists are new; a [Serializable] class is copied by value, field by field, as the engine's
        // serializer does (so a cloned item gets its own item data); engine objects stay shared references.
        static object CopyValue(object v, int depth)
        {
            if (v is Array arr)
            {
                Array copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), depth + 1), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, depth + 1));
                return copy;
            }
            // A value of a class Unity cannot serialize, for example a Dictionary, is returned as
            // the same reference, so source and clone share it; Unity does not copy such fields,
            // and the clone keeps whatever its own initializers gave.
            if (v == null || v is Object || v is Delegate || depth > 10 || !v.GetType().IsClass || !v.GetType().IsSerializable
                || v.GetType().Assembly == typeof(object).Assembly) return v;
            object value = Activator.CreateInstance(v.GetType(), true);
            for (Type type = v.GetType(); type != null; type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false)) f.SetValue(value, CopyValue(f.GetValue(v), depth + 1));
            return value;
        }
    }

    /// <summary>Marks a private field as one the engine copies (Instantiate) and saves.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
