using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LorlaVo.Slots.UI
{
    /// <summary>
    /// Maps each reel code to its symbol sprite (loaded lazily through Addressables) and to a
    /// fallback label + tile colour shown when no sprite is available.
    /// </summary>
    public static class SlotSymbolVisuals
    {
        public struct SymbolStyle
        {
            public string Label;        // fallback label drawn over the badge tile when the sprite is missing
            /// <summary>
            /// Tile colour for unknown codes is set by GetStyle, not stored in the table.
            /// </summary>
            public Color Tile;          // fallback badge tile colour (magenta = unknown code)
            public string AddressKey;   // Addressables key of the symbol sprite
        }

        // One code -> style entry. Codes missing from this table fall back to the magenta tile
        // with the code itself as the label.
        private static readonly Dictionary<string, SymbolStyle> styles = new Dictionary<string, SymbolStyle>
        {
            // Lucky Saddle base symbols:
            { "DM", new SymbolStyle { Label = "COWBOY", Tile = new Color(0.95f, 0.55f, 0.20f), AddressKey = "Slots/symbol_cowboy" } },
            { "SV", new SymbolStyle { Label = "7",      Tile = new Color(0.85f, 0.15f, 0.15f), AddressKey = "Slots/symbol_seven" } },
            { "B3", new SymbolStyle { Label = "BAR\nBAR\nBAR", Tile = new Color(0.95f, 0.75f, 0.20f), AddressKey = "Slots/symbol_bar3" } },
            { "B2", new SymbolStyle { Label = "BAR\nBAR", Tile = new Color(0.80f, 0.60f, 0.15f), AddressKey = "Slots/symbol_bar2" } },
            { "B1", new SymbolStyle { Label = "BAR",    Tile = new Color(0.65f, 0.48f, 0.12f), AddressKey = "Slots/symbol_bar1" } },
            { "CH", new SymbolStyle { Label = "CHERRY", Tile = new Color(0.90f, 0.30f, 0.45f), AddressKey = "Slots/symbol_cherry" } },
            { "DC", new SymbolStyle { Label = "DMND",   Tile = new Color(0.45f, 0.85f, 1.00f), AddressKey = "Slots/symbol_diamond" } },
            { "BK", new SymbolStyle { Label = "",       Tile = Color.clear, AddressKey = "Slots/symbol_blank" } },
        };

        private static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, AsyncOperationHandle<Sprite>> handles = new Dictionary<string, AsyncOperationHandle<Sprite>>();
        /// <summary>
        /// Failure is keyed by code rather than address, and cleared only by ReleaseAll.
        /// </summary>
        private static readonly HashSet<string> failedKeys = new HashSet<string>();   // never retry a code that failed to load

        /// <summary>Warm the sprite cache at scene boot so no symbol pops in mid-reveal.</summary>
        public static void Preload()
        {
            // A null callback just starts the loads, filling the cache so later reel binds resolve
            // synchronously.
            foreach (var code in styles.Keys)
                GetSprite(code, null);
        }

        public static SymbolStyle GetStyle(string code) =>
            styles.TryGetValue(code, out var style)
                ? style
                : new SymbolStyle { Label = code, Tile = Color.magenta, AddressKey = null };

        /// <summary>
        /// Returns the sprite for a reel code, or null if it has no key / the load failed
        /// (callers then show the label tile). Cached; safe to call repeatedly.
        /// </summary>
        public static void GetSprite(string code, Action<Sprite> callback)
        {
            if (spriteCache.TryGetValue(code, out var cached))
            {
                callback?.Invoke(cached);
                return;
            }
            var style = GetStyle(code);
            // Fail fast for codes without art or with a known failed load, so callers fall
            // straight through to the label tile.
            if (string.IsNullOrEmpty(style.AddressKey) || failedKeys.Contains(code))
            {
                callback?.Invoke(null);
                return;
            }
            // A load already in flight gets an extra listener instead of a second Addressables
            // request for the same key.
            if (handles.TryGetValue(code, out var pending))
            {
                pending.Completed += op => callback?.Invoke(op.Status == AsyncOperationStatus.Succeeded ? op.Result : null);
                return;
            }
            var handle = Addressables.LoadAssetAsync<Sprite>(style.AddressKey);
            // Registered before Completed is attached, so a synchronous completion still sees the
            // pending entry as present.
            handles[code] = handle;
            handle.Completed += op =>
            {
                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    spriteCache[code] = op.Result;
                    callback?.Invoke(op.Result);
                }
                else
                {
                    // Recorded before the callback so a caller that retries inside it is answered
                    // with null at once.
                    failedKeys.Add(code);
                    callback?.Invoke(null);
                }
            };
        }

        public static void ReleaseAll()
        {
            foreach (var handle in handles.Values)
                if (handle.IsValid()) Addressables.Release(handle);
            handles.Clear();
            spriteCache.Clear();
            // Clearing failures lets codes that failed before be tried again after a release.
            failedKeys.Clear();
        }
    }
}
