using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Log = LorlaVo.Utilities.Log;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Loads the game's scenes, optionally behind a fade to black. Creates itself on first use and
    /// survives scene loads, so the fade overlay stays on screen while the next scene loads.
    /// </summary>
    public class SceneTransitionManager : MonoBehaviour
    {
        private static SceneTransitionManager _instance;

        public static SceneTransitionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("SceneTransitionManager");
                    _instance = go.AddComponent<SceneTransitionManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private const string LOGIN_SCENE = "LoginScene";
        private const string WELCOME_CHOICE_SCENE = "WelcomeChoice";
        private const string MAIN_HUB_SCENE = "MainHub";

        // Drawn above every other overlay canvas in the game.
        private const int FADE_CANVAS_SORTING_ORDER = 32767;

        [SerializeField] private float fadeDuration = 0.3f;

        private CanvasGroup fadeGroup;
        private bool isTransitioning;
        private Coroutine fadeRoutine;

        private void Awake()
        {
            // A second copy removes itself so only one manager loads scenes.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        #region Loading

        /// <summary>
        /// Loads the scene. With fadeEffect the screen fades to black, the scene loads, and the
        /// screen fades back in; without it the scene loads at the start of the next frame.
        /// A request made while a fade transition is leaving the current scene is ignored; once the
        /// new scene has loaded, a request cuts its fade-in short.
        /// </summary>
        public void LoadScene(string sceneName, bool fadeEffect = true)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                Log.E("[SceneTransitionManager] LoadScene called without a scene name");
                return;
            }

            if (isTransitioning)
            {
                Log.W($"[SceneTransitionManager] Transition already running; ignoring load of {sceneName}");
                return;
            }

            Log.D($"[SceneTransitionManager] Loading {sceneName} (fade: {fadeEffect})");

            if (fadeEffect)
            {
                if (fadeRoutine != null) StopCoroutine(fadeRoutine);
                fadeRoutine = StartCoroutine(FadeAndLoad(sceneName));
            }
            else
            {
                SceneManager.LoadScene(sceneName);
            }
        }

        private IEnumerator FadeAndLoad(string sceneName)
        {
            isTransitioning = true;
            EnsureFadeOverlay();
            fadeGroup.gameObject.SetActive(true);
            fadeGroup.blocksRaycasts = true;

            yield return Fade(0f, 1f);

            AsyncOperation load = SceneManager.LoadSceneAsync(sceneName);
            while (!load.isDone)
            {
                yield return null;
            }
            isTransitioning = false;

            yield return Fade(1f, 0f);

            fadeGroup.blocksRaycasts = false;
            // The overlay's canvas is there only while a fade shows, so no other canvas is taken for it.
            fadeGroup.gameObject.SetActive(false);
            fadeRoutine = null;
        }

        private IEnumerator Fade(float from, float to)
        {
            float elapsed = 0f;
            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                fadeGroup.alpha = Mathf.Lerp(from, to, elapsed / fadeDuration);
                yield return null;
            }
            fadeGroup.alpha = to;
        }

        /// <summary>Builds the full-screen black overlay under this object on first use.</summary>
        private void EnsureFadeOverlay()
        {
            if (fadeGroup != null) return;

            var canvasObj = new GameObject("SceneFadeCanvas");
            canvasObj.transform.SetParent(transform, false);

            var canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = FADE_CANVAS_SORTING_ORDER;
            canvasObj.AddComponent<GraphicRaycaster>();

            fadeGroup = canvasObj.AddComponent<CanvasGroup>();
            fadeGroup.alpha = 0f;
            fadeGroup.blocksRaycasts = false;

            var imageObj = new GameObject("FadeImage", typeof(RectTransform));
            imageObj.transform.SetParent(canvasObj.transform, false);
            var rect = imageObj.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var image = imageObj.AddComponent<Image>();
            image.color = Color.black;
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Sends a player who has just signed in on: to the welcome flow (starting at the
        /// WelcomeChoice screen) while they have not completed it, otherwise to the MainHub.
        /// </summary>
        public void NavigatePostLogin()
        {
            if (!PlayerDataManager.Instance.WelcomeCompleted)
            {
                LoadScene(WELCOME_CHOICE_SCENE, false);
            }
            else
            {
                LoadScene(MAIN_HUB_SCENE);
            }
        }

        public void GoToLoginScene()
        {
            LoadScene(LOGIN_SCENE);
        }

        public void ReturnToMainHub()
        {
            LoadScene(MAIN_HUB_SCENE);
        }

        public void GoToPurchaseScene()
        {
            LoadScene("PurchaseScene");
        }

        public void GoToSeasonPassScene()
        {
            LoadScene("SeasonPass");
        }

        public void GoToDailyActionScene()
        {
            LoadScene("DailyAction");
        }

        public void GoToLeaderboardScene()
        {
            LoadScene("LeaderBoardScene");
        }

        public void GoToPlayerPersonalisationScene()
        {
            LoadScene("PlayerPersonalisationScene");
        }

        public void GoToSettingsScene()
        {
            LoadScene("SettingsScene");
        }

        public void GoToPokerScene()
        {
            LoadScene("PokerScene");
        }

        public void GoToBlackjackScene()
        {
            LoadScene("BlackjackScene");
        }

        public void GoToPlinkoScene()
        {
            LoadScene("PlinkoScene");
        }

        public void GoToPowerPumpScene()
        {
            LoadScene("PowerPumpScene");
        }

        public void GoToSlotMachine()
        {
            LoadScene("SlotMachineScene");
        }

        public void GoToSportsBettingScene()
        {
            LoadScene("SportsBettingScene");
        }

        #endregion
    }
}
