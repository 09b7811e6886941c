/*
 * Routes UI button events to navigation. Each handler plays a click sound through AudioManager
 * when one exists, then asks SceneTransitionManager to change scene or opens an overlay. The
 * burger menu and the map are overlays built from prefabs when first needed, and each is put on a
 * screen-space overlay canvas. The burger menu's sorting order of 100 places it above the map's
 * 50. The map handlers use the inspector-assigned scene instance first and only search the scene
 * when none is assigned.
 */
using UnityEngine;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Helper class for navigation buttons that can be wired to UI events.
    /// Attach to UIManager or a dedicated navigation controller.
    /// </summary>
    public class NavigationHelper : MonoBehaviour
    {
        [Header("Prefab References")]
        [SerializeField] private GameObject burgerMenuPrefab;
        /// <summary>
        /// Used only when mapInstance is unassigned and no active MapController is found in the
        /// scene.
        /// </summary>
        [SerializeField] private GameObject mapPrefab;
        
        [Header("Map Reference (Scene Instance)")]
        [Tooltip("Reference to Map instance in the scene (alternative to prefab instantiation)")]
        [SerializeField] private MapController mapInstance;

        /// <summary>Opens the burger menu from a scene's own button, through the scene's NavigationHelper (one is made
        /// when the scene has none).</summary>
        public static void OpenSceneBurgerMenu()
        {
            // A helper created here has no prefab fields set, so OpenBurgerMenu falls back to
            // loading the menu from Resources.
            var navHelper = FindObjectOfType<NavigationHelper>();
            if (navHelper == null) navHelper = new GameObject("NavigationHelper").AddComponent<NavigationHelper>();
            navHelper.OpenBurgerMenu();
        }

        public void OpenBurgerMenu()
        {
            // The sound plays before any check, so a click is still heard when the menu is already
            // open or the prefab cannot be found.
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg", 1f);
            }

            GameObject prefab = burgerMenuPrefab;
            
            if (prefab == null)
            {
                // Resources.Load looks under a Resources folder and returns null when the asset is
                // absent, in which case the method logs and stops.
                prefab = Resources.Load<GameObject>("Prefabs/BurgerMenu");
                if (prefab == null)
                {
                    Utilities.Log.E("NavigationHelper: BurgerMenu prefab not found! Please assign it or place at Resources/Prefabs/BurgerMenu");
                    return;
                }
            }

            // Check if already exists
            if (FindObjectOfType<BurgerMenuController>() != null)
            {
                // This allows one menu at a time: any active BurgerMenuController blocks a second
                // instance. The check runs after the prefab lookup, so a missing prefab is
                // reported even when a menu is already open.
                return; // Already open
            }

            GameObject menuObj = Instantiate(prefab);
            Canvas canvas = menuObj.GetComponent<Canvas>();
            if (canvas == null)
            {
                // Adding a Canvas when the prefab root lacks one means the overlay settings below
                // can always be applied.
                canvas = menuObj.AddComponent<Canvas>();
            }
            // An overlay canvas draws over every camera's output, and the higher sortingOrder of
            // 100 keeps the burger menu above the map overlay at 50.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
        }

        public void GoToMainHub()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            SceneTransitionManager.Instance.ReturnToMainHub();
        }

        public void GoToDailyAction()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            SceneTransitionManager.Instance.GoToDailyActionScene();
        }

        /// <summary>
        /// Unlike most handlers here, this one and GoToLeaderboard go straight to the transition
        /// without a click sound.
        /// </summary>
        public void GoToPurchase()
        {
            SceneTransitionManager.Instance.GoToPurchaseScene();
        }

        public void GoToSeasonPass()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            SceneTransitionManager.Instance.GoToSeasonPassScene();
        }

        public void GoToLeaderboard()
        {
            SceneTransitionManager.Instance.GoToLeaderboardScene();
        }

        public void GoToPlayerPersonalisation()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            SceneTransitionManager.Instance.GoToPlayerPersonalisationScene();
        }

        public void GoToPoker()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            SceneTransitionManager.Instance.GoToPokerScene();
        }

        public void GoToBlackjack()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            SceneTransitionManager.Instance.GoToBlackjackScene();
        }

        public void GoToPlinko()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            SceneTransitionManager.Instance.GoToPlinkoScene();
        }

        public void GoToSettings()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            SceneTransitionManager.Instance.GoToSettingsScene();
        }

        public void OpenMap()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }

            // Prefer scene instance if assigned
            if (mapInstance != null)
            {
                mapInstance.ShowMap();
                // Returning here skips the prefab path entirely, so the assigned instance is never
                // duplicated.
                return;
            }

            // Alternative: use prefab assigned in inspector
            GameObject prefab = mapPrefab;
            if (prefab == null)
            {
                // When no prefab is assigned, the method stops here without searching the scene,
                // because the check comes before FindObjectOfType.
                Utilities.Log.E("NavigationHelper: Map prefab not assigned and mapInstance is null. Either assign mapPrefab in Inspector or assign mapInstance to the Map in the scene.");
                return;
            }

            // Check if already exists in scene
            MapController existingMap = FindObjectOfType<MapController>();
            if (existingMap != null)
            {
                // An existing map is shown again rather than a second one being created.
                // FindObjectOfType returns only active objects by default, so an inactive map is
                // not found at this point.
                existingMap.ShowMap();
                return;
            }

            GameObject mapObj = Instantiate(prefab);
            Canvas canvas = mapObj.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = mapObj.AddComponent<Canvas>();
            }
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
        }

        public void CloseMap()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
            
            // First try the assigned scene instance
            if (mapInstance != null)
            {
                mapInstance.CloseMap();
                return;
            }
            
            // Fall back to finding an active instance
            MapController map = FindObjectOfType<MapController>();
            // If no active map exists, nothing happens beyond the click sound.
            if (map != null)
            {
                map.CloseMap();
            }
        }

        public void ToggleMap()
        {
            // First try the assigned scene instance
            if (mapInstance != null)
            {
                // activeSelf reads the object's own flag, not whether its parents are active, and
                // it alone decides between closing and showing.
                if (mapInstance.gameObject.activeSelf)
                {
                    mapInstance.CloseMap();
                }
                else
                {
                    mapInstance.ShowMap();
                }
                return;
            }
            
            // Fall back to finding an active instance
            MapController map = FindObjectOfType<MapController>();
            if (map != null && map.gameObject.activeSelf)
            {
                // This calls MapController.CloseMap directly, so closing through ToggleMap plays
                // no click sound. The open branch plays one through OpenMap.
                map.CloseMap();
            }
            else
            {
                OpenMap();
            }
        }
    }
}
