/*
 * Shows one player's stats in a hover panel placed above a given UI element. Show fills the text
 * fields from a PlayerData, moves the panel to the anchor and pushes it back inside the parent
 * canvas, then fades a CanvasGroup in. Hide fades it out and deactivates the panel when the fade
 * ends, or does both at once when immediate. Show and Hide share one tween handle, and each kills
 * the running fade before starting its own. Awake caches the components that positioning and
 * fading need and starts the tooltip hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Systems.Lobby;
using Forge.Core.Localization;
using Forge.Core.Enums;

namespace Forge.View.UI.Lobby
{
    public class PlayerTooltip : MonoBehaviour
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private GameObject _panel;
        [SerializeField] private CanvasGroup _canvasGroup;

        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private TextMeshProUGUI _healthText;
        [SerializeField] private Image _healthFill;
        [SerializeField] private TextMeshProUGUI _streakText;
        [SerializeField] private TextMeshProUGUI _armyText;
        [SerializeField] private TextMeshProUGUI _elementText;
        [SerializeField] private TextMeshProUGUI _placementText;

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _winStreakColor = new Color(1f, 0.6f, 0.2f);
        [SerializeField] private Color _lossStreakColor = new Color(0.4f, 0.6f, 1f);
        [SerializeField] private Color _neutralColor = new Color(0.7f, 0.7f, 0.7f);

        [Header("═══ POSITIONING ═══")]
        [SerializeField] private Vector2 _offset = new Vector2(0, 80);

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _fadeDuration = 0.1f;

        private RectTransform _rectTransform;
        private Canvas _parentCanvas;
        /// <summary>
        /// The single fade tween that both Show and Hide replace, so an in-flight fade never
        /// competes with a new one.
        /// </summary>
        private Tween _fadeTween;

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();

            // Falls back to an existing CanvasGroup, then to a new one, so the fades below always
            // have an alpha to drive.
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            _parentCanvas = GetComponentInParent<Canvas>();

            // Starting hidden without a tween leaves alpha at 0 and the panel inactive from the
            // first frame.
            Hide(immediate: true);
        }

        private void OnDestroy()
        {
            _fadeTween?.Kill();
        }

        public void Show(PlayerData player, RectTransform anchorRect)
        {
            // A null anchor is allowed; the content is still shown and the tooltip keeps its
            // previous position.
            if (player == null || _panel == null)
                return;

            _panel.SetActive(true);
            PopulateContent(player);
            PositionAboveAnchor(anchorRect);

            // Killing here also drops a pending fade-out's OnComplete, so a Show during a Hide
            // keeps the panel active; the new fade starts from the current alpha.
            _fadeTween?.Kill();
            _fadeTween = DOTween.To(
                () => _canvasGroup.alpha,
                x => _canvasGroup.alpha = x,
                1f, _fadeDuration
            ).SetEase(Ease.OutQuad).SetLink(gameObject);

            // The tooltip never takes pointer raycasts, so it cannot steal hover from the elements
            // beneath it.
            _canvasGroup.blocksRaycasts = false;
        }

        public void Hide(bool immediate = false)
        {
            if (immediate)
            {
                if (_canvasGroup != null) _canvasGroup.alpha = 0f;
                if (_panel != null) _panel.SetActive(false);
                return;
            }

            // The panel stays active until the fade finishes; a Show in the meantime kills this
            // tween and its deactivation.
            _fadeTween?.Kill();
            _fadeTween = DOTween.To(
                () => _canvasGroup.alpha,
                x => _canvasGroup.alpha = x,
                0f, _fadeDuration
            ).SetEase(Ease.InQuad)
             .OnComplete(() => { if (_panel != null) _panel.SetActive(false); })
             .SetLink(gameObject);
        }

        /// <summary>
        /// Each text or image reference is optional and skipped when unassigned.
        /// </summary>
        private void PopulateContent(PlayerData player)
        {
            if (_nameText != null)
            {
                string humanTag = player.IsHuman ? " ★" : "";
                _nameText.text = $"{player.PlayerName}{humanTag}";
            }

            if (_healthText != null)
                _healthText.text = $"{player.CurrentHealth} / {player.MaxHealth}";

            if (_healthFill != null)
                _healthFill.fillAmount = player.HealthPercentage;

            if (_streakText != null)
            {
                // Win streak is checked first, so WinStreak 3 shows the win text with 3 in the win
                // colour whatever LossStreak holds; with both at 0 the neutral text is shown.
                if (player.WinStreak > 0)
                {
                    _streakText.text = LocalizationExtensions.Loc("ui_tooltip_win_streak", player.WinStreak);
                    _streakText.color = _winStreakColor;
                }
                else if (player.LossStreak > 0)
                {
                    _streakText.text = LocalizationExtensions.Loc("ui_tooltip_loss_streak", player.LossStreak);
                    _streakText.color = _lossStreakColor;
                }
                else
                {
                    _streakText.text = LocalizationExtensions.Loc("ui_tooltip_no_streak");
                    _streakText.color = _neutralColor;
                }
            }

            if (_armyText != null)
                _armyText.text = LocalizationExtensions.Loc("ui_tooltip_army_units", player.ArmySize);

            if (_elementText != null)
            {
                // With no dominant element, a localized placeholder in the neutral colour replaces
                // the glyph and name.
                if (player.DominantElement != ElementType.None)
                {
                    _elementText.text = $"{player.DominantElement.GetKanji()} {player.DominantElement}";
                    _elementText.color = player.DominantElement.GetColor();
                }
                else
                {
                    _elementText.text = LocalizationExtensions.Loc("ui_tooltip_no_element");
                    _elementText.color = _neutralColor;
                }
            }

            if (_placementText != null)
            {
                // Falls back to 0 when there is no LobbyManager, and a placement of 0 or less
                // leaves the text empty.
                int placement = LobbyManager.Instance?.GetPlayerPlacement(player) ?? 0;
                _placementText.text = placement > 0 ? $"{placement}º lugar" : "";
            }
        }

        private void PositionAboveAnchor(RectTransform anchorRect)
        {
            if (_rectTransform == null || anchorRect == null)
                return;

            // The tooltip takes the anchor's world pivot position, and the offset is then applied
            // in local anchored units.
            Vector3 anchorWorldPos = anchorRect.position;
            _rectTransform.position = anchorWorldPos;
            _rectTransform.anchoredPosition += _offset;

            ClampToScreen();
        }

        /// <summary>
        /// Compares the tooltip's world corners with the canvas's (index 0 bottom-left, index 2
        /// top-right) and shifts by the overshoot on each side. For example, canvas left edge 0 and
        /// tooltip left edge -30 moves pos.x right by 30.
        /// </summary>
        private void ClampToScreen()
        {
            if (_rectTransform == null || _parentCanvas == null)
                return;

            Vector3[] corners = new Vector3[4];
            _rectTransform.GetWorldCorners(corners);

            RectTransform canvasRect = _parentCanvas.GetComponent<RectTransform>();
            if (canvasRect == null)
                return;

            Vector3[] canvasCorners = new Vector3[4];
            canvasRect.GetWorldCorners(canvasCorners);

            float left = canvasCorners[0].x;
            float right = canvasCorners[2].x;
            float bottom = canvasCorners[0].y;
            float top = canvasCorners[2].y;

            Vector3 pos = _rectTransform.position;

            if (corners[0].x < left) pos.x += left - corners[0].x;
            if (corners[2].x > right) pos.x -= corners[2].x - right;
            if (corners[0].y < bottom) pos.y += bottom - corners[0].y;
            if (corners[2].y > top) pos.y -= corners[2].y - top;

            _rectTransform.position = pos;
        }
    }
}
