using UnityEngine;
using UnityEngine.EventSystems;
using LorlaVo.Data;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Handles clicking on map locations by raycasting from screen to world space
    /// Converts EventSystem clicks into 2D raycasts and triggers map location info panel
    /// </summary>
    public class MapClickHandler : MonoBehaviour, IPointerClickHandler
    {
        [Header("References")]
        [SerializeField] private Camera mapCamera; // Camera rendering the map (MapRenderCamera)
        [SerializeField] private RectTransform mapDisplayRect; // RawImage or Image showing the map
        [SerializeField] private MapController mapController; // To trigger info panel

        [Header("Click Settings")]
        [Tooltip("Maximum drag distance to still count as a click (prevents click after pan)")]
        [SerializeField] private float maxClickDragDistance = 10f;

        [Header("Debug")]
        [SerializeField] private bool showDebugRays = false;

        private void Awake()
        {
            if (mapDisplayRect == null)
            {
                mapDisplayRect = GetComponent<RectTransform>();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Ignore if this was a drag (pan) operation
            if (eventData.dragging || Vector2.Distance(eventData.pressPosition, eventData.position) > maxClickDragDistance)
            {
                return; // Was a drag, not a click
            }

            if (mapCamera == null)
            {
                Log.W($"[MapClickHandler] MapCamera not assigned");
                return;
            }

            // Convert screen position to map display local position
            Vector2 localPos;
            // The press camera is passed so a Screen Space - Camera or World Space canvas maps
            // correctly; for an overlay canvas it is null.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                mapDisplayRect,
                eventData.position,
                eventData.pressEventCamera,
                out localPos))
            {
                // Without a point on the rect's plane the click is dropped; a point outside the
                // rect's bounds can still reach the maths below.
                return; // Click was outside map display area
            }

            // Convert to normalized coordinates (0-1) within the map rect
            Vector2 normalizedPos = new Vector2(
                (localPos.x / mapDisplayRect.rect.width) + 0.5f,
                (localPos.y / mapDisplayRect.rect.height) + 0.5f
            );

            // Clamp to 0-1 range
            normalizedPos.x = Mathf.Clamp01(normalizedPos.x);
            // Clamping pins a click just past the edge to the map border instead of a viewport
            // point off screen. Example: localPos.x = 60 on a 100 wide rect gives 1.1, clamped to
            // 1.
            normalizedPos.y = Mathf.Clamp01(normalizedPos.y);

            // Convert normalized coords to world position in map render camera space
            Vector3 worldPoint = mapCamera.ViewportToWorldPoint(
                new Vector3(normalizedPos.x, normalizedPos.y, 0f)
            );

            if (showDebugRays)
            {
                Debug.DrawRay(worldPoint, Vector3.forward * 10f, Color.red, 2f); // Debug ray
            }

            // Only the XY of worldPoint matters here, since Physics2D ignores Z.
            RaycastForLocation(worldPoint);
        }

        /// <summary>
        /// Raycast from world point to find MapLocationMarker
        /// </summary>
        private void RaycastForLocation(Vector3 worldPoint)
        {
            // Perform 2D raycast at this world position
            RaycastHit2D hit = Physics2D.Raycast(worldPoint, Vector2.zero);

            // A zero direction makes the raycast a point test, so only a collider under that exact
            // point is hit.
            if (hit.collider != null)
            {
                MapLocationMarker marker = hit.collider.GetComponent<MapLocationMarker>();
                // Markers without data are skipped so the info panel never receives null.
                if (marker != null && marker.LocationData != null)
                {
                    HandleLocationClicked(marker);
                }
            }
        }

        /// <summary>
        /// Handle click on a map location - show its info panel
        /// </summary>
        private void HandleLocationClicked(MapLocationMarker marker)
        {
            if (mapController != null)
            {
                mapController.ShowInfoPanel(marker.LocationData);
            }
            else
            {
                Log.W($"[MapClickHandler] MapController not assigned, cannot show info panel");
            }
        }

        /// <summary>
        /// Convert a screen position to a world position in map render camera space
        /// </summary>
        public Vector3 ScreenToMapWorld(Vector2 screenPosition)
        {
            // Callers get Vector3.zero both on missing references and for a point mapping to the
            // world origin, so zero cannot be told apart.
            if (mapCamera == null || mapDisplayRect == null)
                return Vector3.zero;

            // Convert screen to local position
            Vector2 localPos;
            // A null camera suits an overlay canvas only, and the result is not clamped, so points
            // outside the rect give viewport values outside 0-1.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                mapDisplayRect,
                screenPosition,
                null,
                out localPos
            );

            // Normalize to 0-1
            Vector2 normalizedPos = new Vector2(
                (localPos.x / mapDisplayRect.rect.width) + 0.5f,
                (localPos.y / mapDisplayRect.rect.height) + 0.5f
            );

            // Convert to world space
            return mapCamera.ViewportToWorldPoint(new Vector3(normalizedPos.x, normalizedPos.y, 0f));
        }
    }
}
