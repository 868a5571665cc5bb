/*
 * Bends a mesh each frame with a sine wave and can also cycle its tint through hues. Awake copies
 * the shared mesh into a runtime mesh for this object and caches its original vertices and UVs.
 * Update then rebuilds every vertex from those originals, pushing vertices above an anchor
 * threshold along the wind direction. It also writes an HSV tint into a MaterialPropertyBlock. If
 * the source mesh is missing or unreadable, deformation is skipped and the tint still runs when
 * enabled.
 */
using UnityEngine;
namespace Forge.View.TwoD
{
    /// <summary>
    /// Wind vertex displacement + optional rainbow tint via MaterialPropertyBlock.
    /// Requires the mesh to have Read/Write Enabled in the model import settings.
    /// If Read/Write is disabled — logs one error and skips deformation (no per-frame spam).
    /// Rainbow runs independently of mesh Read/Write state.
    /// </summary>
    [RequireComponent(typeof(MeshFilter))]
    [RequireComponent(typeof(MeshRenderer))]
    public class MeshWindEffect : MonoBehaviour
    {
        [Header("Wind")]
        [SerializeField] private float   _windAmplitude = 0.12f;
        [SerializeField] private float   _windFrequency = 3f;
        [SerializeField] private float   _windSpeed     = 2f;
        [SerializeField] private Vector3 _windDirection = Vector3.right;

        [Header("Anchor")]
        [SerializeField] private AnchorAxis _anchorAxis = AnchorAxis.UVX;
        public enum AnchorAxis { UVX, LocalY }
        /// <summary>
        /// Vertices whose anchor value is at or below this stay fixed; values above it ramp from no
        /// sway up to full sway at 1.
        /// </summary>
        [SerializeField][Range(0f, 1f)] private float _anchorThreshold = 0.1f;

        [Header("Rainbow")]
        [SerializeField] private bool  _enableRainbow     = false;
        [SerializeField] private float _rainbowSpeed      = 1f;
        [SerializeField] private float _rainbowSaturation = 1f;
        [SerializeField] private float _rainbowBrightness = 1f;

        /// <summary>
        /// The property ID is cached once so setting the tint each frame avoids a string lookup.
        /// </summary>
        private static readonly int ColorID = Shader.PropertyToID("_Color");

        private MeshFilter            _meshFilter;
        private MeshRenderer          _meshRenderer;
        private Mesh                  _runtimeMesh;
        private Vector3[]             _originalVertices;
        private Vector3[]             _deformedVertices;
        private Vector2[]             _uvs;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Set only after the runtime mesh and vertex arrays exist, so a missing or unreadable mesh
        /// leaves the deformation fields null and Update never touches them.
        /// </summary>
        private bool                  _meshReady;

        // ──────────────────────────────────────────────────────────────────────
        // Init
        // ──────────────────────────────────────────────────────────────────────

        private void Awake()
        {
            _meshFilter   = GetComponent<MeshFilter>();
            _meshRenderer = GetComponent<MeshRenderer>();
            _mpb          = new MaterialPropertyBlock();
            InitializeMesh();
        }

        private void InitializeMesh()
        {
            Mesh source = _meshFilter.sharedMesh;
            if (source == null)
            {
                Debug.LogWarning($"[MeshWindEffect] No mesh found on {name}. Wind disabled.", this);
                return;
            }

            if (!source.isReadable)
            {
                // Log once at startup — not every frame
                Debug.LogError(
                    $"[MeshWindEffect] Mesh '{source.name}' on '{name}' has Read/Write disabled.\n" +
                    $"Fix: Select the model in Project → Inspector → Model → Read/Write Enabled ✓ → Apply.\n" +
                    $"Or use: Forge → Tools → Enable Read-Write on Selected Meshes.\n" +
                    $"Wind deformation disabled. Rainbow still works.", this);
                return;
            }

            // Deforming a copy leaves the shared asset, and any other object using it, unchanged;
            // OnDestroy frees this copy.
            _runtimeMesh           = Instantiate(source);
            _runtimeMesh.name      = source.name + "_wind_rt";
            _meshFilter.mesh       = _runtimeMesh;
            _originalVertices      = _runtimeMesh.vertices;
            _deformedVertices      = new Vector3[_originalVertices.Length];
            _uvs                   = _runtimeMesh.uv;
            // Seeding the deformed buffer with the originals means it is fully filled before the
            // first Update writes to it.
            System.Array.Copy(_originalVertices, _deformedVertices, _originalVertices.Length);
            _meshReady             = true;
        }

