using System.Collections.Generic;
using LorlaVo.Roulette.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Makes a rack chip draggable onto the table. Picking the chip up selects its denomination;
    /// dropping it on a bet spot places that chip there, the same as tapping the spot. A drop on
    /// the board outside any spot is handed to the board, which hit-tests its own regions. A drop
    /// anywhere else places nothing.
    /// </summary>
    public class RouletteDraggableChip : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private const float DragScale = 1.2f;

        private int chipIndex;
        private Canvas canvas;
        private GameObject dragVisual;
        private bool isDragging;

        /// <summary>
        /// Index of this chip in the table's chip denominations.
        /// </summary>
        public void SetChipIndex(int index)
        {
            chipIndex = index;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Outside the betting phase the whole gesture is ignored.
            if (RouletteGameManager.Instance == null || !RouletteGameManager.Instance.CanPlaceBets)
            {
                return;
            }

            isDragging = true;
            RouletteGameManager.Instance.SelectChipByIndex(chipIndex);
            CreateDragVisual();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!isDragging || dragVisual == null || canvas == null)
            {
                return;
            }

            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
                canvas.GetComponent<RectTransform>(),
                eventData.position,
                eventData.pressEventCamera,
                out Vector3 worldPoint))
            {
                dragVisual.transform.position = worldPoint;
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!isDragging)
            {
                return;
            }

            isDragging = false;
            // The target is found while the visual still exists; it does not block raycasts.
            DropOnTarget(eventData);
            DestroyDragVisual();
        }

        private void DropOnTarget(PointerEventData eventData)
        {
            if (EventSystem.current == null)
            {
                return;
            }

            var raycastResults = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, raycastResults);

            // Hits come front to back; the topmost spot or board wins.
            foreach (var result in raycastResults)
            {
                if (result.gameObject == null) continue;

                var spot = result.gameObject.GetComponentInParent<RouletteBetSpotButton>();
                if (spot != null)
                {
                    spot.PlaceBet();
                    return;
                }

                var board = result.gameObject.GetComponentInParent<RouletteBoardController>();
                if (board != null)
                {
                    board.OnBoardClicked(eventData);
                    return;
                }
            }
        }

        /// <summary>
        /// A copy of the chip image that follows the pointer, on top of the canvas.
        /// </summary>
        private void CreateDragVisual()
        {
            canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }

            dragVisual = new GameObject("DragChip");
            dragVisual.transform.SetParent(canvas.transform, false);
            dragVisual.transform.position = transform.position;

            var image = dragVisual.AddComponent<Image>();
            var chipImage = GetComponentInChildren<Image>();
            if (chipImage != null)
            {
                image.sprite = chipImage.sprite;
                image.color = new Color(chipImage.color.r, chipImage.color.g, chipImage.color.b, 0.8f);
            }

            var rect = dragVisual.GetComponent<RectTransform>();
            var chipRect = GetComponent<RectTransform>();
            if (rect != null && chipRect != null)
            {
                rect.sizeDelta = chipRect.rect.size * DragScale;
            }

            dragVisual.transform.SetAsLastSibling();

            // The visual sits under the pointer at drop time; it must not hide the spot beneath it.
            var canvasGroup = dragVisual.AddComponent<CanvasGroup>();
            canvasGroup.blocksRaycasts = false;
        }

        private void DestroyDragVisual()
        {
            if (dragVisual != null)
            {
                Destroy(dragVisual);
                dragVisual = null;
            }
        }
    }
}
