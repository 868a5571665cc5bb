/*
 * Holds the tunable visuals for bench slots as one Unity asset, grouped into four serializable
 * profiles for colors, timing, scale and validation distances. Callers read a profile through the
 * config's read-only properties and ask it for a value per SlotVisualState, or reach a shared
 * instance through the static Default accessor. The config's OnValidate keeps the timing and scale
 * profiles inside their lower bounds while the asset is edited.
 */
using System;
using UnityEngine;

namespace Forge.Core.Systems.Bench
{
    /// <summary>
    /// ScriptableObject that defines all visual parameters for Bench Slots.
    /// Single source of truth for colors, timing, and scaling.
    /// </summary>
    [CreateAssetMenu(fileName = "BenchSlotConfig", menuName = "Forge/Bench/Slot Configuration")]
    public class BenchSlotConfig : ScriptableObject
    {
        #region Inspector Fields

        [Header("═══ COLORS ═══")]
        [SerializeField] private SlotColorProfile _colors = new SlotColorProfile();

        [Header("═══ TIMING ═══")]
        [SerializeField] private SlotTimingProfile _timing = new SlotTimingProfile();

        [Header("═══ SCALE ═══")]
        [SerializeField] private SlotScaleProfile _scale = new SlotScaleProfile();

        [Header("═══ VALIDATION ═══")]
        [SerializeField] private SlotValidationProfile _validation = new SlotValidationProfile();

        #endregion

        #region Properties

        public SlotColorProfile Colors => _colors;
        public SlotTimingProfile Timing => _timing;
        public SlotScaleProfile Scale => _scale;
        public SlotValidationProfile Validation => _validation;

        #endregion

        #region Default Instance

        /// <summary>
        /// Cached across calls, so Resources is searched at most once for as long as the cached
        /// object stays alive.
        /// </summary>
        private static BenchSlotConfig _default;
        
