/*
 * Draws one synergy row from data its owner pushes in. Initialize binds a synergy definition and
 * fills the fixed text and icon; UpdateDisplay takes a unit count and the active tier and sets the
 * count label, tier pips and every color and alpha. It uses one of three states: active (a tier is
 * passed), partial (no tier but a count above zero) or inactive. The Play*Effect methods add
 * DOTween scale punches and glow flashes, each first killing the previous tween on the same
 * target. Pointer enter and exit pass this row to the shared SynergyTooltip.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using DG.Tweening;
using Forge.Core.Systems.Synergy;

namespace Forge.View.UI.Setup
{
    /// <summary>
    /// Linha do TeamSynergyPanel: mostra uma sinergia do pool (kanji, nome, ícone, contagem/limiar,
    /// pips de tier) na cor do elemento. Só exibe o que o painel manda — nenhuma lógica de gameplay.
    /// Hover abre o SynergyTooltip compartilhado.
    /// </summary>
    public class SynergyRowUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Image _background;
        [SerializeField] private Image _elementAccent;
        [SerializeField] private Image _iconImage;
        [SerializeField] private TextMeshProUGUI _kanjiText;
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private TextMeshProUGUI _countText;
        [SerializeField] private TextMeshProUGUI _tierNameText;
        /// <summary>
        /// Kept at alpha 0 and seen only while Flash fades it out.
        /// </summary>
        [SerializeField] private Image _glowImage;

        [Header("═══ TIER PIPS ═══")]
        [SerializeField] private Image[] _tierPips;

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _inactiveTextColor = new Color(0.55f, 0.55f, 0.55f);
        [SerializeField] private Color _partialTextColor = new Color(0.9f, 0.9f, 0.9f);
        /// <summary>
        /// Replaces the theme color for mastery tiers in the tier name, pips and flashes.
        /// </summary>
        [SerializeField] private Color _masteryColor = new Color(1f, 0.8f, 0f);
        [SerializeField] private Color _pipInactiveColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);
        [SerializeField] private Color _deactivationFlashColor = new Color(0.6f, 0.2f, 0.2f);
        /// <summary>
        /// The active background is the theme color at this alpha; otherwise it is black at the
        /// inactive alpha.
        /// </summary>
        [SerializeField] private float _activeBackgroundAlpha = 0.35f;
        [SerializeField] private float _inactiveBackgroundAlpha = 0.1f;

        [Header("═══ STATES ═══")]
        [SerializeField] private float _activeAlpha = 1f;
        [SerializeField] private float _partialAlpha = 0.85f;
        [SerializeField] private float _inactiveAlpha = 0.5f;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _punchStrength = 0.15f;
        [SerializeField] private float _punchDuration = 0.3f;
        [SerializeField] private float _buffPunchStrength = 0.25f;
        [SerializeField] private float _buffPunchDuration = 0.4f;
        /// <summary>
        /// Starting alpha of a flash, which fades to 0; the buff flash runs 1.5 times as long.
        /// </summary>
        [SerializeField] private float _flashAlpha = 0.8f;
        [SerializeField] private float _flashDuration = 0.35f;

        #region Properties

        /// <summary>Sinergia exibida por esta linha (lida pelo SynergyTooltip).</summary>
        public SynergyDefinitionSO Synergy { get; private set; }

        /// <summary>Unidades do time que contam para esta sinergia.</summary>
        public int CurrentCount { get; private set; }

        /// <summary>Tier ativo (null = nenhum tier alcançado).</summary>
        public SynergyTierDefinition CurrentTier { get; private set; }

        /// <summary>True quando algum tier da sinergia está ativo.</summary>
        public bool HasActiveSynergy => CurrentTier != null;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();

            // The glow starts invisible so it appears only during a flash.
            if (_glowImage != null)
            {
                Color c = _glowImage.color;
                c.a = 0f;
                _glowImage.color = c;
            }
        }

        private void OnDestroy()
        {
            // Kills tweens on all three animated targets; the tweens are also linked to this
            // GameObject.
            transform.DOKill();
            if (_glowImage != null) _glowImage.DOKill();
            if (_countText != null) _countText.transform.DOKill();
        }

        #endregion

        #region Public API

        /// <summary>
        /// Associa a linha a uma sinergia do pool (chamado pelo TeamSynergyPanel ao criar as linhas).
        /// </summary>
        public void Initialize(SynergyDefinitionSO synergy)
        {
            // Reset before the null check, so a null synergy leaves the row unbound and empty.
            Synergy = synergy;
            CurrentCount = 0;
            CurrentTier = null;

            if (synergy == null)
                return;

            if (_kanjiText != null)
            {
                // Empty kanji and the circle placeholder both hide the kanji label.
                bool hasKanji = !string.IsNullOrEmpty(synergy.Kanji) && synergy.Kanji != "○";
                _kanjiText.text = hasKanji ? synergy.Kanji : string.Empty;
                _kanjiText.gameObject.SetActive(hasKanji);
            }

            if (_nameText != null)
                _nameText.text = synergy.SynergyName != null ? synergy.SynergyName.Value : synergy.SynergyId;

            if (_iconImage != null)
            {
                if (synergy.Icon != null)
                {
                    _iconImage.sprite = synergy.Icon;
                    _iconImage.gameObject.SetActive(true);
                }
                else
                {
                    _iconImage.gameObject.SetActive(false); // Sem ícone atribuído
                }
            }

            // Draws the new row as inactive: gray text and pips and the inactive alpha.
            UpdateDisplay(0, null);
        }

        /// <summary>
        /// Atualiza contagem, tier ativo, pips e cores.
        /// </summary>
        public void UpdateDisplay(int count, SynergyTierDefinition tier)
        {
            // Negative counts are clamped to zero.
            CurrentCount = Mathf.Max(0, count);
            CurrentTier = tier;

            if (Synergy == null)
                return;

            Color theme = Synergy.ThemeColor;
            // The state depends only on the tier passed in, not on the count; for example, count 1
            // with a null tier is partial.
            bool isActive = tier != null;
            bool isPartial = !isActive && CurrentCount > 0;

            // Contagem / próximo limiar
            if (_countText != null)
            {
                int threshold = GetDisplayThreshold(CurrentCount);
                // With tiers needing 2, 4 and 6: a count of 3 shows "3/4" and a count of 7 shows
                // "7/6"; with no tiers only "3" is shown.
                _countText.text = threshold > 0 ? $"{CurrentCount}/{threshold}" : CurrentCount.ToString();
                _countText.color = isActive ? theme : (isPartial ? _partialTextColor : _inactiveTextColor);
            }

            if (_nameText != null)
                _nameText.color = isActive ? Color.white : (isPartial ? _partialTextColor : _inactiveTextColor);

            if (_kanjiText != null)
                _kanjiText.color = CurrentCount > 0 ? theme : _inactiveTextColor;

            if (_iconImage != null)
                _iconImage.color = CurrentCount > 0 ? Color.white : _inactiveTextColor;

            if (_tierNameText != null)
            {
                if (isActive)
                {
                    _tierNameText.text = tier.TierName != null ? tier.TierName.Value : string.Empty;
                    _tierNameText.color = tier.IsMastery ? _masteryColor : theme;
                    _tierNameText.gameObject.SetActive(true);
                }
                else
                {
                    _tierNameText.gameObject.SetActive(false);
                }
            }

            if (_elementAccent != null)
            {
                Color accent = CurrentCount > 0 ? theme : _inactiveTextColor;
                // Accent alpha is 1, 0.6 or 0.3 for the active, partial and inactive states.
                accent.a = isActive ? 1f : (isPartial ? 0.6f : 0.3f);
                _elementAccent.color = accent;
            }

            if (_background != null)
            {
                Color bg = isActive ? theme : Color.black;
                bg.a = isActive ? _activeBackgroundAlpha : _inactiveBackgroundAlpha;
                _background.color = bg;
            }

            // Pips are lit by the count alone, independently of the tier argument.
            UpdatePips(CurrentCount, theme);

            if (_canvasGroup != null)
                _canvasGroup.alpha = isActive ? _activeAlpha : (isPartial ? _partialAlpha : _inactiveAlpha);
        }

        /// <summary>
        /// Efeito quando a sinergia ativa (ou sobe de tier).
        /// </summary>
        public void PlayActivationEffect()
        {
            if (Synergy == null)
                return;

            Punch(_punchStrength, _punchDuration);
            // A mastery tier flashes in the mastery color; any other tier uses the synergy's
            // theme.
            Flash(CurrentTier != null && CurrentTier.IsMastery ? _masteryColor : Synergy.ThemeColor, _flashDuration);
            PunchCount();
        }

        /// <summary>
        /// Efeito quando a sinergia perde o tier ativo.
        /// </summary>
        public void PlayDeactivationEffect()
        {
            if (Synergy == null)
                return;

            // The negative strength makes the punch shrink the row instead of growing it.
            Punch(-_punchStrength * 0.6f, _punchDuration);
            Flash(_deactivationFlashColor, _flashDuration);
        }

        /// <summary>
        /// Efeito da aplicação do buff no início da batalha (BattleSequencer / SynergyBuffAnimator).
        /// </summary>
        public void PlayBuffApplicationEffect()
        {
            if (Synergy == null)
                return;

            Punch(_buffPunchStrength, _buffPunchDuration);
            Flash(CurrentTier != null && CurrentTier.IsMastery ? _masteryColor : Synergy.ThemeColor, _flashDuration * 1.5f);
            PunchCount();
        }

        #endregion

        #region Pointer

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Synergy == null || SynergyTooltip.Instance == null)
                return;

            // Falls back to the mouse position when called without event data.
            Vector2 position = eventData != null ? eventData.position : (Vector2)Input.mousePosition;
            SynergyTooltip.Instance.Show(this, position);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Hides the tooltip whichever row it is showing.
            SynergyTooltip.Instance?.Hide();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Limiar exibido: o próximo tier ainda não alcançado; se todos foram alcançados, o do último tier.
        /// </summary>
        private int GetDisplayThreshold(int count)
        {
            // Returning 0 makes the count show without a denominator.
            if (Synergy == null || Synergy.Tiers == null || Synergy.Tiers.Count == 0)
                return 0;

            int highest = 0;
            // Returns the first tier in list order whose requirement is above the count, which is
            // the next threshold when Tiers is sorted ascending; null entries are skipped.
            foreach (var t in Synergy.Tiers)
            {
                if (t == null) continue;
                int required = t.RequiredCount;
                if (required > count)
                    return required;
                highest = Mathf.Max(highest, required);
            }
            // Every tier is reached, so the largest requirement is shown.
            return highest;
        }

        private void UpdatePips(int count, Color theme)
        {
            if (_tierPips == null)
                return;

            int tierCount = Synergy.Tiers != null ? Synergy.Tiers.Count : 0;

            for (int i = 0; i < _tierPips.Length; i++)
            {
                var pip = _tierPips[i];
                if (pip == null) continue;

                if (i < tierCount && Synergy.Tiers[i] != null)
                {
                    pip.gameObject.SetActive(true);
                    var tierDef = Synergy.Tiers[i];
                    // A pip counts as reached once the count meets its tier's RequiredCount.
                    bool reached = count >= tierDef.RequiredCount;
                    pip.color = reached ? (tierDef.IsMastery ? _masteryColor : theme) : _pipInactiveColor;
                }
                else
                {
                    pip.gameObject.SetActive(false);
                }
            }
        }

        private void Punch(float strength, float duration)
        {
            // Completing the running punch resets the scale to its end value, so punches that
            // start quickly one after another don't build up drift.
            transform.DOKill(true);
            // Vibrato 6 and elasticity 0.6; the punch returns to the original scale when it ends.
            transform.DOPunchScale(Vector3.one * strength, duration, 6, 0.6f)
                .SetLink(gameObject);
        }

        private void PunchCount()
        {
            if (_countText == null)
                return;

            _countText.transform.DOKill(true);
            // The count label always punches at 0.3 for the activation duration.
            _countText.transform.DOPunchScale(Vector3.one * 0.3f, _punchDuration, 5, 0.5f)
                .SetLink(gameObject);
        }

        private void Flash(Color color, float duration)
        {
            if (_glowImage == null)
                return;

            // Killing the running fade lets a new flash start again from full flash alpha.
            _glowImage.DOKill();
            // The flash alpha overrides the alpha of the color passed in.
            color.a = _flashAlpha;
            _glowImage.color = color;
            _glowImage.DOFade(0f, duration)
                .SetEase(Ease.OutQuad)
                .SetLink(gameObject);
        }

        #endregion
    }
}
