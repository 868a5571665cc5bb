using System;
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Infrastructure.Cursor
{
    /// <summary>
    /// Mapeamento de cada CursorType para textura e hotspot, lido pelo CursorManager
    /// (Resources "Cursor/CursorConfig" ou "CursorConfig" quando não atribuído).
    /// Um tipo sem entrada (ou sem textura) cai no cursor Default; sem Default, no cursor nativo.
    /// </summary>
    [CreateAssetMenu(fileName = "CursorConfig", menuName = "Forge/Infrastructure/Cursor Config")]
    public class CursorConfigSO : ScriptableObject
    {
        [Serializable]
        public class CursorEntry
        {
            public CursorType Type;
            public Texture2D Texture;
            [Tooltip("Ponto ativo do cursor, em pixels a partir do canto superior esquerdo da textura.")]
            public Vector2 Hotspot;
        }

        [Header("═══ CURSORES ═══")]
        [SerializeField] private List<CursorEntry> _cursors = new List<CursorEntry>();

        [Header("═══ COMPORTAMENTO ═══")]
        [Tooltip("Auto usa o cursor de hardware quando possível; ForceSoftware desenha por software.")]
        [SerializeField] private CursorMode _cursorMode = CursorMode.Auto;
        [Tooltip("Esconde o cursor enquanto o jogador usa gamepad.")]
        [SerializeField] private bool _hideOnGamepad = true;

        [NonSerialized] private Dictionary<CursorType, CursorEntry> _lookup;

        public CursorMode CursorMode => _cursorMode;
        public bool HideOnGamepad => _hideOnGamepad;

        /// <summary>
        /// Monta o índice por tipo (a última entrada de um tipo repetido vence). Chamado pelo CursorManager
        /// ao carregar ou trocar a configuração.
        /// </summary>
        public void Initialize()
        {
            _lookup = new Dictionary<CursorType, CursorEntry>();
            if (_cursors == null) return;

            foreach (var entry in _cursors)
            {
                if (entry == null || entry.Texture == null) continue;

                if (_lookup.ContainsKey(entry.Type))
                {
                    Debug.LogWarning($"<color=orange>[CursorConfig]</color> Cursor '{entry.Type}' definido mais de uma vez; usando o último.");
                }
                _lookup[entry.Type] = entry;
            }
        }

        /// <summary>
        /// Textura e hotspot do tipo pedido (ou do Default, se o tipo não tiver textura).
        /// Retorna false quando nem o tipo nem o Default estão configurados.
        /// </summary>
        public bool TryGetCursor(CursorType type, out Texture2D texture, out Vector2 hotspot)
        {
            if (_lookup == null)
            {
                Initialize();
            }

            if (_lookup.TryGetValue(type, out var entry) ||
                (type != CursorType.Default && _lookup.TryGetValue(CursorType.Default, out entry)))
            {
                texture = entry.Texture;
                hotspot = entry.Hotspot;
                return true;
            }

            texture = null;
            hotspot = Vector2.zero;
            return false;
        }
    }
}
