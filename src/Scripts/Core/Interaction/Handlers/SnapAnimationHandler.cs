using DG.Tweening;
using UnityEngine;

namespace Forge.Core.Interaction.Handlers
{
    /// <summary>
    /// Handler para animações de snap (drop) de unidades.
    /// Encapsula DOTween sequences e controle de timeout.
    /// </summary>
    public class SnapAnimationHandler
    {
        // Referências
        private readonly Transform _transform;
        private readonly Rigidbody _rigidbody;
        
        // Configuração
        private readonly float _dropDuration;
        private readonly Ease _dropEase;
        /// <summary>
        /// A drop duration above this value is always cut short and force-completed.
        /// </summary>
        private const float SNAP_TIMEOUT = 1f;
        
        // Estado interno
        private Sequence _activeSequence;
        private Vector3 _snapTargetPosition;
        private float _snapStartTime;
        private bool _isSnapping;
        private readonly Vector3 _originalScale;
        
        // Eventos
        public event System.Action OnSnapComplete;
        
        // Propriedades públicas
        public bool IsSnapping => _isSnapping;
        public Vector3 TargetPosition => _snapTargetPosition;
        
        public SnapAnimationHandler(
            Transform transform, 
            Rigidbody rigidbody,
            Vector3 originalScale,
            float dropDuration,
            Ease dropEase)
        {
            _transform = transform;
            _rigidbody = rigidbody;
            _originalScale = originalScale;
            _dropDuration = dropDuration;
            _dropEase = dropEase;
        }
        
        /// <summary>
        /// Inicia animação de snap para posição específica.
        /// </summary>
        public void SnapTo(Vector3 targetPos)
        {
            // The target and flag are set before the old sequence is killed. KillActiveSequence
            // clears the field first, so that kill neither teleports nor fires OnSnapComplete.
            _snapTargetPosition = targetPos;
            _snapStartTime = Time.time;
            _isSnapping = true;
            
            // Para física durante animação
            StopRigidbody();
            
            // Limpa sequence anterior
            KillActiveSequence();
            
            // Sequence combinada: movimento + escala + reset rotação
            _activeSequence = DOTween.Sequence()
                .Append(_transform.DOMove(targetPos, _dropDuration).SetEase(_dropEase))
                .Join(_transform.DOScale(_originalScale, _dropDuration).SetEase(Ease.OutBack))
                .Join(_transform.DORotateQuaternion(Quaternion.identity, _dropDuration * 0.5f))
                .OnComplete(CompleteSnap)
                .OnKill(OnSequenceKilled);
        }
        
        /// <summary>
        /// Verifica timeout do snap (chamado no Update).
        /// </summary>
        public void CheckTimeout()
        {
            if (!_isSnapping) return;
            
            // For example, a snap started at 3.0 s is forced once Time.time exceeds 4.0 s.
            if (Time.time - _snapStartTime > SNAP_TIMEOUT)
            {
                ForceComplete();
            }
        }
        
        /// <summary>
        /// Força conclusão imediata do snap.
        /// </summary>
        public void ForceComplete()
        {
            KillActiveSequence();
            _transform.position = _snapTargetPosition;
            _transform.localScale = _originalScale;
            _transform.rotation = Quaternion.identity;
            _isSnapping = false;
            OnSnapComplete?.Invoke();
        }
        
        /// <summary>
        /// Cancela snap sem completar (ex: pickup durante animação).
        /// </summary>
        public void Cancel()
        {
            // This leaves the transform mid-way and never raises OnSnapComplete.
            KillActiveSequence();
            _isSnapping = false;
        }
        
        /// <summary>
        /// Completa snap normalmente via animação.
        /// </summary>
        private void CompleteSnap()
        {
            _activeSequence = null;
            _isSnapping = false;
            _transform.position = _snapTargetPosition;
            
            // Efeito de "aterrissagem" ao chegar
            _transform.DOPunchScale(new Vector3(0.08f, -0.08f, 0.08f), 0.15f, 8, 0.8f);
            OnSnapComplete?.Invoke();
        }
        
        /// <summary>
        /// Chamado quando sequence é morta externamente.
        /// </summary>
        private void OnSequenceKilled()
        {
            // This runs only when the sequence is killed from outside while still snapping. The
            // snap then completes instantly rather than stopping mid-way.
            if (_isSnapping && _activeSequence != null)
            {
                _activeSequence = null;
                ForceComplete();
            }
        }
        
        /// <summary>
        /// Para a física do Rigidbody durante snap.
        /// </summary>
        private void StopRigidbody()
        {
            if (_rigidbody == null) return;
            
            // Kinematic bodies are left untouched. The body is never made kinematic here, only its
            // velocities are zeroed.
            if (!_rigidbody.isKinematic)
            {
                _rigidbody.linearVelocity = Vector3.zero;
                _rigidbody.angularVelocity = Vector3.zero;
            }
        }
        
        /// <summary>
        /// Mata sequence ativa se existir.
        /// </summary>
        public void KillActiveSequence()
        {
            if (_activeSequence != null)
            {
                var sequence = _activeSequence;
                _activeSequence = null;
                // The sequence may already be dead after completing, so Kill is skipped then.
                if (sequence.IsActive())
                    sequence.Kill();
            }
        }
        
        /// <summary>
        /// Mata todos os tweens de transform.
        /// </summary>
        public void KillAllTweens()
        {
            KillActiveSequence();
            DOTween.Kill(_transform);
        }
    }
}
