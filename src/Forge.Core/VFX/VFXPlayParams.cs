/*
 * Holds the placement, timing, scale, color and attachment settings for one VFX playback, plus an
 * optional completion callback. The static factories fill the fields for the impact, area, beam
 * and aura cases and leave the rest at their defaults. Those defaults are a scale multiplier of 1,
 * white with ApplyColor on, and null for the nullable vectors, transforms and callback.
 */
using UnityEngine;
using System;

namespace Forge.Core.VFX
{
    /// <summary>
    /// Parâmetros para controlar o ciclo de vida de um VFX tocado.
    /// </summary>
    public class VFXPlayParams
    {
        public Vector3 StartPosition;
        /// <summary>
        /// These are nullable so that an unset end point, direction or scale override can be told
        /// apart from a zero vector.
        /// </summary>
        public Vector3? EndPosition;
        public Vector3? Direction;
        public Vector3 PositionOffset;

        /// <summary>Range da habilidade.</summary>
        public float AbilityRange;

        public float Duration;
        public float ScaleMultiplier = 1f;
        public Color Color = Color.white;
        public bool ApplyColor = true;
        public Transform AttachTo;
        public Transform ReferenceTransform;
        public Vector3? OverrideScale;
        public Action OnComplete;

        public static VFXPlayParams ForImpact(Vector3 pos, float range, Color col, float dur = 0.5f)
        {
            return new VFXPlayParams
            {
                StartPosition  = pos,
                AbilityRange   = range,
                Duration       = dur,
                Color          = col,
                ApplyColor     = true
            };
        }

        /// <summary>
        /// AbilityRange gets the diameter; for example, radius 3 gives 6.
        /// </summary>
        public static VFXPlayParams ForAOE(Vector3 center, float radius, Color col, float dur = 1f)
        {
            return new VFXPlayParams
            {
                StartPosition  = center,
                AbilityRange   = radius * 2f, // Usar diâmetro como referência
                Duration       = dur,
                Color          = col,
                ApplyColor     = true
            };
        }

        /// <summary>
        /// AbilityRange is the start-to-end distance; for example, (0,0,0) to (3,4,0) gives 5.
        /// </summary>
        public static VFXPlayParams ForBeam(Vector3 start, Vector3 end, Color col, float dur = 0.5f)
        {
            return new VFXPlayParams
            {
                StartPosition  = start,
                EndPosition    = end,
                AbilityRange   = Vector3.Distance(start, end),
                Duration       = dur,
                Color          = col,
                ApplyColor     = true
            };
        }

        /// <summary>
        /// attachTo is read at once for StartPosition, so it must not be null. That position is a
        /// snapshot taken at creation and does not follow later movement.
        /// </summary>
        public static VFXPlayParams ForAura(Transform attachTo, float range, Color col, float dur)
        {
            return new VFXPlayParams
            {
                StartPosition  = attachTo.position,
                AttachTo       = attachTo,
                AbilityRange   = range,
                Duration       = dur,
                Color          = col,
                ApplyColor     = true
            };
        }
    }
}
