/*
 * Animates a RectTransform's width between a closed minimum and the width it had at Awake, like a
 * scroll being unrolled. An optional CanvasGroup fades the inner content in after opening and out
 * before closing. Before each animation the pivot moves to the fixed edge for the chosen
 * direction, with the local position compensated so nothing jumps on screen. Only one DOTween
 * sequence is kept in _currentSeq, and open, close and reset each kill it first, so calls can
 * interrupt each other mid-animation.
 */
using UnityEngine;
using DG.Tweening;
using Forge.Core.Audio;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Efeito de rolagem (scroll) que abre/fecha revelando o conteúdo da direita para a esquerda ou vice-versa.
    /// </summary>
    [AddComponentMenu("UI/Juice/Scroll Unroll Effect")]
    [RequireComponent(typeof(RectTransform))]
    public class UIScrollUnrollEffect : MonoBehaviour
    {
        #region Inspector Fields
        
        [Header("Configuration")]
        [SerializeField] private UnrollDirection _direction;
        [Tooltip("A largura mínima (quando está fechado). Deve ser pelo menos o tamanho das bordas do sliced sprite.")]
        [SerializeField] private float _minWidth = 60f;
        
        [Header("Timings")]
        [SerializeField] private float _animationDuration = 0.4f;
        [SerializeField] private Ease _openEase = Ease.OutBack;
        [SerializeField] private Ease _closeEase = Ease.InBack;
        [SerializeField] private float _contentFadeDuration = 0.2f;
        
        [Header("Content")]
        [Tooltip("O CanvasGroup que contém os textos/ícones dentro do pergaminho. Ficará invisível até o pergaminho abrir.")]
        [SerializeField] private CanvasGroup _contentCanvasGroup;

        [Header("Audio")]
        [SerializeField] private AudioCueSO _openSound;
        [SerializeField] private AudioCueSO _closeSound;
        
        #endregion

        #region Private Fields
        
        private RectTransform _rectTransform;
        /// <summary>
        /// Read from sizeDelta at Awake, so the element must be laid out at its open width when it
        /// awakes; OpenScroll always tweens back to this value.
        /// </summary>
        private float _fullWidth;
        private Vector2 _originalPivot;
        
        private DG.Tweening.Sequence _currentSeq;
        
        #endregion

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            // The prefab is already the full width
            _fullWidth = _rectTransform.sizeDelta.x; 
            
            _originalPivot = _rectTransform.pivot;
            
            // Initial state: closed
            ResetToClosed();
        }

        private void AdjustPivotForDirection()
        {
            // Only x changes and y comes from the original pivot, so repeated calls give the same
            // pivot whatever the current one is.
            Vector2 newPivot = _originalPivot;
            if (_direction == UnrollDirection.LeftToRight)
            {
                // Esquerda fixa, abrindo para a direita
                newPivot = new Vector2(0f, _originalPivot.y);
            }
            else if (_direction == UnrollDirection.RightToLeft)
            {
                // Direita fixa, abrindo para a esquerda
                newPivot = new Vector2(1f, _originalPivot.y);
            }
            else
            {
                // Ponto de ancoragem no centro, abrindo para as laterais
                newPivot = new Vector2(0.5f, _originalPivot.y);
            }
            
            SetPivotKeepingPosition(newPivot);
        }

        private void SetPivotKeepingPosition(Vector2 newPivot)
        {
            if (_rectTransform == null) return;
            
            // Changing the pivot changes where the rect is drawn around localPosition, so the
            // position is shifted by the pivot change times the size. With width 200 and pivot x
            // going from 0.5 to 0, deltaPivot.x is 0.5 and localPosition.x drops by 100, which
            // keeps the rect's edges in place.
            Vector2 size = _rectTransform.rect.size;
            Vector2 deltaPivot = _rectTransform.pivot - newPivot;
            Vector3 deltaPosition = new Vector3(deltaPivot.x * size.x, deltaPivot.y * size.y);
            
            _rectTransform.pivot = newPivot;
            _rectTransform.localPosition -= deltaPosition;
        }

        public float GetOpenDuration()
        {
            // The fade is appended after the resize rather than joined to it, so the two durations
            // add: 0.4 + 0.2 = 0.6 with a content group, and 0.4 without one.
            float total = _animationDuration;
            if (_contentCanvasGroup != null)
                total += _contentFadeDuration;
            return total;
        }

        public float GetCloseDuration()
        {
            float total = _animationDuration;
            if (_contentCanvasGroup != null)
                total += _contentFadeDuration;
            return total;
        }

        public void OpenScroll()
        {
            // Killing first stops a half-finished open or close from fighting the new tweens. A
            // killed close never runs its OnComplete, but the pivot is recomputed from the
            // original just below anyway.
            _currentSeq?.Kill();
            _currentSeq = DG.Tweening.DOTween.Sequence();
            
            AdjustPivotForDirection();

            if (_openSound != null)
            {
                Forge.Core.Audio.AudioManager.Instance?.PlayUI(_openSound);
            }

            // Animação de abertura
            _currentSeq.Append(DG.Tweening.DOTweenModuleUI.DOSizeDelta(_rectTransform, new Vector2(_fullWidth, _rectTransform.sizeDelta.y), _animationDuration, false).SetEase(_openEase));
            
            if (_contentCanvasGroup != null)
            {
                _currentSeq.Append(DG.Tweening.DOTweenModuleUI.DOFade(_contentCanvasGroup, 1f, _contentFadeDuration));
            }
            
            // SetLink ties the sequence to this GameObject, so DOTween kills it if the object is
            // destroyed.
            _currentSeq.SetLink(gameObject);
        }

        public void CloseScroll()
        {
            _currentSeq?.Kill();
            _currentSeq = DG.Tweening.DOTween.Sequence();
            
            AdjustPivotForDirection();

            if (_closeSound != null)
            {
                Forge.Core.Audio.AudioManager.Instance?.PlayUI(_closeSound);
            }

            // Animação de fechamento
            if (_contentCanvasGroup != null)
            {
                _currentSeq.Append(DG.Tweening.DOTweenModuleUI.DOFade(_contentCanvasGroup, 0f, _contentFadeDuration));
            }
            // The height is read when the sequence is built, so only the width animates.
            _currentSeq.Append(DG.Tweening.DOTweenModuleUI.DOSizeDelta(_rectTransform, new Vector2(_minWidth, _rectTransform.sizeDelta.y), _animationDuration, false).SetEase(_closeEase));
            _currentSeq.OnComplete(() =>
            {
                // The original pivot is restored only when a close runs to the end; OpenScroll and
                // ResetToClosed leave the direction pivot in place.
                SetPivotKeepingPosition(_originalPivot);
            });
            
            _currentSeq.SetLink(gameObject);
        }

        public void ResetToClosed()
        {
            _currentSeq?.Kill();
            // The null check covers calls made before Awake has cached the RectTransform; the
            // width and alpha are then set instantly, with no tween or sound.
            if (_rectTransform == null) return;
            
            AdjustPivotForDirection();
            
            _rectTransform.sizeDelta = new Vector2(_minWidth, _rectTransform.sizeDelta.y);
            if (_contentCanvasGroup != null)
            {
                _contentCanvasGroup.alpha = 0f;
            }
        }
    }
}
