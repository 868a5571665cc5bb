/*
 * Shows one lobby player's portrait, name, health number and fill bar, and keeps them current
 * through PlayerData events. Setup subscribes to those events, and UnbindPlayer removes the
 * subscriptions; both Setup and OnDestroy unbind first, so an icon listens to at most one player.
 * A health change tweens the fill bar and shakes the icon when health drops. Elimination greys and
 * fades the icon, and the frame color follows the opponent highlight and elimination. Hovering
 * shows the shared tooltip passed in through SetTooltip and scales the icon up; every tween is
 * linked to this GameObject.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using DG.Tweening;
using Forge.Core.Systems.Lobby;

namespace Forge.View.UI.Lobby
{
    /// <summary>
    /// Ícone de um jogador do lobby no PlayersHealthHUD: retrato, nome e barra de vida.
    /// Escuta os eventos do PlayerData (vida, eliminação, perfil) até UnbindPlayer/OnDestroy.
    /// Hover mostra o PlayerTooltip compartilhado.
    /// </summary>
    public class PlayerPortraitIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("═══ PORTRAIT ═══")]
        [SerializeField] private Image _portraitImage;
        [SerializeField] private Image _frameImage;
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private GameObject _humanIndicator;

        [Header("═══ HEALTH ═══")]
        [SerializeField] private Image _healthFill;
        [SerializeField] private TextMeshProUGUI _healthText;

        [Header("═══ STATES ═══")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private GameObject _eliminatedOverlay;
        [SerializeField] private GameObject _opponentHighlight;

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _humanNameColor = new Color(1f, 0.85f, 0.3f);
        [SerializeField] private Color _nameColor = Color.white;
        [SerializeField] private Color _frameColor = Color.white;
        [SerializeField] private Color _opponentFrameColor = new Color(1f, 0.3f, 0.3f);
        [SerializeField] private Color _healthHighColor = new Color(0.3f, 0.9f, 0.4f);
        [SerializeField] private Color _healthMidColor = new Color(1f, 0.8f, 0.2f);
        [SerializeField] private Color _healthLowColor = new Color(1f, 0.25f, 0.2f);
        [SerializeField] private Color _eliminatedTint = new Color(0.35f, 0.35f, 0.35f);
        [SerializeField] private float _eliminatedAlpha = 0.5f;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _pulseStrength = 0.2f;
        [SerializeField] private float _pulseDuration = 0.4f;
        [SerializeField] private float _healthTweenDuration = 0.3f;
        [SerializeField] private float _hoverScale = 1.08f;

        private PlayerTooltip _tooltip;
        private RectTransform _rectTransform;
        private bool _isHighlighted;
        private bool _isHovered;
        /// <summary>
        /// A value of -1 means there is no previous reading yet, so the first refresh after Setup
        /// is never treated as a health loss.
        /// </summary>
        private int _lastHealth = -1;

        /// <summary>Jogador exibido (null depois de UnbindPlayer).</summary>
        public PlayerData Player { get; private set; }

        #region Unity Lifecycle

        private void Awake()
        {
            // Cached here because it is the anchor passed to the tooltip on hover.
            _rectTransform = GetComponent<RectTransform>();

            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();

            // The highlight stays off until SetOpponentHighlight turns it on.
            if (_opponentHighlight != null)
                _opponentHighlight.SetActive(false);
        }

        private void OnDestroy()
        {
            UnbindPlayer();
            // Stops any hover, pulse or shake scale tweens, as well as the fill tween, still
            // running on this icon.
            transform.DOKill();
            if (_healthFill != null) _healthFill.DOKill();
        }

        #endregion

        #region Public API

        /// <summary>
        /// Tooltip compartilhado (chamado pelo HUD antes do Setup).
        /// </summary>
        public void SetTooltip(PlayerTooltip tooltip)
        {
            _tooltip = tooltip;
        }

        /// <summary>
        /// Associa o ícone a um jogador e passa a escutar seus eventos.
        /// </summary>
        public void Setup(PlayerData player)
        {
            // Unbinding first removes the handlers from the previous player, so calling Setup
            // twice, even with the same player, never subscribes twice.
            UnbindPlayer();

            Player = player;
            _lastHealth = -1;

            // A null player unbinds and returns, but leaves the previous name, health and frame
            // visuals on screen.
            if (Player == null)
                return;

            Player.OnHealthChanged += HandleHealthChanged;
            Player.OnEliminated += HandleEliminated;
            Player.OnProfileChanged += HandleProfileChanged;

            RefreshProfile();
            RefreshHealth(animate: false);
            RefreshEliminatedState();
            // Also resets any highlight left from an earlier player and recomputes the frame
            // color.
            SetOpponentHighlight(false);
        }

        /// <summary>
        /// Deixa de escutar o jogador (antes de destruir o ícone ou trocar de jogador).
        /// </summary>
        public void UnbindPlayer()
        {
            if (Player != null)
            {
                Player.OnHealthChanged -= HandleHealthChanged;
                Player.OnEliminated -= HandleEliminated;
                Player.OnProfileChanged -= HandleProfileChanged;
            }

            // If the icon is hovered during a rebind or destroy, the tooltip is hidden at once,
            // because it would otherwise keep showing the old player.
            if (_isHovered && _tooltip != null)
                _tooltip.Hide(immediate: true);

            _isHovered = false;
            Player = null;
        }

        /// <summary>
        /// Destaca o ícone como o oponente da próxima batalha.
        /// </summary>
        public void SetOpponentHighlight(bool highlighted)
        {
            _isHighlighted = highlighted;

            if (_opponentHighlight != null)
                _opponentHighlight.SetActive(highlighted);

            // The frame color depends on both the highlight and the elimination state, so it is
            // recomputed from both.
            RefreshFrame();
        }

        /// <summary>
        /// Pulso de escala para chamar atenção (oponente pareado).
        /// </summary>
        public void Pulse()
        {
            // DOKill(true) completes any running transform tween, such as a hover scale or a loss
            // shake, so the punch starts from that tween's final scale instead of stacking on it.
            transform.DOKill(true);
            transform.DOPunchScale(Vector3.one * _pulseStrength, _pulseDuration, 6, 0.6f)
                .SetLink(gameObject);
        }

        #endregion

        #region Event Handlers

        private void HandleHealthChanged(int current, int max)
        {
            // The event arguments are ignored; RefreshHealth reads the current values straight
            // from Player.
            RefreshHealth(animate: true);
        }

        private void HandleEliminated()
        {
            // Health is refreshed before the eliminated state because RefreshEliminatedState then
            // overwrites the health text with "0".
            RefreshHealth(animate: true);
            RefreshEliminatedState();
        }

        private void HandleProfileChanged()
        {
            RefreshProfile();
        }

        #endregion

        #region Display

        private void RefreshProfile()
        {
            if (Player == null)
                return;

            if (_nameText != null)
            {
                _nameText.text = Player.PlayerName;
                _nameText.color = Player.IsHuman ? _humanNameColor : _nameColor;
            }

            if (_humanIndicator != null)
                _humanIndicator.SetActive(Player.IsHuman);

            if (_portraitImage != null && Player.ProfileIcon != null)
                _portraitImage.sprite = Player.ProfileIcon;
        }

        private void RefreshHealth(bool animate)
        {
            if (Player == null)
                return;

            int current = Player.CurrentHealth;
            // HealthPercentage is used directly as fillAmount and for the color thresholds, so it
            // is expected to be in the range 0 to 1.
            float percent = Player.HealthPercentage;

            if (_healthText != null)
                _healthText.text = current.ToString();

            if (_healthFill != null)
            {
                // The previous fill tween is killed so the new one starts from the bar's current
                // fill instead of competing with the old one.
                _healthFill.DOKill();
                _healthFill.color = GetHealthColor(percent);

                // When the refresh is not animated or the icon is inactive in the hierarchy, the
                // fill is set instantly.
                if (animate && gameObject.activeInHierarchy)
                {
                    _healthFill.DOFillAmount(percent, _healthTweenDuration)
                        .SetEase(Ease.OutQuad)
                        .SetLink(gameObject);
                }
                else
                {
                    _healthFill.fillAmount = percent;
                }
            }

            // Tremida curta quando perde vida
            if (animate && _lastHealth >= 0 && current < _lastHealth)
            {
                transform.DOKill(true);
                // The negative strength makes the punch shrink the icon briefly instead of
                // enlarging it.
                transform.DOPunchScale(Vector3.one * -0.1f, 0.25f, 6, 0.5f)
                    .SetLink(gameObject);
            }

            // Stored for the loss comparison on the next refresh.
            _lastHealth = current;
        }

        private void RefreshEliminatedState()
        {
            bool eliminated = Player != null && Player.IsEliminated;

            if (_eliminatedOverlay != null)
                _eliminatedOverlay.SetActive(eliminated);

            if (_canvasGroup != null)
                _canvasGroup.alpha = eliminated ? _eliminatedAlpha : 1f;

            if (_portraitImage != null)
                _portraitImage.color = eliminated ? _eliminatedTint : Color.white;

            // The health text is forced to "0" on elimination, replacing the number that
            // RefreshHealth wrote.
            if (eliminated && _healthText != null)
                _healthText.text = "0";

            RefreshFrame();
        }

        private void RefreshFrame()
        {
            if (_frameImage == null)
                return;

            bool eliminated = Player != null && Player.IsEliminated;
            // The opponent color takes priority over the eliminated tint, so a highlighted
            // eliminated player still shows the opponent frame.
            _frameImage.color = _isHighlighted ? _opponentFrameColor : (eliminated ? _eliminatedTint : _frameColor);
        }

        private Color GetHealthColor(float percent)
        {
            // The thresholds are exclusive: 0.6 is high, exactly 0.5 is mid, and exactly 0.25 is
            // low.
            if (percent > 0.5f) return _healthHighColor;
            if (percent > 0.25f) return _healthMidColor;
            return _healthLowColor;
        }

        #endregion

        #region Pointer

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;

            // The tooltip needs a bound player, but the hover scale below runs either way.
            if (_tooltip != null && Player != null)
                _tooltip.Show(Player, _rectTransform);

            transform.DOScale(Vector3.one * _hoverScale, 0.12f)
                .SetEase(Ease.OutQuad)
                .SetLink(gameObject);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;

            // Hide is called on every exit, even when Show was skipped because no player was
            // bound.
            if (_tooltip != null)
                _tooltip.Hide();

            transform.DOScale(Vector3.one, 0.12f)
                .SetEase(Ease.OutQuad)
                .SetLink(gameObject);
        }

        #endregion
    }
}
