/*
 * Holds the ranked ladder as a list of tier definitions and answers lookups on it: which tier a
 * rating falls in, the next tier, colors, apex status, floors and progress within a division.
 * Lookups scan Tiers in list order, so the first definition of a tier wins and "next" means the
 * following list entry, not the next enum value. GenerateIndustryStandardLadder rebuilds the list
 * with fixed thresholds while keeping assigned icons. ValidateLadder checks that MinRP rises along
 * the list.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Systems.Online;

namespace Forge.Core.Data.Online
{
    /// <summary>
    /// ScriptableObject que armazena a escala dinâmica e os tiers do sistema de rank.
    /// </summary>
    [CreateAssetMenu(fileName = "RankSystemConfig", menuName = "Forge/Ranked/Rank System Config")]
    public class RankSystemConfigSO : ScriptableObject
    {
        /// <summary>
        /// GetNextTierDef and ValidateLadder depend on list order. CalculateTier picks by MinRP, so
        /// it works with any order.
        /// </summary>
        [Tooltip("Lista de Tiers ordenada em ordem crescente de RP")]
        public List<RankTierDefinition> Tiers = new List<RankTierDefinition>();

        /// <summary>
        /// Obtém a definição de Tier correspondente.
        /// </summary>
        public RankTierDefinition GetTierDef(RankTier tier)
        {
            if (Tiers == null) return null;
            for (int i = 0; i < Tiers.Count; i++)
            {
                // This is a linear scan that returns the first match, so a later duplicate of the
                // same tier is never returned.
                if (Tiers[i].Tier == tier)
                    return Tiers[i];
            }
            return null;
        }

        /// <summary>
        /// Calcula rank baseado no RP.
        /// </summary>
        public RankTier CalculateTier(int currentRP)
        {
            if (Tiers == null || Tiers.Count == 0) return RankTier.Unranked;

            RankTier resultTier = RankTier.Unranked;
            // Starting at -1 lets a tier with MinRP 0 be accepted.
            int bestMinRP = -1;

            for (int i = 0; i < Tiers.Count; i++)
            {
                var def = Tiers[i];
                // This keeps the reachable tier with the highest MinRP, and ">=" lets a later
                // entry win a tie. With the generated ladder, 0 RP matches Unranked and then
                // Bronze3, both at 0, giving Bronze3. For 650 RP, Gold3 at 600 is the highest
                // MinRP not above 650.
                if (currentRP >= def.MinRP && def.MinRP >= bestMinRP)
                {
                    bestMinRP = def.MinRP;
                    resultTier = def.Tier;
                }
            }

            // The result stays Unranked when the RP is below every MinRP.
            return resultTier;
        }

        /// <summary>
        /// Retorna a próxima definição de Tier na ordem competitiva.
        /// </summary>
        public RankTierDefinition GetNextTierDef(RankTier currentTier)
        {
            if (Tiers == null || Tiers.Count == 0) return null;

            int idx = Tiers.FindIndex(t => t.Tier == currentTier);
            // This returns the entry right after the first match. It returns null for the last
            // entry or for a tier that is not in the list.
            if (idx >= 0 && idx < Tiers.Count - 1)
            {
                return Tiers[idx + 1]; // Ascend na ordem da ladder de forma independente
            }
            return null;
        }

        /// <summary>
        /// Retorna a cor configurada para o rank ou um fallback baseado no nome base.
        /// </summary>
        public Color GetTierColor(RankTier tier)
        {
            var def = GetTierDef(tier);
            // A configured color is used only if its alpha is above 0.05. An unset or nearly
            // transparent color falls through to the built-in colors below.
            if (def != null && def.TierColor != default && def.TierColor.a > 0.05f)
                return def.TierColor;

            // Fallbacks
            switch (tier)
            {
                // The three divisions of a metal share one color. These values are the same ones
                // GenerateIndustryStandardLadder writes.
                case RankTier.Bronze3: case RankTier.Bronze2: case RankTier.Bronze1: return new Color(0.8f, 0.5f, 0.2f);
                case RankTier.Silver3: case RankTier.Silver2: case RankTier.Silver1: return new Color(0.75f, 0.75f, 0.75f);
                case RankTier.Gold3: case RankTier.Gold2: case RankTier.Gold1: return new Color(1f, 0.84f, 0f);
                case RankTier.Platinum3: case RankTier.Platinum2: case RankTier.Platinum1: return new Color(0.6f, 0.85f, 0.9f);
                case RankTier.Diamond3: case RankTier.Diamond2: case RankTier.Diamond1: return new Color(0.55f, 0.8f, 1f);
                case RankTier.Master: return new Color(0.8f, 0.35f, 1f);
                case RankTier.Grandmaster: return new Color(1f, 0.25f, 0.35f);
                // Unranked and any other value fall back to white, whereas the generated ladder
                // gives Unranked a grey.
                default: return Color.white;
            }
        }

        /// <summary>
        /// Verifica se o tier é apex (sem divisões DIII, DII, etc.).
        /// </summary>
        public bool IsApexTier(RankTier tier)
        {
            var def = GetTierDef(tier);
            // A configured flag wins even if it disagrees with the tier. Only tiers missing from
            // the list use the fixed Master and Grandmaster rule.
            if (def != null) return def.IsApexTier;
            
            return tier == RankTier.Master || tier == RankTier.Grandmaster;
        }

        /// <summary>
        /// Pega o floor do chão primário do tier (comp por MinRP).
        /// </summary>
        public int GetTierFloorRP(RankTier tier)
        {
            // Returns the MinRP of the group's first division rather than of the tier itself. With
            // the generated ladder, Gold1 gives 600 (Gold3's floor), not 800. A base tier missing
            // from the list gives 0.
            var baseTier = GetBaseTierCategory(tier);
            var def = GetTierDef(baseTier);
            return def != null ? def.MinRP : 0;
        }

        /// <summary>
        /// Mapeia qualquer aliases (ex: Diamond2 -> Diamond3).
        /// </summary>
        public RankTier GetBaseTierCategory(RankTier tier)
        {
            // Division 3 counts as each group's entry point. In the generated ladder it has the
            // lowest MinRP of its group, for example Bronze3 0 against Bronze1 200.
            switch (tier)
            {
                case RankTier.Grandmaster: return RankTier.Grandmaster;
                case RankTier.Master: return RankTier.Master;
                case RankTier.Bronze3: case RankTier.Bronze2: case RankTier.Bronze1: return RankTier.Bronze3;
                case RankTier.Silver3: case RankTier.Silver2: case RankTier.Silver1: return RankTier.Silver3;
                case RankTier.Gold3: case RankTier.Gold2: case RankTier.Gold1: return RankTier.Gold3;
                case RankTier.Platinum3: case RankTier.Platinum2: case RankTier.Platinum1: return RankTier.Platinum3;
                case RankTier.Diamond3: case RankTier.Diamond2: case RankTier.Diamond1: return RankTier.Diamond3;
                default: return RankTier.Unranked;
            }
        }

        /// <summary>
        /// Calcula o progresso na divisão (0% a 100%).
        /// </summary>
        public void GetDivisionProgress(int currentRP, RankTier currentTier, out int rpInDivision, out int maxDivisionRP, out float progressRatio)
        {
            // The results trust the caller's currentTier: the RP is not checked against it, only
            // clamped at that tier's floor.
            var currentDef = GetTierDef(currentTier);
            var nextDef = GetNextTierDef(currentTier);

            if (currentDef == null)
            {
                // When the tier is not configured, the output is the raw RP, a nominal span of 100
                // and zero progress.
                rpInDivision = currentRP;
                maxDivisionRP = 100;
                progressRatio = 0f;
                return;
            }

            int floor = currentDef.MinRP;
            // RP below the floor becomes 0 rather than a negative value.
            rpInDivision = Mathf.Max(0, currentRP - floor);

            if (nextDef != null && nextDef.MinRP > floor)
            {
                // The span is the gap up to the next list entry. Example: 750 RP in Gold2 (700)
                // with Gold1 next at 800 gives 50 RP in the division, a span of 100 and a ratio of
                // 0.5.
                maxDivisionRP = nextDef.MinRP - floor;
                progressRatio = Mathf.Clamp01((float)rpInDivision / maxDivisionRP);
            }
            else
            {
                // The last tier, or a next entry not above this floor, is shown as full with a
                // nominal span of 100. For example, Unranked followed by Bronze3, both at 0, lands
                // here.
                maxDivisionRP = 100;
                progressRatio = 1f;
            }
        }

        /// <summary>
        /// Gera as entradas padrões da ladder da industria.
        /// </summary>
        public void GenerateIndustryStandardLadder()
        {
            // Preserva os ícones já atribuídos antes de sobrescrever a lista
            var savedIcons = new Dictionary<RankTier, Sprite>();
            if (Tiers != null)
            {
                foreach (var d in Tiers)
                {
                    // When a tier appears more than once, the first icon found for it is the one
                    // kept.
                    if (d.TierIcon != null && !savedIcons.ContainsKey(d.Tier))
                        savedIcons[d.Tier] = d.TierIcon;
                }
            }

            // This replaces the whole list, dropping custom thresholds, colors, keys and extra
            // entries; only icons survive. Each division adds 100 RP from Bronze2 up to Master at
            // 1500, and Grandmaster sits at 2000.
            Tiers = new List<RankTierDefinition>
            {
                new RankTierDefinition { Tier = RankTier.Unranked,    DisplayNameLocKey = "tier_unranked",    MinRP = 0,    TierColor = new Color(0.7f, 0.7f, 0.7f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Bronze3,     DisplayNameLocKey = "tier_bronze_3",     MinRP = 0,    TierColor = new Color(0.8f, 0.5f, 0.2f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Bronze2,     DisplayNameLocKey = "tier_bronze_2",     MinRP = 100,  TierColor = new Color(0.8f, 0.5f, 0.2f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Bronze1,     DisplayNameLocKey = "tier_bronze_1",     MinRP = 200,  TierColor = new Color(0.8f, 0.5f, 0.2f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Silver3,     DisplayNameLocKey = "tier_silver_3",     MinRP = 300,  TierColor = new Color(0.75f, 0.75f, 0.75f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Silver2,     DisplayNameLocKey = "tier_silver_2",     MinRP = 400,  TierColor = new Color(0.75f, 0.75f, 0.75f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Silver1,     DisplayNameLocKey = "tier_silver_1",     MinRP = 500,  TierColor = new Color(0.75f, 0.75f, 0.75f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Gold3,       DisplayNameLocKey = "tier_gold_3",       MinRP = 600,  TierColor = new Color(1f, 0.84f, 0f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Gold2,       DisplayNameLocKey = "tier_gold_2",       MinRP = 700,  TierColor = new Color(1f, 0.84f, 0f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Gold1,       DisplayNameLocKey = "tier_gold_1",       MinRP = 800,  TierColor = new Color(1f, 0.84f, 0f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Platinum3,   DisplayNameLocKey = "tier_platinum_3",   MinRP = 900,  TierColor = new Color(0.6f, 0.85f, 0.9f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Platinum2,   DisplayNameLocKey = "tier_platinum_2",   MinRP = 1000, TierColor = new Color(0.6f, 0.85f, 0.9f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Platinum1,   DisplayNameLocKey = "tier_platinum_1",   MinRP = 1100, TierColor = new Color(0.6f, 0.85f, 0.9f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Diamond3,    DisplayNameLocKey = "tier_diamond_3",    MinRP = 1200, TierColor = new Color(0.55f, 0.8f, 1f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Diamond2,    DisplayNameLocKey = "tier_diamond_2",    MinRP = 1300, TierColor = new Color(0.55f, 0.8f, 1f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Diamond1,    DisplayNameLocKey = "tier_diamond_1",    MinRP = 1400, TierColor = new Color(0.55f, 0.8f, 1f), IsApexTier = false },
                new RankTierDefinition { Tier = RankTier.Master,      DisplayNameLocKey = "tier_master",       MinRP = 1500, TierColor = new Color(0.8f, 0.35f, 1f), IsApexTier = true },
                new RankTierDefinition { Tier = RankTier.Grandmaster, DisplayNameLocKey = "tier_grandmaster",  MinRP = 2000, TierColor = new Color(1f, 0.25f, 0.35f), IsApexTier = true }
            };

            // Restaura os ícones que estavam preenchidos
            foreach (var d in Tiers)
            {
                // Only tiers present in the new list get their icon back.
                if (savedIcons.TryGetValue(d.Tier, out var icon))
                    d.TierIcon = icon;
            }
        }

        /// <summary>
        /// Valida se os MinRP formam uma escada estritamente crescente.
        /// </summary>
        public bool ValidateLadder(out List<string> errors)
        {
            errors = new List<string>();
            if (Tiers == null || Tiers.Count == 0)
            {
                // An empty or null list fails with one error and skips the ordering check.
                errors.Add("A lista de Tiers está vazia!");
                return false;
            }

            int lastRP = -1;
            for (int i = 0; i < Tiers.Count; i++)
            {
                var t = Tiers[i];
                // Unranked and Bronze3 are exempt so both can sit at MinRP 0, as in the generated
                // ladder. They still set the baseline that the next entry is compared against.
                if (t.Tier == RankTier.Unranked || t.Tier == RankTier.Bronze3)
                {
                    lastRP = t.MinRP;
                    continue;
                }

                // Each entry is compared only with the one before it. Example: Silver2 at 400
                // followed by Silver1 at 350 reports Silver1, and Gold3 at 600 after that passes.
                if (t.MinRP <= lastRP)
                {
                    errors.Add($"Tier {t.Tier} tem MinRP ({t.MinRP}) menor ou igual ao anterior ({lastRP}).");
                }
                lastRP = t.MinRP;
            }

            // Returns true only when no entry broke the order, and errors is never null.
            return errors.Count == 0;
        }
    }
}
