// Unity engine stand-in: UnityEngine.Object, with Unity's "destroyed equals null" rule, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return !aLive && !bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction is immediate in this stub, so the object reads as null straight after the
        /// call. Unity defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target) => DestroyImmediate(target);
        /// <summary>
        /// The delay is ignored here. Unity destroys the object only after that many seconds.
        /// </summary>
        public static void Destroy(Object target, float delay) => DestroyImmediate(target);
        public static void DestroyImmediate(Object target) => DestroyImmediate(target, false);
        /// <summary>
        /// allowDestroyingAssets is ignored. Unity refuses to destroy an asset with
        /// DestroyImmediate unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object target, bool allowDestroyingAssets)
        {
            if (!target) return;
            switch (target)
            {
                case GameObject go: go.DestroyNow(); break;
                case Transform t: t.gameObject.DestroyNow(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: target.destroyed = true; target.OnDestroyed(); break;
            }
        }

        internal virtual void OnDestroyed() { }

        /// <summary>
        /// sortMode is ignored, so results come in the order of GameObject.Live and then component
        /// order. Unity sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T self) result.Add(self);
                foreach (Component c in go.Components) if (c is T match) result.Add(match);
            }
            return result.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, worldPositionStays, null);
        /// <summary>
        /// Awake and OnEnable have already run inside CloneObject at the original's local pose
        /// before this position is set. Unity applies the position and rotation before Awake.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = (T)CloneObject(original, null, false, null);
            Transform t = clone is GameObject go ? go.transform : (clone as Component)?.transform;
            if (t) { t.position = position; t.rotation = rotation; }
            return clone;
        }

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, object unused)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneHierarchy(go, parent, worldPositionStays);
            if (original is Component c)
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                var root = CloneHierarchy(c.gameObject, parent, worldPositionStays, map);
                return (Object)map[c];
            }
            var copy = (Object)original.MemberwiseClone();
            copy.id = ++nextId;
            copy.name = original.name + "(Clone)";
            copy.OnCloned(original);
            return copy;
        }

        /// <summary>Lets an asset clone (mesh, material) detach its own arrays from the original.</summary>
        internal virtual void OnCloned(Object original) { }

        private static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays,
            Dictionary<object, object> map = null)
        {
            map ??= new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CopyNode(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (parent) root.transform.SetParent(parent, worldPositionStays);
            if (!worldPositionStays || !parent)
            {
                root.transform.localPosition = original.transform.localPosition;
                root.transform.localRotation = original.transform.localRotation;
                root.transform.localScale = original.transform.localScale;
            }
            root.RegisterTree();
            root.Activate();
            return root;
        }

        private static GameObject CopyNode(GameObject original, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(original.name, false);
            copy.layer = original.layer;
            copy.tag = original.tag;
            copy.activeSelfValue = original.activeSelf;
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.Components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.owner = copy;
                copy.Components.Add(clone);
                map[c] = clone;
                pairs.Add((c, clone));
            }
            foreach (Transform child in original.transform)
            {
                GameObject childCopy = CopyNode(child.gameObject, map, pairs);
                childCopy.transform.AttachTo(copy.transform);
            }
            return copy;
        }

        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                bool engine = type.Assembly == EngineAssembly;
                // Of the lifecycle bookkeeping only the enabled flag is copied: the copy gets its own Awake, OnEnable and Start.
                if (type == typeof(MonoBehaviour)) continue;
                if (type == typeof(Behaviour)) { ((Behaviour)to).enabledValue = ((Behaviour)from).enabledValue; continue; }
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && !Serialized(field)) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        // A script's field is copied as Unity serializes it: public or [SerializeField], not [NonSerialized], no delegates.
        private static bool Serialized(FieldInfo field) =>
            (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && !field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType);

        private static object Remap(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string: return value;
                case Array array:
                {
                    var copy = (Array)array.Clone();
                    if (!array.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsValueType) return value;
            if (map.TryGetValue(value, out object done)) return done;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            // A reference of a type without [Serializable], or of a core-library type other than
            // List<T> or an array, such as a Dictionary, ends up shared between original and
            // clone. Unity does not serialize such fields, so its clone keeps what the field
            // initializer gives.
            if (type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            object clone = Activator.CreateInstance(type, true);
            map[value] = clone;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized) field.SetValue(clone, Remap(field.GetValue(value), map));
            return clone;
        }
    }

    public static class Resources
    {
        // Every loaded object of the type, prefabs under inactive holders included, in creation order.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            // Only game objects and their components are gathered here. Unity's version also
            // returns loaded assets such as meshes, materials and ScriptableObject instances.
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go is T self) result.Add(self);
                foreach (Component c in go.Components) if (c is T match && c) result.Add(match);
            }
            return result.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
