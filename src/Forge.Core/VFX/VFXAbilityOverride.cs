/*
 * Serializable per-ability VFX settings: optional definition IDs for cast and impact, a switch for
 * the procedural fallback, and a scale multiplier that defaults to 1.
 */
using System;
using UnityEngine;

namespace Forge.Core.VFX
{
    [Serializable]
    public class VFXAbilityOverride
    {
        [Tooltip("ID de um VFXDefinition específico para o cast")]
        public string OverrideDefinitionId;

        [Tooltip("ID para o impacto")]
        public string ImpactDefinitionId;

        [Tooltip("Desabilita o fallback procedural")]
        public bool DisableProceduralFallback;

        [Tooltip("Multiplicador de escala manual")]
        public float ScaleOverride = 1f;
    }
}