        // ──────────────────────────────────────────────────────────────────────
        // Update
        // ──────────────────────────────────────────────────────────────────────

        private void Update()
        {
            float t = Time.time;
            if (_meshReady) DeformMesh(t);
            if (_enableRainbow) ApplyRainbow(t);
        }

        private void DeformMesh(float t)
        {
            // Normalizing lets amplitude alone set how far vertices move; a zero direction
            // normalizes to zero and moves nothing.
            Vector3 dir = _windDirection.normalized;
            for (int i = 0; i < _originalVertices.Length; i++)
            {
                float anchor = GetAnchorValue(i);
                if (anchor <= _anchorThreshold)
                {
                    _deformedVertices[i] = _originalVertices[i];
                    continue;
                }
                // Example with threshold 0.1 and anchor 0.55: blend = (0.55 - 0.1) / 0.9 = 0.5, so
                // the vertex moves half the wave, while at anchor 1 it moves the full wave, fading
                // smoothly from the pinned base.
                float blend = Mathf.InverseLerp(_anchorThreshold, 1f, anchor);
                // The anchor shifts the phase, so vertices at different anchor values swing out of
                // step and the mesh ripples instead of sliding rigidly; displacement stays within
                // plus or minus amplitude times blend.
                float wave  = Mathf.Sin(t * _windSpeed + anchor * _windFrequency) * _windAmplitude;
                // Always offset from the original position, so displacement never accumulates from
                // frame to frame.
                _deformedVertices[i] = _originalVertices[i] + dir * (wave * blend);
            }
            _runtimeMesh.vertices = _deformedVertices;
            // Normals are rebuilt from the moved vertices so lighting follows the bent surface.
            _runtimeMesh.RecalculateNormals();
        }

        private float GetAnchorValue(int index)
        {
            if (_anchorAxis == AnchorAxis.UVX)
            {
                // A mesh without UVs, or with fewer UVs than vertices, returns 0 here, which pins
                // those vertices in place.
                if (_uvs == null || index >= _uvs.Length) return 0f;
                return _uvs[index].x;
            }
            Bounds b = _runtimeMesh.bounds;
            float h  = b.size.y;
            // Maps local height to 0..1: with bounds min y = -1 and height 2, a vertex at y = 0
            // gives 0.5; a flat mesh returns 0 instead of dividing by a near-zero height.
            return h < 0.0001f ? 0f : Mathf.Clamp01((_originalVertices[index].y - b.min.y) / h);
        }

        private void ApplyRainbow(float t)
        {
            // Hue completes one cycle every 6 / speed seconds; at speed 1 and t = 9 the hue is
            // Repeat(1.5, 1) = 0.5.
            Color tint = Color.HSVToRGB(
                Mathf.Repeat(t * _rainbowSpeed / 6f, 1f),
                _rainbowSaturation,
                _rainbowBrightness);
            // Reading the renderer's current block first keeps any other properties already set on
            // it.
            _meshRenderer.GetPropertyBlock(_mpb);
            _mpb.SetColor(ColorID, tint);
            _meshRenderer.SetPropertyBlock(_mpb);
        }

        private void OnDestroy()
        {
            // Only the runtime copy is destroyed; the shared source mesh stays as it was.
            if (_runtimeMesh != null) Destroy(_runtimeMesh);
        }
    }
}
