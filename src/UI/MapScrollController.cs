using UnityEngine;
using UnityEngine.EventSystems;

namespace LorlaVo.UI
{
    /// <summary>
    /// Handles camera panning and zooming for map scenes.
    /// Supports mouse drag, scroll wheel zoom, touch pinch zoom, and touch panning.
    /// Attach to the map scene's main camera or a controller on the camera.
    /// </summary>
    public class MapScrollController : MonoBehaviour, IDragHandler, IScrollHandler
    {
        /// <summary>
        /// Bounds are centered on the world origin: a size of 100 by 100 gives a camera range of
        /// -50 to 50 on each axis.
        /// </summary>
        [Header("Map Bounds (World Units)")]
        [Tooltip("Total size of the map in world units")]
        [SerializeField] private Vector2 mapSize = new Vector2(100f, 100f);
        
        [Header("Pan Settings")]
        [SerializeField] private float panSpeed = 1f;
        
        [Header("Zoom Settings")]
        [SerializeField] private float minZoom = 5f;
        [SerializeField] private float maxZoom = 50f;
        [SerializeField] private float zoomSpeed = 2f;
        [SerializeField] private float pinchZoomSpeed = 0.01f;
        
        [Header("References")]
        [SerializeField] private Camera mapCamera;
        
        // Calculated bounds
        private Vector2 mapMin;
        private Vector2 mapMax;
        
        // Touch tracking for pinch/zoom
        private int activeTouchCount;
        private float lastPinchDistance;

        private void Awake()
        {
            CalculateBounds();
        }
        
        /// <summary>
        /// Recomputing here keeps the bounds in step with mapSize edits in the Inspector without
        /// entering Play mode.
        /// </summary>
        private void OnValidate()
        {
            CalculateBounds();
        }
        
        private void CalculateBounds()
        {
            mapMin = -mapSize / 2f;
            mapMax = mapSize / 2f;
        }

        private void Update()
        {
            HandlePinchZoom();
        }

        /// <summary>
        /// Called when a drag event is detected (mouse drag or touch drag).
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (!enabled || mapCamera == null)
            {
                return;
            }

            // Skip drag for multi-touch (pinch zoom handled separately)
            if (Input.touchCount >= 2)
            {
                return;
            }

            // Calculate pan delta in world units
            float zoomLevel = mapCamera.orthographicSize * 2f / Screen.height;
            // The delta is negated so the map follows the finger: dragging right moves the camera
            // left.
            Vector3 delta = new Vector3(
                -eventData.delta.x * zoomLevel * panSpeed,
                -eventData.delta.y * zoomLevel * panSpeed,
                0f
            );

            MoveCamera(delta);
        }

        /// <summary>
        /// Called when scroll wheel is scrolled.
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            if (!enabled || mapCamera == null)
            {
                return;
            }

            // Wheel up gives a positive y, which shrinks the orthographic size and zooms in.
            float scrollDelta = eventData.scrollDelta.y;
            Zoom(-scrollDelta * zoomSpeed);
        }

        /// <summary>
        /// Handles pinch-to-zoom on mobile devices.
        /// </summary>
        private void HandlePinchZoom()
        {
            if (!enabled)
            {
                return;
            }

            if (Input.touchCount == 2)
            {
                Touch touch0 = Input.GetTouch(0);
                Touch touch1 = Input.GetTouch(1);

                float currentDistance = Vector2.Distance(touch0.position, touch1.position);

                // On the first frame with two fingers there is no previous distance, so it is only
                // recorded; without this the zoom would jump by the full finger gap.
                if (activeTouchCount != 2)
                {
                    lastPinchDistance = currentDistance;
                    activeTouchCount = 2;
                    return;
                }

                // Fingers moving apart make this negative, shrinking the orthographic size and
                // zooming in.
                float deltaDistance = lastPinchDistance - currentDistance;
                Zoom(deltaDistance * pinchZoomSpeed);

                lastPinchDistance = currentDistance;
            }
            else
            {
                // Any count other than two resets the tracking, so lifting one finger and putting
                // it back starts a fresh pinch.
                activeTouchCount = Input.touchCount;
            }
        }

        /// <summary>
        /// Moves the camera by delta, clamping to map bounds.
        /// </summary>
        private void MoveCamera(Vector3 delta)
        {
            // Z is carried over unchanged so the camera keeps its depth in front of the map.
            Vector3 newPos = mapCamera.transform.position + delta;
            newPos.x = Mathf.Clamp(newPos.x, mapMin.x, mapMax.x);
            newPos.y = Mathf.Clamp(newPos.y, mapMin.y, mapMax.y);
            mapCamera.transform.position = newPos;
        }

        /// <summary>
        /// Zooms the camera by adjusting orthographic size.
        /// </summary>
        private void Zoom(float amount)
        {
            if (mapCamera == null)
            {
                return;
            }

            mapCamera.orthographicSize = Mathf.Clamp(
                mapCamera.orthographicSize + amount,
                minZoom,
                maxZoom
            );
        }

        /// <summary>
        /// Centers the camera on a specific world position.
        /// </summary>
        /// <param name="worldPosition">Target world position.</param>
        public void CenterOn(Vector2 worldPosition)
        {
            if (mapCamera == null)
            {
                return;
            }

            Vector3 newPos = mapCamera.transform.position;
            newPos.x = Mathf.Clamp(worldPosition.x, mapMin.x, mapMax.x);
            newPos.y = Mathf.Clamp(worldPosition.y, mapMin.y, mapMax.y);
            mapCamera.transform.position = newPos;
        }

        /// <summary>
        /// Sets the camera zoom level.
        /// </summary>
        /// <param name="orthographicSize">Target orthographic size.</param>
        public void SetZoom(float orthographicSize)
        {
            if (mapCamera == null)
            {
                return;
            }

            mapCamera.orthographicSize = Mathf.Clamp(orthographicSize, minZoom, maxZoom);
        }

        /// <summary>
        /// Resets camera to center of map with middle zoom level.
        /// </summary>
        public void ResetView()
        {
            if (mapCamera == null)
            {
                return;
            }

            mapCamera.transform.position = new Vector3(0f, 0f, mapCamera.transform.position.z);
            // The midpoint of the default zoom range of 5 to 50 is 27.5.
            mapCamera.orthographicSize = (minZoom + maxZoom) / 2f;
        }
    }
}
