using UnityEngine;
using System.Collections;

namespace Forge.View.UI.Core
{
    /// <summary>
    /// Controlador GLOBAL de tooltips. Garante que apenas UM tooltip esteja visível.
    /// Deve existir apenas UMA instância na cena.
    /// </summary>
    public class TooltipController : MonoBehaviour
    {
        #region Singleton

        private static TooltipController _instance;
        public static TooltipController Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Lazy lookup covers access before Awake has run. It stays null if no instance
                    // exists in the scene.
                    _instance = FindFirstObjectByType<TooltipController>();
                }
                return _instance;
            }
        }

        #endregion

        #region Settings

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _defaultShowDelay = 0.3f;
        [SerializeField] private float _defaultHideDelay = 0.05f;
        [SerializeField] private float _fadeInDuration = 0.1f;
        [SerializeField] private float _fadeOutDuration = 0.08f;

        #endregion

        #region State

        private GameObject _currentTooltip;
        private CanvasGroup _currentCanvasGroup;
        private Coroutine _showCoroutine;
        private Coroutine _hideCoroutine;
        private Coroutine _fadeCoroutine;

        private object _currentOwner; // Quem solicitou o tooltip atual
        private bool _isVisible;

        #endregion

        #region Properties

        public bool IsVisible => _isVisible;
        public object CurrentOwner => _currentOwner;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, so the controller should sit on an object
            // of its own.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        private void OnDisable()
        {
            // Resets all handles and state so nothing stays half-shown or owned while disabled.
            ForceHideAll();
        }

        #endregion

        #region Public API

        /// <summary>
        /// Solicita mostrar um tooltip. Se outro tooltip estiver visível, ele será escondido.
        /// </summary>
        /// <param name="owner">Objeto que está solicitando (geralmente o Trigger)</param>
        /// <param name="tooltip">GameObject do tooltip a mostrar</param>
        public void RequestShow(object owner, GameObject tooltip, float? customDelay = null)
        {
            // A null tooltip is ignored and leaves the current tooltip untouched.
            if (tooltip == null) return;

            // Cancela qualquer hide pendente
            CancelHide();

            // Se é o mesmo owner com tooltip já visível, ignora
            if (_currentOwner == owner && _isVisible)
            {
                // A repeat request while the show is only pending falls through and restarts the
                // delay from zero.
                return;
            }

            // Esconde tooltip anterior (se houver)
            if (_isVisible && _currentOwner != owner)
            {
                // HideImmediate clears the owner, tooltip and CanvasGroup, which are then replaced
                // just below.
                HideImmediate();
            }

            // Registra novo owner
            _currentOwner = owner;
            _currentTooltip = tooltip;
            // The CanvasGroup is optional. Without one, the tooltip shows and hides instantly with
            // no fade.
            _currentCanvasGroup = tooltip.GetComponent<CanvasGroup>();

            // Inicia show com delay
            float delay = customDelay ?? _defaultShowDelay;
            CancelShow();
            _showCoroutine = StartCoroutine(ShowAfterDelay(delay));
        }

        /// <summary>
        /// Solicita esconder o tooltip atual. Só esconde se o owner bater.
        /// </summary>
        /// <param name="owner">Objeto que está solicitando (geralmente o Trigger)</param>
        public void RequestHide(object owner, float? customDelay = null)
        {
            // Só esconde se o owner atual for quem está pedindo
            if (_currentOwner != owner) return;

            CancelShow();

            // The pending show is cancelled, but the owner and tooltip stay registered while
            // hidden, so IsOwnedBy still returns true for this owner.
            if (!_isVisible) return;

            float delay = customDelay ?? _defaultHideDelay;
            _hideCoroutine = StartCoroutine(HideAfterDelay(delay));
        }

        /// <summary>
        /// Cancela hide pendente (usado quando mouse reentra rapidamente)
        /// </summary>
        public void CancelHide()
        {
            if (_hideCoroutine != null)
            {
                StopCoroutine(_hideCoroutine);
                _hideCoroutine = null;
            }
        }

        /// <summary>
        /// Cancela show pendente
        /// </summary>
        public void CancelShow()
        {
            if (_showCoroutine != null)
            {
                StopCoroutine(_showCoroutine);
                _showCoroutine = null;
            }
        }

        /// <summary>
        /// Força esconder qualquer tooltip visível, independente do owner
        /// </summary>
        public void ForceHideAll()
        {
            CancelShow();
            CancelHide();
            CancelFade();
            HideImmediate();
        }

        /// <summary>
        /// Verifica se um owner específico tem o tooltip ativo
        /// </summary>
        public bool IsOwnedBy(object owner)
        {
            return _currentOwner == owner;
        }

        #endregion

        #region Internal

        private IEnumerator ShowAfterDelay(float delay)
        {
            // Uses real time, so the show delay still elapses while Time.timeScale is 0, such as
            // in a paused menu.
            yield return new WaitForSecondsRealtime(delay);

            // Verifica se ainda há um tooltip válido
            if (_currentTooltip != null)
            {
                ShowImmediate();
            }

            // Clearing the handle once finished keeps a later CancelShow from stopping a coroutine
            // that has already ended.
            _showCoroutine = null;
        }

        private IEnumerator HideAfterDelay(float delay)
        {
            yield return new WaitForSecondsRealtime(delay);

            HideWithFade();
            _hideCoroutine = null;
        }

        private void ShowImmediate()
        {
            if (_currentTooltip == null) return;

            _currentTooltip.SetActive(true);
            _isVisible = true;

            if (_currentCanvasGroup != null)
            {
                CancelFade();
                _fadeCoroutine = StartCoroutine(FadeIn());
            }
        }

        private void HideImmediate()
        {
            CancelFade();

            if (_currentTooltip != null)
            {
                _currentTooltip.SetActive(false);
            }

            if (_currentCanvasGroup != null)
            {
                _currentCanvasGroup.alpha = 0f;
            }

            _isVisible = false;
            _currentTooltip = null;
            _currentCanvasGroup = null;
            _currentOwner = null;
        }

        private void HideWithFade()
        {
            if (_currentCanvasGroup != null)
            {
                CancelFade();
                _fadeCoroutine = StartCoroutine(FadeOut());
            }
            else
            {
                HideImmediate();
            }
        }

        private void CancelFade()
        {
            if (_fadeCoroutine != null)
            {
                StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
            }
        }

        private IEnumerator FadeIn()
        {
            float elapsed = 0f;
            _currentCanvasGroup.alpha = 0f;

            // If the duration is 0 or less the loop is skipped and alpha jumps to 1, so there is
            // no division by zero.
            while (elapsed < _fadeInDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                _currentCanvasGroup.alpha = elapsed / _fadeInDuration;
                yield return null;
            }

            // Forces exactly 1, because elapsed / duration can overshoot on the last frame.
            _currentCanvasGroup.alpha = 1f;
            _fadeCoroutine = null;
        }

        private IEnumerator FadeOut()
        {
            float elapsed = 0f;
            // Starts from the current alpha, so a hide during a fade-in fades out from where it
            // stopped. For example, at 0.5 it goes from 0.5 to 0 over the full fade-out duration.
            float startAlpha = _currentCanvasGroup != null ? _currentCanvasGroup.alpha : 1f;

            while (elapsed < _fadeOutDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                if (_currentCanvasGroup != null)
                {
                    // Mathf.Lerp clamps t to 0..1, so an overshooting last frame still yields 0.
                    _currentCanvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, elapsed / _fadeOutDuration);
                }
                yield return null;
            }

            // Clears the owner, so a later RequestHide from the old owner returns early.
            HideImmediate();
            _fadeCoroutine = null;
        }

        #endregion
    }
}
