using UnityEngine;
using TMPro;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Tooltip único da Linha do Tempo de Honra (HonorTimelineUI): os nós (WaveTimelineNode) chamam
    /// Show com o título e a descrição da wave ao passar o ponteiro, e Hide ao sair.
    /// </summary>
    public class SharedTimelineTooltip : MonoBehaviour
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private GameObject _panel;

        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _descriptionText;

        [Header("═══ POSITIONING ═══")]
        [SerializeField] private Vector2 _offset = new Vector2(0f, -90f); // Abaixo do nó

        private void Awake()
        {
            Hide();
        }

        public void Show(string title, string description, RectTransform anchor)
        {
            if (_titleText != null) _titleText.text = title;
            if (_descriptionText != null) _descriptionText.text = description;

            if (anchor != null)
            {
                transform.position = anchor.position;
                if (transform is RectTransform rect) rect.anchoredPosition += _offset;
            }

            if (_panel != null) _panel.SetActive(true);
        }

        public void Hide()
        {
            if (_panel != null) _panel.SetActive(false);
        }
    }
}
