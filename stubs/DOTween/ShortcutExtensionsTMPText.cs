// Stand-in for DOTween's TextMeshPro shortcuts (DG.Tweening.ShortcutExtensionsTMPText): colour and fade of a TMP_Text.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using TMPro;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Tweens only a TMP_Text's colour and alpha; DOTween Pro's class also offers DOText,
    /// DOFontSize and others.
    /// </summary>
    public static class ShortcutExtensionsTMPText
    {
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this TMP_Text target, Color endValue, float duration) =>
            ShortcutExtensions.ColorTween(() => target.color, x => target.color = x, endValue, duration, target);

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this TMP_Text target, float endValue, float duration) =>
            ShortcutExtensions.AlphaTween(() => target.color, x => target.color = x, endValue, duration, target);
    }
}
