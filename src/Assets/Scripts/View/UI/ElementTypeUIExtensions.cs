using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Data;

namespace Forge.View.UI
{
    /// <summary>
    /// Extension methods para ElementType com funcionalidades de UI/Visual.
    /// IMPORTANTE: Esta classe está no pacote View porque UnityEngine.Sprite
    /// e UnityEngine.Color não estão disponíveis na Logic Layer.
    /// </summary>
    public static class ElementTypeUIExtensions
    {
        /// <summary>
        /// Retorna o sprite do ícone do elemento.
        /// </summary>
        public static Sprite GetIcon(this ElementType element)
        {
            if (ElementDatabase.Instance != null)
            {
                return ElementDatabase.Instance.GetSprite(element);
            }
            return null;
        }

        /// <summary>
        /// Retorna a cor associada ao elemento (para UI, particles, etc.).
        /// </summary>
        public static UnityEngine.Color GetColor(this ElementType element)
        {
            switch (element)
            {
                case ElementType.Wood:  return new UnityEngine.Color(0.2f, 0.8f, 0.3f);
                case ElementType.Fire:  return new UnityEngine.Color(1f, 0.3f, 0.1f);
                case ElementType.Earth: return new UnityEngine.Color(0.9f, 0.7f, 0.2f);
                case ElementType.Metal: return new UnityEngine.Color(0.85f, 0.85f, 0.9f);
                case ElementType.Water: return new UnityEngine.Color(0.2f, 0.5f, 1f);
                default:                return UnityEngine.Color.white;
            }
        }
    }
}
