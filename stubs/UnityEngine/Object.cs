// Stand-in for Unity's object model: Object, GameObject, components, behaviours, Transform and the scene holding them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        internal int id = ++_nextId;
        internal bool dying, destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => (other is null || other is Object) && this == (Object)other;
        public override int GetHashCode() => id;

        public static void Destroy(Object o)
        {
            if (o is null || o.dying || o.destroyed) return;
            // Destruction is immediate here, with OnDestroy run at once; Unity delays it until
            // after the current frame's Update loop. A Transform is silently left alone here,
            // where Unity logs an error.
            if (o is GameObject go) Scene.Kill(go);
            else if (o is Component c && !(c is Transform)) Scene.Kill(new[] { c });
        }

        /// <summary>
        /// Only components are looked at, so asking for GameObject gives an empty array here; Unity
        /// finds active GameObjects as well.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Component c in Scene.Components)
                if (c is T t && c.gameObject.activeInHierarchy) found.Add(t);
            return found.ToArray();
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Clone every object of the hierarchy first, then point the clones' fields at each other.
            var map = new Dictionary<Object, Object>();
            var clones = new List<Object>();
            foreach (Component c in original.GetComponentsInChildren<Component>())
            {
                if (!map.ContainsKey(c.gameObject)) clones.Add(map[c.gameObject] = (Object)c.gameObject.MemberwiseClone());
                clones.Add(map[c] = (Object)c.MemberwiseClone());
            }
            foreach (Object clone in clones)
            {
                Remap(clone, map, 0);
                clone.id = ++_nextId;
                if (clone is MonoBehaviour b) b.awoken = b.started = false;
            }
            var root = (GameObject)map[original];
            root.name = original.name + "(Clone)";
            root.transform.parentField = null;
            Vector3 shift = position - original.transform.position;
            foreach (Transform t in root.GetComponentsInChildren<Transform>()) t.position += shift;
            // Only the root's rotation is set here; in Unity its children turn with it around its
            // position.
            root.transform.rotation = rotation;
            foreach (Object clone in clones)
            {
                if (clone is GameObject go) Scene.Objects.Add(go);
                else Scene.Components.Add((Component)clone);
            }
            root.AwakeAll();
            return root;
        }

        // Unity copies serialized data: references into the hierarchy move to the clone,
        // lists and [Serializable] classes are copied, anything else is shared.
        private static void Remap(object clone, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = clone.GetType(); t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive) f.SetValue(clone, Copy(f.GetValue(clone), map, depth));
        }

        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value is Object o) return map.TryGetValue(o, out Object c) ? c : o;
            if (value is null || value is string || value is Delegate || depth > 10) return value;
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)value) copy.Add(Copy(e, map, depth + 1));
                return copy;
            }
            if (type.IsClass && type.IsSerializable && type.Assembly != typeof(object).Assembly)
            {
                object copy = CloneMethod.Invoke(value, null);
                Remap(copy, map, depth + 1);
                return copy;
            }
            return value;
        }

        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Scene.Objects.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity sends OnEnable or OnDisable and, on first activation,
        /// Awake to behaviours not yet awoken.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) Scene.Awake(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        /// <summary>
        /// Components are collected whether their objects are active or not here; Unity's
        /// GetComponentsInChildren without an argument skips those on inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found)
        {
            foreach (Component c in components)
                if (c is T t) found.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(found);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Scene.Components.Add(c);
        }

        internal void AwakeAll()
        {
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>())
                if (!b.awoken && b.gameObject.activeInHierarchy) Scene.Awake(b);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Frames.StartCoroutine(this, routine);
    }

    // World positions only: a child does not follow its parent.
    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentField;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent => parentField;

        public void SetParent(Transform p)
        {
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
        }
    }

    // Everything alive, in the order it was made: the frame loop and physics walk these lists.
    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Awake(MonoBehaviour b)
        {
            b.awoken = true;
            Send(b, "Awake", true);
        }

        internal static void Kill(GameObject go)
        {
            go.transform.SetParent(null);
            Kill(go.GetComponentsInChildren<Component>());
        }

        // OnDestroy runs on every part before any of them is gone, so they can still reach each other.
        internal static void Kill(Component[] parts)
        {
            foreach (Component c in parts)
            {
                c.dying = true;
                if (c is Transform) c.gameObject.dying = true;
            }
            foreach (Component c in parts)
                if (c is MonoBehaviour b && b.awoken) Send(b, "OnDestroy", false);
            foreach (Component c in parts)
            {
                c.destroyed = true;
                Components.Remove(c);
                if (c is Transform t)
                {
                    t.gameObject.destroyed = true;
                    Objects.Remove(t.gameObject);
                }
                else c.gameObject.components.Remove(c);
            }
        }

        // Messages are found by name at any visibility, declared on the type or a base, as Unity does.
        // Awake rethrows (a loader must see its failure); the frame loop's messages log and go on.
        internal static void Send(MonoBehaviour b, string message, bool rethrow)
        {
            Type type = b.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(b, null);
            }
            catch (TargetInvocationException e) when (rethrow)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine($"{message} of {type.Name} failed: {e.InnerException}");
            }
        }
    }

    // The HUD's icon type; the stand-in never draws it.
    public class Sprite : Object
    {
    }
}
