/*
 * Plays the wave event's buff presentation as a coroutine. PlayEventBuffSequence walks the event's
 * element modifiers and gathers the living player units of each element into the shared _targets
 * list. For each group it builds a localized modifier line and hands both to PunchUnits, which
 * punches each unit's scale with DOTween and spawns floating text above it. After the element
 * groups, shield and mana grants play once on every player unit. A running total of the
 * between-group waits is checked against _maxSequenceDuration before each group, and a final hold
 * runs only if some group was shown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using DG.Tweening;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Localization;

namespace Forge.View.UI.Combat.BattleAnalytics
{
    /// <summary>
    /// Apresentação dos buffs/debuffs do evento Wu Xing da onda na BattleIntro
    /// (BattleSequencer → PlayEventBuffSequence, depois do painel do evento no HUD).
    ///
    /// Para cada ElementModifier com efeito: "punch" nas unidades do jogador daquele elemento e texto
    /// flutuante com os modificadores (+20% ATK, -10% DEF...). Escudo/mana extra do evento aparecem em
    /// todas as unidades. Só apresenta: os valores são aplicados pelo PreWaveEventSystem/StatModifierCalculator.
    /// A duração é limitada (_maxSequenceDuration), então a intro nunca fica presa aqui.
    /// </summary>
    public class EventBuffAnimator : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance and cleared in OnDestroy only by that same instance,
        /// so a destroyed duplicate never wipes it.
        /// </summary>
        public static EventBuffAnimator Instance { get; private set; }

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _delayBetweenElements = 0.4f;
        /// <summary>
        /// Extra wait after the last group, skipped when nothing was shown.
        /// </summary>
        [SerializeField] private float _holdAfterSequence = 0.3f;
        /// <summary>
        /// With the defaults (0.4 s between groups, 3 s cap), groups start at elapsed 0, 0.4 … 2.8,
        /// so at most eight element groups are shown. Only the waits count, not the punch or text
        /// time.
        /// </summary>
        [Tooltip("Teto da sequência inteira (s): grupos que não couberem são pulados.")]
        [SerializeField] private float _maxSequenceDuration = 3f;

        [Header("═══ UNIDADES ═══")]
        [SerializeField] private float _unitPunchStrength = 0.2f;
        [SerializeField] private float _unitPunchDuration = 0.35f;
        /// <summary>
        /// World-space height above the unit's position where the floating text spawns.
        /// </summary>
        [SerializeField] private float _textHeight = 1.8f;

        /// <summary>
        /// A group that is a net debuff uses this color; any other group uses the event's
        /// EventColor.
        /// </summary>
        [Header("═══ CORES ═══")]
        [SerializeField] private Color _debuffColor = new Color(0.95f, 0.35f, 0.35f);

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        /// <summary>
        /// Reused for every group: CollectPlayerUnits clears and refills it, so it holds only the
        /// group being played.
        /// </summary>
        private readonly List<UnitEntity> _targets = new List<UnitEntity>();

        private void Awake()
        {
            // A second animator destroys its whole GameObject and leaves the existing Instance in
            // place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Toca a sequência do evento. Termina na hora se o evento é nulo ou não afeta nenhuma unidade do jogador.
        /// </summary>
        public IEnumerator PlayEventBuffSequence(WuXingEventSO wuXingEvent)
        {
            if (wuXingEvent == null)
                yield break;

            // Only the between-group waits are added here; this is the clock the cap is checked
            // against.
            float elapsed = 0f;
            int groupsShown = 0;

            if (wuXingEvent.ElementModifiers != null)
            {
                foreach (var modifier in wuXingEvent.ElementModifiers)
                {
                    // Modifiers with no effect are skipped before the cap check, so they cost no
                    // time.
                    if (modifier == null || !modifier.HasAnyModifier) continue;
                    if (elapsed >= _maxSequenceDuration)
                    {
                        Log("Teto de duração atingido — restante pulado");
                        break;
                    }

                    // Groups with no matching player unit on the field are skipped without a wait.
                    CollectPlayerUnits(modifier.Element, _targets);
                    if (_targets.Count == 0) continue;

                    // Example: ATK +0.2 and DEF -0.3 sum to -0.1, so the group counts as a debuff
                    // unless it also grants regeneration.
                    bool isDebuff = IsNetDebuff(modifier);
                    string text = BuildModifierText(modifier);
                    Color color = isDebuff ? _debuffColor : wuXingEvent.EventColor;

                    PlayOnUnits(_targets, text, color, isDebuff);
                    groupsShown++;
                    Log($"{wuXingEvent.name}: {modifier.Element} → {_targets.Count} unidade(s): {text}");

                    // A negative delay is clamped to zero. Then elapsed never grows, the cap never
                    // trips, and every group plays in the same frame.
                    float wait = Mathf.Max(0f, _delayBetweenElements);
                    elapsed += wait;
                    if (wait > 0f) yield return new WaitForSeconds(wait);
                }
            }

            // Efeitos para o time inteiro
            string teamText = BuildTeamEffectText(wuXingEvent);
            // The team group is skipped if the element loop already reached the cap; it adds
            // nothing to elapsed.
            if (!string.IsNullOrEmpty(teamText) && elapsed < _maxSequenceDuration)
            {
                CollectPlayerUnits(ElementType.None, _targets);
                if (_targets.Count > 0)
                {
                    PlayOnUnits(_targets, teamText, wuXingEvent.EventColor, false);
                    groupsShown++;
                    float wait = Mathf.Max(0f, _delayBetweenElements);
                    if (wait > 0f) yield return new WaitForSeconds(wait);
                }
            }

            // An event that affected no player unit ends without the hold.
            if (groupsShown > 0 && _holdAfterSequence > 0f)
                yield return new WaitForSeconds(_holdAfterSequence);
        }

        private void PlayOnUnits(List<UnitEntity> units, string text, Color color, bool isDebuff)
        {
            // Debuffs punch inward at half strength: the default 0.2 becomes -0.1, so units
            // briefly shrink instead of swelling.
            float strength = isDebuff ? -_unitPunchStrength * 0.5f : _unitPunchStrength;
            PunchUnits(units, text, color, strength, _unitPunchDuration, _textHeight);
        }

        /// <summary>"Punch" de escala em cada unidade e texto flutuante acima dela (também usado pelo SynergyBuffAnimator).</summary>
        internal static void PunchUnits(List<UnitEntity> units, string text, Color color, float strength, float duration, float textHeight)
        {
            foreach (var unit in units)
            {
                var t = unit.transform;
                // Punch with vibrato 6 and elasticity 0.6. SetLink ties the tween to the unit's
                // GameObject, so DOTween kills it when that object is destroyed.
                t.DOPunchScale(Vector3.one * strength, duration, 6, 0.6f)
                    .SetLink(unit.gameObject);

                // Without a FloatingTextManager instance the punch still plays, but no text
                // appears.
                FloatingTextManager.Instance?.SpawnPermanentBuffText(text, t.position + Vector3.up * textHeight, color);
            }
        }

        /// <summary>Unidades do jogador em campo (ElementType.None = todas).</summary>
        internal static void CollectPlayerUnits(ElementType element, List<UnitEntity> result)
        {
            result.Clear();
            // Without a BattleManager the list stays empty, so the caller skips the group.
            if (BattleManager.Instance == null) return;

            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                if (unit == null || unit.IsDead || unit.Team != Team.Player) continue;
                // Inactive units are left out even when they are alive and on the Player team.
                if (!unit.gameObject.activeInHierarchy) continue;
                // ElementType.None turns off the element filter; the team-wide group relies on
                // this.
                if (element != ElementType.None && unit.Element != element) continue;
                result.Add(unit);
            }
        }

        private static bool IsNetDebuff(ElementModifier modifier)
        {
            // Only the four stat modifiers are summed; the regeneration percent is not weighed
            // against them.
            float sum = modifier.AttackModifier + modifier.DefenseModifier + modifier.SpeedModifier + modifier.CritModifier;
            return sum < 0f && !modifier.GrantsRegeneration;
        }

        private static string BuildModifierText(ElementModifier modifier)
        {
            var sb = new StringBuilder();
            AppendStat(sb, modifier.AttackModifier, "stat_atk".LocOrDefault("ATK"));
            AppendStat(sb, modifier.DefenseModifier, "stat_def".LocOrDefault("DEF"));
            AppendStat(sb, modifier.SpeedModifier, "stat_speed".LocOrDefault("SPD"));
            AppendStat(sb, modifier.CritModifier, "stat_crit".LocOrDefault("CRIT"));

            if (modifier.GrantsRegeneration)
            {
                if (sb.Length > 0) sb.Append("  ");
                // RegenerationPercent is already a percentage, shown with at most one decimal: 5
                // gives +5% followed by the regen label. A value of zero or less shows only the
                // label.
                sb.Append(modifier.RegenerationPercent > 0f
                    ? $"+{modifier.RegenerationPercent:0.#}% {"status_regeneration".LocOrDefault("Regen")}"
                    : "status_regeneration".LocOrDefault("Regen"));
            }
            return sb.ToString();
        }

        private static void AppendStat(StringBuilder sb, float value, string label)
        {
            // Values at or near zero add nothing, so a modifier with only ATK shows a single
            // entry.
            if (Mathf.Approximately(value, 0f)) return;
            if (sb.Length > 0) sb.Append("  ");
            // Values are fractions: P0 turns 0.2 into 20% in the current culture's percent format,
            // with an explicit plus. A value of -0.1 gets its minus sign from the format itself.
            sb.Append(value > 0f ? "+" : "").Append(value.ToString("P0")).Append(' ').Append(label);
        }

        private static string BuildTeamEffectText(WuXingEventSO wuXingEvent)
        {
            var sb = new StringBuilder();
            // Shield and mana are flat amounts, not fractions: a ShieldAmount of 12.5 shows as
            // +12.5 with the shield label. If neither is granted the text is empty and the team
            // group is skipped.
            if (wuXingEvent.GrantsShield)
                sb.Append($"+{wuXingEvent.ShieldAmount:0.#} {"status_shield".LocOrDefault("Escudo")}");
            if (wuXingEvent.GrantsExtraMana)
            {
                if (sb.Length > 0) sb.Append("  ");
                sb.Append($"+{wuXingEvent.ExtraManaAmount:0.#} {"stat_mana".LocOrDefault("Mana")}");
            }
            return sb.ToString();
        }

        private void Log(string message)
        {
            // Messages reach the console only while _showDebugLogs is on, which is its serialized
            // default.
            if (_showDebugLogs)
                Debug.Log($"<color=#FFB347>[EventBuffAnimator]</color> {message}");
        }
    }
}
