using UnityEngine;
using UnityEngine.UI;
using LorlaVo.API;
using LorlaVo.SeasonPass;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Offers Inside Track: when the player's season pass data (/season-pass/current) says the
    /// player does not own Inside Track, it shows the Inside Track promo popup, whose button opens
    /// the store where it is sold. It checks on the first user-data load of PlayerDataManager for
    /// each player in a session, so the promo shows at most once per session; it creates itself
    /// on first use and survives scene loads, with its own overlay canvas for the popup.
    /// </summary>
    public class InsideTrackPromoPopupManager : MonoBehaviour
    {
        #region Singleton

        private static InsideTrackPromoPopupManager _instance;

        /// <summary>
        /// Creates the manager on first access; reading it is how the hub makes sure it exists.
        /// </summary>
        public static InsideTrackPromoPopupManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("InsideTrackPromoPopupManager");
                    _instance = go.AddComponent<InsideTrackPromoPopupManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        #endregion

        #region Configuration

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/InsideTrackPromoPopup";

        #endregion

        #region Private Fields

        private const string POPUP_ID = "InsideTrackPromoPopup";

        // Kept from OnEnable so OnDisable does not create a PlayerDataManager during teardown.
        private PlayerDataManager playerData;
        private SeasonPassAPIClient seasonPassAPI;
        private GameObject popupPrefab;
        private GeneralNotificationController currentPopup;
        private Canvas popupCanvas;
        private RectTransform popupSafeArea;

        /// <summary>Player the ownership was already checked for in this session; 0 when none.</summary>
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

            // Every scene that refreshes the user data raises this again; ownership is checked
            // once per player per session.
            if (checkedForUserId == userData.id) return;
            checkedForUserId = userData.id;

            if (seasonPassAPI == null)
            {
                APIConfig config = Resources.Load<APIConfig>("APIConfig");
                if (config == null)
                {
                    Log.E("[InsideTrackPromoPopupManager] APIConfig not found in Resources");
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
            if (data == null || data.hasInsideTrack) return;

            ShowPopup();
        }

        private void HandleSeasonPassError(string error)
        {
            Log.W($"[InsideTrackPromoPopupManager] Season data not loaded: {error}");
        }

        #endregion

        #region Popup Display

        private void ShowPopup()
        {
            EnsurePopupInstance();
            if (currentPopup == null)
            {
                Log.E("[InsideTrackPromoPopupManager] Cannot show popup - failed to create instance");
                return;
            }

            currentPopup.ShowWithButton("Get the Inside Track and unlock its Season Pass rewards.", "GET INSIDE TRACK", OpenStore);
        }

        private void OpenStore()
        {
            SceneTransitionManager.Instance?.GoToPurchaseScene();
        }

        private void EnsurePopupInstance()
        {
            if (currentPopup != null) return;

            if (popupPrefab == null)
            {
                popupPrefab = Resources.Load<GameObject>(popupResourcesPath);
                if (popupPrefab == null)
                {
                    Log.E($"[InsideTrackPromoPopupManager] Failed to load popup prefab from Resources: {popupResourcesPath}");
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

            GameObject canvasGO = new GameObject("InsideTrackPromoPopupCanvas");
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
