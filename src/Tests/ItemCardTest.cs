/*
 * Spawns a single item card or grid cell under a canvas, built from a random part in the parts
 * database, so the prefab and its setup can be checked by eye and in the debug log. Start wires
 * the test buttons, logs how many parts exist per rarity and, half a second later, spawns a random
 * common card. Each test path calls ClearTest first, so at most one spawned object is tracked in
 * currentTestObject. The spawn methods check the prefab and canvas, instantiate under the canvas,
 * configure the component, route its events to debug logs and zero its anchored position.
 */
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.UI;
using LorlaVo.Data;
using LorlaVo.Utilities;

namespace LorlaVo.Tests
{
    public class ItemCardTest : MonoBehaviour
    {
        [Header("Prefabs")]
        [SerializeField] private GameObject itemCardPrefab;
        [SerializeField] private GameObject itemCardGridCellPrefab;

        [Header("Data")]
        [SerializeField] private AvatarPartsDatabase database;

        [Header("Spawn Location")]
        [SerializeField] private Transform canvasTransform;

        [Header("Test Controls")]
        [SerializeField] private Button testCommonButton;
        [SerializeField] private Button testUncommonButton;
        [SerializeField] private Button testRareButton;
        [SerializeField] private Button testUltrarareButton;
        [SerializeField] private Button testGridCellButton;
        [SerializeField] private Button clearButton;

        /// <summary>
        /// The only spawned object tracked. Both spawn methods overwrite it without destroying it,
        /// so the test paths clear it before spawning.
        /// </summary>
        private GameObject currentTestObject;

        private void Start()
        {
            // Setup button listeners
            if (testCommonButton != null)
                testCommonButton.onClick.AddListener(() => TestItemCard("common"));
            // Each lambda captures one of the four rarity names that LogAvailableParts also
            // counts, so a button reports on exactly the group listed at startup.
            if (testUncommonButton != null)
                testUncommonButton.onClick.AddListener(() => TestItemCard("uncommon"));
            if (testRareButton != null)
                testRareButton.onClick.AddListener(() => TestItemCard("rare"));
            if (testUltrarareButton != null)
                testUltrarareButton.onClick.AddListener(() => TestItemCard("ultrarare"));
            if (testGridCellButton != null)
                testGridCellButton.onClick.AddListener(() => TestGridCell());
            if (clearButton != null)
                clearButton.onClick.AddListener(() => ClearTest());

            // Log available parts
            LogAvailableParts();
            
            // Auto-test common item after 0.5 seconds to verify prefab loads
            Invoke(nameof(AutoTestCommon), 0.5f);
        }

        private void TestItemCard(string rarity)
        {
            // Clearing before the lookup means a rarity with no parts leaves the scene empty
            // rather than showing the previous card.
            ClearTest();

            // Get a part of the specified rarity from the database
            AvatarPartsDatabase.AvatarPartData[] rarityParts = database.GetPartsByRarity(rarity);

            // A null or empty result logs an error and spawns nothing.
            if (rarityParts == null || rarityParts.Length == 0)
            {
                Log.E($"No {rarity} parts found in database!");
                return;
            }

            // Pick a random part of this rarity
            AvatarPartsDatabase.AvatarPartData testPart = rarityParts[Random.Range(0, rarityParts.Length)];

            // testPart comes from Random.Range(0, Length), whose integer upper bound is exclusive.
            // With 4 rare parts, the index is 0 to 3.
            SpawnItemCard(testPart);
        }

        private void SpawnItemCard(AvatarPartsDatabase.AvatarPartData partData)
        {
            if (itemCardPrefab == null)
            {
                Log.E("ItemCard prefab not assigned!");
                return;
            }

            if (canvasTransform == null)
            {
                Log.E("Canvas transform not assigned!");
                return;
            }

            // Instantiate the prefab
            currentTestObject = Instantiate(itemCardPrefab, canvasTransform);
            // The reference is stored before the component check, so a prefab lacking ItemCard
            // still gets destroyed by the next ClearTest.
            currentTestObject.name = "ItemCard_Test_" + partData.id;

            // Get the component
            ItemCard itemCard = currentTestObject.GetComponent<ItemCard>();

            // On a missing component, the instance stays in the scene unconfigured until it is
            // cleared.
            if (itemCard == null)
            {
                Log.E("ItemCard component not found on prefab!");
                return;
            }

            // Set it up
            itemCard.Setup(partData);

            // Set quantity (shows item is in stock)
            itemCard.SetQuantity(3);

            // Set context for Avatar Customizer (shows +Add button)
            itemCard.SetAvatarCustomizerContext(false);

            // Subscribe to events for testing
            itemCard.OnItemAdded += () => Log.D($"[TEST] Item added: {partData.id}");
            // These lambdas capture partData and are attached to this instance only, so they go
            // away with it when it is destroyed.
            itemCard.OnItemTraded += (gemsAmount) => Log.D($"[TEST] Item traded for {gemsAmount} gems: {partData.id}");

            // These lines print the part data that was passed in, not what the card renders.
            Log.D($"✓ ItemCard spawned: {partData.nameView} ({partData.rarity})");
            Log.D($"  - NFT Origin: {partData.nftOrigin}");
            Log.D($"  - Series: {partData.series}");
            Log.D($"  - Quantity: {partData.quantity}");
            Log.D($"  - Early Bird: {partData.early_bird}");

            // Center the card
            RectTransform rectTransform = currentTestObject.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                // A zero anchored position puts the pivot on the anchor reference point that the
                // prefab defines.
                rectTransform.anchoredPosition = Vector2.zero;
            }
        }

