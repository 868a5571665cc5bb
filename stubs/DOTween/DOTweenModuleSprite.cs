// Stand-in for DOTween's Sprite module (DG.Tweening.DOTweenModuleSprite): the SpriteRenderer colour shortcut.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTweenModuleSprite
    {
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this SpriteRenderer target, Color endValue, float duration) =>
            ShortcutExtensions.ColorTween(() => target.color, x => target.color = x, endValue, duration, target);
    }
}
