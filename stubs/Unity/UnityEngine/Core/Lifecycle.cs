// Stand-in for the Unity engine's message dispatch (engine not rebuilt): finds Awake, OnEnable, Start,
// Update and the other messages on a script by name, as the engine does, and calls them in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsAbstract) { found = m; break; }
            }
            return Methods[(type, name)] = found;
        }

        internal static object Call(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.awoken) return;
            mb.awoken = true;
            Scripts.Add(mb);
            Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Enable(mb);
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.enableCalled || !mb.awoken) return;
            mb.enableCalled = true;
            Call(mb, "OnEnable");
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.enableCalled) return;
            mb.enableCalled = false;
            Call(mb, "OnDisable");
        }

        internal static void HierarchyActivityChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            if (now) ActivateTree(go); else DisableTree(go);
        }

        private static void ActivateTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.ComponentList.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (!mb.awoken) Awaken(mb);
                else if (mb.enabled) Enable(mb);
            }
            foreach (Transform child in go.transform) ActivateTree(child.gameObject);
        }

        internal static void DisableTree(GameObject go)
        {
            foreach (var c in go.ComponentList.ToArray())
            {
                if (!(c is MonoBehaviour mb)) continue;
                Disable(mb);
                Coroutines.StopAll(mb);
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf) DisableTree(child.gameObject);
        }

        internal static void Destroyed(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Coroutines.StopAll(mb);
            Invokes.Cancel(mb, null);
            if (mb.awoken) Call(mb, "OnDestroy");
            Scripts.Remove(mb);
        }

        internal static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static void StartPending()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (var mb in Scripts.ToArray())
                {
                    if (mb.started || !Runs(mb)) continue;
                    mb.started = true;
                    any = true;
                    if (Call(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
            }
        }

        internal static void Broadcast(string message, object arg = null)
        {
            foreach (var mb in Scripts.ToArray())
                if (Runs(mb) && (message != "Update" && message != "LateUpdate" || mb.started)) Call(mb, message, arg);
        }
    }
}
