using UnityEngine;
using System;

namespace LorlaVo.Tutorial
{
    /// <summary>
    /// Pre-step action to execute before showing a tutorial step.
    /// Mirrors the action chain from CameraAnimationController.
    /// </summary>
    public enum TutorialPreStepAction
    {
        None,
        /// <summary>
        /// Each action's comment names the game message after which the UI is in the required
        /// state.
        /// </summary>
        ActivateBettingBox,   // BETTING_STARTED
        ShowBettingUI,        // BETTING_ROUND_STARTED (generic — extensible)
        ShowActionButtons,    // YOUR_TURN
        ActivateSeat,         // HOLE_CARDS_DEALT
        /// <summary>
        /// Needs both YOUR_TURN and a first press of the E key, so it cannot run on the turn
        /// message alone.
        /// </summary>
        ShowBetSlider,        // YOUR_TURN + E key has been pressed once
    }

    /// <summary>
    /// Content panel positioning options for tutorial steps.
    /// Used to position explanation text relative to spotlight or seats.
    /// </summary>
    public enum ContentPosition
    {
        Bottom,
        Top,
        Left,
        Right,
        Centre
    }

    /// <summary>
    /// Represents a single step in a tutorial sequence.
    /// Now includes visit configuration, pre-step actions, and content positioning.
    /// </summary>
    [Serializable]
    public struct TutorialStep
    {
        /// <summary>
        /// Zero shows the step on every visit; any positive value limits the step to exactly that
        /// visit number.
        /// </summary>
        [Header("Visit Configuration")]
        [Tooltip("Which visit number this step should appear on. 0 = all visits, 1 = first visit only, 2 = second visit only, etc.")]
        [Min(0)]
        public int showOnVisit;
        
        [Header("Pre-Step Action")]
        [Tooltip("Action to execute before showing this step (e.g., activate UI elements)")]
        public TutorialPreStepAction preStepAction;
        
        [Header("Spotlight Target")]
        [Tooltip("Name of the UI GameObject to highlight. Use the exact GameObject name from the scene hierarchy.")]
        public string targetElementName;
        [Tooltip("Offset from target center in pixels (useful for fine-tuning spotlight position)")]
        public Vector2 spotlightOffset;
        /// <summary>
        /// Scaled by screen height, so 0.2 gives a radius of one fifth of the screen height
        /// whatever the width.
        /// </summary>
        [Tooltip("Radius of the circular spotlight in normalized screen units (0.1 = 10% of screen height)")]
        [Range(0.05f, 0.5f)]
        public float spotlightRadius;
        
        /// <summary>
        /// An empty title hides the title area entirely.
        /// </summary>
        [Header("Title Text")]
        [Tooltip("Optional title text displayed above the explanation. Leave empty for no title.")]
        public string titleText;
        
        [Header("Explanation Text")]
        [TextArea(2, 4)]
        [Tooltip("The explanation text to show for this step")]
        public string explanationText;
        
        /// <summary>
        /// Placement is relative to the spotlight target; Centre ignores the target.
        /// </summary>
        [Header("Content Positioning")]
        [Tooltip("Where to position the content panel. Y: 0=bottom, 1=top")]
        public ContentPosition contentPosition;
    }
}
