using UnityEngine;
using LorlaVo.Data;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Represents a clickable marker on the map tilemap that launches a specific mini-game.
    /// Attach to GameObjects with map building sprites.
    /// Shows game icons for all available games when location has multiple games.
    /// Requires a Collider2D component for click detection.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class MapLocationMarker : MonoBehaviour
    {
        [Header("Location Data")]
        [SerializeField] private MapLocationData locationData;
        
        [Header("Visual Components")]
        [SerializeField] private SpriteRenderer buildingSprite;
        [SerializeField] private SpriteRenderer highlightSprite;
        
        [Header("Game Icons")]
        [Tooltip("Vertical offset above the marker center for icons")]
        [SerializeField] private float iconsVerticalOffset = 0.5f;
        [Tooltip("Size of each game icon in world units")]
        [SerializeField] private float iconSize = 0.4f;
        [Tooltip("Horizontal spacing between icons")]
        [SerializeField] private float iconSpacing = 0.5f;
        [Tooltip("Sorting order for icons (should be above tilemap)")]
        [SerializeField] private int iconSortingOrder = 100;
        [Tooltip("Container for game type icons (created automatically if not assigned)")]
        [SerializeField] private Transform iconsContainer;
        
        [Header("Highlight Settings")]
        [SerializeField] private Color normalColor = Color.white;
        [SerializeField] private Color highlightColor = new Color(1f, 1f, 0.7f, 1f);
        
        private Collider2D markerCollider;
        private bool isHighlighted = false;
        private System.Collections.Generic.List<SpriteRenderer> spawnedIcons = new System.Collections.Generic.List<SpriteRenderer>();

        public MapLocationData LocationData => locationData;

        private void Awake()
        {
            markerCollider = GetComponent<Collider2D>();
            if (markerCollider != null)
            {
                markerCollider.isTrigger = true;
            }
        }

        private void Start()
        {
            if (locationData != null)
            {
                Initialize(locationData);
            }
        }

        /// <summary>
        /// Initializes the marker with location data.
        /// </summary>
        /// <param name="data">The location data to use.</param>
        public void Initialize(MapLocationData data)
        {
            locationData = data;
            
            if (data == null)
            {
                return;
            }

            // Update building sprite
            if (buildingSprite != null && data.mapButtonImage != null)
            {
                buildingSprite.sprite = data.mapButtonImage;
            }

            // Update GameObject name for debugging
            gameObject.name = $"Marker_{data.locationId}";
            
            // Update collider size to match sprite
            BoxCollider2D boxCol = markerCollider as BoxCollider2D;
            if (boxCol != null && buildingSprite != null && buildingSprite.sprite != null)
            {
                boxCol.size = buildingSprite.sprite.bounds.size;
            }
            
            // Spawn game icons for all available games
            if (data.HasMultipleGames)
            {
                CreateGameIcons(data.availableGames);
            }
        }
        
        /// <summary>
        /// Creates icons for all available games, positioned above the marker.
        /// </summary>
        private void CreateGameIcons(System.Collections.Generic.List<GameOption> games)
        {
            // Clear previous icons
            ClearGameIcons();
            
            if (games == null || games.Count == 0)
            {
                return;
            }
            
            // Create container for icons if not assigned
            if (iconsContainer == null)
            {
                GameObject container = new GameObject("GameIcons");
                container.transform.SetParent(transform);
                container.transform.localPosition = new Vector3(0f, iconsVerticalOffset, 0f);
                container.transform.localRotation = Quaternion.identity;
                container.transform.localScale = Vector3.one;
                container.layer = gameObject.layer;
                iconsContainer = container.transform;
            }
            
            // Count how many games have valid icons
            int validIconCount = 0;
            foreach (var game in games)
            {
                if (game.gameIcon != null)
                {
                    validIconCount++;
                }
            }
            
            if (validIconCount == 0)
            {
                return;
            }
            
            // Calculate starting X position to center icons horizontally
            float totalWidth = (validIconCount - 1) * iconSpacing;
            float startX = -totalWidth / 2f;
            int currentIndex = 0;
            
            // Create an icon for each available game
            foreach (var game in games)
            {
                if (game.gameIcon == null)
                {
                    continue;
                }
                
                // Create child GameObject for this icon
                GameObject iconObj = new GameObject($"Icon_{game.gameType}");
                iconObj.transform.SetParent(iconsContainer);
                iconObj.transform.localPosition = new Vector3(
                    startX + currentIndex * iconSpacing, 
                    0f, 
                    0f
                );
                iconObj.transform.localRotation = Quaternion.identity;
                iconObj.layer = gameObject.layer;
                
                // Add SpriteRenderer for the icon
                SpriteRenderer iconRenderer = iconObj.AddComponent<SpriteRenderer>();
                iconRenderer.sprite = game.gameIcon;
                iconRenderer.sortingOrder = iconSortingOrder;
                
                // Calculate scale to fit desired icon size
                if (game.gameIcon != null)
                {
                    float spriteMaxSize = game.gameIcon.bounds.size.x;
                    float scale = iconSize / spriteMaxSize;
                    iconObj.transform.localScale = new Vector3(scale, scale, 1f);
                }
                
                // Make unavailable games appear grayed out
                if (!game.isAvailable)
                {
                    iconRenderer.color = new Color(0.5f, 0.5f, 0.5f, 0.7f);
                }
                
                spawnedIcons.Add(iconRenderer);
                currentIndex++;
            }
        }
        
        /// <summary>
        /// Clears all spawned game icons.
        /// </summary>
        private void ClearGameIcons()
        {
            foreach (var icon in spawnedIcons)
            {
                if (icon != null)
                {
                    Destroy(icon.gameObject);
                }
            }
            spawnedIcons.Clear();
        }

        /// <summary>
        /// Sets whether the marker is highlighted.
        /// </summary>
        /// <param name="highlighted">Whether to highlight the marker.</param>
        public void SetHighlighted(bool highlighted)
        {
            isHighlighted = highlighted;
            
            if (buildingSprite != null)
            {
                buildingSprite.color = highlighted ? highlightColor : normalColor;
            }

            if (highlightSprite != null)
            {
                highlightSprite.gameObject.SetActive(highlighted);
            }
        }
        
        /// <summary>
        /// Sets whether the game icons are visible.
        /// </summary>
        /// <param name="visible">Whether to show the icons.</param>
        public void SetIconsVisible(bool visible)
        {
            if (iconsContainer != null)
            {
                iconsContainer.gameObject.SetActive(visible);
            }
        }
        
        /// <summary>
        /// Checks if game icons are currently visible.
        /// </summary>
        public bool AreIconsVisible()
        {
            return iconsContainer != null && iconsContainer.gameObject.activeSelf;
        }

        /// <summary>
        /// Plays the click sound using AudioManager.
        /// </summary>
        public void PlayClickSound()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
        }

        /// <summary>
        /// Gets whether this marker is available to play (location is active).
        /// </summary>
        /// <returns>True if the location is available.</returns>
        public bool IsAvailable()
        {
            return locationData != null && locationData.isAvailable;
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = locationData != null && locationData.isAvailable
                ? new Color(0f, 1f, 0f, 0.3f)
                : new Color(1f, 0f, 0f, 0.3f);

            BoxCollider2D boxCol = markerCollider as BoxCollider2D;
            if (boxCol != null)
            {
                Gizmos.DrawCube(transform.position, boxCol.size);
            }
            else
            {
                Gizmos.DrawSphere(transform.position, 0.5f);
            }

            if (locationData != null)
            {
                #if UNITY_EDITOR
                UnityEditor.Handles.Label(transform.position + Vector3.up * 0.6f, locationData.locationName);
                #endif
            }
        }
    }
}
