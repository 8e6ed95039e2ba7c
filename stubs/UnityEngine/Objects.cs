// Stand-in for UnityEngine's object model: the engine can't be had here. It keeps a hierarchy of
// GameObjects with components, copies them deeply on Instantiate, compares destroyed objects equal
// to null, and sends Awake, Update, LateUpdate and OnDestroy as Unity does. EngineLoop is the host's
// frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum HideFlags { None = 0 }

    public class Object
    {
        private bool destroyed;
        [SerializeField] private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => value != null;
        public override bool Equals(object other) => other is Object unityObject ? this == unityObject : other == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, root => { root.position = position; root.rotation = rotation; });
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays, null);
        }

        /// <summary>As in Unity, the object goes at the end of the current frame.</summary>
        public static void Destroy(Object target)
        {
            if (target != null && !EngineLoop.pendingDestroy.Contains(target))
                EngineLoop.pendingDestroy.Add(target);
        }

        /// <summary>Destroys at once; OnDestroy runs on every awoken behaviour below a GameObject.</summary>
        public static void DestroyImmediate(Object target)
        {
            if (target == null)
                return;
            if (target is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, true);
                gameObject.DestroyTree();
                EngineLoop.gameObjects.Remove(gameObject);
            }
            else if (target is Component component && !(component is Transform))
            {
                component.DestroyComponent();
                component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }

        internal void MarkDestroyed() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        [SerializeField] private bool m_active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            EngineLoop.gameObjects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is sent on activation here. Unity also sends OnEnable, and Start before a
        /// behaviour's first Update; this stub never sends either.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (activeInHierarchy)
                EngineLoop.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
                EngineLoop.Awake(behaviour);
            return component;
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                EngineLoop.behaviours.Add(behaviour);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                child.gameObject.Collect(found, includeInactive);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
                EngineLoop.gameObjects.Remove(child.gameObject);
                child.gameObject.MarkDestroyed();
            }
            foreach (Component component in components.ToArray())
            {
                component.DestroyComponent();
                component.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        internal virtual void DestroyComponent() { }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_enabled = true;
        /// <summary>
        /// Setting enabled only flips the flag here. Unity sends OnEnable or OnDisable when the
        /// value changes.
        /// </summary>
        public bool enabled { get => m_enabled; set => m_enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        internal override void DestroyComponent()
        {
            EngineLoop.behaviours.Remove(this);
            if (awoken)
                EngineLoop.Send(this, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles => localRotation.eulerAngles;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        /// <summary>Finds a descendant by a path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(child => child.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject))
                return EngineLoop.gameObjects.Cast<T>().ToArray();
            return EngineLoop.gameObjects.SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
        }
    }

    /// <summary>
    /// The host's part of the engine: every live GameObject and behaviour, and the frame step that
    /// advances time and sends Update and LateUpdate to each live, enabled, active behaviour.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Only Update and LateUpdate are sent each frame. Unity also runs FixedUpdate on its fixed
        /// timestep, which this stub never sends.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                {
                    if (behaviour != null && behaviour.awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                        Send(behaviour, message);
                }
            }
            foreach (Object target in pendingDestroy.ToArray())
                Object.DestroyImmediate(target);
            pendingDestroy.Clear();
        }

        /// <summary>Runs frames of deltaTime until the given game time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.1f)
        {
            for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += deltaTime)
                Step(deltaTime);
        }

        /// <summary>Destroys every object and sets time back to zero, as a new process of the game.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in gameObjects.ToArray())
            {
                if (gameObject != null && gameObject.transform.parent == null)
                    Object.DestroyImmediate(gameObject);
            }
            pendingDestroy.Clear();
            gameObjects.Clear();
            behaviours.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
            Physics.Reset();
            Random.Reset();
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken)
                return;
            behaviour.awoken = true;
            Send(behaviour, "Awake");
        }

        internal static void AwakeTree(GameObject gameObject)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>())
                Awake(behaviour);
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; method == null && current != typeof(MonoBehaviour); current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                // As in Unity, an exception in one message is logged and the frame goes on.
                Console.Error.WriteLine($"[Engine] {message} of {behaviour.GetType().Name} on '{behaviour.name}' threw: {exception.InnerException}");
            }
        }
    }

    /// <summary>
    /// Instantiate's copy: the hierarchy, and each component's serialized fields (public or
    /// [SerializeField]) copied deeply. References into the copied hierarchy point at the copies;
    /// references to other Unity objects, such as prefabs and materials, are kept.
    /// </summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Action<Transform> place)
        {
            // Anything but a GameObject or a component throws here. Unity's Instantiate copies any
            // Object, such as a ScriptableObject.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
                throw new ArgumentException("Only GameObjects and components can be instantiated here.");

            Dictionary<object, object> map = new Dictionary<object, object>(new IdentityComparer());
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            // With a parent and worldPositionStays true, the copy keeps the source's local
            // position and rotation under that parent. Unity instead places the copy at the
            // source's world position and rotation.
            copy.transform.SetParent(parent, false);
            if (worldPositionStays && parent == null)
            {
                copy.transform.position = source.transform.position;
                copy.transform.rotation = source.transform.rotation;
            }
            place?.Invoke(copy.transform);
            foreach (KeyValuePair<object, object> pair in map.ToArray())
            {
                if (pair.Key is Component component && !(component is Transform))
                    CopyFields(component, pair.Value, component.GetType(), typeof(Component), map);
            }
            if (copy.activeInHierarchy)
                EngineLoop.AwakeTree(copy);
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer };
            if (!source.activeSelf)
                copy.SetActive(false);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Skip(1))
            {
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(object source, object target, Type type, Type stopAt, Dictionary<object, object> map)
        {
            for (Type current = type; current != null && current != stopAt && current != typeof(object); current = current.BaseType)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // A field's type is not checked here, so classes without [Serializable] are
                    // copied too. Unity leaves fields of types it cannot serialize out of the
                    // copy.
                    if (field.IsInitOnly || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        continue;
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate)
                return value;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum)
                return value;
            if (value is Object unityObject)
                return map.TryGetValue(unityObject, out object mapped) ? mapped : value;
            if (type.IsValueType)
            {
                object box = value;
                CopyFields(value, box, type, null, map);
                return box;
            }
            // A plain object reached twice becomes one copy shared by both fields. Unity
            // serializes such objects inline, so each field of the clone gets its own copy.
            if (map.TryGetValue(value, out object done))
                return done;
            if (value is Array array)
            {
                Array arrayCopy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = arrayCopy;
                for (int index = 0; index < array.Length; index++)
                    arrayCopy.SetValue(CopyValue(array.GetValue(index), map), index);
                return arrayCopy;
            }
            object copy = Activator.CreateInstance(type, true);
            map[value] = copy;
            if (value is IList list)
            {
                foreach (object element in list)
                    ((IList)copy).Add(CopyValue(element, map));
                return copy;
            }
            CopyFields(value, copy, type, null, map);
            return copy;
        }

        private sealed class IdentityComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
