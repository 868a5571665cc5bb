using Forge.Core.Domains.Tutorial;
using Forge.Core.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Tutorial
{
    /// <summary>
    /// Tutorial view: the glue between TutorialManager, the overlay, the highlight resolver and the professor's speech bubble.
    /// On each step (OnStepChanged) it shows the localized title/body, places the professor, fades the overlay in and points
    /// the spotlight at the step's target. Continue → OnPlayerConfirmed; Skip → SkipTutorial.
    /// Starts inactive in the scene: TutorialManager activates it when the tutorial begins; it turns itself off at the end.
    /// </summary>
    public class TutorialViewController : MonoBehaviour
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private TutorialOverlay _overlay;
        [SerializeField] private TutorialHighlightResolver _highlightResolver;

        [Header("═══ PROFESSOR ═══")]
        [SerializeField] private RectTransform _professor;

        [Header("═══ SPEECH BUBBLE ═══")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _bodyText;
        [SerializeField] private Button _continueButton;
        [SerializeField] private Button _skipButton;

        private TutorialManager _manager;

        private void Awake()
        {
            if (_continueButton != null) _continueButton.onClick.AddListener(() => TutorialManager.Instance?.OnPlayerConfirmed());
            if (_skipButton != null) _skipButton.onClick.AddListener(() => TutorialManager.Instance?.SkipTutorial());
        }

        private void OnEnable()
        {
            _manager = TutorialManager.Instance;
            if (_manager == null) return;

            _manager.OnStepChanged += HandleStepChanged;
            _manager.OnTutorialComplete += HandleTutorialComplete;

            if (_manager.CurrentStep != null) HandleStepChanged(_manager.CurrentStep);
        }

        private void OnDisable()
        {
            if (_manager == null) return;
            _manager.OnStepChanged -= HandleStepChanged;
            _manager.OnTutorialComplete -= HandleTutorialComplete;
            _manager = null;
        }

        private void HandleStepChanged(TutorialStepSO step)
        {
            if (step == null) return;

            // Speech bubble
            if (_titleText != null)
            {
                _titleText.gameObject.SetActive(!string.IsNullOrEmpty(step.TitleLocKey));
                _titleText.text = step.TitleLocKey.Loc();
            }
            if (_bodyText != null) _bodyText.text = step.BodyLocKey.Loc();
            if (_continueButton != null) _continueButton.gameObject.SetActive(step.ShowContinueButton);

            // Professor in the chosen bottom corner, moved in by the offset
            if (_professor != null)
            {
                _professor.gameObject.SetActive(!step.HideProfessor);
                bool left = step.ProfessorPosition == ProfessorSide.Left;
                _professor.anchorMin = _professor.anchorMax = _professor.pivot = new Vector2(left ? 0f : 1f, 0f);
                _professor.anchoredPosition = new Vector2(left ? step.ProfessorOffset.x : -step.ProfessorOffset.x, step.ProfessorOffset.y);
            }

            // Overlay and spotlight
            if (_overlay == null) _overlay = TutorialOverlay.Instance;
            if (_overlay == null) return;

            _overlay.Show(step.BlockInputOutsideHighlight);

            RectTransform uiTarget = _highlightResolver != null ? _highlightResolver.ResolveUI(step.HighlightTarget) : null;
            Transform[] worldTargets = _highlightResolver != null ? _highlightResolver.Resolve3D(step.HighlightTarget) : null;
            if (uiTarget != null) _overlay.SetSpotlight(uiTarget);
            else if (worldTargets != null && worldTargets.Length > 0) _overlay.SetSpotlight3D(worldTargets);
            else _overlay.ClearSpotlight();
        }

        private void HandleTutorialComplete()
        {
            if (_overlay != null) _overlay.Hide();
            gameObject.SetActive(false);
        }
    }
}
