// Stand-in for DOTween's UI module (DG.Tweening.DOTweenModuleUI): the DO... shortcuts for CanvasGroup, Graphic, Image and
// RectTransform that the game calls (fades, colours, fill, anchored position, size, shakes, jumps).
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        // ── CanvasGroup ──
        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration) =>
            ShortcutExtensions.FloatTween(() => target.alpha, x => target.alpha = x, endValue, duration, target);

        // ── Graphic (Image, texts...) ──
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration) =>
            ShortcutExtensions.ColorTween(() => target.color, x => target.color = x, endValue, duration, target);

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration) =>
            ShortcutExtensions.AlphaTween(() => target.color, x => target.color = x, endValue, duration, target);

        // ── Image ──
        public static TweenerCore<float, float, FloatOptions> DOFillAmount(this Image target, float endValue, float duration) =>
            ShortcutExtensions.FloatTween(() => target.fillAmount, x => target.fillAmount = x, Mathf.Clamp01(endValue), duration, target);

        // ── RectTransform ──
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            ShortcutExtensions.Vector2Tween(() => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration, target, snapping);

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            ShortcutExtensions.Vector2Tween(() => target.anchoredPosition, x => target.anchoredPosition = x, new Vector2(endValue, 0f), duration, target, snapping, AxisConstraint.X);

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            ShortcutExtensions.Vector2Tween(() => target.anchoredPosition, x => target.anchoredPosition = x, new Vector2(0f, endValue), duration, target, snapping, AxisConstraint.Y);

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            ShortcutExtensions.Vector2Tween(() => target.sizeDelta, x => target.sizeDelta = x, endValue, duration, target, snapping);

        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
        {
            var offsets = Paths.Shake(duration, new Vector3(strength, strength, 0f), vibrato, randomness, true, false, fadeOut, randomnessMode, out var durations);
            return ShortcutExtensions.PathTween(() => target.anchoredPosition, x => target.anchoredPosition = x, offsets, durations, duration, target, snapping);
        }

        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, Vector2 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
        {
            var offsets = Paths.Shake(duration, new Vector3(strength.x, strength.y, 0f), vibrato, randomness, true, true, fadeOut, randomnessMode, out var durations);
            return ShortcutExtensions.PathTween(() => target.anchoredPosition, x => target.anchoredPosition = x, offsets, durations, duration, target, snapping);
        }

        /// <summary>Jumps to the end position: X moves steadily while Y bounces <paramref name="numJumps"/> times of
        /// <paramref name="jumpPower"/> height, drifting to the end Y.</summary>
        public static Sequence DOJumpAnchorPos(this RectTransform target, Vector2 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            if (numJumps < 1) numJumps = 1;
            float startY = 0f, offsetY = 0f;
            bool offsetSet = false;
            var s = DOTween.Sequence();
            var yTween = ShortcutExtensions.Vector2Tween(() => target.anchoredPosition, x => target.anchoredPosition = x, new Vector2(0f, jumpPower), duration / (numJumps * 2), target, snapping, AxisConstraint.Y)
                .SetEase(Ease.OutQuad).SetRelative(true).SetLoops(numJumps * 2, LoopType.Yoyo)
                .OnStart(() => startY = target.anchoredPosition.y);
            var xTween = ShortcutExtensions.Vector2Tween(() => target.anchoredPosition, x => target.anchoredPosition = x, new Vector2(endValue.x, 0f), duration, target, snapping, AxisConstraint.X)
                .SetEase(Ease.Linear);
            s.Append(xTween).Join(yTween).SetTarget(target).SetEase(DOTween.DefaultEaseType);
            s.safeTarget = target;
            yTween.OnUpdate(() =>
            {
                // The vertical drift is taken once, on the first update, as endValue.y minus the
                // start Y. In this stub it is always computed that way, unlike DOTween, which uses
                // endValue.y alone when the jump sequence is set as relative.
                if (!offsetSet) { offsetSet = true; offsetY = endValue.y - startY; }
                Vector2 pos = target.anchoredPosition;
                pos.y += offsetY * EaseManager.Evaluate(Ease.OutQuad, null, yTween.ElapsedPercentage(), 1f, DOTween.DefaultEaseOvershootOrAmplitude, 0f);
                target.anchoredPosition = pos;
            });
            return s;
        }
    }
}
