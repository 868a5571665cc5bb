using UnityEngine;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Evolution;
using Forge.Core.InputManagement;

namespace Forge.Core.Interaction.Handlers
{
    /// <summary>
    /// Handler para lógica de drag & drop.
    /// Encapsula detecção de merge, slots, e validações de posição.
    /// </summary>
    public class DragLogicHandler
    {
        // Referências
        private readonly Transform _transform;
        private readonly UnitInteractionController _controller;
        
        // Configuração
        private readonly float _hoverHeight;
        private readonly float _groundY;
        private readonly LayerMask _groundLayer;
        
        // Estado interno
        private Vector3 _dragOffset;
        private Vector3 _targetPosition;
        private BenchSlot _originSlot;
        private BenchSlot _reservedSlot;
        
        // Propriedades públicas
        public Vector3 TargetPosition => _targetPosition;
        public BenchSlot OriginSlot => _originSlot;
        public bool IsOverValidMerge { get; private set; }
        public bool IsOverInvalidMerge { get; private set; }
        
        public DragLogicHandler(
            Transform transform, 
            UnitInteractionController controller,
            float hoverHeight, 
            float groundY, 
            LayerMask groundLayer)
        {
            _transform = transform;
            _controller = controller;
            _hoverHeight = hoverHeight;
            _groundY = groundY;
            _groundLayer = groundLayer;
            _targetPosition = GetGroundPosition(transform.position);
        }
        
        /// <summary>
        /// Inicia o drag, calculando o offset do mouse.
        /// </summary>
        public void StartDrag(BenchSlot currentSlot)
        {
            _originSlot = currentSlot;
            
            // Calcula offset do mouse para não "pular" ao começar o drag
            if (TryGetGroundIntersection(out Vector3 hit, _transform.position.y))
            {
                _dragOffset = new Vector3(
                    _transform.position.x - hit.x, 
                    0, 
                    _transform.position.z - hit.z
                );
            }
            else
            {
                _dragOffset = Vector3.zero;
            }
        }
        
        /// <summary>
        /// Retorna a posição no chão para retornar após drag falhar.
        /// </summary>
        public Vector3 GetOriginPosition()
        {
            if (_originSlot != null)
            {
                return GetGroundPosition(_originSlot.transform.position);
            }
            return GetGroundPosition(_transform.position);
        }
        
        /// <summary>
        /// Atualiza a posição baseada no input e detecta merge.
        /// </summary>
        public void UpdatePosition()
        {
            if (!TryGetGroundIntersection(out Vector3 hit, _hoverHeight)) return;
            
            _targetPosition = new Vector3(
                hit.x + _dragOffset.x, 
                _hoverHeight, 
                hit.z + _dragOffset.z
            );
            
            Vector3 floorPos = GetGroundPosition(_targetPosition);
            
            // Atualiza visual de hover dos slots
            BenchManager.Instance?.UpdateHoverVisuals(_controller, floorPos);
            
            // Gerencia reserva de slot
            UpdateSlotReservation(floorPos);
            
            // Detecta hover sobre alvo de merge
            UpdateMergeDetection(floorPos);
        }
        
        /// <summary>
        /// Gerencia a reserva de slot durante o drag.
        /// </summary>
        private void UpdateSlotReservation(Vector3 floorPos)
        {
            if (BenchManager.Instance == null) return;
            
            BenchSlot hoveredSlot = BenchManager.Instance.GetValidDropSlot(floorPos);
            
            if (hoveredSlot != _reservedSlot)
            {
                ReleaseReservation();
                if (hoveredSlot != null && hoveredSlot != _originSlot)
                {
                    if (BenchManager.Instance.TryReserveSlot(hoveredSlot, _controller))
                        _reservedSlot = hoveredSlot;
                }
            }
        }
        
        /// <summary>
        /// Detecta se está sobre um alvo de merge válido ou inválido.
        /// </summary>
        private void UpdateMergeDetection(Vector3 floorPos)
        {
            if (BenchManager.Instance == null)
            {
                IsOverValidMerge = false;
                IsOverInvalidMerge = false;
                return;
            }
            
            var result = BenchManager.Instance.ValidateMerge(_controller, floorPos);
            IsOverValidMerge = result.CanMerge;
            IsOverInvalidMerge = !result.CanMerge && result.FailReason != EvolutionSystem.MergeFailReason.NullEntity;
        }
        
