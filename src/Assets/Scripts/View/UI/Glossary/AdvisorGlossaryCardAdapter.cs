/*
 * Shows one advisor as a card in a glossary grid. Setup stores the advisor, theme, unlock flag and
 * index, then builds a reused CardData and RarityProfile pair and hands it to CardRenderer. The
 * colours come from the theme's element and advisor profiles, or from the element's own colour
 * when a profile is missing. It then rescales the illustration and tints the CardInteraction to
 * match. A locked advisor becomes a dark "???" card with a black silhouette and no holo. Clicks
 * play a sound and a punch-scale animation before raising OnCardClickedEvent, and hover plays a
 * sound.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CraftCards;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Audio;
using DG.Tweening;

namespace Forge.View.UI.Glossary
{
    /// <summary>
    /// The required CardInteraction guarantees that Awake's GetComponent fallback finds an
    /// interaction on this same GameObject.
    /// </summary>
    [RequireComponent(typeof(CardInteraction))]
    public class AdvisorGlossaryCardAdapter : MonoBehaviour
    {
        [Header("Core References")]
        [SerializeField] private CardRenderer _renderer;
        [SerializeField] private CardInteraction _interaction;

        [Header("Audio")]
        [SerializeField] private AudioCueSO _hoverSound;
        [SerializeField] private AudioCueSO _clickSound;

        [Header("Extra UI")]
        [SerializeField] private TextMeshProUGUI _txtIndex;

        private AdvisorSO _advisor;
        private ShopThemeSO _theme;
        private bool _isUnlocked;
        /// <summary>
        /// Created on the first SetupVisuals and reused by every later Setup call; this component
        /// owns both instances and destroys them in OnDestroy.
        /// </summary>
        private CardData _cachedCardData;
        private RarityProfile _cachedRarity;
        private int _cardIndex;

        /// <summary>
        /// Raised with the advisor and its unlock flag at click time; it fires for locked cards too
        /// and is skipped entirely while the game is paused.
        /// </summary>
        public event System.Action<AdvisorSO, bool> OnCardClickedEvent;
        public AdvisorSO Advisor => _advisor;
        public bool IsUnlocked => _isUnlocked;

        private void Awake()
        {
            // These lookups run only for references left empty in the inspector;
            // GetComponentInChildren also checks this GameObject itself.
            if (_renderer == null) _renderer = GetComponentInChildren<CardRenderer>();
            if (_interaction == null) _interaction = GetComponent<CardInteraction>();
        }

        private void OnEnable()
        {
            // Subscriptions are paired with OnDisable, so a disabled card neither plays sounds nor
            // raises clicks; with no interaction nothing is subscribed.
            if (_interaction != null)
            {
                _interaction.OnCardClicked.AddListener(OnCardClicked);
                _interaction.OnHoverStateChanged += OnHoverStateChangedHandler;
            }
        }

        private void OnDisable()
        {
            if (_interaction != null)
            {
                _interaction.OnCardClicked.RemoveListener(OnCardClicked);
                _interaction.OnHoverStateChanged -= OnHoverStateChangedHandler;
            }
        }

        private void OnDestroy()
        {
            // These objects come from ScriptableObject.CreateInstance rather than assets, so they
            // stay in memory until destroyed here.
            if (_cachedCardData != null)
            {
                Destroy(_cachedCardData);
            }
            if (_cachedRarity != null)
            {
                Destroy(_cachedRarity);
            }
        }

        public void Setup(AdvisorSO advisor, ShopThemeSO theme, bool isUnlocked, int index)
        {
            // State is stored first because SetupVisuals and ApplyElementColors both read these
            // fields; Setup can be called again to rebind the same card.
            _advisor = advisor;
            _theme = theme;
            _isUnlocked = isUnlocked;
            _cardIndex = index;

            if (_interaction != null)
            {
                _interaction.SetDraggable(false); // Desativa drag & drop no catalogo
            }

            // Impede sobreposição visual forçada de renderizador
            Canvas canvas = GetComponent<Canvas>();
            // Turning sorting override off makes the card draw in its parent canvas order instead
            // of its own layer.
            if (canvas != null)
            {
                canvas.overrideSorting = false;
            }

            SetupVisuals();
            ApplyElementColors();
        }

        private void SetupVisuals()
        {
            if (_renderer == null || _advisor == null) return;

            // Lazy creation means the first Setup allocates and later calls reuse the same
            // objects.
            if (_cachedCardData == null) _cachedCardData = ScriptableObject.CreateInstance<CardData>();
            if (_cachedRarity == null) _cachedRarity = ScriptableObject.CreateInstance<RarityProfile>();

            var data = _cachedCardData;
            var rarity = _cachedRarity;
            
            // Clean Slate
            data.cost = 0;
            // The data object is reused, so cost and stats are reset; otherwise each Setup would
            // append another DIF stat.
            data.stats.Clear();
            
            // Without a theme both profiles are null, and the card falls back to the element
            // enum's colour with the Mega-stage frame lookup skipped.
            var elementProfile = _theme != null ? _theme.GetElementProfile(_advisor.Element) : null;
            var advisorProfile = _theme != null ? _theme.GetAdvisorProfile() : null;
            Color tintColor = _advisor.Element.GetColor();

            // Unlocked cards show real name, portrait and passive text, then add a DIF stat from
            // GetDifficultyValue.
            if (_isUnlocked)
            {
                data.cardName = _advisor.LocalizedName;
                data.illustration = _advisor.Portrait;
                data.description = _advisor.LocalizedDescription; // Usamos description para o texto da passiva!

                if (elementProfile != null)
                {
                    data.backgroundColor = elementProfile.CardBackground;
                    data.gemColor = elementProfile.GemColor;
                    data.gemIcon = elementProfile.GemIcon;
                    
                    rarity.backgroundTint = elementProfile.CardBackground;
                    rarity.frameTint = elementProfile.FrameTint;
                    rarity.backgroundOverride = elementProfile.BackgroundSprite;
                }
                else
                {
                    // Without an element profile the element colour fills background, gem and
                    // tint, and the frame stays untinted white; the gem icon and background sprite
                    // are left as they were.
                    data.backgroundColor = tintColor;
                    data.gemColor = tintColor;
                    rarity.backgroundTint = tintColor;
                    rarity.frameTint = Color.white;
                }

                // The advisor profile's frame serves as both base frame and rarity frame override,
                // and its Y offset positions the art.
                if (advisorProfile != null)
                {
                    // Base Frame
                    data.baseFrame = advisorProfile.FrameSprite;
                    
                    // Rarity Overrides (Frame and Holo)
                    rarity.frameOverride = advisorProfile.FrameSprite;
                    _renderer.DynamicYOffset = advisorProfile.ArtPositionYOffset;

                    // A rarity override replaces the frame tint and holo settings, but replaces
                    // the frame sprite only when it provides one.
                    if (advisorProfile.RarityOverride != null)
                    {
                        rarity.frameTint = advisorProfile.RarityOverride.frameTint;
                        
                        if (advisorProfile.RarityOverride.frameOverride != null)
                        {
                            rarity.frameOverride = advisorProfile.RarityOverride.frameOverride;
                        }

                        CopyHoloSettings(advisorProfile.RarityOverride, rarity);
                    }
                    else
                    {
                        // Without a rarity override, unlocked advisor cards are holographic
                        // regardless of other settings.
                        rarity.isHolographic = true; // Holo forçado
                    }
                }
                else
                {
                    // Fallbacks
                    data.baseFrame = _theme != null ? _theme.GetFrameByStage(EvolutionStage.Mega) : null;
                    // The fallback frame is the theme's Mega-stage frame, or null when there is no
                    // theme.
                    rarity.frameOverride = data.baseFrame;
                    rarity.isHolographic = true; // Holo forçado
                    _renderer.DynamicYOffset = 0f;
                }

                // Stats de Dificuldade / Stats
                data.stats.Add(new CardStat { statName = "DIF", value = GetDifficultyValue(_advisor.Difficulty) });
            }
            else
            {
                // The portrait is still assigned so the renderer has a shape to paint as a black
                // silhouette further down.
                data.cardName = "???";
                data.illustration = _advisor.Portrait;
                data.description = "ui_glossary_unknown_desc".Loc();
                
                // This dark tint and grey frame match the locked branch of ApplyElementColors, so
                // renderer and interaction colours agree.
                Color darkTint = new Color(0.2f, 0.2f, 0.2f, 1f);
                data.backgroundColor = darkTint;
                data.gemColor = darkTint;
                // The gem icon and background sprite still come from the element profile, leaving
                // the element recognisable on a locked card.
                data.gemIcon = elementProfile != null ? elementProfile.GemIcon : null;
                
                rarity.backgroundTint = darkTint;
                rarity.frameTint = Color.grey;
                rarity.backgroundOverride = elementProfile != null ? elementProfile.BackgroundSprite : null;

                if (advisorProfile != null)
                {
                    data.baseFrame = advisorProfile.FrameSprite;
                    rarity.frameOverride = advisorProfile.FrameSprite;
                    _renderer.DynamicYOffset = advisorProfile.ArtPositionYOffset;
                }
                else
                {
                    data.baseFrame = _theme != null ? _theme.GetFrameByStage(EvolutionStage.Mega) : null;
                    rarity.frameOverride = data.baseFrame;
                    _renderer.DynamicYOffset = 0f;
                }

                // Locked cards are never holographic, whatever the profiles say.
                rarity.isHolographic = false;
            }

            data.rarity = rarity;
            data.useRarityTintColor = true;
            // Sprite adjustment runs after Initialize and works on whatever sprite and size the
            // illustration image has at that point.
            _renderer.Initialize(data);

            // Correção de UI do Sprite Real
            AdjustSpriteIntelligently();

            // Ajustes visuais específicos para bloqueados
            if (_renderer.IllustrationImage != null)
            {
                if (!_isUnlocked)
                {
                    // Black multiplies every sprite pixel to black while alpha is kept, leaving
                    // only the outline; the material is cleared in both branches.
                    _renderer.IllustrationImage.color = Color.black; // Silhueta total
                    _renderer.IllustrationImage.material = null; // Remove qualquer material do renderer
                }
                else
                {
                    _renderer.IllustrationImage.color = Color.white; // Garante visual intacto
                    _renderer.IllustrationImage.material = null;
                }
            }

            // Atualiza label de index
            if (_txtIndex != null)
            {
                // D3 pads to three digits: index 7 gives "# 007", while 1234 stays "# 1234".
                _txtIndex.text = $"# {_cardIndex:D3}";
            }
        }

        /// <summary>
        /// Scales the illustration rect so the sprite's visible area fits a 60 by 54 box, then
        /// enlarges it by a fixed factor and shifts it vertically.
        /// </summary>
        private void AdjustSpriteIntelligently()
        {
            if (_renderer == null || _renderer.IllustrationImage == null || _renderer.IllustrationImage.sprite == null) 
                return;

            var rect = _renderer.IllustrationImage.rectTransform;
            Sprite sprite = _renderer.IllustrationImage.sprite;

            // 1. Definimos a zona segura onde a arte DEVE caber
            float maxWidth = 60f;
            float maxHeight = 54f;

            // 2. Calculamos o tamanho REAL da imagem na tela com histórico de compactação de recorte (Trim)
            float ppu = sprite.pixelsPerUnit;
            // Bounds in units times pixels per unit give the pixel extent of the sprite's visible
            // geometry, which can be smaller than its full rect.
            float trimmedWidth = sprite.bounds.size.x * ppu;
            float trimmedHeight = sprite.bounds.size.y * ppu;
            
            // Fallback caso o bounds retorne zero
            if (trimmedWidth <= 0) trimmedWidth = sprite.rect.width;
            if (trimmedHeight <= 0) trimmedHeight = sprite.rect.height;

            // Descobrimos o fator de compressão base
            float aspectRatio = rect.sizeDelta.x / sprite.rect.width;

            // Example: sizeDelta 100x100, sprite rect 200x200, trimmed 160x120 gives ratio 0.5 and
            // a visual size of 80x60; width gives 60/80=0.75, height gives 54/60=0.9, the minimum
            // 0.75 wins, and 1.85 makes the final scale 1.3875.
            float currentVisualWidth = trimmedWidth * aspectRatio;
            float currentVisualHeight = trimmedHeight * aspectRatio;

            // 3. Calculamos a escala
            float scale = 1f;

            // Each limit can only shrink the scale, and Mathf.Min keeps whichever limit is
            // tighter.
            if (currentVisualWidth > maxWidth)
            {
                scale = Mathf.Min(scale, maxWidth / currentVisualWidth);
            }

            if (currentVisualHeight > maxHeight)
            {
                scale = Mathf.Min(scale, maxHeight / currentVisualHeight);
            }

            // 4. Aplica-se um multiplicador de crescimento imposto pelo designer
            float growMultiplier = 1.85f; // Cresce 85% adicionais no eixo principal
            // The multiplier is applied after fitting, so the final scale can be above 1 and grow
            // the art past the box.
            scale *= growMultiplier;

            // 5. Aplica a escala e compensa o pivot
            if (Mathf.Abs(scale - 1f) > 0.001f) 
            {
                // A scale within 0.001 of 1 leaves size and position untouched.
                float oldHeight = rect.sizeDelta.y;
                rect.sizeDelta *= scale;
                float newHeight = rect.sizeDelta.y;

                // Compensação absoluta na posição Y para não vazar RecuoTop
                float yOffset = oldHeight - newHeight;
                // Continuing the example: the height grows from 100 to 138.75, so yOffset is
                // -38.75 and the rect moves up by 19.375; a shrink would move it down.
                rect.anchoredPosition -= new Vector2(0f, yOffset / 2f);
            }
        }

        /// <summary>
        /// Fields are copied one by one into the cached instance, so the theme's shared profile is
        /// never modified and the frame values set earlier are kept.
        /// </summary>
        private void CopyHoloSettings(RarityProfile source, RarityProfile target)
        {
            if (source == null || target == null) return;

            target.isHolographic = source.isHolographic;
            target.holoTexture = source.holoTexture;
            target.blendMode = source.blendMode;
            target.animationType = source.animationType;
            target.speed = source.speed;
            target.tiling = source.tiling;
            target.rainbowMode = source.rainbowMode;
            target.minAlpha = source.minAlpha;
            target.maxAlpha = source.maxAlpha;
            target.brightness = source.brightness;
            target.enableScanlines = source.enableScanlines;
            target.scanlineDensity = source.scanlineDensity;
            target.scanlineSpeed = source.scanlineSpeed;
            target.enableRimLight = source.enableRimLight;
            target.rimStrength = source.rimStrength;
            target.distortionAmount = source.distortionAmount;
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower: "Dificil" gives 3, while null, empty or
        /// unknown text gives 1.
        /// </summary>
        private int GetDifficultyValue(string difficulty)
        {
            if (string.IsNullOrEmpty(difficulty)) return 1;
            
            switch (difficulty.ToLower())
            {
                case "iniciante": return 1;
                case "intermediario": return 2;
                case "dificil": return 3;
                default: return 1;
            }
        }

        private void ApplyElementColors()
        {
            // Unlike SetupVisuals, which falls back to element colours when the theme is missing,
            // this returns with no change when there is no theme.
            if (_theme == null || _interaction == null || _advisor == null) return;

            var eProfile = _theme.GetElementProfile(_advisor.Element);
            if (_isUnlocked)
            {
                if (eProfile != null)
                {
                    _interaction.ApplyElementColors(eProfile.CardBackground, eProfile.FrameTint);
                }
                else
                {
                    // Fallback usando enum estático para pintar a carta desbloqueada
                    Color defaultColor = _advisor.Element.GetColor();
                    _interaction.ApplyElementColors(defaultColor, Color.white);
                }
            }
            else
            {
                // Bloqueada fica totalmente escura
                Color darkTint = new Color(0.2f, 0.2f, 0.2f, 1f);
                _interaction.ApplyElementColors(darkTint, Color.grey);
            }
        }

        private void OnHoverStateChangedHandler(bool isHovering)
        {
            // Sound plays only when hover starts, not when it ends.
            if (isHovering && _hoverSound != null) AudioManager.Instance?.PlayUI(_hoverSound);
        }

        private void OnCardClicked(CardInteraction card)
        {
            // While paused, a click produces no sound, no animation and no event.
            if (CraftCards.PauseState.IsPaused) return;

            if (_clickSound != null) AudioManager.Instance?.PlayUI(_clickSound);

            if (_interaction != null)
            {
                Transform target = _interaction.VisualTarget;
                if (target != null)
                {
                    // Killing the target's tweens and completing those tagged with this component
                    // keeps rapid clicks from stacking punch scales; SetTarget(this) is what lets
                    // the next click find this tween.
                    target.DOKill();
                    DOTween.Kill(this, true);
                    target.DOPunchScale(Vector3.one * 0.1f, 0.2f, 10, 1f).SetTarget(this);
                }
            }

            // Both locked and unlocked cards report clicks; the unlock flag lets listeners decide
            // what to show.
            OnCardClickedEvent?.Invoke(_advisor, _isUnlocked);
        }
    }
}
