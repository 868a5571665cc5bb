/*
 * Builds the creature glossary screen. Each time it is enabled it rebuilds a grid of cards from
 * the creature database, placing each card inside its own empty slot object. A card counts as
 * unlocked when its species id is in the save profile's discovered list, or when debug unlock-all
 * is on. The first card is then shown in the detail panel. Every selection path (a card's click
 * event, SelectUnitFromTree from the evolution tree, and the debug unlock) ends in OnCardSelected.
 * That method fills the left panel, radar chart and button states, and stores the selection that
 * the shiny toggle and evolution tree button read later. Update pins each card's interaction
 * target to its slot, which depends on _spawnedCards and _slots sharing indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Systems;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.View.Animation;
using Forge.View.UI.Components;

using Forge.View.UI.Juice;

namespace Forge.View.UI.Glossary
{
    public class GlossaryUI : MonoBehaviour
    {
        [Header("Data References")]
        [SerializeField] private CreatureDatabaseSO _database;
        [SerializeField] private ShopThemeSO _shopTheme;

        [Header("Prefabs & Containers")]
        [SerializeField] private GlossaryCardAdapter _cardPrefab;
        [SerializeField] private RectTransform _gridContainer;

        [Header("Left Panel UI")]
        [SerializeField] private Image _largeSpriteImage;
        [SerializeField] private TextMeshProUGUI _unitNameText;
        [SerializeField] private TextMeshProUGUI _unitStageText;
        [SerializeField] private TextMeshProUGUI _unitAbilityText;
        [SerializeField] private TextMeshProUGUI _unitStatsText;
        
        [Header("Stats Radar")]
        [SerializeField] private UIRadarChart _radarChart;
        [Tooltip("Valores máximos para normalizar o polígono (0 a 1) [HP, ATK, DEF, SPD, ASPD]")]
        [SerializeField] private float[] _maxStats = new float[] { 500f, 50f, 50f, 10f, 2f };
        
        [Header("Background & Shiny")]
        [SerializeField] private Image _bgSilhouetteImage;
        [SerializeField] private Button _btnToggleShiny;
        [SerializeField] private TextMeshProUGUI _txtToggleShiny;
        [SerializeField] private UIJuiceText _shinyNameEffect;

        [Header("Evolution Tree")]
        [SerializeField] private Button _btnShowEvolutionTree;
        [SerializeField] private EvolutionTreeUI _evolutionTreePanel;

        [Header("Juice Options")]
        [SerializeField] private CanvasGroup _mainCanvasGroup;
        [SerializeField] private RectTransform _leftPanelRect;

        /// <summary>
        /// Reset to false on every selection and flipped by the shiny button, so a newly selected
        /// unit always starts in normal view.
        /// </summary>
        private bool _isShowingShiny = false;
        /// <summary>
        /// Last stats passed to OnCardSelected. The shiny toggle and evolution tree button return
        /// early while it is null.
        /// </summary>
        private UnitStatsSO _currentSelectedStats;

        [Header("Debug Options")]
        [SerializeField] private Button _btnDebugUnlockAll;
        /// <summary>
        /// Cleared on every enable. While true, every card counts as unlocked and every shiny
        /// counts as discovered.
        /// </summary>
        private bool _isDebugUnlockAllActive = false;

        /// <summary>
        /// Holds the inspector colour of the shiny button text. OnCardSelected restores it when
        /// shiny becomes available after it had been set to gray.
        /// </summary>
        private Color _originalShinyTextColor;
        private bool _hasStoredShinyTextColor = false;

        private void OnEnable()
        {
            // Inicjalizacja (One-time setup)
            InitializeRadarChart();

            // Preservar vivid text color from initial inspector setup
            if (_txtToggleShiny != null && !_hasStoredShinyTextColor)
            {
                // Captured only on the first enable, because by a later enable OnCardSelected may
                // already have turned the text gray.
                _originalShinyTextColor = _txtToggleShiny.color;
                _hasStoredShinyTextColor = true;
            }

            // Reset Debug State
            _isDebugUnlockAllActive = false;
            if (_btnDebugUnlockAll != null) _btnDebugUnlockAll.interactable = true;

            // Reset State
            if (_evolutionTreePanel != null) _evolutionTreePanel.ClosePanelImmediate();
            // Makes the left panel and grid visible and clickable again, in case an earlier
            // ToggleMainContent(false) left them hidden.
            ToggleMainContent(true);

            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.alpha = 0f;
                // The whole screen fades from transparent to opaque over 0.3 seconds on every
                // enable.
                _mainCanvasGroup.DOFade(1f, 0.3f);
            }

            // Listeners are added here and removed in OnDisable, so repeated enable and disable
            // cycles do not stack duplicate handlers.
            if (_btnToggleShiny != null)
                _btnToggleShiny.onClick.AddListener(OnToggleShinyClicked);
                
            if (_btnShowEvolutionTree != null)
                _btnShowEvolutionTree.onClick.AddListener(OnShowEvolutionTreeClicked);

            if (_btnDebugUnlockAll != null)
                _btnDebugUnlockAll.onClick.AddListener(OnDebugUnlockAllClicked);

            // The grid is rebuilt on every enable so that newly discovered units appear unlocked.
            PopulateGrid();
            
            // Selecionar o primeiro elemento por padrão
            if (_spawnedCards.Count > 0)
            {
                // After sorting, the first card is the earliest evolution stage, with the
                // alphabetically first name within that stage.
                OnCardSelected(_spawnedCards[0].UnitStats, _spawnedCards[0].IsUnlocked);
            }
        }

        private void OnDisable()
        {
            if (_btnToggleShiny != null)
                _btnToggleShiny.onClick.RemoveListener(OnToggleShinyClicked);

            if (_btnShowEvolutionTree != null)
                _btnShowEvolutionTree.onClick.RemoveListener(OnShowEvolutionTreeClicked);

            if (_btnDebugUnlockAll != null)
                _btnDebugUnlockAll.onClick.RemoveListener(OnDebugUnlockAllClicked);

            // Closing the tree here means it never stays open across a later enable.
            if (_evolutionTreePanel != null) _evolutionTreePanel.ClosePanelImmediate();
        }

        /// <summary>
        /// These lists run in parallel: _slots[i] is the slot that holds _spawnedCards[i].
        /// PopulateGrid clears them together and fills them together.
        /// </summary>
        private readonly List<GlossaryCardAdapter> _spawnedCards = new List<GlossaryCardAdapter>();
        private readonly List<RectTransform> _slots = new List<RectTransform>();

        private void PopulateGrid()
        {
            // Unity's Destroy is deferred to the end of the frame, so the old cards are still in
            // the hierarchy for the rest of this frame.
            foreach (Transform child in _gridContainer) Destroy(child.gameObject);
            _spawnedCards.Clear();
            _slots.Clear();
            // Without a database the grid and both lists stay empty, so OnEnable selects nothing.
            if (_database == null || _database.AllCreatures == null) return;

            // Defaults to an empty list, so with no save manager or profile every card is locked
            // unless debug unlock is on.
            List<string> discoveredUnits = new List<string>();
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
                discoveredUnits = SaveManager.Instance.CurrentProfile.DiscoveredUnits;

            // Array sequencial usando EvolutionStage e Name
            var validCreatures = _database.AllCreatures
                .Where(c => c != null && !string.IsNullOrEmpty(c.SpeciesId))
                .OrderBy(c => c.EvolutionStage)
                .ThenBy(c => c.UnitName.Value)
                .ToList();

            // A 1-based running index in sort order, passed to each card.
            int idx = 1;
            foreach (var stats in validCreatures)
            {
                // Contains on a list is a linear scan, done once per creature.
                bool isUnlocked = _isDebugUnlockAllActive || discoveredUnits.Contains(stats.SpeciesId);
                
                // Um campo vazio para servir de "mão" da carta.
                // A carta voltará a ele no Update sem precisar de um layout group fixo.
                var slotObj = new GameObject("Slot_" + stats.name, typeof(RectTransform));
                var slotRect = slotObj.GetComponent<RectTransform>();
                // worldPositionStays is false, so the slot is laid out in the container's local
                // space.
                slotRect.SetParent(_gridContainer, false);
                _slots.Add(slotRect);

                // Carta é instanciada dentro do seu slot
                var card = Instantiate(_cardPrefab, slotRect);
                
                card.Setup(stats, _shopTheme, isUnlocked, idx);

                // Clicking a card feeds its stats and unlock state straight into OnCardSelected.
                card.OnCardClickedEvent += OnCardSelected;
                _spawnedCards.Add(card);
                idx++;
            }
        }

        /// <summary>
        /// Computes the radar scale and creates the axis labels. The flag means this runs once per
        /// component lifetime, not once per enable.
        /// </summary>
        private void InitializeRadarChart()
        {
            // A lookup that returns the key itself or an empty string counts as missing. For
            // example, if "stat_Attack" has no entry, the label falls back to "ATK".
            string GetLoc(string key, string fallback)
            {
                string val = key.Loc();
                return (val == key || string.IsNullOrEmpty(val)) ? fallback : val;
            }

            if (_radarChart == null || _radarChartInitialized) return;
            _radarChartInitialized = true;
            
            // Calcular Max Stats reais do Banco de Dados
            if (_database != null && _database.AllCreatures != null)
            {
                // These starting values act as floors. If the largest MoveSpeed in the database is
                // 0.8, max_spd stays at 1 and becomes 1.1 after headroom.
                float max_hp = 10f, max_atk = 10f, max_def = 10f, max_spd = 1f, max_aspd = 0.1f;
                foreach (var c in _database.AllCreatures)
                {
                    if (c == null) continue;
                    if (c.MaxHealth > max_hp) max_hp = c.MaxHealth;
                    if (c.AttackDamage > max_atk) max_atk = c.AttackDamage;
                    if (c.Defense > max_def) max_def = c.Defense;
                    if (c.MoveSpeed > max_spd) max_spd = c.MoveSpeed;
                    if (c.AttackSpeed > max_aspd) max_aspd = c.AttackSpeed;
                }
                
                // Adiciona 10% de headroom para o gráfico não ficar colado na borda mais externa
                _maxStats = new float[] { 
                    max_hp * 1.1f, max_atk * 1.1f, max_def * 1.1f, max_spd * 1.1f, max_aspd * 1.1f 
                };
            }

            // Auto-create labels if not assigned
            if (_unitStatsText != null)
            {
                // Labels are only built when _unitStatsText exists to copy font and colour from
                // and the chart has no label rects assigned. Otherwise _radarLabelTexts stays null
                // and OnCardSelected skips label text.
                if (_radarChart.labelRects == null || _radarChart.labelRects.Length == 0)
                {
                    string[] labels = new string[] { 
                        GetLoc("stat_MaxHP", "HP"), 
                        GetLoc("stat_Attack", "ATK"), 
                        GetLoc("stat_Defense", "DEF"), 
                        GetLoc("stat_Speed", "SPD"), 
                        GetLoc("stat_ASPD", "ASPD") 
                    };
                    _radarChart.labelRects = new RectTransform[labels.Length];
                    _radarLabelTexts = new TextMeshProUGUI[labels.Length];

                    for (int i = 0; i < labels.Length; i++)
                    {
                        GameObject lblObj = new GameObject("RadarLabel_" + labels[i], typeof(RectTransform));
                        lblObj.transform.SetParent(_radarChart.transform, false);

                        var tmp = lblObj.AddComponent<TextMeshProUGUI>();
                        tmp.font = _unitStatsText.font;
                        tmp.color = _unitStatsText.color;
                        // Labels use 75% of the stats text size.
                        tmp.fontSize = _unitStatsText.fontSize * 0.75f;
                        tmp.alignment = TextAlignmentOptions.Center;
                        tmp.text = labels[i];
                        tmp.enableWordWrapping = false;
                        
                        var rect = lblObj.GetComponent<RectTransform>();
                        // Tamanho deve ser suficiente para 2 linhas
                        rect.sizeDelta = new Vector2(100, 50); 

                        _radarChart.labelRects[i] = rect;
                        _radarLabelTexts[i] = tmp;
                    }
                    
                    // Runs after every rect is assigned, so the chart can position all five
                    // labels.
                    _radarChart.UpdateLabels();
                }
            }
        }

        private bool _radarChartInitialized;
        private TextMeshProUGUI[] _radarLabelTexts;

        /// <summary>
        /// Runs every frame. It reads _slots[i] for every card index, which relies on PopulateGrid
        /// adding one slot per card.
        /// </summary>
        private void Update()
        {
            // Sincroniza se o slot individual ainda estiver sendo ocupado por um card
            for (int i = 0; i < _spawnedCards.Count; i++)
            {
                var card = _spawnedCards[i];
                var slot = _slots[i];
                if (card != null && slot != null)
                {
                    // GetComponent runs per card per frame. Cards without a CardInteraction are
                    // left alone.
                    var interaction = card.GetComponent<CraftCards.CardInteraction>();
                    if (interaction != null)
                    {
                        // Move Target à posição/rotação delimitadas pelo próprio Slot
                        interaction.TargetHandPosition = slot.position;
                        interaction.TargetHandRotation = slot.rotation;
                    }
                }
            }
        }


        /// <summary>
        /// Central display routine. It resets shiny state and replays the entry tweens, then shows
        /// either full details or a locked silhouette. A null stats value always takes the locked
        /// branch.
        /// </summary>
        private void OnCardSelected(UnitStatsSO stats, bool isUnlocked)
        {
            string GetLoc(string key, string fallback)
            {
                string val = key.Loc();
                return (val == key || string.IsNullOrEmpty(val)) ? fallback : val;
            }

            _currentSelectedStats = stats;
            _isShowingShiny = false;
            
            // Stop Text Gradient effect on new selection
            if (_shinyNameEffect != null)
            {
                _shinyNameEffect.Stop();
                _shinyNameEffect.enabled = false;
                _shinyNameEffect.gameObject.SetActive(false);
            }

            // Efeitos de Entrada do Left Panel (Juice)
            if (_largeSpriteImage != null)
            {
                // Killing the running tween lets rapid selections restart cleanly from 0.8 scale
                // instead of fighting an unfinished tween.
                _largeSpriteImage.transform.DOKill();
                _largeSpriteImage.transform.localScale = Vector3.one * 0.8f;
                _largeSpriteImage.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            }
            if (_leftPanelRect != null)
            {
                _leftPanelRect.DOKill();
                // The panel jumps to x = -50 and slides back to 0 over 0.3 seconds, keeping its y.
                _leftPanelRect.anchoredPosition = new Vector2(-50f, _leftPanelRect.anchoredPosition.y);
                _leftPanelRect.DOAnchorPosX(0f, 0.3f).SetEase(Ease.OutQuad);
            }

            // Background silhouette
            if (_bgSilhouetteImage != null && stats != null)
            {
                _bgSilhouetteImage.sprite = stats.UnitSprite;
                // A dark, mostly transparent tint keeps the silhouette as a faint background.
                _bgSilhouetteImage.color = new Color(0.2f, 0.2f, 0.2f, 0.15f);
            }

            // Shiny button state
            if (_btnToggleShiny != null && stats != null)
            {
                // If the save manager or profile is missing, the null-conditional chain yields
                // null, which does not equal true, so hasShiny is false.
                bool hasShiny = _isDebugUnlockAllActive || (SaveManager.Instance?.CurrentProfile?.DiscoveredShinies.Contains(stats.SpeciesId) == true);
                // Shiny is only offered when the shiny is discovered and the unit itself is
                // unlocked.
                _btnToggleShiny.interactable = hasShiny && isUnlocked;
                if (_txtToggleShiny != null)
                {
                    _txtToggleShiny.text = "ui_glossary_shiny_btn".Loc();
                    _txtToggleShiny.color = (hasShiny && isUnlocked) ? _originalShinyTextColor : Color.gray;
                }
            }

            // Evolution Tree button state
            if (_btnShowEvolutionTree != null && stats != null)
            {
                _btnShowEvolutionTree.interactable = isUnlocked;
            }

            // Unlocked branch. Clearing the material to null here and in the locked branch drops
            // any shiny shader from the previous selection.
            if (isUnlocked && stats != null)
            {
                if (_largeSpriteImage != null)
                {
                    _largeSpriteImage.sprite = stats.UnitSprite;
                    _largeSpriteImage.color = Color.white;
                    _largeSpriteImage.material = null;
                }
                
                if (_unitNameText != null) _unitNameText.text = stats.UnitName;
                if (_unitStageText != null) _unitStageText.text = $"{"ui_glossary_stage".Loc()}: {GetStageString(stats.EvolutionStage)}";
                if (_unitAbilityText != null) 
                {
                    if (stats.SpecialAbility != null)
                        _unitAbilityText.text = $"<b>{stats.SpecialAbility.AbilityName.Value}</b>\n{stats.SpecialAbility.DynamicDescription}";
                    else
                        _unitAbilityText.text = "ui_glossary_no_ability".Loc();
                }

                if (_unitStatsText != null)
                {
                    _unitStatsText.text = $"HP: {stats.MaxHealth} | SPD: {stats.MoveSpeed}\n" +
                                          $"ATK: {stats.AttackDamage} | ASPD: {stats.AttackSpeed}\n" +
                                          $"DEF: {stats.Defense} | {"ui_glossary_target".Loc()}: {GetTargetTypeString(stats)}";
                }

                // Atualização do Gráfico Radar
                if (_radarChart != null)
                {
                    _radarChart.gameObject.SetActive(true);
                    
                    // Each stat is divided by its maximum, falling back to a constant when the
                    // array is too short or the entry is not positive. Example: 200 HP against a
                    // 440 maximum gives about 0.45.
                    float hpN = stats.MaxHealth / (_maxStats.Length > 0 && _maxStats[0] > 0 ? _maxStats[0] : 500f);
                    float atkN = stats.AttackDamage / (_maxStats.Length > 1 && _maxStats[1] > 0 ? _maxStats[1] : 50f);
                    float defN = stats.Defense / (_maxStats.Length > 2 && _maxStats[2] > 0 ? _maxStats[2] : 50f);
                    float spdN = stats.MoveSpeed / (_maxStats.Length > 3 && _maxStats[3] > 0 ? _maxStats[3] : 10f);
                    float aspdN = stats.AttackSpeed / (_maxStats.Length > 4 && _maxStats[4] > 0 ? _maxStats[4] : 2f);

                    _radarChart.SetStats(new float[] { hpN, atkN, defN, spdN, aspdN });

                    // Only the five labels auto-created in InitializeRadarChart get value text, so
                    // chart labels assigned in the inspector keep their own text.
                    if (_radarLabelTexts != null && _radarLabelTexts.Length == 5)
                    {
                        // The localized stat name sits on the first line and the value, tinted
                        // yellow, on the second.
                        _radarLabelTexts[0].text = $"{GetLoc("stat_MaxHP", "HP")}\n<color=#FFFF33>{stats.MaxHealth}</color>";
                        _radarLabelTexts[1].text = $"{GetLoc("stat_Attack", "ATK")}\n<color=#FFFF33>{stats.AttackDamage}</color>";
                        _radarLabelTexts[2].text = $"{GetLoc("stat_Defense", "DEF")}\n<color=#FFFF33>{stats.Defense}</color>";
                        _radarLabelTexts[3].text = $"{GetLoc("stat_Speed", "SPD")}\n<color=#FFFF33>{stats.MoveSpeed}</color>";
                        _radarLabelTexts[4].text = $"{GetLoc("stat_ASPD", "ASPD")}\n<color=#FFFF33>{stats.AttackSpeed}</color>";
                    }
                }
            }
            else
            {
                // Silhouette replacement for locked button
                if (_largeSpriteImage != null)
                {
                    if (stats != null) _largeSpriteImage.sprite = stats.UnitSprite;
                    // Black colour turns the real sprite into a solid silhouette, so the unit's
                    // shape shows without its details.
                    _largeSpriteImage.color = Color.black;
                    _largeSpriteImage.material = null;
                }
                if (_unitNameText != null) _unitNameText.text = "???";
                if (_unitStageText != null) _unitStageText.text = $"{"ui_glossary_stage".Loc()}: {"ui_glossary_unknown".Loc()}";
                if (_unitAbilityText != null) _unitAbilityText.text = "ui_glossary_undiscovered_desc".Loc();
                // An empty stats line keeps a locked unit's numbers hidden, together with the
                // hidden radar chart below.
                if (_unitStatsText != null) _unitStatsText.text = "";

                // Ocultar Gráfico Radar
                if (_radarChart != null)
                {
                    _radarChart.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Sets the debug flag and disables its own button until the next enable. It then rebuilds
        /// the grid so every card is unlocked and reselects the first card.
        /// </summary>
        private void OnDebugUnlockAllClicked()
        {
            _isDebugUnlockAllActive = true;
            if (_btnDebugUnlockAll != null) _btnDebugUnlockAll.interactable = false;
            
            // Re-populate grid to show all items unlocked
            PopulateGrid();
            
            // Re-select the first creature to update UI
            if (_spawnedCards.Count > 0)
            {
                OnCardSelected(_spawnedCards[0].UnitStats, _spawnedCards[0].IsUnlocked);
            }
        }

        /// <summary>
        /// Flips between normal and shiny view of the current selection and plays a small scale
        /// pop.
        /// </summary>
        private void OnToggleShinyClicked()
        {
            if (_currentSelectedStats == null) return;
            
            _isShowingShiny = !_isShowingShiny;

            if (_largeSpriteImage != null)
            {
                if (_isShowingShiny)
                {
                    // Apply shiny shader and color to the large sprite
                    var shinyShader = Shader.Find("UI/ProceduralShinyUI");
                    if (shinyShader != null)
                    {
                        // A new material is created on every switch into shiny view and configured
                        // from the selected stats.
                        var mat = new Material(shinyShader);
                        ShinyVisualsUtility.ConfigureShinyMaterial(mat, _currentSelectedStats);
                        _largeSpriteImage.material = mat;
                    }

                    // Start Aura
                    if (_shinyNameEffect != null)
                    {
                        _shinyNameEffect.gameObject.SetActive(true);
                        _shinyNameEffect.enabled = true;
                        _shinyNameEffect.Play();
                    }
                }
                else
                {
                    // Returning to normal view clears the material and stops the aura, matching
                    // what OnCardSelected does on a new selection.
                    _largeSpriteImage.material = null;
                    
                    // Stop Aura
                    if (_shinyNameEffect != null)
                    {
                        _shinyNameEffect.Stop();
                        _shinyNameEffect.enabled = false;
                        _shinyNameEffect.gameObject.SetActive(false);
                    }
                }
            }

            // Shake Juice ao inverter visão
            _largeSpriteImage.transform.DOKill();
            _largeSpriteImage.transform.localScale = Vector3.one * 0.9f;
            // The sprite pops from 0.9 to full scale over 0.2 seconds.
            _largeSpriteImage.transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
        }

        private void OnShowEvolutionTreeClicked()
        {
            if (_currentSelectedStats == null || _evolutionTreePanel == null) return;
            // Passing this lets the tree call SelectUnitFromTree. Passing the debug flag keeps the
            // tree's unlock view consistent with the grid.
            _evolutionTreePanel.ShowTree(_currentSelectedStats, this, _isDebugUnlockAllActive);
        }

        /// <summary>
        /// The tree supplies only stats, so unlock state is worked out again here with the same
        /// rule PopulateGrid uses.
        /// </summary>
        public void SelectUnitFromTree(UnitStatsSO unitStats)
        {
            if (unitStats == null) return;

            // Check discovery state
            bool isUnlocked = _isDebugUnlockAllActive;
            if (!isUnlocked && SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
            {
                isUnlocked = SaveManager.Instance.CurrentProfile.DiscoveredUnits.Contains(unitStats.SpeciesId);
            }

            // Delegate directly to the 함수 already responsible for displaying the details
            OnCardSelected(unitStats, isUnlocked);
        }
        
        /// <summary>
        /// Hides or shows the left panel and grid together through their canvas groups.
        /// </summary>
        public void ToggleMainContent(bool isVisible)
        {
            SetCanvasGroupAlpha(_leftPanelRect, isVisible);
            SetCanvasGroupAlpha(_gridContainer, isVisible);
        }

        /// <summary>
        /// Adds a CanvasGroup when missing. A hidden rect is fully transparent and blocks neither
        /// raycasts nor input.
        /// </summary>
        private void SetCanvasGroupAlpha(RectTransform rect, bool isVisible)
        {
            if (rect == null) return;
            var cg = rect.GetComponent<CanvasGroup>();
            if (cg == null) cg = rect.gameObject.AddComponent<CanvasGroup>();
            
            cg.alpha = isVisible ? 1f : 0f;
            cg.blocksRaycasts = isVisible;
            cg.interactable = isVisible;
        }


        private string GetStageString(EvolutionStage stage)
        {
            // The key is built from the enum member name in lower case, so a member named Final
            // would look up terminology_stage_final.
            return $"terminology_stage_{stage.ToString().ToLower()}".Loc();
        }

        private string GetTargetTypeString(UnitStatsSO stats)
        {
            // Ranges above 2 count as ranged. A range of exactly 2 counts as melee.
            if (stats.AttackRange > 2f) return "ui_glossary_target_ranged".Loc();
            return "ui_glossary_target_melee".Loc();
        }



        /// <summary>
        /// Fades out over 0.2 seconds before deactivating, which triggers OnDisable. Without a
        /// canvas group it deactivates at once.
        /// </summary>
        public void CloseGlossary()
        {
            if (_evolutionTreePanel != null) _evolutionTreePanel.ClosePanelImmediate();
            
            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.DOFade(0f, 0.2f).OnComplete(() =>
                {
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
