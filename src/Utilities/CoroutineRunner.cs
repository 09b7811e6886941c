using UnityEngine;

namespace LorlaVo.Utilities
{
    /// <summary>
    /// Runs coroutines for classes that are not MonoBehaviours (API clients, socket clients).
    /// It creates itself on first use and survives scene loads, so a client built in Awake can use it.
    /// </summary>
    public class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner instance;

        public static CoroutineRunner Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("CoroutineRunner");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<CoroutineRunner>();
                }
                return instance;
            }
        }
    }
}
