/*
 * Shows one element's gauge, count and kanji label. SetValue stores a fill ratio of 0 to 1 and
 * tints the fill, count text and background with the given color. When animation is on, Update
 * eases the slider toward that ratio each frame; otherwise SetValue sets the slider directly.
 * Awake chooses an element from the GameObject's name and passes it to SetupForElement, which sets
 * the kanji label.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Forge.Core.Enums;

namespace Forge.View.UI.Setup
{
    /// <summary>
    /// 元素バー - 単一元素のゲージと個数表示
    ///
    /// 機能:
    /// - 元素ゲージの表示
    /// - 現在値/最大値の表示
    /// - 元素の漢字表示
    /// </summary>
    public class ElementBar : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Slider _slider;
        [SerializeField] private Image _fillImage;
        [SerializeField] private Image _backgroundImage;
        [SerializeField] private TextMeshProUGUI _countText;
        [SerializeField] private TextMeshProUGUI _kanjiText;

        [Header("Animation")]
        [SerializeField] private float _fillSpeed = 5f;
        [SerializeField] private bool _animateFill = true;

        private float _targetValue;
        private Color _elementColor;

        private void Awake()
        {
            // 元素名から色を自動設定
            string elementName = gameObject.name.ToLower();
            // The name is lowercased, so "FireBar" still matches. The first match wins, and a name
            // with no match leaves the kanji label unchanged.
            if (elementName.Contains("wood"))
                SetupForElement(ElementType.Wood);
            else if (elementName.Contains("fire"))
                SetupForElement(ElementType.Fire);
            else if (elementName.Contains("earth"))
                SetupForElement(ElementType.Earth);
            else if (elementName.Contains("metal"))
                SetupForElement(ElementType.Metal);
            else if (elementName.Contains("water"))
                SetupForElement(ElementType.Water);
        }

        private void Update()
        {
            // スライダーアニメーション
            if (_animateFill && _slider != null)
            {
                // This closes a fixed share of the remaining gap each frame. At 60 fps with speed
                // 5, t is about 0.083, so about 8% of the gap closes per frame and the slider
                // approaches the target without landing on it exactly.
                _slider.value = Mathf.Lerp(_slider.value, _targetValue, Time.deltaTime * _fillSpeed);
            }
        }

        /// <summary>
        /// ゲージと個数を更新
        /// </summary>
        public void SetValue(int count, int maxCount, Color color)
        {
            _elementColor = color;
            // For example, 3 of 4 gives 0.75. A maxCount of 0 or less gives 0 and avoids dividing
            // by zero.
            _targetValue = maxCount > 0 ? (float)count / maxCount : 0f;

            if (!_animateFill && _slider != null)
            {
                // With animation on, SetValue leaves the slider alone and Update moves it instead.
                _slider.value = _targetValue;
            }

            if (_fillImage != null)
            {
                _fillImage.color = color;
            }

            if (_countText != null)
            {
                _countText.text = count.ToString();
                // A zero count is drawn in half-transparent grey rather than the element color.
                _countText.color = count > 0 ? color : new Color(0.5f, 0.5f, 0.5f, 0.5f);
            }

            // 背景の明るさ調整
            if (_backgroundImage != null)
            {
                // Only a full, non-empty gauge gets the stronger 0.3 tint, so 0 of 0 stays at 0.1.
                float alpha = count == maxCount && count > 0 ? 0.3f : 0.1f;
                _backgroundImage.color = new Color(color.r, color.g, color.b, alpha);
            }
        }

        /// <summary>
        /// 元素を設定
        /// </summary>
        public void SetupForElement(ElementType element)
        {
            if (_kanjiText != null)
            {
                _kanjiText.text = element.GetKanji();
                _kanjiText.color = element.GetColor();
            }
        }
    }
}
