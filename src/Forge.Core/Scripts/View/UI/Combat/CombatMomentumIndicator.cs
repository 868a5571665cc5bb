/*
 * Shows a short coloured streak message when one side scores kills in quick succession. Activate
 * resets both streak counters and subscribes to the death event of every living unit from
 * BattleManager. Each enemy death extends or restarts the player streak and resets the enemy
 * streak, and a player death does the opposite. Once a streak reaches the minimum, ShowMomentum
 * picks a localisation key by streak length and plays a DOTween sequence: a fade-in with a scale
 * pop, a hold, then a fade-out. Deactivate and OnDestroy remove the handlers through the stored
 * delegates.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Localization;

namespace Forge.View.UI.Combat
{
    public class CombatMomentumIndicator : MonoBehaviour
    {
        [Header("═══ TIMING ═══")]
        [Tooltip("Janela de tempo entre kills para contar como combo")]
        [SerializeField] private float _comboWindow = 3.5f;
        [Tooltip("Kills mínimos na janela para mostrar")]
        [SerializeField] private int _minComboKills = 2;

        [Header("═══ DISPLAY ═══")]
        [SerializeField] private float _displayDuration = 1.8f;
        [SerializeField] private float _fadeInDuration = 0.2f;
        [SerializeField] private float _fadeOutDuration = 0.5f;

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _playerMomentumColor = new Color(0.3f, 0.9f, 0.5f);
        [SerializeField] private Color _enemyMomentumColor = new Color(0.95f, 0.3f, 0.3f);

        [Header("═══ MESSAGES (Localization Keys) ═══")]
        [SerializeField] private string[] _playerMessageKeys = { "ui_momentum_player_1", "ui_momentum_player_2", "ui_momentum_player_3" };
        [SerializeField] private string[] _enemyMessageKeys = { "ui_momentum_enemy_1", "ui_momentum_enemy_2", "ui_momentum_enemy_3" };

        [Header("═══ UI ═══")]
        [SerializeField] private TextMeshProUGUI _momentumText;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _textTransform;

        private bool _isActive;
        /// <summary>
        /// Time.time, in seconds, of each side's latest kill.
        /// </summary>
        private float _lastPlayerKillTime;
        private float _lastEnemyKillTime;
        private int _playerCombo;
        private int _enemyCombo;

        /// <summary>
        /// Stores the delegate instance given to each unit, so the same handler can later be
        /// removed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnitEntity, System.Action> _deathSubs =
            new System.Collections.Generic.Dictionary<UnitEntity, System.Action>();

        /// <summary>
        /// The running display sequence, killed before a new one starts and on deactivation.
        /// </summary>
        private Sequence _displaySequence;

        public void Activate()
        {
            _isActive = true;
            _playerCombo = 0;
            _enemyCombo = 0;
            // Set far in the past so the first kill falls outside the combo window and starts the
            // streak at 1.
            _lastPlayerKillTime = -999f;
            _lastEnemyKillTime = -999f;
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
            }
            gameObject.SetActive(true);
            SubscribeToUnits();
        }

        public void Deactivate()
        {
            _isActive = false;
            _displaySequence?.Kill();
            UnsubscribeAll();
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
            }
            gameObject.SetActive(false);
        }

        private void SubscribeToUnits()
        {
            UnsubscribeAll();
            if (BattleManager.Instance == null) return;

            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                // Units that are already dead, or that appear later, get no handler from this
                // call.
                if (unit == null || unit.IsDead) continue;

                UnitEntity captured = unit;
                System.Action deathAction = () => OnUnitDied(captured);
                unit.OnDeath += deathAction;
                _deathSubs[unit] = deathAction;
            }
        }

        private void UnsubscribeAll()
        {
            foreach (var pair in _deathSubs)
            {
                if (pair.Key != null)
                {
                    pair.Key.OnDeath -= pair.Value;
                }
            }
            _deathSubs.Clear();
        }

        private void OnUnitDied(UnitEntity deadUnit)
        {
            // Deaths of units on neither Team.Enemy nor Team.Player change neither streak.
            if (!_isActive || deadUnit == null) return;

            // Team.Enemy killed → Player's kill → GREEN momentum
            if (deadUnit.Team == Team.Enemy)
            {
                // With a 3.5 s window, kills at 10.0 and 12.0 give a streak of 2, which meets a
                // minimum of 2; a next kill at 16.0 would restart the streak at 1.
                if (Time.time - _lastPlayerKillTime <= _comboWindow)
                {
                    _playerCombo++;
                }
                else
                {
                    _playerCombo = 1;
                }
                _lastPlayerKillTime = Time.time;
                // Any player kill ends the enemy's streak.
                _enemyCombo = 0;

                if (_playerCombo >= _minComboKills)
                {
                    ShowMomentum(isPlayer: true, combo: _playerCombo);
                }
            }
            // Team.Player killed → Enemy's kill → RED momentum
            else if (deadUnit.Team == Team.Player)
            {
                if (Time.time - _lastEnemyKillTime <= _comboWindow)
                {
                    _enemyCombo++;
                }
                else
                {
                    _enemyCombo = 1;
                }
                _lastEnemyKillTime = Time.time;
                // Any enemy kill ends the player's streak.
                _playerCombo = 0;

                if (_enemyCombo >= _minComboKills)
                {
                    ShowMomentum(isPlayer: false, combo: _enemyCombo);
                }
            }
        }

        private void ShowMomentum(bool isPlayer, int combo)
        {
            // Without text or a canvas group nothing is shown, but the streak still counts.
            if (_momentumText == null || _canvasGroup == null) return;

            // Killing the previous sequence lets a new streak message restart the display instead
            // of layering tweens on top of each other.
            _displaySequence?.Kill();

            string[] msgs = isPlayer ? _playerMessageKeys : _enemyMessageKeys;
            // Streak minus minimum picks the key. With a minimum of 2 and three keys, streak 2
            // maps to index 0, streak 3 to index 1, and streak 4 or more to index 2.
            int msgIndex = Mathf.Clamp(combo - _minComboKills, 0, msgs.Length - 1);
            string message = msgs[msgIndex].Loc();
            Color color = isPlayer ? _playerMomentumColor : _enemyMomentumColor;

            _momentumText.text = message;
            _momentumText.color = color;
            _canvasGroup.alpha = 0f;

            if (_textTransform != null)
            {
                // Starts at 60% scale so the OutBack tween below pops it up to full size.
                _textTransform.localScale = Vector3.one * 0.6f;
            }

            _displaySequence = DOTween.Sequence();

            _displaySequence.Append(DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 1f, _fadeInDuration)
                .SetEase(Ease.OutQuad));

            if (_textTransform != null)
            {
                // Join runs the scale alongside the fade-in for 1.5 times its duration, so the
                // hold interval starts only after the longer scale tween ends.
                _displaySequence.Join(_textTransform.DOScale(1f, _fadeInDuration * 1.5f)
                    .SetEase(Ease.OutBack));
            }

            _displaySequence.AppendInterval(_displayDuration);

            _displaySequence.Append(DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 0f, _fadeOutDuration)
                .SetEase(Ease.InQuad));

            // Links the sequence to this GameObject, so DOTween kills it when the object is
            // destroyed.
            _displaySequence.SetLink(gameObject);
        }

        private void OnDestroy()
        {
            _displaySequence?.Kill();
            UnsubscribeAll();
        }
    }
}
