// Engine stand-in (Unity is not available here): the frame loop, coroutines, time, input and screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    // Plays the part of the engine's player loop: the program that hosts the scripts builds the
    // scene, calls Awake once, then RunFrame for every frame.
    public static class EngineHost {
        /// <summary>
        /// Every frame has the same length here, unlike Unity, where deltaTime follows the real
        /// frame time; at timeScale 1, thirty RunFrame calls add one second to Time.time.
        /// </summary>
        const float FrameDuration = 1f / 30f;

        internal static readonly List<GameObject> s_Scene = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<GameObject> s_PendingObjects = new List<GameObject>();
        static readonly List<Component> s_PendingComponents = new List<Component>();
        static readonly HashSet<Transform> s_DirtyParents = new HashSet<Transform>();
        static readonly Dictionary<Type, ScriptMethods> s_Methods = new Dictionary<Type, ScriptMethods>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo[]>> s_Messages = new Dictionary<Type, Dictionary<string, MethodInfo[]>>();
        static readonly Predicate<GameObject> s_IsDestroyedObject = go => go.m_Destroyed;
        static readonly Predicate<Transform> s_IsDestroyedTransform = t => t.m_GameObject.m_Destroyed;
        static readonly Predicate<MonoBehaviour> s_IsDestroyedBehaviour = b => b.m_Destroyed;
        static readonly Predicate<Coroutine> s_IsDone = c => c.m_Done;
        static readonly Action s_NoOp = () => { };
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static bool s_Running;
        static bool s_InFrame;

        // The message methods a script type defines (null when absent), looked up once per type.
        internal sealed class ScriptMethods {
            public MethodInfo awake;
            public MethodInfo start;
            public MethodInfo update;
            public MethodInfo lateUpdate;
            public MethodInfo applicationPause;
        }

        // Calls Awake on every scene behaviour not yet awoken whose object is active, in creation
        // order, each followed by OnApplicationPause(false) as the engine sends it at start. From
        // now on new behaviours are awoken as soon as they are added.
        public static void Awake() {
            s_Running = true;
            for (int i = 0; i < s_Behaviours.Count; i++) {
                var b = s_Behaviours[i];
                if (!b.m_Awoken && !b.m_Destroyed && b.m_GameObject.activeInHierarchy) CallAwake(b);
            }
        }

        // One frame of 1/30 s: Start, Update, coroutines, LateUpdate, then pending destroys.
        public static void RunFrame() {
            if (!s_Running) Awake();
            Time.Advance(FrameDuration);
            s_InFrame = true;
            try {
                int n = s_Behaviours.Count;
                for (int i = 0; i < n; i++) {
                    var b = s_Behaviours[i];
                    if (!b.m_Started && b.m_Awoken && IsLive(b)) {
                        b.m_Started = true;
                        CallStart(b);
                    }
                }
                for (int i = 0; i < n; i++) {
                    var b = s_Behaviours[i];
                    if (b.m_Started && b.m_Update != s_NoOp && IsLive(b)) b.m_Update();
                }
                RunCoroutines();
                for (int i = 0; i < n; i++) {
                    var b = s_Behaviours[i];
                    if (b.m_Started && b.m_LateUpdate != s_NoOp && IsLive(b)) b.m_LateUpdate();
                }
            } finally {
                s_InFrame = false;
            }
            ProcessDestroys();
            Input.EndFrame();
        }

        // Forgets the scene and every piece of state a fresh game must not inherit.
        public static void Reset() {
            s_Scene.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_PendingObjects.Clear();
            s_PendingComponents.Clear();
            s_DirtyParents.Clear();
            s_Running = false;
            s_InFrame = false;
            Time.ResetClock();
            Input.Clear();
            PlayerPrefs.DropCache();
            Resources.DropCache();
            UnityEngine.EventSystems.EventSystem.current = null;
            RenderTexture.active = null;
        }

        static bool IsLive(MonoBehaviour b) {
            return !b.m_Destroyed && b.enabled && b.m_GameObject.activeInHierarchy;
        }

        /// <summary>
        /// Exceptions from script methods come out unwrapped and leave RunFrame, skipping the rest
        /// of that frame, unlike Unity, which logs each one and goes on with the other scripts. A
        /// coroutine that throws in its first step likewise throws out of StartCoroutine.
        /// </summary>
        static object Invoke(MethodInfo method, object target, object[] args) {
            return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        static ScriptMethods GetScriptMethods(Type type) {
            ScriptMethods m;
            if (s_Methods.TryGetValue(type, out m)) return m;
            m = new ScriptMethods();
            m.awake = FindMessageMethod(type, "Awake");
            m.start = FindMessageMethod(type, "Start");
            m.update = FindMessageMethod(type, "Update");
            m.lateUpdate = FindMessageMethod(type, "LateUpdate");
            m.applicationPause = FindMessageMethod(type, "OnApplicationPause", typeof(bool));
            s_Methods[type] = m;
            return m;
        }

        static MethodInfo FindMessageMethod(Type type, string name, params Type[] parameters) {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                var mi = t.GetMethod(name, AnyInstance, null, parameters, null);
                if (mi != null) return mi;
            }
            return null;
        }

        static Action Bind(MonoBehaviour b, MethodInfo method) {
            if (method == null) return s_NoOp;
            if (method.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), b, method);
            return () => Invoke(method, b, null);
        }

        // A scene behaviour joins the frame loop; awoken at once when the engine runs and its
        // object is active.
        internal static void Register(MonoBehaviour b) {
            if (b.m_Registered) return;
            b.m_Registered = true;
            var m = GetScriptMethods(b.GetType());
            b.m_Methods = m;
            b.m_Update = Bind(b, m.update);
            b.m_LateUpdate = Bind(b, m.lateUpdate);
            s_Behaviours.Add(b);
            if (s_Running && b.m_GameObject.activeInHierarchy) CallAwake(b);
        }

        static void CallAwake(MonoBehaviour b) {
            b.m_Awoken = true;
            if (b.m_Methods.awake != null) Invoke(b.m_Methods.awake, b, null);
            if (b.m_Methods.applicationPause != null) Invoke(b.m_Methods.applicationPause, b, new object[] { false });
        }

        static void CallStart(MonoBehaviour b) {
            if (b.m_Methods.start == null) return;
            var routine = Invoke(b.m_Methods.start, b, null) as IEnumerator;
            if (routine != null) b.StartCoroutine(routine);
        }

        // An object became active (awake what now may be) or inactive (its coroutines end).
        internal static void HierarchyActivityChanged(bool active) {
            if (active) {
                if (!s_Running) return;
                for (int i = 0; i < s_Behaviours.Count; i++) {
                    var b = s_Behaviours[i];
                    if (!b.m_Awoken && !b.m_Destroyed && b.m_GameObject.activeInHierarchy) CallAwake(b);
                }
            } else {
                for (int i = 0; i < s_Coroutines.Count; i++) {
                    var co = s_Coroutines[i];
                    if (!co.m_Done && co.m_Owner.m_GameObject != null && !co.m_Owner.m_GameObject.activeInHierarchy) co.m_Done = true;
                }
            }
        }

        // ---- Destroy ----

        internal static void QueueDestroy(GameObject go) {
            if (go.m_Destroyed) return;
            s_PendingObjects.Add(go);
            // Outside RunFrame the object is destroyed at once, unlike Unity, which always defers
            // Destroy to the end of the frame.
            if (!s_InFrame) ProcessDestroys();
        }

        internal static void QueueDestroy(Component c) {
            if (c.m_Destroyed) return;
            s_PendingComponents.Add(c);
            if (!s_InFrame) ProcessDestroys();
        }

        static void ProcessDestroys() {
            if (s_PendingObjects.Count == 0 && s_PendingComponents.Count == 0) return;
            bool behavioursGone = false;
            for (int i = 0; i < s_PendingComponents.Count; i++) {
                var c = s_PendingComponents[i];
                if (c.m_Destroyed) continue;
                c.m_Destroyed = true;
                if (c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
                var mb = c as MonoBehaviour;
                if (mb != null) {
                    StopCoroutines(mb);
                    behavioursGone = true;
                }
            }
            s_PendingComponents.Clear();

            bool objectsGone = false;
            for (int i = 0; i < s_PendingObjects.Count; i++) {
                var go = s_PendingObjects[i];
                if (go.m_Destroyed) continue;
                var p = go.m_Transform.m_Parent;
                if (p != null) s_DirtyParents.Add(p);
                if (MarkDestroyed(go)) behavioursGone = true;
                objectsGone = true;
            }
            if (objectsGone) {
                foreach (var p in s_DirtyParents) p.m_Children.RemoveAll(s_IsDestroyedTransform);
                s_DirtyParents.Clear();
                for (int i = 0; i < s_PendingObjects.Count; i++) s_PendingObjects[i].m_Transform.m_Parent = null;
                s_Scene.RemoveAll(s_IsDestroyedObject);
            }
            s_PendingObjects.Clear();
            if (behavioursGone) s_Behaviours.RemoveAll(s_IsDestroyedBehaviour);
        }

        // Marks the object, its components and descendants; true when a behaviour was among them.
        static bool MarkDestroyed(GameObject go) {
            bool hadBehaviour = false;
            go.m_Destroyed = true;
            var comps = go.m_Components;
            for (int i = 0; i < comps.Count; i++) {
                var c = comps[i];
                c.m_Destroyed = true;
                var mb = c as MonoBehaviour;
                if (mb != null) {
                    StopCoroutines(mb);
                    hadBehaviour = true;
                }
            }
            var children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++) {
                if (MarkDestroyed(children[i].m_GameObject)) hadBehaviour = true;
            }
            return hadBehaviour;
        }

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            var co = new Coroutine(owner, routine);
            co.m_WaitFrame = Time.frameCount;
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner) {
            for (int i = 0; i < s_Coroutines.Count; i++) {
                if (s_Coroutines[i].m_Owner == owner) s_Coroutines[i].m_Done = true;
            }
        }

        static void RunCoroutines() {
            int n = s_Coroutines.Count;
            int frame = Time.frameCount;
            double now = Time.s_Time;
            for (int i = 0; i < n; i++) {
                var co = s_Coroutines[i];
                if (co.m_Done || frame <= co.m_WaitFrame) continue;
                if (co.m_WaitFor != null && !co.m_WaitFor.m_Done) continue;
                if (now < co.m_WaitUntil) continue;
                Step(co);
            }
            s_Coroutines.RemoveAll(s_IsDone);
        }

        // Runs the routine until its next wait: null and anything unknown wait
        // one frame, WaitForSeconds waits game time, a nested IEnumerator runs inside it, a
        // Coroutine is waited for.
        static void Step(Coroutine co) {
            var stack = co.m_Stack;
            while (true) {
                var top = stack[stack.Count - 1];
                bool more;
                try {
                    more = top.MoveNext();
                } catch {
                    co.m_Done = true;
                    throw;
                }
                if (co.m_Done) return;
                if (!more) {
                    stack.RemoveAt(stack.Count - 1);
                    if (stack.Count == 0) {
                        co.m_Done = true;
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                co.m_WaitFrame = Time.frameCount;
                co.m_WaitUntil = double.MinValue;
                co.m_WaitFor = null;
                if (yielded == null) return;
                var seconds = yielded as WaitForSeconds;
                if (seconds != null) {
                    co.m_WaitUntil = Time.s_Time + seconds.m_Seconds - 1e-6;
                    return;
                }
                var nested = yielded as IEnumerator;
                if (nested != null) {
                    stack.Add(nested);
                    continue;
                }
                var other = yielded as Coroutine;
                if (other != null) {
                    if (other.m_Done) continue;
                    co.m_WaitFor = other;
                }
                return;
            }
        }

        // ---- SendMessage ----

        internal static void SendMessage(GameObject go, string methodName, bool hasValue, object value) {
            bool received = false;
            var comps = go.m_Components;
            int n = comps.Count;
            for (int i = 0; i < n && i < comps.Count; i++) {
                var mb = comps[i] as MonoBehaviour;
                if (mb == null) continue;
                var candidates = GetNamedMethods(mb.GetType(), methodName);
                if (candidates.Length == 0) continue;
                MethodInfo target = null;
                bool passValue = false;
                if (hasValue) {
                    for (int k = 0; k < candidates.Length && target == null; k++) {
                        var ps = candidates[k].GetParameters();
                        if (ps.Length == 1 && Accepts(ps[0].ParameterType, value)) {
                            target = candidates[k];
                            passValue = true;
                        }
                    }
                }
                for (int k = 0; k < candidates.Length && target == null; k++) {
                    if (candidates[k].GetParameters().Length == 0) target = candidates[k];
                }
                if (target == null) continue;
                received = true;
                Invoke(target, mb, passValue ? new object[] { value } : null);
            }
            // A missing receiver throws here, unlike Unity, which only logs an error.
            if (!received) throw new MissingMethodException("SendMessage " + methodName + " has no receiver!");
        }

        static bool Accepts(Type parameterType, object value) {
            if (value == null) return !parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) != null;
            return parameterType.IsInstanceOfType(value);
        }

        static MethodInfo[] GetNamedMethods(Type type, string name) {
            Dictionary<string, MethodInfo[]> byName;
            if (!s_Messages.TryGetValue(type, out byName)) {
                byName = new Dictionary<string, MethodInfo[]>();
                s_Messages[type] = byName;
            }
            MethodInfo[] methods;
            if (byName.TryGetValue(name, out methods)) return methods;
            var list = new List<MethodInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) {
                foreach (var mi in t.GetMethods(AnyInstance)) {
                    if (mi.Name == name && !mi.IsGenericMethodDefinition) list.Add(mi);
                }
            }
            methods = list.ToArray();
            byName[name] = methods;
            return methods;
        }
    }

    public class YieldInstruction {
    }

    // A running routine; can be yielded to wait for its end.
    public sealed class Coroutine : YieldInstruction {
        internal readonly MonoBehaviour m_Owner;
        internal readonly List<IEnumerator> m_Stack = new List<IEnumerator>(2);
        internal bool m_Done;
        internal int m_WaitFrame;
        internal double m_WaitUntil = double.MinValue;
        internal Coroutine m_WaitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
            m_Owner = owner;
            m_Stack.Add(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) {
            m_Seconds = seconds;
        }
    }

    // The host's deterministic frame clock: every frame lasts 1/30 s.
    public static class Time {
        internal static double s_Time;
        static double s_UnscaledTime;
        static float s_DeltaTime;
        static float s_UnscaledDeltaTime;
        static float s_TimeScale = 1f;
        static int s_FrameCount;

        public static float time { get { return (float)s_Time; } }
        public static float deltaTime { get { return s_DeltaTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        /// <summary>
        /// Counts whole frames of 1/30 s and ignores timeScale, unlike Unity, where it is
        /// wall-clock time. Code that times itself within one frame therefore reads 0.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)s_UnscaledTime; } }
        public static int frameCount { get { return s_FrameCount; } }

        public static float timeScale {
            get { return s_TimeScale; }
            set { s_TimeScale = value; }
        }

        internal static void Advance(float frameDuration) {
            s_UnscaledDeltaTime = frameDuration;
            s_DeltaTime = frameDuration * s_TimeScale;
            s_Time += s_DeltaTime;
            s_UnscaledTime += frameDuration;
            s_FrameCount++;
        }

        internal static void ResetClock() {
            s_Time = 0;
            s_UnscaledTime = 0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_TimeScale = 1f;
            s_FrameCount = 0;
        }
    }

    // What the scripts read is what the host set with SetTouches, SetKey and SetAcceleration.
    public static class Input {
        static readonly Vector3 DefaultAcceleration = new Vector3(0f, 0f, -1f);
        static Vector3 s_Acceleration = DefaultAcceleration;
        static Touch[] s_Touches = new Touch[0];
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();

        public static Vector3 acceleration { get { return s_Acceleration; } }

        /// <summary>
        /// Each touch stays exactly as the host set it across frames; unlike Unity, its phase and
        /// position do not advance on their own.
        /// </summary>
        public static Touch[] touches { get { return (Touch[])s_Touches.Clone(); } }

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }

        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }

        public static void SetTouches(params Touch[] touches) {
            s_Touches = touches == null ? new Touch[0] : (Touch[])touches.Clone();
        }

        public static void SetKey(KeyCode key, bool held) {
            if (held) {
                if (s_Held.Add(key)) s_Down.Add(key);
            } else {
                s_Held.Remove(key);
            }
        }

        public static void SetAcceleration(Vector3 acceleration) {
            s_Acceleration = acceleration;
        }

        internal static void EndFrame() {
            s_Down.Clear();
        }

        internal static void Clear() {
            s_Acceleration = DefaultAcceleration;
            s_Touches = new Touch[0];
            s_Held.Clear();
            s_Down.Clear();
        }
    }

    public static class Screen {
        /// <summary>
        /// Fixed at 1080x1920 portrait with no setter, unlike Unity, which reports the real screen
        /// or window size.
        /// </summary>
        static int s_Width = 1080;
        static int s_Height = 1920;

        public static int width { get { return s_Width; } }
        public static int height { get { return s_Height; } }
    }
}
