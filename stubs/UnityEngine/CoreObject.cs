// Stand-in for the Unity engine: the base object with the engine's "destroyed equals null" rule,
// and the component kinds every scene object is made of.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string objName = "";
        internal bool destroyed;

        internal Object() { }

        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : objName;
            set { if (this is Component c && c.go != null) c.go.name = value; else objName = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // Copies the fields; the copy is a new, live object. Parts that own data override OnCloned.
        internal Object ShallowClone()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++nextId; o.destroyed = false;
            return o;
        }
        internal virtual void OnCloned() { }

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b) && ((object)a == null || (object)b == null || ReferenceEquals(a, b));
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => (other == null || other is Object) && this == (other as Object);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj) { if (obj) EngineLoop.Destroy(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            if (g == null) return;
            Transform t = g.transform;
            while (t.parent != null) t = t.parent;
            t.gameObject.keep = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var g in EngineLoop.objects)
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                if (g is T gt) return gt;
                foreach (var c in g.components) if (c is T t) return t;
            }
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var g in EngineLoop.objects)
            {
                if (g.destroyed || !includeInactive && !g.activeInHierarchy) continue;
                if (g is T gt) found.Add(gt);
                foreach (var c in g.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, true);
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        // Called when the component joins its object, before Awake: parts the engine requires alongside (a text mesh's renderer) are added here.
        internal virtual void OnAdded() { }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (!t.go.activeInHierarchy) continue;
                foreach (var c in t.go.components) if (c is T found) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour b && go != null) EngineLoop.Refresh(b);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Engine state: Awake ran, OnEnable ran (and no OnDisable since), Start ran; live coroutines.
        internal bool awoken, live, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Only the IEnumerator overload exists in this stub. Unity also starts coroutines by
        /// method name.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
    }

    public class ScriptableObject : Object
    {
        internal ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class TextAsset : Object
    {
        internal TextAsset(string text) { this.text = text; }
        public string text { get; }
    }
}
