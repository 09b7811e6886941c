// The start program's scene table: engine scenes are not written, so opening a scene places the components
// that scene holds and fills their serialized references as the engine's scene loading would, before any
// Awake: APIConfig and other settings from Resources, every other reference a new object of its declared type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.UI;
using LorlaVo.UI.Overlays;
using LorlaVo.UI.Promotions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorlaVo.Host
{
    public static class SceneTable
    {
        public const string FirstScene = "LoginScene";

        /// <summary>Each scene the game opens, with the components that scene holds.</summary>
        public static readonly Dictionary<string, Type[]> Scenes = new Dictionary<string, Type[]>
        {
            ["LoginScene"] = new[] { typeof(EventBus), typeof(WebSocketManager), typeof(AppsFlyerManager), typeof(LoginSceneController) },
            ["WelcomeChoice"] = new[] { typeof(WelcomeChoiceController) },
            ["WelcomeScene1"] = new[] { typeof(WelcomeScene1Controller) },
            ["NewspaperIntro"] = new[] { typeof(NewspaperIntroController) },
            ["VideoIntro"] = new[] { typeof(VideoIntroController) },
            ["WelcomeScene2"] = new[] { typeof(WelcomeScene2Controller) },
            ["WelcomeAvatarSelection"] = new[] { typeof(WelcomeSceneAvatarSelectionController) },
            ["WelcomeScene3"] = new[] { typeof(WelcomeScene3Controller) },
            ["MainHub"] = new[] { typeof(Canvas), typeof(SeasonPassManager), typeof(NavigationHelper), typeof(MainHubController), typeof(PlayerNameDisplay), typeof(GemBalanceDisplay), typeof(ActionPointsDisplay), typeof(AccountDeletionController), typeof(UpdateNoticePanelController), typeof(MainHubGamePanelsController), typeof(MapController), typeof(StockTickerController), typeof(SeasonPassAlertController), typeof(LorlaVo.CRM.PagerButton), typeof(LorlaVo.UI.Social.FriendsPanelController), typeof(LorlaVo.UI.Social.SearchPanelController), typeof(LorlaVo.UI.Social.PlayerProfilePopupManager), typeof(LorlaVo.UI.Stats.StatsPanelController), typeof(LorlaVo.Tutorial.TutorialManager) },
            ["PurchaseScene"] = new[] { typeof(Canvas), typeof(PurchaseSceneController) },
            ["PlayerPersonalisationScene"] = new[] { typeof(PlayerPersonalisationSceneController) },
            ["SeasonPass"] = new[] { typeof(LorlaVo.SeasonPass.SeasonPassController), typeof(NavigationHelper) },
            ["DailyAction"] = new[] { typeof(DailyActionController), typeof(NavigationHelper) },
            ["LeaderBoardScene"] = new[] { typeof(NavigationHelper), typeof(LorlaVo.Scenes.LeaderboardSceneController), typeof(InfoOverlayButtonController) },
            ["BlackjackScene"] = new[] { typeof(Canvas), typeof(LorlaVo.Blackjack.Core.BlackjackGameManager), typeof(LorlaVo.Blackjack.BlackjackSceneController) },
            ["PokerScene"] = new[] { typeof(Canvas), typeof(LorlaVo.Poker.Core.ClientGameStateManager), typeof(LorlaVo.Poker.UI.PlayerInfoPopupManager), typeof(LorlaVo.Poker.Core.PokerSceneController) },
            ["SNGScene"] = new[] { typeof(Canvas), typeof(LorlaVo.Poker.SNG.SNGGameStateManager), typeof(LorlaVo.Poker.UI.PlayerInfoPopupManager), typeof(LorlaVo.Poker.SNG.SNGSceneController) },
            ["RouletteScene"] = new[] { typeof(Canvas), typeof(LorlaVo.Roulette.Core.RouletteGameManager), typeof(LorlaVo.Roulette.UI.RouletteSceneController) },
            ["PlinkoScene"] = new[] { typeof(Canvas), typeof(LorlaVo.Plinko.PlinkoBoardController), typeof(LorlaVo.Plinko.PlinkoGameManager), typeof(LorlaVo.Plinko.PlinkoSceneController), typeof(NavigationHelper) },
            ["PowerPumpScene"] = new[] { typeof(Canvas), typeof(LorlaVo.PowerPump.PowerPumpGameManager), typeof(LorlaVo.PowerPump.PowerPumpUIController), typeof(LorlaVo.PowerPump.PowerPumpSceneController) },
            ["SlotMachineScene"] = new[] { typeof(Canvas), typeof(LorlaVo.Slots.Core.SlotsGameController) },
            ["SportsBettingScene"] = new[] { typeof(Canvas), typeof(LorlaVo.SportsBetting.SportsBettingSceneController), typeof(NavigationHelper) },
        };

        // The store's overlay button, in the hub and in each game whose low-balance prompt opens the store.
        private static readonly (string, string, Type[]) StoreButton = ("PurchaseOverlayButton", "PurchaseOverlayPrefab", new[] { typeof(OverlayButtonController) });

        /// <summary>Objects of their own that a scene holds beside its components, by scene: each named as in the scene,
        /// the Prefabs entry that its prefab field holds, and its components.</summary>
        public static readonly Dictionary<string, (string name, string prefab, Type[] components)[]> Objects = new Dictionary<string, (string, string, Type[])[]>
        {
            ["MainHub"] = new[]
            {
                StoreButton,
                ("DailyActionButton", "DailyActionOverlayPrefab", new[] { typeof(OverlayButtonController), typeof(DailyActionAlertController) }),
                ("LeaderboardOverlayButton", "LeaderboardOverlayPrefab", new[] { typeof(OverlayButtonController) }),
            },
            ["BlackjackScene"] = new[] { StoreButton },
            ["RouletteScene"] = new[] { StoreButton },
            ["PlinkoScene"] = new[] { StoreButton },
            ["SlotMachineScene"] = new[] { StoreButton },
            ["PowerPumpScene"] = new[] { StoreButton },
            ["PokerScene"] = new[] { StoreButton },
        };

        /// <summary>Buttons that a scene or a Resources prefab wires in the inspector to a method of one of its components
        /// (the engine's persistent listeners), by scene or prefab path: the button (the object of that name there, else a
        /// new button beside the component), the component's type and its method.</summary>
        public static readonly Dictionary<string, (string button, Type component, string method)[]> Listeners = new Dictionary<string, (string, Type, string)[]>
        {
            ["MainHub"] = Navigation("GoToDailyAction", "GoToPurchase", "GoToSeasonPass", "GoToLeaderboard", "GoToPlayerPersonalisation", "GoToPoker", "GoToBlackjack", "GoToPlinko", "ToggleMap", "OpenBurgerMenu"),
            ["Prefabs/BurgerMenu"] = Navigation("GoToMainHub", "GoToDailyAction", "GoToPurchase", "GoToSeasonPass", "GoToLeaderboard", "GoToPlayerPersonalisation", "GoToPoker", "GoToBlackjack", "GoToPlinko"),
            ["PlinkoScene"] = new[] { ("backButton", typeof(NavigationHelper), nameof(NavigationHelper.GoToMainHub)) },
            ["SportsBettingScene"] = Navigation("GoToMainHub"),
            ["SeasonPass"] = Navigation("GoToMainHub"),
            ["DailyAction"] = Navigation("GoToMainHub"),
        };

        // NavigationHelper's buttons, each named after its handler.
        private static (string, Type, string)[] Navigation(params string[] handlers) => handlers.Select(h => (h, typeof(NavigationHelper), h)).ToArray();

        /// <summary>Serialized fields that a scene fills only with an object it holds, and else leaves empty, by Owner.field
        /// (Owner the type declaring the field, or the name of the object holding it).</summary>
        public static readonly HashSet<string> SceneOnly = new HashSet<string>
        {
            // NavigationHelper then loads the burger menu from Resources and uses the scene's own map, if it has one.
            "NavigationHelper.burgerMenuPrefab", "NavigationHelper.mapPrefab", "NavigationHelper.mapInstance",
            // The welcome scene's name popup has no confirm or cancel button of its own.
            "editNamePopup.confirmButton", "editNamePopup.cancelButton",
        };

        /// <summary>Components that sit on the object of a scene's component (its GetComponent finds them), by that component's type.</summary>
        public static readonly Dictionary<Type, Type[]> SameObject = new Dictionary<Type, Type[]>
        {
            [typeof(PurchaseSceneController)] = new[] { typeof(PurchaseBalanceAnimator) },
        };

        /// <summary>The prefabs that scenes refer to, by the name of the field that holds them (or by OwnerType.field, which comes
        /// first, where fields of one name hold different prefabs), with the components each holds.</summary>
        public static readonly Dictionary<string, Type[]> Prefabs = new Dictionary<string, Type[]>
        {
            ["leaderboardItemPrefab"] = new[] { typeof(LeaderboardItemController) },
            ["pagerPrefab"] = new[] { typeof(LorlaVo.CRM.PagerController) },
            ["messageItemPrefab"] = new[] { typeof(LorlaVo.CRM.CRMMessageItem) },
            ["messageViewPrefab"] = new[] { typeof(TMPro.TextMeshProUGUI) },
            ["surveyPanelPrefab"] = new[] { typeof(LorlaVo.Survey.SurveyPanelController) },
            ["infoOverlayPrefab"] = new[] { typeof(InfoOverlayController) },
            ["skipIntroOverlayPrefab"] = new[] { typeof(SkipIntroController) },
            ["editNamePopupPrefab"] = new[] { typeof(EditNamePopup) },
            ["itemCardGridCellPrefab"] = new[] { typeof(ItemCardGridCell) },
            ["itemCardPrefab"] = new[] { typeof(ItemCard) },
            ["PackRevealPopupController.itemCardPrefab"] = new[] { typeof(ItemCardController) },
            ["packagePanelPrefab"] = new[] { typeof(PackagePanelController) },
            ["bonusPackagePanelPrefab"] = new[] { typeof(PackagePanelController) },
            ["flashPackagePanelPrefab"] = new[] { typeof(PackagePanelController) },
            ["welcomeBundlePackagePrefab"] = new[] { typeof(PackagePanelController) },
            ["packPanelPopupPrefab"] = new[] { typeof(PackPanelPopupController) },
            ["packRevealPopupPrefab"] = new[] { typeof(PackRevealPopupController) },
            ["probabilitiesPopupPrefab"] = new[] { typeof(PackProbabilitiesPopupController) },
            ["packProbabilitiesPopupPrefab"] = new[] { typeof(PackProbabilitiesPopupController) },
            ["insideTrackPromoPanelPrefab"] = new[] { typeof(LorlaVo.UI.Promotions.InsideTrackPromoPanelController) },
            ["lowBalancePopupPrefab"] = new[] { typeof(LorlaVo.Monetization.LowBalancePopupController) },
            ["offerModalPrefab"] = new[] { typeof(LorlaVo.Monetization.OfferModalController) },
            ["generalNotificationPrefab"] = new[] { typeof(GeneralNotificationController) },
            ["gamePanelPrefab"] = new[] { typeof(GamePanelController) },
            ["gameStakeSelectionPrefab"] = new[] { typeof(GameStakeSelectionController) },
            ["stakeCardPrefab"] = new[] { typeof(StakeCardController) },
            ["locationButtonPrefab"] = new[] { typeof(MapLocationButton) },
            ["gameOptionRowPrefab"] = new[] { typeof(GameOptionRow) },
            ["dailyActionTaskPrefab"] = new[] { typeof(DailyActionTaskController) },
            ["milestonePrefab"] = new[] { typeof(LorlaVo.SeasonPass.CarouselMilestoneView) },
            ["insideTrackPopup"] = new[] { typeof(InsideTrackViewPurchaseController) },
            ["popupPrefab"] = new[] { typeof(LorlaVo.Poker.UI.PlayerInfoPopupController) },
            ["addChipsOverlayPrefab"] = new[] { typeof(LorlaVo.Poker.UI.AddChipsOverlayController) },
            ["chipButtonPrefab"] = new[] { typeof(UnityEngine.UI.Button), typeof(TMPro.TextMeshProUGUI) },
            ["chipPrefab"] = new[] { typeof(UnityEngine.UI.Image) },
            ["pegPrefab"] = new[] { typeof(LorlaVo.Plinko.PlinkoPeg) },
            ["slotPrefab"] = new[] { typeof(LorlaVo.Plinko.PlinkoSlot) },
            ["slotBucketPrefab"] = new[] { typeof(LorlaVo.Plinko.PlinkoSlotBucket) },
            ["ballPrefab"] = new[] { typeof(LorlaVo.Plinko.PlinkoBallPhysics) },
            ["pathBallPrefab"] = new[] { typeof(LorlaVo.Plinko.PlinkoBallPathFollower) },
            ["selectionButtonPrefab"] = new[] { typeof(LorlaVo.SportsBetting.SportsSelectionButtonController) },
            ["historyItemPrefab"] = new[] { typeof(TMPro.TextMeshProUGUI) },
            ["ratingButtonPrefab"] = new[] { typeof(UnityEngine.UI.Button), typeof(UnityEngine.UI.Image), typeof(TMPro.TextMeshProUGUI) },
            ["PurchaseOverlayPrefab"] = new[] { typeof(PurchaseOverlayController) },
            ["DailyActionOverlayPrefab"] = new[] { typeof(DailyActionOverlayController) },
            ["LeaderboardOverlayPrefab"] = new[] { typeof(LeaderboardOverlayController) },
        };

        /// <summary>The prefabs that the game loads from Resources, by path, with the components each holds.</summary>
        public static readonly Dictionary<string, Type[]> ResourcePrefabs = new Dictionary<string, Type[]>
        {
            ["Prefabs/LoginStreakPopup"] = new[] { typeof(LoginStreakPopupController) },
            ["Prefabs/TaskProgressPopup"] = new[] { typeof(TaskProgressPopupController) },
            ["Prefabs/SeasonPassMilestonePopup"] = new[] { typeof(SeasonPassMilestonePopupController) },
            ["Prefabs/CRMMessagePopup"] = new[] { typeof(LorlaVo.CRM.CRMMessagePopupController) },
            ["Prefabs/LeaderboardRewardPopup"] = new[] { typeof(LeaderboardRewardPopupController) },
            ["Prefabs/BurgerMenu"] = new[] { typeof(BurgerMenuController), typeof(NavigationHelper) },
            ["Prefabs/Promotions/DailyActionPromoPanel"] = new[] { typeof(DailyActionPromoPanelController) },
            ["Prefabs/Promotions/SeasonPassPromoPanel"] = new[] { typeof(SeasonPassPromoPanelController) },
            ["Prefabs/Promotions/LeaderboardPromoPanel"] = new[] { typeof(LeaderboardPromoPanelController) },
            ["Prefabs/Promotions/LoginStreakPromoPanel"] = new[] { typeof(LoginStreakPromoPanelController) },
            ["Prefabs/Promotions/ReferAFriendPromoPanel"] = new[] { typeof(ReferAFriendPromoPanelController) },
            ["Prefabs/Promotions/InsideTrackPromoPanel"] = new[] { typeof(InsideTrackPromoPanelController) },
            ["Prefabs/Promotions/WelcomeBundlePromoPanel"] = new[] { typeof(WelcomeBundlePromoPanelController) },
            ["Prefabs/Promotions/WelcomeBundle4999PromoPanel"] = new[] { typeof(WelcomeBundle4999PromoPanelController) },
            ["Prefabs/InsideTrackPromoPopup"] = new[] { typeof(GeneralNotificationController) },
            ["Prefabs/SeasonIntroPopup"] = new[] { typeof(GeneralNotificationController) },
        };

        /// <summary>Children that a prefab or object has its code find by name (transform.Find, GetComponentInChildren), by the
        /// path of a prefab in ResourcePrefabs, else by the field holding it (OwnerType.field, else field): each child's path under
        /// it with its components.</summary>
        public static readonly Dictionary<string, (string path, Type[] components)[]> NamedChildren = new Dictionary<string, (string, Type[])[]>
        {
            ["Prefabs/LoginStreakPopup"] = new[] { ("Title", new[] { typeof(TMPro.TextMeshProUGUI) }), ("Reward", new[] { typeof(TMPro.TextMeshProUGUI) }) }
                .Concat(Enumerable.Range(1, 7).SelectMany(day => new[] { ($"Day{day}/MarkerImage", new[] { typeof(UnityEngine.UI.Image) }), ($"Day{day}/Tick", Type.EmptyTypes) })).ToArray(),
            ["payoutItemPrefab"] = new[] { ("BetTypeText", new[] { typeof(TMPro.TextMeshProUGUI) }), ("PayoutText", new[] { typeof(TMPro.TextMeshProUGUI) }) },
            ["AddChipsOverlayController.confirmButton"] = new[] { ("confirmButtonLabel", new[] { typeof(TMPro.TextMeshProUGUI) }) },
        };

        /// <summary>Objects that sit under a container as in the scene, so that hiding it hides them: by Owner.field of the
        /// container (Owner the type declaring the field), the fields of the same object whose objects it holds; by a scene
        /// component's type, the scene components its object holds (the hub's panels open on the scene's own Canvas).</summary>
        public static readonly Dictionary<string, string[]> Containers = new Dictionary<string, string[]>
        {
            ["Canvas"] = new[] { nameof(MainHubGamePanelsController), nameof(LorlaVo.CRM.PagerButton) },
            ["LoginSceneController.loginContainer"] = new[] { "loginEmailInput", "loginPasswordInput", "loginButton", "loginErrorLabel", "forgotPasswordButton", "loginGoogleButton", "loginAppleButton" },
            ["LoginSceneController.signupContainer"] = new[] { "signupEmailInput", "signupPasswordInput", "signupConfirmPasswordInput", "signupButton", "signupErrorLabel", "signupGoogleButton", "signupAppleButton" },
            ["LoginSceneController.forgotPasswordOverlay"] = new[] { "forgotPasswordEmailInput", "forgotPasswordSendButton", "forgotPasswordCloseButton", "forgotPasswordStatusLabel" },
            ["SNGSceneController.waitingPanel"] = new[] { "waitingStatusText", "cancelButton" },
            ["PokerActionUIController.showMuckContainer"] = new[] { "showButton", "muckButton", "showLabel", "muckLabel" },
            ["SNGActionUIController.showMuckContainer"] = new[] { "showButton", "muckButton", "showLabel", "muckLabel" },
            ["AccountDeletionController.warningPopup"] = new[] { "reasonDropdown", "understandToggle", "warningDeleteButton", "warningCancelButton" },
            ["AccountDeletionController.finalConfirmPopup"] = new[] { "finalYesButton", "finalKeepButton" },
            ["UpdateNoticePanelController.panelRoot"] = new[] { "titleText", "bodyText", "updateButton", "laterButton" },
            ["FriendRowView.requestControls"] = new[] { "acceptButton", "rejectButton" },
            ["FriendRowView.friendControls"] = new[] { "joinGameButton" },
            ["LocationInfoPanel.playButton"] = new[] { "playButtonText" },
            ["LocationInfoPanel.comingSoonContainer"] = new[] { "comingSoonText" },
            // The results panel shows the payout with the number (its payoutContainer is never shown) and keeps the history strip.
            ["RouletteResultsPanel.resultContainer"] = new[] { "winningNumberText", "winningNumberBackground", "winningNumberImage", "resultMessageText", "totalPayoutText", "netResultText", "payoutListContainer" },
            ["SurveyPanelController.questionPage"] = new[] { "promptText", "progressText", "questionContainer", "backButton", "nextButton", "nextButtonLabel" },
        };

        /// <summary>References that the scene sets to another object than one of their own, by Owner.field (Owner the type
        /// declaring the field, or the name of the object holding it): the object at a field path from the same owner.</summary>
        public static readonly Dictionary<string, string> References = new Dictionary<string, string>
        {
            // The welcome scene's licence fields are its name popup's.
            ["WelcomeScene2Controller.firstNameInput"] = "editNamePopup.firstNameInput",
            ["WelcomeScene2Controller.nicknameInput"] = "editNamePopup.nicknameInput",
            ["WelcomeScene2Controller.surnameInput"] = "editNamePopup.surnameInput",
        };

        /// <summary>Arrays of scene objects that a scene fills with that many objects of their own, by the name of the field.</summary>
        public static readonly Dictionary<string, int> ArrayLengths = new Dictionary<string, int>
        {
            ["reels"] = 3,
            ["tabButtons"] = 11,
            ["contentPanels"] = 11,
            ["dayRows"] = 3,
        };

        /// <summary>Makes this table the engine's scene source and asks for the scene (it opens on the next frame).</summary>
        public static void Open(string scene)
        {
            SceneManager.SceneBuilder = Build;
            SceneManager.LoadScene(scene);
        }

        private static void Build(string scene)
        {
            if (!Scenes.TryGetValue(scene, out var types))
            {
                Debug.LogError($"Scene '{scene}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            var wiring = new Wiring();
            wiring.PrepareResourcePrefabs();
            wiring.Place(scene, types, Objects.TryGetValue(scene, out var objects) ? objects : Array.Empty<(string, string, Type[])>());
            Debug.Log($"[Host] Scene {scene} opened");
        }

        private sealed class Wiring
        {
            private const int MaxDepth = 4;
            private readonly Dictionary<Type, Component> placed = new Dictionary<Type, Component>();
            private readonly HashSet<Type> sceneTypes = new HashSet<Type>();
            // Set while filling an array slot's own objects: a seat or a row gets its own parts, sharing only the scene's objects.
            private bool ownParts;
            private readonly List<GameObject> roots = new List<GameObject>();
            private GameObject prefabs;
            private static GameObject resourcePrefabs;

            public void Place(string scene, Type[] types, (string name, string prefab, Type[] components)[] objects)
            {
                foreach (var type in types)
                {
                    var go = Root(type.Name);
                    foreach (var t in SameObject.TryGetValue(type, out var more) ? more.Prepend(type) : new[] { type })
                    {
                        placed[t] = go.AddComponent(t);
                        sceneTypes.Add(t);
                    }
                }
                foreach (var type in placed.Keys.ToList()) Fill(placed[type], placed[type].gameObject, 0);
                if (placed.TryGetValue(typeof(Canvas), out var canvas))
                    foreach (var type in types.Where(t => Containers["Canvas"].Contains(t.Name))) placed[type].transform.SetParent(canvas.transform, false);
                foreach (var (name, prefab, components) in objects)
                {
                    var go = Root(name);
                    objectPrefab = prefab;
                    foreach (var type in components) Fill(go.AddComponent(type), go, 0);
                    objectPrefab = null;
                }
                Wire(scene, roots);
                foreach (var go in roots) go.SetActive(true);
            }

            // The prefab that a scene object's own prefab field holds, while its components are filled.
            private string objectPrefab;

            private GameObject Root(string name)
            {
                var go = new GameObject(name);
                go.SetActive(false);
                roots.Add(go);
                return go;
            }

            /// <summary>Gives the buttons that a scene or prefab wires to its components (Listeners) their persistent listeners.</summary>
            private static void Wire(string key, IEnumerable<GameObject> roots)
            {
                if (!Listeners.TryGetValue(key, out var listeners)) return;
                var parts = roots.SelectMany(r => r.GetComponentsInChildren<Transform>(true)).ToList();
                foreach (var (button, type, method) in listeners)
                {
                    var target = parts.Select(t => t.GetComponent(type)).First(c => c != null);
                    var go = parts.FirstOrDefault(t => t.name == button)?.gameObject ?? new GameObject(button);
                    if (go.transform.parent == null) go.transform.SetParent(target.transform, false);
                    (go.GetComponent<UnityEngine.UI.Button>() ?? go.AddComponent<UnityEngine.UI.Button>()).onClick.AddPersistentListener(target, method);
                }
            }

            /// <summary>Gives each prefab in ResourcePrefabs its components, once per loaded asset: the asset is kept
            /// under an inactive holder that outlives scenes, so its scripts only run in the copies the game makes.</summary>
            public void PrepareResourcePrefabs()
            {
                foreach (var entry in ResourcePrefabs)
                {
                    var prefab = Resources.Load<GameObject>(entry.Key);
                    if (prefab == null || prefab.GetComponent(entry.Value[0]) != null) continue;
                    if (resourcePrefabs == null)
                    {
                        resourcePrefabs = new GameObject("[Resource prefabs]");
                        resourcePrefabs.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(resourcePrefabs);
                    }
                    prefab.transform.SetParent(resourcePrefabs.transform, false);
                    AddNamedChildren(prefab, entry.Key, 1);
                    foreach (var type in entry.Value) Fill(prefab.AddComponent(type), prefab, 1);
                    Wire(entry.Key, new[] { prefab });
                }
            }

            private void Fill(object target, GameObject owner, int depth)
            {
                for (var t = target.GetType(); t != null && t != typeof(UnityEngine.Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                        if (f.GetValue(target) is Array slots && typeof(Component).IsAssignableFrom(f.FieldType.GetElementType()))
                        {
                            // A sized array of scene objects (slots, seats, buttons) has each slot filled in a scene.
                            for (var i = 0; i < slots.Length; i++)
                                if (!(slots.GetValue(i) is UnityEngine.Object e) || e == null) slots.SetValue(Slot(f.FieldType.GetElementType(), f.Name + i, owner, depth), i);
                            continue;
                        }
                        // A field already set is kept, except an empty list of assets: the scene's own list replaces the initializer.
                        if (f.GetValue(target) is object current && !(current is UnityEngine.Object o && o == null)
                            && !(current is IList list && list.Count == 0 && AssetElement(f.FieldType) != null)) continue;
                        declaringType = t;
                        if (Entry(References, t, owner, f.Name, out var path))
                        {
                            f.SetValue(target, path.Split('.').Aggregate(target, FieldValue));
                            continue;
                        }
                        if (SceneOnly.Contains(t.Name + "." + f.Name) || SceneOnly.Contains(owner.name + "." + f.Name))
                        {
                            f.SetValue(target, placed.TryGetValue(f.FieldType, out var held) ? held : null);
                            continue;
                        }
                        object value = Make(f.FieldType, f.Name, owner, depth);
                        if (value != null) f.SetValue(target, value);
                    }
                }
                // Then the objects a container holds move under it.
                for (var t = target.GetType(); t != null && t != typeof(UnityEngine.Object) && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Entry(Containers, t, owner, f.Name, out var held) && TransformOf(f.GetValue(target)) is Transform container)
                            foreach (var member in held) TransformOf(FieldValue(target, member))?.SetParent(container, false);
                if (target is LorlaVo.Roulette.UI.RouletteBoardController board) PlaceBetSpots(board, depth);
            }

            /// <summary>The roulette board's bet spots: under betSpotsContainer, a RouletteBetSpotButton for each of the board's bet
            /// positions (InitializeBetPositions), named as the board finds them (BetSpot_Straight_17, BetSpot_Straight_00, BetSpot_Red),
            /// set from that position and laid at its place on the board.</summary>
            private void PlaceBetSpots(LorlaVo.Roulette.UI.RouletteBoardController board, int depth)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                board.GetType().GetMethod("InitializeBetPositions", flags).Invoke(board, null);
                var container = (RectTransform)FieldValue(board, "betSpotsContainer");
                var box = container.rect;
                foreach (var p in ((Dictionary<string, LorlaVo.Roulette.UI.BetPosition>)FieldValue(board, "betPositions")).Values)
                {
                    string numbers = p.key.TrimStart("abcdefghijklmnopqrstuvwxyz_".ToCharArray());
                    var go = Child($"BetSpot_{p.type}" + (numbers.Length > 0 ? "_" + numbers : ""), container.gameObject).gameObject;
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(box.x + p.rect.center.x * box.width, box.y + p.rect.center.y * box.height);
                    var spot = go.AddComponent<LorlaVo.Roulette.UI.RouletteBetSpotButton>();
                    foreach (var (field, value) in new (string, object)[] { ("betType", p.type), ("numbers", p.numbers), ("column", p.column), ("dozen", p.dozen) })
                        spot.GetType().GetField(field, flags).SetValue(spot, value);
                    Fill(spot, go, depth + 1);
                }
            }

            /// <summary>A table's entry for a field by OwnerType.field, else by the name of the object holding the field and the field.</summary>
            private static bool Entry<T>(Dictionary<string, T> table, Type declaring, GameObject owner, string field, out T value) =>
                table.TryGetValue(declaring.Name + "." + field, out value) || table.TryGetValue(owner.name + "." + field, out value);

            /// <summary>The value of an object's field (declared by its type or a base type) by name; null when it has none.</summary>
            private static object FieldValue(object target, string name)
            {
                for (var t = target?.GetType(); t != null; t = t.BaseType)
                    if (t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is FieldInfo f) return f.GetValue(target);
                return null;
            }

            private static Transform TransformOf(object reference) => reference is GameObject go ? go.transform : reference is Component c ? c.transform : null;

            private object Make(Type type, string name, GameObject owner, int depth)
            {
                if (type == typeof(string)) return "";
                if (AssetElement(type) is Type element)
                {
                    // A list of ScriptableObjects holds every asset shipped in Resources/<ElementTypeName>/.
                    var assets = Assets(element);
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(element, assets.Count);
                        for (int i = 0; i < assets.Count; i++) array.SetValue(assets[i], i);
                        return array;
                    }
                    var filled = (IList)Activator.CreateInstance(type);
                    foreach (var asset in assets) filled.Add(asset);
                    return filled;
                }
                if (type.IsArray)
                {
                    int length = 0;
                    var elementType = type.GetElementType();
                    var sized = (typeof(Component).IsAssignableFrom(elementType) || elementType == typeof(GameObject) || elementType.IsDefined(typeof(SerializableAttribute))) && ArrayLengths.TryGetValue(name, out length);
                    var array = Array.CreateInstance(elementType, sized ? length : 0);
                    for (var i = 0; i < array.Length; i++)
                        array.SetValue(elementType == typeof(GameObject) ? Child(name + i, owner).gameObject
                            : typeof(Component).IsAssignableFrom(elementType) ? Slot(elementType, name + i, owner, depth) : Make(elementType, name + i, owner, depth), i);
                    return array;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
                if (!typeof(UnityEngine.Object).IsAssignableFrom(type))
                {
                    if (!type.IsClass || type.IsAbstract || !type.IsDefined(typeof(SerializableAttribute)) || depth >= MaxDepth
                        || typeof(Delegate).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) return null;
                    var data = Activator.CreateInstance(type);
                    Fill(data, owner, depth + 1);
                    return data;
                }
                if (typeof(ScriptableObject).IsAssignableFrom(type))
                    return Resources.Load(type.Name, type) ?? (type.IsAbstract ? null : ScriptableObject.CreateInstance(type));
                if (type == typeof(GameObject))
                {
                    if (depth == 0 && objectPrefab != null) name = objectPrefab;
                    return Prefab(Child(name, owner).gameObject, name, depth);
                }
                if (typeof(Transform).IsAssignableFrom(type)) return Child(name, owner);
                if (typeof(Component).IsAssignableFrom(type))
                {
                    if (placed.TryGetValue(type, out var existing) && (!ownParts || sceneTypes.Contains(type))) return existing;
                    if (depth >= MaxDepth) return null;
                    Type concrete = type.IsAbstract ? type.Assembly.GetTypes().FirstOrDefault(t => type.IsAssignableFrom(t) && !t.IsAbstract) : type;
                    if (concrete == null || type.IsInterface) return null;
                    var c = Child(name, owner).gameObject.AddComponent(concrete);
                    if (concrete.Assembly != typeof(MonoBehaviour).Assembly && !ownParts) placed[type] = c;
                    AddNamedChildren(c.gameObject, name, depth + 1);
                    Fill(c, c.gameObject, depth + 1);
                    return c;
                }
                return Resources.Load(name, type);
            }

            // One object of its own for each slot of an array, not the scene's shared one of that type.
            private Component Slot(Type type, string name, GameObject owner, int depth)
            {
                if (type.IsAbstract || depth >= MaxDepth) return null;
                var c = Child(name, owner).gameObject.AddComponent(type);
                bool outer = ownParts;
                ownParts = true;
                Fill(c, c.gameObject, depth + 1);
                ownParts = outer;
                return c;
            }

            /// <summary>The element type of an array or List whose elements are ScriptableObjects, else null.</summary>
            private static Type AssetElement(Type type)
            {
                var element = type.IsArray ? type.GetElementType()
                    : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
                return element != null && typeof(ScriptableObject).IsAssignableFrom(element) && !element.IsAbstract ? element : null;
            }

            /// <summary>Every asset in Resources/<TypeName>/, in file name order, each loaded by its path.</summary>
            private static List<UnityEngine.Object> Assets(Type element)
            {
                string folder = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", element.Name);
                if (!System.IO.Directory.Exists(folder)) return new List<UnityEngine.Object>();
                return System.IO.Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => Resources.Load(element.Name + "/" + System.IO.Path.GetFileNameWithoutExtension(f), element))
                    .Where(a => a != null).ToList();
            }

            // The type declaring the field being filled, for prefab entries keyed OwnerType.field.
            private Type declaringType;

            /// <summary>A table's entry by OwnerType.key (the type declaring the field being filled), else by the key alone.</summary>
            private bool Held<T>(Dictionary<string, T> table, string key, out T value) =>
                table.TryGetValue(declaringType?.Name + "." + key, out value) || table.TryGetValue(key, out value);

            /// <summary>Gives an object the children its code finds by name (NamedChildren), by OwnerType.field, else by its key.</summary>
            private void AddNamedChildren(GameObject go, string key, int depth)
            {
                if (!Held(NamedChildren, key, out var children)) return;
                foreach (var (path, components) in children)
                {
                    var at = go.transform;
                    foreach (var part in path.Split('/')) at = at.Find(part) ?? Child(part, at.gameObject);
                    foreach (var type in components) Fill(at.gameObject.AddComponent(type), at.gameObject, depth);
                }
            }

            private GameObject Prefab(GameObject go, string name, int depth)
            {
                bool held = Held(Prefabs, name, out var components);
                AddNamedChildren(go, name, depth + 1);
                if (held)
                    foreach (var type in components) Fill(go.AddComponent(type), go, depth + 1);
                return go;
            }

            // A referenced object is a child of the object that refers to it (until a container in Containers takes it);
            // a prefab sits under an inactive holder, so that its scripts do not run until the game instantiates it.
            private Transform Child(string name, GameObject owner)
            {
                var go = new GameObject(name);
                if (name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (prefabs == null)
                    {
                        prefabs = new GameObject("[Prefabs]");
                        prefabs.SetActive(false);
                    }
                    go.transform.SetParent(prefabs.transform, false);
                }
                else go.transform.SetParent(owner.transform, false);
                return go.transform;
            }
        }
    }
}
