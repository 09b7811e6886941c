using System.Collections.Generic;
using UnityEngine;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Session key/value store for handing data from one scene to the next (selected table,
    /// stakes, a pending poker join). Kept in memory only; it creates itself on first use and
    /// survives scene loads, so values outlive the scene that wrote them.
    /// </summary>
    public class GameDataManager : MonoBehaviour
    {
        private static GameDataManager _instance;

        public static GameDataManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("GameDataManager");
                    _instance = go.AddComponent<GameDataManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private readonly Dictionary<string, object> data = new Dictionary<string, object>();

        private void Awake()
        {
            // A second copy removes itself so the first keeps the stored values.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>Stores a value under the key, replacing any earlier one.</summary>
        public void SetData(string key, object value)
        {
            data[key] = value;
        }

        /// <summary>
        /// The value stored under the key, or defaultValue when the key is missing or holds a
        /// value of another type.
        /// </summary>
        public T GetData<T>(string key, T defaultValue = default)
        {
            if (data.TryGetValue(key, out object value) && value is T typed)
            {
                return typed;
            }
            return defaultValue;
        }

        public void ClearData(string key)
        {
            data.Remove(key);
        }
    }
}
