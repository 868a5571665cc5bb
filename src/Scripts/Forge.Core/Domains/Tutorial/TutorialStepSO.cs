/*
 * Holds the data for one tutorial step as an asset. TutorialManager reads StepId, AdvanceTrigger
 * and AutoAdvanceDelay to track and advance the sequence, while the other fields carry text keys
 * and highlight, professor and button settings.
 */
using UnityEngine;

namespace Forge.Core.Domains.Tutorial
{
    /// <summary>
    /// Defines one step in the tutorial sequence.
    /// Create instances via: Right-click → ForgeBattle → Tutorial → Tutorial Step
    /// </summary>
    [CreateAssetMenu(menuName = "ForgeBattle/Tutorial/Tutorial Step", fileName = "TutorialStep_New")]
    public class TutorialStepSO : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Unique identifier for this tutorial step.")]
        public TutorialStepId StepId;

        [Header("Localization")]
        [Tooltip("Localization key for the speech bubble title (optional). E.g. 'tutorial_welcome_title'.")]
        public string TitleLocKey;

        [Tooltip("Localization key for the main speech bubble body text. E.g. 'tutorial_welcome_body'.")]
        public string BodyLocKey;

        [Header("UI Highlight")]
        [Tooltip("Which UI element to spotlight for this step.")]
        public TutorialHighlightTarget HighlightTarget;

        [Header("Professor")]
        [Tooltip("Which side the professor sprite appears on.")]
        public ProfessorSide ProfessorPosition;

        [Tooltip("If true, the professor sprite is hidden for this step.")]
        public bool HideProfessor;

        [Header("Advance Trigger")]
        [Tooltip("What game event causes the tutorial to advance to the next step.")]
        public TutorialTriggerType AdvanceTrigger = TutorialTriggerType.PlayerConfirmed;

        /// <summary>
        /// Read only when AdvanceTrigger is Automatic, as a realtime wait; at 0 the manager waits a
        /// single frame instead, and Min constrains only the value entered in the inspector.
        /// </summary>
        [Tooltip("For Automatic trigger: seconds to wait before auto-advancing. 0 = next frame.")]
        [Min(0f)]
        public float AutoAdvanceDelay = 2f;

        [Tooltip("If true, input on non-highlighted areas is blocked until the trigger fires.")]
        public bool BlockInputOutsideHighlight = true;
        
        [Tooltip("Offset of the professor from the corner of the screen. Default is 50, 50.")]
        public Vector2 ProfessorOffset = new Vector2(50f, 50f);

        [Header("Continue Button")]
        [Tooltip("If true, shows a 'Got it!' confirm button on the speech bubble.")]
        public bool ShowContinueButton = true;
    }
}
