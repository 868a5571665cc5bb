/*
 * Shows a styled message briefly, holds it on screen, then animates it away, with one DOTween
 * Sequence driving the whole run. Awake works out an on-screen and an off-screen anchored position
 * from the parent canvas size, then hides the object. Show kills any running sequence and applies
 * the text, color and icon for the type. It then resets the rect to the starting pose for the
 * chosen animation and appends show, wait and hide steps, deactivating the object at the end. Hide
 * swaps the running sequence for one that has only the hide step, so only one sequence ever drives
 * the toast.
 */
using System;
using Forge.Core.Audio;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Juice.Components
{
    /// <summary>
    /// Toast/notification that appears briefly then auto-hides.
    /// For status messages, event notifications, etc.
    /// </summary>
    public class UIJuiceToast : UIJuiceBase
    {
        public enum ToastPosition
        {
            TopCenter,
            TopLeft,
            TopRight,
            BottomCenter,
            BottomLeft,
            BottomRight,
            Center
        }

        public enum ToastType
        {
            Info,
            Success,
            Warning,
            Error
        }

        public enum ToastAnimation
        {
            SlideAndFade,
            PopScale,
            Bounce,
            Elastic
        }

        [Header("═══ REFERENCES ═══")]
        [SerializeField] private TextMeshProUGUI _messageText;
        [SerializeField] private Image _iconImage;
        [SerializeField] private Image _backgroundImage;
        
        [Header("═══ POSITION ═══")]
        [SerializeField] private ToastPosition _position = ToastPosition.TopCenter;
        /// <summary>
        /// Distance in canvas units from the chosen edges to the on-screen position. With an
        /// 1080-high canvas and 50, TopCenter rests at y = 490.
        /// </summary>
        [SerializeField] private float _edgeOffset = 50f;
        
        [Header("═══ ANIMATION ═══")]
        [SerializeField] private ToastAnimation _animation = ToastAnimation.SlideAndFade;
        [SerializeField] private float _showDuration = 0.4f;
        [SerializeField] private float _hideDuration = 0.3f;
        [SerializeField] private Ease _showEase = Ease.OutBack;
        [SerializeField] private Ease _hideEase = Ease.InBack;
        
        [Header("═══ TYPE COLORS ═══")]
        [SerializeField] private Color _infoColor = new Color(0.2f, 0.6f, 1f);
        [SerializeField] private Color _successColor = new Color(0.2f, 0.8f, 0.4f);
        [SerializeField] private Color _warningColor = new Color(1f, 0.7f, 0.2f);
        [SerializeField] private Color _errorColor = new Color(1f, 0.3f, 0.3f);
        
        [Header("═══ TYPE ICONS ═══")]
        [SerializeField] private Sprite _infoIcon;
        [SerializeField] private Sprite _successIcon;
        [SerializeField] private Sprite _warningIcon;
        [SerializeField] private Sprite _errorIcon;
        
        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _showSound;

        /// <summary>
        /// Seconds the toast stays fully shown between the show and hide steps.
        /// </summary>
        [SerializeField] private float _displayTime = 3f;

        /// <summary>
        /// The current Show or Hide sequence; each new call kills it before building a replacement.
        /// </summary>
        private Sequence _toastSequence;
        /// <summary>
        /// Both positions are computed only in Awake, so changing _position or the canvas size
        /// later does not move the toast.
        /// </summary>
        private Vector2 _showPosition;
        private Vector2 _hidePosition;

        protected override void Awake()
        {
            base.Awake();
            // Runs before the object is deactivated, while the parent canvas can still be found.
            CalculatePositions();
            
            // Start hidden
            if (_canvasGroup != null)
                _canvasGroup.alpha = 0f;
            // The toast starts inactive; Show reactivates it and the sequence's completion
            // deactivates it again.
            gameObject.SetActive(false);
        }

        private void CalculatePositions()
        {
            var canvas = GetComponentInParent<Canvas>()?.GetComponent<RectTransform>();
            // Without a parent canvas both positions stay Vector2.zero, so SlideAndFade only fades
            // in place.
            if (canvas == null) return;

            float canvasWidth = canvas.rect.width;
            float canvasHeight = canvas.rect.height;
            float slideDistance = 100f; // How far from the edge to slide from

            switch (_position)
            {
                case ToastPosition.TopCenter:
                    // The math treats (0,0) as the canvas center, which assumes the toast is
                    // anchored there. For a 1920x1080 canvas with offset 50: show at (0, 490),
                    // hide at (0, 590), 100 units further off the top.
                    _showPosition = new Vector2(0, canvasHeight / 2 - _edgeOffset);
                    _hidePosition = _showPosition + Vector2.up * slideDistance;
                    break;
                case ToastPosition.TopLeft:
                    _showPosition = new Vector2(-canvasWidth / 2 + _edgeOffset, canvasHeight / 2 - _edgeOffset);
                    _hidePosition = _showPosition + Vector2.left * slideDistance;
                    break;
                case ToastPosition.TopRight:
                    _showPosition = new Vector2(canvasWidth / 2 - _edgeOffset, canvasHeight / 2 - _edgeOffset);
                    _hidePosition = _showPosition + Vector2.right * slideDistance;
                    break;
                case ToastPosition.BottomCenter:
                    _showPosition = new Vector2(0, -canvasHeight / 2 + _edgeOffset);
                    _hidePosition = _showPosition + Vector2.down * slideDistance;
                    break;
                case ToastPosition.BottomLeft:
                    _showPosition = new Vector2(-canvasWidth / 2 + _edgeOffset, -canvasHeight / 2 + _edgeOffset);
                    _hidePosition = _showPosition + Vector2.left * slideDistance;
                    break;
                case ToastPosition.BottomRight:
                    _showPosition = new Vector2(canvasWidth / 2 - _edgeOffset, -canvasHeight / 2 + _edgeOffset);
                    _hidePosition = _showPosition + Vector2.right * slideDistance;
                    break;
                // Show and hide positions match, so SlideAndFade has no movement here and only
                // fades.
                case ToastPosition.Center:
                    _showPosition = Vector2.zero;
                    _hidePosition = Vector2.zero;
                    break;
            }
        }

        /// <summary>
        /// Show a toast message that auto-hides after display time.
        /// </summary>
        public void Show(string message, ToastType type = ToastType.Info)
        {
            // Killing does not fire OnComplete under DOTween defaults, so a toast cut short by a
            // new message skips its deactivation and its onHide callback.
            _toastSequence?.Kill();
            
            // Set content
            if (_messageText != null)
                _messageText.text = message;

            // Set type-based styling
            ApplyTypeStyle(type);

            gameObject.SetActive(true);
            // The sequence starts playing on its own once built. Its steps run in append order.
            // With SlideAndFade defaults that is 0.4 s in, 3 s wait and 0.3 s out, 3.7 s in all.
            _toastSequence = DOTween.Sequence();
            
            // Set initial state based on animation type
            SetInitialState();
            
            // Animate in
            AnimateShow(_toastSequence);
            
            // Wait
            _toastSequence.AppendInterval(_displayTime);
            
            // Animate out
            AnimateHide(_toastSequence);
            
            // Deactivate when done
            _toastSequence.OnComplete(() => gameObject.SetActive(false));
            
            // Runs the sequence on unscaled time so the toast still animates while Time.timeScale
            // is 0.
            if (_ignoreTimeScale)
                _toastSequence.SetUpdate(true);
            
            // If AudioManager.Instance is null, the sound is skipped and the toast still shows.
            if (_showSound != null)
                AudioManager.Instance?.PlayUI(_showSound);
        }

        /// <summary>
        /// Show toast with custom action on complete.
        /// </summary>
        public void Show(string message, ToastType type, Action onHide)
        {
            Show(message, type);
            // DOTween keeps a single OnComplete callback, so this replaces the one Show set and
            // has to repeat the deactivation before invoking onHide.
            _toastSequence.OnComplete(() =>
            {
                gameObject.SetActive(false);
                onHide?.Invoke();
            });
        }

        /// <summary>
        /// Hide the toast immediately.
        /// </summary>
        public void Hide()
        {
            _toastSequence?.Kill();
            // Starts from whatever pose the toast is in, with no reset, so a toast caught mid-show
            // animates out from there.
            _toastSequence = DOTween.Sequence();
            
            AnimateHide(_toastSequence);
            
            _toastSequence.OnComplete(() => gameObject.SetActive(false));
        }

        private void ApplyTypeStyle(ToastType type)
        {
            // Info styling is the fallback for any value the switch does not list.
            Color bgColor = _infoColor;
            Sprite icon = _infoIcon;

            switch (type)
            {
                case ToastType.Info:
                    bgColor = _infoColor;
                    icon = _infoIcon;
                    break;
                case ToastType.Success:
                    bgColor = _successColor;
                    icon = _successIcon;
                    break;
                case ToastType.Warning:
                    bgColor = _warningColor;
                    icon = _warningIcon;
                    break;
                case ToastType.Error:
                    bgColor = _errorColor;
                    icon = _errorIcon;
                    break;
            }

            if (_backgroundImage != null)
                _backgroundImage.color = bgColor;

            // A type with no sprite assigned hides the icon object, so the icon from an earlier
            // toast does not linger.
            if (_iconImage != null && icon != null)
            {
                _iconImage.sprite = icon;
                _iconImage.gameObject.SetActive(true);
            }
            else if (_iconImage != null)
            {
                _iconImage.gameObject.SetActive(false);
            }
        }

        private void SetInitialState()
        {
            switch (_animation)
            {
                case ToastAnimation.SlideAndFade:
                    // SlideAndFade starts off-screen at the hide position and fully transparent.
                    _rectTransform.anchoredPosition = _hidePosition;
                    if (_canvasGroup != null)
                        _canvasGroup.alpha = 0f;
                    break;

                case ToastAnimation.PopScale:
                    _rectTransform.anchoredPosition = _showPosition;
                    // Scale starts at zero so the show step can grow it to one. The position is
                    // already final, so only the size moves.
                    _rectTransform.localScale = Vector3.zero;
                    if (_canvasGroup != null)
                        _canvasGroup.alpha = 0f;
                    break;

                case ToastAnimation.Bounce:
                case ToastAnimation.Elastic:
                    _rectTransform.anchoredPosition = _showPosition;
                    _rectTransform.localScale = Vector3.zero;
                    if (_canvasGroup != null)
                        _canvasGroup.alpha = 1f; // Start visible for scale animations
                    break;
            }
        }

        private void AnimateShow(Sequence seq)
        {
            switch (_animation)
            {
                case ToastAnimation.SlideAndFade:
                    // Append puts the move after anything already in the sequence, and Join runs
                    // the fade alongside it.
                    seq.Append(_rectTransform.DOAnchorPos(_showPosition, _showDuration).SetEase(_showEase));
                    if (_canvasGroup != null)
                        seq.Join(_canvasGroup.DOFade(1f, _showDuration * 0.5f));
                    break;

                case ToastAnimation.PopScale:
                    seq.Append(_rectTransform.DOScale(Vector3.one, _showDuration).SetEase(_showEase));
                    if (_canvasGroup != null)
                        seq.Join(_canvasGroup.DOFade(1f, _showDuration * 0.3f));
                    break;

                case ToastAnimation.Bounce:
                    // Uses a fixed OutBounce ease, not _showEase, which only SlideAndFade and
                    // PopScale use.
                    seq.Append(_rectTransform.DOScale(Vector3.one, _showDuration).SetEase(Ease.OutBounce));
                    break;

                case ToastAnimation.Elastic:
                    seq.Append(_rectTransform.DOScale(Vector3.one, _showDuration).SetEase(Ease.OutElastic));
                    break;
            }
        }

        private void AnimateHide(Sequence seq)
        {
            switch (_animation)
            {
                case ToastAnimation.SlideAndFade:
                    // Slides back toward the same edge it came from, fading over the full hide
                    // duration.
                    seq.Append(_rectTransform.DOAnchorPos(_hidePosition, _hideDuration).SetEase(_hideEase));
                    if (_canvasGroup != null)
                        seq.Join(_canvasGroup.DOFade(0f, _hideDuration));
                    break;

                case ToastAnimation.PopScale:
                    seq.Append(_rectTransform.DOScale(Vector3.zero, _hideDuration).SetEase(_hideEase));
                    if (_canvasGroup != null)
                        seq.Join(_canvasGroup.DOFade(0f, _hideDuration));
                    break;

                case ToastAnimation.Bounce:
                case ToastAnimation.Elastic:
                    // Bounce and Elastic shrink out the same way, using _hideEase rather than
                    // their own show eases.
                    seq.Append(_rectTransform.DOScale(Vector3.zero, _hideDuration).SetEase(_hideEase));
                    if (_canvasGroup != null)
                        seq.Join(_canvasGroup.DOFade(0f, _hideDuration));
                    break;
            }
        }
    }
}
