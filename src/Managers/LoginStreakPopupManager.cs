using UnityEngine;
using UnityEngine.UI;
using LorlaVo.API;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Shows the login-streak popup (LoginStreakPopupController) when the player's data says the
    /// 7-day login streak is completed (UserData.login_streak_completed), once per player per
    /// session. It listens to every user-data load of PlayerDataManager, so callers only need to
    /// read Instance before the data arrives; it creates itself on first use and survives scene
    /// loads, with its own overlay canvas for the popup.
    /// </summary>
    public class LoginStreakPopupManager : MonoBehaviour
    {
        #region Singleton

        private static LoginStreakPopupManager _instance;

        /// <summary>
        /// Creates the manager on first access; reading it is how the scenes make sure it exists.
        /// </summary>
        public static LoginStreakPopupManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("LoginStreakPopupManager");
                    _instance = go.AddComponent<LoginStreakPopupManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        #endregion

        #region Configuration

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/LoginStreakPopup";

        #endregion

        #region Private Fields

        private const string POPUP_ID = "LoginStreakPopup";

        /// <summary>Length of the login streak cycle, as the popup and the promo panel show it.</summary>
        private const int STREAK_DAYS = 7;

        /// <summary>
        /// Reward of each day of the cycle (index = day - 1), the same table the login-streak promo
        /// panel lists.
        /// </summary>
        private static readonly (string rewardType, long amount)[] STREAK_REWARDS =
        {
            ("chips", 1000),
            ("chips", 2000),
            ("gems", 800),
            ("chips", 2000),
            ("action_points", 2000),
            ("gems", 1200),
            ("chips", 5000),
        };

        // Kept from OnEnable so OnDisable does not create a PlayerDataManager during teardown.
        private PlayerDataManager playerData;
        private GameObject popupPrefab;
        private LoginStreakPopupController currentPopup;
        private Canvas popupCanvas;
        private RectTransform popupSafeArea;

        /// <summary>Player the popup was already shown to in this session; 0 when none.</summary>
        private int shownForUserId;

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
            if (_instance == this)
            {
                _instance = null;
            }
        }

        #endregion

        #region Streak Data

        private void HandleUserDataLoaded(UserData userData)
        {
            if (userData == null) return;

            // The user data only says whether the streak is complete, so the day count is either
            // the whole cycle or none.
            playerData.LoginStreakDaysCompleted = userData.login_streak_completed ? STREAK_DAYS : 0;

            if (!userData.login_streak_completed) return;

            // Every scene that refreshes the user data raises this again; the popup is shown once
            // per player per session.
            if (shownForUserId == userData.id) return;
            shownForUserId = userData.id;

            ShowPopup(playerData.LoginStreakDaysCompleted);
        }

        #endregion

        #region Popup Display

        private void ShowPopup(int daysCompleted)
        {
            EnsurePopupInstance();
            if (currentPopup == null)
            {
                Log.E("[LoginStreakPopupManager] Cannot show popup - failed to create instance");
                return;
            }

            var (rewardType, amount) = STREAK_REWARDS[daysCompleted - 1];
            currentPopup.Show(daysCompleted, daysCompleted, rewardType, amount);
        }

        private void EnsurePopupInstance()
        {
            if (currentPopup != null) return;

            if (popupPrefab == null)
            {
                popupPrefab = Resources.Load<GameObject>(popupResourcesPath);
                if (popupPrefab == null)
                {
                    Log.E($"[LoginStreakPopupManager] Failed to load popup prefab from Resources: {popupResourcesPath}");
                    return;
                }
            }

            EnsurePopupCanvas();

            GameObject popupObject = Instantiate(popupPrefab);
            popupObject.name = POPUP_ID;

            RectTransform popupRT = popupObject.GetComponent<RectTransform>();
            if (popupRT != null)
            {
                popupRT.SetParent(popupSafeArea, false);
                // Top-centre anchor and pivot: the popup slides down from above the top edge to
                // y = 0, keeping the x set here.
                popupRT.anchorMin = new Vector2(0.5f, 1f);
                popupRT.anchorMax = new Vector2(0.5f, 1f);
                popupRT.pivot = new Vector2(0.5f, 1f);
                popupRT.anchoredPosition = Vector2.zero;
            }
            else
            {
                popupObject.transform.SetParent(popupSafeArea, false);
            }

            currentPopup = popupObject.GetComponent<LoginStreakPopupController>();
            if (currentPopup == null)
            {
                Log.E("[LoginStreakPopupManager] Prefab missing LoginStreakPopupController!");
                Destroy(popupObject);
                return;
            }

            // The instance is kept and reused; Show activates it and it hides itself when done.
            popupObject.SetActive(false);
        }

        private void EnsurePopupCanvas()
        {
            if (popupCanvas != null) return;

            GameObject canvasGO = new GameObject("LoginStreakPopupCanvas");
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