        /// <summary>
        /// Returns or creates a default config instance for runtime fallback.
        /// </summary>
        public static BenchSlotConfig Default
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed asset as missing, so the
                // lookup runs again after the cached one is destroyed.
                if (_default == null)
                {
                    _default = Resources.Load<BenchSlotConfig>("BenchSlotConfig");
                    if (_default == null)
                    {
                        Debug.LogWarning("[BenchSlotConfig] Default config not found in Resources. Creating runtime default.");
                        // A runtime instance carries the field initializer values of every
                        // profile.
                        _default = CreateInstance<BenchSlotConfig>();
                    }
                }
                return _default;
            }
        }

        #endregion

        #region Unity Methods

        /// <summary>
        /// Only timing and scale are clamped here; colors and the validation radii get no check
        /// beyond their inspector attributes.
        /// </summary>
        private void OnValidate()
        {
            _timing.Validate();
            _scale.Validate();
        }

        #endregion
    }

    #region Config Profiles

    [Serializable]
    public class SlotColorProfile
    {
        [Header("Idle States")]
        public Color IdleEmpty = new Color(1f, 1f, 1f, 0.5f);
        public Color IdleOccupied = new Color(0.5f, 0.5f, 0.5f, 0.3f);

        [Header("Hover States")]
        public Color HoverEmpty = new Color(0f, 1f, 0f, 0.5f);
        public Color HoverSwap = new Color(1f, 0.5f, 0f, 0.5f);
        public Color HoverMerge = new Color(1f, 0.9f, 0f, 0.8f);

        [Header("Action States")]
        public Color DropSuccess = new Color(0f, 1f, 0.5f, 0.6f);
        public Color DropFail = new Color(1f, 0.3f, 0.3f, 0.5f);

        [Header("Visibility")]
        public Color Hidden = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// Idle is the one state whose color depends on occupancy; any state outside the listed
        /// cases falls back to IdleEmpty.
        /// </summary>
        public Color GetColorForState(SlotVisualState state, bool isOccupied)
        {
            return state switch
            {
                SlotVisualState.Hidden => Hidden,
                SlotVisualState.Idle => isOccupied ? IdleOccupied : IdleEmpty,
                SlotVisualState.HoverEmpty => HoverEmpty,
                SlotVisualState.HoverSwap => HoverSwap,
                SlotVisualState.HoverMerge => HoverMerge,
                SlotVisualState.DropSuccess => DropSuccess,
                SlotVisualState.DropFail => DropFail,
                _ => IdleEmpty
            };
        }
    }

    /// <summary>
    /// Range attributes only bound the inspector sliders, so values set from code or loaded data
    /// can fall outside them.
    /// </summary>
    [Serializable]
    public class SlotTimingProfile
    {
        [Header("Visibility")]
        [Range(0.1f, 1f)] public float ShowDuration = 0.3f;
        [Range(0.1f, 1f)] public float HideDuration = 0.2f;
        [Range(0f, 0.2f)] public float CascadeDelay = 0.05f;

        [Header("State Transitions")]
        [Range(0.05f, 0.5f)] public float StateTransitionDuration = 0.15f;
        [Range(0.03f, 0.2f)] public float QuickTransitionDuration = 0.08f;

        [Header("Effects")]
        [Range(0.1f, 0.5f)] public float DropEffectDuration = 0.25f;
        [Range(0.1f, 0.5f)] public float ReleaseEffectDuration = 0.2f;

        [Header("Cooldowns")]
        [Range(0.05f, 0.3f)] public float OccupationCooldown = 0.1f;
        [Range(1f, 10f)] public float ReservationTimeout = 5f;

        /// <summary>
        /// Validates timing values to prevent invalid configurations.
        /// </summary>
        public void Validate()
        {
            // Only these three durations get a floor, each equal to its Range minimum, for example
            // a ShowDuration of 0.05 becomes 0.1; upper bounds and the other fields are left as
            // they are.
            ShowDuration = Mathf.Max(0.1f, ShowDuration);
            HideDuration = Mathf.Max(0.1f, HideDuration);
            StateTransitionDuration = Mathf.Max(0.05f, StateTransitionDuration);
        }
    }

    [Serializable]
    public class SlotScaleProfile
    {
        [Header("Base")]
        public Vector3 BaseScale = Vector3.one;
        
        [Header("Hover")]
        [Range(1f, 1.5f)] public float HoverMultiplier = 1.2f;
        [Range(1f, 1.5f)] public float MergeHoverMultiplier = 1.3f;

        [Header("Effects")]
        public Vector3 DropPunchScale = new Vector3(0.12f, 0.12f, 0.12f);
        [Range(0f, 1f)] public float ReleaseShrinkFactor = 0.95f;

        /// <summary>
        /// Validates scale values.
        /// </summary>
        public void Validate()
        {
            // A squared length under 0.01 means a length under 0.1, so (0.05, 0.05, 0.05) with a
            // squared length of 0.0075 is reset to one.
            if (BaseScale.sqrMagnitude < 0.01f) BaseScale = Vector3.one;
        }

        /// <summary>
        /// Scales the passed baseScale rather than the BaseScale field, so with a base of (1,1,1)
        /// HoverSwap gives 1.2, HoverMerge 1.3, Hidden zero, and the drop states keep the base.
        /// </summary>
        public Vector3 GetScaleForState(SlotVisualState state, Vector3 baseScale)
        {
            return state switch
            {
                SlotVisualState.Hidden => Vector3.zero,
                SlotVisualState.HoverEmpty or SlotVisualState.HoverSwap => baseScale * HoverMultiplier,
                SlotVisualState.HoverMerge => baseScale * MergeHoverMultiplier,
                _ => baseScale
            };
        }
    }

    [Serializable]
    public class SlotValidationProfile
    {
        [Range(0.1f, 2f)] public float SnapRadius = 1.5f;
        [Range(0.1f, 2f)] public float MaxDropDistance = 1.2f;
        [Range(0.1f, 1f)] public float ValidationRadius = 0.5f;
    }

    #endregion
}
