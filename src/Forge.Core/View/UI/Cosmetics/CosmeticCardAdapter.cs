/*
 * Drives one cosmetic selection card. Awake subscribes to the required Button, and OnDestroy
 * unsubscribes. Setup stores the cosmetic and its unlocked and equipped flags, then restyles
 * whichever optional UI references are assigned. It also starts or stops juice effects and
 * refreshes a UIJuiceButton if one is present. A click plays a punch and raises OnCardClickedEvent
 * with the card itself, so one listener can serve many cards.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Data.Cosmetics;
using Forge.Core.Localization;
using Forge.View.UI.Juice;

namespace Forge.View.UI.Cosmetics
{
    [RequireComponent(typeof(Button))]
    public class CosmeticCardAdapter : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private TextMeshProUGUI _cosmeticNameText;
        [SerializeField] private TextMeshProUGUI _statusText;
        [SerializeField] private Image _iconImage;
        [SerializeField] private Image _bgPanel;

        /// <summary>
        /// Background tints chosen in Setup; equipped takes priority over unlocked, and unlocked
        /// over locked.
        /// </summary>
        [Header("Visual States")]
        [SerializeField] private Color _lockedColor = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        [SerializeField] private Color _unlockedColor = new Color(0.3f, 0.3f, 0.3f, 0.8f);
        [SerializeField] private Color _equippedColor = new Color(0.2f, 0.6f, 0.2f, 0.9f);

        private Button _button;
        private UIJuiceElement _juiceElement;

        public CosmeticSO CosmeticData { get; private set; }
        public bool IsUnlocked { get; private set; }
        public bool IsEquipped { get; private set; }

        /// <summary>
        /// Raised after the punch effect, carrying this card so a listener can read CosmeticData
        /// and the flags.
        /// </summary>
        public event Action<CosmeticCardAdapter> OnCardClickedEvent;

        private void Awake()
        {
            _button = GetComponent<Button>();
            _button.onClick.AddListener(OnClicked);
            // May be null; every later use is guarded.
            _juiceElement = GetComponent<UIJuiceElement>();
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnClicked);
            }
        }

        public void Setup(CosmeticSO data, bool isUnlocked, bool isEquipped)
        {
            // The flags are stored even when a UI reference is missing, so click listeners can
            // still read them.
            CosmeticData = data;
            IsUnlocked = isUnlocked;
            IsEquipped = isEquipped;

            if (_cosmeticNameText != null)
            {
                // data is dereferenced here and for the icon, so null data fails whenever either
                // reference is assigned. Locked cosmetics hide their name behind "???".
                _cosmeticNameText.text = isUnlocked ? data.CosmeticNameLocKey.Loc() : "???";
                _cosmeticNameText.color = isUnlocked ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1f);
            }

            if (_statusText != null)
            {
                // Equipped is checked first. An equipped-but-locked call would therefore show the
                // equipped status and background but still a "???" name.
                if (isEquipped)
                {
                    _statusText.text = "ui_cosmetic_equipped".Loc();
                }
                else if (!isUnlocked)
                {
                    _statusText.text = "ui_cosmetic_locked".Loc();
                }
                else
                {
                    _statusText.text = "";
                }
            }

            if (_iconImage != null)
            {
                _iconImage.sprite = data.CosmeticSprite;
                // A near-opaque black tint turns the locked sprite into a dark silhouette.
                _iconImage.color = isUnlocked ? Color.white : new Color(0f, 0f, 0f, 0.9f);
            }

            if (_bgPanel != null)
            {
                if (isEquipped)
                {
                    _bgPanel.color = _equippedColor;
                }
                else if (isUnlocked)
                {
                    _bgPanel.color = _unlockedColor;
                }
                else
                {
                    _bgPanel.color = _lockedColor;
                }
            }

            // Visual juice feedback
            if (_juiceElement != null)
            {
                if (isEquipped)
                {
                    _juiceElement.StartAllEffects();
                }
                else
                {
                    // Stopping explicitly matters when a card is re-Setup from equipped to
                    // unequipped.
                    _juiceElement.StopAllEffects();
                }
            }

            // Looked up on each Setup instead of cached in Awake. Refreshing happens after the
            // colours above have changed.
            UIJuiceButton juiceButton = GetComponent<UIJuiceButton>();
            if (juiceButton != null)
            {
                juiceButton.RefreshChildren();
            }
        }

        private void OnClicked()
        {
            if (_juiceElement != null)
            {
                _juiceElement.PlayPunch();
            }
            OnCardClickedEvent?.Invoke(this);
        }
    }
}
