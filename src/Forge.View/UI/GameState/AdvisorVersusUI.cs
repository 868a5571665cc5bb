/*
 * Plays a "versus" intro for a battle. Player and enemy panels slide in from opposite sides, then
 * the banners fill, the names fade in, the VS panel pops and the canvas shakes. After a pause
 * everything slides back out and the canvas is hidden again. Awake keeps a single static Instance,
 * hides the overlay, parks the panels offscreen and captures the enemy portrait's base Y, its
 * color and the unit banners' materials, which PlayVersusSequence restores on every run.
 * PlayVersusSequence returns an IEnumerator that must be iterated, for example with
 * StartCoroutine, and it calls SetupShinyUnit for each unit slot and SetUnitsMaskable between
 * phases.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

namespace Forge.View.UI.GameState
{
    public class AdvisorVersusUI : MonoBehaviour
    {
        /// <summary>
        /// Data for one unit banner slot. IsShiny only takes effect when Stats is also set, because
        /// SetupShinyUnit needs Stats to configure the shiny material.
        /// </summary>
        public struct BannerUnitData
        {
            public UnityEngine.Sprite Sprite;
            public bool IsShiny;
            public Forge.Core.Data.UnitStatsSO Stats;
        }

        [Header("References")]
        [SerializeField] private CanvasGroup _mainCanvasGroup;
        
        [Header("Player Side")]
        [SerializeField] private RectTransform _playerPanel;
        [SerializeField] private Image _playerPortrait;
        [SerializeField] private TextMeshProUGUI _playerNameText;
        
        [Header("Enemy Side")]
        [SerializeField] private RectTransform _enemyPanel;
        [SerializeField] private Image _enemyPortrait;
        [SerializeField] private TextMeshProUGUI _enemyNameText;
        
        [Header("Banners")]
        [SerializeField] private Image _playerBanner;
        [SerializeField] private Image _playerBannerAdvisor;
        [SerializeField] private Image _playerBannerUnit1;
        [SerializeField] private Image _playerBannerUnit2;
        [SerializeField] private Image _enemyBanner;
        [SerializeField] private Image _enemyBannerAdvisor;
        [SerializeField] private Image _enemyBannerUnit1;
        [SerializeField] private Image _enemyBannerUnit2;
        
        [Header("VS Text/Image")]
        [SerializeField] private RectTransform _vsPanel;
        
        [Header("Animation Settings")]
        [SerializeField] private float _slideInDuration = 0.4f;
        [SerializeField] private float _clashPauseDuration = 1.5f;
        [SerializeField] private float _slideOutDuration = 0.3f;
        /// <summary>
        /// Horizontal anchored X distance used to park the panels offscreen: the player panel at
        /// -offset and the enemy panel at +offset, so with the default both sit 1200 units from
        /// centre.
        /// </summary>
        [SerializeField] private float _offscreenOffset = 1200f;
        [SerializeField] private float _bannerRevealDuration = 0.3f;
        [SerializeField] private float _nameFadeDuration = 0.2f;

        /// <summary>
        /// Base Y captured once in Awake, so the scale shift in PlayVersusSequence is always
        /// measured from it and does not build up over repeated runs.
        /// </summary>
        private float _originalEnemyPortraitY;
        /// <summary>
        /// Color the enemy portrait is tweened back to after it is set to black. It stays white if
        /// no portrait is assigned.
        /// </summary>
        private Color _originalEnemyPortraitColor = Color.white;
        /// <summary>
        /// Inspector materials that are restored whenever a slot's unit is not shiny, so a shiny
        /// material from an earlier run does not carry over.
        /// </summary>
        private Material _playerBannerUnit1OriginalMat;
        private Material _playerBannerUnit2OriginalMat;
        private Material _enemyBannerUnit1OriginalMat;
        private Material _enemyBannerUnit2OriginalMat;

        public static AdvisorVersusUI Instance { get; private set; }

        private void Awake()
        {
            // A duplicate destroys its own GameObject and returns before capturing anything, so
            // the surviving instance's state is left as it was.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Completely hide everything and disable raycasts
            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.alpha = 0f;
                _mainCanvasGroup.blocksRaycasts = false;
                _mainCanvasGroup.interactable = false;
            }

            // Move off-screen immediately
            if (_playerPanel != null)
            {
                _playerPanel.anchoredPosition = new Vector2(-_offscreenOffset, 0);
            }

            if (_enemyPanel != null)
            {
                _enemyPanel.anchoredPosition = new Vector2(_offscreenOffset, 0);
            }

            if (_vsPanel != null)
            {
                _vsPanel.localScale = Vector3.zero;
            }
            
            if (_enemyPortrait != null)
            {
                // These must be read before any run, because PlayVersusSequence overwrites the
                // portrait's anchored Y and color.
                _originalEnemyPortraitY = _enemyPortrait.rectTransform.anchoredPosition.y;
                _originalEnemyPortraitColor = _enemyPortrait.color;
            }

            if (_playerBannerUnit1 != null) _playerBannerUnit1OriginalMat = _playerBannerUnit1.material;
            if (_playerBannerUnit2 != null) _playerBannerUnit2OriginalMat = _playerBannerUnit2.material;
            if (_enemyBannerUnit1 != null) _enemyBannerUnit1OriginalMat = _enemyBannerUnit1.material;
            if (_enemyBannerUnit2 != null) _enemyBannerUnit2OriginalMat = _enemyBannerUnit2.material;
        }

        /// <summary>
        /// A null enemy advisor falls back to the name "Unknown" and no portrait. This overload is
        /// not an iterator, so the enemy name and portrait are resolved when it is called rather
        /// than when iteration starts. It forwards scale 1 and a non-boss enemy.
        /// </summary>
        public IEnumerator PlayVersusSequence(Forge.Core.Data.AdvisorSO playerAdvisor, Forge.Core.Data.AdvisorSO enemyAdvisor, BannerUnitData[] playerTopUnits = null, BannerUnitData[] enemyTopUnits = null)
        {
            string enemyNameStr = enemyAdvisor != null ? enemyAdvisor.LocalizedName : "Unknown";
            Sprite enemyPortraitSprite = enemyAdvisor != null ? Forge.Core.Infrastructure.Modding.AssetSwapper.GetPortrait(enemyAdvisor) : null;
            
            return PlayVersusSequence(playerAdvisor, enemyNameStr, enemyPortraitSprite, 1f, false, playerTopUnits, enemyTopUnits);
        }

        /// <summary>
        /// As an iterator, nothing here runs until the first MoveNext. A missing canvas group ends
        /// it at once with no state changed.
        /// </summary>
        public IEnumerator PlayVersusSequence(Forge.Core.Data.AdvisorSO playerAdvisor, string enemyName, Sprite enemyPortrait, float enemyScale = 1f, bool isBoss = false, BannerUnitData[] playerTopUnits = null, BannerUnitData[] enemyTopUnits = null, string playerName = null)
        {
            if (_mainCanvasGroup == null) yield break;

            // 1. Setup Data
            if (playerAdvisor != null)
            {
                if (_playerPortrait != null) _playerPortrait.sprite = Forge.Core.Infrastructure.Modding.AssetSwapper.GetPortrait(playerAdvisor);
                // A non-empty playerName overrides the advisor's localized name. If playerAdvisor
                // is null, the portrait, name and banner keep whatever the previous run set.
                if (_playerNameText != null) _playerNameText.text = string.IsNullOrEmpty(playerName) ? playerAdvisor.LocalizedName : playerName;
                if (_playerBannerAdvisor != null) _playerBannerAdvisor.sprite = Forge.Core.Infrastructure.Modding.AssetSwapper.GetPortrait(playerAdvisor);
            }

            // Reset unit banners
            if (_playerBannerUnit1 != null) _playerBannerUnit1.gameObject.SetActive(false);
            // Both slots are hidden first, so a slot whose data is absent or has no sprite stays
            // hidden instead of showing the last run's unit.
            if (_playerBannerUnit2 != null) _playerBannerUnit2.gameObject.SetActive(false);

            if (playerTopUnits != null)
            {
                // Slot 1 takes index 0 and slot 2 takes index 1. Any further entries are ignored.
                if (playerTopUnits.Length > 0 && playerTopUnits[0].Sprite != null && _playerBannerUnit1 != null)
                {
                    _playerBannerUnit1.sprite = playerTopUnits[0].Sprite;
                    _playerBannerUnit1.gameObject.SetActive(true);
                    SetupShinyUnit(_playerBannerUnit1, playerTopUnits[0], _playerBannerUnit1OriginalMat);
                }
                if (playerTopUnits.Length > 1 && playerTopUnits[1].Sprite != null && _playerBannerUnit2 != null)
                {
                    _playerBannerUnit2.sprite = playerTopUnits[1].Sprite;
                    _playerBannerUnit2.gameObject.SetActive(true);
                    SetupShinyUnit(_playerBannerUnit2, playerTopUnits[1], _playerBannerUnit2OriginalMat);
                }
            }

            // Enemy setup is skipped only when the name is empty and the portrait is null; in that
            // case the previous name and portrait remain.
            if (!string.IsNullOrEmpty(enemyName) || enemyPortrait != null)
            {
                if (_enemyPortrait != null && enemyPortrait != null)
                {
                    _enemyPortrait.sprite = enemyPortrait;
                    _enemyPortrait.transform.localScale = Vector3.one * enemyScale;
                    
                    // V5.41 Fix: Compensate for vertical overflow caused by scale.
                    // Since the RectTransform pivot is central, scaling > 1.0 expands it symmetrically.
                    // We shift it UP by half the height difference to ensure the lower part remains
                    // aligned with the banner bezel and the bottom edge doesn't over-stretch.
                    float overflowH = (enemyScale - 1f) * (_enemyPortrait.rectTransform.rect.height / 2f);
                    // For example, a rect height of 200 at scale 1.5 gives (1.5 - 1) * 100 = 50,
                    // so Y becomes the base plus 50. Scale 1 returns it to the base, and a scale
                    // below 1 gives a negative shift that moves it down.
                    _enemyPortrait.rectTransform.anchoredPosition = new Vector2(_enemyPortrait.rectTransform.anchoredPosition.x, _originalEnemyPortraitY + overflowH);
                    
                    // If the boss shader cannot be found, the portrait keeps whatever material it
                    // already had. A non-boss enemy clears the material to null.
                    if (isBoss)
                    {
                        // V5.41 Boss Procedural UI
                        Shader bossShader = Shader.Find("UI/ProceduralBossUI");
                        if (bossShader != null)
                        {
                            _enemyPortrait.material = new Material(bossShader);
                        }
                    }
                    else
                    {
                        _enemyPortrait.material = null;
                    }
                }
                
                // A horde check needs both singletons; if either is missing, the wave counts as
                // non-horde.
                bool isHorde = false;
                if (Forge.Core.Systems.GameLoopManager.Instance != null && Forge.Core.Systems.Events.HonorEventSystem.Instance != null)
                {
                    isHorde = Forge.Core.Systems.Events.HonorEventSystem.Instance.IsHordeWave(Forge.Core.Systems.GameLoopManager.Instance.CurrentWave);
                }
                
                if (_enemyNameText != null)
                {
                    _enemyNameText.text = enemyName;
                }
                
                if (_enemyBannerAdvisor != null)
                {
                    if (enemyPortrait != null) _enemyBannerAdvisor.sprite = enemyPortrait;
                    // The enemy advisor image is shown on the banner only for a normal wave, not
                    // for a boss or a horde wave.
                    _enemyBannerAdvisor.gameObject.SetActive(!isBoss && !isHorde);
                }
                
                // The portrait starts black and is tweened back to the captured color during the
                // clash phase.
                if (_enemyPortrait != null) _enemyPortrait.color = Color.black;
            }

            if (_enemyBannerUnit1 != null) _enemyBannerUnit1.gameObject.SetActive(false);
            if (_enemyBannerUnit2 != null) _enemyBannerUnit2.gameObject.SetActive(false);

            // A boss enemy leaves both enemy unit slots hidden, whatever enemyTopUnits holds.
            if (!isBoss && enemyTopUnits != null)
            {
                if (enemyTopUnits.Length > 0 && enemyTopUnits[0].Sprite != null && _enemyBannerUnit1 != null)
                {
                    _enemyBannerUnit1.sprite = enemyTopUnits[0].Sprite;
                    _enemyBannerUnit1.gameObject.SetActive(true);
                    SetupShinyUnit(_enemyBannerUnit1, enemyTopUnits[0], _enemyBannerUnit1OriginalMat);
                }
                if (enemyTopUnits.Length > 1 && enemyTopUnits[1].Sprite != null && _enemyBannerUnit2 != null)
                {
                    _enemyBannerUnit2.sprite = enemyTopUnits[1].Sprite;
                    _enemyBannerUnit2.gameObject.SetActive(true);
                    SetupShinyUnit(_enemyBannerUnit2, enemyTopUnits[1], _enemyBannerUnit2OriginalMat);
                }
            }

            // Reset States before showing
            if (_playerPanel != null) _playerPanel.anchoredPosition = new Vector2(-_offscreenOffset, 0);
            // Positions and scale are reset on every run, so each sequence starts from the same
            // offscreen state no matter where the last one ended.
            if (_enemyPanel != null) _enemyPanel.anchoredPosition = new Vector2(_offscreenOffset, 0);
            if (_vsPanel != null) _vsPanel.localScale = Vector3.zero;
            
            // Enable masking during intro
            SetUnitsMaskable(true);

            // Name alpha is zeroed so the DOFade to 1 in the clash phase has something to reveal.
            if (_playerNameText != null)
            {
                var c = _playerNameText.color;
                c.a = 0f;
                _playerNameText.color = c;
            }

            if (_enemyNameText != null)
            {
                var c = _enemyNameText.color;
                c.a = 0f;
                _enemyNameText.color = c;
            }

            // Fill starts at 0 so the banners sweep open during the clash and sweep closed again
            // on exit.
            if (_playerBanner != null) _playerBanner.fillAmount = 0f;
            if (_enemyBanner != null) _enemyBanner.fillAmount = 0f;

            // The canvas becomes visible only after all setup is done. blocksRaycasts is never
            // turned on in this class, so the overlay never takes input.
            _mainCanvasGroup.alpha = 1f;

            // 2. Phase 1: Slide in simultaneously
            Sequence slideInSeq = DOTween.Sequence();
            // Joined tweens all start together, so with the defaults this phase lasts 0.4 s.
            // OutBack overshoots past X = 0 slightly and then settles.
            if (_playerPanel != null) slideInSeq.Join(_playerPanel.DOAnchorPosX(0, _slideInDuration).SetEase(Ease.OutBack));
            if (_enemyPanel != null) slideInSeq.Join(_enemyPanel.DOAnchorPosX(0, _slideInDuration).SetEase(Ease.OutBack));
            yield return slideInSeq.WaitForCompletion();

            // 3. Phase 2: Reveal banners, text fade, VS slam, screen shake
            Sequence clashSeq = DOTween.Sequence();
            // The clash sequence lasts as long as its longest joined tween. With the defaults that
            // is 0.3 s (banners 0.3, names 0.2, portrait 0.2, VS 0.2, shake 0.3).
            if (_playerBanner != null) clashSeq.Join(_playerBanner.DOFillAmount(1f, _bannerRevealDuration).SetEase(Ease.OutQuad));
            if (_enemyBanner != null) clashSeq.Join(_enemyBanner.DOFillAmount(1f, _bannerRevealDuration).SetEase(Ease.OutQuad));
            
            if (_playerNameText != null) clashSeq.Join(_playerNameText.DOFade(1f, _nameFadeDuration).SetEase(Ease.InOutQuad));
            if (_enemyNameText != null) clashSeq.Join(_enemyNameText.DOFade(1f, _nameFadeDuration).SetEase(Ease.InOutQuad));
            if (_enemyPortrait != null) clashSeq.Join(_enemyPortrait.DOColor(_originalEnemyPortraitColor, _nameFadeDuration).SetEase(Ease.InOutQuad));

            if (_vsPanel != null)
            {
                // The settle back to scale 1 is started in OnComplete, outside clashSeq, so the
                // wait below does not cover it.
                clashSeq.Join(_vsPanel.DOScale(1.2f, 0.2f).SetEase(Ease.OutBack).OnComplete(() => 
                {
                    _vsPanel.DOScale(1f, 0.1f);
                }));
            }

            // Screen shake punch
            clashSeq.Join(_mainCanvasGroup.transform.DOShakePosition(0.3f, 20f, 20, 90f, false, true));

            // The shake runs on the canvas group's own transform with fade-out enabled, so its
            // motion dies down by the end of its 0.3 s.
            yield return clashSeq.WaitForCompletion();

            // --- LAYERING FIX: Disable masking for the pause phase so units fly over the record ---
            SetUnitsMaskable(false);

            // 4. Pause
            yield return new WaitForSeconds(_clashPauseDuration);

            // --- LAYERING FIX: Re-enable masking for the exit phase so units are cut off at edge of records ---
            SetUnitsMaskable(true);

            // 5. Phase 3: Slide out
            Sequence exitSeq = DOTween.Sequence();
            // All exit tweens share _slideOutDuration and run together. InBack pulls each panel
            // slightly inward before it accelerates offscreen.
            if (_playerPanel != null) exitSeq.Join(_playerPanel.DOAnchorPosX(-_offscreenOffset, _slideOutDuration).SetEase(Ease.InBack));
            if (_enemyPanel != null) exitSeq.Join(_enemyPanel.DOAnchorPosX(_offscreenOffset, _slideOutDuration).SetEase(Ease.InBack));
            if (_playerBanner != null) exitSeq.Join(_playerBanner.DOFillAmount(0f, _slideOutDuration).SetEase(Ease.InQuad));
            if (_enemyBanner != null) exitSeq.Join(_enemyBanner.DOFillAmount(0f, _slideOutDuration).SetEase(Ease.InQuad));
            if (_playerNameText != null) exitSeq.Join(_playerNameText.DOFade(0f, _slideOutDuration));
            if (_enemyNameText != null) exitSeq.Join(_enemyNameText.DOFade(0f, _slideOutDuration));
            
            if (_vsPanel != null)
            {
                exitSeq.Join(_vsPanel.DOScale(0f, _slideOutDuration).SetEase(Ease.InBack));
            }

            yield return exitSeq.WaitForCompletion();

            // Hiding by alpha leaves the panels offscreen and the VS panel at scale 0, which
            // matches the state the next run sets up anyway.
            _mainCanvasGroup.alpha = 0f;
        }

        /// <summary>
        /// A slot gets a new shiny material only when IsShiny is true and Stats is set. The first
        /// shader name is tried first and the second is the fallback; if neither is found, the
        /// image keeps its current material. Otherwise the inspector material captured in Awake is
        /// restored.
        /// </summary>
        private void SetupShinyUnit(Image imageComponent, BannerUnitData data, Material originalMaterial)
        {
            if (imageComponent == null) return;

            if (data.IsShiny && data.Stats != null)
            {
                Shader shinyShader = Shader.Find("UI/Juice/GradientShinyFade");
                if (shinyShader == null) shinyShader = Shader.Find("UI/ProceduralShinyUI");
                if (shinyShader != null)
                {
                    Material shinyMat = new Material(shinyShader);
                    Forge.View.Animation.ShinyVisualsUtility.ConfigureShinyMaterial(shinyMat, data.Stats);
                    imageComponent.material = shinyMat;
                }
            }
            else
            {
                imageComponent.material = originalMaterial;
            }
        }

        /// <summary>
        /// Sets whether the four unit images are clipped by a parent mask. They are clipped while
        /// the panels slide in and out, and unclipped during the pause.
        /// </summary>
        private void SetUnitsMaskable(bool isMaskable)
        {
            if (_playerBannerUnit1 != null) _playerBannerUnit1.maskable = isMaskable;
            if (_playerBannerUnit2 != null) _playerBannerUnit2.maskable = isMaskable;
            if (_enemyBannerUnit1 != null) _enemyBannerUnit1.maskable = isMaskable;
            if (_enemyBannerUnit2 != null) _enemyBannerUnit2.maskable = isMaskable;
        }
    }
}
