/*
 * Fills and places one shared tooltip panel for the relic-bar icons. The two public Show overloads
 * turn a relic or an Oracle blessing into a title, a title color and a description, then pass them
 * to the private Show. That method writes the texts, moves this object to the anchor plus a fixed
 * offset and turns the panel on. Hide turns the panel off, and Awake calls it so the tooltip
 * starts hidden.
 */
using UnityEngine;
using TMPro;
using Forge.Core.Data.Events;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Tooltip único da barra de relíquias (HonorRelicBarUI): os ícones chamam Show ao passar o
    /// ponteiro (relíquia ou bênção do Oráculo) e Hide ao sair.
    /// </summary>
    public class SharedRelicTooltip : MonoBehaviour
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private GameObject _panel;

        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _descriptionText;

        [Header("═══ POSITIONING ═══")]
        [SerializeField] private Vector2 _offset = new Vector2(0f, -80f); // Abaixo do ícone

        private void Awake()
        {
            Hide(true);
        }

        public void Show(HonorRelicSO relic, RectTransform anchor)
        {
            // A null relic or blessing returns before touching the panel, so a tooltip that is
            // already showing stays as it was.
            if (relic == null) return;
            Show(relic.LocalizedName, relic.GetRarityColor(), relic.LocalizedDescription, anchor);
        }

        public void Show(OracleBlessingSO blessing, RectTransform anchor)
        {
            if (blessing == null) return;
            Show(blessing.LocalizedName, new Color(1f, 0.95f, 0.6f), blessing.LocalizedDescription, anchor); // dourado das bênçãos (HonorRelicIcon)
        }

        public void Hide(bool immediate)
        {
            if (_panel != null) _panel.SetActive(false);
        }

        private void Show(string title, Color titleColor, string description, RectTransform anchor)
        {
            if (_titleText != null)
            {
                _titleText.text = title;
                _titleText.color = titleColor;
            }
            if (_descriptionText != null) _descriptionText.text = description;

            if (anchor != null)
            {
                // The world position is copied first so the tooltip lands on the icon whatever its
                // parent hierarchy. The offset is added only when this object is a RectTransform.
                transform.position = anchor.position;
                if (transform is RectTransform rect) rect.anchoredPosition += _offset;
            }

            if (_panel != null) _panel.SetActive(true);
        }
    }
}
