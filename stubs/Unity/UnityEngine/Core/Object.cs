// Stand-in for Unity's UnityEngine.Object (engine not rebuilt): names, identity, Destroy/Instantiate/Find,
// and Unity's rule that a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only three HideFlags values exist in this stub. Unity also defines the single flags that
    /// DontSave and HideAndDontSave combine, such as HideInHierarchy and NotEditable.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform _: Debug.LogError("Can't destroy Transform component of a GameObject."); break;
                case Component c: c.gameObject?.RemoveComponent(c); break;
                default:
                    if (obj is ScriptableObject so) Lifecycle.Call(so, "OnDisable");
                    if (obj is ScriptableObject so2) Lifecycle.Call(so2, "OnDestroy");
                    obj.destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.sceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- Find ----
        private static IEnumerable<Object> Scan(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.ComponentList.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)Scan(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Scan(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Scan(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Scan(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Scan(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        /// <summary>
        /// The sort mode is ignored in this stub, and results come in scan order, by GameObject and
        /// then by component. In Unity, FindObjectsSortMode.InstanceID returns them sorted by
        /// instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? placement)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)CopyFields(so, (ScriptableObject)Activator.CreateInstance(so.GetType(), true), new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                Lifecycle.Call(copy, "Awake");
                Lifecycle.Call(copy, "OnEnable");
                return copy;
            }
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            foreach (var pair in map)
                if (pair.Key is Transform t) ((Transform)pair.Value).CopyLayoutFrom(t);
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (placement.HasValue)
            {
                root.transform.position = placement.Value.pos;
                root.transform.rotation = placement.Value.rot;
            }
            root.ActivateTree();
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, inactive: true) { tag = source.tag, layer = source.layer };
            go.SetActiveSelfSilently(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var c in source.ComponentList)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = go.AttachWithoutLifecycle(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                map[c] = copy;
            }
            foreach (Transform child in source.transform)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.AttachSilently(go.transform);
            }
            return go;
        }

        // Copies what Unity serializes: public or [SerializeField] instance fields, not readonly, not
        // [NonSerialized], of serializable kinds; other fields keep their initial values, as in Unity.
        private static object CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (TryCopyValue(f.GetValue(from), map, out var copy)) f.SetValue(to, copy);
                }
            }
            return to;
        }

        private static bool TryCopyValue(object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            switch (value)
            {
                // A null field stays null in this stub's copy. Unity's serializer never keeps such
                // a null: it gives an empty array or list, or a new instance of a [Serializable]
                // class.
                case null: return true;
                case Object o: copy = map.TryGetValue(o, out var mapped) ? mapped : o; return true;
                case string _: return true;
                // In this stub, every array is cloned, including multidimensional and jagged ones.
                // Unity's serializer copies only one-dimensional arrays and leaves the other kinds
                // at their initial values.
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++)
                        if (TryCopyValue(array.GetValue(i), map, out var item)) newArray.SetValue(item, i);
                    copy = newArray;
                    return true;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var element in list) newList.Add(TryCopyValue(element, map, out var e) ? e : element);
                    copy = newList;
                    return true;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return true;
            // In this stub, a struct without [Serializable] is still copied, because it returns
            // true with the boxed value. Unity leaves such a custom struct field at its initial
            // value in the clone.
            if (!type.IsDefined(typeof(SerializableAttribute))) return type.IsValueType;
            if (type.IsValueType && type.Namespace == "UnityEngine") return true;
            copy = CopyFields(value, Activator.CreateInstance(type, true), map);
            return true;
        }
    }
}
