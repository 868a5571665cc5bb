using System;
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems.Evolution;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Controller que gerencia o sistema de Card Merge.
    /// Responsável por:
    /// - Detectar quando carta está sobre unidade
    /// - Validar merge possível
    /// - Executar merge
    /// - Controlar visual feedback (aura de merge)
    /// </summary>
    public class CardMergeController : MonoBehaviour
    {
        public static CardMergeController Instance { get; private set; }
        
        // OTIMIZAÇÃO: Estado de hover atual para evitar update contínuo
        private UnitEntity _currentHoverTarget = null;
        private bool _canMerge = false;

        /// <summary>
        /// Verifica se existe um alvo de merge válido sob hover.
        /// </summary>
        public bool HasValidMergeTarget()
        {
            return _currentHoverTarget != null && _canMerge;
        }

        /// <summary>
        /// Retorna o target atual ou null
        /// </summary>
        public UnitEntity GetCurrentMergeTarget()
        {
            // Só retorna o target se o merge for possível
            if (!_canMerge) 
                return null;

            return _currentHoverTarget;
        }
        
        // Eventos
        public event Action<UnitEntity, UnitStatsSO, bool> OnCardMergeHover; // targetUnit, cardStats, canMerge
        public event Action OnCardMergeHoverEnd;
        public event Action<UnitEntity, UnitStatsSO> OnCardMergeSuccess; // targetUnit, cardStats
        public event Action<string> OnCardMergeFailed; // razão
        
        // Configuração
        [Header("Detection")]
        [SerializeField] private float _mergeDetectionRadius = 1.5f;
        /// <summary>
        /// A mask of -1 includes every layer.
        /// </summary>
        [SerializeField] private LayerMask _unitLayer = -1;
        
        [Header("Visual Feedback")]
        [SerializeField] private Color _canMergeColor = new Color(0.2f, 1f, 0.4f, 0.8f);
        [SerializeField] private Color _cannotMergeColor = new Color(1f, 0.3f, 0.3f, 0.8f);
        
        private void Awake()
        {
            // A second instance destroys its whole GameObject, not just this component, and the
            // first stays as Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        
        /// <summary>
        /// Detecta se há unidade sob o ponto do mouse ao arrastar carta.
        /// </summary>
        public UnitEntity DetectMergeTarget(Vector3 worldPosition)
        {
            UnitEntity bestTarget = null;
            float closestDistance = float.MaxValue;

            // One unit can own several colliders in the sphere; the nearest unit by transform
            // position wins, and ties keep the first found.
            foreach (var collider in Physics.OverlapSphere(worldPosition, _mergeDetectionRadius, _unitLayer))
            {
                UnitEntity unit = collider.GetComponent<UnitEntity>();
                // Colliders on child objects resolve to the UnitEntity on a parent.
                if (unit == null) unit = collider.GetComponentInParent<UnitEntity>();
                // Only living player units can be merge targets.
                if (unit != null && !unit.IsDead && unit.Team == Team.Player)
                {
                    float dist = Vector3.Distance(worldPosition, unit.transform.position);
                    if (dist < closestDistance)
                    {
                        closestDistance = dist;
                        bestTarget = unit;
                    }
                }
            }

            // Null when no valid unit is within the radius.
            return bestTarget;
        }
        
        /// <summary>
        /// OTIMIZAÇÃO: Atualiza hover - só ativa efeito quando target muda.
        /// Previne update contínuo de aura a 60fps.
        /// </summary>
        public void UpdateCardHover(Vector3 worldPosition, UnitStatsSO cardStats)
        {
            // Validation runs only when the detected unit changes, so a different card over the
            // same unit keeps the earlier result until ClearHover or a target change.
            var detectedUnit = DetectMergeTarget(worldPosition);
            
            // OPTIMIZATION: Only update if target changed
            if (detectedUnit != _currentHoverTarget)
            {
                // Desativa hover anterior
                if (_currentHoverTarget != null)
                {
                    _currentHoverTarget.SetMergeHoverAura(false, true);
                    OnCardMergeHoverEnd?.Invoke();
                    _canMerge = false;
                }
                
                // The target is stored even with null cardStats, leaving _canMerge false so
                // HasValidMergeTarget reports no target.
                _currentHoverTarget = detectedUnit;
                
                if (detectedUnit != null && cardStats != null)
                {
                    var result = EvolutionSystem.ValidateCardMerge(detectedUnit, cardStats);
                    _canMerge = result.CanMerge;
                    
                    // Aplica a aura com a cor correta
                    detectedUnit.SetMergeHoverAura(true, result.CanMerge);
                    OnCardMergeHover?.Invoke(detectedUnit, cardStats, result.CanMerge);
                }
            }
            // If target unchanged, do NOTHING (effect already applied)
        }
        
        /// <summary>
        /// Finaliza hover e desativa visual.
        /// </summary>
        public void ClearHover()
        {
            if (_currentHoverTarget != null)
            {
                _currentHoverTarget.SetMergeHoverAura(false, true);
                OnCardMergeHoverEnd?.Invoke();
                _currentHoverTarget = null;
                _canMerge = false;
            }
        }
        
        /// <summary>
        /// Tenta executar merge com a carta.
        /// </summary>
        public bool TryCardMerge(Vector3 worldPosition, UnitStatsSO cardStats, bool isShiny = false, SavedUnit cardState = null)
        {
            // Detection is redone here instead of reusing hover state, so the drop point decides
            // the target even if the last hover differed.
            var detectedUnit = DetectMergeTarget(worldPosition);
            
            if (detectedUnit == null)
            {
                // An empty drop point fails silently, without OnCardMergeFailed or floating text.
                return false;
            }
            
            var result = EvolutionSystem.ValidateCardMerge(detectedUnit, cardStats);
            
            if (!result.CanMerge)
            {
                OnCardMergeFailed?.Invoke(result.Reason);
                
                // Floating Text de Falha no Mundo 3D
                if (Forge.View.UI.FloatingTextManager.Instance != null)
                {
                    Forge.View.UI.FloatingTextManager.Instance.SpawnMergeFailText(
                        detectedUnit.transform.position + Vector3.up * 1.5f, 
                        result.Reason);
                }
                
                return false;
            }
            
            // Se a carta for Shiny, ativa o sistema shiny na unidade alvo ANTES do absorb
            // para que o material seja atualizado corretamente durante a animação.
            if (isShiny)
            {
                detectedUnit.SetShiny(true);
            }
            
            // Execute merge
            ClearHover();
            detectedUnit.AbsorbCard(cardStats, cardState);
            OnCardMergeSuccess?.Invoke(detectedUnit, cardStats);
            return true;
        }
    }
}
