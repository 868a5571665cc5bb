/*
 * Shows a two-sided combat health HUD with portraits, fill bars, percentage and alive-count texts,
 * an advantage marker and a glow on the side that is ahead. Show fills in names and portraits,
 * sets bar colors and animates the panel in. StartTracking takes a snapshot of each team's total
 * max HP from BattleManager, then lets Update run. Update polls unit health and alive counts once
 * every _updateInterval, and each frame it eases the bars toward those targets. Ghost bars trail
 * behind damage, a drop in alive count shakes and flashes that side, and a separate duo lane is
 * written only by outside callers.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Lobby;
using Forge.Core.Systems.Online;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Events;
using Forge.Core.Localization;

namespace Forge.View.UI.Lobby
{
    /// <summary>
    /// Player vs Enemy health bar.
    /// </summary>
    public class CombatHealthUI : MonoBehaviour
    {
        /// <summary>
        /// Each border takes its team color in ApplyPortrait and flashes white, then back, in
        /// TriggerDeathReaction.
        /// </summary>
        [Header("═══ PLAYER PORTRAIT ═══")]
        [SerializeField] private Image _playerPortrait;
        [SerializeField] private Image _playerPortraitBorder;

        [Header("═══ ENEMY PORTRAIT ═══")]
        [SerializeField] private Image _enemyPortrait;
        [SerializeField] private Image _enemyPortraitBorder;

        /// <summary>
        /// When no portrait sprite is found, this sprite is used and tinted to half the team color.
        /// </summary>
        [Header("═══ PORTRAIT SETTINGS ═══")]
        [SerializeField] private Sprite _fallbackPortraitSprite;

        /// <summary>
        /// These are the bar base colors and the color a border returns to after a flash. Awake
        /// copies them into _originalPlayerColor/_originalEnemyColor, and SetupIdentity writes
        /// those copies back before every Show.
        /// </summary>
        [Header("═══ TEAM COLORS ═══")]
        [SerializeField] private Color _playerColor = new Color(0.22f, 0.58f, 0.92f);
        [SerializeField] private Color _enemyColor = new Color(0.88f, 0.28f, 0.28f);

        /// <summary>
        /// The fill Image's fillAmount is set to the smoothed 0..1 HP fraction. The ghost fill
        /// shows a slower trailing value. The container is the rect that shakes when this side
        /// loses a unit.
        /// </summary>
        [Header("═══ PLAYER HEALTH BAR ═══")]
        [SerializeField] private Image _playerHealthFill;
        [SerializeField] private Image _playerGhostFill;
        [SerializeField] private Image _playerBarBg;
        [SerializeField] private RectTransform _playerBarContainer;

        [Header("═══ ENEMY HEALTH BAR ═══")]
        [SerializeField] private Image _enemyHealthFill;
        [SerializeField] private Image _enemyGhostFill;
        [SerializeField] private Image _enemyBarBg;
        [SerializeField] private RectTransform _enemyBarContainer;

        [Header("═══ PLAYER TEXT ═══")]
        [SerializeField] private TextMeshProUGUI _playerNameText;
        [SerializeField] private TextMeshProUGUI _playerHealthText;
        [SerializeField] private TextMeshProUGUI _playerAliveText;

        [Header("═══ ENEMY TEXT ═══")]
        [SerializeField] private TextMeshProUGUI _enemyNameText;
        [SerializeField] private TextMeshProUGUI _enemyHealthText;
        [SerializeField] private TextMeshProUGUI _enemyAliveText;

        /// <summary>
        /// Winning and losing colors drive the advantage marker, the glow and the alive-text flash.
        /// Below _criticalThreshold a bar blends toward the critical color.
        /// </summary>
        [Header("═══ STATUS COLORS ═══")]
        [SerializeField] private Color _winningColor = new Color(0.3f, 0.9f, 0.4f);
        [SerializeField] private Color _losingColor = new Color(0.92f, 0.38f, 0.3f);
        [SerializeField] private Color _neutralColor = new Color(0.65f, 0.65f, 0.65f);
        [SerializeField] private Color _criticalColor = new Color(0.5f, 0.12f, 0.12f);

        [Header("═══ GHOST BAR COLORS ═══")]
        [SerializeField] private Color _playerGhostColor = new Color(0.4f, 0.7f, 1f, 0.4f);
        [SerializeField] private Color _enemyGhostColor = new Color(1f, 0.5f, 0.5f, 0.4f);

        /// <summary>
        /// Each speed is multiplied by Time.deltaTime to form a Lerp factor. At 60 fps, a speed of
        /// 5 gives about 0.083, so a bar closes about 8% of its remaining gap each frame, while 1.5
        /// gives about 0.025 for the ghost. The critical threshold is an HP fraction, not a
        /// percentage.
        /// </summary>
        [Header("═══ BAR ANIMATION ═══")]
        [SerializeField] private float _barLerpSpeed = 5f;
        [SerializeField] private float _ghostLerpSpeed = 1.5f;
        [SerializeField] private float _criticalThreshold = 0.2f;

        [Header("═══ GLOW (WINNING SIDE) ═══")]
        [SerializeField] private Image _playerGlow;
        [SerializeField] private Image _enemyGlow;
        [Header("═══ GLOW ═══")]
        [SerializeField] private float _glowPulseSpeed = 2f;
        [SerializeField] private float _glowMaxAlpha = 0.4f;
        [SerializeField] private float _glowActivationDiff = 0.08f;

        /// <summary>
        /// These values are passed straight to DOShakeAnchorPos on the bar container when a unit
        /// dies.
        /// </summary>
        [Header("═══ SHAKE ═══")]
        [SerializeField] private float _shakeIntensity = 6f;
        [SerializeField] private float _shakeDuration = 0.35f;
        [SerializeField] private int _shakeVibrato = 12;

        [Header("═══ CENTER INDICATOR ═══")]
        [SerializeField] private Image _advantageIndicator;
        [SerializeField] private TextMeshProUGUI _advantageText;
        [SerializeField] private RectTransform _advantageTransform;
        [Header("═══ ADVANTAGE PULSE ═══")]
        [SerializeField] private float _dominatingThreshold = 0.4f;
        [SerializeField] private float _advantagePulseScale = 1.15f;

        [Header("═══ UPDATE ═══")]
        [SerializeField] private float _updateInterval = 0.1f;

        /// <summary>
        /// The partner lane is shown or hidden by RefreshDuoPartnerVisuals and filled by
        /// SetDuoLanePartnerProgress.
        /// </summary>
        [Header("═══ DUO (LANE DO PARCEIRO) ═══")]
        [SerializeField] private GameObject _duoPartnerLane;
        [SerializeField] private TextMeshProUGUI _partnerNameText;
        [SerializeField] private TextMeshProUGUI _partnerHealthText;
        [SerializeField] private TextMeshProUGUI _partnerEnemyHealthText;

        /// <summary>
        /// The CanvasGroup carries the fade alpha for Show and Hide. It is fetched or added in
        /// Awake.
        /// </summary>
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// While this is false, Update returns at once and nothing is polled or redrawn.
        /// </summary>
        private bool _isTracking;
        private float _lastUpdateTime;

        /// <summary>
        /// Show and Hide offset the panel from this resting position. It is captured in Awake,
        /// before any offset is applied.
        /// </summary>
        private Vector2 _originalAnchoredPos;
        private float _originalPlayerPortraitY;
        private float _originalEnemyPortraitY;
        private Color _originalPlayerColor;
        private Color _originalEnemyColor;
        /// <summary>
        /// Max HP totals are fixed at StartTracking. Target, current and ghost values are all 0..1
        /// fractions of those totals and start at 1, which means full.
        /// </summary>
        private float _maxPlayerHP;
        private float _maxEnemyHP;
        private float _targetPlayerHP = 1f;
        private float _targetEnemyHP = 1f;
        private float _currentPlayerHP = 1f;
        private float _currentEnemyHP = 1f;
        private float _ghostPlayerHP = 1f;
        private float _ghostEnemyHP = 1f;
        /// <summary>
        /// The previous counts are compared with fresh ones on each poll to detect deaths.
        /// </summary>
        private int _playerAlive;
        private int _enemyAlive;
        private int _prevPlayerAlive;
        private int _prevEnemyAlive;
        /// <summary>
        /// The glow pulse phase builds up only while tracking.
        /// </summary>
        private float _glowTime;
        private Tween _advantagePulseTween;
        private Sequence _showSequence;

        /// <summary>
        /// The last instance to run Awake takes this slot, and OnDestroy clears it only if it still
        /// points here.
        /// </summary>
        public static CombatHealthUI Instance { get; private set; }

        public int PlayerAlive { get { return _playerAlive; } }
        public int EnemyAlive { get { return _enemyAlive; } }

        // Duo: o progresso local que o DuoCombatSyncManager publica para o parceiro
        public float CurrentPlayerHpPercent => _targetPlayerHP;
        /// <summary>
        /// Both properties return the target from the latest poll, not the eased bar value.
        /// </summary>
        public float CurrentEnemyHpPercent => _targetEnemyHP;
        /// <summary>
        /// This is true only while tracking and one side has no alive units. After StopTracking it
        /// reads false whatever the counts are.
        /// </summary>
        public bool IsLocalCombatEnded => _isTracking && (_playerAlive == 0 || _enemyAlive == 0);

        private void Awake()
        {
            // If the object starts inactive, Awake runs inside Show's SetActive(true). That is
            // before Show moves the panel, so the resting position is still read correctly.
            Instance = this;
            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            _originalAnchoredPos = GetComponent<RectTransform>().anchoredPosition;

            if (_playerPortrait != null) _originalPlayerPortraitY = _playerPortrait.rectTransform.anchoredPosition.y;
            if (_enemyPortrait != null) _originalEnemyPortraitY = _enemyPortrait.rectTransform.anchoredPosition.y;
            _originalPlayerColor = _playerColor;
            _originalEnemyColor = _enemyColor;
        }

        private void Update()
        {
            // Polling happens on a timer, while the easing below runs every frame so the bars move
            // smoothly between polls.
            if (!_isTracking) return;

            if (Time.time - _lastUpdateTime >= _updateInterval)
            {
                _lastUpdateTime = Time.time;
                CalculateHealth();
                CalculateAliveCount();
            }

            // For example, with a target of 0.5, current 1, deltaTime 0.016 and speed 5, the
            // factor is 0.08, so current becomes 0.96.
            _currentPlayerHP = Mathf.Lerp(_currentPlayerHP, _targetPlayerHP, Time.deltaTime * _barLerpSpeed);
            _currentEnemyHP = Mathf.Lerp(_currentEnemyHP, _targetEnemyHP, Time.deltaTime * _barLerpSpeed);

            // This runs after the bars ease so that the ghost compares against this frame's bar
            // value.
            UpdateGhostValues();

            _glowTime += Time.deltaTime;

            UpdateVisuals();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            _advantagePulseTween?.Kill();
            _showSequence?.Kill();
        }

        public void Show()
        {
            // Activation comes first so Awake has run and the components exist before identity,
            // colors and tweens are applied.
            gameObject.SetActive(true);
            SetupIdentity();
            InitializeBarColors();

            // The panel starts transparent and 30 units below its rest position. It then rises
            // over 0.45 s with a slight OutBack overshoot while the alpha fades in over 0.3 s in
            // parallel.
            _canvasGroup.alpha = 0f;
            var rt = GetComponent<RectTransform>();
            rt.anchoredPosition = _originalAnchoredPos + Vector2.down * 30f;

            // A running Show sequence is killed first so two sequences don't both drive the
            // position and alpha.
            _showSequence?.Kill();
            _showSequence = DOTween.Sequence()
                .Append(rt.DOAnchorPos(_originalAnchoredPos, 0.45f).SetEase(Ease.OutBack, 1.1f))
                .Join(DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 1f, 0.3f).SetEase(Ease.OutQuad))
                .SetLink(gameObject);
        }

        public void Hide()
        {
            // The panel fades out and drops 20 units over 0.25 s. On completion it is deactivated
            // and put back at its rest position so the next Show offsets from the right base.
            _showSequence?.Kill();
            var rt = GetComponent<RectTransform>();
            DOTween.Sequence()
                .Append(DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 0f, 0.25f).SetEase(Ease.InQuad))
                .Join(rt.DOAnchorPos(_originalAnchoredPos + Vector2.down * 20f, 0.25f).SetEase(Ease.InBack))
                .OnComplete(() =>
                {
                    gameObject.SetActive(false);
                    rt.anchoredPosition = _originalAnchoredPos;
                })
                .SetLink(gameObject);
        }

        public void StartTracking()
        {
            // Zeroing the timestamp makes the first Update poll at once instead of waiting a full
            // interval.
            _isTracking = true;
            _lastUpdateTime = 0f;

            // CalculateInitialHealth sets the targets to 1, and the current and ghost values are
            // copied from them so the bars appear full with no easing or ghost trail.
            CalculateInitialHealth();
            _currentPlayerHP = _targetPlayerHP;
            _currentEnemyHP = _targetEnemyHP;
            _ghostPlayerHP = _targetPlayerHP;
            _ghostEnemyHP = _targetEnemyHP;

            CalculateAliveCount();
            // After this first count, the previous counts are set equal to the current ones so the
            // next poll compares against this round's starting numbers.
            _prevPlayerAlive = _playerAlive;
            _prevEnemyAlive = _enemyAlive;

            UpdateVisuals();
        }

        /// <summary>
        /// Bars and texts freeze at their last values, and the panel stays visible until Hide is
        /// called.
        /// </summary>
        public void StopTracking()
        {
            _isTracking = false;
        }

        public void UpdateHealth(float playerPercent, float enemyPercent)
        {
            // These values are not clamped. While tracking, the next poll in Update overwrites
            // them with values computed from BattleManager.
            _targetPlayerHP = playerPercent;
            _targetEnemyHP = enemyPercent;
        }

        public void PulseOnDamage(bool playerSide)
        {
            // The null-conditional operators leave t null when the fill Image is unassigned, and
            // in that case no punch plays.
            Transform t = playerSide ? _playerHealthFill?.transform : _enemyHealthFill?.transform;
            if (t != null)
            {
                // The fill is scaled up by 8% and springs back over 0.25 s, with 6 vibrations and
                // 0.4 elasticity.
                t.DOPunchScale(Vector3.one * 0.08f, 0.25f, 6, 0.4f)
                    .SetLink(t.gameObject);
            }
        }

        // ═══════════════════ DUO ═══════════════════

        /// <summary>Duo: nome e advisor do parceiro na lane dele.</summary>
        public void RefreshDuoPartnerVisuals()
        {
            // The lane is visible only in duo mode. The name falls back to a localized label when
            // there is no snapshot name, and the partner advisor's name is appended in parentheses
            // when one exists, for example "PartnerName (AdvisorName)".
            bool isDuo = GameLoopManager.Instance != null && GameLoopManager.Instance.IsDuoMode;
            if (_duoPartnerLane != null) _duoPartnerLane.SetActive(isDuo);
            if (!isDuo || _partnerNameText == null) return;

            var snapshot = DuoCoopSystem.Instance != null ? DuoCoopSystem.Instance.PartnerSnapshot : null;
            AdvisorSO advisor = RankedMatchManager.Instance != null ? RankedMatchManager.Instance.PartnerAdvisor : null;
            string partnerName = snapshot != null && !string.IsNullOrEmpty(snapshot.PartnerName) ? snapshot.PartnerName : "ui_duo_partner_label".Loc();
            _partnerNameText.text = advisor != null ? $"{partnerName} ({advisor.LocalizedName})" : partnerName;
        }

        /// <summary>Duo: HP do time do parceiro e do oponente dele, lidos da sala durante o combate.</summary>
        public void SetDuoLanePartnerProgress(float partnerHp, float partnerEnemyHp, bool finished, bool won)
        {
            // This activates the lane whether or not duo mode is on. Fractions are scaled and
            // rounded, so 0.456 with finished and won shows "46% ▲". The enemy text never gets a
            // result marker.
            if (_duoPartnerLane != null) _duoPartnerLane.SetActive(true);
            string result = finished ? (won ? " ▲" : " ▼") : string.Empty;
            if (_partnerHealthText != null) _partnerHealthText.text = string.Format("{0}%{1}", Mathf.RoundToInt(partnerHp * 100f), result);
            if (_partnerEnemyHealthText != null) _partnerEnemyHealthText.text = string.Format("{0}%", Mathf.RoundToInt(partnerEnemyHp * 100f));
        }

        // ═══════════════════ IDENTITY ═══════════════════

        private void SetupIdentity()
        {
            // Names and portraits start as localized defaults and the team colors. They are then
            // filled from advisor data in honor and ranked modes, or from lobby and opponent
            // PlayerData in other modes.
            bool isHonorOrRanked = GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked;

            string playerName = "ui_online_player".Loc();
            if (OnlineServiceLocator.IsOnline && !string.IsNullOrEmpty(OnlineServiceLocator.PlayerDisplayName))
            {
                playerName = OnlineServiceLocator.PlayerDisplayName;
            }

            Sprite playerPortrait = null;
            Color playerPortraitColor = _originalPlayerColor;

            string enemyName = "ui_online_opponent".Loc();
            Sprite enemyPortrait = null;
            Color enemyPortraitColor = _originalEnemyColor;
            float enemyScale = 1f;

            if (isHonorOrRanked)
            {
                AdvisorSO playerAdvisor = AdvisorManager.Instance?.CurrentAdvisor;
                if (playerAdvisor != null)
                {
                    // Outside ranked mode the player is labeled with the advisor's name, while
                    // ranked keeps the account display name.
                    if (GameLoopManager.Instance != null && !GameLoopManager.Instance.IsRankedMode)
                    {
                        playerName = playerAdvisor.LocalizedName;
                    }

                    playerPortrait = Forge.Core.Infrastructure.Modding.AssetSwapper.GetPortrait(playerAdvisor);
                }

                PlayerData opponent = GhostArmyManager.Instance?.CurrentOpponent;
                if (opponent != null)
                {
                    AdvisorSO oppAdvisor = opponent.ActiveAdvisor;
                    if (oppAdvisor != null)
                    {
                        enemyPortrait = Forge.Core.Infrastructure.Modding.AssetSwapper.GetPortrait(oppAdvisor);
                        // An opponent with an advisor is shown by player name in ranked mode and
                        // by advisor name otherwise, always with the advisor's portrait.
                        if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsRankedMode)
                        {
                            enemyName = string.IsNullOrEmpty(opponent.PlayerName) ? "ui_online_opponent".Loc() : opponent.PlayerName;
                        }
                        else
                        {
                            enemyName = oppAdvisor.LocalizedName;
                        }
                    }
                    else
                    {
                        // An opponent with no advisor uses its own name and icon, and only this
                        // branch can enlarge the portrait for a boss wave or boss unit.
                        enemyName = string.IsNullOrEmpty(opponent.PlayerName) ? "ui_online_opponent".Loc() : opponent.PlayerName;
                        enemyPortrait = opponent.ProfileIcon;

                        // Is the enemy a boss? Check if current wave or enemy army contains a boss
                        bool isBossWave = HonorEventSystem.Instance != null && GameLoopManager.Instance != null && HonorEventSystem.Instance.IsBossWave(GameLoopManager.Instance.CurrentWave);
                        bool hasBossUnit = false;
                        if (opponent.Army != null)
                        {
                            foreach (var u in opponent.Army)
                            {
                                if (u.IsBoss || (u.Stats != null && u.Stats.IsBoss))
                                {
                                    hasBossUnit = true;
                                    break;
                                }
                            }
                        }

                        if (isBossWave || hasBossUnit)
                        {
                            // The scale of 1.3 is passed to ApplyPortrait, which also shifts the
                            // portrait up so its bottom edge stays in place.
                            enemyScale = 1.3f; // 30% larger for Boss fight!
                        }
                    }
                }
            }
            else
            {
                // In other modes both sides come from PlayerData, and the portrait scale stays 1.
                PlayerData human = LobbyManager.Instance?.HumanPlayer;
                if (human != null)
                {
                    playerName = human.PlayerName;
                    playerPortrait = human.ProfileIcon;
                }

                PlayerData opponent = GhostArmyManager.Instance?.CurrentOpponent;
                if (opponent != null)
                {
                    enemyName = opponent.PlayerName;
                    enemyPortrait = opponent.ProfileIcon;
                }
            }

            if (_playerNameText != null) _playerNameText.text = playerName;
            ApplyPortrait(_playerPortrait, _playerPortraitBorder, playerPortrait, playerPortraitColor, 1f, _originalPlayerPortraitY);

            // The boss shader flag is worked out separately from the scale: it scans the
            // opponent's army in every mode, and it checks for a boss wave only in honor mode.
            bool isBoss = false;
            var currentOpp = GhostArmyManager.Instance?.CurrentOpponent;
            if (currentOpp != null && currentOpp.Army != null)
            {
                foreach (var u in currentOpp.Army)
                {
                    if (u.IsBoss || (u.Stats != null && u.Stats.IsBoss))
                    {
                        isBoss = true;
                        break;
                    }
                }
            }
            if (!isBoss)
            {
                isBoss = GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorMode && HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsBossWave(GameLoopManager.Instance.CurrentWave);
            }

            if (_enemyNameText != null) _enemyNameText.text = enemyName;
            ApplyPortrait(_enemyPortrait, _enemyPortraitBorder, enemyPortrait, enemyPortraitColor, enemyScale, _originalEnemyPortraitY, isBoss);

            // The inspector colors are restored before InitializeBarColors paints the fills with
            // them.
            _playerColor = _originalPlayerColor;
            _enemyColor = _originalEnemyColor;
        }

        private void ApplyPortrait(Image portrait, Image border, Sprite sprite, Color teamColor, float scale = 1.0f, float originalY = 0f, bool isBoss = false)
        {
            if (portrait != null)
            {
                if (sprite != null)
                {
                    // A found sprite is shown untinted by resetting the color to white.
                    portrait.sprite = sprite;
                    portrait.color = Color.white;
                }
                else
                {
                    if (_fallbackPortraitSprite != null)
                    {
                        portrait.sprite = _fallbackPortraitSprite;
                    }
                    // Multiplying the Color by 0.5 halves alpha too. The player color (0.22, 0.58,
                    // 0.92, 1) becomes (0.11, 0.29, 0.46, 0.5), a darker, half-transparent tint.
                    portrait.color = teamColor * 0.5f;
                }

                portrait.transform.localScale = Vector3.one * scale;

                // Keep the portrait bottom edge anchored at the original position
                float heightOffset = (scale - 1f) * (portrait.rectTransform.rect.height / 2f);
                // For example, a rect 100 high at scale 1.3 gives an offset of 15, so it is raised
                // 15 from its original Y. The original Y passed in, not the current one, keeps
                // repeated Shows from drifting.
                portrait.rectTransform.anchoredPosition = new Vector2(
                    portrait.rectTransform.anchoredPosition.x,
                    originalY + heightOffset
                );

                if (isBoss)
                {
                    // The shader is looked up by name, and if it isn't found the portrait keeps
                    // whatever material it already has. Non-boss portraits return to the default
                    // UI material.
                    Shader bossShader = Shader.Find("UI/ProceduralBossUI");
                    if (bossShader != null)
                    {
                        portrait.material = new Material(bossShader);
                    }
                }
                else
                {
                    portrait.material = null;
                }
            }

            // The border is tinted even when the portrait Image is unassigned.
            if (border != null) border.color = teamColor;
        }

        private void InitializeBarColors()
        {
            // The glows start fully transparent so no glow shows until UpdateGlow decides which
            // side leads.
            if (_playerHealthFill != null) _playerHealthFill.color = _playerColor;
            if (_enemyHealthFill != null) _enemyHealthFill.color = _enemyColor;
            if (_playerGhostFill != null) _playerGhostFill.color = _playerGhostColor;
            if (_enemyGhostFill != null) _enemyGhostFill.color = _enemyGhostColor;
            SetGlowAlpha(_playerGlow, 0f);
            SetGlowAlpha(_enemyGlow, 0f);
        }

        // ═══════════════════ HEALTH CALCULATION ═══════════════════

        private void CalculateInitialHealth()
        {
            // This sums MaxHealth for every non-null unit on each team, dead or alive, as the 100%
            // reference. Without a BattleManager both totals stay 0, and every later fraction then
            // becomes 0.
            _maxPlayerHP = 0f;
            _maxEnemyHP = 0f;

            if (BattleManager.Instance == null) return;

            foreach (UnitEntity u in BattleManager.Instance.GetAllUnits())
            {
                if (u == null) continue;
                if (u.Team == Team.Player) _maxPlayerHP += u.MaxHealth;
                else if (u.Team == Team.Enemy) _maxEnemyHP += u.MaxHealth;
            }

            // Targets start at full even if units are already damaged, and the first poll brings
            // them to real values.
            _targetPlayerHP = 1f;
            _targetEnemyHP = 1f;
        }

        private void CalculateHealth()
        {
            if (BattleManager.Instance == null) return;

            float playerCurrentHP = 0f;
            float enemyCurrentHP = 0f;

            // Only living units count toward current HP. For example, a max of 1000 with living
            // units at 300 and 150 gives 0.45.
            foreach (UnitEntity u in BattleManager.Instance.GetAllUnits())
            {
                if (u == null || u.IsDead) continue;
                if (u.Team == Team.Player) playerCurrentHP += u.CurrentHealth;
                else if (u.Team == Team.Enemy) enemyCurrentHP += u.CurrentHealth;
            }

            // The ratio is not clamped, and a zero max yields 0 instead of dividing by zero.
            _targetPlayerHP = _maxPlayerHP > 0f ? playerCurrentHP / _maxPlayerHP : 0f;
            _targetEnemyHP = _maxEnemyHP > 0f ? enemyCurrentHP / _maxEnemyHP : 0f;
        }

        private void CalculateAliveCount()
        {
            if (BattleManager.Instance == null) return;

            // The counts shift into the previous fields before new ones are read, so each poll
            // compares with the last poll.
            _prevPlayerAlive = _playerAlive;
            _prevEnemyAlive = _enemyAlive;

            _playerAlive = BattleManager.Instance.GetAliveUnitCount(Team.Player);
            _enemyAlive = BattleManager.Instance.GetAliveUnitCount(Team.Enemy);

            // One reaction fires per poll however many units died. For example, going from 5 to 3
            // fires once, and a side that was already at 0 never fires.
            if (_playerAlive < _prevPlayerAlive && _prevPlayerAlive > 0)
                TriggerDeathReaction(true);
            if (_enemyAlive < _prevEnemyAlive && _prevEnemyAlive > 0)
                TriggerDeathReaction(false);
        }

        private void UpdateGhostValues()
        {
            // On damage the ghost drains slowly toward the bar, leaving a trailing band. On heal,
            // or when level, it jumps straight to the bar, so it is never below it.
            _ghostPlayerHP = _currentPlayerHP < _ghostPlayerHP
                ? Mathf.Lerp(_ghostPlayerHP, _currentPlayerHP, Time.deltaTime * _ghostLerpSpeed)
                : _currentPlayerHP;

            _ghostEnemyHP = _currentEnemyHP < _ghostEnemyHP
                ? Mathf.Lerp(_ghostEnemyHP, _currentEnemyHP, Time.deltaTime * _ghostLerpSpeed)
                : _currentEnemyHP;
        }

        // ═══════════════════ VISUALS ═══════════════════

        private void UpdateVisuals()
        {
            // Each step reads only the eased fields, so their order doesn't matter.
            UpdateBars();
            UpdateTexts();
            UpdateAdvantage();
            UpdateGlow();
        }

        private void UpdateBars()
        {
            if (_playerHealthFill != null)
            {
                // A fill at or below the critical threshold is tinted through GetBarColor.
                _playerHealthFill.fillAmount = _currentPlayerHP;
                _playerHealthFill.color = GetBarColor(_currentPlayerHP, _playerColor);
            }
            if (_playerGhostFill != null)
            {
                _playerGhostFill.fillAmount = _ghostPlayerHP;
            }

            if (_enemyHealthFill != null)
            {
                _enemyHealthFill.fillAmount = _currentEnemyHP;
                _enemyHealthFill.color = GetBarColor(_currentEnemyHP, _enemyColor);
            }
            if (_enemyGhostFill != null)
            {
                _enemyGhostFill.fillAmount = _ghostEnemyHP;
            }
        }

        private void UpdateTexts()
        {
            // The percentage comes from the eased value, so it counts down with the bar. Alive
            // counts are shown as polled.
            if (_playerHealthText != null)
                _playerHealthText.text = string.Format("{0}%", Mathf.RoundToInt(_currentPlayerHP * 100f));

            if (_enemyHealthText != null)
                _enemyHealthText.text = string.Format("{0}%", Mathf.RoundToInt(_currentEnemyHP * 100f));

            if (_playerAliveText != null)
                _playerAliveText.text = _playerAlive.ToString();

            if (_enemyAliveText != null)
                _enemyAliveText.text = _enemyAlive.ToString();
        }

        private void UpdateAdvantage()
        {
            if (_advantageIndicator == null) return;

            // The score adds the HP gap to 0.08 per unit of alive-count gap. For example, 0.6 vs
            // 0.5 HP with 4 vs 2 alive gives 0.1 + 0.16 = 0.26: ▲, with no pulse because it is
            // below 0.4.
            float hpDiff = _currentPlayerHP - _currentEnemyHP;
            float aliveDiff = (_playerAlive - _enemyAlive) * 0.08f;
            float totalAdvantage = hpDiff + aliveDiff;

            // Within ±0.05 the marker shows neutral "=" and stops pulsing.
            if (Mathf.Abs(totalAdvantage) < 0.05f)
            {
                _advantageIndicator.color = _neutralColor;
                if (_advantageText != null) _advantageText.text = "=";
                StopAdvantagePulse();
            }
            else if (totalAdvantage > 0)
            {
                _advantageIndicator.color = _winningColor;
                if (_advantageText != null) _advantageText.text = "▲";
                if (totalAdvantage > _dominatingThreshold)
                    StartAdvantagePulse();
                else
                    StopAdvantagePulse();
            }
            else
            {
                _advantageIndicator.color = _losingColor;
                if (_advantageText != null) _advantageText.text = "▼";
                // The same threshold, mirrored, makes the marker pulse when the player is far
                // behind.
                if (totalAdvantage < -_dominatingThreshold)
                    StartAdvantagePulse();
                else
                    StopAdvantagePulse();
            }
        }

        private void UpdateGlow()
        {
            // The glow uses only the HP gap, not alive counts.
            if (_playerGlow == null && _enemyGlow == null) return;

            float hpDiff = _currentPlayerHP - _currentEnemyHP;
            // The pulse runs from 0 to 1 along a sine wave.
            float pulse = (Mathf.Sin(_glowTime * _glowPulseSpeed * Mathf.PI) + 1f) * 0.5f;

            if (hpDiff > _glowActivationDiff)
            {
                // For example, a gap of 0.3 gives Clamp01(0.75) × pulse × 0.4, a peak alpha of
                // 0.3. The glow reaches full strength at a gap of 0.4.
                float intensity = Mathf.Clamp01(hpDiff * 2.5f) * pulse * _glowMaxAlpha;
                SetGlowColor(_playerGlow, _winningColor, intensity);
                SetGlowAlpha(_enemyGlow, 0f);
            }
            else if (hpDiff < -_glowActivationDiff)
            {
                // When the enemy leads, its glow uses the losing color, seen from the player's
                // side.
                float intensity = Mathf.Clamp01(-hpDiff * 2.5f) * pulse * _glowMaxAlpha;
                SetGlowAlpha(_playerGlow, 0f);
                SetGlowColor(_enemyGlow, _losingColor, intensity);
            }
            else
            {
                SetGlowAlpha(_playerGlow, 0f);
                SetGlowAlpha(_enemyGlow, 0f);
            }
        }

        private void TriggerDeathReaction(bool isPlayerSide)
        {
            RectTransform container = isPlayerSide ? _playerBarContainer : _enemyBarContainer;
            if (container != null)
            {
                // Killing with complete set to true snaps any running shake to its end, so
                // back-to-back shakes start from the resting position instead of building up an
                // offset.
                container.DOKill(true);
                container.DOShakeAnchorPos(_shakeDuration, _shakeIntensity, _shakeVibrato, 90f, false, true, ShakeRandomnessMode.Harmonic)
                    .SetLink(container.gameObject);
            }

            Image border = isPlayerSide ? _playerPortraitBorder : _enemyPortraitBorder;
            Color teamCol = isPlayerSide ? _playerColor : _enemyColor;
            if (border != null)
            {
                // The border flashes white for 0.06 s and then eases back over 0.35 s to the team
                // color as it was when the reaction started.
                border.DOColor(Color.white, 0.06f)
                    .OnComplete(() => border.DOColor(teamCol, 0.35f).SetLink(border.gameObject))
                    .SetLink(border.gameObject);
            }

            TextMeshProUGUI aliveText = isPlayerSide ? _playerAliveText : _enemyAliveText;
            if (aliveText != null)
            {
                aliveText.transform.DOPunchScale(Vector3.one * 0.35f, 0.4f, 10, 0.3f).SetLink(aliveText.gameObject);
                Color original = aliveText.color;
                // A unit lost on the player side flashes the losing color, and one lost on the
                // enemy side flashes the winning color.
                Color flashColor = isPlayerSide ? _losingColor : _winningColor;
                aliveText.DOColor(flashColor, 0.06f)
                    .OnComplete(() => aliveText.DOColor(original, 0.35f).SetLink(aliveText.gameObject))
                    .SetLink(aliveText.gameObject);
            }
        }

        private void StartAdvantagePulse()
        {
            // This returns early while a pulse is active, so calling it every frame doesn't
            // restart the tween.
            if (_advantagePulseTween != null && _advantagePulseTween.IsActive()) return;
            if (_advantageTransform == null) return;

            // The scale swings between its current value and _advantagePulseScale every 0.5 s,
            // looping forever until it is killed.
            _advantagePulseTween = _advantageTransform
                .DOScale(_advantagePulseScale, 0.5f)
                .SetLoops(-1, LoopType.Yoyo)
                .SetEase(Ease.InOutSine)
                .SetLink(_advantageTransform.gameObject);
        }

        private void StopAdvantagePulse()
        {
            if (_advantagePulseTween == null) return;

            // Killing the tween leaves the scale wherever it was, so it is reset to 1 by hand.
            _advantagePulseTween.Kill();
            _advantagePulseTween = null;
            if (_advantageTransform != null) _advantageTransform.localScale = Vector3.one;
        }

        private Color GetBarColor(float hp, Color baseColor)
        {
            // The color lerps from critical to the base color as hp rises to the threshold. With a
            // threshold of 0.2, hp 0.1 is halfway between them and hp 0 is fully critical.
            if (hp <= _criticalThreshold)
            {
                float t = hp / _criticalThreshold;
                return Color.Lerp(_criticalColor, baseColor, t);
            }
            return baseColor;
        }

        private void SetGlowAlpha(Image glow, float alpha)
        {
            if (glow == null) return;
            // Only alpha changes, and the glow keeps its RGB.
            Color c = glow.color;
            c.a = alpha;
            glow.color = c;
        }

        private void SetGlowColor(Image glow, Color color, float alpha)
        {
            if (glow == null) return;
            // This replaces RGB and alpha together.
            glow.color = new Color(color.r, color.g, color.b, alpha);
        }
    }
}
