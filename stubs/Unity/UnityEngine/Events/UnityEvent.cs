// Stand-in for Unity's UnityEngine.Events (engine not rebuilt): UnityAction delegates and UnityEvents that
// keep runtime listeners and call them in order on Invoke; a copied prefab starts with none, as in Unity.
// Persistent listeners (a scene's inspector wiring: an object and the name of one of its methods with no
// arguments) are serialized, so a copy calls the copied object, and are called before the runtime ones.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase<TAction> where TAction : Delegate
    {
        [NonSerialized] private List<TAction> listeners = new List<TAction>();
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public void AddListener(TAction call) => (listeners ??= new List<TAction>()).Add(call);
        public void RemoveListener(TAction call) => listeners?.Remove(call);
        public void RemoveAllListeners() => listeners?.Clear();
        public int GetPersistentEventCount() => m_PersistentCalls?.Count ?? 0;

        /// <summary>What the scene's inspector wiring sets: a call of target's method of that name.</summary>
        public void AddPersistentListener(Object target, string methodName) =>
            (m_PersistentCalls ??= new List<PersistentCall>()).Add(new PersistentCall { target = target, methodName = methodName });

        protected void Each(Action<TAction> invoke)
        {
            foreach (var call in m_PersistentCalls?.ToArray() ?? Array.Empty<PersistentCall>())
                if (call.target != null) ((Action)Delegate.CreateDelegate(typeof(Action), call.target, call.methodName))();
            if (listeners == null) return;
            foreach (var l in listeners.ToArray()) invoke(l);
        }
    }

    [Serializable]
    public sealed class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable] public class UnityEvent : UnityEventBase<UnityAction> { public void Invoke() => Each(l => l()); }
    [Serializable] public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>> { public void Invoke(T0 a) => Each(l => l(a)); }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>> { public void Invoke(T0 a, T1 b) => Each(l => l(a, b)); }
    [Serializable] public class UnityEvent<T0, T1, T2> : UnityEventBase<UnityAction<T0, T1, T2>> { public void Invoke(T0 a, T1 b, T2 c) => Each(l => l(a, b, c)); }
    [Serializable] public class UnityEvent<T0, T1, T2, T3> : UnityEventBase<UnityAction<T0, T1, T2, T3>> { public void Invoke(T0 a, T1 b, T2 c, T3 d) => Each(l => l(a, b, c, d)); }
}
