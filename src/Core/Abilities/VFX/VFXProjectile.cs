/*
 * Moves a visual projectile toward a unit each frame, tints its trail and particles by element,
 * and fires a callback once on arrival. Initialize must run after spawning to set the target,
 * speed, element and callback. Update then tracks the live target, or its last known point once it
 * dies or is destroyed, and calls OnHit inside the hit distance. OnHit sets a flag that freezes
 * Update, then schedules destruction after the trail fades. Exceeding the lifetime destroys the
 * object without invoking the callback.
 */
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Enums;

namespace Forge.Core.Abilities.VFX
{
    /// <summary>
    /// Componente para proyectiles visuales.
    /// Gestiona el movimiento hacia el objetivo y detecta el impacto.
    /// </summary>
    public class VFXProjectile : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float _hitDistance = 0.8f;
        [SerializeField] private float _lifetime = 5f;
        [SerializeField] private bool _rotateToDirection = true;

        [Header("Visual")]
        [SerializeField] private TrailRenderer _trail;
        [SerializeField] private ParticleSystem _particles;

        private UnitEntity _target;
        private Vector3 _targetPos;
        /// <summary>
        /// Keeps the last aim point seen while the target was alive, so the projectile still
        /// finishes its flight after the target dies.
        /// </summary>
        private Vector3 _lastTargetPos;
        private float _speed;
        private ElementType _element;
        private System.Action _onHit;
        /// <summary>
        /// Fixed at Initialize, so a projectile launched without a target never starts tracking
        /// one.
        /// </summary>
        private bool _hasTarget;
        private float _elapsed;
        private bool _hasHit;

        public void Initialize(UnitEntity target, float speed, ElementType element, System.Action onHit = null)
        {
            _target = target;
            _speed = speed;
            _element = element;
            _onHit = onHit;
            _hasTarget = target != null;
            // Resetting these restarts the lifetime count and re-arms the hit check on every
            // Initialize call.
            _elapsed = 0f;
            _hasHit = false;

            // Posición inicial del objetivo
            if (_hasTarget)
            {
                _targetPos = target.transform.position + Vector3.up * 0.5f;
                _lastTargetPos = _targetPos;
            }
            else
            {
                // With no target, this point never changes, so the projectile flies straight 10
                // units ahead and hits there.
                _targetPos = transform.position + transform.forward * 10f;
                _lastTargetPos = _targetPos;
            }

            // Inicializar trail si existe
            if (_trail != null)
            {
                // Drops trail points already recorded so the trail starts from the current
                // position.
                _trail.Clear();
            }

            ApplyElementColor(element);
        }

        /// <summary>
        /// Plain colors with no channel above 1; the trail end alpha of 0 makes it fade out.
        /// </summary>
        private void ApplyElementColor(ElementType element)
        {
            Color color;
            switch (element)
            {
                case ElementType.Wood:  color = new Color(0.2f, 0.9f, 0.3f); break;
                case ElementType.Fire:  color = new Color(1f, 0.4f, 0.1f); break;
                case ElementType.Earth: color = new Color(0.8f, 0.6f, 0.2f); break;
                case ElementType.Metal: color = new Color(0.8f, 0.8f, 0.9f); break;
                case ElementType.Water: color = new Color(0.2f, 0.5f, 1f); break;
                default:               color = Color.white; break;
            }

            if (_trail != null)
            {
                _trail.startColor = color;
                _trail.endColor = new Color(color.r, color.g, color.b, 0f);
            }

            if (_particles != null)
            {
                var main = _particles.main;
                main.startColor = color;
            }
        }

        private void Update()
        {
            if (_hasHit) return;

            _elapsed += Time.deltaTime;
            // With the default 5, destruction happens on the first frame where the accumulated
            // time passes 5 seconds.
            if (_elapsed > _lifetime)
            {
                Destroy(gameObject);
                return;
            }

            // Actualizar posición del objetivo
            if (_hasTarget && _target != null && !_target.IsDead)
            {
                _targetPos = _target.transform.position + Vector3.up * 0.5f;
                _lastTargetPos = _targetPos;
            }
            else if (_hasTarget)
            {
                // Objetivo muerto — seguir a última posición
                _targetPos = _lastTargetPos;
            }

            // Mover hacia el objetivo
            Vector3 direction = (_targetPos - transform.position).normalized;
            // Normalizing a zero-length vector gives zero, so this skips the move and LookRotation
            // once the projectile sits on its aim point.
            if (direction.sqrMagnitude > 0.001f)
            {
                transform.position = Vector3.MoveTowards(transform.position, _targetPos, _speed * Time.deltaTime);

                if (_rotateToDirection)
                {
                    transform.rotation = Quaternion.LookRotation(direction);
                }
            }

            // Detectar impacto
            float distance = Vector3.Distance(transform.position, _targetPos);
            // At speed 10 and 0.02 s per frame the projectile covers 0.2 units, so it usually
            // stops a little inside 0.8 rather than exactly on it.
            if (distance < _hitDistance)
            {
                OnHit();
            }
        }

        private void OnHit()
        {
            // Guards the callback so it runs only once.
            if (_hasHit) return;
            _hasHit = true;

            // Notificar impacto
            _onHit?.Invoke();

            // Detener partículas antes de destruir
            if (_particles != null)
            {
                _particles.Stop();
            }

            // Destruir después de que el trail se desvanezca
            float destroyDelay = _trail != null ? _trail.time : 0f;
            // With no trail the object is gone after 0.1 s.
            Destroy(gameObject, destroyDelay + 0.1f);
        }
    }
}
