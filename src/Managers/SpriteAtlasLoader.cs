using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System;
using System.Collections.Generic;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Loads SpriteAtlas bundles for optimized UI rendering.
    /// SpriteAtlas batches sprites into a single draw call for massive performance gains.
    /// </summary>
    public class SpriteAtlasLoader : MonoBehaviour
    {
        private static SpriteAtlasLoader _instance;
        public static SpriteAtlasLoader Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("SpriteAtlasLoader");
                    _instance = go.AddComponent<SpriteAtlasLoader>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        // Track loaded atlases
        private Dictionary<string, AsyncOperationHandle<SpriteAtlas>> loadedHandles = new Dictionary<string, AsyncOperationHandle<SpriteAtlas>>();
        private Dictionary<string, SpriteAtlas> loadedAtlases = new Dictionary<string, SpriteAtlas>();
        /// <summary>
        /// One combined delegate per atlas holding callbacks from callers who asked while that
        /// atlas was still loading.
        /// </summary>
        private Dictionary<string, Action<SpriteAtlas>> pendingRequests = new Dictionary<string, Action<SpriteAtlas>>();
        
        // Atlas addressable path prefix
        private const string ATLAS_PREFIX = "Assets/Addressables/SpriteAtlases";
        
        // Known atlas names (addressable keys)
        public const string ATLAS_COMMON_UI = "CommonUI";
        public const string ATLAS_MAIN_HUB = "MainHub";
        public const string ATLAS_POKER = "Poker";
        public const string ATLAS_BLACKJACK = "Blackjack";
        public const string ATLAS_PURCHASE = "Purchase";
        public const string ATLAS_DAILY_ACTION = "DailyAction";
        public const string ATLAS_SEASON_PASS = "SeasonPass";
        public const string ATLAS_CARDS = "PlayingCards"; // Card faces and backs
        
        // Events
        public event Action<string, SpriteAtlas> OnAtlasLoaded;
        public event Action<string, string> OnAtlasLoadFailed;

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            _instance = this;
            DontDestroyOnLoad(gameObject);
            
            // Subscribe to Unity's SpriteAtlasManager
            SpriteAtlasManager.atlasRequested += OnAtlasRequested;
        }
        
        private void OnDestroy()
        {
            // Releases every handle so Addressables reference counts drop when the loader goes
            // away.
            ClearAllAtlases();
            SpriteAtlasManager.atlasRequested -= OnAtlasRequested;
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Load a sprite atlas by name
        /// </summary>
        public void LoadAtlas(string atlasName, Action<SpriteAtlas> onLoaded = null)
        {
            if (string.IsNullOrEmpty(atlasName))
            {
                Utilities.Log.W("[SpriteAtlasLoader] LoadAtlas called with empty name");
                onLoaded?.Invoke(null);
                return;
            }
            
            // Already loaded
            if (loadedAtlases.ContainsKey(atlasName))
            {
                onLoaded?.Invoke(loadedAtlases[atlasName]);
                return;
            }
            
            // Check if there's already an in-progress load for this atlas
            if (loadedHandles.ContainsKey(atlasName))
            {
                // Queue this callback for when the atlas finishes loading
                if (onLoaded != null)
                {
                    if (!pendingRequests.ContainsKey(atlasName))
                    {
                        pendingRequests[atlasName] = onLoaded;
                    }
                    else
                    {
                        pendingRequests[atlasName] += onLoaded;
                    }
                }
                return;
            }
            
            // Construct addressable key: "Assets/Addressables/SpriteAtlases/atlasName.spriteatlas"
            string addressableKey = $"{ATLAS_PREFIX}/{atlasName}.spriteatlas";
            
            // Start loading (no noisy logging here - only on success or failure)
            var handle = Addressables.LoadAssetAsync<SpriteAtlas>(addressableKey);
            loadedHandles[atlasName] = handle;
            
            // On success the atlas and its handle stay cached until unloaded. On failure the
            // handle entry is removed so a later call retries, and every waiting caller receives
            // null.
            handle.Completed += (op) =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    loadedAtlases[atlasName] = op.Result;
                    onLoaded?.Invoke(op.Result);
                    OnAtlasLoaded?.Invoke(atlasName, op.Result);
                    
                    // Invoke any pending callbacks that came in while loading
                    if (pendingRequests.ContainsKey(atlasName))
                    {
                        // Pending callbacks run after the first caller and the OnAtlasLoaded
                        // event, in the order they were added.
                        pendingRequests[atlasName]?.Invoke(op.Result);
                        pendingRequests.Remove(atlasName);
                    }
                }
                else
                {
                    string error = op.OperationException?.Message ?? "Unknown error";
                    
                    // Check if it's just a missing atlas (not yet created in Unity Editor)
                    if (error.Contains("InvalidKeyException") || error.Contains("No Location found"))
                    {
                        // Atlas not in Addressables - expected for custom sprites before creating atlases
                        Utilities.Log.W($"[SpriteAtlasLoader] Atlas not found (not created yet?): {atlasName}");
                    }
                    else
                    {
                        // Actual load failure - log as error
                        Utilities.Log.E($"[SpriteAtlasLoader] ❌ Failed to load atlas: {atlasName} - {error}");
                    }
                    
                    onLoaded?.Invoke(null);
                    OnAtlasLoadFailed?.Invoke(atlasName, error);
                    
                    // Notify callbacks that came in while loading
                    if (pendingRequests.ContainsKey(atlasName))
                    {
                        var pending = pendingRequests[atlasName];
                        pendingRequests.Remove(atlasName);
                        pending?.Invoke(null);
                    }
                    
                    // Clean up failed handle
                    if (loadedHandles.ContainsKey(atlasName))
                    {
                        loadedHandles.Remove(atlasName);
                    }
                }
            };
        }

        /// <summary>
        /// Load multiple atlases
        /// </summary>
        public void LoadAtlases(string[] atlasNames, Action onAllLoaded = null)
        {
            // Counts failures as well as successes, so onAllLoaded fires once every request has
            // finished, not only when all succeeded; each callback must check its own atlas.
            int loadedCount = 0;
            int totalCount = atlasNames.Length;
            
            // A null array throws on Length; an empty one completes immediately.
            if (totalCount == 0)
            {
                onAllLoaded?.Invoke();
                return;
            }
            
            foreach (string name in atlasNames)
            {
                LoadAtlas(name, (atlas) =>
                {
                    loadedCount++;
                    if (loadedCount >= totalCount)
                    {
                        onAllLoaded?.Invoke();
                    }
                });
            }
        }

        /// <summary>
        /// Load common atlases needed for all views
        /// </summary>
        public void LoadMainHubAtlases(Action onComplete = null)
        {
            LoadAtlases(new string[] { ATLAS_COMMON_UI, ATLAS_MAIN_HUB }, onComplete);
        }

        /// <summary>
        /// Load poker-specific atlases
        /// </summary>
        public void LoadPokerAtlases(Action onComplete = null)
        {
            LoadAtlases(new string[] { ATLAS_COMMON_UI, ATLAS_POKER, ATLAS_CARDS }, onComplete);
        }

        /// <summary>
        /// Load blackjack-specific atlases
        /// </summary>
        public void LoadBlackjackAtlases(Action onComplete = null)
        {
            LoadAtlases(new string[] { ATLAS_COMMON_UI, ATLAS_BLACKJACK, ATLAS_CARDS }, onComplete);
        }

        /// <summary>
        /// Get a sprite from a loaded atlas
        /// </summary>
        public Sprite GetSprite(string atlasName, string spriteName)
        {
            if (!loadedAtlases.ContainsKey(atlasName))
            {
                Utilities.Log.W($"[SpriteAtlasLoader] Atlas not loaded: {atlasName}");
                return null;
            }
            
            Sprite sprite = loadedAtlases[atlasName].GetSprite(spriteName);
            
            if (sprite == null)
            {
                Utilities.Log.W($"[SpriteAtlasLoader] Sprite not found: {spriteName} in atlas {atlasName}");
            }
            
            return sprite;
        }

        /// <summary>
        /// Get a sprite from atlas (loads atlas if needed)
        /// </summary>
        public void GetSpriteAsync(string atlasName, string spriteName, Action<Sprite> onLoaded)
        {
            // Unlike GetSprite, this path logs nothing when the sprite name is missing and passes
            // null to the callback.
            if (loadedAtlases.ContainsKey(atlasName))
            {
                Sprite sprite = loadedAtlases[atlasName].GetSprite(spriteName);
                onLoaded?.Invoke(sprite);
                return;
            }
            
            LoadAtlas(atlasName, (atlas) =>
            {
                if (atlas != null)
                {
                    Sprite sprite = atlas.GetSprite(spriteName);
                    onLoaded?.Invoke(sprite);
                }
                else
                {
                    onLoaded?.Invoke(null);
                }
            });
        }

        /// <summary>
        /// Unload a specific atlas
        /// </summary>
        public void UnloadAtlas(string atlasName)
        {
            if (loadedHandles.ContainsKey(atlasName))
            {
                var handle = loadedHandles[atlasName];
                if (handle.IsValid())
                {
                    // Releasing the handle drops this loader's reference to the asset; a sprite
                    // obtained earlier from the atlas can stop rendering afterwards.
                    Addressables.Release(handle);
                }
                loadedHandles.Remove(atlasName);
            }
            
            if (loadedAtlases.ContainsKey(atlasName))
            {
                loadedAtlases.Remove(atlasName);
            }
        }

        /// <summary>
        /// Unload all atlases except common ones
        /// </summary>
        public void UnloadExcept(params string[] keepAtlases)
        {
            HashSet<string> keep = new HashSet<string>(keepAtlases);
            // CommonUI is always kept, even when the caller does not list it.
            keep.Add(ATLAS_COMMON_UI); // Always keep common UI
            
            // Keys are copied first because UnloadAtlas removes entries, and removing during
            // enumeration of loadedAtlases.Keys would throw.
            List<string> toUnload = new List<string>();
            
            foreach (var key in loadedAtlases.Keys)
            {
                if (!keep.Contains(key))
                {
                    toUnload.Add(key);
                }
            }
            
            foreach (string key in toUnload)
            {
                UnloadAtlas(key);
            }
        }

        /// <summary>
        /// Unload all atlases
        /// </summary>
        public void ClearAllAtlases()
        {
            foreach (var handle in loadedHandles.Values)
            {
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                }
            }
            
            loadedHandles.Clear();
            loadedAtlases.Clear();
            // Waiting callbacks are discarded without being invoked, so callers waiting on an
            // in-progress load never hear back.
            pendingRequests.Clear();
        }

        /// <summary>
        /// Called when Unity requests an atlas (e.g., for runtime sprite packing)
        /// </summary>
        private void OnAtlasRequested(string atlasTag, Action<SpriteAtlas> callback)
        {
            // Check if we have this atlas loaded
            if (loadedAtlases.ContainsKey(atlasTag))
            {
                callback?.Invoke(loadedAtlases[atlasTag]);
                return;
            }
            
            // Try to load it
            LoadAtlas(atlasTag, callback);
        }

        #region Debug

        /// <summary>
        /// Check if an atlas is loaded
        /// </summary>
        public bool IsAtlasLoaded(string atlasName)
        {
            return loadedAtlases.ContainsKey(atlasName);
        }

        /// <summary>
        /// Get count of loaded atlases
        /// </summary>
        public int GetLoadedAtlasCount()
        {
            return loadedAtlases.Count;
        }

        /// <summary>
        /// Get estimated atlas memory usage (very rough estimate)
        /// </summary>
        public float GetEstimatedMemoryUsageMB()
        {
            // SpriteAtlas typically uses ~2MB per 1024x1024 atlas
            // This is a rough estimate
            int estimatedSize = loadedAtlases.Count * 2; // MB
            return estimatedSize;
        }

        /// <summary>
        /// Walks the loaded atlases (debug)
        /// </summary>
        public void DebugPrintLoadedAtlases()
        {
            foreach (var kvp in loadedAtlases)
            {
                int spriteCount = kvp.Value.spriteCount;
            }
        }

        #endregion
    }
}
