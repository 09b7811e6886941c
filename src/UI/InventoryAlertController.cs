/*
 * Switches a button's sprite to an alert version whenever InventoryManager reports at least one
 * pack, and back to the normal sprite otherwise. The state is re-evaluated on enable, on inventory
 * updates, after a pack is opened and on the EventBus packs-available event. Each handler ignores
 * its arguments and re-queries HasAnyPacks. Listeners added in OnEnable are removed in OnDisable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.API;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    public class InventoryAlertController : MonoBehaviour
    {
        [Header("Button Sprites")]
        [Tooltip("The Image component on the button to swap sprites on")]
        [SerializeField] private Image buttonImage;
        [Tooltip("Sprite shown when there are NO packs in inventory")]
        [SerializeField] private Sprite normalSprite;
        [Tooltip("Sprite shown when packs ARE available to open")]
        [SerializeField] private Sprite alertSprite;

        private void OnEnable()
        {
            if (InventoryManager.Instance != null)
            {
                InventoryManager.Instance.OnInventoryUpdated.AddListener(OnInventoryUpdated);
                InventoryManager.Instance.OnPackOpenSuccess.AddListener(OnPackOpened);
            }

            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnPacksAvailable += OnPacksAvailableChanged;
            }

            // The sprite is first set from whatever the manager already holds. The fetch below
            // then refreshes it through OnInventoryUpdated when it completes.
            UpdateAlertVisibility();

            // Proactively fetch inventory on enable so the alert state stays fresh.
            if (InventoryManager.Instance != null && !InventoryManager.Instance.IsFetching)
            {
                // The fetch is skipped while one is already in flight, so enabling several of
                // these controllers does not start extra requests.
                InventoryManager.Instance.FetchInventory();
            }
        }

        private void OnDisable()
        {
            if (InventoryManager.Instance != null)
            {
                InventoryManager.Instance.OnInventoryUpdated.RemoveListener(OnInventoryUpdated);
                InventoryManager.Instance.OnPackOpenSuccess.RemoveListener(OnPackOpened);
            }

            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnPacksAvailable -= OnPacksAvailableChanged;
            }
        }

        private void OnInventoryUpdated(List<InventoryItem> inventory)
        {
            UpdateAlertVisibility();
        }

        private void OnPackOpened(int instanceId, string packType, PackOpenResult result)
        {
            // Re-evaluate after opening — the alert may disappear if this was the last pack.
            UpdateAlertVisibility();
        }

        private void OnPacksAvailableChanged(bool hasPacks)
        {
            // The passed flag is not used; HasAnyPacks remains the single source for the sprite.
            UpdateAlertVisibility();
        }

        private void UpdateAlertVisibility()
        {
            // A missing image logs a warning on every update and leaves the sprite unchanged.
            if (buttonImage == null)
            {
                Utilities.Log.W($"[InventoryAlertController] buttonImage not assigned on {gameObject.name}");
                return;
            }

            // With no InventoryManager, hasPacks is false, so the normal sprite is shown.
            bool hasPacks = InventoryManager.Instance != null && InventoryManager.Instance.HasAnyPacks();
            buttonImage.sprite = hasPacks ? alertSprite : normalSprite;
        }
    }
}
