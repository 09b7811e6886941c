using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

using LorlaVo.Utilities;

/// <summary>
/// Simplified avatar part loader using Addressables for mobile/iOS compatibility.
/// All assets must be marked as Addressable in the Unity Editor.
/// </summary>
public class AvatarLoader : MonoBehaviour
{
    private static AvatarLoader _instance;
    public static AvatarLoader Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("AvatarLoader");
                _instance = go.AddComponent<AvatarLoader>();
                DontDestroyOnLoad(go);
            }
            return _instance;
        }
    }

    // Addressable loading using AsyncOperationHandle
    private Dictionary<string, AsyncOperationHandle<Sprite>> loadedHandles = new Dictionary<string, AsyncOperationHandle<Sprite>>();

    public event Action<string, string, Sprite> OnPartLoaded; // category, partId, sprite
    public event Action OnCacheCleared;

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

    private void OnDestroy()
    {
        ClearCache();
        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>
    /// Load avatar part using Addressables (mobile/iOS compatible).
    /// All assets must be marked as Addressable in Unity Editor to work on device.
    /// </summary>
    public void LoadAvatarPart(string category, string partId, Action<Sprite> onLoaded)
    {
        if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(partId))
        {
            LorlaVo.Utilities.Log.W("[AvatarLoader] LoadAvatarPart called with empty category or partId");
            onLoaded?.Invoke(null);
            return;
        }

        string addressKey = partId; // Just use partId as the key since each part has a unique ID

        // Check if already loaded
        if (loadedHandles.TryGetValue(addressKey, out var cachedHandle))
        {
            if (!cachedHandle.IsDone)
            {
                // Still loading, register callback
                cachedHandle.Completed += (op) => onLoaded?.Invoke(op.Status == AsyncOperationStatus.Succeeded ? op.Result : null);
                return;
            }
            else if (cachedHandle.Status == AsyncOperationStatus.Succeeded)
            {
                // Already loaded successfully
                onLoaded?.Invoke(cachedHandle.Result);
                return;
            }
            else
            {
                // Failed previously, release and retry
                if (cachedHandle.IsValid())
                    Addressables.Release(cachedHandle);
                loadedHandles.Remove(addressKey);
            }
        }

        // Load from Addressables (mobile/iOS compatible)
        LoadViaAddressables(category, partId, addressKey, onLoaded);
    }

    // Deprecated - kept for backward compatibility, always returns null
    [System.Obsolete("Use LoadAvatarPart(category, partId, callback) instead")]
    public Sprite GetAvatarPart(string category, string partId)
    {
        Log.E("[AvatarLoader] GetAvatarPart() is deprecated and no longer supported. Use LoadAvatarPart() with callback instead.");
        return null;
    }

    // Deprecated - use LoadAvatarPart with callback
    public void GetAvatarPartAsync(string category, string partId)
    {
        LoadAvatarPart(category, partId, (sprite) => OnPartLoaded?.Invoke(category, partId, sprite));
    }

    /// <summary>
    /// Load avatar part via Addressables (mobile/iOS compatible path).
    /// </summary>
    private void LoadViaAddressables(string category, string partId, string addressKey, Action<Sprite> onLoaded)
    {
        var handle = Addressables.LoadAssetAsync<Sprite>(addressKey);
        loadedHandles[addressKey] = handle;
        
        handle.Completed += (op) =>
        {
            bool addedToCache = loadedHandles.TryGetValue(addressKey, out var trackedHandle) && trackedHandle.Equals(op);
            if (op.Status == AsyncOperationStatus.Succeeded)
            {
                // Successfully loaded, invoke callback (don't release - keep in cache)
                onLoaded?.Invoke(op.IsValid() ? op.Result : null);
            }
            else
            {
                // Release failed attempt from Addressables first
                if (addedToCache)
                {
                    loadedHandles.Remove(addressKey);
                    if (op.IsValid())
                        Addressables.Release(op);
                }
                // Asset not found as Addressable - report no sprite
                Log.W($"[AvatarLoader] Asset not found: {addressKey} (category: {category})");
                onLoaded?.Invoke(null);
            }
        };
    }

    private Sprite CreateFallbackSprite(string category, string partId)
    {
        // Create a simple colored sprite based on category
        Color categoryColor = GetCategoryColor(category);
        
        // Create a 64x64 texture with category color
        Texture2D texture = new Texture2D(64, 64);
        Color[] pixels = new Color[64 * 64];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = categoryColor;
        }
        texture.SetPixels(pixels);
        texture.Apply();
        texture.filterMode = FilterMode.Point;

        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        Log.W($"AvatarLoader: Created fallback texture for {category}/{partId}");
        return sprite;
    }

    private Color GetCategoryColor(string category)
    {
        switch (category.ToLower())
        {
            case "face": return new Color(0.9f, 0.7f, 0.6f, 0.7f);
            case "facial_hair": return new Color(0.3f, 0.2f, 0.1f, 0.7f);
            case "mouth_accessories": return new Color(0.7f, 0.7f, 0.3f, 0.7f);
            case "hair": return new Color(0.35f, 0.2f, 0.05f, 0.7f);
            case "ear_accessories": return new Color(0.7f, 0.7f, 0.3f, 0.7f);
            case "sunglasses": return new Color(0.2f, 0.2f, 0.2f, 0.7f);
            case "hat": return new Color(0.7f, 0.3f, 0.3f, 0.7f);
            case "body": return new Color(0.9f, 0.7f, 0.6f, 0.7f);
            case "neckbelowcollar": case "neck_below_collar": return new Color(0.7f, 0.6f, 0.4f, 0.7f);
            case "clothinglayer1": case "clothinglayer2": case "clothinglayer3": return new Color(0.5f, 0.5f, 0.7f, 0.7f);
            case "neckabovecollar": case "neck_above_collar": return new Color(0.8f, 0.7f, 0.5f, 0.7f);
            case "waist": return new Color(0.4f, 0.3f, 0.2f, 0.7f);
            case "fullbody": return new Color(0.6f, 0.5f, 0.7f, 0.7f);
            default: return new Color(0.8f, 0.8f, 0.8f, 0.5f);
        }
    }

    /// <summary>
    /// Preload all avatar parts in a config for faster switching
    /// </summary>
    public void PreloadAvatarConfig(Dictionary<string, string> avatarConfig, Action onComplete = null)
    {
        StartCoroutine(PreloadAvatarConfigCoroutine(avatarConfig, onComplete));
    }

    private System.Collections.IEnumerator PreloadAvatarConfigCoroutine(Dictionary<string, string> avatarConfig, Action onComplete)
    {
        int loadedCount = 0;
        int totalCount = avatarConfig.Count;

        foreach (var kvp in avatarConfig)
        {
            string category = kvp.Key;
            string partId = kvp.Value;

            if (!string.IsNullOrEmpty(partId))
            {
                bool loaded = false;
                LoadAvatarPart(category, partId, (sprite) =>
                {
                    loadedCount++;
                    loaded = true;
                });

                // Wait for this part to load
                yield return new WaitUntil(() => loaded);
            }
        }

        onComplete?.Invoke();
    }

    /// <summary>
    /// Preload specific category items
    /// </summary>
    public void PreloadCategory(string category, List<string> partIds, Action onComplete = null)
    {
        StartCoroutine(PreloadCategoryCoroutine(category, partIds, onComplete));
    }

    private System.Collections.IEnumerator PreloadCategoryCoroutine(string category, List<string> partIds, Action onComplete)
    {
        int loadedCount = 0;

        foreach (var partId in partIds)
        {
            bool loaded = false;
            LoadAvatarPart(category, partId, (sprite) =>
            {
                loadedCount++;
                loaded = true;
            });

            yield return new WaitUntil(() => loaded);
        }

        onComplete?.Invoke();
    }

    /// <summary>
    /// Clear all cached textures from memory.
    /// Useful for memory management when switching scenes or avatars.
    /// </summary>
    public void ClearCache()
    {
        int cacheSize = loadedHandles.Count;
        
        // Release all Addressables handles
        foreach (var kvp in loadedHandles)
        {
            if (kvp.Value.IsValid())
                Addressables.Release(kvp.Value);
        }
        
        loadedHandles.Clear();
        OnCacheCleared?.Invoke();

        // Unused asset cleanup can freeze on some Unity/URP builds, so keep only handle release here.
#if UNITY_EDITOR
        Log.D($"AvatarLoader: Cleared {cacheSize} cached handles");
#endif
    }

    /// <summary>
    /// Clear a specific avatar part from cache
    /// </summary>
    public void ClearPart(string category, string partId)
    {
        string addressKey = partId;
        if (loadedHandles.ContainsKey(addressKey))
        {
            var handle = loadedHandles[addressKey];
            if (handle.IsValid())
                Addressables.Release(handle);
            loadedHandles.Remove(addressKey);
            
#if UNITY_EDITOR
            Log.D($"AvatarLoader: Cleared cache for {category}/{partId}");
#endif
        }
    }

    /// <summary>
    /// Clear all handles for a specific category
    /// </summary>
    public void ClearCategory(string category)
    {
        // Find all partIds for this category
        List<string> keysToRemove = new List<string>();
        string lowerCategory = category.ToLower();
        
        foreach (var key in loadedHandles.Keys)
        {
            // Keys are part IDs; match those that contain the category name
            if (key.ToLower().Contains(lowerCategory))
                keysToRemove.Add(key);
        }

        foreach (var key in keysToRemove)
        {
            var handle = loadedHandles[key];
            if (handle.IsValid())
                Addressables.Release(handle);
            loadedHandles.Remove(key);
        }

#if UNITY_EDITOR
        Log.D($"AvatarLoader: Cleared {keysToRemove.Count} handles for category: {category}");
#endif
    }

    /// <summary>
    /// Get the number of currently cached handles
    /// </summary>
    public int GetCacheSize()
    {
        return loadedHandles.Count;
    }

    /// <summary>
    /// Check if a specific part is already cached
    /// </summary>
    public bool IsCached(string category, string partId)
    {
        string addressKey = partId;
        if (loadedHandles.ContainsKey(addressKey))
        {
            var handle = loadedHandles[addressKey];
            return handle.Status == AsyncOperationStatus.Succeeded;
        }
        return false;
    }

    /// <summary>
    /// Estimate total memory used by cached handles
    /// </summary>
    public float GetEstimatedMemoryUsageMB()
    {
        // Rough estimate: 64x64 @ 100 PPU = ~0.05 MB per sprite
        float perItemEstimate = 0.05f;
        return loadedHandles.Count * perItemEstimate;
    }

    /// <summary>
    /// Get the folder name for a specific avatar category
    /// </summary>
    public static string GetFolderForCategory(string category)
    {
        switch (category.ToLower())
        {
            case "face": return "face";
            case "facial_hair": return "facial_hair";
            case "mouth_accessories": return "mouthaccessories";
            case "hair": return "hair";
            case "ear_accessories": return "earaccessories";
            case "sunglasses": return "sunglasses";
            case "hat": return "hat";
            case "body": return "body";
            case "neck_below_collar": case "neckbelowcollar": return "neckbelowcollar";
            case "clothinglayer1": return "clothinglayer1";
            case "clothinglayer2": return "clothinglayer2";
            case "clothinglayer3": return "clothinglayer3";
            case "neck_above_collar": case "neckabovecollar": return "neckabovecollar";
            case "neck_brace": return "neckbelowcollar"; // Neck brace is in neckbelowcollar folder
            case "face_injuries": return "faceinjuries";
            case "face_paint": return "facepaint";
            case "mask": return "mask";
            case "waist": return "waist";
            case "fullbody": return "fullbody";
            default: return category.ToLower();
        }
    }

    /// <summary>
    /// Debug: Print all cached handles
    /// </summary>
    public void DebugPrintCache()
    {
        Log.D($"AvatarLoader Cache: {loadedHandles.Count} items");
        foreach (var kvp in loadedHandles)
        {
            var status = kvp.Value.Status;
            var isLoaded = status == AsyncOperationStatus.Succeeded;
            Log.D($"  {kvp.Key} - {status} {(isLoaded ? "(cached)" : "(error)")}");
        }
    }

    /// <summary>
    /// Get loading method information (Addressables only - no fallbacks for iOS compatibility)
    /// </summary>
    public string GetLoadingMethodInfo()
    {
        return $"Using: Addressables (no fallback), " +
               $"Cache: {loadedHandles.Count} handles, " +
               $"Memory: ~{GetEstimatedMemoryUsageMB():F2} MB";
    }
}
