using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Abilities;
using Forge.Core.Localization;
using Forge.View.UI;

namespace Forge.Core.StatusEffects.VFX
{
    /// <summary>
    /// Sistema de VFX para efeitos de status em combate Forge.
    /// Conecta bonecos de unidades a partículas dinâmicas baseadas na sua escala.
    /// </summary>
    using Forge.Core.Enums;
    using Forge.Core.VFX;

    public class StatusEffectVFXSystem : MonoBehaviour
    {
        private static StatusEffectVFXSystem _instance;
        public static StatusEffectVFXSystem Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Object.FindFirstObjectByType<StatusEffectVFXSystem>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("[VFX] StatusEffectVFXSystem");
                        _instance = go.AddComponent<StatusEffectVFXSystem>();
                    }
                }
                return _instance;
            }
        }

        [SerializeField] private bool _debugMode = false;
        [Header("References")]
        [SerializeField] private VFXLibrary _library;

        // Cache de partículas ativas por unidade: Unit -> (StatusID -> Controller)
        private Dictionary<UnitEntity, Dictionary<string, VFXPrefabController>> _persistentPrefabs = new Dictionary<UnitEntity, Dictionary<string, VFXPrefabController>>();

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;

            if (_library == null)
                _library = Resources.Load<VFXLibrary>("Config/VFXLibrary");
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
        }

        private void Start()
        {
        }

        private void OnCombatEnded(bool playerWon)
        {
            ClearAll();
        }

        /// <summary>
        /// Limpa todas as auras de status de todas as unidades.
        /// </summary>
        public void ClearAll()
        {
            foreach (var unitMap in _persistentPrefabs.Values)
            {
                foreach (var controller in unitMap.Values)
                {
                    if (controller == null) continue;
                    
                    if (VFXPoolManager.Instance != null)
                        VFXPoolManager.Instance.Return(controller);
                    else
                        Destroy(controller.gameObject);
                }
            }
            _persistentPrefabs.Clear();

            if (_debugMode) Debug.Log("[StatusEffectVFXSystem] ClearAll executado.");
        }

        /// <summary>
        /// Chamado externamente pelo StatusEffectManager quando um status é aplicado.
        /// </summary>
        public void OnEffectAppliedExternal(UnitEntity unit, IStatusEffect effect)
        {
            if (unit == null || effect == null) return;

            // 1. Flash de aplicação (Burst vibrante)
            PlayApplicationFlash(unit, effect);

            // 2. Ativar aura persistente
            if (ShouldHavePersistentAura(effect))
            {
                AttachPersistentAura(unit, effect);
            }

            // 3. Feedback de texto flutuante
            PlayApplyFeedback(unit, effect);

            if (_debugMode) Debug.Log($"[VFX] Applied: {effect.EffectId} on {unit.name}");
        }

        /// <summary>
        /// Chamado externamente quando um status é removido.
        /// </summary>
        public void OnEffectRemovedExternal(UnitEntity unit, IStatusEffect effect)
        {
            if (unit == null || effect == null) return;

            RemovePersistentAura(unit, effect.EffectId);
            
            // Flash de expiração (Sutil)
            PlayExpirationFlash(unit, effect);

            if (_debugMode) Debug.Log($"[VFX] Removed: {effect.EffectId} from {unit.name}");
        }

        private bool ShouldHavePersistentAura(IStatusEffect effect)
        {
            if (effect.IsPermanent) return true;
            
            // Para Marked, queremos a aura enquanto durar
            if (effect.RemainingDuration > 0.5f) return true;

            return false;
        }

        private ElementType MapStatusToElement(StatusType type)
        {
            return type switch
            {
                StatusType.Burn => ElementType.Fire,
                StatusType.Poison => ElementType.Wood,
                StatusType.Freeze => ElementType.Water,
                StatusType.Stun => ElementType.Metal,
                StatusType.Regeneration => ElementType.Wood,
                StatusType.Slow => ElementType.Water,
                StatusType.Bleed => ElementType.Metal,
                StatusType.Shield => ElementType.Water,
                // Para Buffs/Debuffs Stats, normalmente o isBuff define se a aura é dourada ou púrpura,
                // mas nos servicos passamos o elemento. 
                // Stasis/Charm/Silence/Berserk podem ser Neutro ou algum elemento específico.
                _ => ElementType.None
            };
        }

        #region Persistent Aura

        private void AttachPersistentAura(UnitEntity unit, IStatusEffect effect)
        {
            // Prioridade de Cor: Usa a cor definida no efeito se disponível, senão usa o mapeamento padrão.
            // Para stats buff/debuff, o GetStatusColorHDR usará o fallback gold/purple.
            Color statusColor = GetStatusColorHDR(effect);
            float duration = effect.IsPermanent ? 999f : effect.RemainingDuration;

            // Se já existir, apenas atualiza (ex: refresh duration)
            if (_persistentPrefabs.TryGetValue(unit, out var unitMap) && unitMap.TryGetValue(effect.EffectId, out var existing))
            {
                existing.UpdateDuration(duration);
                return;
            }

            // Busca na Library dinamicamente baseada no StatusType
            if (_library != null && VFXPoolManager.Instance != null)
            {
                // Primeiro tenta pelo ID específico do status (ex: vfx_status_burn)
                string statusVfxId = $"vfx_status_{effect.StatusType.ToString().ToLower()}";
                VFXDefinition def = _library.GetById(statusVfxId);
                
                // Se não encontrar pelo ID do status, tenta pelo elemento (fallback antigo)
                if (def == null || def.MainPrefab == null)
                {
                    var element = MapStatusToElement(effect.StatusType);
                    if (element != ElementType.None)
                        def = _library.Get(element, VFXCategory.Status) ?? _library.Get(element, VFXCategory.Aura);
                    else
                        def = null;
                }

                if (def != null)
                {
                    Debug.Log($"[VFX] Found definition for Status {effect.StatusType}: {def.DefinitionId}");
                    var controller = VFXPoolManager.Instance.Get(def);
                    if (controller != null)
                    {
                        var playParams = VFXPlayParams.ForAura(unit.transform, def.BaseRange > 0 ? def.BaseRange : 3f, statusColor, duration);
                        controller.Play(playParams);
                        
                        if (!_persistentPrefabs.ContainsKey(unit))
                            _persistentPrefabs[unit] = new Dictionary<string, VFXPrefabController>();
                            
                        _persistentPrefabs[unit][effect.EffectId] = controller;
                    }
                    else
                    {
                        Debug.LogError($"[VFX] Failed to get controller for {def.DefinitionId} from pool!");
                    }
                }
                else
                {
                    Debug.LogWarning($"[VFX] No definition found for Status {effect.StatusType} with ID {statusVfxId}");
                }
            }
            else
            {
                Debug.LogWarning($"[VFX] Library or VFXPoolManager is null!");
            }
        }

        private void RemovePersistentAura(UnitEntity unit, string effectId)
        {
            if (_persistentPrefabs.TryGetValue(unit, out var unitMap))
            {
                if (unitMap.TryGetValue(effectId, out var controller))
                {
                    if (controller != null)
                    {
                        if (VFXPoolManager.Instance != null)
                            VFXPoolManager.Instance.Return(controller);
                        else
                            Destroy(controller.gameObject);
                    }
                    
                    unitMap.Remove(effectId);
                }

                if (unitMap.Count == 0)
                    _persistentPrefabs.Remove(unit);
            }
        }

        #endregion

        #region Visual Elements

        private void PlayApplicationFlash(UnitEntity unit, IStatusEffect effect)
        {
            // Flash desativado: partículas contínuas já fornecem o feedback visual.
        }

        private void PlayExpirationFlash(UnitEntity unit, IStatusEffect effect)
        {
            // Flash desativado: o desaparecimento das partículas já indica o fim do status.
        }

        #endregion

        #region Utils (Cores Neon Gamer - HDR)

        public Color GetStatusColorHDR(IStatusEffect effect)
        {
            return effect.StatusType switch
            {
                StatusType.Burn => new Color(1.15f, 0.35f, 0f, 0.72f),         // Laranja/Vermelho Neon
                StatusType.Poison => new Color(0.1f, 1.15f, 0.15f, 0.68f),     // Verde Neon
                StatusType.Freeze => new Color(0.15f, 0.8f, 1.15f, 0.70f),     // Ciano/Azul Neon
                StatusType.Stun => new Color(1.15f, 1.0f, 0f, 0.72f),          // Amarelo Relâmpago
                StatusType.Bleed => new Color(1.15f, 0.05f, 0.05f, 0.68f),     // Vermelho Sangue Neon
                StatusType.Shield => new Color(0.2f, 0.8f, 1.15f, 0.55f),      // Azul Cristal
                StatusType.Regeneration => new Color(0.1f, 1.15f, 0.25f, 0.65f), // Esmeralda Neon
                StatusType.Silence => new Color(1.15f, 0.1f, 1.15f, 0.68f),    // Magenta Cibernético
                StatusType.Berserk => new Color(1.2f, 0.1f, 0.1f, 0.72f),      // Vermelho Berserker
                StatusType.Charm => new Color(1.15f, 0.25f, 0.9f, 0.68f),      // Rosa Neon
                StatusType.Marked => new Color(1.15f, 0.1f, 0.1f, 0.8f),       // Vermelho Alvo (Debuff)
                StatusType.Slow => new Color(0.1f, 0.6f, 1.15f, 0.7f),         // Ciano Profundo
                _ => effect.IsBuff ? new Color(1.1f, 0.9f, 0.1f, 0.65f) : new Color(0.8f, 0.1f, 1.1f, 0.65f)
            };
        }

        private void PlayApplyFeedback(UnitEntity unit, IStatusEffect effect)
        {
            if (FloatingTextManager.Instance != null && unit != null)
            {
                string content = effect.EffectId.Loc(); // Extension method from LocalizationExtensions
                Color color = effect.IsBuff ? new Color(0.5f, 1f, 0.6f) : new Color(1f, 0.4f, 0.4f);
                FloatingTextManager.Instance.SpawnText(content, unit.transform.position + Vector3.up * 1.5f, color, 1.2f);
            }
        }

        #endregion
    }
}
