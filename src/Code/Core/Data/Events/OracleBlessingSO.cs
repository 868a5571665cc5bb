/*
 * Defines an Oracle blessing asset: its identity and icon, a localized name and description built
 * from BlessingId, a duration counted in combats, and a list of RelicEffect entries for what the
 * blessing does.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Localization;

namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Definição de uma Bênção do Oráculo.
    /// Reutiliza RelicEffect internamente para máxima compatibilidade visual/lógica.
    /// </summary>
    [CreateAssetMenu(fileName = "NewOracleBlessing", menuName = "Forge/Honor Mode/Oracle Blessing")]
    public class OracleBlessingSO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        public string BlessingId;
        public string BlessingName;
        [TextArea]
        public string Description;
        public Sprite Icon;

        /// <summary>
        /// The key lowercases BlessingId, so "Ember" gives "oracle_blessing_ember_name". Ids that
        /// differ only in case share keys, and a null BlessingId cannot build a key.
        /// </summary>
        public string LocalizedName => $"oracle_blessing_{BlessingId.ToLower()}_name".Loc(BlessingName);
        public string LocalizedDescription => $"oracle_blessing_{BlessingId.ToLower()}_desc".Loc(Description);

        [Header("═══ DURATION ═══")]
        [Tooltip("Duração do efeito em Combates. Use -1 para permanente.")]
        public int DurationInCombats = 3;

        [Header("═══ EFFECTS ═══")]
        [Tooltip("Usa o mesmo sistema de Relíquias para máxima compatibilidade!")]
        public List<RelicEffect> Effects = new List<RelicEffect>();
    }
}
