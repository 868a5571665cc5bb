/*
 * Runs the pre-run draft screen, where the player picks an advisor and an exact number of
 * synergies before a run. It listens for game phase changes and opens only in the AdvisorSelection
 * phase when the current difficulty config uses draft selection; the synergy cap comes from that
 * config. Opening rebuilds the synergy grid from the database, marks locked entries, preselects
 * the picks saved from the last draft up to the cap, and restores the last advisor if it is still
 * unlocked. Slot clicks and the carousel buttons change the shared selection state, and the start
 * button is enabled only when the advisor is unlocked and exactly the cap is selected. Starting
 * saves the choices to the profile, gives the synergies to the pool controller and selects the
 * advisor.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Systems;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Synergy;
using Forge.Core.Systems.Events;
using Forge.Core.Data.GameMode;
using Forge.Core.Localization;
using Forge.Core.Infrastructure.Modding;
using Forge.View.UI.Juice;

namespace Forge.View.UI.GameState
{
    public class DraftSelectionUI : MonoBehaviour
    {
        [Header("Juice References")]
        [SerializeField] private UIJuicePanel _mainPanel;

        [Header("Synergy Grid")]
        [SerializeField] private Transform _synergyGridContainer;
        [SerializeField] private DraftSynergySlotUI _synergySlotPrefab;
        [SerializeField] private SynergyDatabaseSO _synergyDatabase;
        [SerializeField] private TextMeshProUGUI _txtSynergyCount;
        
        [Header("Synergy Preview Panel")]
        [SerializeField] private DraftSynergyPreviewPanel _synergyPreviewPanel;

        [Header("Advisor Carousel Placeholder")]
        [SerializeField] private Image _imgAdvisorPortrait;
        [SerializeField] private TextMeshProUGUI _txtAdvisorName;
        [SerializeField] private TextMeshProUGUI _txtAdvisorPassive;
        [SerializeField] private GameObject _advisorLockOverlay;
        [SerializeField] private UIJuiceButton _btnPrevAdvisor;
        [SerializeField] private UIJuiceButton _btnNextAdvisor;
        
        // Dedicated Juice elements for the Advisor Carousel
        [SerializeField] private UIJuiceElement _advisorPanelJuice;

        [Header("Start Button")]
        [SerializeField] private UIJuiceButton _btnStartBattle;

        [Header("Configuration")]
        [SerializeField] private HonorDifficultyDatabaseSO _difficultyDatabase;

        // Internal State
        private List<SynergyDefinitionSO> _selectedSynergies = new List<SynergyDefinitionSO>();
        /// <summary>
        /// Holds each slot created by the latest BuildSynergyGrid call; it is cleared together with
        /// the grid's children on every rebuild.
        /// </summary>
        private List<DraftSynergySlotUI> _slotUIs = new List<DraftSynergySlotUI>();
        private List<AdvisorSO> _allAdvisors = new List<AdvisorSO>();
        /// <summary>
        /// Index into _allAdvisors. It is reset to 0 on each show and kept in range by the
        /// wrap-around in the cycle methods.
        /// </summary>
        private int _currentAdvisorIndex = 0;
        /// <summary>
        /// The selection cap and also the exact count needed to start. It stays 5 until
        /// HandlePhaseChanged overwrites it from the difficulty config.
        /// </summary>
        private int _maxSynergiesAllowed = 5;

        private void Awake()
        {
            // Sets the main panel to external control before it is deactivated below, so it opens
            // and closes through ShowSelectionPanel and HideSelectionPanel.
            if (_mainPanel != null) _mainPanel.SetExternalControl(true);

            // Subscribes in Awake, so the manager instance must already exist at that point;
            // otherwise this UI never reacts to phase changes. OnDestroy removes the handler.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            }

            // Listeners go on the Button component of the same object as each juice button. If
            // that component is missing, the wiring is skipped without any message.
            if (_btnStartBattle != null && _btnStartBattle.GetComponent<Button>() != null)
            {
                _btnStartBattle.GetComponent<Button>().onClick.AddListener(OnStartBattleClicked);
            }

            if (_btnPrevAdvisor != null && _btnPrevAdvisor.GetComponent<Button>() != null)
            {
                _btnPrevAdvisor.GetComponent<Button>().onClick.AddListener(CycleAdvisorLeft);
            }

            if (_btnNextAdvisor != null && _btnNextAdvisor.GetComponent<Button>() != null)
            {
                _btnNextAdvisor.GetComponent<Button>().onClick.AddListener(CycleAdvisorRight);
            }

            // Auto-fetch the UIJuiceElement if not assigned, grabbing it from the parent of _imgAdvisorPortrait
            // or a common shared container. Here we assume UI structure:
            // Portrait is in a container that has UIJuiceElement.
            if (_advisorPanelJuice == null && _imgAdvisorPortrait != null)
            {
                // The search starts at the portrait's parent and walks upward, so a juice element
                // on the parent or on any ancestor is used.
                _advisorPanelJuice = _imgAdvisorPortrait.transform.parent.GetComponentInParent<UIJuiceElement>();
            }

            // The panel stays hidden until a phase change calls ShowSelectionPanel.
            _mainPanel.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Removes the handler so the manager no longer calls into a destroyed component.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }
        }

        private void HandlePhaseChanged(GamePhase phase)
        {
            // Any other phase hides the panel. AdvisorSelection without draft mode, or with no
            // HonorEventSystem, also hides it, so other pre-run modes show no draft.
            if (phase == GamePhase.AdvisorSelection)
            {
                var diffConfig = HonorEventSystem.Instance != null ? HonorEventSystem.Instance.CurrentDifficultyConfig : null;
                if (diffConfig != null && diffConfig.PreRunMode == PreRunMode.DraftSelection)
                {
                    // The cap is read before ShowSelectionPanel because grid preselection, the
                    // count text and the start check all use it.
                    _maxSynergiesAllowed = diffConfig.MaxSynergiesAllowed;
                    ShowSelectionPanel();
                }
                else
                {
                    HideSelectionPanel();
                }
            }
            else
            {
                HideSelectionPanel();
            }
        }

        public void ShowSelectionPanel()
        {
            // Cleared here because BuildSynergyGrid refills it from the saved picks.
            _selectedSynergies.Clear();
            
            _allAdvisors = AdvisorManager.Instance.GetAllAdvisors();
            _currentAdvisorIndex = 0;

            string lastUsedAdvisorId = "";
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
            {
                lastUsedAdvisorId = SaveManager.Instance.CurrentProfile.LastDraftAdvisorId;
            }

            // The last advisor is matched by asset name and restored only if it is still unlocked.
            // Otherwise the index stays 0, which may point to a locked advisor, and the start
            // button stays disabled until the player cycles.
            if (!string.IsNullOrEmpty(lastUsedAdvisorId) && _allAdvisors.Count > 0)
            {
                for (int i = 0; i < _allAdvisors.Count; i++)
                {
                    if (_allAdvisors[i] != null && _allAdvisors[i].name == lastUsedAdvisorId && AdvisorManager.Instance.IsAdvisorUnlocked(_allAdvisors[i]))
                    {
                        _currentAdvisorIndex = i;
                        break;
                    }
                }
            }

            // Order matters: the grid fills _selectedSynergies first, and the advisor display and
            // start state then read both the synergies and the advisor index.
            BuildSynergyGrid();
            UpdateAdvisorDisplay();
            UpdateStartButtonState();

            _mainPanel.gameObject.SetActive(true);
            _mainPanel.Open();
        }

        public void HideSelectionPanel()
        {
            // Closes only an active panel, so hiding an already hidden panel does nothing.
            if (_mainPanel.gameObject.activeSelf)
            {
                _mainPanel.Close();
            }
        }

        private void BuildSynergyGrid()
        {
            if (_synergyGridContainer == null) return;

            foreach (Transform child in _synergyGridContainer)
            {
                // Destroy takes effect at the end of the frame, so old children still exist
                // briefly next to the new slots.
                Destroy(child.gameObject);
            }
            _slotUIs.Clear();

            if (_synergyDatabase == null || _synergyDatabase.AllSynergies == null)
            {
                Debug.LogError("<color=red>[DraftSelectionUI]</color> Synergy Database não assinalado na prefab!");
                return;
            }

            // The unlocked set is the database defaults plus the profile's unlocked ids; the
            // HashSet drops duplicates.
            var unlockedIds = new HashSet<string>();
            foreach (var s in _synergyDatabase.GetDefaults())
            {
                if (s != null) unlockedIds.Add(s.SynergyId);
            }

            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null && SaveManager.Instance.CurrentProfile.UnlockedSynergyIds != null)
            {
                foreach (var id in SaveManager.Instance.CurrentProfile.UnlockedSynergyIds)
                {
                    unlockedIds.Add(id);
                }
            }

            // Ids saved when the last draft was started; they drive the preselection below.
            var lastSynergyIds = new HashSet<string>();
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
            {
                foreach (var id in SaveManager.Instance.CurrentProfile.LastDraftSynergyIds)
                {
                    lastSynergyIds.Add(id);
                }
            }

            foreach (var syn in _synergyDatabase.AllSynergies)
            {
                if (syn == null) continue;

                var slotObj = Instantiate(_synergySlotPrefab, _synergyGridContainer);
                bool isLocked = !unlockedIds.Contains(syn.SynergyId);
                // Preselection follows the database order and stops at the cap. For example, with
                // cap 3 and five saved ids that are all unlocked, only the first three in
                // AllSynergies order are preselected. Saved ids that are now locked are skipped.
                bool isPreSelected = !isLocked && lastSynergyIds.Contains(syn.SynergyId) && _selectedSynergies.Count < _maxSynergiesAllowed;

                slotObj.Setup(syn, isLocked, isPreSelected, OnSynergySlotClicked, OnSynergySlotHovered, OnSynergySlotExited);
                
                if (isPreSelected)
                {
                    _selectedSynergies.Add(syn);
                }

                _slotUIs.Add(slotObj);
            }

            // Update preview to last selected pre-selected synergy, if any
            if (_synergyPreviewPanel != null)
            {
                // The preview shows the last synergy preselected in database order, or nothing if
                // none was preselected.
                if (_selectedSynergies.Count > 0)
                    _synergyPreviewPanel.ShowPreview(_selectedSynergies.Last(), true);
                else
                    _synergyPreviewPanel.ClearSelection();
            }

            UpdateSynergyCountText();
        }

        private void OnSynergySlotClicked(DraftSynergySlotUI slot)
        {
            // Locked slots ignore clicks entirely.
            if (slot.IsLocked) return;

            if (slot.IsSelected)
            {
                slot.ToggleSelection(false);
                _selectedSynergies.Remove(slot.Synergy);
            }
            else
            {
                // At the cap, clicking an unselected slot does nothing; the player must deselect
                // another slot first.
                if (_selectedSynergies.Count < _maxSynergiesAllowed)
                {
                    slot.ToggleSelection(true);
                    _selectedSynergies.Add(slot.Synergy);
                }
            }

            UpdateSynergyCountText();
            UpdateStartButtonState();
        }

        private void OnSynergySlotHovered(DraftSynergySlotUI slot)
        {
            if (_synergyPreviewPanel != null)
            {
                // Hover shows the hovered synergy with the flag false, in contrast to the true
                // flag used for a selected synergy.
                _synergyPreviewPanel.ShowPreview(slot.Synergy, false);
            }
        }

        private void OnSynergySlotExited(DraftSynergySlotUI slot)
        {
            if (_synergyPreviewPanel != null)
            {
                // Leaving a slot goes back to the most recently added selection. Because Add
                // appends, Last is the latest pick.
                if (_selectedSynergies.Count > 0)
                {
                    _synergyPreviewPanel.ShowPreview(_selectedSynergies.Last(), true);
                }
                else
                {
                    _synergyPreviewPanel.ClearSelection();
                }
            }
        }

        private void UpdateSynergyCountText()
        {
            if (_txtSynergyCount != null)
            {
                // Shows selected over cap, for example "3/5".
                _txtSynergyCount.text = $"{_selectedSynergies.Count}/{_maxSynergiesAllowed}";
            }
        }

        private void CycleAdvisorLeft()
        {
            if (_allAdvisors.Count == 0) return;
            // Wraps around: with 4 advisors, moving left from 0 goes to 3.
            _currentAdvisorIndex--;
            if (_currentAdvisorIndex < 0)
                _currentAdvisorIndex = _allAdvisors.Count - 1;

            UpdateAdvisorDisplay();
        }

        private void CycleAdvisorRight()
        {
            if (_allAdvisors.Count == 0) return;
            _currentAdvisorIndex++;
            // Moving right from the last advisor goes back to 0.
            if (_currentAdvisorIndex >= _allAdvisors.Count)
                _currentAdvisorIndex = 0;

            UpdateAdvisorDisplay();
        }

        private void UpdateAdvisorDisplay()
        {
            // With no advisors the display is left unchanged.
            if (_allAdvisors.Count == 0) return;

            var adv = _allAdvisors[_currentAdvisorIndex];
            // Locked advisors can still be browsed; only their name and passive text are replaced.
            bool isUnlocked = AdvisorManager.Instance.IsAdvisorUnlocked(adv);

            if (_imgAdvisorPortrait != null)
            {
                // Sempre carrega o retrato real (para não bloquear download de modders), mesmo trancado
                _imgAdvisorPortrait.sprite = AssetSwapper.GetPortrait(adv);
            }

            if (isUnlocked)
            {
                if (_txtAdvisorName != null)
                    _txtAdvisorName.text = adv.LocalizedName;
                if (_txtAdvisorPassive != null)
                    _txtAdvisorPassive.text = adv.LocalizedDescription;
            }
            else
            {
                if (_txtAdvisorName != null)
                    _txtAdvisorName.text = "???";
                if (_txtAdvisorPassive != null)
                    _txtAdvisorPassive.text = "ui_glossary_undiscovered_tamer_desc".Loc();
            }

            if (_advisorLockOverlay != null)
            {
                _advisorLockOverlay.SetActive(!isUnlocked);
            }

            // Dispara o toque de animação forte ao trocar de conselheiro
            if (_advisorPanelJuice != null)
            {
                _advisorPanelJuice.PlayPunch();
            }

            // Re-evaluated on every advisor change because each advisor can have a different
            // unlock state.
            UpdateStartButtonState();
        }

        private void UpdateStartButtonState()
        {
            if (_btnStartBattle == null || _btnStartBattle.GetComponent<Button>() == null) return;

            // Both conditions must hold for the button to be interactable.
            bool hasValidAdvisor = _allAdvisors.Count > 0 && AdvisorManager.Instance.IsAdvisorUnlocked(_allAdvisors[_currentAdvisorIndex]);
            // Requires exact equality, so fewer picks than the cap keeps the button disabled.
            bool hasCorrectSynergies = _selectedSynergies.Count == _maxSynergiesAllowed;

            _btnStartBattle.GetComponent<Button>().interactable = hasValidAdvisor && hasCorrectSynergies;
        }

        private void OnStartBattleClicked()
        {
            // Repeats the checks from UpdateStartButtonState, so a run starts only with exactly
            // the cap selected and an unlocked advisor.
            if (_selectedSynergies.Count != _maxSynergiesAllowed || _allAdvisors.Count == 0) return;

            var chosenAdvisor = _allAdvisors[_currentAdvisorIndex];
            if (!AdvisorManager.Instance.IsAdvisorUnlocked(chosenAdvisor)) return;

            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
            {
                // These saved values feed the next BuildSynergyGrid preselection and the advisor
                // lookup by asset name in ShowSelectionPanel.
                SaveManager.Instance.CurrentProfile.LastDraftSynergyIds = _selectedSynergies.Select(s => s.SynergyId).ToList();
                SaveManager.Instance.CurrentProfile.LastDraftAdvisorId = chosenAdvisor.name;
                SaveManager.Instance.SaveProfile(false);
            }

            // The chosen synergies become the active pool, the advisor is selected, and the panel
            // then closes.
            SynergyPoolController.Instance.SetActivePool(_selectedSynergies);
            AdvisorManager.Instance.SelectAdvisor(chosenAdvisor);

            HideSelectionPanel();
        }
    }
}
