/*
 * Runs a two-step quit dialog on top of the pause menu. The quit panel offers save-and-quit,
 * abandon or cancel, and the abandon panel asks for confirmation. Start subscribes ShowQuitPanel
 * to the pause menu's OnQuitRequested event, so the flow begins there. The button handlers then
 * swap panels and hand control back to the pause menu, which quits or abandons after a real-time
 * delay. Both panels share fade-and-scale helpers that use DOTween on unscaled time, so they play
 * while the game is paused, and each panel's first-seen scale is cached.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Forge.Core.Localization;
using Forge.Core.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    [RequireComponent(typeof(Canvas))]
    public class QuitConfirmUI : MonoBehaviour
    {
        // ─── REFS ─────────────────────────────────────────────────
        [Header("=== REFERÊNCIAS ===")]
        [SerializeField] private PauseMenuUI _pauseMenuUI;

        // ─── PAINEL: SAIR ─────────────────────────────────────────
        [Header("=== QUIT CONFIRM PANEL ===")]
        [SerializeField] private GameObject     _quitPanelRoot;
        /// <summary>
        /// Alpha, interactability and raycast blocking are all set through this group. If it is
        /// null, the root is still activated but nothing fades and the buttons' interactable state
        /// is left unchanged.
        /// </summary>
        [SerializeField] private CanvasGroup    _quitPanelCG;
        /// <summary>
        /// Scaled by the show and hide animations. If null, only the fade runs.
        /// </summary>
        [SerializeField] private RectTransform  _quitPanelRT;
        [SerializeField] private TextMeshProUGUI _quitTitleLabel;

        // Salvar e Sair
        [SerializeField] private Button          _saveAndQuitButton;
        [SerializeField] private TextMeshProUGUI _saveAndQuitLabel;
        [SerializeField] private TextMeshProUGUI _saveAndQuitDesc;

        // Abandonar Run
        [SerializeField] private Button          _abandonButton;
        [SerializeField] private TextMeshProUGUI _abandonLabel;
        [SerializeField] private TextMeshProUGUI _abandonDesc;

        // Cancelar
        [SerializeField] private Button          _cancelButton;
        [SerializeField] private TextMeshProUGUI _cancelLabel;

        // ─── PAINEL: CONFIRMAR ABANDONO ───────────────────────────
        [Header("=== ABANDON CONFIRM PANEL ===")]
        [SerializeField] private GameObject      _abandonPanelRoot;
        [SerializeField] private CanvasGroup     _abandonPanelCG;
        [SerializeField] private RectTransform   _abandonPanelRT;
        [SerializeField] private TextMeshProUGUI _abandonTitleLabel;
        [SerializeField] private TextMeshProUGUI _abandonWarningLabel;
        [SerializeField] private Button          _abandonConfirmButton;
        [SerializeField] private TextMeshProUGUI _abandonConfirmLabel;
        [SerializeField] private Button          _abandonBackButton;
        [SerializeField] private TextMeshProUGUI _abandonBackLabel;

        // ─── ANIM ─────────────────────────────────────────────────
        [Header("=== ANIMAÇÕES ===")]
        [SerializeField] private float _fadeInDuration  = 0.28f;
        [SerializeField] private float _fadeOutDuration = 0.18f;
        /// <summary>
        /// Size of the punch played after a show finishes. 0.06 becomes a punch vector of (0.06,
        /// 0.06, 0.06) over 0.2 s.
        /// </summary>
        [SerializeField] private float _scalePunch      = 0.06f;

        // Cores
        private static readonly Color ColorPrimary     = new Color(0.27f, 0.80f, 0.43f, 1f);
        private static readonly Color ColorDestructive = new Color(0.88f, 0.27f, 0.27f, 1f);
        private static readonly Color ColorNeutral     = new Color(0.65f, 0.65f, 0.70f, 1f);
        private static readonly Color ColorWarning     = new Color(1.00f, 0.42f, 0.42f, 1f);

        /// <summary>
        /// Keyed by panel transform. Holds the scale seen the first time a panel is shown, before
        /// any animation has shrunk it.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector3> _originalScales = new Dictionary<RectTransform, Vector3>();

        // ─── LIFECYCLE ────────────────────────────────────────────
        private void Awake()
        {
            // Both panels start inactive, so nothing is visible until ShowQuitPanel runs.
            if (_quitPanelRoot != null) _quitPanelRoot.SetActive(false);
            if (_abandonPanelRoot != null) _abandonPanelRoot.SetActive(false);
        }

        private void Start()
        {
            // Labels are filled once here, and nothing in this class refreshes them later.
            RefreshLocalization();
            // The null-conditional skips wiring for any button not assigned in the inspector.
            _saveAndQuitButton?.onClick.AddListener(OnSaveAndQuit);
            _abandonButton?.onClick.AddListener(OnAbandonClicked);
            _cancelButton?.onClick.AddListener(OnCancelClicked);
            _abandonConfirmButton?.onClick.AddListener(OnAbandonConfirmed);
            _abandonBackButton?.onClick.AddListener(OnAbandonBackClicked);

            // The inspector reference is preferred, with the PauseMenuUI singleton as a fallback.
            // Whichever is found is stored, so OnDestroy unsubscribes from the same instance.
            if (_pauseMenuUI != null)
                _pauseMenuUI.OnQuitRequested += ShowQuitPanel;
            else
            {
                _pauseMenuUI = PauseMenuUI.Instance;
                if (_pauseMenuUI != null)
                    _pauseMenuUI.OnQuitRequested += ShowQuitPanel;
            }
        }

        private void OnDestroy()
        {
            // Removes the handler so the pause menu's event no longer points at this destroyed
            // component.
            if (_pauseMenuUI != null)
                _pauseMenuUI.OnQuitRequested -= ShowQuitPanel;
        }

        // ─── LOCALIZAÇÃO ──────────────────────────────────────────
        private void RefreshLocalization()
        {
            if (_quitTitleLabel     != null) _quitTitleLabel.text     = "ui_quit_confirm_title".Loc();
            if (_saveAndQuitLabel   != null) _saveAndQuitLabel.text   = "ui_quit_save_and_quit".Loc();
            if (_saveAndQuitDesc    != null) _saveAndQuitDesc.text    = "ui_quit_save_desc".Loc();
            if (_abandonLabel       != null) _abandonLabel.text       = "ui_quit_abandon".Loc();
            if (_abandonDesc        != null) _abandonDesc.text        = "ui_quit_abandon_desc".Loc();
            if (_cancelLabel        != null) _cancelLabel.text        = "ui_quit_cancel".Loc();

            if (_abandonTitleLabel   != null) _abandonTitleLabel.text   = "ui_abandon_confirm_title".Loc();
            if (_abandonWarningLabel != null) _abandonWarningLabel.text = "ui_abandon_warning".Loc();
            if (_abandonConfirmLabel != null) _abandonConfirmLabel.text = "ui_abandon_confirm".Loc();
            if (_abandonBackLabel    != null) _abandonBackLabel.text    = "ui_abandon_back".Loc();
        }

        // ─── MOSTRAR PAINEL DE SAIR ───────────────────────────────
        public void ShowQuitPanel()
        {
            // Without the quit panel root nothing is shown, even in ranked mode.
            if (_quitPanelRoot == null) return;

            // Se estava no painel de abandono, cancela primeiro
            HideAbandonPanel(immediate: true);

            // Modo Ranqueado: não mostra "Salvar e Sair" — vai direto para confirmar abandono
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsRankedMode)
            {
                // In ranked mode the quit panel is skipped and the abandon panel opens at once.
                // Because OnAbandonBackClicked calls ShowQuitPanel, pressing back here reopens the
                // abandon panel.
                if (_pauseMenuUI != null) _pauseMenuUI.SetMainMenuContentActive(false);
                ShowAbandonPanel();
                return;
            }

            // Activated first so the panel is present while AnimatePanelIn fades it up from alpha
            // 0.
            _quitPanelRoot.SetActive(true);
            AnimatePanelIn(_quitPanelCG, _quitPanelRT);

            if (_pauseMenuUI != null)
                _pauseMenuUI.SetMainMenuContentActive(false);
        }

        // ─── ESCONDER TUDO ────────────────────────────────────────
        private void HideQuitPanel(bool immediate = false)
        {
            if (_quitPanelRoot == null) return;
            // An immediate hide zeroes the group at once. The animated path deactivates the root
            // only when the fade-out completes.
            if (immediate)
            {
                SetCGHidden(_quitPanelCG);
                _quitPanelRoot.SetActive(false);
            }
            else
                AnimatePanelOut(_quitPanelCG, _quitPanelRT, () => _quitPanelRoot.SetActive(false));
        }

        /// <summary>
        /// Hides both panels without animation and does not restore the pause menu content.
        /// </summary>
        public void HideAllImmediate()
        {
            HideQuitPanel(immediate: true);
            HideAbandonPanel(immediate: true);
        }

        // ─── MOSTRAR PAINEL DE ABANDONO ───────────────────────────
        private void ShowAbandonPanel()
        {
            if (_abandonPanelRoot == null) return;

            // Esconde painel de sair enquanto mostra o de abandono (sem restaurar CG)
            HideQuitPanel(immediate: true);

            // The quit panel was hidden immediately just above, so only this panel animates.
            _abandonPanelRoot.SetActive(true);
            AnimatePanelIn(_abandonPanelCG, _abandonPanelRT);
        }

        private void HideAbandonPanel(bool immediate = false)
        {
            if (_abandonPanelRoot == null) return;
            if (immediate)
            {
                SetCGHidden(_abandonPanelCG);
                _abandonPanelRoot.SetActive(false);
            }
            else
                AnimatePanelOut(_abandonPanelCG, _abandonPanelRT, () => _abandonPanelRoot.SetActive(false));
        }

        // ─── AÇÕES ────────────────────────────────────────────────
        private void OnSaveAndQuit()
        {
            // Starts the fade-out; the quit itself waits for DelayedQuit.
            HideQuitPanel();

            // ✅ Dispara o save ANTES do delay — RunState ainda está em memória neste frame
            if (SaveManager.Instance != null)
                SaveManager.Instance.SaveCurrentRun(true);

            // The 0.1 s wait lets the hide animation start before the pause menu quits to menu.
            // The save was already requested above, in this same frame.
            StartCoroutine(DelayedQuit(0.1f, saveRun: false));
        }

        private void OnAbandonClicked()
        {
            ShowAbandonPanel();
        }

        private void OnCancelClicked()
        {
            HideQuitPanel();
            // Restores the pause menu content that ShowQuitPanel hid.
            if (_pauseMenuUI != null) _pauseMenuUI.SetMainMenuContentActive(true);
        }

        private void OnAbandonConfirmed()
        {
            HideAbandonPanel();
            // The abandon waits 0.25 s, while the panel fades out over 0.18 s by default.
            StartCoroutine(DelayedQuit(0.25f, saveRun: false, abandonRun: true));
        }

        private void OnAbandonBackClicked()
        {
            // In the same frame, ShowQuitPanel hides this panel again immediately before showing
            // the quit panel.
            HideAbandonPanel();
            ShowQuitPanel(); // volta ao painel de sair
        }

        private IEnumerator DelayedQuit(float delay, bool saveRun, bool abandonRun = false)
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so the delay elapses even while the
            // game is paused.
            yield return new WaitForSecondsRealtime(delay);
            // If no pause menu was found, the coroutine ends without quitting or abandoning.
            if (_pauseMenuUI != null)
            {
                if (abandonRun)
                    _pauseMenuUI.ExecuteAbandonRun();
                else
                    _pauseMenuUI.ExecuteQuitToMenu();
            }
        }

        // ─── ANIMAÇÃO ─────────────────────────────────────────────
        private void AnimatePanelIn(CanvasGroup cg, RectTransform rt)
        {
            // A panel without a CanvasGroup is left as activated, with no fade and no scale
            // change.
            if (cg == null) return;
            cg.alpha          = 0f;
            cg.interactable   = false;
            cg.blocksRaycasts = false;
            // Killing tweens on the group and transform stops a running show or hide from
            // competing with this one. The hide sequence also targets the group, so it is killed
            // here and its deactivate callback never runs.
            DG.Tweening.DOTween.Kill(cg);
            if (rt != null) DG.Tweening.DOTween.Kill(rt);
            // The cached scale is used because a previous hide leaves the panel at 88%. A panel
            // cached at (1,1,1) starts at 0.88 and eases back to 1, instead of starting at 0.7744.
            var originalScale = rt != null ? GetOriginalScale(rt) : Vector3.one;
            if (rt != null) rt.localScale = originalScale * 0.88f;

            // SetUpdate(true) runs the sequence on unscaled time. Targeting the group lets the
            // next DOTween.Kill(cg) find it.
            var seq = DG.Tweening.DOTween.Sequence().SetUpdate(true).SetTarget(cg);
            seq.Append(DG.Tweening.DOTweenModuleUI.DOFade(cg, 1f, _fadeInDuration)
                                .SetEase(DG.Tweening.Ease.OutCubic).SetUpdate(true));
            // OutBack with overshoot 1.3 lets the scale pass slightly beyond the original before
            // it settles.
            if (rt != null)
                seq.Join(DG.Tweening.ShortcutExtensions.DOScale(rt, originalScale, _fadeInDuration)
                                   .SetEase(DG.Tweening.Ease.OutBack, 1.3f).SetUpdate(true));
            // Input is re-enabled only after the animation ends, so clicks during the fade are
            // ignored. SetLink ties the sequence and the punch to the lifetimes of their objects.
            seq.OnComplete(() =>
            {
                cg.interactable   = true;
                cg.blocksRaycasts = true;
                if (rt != null)
                    DG.Tweening.ShortcutExtensions.DOPunchScale(rt,
                        Vector3.one * _scalePunch, 0.2f, 1, 0.5f)
                        .SetUpdate(true).SetLink(rt.gameObject);
            }).SetLink(cg.gameObject);
        }

        private void AnimatePanelOut(CanvasGroup cg, RectTransform rt, System.Action onComplete)
        {
            // With no group the callback runs at once, so the panel root is still deactivated.
            if (cg == null) { onComplete?.Invoke(); return; }
            cg.interactable   = false;
            cg.blocksRaycasts = false;
            // The hide shrinks from the current scale, not the cached one.
            var originalScale = rt != null ? rt.localScale : Vector3.one;

            var seq = DG.Tweening.DOTween.Sequence().SetUpdate(true);
            seq.Append(DG.Tweening.DOTweenModuleUI.DOFade(cg, 0f, _fadeOutDuration)
                                .SetEase(DG.Tweening.Ease.InCubic).SetUpdate(true));
            if (rt != null)
                seq.Join(DG.Tweening.ShortcutExtensions.DOScale(rt, originalScale * 0.88f, _fadeOutDuration)
                                   .SetEase(DG.Tweening.Ease.InBack).SetUpdate(true));
            // The callback, which deactivates the root, runs only if the sequence completes rather
            // than being killed.
            seq.OnComplete(() => onComplete?.Invoke()).SetLink(cg.gameObject).SetTarget(cg);
        }

        private Vector3 GetOriginalScale(RectTransform rt)
        {
            // Only the first lookup for each transform reads localScale.
            if (!_originalScales.TryGetValue(rt, out var scale))
            {
                scale = rt.localScale;
                _originalScales[rt] = scale;
            }
            return scale;
        }

        /// <summary>
        /// Hides the group without deactivating anything; callers deactivate the root themselves.
        /// </summary>
        private static void SetCGHidden(CanvasGroup cg)
        {
            if (cg == null) return;
            cg.alpha = 0f; cg.interactable = false; cg.blocksRaycasts = false;
        }
    }
}
