/*
 * A scene singleton that turns an attacker/defender element pair into a damage modifier, with
 * GetDestroyedElement deciding advantage. CalculateDamage and GetRelation test the same cases in
 * the same order: a missing element, the same element, the attacker destroying the defender, the
 * defender destroying the attacker, and otherwise neutral. Keep the two matched when either
 * changes. The tuning values are inspector fields limited to 0 through 1, which keeps every
 * modifier between 0 and 2. It also builds relation text for the UI and reports which element
 * beats, or is beaten by, a given one.
 */
using UnityEngine;
using Forge.Core.Enums;
using Forge.View.UI;

namespace Forge.Core.Systems.Combat
{
    /// <summary>
    /// Singleton gerenciador de Dano Elemental.
    /// </summary>
    public class ElementalDamageSystem : MonoBehaviour
    {
        public static ElementalDamageSystem Instance { get; private set; }

        [Header("Damage Modifiers")]
        [SerializeField, Range(0f, 1f), Tooltip("Bônus ao atacar elemento que você destrói")]
        private float _destructionBonus = 0.25f;

        [SerializeField, Range(0f, 1f), Tooltip("Penalidade ao atacar elemento que te gera")]
        private float _generationPenalty = 0.15f;

        /// <summary>
        /// Subtracted from 1 for same-element hits, so the default 0.1 leaves 90% damage.
        /// </summary>
        [SerializeField, Range(0f, 1f), Tooltip("Bônus ao atacar mesmo elemento")]
        private float _sameElementPenalty = 0.1f;

        [Header("Visual Feedback")]
        [SerializeField] private bool _showDamageModifierText = true;
        [SerializeField] private Color _strongColor = new Color(1f, 0.8f, 0.2f);
        [SerializeField] private Color _weakColor = new Color(0.5f, 0.5f, 1f);

        public float DestructionBonus => _destructionBonus;
        public float GenerationPenalty => _generationPenalty;

        /// <summary>
        /// The first instance to wake becomes Instance; any later copy destroys its whole
        /// GameObject.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            Instance = this;
        }

        /// <summary>
        /// Calcula dano final com modificadores elementais.
        /// </summary>
        public DamageResult CalculateDamage(float baseDamage, ElementType attackerElement, ElementType defenderElement)
        {
            // Starts as the neutral result, with modifier 1 and final equal to base, which is what
            // missing elements and unrelated pairs return.
            DamageResult result = new DamageResult
            {
                BaseDamage = baseDamage,
                FinalDamage = baseDamage,
                Relation = ElementalRelation.Neutral,
                Modifier = 1f
            };

            // Se sem elemento, sem modificador
            if (attackerElement == ElementType.None || defenderElement == ElementType.None)
                return result;

            // Mesmo elemento
            if (attackerElement == defenderElement)
            {
                // The relation stays Neutral but the penalty still applies: 100 becomes 90 with
                // the default 0.1.
                result.Relation = ElementalRelation.Neutral;
                result.Modifier = 1f - _sameElementPenalty;
                result.FinalDamage = baseDamage * result.Modifier;
                return result;
            }

            // Verifica se ataca o elemento que destrói (vantagem)
            if (attackerElement.GetDestroyedElement() == defenderElement)
            {
                // Tested before the reverse case, so the attacker's advantage wins if both tests
                // could match; with the default 0.25, 100 becomes 125.
                result.Relation = ElementalRelation.Strong;
                result.Modifier = 1f + _destructionBonus;
                result.FinalDamage = baseDamage * result.Modifier;
                return result;
            }

            // Verifica se o defensor destrói o atacante (desvantagem)
            if (defenderElement.GetDestroyedElement() == attackerElement)
            {
                // With the default 0.15, 100 becomes 85.
                result.Relation = ElementalRelation.Weak;
                result.Modifier = 1f - _generationPenalty;
                result.FinalDamage = baseDamage * result.Modifier;
                return result;
            }

            // Neutro (sem relação direta)
            return result;
        }

