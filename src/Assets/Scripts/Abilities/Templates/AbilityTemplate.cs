/*
 * Carries a serializable preset of ability settings and stamps it onto a newly created AbilitySO
 * through CreateAbility. Plain values are copied field by field. DefaultTags is assigned as the
 * same array reference, so the ability and the template share that array. Each default effect, by
 * contrast, is deep-copied through a JSON round trip, so later edits to the ability's effects
 * leave the template untouched.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Abilities.Templates
{
    /// <summary>
    /// Pre-configured ability template that can be quickly instantiated.
    /// Templates define common ability patterns for rapid content creation.
    /// </summary>
    [System.Serializable]
    public class AbilityTemplate
    {
        [Header("Template Info")]
        public string TemplateId;
        public string TemplateName;
        public string Category;

        [TextArea(2, 3)]
        public string Description;

        public Sprite PreviewIcon;

        [Header("Ability Configuration")]
        public string DefaultAbilityName;

        public ElementType SuggestedElement;

        public AbilityTrigger DefaultTrigger;

        public float DefaultCooldown;

        [Header("Targeting")]
        public TargetTeam DefaultTargetTeam;
        public TargetSelection DefaultTargetSelection;

        /// <summary>
        /// Copied into AbilitySO.AttackCountThreshold by CreateAbility.
        /// </summary>
        public int DefaultAttackCount = 3;

        public int DefaultMaxTargets = 1;

        public float DefaultEffectRange = 5f;

        public bool DefaultAlwaysIncludeSelf;

        /// <summary>
        /// SerializeReference lets this list hold effects as their concrete subclasses, which
        /// CloneEffect keeps by using GetType.
        /// </summary>
        [Header("Effects")]
        [SerializeReference]
        public List<AbilityEffect> DefaultEffects = new List<AbilityEffect>();

        [Header("Tags & Classification")]
        public AbilityTag[] DefaultTags;
        public CombatRole SuggestedRole;
        public AbilityComplexity Complexity;
        public string SuggestedVFXType;

        [Header("Evolution")]
        public bool ScaleWithEvolution = true;
        public EvolutionStage MinimumStage = EvolutionStage.Baby;

        [Header("Visual Suggestions")]
        public Color SuggestedColor = Color.white;

        /// <summary>
        /// Create a new AbilitySO instance from this template.
        /// </summary>
        public AbilitySO CreateAbility(string customName = null)
        {
            var ability = ScriptableObject.CreateInstance<AbilitySO>();
            // Only a null customName falls back to DefaultAbilityName.
            ability.AbilityName = (LocString)(customName ?? DefaultAbilityName);
            ability.Description = (LocString)Description;
            ability.Element = SuggestedElement;
            ability.Trigger = DefaultTrigger;
            ability.AttackCountThreshold = DefaultAttackCount;
            ability.Cooldown = DefaultCooldown;

            // Targeting
            ability.TargetTeam = DefaultTargetTeam;
            ability.TargetSelection = DefaultTargetSelection;
            ability.MaxTargets = DefaultMaxTargets;
            ability.EffectRange = DefaultEffectRange;
            ability.AlwaysIncludeSelf = DefaultAlwaysIncludeSelf;

            // Tags
            ability.Tags = DefaultTags;

            // Evolution
            ability.ScaleWithEvolution = ScaleWithEvolution;
            ability.MinimumStage = MinimumStage;

            // Color
            ability.AbilityColor = SuggestedColor;

            // Clone effects
            ability.Effects = new List<AbilityEffect>();
            // Null entries are skipped, so the ability can end up with fewer effects than
            // DefaultEffects holds.
            foreach (var effect in DefaultEffects)
            {
                if (effect != null)
                {
                    ability.Effects.Add(CloneEffect(effect));
                }
            }

            return ability;
        }

        /// <summary>
        /// Deep clone an ability effect.
        /// </summary>
        private AbilityEffect CloneEffect(AbilityEffect original)
        {
            // JsonUtility writes only the fields Unity serializes, so any other state on the
            // effect is not carried over to the clone.
            string json = JsonUtility.ToJson(original);
            // Building from GetType keeps the concrete subclass; a base AbilityEffect instance
            // would drop the subclass fields in FromJsonOverwrite. Activator needs a parameterless
            // constructor on that type.
            var clone = (AbilityEffect)System.Activator.CreateInstance(original.GetType());
            JsonUtility.FromJsonOverwrite(json, clone);
            return clone;
        }
    }
}