        private void TestGridCell()
        {
            ClearTest();

            // Make sure the database has parts
            if (database.parts == null || database.parts.Length == 0)
            {
                Log.E("No parts in database!");
                return;
            }

            // Pick a random part
            AvatarPartsDatabase.AvatarPartData testPart = database.parts[Random.Range(0, database.parts.Length)];

            // Unlike TestItemCard, this draws from every part regardless of rarity.
            SpawnGridCell(testPart, false, 5); // Not equipped, quantity 5
        }

        private void SpawnGridCell(AvatarPartsDatabase.AvatarPartData partData, bool isEquipped, int quantity)
        {
            if (itemCardGridCellPrefab == null)
            {
                Log.E("ItemCardGridCell prefab not assigned!");
                return;
            }

            if (canvasTransform == null)
            {
                Log.E("Canvas transform not assigned!");
                return;
            }

            // Instantiate the prefab
            currentTestObject = Instantiate(itemCardGridCellPrefab, canvasTransform);
            // The part id is added to the name so the spawned object can be identified in the
            // hierarchy.
            currentTestObject.name = "GridCell_Test_" + partData.id;

            // Get the component
            ItemCardGridCell gridCell = currentTestObject.GetComponent<ItemCardGridCell>();

            // As with the item card, the instance is already tracked, so a failed lookup still
            // leaves it clearable.
            if (gridCell == null)
            {
                Log.E("ItemCardGridCell component not found on prefab!");
                return;
            }

            // Set it up
            gridCell.Setup(partData, isEquipped, quantity);

            // Subscribe to events for testing
            gridCell.OnItemClicked += (category, itemId) => Log.D($"[TEST] Grid cell clicked: {category}/{itemId}");

            // Equipped and quantity are logged from the arguments passed to Setup.
            Log.D($"✓ ItemCardGridCell spawned: {partData.nameView} ({partData.rarity})");
            Log.D($"  - Equipped: {isEquipped}");
            Log.D($"  - Quantity: {quantity}");

            // Center the card
            RectTransform rectTransform = currentTestObject.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = Vector2.zero;
            }
        }

        private void ClearTest()
        {
            if (currentTestObject != null)
            {
                // Destroy takes effect at the end of the frame. Nulling the reference makes a
                // second call a no-op, and the log line appears only when something was actually
                // removed.
                Destroy(currentTestObject);
                currentTestObject = null;
                Log.D("Test cleared");
            }
        }

        /// <summary>
        /// Started from Start through Invoke with nameof, so a rename stays in step. It runs the
        /// same path as the Common button.
        /// </summary>
        private void AutoTestCommon()
        {
            // Automatically test a common item on scene load
            TestItemCard("common");
        }

        private void LogAvailableParts()
        {
            // A null database or parts array logs an error and skips the counts.
            if (database == null || database.parts == null)
            {
                Log.E("Database not assigned or empty!");
                return;
            }

            // Check for examples of each rarity
            var commonParts = database.GetPartsByRarity("common");
            var uncommonParts = database.GetPartsByRarity("uncommon");
            var rareParts = database.GetPartsByRarity("rare");
            var ultrarareParts = database.GetPartsByRarity("ultrarare");

            Log.D("=== Available Test Items ===");
            // The counts are read straight from the GetPartsByRarity results for the four rarities
            // queried above.
            Log.D($"Common: {commonParts.Length} items found");
            Log.D($"Uncommon: {uncommonParts.Length} items found");
            Log.D($"Rare: {rareParts.Length} items found");
            Log.D($"Ultrarare: {ultrarareParts.Length} items found");
            Log.D("===========================");

            // A flag is true when at least one part of that rarity exists. For example, 0 rare
            // parts logs "Rare: False", which means the Rare button will only log an error.
            bool hasCommon = commonParts.Length > 0;
            bool hasUncommon = uncommonParts.Length > 0;
            bool hasRare = rareParts.Length > 0;
            bool hasUltrarare = ultrarareParts.Length > 0;

            Log.D($"Database contains:");
            Log.D($"  Common: {hasCommon}");
            Log.D($"  Uncommon: {hasUncommon}");
            Log.D($"  Rare: {hasRare}");
            Log.D($"  Ultrarare: {hasUltrarare}");
        }
    }
}
