using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Desktop form UX: Tab / Shift+Tab move focus between InputFields in a stable
    /// spatial (top-to-bottom, left-to-right) order, wrapping around at both ends.
    /// </summary>
    public class DesktopTabNavigation : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // The editor is included so the navigation can be used while testing; other platforms
            // get no component.
            if (!UtilitiesManager.IsDesktop() && !UtilitiesManager.IsEditor()) return;
            var go = new GameObject("DesktopTabNavigation");
            go.AddComponent<DesktopTabNavigation>();
            DontDestroyOnLoad(go);
        }

        // Reused buffer, rebuilt only on a Tab press (no per-frame allocation).
        private readonly List<TMP_InputField> candidates = new List<TMP_InputField>();

        private void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Tab)) return;
            EventSystem es = EventSystem.current;
            if (es == null) return;

            CollectFields();
            // With no candidate fields, Tab is left to whatever else handles it.
            if (candidates.Count == 0) return;

            bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // -1 when nothing or a non-field is selected, which picks the first field, or the last
            // one on Shift+Tab.
            int current = IndexOfSelected(es);
            // On a non-field selection Shift+Tab lands on the LAST spatial field.
            int next = current < 0
                ? (back ? candidates.Count - 1 : 0)
                : ((current + (back ? -1 : 1)) + candidates.Count) % candidates.Count;
            Focus(candidates[next]);
        }

        /// <summary>
        /// Scene-wide InputField scan: candidates are the active, interactable
        /// fields, ordered spatially by SCREEN position (top field first, ties
        /// left to right).
        /// </summary>
        private void CollectFields()
        {
            candidates.Clear();
            // The scan runs only on a Tab press, since a full-scene search is too costly each
            // frame.
            TMP_InputField[] all = FindObjectsOfType<TMP_InputField>();
            for (int i = 0; i < all.Length; i++)
            {
                TMP_InputField f = all[i];
                if (f == null) continue;
                if (!f.IsInteractable() || !f.IsActive()) continue;
                candidates.Add(f);
            }
            // One field needs no ordering, so the sort and its screen-position math are skipped.
            if (candidates.Count < 2) return;

            candidates.Sort((a, b) =>
            {
                Vector2 pa = ScreenPosition(a);
                Vector2 pb = ScreenPosition(b);
                // Screen y grows UPWARD, so the top field sorts first.
                if (Mathf.Abs(pa.y - pb.y) > 1f) return pb.y.CompareTo(pa.y);
                return pa.x.CompareTo(pb.x);
            });
        }

        /// <summary>
        /// On-screen position of the field: WorldToScreenPoint against the root
        /// canvas's camera (none for overlay canvases); a non-RectTransform field
        /// falls back on its world-space position.
        /// </summary>
        private static Vector2 ScreenPosition(TMP_InputField field)
        {
            RectTransform rt = field.transform as RectTransform;
            // The world position is returned as a Vector2, dropping z.
            if (rt == null) return field.transform.position;
            Canvas canvas = field.GetComponentInParent<Canvas>();
            Camera cam = null;
            if (canvas != null)
            {
                canvas = canvas.rootCanvas;
                // Overlay canvases must pass a null camera; other modes project through the root
                // canvas's worldCamera.
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    cam = canvas.worldCamera;
            }
            return RectTransformUtility.WorldToScreenPoint(cam, rt.position);
        }

        private int IndexOfSelected(EventSystem eventSystem)
        {
            GameObject selected = eventSystem.currentSelectedGameObject;
            if (selected == null) return -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].gameObject == selected) return i;
            }
            return -1;
        }

        private static void Focus(TMP_InputField field)
        {
            // Select moves the EventSystem selection and ActivateInputField starts editing;
            // without the second call the caret would not show.
            field.Select();
            field.ActivateInputField();
        }
    }
}
