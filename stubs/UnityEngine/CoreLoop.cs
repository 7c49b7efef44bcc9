// Stand-in for Unity's player loop, Time, Input, Debug and Random (the engine is not available here): EngineLoop (stand-in-only) runs frames and calls the MonoBehaviour messages; Input.SetKey (stand-in-only) holds keys down.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnDisable = 6, OnDestroy = 7;
        static readonly string[] s_MessageNames = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> s_Messages = new Dictionary<Type, MethodInfo[]>();
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly List<(Object obj, float due)> s_PendingDestroy = new List<(Object, float)>();

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / deltaTime));
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Started && mb.m_Awoken && mb.isActiveAndEnabled) { mb.m_Started = true; Send(mb, Start); }
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1E-5f)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixedStep = true;
                try
                {
                    foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                        if (mb.m_Started && mb.isActiveAndEnabled) Send(mb, FixedUpdate);
                    Physics.Simulate(Time.fixedDeltaTime);
                }
                finally { Time.s_InFixedStep = false; }
            }
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.m_Started && mb.isActiveAndEnabled) Send(mb, Update);
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.m_Started && mb.isActiveAndEnabled) Send(mb, LateUpdate);
            Camera.RenderAllCameras();
            FlushDestroys(false);
        }

        public static void Reset()
        {
            foreach (GameObject g in s_GameObjects.ToArray())
                if (!g.m_Destroyed && g.transform.m_Parent is null && !g.m_DontDestroyOnLoad) DestroyNow(g);
            s_PendingDestroy.Clear();
            s_GameObjects.RemoveAll(o => o.m_Destroyed); s_Behaviours.RemoveAll(o => o.m_Destroyed);
            s_Colliders.RemoveAll(o => o.m_Destroyed); s_Bodies.RemoveAll(o => o.m_Destroyed);
            Time.Reset(); Input.Reset(); Random.InitState(0); Physics.Reset(); Debug.Reset();
            ResetRenderState();
            ResetUIState();
        }

        // Implemented (optionally) by the render/UI parts of the stand-in to clear their statics on Reset.
        static partial void ResetRenderState();
        static partial void ResetUIState();

        static MethodInfo[] MessagesOf(Type type)
        {
            if (s_Messages.TryGetValue(type, out MethodInfo[] ms)) return ms;
            ms = new MethodInfo[s_MessageNames.Length];
            for (int i = 0; i < ms.Length; i++)
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(s_MessageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) { ms[i] = m; break; }
                }
            s_Messages[type] = ms;
            return ms;
        }

        static void Send(MonoBehaviour mb, int message)
        {
            MethodInfo m = MessagesOf(mb.GetType())[message];
            if (m == null) return;
            // A message method that returns IEnumerator, such as a coroutine Start, is only
            // invoked here and its enumerator is dropped, so none of its body runs. Unity instead
            // starts such a Start as a coroutine.
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
        }

        internal static void Register(Object o)
        {
            switch (o)
            {
                case GameObject g: s_GameObjects.Add(g); return;
                case MonoBehaviour mb: s_Behaviours.Add(mb); break;
                case Collider c: s_Colliders.Add(c); break;
                case Rigidbody rb: s_Bodies.Add(rb); break;
            }
            if (o is Component comp) comp.OnRegistered();
        }

        internal static void ActivateComponent(Component c)
        {
            if (c is not MonoBehaviour mb || mb.m_Destroyed) return;
            if (!mb.m_Awoken) { mb.m_Awoken = true; Send(mb, Awake); }
            if (mb.enabled && !mb.m_EnableCalled && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) { mb.m_EnableCalled = true; Send(mb, OnEnable); }
        }

        internal static void ActivateTree(GameObject g)
        {
            foreach (Component c in g.m_Components.ToArray())
            {
                if (!g.activeInHierarchy) return;
                ActivateComponent(c);
            }
            foreach (Transform child in g.transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf && g.activeInHierarchy) ActivateTree(child.gameObject);
        }

        internal static void DeactivateTree(GameObject g)
        {
            foreach (Component c in g.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_EnableCalled) { mb.m_EnableCalled = false; Send(mb, OnDisable); }
            foreach (Transform child in g.transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) DeactivateTree(child.gameObject);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || !mb.m_Awoken || mb.gameObject is null || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.m_EnableCalled) { mb.m_EnableCalled = true; Send(mb, OnEnable); }
            else if (!mb.enabled && mb.m_EnableCalled) { mb.m_EnableCalled = false; Send(mb, OnDisable); }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            obj.m_DestroyQueued = true;
            s_PendingDestroy.Add((obj, Time.s_Time + Math.Max(0f, delay)));
        }

        static void FlushDestroys(bool all)
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = new List<Object>();
                for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
                    if (all || s_PendingDestroy[i].due <= Time.s_Time + 1E-6f) { due.Add(s_PendingDestroy[i].obj); s_PendingDestroy.RemoveAt(i); }
                if (due.Count == 0) break;
                due.Reverse();
                foreach (Object o in due) DestroyNow(o);
            }
            s_GameObjects.RemoveAll(o => o.m_Destroyed); s_Behaviours.RemoveAll(o => o.m_Destroyed);
            s_Colliders.RemoveAll(o => o.m_Destroyed); s_Bodies.RemoveAll(o => o.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsDead(obj)) return;
            switch (obj)
            {
                case GameObject g:
                    if (g.activeInHierarchy) DeactivateTree(g);
                    CallOnDestroy(g);
                    g.transform.m_Parent?.m_Children.Remove(g.transform);
                    g.transform.m_Parent = null;
                    MarkDestroyed(g);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.m_EnableCalled) { mb.m_EnableCalled = false; Send(mb, OnDisable); }
                        if (mb.m_Awoken) Send(mb, OnDestroy);
                    }
                    c.m_Destroyed = true;
                    c.gameObject?.m_Components.Remove(c);
                    c.OnUnregistered();
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void CallOnDestroy(GameObject g)
        {
            foreach (Component c in g.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) Send(mb, OnDestroy);
            foreach (Transform child in g.transform.m_Children.ToArray()) CallOnDestroy(child.gameObject);
        }

        static void MarkDestroyed(GameObject g)
        {
            foreach (Transform child in g.transform.m_Children.ToArray()) MarkDestroyed(child.gameObject);
            foreach (Component c in g.m_Components.ToArray()) { if (!c.m_Destroyed) { c.m_Destroyed = true; c.OnUnregistered(); } }
            g.m_Destroyed = true;
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject g in s_GameObjects.ToArray())
            {
                if (g.m_Destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(g)) { yield return g; continue; }
                foreach (Component c in g.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    public static partial class Time
    {
        internal static float s_Time, s_FixedTime, s_DeltaTime, s_UnscaledTime, s_UnscaledDeltaTime;
        internal static double s_UnscaledTimeAsDouble, s_TimeAsDouble;
        internal static bool s_InFixedStep;
        static int s_FrameCount;
        public static float time => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTimeAsDouble;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static int frameCount => s_FrameCount;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void BeginFrame(float dt)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = dt; s_UnscaledTime += dt; s_UnscaledTimeAsDouble += dt;
            s_DeltaTime = Math.Min(dt, maximumDeltaTime) * timeScale; s_Time += s_DeltaTime; s_TimeAsDouble += s_DeltaTime;
        }
        internal static void Reset()
        {
            s_Time = s_FixedTime = s_DeltaTime = s_UnscaledTime = s_UnscaledDeltaTime = 0f;
            s_UnscaledTimeAsDouble = s_TimeAsDouble = 0d; s_InFixedStep = false; s_FrameCount = 0;
            fixedDeltaTime = 0.02f; timeScale = 1f; maximumDeltaTime = 0.3333333f;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightMeta = 309, RightCommand = 309, RightApple = 309, LeftMeta = 310, LeftCommand = 310, LeftApple = 310, AltGr = 313,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Frame = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>();

        // Stand-in only: the host (or a test) holds a key down or lets it go; frames see it from the next EngineLoop.Step on.
        public static void SetKey(KeyCode key, bool held) { if (held) s_Held.Add(key); else s_Held.Remove(key); }

        public static bool GetKey(KeyCode key) => s_Frame.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        internal static void BeginFrame()
        {
            s_Down.Clear();
            foreach (KeyCode k in s_Held) if (!s_Frame.Contains(k)) s_Down.Add(k);
            s_Frame.Clear(); s_Frame.UnionWith(s_Held);
        }
        internal static void Reset() { s_Held.Clear(); s_Frame.Clear(); s_Down.Clear(); }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        // Stand-in only: how many errors and exceptions were logged since the start or the last EngineLoop.Reset.
        public static int ErrorCount { get; private set; }
        static void Write(LogType type, object message)
        {
            if (type == LogType.Error || type == LogType.Exception) ErrorCount++;
            string level = type switch { LogType.Error or LogType.Exception or LogType.Assert => "Error", LogType.Warning => "Warning", _ => "Info" };
            // Messages go to standard output with a fixed prefix rather than to a Unity Console,
            // and no stack trace is written.
            System.Console.WriteLine($"[{level}: Unity Log] {message}");
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context argument is ignored here and in every overload below. Unity uses it to
        /// highlight that object when the Console entry is selected.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        internal static void Reset() => ErrorCount = 0;
    }

    public static partial class Random
    {
        [Serializable]
        public partial struct State { public int s0, s1, s2, s3; }

        static State s_State;
        /// <summary>
        /// Seeding with 0 gives the same sequence on every run. Unity seeds the generator randomly
        /// when the app boots, so its sequence differs between runs unless InitState is called.
        /// </summary>
        static Random() => InitState(0);

        public static State state { get => s_State; set => s_State = value; }
        public static void InitState(int seed)
        {
            s_State.s0 = seed;
            s_State.s1 = s_State.s0 * 1812433253 + 1;
            s_State.s2 = s_State.s1 * 1812433253 + 1;
            s_State.s3 = s_State.s2 * 1812433253 + 1;
        }
        static uint Next()
        {
            uint t = (uint)s_State.s0; t ^= t << 11; t ^= t >> 8;
            uint w = (uint)s_State.s3;
            s_State.s0 = s_State.s1; s_State.s1 = s_State.s2; s_State.s2 = s_State.s3;
            s_State.s3 = (int)(w ^ (w >> 19) ^ t);
            return (uint)s_State.s3;
        }
        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive)) : minInclusive;
        public static Vector3 onUnitSphere
        {
            get { float z = Range(-1f, 1f), a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(1f - z * z); return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z); }
        }
        public static Quaternion rotation => Quaternion.Normalize(new Quaternion(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)));
    }
}
