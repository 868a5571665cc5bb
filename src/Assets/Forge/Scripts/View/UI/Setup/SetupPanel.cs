/*
 * Runs the battle setup screen. The start-battle and back-to-shop buttons forward their clicks to
 * the GameLoopManager singleton. Every frame, the panel lets the start button be pressed only
 * while the player has units on the field.
 */
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Systems;

namespace Forge.View.UI.Setup
{
    /// <summary>
    /// 編成画面パネル - バトル開始画面
    ///
    /// 機能:
    /// - バトル開始ボタンの管理
    /// - ショップへ戻るボタンの管理
    /// </summary>
    public class SetupPanel : MonoBehaviour
    {
        [Header("Battle Button")]
        [SerializeField] private Button _startBattleButton;
        [SerializeField] private Image _startBattleImage;

        [Header("Back to Shop")]
        [SerializeField] private Button _backToShopButton;

        private int _currentTipIndex;
        private float _tipTimer;
        private const float TIP_DURATION = 5f;

        private void Start()
        {
            // ボタンイベント登録
            if (_startBattleButton != null)
            {
                // Each button may be left unassigned, and then no listener is added for it.
                _startBattleButton.onClick.AddListener(OnStartBattleClicked);
            }
            if (_backToShopButton != null)
            {
                _backToShopButton.onClick.AddListener(OnBackToShopClicked);
            }
        }

        private void Update()
        {
            UpdateBattleButtonState();
        }

        private void OnStartBattleClicked()
        {
            // If no GameLoopManager instance exists, the click does nothing.
            GameLoopManager.Instance?.ConfirmStartBattle();
        }

        private void OnBackToShopClicked()
        {
            GameLoopManager.Instance?.ReturnToShopFromSetup();
        }

        private void UpdateBattleButtonState()
        {
            // Without a manager, the button keeps whatever interactable state it last had.
            if (GameLoopManager.Instance == null) return;

            bool hasUnits = GameLoopManager.Instance.HasPlayerUnitsOnField;

            if (_startBattleButton != null)
            {
                // This is checked every frame, so the button follows units being placed or removed
                // without needing an event.
                _startBattleButton.interactable = hasUnits;
            }
        }
    }
}
