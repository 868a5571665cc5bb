using UnityEngine;
using DG.Tweening;

namespace Forge.Core.Logic.Components
{
    /// <summary>
    /// Componente que mantém unidades no mapa com comportamento premium "snap suave".
    /// PRINCIPIO: SEMPRE mantem o Y no nivel do chao. Nunca permite flutuar.
    /// Para arena (cubo fantasma no chao), chame PauseForDisplacementTime() durante o knockback.
    /// </summary>
    public class UnitGroundConstraint : MonoBehaviour
    {
        [Header("Ground Detection")]
        [SerializeField] private LayerMask _groundLayers = -1;
        [SerializeField] private float _rayOriginHeight = 5f;
        [SerializeField] private float _rayMaxDistance = 20f;

        [Header("Snap Settings")]
        [Tooltip("Se o erro Y superar este valor, snap imediato")]
        [SerializeField] private float _hardSnapThreshold = 0.15f;
        
        [Tooltip("Velocidade de suavizacao quando o erro Y e pequeno")]
        [SerializeField] private float _smoothSnapSpeed = 20f;
        
        [Header("Edge Detection")]
        [SerializeField] private float _edgeProbeDistance = 0.5f;
        [SerializeField] private int _edgeProbeCount = 8;

        [Header("Correction")]
        [SerializeField] private float _edgeMargin = 0.3f;
        
        [Header("Debug")]
        [SerializeField] private bool _showDebugRays;

        private Vector3 _lastValidPosition;
        private bool _isInitialized;
        private bool _hasGroundBelow;
        private float _currentGroundY;
        
        // REGRA: Pausa para arena/knockback. Unica excecao ao principio.
        private Rigidbody _rigidbody;
        private int _displacementFramesLeft;
        private float _displacementPauseTimer;

        public bool IsGrounded => _hasGroundBelow;
        public Vector3 LastValidPosition => _lastValidPosition;

        /// <summary>
        /// Pausa o constraint por X frames. Use para map transition.
        /// </summary>
        public void PauseForDisplacement(int frames = 5)
        {
            _displacementFramesLeft = Mathf.Max(_displacementFramesLeft, frames);
        }

        /// <summary>
        /// Pausa o constraint por um periodo de tempo (segundos).
        /// Use durante knockback/arena onde o Y e intencionalmente alterado.
        /// </summary>
        public void PauseForDisplacementTime(float durationSeconds)
        {
            _displacementPauseTimer = Mathf.Max(_displacementPauseTimer, durationSeconds);
        }

        /// <summary>
        /// Forca o snap imediato no chao. Mata todos os tweens e zera pausas.
        /// </summary>
        public void ForceSnapToGround()
        {
            if (!_isInitialized) return;
            
            _displacementFramesLeft = 0;
            _displacementPauseTimer = 0f;
            
            DOTween.Kill(transform, complete: true);
            PerformGroundCorrection();
        }

        /// <summary>
        /// Forca recalculo da posicao valida a partir do chao.
        /// </summary>
        public void ForceUpdateValidPosition()
        {
            if (FindGroundSurface(transform.position, out Vector3 surfacePos))
            {
                transform.position = surfacePos;
                _lastValidPosition = surfacePos;
                _currentGroundY = surfacePos.y;
                _hasGroundBelow = true;
            }
        }

        void Start()
        {
            _rigidbody = GetComponent<Rigidbody>();
            
            if (FindGroundSurface(transform.position, out Vector3 surfacePos))
            {
                transform.position = surfacePos;
                _lastValidPosition = surfacePos;
                _currentGroundY = surfacePos.y;
                _hasGroundBelow = true;
            }
            else
            {
                _lastValidPosition = transform.position;
                _currentGroundY = transform.position.y;
            }
            
            _isInitialized = true;
        }

        void LateUpdate()
        {
            if (!_isInitialized) return;
            
            // BYPASS AUTOMÁTICO: Se estiver com Rigidbody Dinâmico (Físico), 
            // deixa o motor de física controlar o Y naturalmente, evitando bloqueios secos.
            if (_rigidbody != null && !_rigidbody.isKinematic) return;

            // Pausa por tempo (arena/knockback)
            if (_displacementPauseTimer > 0f)
            {
                _displacementPauseTimer -= Time.deltaTime;
                return;
            }
            
            // Pausa por frames (transicoes)
            if (_displacementFramesLeft > 0)
            {
                _displacementFramesLeft--;
                return;
            }
            
            PerformGroundCorrection();
        }

