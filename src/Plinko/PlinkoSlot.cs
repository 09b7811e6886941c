using System;
using UnityEngine;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Represents a landing slot at the bottom of the plinko board.
    /// Detects when a ball enters and tracks its multiplier.
    /// </summary>
    [RequireComponent(typeof(BoxCollider2D))]
    public class PlinkoSlot : MonoBehaviour
    {
        [Header("Slot Configuration")]
        [SerializeField] private int slotIndex;
        [SerializeField] private float multiplier = 1f;

        // Events
        public event Action<int, int> OnBallEntered;  // ballIndex, slotIndex

        // Properties
        public int SlotIndex => slotIndex;
        public float Multiplier => multiplier;

        private BoxCollider2D boxCollider;

        private void Awake()
        {
            boxCollider = GetComponent<BoxCollider2D>();
            if (boxCollider != null)
            {
                // Forces trigger mode at runtime, so balls pass through the slot instead of
                // bouncing off it.
                boxCollider.isTrigger = true;
            }
        }

        /// <summary>
        /// Initialize the slot with its index and multiplier.
        /// </summary>
        public void Initialize(int index, float mult)
        {
            slotIndex = index;
            multiplier = mult;
        }

        /// <summary>
        /// Set the size of the trigger collider.
        /// </summary>
        public void SetSize(float width, float height)
        {
            if (boxCollider == null)
            {
                boxCollider = GetComponent<BoxCollider2D>();
            }
            if (boxCollider != null)
            {
                boxCollider.size = new Vector2(width, height);
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Only physics balls fire OnBallEntered here. Path-replay balls report landing through
            // their own events.
            PlinkoBallPhysics ball = other.GetComponent<PlinkoBallPhysics>();
            if (ball != null)
            {
                OnBallEntered?.Invoke(ball.BallIndex, slotIndex);
            }
        }

        private void OnValidate()
        {
            // Ensure collider is a trigger
            BoxCollider2D col = GetComponent<BoxCollider2D>();
            if (col != null && !col.isTrigger)
            {
                col.isTrigger = true;
            }
        }
    }
}
