/*
 * Casts a ray through every UI raycaster of the current EventSystem at the mouse position whenever
 * the left mouse button or a configurable key is pressed. It then walks each hit's transform chain
 * to build a slash-separated hierarchy path. Update checks the two toggles each frame, and
 * LogRaycastResults runs the query.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LorlaVo.Debugging
{
    /// <summary>
    /// Debug utility to help diagnose UI raycast hits and blocking issues.
    /// Add this to a GameObject in the scene to raycast when clicking or pressing keys.
    /// </summary>
    public class RaycastDebugger : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private bool logOnClick = true;
        [SerializeField] private bool logOnKeyPress = true;
        [SerializeField] private KeyCode debugKey = KeyCode.Space; // Press Space to raycast

        private void Update()
        {
            // GetMouseButtonDown(0) is true only on the frame the left button goes down, so
            // holding the button does not repeat the query.
            if (logOnClick && Input.GetMouseButtonDown(0))
            {
                LogRaycastResults("Mouse Click");
            }

            if (logOnKeyPress && Input.GetKeyDown(debugKey))
            {
                LogRaycastResults($"Key Press ({debugKey})");
            }
        }

        private void LogRaycastResults(string trigger)
        {
            PointerEventData pointerEventData = new PointerEventData(EventSystem.current)
            {
                position = Input.mousePosition
            };

            List<RaycastResult> results = new List<RaycastResult>();
            // RaycastAll fills the list with hits from all raycasters, and the EventSystem sorts
            // them so the topmost element comes first.
            EventSystem.current.RaycastAll(pointerEventData, results);

            if (results.Count == 0)
            {
                // Nothing under the pointer
                return;
            }

            for (int i = 0; i < results.Count; i++)
            {
                RaycastResult result = results[i];
                GameObject obj = result.gameObject;
                string path = GetGameObjectPath(obj);
            }
        }

        private string GetGameObjectPath(GameObject obj)
        {
            string path = obj.name;
            Transform parent = obj.transform.parent;
            // Prepends each ancestor's name until it reaches the root; for example, Button under
            // Panel under Canvas yields Canvas/Panel/Button.
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }
    }
}
