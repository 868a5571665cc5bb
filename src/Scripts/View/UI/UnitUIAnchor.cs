using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Enums;

namespace Forge.View.UI
{
    /// <summary>
    /// Componente que calcula automaticamente a altura do maior ponto do modelo 3D
    /// e fornece a posição ideal para ancoragem de UI (HP bar, status effects, etc).
    /// 
    /// Funciona com qualquer tamanho de prefab - adultos, filhotes, evoluções, sprites, etc.
    /// Evolução funciona automaticamente pois recalcula periodicamente.
    /// </summary>
    public class UnitUIAnchor : MonoBehaviour
    {
        [Header("Padding")]
        [Tooltip("Espaço extra acima do topo do modelo (em world units)")]
        [SerializeField] private float _padding = 0.3f;

        [Header("Smoothing")]
        [Tooltip("Suaviza mudanças bruscas de altura (ex: durante animações)")]
        [SerializeField] private float _smoothSpeed = 8f;

        [Header("Fallback")]
        [Tooltip("Altura usada se nenhum Renderer for encontrado")]
        [SerializeField] private float _fallbackHeight = 2f;

        [Header("Debug")]
        [SerializeField] private bool _showGizmo = false;

        private Renderer[] _renderers;
        private float _currentAnchorY;
        private float _targetAnchorY;
        private bool _isInitialized;
        private Vector3 _lastScale;
        private UnitEntity _unit;
        private float _recalcTimer;
        private const float RECALC_INTERVAL = 0.25f;

        /// <summary>
        /// Posição world onde o HP bar deve ficar (topo do modelo com padding).
        /// </summary>
        public Vector3 GetAnchorPosition()
        {
            return new Vector3(
                transform.position.x,
                transform.position.y + _currentAnchorY,
                transform.position.z
            );
        }

        /// <summary>
        /// Offset Y em relação ao transform raiz.
        /// </summary>
        public Vector3 GetOffset()
        {
            return new Vector3(0, _currentAnchorY, 0);
        }

        private void Start()
        {
            _unit = GetComponent<UnitEntity>();
            CacheRenderers();
            // Calcular altura imediatamente no Start (não espera LateUpdate)
            RecalculateBounds();
            _currentAnchorY = _targetAnchorY; // snap inicial
            _lastScale = transform.lossyScale;
            _isInitialized = true;

            if (_unit != null)
            {
                _unit.OnEvolution += OnEvolutionChanged;
                _unit.OnRevive += OnRevive;
            }
        }

        private void OnDestroy()
        {
            if (_unit != null)
            {
                _unit.OnEvolution -= OnEvolutionChanged;
                _unit.OnRevive -= OnRevive;
            }
        }

        private void LateUpdate()
        {
            if (!_isInitialized) return;

            // Recalcular se a escala mudou (ex: evolução, revive bounce)
            if (transform.lossyScale != _lastScale)
            {
                _lastScale = transform.lossyScale;
                RecalculateBounds();
            }

            // Throttle: recalcular bounds no máximo 1x a cada 0.25s
            _recalcTimer += Time.deltaTime;
            if (_recalcTimer >= RECALC_INTERVAL)
            {
                _recalcTimer = 0f;
                RecalculateBounds();
            }

            // Suavizar transição da altura do anchor
            _currentAnchorY = Mathf.Lerp(_currentAnchorY, _targetAnchorY, Time.deltaTime * _smoothSpeed);
        }

        /// <summary>
        /// Chamar quando o modelo muda (troca de prefab em evolução).
        /// </summary>
        public void RefreshRenderers()
        {
            CacheRenderers();
            RecalculateBounds();
        }

        private void CacheRenderers()
        {
            _renderers = GetComponentsInChildren<Renderer>(false);
        }

        private void RecalculateBounds()
        {
            if (_renderers == null || _renderers.Length == 0)
            {
                CacheRenderers();
            }

            float topY = CalculateTopOfModel();
            _targetAnchorY = topY + _padding;
        }

        private float CalculateTopOfModel()
        {
            if (_renderers == null || _renderers.Length == 0)
            {
                return _fallbackHeight;
            }

            bool foundAny = false;
            float highestPoint = transform.position.y;

            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;

                // Ignorar particle systems (ficam acima do modelo mas são efêmeros)
                if (r is ParticleSystemRenderer)
                    continue;

                Bounds b = r.bounds;
                float renderTop = b.max.y;

                if (!foundAny || renderTop > highestPoint)
                {
                    highestPoint = renderTop;
                    foundAny = true;
                }
            }

            if (!foundAny)
            {
                return _fallbackHeight;
            }

            // Converter para espaço local (relativo ao transform raiz)
            return highestPoint - transform.position.y;
        }

        /// <summary>
        /// Chamado quando o monstro evolui — refresh dos renderers.
        /// O prefab novo pode ter tamanho diferente.
        /// </summary>
        private void OnEvolutionChanged(EvolutionStage newStage)
        {
            // Pequeno delay para o novo modelo ser instanciado antes de recalcular
            Invoke(nameof(RefreshRenderers), 0.1f);
        }

        private void OnRevive()
        {
            RefreshRenderers();
        }
    }
}
