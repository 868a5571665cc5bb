/*
 * Holds the tuning values for card animations in an asset made from the Unity Create menu. The
 * fields are grouped by header into three slot-drop phases (flight, lay-down and impact), then
 * unit spawn, merge, hover, colors and trail. They are plain public fields with defaults and no
 * validation, so any value entered in the Inspector is kept as it is.
 */
using UnityEngine;
using DG.Tweening;

namespace Forge.View.UI
{
    /// <summary>
    /// Configurações de animação para cartas.
    /// Permite ajustar flight, spawn, merge e outros efeitos no Inspector.
    /// </summary>
    [CreateAssetMenu(fileName = "CardAnimationSettings", menuName = "Forge/UI/Card Animation Settings")]
    public class CardAnimationSettingsSO : ScriptableObject
    {
        [Header("═══ SLOT DROP - Fase 1: Voo ═══")]
        [Tooltip("Duração do voo até o slot")]
        public float flightDuration = 0.35f;
        
        [Tooltip("Altura máxima do arco")]
        public float arcHeight = 150f;
        
        [Tooltip("Curva do movimento vertical")]
        public AnimationCurve arcCurve = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 2f),
            new Keyframe(0.5f, 1f, 0f, 0f),
            new Keyframe(1f, 0f, -2f, 0f)
        );
        
        [Tooltip("Rotações durante o voo (graus)")]
        public Vector3 flightSpinRotation = new Vector3(15f, 360f, 10f);
        /// <summary>
        /// This DOTween ease decelerates, so the card moves fastest as it leaves and slows as it
        /// nears the slot.
        /// </summary>
        public Ease flightEase = Ease.OutQuad;
        
        [Header("═══ SLOT DROP - Fase 2: Deitar ═══")]
        [Tooltip("Duração do movimento de deitar")]
        public float layDownDuration = 0.2f;
        
        [Tooltip("Rotação final (deitado no slot)")]
        public Vector3 layDownRotation = new Vector3(75f, 0f, 0f);
        
        [Tooltip("Escala ao deitar")]
        public float layDownScale = 0.7f;
        /// <summary>
        /// InBack dips slightly backward before it moves forward, which gives the lay-down a small
        /// wind-up.
        /// </summary>
        public Ease layDownEase = Ease.InBack;
        
        [Header("═══ SLOT DROP - Fase 3: Impacto ═══")]
        [Tooltip("Duração do fade ao impactar")]
        public float impactFadeDuration = 0.1f;
        
        [Tooltip("Shake ao spawnar unidade")]
        public float spawnShakeStrength = 0.3f;
        
        [Tooltip("Duração do shake")]
        public float spawnShakeDuration = 0.2f;
        
        [Header("═══ UNIT SPAWN ═══")]
        [Tooltip("Curva de escala do spawn")]
        public AnimationCurve spawnScaleCurve = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 0f),      // Começa invisível
            new Keyframe(0.6f, 1.2f, 2f, -1f),  // Overshoot
            new Keyframe(0.8f, 0.9f, -1f, 1f),  // Bounce back
            new Keyframe(1f, 1f, 0f, 0f)       // Estável
        );
        public float spawnDuration = 0.4f;
        
        [Tooltip("Rotação de spawn (twist dramático)")]
        public float spawnTwistAngle = 15f;
        
        [Header("═══ MERGE ANIMATION ═══")]
        [Tooltip("Duração do merge")]
        public float mergeDuration = 0.4f;
        
        [Tooltip("Card espirala para unidade")]
        public float mergeSpiralRotations = 1.5f;
        
        [Tooltip("Escala mínima antes de desaparecer")]
        public float mergeMinScale = 0.05f;
        /// <summary>
        /// InQuart starts slowly and accelerates sharply, so most of the shrink and spin happens
        /// near the end.
        /// </summary>
        public Ease mergeEase = Ease.InQuart;
        
        [Tooltip("Força do pulse na unidade após merge")]
        public float mergeTargetPulseScale = 1.3f;
        
        [Header("═══ HOVER ANIMATIONS ═══")]
        public float hoverLiftHeight = 80f;
        public float hoverLiftDuration = 0.15f;
        /// <summary>
        /// The hover tilts (55 and 35 on x) are smaller than the final lay-down tilt of 75.
        /// </summary>
        public Vector3 slotHoverRotation = new Vector3(55f, 0f, 0f);
        public float slotHoverScale = 1.1f;
        public Vector3 mergeHoverRotation = new Vector3(35f, 0f, 5f);
        public float mergeHoverScale = 1.2f;
        
        /// <summary>
        /// Colors use Unity's 0-to-1 RGBA range. The three colors here are fully opaque, while the
        /// trail color below uses an alpha of 0.8, so it is partly see-through.
        /// </summary>
        [Header("═══ COLORS ═══")]
        public Color validMergeColor = new Color(0.4f, 1f, 0.5f, 1f);
        public Color invalidMergeColor = new Color(1f, 0.4f, 0.4f, 1f);
        public Color slotHoverColor = new Color(0.8f, 0.95f, 1f, 1f);
        
        [Header("═══ PARTICLES (Optional) ═══")]
        public bool useTrailEffect = true;
        public Color trailColor = new Color(1f, 0.9f, 0.5f, 0.8f);
    }
}
