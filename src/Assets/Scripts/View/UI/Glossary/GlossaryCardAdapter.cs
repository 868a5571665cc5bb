/*
 * Draws one glossary entry onto a CraftCards card and forwards clicks on it. Setup stores the unit
 * and its unlock flag, then fills a single CardData that is created lazily, reused and destroyed
 * in OnDestroy, and passes it to the CardRenderer. Unlocked units get their name, ability name,
 * element colors and HP/ATK stats. Locked units get a dark grey card with a black illustration.
 * While the component is enabled, the CardInteraction click is turned into OnCardClickedEvent with
 * the stored stats and flag, unless the game is paused.
 */
using UnityEngine;
using TMPro;
using CraftCards;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.View.UI.Glossary
{
    /// <summary>
    /// Carta de uma criatura no Bestiário (GlossaryUI). Desenha a unidade numa carta do CraftCards:
    /// descoberta → nome, arte, moldura do estágio, cores do elemento e stats; não descoberta → "???" em silhueta.
    /// O clique devolve a criatura e o estado de descoberta ao Bestiário.
    /// </summary>
    [RequireComponent(typeof(CardInteraction))]
    public class GlossaryCardAdapter : MonoBehaviour
    {
        [Header("Core References")]
        [SerializeField] private CardRenderer _renderer;
        [SerializeField] private CardInteraction _interaction;

        [Header("Extra UI")]
        [SerializeField] private TextMeshProUGUI _txtIndex;

        private UnitStatsSO _stats;
        private bool _isUnlocked;
        /// <summary>
        /// Created by the first Setup that has a renderer and stats, then reused by later Setups,
        /// so every reused field must be overwritten each time. Objects made by CreateInstance are
        /// not owned by the scene, so this one is destroyed explicitly.
        /// </summary>
        private CardData _cachedCardData;

        public event System.Action<UnitStatsSO, bool> OnCardClickedEvent;
        public UnitStatsSO UnitStats => _stats;
        public bool IsUnlocked => _isUnlocked;

        private void Awake()
        {
            // These are fallback lookups used only when the inspector fields are empty.
            // RequireComponent guarantees that a CardInteraction exists on this object.
            if (_renderer == null) _renderer = GetComponentInChildren<CardRenderer>();
            if (_interaction == null) _interaction = GetComponent<CardInteraction>();
        }

        private void OnEnable()
        {
            // The listener is added here and removed in OnDisable, so a disabled card raises no
            // clicks and re-enabling it never adds a second listener.
            if (_interaction != null) _interaction.OnCardClicked.AddListener(OnCardClicked);
        }

        private void OnDisable()
        {
            if (_interaction != null) _interaction.OnCardClicked.RemoveListener(OnCardClicked);
        }

        private void OnDestroy()
        {
            if (_cachedCardData != null) Destroy(_cachedCardData);
        }

        public void Setup(UnitStatsSO stats, ShopThemeSO theme, bool isUnlocked, int index)
        {
            _stats = stats;
            _isUnlocked = isUnlocked;

            if (_interaction != null) _interaction.SetDraggable(false); // Catálogo: só clique

            // D3 pads the index to three digits: 7 becomes "# 007", while 1234 stays "# 1234".
            if (_txtIndex != null) _txtIndex.text = $"# {index:D3}";
            // The stats, the unlock flag and the index label are set before this early return, so
            // a click still reports them even if nothing is drawn.
            if (_renderer == null || stats == null) return;

            if (_cachedCardData == null) _cachedCardData = ScriptableObject.CreateInstance<CardData>();
            var data = _cachedCardData;
            data.cost = 0;
            // The list is cleared because the CardData is reused. Without this, the HP/ATK entries
            // from earlier Setups would pile up, and a locked card would show the previous unit's
            // stats.
            data.stats.Clear();
            data.illustration = stats.UnitSprite;
            data.baseFrame = theme != null ? theme.GetFrameByStage(stats.EvolutionStage) : null;

            var elementProfile = theme != null ? theme.GetElementProfile(stats.Element) : null;
            // With no theme or element profile, the card falls back to the element's own color and
            // a white frame tint.
            Color tint = elementProfile != null ? elementProfile.CardBackground : stats.Element.GetColor();
            Color frameTint = elementProfile != null ? elementProfile.FrameTint : Color.white;

            if (isUnlocked)
            {
                data.cardName = stats.UnitName;
                data.description = stats.SpecialAbility != null ? (string)stats.SpecialAbility.AbilityName : string.Empty;
                data.backgroundColor = tint;
                data.gemColor = elementProfile != null ? elementProfile.GemColor : tint;
                data.gemIcon = elementProfile != null ? elementProfile.GemIcon : null;
                // Mathf.RoundToInt rounds halves to even, so a MaxHealth of 12.5 shows as 12 and
                // 13.5 shows as 14.
                data.stats.Add(new CardStat { statName = "HP", value = Mathf.RoundToInt(stats.MaxHealth), icon = theme != null ? theme.GetStatIcon("HP") : null });
                data.stats.Add(new CardStat { statName = "ATK", value = Mathf.RoundToInt(stats.AttackDamage), icon = theme != null ? theme.GetStatIcon("ATK") : null });
            }
            else
            {
                // Não descoberta: silhueta escura
                tint = new Color(0.2f, 0.2f, 0.2f, 1f);
                // Overwriting both tints here means the ApplyElementColors call at the end also
                // receives the dark values. The stats list stays empty, so no numbers are
                // revealed.
                frameTint = Color.grey;
                data.cardName = "???";
                data.description = "ui_glossary_unknown_desc".Loc();
                data.backgroundColor = tint;
                data.gemColor = tint;
                data.gemIcon = null;
            }

            _renderer.Initialize(data);
            if (_renderer.IllustrationImage != null)
            {
                // The image color multiplies the sprite, so black turns the illustration assigned
                // above into a silhouette. The material is reset to null so the default UI
                // material is used.
                _renderer.IllustrationImage.color = isUnlocked ? Color.white : Color.black;
                _renderer.IllustrationImage.material = null;
            }
            if (_interaction != null) _interaction.ApplyElementColors(tint, frameTint);
        }

        private void OnCardClicked(CardInteraction card)
        {
            // Clicks that arrive while paused are dropped and are not raised later.
            if (PauseState.IsPaused) return;
            OnCardClickedEvent?.Invoke(_stats, _isUnlocked);
        }
    }
}
