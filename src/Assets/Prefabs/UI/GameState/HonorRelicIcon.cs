using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;
using Forge.Core.Data.Events;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// HONOR RELIC ICON - Ícone visual de uma relíquia HONOR equipada.
    /// Suporta tooltip via hover e animação de pulso.
    /// </summary>
    public class HonorRelicIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Visuals")]
        [SerializeField] private Image _iconImage;
        
        [Header("Animation")]
        [SerializeField] private float _hoverScale = 1.15f;
        [SerializeField] private float _animDuration = 0.15f;

        private HonorRelicSO _relicData;
        private OracleBlessingSO _blessingData;
        private SharedRelicTooltip _sharedTooltip;
        private RectTransform _rectTransform;

        public HonorRelicSO RelicData => _relicData;
        public OracleBlessingSO BlessingData => _blessingData;

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
        }

        private void OnDestroy()
        {
            transform.DOKill();
        }

        /// <summary>
        /// Define o tooltip compartilhado (chamado pela barra).
        /// </summary>
        public void SetTooltip(SharedRelicTooltip tooltip)
        {
            _sharedTooltip = tooltip;
        }

        /// <summary>
        /// Configura o ícone com dados da relíquia.
        /// </summary>
        public void Setup(HonorRelicSO relic)
        {
            if (_iconImage == null)
            {
                _iconImage = GetComponentInChildren<Image>();
            }

            _relicData = relic;
            _blessingData = null;

            if (_iconImage != null && relic != null)
            {
                _iconImage.sprite = relic.Icon;
                _iconImage.color = relic.IsCursed ? new Color(0.8f, 0.3f, 1f) : Color.white;
            }

            PlaySpawnAnimation();
        }

        /// <summary>
        /// Configura o ícone com dados da bênção do Oráculo.
        /// </summary>
        public void Setup(OracleBlessingSO blessing)
        {
            if (_iconImage == null)
            {
                _iconImage = GetComponentInChildren<Image>();
            }

            _blessingData = blessing;
            _relicData = null;

            if (_iconImage != null && blessing != null)
            {
                _iconImage.sprite = blessing.Icon;
                _iconImage.color = new Color(1f, 0.95f, 0.6f);
            }

            PlaySpawnAnimation();
        }

        /// <summary>
        /// Animação de spawn (pop-in).
        /// </summary>
        private void PlaySpawnAnimation()
        {
            transform.localScale = Vector3.zero;
            transform.DOScale(Vector3.one, 0.4f)
                .SetEase(Ease.OutBack)
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        /// <summary>
        /// Animação de pulso quando o efeito é ativado.
        /// </summary>
        public void PlayPulseAnimation()
        {
            transform.DOPunchScale(Vector3.one * 0.2f, 0.3f, 5, 0.5f)
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_sharedTooltip == null) return;

            if (_relicData != null)
            {
                _sharedTooltip.Show(_relicData, _rectTransform);
            }
            else if (_blessingData != null)
            {
                _sharedTooltip.Show(_blessingData, _rectTransform);
            }

            transform.DOScale(Vector3.one * _hoverScale, _animDuration)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_sharedTooltip != null)
            {
                _sharedTooltip.Hide(false);
            }

            transform.DOScale(Vector3.one, _animDuration)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .SetLink(gameObject);
        }
    }
}
