using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Effects;
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Logic.Handlers
{
    /// <summary>
    /// Handles unit movement logic including approaching targets, retreating, and rotation.
    /// </summary>
    public class UnitMovementHandler
    {
        private const float SEPARATION_RADIUS = 1.7f;
        private const float SEPARATION_MAX_FORCE = 1.2f;
        private const float ROTATION_SPEED = 12f;
        private const float MOVE_THRESHOLD = 0.001f;

        // Orbital circling - каждый союзник вокруг цели занимает свою позицию
        private const float ORBITAL_SPREAD_RADIUS = 1.3f; // Базовое смещение от цели
        private const float ORBITAL_BLEND_SPEED = 3f;

        private readonly UnitEntity _owner;
        private readonly Transform _transform;
        private readonly Rigidbody _rigidbody;
        
        private Vector3 _lastPosition;
        private bool _isMoving;
        private float _stationaryTime;

        // Orbital position
        private float _orbitalAngle;
        
        public bool IsMoving => _isMoving;
        private float _targetOrbitalAngle;

        public UnitMovementHandler(UnitEntity owner, Transform transform, Rigidbody rigidbody, float separationRadius, float separationForce, float moveThreshold)
        {
            _owner = owner;
            _transform = transform;
            _rigidbody = rigidbody;
            if (_rigidbody != null)
                _rigidbody.isKinematic = true;
            _lastPosition = transform.position;
        }

        public void Reset()
        {
            _isMoving = false;
            _lastPosition = _transform.position;
            _orbitalAngle = 0f;
            _targetOrbitalAngle = 0f;
            StopMovement();
        }

        public void OnBattleStart()
        {
            _lastPosition = _transform.position;
        }

        /// <summary>
        /// Move towards a target, stopping at attack range.
        /// Uses orbital positioning: each ally gets assigned a unique angle around the target.
        /// </summary>
        public void MoveTowards(Transform target, UnitStatsSO stats, EvolutionStage stage, Team team)
        {
            if (target == null) return;

            Vector3 currentPos = _transform.position;
            Vector3 targetPos = GetOrbitalDestination(target, team);
            Vector3 toOrbital = targetPos - currentPos;
            toOrbital.y = 0f;
            
            if (toOrbital.sqrMagnitude < MOVE_THRESHOLD) return;

            Vector3 moveDirection = toOrbital.normalized;
            
            // Ally Separation Force
            Vector3 separation = CalculateAllySeparation(team);
            Vector3 combinedDirection = moveDirection + separation;
            combinedDirection.y = 0f;

            if (combinedDirection.sqrMagnitude < MOVE_THRESHOLD)
            {
                combinedDirection = moveDirection;
            }

            ApplyMovement(combinedDirection.normalized, stats, stage);
            
            // Rotate TOWARDS target (not orbital position) so units look at their enemy
            Vector3 facingDir = (target.position - currentPos).normalized;
            UpdateFacing(facingDir);
        }

        /// <summary>
        /// Move away from target (for retreating).
        /// </summary>
        public void MoveAwayFrom(Transform target, UnitStatsSO stats, EvolutionStage stage, Team team)
        {
            if (target == null) return;

            Vector3 currentPos = _transform.position;
            Vector3 targetPos = target.position;
            Vector3 toTarget = currentPos - targetPos;
            toTarget.y = 0f;
            
            if (toTarget.sqrMagnitude < MOVE_THRESHOLD)
            {
                toTarget = _transform.forward;
            }

            Vector3 moveDirection = toTarget.normalized;
            Vector3 separation = CalculateAllySeparation(team);
            Vector3 combinedDirection = moveDirection + separation;
            combinedDirection.y = 0f;

            if (combinedDirection.sqrMagnitude < MOVE_THRESHOLD)
            {
                combinedDirection = moveDirection;
            }

            ApplyMovement(combinedDirection.normalized, stats, stage);
            UpdateFacing(toTarget.normalized);
        }

        /// <summary>
        /// Вычисляет орбитальную позицию для юнита вокруг цели атаки.
        /// Юнит укладывается в сторону своей команды, чтобы союзники стояли по бокам,
        /// а не перегораживали линию огня друг другу.
        /// </summary>
        private Vector3 GetOrbitalDestination(Transform target, Team team)
        {
            if (target == null || EngagementManager.Instance == null)
            {
                return target != null ? target.position : _transform.position;
            }

            // Найти цель-юнит
            UnitEntity targetEntity = target.GetComponent<UnitEntity>();
            if (targetEntity == null) return target.position;

            // Получить наш слот атаки от EngagementManager
            EngagementManager.Instance.GetAttackerSlotInfo(_owner, targetEntity, out int slotIndex, out int totalSlots);
            
            if (totalSlots <= 1 || slotIndex < 0)
            {
                return target.position; // Единственный атакующий — прямо к цели
            }

            // Угловой интервал между слотами, зависит от количества союзников
            float angleStep = totalSlots > 1 ? Mathf.Min(360f / totalSlots, 50f) : 0f;
            float baseAngle = -(totalSlots - 1) * angleStep / 2f; // Центрировать
            float assignedAngle = baseAngle + slotIndex * angleStep;

            // Вычислить сторону "спины" для команды
            Vector3 backDirection = team == Team.Player ? Vector3.back : Vector3.forward;
            
            // Плавный переход к целевому слоту
            _targetOrbitalAngle = assignedAngle;
            _orbitalAngle = Mathf.LerpAngle(_orbitalAngle, _targetOrbitalAngle, ORBITAL_BLEND_SPEED * Time.deltaTime);
            Vector3 offsetDir = Quaternion.Euler(0f, _orbitalAngle, 0f) * backDirection;
            
            // Дистанция от центра цели:
            float offsetDist = ORBITAL_SPREAD_RADIUS;
            if (_owner.Stats != null)
            {
                // Дальние юниты стоят чуть дальше, ближние — вплотную
                offsetDist = _owner.Stats.IsRanged 
                    ? Mathf.Max(2.0f, _owner.Stats.AttackRange - 1.0f)
                    : Mathf.Max(0.5f, _owner.Stats.AttackRange - 0.2f);
            }
            
            Vector3 orbitalPos = target.position + offsetDir * offsetDist;
            orbitalPos.y = target.position.y; // Остаться на плоскости поля

            return orbitalPos;
        }


        /// <summary>
        /// Separation Force: calculates an escape vector away from nearby allies.
        /// </summary>
        private Vector3 CalculateAllySeparation(Team team)
        {
            Vector3 separationForce = Vector3.zero;
            int neighborCount = 0;

            List<UnitEntity> allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return separationForce;

            foreach (var unit in allUnits)
            {
                if (unit == null || unit == _owner || unit.IsDead || unit.Team != team) continue;

                float dist = Vector3.Distance(_transform.position, unit.transform.position);
                if (dist > 0.05f && dist < SEPARATION_RADIUS)
                {
                    Vector3 diff = _transform.position - unit.transform.position;
                    diff.y = 0f;
                    
                    // Fallback if units are identically stacked
                    if (diff.sqrMagnitude < 0.0001f)
                    {
                        diff = (_owner.GetInstanceID() % 2 == 0) ? Vector3.right : Vector3.left;
                    }

                    Vector3 pushDirection = diff.normalized;
                    
                    // Force linear falloff
                    float forceWeight = 1f - (dist / SEPARATION_RADIUS);
                    separationForce += pushDirection * forceWeight;
                    neighborCount++;
                }
            }

            if (neighborCount > 0)
            {
                separationForce /= neighborCount; // Average separation direction
                
                // Cap maximum push force to avoid clipping outside the field bounds
                if (separationForce.magnitude > SEPARATION_MAX_FORCE)
                {
                    separationForce = separationForce.normalized * SEPARATION_MAX_FORCE;
                }
            }

            return separationForce;
        }

        private void ApplyMovement(Vector3 direction, UnitStatsSO stats, EvolutionStage stage)
        {
            if (direction.sqrMagnitude < MOVE_THRESHOLD) return;

            float speed = CalculateMoveSpeed(stats, stage);
            Vector3 movement = direction * speed * Time.deltaTime;

            // Move position manually to preserve Y height
            Vector3 nextPosition = _transform.position + movement;
            
            // Clamp to battle arena bounds if manager exists
            if (ArenaBoundsManager.Instance != null)
            {
                nextPosition = ArenaBoundsManager.Instance.ClampPosition(nextPosition);
            }

            _transform.position = nextPosition;
            
            _isMoving = true;
        }

        private float CalculateMoveSpeed(UnitStatsSO stats, EvolutionStage stage)
        {
            float baseSpeed = stats.MoveSpeed;
            float stageMultiplier = stage.GetStatMultiplier();
            float battleMultiplier = CombatOrchestrator.Instance?.GetCurrentSpeedMultiplier() ?? 1f;
            float statusModifier = StatModifierCalculator.GetSpeedModifier(_owner);
            
            return baseSpeed * stageMultiplier * battleMultiplier * (1f + statusModifier);
        }

        /// <summary>
        /// Rotate towards target (for idle looking).
        /// </summary>
        public void RotateTowards(Transform target)
        {
            if (target == null) return;
            
            Vector3 directionToTarget = target.position - _transform.position;
            UpdateFacing(directionToTarget);
        }

        /// <summary>
        /// Updates the unit's facing direction.
        /// </summary>
        public void UpdateFacing(Vector3 direction)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < MOVE_THRESHOLD) return;

            // Только 3D-модели разворачиваются, спрайты в 2D - нет
            if (_owner != null && _owner.Stats != null && _owner.Stats.ModelPrefab != null)
            {
                Quaternion targetRotation = Quaternion.LookRotation(direction);
                _transform.rotation = Quaternion.Slerp(
                    _transform.rotation, 
                    targetRotation, 
                    ROTATION_SPEED * Time.deltaTime
                );
            }
        }

        public void UpdateMovementState()
        {
            Vector3 currentPos2D = new Vector3(_transform.position.x, 0, _transform.position.z);
            Vector3 lastPos2D = new Vector3(_lastPosition.x, 0, _lastPosition.z);

            // Остановить движение, если юнит стоит на месте
            if (_isMoving)
            {
                if (Vector3.Distance(currentPos2D, lastPos2D) <= MOVE_THRESHOLD)
                {
                    _stationaryTime += Time.deltaTime;
                    if (_stationaryTime >= 0.1f) 
                    {
                        _isMoving = false;
                    }
                }
                else
                {
                    _stationaryTime = 0f;
                }
            }

            _lastPosition = _transform.position;
        }

        public void SetNotMoving()
        {
            _isMoving = false;
        }

        public void StopMovement()
        {
        }

        /// <summary>
        /// Applies physical knockback force to the unit.
        /// </summary>
        public void ApplyKnockback(Vector3 sourcePos, float damageForce, float resistance, float mass)
        {
            Vector3 directionAway = _transform.position - sourcePos;
            directionAway.y = 0f;
            if (directionAway.sqrMagnitude < MOVE_THRESHOLD)
            {
                directionAway = -_transform.forward;
            }
            directionAway = directionAway.normalized;
            
            // Knockback distance calculation
            // maxKnockback capped at 0.6f so units in dense clusters don't blast apart
            float forceFactor = Mathf.Clamp(damageForce * 0.05f, 0.4f, SEPARATION_MAX_FORCE); 
            float knockbackDistance = forceFactor / Mathf.Max(0.5f, mass) * (1f - Mathf.Clamp01(resistance));
            knockbackDistance = Mathf.Clamp(knockbackDistance, 0.2f, 0.6f);
            
            if (knockbackDistance <= 0.05f) return;
            
            float duration = 0.15f;
            Vector3 targetPos = _transform.position + directionAway * knockbackDistance;
            
            if (ArenaBoundsManager.Instance != null)
            {
                targetPos = ArenaBoundsManager.Instance.ClampPosition(targetPos);
            }
            
            DOTween.Kill(_transform, true); // Interrupt standard movements
            _transform.DOMove(targetPos, duration).SetEase(Ease.OutQuad);
        }
    }
}
