// Unity engine stand-in: Component, Behaviour, MonoBehaviour and ScriptableObject; MonoBehaviour messages are found by name like Unity's.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string value) => owner.CompareTag(value);
        public override string name { get => owner.name; set => owner.name = value; }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            owner.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        internal bool awoken, enabledCalled;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (!owner || !owner.activeInHierarchy) return;
                if (value) BecameActive(); else BecameInactive();
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledValue && owner && owner.activeInHierarchy && awoken;

        internal void BecameActive()
        {
            if (!awoken) { awoken = true; Message("Awake"); }
            if (enabledValue && !enabledCalled && !destroyed && owner.activeInHierarchy) { enabledCalled = true; Message("OnEnable"); }
        }
        internal void BecameInactive()
        {
            if (enabledCalled) { enabledCalled = false; Message("OnDisable"); }
        }
        internal void Destroying(bool active)
        {
            BecameInactive();
            if (awoken) Message("OnDestroy");
        }
        internal virtual void Message(string name) { }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        internal static readonly List<MonoBehaviour> All = new();
        internal bool started;

        public MonoBehaviour() { All.Add(this); }

        internal static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1) { found = m; break; }
                if (found != null) break;
            }
            return Methods[(type, name)] = found;
        }

        internal override void Message(string name)
        {
            MethodInfo method = Find(GetType(), name);
            if (method == null || method.GetParameters().Length != 0) return;
            // Invoking a method that returns IEnumerator only creates the iterator, so a coroutine
            // Awake or Start never runs its body here. Unity runs such a Start as a coroutine.
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal void Receive(string name, object value)
        {
            MethodInfo method = Find(GetType(), name);
            if (method == null) return;
            object[] args = method.GetParameters().Length == 0 ? null : new[] { value };
            try { method.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void OnDestroyed() => All.Remove(this);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the object. Unity's CreateInstance also calls the new
        /// ScriptableObject's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}
