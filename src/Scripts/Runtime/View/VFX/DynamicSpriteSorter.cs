using System.Collections.Generic;
using UnityEngine;

namespace Forge.View.TwoD
{
    /// <summary>
    /// Ordena os SpriteRenderers de uma unidade 2D num mundo 3D pela profundidade em relação à câmera
    /// (quem está mais perto desenha por cima) e gira a hierarquia do sprite para a câmera (billboard).
    /// A ordem relativa entre os renderers filhos (corpo, sombra, cosméticos) é preservada:
    /// cada um recebe base + profundidade + seu deslocamento original.
    /// Chame RefreshRenderers() depois de criar/remover filhos com SpriteRenderer (ex.: cosméticos).
    /// </summary>
    public class DynamicSpriteSorter : MonoBehaviour
    {
        public enum SortMode
        {
            CameraDepth,  // distância ao longo do forward da câmera
            WorldZ,       // menor Z = mais à frente
            WorldY        // menor Y = mais à frente (top-down)
        }

        [Header("═══ ORDENAÇÃO ═══")]
        [SerializeField] private SortMode _sortMode = SortMode.CameraDepth;
        [Tooltip("Ordem somada a todos os renderers.")]
        [SerializeField] private int _baseSortingOrder;
        [Tooltip("Ordens por unidade de distância (resolução da ordenação).")]
        [SerializeField] private float _precision = 100f;
        [Tooltip("Ponto de referência da profundidade, relativo a este transform (ex.: os pés).")]
        [SerializeField] private Vector3 _pivotOffset = Vector3.zero;

        [Header("═══ BILLBOARD ═══")]
        [SerializeField] private bool _faceCamera = true;
        [Tooltip("Gira só no eixo Y (o sprite fica em pé).")]
        [SerializeField] private bool _yAxisOnly;

        private const int MinSortingOrder = -32768;
        private const int MaxSortingOrder = 32767;

        private readonly List<SpriteRenderer> _renderers = new List<SpriteRenderer>();
        private readonly Dictionary<SpriteRenderer, int> _relativeOrders = new Dictionary<SpriteRenderer, int>();
        private int _lastAppliedOrder;
        private bool _hasApplied;
        private Camera _camera;

        private void Awake()
        {
            RefreshRenderers();
        }

        private void OnEnable()
        {
            ApplySorting();
        }

        private void LateUpdate()
        {
            if (_faceCamera)
            {
                ApplyBillboard();
            }

            ApplySorting();
        }

        /// <summary>
        /// Recoleta os SpriteRenderers filhos. Renderers novos guardam o deslocamento que têm agora
        /// em relação à ordem-base já aplicada (ex.: cosmético criado com corpo + 1 continua corpo + 1).
        /// </summary>
        public void RefreshRenderers()
        {
            _renderers.Clear();
            GetComponentsInChildren(true, _renderers);

            var current = new HashSet<SpriteRenderer>(_renderers);
            var stale = new List<SpriteRenderer>();
            foreach (var entry in _relativeOrders)
            {
                if (entry.Key == null || !current.Contains(entry.Key)) stale.Add(entry.Key);
            }
            foreach (var key in stale)
            {
                _relativeOrders.Remove(key);
            }

            int reference = _hasApplied ? _lastAppliedOrder : 0;
            foreach (var sr in _renderers)
            {
                if (sr != null && !_relativeOrders.ContainsKey(sr))
                {
                    _relativeOrders[sr] = sr.sortingOrder - reference;
                }
            }

            if (_hasApplied)
            {
                ApplyOrders(_lastAppliedOrder);
            }
        }

        private void ApplySorting()
        {
            ApplyOrders(ComputeSortingOrder());
        }

        private int ComputeSortingOrder()
        {
            Vector3 pivot = transform.position + _pivotOffset;
            float depth;

            switch (_sortMode)
            {
                case SortMode.WorldZ:
                    depth = pivot.z;
                    break;
                case SortMode.WorldY:
                    depth = pivot.y;
                    break;
                default:
                    var cam = GetCamera();
                    depth = cam != null
                        ? Vector3.Dot(pivot - cam.transform.position, cam.transform.forward)
                        : pivot.z;
                    break;
            }

            // Reserva espaço para os deslocamentos dos filhos
            int order = _baseSortingOrder - Mathf.RoundToInt(depth * _precision);
            return Mathf.Clamp(order, MinSortingOrder + 64, MaxSortingOrder - 64);
        }

        private void ApplyOrders(int baseOrder)
        {
            _lastAppliedOrder = baseOrder;
            _hasApplied = true;

            for (int i = 0; i < _renderers.Count; i++)
            {
                var sr = _renderers[i];
                if (sr == null) continue;

                int offset = _relativeOrders.TryGetValue(sr, out int rel) ? rel : 0;
                sr.sortingOrder = Mathf.Clamp(baseOrder + offset, MinSortingOrder, MaxSortingOrder);
            }
        }

        private void ApplyBillboard()
        {
            var cam = GetCamera();
            if (cam == null) return;

            if (_yAxisOnly)
            {
                transform.rotation = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);
            }
            else
            {
                transform.rotation = cam.transform.rotation;
            }
        }

        private Camera GetCamera()
        {
            if (_camera == null)
            {
                _camera = Camera.main;
            }
            return _camera;
        }
    }
}
