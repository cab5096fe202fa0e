/*
 * Plain stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
 * MonoBehaviour, Transform and the attributes the mod uses), written from the mod's calls. Objects
 * live in one registry that EngineHost runs frames over; prefabs (EngineHost.MakePrefab) are kept
 * out of the world until Instantiate copies them in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Object, GameObject, Component and Transform classes. Building a GameObject
    /// gives it a Transform as its first component and registers it with Engine. Component lookups
    /// skip destroyed components. Each Transform keeps a parent link and a child list, and world
    /// position and rotation are worked out from these recursively up to the root.
    /// </summary>
    public class Object
    {
        private static int nextInstanceId = 1;
        [NonSerialized]
        private readonly int instanceId = nextInstanceId++;
        [NonSerialized]
        internal bool destroyed;
        [NonSerialized]
        internal bool pendingDestroy;
        [NonSerialized]
        private string objectName = "";

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public int GetInstanceID() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        /// <summary>
        /// The body is empty in this stub, so nothing is marked. In Unity the target object is kept
        /// alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindLive(typeof(T)).Cast<T>().ToArray();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Instantiate(original, position, rotation, null);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized]
        internal readonly List<Component> components = new List<Component>();
        [NonSerialized]
        internal bool isPrefab;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.attachedObject = this;
            components.Add(t);
            Engine.Register(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>True while the object is part of the running world, not a prefab and not destroyed.</summary>
        internal bool InWorld => !destroyed && !transform.root.gameObject.isPrefab;

        public bool CompareTag(string otherTag) => tag == otherTag;

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            active = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(componentType) != null)
            {
                Debug.LogWarning($"Can't add {componentType.Name} twice to {name}");
                return null;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.attachedObject = this;
            components.Add(component);
            Engine.RefreshComponent(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var result = new List<Component>();
            Engine.Collect(this, type, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized]
        internal GameObject attachedObject;
        /// <summary>Awake has run.</summary>
        [NonSerialized]
        internal bool awoken;
        /// <summary>OnEnable has run and OnDisable has not since.</summary>
        [NonSerialized]
        internal bool enabledState;
        [NonSerialized]
        internal bool started;

        public GameObject gameObject => attachedObject;
        public Transform transform => attachedObject?.transform;

        public override string name
        {
            get => attachedObject?.name;
            set => attachedObject.name = value;
        }

        public T GetComponent<T>() => attachedObject.GetComponent<T>();
        public T[] GetComponents<T>() => attachedObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => attachedObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => attachedObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => attachedObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                if (attachedObject != null)
                {
                    Engine.RefreshComponent(this);
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized]
        private Transform parentTransform;
        [NonSerialized]
        private readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos = Vector3.zero;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root => parentTransform is null ? this : parentTransform.root;
        public int childCount => children.Count(c => !c.destroyed);
        public Transform GetChild(int index) => children.Where(c => !c.destroyed).ElementAt(index);

        public IEnumerator GetEnumerator() => children.Where(c => !c.destroyed).ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// Only world position and rotation are kept, and the local scale is left as it was. Unity,
        /// when worldPositionStays is true, also changes the local scale so that the world scale
        /// stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent is null || newParent.destroyed ? null : newParent;
            parentTransform?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
            Engine.Refresh(gameObject);
        }

        internal void DetachChild(Transform child) => children.Remove(child);
        internal List<Transform> ChildList => children;

        public Vector3 localPosition
        {
            get => localPos;
            set => localPos = value;
        }

        public Quaternion localRotation
        {
            get => localRot;
            set => localRot = value;
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPos = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPos + localRot * Vector3.Scale(localScl, point);
            return parentTransform is null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRot) * (local - localPos);
            return new Vector3(Divide(unrotated.x, localScl.x), Divide(unrotated.y, localScl.y), Divide(unrotated.z, localScl.z));
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current?.children.FirstOrDefault(c => !c.destroyed && c.name == part);
            }
            return current;
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    /// <summary>Marks a static method that the engine calls once when it loads the assembly (EngineHost.RunInitializers).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute()
        {
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    /// <summary>Stand-in for one of the engine's player loop phases; the mod names the namespace only.</summary>
    public struct Initialization
    {
    }
}
