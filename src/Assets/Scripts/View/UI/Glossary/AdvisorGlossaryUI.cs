/*
 * Builds a glossary screen of advisor cards from a database, sorted by type and then by name. Each
 * card is marked unlocked if it is a default advisor, if its id is in the save profile's unlocked
 * list, or if the debug unlock-all button was pressed. Each card is placed inside an empty slot
 * RectTransform created in the grid, and Update copies each slot's position and rotation to the
 * card's CardInteraction every frame. Clicking a card fills the left panel with its details, or
 * with placeholder text if it is locked. Enabling the object shows the content, fades it in,
 * rebuilds the grid and selects the first card.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Systems;
using Forge.Core.Localization;

namespace Forge.View.UI.Glossary
{
    public class AdvisorGlossaryUI : MonoBehaviour
    {
        [Header("Data References")]
        [SerializeField] private AdvisorDatabaseSO _database;
        [SerializeField] private ShopThemeSO _shopTheme;

        [Header("Prefabs & Containers")]
        [SerializeField] private AdvisorGlossaryCardAdapter _cardPrefab;
        [SerializeField] private RectTransform _gridContainer;

        [Header("Left Panel UI")]
        [SerializeField] private Image _largeSpriteImage;
        [SerializeField] private TextMeshProUGUI _advisorNameText;
        [SerializeField] private TextMeshProUGUI _advisorDifficultyText;
        [SerializeField] private TextMeshProUGUI _advisorPassiveText;
        [SerializeField] private TextMeshProUGUI _advisorStatsText;

        [Header("Background")]
        [SerializeField] private Image _bgSilhouetteImage;

        [Header("Juice Options")]
        [SerializeField] private CanvasGroup _mainCanvasGroup;
        [SerializeField] private RectTransform _leftPanelRect;
        
        /// <summary>
        /// Filled in parallel with _slots by PopulateGrid, so card i always belongs to slot i;
        /// Update depends on this pairing.
        /// </summary>
        private List<AdvisorGlossaryCardAdapter> _spawnedCards = new List<AdvisorGlossaryCardAdapter>();
        private List<RectTransform> _slots = new List<RectTransform>();
        
        [Header("Debug Options")]
        [SerializeField] private Button _btnDebugUnlockAll;
        /// <summary>
        /// Reset on every enable, so unlock-all only lasts until the panel is closed and reopened;
        /// nothing in this class writes it to the profile.
        /// </summary>
        private bool _isDebugUnlockAllActive = false;

        private void OnEnable()
        {
            _isDebugUnlockAllActive = false; // Reseta estado ao abrir
            if (_btnDebugUnlockAll != null)
            {
                _btnDebugUnlockAll.interactable = true;
            }
            
            // Garante que a UI apareça, caso tenha sido fechada por debug
            ToggleMainContent(true);

            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.alpha = 0f;
                // Alpha is forced to 0 first so the fade always starts from invisible, even though
                // CloseGlossary leaves it at 0 or midway through a fade.
                _mainCanvasGroup.DOFade(1f, 0.3f);
            }

            // Added on enable and removed on disable, so each open keeps exactly one subscription.
            if (_btnDebugUnlockAll != null)
                _btnDebugUnlockAll.onClick.AddListener(OnDebugUnlockAllClicked);

            PopulateGrid();
            
            // Seleciona o primeiro conselheiro no ínicio
            if (_spawnedCards.Count > 0)
            {
                // Runs after PopulateGrid, so index 0 is the first advisor in sorted order.
                OnCardSelected(_spawnedCards[0].Advisor, _spawnedCards[0].IsUnlocked);
            }
        }

        private void OnDisable()
        {
            if (_btnDebugUnlockAll != null)
                _btnDebugUnlockAll.onClick.RemoveListener(OnDebugUnlockAllClicked);
        }

        private void PopulateGrid()
        {
            // Clear previous
            foreach (Transform child in _gridContainer)
            {
                // Destroy is deferred to the end of the frame, but clearing both lists below keeps
                // Update from touching the old cards in the meantime.
                Destroy(child.gameObject);
            }
            _spawnedCards.Clear();
            _slots.Clear();

            // Returning here leaves both lists empty, so the grid is blank and no card gets
            // selected.
            if (_database == null || _database.Advisors == null) return;

            List<string> unlockedAdvisors = new List<string>();
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
            {
                // Only read through Contains, so the profile's list is never changed here.
                unlockedAdvisors = SaveManager.Instance.CurrentProfile.UnlockedAdvisorIds;
            }

            // Ordena os conselheiros por tipo e depois por nome
            var sortedAdvisors = _database.Advisors
                .Where(c => c != null && (!string.IsNullOrEmpty(c.AdvisorId) || !string.IsNullOrEmpty(c.name)))
                .OrderBy(c => c.Type)
                .ThenBy(c => c.AdvisorName)
                .ToList();

            // One-based position in sorted order that is passed to each card's Setup; the third
            // card gets 3.
            int index = 1;
            foreach (AdvisorSO advisor in sortedAdvisors)
            {
                // Falls back to the asset name when AdvisorId is empty; an asset named AdvisorA
                // with no id is looked up as "AdvisorA". The filter above drops advisors that have
                // neither.
                string checkId = !string.IsNullOrEmpty(advisor.AdvisorId) ? advisor.AdvisorId : advisor.name;
                // The unlock state is fixed into the card at Setup, which is why the debug button
                // has to rebuild the whole grid.
                bool isUnlocked = advisor.IsDefault || _isDebugUnlockAllActive || unlockedAdvisors.Contains(checkId);

                // Cria um Slot transparente no GridContainer para servir de âncora
                GameObject slotGO = new GameObject("Slot_" + advisor.name, typeof(RectTransform));
                RectTransform slotRect = slotGO.GetComponent<RectTransform>();
                // Passing false keeps the local values, so the grid's layout decides where the
                // slot goes.
                slotRect.SetParent(_gridContainer, false);
                _slots.Add(slotRect);

                AdvisorGlossaryCardAdapter glossaryCard = Instantiate(_cardPrefab, slotRect);
                glossaryCard.Setup(advisor, _shopTheme, isUnlocked, index);
                // Each card reports clicks with its own advisor and unlock state; the subscription
                // is discarded when the card is destroyed.
                glossaryCard.OnCardClickedEvent += OnCardSelected;
                _spawnedCards.Add(glossaryCard);
                index++;
            }
        }

        private void Update()
        {
            // Loops over _spawnedCards.Count and indexes _slots, which only works while both lists
            // have the same length.
            for (int i = 0; i < _spawnedCards.Count; i++)
            {
                var card = _spawnedCards[i];
                var slot = _slots[i];
                if (card != null && slot != null)
                {
                    // Looked up every frame; a card without CardInteraction stays where it was
                    // created.
                    var interaction = card.GetComponent<CraftCards.CardInteraction>();
                    if (interaction != null)
                    {
                        // Mantém a carta grudada no Slot da Grid, permitindo lerp em tempo real e dinâmico
                        interaction.TargetHandPosition = slot.position;
                        interaction.TargetHandRotation = slot.rotation;
                    }
                }
            }
        }

        private void OnCardSelected(AdvisorSO advisor, bool isUnlocked)
        {
            // Animação do sprite grande
            if (_largeSpriteImage != null)
            {
                // Killing the running tween lets repeated clicks restart from 0.8 instead of
                // stacking; the scale then grows back to 1 over 0.3 seconds with an OutBack
                // overshoot.
                _largeSpriteImage.transform.DOKill();
                _largeSpriteImage.transform.localScale = Vector3.one * 0.8f;
                _largeSpriteImage.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            }

            // Animação do Painel Esquerdo (Entrada Suave)
            if (_leftPanelRect != null)
            {
                _leftPanelRect.DOKill();
                // Snaps the panel 50 units left, keeping its y, then slides it back to x = 0.
                _leftPanelRect.anchoredPosition = new Vector2(-50f, _leftPanelRect.anchoredPosition.y);
                _leftPanelRect.DOAnchorPosX(0f, 0.3f).SetEase(Ease.OutCubic);
            }

            // Atualiza silhueta de fundo
            if (_bgSilhouetteImage != null && advisor != null)
            {
                // Set whether or not the advisor is unlocked, and drawn as a faint dark tint at
                // 15% alpha.
                _bgSilhouetteImage.sprite = advisor.Portrait;
                _bgSilhouetteImage.color = new Color(0.2f, 0.2f, 0.2f, 0.15f); // Tom escuro sutil
            }

            // A null advisor takes the locked branch, so the panel shows placeholders instead of
            // failing.
            if (isUnlocked && advisor != null)
            {
                if (_largeSpriteImage != null)
                {
                    _largeSpriteImage.sprite = advisor.Portrait;
                    _largeSpriteImage.color = Color.white;
                    _largeSpriteImage.material = null; // Remove shader antigo no sprite grande
                }

                if (_advisorNameText != null) _advisorNameText.text = advisor.LocalizedName;
                if (_advisorDifficultyText != null) _advisorDifficultyText.text = "ui_glossary_difficulty".Loc() + ": " + advisor.LocalizedDifficulty;
                if (_advisorPassiveText != null) _advisorPassiveText.text = advisor.LocalizedDescription;
                
                if (_advisorStatsText != null)
                {
                    _advisorStatsText.text = $"{"ui_glossary_element".Loc()}: {advisor.Element}\n" + 
                                             $"{"ui_glossary_type".Loc()}: {advisor.Type}";
                }
            }
            else
            {
                // Descobrir sillueta na esquerda ou definir desconhecido
                if (_largeSpriteImage != null)
                {
                    if (advisor != null) _largeSpriteImage.sprite = advisor.Portrait;
                    // Tinting the portrait black leaves only its outline; with a null advisor the
                    // previous sprite stays but turns black.
                    _largeSpriteImage.color = Color.black;
                    _largeSpriteImage.material = null; // Remove shader antigo no sprite grande
                }
                
                if (_advisorNameText != null) _advisorNameText.text = "???";
                if (_advisorDifficultyText != null) _advisorDifficultyText.text = "ui_glossary_difficulty".Loc() + ": ???";
                if (_advisorPassiveText != null) _advisorPassiveText.text = "ui_glossary_undiscovered_tamer_desc".Loc();
                // Cleared so stats from an earlier unlocked selection don't stay on screen.
                if (_advisorStatsText != null) _advisorStatsText.text = "";
            }
        }

        private void OnDebugUnlockAllClicked()
        {
            // Must be set before PopulateGrid, which reads it while deciding each card's unlock
            // state.
            _isDebugUnlockAllActive = true;
            if (_btnDebugUnlockAll != null)
            {
                _btnDebugUnlockAll.interactable = false; // Desativa o botão para não sujar o catálogo futuro
            }
            
            // Repopular toda a grid para atualizar a silhueta, icone, etc
            PopulateGrid();
            
            // Re-seleciona a primeira carta para refrescar o painel esquerdo
            if (_spawnedCards.Count > 0)
            {
                OnCardSelected(_spawnedCards[0].Advisor, _spawnedCards[0].IsUnlocked);
            }
        }

        /// <summary>
        /// Only affects the left panel and the grid; _mainCanvasGroup and its fade are left alone.
        /// </summary>
        public void ToggleMainContent(bool isVisible)
        {
            SetCanvasGroupAlpha(_leftPanelRect, isVisible);
            SetCanvasGroupAlpha(_gridContainer, isVisible);
        }

        private void SetCanvasGroupAlpha(RectTransform rect, bool isVisible)
        {
            if (rect == null) return;
            CanvasGroup group = rect.GetComponent<CanvasGroup>();
            // Added on demand, so the first call to show or hide also creates the CanvasGroup.
            if (group == null) group = rect.gameObject.AddComponent<CanvasGroup>();
            
            group.alpha = isVisible ? 1f : 0f;
            group.blocksRaycasts = isVisible; // Para evitar clique em invisíveis
            group.interactable = isVisible;
        }

        public void CloseGlossary()
        {
            if (_mainCanvasGroup != null)
            {
                // Deactivation waits until the fade finishes, and that is when OnDisable removes
                // the button listener.
                _mainCanvasGroup.DOFade(0f, 0.2f).OnComplete(() => gameObject.SetActive(false));
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
