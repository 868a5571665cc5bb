using UnityEngine;

namespace ForgeBattle.Environment
{
    /// <summary>
    /// Componente individual anexado a cada billboard de nuvem.
    /// Processa livre deriva linear e oscilação suave no eixo Y.
    /// </summary>
    [AddComponentMenu("ForgeBattle/Environment/Cloud Drift")]
    public class CloudDrift : MonoBehaviour
    {
        private Vector3 _driftDirection;
        private float _driftSpeed;
        private float _bobAmount;
        private float _bobSpeed;
        private float _boundary;
        private float _randomOffset;

        private float _baseY;
        private CloudClusterSpawner _spawner;

        /// <summary>
        /// Inicializa o componente com as configurações do perfil ativo.
        /// </summary>
        public void Init(CloudProfile profile, CloudClusterSpawner spawner)
        {
            // Normalized so DriftSpeed is in units per second whatever the vector's length. A zero
            // vector gives no drift and never wraps.
            _driftDirection = profile.DriftDirection.normalized;
            _driftSpeed = profile.DriftSpeed;
            _bobAmount = profile.BobAmount;
            _bobSpeed = profile.BobSpeed;
            _boundary = profile.BoundaryDistance;
            _spawner = spawner;

            // Random phase so clouds spawned together do not bob in sync.
            _randomOffset = Random.Range(0f, 100f);
            // Bobbing sets Y from this baseline every frame, so any Y part of the drift is
            // overwritten.
            _baseY = transform.position.y;
        }

        private void Update()
        {
            // 1. Livre deriva (CAPCOM-style)
            transform.position += _driftDirection * (_driftSpeed * Time.deltaTime);

            // 2. Oscilação vertical senoidal (bobbing)
            float bobOffset = Mathf.Sin((Time.time + _randomOffset) * _bobSpeed) * _bobAmount;
            Vector3 currentPos = transform.position;
            currentPos.y = _baseY + bobOffset;
            transform.position = currentPos;

            // 3. Limites de teletransporte suave para continuidade
            if (_spawner != null && Vector3.Dot(transform.position - _spawner.transform.position, _driftDirection) > _boundary)
            {
                // Teletransporta para o lado oposto para simular looping
                transform.position -= _driftDirection * (2f * _boundary);
                // The baseline is re-read after the jump, so bobbing continues from the new
                // height.
                _baseY = transform.position.y;
            }
        }

        /// <summary>
        /// Atualiza os parâmetros de movimento dinamicamente.
        /// </summary>
        public void ApplyProfile(CloudProfile profile)
        {
            // Only the motion settings change. The phase and baseline are kept, so the cloud does
            // not jump.
            _driftDirection = profile.DriftDirection.normalized;
            _driftSpeed = profile.DriftSpeed;
            _bobAmount = profile.BobAmount;
            _bobSpeed = profile.BobSpeed;
            _boundary = profile.BoundaryDistance;
        }
    }
}
