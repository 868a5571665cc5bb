/*
 * Keeps one scene-wide instance that measures the arena from scene renderers, then clamps
 * positions to it and reports its floor height. On Awake, every renderer on the "Ground" layer, or
 * whose name contains "ground", "floor", "arena" or "terrain", is merged into a single box, and
 * the top of that box becomes the floor Y. ClampPosition, Center, HalfExtents and GetGroundY all
 * read that cached box, inset by the margins, and fall back to fixed values while no box has been
 * found.
 */
using UnityEngine;

namespace Forge.Core.Logic
{
    /// <summary>
    /// Calcula os limites da arena a partir dos renderers na layer "Ground"
    /// ou com nomes de chão/arena.
    /// </summary>
    public class ArenaBoundsManager : MonoBehaviour
    {
        public static ArenaBoundsManager Instance { get; private set; }

        [Header("Settings")]
        [Tooltip("Margem no eixo X (laterais).")]
        [SerializeField] private float _marginLateral = 1.5f;

        [Tooltip("Margem no eixo Z frontal (frente da tela). Maior para evitar que o corpo inclinado do sprite cruze a cerca.")]
        [SerializeField] private float _marginFront = 2.5f;

        [Tooltip("Margem no eixo Z fundo (tras da tela). Maior para evitar que a cabeca atravesse as paredes no fundo.")]
        [SerializeField] private float _marginBack = 2.5f;

        private Bounds _arenaBounds;
        private float _groundY;
        private bool _hasBounds;

        public Vector3 Center => _hasBounds ? new Vector3(_arenaBounds.center.x, _groundY, _arenaBounds.center.z) : Vector3.zero;
        /// <summary>
        /// Z is inset by the larger margin on both sides, so the result stays symmetric: extents
        /// (10, _, 8) with the defaults give (8.5, 0, 5.5).
        /// </summary>
        public Vector3 HalfExtents => _hasBounds ? new Vector3(_arenaBounds.extents.x - _marginLateral, 0f, _arenaBounds.extents.z - Mathf.Max(_marginFront, _marginBack)) : new Vector3(10f, 0f, 10f);
        public bool HasBounds => _hasBounds;

        private void Awake()
        {
            // The first instance to wake wins, and any later copy destroys its own GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // The box is measured once here, so ground renderers that appear later are counted
            // only if CalculateBounds is called again.
            CalculateBounds();
        }

        public void CalculateBounds()
        {
            int groundLayer = UnityEngine.LayerMask.NameToLayer("Ground");
            // Returning here also skips the name match, so _hasBounds stays false and every caller
            // uses the fallbacks.
            if (groundLayer == -1)
            {
                Debug.LogWarning("[ArenaBoundsManager] Layer 'Ground' nao encontrada!");
                return;
            }

            var allRenderers = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            bool found = false;
            Bounds combinedBounds = default;

            foreach (var r in allRenderers)
            {
                var goName = r.gameObject.name.ToLower();
                bool isGround = groundLayer != -1 && r.gameObject.layer == groundLayer;
                bool isNamedGround = goName.Contains("ground") || goName.Contains("floor") || goName.Contains("arena") || goName.Contains("terrain");

                if (isGround || isNamedGround)
                {
                    // The first match seeds the box, because encapsulating into a default Bounds
                    // would also pull in the world origin.
                    if (!found)
                    {
                        combinedBounds = r.bounds;
                        found = true;
                    }
                    else
                    {
                        combinedBounds.Encapsulate(r.bounds);
                    }
                }
            }

            if (found)
            {
                _arenaBounds = combinedBounds;
                _groundY = combinedBounds.max.y; // Usa o TOPO do chão, não o centro!
                _hasBounds = true;
            }
            else
            {
                Debug.LogWarning("[ArenaBoundsManager] Nenhum renderer encontrado na layer 'Ground'!");
            }
        }

        /// <summary>
        /// Clampa uma posição dentro dos limites da arena.
        /// </summary>
        public Vector3 ClampPosition(Vector3 pos)
        {
            float minX = _hasBounds ? _arenaBounds.min.x + _marginLateral : -12f;
            float maxX = _hasBounds ? _arenaBounds.max.x - _marginLateral : 12f;
            // The front margin applies to min Z and the back margin to max Z: a floor spanning Z
            // from -10 to 10 clamps Z to -7.5..7.5.
            float minZ = _hasBounds ? _arenaBounds.min.z + _marginFront : -12f;
            float maxZ = _hasBounds ? _arenaBounds.max.z - _marginBack : 12f;
            float groundY = _hasBounds ? _groundY : 0f;

            pos.x = Mathf.Clamp(pos.x, minX, maxX);
            pos.z = Mathf.Clamp(pos.z, minZ, maxZ);
            // Y is only raised to the floor, and heights above it are kept.
            if (pos.y < groundY) pos.y = groundY;

            return pos;
        }

        /// <summary>
        /// Retorna a altura Y do chão da arena (cached).
        /// </summary>
        public float GetGroundY()
        {
            return _hasBounds ? _groundY : 0f;
        }
    }
}