        /// <summary>
        /// Executa a lógica de drop e retorna o resultado.
        /// </summary>
        public DropOutcome ProcessDrop()
        {
            BenchManager.Instance?.ResetAllVisuals();
            Vector3 floorPos = GetGroundPosition(_transform.position);
            
            var result = new DropOutcome { Result = DropResult.Failed };
            
            // 1. Verificar merge
            var mergeResult = BenchManager.Instance?.ValidateMerge(_controller, floorPos);
            if (mergeResult.HasValue && mergeResult.Value.CanMerge)
            {
                if (BenchManager.Instance.TryMerge(_controller, floorPos))
                {
                    ReleaseReservation();
                    _originSlot = null;
                    result.Result = DropResult.Merged;
                    return result;
                }
            }
            
            // 2. Verificar slot vazio
            BenchSlot validSlot = BenchManager.Instance?.GetValidDropSlot(floorPos);
            if (validSlot != null)
            {
                if (BenchManager.Instance.TryOccupySlot(_controller, validSlot, out var displacedUnit))
                {
                    ReleaseReservation();
                    
                    // Se deslocou uma unidade
                    if (displacedUnit != null && _originSlot != null && _originSlot != validSlot)
                    {
                        Vector3 originPos = GetGroundPosition(_originSlot.transform.position);
                        displacedUnit.ForceMoveToPosition(originPos);
                    }
                    
                    result.Result = DropResult.SlotOccupied;
                    result.TargetSlot = validSlot;
                    result.DisplacedUnit = displacedUnit;
                    result.FinalPosition = GetGroundPosition(validSlot.transform.position);
                    _originSlot = null;
                    return result;
                }
                else
                {
                    // Ocupado mas não pôde deslocar
                    result.Result = DropResult.InvalidMerge;
                    result.FinalPosition = GetReturnPosition();
                    return result;
                }
            }
            
            // 3. Drop inválido
            result.Result = DropResult.InvalidPosition;
            result.FinalPosition = GetReturnPosition();
            return result;
        }
        
        /// <summary>
        /// Retorna a posição para onde a unidade deve voltar após drop inválido.
        /// </summary>
        public Vector3 GetReturnPosition()
        {
            if (_originSlot != null)
                return GetGroundPosition(_originSlot.transform.position);
            
            // Fallback: tenta recuperar do BenchManager
            BenchSlot managerSlot = BenchManager.Instance?.GetSlotForUnit(_controller);
            if (managerSlot != null)
                return GetGroundPosition(managerSlot.transform.position);
            
            return GetGroundPosition(_transform.position);
        }
        
        /// <summary>
        /// Libera a reserva de slot atual.
        /// </summary>
        public void ReleaseReservation()
        {
            if (_reservedSlot != null)
            {
                BenchManager.Instance?.ReleaseReservation(_reservedSlot, _controller);
                _reservedSlot = null;
            }
        }
        
        /// <summary>
        /// Limpa o slot de origem (quando unidade é colocada em novo slot).
        /// </summary>
        public void ClearOriginSlot()
        {
            _originSlot = null;
        }
        
        /// <summary>
        /// Calcula a posição no chão (Y fixo).
        /// </summary>
        public Vector3 GetGroundPosition(Vector3 pos)
        {
            return new Vector3(pos.x, _groundY, pos.z);
        }
        
        /// <summary>
        /// Define posição target externamente (ex: snap).
        /// </summary>
        public void SetTargetPosition(Vector3 pos)
        {
            _targetPosition = pos;
        }
        
        /// <summary>
        /// Calcula a interseção do input com o plano do chão.
        /// </summary>
        public bool TryGetGroundIntersection(out Vector3 hitPos, float? planeHeight = null)
        {
            hitPos = Vector3.zero;
            var input = InputReader.Instance;
            
            if (input == null || Camera.main == null) return false;
            if (input.IsUsingGamepad) return false;
            
            float height = planeHeight ?? _groundY;
            Ray ray = Camera.main.ScreenPointToRay(input.GetPointerPosition());
            Plane plane = new Plane(Vector3.up, new Vector3(0, height, 0));
            
            if (plane.Raycast(ray, out float dist))
            {
                Vector3 potential = ray.GetPoint(dist);
                
                // Sanity check: Verify if there is ground beneath to avoid hovering over void
                Ray downRay = new Ray(new Vector3(potential.x, _groundY + 5f, potential.z), Vector3.down);
                if (Physics.Raycast(downRay, out RaycastHit hit, 10f, _groundLayer))
                {
                    if (Mathf.Abs(hit.point.y - _groundY) < 0.5f)
                    {
                        hitPos = potential;
                        return true;
                    }
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Reseta estado de merge.
        /// </summary>
        public void ResetMergeState()
        {
            IsOverValidMerge = false;
            IsOverInvalidMerge = false;
        }
        
        /// <summary>
        /// Outcome do processamento de drop.
        /// </summary>
        public struct DropOutcome
        {
            public DropResult Result;
            public BenchSlot TargetSlot;
            public UnitInteractionController DisplacedUnit;
            public Vector3 FinalPosition;
        }
        
        public enum DropResult
        {
            Merged,
            SlotOccupied,
            InvalidMerge,
            InvalidPosition,
            Failed
        }
    }
}
