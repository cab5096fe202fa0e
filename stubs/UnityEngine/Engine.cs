/*
 * Plain stand-in for the Unity engine's player loop, written from the mod's calls: the object
 * registry, message dispatch by name, coroutines, Destroy at the end of the frame and Instantiate.
 * EngineHost is the host-facing side (not part of the engine's API): it runs frames and gives
 * the host its input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => Objects.Add(go);

        internal static void Clear()
        {
            Objects.Clear();
            destroyQueue.Clear();
            Coroutines.Clear();
        }

        // ---- messages ----

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (!messageCache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                messageCache[(type, message)] = method;
            }
            return method;
        }

        internal static void Invoke(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                object result = method.Invoke(behaviour, null);
                if (result is IEnumerator routine && (message == "Start"))
                {
                    StartCoroutine(behaviour, routine);
                }
            }
            catch (TargetInvocationException ex)
            {
                EngineHost.ReportException(ex.InnerException ?? ex, $"{behaviour.GetType().Name}.{message}");
            }
        }

        /// <summary>Brings one component's Awake/OnEnable/OnDisable state in line with its object.</summary>
        internal static void RefreshComponent(Component c)
        {
            GameObject go = c.gameObject;
            if (c.destroyed || go == null || !(c is MonoBehaviour mb))
            {
                if (c is Behaviour b && go != null)
                {
                    b.enabledState = go.InWorld && go.activeInHierarchy && b.enabled;
                }
                return;
            }
            bool live = go.InWorld && go.activeInHierarchy;
            if (live && !c.awoken)
            {
                c.awoken = true;
                Invoke(mb, "Awake");
            }
            bool shouldBeEnabled = live && mb.enabled && !c.destroyed;
            if (shouldBeEnabled && !c.enabledState)
            {
                c.enabledState = true;
                Invoke(mb, "OnEnable");
            }
            else if (!shouldBeEnabled && c.enabledState)
            {
                c.enabledState = false;
                Invoke(mb, "OnDisable");
            }
        }

        /// <summary>Refreshes every component of the object and its children after a change of activity or parent.</summary>
        internal static void Refresh(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            foreach (Component c in go.components.ToArray())
            {
                RefreshComponent(c);
            }
            foreach (Transform child in go.transform.ChildList.ToArray())
            {
                Refresh(child.gameObject);
            }
        }

        internal static IEnumerable<Object> FindLive(Type type)
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.destroyed || !go.InWorld || !go.activeInHierarchy)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.destroyed && type.IsInstanceOfType(c))
                    {
                        yield return c;
                    }
                }
            }
        }

        internal static void Collect(GameObject go, Type type, bool includeInactive, List<Component> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            result.AddRange(go.GetComponents(type));
            foreach (Transform child in go.transform.ChildList.ToArray())
            {
                if (!child.destroyed)
                {
                    Collect(child.gameObject, type, includeInactive, result);
                }
            }
        }

        /// <summary>Runs one message on every enabled MonoBehaviour of the active world objects.</summary>
        internal static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
            {
                if (!mb.destroyed && mb.enabledState)
                {
                    if (!mb.started && message != "OnGUI")
                    {
                        mb.started = true;
                        Invoke(mb, "Start");
                    }
                    Invoke(mb, message);
                }
            }
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
            {
                if (!mb.started && !mb.destroyed && mb.enabledState)
                {
                    mb.started = true;
                    Invoke(mb, "Start");
                }
            }
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in Objects.ToArray())
            {
                if (!go.destroyed && go.InWorld && go.activeInHierarchy)
                {
                    list.AddRange(go.components.OfType<MonoBehaviour>());
                }
            }
            return list;
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.pendingDestroy)
            {
                return;
            }
            obj.pendingDestroy = true;
            destroyQueue.Add(obj);
        }

        internal static void ProcessDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.ChildList.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.components.ToArray())
                {
                    DestroyComponent(c);
                }
                go.destroyed = true;
                go.transform.parent?.DetachChild(go.transform);
                Objects.Remove(go);
            }
            else if (obj is Transform t)
            {
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject?.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                if (c.enabledState)
                {
                    c.enabledState = false;
                    Invoke(mb, "OnDisable");
                }
                if (c.awoken)
                {
                    Invoke(mb, "OnDestroy");
                }
                Coroutines.RemoveAll(co => ReferenceEquals(co.Owner, mb));
            }
            c.destroyed = true;
        }

        // ---- instantiate ----

        internal static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, (Component)pair.Value, map);
                }
            }
            copy.transform.localPosition = source.transform.position;
            copy.transform.localRotation = source.transform.rotation;
            if (parent != null)
            {
                copy.transform.SetParent(parent, position.HasValue);
            }
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
            }
            if (rotation.HasValue)
            {
                copy.transform.rotation = rotation.Value;
            }
            copy.isPrefab = false;
            Refresh(copy);
            return (T)map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf)
            {
                copy.SetActive(false);
            }
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            // The copy stays out of the world (as a prefab) until the whole hierarchy is built.
            copy.isPrefab = true;
            foreach (Component c in source.components.Skip(1))
            {
                if (c.destroyed)
                {
                    continue;
                }
                var component = (Component)Activator.CreateInstance(c.GetType(), true);
                component.attachedObject = copy;
                copy.components.Add(component);
                map[c] = component;
            }
            foreach (Transform child in source.transform.ChildList.ToArray())
            {
                if (child.destroyed)
                {
                    continue;
                }
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.isPrefab = false;
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engineType = t.Namespace == "UnityEngine";
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly)
                    {
                        continue;
                    }
                    bool serialized = engineType || field.IsPublic || field.GetCustomAttribute<SerializeField>() != null;
                    if (serialized)
                    {
                        field.SetValue(to, Remap(field.GetValue(from), map));
                    }
                }
            }
            if (from is Behaviour fb && to is Behaviour tb)
            {
                tb.enabled = fb.enabled;
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o when map.TryGetValue(o, out Object mapped):
                    return mapped;
                case Array array when typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++)
                    {
                        newArray.SetValue(Remap(newArray.GetValue(i), map), i);
                    }
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                     && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        newList.Add(Remap(item, map));
                    }
                    return newList;
                default:
                    // In this stub, a plain serializable object, or a list or array of non-Object
                    // values, stays the very same instance in the clone, so the original and the
                    // copy share it and a change through one shows in the other. Unity's
                    // Instantiate gives the clone its own copies of such serialized values.
                    return value;
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            var co = new Coroutine(owner, routine);
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co != null)
            {
                co.Done = true;
                Coroutines.Remove(co);
            }
        }

        /// <summary>Runs the coroutine until its next yield and records what it waits for.</summary>
        private static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                IEnumerator top = co.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    EngineHost.ReportException(ex, $"coroutine of {co.Owner?.GetType().Name}");
                    Finish(co);
                    return;
                }
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.Stack.Push(nested);
                    continue;
                }
                co.Wait = current;
                co.ReadyFrame = Time.frameCount + 1;
                if (current is WaitForSeconds seconds)
                {
                    co.ReadyTime = Time.time + seconds.Seconds;
                }
                return;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.Done = true;
            Coroutines.Remove(co);
        }

        /// <summary>Resumes the coroutines whose wait matches this phase and has run out.</summary>
        internal static void ResumeCoroutines(string phase)
        {
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.Done)
                {
                    continue;
                }
                if (co.Owner is null || co.Owner.destroyed || co.Owner.gameObject == null || !co.Owner.gameObject.activeInHierarchy)
                {
                    Finish(co);
                    continue;
                }
                if (IsReady(co, phase))
                {
                    Advance(co);
                }
            }
        }

        private static bool IsReady(Coroutine co, string phase)
        {
            switch (co.Wait)
            {
                case WaitForEndOfFrame _:
                    return phase == "EndOfFrame";
                case WaitForSeconds _:
                    return phase == "Update" && Time.time >= co.ReadyTime;
                default:
                    // Any other yielded value, a Coroutine included, resumes on the next frame's
                    // Update phase. In this stub, yielding a Coroutine from StartCoroutine does
                    // not wait for that coroutine to finish, unlike Unity, which holds the caller
                    // until the yielded coroutine ends.
                    return phase == "Update" && Time.frameCount >= co.ReadyFrame;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal int ReadyFrame;
        internal float ReadyTime;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// Host-facing side of the engine stand-in (not part of the engine's API): runs frames, holds
    /// keys, clicks labels, types into named fields, presses keys and quits.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>Real seconds one frame takes.</summary>
        public static float FrameTime { get; set; } = 0.02f;

        /// <summary>Exceptions thrown by messages and coroutines, logged as the engine does, and kept for the host.</summary>
        public static List<string> Exceptions { get; } = new List<string>();

        internal static void ReportException(Exception ex, string where)
        {
            string text = $"{where}: {ex.GetType().Name}: {ex.Message}";
            Exceptions.Add(text + Environment.NewLine + ex.StackTrace);
            Console.WriteLine("[Exception] " + text);
        }

        /// <summary>Drops every object and resets time, input, screen and quit state.</summary>
        public static void Reset()
        {
            Engine.Clear();
            Time.Reset();
            Input.Reset();
            GUI.ResetHost();
            Application.Reset();
            Physics.Reset();
            Exceptions.Clear();
        }

        /// <summary>Keeps the object and its children out of the world, as an asset the game's database holds.</summary>
        public static GameObject MakePrefab(GameObject go)
        {
            go.isPrefab = true;
            return go;
        }

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] of the assembly, as the engine does when it loads it.</summary>
        public static void RunInitializers(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null && method.GetParameters().Length == 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        /// <summary>Runs one frame: fixed steps, Start, Update, coroutines, LateUpdate, OnGUI, end of frame, destroys.</summary>
        public static void Step()
        {
            Time.BeginFrame(FrameTime);
            Engine.RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.BeginFixedStep();
                Engine.Broadcast("FixedUpdate");
                Time.EndFixedStep();
            }
            Engine.RunStarts();
            Engine.Broadcast("Update");
            Engine.ResumeCoroutines("Update");
            Engine.Broadcast("LateUpdate");
            GUI.RunPasses();
            Engine.ResumeCoroutines("EndOfFrame");
            Engine.ProcessDestroys();
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        public static void RunSeconds(float seconds) => Run(Mathf.CeilToInt(seconds / FrameTime));

        public static void HoldKey(KeyCode key) => Input.Hold(key, true);
        public static void ReleaseKey(KeyCode key) => Input.Hold(key, false);
        public static void HoldMouseButton(int button) => Input.HoldMouse(button, true);
        public static void ReleaseMouseButton(int button) => Input.HoldMouse(button, false);

        /// <summary>Clicks the button (or toggle) with this label in the next frame's GUI passes.</summary>
        public static void Click(string label) => GUI.HostClick(label);

        /// <summary>Focuses the text field named by GUI.SetNextControlName and types this text into it.</summary>
        public static void Type(string controlName, string text) => GUI.HostType(controlName, text);

        /// <summary>Presses a key: a KeyDown event in the next frame's GUI passes, and Input.GetKeyDown for that frame.</summary>
        public static void PressKey(KeyCode key) => GUI.HostPress(key);

        /// <summary>The text the last frame's OnGUI passes showed, one line each.</summary>
        public static IReadOnlyList<string> ScreenLines => GUI.Screen;

        public static string ScreenText => string.Join(Environment.NewLine, GUI.Screen);

        /// <summary>Quits: raises Application.quitting, then isPlaying is false.</summary>
        public static void Quit() => Application.Quit();
    }
}
