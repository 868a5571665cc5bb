/*
 * Shows the team's active synergies during the battle intro as a timed coroutine. It reads the
 * synergy states from TeamSynergySystem and drops incomplete ones. It then sorts them and, for
 * each one, pulses the panel row and punches the contributing player units with floating text
 * through EventBuffAnimator. Each step is followed by a fixed delay until the duration cap is
 * reached. The single shared unit list is refilled and narrowed for every synergy in turn.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Synergy;
using Forge.View.UI.Combat.BattleAnalytics;
using Forge.View.UI.Setup;

namespace Forge.Core.Systems.Combat.MatchSystems
{
    /// <summary>
    /// Apresentação das sinergias ativas na BattleIntro (BattleSequencer → PlayBuffSequence).
    ///
    /// Para cada sinergia ativa (tier mais alto primeiro): pulso na linha do TeamSynergyPanel,
    /// "punch" de escala nas unidades que contribuem e texto flutuante com a sinergia/tier.
    /// Só apresenta: os bônus já valem pelo TeamSynergySystem (StatModifierCalculator lê na intro/combate).
    /// A duração é limitada (_maxSequenceDuration), então a intro nunca fica presa aqui.
    /// </summary>
    public class SynergyBuffAnimator : MonoBehaviour
    {
        /// <summary>
        /// The first instance to run Awake keeps the slot; any later one destroys its whole
        /// GameObject.
        /// </summary>
        public static SynergyBuffAnimator Instance { get; private set; }

        [Header("═══ REFERÊNCIAS ═══")]
        [Tooltip("Opcional: se vazio, procura o TeamSynergyPanel da cena.")]
        [SerializeField] private TeamSynergyPanel _synergyPanel;

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _delayBetweenSynergies = 0.35f;
        [SerializeField] private float _holdAfterSequence = 0.4f;
        [Tooltip("Teto da sequência inteira (s): sinergias que não couberem são puladas.")]
        [SerializeField] private float _maxSequenceDuration = 3f;

        [Header("═══ UNIDADES ═══")]
        [SerializeField] private float _unitPunchStrength = 0.25f;
        [SerializeField] private float _unitPunchDuration = 0.35f;
        [SerializeField] private float _textHeight = 1.5f;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        /// <summary>
        /// Buffer handed to EventBuffAnimator.CollectPlayerUnits for each synergy, then trimmed to
        /// that synergy's contributors before the punch.
        /// </summary>
        private readonly List<UnitEntity> _buffedUnits = new List<UnitEntity>();

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears the slot only when it belongs to this object, so a destroyed duplicate never
            // wipes out the live instance.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Toca a sequência de buffs das sinergias ativas. Termina na hora se não há sinergia ativa.
        /// </summary>
        public IEnumerator PlayBuffSequence()
        {
            var system = TeamSynergySystem.Instance;
            // This only checks the raw count; states filtered out below can still leave nothing to
            // play.
            if (system == null || system.ActiveSynergies.Count == 0)
                yield break;

            // Tier mais alto primeiro; empate → mais unidades
            var states = system.ActiveSynergies.Values
                .Where(s => s != null && s.Definition != null && s.CurrentTier != null)
                .OrderByDescending(s => s.CurrentTierIndex)
                .ThenByDescending(s => system.GetUnitCountForSynergy(s.Definition.SynergyId))
                .ToList();

            // Every state may lack a definition or tier, so the filtered list can be empty even
            // when the system reports active synergies.
            if (states.Count == 0)
                yield break;

            var panel = ResolvePanel();
            float elapsed = 0f;

            Log($"Sequência de buffs: {states.Count} sinergia(s) ativa(s)");

            foreach (var state in states)
            {
                // Elapsed counts only the inter-synergy delays, not punch time. With delay 0.35
                // and cap 3, the ninth synergy starts at 2.8 and the tenth is skipped at 3.15.
                // With a zero delay, the cap never triggers.
                if (elapsed >= _maxSequenceDuration)
                {
                    Log("Teto de duração atingido — restante pulado");
                    break;
                }

                PlaySynergyBuff(system, state, panel);

                // A negative delay is clamped to zero, and then every synergy fires in the same
                // frame with no yield.
                float wait = Mathf.Max(0f, _delayBetweenSynergies);
                elapsed += wait;
                if (wait > 0f) yield return new WaitForSeconds(wait);
            }

            // The hold runs after the cap check, so total time can exceed _maxSequenceDuration by
            // this amount.
            if (_holdAfterSequence > 0f)
                yield return new WaitForSeconds(_holdAfterSequence);
        }

        private void PlaySynergyBuff(TeamSynergySystem system, ActiveSynergyState state, TeamSynergyPanel panel)
        {
            var synergy = state.Definition;

            if (panel != null)
                panel.PlayBuffApplicationSequence(synergy.SynergyId);

            // Unidades do jogador em campo que contribuem para a sinergia
            EventBuffAnimator.CollectPlayerUnits(ElementType.None, _buffedUnits);
            // Keeps only units the system counts toward this synergy; an empty result still shows
            // the panel pulse and runs the punch call.
            _buffedUnits.RemoveAll(u => !system.DoesUnitContributeToSynergy(u, synergy));

            string synergyName = synergy.SynergyName != null ? synergy.SynergyName.Value : synergy.SynergyId;
            string tierName = state.CurrentTier.TierName != null ? state.CurrentTier.TierName.Value : string.Empty;
            // The kanji prefix is dropped when it is empty or the "○" value.
            string kanji = !string.IsNullOrEmpty(synergy.Kanji) && synergy.Kanji != "○" ? synergy.Kanji + " " : string.Empty;
            // For example, kanji "X", name "Foo" and tier "II" give "X Foo · II", and with no tier
            // name it is "X Foo".
            string text = string.IsNullOrEmpty(tierName) ? $"{kanji}{synergyName}" : $"{kanji}{synergyName} · {tierName}";
            if (state.CurrentTier.IsMastery) text = $"★ {text} ★";

            EventBuffAnimator.PunchUnits(_buffedUnits, text, synergy.ThemeColor, _unitPunchStrength, _unitPunchDuration, _textHeight);

            // CurrentTierIndex is zero-based, so it is shown plus one.
            Log($"{synergy.SynergyId}: tier {state.CurrentTierIndex + 1} em {_buffedUnits.Count} unidade(s)");
        }

        private TeamSynergyPanel ResolvePanel()
        {
            // The found panel is cached; if none exists, the lookup repeats on the next sequence
            // and the panel pulse is skipped.
            if (_synergyPanel == null)
                _synergyPanel = FindFirstObjectByType<TeamSynergyPanel>();
            return _synergyPanel;
        }

        private void Log(string message)
        {
            if (_showDebugLogs)
                Debug.Log($"<color=#7FD8FF>[SynergyBuffAnimator]</color> {message}");
        }
    }
}
