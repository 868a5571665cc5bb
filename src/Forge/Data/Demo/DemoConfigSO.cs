using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Data;
using Forge.Core.Data.HonorMode;
using Forge.Core.Data.Quests;
using Forge.Core.Systems.Synergy;

namespace Forge.Core.Data.Demo
{
    /// <summary>
    /// SO de configuração de modo de edição e block-lists de demo.
    /// </summary>
    [CreateAssetMenu(fileName = "DemoConfig", menuName = "Forge/Demo/Demo Config", order = 0)]
    public class DemoConfigSO : ScriptableObject
    {
        [Header("Edition Mode")]
        public GameEditionMode CurrentMode = GameEditionMode.Full;

        [Header("Quest Allow-list (Demo Only)")]
        [Tooltip("Quests disponíveis na demo. Quests fora desta lista ficam bloqueadas.")]
        public QuestSO[] AllowedQuests;

        [Header("Blocked Content (Demo Only)")]
        [Tooltip("Sempre exibir painel de thanks ao final da partida para testes")]
        public bool AlwaysShowThanksPanelForTesting;

        [Tooltip("Fases bloqueadas manualmente (block-list)")]
        public HonorLevelConfigSO[] BlockedLevels;

        [Tooltip("Unidades extras bloqueadas (block-list)")]
        public UnitStatsSO[] BlockedUnits;

        [Tooltip("Sinergias bloqueadas (block-list)")]
        public SynergyDefinitionSO[] BlockedSynergies;

        // ===== Caches internos =====
        private HashSet<string> _allowedQuestIds;
        private HashSet<string> _blockedLevelIds;
        private HashSet<string> _blockedUnitIds;
        private HashSet<string> _blockedSynergyIds;
        private bool _isCacheBuilt;

        /// <summary>True quando o modo de edição não é a versão Full.</summary>
        public bool IsActive => CurrentMode != GameEditionMode.Full;

        // ===== Lifecycle =====
        private void OnEnable()
        {
            _isCacheBuilt = false;
        }

        private void OnValidate()
        {
            _isCacheBuilt = false;
        }

        // ===== Cache builder (public para testes explícitos) =====
        public void RebuildCache()
        {
            _allowedQuestIds = new HashSet<string>();
            if (AllowedQuests != null)
                foreach (var q in AllowedQuests)
                    if (q != null && !string.IsNullOrEmpty(q.QuestId))
                        _allowedQuestIds.Add(q.QuestId);

            _blockedLevelIds = new HashSet<string>();
            if (BlockedLevels != null)
                foreach (var l in BlockedLevels)
                    if (l != null && !string.IsNullOrEmpty(l.LevelName))
                        _blockedLevelIds.Add(l.LevelName);

            _blockedUnitIds = new HashSet<string>();
            if (BlockedUnits != null)
                foreach (var u in BlockedUnits)
                    if (u != null && !string.IsNullOrEmpty(u.SpeciesId))
                        _blockedUnitIds.Add(u.SpeciesId);

            _blockedSynergyIds = new HashSet<string>();
            if (BlockedSynergies != null)
                foreach (var s in BlockedSynergies)
                    if (s != null && !string.IsNullOrEmpty(s.SynergyId))
                        _blockedSynergyIds.Add(s.SynergyId);

            _isCacheBuilt = true;
        }

        // ===== Cache accessor — lazy build =====
        private void EnsureCache()
        {
            if (!_isCacheBuilt)
                RebuildCache();
        }

        // ===== Query API =====

        /// <summary>
        /// Retorna true se a quest é permitida na demo.
        /// Quando IsActive == false (Full), retorna true para todas as quests.
        /// </summary>
        public bool IsQuestAllowed(QuestSO quest)
        {
            if (!IsActive) return true;
            if (quest == null || string.IsNullOrEmpty(quest.QuestId)) return false;
            EnsureCache();
            return _allowedQuestIds.Contains(quest.QuestId);
        }

        /// <summary>
        /// Retorna true se a unidade está bloqueada por block-list manual.
        /// Quando IsActive == false (Full), retorna false (nada bloqueado).
        /// </summary>
        public bool IsUnitBlocked(UnitStatsSO unit)
        {
            if (!IsActive) return false;
            if (unit == null || string.IsNullOrEmpty(unit.SpeciesId)) return false;
            EnsureCache();
            return _blockedUnitIds.Contains(unit.SpeciesId);
        }

        /// <summary>
        /// Retorna true se a receita de evolução está bloqueada.
        /// Herda bloqueio do ResultStats: se ResultStats está bloqueado, a receita está bloqueada.
        /// </summary>
        public bool IsRecipeBlocked(EvolutionRecipeSO recipe)
        {
            if (!IsActive) return false;
            if (recipe == null || recipe.ResultStats == null) return false;
            return IsUnitBlocked(recipe.ResultStats);
        }

        /// <summary>
        /// Retorna true se a fase/level está bloqueada.
        /// Checa: block-list na lista BlockedLevels + se pré-req (RequireQuestCompleted ou
        /// RequirePreviousMapDifficulty) aponta pra conteúdo bloqueado.
        /// </summary>
        public bool IsLevelBlocked(HonorLevelConfigSO level)
        {
            if (!IsActive) return false;
            if (level == null || string.IsNullOrEmpty(level.LevelName)) return false;

            EnsureCache();

            // Checar block-list direta
            if (_blockedLevelIds.Contains(level.LevelName)) return true;

            // Auto-derivação por pré-requisito RequireQuestCompleted
            if (level.UnlockCondition == LevelUnlockConditionType.RequireQuestCompleted
                && !string.IsNullOrEmpty(level.RequiredQuestId))
            {
                EnsureCache();
                // Se a quest exigida não está na allow-list, este level fica bloqueado
                if (!_allowedQuestIds.Contains(level.RequiredQuestId))
                    return true;
            }

            // Auto-derivação RequirePreviousMapDifficulty (recursivo)
            if (level.UnlockCondition == LevelUnlockConditionType.RequirePreviousMapDifficulty
                && level.RequiredMap != null)
            {
                if (IsLevelBlocked(level.RequiredMap))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Retorna true se a sinergia está bloqueada pela block-list.
        /// </summary>
        public bool IsSynergyBlocked(SynergyDefinitionSO synergy)
        {
            if (!IsActive) return false;
            if (synergy == null || string.IsNullOrEmpty(synergy.SynergyId)) return false;

            EnsureCache();
            return _blockedSynergyIds.Contains(synergy.SynergyId);
        }
    }
}
