/*
 * Shows a grid of cosmetic cards and previews the selected cosmetic on a set of mannequin images,
 * each holding a random creature of its stage. On enable it fades in, hooks both buttons, shuffles
 * the mannequins, rebuilds the grid and selects the first card, and OnDisable removes the same
 * listeners. The selected cosmetic is the state these methods share: selecting a card stores it,
 * updates the name and equip button and places the hat on the mannequins, and each shuffle
 * re-applies it. Equip and unequip go through CosmeticManager, after which the grid is rebuilt and
 * the button is refreshed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Data.Cosmetics;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Systems.Cosmetics;

namespace Forge.View.UI.Cosmetics
{
    public class CosmeticPanelUI : MonoBehaviour
    {
        [Header("Data References")]
        [SerializeField] private CosmeticDatabaseSO _cosmeticDatabase;
        [SerializeField] private CreatureDatabaseSO _creatureDatabase;

        [Header("Prefabs & Containers")]
        [SerializeField] private CosmeticCardAdapter _cardPrefab;
        [SerializeField] private RectTransform _gridContainer;
        [SerializeField] private List<MannequinSetup> _mannequins;
        [SerializeField] private Button _btnShuffleMannequins;

        [Header("Action Panel")]
        [SerializeField] private TextMeshProUGUI _selectedNameText;
        [SerializeField] private Button _btnEquipUnequip;
        [SerializeField] private TextMeshProUGUI _txtBtnEquipUnequip;

        [Header("Juice Options")]
        [SerializeField] private CanvasGroup _mainCanvasGroup;
        
        [Header("Preview Settings")]
        [Tooltip("Multiplier to convert World Space offset to Canvas UI Space")]
        [SerializeField] private float _uiOffsetMultiplier = 100f; 

        /// <summary>
        /// Stays null until a card is selected; ShuffleMannequins and OnEquipUnequipClicked both
        /// read it.
        /// </summary>
        private CosmeticSO _currentSelectedCosmetic;
        /// <summary>
        /// Holds the cards made by the last PopulateGrid, in sorted order, so index 0 is the first
        /// card shown.
        /// </summary>
        private List<CosmeticCardAdapter> _spawnedCards = new List<CosmeticCardAdapter>();

        private void OnEnable()
        {
            if (_mainCanvasGroup != null)
            {
                // Alpha is reset to 0 so each enable fades in from fully transparent, whatever
                // alpha an earlier ClosePanel fade left behind.
                _mainCanvasGroup.alpha = 0f;
                _mainCanvasGroup.DOFade(1f, 0.3f);
            }

            if (_btnShuffleMannequins != null)
            {
                _btnShuffleMannequins.onClick.AddListener(ShuffleMannequins);
            }
            
            if (_btnEquipUnequip != null)
            {
                _btnEquipUnequip.onClick.AddListener(OnEquipUnequipClicked);
            }
            
            // Shuffling runs before OnCardSelected so each mannequin has a CurrentUnit when the
            // hat is applied; on the first enable no cosmetic is selected yet, so the shuffle does
            // not apply one itself.
            ShuffleMannequins();
            PopulateGrid();
            
            if (_spawnedCards.Count > 0)
            {
                OnCardSelected(_spawnedCards[0]);
            }
        }

        /// <summary>
        /// Removing exactly the listeners OnEnable added keeps repeated enable and disable cycles
        /// from stacking duplicate click handlers.
        /// </summary>
        private void OnDisable()
        {
            if (_btnShuffleMannequins != null)
            {
                _btnShuffleMannequins.onClick.RemoveListener(ShuffleMannequins);
            }
            
            if (_btnEquipUnequip != null)
            {
                _btnEquipUnequip.onClick.RemoveListener(OnEquipUnequipClicked);
            }
        }

        private void PopulateGrid()
        {
            foreach (Transform child in _gridContainer)
            {
                // Unity's Destroy takes effect at the end of the frame, so clearing the list is
                // what drops the old cards from this panel's bookkeeping at once.
                Destroy(child.gameObject);
            }
            _spawnedCards.Clear();

            if (_cosmeticDatabase == null || _cosmeticDatabase.AllCosmetics == null)
                return;

            CosmeticManager manager = CosmeticManager.Instance;

            // 1. Build a sortable list of active cosmetics
            var cosmeticList = new List<(CosmeticSO cosmetic, bool isUnlocked, bool isEquipped, int originalIndex)>();
            for (int i = 0; i < _cosmeticDatabase.AllCosmetics.Count; i++)
            {
                var cosmetic = _cosmeticDatabase.AllCosmetics[i];
                if (cosmetic == null) continue;

                // With no CosmeticManager every cosmetic counts as locked.
                bool isUnlocked = manager != null && manager.IsCosmeticUnlocked(cosmetic.CosmeticId);
                
                bool isEquipped = false;
                if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
                {
                    isEquipped = SaveManager.Instance.CurrentProfile.EquippedCosmetics.Contains(cosmetic.CosmeticId);
                }

                if (cosmetic.IsRandomizer)
                {
                    // A randomizer counts as unlocked only when at least one normal cosmetic of
                    // its type is unlocked; because of the && short-circuit, this call happens
                    // only when isUnlocked is already true, which needs a non-null manager.
                    isUnlocked = isUnlocked && manager.GetNormalUnlockedCount(cosmetic.Type) >= 1;
                }

                // originalIndex is the tie-breaker after the unlocked flag, so database order
                // holds within each group: locked A(0), unlocked B(1), unlocked C(2) are shown as
                // B, C, A.
                cosmeticList.Add((cosmetic, isUnlocked, isEquipped, i));
            }

            // 2. Sort by flags: Unlocked first (true is 1, false is 0)
            var sortedList = cosmeticList.OrderByDescending(x => x.isUnlocked).ThenBy(x => x.originalIndex).ToList();

            // 3. Spawn Cards
            foreach (var item in sortedList)
            {
                var card = Instantiate(_cardPrefab, _gridContainer);
                card.Setup(item.cosmetic, item.isUnlocked, item.isEquipped);
                // Each new card reports its clicks here; the cards are destroyed on the next
                // rebuild.
                card.OnCardClickedEvent += OnCardSelected;
                _spawnedCards.Add(card);
            }
        }

        private void OnCardSelected(CosmeticCardAdapter card)
        {
            _currentSelectedCosmetic = card.CosmeticData;

            if (_selectedNameText != null)
            {
                // Locked cosmetics hide their name behind "???".
                _selectedNameText.text = card.IsUnlocked ? _currentSelectedCosmetic.CosmeticNameLocKey.Loc() : "???";
            }

            UpdateEquipButtonState(card.IsUnlocked, card.IsEquipped);

            // Apply to Mannequins
            ApplyCosmeticToMannequins(_currentSelectedCosmetic);

            // Juice: Pop animation on mannequins
            foreach (var mannequin in _mannequins)
            {
                if (mannequin.HatRect != null)
                {
                    // Killing the running tween lets rapid reselection restart the pop cleanly.
                    // With a ScaleMultiplier of 0.8 the hat starts at 1.2 and bounces down to 0.8
                    // over 0.4 seconds.
                    mannequin.HatRect.DOKill();
                    float targetScale = _currentSelectedCosmetic.GetSettingsForStage(mannequin.TargetStage).ScaleMultiplier;
                    mannequin.HatRect.localScale = Vector3.one * 1.5f * targetScale;
                    mannequin.HatRect.DOScale(targetScale, 0.4f).SetEase(Ease.OutBounce);
                }
            }
        }

        /// <summary>
        /// The randomizer check runs first and overrides the card's own flags; it is skipped when
        /// there is no CosmeticManager.
        /// </summary>
        private void UpdateEquipButtonState(bool isUnlocked, bool isEquipped)
        {
            if (_btnEquipUnequip == null || _txtBtnEquipUnequip == null) return;

            // Cannot equip randomizer if we have no normal cosmetics to equip
            if (_currentSelectedCosmetic != null && _currentSelectedCosmetic.IsRandomizer)
            {
                if (CosmeticManager.Instance != null && CosmeticManager.Instance.GetNormalUnlockedCount(_currentSelectedCosmetic.Type) < 1)
                {
                    _btnEquipUnequip.interactable = false;
                    _txtBtnEquipUnequip.text = "ui_cosmetic_locked".Loc();
                    return;
                }
            }

            if (!isUnlocked)
            {
                _btnEquipUnequip.interactable = false;
                _txtBtnEquipUnequip.text = "ui_cosmetic_locked".Loc();
                return;
            }

            _btnEquipUnequip.interactable = true;
            
            if (isEquipped)
            {
                _txtBtnEquipUnequip.text = "ui_cosmetic_unequip".Loc();
            }
            else
            {
                _txtBtnEquipUnequip.text = "ui_cosmetic_equip".Loc();
            }
        }

        /// <summary>
        /// Reads the equipped state from the saved profile rather than from a card, then toggles
        /// it. The grid is rebuilt afterwards, but the mannequins are not re-applied and no pop
        /// animation runs.
        /// </summary>
        private void OnEquipUnequipClicked()
        {
            if (_currentSelectedCosmetic == null || CosmeticManager.Instance == null) return;

            var profile = SaveManager.Instance?.CurrentProfile;
            if (profile == null) return;

            bool isEquipped = profile.EquippedCosmetics.Contains(_currentSelectedCosmetic.CosmeticId);

            if (isEquipped)
            {
                CosmeticManager.Instance.UnequipCosmetic(_currentSelectedCosmetic.CosmeticId);
            }
            else
            {
                CosmeticManager.Instance.EquipCosmetic(_currentSelectedCosmetic.CosmeticId);
            }

            // Repopulate the grid to resort and reposition cards based on equipped state
            PopulateGrid();

            // Find and select the newly sorted equivalent card to update the action panel
            var card = _spawnedCards.FirstOrDefault(c => c.CosmeticData.CosmeticId == _currentSelectedCosmetic.CosmeticId);
            // If the cosmetic is missing from the rebuilt grid, the button keeps its old state.
            // Otherwise !isEquipped is the toggled state, so it is used instead of the card's
            // flag.
            if (card != null)
            {
                UpdateEquipButtonState(card.IsUnlocked, !isEquipped);
            }
        }

        /// <summary>
        /// Gives each mannequin a random creature of its stage. Random.Range with int bounds
        /// excludes the upper bound, so the index is in [0, Count). A stage with no creatures keeps
        /// its previous unit, and a null unit makes ApplyCosmeticToMannequins skip that mannequin.
        /// </summary>
        private void ShuffleMannequins()
        {
            if (_creatureDatabase == null)
                return;

            foreach (var mannequin in _mannequins)
            {
                var creatures = _creatureDatabase.GetCreaturesByStage(mannequin.TargetStage);
                if (creatures.Count > 0)
                {
                    int randomIndex = UnityEngine.Random.Range(0, creatures.Count);
                    mannequin.CurrentUnit = creatures[randomIndex];

                    if (mannequin.UnitImage != null)
                    {
                        mannequin.UnitImage.sprite = mannequin.CurrentUnit.UnitSprite;
                        
                        bool isDiscovered = false;
                        if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
                        {
                            isDiscovered = SaveManager.Instance.CurrentProfile.DiscoveredUnits.Contains(mannequin.CurrentUnit.SpeciesId);
                        }
                        // Creatures not yet discovered in the profile, or all of them when there
                        // is no profile, are drawn as black silhouettes.
                        mannequin.UnitImage.color = isDiscovered ? Color.white : Color.black;

                        // Juice: Pop animation when new sprite loads
                        mannequin.UnitImage.transform.DOKill();
                        // Starts at 0.8 and eases to 1 with OutBack's overshoot over 0.3 seconds.
                        mannequin.UnitImage.transform.localScale = Vector3.one * 0.8f;
                        mannequin.UnitImage.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
                    }
                }
            }

            // Re-apply current cosmetic after shuffling
            if (_currentSelectedCosmetic != null)
            {
                ApplyCosmeticToMannequins(_currentSelectedCosmetic);
            }
        }

        /// <summary>
        /// Anchors the hat at the unit sprite's pivot, given as a fraction of the HatRect's parent
        /// rect, and uses the cosmetic sprite's own pivot fraction as the hat's pivot. It then
        /// shifts the hat by the head socket plus the per-stage offset and sets the stage scale.
        /// </summary>
        private void ApplyCosmeticToMannequins(CosmeticSO cosmetic)
        {
            // Uses the manager's unlock state alone, without the randomizer rule applied in
            // PopulateGrid; locked hats are drawn black.
            bool isUnlocked = CosmeticManager.Instance != null && CosmeticManager.Instance.IsCosmeticUnlocked(cosmetic.CosmeticId);

            foreach (var mannequin in _mannequins)
            {
                // Mannequins missing a hat image, a hat rect or a unit are left unchanged.
                if (mannequin.HatImage == null || mannequin.HatRect == null || mannequin.CurrentUnit == null)
                    continue;

                // Set colored cosmetic sprite
                mannequin.HatImage.sprite = cosmetic.CosmeticSprite;
                mannequin.HatImage.color = isUnlocked ? Color.white : Color.black;

                // 1. Calculate the unit's pivot ratio relative to its entire sprite rect
                Vector2 unitPivotRatio = new Vector2(0.5f, 0.5f);
                if (mannequin.CurrentUnit.UnitSprite != null)
                {
                    // Example: a 200×100 sprite with its pivot at (100, 20) gives the ratio (0.5,
                    // 0.2); without a sprite the centre is used.
                    var rect = mannequin.CurrentUnit.UnitSprite.rect;
                    unitPivotRatio = new Vector2(
                        mannequin.CurrentUnit.UnitSprite.pivot.x / rect.width,
                        mannequin.CurrentUnit.UnitSprite.pivot.y / rect.height
                    );
                }

                // 2. Position & Anchor at the unit's pivot
                mannequin.HatRect.anchorMin = unitPivotRatio;
                // Equal min and max anchors collapse the anchor to one point, so anchoredPosition
                // below is a plain offset from the unit's pivot.
                mannequin.HatRect.anchorMax = unitPivotRatio;

                // 3. Set pivot of hat rect matching cosmetic's own pivot ratio
                Vector2 cosmeticPivotRatio = new Vector2(0.5f, 0.5f);
                if (cosmetic.CosmeticSprite != null)
                {
                    var cRect = cosmetic.CosmeticSprite.rect;
                    cosmeticPivotRatio = new Vector2(
                        cosmetic.CosmeticSprite.pivot.x / cRect.width,
                        cosmetic.CosmeticSprite.pivot.y / cRect.height
                    );
                }
                mannequin.HatRect.pivot = cosmeticPivotRatio;

                // 4. Calculate final offset (multiply by ui scale ratio)
                var settings = cosmetic.GetSettingsForStage(mannequin.TargetStage);
                // Example: a socket of (0.1, 0.6) plus a stage offset of (0, 0.1) gives (0.1,
                // 0.7), which becomes (10, 70) at the default multiplier.
                float offsetX = mannequin.CurrentUnit.HeadSocketOffset.x + settings.Offset.x;
                float offsetY = mannequin.CurrentUnit.HeadSocketOffset.y + settings.Offset.y;
                
                // Using local multiplier for UI scale compensation
                Vector2 finalOffset = new Vector2(offsetX, offsetY) * _uiOffsetMultiplier;
                mannequin.HatRect.anchoredPosition = finalOffset;
                
                // 5. Scale representation
                mannequin.HatRect.localScale = Vector3.one * settings.ScaleMultiplier;
            }
        }

        /// <summary>
        /// Deactivating the object triggers OnDisable, which unhooks the buttons; without a
        /// CanvasGroup it closes at once.
        /// </summary>
        public void ClosePanel()
        {
            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.DOFade(0f, 0.2f).OnComplete(() => {
                    gameObject.SetActive(false);
                });
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