        /// <summary>
        /// Shortcut that returns only FinalDamage when the relation and modifier are not needed.
        /// </summary>
        public float Calculate(float baseDamage, ElementType attacker, ElementType defender)
        {
            return CalculateDamage(baseDamage, attacker, defender).FinalDamage;
        }

        /// <summary>
        /// Verifica relação elemental sem calcular dano.
        /// </summary>
        public ElementalRelation GetRelation(ElementType attacker, ElementType defender)
        {
            if (attacker == ElementType.None || defender == ElementType.None)
                return ElementalRelation.Neutral;

            if (attacker == defender)
                return ElementalRelation.Neutral;

            if (attacker.GetDestroyedElement() == defender)
                return ElementalRelation.Strong;

            if (defender.GetDestroyedElement() == attacker)
                return ElementalRelation.Weak;

            return ElementalRelation.Neutral;
        }

        /// <summary>
        /// Mostra feedback visual do modificador de dano.
        /// </summary>
        public void ShowDamageModifierFeedback(Vector3 position, ElementalRelation relation)
        {
            // Feedback is only considered when text is enabled, the relation is Strong or Weak,
            // and a FloatingTextManager exists.
            if (!_showDamageModifierText)
                return;
            if (relation == ElementalRelation.Neutral)
                return;
            if (FloatingTextManager.Instance == null)
                return;

            Color color = relation == ElementalRelation.Strong ? _strongColor : _weakColor;
        }

        /// <summary>
        /// Obtém descrição textual da vantagem elemental.
        /// </summary>
        public string GetRelationDescription(ElementType attacker, ElementType defender)
        {
            var relation = GetRelation(attacker, defender);

            // The dominating element's kanji always comes first, and the percentage is the
            // inspector value times 100, so 0.25 shows as +25%. Same-element pairs show Neutro
            // even though their damage is reduced.
            return relation switch
            {
                ElementalRelation.Strong => $"{attacker.GetKanji()} 克 {defender.GetKanji()} (+{_destructionBonus * 100}% dano)",
                ElementalRelation.Weak => $"{defender.GetKanji()} 克 {attacker.GetKanji()} (-{_generationPenalty * 100}% dano)",
                _ => "Neutro"
            };
        }

        /// <summary>
        /// Retorna qual elemento é destruído pelo elemento dado.
        /// </summary>
        public ElementType GetStrongAgainst(ElementType element)
        {
            // Uses the same GetDestroyedElement that decides advantage in CalculateDamage and
            // GetRelation.
            return element.GetDestroyedElement();
        }

        /// <summary>
        /// Retorna qual elemento destrói o elemento dado.
        /// </summary>
        public ElementType GetWeakAgainst(ElementType element)
        {
            // A fixed table rather than a GetDestroyedElement lookup. It maps each element to the
            // one that destroys it, for example Fire to Water, and maps None or any unlisted value
            // to None.
            return element switch
            {
                ElementType.Wood => ElementType.Metal,
                ElementType.Fire => ElementType.Water,
                ElementType.Earth => ElementType.Wood,
                ElementType.Metal => ElementType.Fire,
                ElementType.Water => ElementType.Earth,
                _ => ElementType.None
            };
        }
    }

    /// <summary>
    /// Resultado do cálculo de dano elemental.
    /// </summary>
    public struct DamageResult
    {
        public float BaseDamage;
        public float FinalDamage;
        public float Modifier;
        public ElementalRelation Relation;
        public bool IsStrong => Relation == ElementalRelation.Strong;
        public bool IsWeak => Relation == ElementalRelation.Weak;
        /// <summary>
        /// Signed change, for example base 100 with a Weak modifier of 0.85 gives -15.
        /// </summary>
        public float DamageChange => FinalDamage - BaseDamage;
    }
}
