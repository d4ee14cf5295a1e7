// Stand-in for the Unity engine: Component (a part of a GameObject), Behaviour (can be switched off) and the
// engine messages (Awake, OnEnable, OnDisable, OnDestroy ...) found by reflection, private or not, and cached.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public string tag
        {
            get => m_gameObject.tag;
            set => m_gameObject.tag = value;
        }

        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value)
        {
            if (m_gameObject != null) m_gameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) =>
            m_gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        // ---- the engine's part ----

        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            var key = new KeyValuePair<Type, string>(type, message);
            if (s_messages.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_messages[key] = found;
            return found;
        }

        internal bool Has(string message) => this is MonoBehaviour && FindMessage(GetType(), message) != null;

        // Calls an engine message on this component if it has one; an exception is logged, as the engine does.
        internal object Call(string message)
        {
            if (!(this is MonoBehaviour)) return null;
            MethodInfo m = FindMessage(GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal void WakeAndEnable()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Call("Awake");
                if (m_destroyed) return;
            }
            if (this is Behaviour b && b.enabled) Call("OnEnable");
        }

        // OnDisable and OnDestroy as the component goes.
        internal void Retire(bool wasActive)
        {
            if (m_destroyed) return;
            if (wasActive && this is Behaviour b && b.enabled) Call("OnDisable");
            if (m_awoken) Call("OnDestroy");
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal void DestroyComponent()
        {
            // Unity logs this message as an error and leaves the Transform in place; here it
            // throws instead.
            if (this is Transform) throw new InvalidOperationException("Can't destroy Transform component of '" + name + "'.");
            GameObject go = m_gameObject;
            Retire(go != null && go.activeInHierarchy);
            go?.m_components.Remove(this);
            Unregister();
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject == null || !m_gameObject.activeInHierarchy || !m_awoken) return;
                Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && !m_destroyed;
    }
}