        private void PerformGroundCorrection()
        {
            Vector3 currentPos = transform.position;
            
            if (FindGroundSurface(currentPos, out Vector3 surfacePos))
            {
                _hasGroundBelow = true;
                _currentGroundY = surfacePos.y;
                
                Vector3 correctedPos = ConstrainToEdge(currentPos);
                if (correctedPos != currentPos)
                {
                    transform.position = new Vector3(correctedPos.x, currentPos.y, correctedPos.z);
                    StopPhysicsMovement();
                    currentPos = transform.position;
                }
                
                float heightError = currentPos.y - _currentGroundY;
                
                // REGRA PRINCIPAL: SEMPRE mantem Y no nivel do chao.
                // Nunca permite Y diferente do chao por culpa do Rigidbody fisico.
                
                if (Mathf.Abs(heightError) > _hardSnapThreshold)
                {
                    // Fora do tolerance - snap imediato
                    transform.position = new Vector3(currentPos.x, _currentGroundY, currentPos.z);
                    StopPhysicsMovement();
                }
                else if (Mathf.Abs(heightError) > 0.001f)
                {
                    // Dentro do tolerance mas desalinhado - suaviza de volta
                    float smoothY = Mathf.MoveTowards(
                        currentPos.y, 
                        _currentGroundY, 
                        _smoothSnapSpeed * Time.deltaTime
                    );
                    transform.position = new Vector3(currentPos.x, smoothY, currentPos.z);
                }
                
                // Atualiza posicao valida
                _lastValidPosition = transform.position;
            }
            else
            {
                // Sem chao abaixo - volta para posicao valida
                _hasGroundBelow = false;
                transform.position = _lastValidPosition;
                StopPhysicsMovement();
            }
        }

        private bool FindGroundSurface(Vector3 position, out Vector3 surfacePos)
        {
            Vector3 rayOrigin = new Vector3(position.x, position.y + _rayOriginHeight, position.z);
            
            bool hit = Physics.Raycast(
                rayOrigin, 
                Vector3.down, 
                out RaycastHit hitInfo, 
                _rayOriginHeight + _rayMaxDistance, 
                _groundLayers,
                QueryTriggerInteraction.Ignore
            );
            
            if (_showDebugRays)
            {
                Debug.DrawRay(rayOrigin, Vector3.down * (_rayOriginHeight + _rayMaxDistance), 
                    hit ? Color.green : Color.red);
            }
            
            if (hit)
            {
                surfacePos = new Vector3(position.x, hitInfo.point.y, position.z);
                return true;
            }
            
            surfacePos = position;
            return false;
        }

        private bool CheckGroundAt(Vector3 position)
        {
            Vector3 rayOrigin = new Vector3(position.x, position.y + _rayOriginHeight, position.z);
            return Physics.Raycast(rayOrigin, Vector3.down, _rayOriginHeight + _rayMaxDistance, 
                _groundLayers, QueryTriggerInteraction.Ignore);
        }

        private Vector3 ConstrainToEdge(Vector3 position)
        {
            Vector3 totalPush = Vector3.zero;
            int pushCount = 0;
            float angleStep = 360f / _edgeProbeCount;
            
            for (int i = 0; i < _edgeProbeCount; i++)
            {
                float angle = i * angleStep * Mathf.Deg2Rad;
                Vector3 probeDir = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                Vector3 probePos = position + probeDir * _edgeProbeDistance;
                
                if (!CheckGroundAt(probePos))
                {
                    totalPush -= probeDir;
                    pushCount++;
                }
            }
            
            if (pushCount == 0) return position;

            Vector3 pushDir = totalPush.normalized;
            Vector3 adjustedPos = position + pushDir * _edgeMargin;

            if (!CheckGroundAt(adjustedPos)) return _lastValidPosition;
            return adjustedPos;
        }

        private void StopPhysicsMovement()
        {
            if (_rigidbody == null || _rigidbody.isKinematic) return;
            
            _rigidbody.linearVelocity = Vector3.zero;
            _rigidbody.angularVelocity = Vector3.zero;
        }
    }
}
