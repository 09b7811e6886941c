using UnityEngine;
using UnityEngine.UI;
using LorlaVo.API;
using LorlaVo.SeasonPass;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Introduces a new season: when the player's season pass data (/season-pass/current) names a
    /// season this player has not been introduced to on this device, it shows the season intro
    /// popup once, whose button opens the season pass. It checks on each user-data load of
    /// PlayerDataManager, once per player per session; it creates itself on first use and
    /// survives scene loads, with its own overlay canvas for the popup.
    /// </summary>
    public class SeasonIntroPopupManager : MonoBehaviour
    {
        #region Singleton

        private static SeasonIntroPopupManager _instance;

        /// <summary>
        /// Creates the manager on first access; reading it is how the hub makes sure it exists.
        /// </summary>
        public static SeasonIntroPopupManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("SeasonIntroPopupManager");
                    _instance = go.AddComponent<SeasonIntroPopupManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        #endregion

        #region Configuration

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/SeasonIntroPopup";

        #endregion

        #region Private Fields

        private const string POPUP_ID = "SeasonIntroPopup";

        /// <summary>PlayerPrefs key prefix; the value is the id of the last season introduced to the player.</summary>
        private const string SEEN_SEASON_KEY_PREFIX = "SeasonIntro_LastSeason_";

        // Kept from OnEnable so OnDisable does not create a PlayerDataManager during teardown.
        private PlayerDataManager playerData;
        private SeasonPassAPIClient seasonPassAPI;
        private GameObject popupPrefab;
        private GeneralNotificationController currentPopup;
        private Canvas popupCanvas;
        private RectTransform popupSafeArea;

        /// <summary>Player the season was already checked for in this session; 0 when none.</summary>
        private int checkedForUserId;

        #endregion

        #region Unity Lifecycle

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

        private void OnEnable()
        {
            playerData = PlayerDataManager.Instance;
            playerData.OnUserDataLoaded.AddListener(HandleUserDataLoaded);
        }

        /// <summary>
        /// Data loaded before the manager existed is checked once here.
        /// </summary>
        private void Start()
        {
            if (playerData != null && playerData.CurrentPlayerData != null)
            {
                HandleUserDataLoaded(playerData.CurrentPlayerData);
            }
        }

        private void OnDisable()
        {
            if (playerData != null)
            {
                playerData.OnUserDataLoaded.RemoveListener(HandleUserDataLoaded);
            }
        }

        private void OnDestroy()
        {
            if (seasonPassAPI != null)
            {
                seasonPassAPI.OnSeasonPassDataReceived.RemoveListener(HandleSeasonPassData);
                seasonPassAPI.OnSeasonPassError.RemoveListener(HandleSeasonPassError);
            }

            if (_instance == this)
            {
                _instance = null;
            }
        }

        #endregion

        #region Season Data

        private void HandleUserDataLoaded(UserData userData)
        {
            if (userData == null) return;

            // Every scene that refreshes the user data raises this again; the season is checked
            // once per player per session.
            if (checkedForUserId == userData.id) return;
            checkedForUserId = userData.id;

            if (seasonPassAPI == null)
            {
                APIConfig config = Resources.Load<APIConfig>("APIConfig");
                if (config == null)
                {
                    Log.E("[SeasonIntroPopupManager] APIConfig not found in Resources");
                    return;
                }

                seasonPassAPI = new SeasonPassAPIClient(config);
                seasonPassAPI.OnSeasonPassDataReceived.AddListener(HandleSeasonPassData);
                seasonPassAPI.OnSeasonPassError.AddListener(HandleSeasonPassError);
            }

            seasonPassAPI.LoadSeasonPassData();
        }

        private void HandleSeasonPassData(SeasonPassData data)
        {
            if (data == null || string.IsNullOrEmpty(data.seasonId)) return;

            string key = SEEN_SEASON_KEY_PREFIX + checkedForUserId;
            if (PlayerPrefs.GetString(key, "") == data.seasonId) return;

            PlayerPrefs.SetString(key, data.seasonId);
            PlayerPrefs.Save();

            ShowPopup(data);
        }

        private void HandleSeasonPassError(string error)
        {
            Log.W($"[SeasonIntroPopupManager] Season data not loaded: {error}");
        }

        #endregion

        #region Popup Display

        private void ShowPopup(SeasonPassData data)
        {
            EnsurePopupInstance();
            if (currentPopup == null)
            {
                Log.E("[SeasonIntroPopupManager] Cannot show popup - failed to create instance");
                return;
            }

            string seasonName = !string.IsNullOrEmpty(data.seasonName) ? data.seasonName : "A new season";
            string message = $"{seasonName} has begun!\n{data.totalDays} days to climb the Season Pass.";
            currentPopup.ShowWithButton(message, "SEASON PASS", OpenSeasonPass);
        }

        private void OpenSeasonPass()
        {
            SceneTransitionManager.Instance?.GoToSeasonPassScene();
        }

        private void EnsurePopupInstance()
        {
            if (currentPopup != null) return;

            if (popupPrefab == null)
            {
                popupPrefab = Resources.Load<GameObject>(popupResourcesPath);
                if (popupPrefab == null)
                {
                    Log.E($"[SeasonIntroPopupManager] Failed to load popup prefab from Resources: {popupResourcesPath}");
                    return;
                }
            }

            EnsurePopupCanvas();

            GameObject popupObject = Instantiate(popupPrefab, popupSafeArea, false);
            popupObject.name = POPUP_ID;

            currentPopup = popupObject.GetComponent<GeneralNotificationController>();
            if (currentPopup == null)
            {
                // A prefab without the controller gets one wired by child names, as
                // GeneralNotificationController.ShowNotification does.
                currentPopup = popupObject.AddComponent<GeneralNotificationController>();
                currentPopup.AutoWireReferences();
            }
        }

        private void EnsurePopupCanvas()
        {
            if (popupCanvas != null) return;

            GameObject canvasGO = new GameObject("SeasonIntroPopupCanvas");
            canvasGO.transform.SetParent(transform);

            popupCanvas = canvasGO.AddComponent<Canvas>();
            popupCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            popupCanvas.sortingOrder = 1000;

            CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(874, 402); // Landscape mode
            scaler.matchWidthOrHeight = 0.5f;

            canvasGO.AddComponent<GraphicRaycaster>();

            // Safe area wrapper keeps the popup clear of notches
            GameObject sa = new GameObject("SafeArea", typeof(RectTransform));
            popupSafeArea = sa.GetComponent<RectTransform>();
            popupSafeArea.SetParent(canvasGO.transform, false);
            popupSafeArea.anchorMin = Vector2.zero;
            popupSafeArea.anchorMax = Vector2.one;
            popupSafeArea.offsetMin = Vector2.zero;
            popupSafeArea.offsetMax = Vector2.zero;
            sa.AddComponent<SafeAreaFitter>();
        }

        #endregion
    }
}
