/*
 * Drives a panel's open and close transitions by building a DOTween sequence on the panel's
 * RectTransform and CanvasGroup, plus an optional backdrop CanvasGroup. Open and Close each kill
 * the current sequence, snap or prepare the starting pose, append the transform steps chosen by
 * the open or close AnimationType, and join the fades. They run events, sound and gamepad focus
 * handling in a fixed order. The _isOpen and _isAnimating flags gate re-entry between the two.
 * SetClosedStateImmediate always poses the panel from the open animation type, so every Open
 * starts from a known pose whatever the last close left behind.
 */
using DG.Tweening;
using Forge.Core.Audio;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// UI Juice Panel - Animação de abertura/fechamento de painéis com DOTween.
    /// Mais completo que Pop-In/Out com múltiplos tipos de animação e controles.
    /// 
    /// IMPORTANTE: Use pivot (0.5, 0.5) para animações de scale funcionarem corretamente!
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    [UnityEngine.AddComponentMenu("UI/Juice/Juice Panel")]
    public class UIJuicePanel : UIJuiceBase
    {
        #region Enums

        /// <summary>
        /// Each value picks a starting pose in SetClosedStateImmediate and the tweens in
        /// BuildOpenAnimation or BuildCloseAnimation. The same enum serves both directions, so the
        /// open and close types can differ.
        /// </summary>
        public enum AnimationType
        {
            [Tooltip("Escala do centro")] Scale,
            [Tooltip("Escala com bounce")] ScaleBounce,
            [Tooltip("Escala com elastic")] ScaleElastic,
            [Tooltip("Slide da esquerda")] SlideLeft,
            [Tooltip("Slide da direita")] SlideRight,
            [Tooltip("Slide de cima")] SlideUp,
            [Tooltip("Slide de baixo")] SlideDown,
            [Tooltip("Flip horizontal 3D")] FlipHorizontal,
            [Tooltip("Flip vertical 3D")] FlipVertical,
            [Tooltip("Rotação + Scale")] RotateIn,
            [Tooltip("Zoom com overshoot")] Zoom,
            [Tooltip("Cai de cima com bounce")] Drop,
            [Tooltip("Rotação de jornal")] Newspaper,
            [Tooltip("Desdobra verticalmente")] Unfold,
            [Tooltip("Slide + Scale combinados")] SlideAndScale,
            [Tooltip("Bounce múltiplo")] Bounce,
            [Tooltip("Apenas fade")] Fade,
            [Tooltip("Sem animação")] None
        }

        #endregion

        #region Serialized Fields

        [Header("--- ANIMATION TYPE ---")]
        [SerializeField] private AnimationType _openAnimation = AnimationType.ScaleBounce;
        [SerializeField] private AnimationType _closeAnimation = AnimationType.Scale;

        [Header("--- TIMING ---")]
        [SerializeField] private float _openDuration = 0.4f;
        [SerializeField] private float _closeDuration = 0.25f;
        [SerializeField] private float _openDelay = 0f;
        /// <summary>
        /// Used by Scale, the slides, the flips, RotateIn and SlideAndScale. ScaleBounce,
        /// ScaleElastic, Zoom, Drop, Newspaper, Unfold and Bounce set their own ease and ignore it.
        /// </summary>
        [SerializeField] private Ease _openEase = Ease.OutBack;
        /// <summary>
        /// Ignored by Drop, which falls with InQuad.
        /// </summary>
        [SerializeField] private Ease _closeEase = Ease.InBack;

        [Header("--- SCALE SETTINGS ---")]
        [SerializeField][Range(0f, 0.9f)] private float _startScale = 0f;
        /// <summary>
        /// Passed as the OutBack overshoot only for ScaleBounce.
        /// </summary>
        [SerializeField][Range(1f, 2f)] private float _overshoot = 1.5f;

        [Header("--- SLIDE SETTINGS ---")]
        [SerializeField] private float _slideDistance = 400f;

        [Header("--- ROTATION SETTINGS ---")]
        [SerializeField] private float _rotationAngle = 15f;

        [Header("--- FADE ---")]
        [SerializeField] private bool _useFade = true;
        /// <summary>
        /// Fade timings run separately from _openDuration and _closeDuration, in parallel with the
        /// transform steps.
        /// </summary>
        [SerializeField] private float _fadeOpenDuration = 0.15f;
        [SerializeField] private float _fadeCloseDuration = 0.2f;

        [Header("--- BACKDROP ---")]
        [SerializeField] private CanvasGroup _backdrop;
        /// <summary>
        /// Target alpha of the backdrop on open. OpenImmediate snaps straight to it.
        /// </summary>
        [SerializeField] private float _backdropAlpha = 0.6f;
        [SerializeField] private float _backdropDuration = 0.3f;
        /// <summary>
        /// Only sets the backdrop's blocksRaycasts and interactable while it is shown.
        /// </summary>
        [SerializeField] private bool _closeOnBackdropClick = true;

        [Header("--- OPTIONS ---")]
        [SerializeField] private bool _playOnEnable = true;
        [SerializeField] private bool _deactivateOnClose = true;
        [SerializeField] private bool _blockRaycasts = true;
        /// <summary>
        /// When true, Start and OnEnable do nothing, leaving Open and Close to the caller.
        /// </summary>
        [SerializeField] private bool _allowExternalControl = false;
        [SerializeField][Range(0f, 1f)] private float _soundVolume = 0.5f;

        [Header("--- AUDIO ---")]
        [SerializeField] private AudioCueSO _openSound;
        [SerializeField] private AudioCueSO _closeSound;

        [Header("--- EVENTS ---")]
        public UnityEvent OnOpenStart;
        public UnityEvent OnOpenComplete;
        public UnityEvent OnCloseStart;
        public UnityEvent OnCloseComplete;

        [Header("--- GAMEPAD FOCUS ---")]
        [Tooltip("Elemento que recebe foco automático ao abrir o painel com Gamepad")]
        [SerializeField] private GameObject _firstSelectedElement;

        [Tooltip("Devolver o foco para o elemento anterior ao fechar o painel?")]
        [SerializeField] private bool _restorePreviousFocus = true;

        #endregion

        #region Private Fields

        /// <summary>
        /// Only one sequence is held at a time. Every Open, Close, immediate call and OnDisable
        /// kills the previous one before changing the pose.
        /// </summary>
        private Sequence _panelSequence;
        private bool _isOpen;
        /// <summary>
        /// True from the start of an Open or Close until its OnComplete runs. Open refuses to start
        /// while it is set, and Close snaps shut instead.
        /// </summary>
        private bool _isAnimating;
        /// <summary>
        /// Set only in Start and cleared only by ForceRefreshState.
        /// </summary>
        private bool _hasInitializedState;
        /// <summary>
        /// Captured on open only when the gamepad branch runs and _restorePreviousFocus is set.
        /// Close restores it.
        /// </summary>
        private GameObject _previousSelectedGameObject;

        #endregion

        #region Public Properties

        /// <summary>
        /// Se o painel está aberto.
        /// </summary>
        public bool IsOpen => _isOpen;

        /// <summary>
        /// Se está animando.
        /// </summary>
        public bool IsAnimating => _isAnimating;

        /// <summary>
        /// Se o painel tocar animação ao ser habilitado.
        /// </summary>
        public bool PlayOnEnable => _playOnEnable;

        #endregion

        #region Unity Lifecycle

        protected override void Awake()
        {
            // Kept so the base initialization still runs.
            base.Awake();
        }

        private void Start()
        {
            // OnEnable runs before Start, so with auto-play this resets the pose once more after
            // OnEnable has already started Open.
            if (!_hasInitializedState && _playOnEnable && !_allowExternalControl)
            {
                SetClosedStateImmediate();
                _hasInitializedState = true;
            }
        }

        /// <summary>
        /// Runs on every activation, including the SetActive(true) inside Open. That nested Open
        /// returns early because Open has already set _isAnimating.
        /// </summary>
        private void OnEnable()
        {
            if (_playOnEnable && !_allowExternalControl)
            {
                SetClosedStateImmediate();
                Open();
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // A killed sequence never runs its OnComplete, so flags are reset here by hand.
            // Otherwise a panel disabled mid-animation would stay marked as animating and refuse
            // to open again.
            _panelSequence?.Kill();
            _isAnimating = false;
            _isOpen = false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Abre o painel com animação.
        /// </summary>
        public void Open()
        {
            Open(null);
        }

        /// <summary>
        /// Abre o painel com animação e callback.
        /// </summary>
        public void Open(Action onComplete)
        {
            EnsureInitialized();
            // A second Open during any animation is ignored, and onComplete is not called in that
            // case.
            if (_isAnimating) return;
            // Already open and fully visible, so it skips the animation and reports completion at
            // once. At an alpha like 0.5 it would replay instead.
            if (_isOpen && _canvasGroup != null && _canvasGroup.alpha >= 1f)
            {
                onComplete?.Invoke();
                return;
            }

            // The flags are set before SetActive so the OnEnable triggered by activation sees
            // _isAnimating and its own Open call bails out.
            _isOpen = true;
            _isAnimating = true;
            gameObject.SetActive(true);

            _panelSequence?.Kill();
            _panelSequence = DOTween.Sequence();

            // Prepara estado inicial para animação
            OnOpenStart?.Invoke();
            InvokeStart();
            // Events and sound fire before the pose is reset, so OnOpenStart listeners see the
            // panel in whatever state it was left.
            PlaySound(_openSound);

            // Força estado inicial ANTES de criar a animação
            SetClosedStateImmediate();

            // Backdrop
            AnimateBackdrop(true);

            // Delay inicial
            if (_openDelay > 0f)
            {
                // The delay is appended first, so the transform steps appended after it wait. The
                // backdrop was already joined at time zero and does not wait.
                _panelSequence.AppendInterval(_openDelay);
            }

            // --- ABERTURA ---
            BuildOpenAnimation(_panelSequence);

            // Fade (sempre independente da animação)
            if (_useFade && _canvasGroup != null)
            {
                // Join aligns the fade with the start of the last appended step, so the fade runs
                // alongside it rather than after the whole sequence.
                _panelSequence.Join(_canvasGroup.DOFade(1f, _fadeOpenDuration));
            }

            // Completa
            _panelSequence.OnComplete(() =>
            {
                _isAnimating = false;

                if (_canvasGroup != null)
                {
                    // Alpha is forced to 1 even when _useFade is false. SetClosedStateImmediate
                    // only zeroes alpha when fading is on, so in that case it was already
                    // untouched.
                    _canvasGroup.alpha = 1f;
                    _canvasGroup.blocksRaycasts = _blockRaycasts;
                    _canvasGroup.interactable = true;
                }

                // Gamepad Focus - prepara para navegação
                if (Forge.Core.InputManagement.InputReader.Instance != null &&
                    Forge.Core.InputManagement.InputReader.Instance.IsUsingGamepad &&
                    _firstSelectedElement != null &&
                    UnityEngine.EventSystems.EventSystem.current != null)
                {
                    // Salva foco anterior se configurado
                    if (_restorePreviousFocus)
                    {
                        // Saved before the new selection replaces it, so Close can hand focus
                        // back.
                        _previousSelectedGameObject = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
                    }

                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_firstSelectedElement);
                }

                // Completion order is the inspector event, then the base's InvokeComplete, then
                // the caller's callback.
                OnOpenComplete?.Invoke();
                InvokeComplete();
                onComplete?.Invoke();
            });

            // Lets the panel animate while Time.timeScale is 0, for example on a pause menu.
            if (_ignoreTimeScale)
                _panelSequence.SetUpdate(true);

            // SetTarget lets DOTween.Kill(this) stop the sequence. SetLink ties its lifetime to
            // this GameObject.
            _panelSequence.SetTarget(this);
            _panelSequence.SetLink(gameObject);
        }

        /// <summary>
        /// Fecha o painel com animação.
        /// </summary>
        public void Close()
        {
            Close(null);
        }

        /// <summary>
        /// Fecha o painel com animação e callback.
        /// </summary>
        public void Close(Action onComplete)
        {
            EnsureInitialized();
            // Closing an already closed or closing panel only invokes the callback. A second Close
            // during a close animation lands here, because _isOpen is already false.
            if (!_isOpen)
            {
                onComplete?.Invoke();
                return;
            }

            // Reached only while an open is still running. It snaps shut instead of reversing, and
            // OnCloseStart and OnCloseComplete are not raised on this path.
            if (_isAnimating)
            {
                CloseImmediate();
                onComplete?.Invoke();
                return;
            }

            _isOpen = false;
            _isAnimating = true;

            _panelSequence?.Kill();
            _panelSequence = DOTween.Sequence();

            OnCloseStart?.Invoke();
            PlaySound(_closeSound);

            // Desabilita interação durante animação de fechamento
            if (_canvasGroup != null)
            {
                // Input is cut at the very start of the close so clicks cannot land on a panel
                // that is fading out.
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }

            // Backdrop
            AnimateBackdrop(false);

            // --- FECHAMENTO ---
            BuildCloseAnimation(_panelSequence);

            // Fade (sempre independente da animação)
            if (_useFade && _canvasGroup != null)
            {
                _panelSequence.Join(_canvasGroup.DOFade(0f, _fadeCloseDuration));
            }

            // Completa
            _panelSequence.OnComplete(() =>
            {
                // Alpha is zeroed even without fade, so a None or Fade close with _useFade off
                // still hides the panel at the end.
                _isAnimating = false;

                if (_canvasGroup != null)
                {
                    _canvasGroup.alpha = 0f;
                    _canvasGroup.blocksRaycasts = false;
                    _canvasGroup.interactable = false;
                }

                // Gamepad Focus - restaura foco anterior
                if (_restorePreviousFocus &&
                    _previousSelectedGameObject != null &&
                    UnityEngine.EventSystems.EventSystem.current != null &&
                    Forge.Core.InputManagement.InputReader.Instance != null &&
                    Forge.Core.InputManagement.InputReader.Instance.IsUsingGamepad &&
                    _previousSelectedGameObject.activeInHierarchy)
                {
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_previousSelectedGameObject);
                }

                OnCloseComplete?.Invoke();
                InvokeComplete();
                // The caller's callback runs before deactivation, while the GameObject is still
                // active.
                onComplete?.Invoke();

                if (_deactivateOnClose)
                {
                    // Deactivating triggers OnDisable, which kills the already finished sequence
                    // and clears the flags again.
                    gameObject.SetActive(false);
                }
            });

            if (_ignoreTimeScale)
                _panelSequence.SetUpdate(true);

            _panelSequence.SetTarget(this);
            _panelSequence.SetLink(gameObject);
        }

        /// <summary>
        /// Alterna entre abrir e fechar.
        /// </summary>
        public void Toggle()
        {
            // Calls the animated overloads, so a Toggle during an opening hits Close's snap-shut
            // path.
            if (_isOpen) Close();
            else Open();
        }

        /// <summary>
        /// Fecha imediatamente sem animação.
        /// </summary>
        public void CloseImmediate()
        {
            EnsureInitialized();
            _panelSequence?.Kill();
            _isOpen = false;
            _isAnimating = false;

            // Poses the panel for the next open animation, not the last close, so a later Open
            // starts cleanly.
            SetClosedStateImmediate();

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }

            // Only the alpha is reset. The backdrop's blocksRaycasts and interactable keep their
            // last values.
            if (_backdrop != null)
            {
                _backdrop.alpha = 0f;
            }

            if (_deactivateOnClose)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Abre imediatamente sem animação.
        /// </summary>
        public void OpenImmediate()
        {
            // Unlike Open, this raises neither OnOpenStart nor the base start and complete hooks.
            // Only OnOpenComplete fires, and no gamepad focus is applied.
            EnsureInitialized();
            _panelSequence?.Kill();
            // Activation runs OnEnable, which may start an animated Open when auto-play is on. The
            // flags and pose set below are applied after that call returns.
            gameObject.SetActive(true);
            _isOpen = true;
            _isAnimating = false;

            if (_rectTransform != null)
            {
                _rectTransform.localScale = _originalScale;
                _rectTransform.anchoredPosition = _originalPosition;
                // Clears any rotation left by RotateIn or Newspaper.
                _rectTransform.localEulerAngles = Vector3.zero;
            }

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 1f;
                _canvasGroup.blocksRaycasts = _blockRaycasts;
                _canvasGroup.interactable = true;
            }

            if (_backdrop != null)
            {
                _backdrop.alpha = _backdropAlpha;
            }

            OnOpenComplete?.Invoke();
        }

        /// <summary>
        /// Define se o painel aceita controle externo (ex: gerenciador de transição).
        /// </summary>
        public void SetExternalControl(bool external)
        {
            // Read only by Start and OnEnable, so changing it later affects the next activation
            // and not one already in progress.
            _allowExternalControl = external;
        }

        /// <summary>
        /// Força a re-leitura do estado atual do painel.
        /// </summary>
        public void ForceRefreshState()
        {
            // Lets a manager resynchronise after changing the CanvasGroup directly. For example,
            // an alpha of 0.6 counts as open and 0.4 as closed.
            _hasInitializedState = false;
            if (_canvasGroup != null)
            {
                _isOpen = _canvasGroup.alpha > 0.5f;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Resets scale, position and rotation to the base's stored originals, then overrides the
        /// fields the open animation type tweens from. The pose depends only on _openAnimation, not
        /// on _closeAnimation.
        /// </summary>
        private void SetClosedStateImmediate()
        {
            // Sempre começa em estado fechado (valores independentes da animação)
            _rectTransform.localScale = _originalScale;
            _rectTransform.anchoredPosition = _originalPosition;
            _rectTransform.localEulerAngles = Vector3.zero;

            // Tamanho na escala inicial
            if (_openAnimation == AnimationType.Scale ||
                _openAnimation == AnimationType.ScaleBounce ||
                _openAnimation == AnimationType.ScaleElastic ||
                _openAnimation == AnimationType.Zoom ||
                _openAnimation == AnimationType.Bounce)
            {
                // With the defaults, _startScale 0 makes these types start at zero size. Zoom then
                // goes 0 to 1.1 to 1.
                _rectTransform.localScale = _originalScale * _startScale;
            }

            // Slide para fora
            switch (_openAnimation)
            {
                // The start sits opposite the named direction, so SlideLeft begins 400 units to
                // the right and moves left into place.
                case AnimationType.SlideLeft:
                    _rectTransform.anchoredPosition = _originalPosition + Vector2.right * _slideDistance;
                    break;
                case AnimationType.SlideRight:
                    _rectTransform.anchoredPosition = _originalPosition + Vector2.left * _slideDistance;
                    break;
                case AnimationType.SlideUp:
                    _rectTransform.anchoredPosition = _originalPosition + Vector2.down * _slideDistance;
                    break;
                case AnimationType.SlideDown:
                    _rectTransform.anchoredPosition = _originalPosition + Vector2.up * _slideDistance;
                    break;

                // Flips - começam "fechados" (escala X ou Y em 0 para aparecer de lado)
                case AnimationType.FlipHorizontal:
                    // Flips squash one axis to zero and regrow it, which reads as a turn without
                    // any real rotation.
                    _rectTransform.localScale = new Vector3(0f, _originalScale.y, _originalScale.z);
                    break;
                case AnimationType.FlipVertical:
                    _rectTransform.localScale = new Vector3(_originalScale.x, 0f, _originalScale.z);
                    break;

                // Rotação + Scale - começa na escala inicial (_startScale) e rotacionado
                case AnimationType.RotateIn:
                    // Repeats the scale from the group above because RotateIn is not in that list.
                    _rectTransform.localScale = _originalScale * _startScale;
                    _rectTransform.localEulerAngles = new Vector3(0f, 0f, _rotationAngle);
                    break;

                // Para Zoom e Bounce, não mexe na escala (já foi tratado no grupo acima)

                // Outros
                case AnimationType.Drop:
                    // Drop starts _slideDistance above at half size. It falls with OutBounce over
                    // _openDuration, and the scale catches up in 70% of it.
                    _rectTransform.anchoredPosition = _originalPosition + Vector2.up * _slideDistance;
                    _rectTransform.localScale = _originalScale * 0.5f; // Drop precisa de scale menor
                    break;

                // Newspaper - começa pequeno e rotacionado
                case AnimationType.Newspaper:
                    // Fixed values, not _startScale or _rotationAngle.
                    _rectTransform.localScale = Vector3.zero;
                    _rectTransform.localEulerAngles = new Vector3(0f, 0f, 180f);
                    break;

                // Unfold - começa achatado
                case AnimationType.Unfold:
                    // 0.01 rather than 0, and Unfold closes to the same 0.01.
                    _rectTransform.localScale = new Vector3(_originalScale.x, 0.01f, _originalScale.z);
                    break;

                // SlideAndScale - slide + scale pequeno
                case AnimationType.SlideAndScale:
                    // With the default distance of 400, the panel starts 200 units below at 80%
                    // scale.
                    _rectTransform.localScale = _originalScale * 0.8f;
                    _rectTransform.anchoredPosition = _originalPosition + Vector2.down * (_slideDistance * 0.5f);
                    break;
            }

            // Fade - começa invisível
            if (_useFade && _canvasGroup != null)
            {
                // Without _useFade, alpha and raycast settings are left as they were. Open and
                // Close then force them in their completion handlers.
                _canvasGroup.alpha = 0f;
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
            }
        }

        /// <summary>
        /// The base reset is extended to zero rotation, which RotateIn and Newspaper leave behind.
        /// </summary>
        public override void ResetToOriginal()
        {
            // Chama base para resetar posição/scale
            base.ResetToOriginal();

            // Também zera a rotação
            _rectTransform.localEulerAngles = Vector3.zero;
        }

        /// <summary>
        /// Appends transform tweens to the given sequence, ending at _originalScale and
        /// _originalPosition. Open must call it after SetClosedStateImmediate so the tweens start
        /// from that pose.
        /// </summary>
        private void BuildOpenAnimation(Sequence seq)
        {
            switch (_openAnimation)
            {
                case AnimationType.Scale:
                    seq.Append(_rectTransform.DOScale(_originalScale, _openDuration).SetEase(_openEase));
                    break;

                case AnimationType.ScaleBounce:
                    seq.Append(_rectTransform.DOScale(_originalScale, _openDuration)
                        .SetEase(Ease.OutBack, _overshoot));
                    break;

                case AnimationType.ScaleElastic:
                    seq.Append(_rectTransform.DOScale(_originalScale, _openDuration)
                        .SetEase(Ease.OutElastic, 1f, 0.3f));
                    break;

                case AnimationType.SlideLeft:
                case AnimationType.SlideRight:
                case AnimationType.SlideUp:
                case AnimationType.SlideDown:
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition, _openDuration).SetEase(_openEase));
                    break;

                case AnimationType.FlipHorizontal:
                    seq.Append(_rectTransform.DOScaleX(_originalScale.x, _openDuration).SetEase(_openEase));
                    break;

                case AnimationType.FlipVertical:
                    seq.Append(_rectTransform.DOScaleY(_originalScale.y, _openDuration).SetEase(_openEase));
                    break;

                case AnimationType.RotateIn:
                    seq.Append(_rectTransform.DOScale(_originalScale, _openDuration).SetEase(_openEase));
                    seq.Join(_rectTransform.DOLocalRotate(Vector3.zero, _openDuration, RotateMode.Fast).SetEase(_openEase));
                    break;

                case AnimationType.Zoom:
                    // Defaults give 0.24 s up to 1.1x with OutQuad, then 0.16 s settling to 1x.
                    seq.Append(_rectTransform.DOScale(_originalScale * 1.1f, _openDuration * 0.6f).SetEase(Ease.OutQuad));
                    seq.Append(_rectTransform.DOScale(_originalScale, _openDuration * 0.4f).SetEase(Ease.InOutQuad));
                    break;

                case AnimationType.Drop:
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition, _openDuration).SetEase(Ease.OutBounce));
                    // The scale tween is joined, so it runs alongside the fall but finishes at 70%
                    // of the duration.
                    seq.Join(_rectTransform.DOScale(_originalScale, _openDuration * 0.7f).SetEase(Ease.OutBack));
                    break;

                case AnimationType.Newspaper:
                    seq.Append(_rectTransform.DOScale(_originalScale, _openDuration).SetEase(Ease.OutBack));
                    seq.Join(_rectTransform.DOLocalRotate(Vector3.zero, _openDuration, RotateMode.Fast).SetEase(Ease.OutBack));
                    break;

                case AnimationType.Unfold:
                    seq.Append(_rectTransform.DOScaleY(_originalScale.y, _openDuration).SetEase(Ease.OutBack));
                    break;

                case AnimationType.SlideAndScale:
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition, _openDuration).SetEase(_openEase));
                    seq.Join(_rectTransform.DOScale(_originalScale, _openDuration).SetEase(_openEase));
                    break;

                case AnimationType.Bounce:
                    // Fractions 0.35, 0.2, 0.2 and 0.25 add to 1. With 0.4 s the steps last 0.14,
                    // 0.08, 0.08 and 0.1 s through 1.15x, 0.9x, 1.05x and 1x.
                    seq.Append(_rectTransform.DOScale(_originalScale * 1.15f, _openDuration * 0.35f).SetEase(Ease.OutQuad));
                    seq.Append(_rectTransform.DOScale(_originalScale * 0.9f, _openDuration * 0.2f).SetEase(Ease.InOutQuad));
                    seq.Append(_rectTransform.DOScale(_originalScale * 1.05f, _openDuration * 0.2f).SetEase(Ease.InOutQuad));
                    seq.Append(_rectTransform.DOScale(_originalScale, _openDuration * 0.25f).SetEase(Ease.InOutQuad));
                    break;

                case AnimationType.Fade:
                case AnimationType.None:
                    // Nothing is appended, so only the fade and backdrop tweens give the sequence
                    // any length.
                    _rectTransform.localScale = _originalScale;
                    _rectTransform.anchoredPosition = _originalPosition;
                    break;
            }
        }

        /// <summary>
        /// Appends the exit tweens. Unlike the open builder, these end away from the original pose,
        /// and the next Open resets it.
        /// </summary>
        private void BuildCloseAnimation(Sequence seq)
        {
            switch (_closeAnimation)
            {
                case AnimationType.Scale:
                case AnimationType.ScaleBounce:
                case AnimationType.ScaleElastic:
                case AnimationType.Zoom:
                case AnimationType.Bounce:
                    // All scale-style types share one shrink back to _startScale times the
                    // original.
                    seq.Append(_rectTransform.DOScale(_originalScale * _startScale, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.SlideLeft:
                    // Close slides continue in the named direction, so SlideLeft leaves to the
                    // left.
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition + Vector2.left * _slideDistance, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.SlideRight:
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition + Vector2.right * _slideDistance, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.SlideUp:
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition + Vector2.up * _slideDistance, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.SlideDown:
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition + Vector2.down * _slideDistance, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.FlipHorizontal:
                    seq.Append(_rectTransform.DOScaleX(0f, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.FlipVertical:
                    seq.Append(_rectTransform.DOScaleY(0f, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.RotateIn:
                    seq.Append(_rectTransform.DOScale(_originalScale * _startScale, _closeDuration).SetEase(_closeEase));
                    // Rotates to the negative angle, the opposite side from where RotateIn
                    // entered.
                    seq.Join(_rectTransform.DOLocalRotate(new Vector3(0, 0, -_rotationAngle), _closeDuration, RotateMode.Fast).SetEase(_closeEase));
                    break;

                case AnimationType.Drop:
                    // Drop exits downward by the full distance without changing scale.
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition + Vector2.down * _slideDistance, _closeDuration).SetEase(Ease.InQuad));
                    break;

                case AnimationType.Newspaper:
                    seq.Append(_rectTransform.DOScale(Vector3.zero, _closeDuration).SetEase(_closeEase));
                    seq.Join(_rectTransform.DOLocalRotate(new Vector3(0, 0, -180), _closeDuration, RotateMode.Fast).SetEase(_closeEase));
                    break;

                case AnimationType.Unfold:
                    seq.Append(_rectTransform.DOScaleY(0.01f, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.SlideAndScale:
                    seq.Append(_rectTransform.DOAnchorPos(_originalPosition + Vector2.down * (_slideDistance * 0.5f), _closeDuration).SetEase(_closeEase));
                    seq.Join(_rectTransform.DOScale(_originalScale * 0.8f, _closeDuration).SetEase(_closeEase));
                    break;

                case AnimationType.Fade:
                // Nothing is appended. With _useFade off and no backdrop the sequence is empty,
                // and the panel hides only in the completion handler.
                case AnimationType.None:
                    break;
            }
        }

        /// <summary>
        /// Joins the backdrop fade into _panelSequence, so it must be called after the sequence is
        /// created. With no appended steps yet, the fade starts at the sequence's start.
        /// </summary>
        private void AnimateBackdrop(bool show)
        {
            if (_backdrop == null) return;

            // Stops any earlier backdrop fade still running, so the old and new fades do not fight
            // over alpha.
            _backdrop.DOKill();

            if (show)
            {
                // The backdrop always fades from zero on open, even if it was partly visible.
                _backdrop.alpha = 0f;
                _backdrop.blocksRaycasts = _closeOnBackdropClick;
                _backdrop.interactable = _closeOnBackdropClick;
                _panelSequence.Join(_backdrop.DOFade(_backdropAlpha, _backdropDuration));
            }
            else
            {
                // Input on the backdrop is cut immediately, before its fade-out finishes.
                _backdrop.blocksRaycasts = false;
                _backdrop.interactable = false;
                _panelSequence.Join(_backdrop.DOFade(0f, _backdropDuration));
            }
        }

        private void PlaySound(AudioCueSO cue)
        {
            // With no cue, or no AudioManager instance, the panel opens or closes silently.
            if (cue == null) return;
            // Usa AudioManager para tocar SFX
            Forge.Core.Audio.AudioManager.Instance?.PlayUI(cue);
        }

        #endregion
    }
}
