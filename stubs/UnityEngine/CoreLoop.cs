// Stand-in for the Unity engine: the frame loop, engine messages, coroutines, time and start-up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only BeforeSceneLoad and the default AfterSceneLoad exist here; Unity also has
    /// SubsystemRegistration, AfterAssembliesLoaded and BeforeSplashScreen.
    /// </summary>
    public enum RuntimeInitializeLoadType { BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        internal const RuntimeInitializeLoadType AfterSceneLoad = 0;

        internal RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        internal RuntimeInitializeLoadType loadType;
    }

    public static class Time
    {
        /// <summary>
        /// Time advances exactly 1/60 s per frame, so time, deltaTime and unscaledDeltaTime never
        /// follow the real clock as they do in Unity.
        /// </summary>
        internal static int frames;
        internal static double Now => frames / 60.0;
        public static float deltaTime => 1f / 60;
        public static float unscaledDeltaTime => 1f / 60;
        public static float time => (float)Now;
        public static float unscaledTime => (float)Now;
        public static int frameCount => frames;
    }

    public class YieldInstruction { internal YieldInstruction() { } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done, atEndOfFrame;
        internal int readyFrame;
        internal double readyTime;
        internal Coroutine waitingFor;
        internal readonly List<Coroutine> waiters = new List<Coroutine>();

        internal Coroutine() { }
    }

    internal static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int activeScene, pendingScene = -1;
        static bool inEndOfFrame, quitting;

        // ---- start-up, frame, quit

        internal static void Boot(Assembly game)
        {
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.RaiseLoaded();
            RunInitializers(game, RuntimeInitializeOnLoadMethodAttribute.AfterSceneLoad);
        }

        static void RunInitializers(Assembly game, RuntimeInitializeLoadType when)
        {
            foreach (Type t in game.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != when) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }

        /// <summary>
        /// Sends only Start, Update, LateUpdate and OnGUI; Unity also sends FixedUpdate and runs
        /// physics and rendering each frame, none of which happens here.
        /// </summary>
        internal static void Frame()
        {
            Time.frames++;
            foreach (var b in behaviours.ToArray())
                if (b.live && !b.destroyed && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in behaviours.ToArray())
            {
                if (!b.live || b.destroyed) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); if (!b.live || b.destroyed) continue; }
                Send(b, "Update");
            }
            foreach (var c in coroutines.ToArray())
                if (!c.done && !c.atEndOfFrame && c.waitingFor == null && Time.frames >= c.readyFrame && Time.Now >= c.readyTime - 1e-6) Step(c);
            foreach (var b in behaviours.ToArray())
                if (b.live && !b.destroyed && b.started) Send(b, "LateUpdate");
            var guis = new List<Action>();
            foreach (var b in behaviours)
            {
                MethodInfo m = Message(b.GetType(), "OnGUI");
                if (m != null && b.live && !b.destroyed && b.started) guis.Add((Action)m.CreateDelegate(typeof(Action), b));
            }
            GuiLoop.Run(guis);
            EndOfFrame();
        }

        static void EndOfFrame()
        {
            inEndOfFrame = true;
            foreach (var c in coroutines.ToArray())
                if (!c.done && c.atEndOfFrame && c.waitingFor == null && Time.frames >= c.readyFrame) { c.atEndOfFrame = false; Step(c); }
            inEndOfFrame = false;
            DestroyPending();
            if (pendingScene >= 0)
            {
                activeScene = pendingScene; pendingScene = -1;
                foreach (var g in objects.ToArray())
                    if (!g.destroyed && !g.keep && g.transform.parent == null) DestroyNow(g);
                DestroyPending();
                SceneManager.RaiseLoaded();
            }
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>
        /// Exits the process at once after OnApplicationQuit, so code after Application.Quit never
        /// runs and no OnDisable or OnDestroy is sent; Unity lets the current frame finish and then
        /// disables and destroys the remaining objects.
        /// </summary>
        internal static void Quit(int code)
        {
            if (!quitting)
            {
                quitting = true;
                foreach (var b in behaviours.ToArray()) if (b.awoken && !b.destroyed) Send(b, "OnApplicationQuit");
            }
            Console.Out.Flush(); Console.Error.Flush();
            Environment.Exit(code);
        }

        // ---- messages and activation

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        static void Send(MonoBehaviour b, string name)
        {
            MethodInfo m = Message(b.GetType(), name);
            if (m == null) return;
            try { if (m.Invoke(b, null) is IEnumerator routine && name == "Start") b.StartCoroutine(routine); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Brings a behaviour's Awake/OnEnable/OnDisable in line with its object's activity and its enabled flag.
        internal static void Refresh(MonoBehaviour b)
        {
            if (b.destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (!active) StopCoroutines(b);
            bool want = active && b.enabled && !b.destroyed;
            if (want == b.live) return;
            b.live = want;
            Send(b, want ? "OnEnable" : "OnDisable");
        }

        internal static void RefreshTree(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (c is MonoBehaviour b) Refresh(b);
            foreach (var child in g.transform.children.ToArray()) RefreshTree(child.gameObject);
        }

        // ---- destruction

        internal static void Destroy(Object o) { if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o); }

        static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray(); pendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                var tree = new List<GameObject>();
                Gather(g, tree);
                foreach (var x in tree)
                    foreach (var c in x.components.ToArray()) if (c is MonoBehaviour b) Disable(b);
                foreach (var x in tree)
                    foreach (var c in x.components.ToArray()) if (c is MonoBehaviour b && b.awoken && !b.destroyed) Send(b, "OnDestroy");
                foreach (var x in tree) { x.destroyed = true; foreach (var c in x.components) c.destroyed = true; }
                g.transform.parentT?.children.Remove(g.transform);
                g.transform.parentT = null;
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                if (c is MonoBehaviour b) { Disable(b); if (b.awoken) Send(b, "OnDestroy"); }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        static void Gather(GameObject g, List<GameObject> tree)
        {
            tree.Add(g);
            foreach (var t in g.transform.children) Gather(t.gameObject, tree);
        }

        static void Disable(MonoBehaviour b)
        {
            StopCoroutines(b);
            if (b.live) { b.live = false; Send(b, "OnDisable"); }
        }

        // ---- cloning

        internal static Object Clone(Object original, Transform parent, bool withParent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.ShallowClone();
                copy.name = original.name + "(Clone)";
                copy.OnCloned();
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var created = new List<Component>();
            GameObject root = CloneTree(source, map, created);
            root.name = source.name + "(Clone)";
            if (withParent) { root.transform.parentT = parent; parent?.children.Add(root.transform); }
            else { root.transform.localPosition = source.transform.position; root.transform.localRotation = source.transform.rotation; }
            foreach (var c in created)
            {
                c.OnCloned();
                if (!(c is MonoBehaviour)) continue;
                // Only a field that directly holds an engine object from the cloned tree is
                // redirected to its copy; references inside arrays, lists or nested classes still
                // point at the original, whereas Unity remaps those in serialized fields too.
                for (Type t = c.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object v && map.TryGetValue(v, out Object to)) f.SetValue(c, to);
            }
            foreach (var c in created) if (c is MonoBehaviour b) Refresh(b);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<Component> created)
        {
            var g = new GameObject(source.name, false) { layer = source.layer, hideFlags = source.hideFlags, active = source.activeSelf };
            map[source] = g;
            foreach (var c in source.components)
            {
                var copy = (Component)c.ShallowClone();
                copy.go = g;
                g.components.Add(copy);
                map[c] = copy;
                created.Add(copy);
                if (copy is MonoBehaviour b)
                {
                    b.awoken = b.live = b.started = false; b.coroutines = new List<Coroutine>();
                    behaviours.Add(b);
                }
            }
            g.transform.parentT = null;
            g.transform.children = new List<Transform>();
            foreach (var child in source.transform.children)
            {
                GameObject cg = CloneTree(child.gameObject, map, created);
                cg.transform.parentT = g.transform;
                g.transform.children.Add(cg.transform);
            }
            return g;
        }

        // ---- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            owner.coroutines.Add(c); coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in owner.coroutines) c.done = true;
            owner.coroutines.Clear();
        }

        // Runs a coroutine to its next yield and sets what it waits for.
        static void Step(Coroutine c)
        {
            if (c.done) return;
            object y;
            try
            {
                if (!c.routine.MoveNext()) { Finish(c); return; }
                y = c.routine.Current;
            }
            catch (Exception e) { Debug.LogException(e); Finish(c); return; }
            if (c.done) return;
            c.readyFrame = Time.frames + 1; c.readyTime = 0;
            switch (y)
            {
                case WaitForSeconds w: c.readyTime = Time.Now + w.seconds; break;
                // Realtime waits are counted on the same fixed frame clock as WaitForSeconds; in
                // Unity they follow real time and ignore timeScale.
                case WaitForSecondsRealtime w: c.readyTime = Time.Now + w.seconds; break;
                case WaitForEndOfFrame _: c.atEndOfFrame = true; if (!inEndOfFrame) c.readyFrame = Time.frames; break;
                case Coroutine d when !d.done: c.waitingFor = d; d.waiters.Add(c); break;
                case IEnumerator e:
                    var nested = new Coroutine { owner = c.owner, routine = e };
                    c.owner.coroutines.Add(nested); coroutines.Add(nested);
                    c.waitingFor = nested; nested.waiters.Add(c);
                    Step(nested);
                    break;
            }
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            c.owner.coroutines.Remove(c);
            foreach (var w in c.waiters.ToArray()) { w.waitingFor = null; Step(w); }
            c.waiters.Clear();
        }
    }
}
