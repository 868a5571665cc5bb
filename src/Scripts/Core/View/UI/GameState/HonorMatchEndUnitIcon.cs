/*
 * Fills a read-only end-of-match card for one unit from its UnitStatsSO data and evolution stage.
 * Setup is the only entry point. It returns early on null stats, then writes each assigned
 * reference on its own, so any missing Inspector field is simply skipped. The portrait gets a
 * material chosen by the boss and shiny flags, plus cosmetics from UICosmeticRenderer. The border
 * takes a stage colour from the serialized palette through GetColorForStage, and the damage text,
 * MVP label and shiny name effect follow the remaining arguments. Nothing is cached between calls,
 * so calling Setup again re-applies every assigned field.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.View.Animation;
using Forge.View.UI.Cosmetics;
using Forge.View.UI.Juice;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Componente de UI para um ícone da unidade (apenas leitura)
    /// </summary>
    public class HonorMatchEndUnitIcon : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Image _unitPortrait;
        /// <summary>
        /// Only its colour is changed, taken from GetColorForStage; its sprite is left as set in
        /// the prefab.
        /// </summary>
        [SerializeField] private Image _evolutionBorder;
        [SerializeField] private TextMeshProUGUI _unitNameText;
        [SerializeField] private UIJuiceText _shinyNameEffect;
        [SerializeField] private TextMeshProUGUI _totalDamageText;
        [SerializeField] private GameObject _mvpLabel;
        
        [Header("Evolution Colors")]
        [SerializeField] private Color _babyColor = Color.gray;
        [SerializeField] private Color _childColor = new Color(0.2f, 0.8f, 0.2f);
        [SerializeField] private Color _adultColor = new Color(0.2f, 0.4f, 1f);
        [SerializeField] private Color _ultimateColor = new Color(0.8f, 0.2f, 0.8f);
        [SerializeField] private Color _megaColor = new Color(1f, 0.8f, 0.1f);

        /// <summary>
        /// Configura o ícone com os dados da unidade (leitura apenas)
        /// </summary>
        public void Setup(UnitStatsSO stats, EvolutionStage stage, float totalDamage = 0f, bool isMVP = false, bool isShiny = false)
        {
            // With null stats nothing below runs, so every field keeps its earlier state,
            // including a previous MVP label or shiny effect.
            if (stats == null) return;

            if (_unitPortrait != null)
            {
                _unitPortrait.sprite = stats.UnitSprite;
                // Forces the portrait on even if the prefab or an earlier state left it inactive.
                _unitPortrait.gameObject.SetActive(true);

                // Aplicar material informativo Shiny ou Boss
                if (stats.IsBoss)
                {
                    // Boss takes precedence over shiny: a shiny boss keeps the boss shader and
                    // only gets shiny parameters written into that material. If Shader.Find
                    // returns null, the portrait keeps whatever material it already had.
                    Shader bossShader = Shader.Find("UI/ProceduralBossUI");
                    if (bossShader != null)
                    {
                        Material bossMat = new Material(bossShader);
                        if (isShiny)
                        {
                            ShinyVisualsUtility.ConfigureShinyMaterial(bossMat, stats);
                        }
                        _unitPortrait.material = bossMat;
                    }
                }
                else if (isShiny)
                {
                    // As with the boss branch, a shader not found by name leaves the existing
                    // material in place rather than resetting it.
                    Shader shinyShader = Shader.Find("UI/ProceduralShinyUI");
                    if (shinyShader != null)
                    {
                        Material shinyMat = new Material(shinyShader);
                        ShinyVisualsUtility.ConfigureShinyMaterial(shinyMat, stats);
                        _unitPortrait.material = shinyMat;
                    }
                }
                else
                {
                    // Null restores the Image's default UI material, which clears a boss or shiny
                    // material left by an earlier Setup call.
                    _unitPortrait.material = null;
                }

                // The renderer is added on first use, so later calls reuse the same component. It
                // is always passed false and null as its last two arguments here.
                UICosmeticRenderer iconRenderer = _unitPortrait.GetComponent<UICosmeticRenderer>();
                if (iconRenderer == null) iconRenderer = _unitPortrait.gameObject.AddComponent<UICosmeticRenderer>();
                iconRenderer.ApplyCosmetics(stats, stage, false, null);
            }

            if (_unitNameText != null)
            {
                _unitNameText.text = stats.UnitName;
            }

            if (_evolutionBorder != null)
            {
                _evolutionBorder.color = GetColorForStage(stage);
            }

            if (_totalDamageText != null)
            {
                // Rounded to the nearest whole number, for example 1234.6 shows as "1235"; the
                // default of 0 shows "0".
                _totalDamageText.text = $"{Mathf.RoundToInt(totalDamage)}";
            }

            // Exibe ou esconde o label "MVP"
            if (_mvpLabel != null)
            {
                _mvpLabel.SetActive(isMVP);
            }

            // Efeito de brilho de texto Shiny
            if (_shinyNameEffect != null)
            {
                // The shiny branch enables the object and component before Play. The other branch
                // calls Stop first and only then disables, so the effect is halted before its
                // object goes inactive.
                if (isShiny)
                {
                    _shinyNameEffect.gameObject.SetActive(true);
                    _shinyNameEffect.enabled = true;
                    _shinyNameEffect.Play();
                }
                else
                {
                    _shinyNameEffect.Stop();
                    _shinyNameEffect.enabled = false;
                    _shinyNameEffect.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Maps a stage to its Inspector colour, and any value outside the five listed stages falls
        /// back to the baby colour.
        /// </summary>
        private Color GetColorForStage(EvolutionStage stage)
        {
            return stage switch
            {
                EvolutionStage.Baby => _babyColor,
                EvolutionStage.Child => _childColor,
                EvolutionStage.Adult => _adultColor,
                EvolutionStage.Ultimate => _ultimateColor,
                EvolutionStage.Mega => _megaColor,
                _ => _babyColor
            };
        }
    }
}
