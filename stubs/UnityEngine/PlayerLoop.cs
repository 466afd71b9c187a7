// Stand-in for Unity's player loop: the host calls PlayerLoop.RunFrame once per frame, which calls
// Start, FixedUpdate (at Time.fixedDeltaTime of scaled time), Update, the coroutines, LateUpdate,
// the UI mesh rebuild and the deferred Destroy calls, in Unity's order. Also Time, coroutines,
// Debug, Resources and the attributes the game and the mod use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static double fixedAccumulator;

        /// <summary>The length of one frame, in unscaled seconds.</summary>
        public static float FrameDuration = 1f / 60f;

        /// <summary>Where exceptions thrown by scripts are reported; Unity logs them and goes on.</summary>
        public static Action<Exception> ExceptionHandler = e => Debug.LogException(e);

        public static void RunFrame() { RunFrame(FrameDuration); }

        public static void RunFrame(float unscaledDelta)
        {
            Time.BeginFrame(unscaledDelta);
            StartPending();
            fixedAccumulator += Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime - 1e-6)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    Call("FixedUpdate");
                    Rigidbody2D.Simulate(Time.fixedDeltaTime);
                }
                finally { Time.inFixedStep = false; }
            }
            StartPending();
            Call("Update");
            StepCoroutines();
            Call("LateUpdate");
            UI.Graphic.RebuildDirty();
            AudioSource.Advance(unscaledDelta);
            FlushDestroys();
            Input.EndFrame();
        }

        /// <summary>Runs frames until the given unscaled time has passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.RoundToInt(seconds / FrameDuration);
            for (int i = 0; i < frames; i++) RunFrame();
        }

        private static IEnumerable<MonoBehaviour> Ordered()
        {
            return behaviours.ToArray().OrderBy(b => ExecutionOrder(b.GetType()));
        }

        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        private static int ExecutionOrder(Type type)
        {
            if (!orders.TryGetValue(type, out int order))
            {
                DefaultExecutionOrder attribute = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                orders[type] = order = attribute != null ? attribute.order : 0;
            }
            return order;
        }

        private static void StartPending()
        {
            foreach (MonoBehaviour b in Ordered())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                Send(b, "Start");
            }
        }

        private static void Call(string message)
        {
            foreach (MonoBehaviour b in Ordered())
                if (b.started && b.isActiveAndEnabled) Send(b, message);
        }

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            messages[(type, name)] = found;
            return found;
        }

        internal static void Send(Component c, string message)
        {
            MethodInfo method = Message(c.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(c, null);
                if (result is IEnumerator routine && c is MonoBehaviour mb && message == "Start") mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { ExceptionHandler(e.InnerException ?? e); }
        }

        internal static void Activate(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken)
            {
                b.awoken = true;
                if (b is MonoBehaviour mb)
                {
                    behaviours.Add(mb);
                    Send(mb, "Awake");
                }
                if (!Object.Alive(b)) return;
            }
            if (b.enabledField && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b) { if (b is MonoBehaviour) Send(b, "OnEnable"); }

        internal static void Disable(Behaviour b) { if (b is MonoBehaviour) Send(b, "OnDisable"); }

        internal static void QueueDestroy(Object obj, float delay) { destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay)); }

        private static void FlushDestroys()
        {
            foreach (KeyValuePair<Object, float> entry in destroyQueue.ToArray())
            {
                if (entry.Value > Time.time + 1e-6f) continue;
                destroyQueue.Remove(entry);
                if (Object.Alive(entry.Key)) DestroyNow(entry.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                bool active = go.activeInHierarchy;
                List<Transform> tree = go.transform.SelfAndDescendants().Reverse().ToList();
                go.transform.SetParentInternal(null);
                foreach (Transform t in tree)
                {
                    foreach (Component c in t.gameObject.components.ToArray()) DestroyComponent(c, active && t.gameObject.activeInHierarchy);
                    t.gameObject.destroyed = true;
                    GameObject.All.Remove(t.gameObject);
                }
            }
            else if (obj is Component c)
            {
                DestroyComponent(c, c.gameObject != null && c.gameObject.activeInHierarchy);
                c.gameObject?.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.awoken)
            {
                if (active && b.enabledField) Disable(b);
                if (b is MonoBehaviour mb)
                {
                    Send(mb, "OnDestroy");
                    behaviours.Remove(mb);
                    StopAllCoroutines(mb);
                }
            }
            c.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            Coroutine coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.ToArray()) if (c.Owner == owner) Finish(c);
        }

        private static void Finish(Coroutine c)
        {
            c.Done = true;
            coroutines.Remove(c);
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Done) continue;
                if (!Object.Alive(c.Owner) || !c.Owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                if (c.WaitFor != null && !c.WaitFor.Done) continue;
                if (c.ResumeAt > Time.time + 1e-6f) continue;
                Advance(c);
            }
        }

        private static void Advance(Coroutine c)
        {
            c.WaitFor = null; c.ResumeAt = 0f;
            bool more;
            try { more = c.Routine.MoveNext(); }
            catch (Exception e) { Finish(c); ExceptionHandler(e); return; }
            if (!more) { Finish(c); return; }
            object current = c.Routine.Current;
            if (current is WaitForSeconds wait) c.ResumeAt = Time.time + wait.Seconds;
            else if (current is Coroutine other) c.WaitFor = other;
            else if (current is IEnumerator nested) c.WaitFor = StartCoroutine(c.Owner, nested);
        }
    }

    public static class Time
    {
        internal static bool inFixedStep;
        private static float timeScale_ = 1f;

        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float time { get; private set; }
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
        public static float timeScale { get { return timeScale_; } set { timeScale_ = Mathf.Max(0f, value); } }

        public static float deltaTime
        {
            get { return inFixedStep ? fixedDeltaTime : Mathf.Min(unscaledDeltaTime, maximumDeltaTime) * timeScale_; }
        }

        internal static void BeginFrame(float unscaled)
        {
            frameCount++;
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            time += deltaTime;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        private float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
        internal float Seconds { get { return m_Seconds; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal Coroutine WaitFor;
        internal float ResumeAt;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public static class Debug
    {
        /// <summary>Where log lines go; standard output unless the host says otherwise.</summary>
        public static Action<string> Sink = Console.WriteLine;

        public static void Log(object message) { Sink(Convert.ToString(message)); }
        public static void LogWarning(object message) { Sink("Warning: " + message); }
        public static void LogError(object message) { Sink("Error: " + message); }
        public static void LogException(Exception exception) { Sink("Exception: " + exception); }
    }

    public static class Resources
    {
        /// <summary>
        /// This stub returns only the live GameObjects listed in GameObject.All and their live
        /// components; Unity's FindObjectsOfTypeAll also returns loaded assets such as materials,
        /// fonts and audio clips.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!Object.Alive(go)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (Object.Alive(c) && c is T match) found.Add(match);
            }
            return found.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // This stub loads nothing and returns a new, empty object whose name is the path;
            // Unity returns the built-in asset stored under that name.
            return new T { name = path };
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
