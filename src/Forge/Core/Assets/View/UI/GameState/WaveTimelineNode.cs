using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Localization;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Nó de uma wave na Linha do Tempo de Honra (HonorTimelineUI): ícone do tipo da wave (combate,
    /// boss, horda, oráculo, vitória), número da wave e estado (passada, atual, futura).
    /// Ao passar o ponteiro mostra título e descrição no tooltip compartilhado.
    /// (O nó da timeline do Lobby é outro: Forge.View.UI.WaveTimeline.WaveTimelineNode.)
    /// </summary>
    public class WaveTimelineNode : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("═══ VISUALS ═══")]
        [SerializeField] private Image _iconImage;
        [SerializeField] private TextMeshProUGUI _waveNumberText;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _transitionDuration = 0.25f;

        private SharedTimelineTooltip _tooltip;
        private string _titleKey;
        private string _descriptionKey;
        private int _wave;

        private void OnDestroy()
        {
            transform.DOKill();
        }

        public void Setup(int wave, Sprite icon, string titleKey, string descriptionKey)
        {
            _wave = wave;
            _titleKey = titleKey;
            _descriptionKey = descriptionKey;

            if (_iconImage != null) _iconImage.sprite = icon;
            if (_waveNumberText != null) _waveNumberText.text = wave.ToString();
        }

        public void SetTooltip(SharedTimelineTooltip tooltip)
        {
            _tooltip = tooltip;
        }

        public void SetState(TimelineNodeState state, Color color, Vector3 scale, bool animate)
        {
            gameObject.SetActive(state != TimelineNodeState.Hidden);

            if (_iconImage != null) _iconImage.color = color;

            transform.DOKill();
            if (animate && gameObject.activeInHierarchy)
                transform.DOScale(scale, _transitionDuration).SetEase(Ease.OutBack).SetLink(gameObject);
            else
                transform.localScale = scale;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_tooltip != null) _tooltip.Show(_titleKey.Loc(_wave), _descriptionKey.Loc(_wave), transform as RectTransform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_tooltip != null) _tooltip.Hide();
        }
    }
}
