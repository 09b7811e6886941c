/*
 * Switches this object and all its child graphics, inactive ones included, to a grayscale look and
 * back. Enabling swaps each Image and RawImage material for the assigned grayscale material,
 * keeping the originals in the entries dictionary. It also replaces each TextMeshProUGUI color
 * with a darkened gray. Text colors are saved by appending a marker and the RGBA hex to the
 * object's name, which RemoveGrayscale parses back and strips.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    public class GrayscaleEffect : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private Material grayscaleMaterial;
        [SerializeField] private float brightness = 0.6f;
        
        private bool isGrayscale;
        private Dictionary<Graphic, GrayscaleEntry> entries = new Dictionary<Graphic, GrayscaleEntry>();
        
        struct GrayscaleEntry
        {
            public Material original;
        }
        
        public void SetGrayscale(bool enabled)
        {
            if (isGrayscale == enabled) return;
            isGrayscale = enabled;
            
            if (enabled)
                ApplyGrayscale();
            else
                RemoveGrayscale();
        }
        
        public bool IsGrayscale => isGrayscale;
        
        void ApplyGrayscale()
        {
            if (grayscaleMaterial == null)
            {
                Log.W("[GrayscaleEffect] Grayscale material not assigned!");
                return;
            }
            
            entries.Clear();
            
            // Apply material to images and raw images
            foreach (var img in GetComponentsInChildren<Image>(true))
            {
                entries[img] = new GrayscaleEntry { original = img.material };
                img.material = grayscaleMaterial;
            }
            
            foreach (var raw in GetComponentsInChildren<RawImage>(true))
            {
                entries[raw] = new GrayscaleEntry { original = raw.material };
                raw.material = grayscaleMaterial;
            }
            
            // Text keeps its color, just apply darkening
            foreach (var text in GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Store original color in name if not already done
                if (!text.name.Contains("_origColor_"))
                {
                    // The check keeps the first saved color, so a second apply cannot record the
                    // already-gray color as the original.
                    text.name = text.name + "_origColor_" + ColorUtility.ToHtmlStringRGBA(text.color);
                }
                
                // Apply luminance-based darkening to text
                float lum = 0.299f * text.color.r + 0.587f * text.color.g + 0.114f * text.color.b;
                // Weighted luminance: pure red (1,0,0) gives 0.299, times the default 0.6
                // brightness, which is about 0.18 gray. Alpha is kept.
                lum *= brightness;
                text.color = new Color(lum, lum, lum, text.color.a);
            }
        }
        
        void RemoveGrayscale()
        {
            // Restore images and raw images
            foreach (var kvp in entries)
            {
                var graphic = kvp.Key;
                var original = kvp.Value.original;
                
                // Only graphics still using the grayscale material are restored, so a material
                // changed elsewhere in the meantime is left alone. Destroyed graphics compare
                // equal to null and are skipped.
                if (graphic != null && graphic.material == grayscaleMaterial)
                {
                    graphic.material = original;
                }
            }
            entries.Clear();
            
            // Restore text colors
            foreach (var text in GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                int idx = text.name.IndexOf("_origColor_");
                if (idx >= 0)
                {
                    // 11 is the length of "_origColor_", and the 8 hex digits are the RRGGBBAA
                    // written by ToHtmlStringRGBA.
                    string hex = text.name.Substring(idx + 11, 8);
                    if (ColorUtility.TryParseHtmlString("#" + hex, out Color origColor))
                    {
                        text.color = origColor;
                    }
                    // The suffix is stripped even if the hex fails to parse.
                    text.name = text.name.Substring(0, idx);
                }
            }
        }
        
        /// <summary>
        /// Only materials are put back here; text colors and names are not touched.
        /// </summary>
        void OnDestroy()
        {
            // Ensure cleanup
            foreach (var kvp in entries)
            {
                var graphic = kvp.Key;
                var original = kvp.Value.original;
                
                if (graphic != null && graphic.material == grayscaleMaterial)
                {
                    graphic.material = original;
                }
            }
            entries.Clear();
        }
    }
}
