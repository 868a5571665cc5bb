using UnityEngine;
using System;
using System.Collections.Generic;
using Forge.Core.Interaction;
using Forge.Core.Logic;
using Forge.Core.InputManagement;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Sistema centralizado de interação (hover detection).
    /// Usa a distância do raio da câmera para empilhamento 3D.
    /// </summary>
    public class InteractionSystem : MonoBehaviour
    {
        public static InteractionSystem Instance { get; private set; }
        
        // Registro de units (suporte para múltiplas units)
        private List<UnitInteractionController> _registeredUnits = new();
        private List<NonUnitInteractionController> _registeredNonUnits = new();
        private UnitInteractionController _hoveredUnit;
        private NonUnitInteractionController _hoveredNonUnit;
        
        // Propriedades públicas
        public UnitInteractionController HoveredUnit => _hoveredUnit;
        public NonUnitInteractionController HoveredNonUnit => _hoveredNonUnit;
        
        // Eventos
        public event Action<UnitInteractionController> OnHoveredUnitChanged;
        public event Action<NonUnitInteractionController> OnHoveredNonUnitChanged;
        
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
        /// Registra uma unit para detecção de hover.
        /// </summary>
        public void Register(UnitInteractionController unit)
        {
            if (!_registeredUnits.Contains(unit))
            {
                _registeredUnits.Add(unit);
            }
        }
        
        /// <summary>
        /// Remove uma unit da detecção.
        /// </summary>
        public void Unregister(UnitInteractionController unit)
        {
            if (_registeredUnits.Contains(unit))
            {
                _registeredUnits.Remove(unit);
            }
        }
        
        /// <summary>
        /// Registra um non-unit (spell) para detecção de hover.
        /// </summary>
        public void RegisterNonUnit(NonUnitInteractionController nonUnit)
        {
            if (!_registeredNonUnits.Contains(nonUnit))
            {
                _registeredNonUnits.Add(nonUnit);
            }
        }
        
        /// <summary>
        /// Remove um non-unit da detecção.
        /// </summary>
        public void UnregisterNonUnit(NonUnitInteractionController nonUnit)
        {
            if (_registeredNonUnits.Contains(nonUnit))
            {
                _registeredNonUnits.Remove(nonUnit);
            }
        }
        
        // ═══════════════════════════════════════════════════
        // HOVER DETECTION
        // ═══════════════════════════════════════════════════
        
        private void Update()
        {
            UpdateHoverDetection();
        }
        
        private void UpdateHoverDetection()
        {
            var input = InputReader.Instance;
            
            // Sem input reader ou usando gamepad = sem hover por mouse
            if (input == null || input.IsUsingGamepad)
            {
                if (_hoveredUnit != null || _hoveredNonUnit != null)
                {
                    _hoveredUnit = null;
                    _hoveredNonUnit = null;
                    OnHoveredUnitChanged?.Invoke(null);
                    OnHoveredNonUnitChanged?.Invoke(null);
                }
                return;
            }
            
            if (Camera.main == null) return;
            
            // Posição do ponteiro em coordenadas de tela
            Vector2 pointerPosition = input.GetPointerPosition();
            
            Ray ray = Camera.main.ScreenPointToRay(pointerPosition);

            // Encontra unit mais próxima pela câmera (menor distância)
            // Convenção 3D: valor MENOR = mais próximo = cima
            float closestDistance = float.MaxValue;
            UnitInteractionController closestUnit = null;

            foreach (var unit in _registeredUnits)
            {
                if (unit == null || !unit.gameObject.activeInHierarchy) continue;
                
                if (IsRayHittingBounds(ray, unit.gameObject, out float dist))
                {
                    // Menor distância = mais perto da câmera
                    if (dist < closestDistance)
                    {
                        closestDistance = dist;
                        closestUnit = unit;
                    }
                }
            }
            
            // Encontra non-unit mais próxima pela câmera (menor distância)
            NonUnitInteractionController closestNonUnit = null;

            foreach (var nonUnit in _registeredNonUnits)
            {
                if (nonUnit == null || !nonUnit.gameObject.activeInHierarchy) continue;
                
                if (IsRayHittingBounds(ray, nonUnit.gameObject, out float dist))
                {
                    // Menor distância = mais perto da câmera
                    if (dist < closestDistance)
                    {
                        closestDistance = dist;
                        closestNonUnit = nonUnit;
                        closestUnit = null; // Non-unit tem prioridade se mais perto
                    }
                }
            }
            
            // Atualiza hover unit
            if (_hoveredUnit != closestUnit)
            {
                _hoveredUnit = closestUnit;
                OnHoveredUnitChanged?.Invoke(closestUnit);
            }
            
            // Atualiza hover non-unit
            if (_hoveredNonUnit != closestNonUnit)
            {
                _hoveredNonUnit = closestNonUnit;
                OnHoveredNonUnitChanged?.Invoke(closestNonUnit);
            }
        }
        
        // Retorna a distância do hit ao longo do raio (valor maior = mais profundo)
        private bool IsRayHittingBounds(Ray ray, GameObject target, out float distance)
        {
            distance = float.MaxValue;
            
            // Tenta SpriteRenderer primeiro (mais preciso)
            var sr = target.GetComponentInChildren<SpriteRenderer>();
            if (sr != null)
            {
                Bounds b = sr.bounds;
                b.Expand(0.2f); // Slop para área clicável generosa
                if (b.IntersectRay(ray, out float dist))
                {
                    distance = dist;
                    return true;
                }
            }
            
            // Tenta outros renderers
            var renderer = target.GetComponentInChildren<Renderer>();
            if (renderer != null && renderer != sr)
            {
                Bounds b = renderer.bounds;
                b.Expand(0.2f);
                if (b.IntersectRay(ray, out float dist))
                {
                    distance = dist;
                    return true;
                }
            }
            
            // Tenta colliders
            var col = target.GetComponentInChildren<Collider>();
            if (col != null)
            {
                Bounds b = col.bounds;
                b.Expand(0.2f);
                if (b.IntersectRay(ray, out float dist))
                {
                    distance = dist;
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Retorna true se está focando nesta unit.
        /// </summary>
        public bool IsHovering(UnitInteractionController unit)
        {
            return _hoveredUnit == unit;
        }
        
        /// <summary>
        /// Retorna true se está focando neste non-unit.
        /// </summary>
        public bool IsHoveringNonUnit(NonUnitInteractionController nonUnit)
        {
            return _hoveredNonUnit == nonUnit;
        }
    }
}
