/*
 * Tests for the chip store, gem packs, the pack reveal and the low-balance rebuy prompt. Most sign
 * a new player in through the welcome flow, open a scene and click its real buttons, checking the
 * result against the balance, the gems or the owned items held by PlayerDataManager and
 * InventoryManager. Tests that need unopened packs switch the shared API config to a second
 * server, kept for the whole class as a class fixture, whose new players start with packs. The
 * last group builds single components with reflection-wired fields to check gating, the daily
 * prompt cap and pack prices without any server.
 */
using LorlaVo.API;
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.Monetization;
using LorlaVo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LorlaVo.Tests
{
    /// <summary>A second server stand-in whose players start with unopened packs.</summary>
    public sealed class PackOwnersServer : IDisposable
    {
        /// <summary>
        /// Started with one envelope and one briefcase given to each new player; as a class fixture
        /// it lives for all the tests in ShopTests and is disposed after them.
        /// </summary>
        public readonly ServerFixture Server = new ServerFixture("--starter-packs envelope=1,briefcase=1");
        public void Dispose() => Server.Dispose();
    }

    [Collection("game")]
    public class ShopTests : GameTest, IClassFixture<PackOwnersServer>
    {
        private readonly ServerFixture packOwners;

        /// <summary>
        /// The default fixture comes through the base class; the pack server is kept so PackOwner
        /// can point the game at it.
        /// </summary>
        public ShopTests(ServerFixture server, PackOwnersServer packOwners) : base(server) { this.packOwners = packOwners.Server; }

        /// <summary>Points the game at the server whose players own packs.</summary>
        private string PackOwner()
        {
            // Both the HTTP and the WebSocket addresses are repointed, and the player is
            // registered on that server, so the returned email can only sign in there.
            var config = Resources.Load<APIConfig>("APIConfig");
            config.baseURL = packOwners.BaseUrl;
            config.webSocketURL = $"ws://127.0.0.1:{packOwners.Port}";
            return packOwners.Register();
        }


        /// <summary>Signs a new player in (the welcome flow opens) and opens the given scene.</summary>
        private string SignInAndOpen(string scene, string email = null)
        {
            // With no email given, a new player is registered on the default server.
            email ??= Server.Register();
            SignInWithEmail(email);
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            Open(scene);
            return email;
        }

        /// <summary>
        /// The store's panel list is read from its private field and is empty until the packages
        /// have loaded.
        /// </summary>
        private static List<PackagePanelController> StorePanels() =>
            Field<List<PackagePanelController>>(Find<PurchaseSceneController>(), "packagePanels");

        /// <summary>
        /// The status text of the store, where errors from claims are shown.
        /// </summary>
        private static string Message() => Field<TMP_Text>(Find<PurchaseSceneController>(), "messageLabel").text;

        [Fact]
        public void TheStoreShowsTheServersPackages()
        {
            SignInAndOpen("PurchaseScene");

            Assert.True(RunUntil(() => StorePanels().Count > 0));
            // The order checked here is also the index the other tests rely on: index 0 is the
            // first welcome bundle, 2 is the $1.99 pack and 4 is the $9.99 pack.
            Assert.Equal(new[] { "welcome_bundle_999", "welcome_bundle_4999", "pack_199", "pack_499", "pack_999", "pack_1999", "pack_4999", "pack_9999" },
                StorePanels().Select(p => p.GetProductId()));
            Assert.Equal("$9.99", Field<TMP_Text>(StorePanels()[4], "priceLabel").text);
        }

        [Fact]
        public void BuyingOnDesktopOpensTheCheckoutAndGrantsNothingUnpaid()
        {
            SignInAndOpen("PurchaseScene");
            Assert.True(RunUntil(() => StorePanels().Count > 0));

            // The last opened URL is captured first, so the wait below ends only when this
            // purchase opens a new one.
            var opened = Application.LastOpenedURL;
            Assert.Equal("welcome_bundle_999", StorePanels()[0].GetProductId());
            Click(Field<Button>(StorePanels()[0], "purchaseButton"));
            Assert.True(RunUntil(() => Application.LastOpenedURL != opened));
            Assert.StartsWith(Server.BaseUrl + "/purchases/checkout/cs_", Application.LastOpenedURL);

            // The player comes back to the window without paying: the refresh finds nothing granted.
            EngineLoop.SetPaused(true);
            EngineLoop.SetPaused(false);
            EngineLoop.Run(3f);
            // A new player's 10,000 chips and 500 gems are unchanged, since the checkout was never
            // paid.
            Assert.Equal(10000, PlayerDataManager.Instance.Balance);
            Assert.Equal(500, PlayerDataManager.Instance.Gems);
            // The label must show the refreshed balance formatted as the game formats it, with 4
            // as the second argument of FormatNumber.
            Assert.Equal(UtilitiesManager.FormatNumber(10000, 4), Field<TMP_Text>(Find<PurchaseBalanceAnimator>(), "chipBalanceLabel").text);   // the refreshed balance shown
            Assert.True(Field<Button>(StorePanels()[0], "purchaseButton").interactable);
        }

        [Fact]
        public void FreeChipsAreClaimedOnceAndRefusedWithinTheCooldown()
        {
            var email = SignInAndOpen("PurchaseScene");
            Click(Field<Button>(Find<PurchaseSceneController>(), "freeChipsClaimButton"));
            // A first claim takes a new player from 10,000 to 35,000.
            Assert.True(RunUntil(() => PlayerDataManager.Instance.Balance == 35000), PlayerDataManager.Instance.Balance.ToString());

            // Again from another device, where the claim button does not know of the first claim.
            Restart();
            // A fresh data path gives the restarted game empty local storage, like a new device,
            // so the client knows of no earlier claim and only the server can refuse it.
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "lorlavo-tests", Guid.NewGuid().ToString("N"));
            SignInAndOpen("PurchaseScene", email);
            Click(Field<Button>(Find<PurchaseSceneController>(), "freeChipsClaimButton"));
            Assert.True(RunUntil(() => Message().StartsWith("Error: Free chips were already claimed")), Message());
            // The refused claim adds nothing.
            Assert.Equal(35000, PlayerDataManager.Instance.Balance);
        }

        /// <summary>Taps the store's pack button (none owned, so the gem pack popup opens) and a pack in the popup.</summary>
        private static PackPanelPopupController BuyPackInStore(string packType)
        {
            // The envelope button is used for every pack type, since with no packs owned it opens
            // the same gem pack popup; the pack's own button is then found as its type name plus
            // "Button".
            Click(Field<Button>(Find<PurchaseSceneController>(), "envelopePackButton"));
            var popup = Find<PackPanelPopupController>();
            Assert.NotNull(popup);
            Click(Field<Button>(popup, packType + "Button"));
            return popup;
        }

        /// <summary>
        /// Every item card under the reveal's container, in child order, including currency bundle
        /// cards.
        /// </summary>
        private static List<ItemCardController> RevealedCards(PackRevealPopupController reveal) =>
            Field<GameObject>(reveal, "itemCardsContainer").GetComponentsInChildren<ItemCardController>().ToList();

        [Fact]
        public void BuyingAnEnvelopeWithGemsRevealsItsCard()
        {
            SignInAndOpen("PurchaseScene");
            BuyPackInStore("envelope");

            PackRevealPopupController reveal = null;
            // An envelope reveals a single card; the wait also covers the time before the reveal
            // popup exists.
            Assert.True(RunUntil(() => (reveal = Find<PackRevealPopupController>()) != null && RevealedCards(reveal).Count == 1));
            var rewards = Field<LorlaVo.Data.PackRewardsData>(reveal, "currentRewards");
            // Worked numbers: a new player's 500 gems, minus the envelope's 400, plus any gems in
            // the rewards.
            Assert.Equal(500 - 400 + rewards.currency.gems, PlayerDataManager.Instance.Gems);
        }

        [Fact]
        public void AHoldallIsRefusedWithTooFewGems()
        {
            SignInAndOpen("PurchaseScene");
            // A holdall costs 1200 gems, more than the 500 a new player holds.
            var popup = BuyPackInStore("holdall");

            Assert.True(Field<GameObject>(popup, "insufficientGemsOverlay").activeSelf);
            // The run gives any purchase time to start; none must, so no reveal opens and the gems
            // stay at 500.
            EngineLoop.Run(1f);
            Assert.Null(Find<PackRevealPopupController>());
            Assert.Equal(500, PlayerDataManager.Instance.Gems);
        }

        [Fact]
        public void TheOddsPopupShowsEachPacksOdds()
        {
            SignInAndOpen("PurchaseScene");
            Click(Field<Button>(Find<PurchaseSceneController>(), "envelopePackButton"));
            Click(Field<Button>(Find<PackPanelPopupController>(), "probabilitiesButton"));

            var odds = Find<PackProbabilitiesPopupController>();
            Assert.Contains("400 Flash", Field<TMP_Text>(odds, "envelopeText").text);
            Assert.Contains("Slot 1 - Guaranteed Rare+:", Field<TMP_Text>(odds, "briefcaseText").text);
            Assert.Contains("Jackpot:</u> 1.0%", Field<TMP_Text>(odds, "currencyBundleText").text);
        }

        [Fact]
        public void AnOwnedEnvelopeIsOpenedAndLeavesTheInventory()
        {
            // PackOwner registers the player on the pack server and repoints the game, so this
            // player starts with one envelope and one briefcase.
            SignInAndOpen("PlayerPersonalisationScene", PackOwner());
            var scene = Find<PlayerPersonalisationSceneController>();
            Assert.True(RunUntil(() => InventoryManager.Instance.GetPackCount("envelope") == 1));

            Click(Field<Button>(scene, "envelopePackButton"));
            Assert.True(RunUntil(() => Find<PackRevealPopupController>() != null));
            // Opening the envelope uses up only that pack; the briefcase count stays at 1.
            Assert.True(RunUntil(() => InventoryManager.Instance.GetPackCount("envelope") == 0 && InventoryManager.Instance.GetPackCount("briefcase") == 1));
            Assert.Equal("0", Field<TextMeshProUGUI>(scene, "envelopeCountLabel").text);
        }

        [Fact]
        public void ADrawnCardIsNamedAsInTheInventoryWhereItShowsItsSerialNumber()
        {
            SignInAndOpen("PlayerPersonalisationScene", PackOwner());
            Assert.True(RunUntil(() => InventoryManager.Instance.GetPackCount("briefcase") == 1));
            Click(Field<Button>(Find<PlayerPersonalisationSceneController>(), "briefcasePackButton"));
            PackRevealPopupController reveal = null;
            // A briefcase reveals three cards, and the wait holds until all three have item data,
            // with a longer limit of 30 for the reveal.
            Assert.True(RunUntil(() => (reveal = Find<PackRevealPopupController>()) != null && RevealedCards(reveal).Count(c => c.ItemData != null) == 3, 30f));
            var drawn = RevealedCards(reveal).First(c => !c.ItemData.IsCurrencyBundle);   // the first slot is always an item
            // Every revealed copy of the same item is collected, since a pack can hold more than
            // one.
            var copies = RevealedCards(reveal).Select(c => c.ItemData).Where(d => d.id == drawn.ItemData.id).ToList();

            var card = OpenItemCard(drawn.ItemData.id, withSerial: true);
            Assert.Equal(drawn.ItemData.displayName, Field<TMP_Text>(card, "itemNameText").text);   // the name the reveal lands on
            // The label pairs the first copy's serial number with the highest serial number among
            // the copies.
            Assert.Equal($"{copies[0].serialNumber} / {copies.Max(d => d.serialNumber)}", Field<TMP_Text>(card, "serialNumberLabel").text);
        }

        [Fact]
        public void ACardIsTradedForGemsAndTheRestKept()
        {
            SignInAndOpen("PlayerPersonalisationScene", PackOwner());
            var scene = Find<PlayerPersonalisationSceneController>();
            Assert.True(RunUntil(() => InventoryManager.Instance.GetPackCount("briefcase") == 1));
            Click(Field<Button>(scene, "briefcasePackButton"));

            PackRevealPopupController reveal = null;
            ItemCardController item = null;
            // The card chosen is an item, not a currency bundle, whose trade button is already
            // visible; the assignment inside the predicate hands it out of the wait.
            Assert.True(RunUntil(() => (reveal = Find<PackRevealPopupController>()) != null
                && (item = RevealedCards(reveal).FirstOrDefault(c => c.ItemData != null && !c.ItemData.IsCurrencyBundle
                    && Field<Button>(c, "tradeButton").gameObject.activeSelf)) != null, 30f));
            // Both values are read before trading, since they make up the expected gem total.
            long currencyGems = Field<LorlaVo.Data.PackRewardsData>(reveal, "currentRewards").currency.gems;
            long tradeValue = item.ItemData.tradeValue;
            Assert.True(tradeValue > 0);

            Click(Field<Button>(item, "tradeButton"));
            // A short run lets the trade go through before keepAll is clicked.
            EngineLoop.Run(0.5f);
            Click(Field<Button>(reveal, "keepAllButton"));
            Assert.True(RunUntil(() => !reveal.gameObject.activeSelf, 30f));

            // What the server holds, as the game loads it on the next start.
            var kept = RevealedCards(reveal).Where(c => c != item && !c.ItemData.IsCurrencyBundle).Select(c => c.ItemData.id).ToList();
            Restart();
            Open("LoginScene");
            Assert.True(RunUntil(() => ActiveScene == "WelcomeChoice"), ActiveScene);
            // Worked total: 500 starting gems, plus the gems from the pack's currency, plus the
            // traded card's value.
            Assert.Equal(500 + currencyGems + tradeValue, PlayerDataManager.Instance.Gems);
            Assert.All(kept, id => Assert.True(PlayerDataManager.Instance.GetOwnedAvatarParts().ContainsKey(id), id));
        }

        [Fact]
        public void OfTwoCopiesOfAnItemInAPackOneIsTradedAndTheOtherKept()
        {
            SignInAndOpen("PlayerPersonalisationScene");
            // The reveal popup is built from the scene's prefab and given its rewards directly, so
            // no pack purchase or server draw is involved.
            var reveal = UnityEngine.Object.Instantiate(Field<GameObject>(Find<PlayerPersonalisationSceneController>(), "packRevealPopupPrefab")).GetComponent<PackRevealPopupController>();
            reveal.gameObject.SetActive(true);
            LorlaVo.Data.AvatarItemData RedShirt() => new() { id = "S1clothinglayer1_2", displayName = "Red Shirt", category = "clothinglayer1", rarity = "commonred", tradeValue = 20 };
            reveal.RevealRewards("holdall", new LorlaVo.Data.PackRewardsData { items = new() { RedShirt(), RedShirt() }, currency = new() });

            List<ItemCardController> cards = null;
            // The wait holds until both copies show their trade buttons, so the two cards can be
            // handled one each way.
            Assert.True(RunUntil(() => (cards = RevealedCards(reveal)).Count(c => Field<Button>(c, "tradeButton").gameObject.activeSelf) == 2, 30f));
            Click(Field<Button>(cards[0], "tradeButton"));
            Click(Field<Button>(cards[1], "addButton"));

            // One copy traded and one kept leaves exactly one of the item owned.
            Assert.Equal(1, PlayerDataManager.Instance.GetOwnedAvatarParts().GetValueOrDefault("S1clothinglayer1_2"));
        }

        /// <summary>The low-balance prompt as a play scene raises it when the player's stack is empty.</summary>
        private static LowBalancePopupController ShowRebuyPrompt()
        {
            var blackjack = Find<LorlaVo.Blackjack.BlackjackSceneController>();
            EngineLoop.Step();
            // TryShowRebuyPrompt returns true only when the prompt is shown; the popup it opens is
            // then found and returned.
            Assert.True(RebuyOfferPromptService.TryShowRebuyPrompt("blackjack", Field<GameObject>(blackjack, "generalNotificationPrefab")));
            return Find<LowBalancePopupController>();
        }

        [Fact]
        public void TheLowBalancePromptFeaturesTheServersRebuyPick()
        {
            SignInAndOpen("BlackjackScene");
            var popup = ShowRebuyPrompt();

            PackagePanelController featured = null;
            Assert.True(RunUntil(() => (featured = Field<PackagePanelController>(popup, "featuredActivePanel")) != null));
            // A new player has not bought the welcome bundle, so the server's rebuy pick is that
            // bundle, and the featured panel shows the same product.
            Assert.Equal("welcome_bundle_999", Field<RebuyMomentData>(popup, "rebuyMoment").product_id);   // a new player has not bought it
            Assert.Equal("welcome_bundle_999", featured.GetProductId());
        }

        [Fact]
        public void BuyingInAppEndsInTheStoreUnavailableNotice()
        {
            SignInAndOpen("BlackjackScene");
            var popup = ShowRebuyPrompt();
            PackagePanelController featured = null;
            Assert.True(RunUntil(() => (featured = Field<PackagePanelController>(popup, "featuredActivePanel")) != null));

            Click(Field<Button>(featured, "purchaseButton"));
            GeneralNotificationController notice = null;
            // Several notices may exist, so the one whose text begins with the store-unavailable
            // message is picked; the ?. keeps a notice with no message text from failing the
            // search.
            Assert.True(RunUntil(() => (notice = UnityEngine.Object.FindObjectsOfType<GeneralNotificationController>()
                .FirstOrDefault(n => Field<TMP_Text>(n, "messageText")?.text.StartsWith("The store isn't available") == true)) != null));
            // The in-app attempt grants nothing: chips and gems stay at a new player's 10,000 and
            // 500.
            Assert.Equal(10000, PlayerDataManager.Instance.Balance);
            Assert.Equal(500, PlayerDataManager.Instance.Gems);
        }

        [Fact]
        public void AnUnpaidCheckoutBringsAnOfferModalOnTheNextVisitToTheHub()
        {
            SignInAndOpen("PurchaseScene");
            Assert.True(RunUntil(() => StorePanels().Count > 0));
            var opened = Application.LastOpenedURL;
            // The panel at index 2, by the store order checked in TheStoreShowsTheServersPackages.
            Click(Field<Button>(StorePanels()[2], "purchaseButton"));   // the $1.99 pack
            Assert.True(RunUntil(() => Application.LastOpenedURL != opened));

            Open("MainHub");
            OfferModalController modal = null;
            // The modal must have loaded a user offer with a positive id, not only appeared.
            Assert.True(RunUntil(() => (modal = Find<OfferModalController>()) != null && Field<int>(modal, "userOfferId") > 0));
            // The slot is read as object and its active panel read through the field helper, so
            // the slot's own type is never named here.
            var featured = Field<PackagePanelController>(Field<object>(modal, "slotB"), "activePanel");
            Assert.Equal("pack_999_bonus", featured.GetProductId());
        }
    
        // ---- Rules the jobs rest on ----

        private static T Placed<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Sets a private instance field by name; the null-forgiving operator means a misspelled
        /// field name fails with an exception right away.
        /// </summary>
        private static void Wire(object owner, string field, object value) =>
            owner.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(owner, value);

        [Fact]
        public void AStoreThatNeverGetsReadyKeepsTheGatedButtonOffAndSaysUnavailable()
        {
            // A desktop purchase at $9.99 is not gated, so the gate is attached directly below to
            // test its waiting behavior.
            Assert.False(IAPStoreButtonGate.ShouldGate("pack_999", 9.99f)); // desktop buys are never gated
            var button = new GameObject("BuyButton").AddComponent<Button>();
            var label = new GameObject("PriceLabel").AddComponent<TextMeshProUGUI>();
            var gate = new IAPStoreButtonGate();

            gate.Attach(button, button, label, () => "$9.99");
            Assert.Equal(IAPStoreButtonGate.ConnectingLabel, label.text);
            // Running 10.5 must be long enough for the gate to give up on a store that never gets
            // ready.
            EngineLoop.Run(10.5f);
            Assert.Equal(IAPStoreButtonGate.UnavailableLabel, label.text);
            Assert.False(button.interactable);
        }

        [Fact]
        public void GetChipsOnTheRebuyMessageOpensTheStoreOverlayOverTheGame()
        {
            SignInAndOpen("BlackjackScene");
            var blackjack = Find<LorlaVo.Blackjack.BlackjackSceneController>();
            EngineLoop.Step();
            // A null popup prefab makes the service fall back to the general message, shown under
            // the scene's canvas.
            RebuyOfferPromptService.RegisterLowBalancePopupPrefab(null, Find<Canvas>().transform);   // the message in place of the popup
            Assert.True(RebuyOfferPromptService.TryShowRebuyPrompt("blackjack", Field<GameObject>(blackjack, "generalNotificationPrefab")));

            // The message's action button must open the store overlay on top of the blackjack
            // scene, without leaving it.
            Touch("tap actionButton");
            Assert.NotNull(Find<LorlaVo.UI.Overlays.PurchaseOverlayController>());
        }

        [Theory]
        [InlineData(9, 0, true)]    // the tenth prompt of the day is shown
        [InlineData(10, 0, false)]  // at most ten in any 24 hours
        [InlineData(0, 10, true)]   // prompts older than 24 hours no longer count
        public void TheRebuyPromptIsCappedAtTenADay(int recent, int older, bool shown)
        {
            // Worked ages: an hour ago, 3,600 seconds, is inside the 24 hours; 90,000 seconds is
            // past the 86,400 in a day. So 9 recent prompts allow a tenth, 10 block it, and 10 old
            // ones do not count.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var times = Enumerable.Repeat(now - 3600, recent).Concat(Enumerable.Repeat(now - 90000, older));
            // The history is stored as a JSON array of Unix times in seconds under the key the
            // service reads.
            PlayerPrefs.SetString("rebuy_prompt_times_json", Newtonsoft.Json.JsonConvert.SerializeObject(times));
            RebuyOfferPromptService.RegisterLowBalancePopupPrefab(null, new GameObject("NotificationParent").transform);
            var notification = new GameObject("GeneralNotificationPrefab");
            notification.SetActive(false);

            Assert.Equal(shown, RebuyOfferPromptService.TryShowRebuyPrompt("blackjack", notification));
            Assert.Equal(shown, RebuyOfferPromptService.IsPromptShowing);
        }

        [Theory]
        [InlineData("envelope", 400)]
        [InlineData("holdall", 1200)]
        [InlineData("briefcase", 3000)]
        public void APackNeedsItsFullPriceInGemsBeforeItIsBought(string packType, long price)
        {
            // The helper's price must match the row, and the test uses it as the exact point at
            // which buying becomes possible.
            Assert.Equal(price, LorlaVo.Data.PackDataHelper.GetPackData(packType).cost);
            var popup = Placed<PackPanelPopupController>("PackPanelPopup");
            var buy = new GameObject(packType).AddComponent<Button>();
            var overlay = new GameObject("InsufficientGemsOverlay");
            Wire(popup, packType + "Button", buy);
            Wire(popup, "insufficientGemsOverlay", overlay);
            // The popup is activated only after its buttons and overlay are wired, and one step
            // lets it run its start-up.
            popup.gameObject.SetActive(true);
            EngineLoop.Step();
            var selected = new List<string>();
            popup.OnPackSelected.AddListener(selected.Add);

            // One gem short: the click shows the insufficient-gems overlay and no pack is
            // selected.
            PlayerDataManager.Instance.UpdatePlayerData(new UserData { gems = price - 1 });
            Click(buy);
            Assert.True(overlay.activeSelf);
            Assert.Empty(selected);

            // With exactly the price held, the same click selects the pack once, by its type name.
            PlayerDataManager.Instance.UpdatePlayerData(new UserData { gems = price });
            Click(buy);
            Assert.Equal(new[] { packType }, selected);
        }
    }
}
