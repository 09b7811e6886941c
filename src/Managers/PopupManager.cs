using UnityEngine;
using UnityEngine.UI;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Base of the popup managers that create themselves on first use and survive scene loads,
    /// showing their popups on an overlay canvas of their own (named after the manager, e.g.
    /// LoginStreakPopupCanvas for LoginStreakPopupManager) with a safe-area wrapper.
    /// </summary>
    public abstract class PopupManager<T> : MonoBehaviour where T : PopupManager<T>
    {
        #region Singleton

        private static T _instance;

        /// <summary>
        /// Creates the manager on first access; reading it is how the scenes make sure it exists.
        /// </summary>
        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject(typeof(T).Name);
                    _instance = go.AddComponent<T>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        #endregion

        #region Private Fields

        private GameObject popupPrefab;
        private Canvas popupCanvas;

        /// <summary>Safe-area wrapper on the overlay canvas; set by EnsurePopupCanvas.</summary>
        protected RectTransform PopupSafeArea { get; private set; }

        #endregion

        #region Unity Lifecycle

        protected virtual void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = (T)this;
            DontDestroyOnLoad(gameObject);
        }

        protected virtual void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // The overlay canvas is there only while one of its popups shows (EnsurePopupCanvas turns it on), so no other
        // overlay is put on it.
        private void LateUpdate()
        {
            if (popupCanvas == null || !popupCanvas.gameObject.activeSelf) return;
            foreach (Transform popup in PopupSafeArea)
                if (popup.gameObject.activeSelf) return;
            popupCanvas.gameObject.SetActive(false);
        }

        #endregion

        #region Popup Display

        /// <summary>
        /// The popup prefab at the given Resources path, loaded on first use and kept; null (and
        /// logged) when it is missing.
        /// </summary>
        protected GameObject LoadPopupPrefab(string resourcesPath)
        {
            if (popupPrefab == null)
            {
                popupPrefab = Resources.Load<GameObject>(resourcesPath);
                if (popupPrefab == null)
                {
                    Log.E($"[{typeof(T).Name}] Failed to load popup prefab from Resources: {resourcesPath}");
                }
            }
            return popupPrefab;
        }

        /// <summary>
        /// Instantiates the popup prefab, names it popupId and puts it under the safe area, and
        /// returns its controller; null (and logged) when the prefab or the controller is
        /// missing, in which case the instance is destroyed.
        /// </summary>
        protected TPopup CreatePopup<TPopup>(string resourcesPath, string popupId) where TPopup : Component
        {
            GameObject prefab = LoadPopupPrefab(resourcesPath);
            if (prefab == null) return null;

            EnsurePopupCanvas();

            GameObject popupObject = Instantiate(prefab);
            popupObject.name = popupId;
            popupObject.transform.SetParent(PopupSafeArea, false);

            TPopup popup = popupObject.GetComponent<TPopup>();
            if (popup == null)
            {
                Log.E($"[{typeof(T).Name}] Prefab missing {typeof(TPopup).Name}!");
                Destroy(popupObject);
                return null;
            }
            return popup;
        }

        /// <summary>
        /// The popup's GeneralNotificationController; a prefab without the controller gets one
        /// wired by child names, as GeneralNotificationController.ShowNotification does.
        /// </summary>
        protected static GeneralNotificationController NotificationControllerOf(GameObject popupObject)
        {
            GeneralNotificationController notification = popupObject.GetComponent<GeneralNotificationController>();
            if (notification == null)
            {
                notification = popupObject.AddComponent<GeneralNotificationController>();
                notification.AutoWireReferences();
            }
            return notification;
        }

        protected void EnsurePopupCanvas()
        {
            if (popupCanvas != null)
            {
                popupCanvas.gameObject.SetActive(true);
                return;
            }

            string managerName = typeof(T).Name;
            GameObject canvasGO = new GameObject(managerName.Substring(0, managerName.Length - "Manager".Length) + "Canvas");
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
            PopupSafeArea = sa.GetComponent<RectTransform>();
            PopupSafeArea.SetParent(canvasGO.transform, false);
            PopupSafeArea.anchorMin = Vector2.zero;
            PopupSafeArea.anchorMax = Vector2.one;
            PopupSafeArea.offsetMin = Vector2.zero;
            PopupSafeArea.offsetMax = Vector2.zero;
            sa.AddComponent<SafeAreaFitter>();
        }

        #endregion
    }
}
