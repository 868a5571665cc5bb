/*
 * Two UI behaviours for a duo room screen. DuoPartnerUnitCard turns a PlayerUnitData and an
 * optional ShopThemeSO into a runtime CardData and RarityProfile. It fills in colors, frame, holo
 * settings and a rich-text stats description, hands the card to CardRenderer, then repositions the
 * illustration and middle frame and attaches a tooltip trigger. DuoRoomPartnerCardUI reads the
 * partner side of a DuoRoomData, relative to whether the local user hosts, into name, RP, tier,
 * avatar and ready-state widgets. It plays a DOTween slide-in whenever the partner uid changes,
 * and a looping dot pulse while the partner is ready.
 */
using UnityEngine;
using CraftCards;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems.Lobby;
using Forge.Core.Systems.Online;
using Forge.Core.Data.Online;
using TMPro;
using DG.Tweening;
using UnityEngine.UI;
using Forge.Core.Localization;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// A UI component behavior for a Duo Room Partner Unit, presenting the unit as a card with its stage and stats.
    /// </summary>
    [RequireComponent(typeof(CardInteraction))]
    public class DuoPartnerUnitCard : MonoBehaviour
    {
        [Header("Core References")]
        [SerializeField] private CardRenderer _renderer;
        /// <summary>
        /// Both references may be left empty in the inspector; Awake fills them from this object or
        /// its children, and every later use still null-checks them.
        /// </summary>
        [SerializeField] private CardInteraction _interaction;

        /// <summary>
        /// Runtime-only instances, created lazily by the first Initialize call and reused by every
        /// later call. The renderer therefore keeps pointing at the same objects while their fields
        /// are overwritten. This component owns them and destroys them in OnDestroy.
        /// </summary>
        private CardData _cachedCardData;
        private RarityProfile _cachedRarity;

        private void Awake()
        {
            // GetComponentInChildren checks this object first, so the renderer can sit here or on
            // any child.
            if (_renderer == null)
                _renderer = GetComponentInChildren<CardRenderer>();
            if (_interaction == null)
                _interaction = GetComponent<CardInteraction>();
                
            // Force disable Unity's internal overrideSorting on the Root Canvas.
            Canvas rootCanvas = GetComponent<Canvas>();
            // Only a Canvas on this same GameObject is affected. With overrideSorting off, a
            // nested canvas takes its sort order from its parent canvas instead of its own.
            if (rootCanvas != null)
            {
                rootCanvas.overrideSorting = false;
            }
        }

        private void OnDestroy()
        {
            // Instances made with ScriptableObject.CreateInstance are not freed along with the
            // component, so they are destroyed explicitly here.
            if (_cachedCardData != null) Destroy(_cachedCardData);
            if (_cachedRarity != null) Destroy(_cachedRarity);
        }

        public void Initialize(PlayerUnitData data, Forge.Core.Data.ShopThemeSO theme)
        {
            // Missing data or stats leave the card exactly as it was, including any previous
            // unit's visuals.
            if (data == null || data.Stats == null) return;

            if (_cachedCardData == null) _cachedCardData = ScriptableObject.CreateInstance<CardData>();
            if (_cachedRarity == null) _cachedRarity = ScriptableObject.CreateInstance<RarityProfile>();

            CardData displayCard = _cachedCardData;
            RarityProfile rarity = _cachedRarity;
            // Cost and stat entries are emptied because this card shows a unit rather than a
            // playable card; the stat numbers are written into the description further down
            // instead.
            displayCard.cost = 0;
            displayCard.stats.Clear();
            // The cast runs only when UnitName has a key; otherwise the literal fallback name is
            // used. Sheng units get a prefix in front of either name.
            string baseUnitName = data.Stats.UnitName.HasKey ? (string)data.Stats.UnitName : "Monstro";
            displayCard.cardName = data.IsSheng ? $"[生] {baseUnitName}" : baseUnitName;
            displayCard.illustration = data.Stats.UnitSprite;
            displayCard.description = string.Empty; // Stats are handled entirely in the custom bottom frame

            // Apply Theme-Level Profiles
            ElementType rawElement = data.IsSheng && data.ShengElement != ElementType.Neutral ? data.ShengElement : data.Element;
            // Colors come from ShengElement only when the unit is Sheng and that element isn't
            // Neutral; otherwise they come from Element. A null theme yields null for both
            // profiles, which sends each of the two branches below to its fallback.
            Forge.Core.Data.ElementVisualProfile elementProfile = theme?.GetElementProfile(rawElement);
            Forge.Core.Data.StageFrameProfile stageProfile = theme?.GetStageProfile(data.Stage);

            if (elementProfile != null)
            {
                displayCard.backgroundColor = elementProfile.CardBackground;
                displayCard.gemColor = elementProfile.GemColor;
                displayCard.gemIcon = elementProfile.GemIcon;
                
                // The rarity profile mirrors the element background, so with useRarityTintColor
                // set below, the tint and the card background carry the same color.
                rarity.backgroundTint = elementProfile.CardBackground;
                rarity.frameTint = elementProfile.FrameTint;
                rarity.backgroundOverride = elementProfile.BackgroundSprite; // Optional, if available
            }
            else
            {
                // Fallback to defaults
                Color elemColor = rawElement != ElementType.Neutral ? rawElement.GetColor() : Color.cyan;
                // Without a profile, a non-Neutral element uses its own GetColor value and Neutral
                // uses cyan, for background, gem and tint alike. gemIcon and backgroundOverride
                // are not touched here, so they keep whatever an earlier call put on this reused
                // instance.
                displayCard.backgroundColor = elemColor;
                displayCard.gemColor = elemColor;
                rarity.backgroundTint = elemColor;
                rarity.frameTint = Color.white;
            }

            if (stageProfile != null)
            {
                // The stage frame goes to both the card and the rarity override. A RarityOverride
                // on the stage profile can then replace the override sprite and the frame tint, so
                // stage styling wins over the element frame tint set above.
                displayCard.baseFrame = stageProfile.FrameSprite;
                rarity.frameOverride = stageProfile.FrameSprite;

                if (_renderer != null)
                {
                    // DynamicYOffset is reset in both branches so a reused card doesn't keep an
                    // offset from an earlier setup.
                    _renderer.DynamicYOffset = 0f;
                }

                if (stageProfile.RarityOverride != null)
                {
                    rarity.frameTint = stageProfile.RarityOverride.frameTint;
                    if (stageProfile.RarityOverride.frameOverride != null)
                    {
                        rarity.frameOverride = stageProfile.RarityOverride.frameOverride;
                    }
                    
                    // Copy holographic settings from the override profile
                    CopyHoloSettings(stageProfile.RarityOverride, rarity);
                }
                else
                {
                    // Holo is chosen by comparing enum values, so any stage whose value is at
                    // least Ultimate's is holographic. The other holo fields keep whatever the
                    // instance already holds.
                    rarity.isHolographic = (int)data.Stage >= (int)EvolutionStage.Ultimate; // Fallback
                }
            }
            else
            {
                // Without a stage profile, the frame comes from the theme's per-stage lookup, or
                // is null when there is no theme.
                displayCard.baseFrame = theme?.GetFrameByStage(data.Stage);
                rarity.frameOverride = displayCard.baseFrame;
                rarity.isHolographic = (int)data.Stage >= (int)EvolutionStage.Ultimate;

                // Garantir reset da posição caso não tenha Stage Profile
                if (_renderer != null)
                {
                    _renderer.DynamicYOffset = 0f;
                }
            }

            displayCard.rarity = rarity;
            displayCard.useRarityTintColor = true;

            // Calculate Visual Stats with Absorptions and Specialization Multipliers
            float statMult = data.CustomStatMultiplier > 0 ? data.CustomStatMultiplier : 1.0f;
            // Absorptions are capped at 10, giving at most +80% HP and +50% ATK, and a
            // non-positive CustomStatMultiplier counts as 1. Example: base HP 100, 15 absorptions
            // (counted as 10), a stage health multiplier of 2 and a multiplier of 1 give 100 * 2 *
            // 1.8 * 1 = 360.
            int absorbCount = Mathf.Min(data.AbsorptionCount, 10);
            float bonusHpMult = absorbCount * 0.08f;
            float bonusAtkMult = absorbCount * 0.05f;
            
            float evolHpMult = data.Stage.GetHealthMultiplier();
            float evolAtkMult = data.Stage.GetStatMultiplier();
            
            // Mathf.RoundToInt sends exact halves to the even neighbour, so a computed 72.5 shows
            // as 72.
            int maxHealth = Mathf.RoundToInt(data.Stats.MaxHealth * evolHpMult * (1f + bonusHpMult) * statMult);
            int attackDamage = Mathf.RoundToInt(data.Stats.AttackDamage * evolAtkMult * (1f + bonusAtkMult) * statMult);

            // Visualização de Estágios Estrelas
            string starIcon = data.Stage switch
            {
                EvolutionStage.Baby => "★",
                EvolutionStage.Child => "★★",
                EvolutionStage.Adult => "★★★",
                EvolutionStage.Ultimate => "★★★★",
                EvolutionStage.Mega => "★★★★★",
                _ => "★"
            };
            // An unmatched stage still shows one star, while its name comes from GetStageName.
            string stageName = data.Stage.GetStageName();

            // Format description with Stage, Health & Attack (2 lines maximum)
            string stageText = $"<color=#FFD700><b>{starIcon} {stageName} {starIcon}</b></color>";
            // Both lines are TextMeshPro rich text: the description becomes a gold stage line, a
            // red HP and orange ATK line, and an optional smaller third line.
            string statsLine = $"<b><color=#FF5555>HP {maxHealth}</color>    <color=#FFAA00>ATK {attackDamage}</color></b>";
            string elementLine = "";
            
            if (data.Element != ElementType.Neutral)
            {
                // The points line is keyed on the unit's base Element, even when a Sheng element
                // drove the colors. Example: 12 points and 3 absorptions give the kanji, +12 and
                // (3 abs) in a 75% size line. Zero points with 3 absorptions show only the
                // absorption count.
                int points = data.AccumulatedPoints.GetElement(data.Element);
                string kanji = data.Element.GetKanji();
                if (points > 0)
                {
                    elementLine = $"\n<size=75%><color=#80D8FF>{kanji} +{points}</color>";
                    if (data.AbsorptionCount > 0)
                    {
                        elementLine += $"   <color=#D0D0D0>({data.AbsorptionCount} abs)</color>";
                    }
                    elementLine += "</size>";
                }
                else if (data.AbsorptionCount > 0)
                {
                    elementLine = $"\n<size=75%><color=#D0D0D0>Absorções: {data.AbsorptionCount}</color></size>";
                }
            }
            else if (data.AbsorptionCount > 0)
            {
                // Neutral units never show points, only an absorption count when there is one.
                // With neither, elementLine stays empty and the description has two lines.
                elementLine = $"\n<size=75%><color=#D0D0D0>Absorções: {data.AbsorptionCount}</color></size>";
            }
            
            displayCard.description = $"{stageText}\n{statsLine}{elementLine}";

            // Clear stats to ensure no standard icons are drawn in bottom container
            displayCard.stats.Clear();

            // Initialize rendering
            if (_renderer != null)
            {
                // Initialize runs before the layout helpers because AdjustSpriteIntelligently
                // reads the sprite currently on IllustrationImage, which reflects this card only
                // after the renderer has been given it.
                _renderer.Initialize(displayCard);
                AdjustSpriteIntelligently();
                ConfigureMiddleFrame(elementProfile);

                // Apply custom material shaders (Sheng, Shiny, Boss) to the primary illustration image!
                if (_renderer.IllustrationImage != null)
                {
                    // The variant material call receives the image, the stats and the unit's
                    // Shiny, Sheng and Boss flags plus its Sheng element; the final argument is
                    // passed as null.
                    Forge.View.Animation.ShengVisualsUtility.ApplyVariantMaterial(_renderer.IllustrationImage, data.Stats, data.IsShiny, data.IsSheng, data.ShengElement, data.IsBoss, null);
                }
            }

            if (_interaction != null)
            {
                // The partner card is display-only, so dragging is switched off. Element colors
                // reach the interaction only when a profile exists or the element isn't Neutral;
                // otherwise it keeps its current colors.
                _interaction.SetDraggable(false);

                if (elementProfile != null)
                {
                    _interaction.ApplyElementColors(elementProfile.CardBackground, elementProfile.FrameTint);
                }
                else if (rawElement != ElementType.Neutral)
                {
                    _interaction.ApplyElementColors(rawElement.GetColor(), Color.white);
                }
            }

            // Attach / Update Tooltip Info trigger
            PartnerCardTooltipTrigger tooltipTrigger = gameObject.GetComponent<PartnerCardTooltipTrigger>();
            // An existing tooltip trigger is reused, so repeated Initialize calls add no duplicate
            // components and only refresh its data.
            if (tooltipTrigger == null)
                tooltipTrigger = gameObject.AddComponent<PartnerCardTooltipTrigger>();
                
            tooltipTrigger.Initialize(data);
        }

        private void CopyHoloSettings(RarityProfile source, RarityProfile target)
        {
            // Copies each holographic field one by one, so the runtime profile takes on the
            // override's holo look while staying a separate instance. Frame tint and frame
            // override are not copied here; the caller sets them.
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

        private void AdjustSpriteIntelligently()
        {
            if (_renderer == null || _renderer.IllustrationImage == null || _renderer.IllustrationImage.sprite == null) return;

            RectTransform imgRect = _renderer.IllustrationImage.rectTransform;
            Sprite sprite = _renderer.IllustrationImage.sprite;
            // Pixel size is bounds times pixels per unit, with 100 per unit used when the sprite
            // reports none. The rect size is used on any axis whose bounds come out empty.
            float ppu = sprite.pixelsPerUnit > 0 ? sprite.pixelsPerUnit : 100f;
            float spriteW = sprite.bounds.size.x * ppu;
            float spriteH = sprite.bounds.size.y * ppu;
            if (spriteW <= 0f) spriteW = sprite.rect.width;
            if (spriteH <= 0f) spriteH = sprite.rect.height;

            float maxW = 105f;
            float maxH = 80f;
            float scaleW = maxW / spriteW;
            float scaleH = maxH / spriteH;
            // The sprite is fitted inside a 105 by 80 box, then enlarged by 1.35. Example: a 210
            // by 160 sprite gives 0.5 on both axes, a scale of 0.675 and a size of 141.75 by 108.
            float baseScale = Mathf.Min(scaleW, scaleH) * 1.35f;

            imgRect.sizeDelta = new Vector2(sprite.rect.width * baseScale, sprite.rect.height * baseScale);
            imgRect.anchorMin = new Vector2(0.5f, 0.5f);
            imgRect.anchorMax = new Vector2(0.5f, 0.5f);
            imgRect.pivot = new Vector2(0.5f, 0.5f);

            Vector2 spritePivotPx = new Vector2(sprite.rect.width / 2f, sprite.rect.height / 2f);
            // The offset cancels the sprite's own pivot and trimmed bounds so the visible pixels
            // sit centred. Example: an untrimmed 210 by 160 sprite with a bottom-centre pivot has
            // pivot (105, 0) and a bounds centre 0.8 units up, so (105, 0) + (0, 80) - (105, 80)
            // gives zero. A trimmed sprite with off-centre content gets a non-zero shift.
            Vector2 offsetPx = (sprite.pivot + new Vector2(sprite.bounds.center.x, sprite.bounds.center.y) * ppu - spritePivotPx) * baseScale;

            // The image rests 25 units above the parent's centre, minus that offset.
            imgRect.anchoredPosition = new Vector2(0f, 25f) - offsetPx;
        }

        private void ConfigureMiddleFrame(Forge.Core.Data.ElementVisualProfile elementProfile)
        {
            Transform visuals = transform.Find("Visuals");
            // Middle_Frame is looked for under a Visuals child first, or directly under this
            // object when there is no Visuals child; if neither lookup finds it, nothing changes.
            Transform middleFrameTransform = visuals != null ? visuals.Find("Middle_Frame") : transform.Find("Middle_Frame");

            if (middleFrameTransform != null)
            {
                Image middleFrameImg = middleFrameTransform.GetComponent<Image>();
                if (middleFrameImg != null)
                {
                    middleFrameImg.enabled = true;
                    // The frame is forced visible with a dark, mostly opaque fill, sized 80 by 38
                    // and placed 54 units below centre.
                    middleFrameImg.color = new Color(0.06f, 0.08f, 0.14f, 0.85f);
                }

                RectTransform middleFrameRect = middleFrameTransform.GetComponent<RectTransform>();
                if (middleFrameRect != null)
                {
                    middleFrameRect.anchoredPosition = new Vector2(0f, -54f);
                    middleFrameRect.sizeDelta = new Vector2(80f, 38f);
                }
            }
        }
    }

    /// <summary>
    /// UI component behavior for the duo room screen partner slot,
    /// displaying partner avatar, rank tier, RP, and readiness state.
    /// </summary>
    public class DuoRoomPartnerCardUI : MonoBehaviour
    {
        /// <summary>
        /// _canvasGroup drives the fade and _cardRect drives the slide. Either may be missing, in
        /// which case that part of the animation is skipped.
        /// </summary>
        [Header("Components")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _cardRect;

        [Header("Partner Info")]
        [SerializeField] private Image _imgAvatar;
        [SerializeField] private Image _imgTierIcon;
        [SerializeField] private TextMeshProUGUI _txtPartnerName;
        [SerializeField] private TextMeshProUGUI _txtTierName;
        [SerializeField] private TextMeshProUGUI _txtRPValue;

        [Header("Status")]
        [SerializeField] private TextMeshProUGUI _txtStatus;
        [SerializeField] private Image _imgStatusDot;
        /// <summary>
        /// The ready and waiting colors are shared by the status text and the status dot.
        /// </summary>
        [SerializeField] private Color _colorWaiting = new Color(0.95f, 0.75f, 0.2f);
        [SerializeField] private Color _colorReady = new Color(0.2f, 0.85f, 0.35f);

        [Header("Tier Gap Warning")]
        [SerializeField] private GameObject _tierGapWarningContainer;
        [SerializeField] private TextMeshProUGUI _txtTierGapWarning;

        /// <summary>
        /// _pulseTween holds the looping dot pulse so it can be detected and killed.
        /// _lastPartnerUid remembers the partner last shown, so the slide-in plays only on a
        /// change.
        /// </summary>
        private Tween _pulseTween;
        private Sprite _defaultAvatarSprite;
        private Sprite _dynamicAvatarSprite;
        private Texture2D _dynamicAvatarTexture;
        private string _lastPartnerUid;
        /// <summary>
        /// The card's resting position is captured once, in Awake or on the first slide-in, and
        /// every slide-in animates back to it. Capturing it again mid-slide would turn the offset
        /// start position into the new rest point.
        /// </summary>
        private Vector2 _defaultCardPos;
        private bool _hasCapturedDefaultPos;


        private void Awake()
        {
            // The avatar sprite set in the inspector becomes the last-resort avatar and the one
            // ResetCard restores.
            if (_imgAvatar != null)
                _defaultAvatarSprite = _imgAvatar.sprite;

            if (_cardRect != null && !_hasCapturedDefaultPos)
            {
                _defaultCardPos = _cardRect.anchoredPosition;
                _hasCapturedDefaultPos = true;
            }
        }

        private void OnEnable()
        {
            // Animation is explicitly invoked via PlaySlideInAnimation() instead of here.
        }

        private void OnDisable()
        {
            // Stopping the pulse on disable also resets the dot's scale, so a re-enabled card
            // doesn't show a dot frozen mid-pulse.
            StopReadyPulse();
        }

        private void OnDestroy()
        {
            StopReadyPulse();
            CleanUpDynamicAvatar();
        }

        /// <summary>
        /// Initializes the partner slot card with partner data from the duo room.
        /// </summary>
        public void SetPartner(
            DuoRoomData roomData,
            RankSystemConfigSO rankSystem,
            bool isCurrentUserHost,
            ProfileIconDatabaseSO iconDatabase = null)
        {
            if (roomData == null) return;

            // With no database passed in, one named ProfileIconDatabase is loaded from a Resources
            // folder. A null result still lets the avatar fall back to the default sprite.
            if (iconDatabase == null)
                iconDatabase = Resources.Load<ProfileIconDatabaseSO>("ProfileIconDatabase");

            // Extract partner data (opposite side of current user)
            string partnerName = isCurrentUserHost ? roomData.GuestDisplayName : roomData.HostDisplayName;
            // Every partner field is read from the side opposite the local user: guest fields when
            // the local user hosts, host fields otherwise.
            int partnerRP = isCurrentUserHost ? roomData.GuestRP : roomData.HostRP;
            RankTier partnerTier = isCurrentUserHost ? roomData.GuestTier : roomData.HostTier;
            string partnerUid = isCurrentUserHost ? roomData.GuestUid : roomData.HostUid;
            string partnerIconId = isCurrentUserHost ? roomData.GuestProfileIconId : roomData.HostProfileIconId;
            bool partnerReady = isCurrentUserHost ? roomData.GuestIsReady : roomData.HostIsReady;

            // Update name and stats
            if (_txtPartnerName != null)
                _txtPartnerName.text = !string.IsNullOrEmpty(partnerName) ? partnerName : LocalizationExtensions.Loc("ui_duo_partner_label");

            if (_txtRPValue != null)
                _txtRPValue.text = $"{partnerRP} RP";

            // Update rank tier
            if (rankSystem != null)
            {
                // The tier name comes from the localization key when the definition has one, else
                // from the enum name. The tier icon is set and shown only when found; otherwise
                // the image keeps its prior sprite and active state.
                RankTierDefinition tierDef = rankSystem.GetTierDef(partnerTier);
                if (_txtTierName != null)
                    _txtTierName.text = (tierDef != null && !string.IsNullOrEmpty(tierDef.DisplayNameLocKey))
                        ? LocalizationExtensions.Loc(tierDef.DisplayNameLocKey)
                        : partnerTier.ToString();

                if (_imgTierIcon != null && tierDef != null && tierDef.TierIcon != null)
                {
                    _imgTierIcon.sprite = tierDef.TierIcon;
                    _imgTierIcon.gameObject.SetActive(true);
                }
            }
            else if (_txtTierName != null)
            {
                _txtTierName.text = partnerTier.ToString();
            }

            // Update avatar
            UpdatePartnerAvatar(partnerUid, partnerIconId, iconDatabase);

            // Update readiness state
            if (_txtStatus != null)
            {
                // The status text and the dot use the same ready test, so their colors always
                // agree.
                _txtStatus.text = partnerReady ? LocalizationExtensions.Loc("ui_duo_partner_ready") : LocalizationExtensions.Loc("ui_duo_partner_waiting");
                _txtStatus.color = partnerReady ? _colorReady : _colorWaiting;
            }

            if (_imgStatusDot != null)
                _imgStatusDot.color = partnerReady ? _colorReady : _colorWaiting;

            // Tier gap warning is always hidden here
            if (_tierGapWarningContainer != null)
                _tierGapWarningContainer.SetActive(false);

            // Trigger slide-in animation when partner populates if it changed
            if (_lastPartnerUid != partnerUid)
            {
                // Comparing the uid first means room updates for the same partner only refresh
                // text and state. A null uid on the very first call matches the initial null and
                // plays no slide-in.
                _lastPartnerUid = partnerUid;
                PlaySlideInAnimation();
            }

            // Start ready pulse animation if partner is ready
            if (partnerReady)
                PlayReadyPulse();
            else
                StopReadyPulse();
        }

        private void UpdatePartnerAvatar(
            string partnerUid,
            string partnerIconId,
            ProfileIconDatabaseSO iconDatabase)
        {
            // Without an avatar image, nothing is loaded or cleaned up.
            if (_imgAvatar == null) return;

            if (iconDatabase == null)
                iconDatabase = Resources.Load<ProfileIconDatabaseSO>("ProfileIconDatabase");

            bool avatarApplied = false;

            // Tentar carregar pelo iconID local do banco de ícones
            if (!avatarApplied && iconDatabase != null)
            {
                // Lookup order is the partner's icon id, then the icon_default entry, then the
                // first icon in the database list, and last the sprite captured in Awake. If that
                // is null too, the image is left unchanged.
                Sprite localIcon = null;
                if (!string.IsNullOrEmpty(partnerIconId))
                {
                    localIcon = iconDatabase.GetIcon(partnerIconId);
                }

                if (localIcon == null)
                {
                    localIcon = iconDatabase.GetIcon("icon_default") ?? 
                                 (iconDatabase.Icons != null && iconDatabase.Icons.Count > 0 ? iconDatabase.Icons[0].Icon : null);
                }

                if (localIcon != null)
                {
                    // Runtime avatar objects owned by this component are destroyed before a stock
                    // sprite replaces them.
                    CleanUpDynamicAvatar();

                    _imgAvatar.sprite = localIcon;
                    _imgAvatar.gameObject.SetActive(true);
                    avatarApplied = true;
                }
            }

            if (!avatarApplied)
            {
                CleanUpDynamicAvatar();
                if (_defaultAvatarSprite != null)
                {
                    _imgAvatar.sprite = _defaultAvatarSprite;
                    _imgAvatar.gameObject.SetActive(true);
                }
            }
        }

        private void CleanUpDynamicAvatar()
        {
            // Each object is destroyed and its field cleared, so repeated calls are harmless.
            if (_dynamicAvatarSprite != null)
            {
                Destroy(_dynamicAvatarSprite);
                _dynamicAvatarSprite = null;
            }
            if (_dynamicAvatarTexture != null)
            {
                Destroy(_dynamicAvatarTexture);
                _dynamicAvatarTexture = null;
            }
        }

        /// <summary>
        /// Animates the card sliding in smoothly from the right with fade.
        /// </summary>
        public void PlaySlideInAnimation()
        {
            // This repeats the one-time capture from Awake for the case where Awake ran without a
            // card rect assigned.
            if (_cardRect != null && !_hasCapturedDefaultPos)
            {
                _defaultCardPos = _cardRect.anchoredPosition;
                _hasCapturedDefaultPos = true;
            }

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                // SetUpdate(true) runs the tweens on unscaled time, so they play even when
                // Time.timeScale is 0.
                _canvasGroup.DOFade(1f, 0.4f).SetUpdate(true);
            }

            if (_cardRect != null)
            {
                // DOKill stops a running slide on this rect first, so a quick second call restarts
                // from 100 units right of rest instead of fighting the first tween. OutBack
                // overshoots slightly before settling.
                _cardRect.DOKill();
                _cardRect.anchoredPosition = _defaultCardPos + new Vector2(100f, 0f);
                _cardRect.DOAnchorPos(_defaultCardPos, 0.4f).SetEase(Ease.OutBack).SetUpdate(true);
            }
        }

        /// <summary>
        /// Starts looping scale pulse on the status indicator dot (ready state).
        /// </summary>
        private void PlayReadyPulse()
        {
            // A pulse that is already running is left alone, so repeated SetPartner calls for a
            // ready partner don't restart it. A finished or paused tween is killed and replaced.
            if (_pulseTween != null && _pulseTween.IsActive() && _pulseTween.IsPlaying())
                return;

            _pulseTween?.Kill();

            if (_imgStatusDot != null)
            {
                // The dot scales to 1.25 and back, 0.6 seconds each way, looping forever (-1
                // loops) until killed.
                _pulseTween = _imgStatusDot.transform.DOScale(1.25f, 0.6f)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine).SetUpdate(true);
            }
        }

        /// <summary>
        /// Stops the looping scale pulse animation.
        /// </summary>
        private void StopReadyPulse()
        {
            // Killing the tween leaves the dot at whatever scale the loop had reached, so its
            // scale is set back to one.
            _pulseTween?.Kill();
            _pulseTween = null;

            if (_imgStatusDot != null)
                _imgStatusDot.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Resets the card back to default hidden state.
        /// </summary>
        public void ResetCard()
        {
            // Clearing the uid makes the next SetPartner play the slide-in even for the same
            // partner. Text, tier and status widgets are left as they were.
            _lastPartnerUid = null;
            StopReadyPulse();
            CleanUpDynamicAvatar();

            if (_imgAvatar != null && _defaultAvatarSprite != null)
                _imgAvatar.sprite = _defaultAvatarSprite;
        }
    }
}
