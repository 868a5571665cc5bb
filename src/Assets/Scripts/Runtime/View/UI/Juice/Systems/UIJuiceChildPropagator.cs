/*
 * Tints and scales the Graphic components of this object's children together, always relative to
 * the color and scale each child had when it was collected. Awake collects the children once and
 * records their original colors and scales in lists that run parallel to the graphics and
 * transforms. Each public transition picks one of four configured states, multiplies the originals
 * by it, and either tweens with DOTween or assigns the result directly when instant.
 * PropagationType decides whether color, scale or both change, while ResetToNormal always restores
 * both. After the child hierarchy changes, RefreshChildren must be called, because nothing else
 * updates the lists.
 */
using System.Collections.Generic;
using DG.Tweening;
using Forge.View.UI.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Juice.Systems
{
    /// <summary>
    /// Propagador de estados para componentes filhos.
    /// Permite que mudanças de estado (hover, press, disabled) se propaguem para filhos.
    /// </summary>
    public class UIJuiceChildPropagator : UIJuiceBase
    {
        public enum PropagationType
        {
            ColorTint,
            Scale,
            Both
        }

        [Header("═══ PROPAGATION ═══")]
        [SerializeField] private PropagationType _propagationType = PropagationType.Both;
        /// <summary>
        /// When true, children on inactive GameObjects are also collected, so they pick up the
        /// current state once they are shown.
        /// </summary>
        [SerializeField] private bool _includeInactive;

        [Header("═══ STATES ═══")]
        [SerializeField] private PropagationState _normalState = new PropagationState
        {
            color = Color.white,
            scale = 1f,
            alpha = 1f
        };

        /// <summary>
        /// Color channels above 1 brighten: an original of (0.8, 0.6, 0.4) becomes (0.88, 0.66,
        /// 0.44) when hovered.
        /// </summary>
        [SerializeField] private PropagationState _hoveredState = new PropagationState
        {
            color = new Color(1.1f, 1.1f, 1.1f, 1f),
            scale = 1.05f,
            alpha = 1f
        };

        [SerializeField] private PropagationState _pressedState = new PropagationState
        {
            color = new Color(0.85f, 0.85f, 0.85f, 1f),
            scale = 0.95f,
            alpha = 1f
        };

        /// <summary>
        /// This state's alpha of 0.5 halves each child's own original alpha rather than setting it
        /// to 0.5.
        /// </summary>
        [SerializeField] private PropagationState _disabledState = new PropagationState
        {
            color = new Color(0.5f, 0.5f, 0.5f, 1f),
            scale = 0.98f,
            alpha = 0.5f
        };

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _transitionDuration = 0.15f;
        [SerializeField] private Ease _transitionEase = Ease.OutQuad;

        // Runtime
        private List<Graphic> _graphics = new List<Graphic>();
        /// <summary>
        /// _childTransforms and _originalScales share one index, and _graphics and _originalColors
        /// share another. The two pairs are filled separately, so their indexes need not line up.
        /// </summary>
        private List<RectTransform> _childTransforms = new List<RectTransform>();
        private List<Color> _originalColors = new List<Color>();
        private List<Vector3> _originalScales = new List<Vector3>();
        private Sequence _transitionSequence;

        protected override void Awake()
        {
            base.Awake();
            CollectChildren();
        }

        // ═══════════════════════════════════════════════════════════════
        // CHILDREN COLLECTION
        // ═══════════════════════════════════════════════════════════════

        private void CollectChildren()
        {
            _graphics.Clear();
            _childTransforms.Clear();
            _originalColors.Clear();
            _originalScales.Clear();

            // With no argument, GetComponentsInChildren skips inactive objects.
            var graphics = _includeInactive
                ? GetComponentsInChildren<Graphic>(true)
                : GetComponentsInChildren<Graphic>();

            foreach (var graphic in graphics)
            {
                // Skip self
                if (graphic.transform == transform) continue;

                _graphics.Add(graphic);
                _originalColors.Add(graphic.color);

                var rt = graphic.GetComponent<RectTransform>();
                // A scale entry is added only when a RectTransform is found. That is why the scale
                // lists can be shorter than the graphic lists.
                if (rt != null)
                {
                    _childTransforms.Add(rt);
                    _originalScales.Add(rt.localScale);
                }
            }
        }

        public void RefreshChildren()
        {
            // The children are reset before they are collected again. Otherwise the tinted or
            // scaled values currently showing would be stored as the new originals, and later
            // states would compound on them.
            ResetToNormal(true);
            CollectChildren();
        }

        // ═══════════════════════════════════════════════════════════════
        // PUBLIC STATE TRANSITIONS
        // ═══════════════════════════════════════════════════════════════

        public void TransitionToNormal(bool instant = false)
        {
            TransitionToState(_normalState, instant);
        }

        public void TransitionToHovered(bool instant = false)
        {
            TransitionToState(_hoveredState, instant);
        }

        public void TransitionToPressed(bool instant = false)
        {
            TransitionToState(_pressedState, instant);
        }

        public void TransitionToDisabled(bool instant = false)
        {
            TransitionToState(_disabledState, instant);
        }

        /// <summary>
        /// Unlike the Transition methods, this defaults to instant. It restores both color and
        /// scale whatever _propagationType is set to, and its non-instant tweens do not apply
        /// _transitionEase.
        /// </summary>
        public void ResetToNormal(bool instant = true)
        {
            _transitionSequence?.Kill();

            for (int i = 0; i < _graphics.Count; i++)
            {
                // A destroyed child compares equal to null in Unity, so it is skipped rather than
                // throwing.
                if (_graphics[i] != null)
                {
                    _graphics[i].DOKill();
                    if (instant)
                    {
                        _graphics[i].color = _originalColors[i];
                    }
                    else
                    {
                        _graphics[i].DOColor(_originalColors[i], _transitionDuration);
                    }
                }
            }

            for (int i = 0; i < _childTransforms.Count; i++)
            {
                if (_childTransforms[i] != null)
                {
                    _childTransforms[i].DOKill();
                    if (instant)
                    {
                        _childTransforms[i].localScale = _originalScales[i];
                    }
                    else
                    {
                        _childTransforms[i].DOScale(_originalScales[i], _transitionDuration);
                    }
                }
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // INTERNAL TRANSITION LOGIC
        // ═══════════════════════════════════════════════════════════════

        private void TransitionToState(PropagationState state, bool instant)
        {
            _transitionSequence?.Kill();

            // An instant call gives a duration of 0, which sends both helpers down the
            // direct-assignment branch. A configured _transitionDuration of 0 or less does the
            // same.
            float duration = instant ? 0f : _transitionDuration;

            if (_propagationType == PropagationType.ColorTint || _propagationType == PropagationType.Both)
            {
                TransitionColors(state, duration);
            }

            if (_propagationType == PropagationType.Scale || _propagationType == PropagationType.Both)
            {
                TransitionScales(state, duration);
            }
        }

        private void TransitionColors(PropagationState state, float duration)
        {
            for (int i = 0; i < _graphics.Count; i++)
            {
                if (_graphics[i] == null) continue;

                // The target is always worked out from the original color, never from the current
                // one, so repeated hover and press calls do not drift.
                Color targetColor = _originalColors[i] * state.color;
                // The state's alpha replaces the multiplied alpha, so state.color.a has no effect.
                // For example, an original alpha of 0.8 under the disabled state becomes 0.4.
                targetColor.a = _originalColors[i].a * state.alpha;

                if (duration > 0)
                {
                    // Any tween still running on this graphic is stopped first, so it cannot keep
                    // pulling toward an earlier state's target.
                    _graphics[i].DOKill();
                    _graphics[i].DOColor(targetColor, duration)
                        .SetEase(_transitionEase);
                }
                else
                {
                    // The kill is needed here too, or a running tween would overwrite the assigned
                    // color on its next update.
                    _graphics[i].DOKill();
                    _graphics[i].color = targetColor;
                }
            }
        }

        private void TransitionScales(PropagationState state, float duration)
        {
            for (int i = 0; i < _childTransforms.Count; i++)
            {
                if (_childTransforms[i] == null) continue;

                // The scale is uniform on every axis: an original of (1, 1, 1) in the pressed
                // state becomes (0.95, 0.95, 0.95).
                Vector3 targetScale = _originalScales[i] * state.scale;

                if (duration > 0)
                {
                    _childTransforms[i].DOKill();
                    _childTransforms[i].DOScale(targetScale, duration)
                        .SetEase(_transitionEase);
                }
                else
                {
                    _childTransforms[i].DOKill();
                    _childTransforms[i].localScale = targetScale;
                }
            }
        }

        [System.Serializable]
        public class PropagationState
        {
            /// <summary>
            /// Multiplied component-wise with each child's original color. White leaves the color
            /// unchanged.
            /// </summary>
            public Color color = Color.white;
            public float scale = 1f;
            public float alpha = 1f;
        }
    }
}
