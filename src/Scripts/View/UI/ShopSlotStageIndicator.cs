/*
 * Shows the evolution stage of the unit offered in a shop slot as a star label, a stage-colored
 * background and an optional stage icon. SetUnit is the only entry point. For a null unit it hides
 * the whole object. Otherwise it reads the unit's EvolutionStage and passes it through the private
 * lookups for the label text, background color, text color and sprite. Each UI reference is
 * optional and is skipped when unassigned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Data;
using Forge.Core.Enums;

namespace Forge.View.UI
{
    /// <summary>
    /// Indicador de stage evolutivo em um slot da loja.
    /// Mostra qual evolução o monstro ganha se comprado naquele slot.
    /// </summary>
    public class ShopSlotStageIndicator : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI _stageText;
        [SerializeField] private Image _stageBackground;
        [SerializeField] private Image _stageIcon;

        [Header("Stage Colors")]
        [SerializeField] private Color _babyColor = new Color(0.7f, 0.7f, 0.7f);
        [SerializeField] private Color _childColor = new Color(0.4f, 0.8f, 0.4f);
        [SerializeField] private Color _adultColor = new Color(0.3f, 0.5f, 1f);
        [SerializeField] private Color _ultimateColor = new Color(0.8f, 0.4f, 1f);
        [SerializeField] private Color _megaColor = new Color(1f, 0.8f, 0.2f);

        [Header("Stage Icons (Optional)")]
        [SerializeField] private Sprite[] _stageSprites; // Baby, Child, Adult, Ultimate, Mega

        /// <summary>
        /// Configura o indicador com o stage do monstro.
        /// </summary>
        public void SetUnit(UnitStatsSO unit)
        {
            // A null unit deactivates the entire indicator, children included, so an empty slot
            // shows nothing.
            if (unit == null)
            {
                gameObject.SetActive(false);
                return;
            }

            // Needed because an earlier call with a null unit may have left the object inactive.
            gameObject.SetActive(true);
            var stage = unit.EvolutionStage;

            // Atualizar texto
            if (_stageText != null)
                _stageText.text = GetStageShortName(stage);

            // Atualizar cor do background
            Color stageColor = GetStageColor(stage);
            if (_stageBackground != null)
                _stageBackground.color = stageColor;

            // Cor do texto (contraste)
            if (_stageText != null)
                _stageText.color = GetTextColor(stage);

            // Ícone do stage
            UpdateStageIcon(stage);
        }

        private string GetStageShortName(EvolutionStage stage)
        {
            // The star count grows with the stage, from one for Baby up to five for Mega; any
            // other value shows "?".
            switch (stage)
            {
                case EvolutionStage.Baby: return "★";
                case EvolutionStage.Child: return "★★";
                case EvolutionStage.Adult: return "★★★";
                case EvolutionStage.Ultimate: return "★★★★";
                case EvolutionStage.Mega: return "★★★★★";
                default: return "?";
            }
        }

        private Color GetStageColor(EvolutionStage stage)
        {
            // Stages outside the five listed ones fall back to white.
            switch (stage)
            {
                case EvolutionStage.Baby: return _babyColor;
                case EvolutionStage.Child: return _childColor;
                case EvolutionStage.Adult: return _adultColor;
                case EvolutionStage.Ultimate: return _ultimateColor;
                case EvolutionStage.Mega: return _megaColor;
                default: return Color.white;
            }
        }

        private Color GetTextColor(EvolutionStage stage)
        {
            // Texto preto para cores claras, branco para cores escuras
            return stage == EvolutionStage.Baby || stage == EvolutionStage.Mega
                ? Color.black
                : Color.white;
        }

        private void UpdateStageIcon(EvolutionStage stage)
        {
            // With no icon image or no sprite array, the icon keeps whatever sprite and enabled
            // state it had before.
            if (_stageIcon == null || _stageSprites == null) return;

            // The array is indexed by the stage's integer value minus one, so a stage whose value
            // is 3 reads element 2.
            int index = (int)stage - 1;

            // A negative index, an index past the array's end or an empty element hides the icon
            // instead of leaving an earlier sprite on screen.
            if (index >= 0 && index < _stageSprites.Length && _stageSprites[index] != null)
            {
                _stageIcon.sprite = _stageSprites[index];
                _stageIcon.enabled = true;
            }
            else
            {
                _stageIcon.enabled = false;
            }
        }
    }
}
