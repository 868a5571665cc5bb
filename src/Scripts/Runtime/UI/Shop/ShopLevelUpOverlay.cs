/*
 * Plays a timed level-up overlay. A public Show overload builds or receives ShopLevelUpData, fills
 * the level label and banner sprite, spawns a shuffled set of unit icons into a container, then
 * runs one DOTween sequence that fades in, pops the banner, jumps each icon to a computed slot and
 * finally fades everything out. CalculateHybridPosition places the first few icons in a curved row
 * below the level text and spreads the rest over an ellipse that steers clear of the text area.
 * While showing, Update polls several inputs and cuts straight to a short fade-out. Show must run
 * ClearIcons and SetupHybridUnits before PlayAnimation, and FadeOut's completion resets the shared
 * state (_isShowing, _spawnedIcons, tween lists) and deactivates the object.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Forge.Core.Audio;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.InputManagement;
using Forge.Core.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Shop
{
    /// <summary>
    /// Premium, high-impact, dynamic level-up overlay for the Shop.
    /// Features circular, orbital container alignment of magical character icons around a large center banner,
    /// riding up in a highly satisfying, playful jump formation. Includes skip functionality.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class ShopLevelUpOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; later duplicates destroy themselves, and
        /// OnDestroy clears it only when the owning instance goes away.
        /// </summary>
        public static ShopLevelUpOverlay Instance { get; private set; }

        [Header("References")]
        [SerializeField] private CanvasGroup _overlayCanvasGroup;
        [SerializeField] private RectTransform _bannerRect;
        [SerializeField] private Image _bannerImage;
        [SerializeField] private TextMeshProUGUI _levelText;
        [SerializeField] private TextMeshProUGUI _descriptionText;
        [SerializeField] private ParticleSystem _sparkleParticles;
        [SerializeField] private Image _backgroundDimmer;

        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _levelUpSound;

        [Header("═══ HYBRID LAYOUT: HERO ROW (IMAGE 2) + EXPANSIVE ORBIT ═══")]
        [SerializeField] private RectTransform _iconsContainer;
        [Tooltip("Prefab de exibição da carinha/sprite da unidade")]
        [SerializeField] private GameObject _unitIconPrefab;

        [Header("Hero Row (Directly Below Title - Image 2 Style)")]
        [SerializeField] private int _heroRowCount = 4;
        [SerializeField] private float _heroSpacing = 145f;
        [SerializeField] private float _heroDropOffsetY = -75f;

        [Header("Outer Organic Orbit (Wide & Spread across Screen)")]
        [SerializeField] private float _outerOrbitRadiusX = 640f;
        [SerializeField] private float _outerOrbitRadiusY = 300f;
        [SerializeField] private Vector2 _orbitCenterOffset = new Vector2(0f, 0f);
        /// <summary>
        /// Caps how many shuffled items get icons; items past the cap are dropped after the
        /// shuffle, so which ones appear varies between shows.
        /// </summary>
        [SerializeField] private int _maxTotalUnits = 24;

        [Header("Timing & Animation")]
        [SerializeField] private float _fadeInDuration = 0.25f;
        [SerializeField] private float _bannerPopDuration = 0.4f;
        [SerializeField] private float _displayDuration = 3.0f;
        [SerializeField] private float _fadeOutDuration = 0.2f;
        [SerializeField] private float _skipFadeOutDuration = 0.12f;
        [SerializeField] private float _bannerStartScale = 0.2f;
        [SerializeField] private Ease _bannerEase = Ease.OutBack;
        [SerializeField] private float _bannerOvershoot = 1.7f;

        [Header("Colors")]
        [SerializeField] private Color _dimColor = new Color(0.04f, 0.04f, 0.08f, 0.75f);

        [Header("Banner Sprites (optional)")]
        [SerializeField] private Sprite[] _levelBannerSprites;

        // Runtime state
        private Sequence _mainSequence;
        private List<GameObject> _spawnedIcons = new List<GameObject>();
        /// <summary>
        /// Infinite bobbing tweens started when each icon lands; they live outside _mainSequence,
        /// so they are tracked here and killed explicitly.
        /// </summary>
        private List<Tween> _idleTweens = new List<Tween>();
        /// <summary>
        /// Rejects overlapping shows and gates input polling; it stays true through the fade-out
        /// until FadeOut's completion callback clears it.
        /// </summary>
        private bool _isShowing;
        private bool _skipRequested;
        /// <summary>
        /// Random rotation in radians picked once per show, shared by every outer slot so the whole
        /// orbit turns together and differs each time.
        /// </summary>
        private float _currentOrbitAngleOffset;

        private void Awake()
        {
            // A second overlay destroys itself and returns early, so only the registered instance
            // ever initialises or shows.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (_overlayCanvasGroup == null)
            {
                _overlayCanvasGroup = GetComponent<CanvasGroup>();
            }

            // Start fully transparent and non-blocking, then deactivate so Update does not run
            // until Show reactivates the object.
            _overlayCanvasGroup.alpha = 0f;
            _overlayCanvasGroup.blocksRaycasts = false;
            _overlayCanvasGroup.interactable = false;
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            KillAllTweens();
        }

        private void Update()
        {
            if (!_isShowing) return;

            // Every input source is checked each frame; any one of them counts as a skip.
            bool skipPressed = false;

            if (InputReader.Instance != null)
            {
                if (InputReader.Instance.IsSelectPressed()) skipPressed = true;
            }

            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape))
            {
                skipPressed = true;
            }

            if (Input.GetMouseButtonDown(0))
            {
                skipPressed = true;
            }

            if (skipPressed)
            {
                // Raised before skipping so the main sequence's end callback, if it still runs,
                // does not start a second fade-out.
                _skipRequested = true;
                SkipToEnd();
            }
        }

        #region Public API

        public void Show(ShopLevelUpData data)
        {
            // A call made while an overlay is already showing is dropped, not queued.
            if (data == null || _isShowing) return;

            gameObject.SetActive(true);
            _isShowing = true;
            _skipRequested = false;

            string cleanLevelTitle = CleanLocString(data.LevelTitle);
            string desc = CleanLocString(data.Description);
            string levelLabel = "ui_shop_levelup_float".Loc(data.Level);

            if (_levelText != null)
            {
                if (_descriptionText != null)
                {
                    // The level label is built identically in both branches; when a description
                    // field exists it is additionally blanked and hidden.
                    _levelText.text = $"<size=150%><b><color=#FFD700>{levelLabel.ToUpper()}</color></b></size>";
                    _descriptionText.text = "";
                    _descriptionText.gameObject.SetActive(false);
                }
                else
                {
                    _levelText.text = $"<size=150%><b><color=#FFD700>{levelLabel.ToUpper()}</color></b></size>";
                }
            }

            UpdateBannerSprite(data.Level);
            // Old icons must be gone before new ones are added, because PlayAnimation animates
            // every entry in _spawnedIcons.
            ClearIcons();
            SetupHybridUnits(data);
            PlayAnimation();
        }

        public void Show(ShopLevelConfig config, List<Sprite> newUnlockedUnits = null)
        {
            if (config == null) return;

            var data = new ShopLevelUpData
            {
                Level = config.Level,
                LevelTitle = config.GetLocalizedName(),
                Description = config.GetLocalizedDescription()
            };

            if (newUnlockedUnits != null)
            {
                foreach (var sprite in newUnlockedUnits)
                {
                    if (sprite != null)
                    {
                        // Each non-null sprite becomes an item with an empty name;
                        // TotalUnlocksCount below takes the count of the list as passed in.
                        data.FeaturedItems.Add(new ShopUnlockItem("", sprite, EvolutionStage.Baby, true, 3, Color.white));
                    }
                }
                data.TotalUnlocksCount = newUnlockedUnits.Count;
            }

            Show(data);
        }

        public void Show(int level, string levelName, string description, List<Sprite> newUnlockedUnits = null)
        {
            var data = new ShopLevelUpData
            {
                Level = level,
                LevelTitle = CleanLocString(levelName),
                Description = CleanLocString(description)
            };

            if (newUnlockedUnits != null)
            {
                foreach (var sprite in newUnlockedUnits)
                {
                    if (sprite != null)
                    {
                        // Same conversion as the config overload, except the title and description
                        // here are resolved through CleanLocString first.
                        data.FeaturedItems.Add(new ShopUnlockItem("", sprite, EvolutionStage.Baby, true, 3, Color.white));
                    }
                }
                data.TotalUnlocksCount = newUnlockedUnits.Count;
            }

            Show(data);
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Anchor for the hero row: the level text's world position expressed in the icon
        /// container's local space, or the origin if either reference is missing.
        /// </summary>
        private Vector2 GetRelativeCenter()
        {
            if (_levelText != null && _iconsContainer != null)
            {
                return _iconsContainer.InverseTransformPoint(_levelText.transform.position);
            }
            return Vector2.zero;
        }

        private string CleanLocString(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            // Bracketed text is treated as a key: "[shop_title]" becomes "shop_title", returned
            // translated if the manager knows it, else returned bare; "[]" has length 2, skips
            // this branch and is looked up as is.
            if (text.StartsWith("[") && text.EndsWith("]") && text.Length > 2)
            {
                string key = text.Substring(1, text.Length - 2);
                if (LocalizationManager.Instance != null && LocalizationManager.Instance.HasKey(key))
                {
                    return LocalizationManager.Instance.Get(key);
                }
                return key;
            }

            if (LocalizationManager.Instance != null && LocalizationManager.Instance.HasKey(text))
            {
                return LocalizationManager.Instance.Get(text);
            }

            return text;
        }

        private void UpdateBannerSprite(int level)
        {
            if (_bannerImage != null && _levelBannerSprites != null && _levelBannerSprites.Length > 0)
            {
                // Level 1 maps to the first sprite; level 0 or below clamps to index 0, and level
                // 10 with four sprites clamps to index 3. A null entry leaves the current banner
                // sprite unchanged.
                int index = Mathf.Clamp(level - 1, 0, _levelBannerSprites.Length - 1);
                if (index < _levelBannerSprites.Length && _levelBannerSprites[index] != null)
                {
                    _bannerImage.sprite = _levelBannerSprites[index];
                    _bannerImage.enabled = true;
                }
            }
        }

        private void SetupHybridUnits(ShopLevelUpData data)
        {
            if (_iconsContainer == null || _unitIconPrefab == null || data.FeaturedItems == null) return;

            // Shuffles a copy in place (each slot swaps with a random slot at or after it),
            // leaving data.FeaturedItems in its original order.
            var sprites = new List<ShopUnlockItem>(data.FeaturedItems);

            for (int i = 0; i < sprites.Count; i++)
            {
                var temp = sprites[i];
                int randomIndex = UnityEngine.Random.Range(i, sprites.Count);
                sprites[i] = sprites[randomIndex];
                sprites[randomIndex] = temp;
            }

            int count = Mathf.Min(sprites.Count, _maxTotalUnits);
            if (count == 0) return;

            // Chosen only when at least one icon will be placed, before any positions are
            // computed.
            _currentOrbitAngleOffset = UnityEngine.Random.Range(0f, Mathf.PI * 2f);

            for (int i = 0; i < count; i++)
            {
                var item = sprites[i];
                // Items without an icon are skipped, so fewer icons than count may spawn and the
                // index in the object name can have gaps.
                if (item.Icon == null) continue;

                var iconGO = Instantiate(_unitIconPrefab, _iconsContainer);
                iconGO.name = $"HybridUnit_{i}_{item.Name}";

                var img = iconGO.GetComponent<Image>();
                if (img == null) img = iconGO.GetComponentInChildren<Image>();
                if (img != null)
                {
                    img.sprite = item.Icon;
                    img.color = Color.white;
                    img.preserveAspect = true;
                }

                var textComponents = iconGO.GetComponentsInChildren<TextMeshProUGUI>();
                foreach (var tmp in textComponents)
                {
                    tmp.text = "";
                }

                var rt = iconGO.GetComponent<RectTransform>();
                // Icons stay invisible at zero scale until PlayAnimation pops them in.
                rt.localScale = Vector3.zero;

                _spawnedIcons.Add(iconGO);
            }
        }

        /// <summary>
        /// Returns an anchored position for icon index out of totalCount: hero slots relative to
        /// the level text, outer slots on a spiral-like ellipse around the container origin.
        /// </summary>
        private Vector2 CalculateHybridPosition(int index, int totalCount)
        {
            Vector2 center = GetRelativeCenter();
            // Must match the heroCount computed in PlayAnimation, otherwise the stagger timing and
            // jump height would treat icons differently from their placement.
            int heroCount = Mathf.Min(Mathf.Clamp(_heroRowCount, 3, 5), totalCount);

            if (index < heroCount)
            {
                // t spreads hero icons over -1..1; with four heroes and spacing 145, totalWidth is
                // 435 and x offsets are -217.5, -72.5, 72.5 and 217.5.
                float t = heroCount > 1 ? (float)index / (heroCount - 1) * 2f - 1f : 0f;
                float totalWidth = (heroCount - 1) * _heroSpacing;
                float x = center.x + t * (totalWidth * 0.5f);
                // Middle icons sag lower: t = ±1/3 gives (1 - 1/9) * 12 ≈ 10.7 units extra drop,
                // while the end icons (t = ±1) get none.
                float bowCurve = (1f - t * t) * 12f;
                float y = center.y + _heroDropOffsetY - bowCurve;

                return new Vector2(x, y);
            }

            int outerIndex = index - heroCount;
            int outerTotal = totalCount - heroCount;

            // The outer ring is centred on the container origin plus the offset, not on the level
            // text like the hero row.
            Vector2 outerCenter = Vector2.zero + _orbitCenterOffset;

            // A single outer icon would divide by zero in normalizedT, so it is placed half the
            // vertical radius below the orbit centre instead.
            if (outerTotal == 1)
            {
                return new Vector2(outerCenter.x, outerCenter.y - _outerOrbitRadiusY * 0.5f);
            }

            // About 137.5 degrees in radians; stepping each outer icon by it keeps successive
            // angles from lining up.
            float goldenAngle = 2.3999672f;
            float angle = (Mathf.PI / 2f) + (outerIndex * goldenAngle) + _currentOrbitAngleOffset;

            float normalizedT = (float)outerIndex / (outerTotal - 1);
            // The first outer icon sits at 15% of the radius and the last at full radius; the
            // square root pushes middle icons outward, e.g. halfway gives sqrt(0.5) ≈ 0.71 and a
            // scale of about 0.75.
            float radiusScale = Mathf.Lerp(0.15f, 1.0f, Mathf.Sqrt(normalizedT));

            // Fixed per index, up to ±25 units, so the layout looks irregular yet repeats for the
            // same index and angle offset.
            float jitterX = Mathf.Sin(outerIndex * 7.3f) * 25f;
            float jitterY = Mathf.Cos(outerIndex * 5.1f) * 25f;

            float radiusX = _outerOrbitRadiusX * radiusScale + jitterX;
            float radiusY = _outerOrbitRadiusY * radiusScale + jitterY;

            float outerX = outerCenter.x + Mathf.Cos(angle) * radiusX;
            float outerY = outerCenter.y + Mathf.Sin(angle) * radiusY;

            // With the text at y = 0 and a -75 drop, the keep-out band is y from -145 to 80; with
            // four heroes at 145 spacing the half-width is 320, raised to the 340 minimum.
            float textZoneTop = center.y;
            float textZoneBottom = center.y + _heroDropOffsetY;
            float clearYMax = textZoneTop + 80f;
            float clearYMin = textZoneBottom - 70f;
            float clearXSpread = heroCount * _heroSpacing * 0.5f + 30f;

            clearXSpread = Mathf.Max(clearXSpread, 340f);

            // A slot inside the band is pushed sideways past the box on its own side, e.g. x = 100
            // becomes 340 + 25 + 30 = 395.
            if (outerY > clearYMin && outerY < clearYMax && Mathf.Abs(outerX) < clearXSpread)
            {
                if (outerX >= 0f)
                {
                    outerX = clearXSpread + 25f + (outerX * 0.3f);
                }
                else
                {
                    outerX = -clearXSpread - 25f + (outerX * 0.3f);
                }
            }

            return new Vector2(outerX, outerY);
        }

        /// <summary>
        /// Resets the overlay and icons to their start state, fires sparkle and sound, and builds
        /// the single main sequence whose last step triggers the normal fade-out.
        /// </summary>
        private void PlayAnimation()
        {
            // Kills any main sequence and idle tweens still running so a new show does not fight
            // old tweens on the same transforms.
            KillAllTweens();

            _overlayCanvasGroup.alpha = 0;
            _overlayCanvasGroup.blocksRaycasts = true;
            _overlayCanvasGroup.interactable = true;

            if (_backgroundDimmer != null)
            {
                _backgroundDimmer.color = new Color(_dimColor.r, _dimColor.g, _dimColor.b, 0f);
            }

            var effectiveBannerRect = GetEffectiveBannerRect();
            if (effectiveBannerRect != null)
            {
                effectiveBannerRect.localScale = Vector3.one * _bannerStartScale;
            }

            if (_sparkleParticles != null)
            {
                _sparkleParticles.Clear();
                _sparkleParticles.Play();
            }

            if (_levelUpSound != null && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlayUI(_levelUpSound);
            }

            _mainSequence = DOTween.Sequence();

            _mainSequence.Append(_overlayCanvasGroup.DOFade(1f, _fadeInDuration).SetEase(Ease.OutQuad));
            if (_backgroundDimmer != null)
            {
                _mainSequence.Join(_backgroundDimmer.DOColor(_dimColor, _fadeInDuration));
            }

            if (effectiveBannerRect != null)
            {
                _mainSequence.Append(
                    effectiveBannerRect.DOScale(Vector3.one, _bannerPopDuration)
                        .SetEase(_bannerEase, _bannerOvershoot)
                );
            }

            if (_spawnedIcons.Count > 0)
            {
                int totalUnits = _spawnedIcons.Count;
                int heroCount = Mathf.Min(Mathf.Clamp(_heroRowCount, 3, 5), totalUnits);
                // Icons start once the banner pop is 35% through; with the defaults that is 0.25 +
                // 0.4 * 0.35 = 0.39 s.
                float unitsStartTime = _fadeInDuration + (_bannerPopDuration * 0.35f);

                for (int i = 0; i < totalUnits; i++)
                {
                    int index = i;
                    var unitRt = _spawnedIcons[index].GetComponent<RectTransform>();

                    // Every icon launches from the container origin at zero scale, so the jump
                    // visibly travels out to its slot.
                    unitRt.anchoredPosition = Vector2.zero;
                    unitRt.localScale = Vector3.zero;

                    Vector2 targetPosition = CalculateHybridPosition(index, totalUnits);

                    bool isHeroUnit = index < heroCount;
                    // Hero icons stagger by 0.035 s each; outer icons start 0.1 s in and stagger
                    // by 0.025 s, so with four heroes index 4 starts at 0.49 s.
                    float innerOffset = isHeroUnit ? (index * 0.035f) : (0.1f + (index - heroCount) * 0.025f);

                    float jumpHeight = isHeroUnit ? 65f : UnityEngine.Random.Range(70f, 100f);
                    float finalAngle = UnityEngine.Random.Range(-25f, 25f);
                    float startRotZ = UnityEngine.Random.Range(-5f, 5f);

                    // The icon starts tilted by up to ±25 degrees, then the rotate tween below
                    // settles it to within ±5 degrees.
                    unitRt.localEulerAngles = new Vector3(0f, 0f, finalAngle);

                    _mainSequence.Insert(unitsStartTime + innerOffset,
                        unitRt.DOScale(Vector3.one, 0.45f).SetEase(Ease.OutBack, 2.2f)
                    );

                    _mainSequence.Insert(unitsStartTime + innerOffset,
                        unitRt.DOJumpAnchorPos(targetPosition, jumpHeight, 1, 0.55f, false)
                            .SetEase(Ease.OutQuad)
                    );

                    _mainSequence.Insert(unitsStartTime + innerOffset,
                        unitRt.DOLocalRotate(new Vector3(0f, 0f, startRotZ), 0.55f, RotateMode.Fast)
                            .SetEase(Ease.OutBack)
                    );

                    float landingTime = unitsStartTime + innerOffset + 0.55f;
                    // Fires at the moment the 0.55 s jump ends; the idle bob lives outside the
                    // sequence, so the check skips it if the overlay already closed.
                    _mainSequence.InsertCallback(landingTime, () =>
                    {
                        if (_isShowing && unitRt != null)
                        {
                            // The period grows by 0.06 s per index, so neighbouring icons bob out
                            // of phase; it loops with no end until KillIdleTweens.
                            var idleTween = unitRt.DOAnchorPosY(targetPosition.y + 6f, 1.2f + (index * 0.06f), false)
                                .SetEase(Ease.InOutSine)
                                .SetLoops(-1, LoopType.Yoyo)
                                .SetUpdate(true);
                            _idleTweens.Add(idleTween);
                        }
                    });
                }
            }

            // Appended after the latest inserted tween ends, so the display time counts from when
            // the last icon has landed.
            _mainSequence.AppendInterval(_displayDuration);

            _mainSequence.AppendCallback(() =>
            {
                if (!_skipRequested)
                {
                    FadeOut(_fadeOutDuration);
                }
            });

            // Runs on unscaled time so a paused time scale does not freeze the overlay, and is
            // killed automatically if the GameObject is destroyed.
            _mainSequence.SetUpdate(true);
            _mainSequence.SetTarget(this);
            _mainSequence.SetLink(gameObject);
        }

        /// <summary>
        /// Fallback order: the assigned banner, then the level text's parent unless that parent is
        /// this overlay, then the level text itself, then this transform.
        /// </summary>
        private RectTransform GetEffectiveBannerRect()
        {
            if (_bannerRect != null) return _bannerRect;
            if (_levelText != null && _levelText.rectTransform.parent != null && _levelText.rectTransform.parent != transform)
            {
                return _levelText.rectTransform.parent as RectTransform;
            }
            if (_levelText != null) return _levelText.rectTransform;
            return transform as RectTransform;
        }

        private void SkipToEnd()
        {
            if (!_isShowing) return;

            // The main sequence is killed first, so its end callback never runs and only the
            // quicker skip fade plays.
            KillAllTweens();
            FadeOut(_skipFadeOutDuration);
        }

        /// <summary>
        /// Kills the idle bobs, then shrinks the banner to 0.8 and every icon to zero while fading
        /// the group out; all of these are joined so they finish together.
        /// </summary>
        private void FadeOut(float duration)
        {
            KillIdleTweens();

            var seq = DOTween.Sequence();

            seq.Append(_overlayCanvasGroup.DOFade(0f, duration).SetEase(Ease.InQuad));

            var effectiveBannerRect = GetEffectiveBannerRect();
            if (effectiveBannerRect != null)
            {
                seq.Join(effectiveBannerRect.DOScale(Vector3.one * 0.8f, duration).SetEase(Ease.InBack));
            }

            foreach (var icon in _spawnedIcons)
            {
                if (icon != null)
                {
                    var rt = icon.GetComponent<RectTransform>();
                    seq.Join(rt.DOScale(Vector3.zero, duration).SetEase(Ease.InBack));
                }
            }

            // Only when the fade finishes does the overlay stop blocking input, destroy its icons
            // and deactivate; _isShowing stays true until then, so Show calls during the fade are
            // ignored.
            seq.OnComplete(() =>
            {
                _isShowing = false;
                _overlayCanvasGroup.blocksRaycasts = false;
                _overlayCanvasGroup.interactable = false;
                if (_sparkleParticles != null)
                {
                    _sparkleParticles.Stop();
                }
                ClearIcons();
                gameObject.SetActive(false);
            });

            seq.SetUpdate(true);
            seq.SetTarget(this);
            seq.SetLink(gameObject);
        }

        private void KillIdleTweens()
        {
            foreach (var tween in _idleTweens)
            {
                tween?.Kill();
            }
            _idleTweens.Clear();
        }

        /// <summary>
        /// Stops the main sequence and the idle bobs; a fade-out sequence created by FadeOut is
        /// separate and is not affected.
        /// </summary>
        private void KillAllTweens()
        {
            _mainSequence?.Kill();
            _mainSequence = null;

            KillIdleTweens();
        }

        /// <summary>
        /// Idle tweens are killed before their transforms are destroyed; Unity destroys the objects
        /// at the end of the frame.
        /// </summary>
        private void ClearIcons()
        {
            KillIdleTweens();

            foreach (var icon in _spawnedIcons)
            {
                if (icon != null) Destroy(icon);
            }
            _spawnedIcons.Clear();
        }
        #endregion
    }
}
