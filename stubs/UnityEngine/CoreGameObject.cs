// Stand-in for the Unity engine: scene objects, their components and activation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        internal bool active = true;

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform) components.Add(new Transform { go = this });
            EngineLoop.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any value is kept in this stub; Unity refuses layers outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            EngineLoop.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.go = this;
            components.Add(c);
            c.OnAdded();
            if (c is MonoBehaviour b) { EngineLoop.behaviours.Add(b); EngineLoop.Refresh(b); }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            if (activeInHierarchy) Collect(transform, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, List<T> found)
        {
            if (!t.go.activeSelf) return;
            foreach (var c in t.go.components) if (c is T x) found.Add(x);
            foreach (var child in t.children) Collect(child, found);
        }

        public static GameObject Find(string name)
        {
            string[] path = name.Trim('/').Split('/');
            foreach (var g in EngineLoop.objects)
            {
                if (g.destroyed || g.name != path[path.Length - 1] || !g.activeInHierarchy) continue;
                Transform t = g.transform;
                int i = path.Length - 2;
                for (; i >= 0 && t.parent != null && t.parent.name == path[i]; i--) t = t.parent;
                if (i < 0 && (!name.StartsWith("/") || t.parent == null)) return g;
            }
            return null;
        }
    }
}
