// Stand-in for Unity's UnityEngine.GameObject (engine not rebuilt): components, activation with
// Awake/OnEnable/OnDisable, hierarchy search and destruction, run by the stand-in's player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool activeSelfValue = true;
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, inactive: false) { }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool inactive)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            // Every object gets a RectTransform here, where Unity gives a new GameObject a plain
            // Transform, so code that tests for RectTransform finds one on every object.
            transform = new RectTransform();
            transform.gameObject = this;
            ComponentList.Add(transform);
            All.Add(this);
            if (inactive) activeSelfValue = false;
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag not defined in the
        /// project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// No range check here, while Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool CompareTag(string t) => tag == t;
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            Lifecycle.HierarchyActivityChanged(this, wasActive);
        }

        internal void SetActiveSelfSilently(bool value) => activeSelfValue = value;

        // Runs Awake/OnEnable for a tree that was built silently (Instantiate).
        internal void ActivateTree() => Lifecycle.HierarchyActivityChanged(this, false);

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = AttachWithoutLifecycle(type);
            if (activeInHierarchy) Lifecycle.Awaken(c);
            return c;
        }

        internal Component AttachWithoutLifecycle(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            ComponentList.Add(c);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AttachWithoutLifecycle(needed);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb && activeInHierarchy) Lifecycle.Disable(mb);
            Lifecycle.Destroyed(c);
            ComponentList.Remove(c);
            c.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => ComponentList.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var root in All.Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == parts[0]))
                {
                    var t = root.transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindWithTag(string tag) => All.FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);

        internal void DestroyTree() => DestroyTogether(new[] { this });

        // The trees go down together, as a scene's objects do when it unloads: every OnDisable runs, then every
        // OnDestroy (children first), and only then is any of them destroyed, so each still finds the others alive.
        internal static void DestroyTogether(GameObject[] roots)
        {
            roots = roots.Where(g => !g.destroyed).ToArray();
            foreach (var go in roots) if (go.activeInHierarchy) Lifecycle.DisableTree(go);
            var trees = roots.SelectMany(g => g.Tree()).ToArray();
            foreach (var go in trees)
                foreach (var c in go.ComponentList.ToArray()) if (!c.destroyed) Lifecycle.Destroyed(c);
            foreach (var go in trees)
            {
                go.transform.Detach();
                foreach (var c in go.ComponentList) c.destroyed = true;
                go.destroyed = true;
                All.Remove(go);
            }
        }

        private IEnumerable<GameObject> Tree() => transform.Children.ToArray().SelectMany(t => t.gameObject.Tree()).Append(this);
    }
}
