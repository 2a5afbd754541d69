// Stand-in for the Unity engine's player loop (frames, Time, magic methods, coroutines, deferred destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine loop that the host steps. Each frame advances Time by fixedDeltaTime, then runs
    /// Start, FixedUpdate, physics, Update, coroutines, LateUpdate, end-of-frame coroutines and the
    /// deferred destroys, on enabled components of objects active in the hierarchy.
    /// </summary>
    public static partial class Engine
    {
        private static readonly List<GameObject> s_Objects = new List<GameObject>();
        private static readonly List<Component> s_Updatables = new List<Component>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<Type, Magic> s_Magic = new Dictionary<Type, Magic>();
        private static bool s_ObjectsDirty;
        private static bool s_UpdatablesDirty;

        /// <summary>Runs <paramref name="frames"/> engine frames.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
                Frame();
        }

        private static void Frame()
        {
            float dt = Time.fixedDeltaTime;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartupAsDouble += dt;

            Component[] components = s_Updatables.ToArray();
            foreach (Component c in components)
                if (CanRun(c) && !c.m_Started)
                    RunStart(c);
            foreach (Component c in components)
                if (c.m_Magic.FixedUpdate != null && CanRun(c))
                    Call(c, c.m_Magic.FixedUpdate, true);
            Physics.Simulate(dt);
            RunCoroutines(CoroutinePhase.FixedUpdate);
            foreach (Component c in components)
                if (c.m_Magic.Update != null && CanRun(c))
                    Call(c, c.m_Magic.Update, true);
            RunCoroutines(CoroutinePhase.Update);
            foreach (Component c in components)
                if (c.m_Magic.LateUpdate != null && CanRun(c))
                    Call(c, c.m_Magic.LateUpdate, true);
            RunCoroutines(CoroutinePhase.EndOfFrame);
            ProcessDestroyQueue();
            if (s_UpdatablesDirty)
            {
                s_Updatables.RemoveAll(c => c.m_Destroyed);
                s_UpdatablesDirty = false;
            }
            if (s_ObjectsDirty)
            {
                s_Objects.RemoveAll(o => o.m_Destroyed);
                s_ObjectsDirty = false;
            }
        }

        private static bool CanRun(Component c) =>
            !c.m_Destroyed && c.m_Awoken && c.m_GameObject.m_ActiveInHierarchy && (!(c is Behaviour b) || b.m_Enabled);

        private static void RunStart(Component c)
        {
            c.m_Started = true;
            if (c.m_Magic.Start != null)
                Call(c, c.m_Magic.Start, false);
        }

        /// <summary>Calls a magic method; an exception is logged and the loop goes on.</summary>
        private static void Call(Component c, MethodInfo method, bool ensureStarted)
        {
            if (ensureStarted && !c.m_Started)
            {
                RunStart(c);
                if (!CanRun(c))
                    return;
            }
            try
            {
                object result = method.Invoke(c, null);
                if (result is IEnumerator routine && c is MonoBehaviour mb)
                    StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // ---- magic methods ----

        internal sealed class Magic
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;
            public int Order;
            public bool Updatable => Start != null || Update != null || FixedUpdate != null || LateUpdate != null;
        }

        private static Magic GetMagic(Type type)
        {
            if (!s_Magic.TryGetValue(type, out Magic magic))
            {
                magic = new Magic
                {
                    Awake = FindMagic(type, "Awake"),
                    OnEnable = FindMagic(type, "OnEnable"),
                    Start = FindMagic(type, "Start"),
                    Update = FindMagic(type, "Update"),
                    FixedUpdate = FindMagic(type, "FixedUpdate"),
                    LateUpdate = FindMagic(type, "LateUpdate"),
                    OnDisable = FindMagic(type, "OnDisable"),
                    OnDestroy = FindMagic(type, "OnDestroy"),
                    Order = type.GetCustomAttributes(typeof(DefaultExecutionOrder), true) is object[] a && a.Length > 0 ? ((DefaultExecutionOrder)a[0]).order : 0,
                };
                s_Magic[type] = magic;
            }
            return magic;
        }

        /// <summary>The most derived parameterless instance method of that name, private ones too.</summary>
        private static MethodInfo FindMagic(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract)
                    return m;
            }
            return null;
        }

        internal static MethodInfo FindMethod(Type type, string name) => FindMagic(type, name);

        // ---- registry and activation ----

        internal static void Register(GameObject go) => s_Objects.Add(go);

        internal static IEnumerable<GameObject> AllObjects()
        {
            foreach (GameObject go in s_Objects.ToArray())
                if (!go.m_Destroyed)
                    yield return go;
        }

        internal static void RegisterTree(Transform t)
        {
            Register(t.m_GameObject);
            foreach (Component c in t.m_GameObject.m_Components)
                Attach(c);
            foreach (Transform child in t.m_Children)
                RegisterTree(child);
        }

        internal static void Attach(Component c)
        {
            c.m_Magic = GetMagic(c.GetType());
            if (!c.m_Magic.Updatable)
                return;
            // Kept in DefaultExecutionOrder, then in creation order.
            int i = s_Updatables.Count;
            while (i > 0 && s_Updatables[i - 1].m_Magic.Order > c.m_Magic.Order)
                i--;
            s_Updatables.Insert(i, c);
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (GameObject go in s_Objects)
            {
                if (go.m_Destroyed || (!includeInactive && !go.m_ActiveInHierarchy))
                    continue;
                if (type == typeof(GameObject))
                    result.Add(go);
                else
                    foreach (Component c in go.m_Components)
                        if (!c.m_Destroyed && type.IsInstanceOfType(c))
                            result.Add(c);
            }
            return result;
        }

        /// <summary>Awake (once), then OnEnable when the component is an enabled behaviour or a plain component.</summary>
        internal static void Activate(Component c)
        {
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                if (c.m_Magic?.Awake != null)
                    Call(c, c.m_Magic.Awake, false);
            }
            if (c.m_Destroyed || !c.m_GameObject.m_ActiveInHierarchy || (c is Behaviour b && !b.m_Enabled) || c.m_EnableCalled)
                return;
            c.m_EnableCalled = true;
            if (c.m_Magic?.OnEnable != null)
                Call(c, c.m_Magic.OnEnable, false);
        }

        internal static void Deactivate(Component c)
        {
            if (!c.m_EnableCalled)
                return;
            c.m_EnableCalled = false;
            if (c.m_Magic?.OnDisable != null)
                Call(c, c.m_Magic.OnDisable, false);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.m_Awoken || b.m_Destroyed || !b.m_GameObject.m_ActiveInHierarchy)
                return;
            if (b.m_Enabled)
                Activate(b);
            else
                Deactivate(b);
        }

        /// <summary>Recomputes activeInHierarchy below <paramref name="t"/> and runs the Awake/OnEnable/OnDisable it causes.</summary>
        internal static void RefreshActive(Transform t)
        {
            bool parentActive = t.m_Parent == null || t.m_Parent.m_GameObject.m_ActiveInHierarchy;
            Propagate(t, parentActive);
        }

        private static void Propagate(Transform t, bool parentActive)
        {
            GameObject go = t.m_GameObject;
            if (go.m_Destroyed)
                return;
            bool now = go.m_ActiveSelf && parentActive;
            if (now != go.m_ActiveInHierarchy)
            {
                go.m_ActiveInHierarchy = now;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed || go.m_ActiveInHierarchy != now)
                        continue;
                    if (now)
                        Activate(c);
                    else
                    {
                        Deactivate(c);
                        if (c is MonoBehaviour mb)
                            StopCoroutines(mb);
                    }
                }
            }
            foreach (Transform child in t.m_Children.ToArray())
                Propagate(child, go.m_ActiveInHierarchy);
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float time) => s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, time));

        private static void ProcessDestroyQueue()
        {
            if (s_DestroyQueue.Count == 0)
                return;
            var due = new List<Object>();
            s_DestroyQueue.RemoveAll(e =>
            {
                if (e.Value > Time.time)
                    return false;
                due.Add(e.Key);
                return true;
            });
            foreach (Object obj in due)
                if (obj)
                    DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed)
                return;
            if (obj is GameObject go)
            {
                Transform t = go.m_Transform;
                t.m_Parent?.m_Children.Remove(t);
                DisableTree(go);
                DestroyTree(go);
                t.m_Parent = null;
            }
            else if (obj is Transform tr)
                DestroyNow(tr.m_GameObject);
            else if (obj is Component c)
            {
                Deactivate(c);
                DestroyComponent(c);
                c.m_GameObject.m_Components.RemoveAll(x => ReferenceEquals(x, c));
            }
            else
                obj.m_Destroyed = true;
        }

        private static void DisableTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
                Deactivate(c);
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                DisableTree(child.m_GameObject);
        }

        private static void DestroyTree(GameObject go)
        {
            if (go.m_Destroyed)
                return;
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                DestroyTree(child.m_GameObject);
            foreach (Component c in go.m_Components.ToArray())
                DestroyComponent(c);
            go.m_Destroyed = true;
            go.m_ActiveInHierarchy = false;
            s_ObjectsDirty = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed)
                return;
            if (c is MonoBehaviour mb)
                StopCoroutines(mb);
            if (c.m_Awoken && c.m_Magic?.OnDestroy != null)
                Call(c, c.m_Magic.OnDestroy, false);
            c.m_Destroyed = true;
            s_UpdatablesDirty = true;
        }

        // ---- coroutines ----

        internal enum CoroutinePhase { FixedUpdate, Update, EndOfFrame }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                return null;
            if (owner.m_Destroyed || !owner.m_GameObject.m_ActiveInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            owner.m_Coroutines.Add(co);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void Finish(Coroutine co)
        {
            co.Done = true;
            co.Owner.m_Coroutines.Remove(co);
            s_Coroutines.Remove(co);
        }

        private static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (Coroutine co in mb.m_Coroutines.ToArray())
                Finish(co);
        }

        /// <summary>Runs the routine until it yields something to wait for, or ends.</summary>
        private static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                IEnumerator top = co.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.Done)
                    return;
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0)
                        Finish(co);
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.Stack.Push(nested);
                    continue;
                }
                co.Wait = current;
                co.WaitFrame = Time.frameCount;
                if (current is WaitForSeconds w)
                    co.ResumeTime = Time.time + w.m_Seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co, CoroutinePhase phase)
        {
            switch (co.Wait)
            {
                case WaitForEndOfFrame _:
                    return phase == CoroutinePhase.EndOfFrame;
                case WaitForSeconds _:
                    return phase == CoroutinePhase.Update && Time.time >= co.ResumeTime;
                case Coroutine other:
                    return phase == CoroutinePhase.Update && other.Done;
                default:
                    return phase == CoroutinePhase.Update && Time.frameCount > co.WaitFrame;
            }
        }

        private static void RunCoroutines(CoroutinePhase phase)
        {
            if (s_Coroutines.Count == 0)
                return;
            foreach (Coroutine co in s_Coroutines.ToArray())
                if (!co.Done && !co.Owner.m_Destroyed && co.Owner.m_GameObject.m_ActiveInHierarchy && Ready(co, phase))
                    Advance(co);
        }
    }

    /// <summary>Frame time, advanced by Engine.Step.</summary>
    public static partial class Time
    {
        private static float s_FixedDeltaTime = 0.02f;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = value; }
        public static int frameCount { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal int WaitFrame;
        internal float ResumeTime;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            Stack.Push(routine);
        }

        internal void Stop() => Engine.Finish(this);
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }
}
