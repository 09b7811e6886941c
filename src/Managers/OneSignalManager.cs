// Stand-in for the OneSignal SDK (not rebuilt): the game's OneSignal manager keeps its calls and logs what it is told.
using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Push-segment bridge. Without the OneSignal SDK every call is written to the log instead.
    /// </summary>
    public class OneSignalManager : MonoBehaviour
    {
        private static OneSignalManager _instance;

        /// <summary>
        /// Lazily finds an instance in the scene or creates one, so callers always get a manager.
        /// </summary>
        public static OneSignalManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<OneSignalManager>();
                    if (_instance == null)
                    {
                        var go = new GameObject("OneSignalManager");
                        _instance = go.AddComponent<OneSignalManager>();
                    }
                }
                return _instance;
            }
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        public void SetExternalUserId(string userId)
        {
            Log.D($"[OneSignalManager] External user id: {userId}");
        }

        public void ClearUser()
        {
            Log.D("[OneSignalManager] User cleared");
        }

        public void SetTag(string key, string value)
        {
            Log.D($"[OneSignalManager] Tag: {key}={value}");
        }

        public void SetTags(Dictionary<string, string> tags)
        {
            if (tags == null)
            {
                return;
            }

            foreach (var tag in tags)
            {
                SetTag(tag.Key, tag.Value);
            }
        }
    }
}
