/*
 * Describes one weather particle layer: which named effect to use, how strongly, in what tint, and
 * where relative to the arena centre.
 */
using System;
using UnityEngine;

namespace Forge.Core.Data.Events
{
    /// <summary>Configuração de uma camada de clima para um estágio.</summary>
    [Serializable]
    public class WeatherLayerConfig
    {
        [Tooltip("Nome do efeito no database (selecionado via dropdown)")]
        public string EffectName = ""; // Seleção via Editor dropdown

        [Tooltip("Intensidade do efeito (multiplica a taxa de emissão das partículas)")]
        [Range(0f, 2f)]
        public float Intensity = 1f;

        [Tooltip("Tint aplicado às partículas")]
        public Color ColorTint = Color.white;

        [Tooltip("Offset de posição em relação ao centro da arena")]
        public Vector3 PositionOffset = Vector3.zero;

        /// <summary>
        /// A layer counts as valid only when an effect name is set; a null or empty name fails the
        /// check.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(EffectName);
    }
}
