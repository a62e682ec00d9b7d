// Unity engine stand-in: GameObject, with activation, components and Unity's message lifecycle (Awake, OnEnable, OnDisable, OnDestroy).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        internal bool activeSelfValue = true;
        private Transform transformValue;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type type in components) AddComponent(type);
        }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            transformValue = new Transform { owner = this };
            Components.Add(transformValue);
            if (register) Live.Add(this);
        }

        public Transform transform => transformValue;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here. Unity reports an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here. Unity throws when a tag that is not defined in the project
        /// is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string value) => tag == value;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transformValue.parent == null || transformValue.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            if (!wasActive && activeInHierarchy) Activate();
            else if (wasActive && !activeInHierarchy) Deactivate();
        }

        internal void RegisterTree()
        {
            if (!Live.Contains(this)) Live.Add(this);
            foreach (Transform child in transformValue) child.gameObject.RegisterTree();
        }

        // Runs Awake, then OnEnable, for every behaviour that has just become active in the hierarchy.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in Components.ToArray())
                if (c is Behaviour b && !b.destroyed) b.BecameActive();
            foreach (Transform child in transformValue.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (Component c in Components.ToArray())
                if (c is Behaviour b) b.BecameInactive();
            foreach (Transform child in transformValue.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Deactivate();
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transformValue.Children.ToArray()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (Component c in Components.ToArray())
            {
                if (c is Behaviour b) b.Destroying(active);
                c.destroyed = true;
                c.OnDestroyed();
            }
            transformValue.SetParent(null, false);
            destroyed = true;
            Live.Remove(this);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) b.Destroying(activeInHierarchy);
            Components.Remove(c);
            c.destroyed = true;
            c.OnDestroyed();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            Components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.BecameActive();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in Components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            result.AddRange(go.Components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in go.transformValue)
                if (includeInactive || child.gameObject.activeSelf) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects in the chain are searched too. Unity's overload without
            // includeInactive skips inactive GameObjects.
            for (Transform t = transformValue; t != null; t = t.parent)
                if (t.gameObject.GetComponent(typeof(T)) is Component c) return (T)(object)c;
            return default;
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored, so a message nobody handles passes silently. With
            // RequireReceiver, Unity logs an error.
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>()) b.Receive(methodName, value);
        }
    }
}
