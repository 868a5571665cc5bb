/*
 * Runs the lobby screen. Awake builds one main-tab button per assigned content container, and
 * RegisterSubTabs fills a fixed table that maps main tabs to their sub-tabs. OpenTab is the
 * central path: it switches containers, restyles the tab row, then rebuilds the sub-tab bar and
 * opens one sub-tab, whose OnOpen callback refreshes that content. The ranked sub-tab first checks
 * identity registration, then reads the global ranked data and animates any RP and coin change
 * since the last visit before saving the new last-seen values. Update handles keyboard and gamepad
 * navigation, a periodic offline check and optional cheat toggles that back up and restore profile
 * unlock lists.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using TMPro;
using Forge.View.UI.Juice;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Systems.Online;
using Forge.View.UI.GameState.LevelSelect;
using Forge.View.UI.GameState;
using Forge.View.UI.Online;
using Forge.Core.Data.Online;
using Forge.Core.Data;
using Forge.Core.Data.HonorMode;
using Forge.Core.Data.Cosmetics;
using System;
using System.Collections.Generic;
using System.Collections;
using Forge.Core.Enums;
using UnityEngine.InputSystem;
using Forge.Core.Systems.MatchLobby;
using DG.Tweening;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// The required UIJuicePanel is fetched in Awake and runs every open and close animation, so
    /// each show or hide path in this class goes through it.
    /// </summary>
    [RequireComponent(typeof(UIJuicePanel))]
    public class LobbyPanelUI : MonoBehaviour
    {
        /// <summary>
        /// Each of these buttons gets its listener in Awake only if it is assigned, so any of them
        /// can be left empty.
        /// </summary>
        [Header("--- 1. TOP NAVIGATION BAR ---")]
        [SerializeField] private Button _btnHome;
        [SerializeField] private Button _btnOptions;
        [SerializeField] private Button _btnGuide;

        /// <summary>
        /// InitTabs first destroys every existing child of this container, then fills it with tab
        /// buttons.
        /// </summary>
        [Header("--- 2. MAIN TABS BAR ---")]
        [SerializeField] private Transform _tabsContainer;
        /// <summary>
        /// One instance of this prefab is created per available main tab; it must carry a Button
        /// and a TextMeshProUGUI child for the label and click wiring.
        /// </summary>
        [SerializeField] private UIJuiceButton _tabButtonPrefab;
        /// <summary>
        /// UpdateTabVisuals moves this indicator only along X to sit under the active tab's label,
        /// either snapping or tweening.
        /// </summary>
        [SerializeField] private RectTransform _mainTabsIndicator;

        [Header("--- 3. SUB TABS BAR ---")]
        [SerializeField] private Transform _subTabsContainer;
        /// <summary>
        /// If this prefab or the sub-tab container is missing, GenerateSubTabsFor returns at once,
        /// so no OnOpen callback runs and the content of tabs with sub-tab definitions stays hidden
        /// after UpdateTabVisuals turns it off.
        /// </summary>
        [SerializeField] private UIJuiceButton _subTabButtonPrefab;
        /// <summary>
        /// Hidden when the current main tab has no sub-tabs, and shown again by OpenSubTab.
        /// </summary>
        [SerializeField] private RectTransform _subTabsIndicator;
        /// <summary>
        /// When assigned, the sub-tab bar fades through this group; when it is not, the container
        /// object is simply switched on or off.
        /// </summary>
        [SerializeField] private CanvasGroup _subTabsCanvasGroup;

        /// <summary>
        /// The Play container is also the content of the first Play sub-tab, so its presence both
        /// adds the Play main tab and hosts the carousel and resume banner.
        /// </summary>
        [Header("--- 4. CONTENT CONTAINERS ---")]
        [Tooltip("Conteúdo Single Player: Carrossel de Níveis e Resume Run")]
        [SerializeField] private GameObject _playTabContainer;
        /// <summary>
        /// Never a main tab of its own: it is reached only as the second Play sub-tab, whose OnOpen
        /// runs the ranked identity gate.
        /// </summary>
        [Tooltip("Conteúdo Competitivo: Rank, Progressão, Find Match")]
        [SerializeField] private GameObject _rankedTabContainer;

        [Space]
        [SerializeField] private GameObject _glossaryTabContainer;
        /// <summary>
        /// Quests has no entry in the sub-tab table, so OpenTab's SetActive is the only thing that
        /// shows this container.
        /// </summary>
        [SerializeField] private GameObject _questTabContainer;
        [SerializeField] private GameObject _cosmeticTabContainer;
        /// <summary>
        /// Reached only as the second Cosmetics sub-tab.
        /// </summary>
        [SerializeField] private GameObject _storeTabContainer;
        /// <summary>
        /// Both History sub-tabs share this container; OpenSubTab turns it off and back on, and
        /// each sub-tab's OnOpen picks which history list the panel shows.
        /// </summary>
        [SerializeField] private GameObject _historyTabContainer;
        [SerializeField] private MatchHistoryPanelUI _matchHistoryPanel;

        [Header("--- 4b. GLOSSARY SUB-CONTENT ---")]
        [Tooltip("Container da sub-aba de Bestiário dentro do Glossário")]
        [SerializeField] private GameObject _bestiaryContainer;
        [Tooltip("Container da sub-aba de Sinergias dentro do Glossário")]
        [SerializeField] private GameObject _synergyGlossaryContainer;
        [Tooltip("Referência ao SynergyGlossaryPanel para ativar ao abrir a aba")]
        [SerializeField] private SynergyGlossaryPanel _synergyGlossaryPanel;
        [Tooltip("Container da sub-aba de Tamers dentro do Glossário")]
        [SerializeField] private GameObject _tamerGlossaryContainer;
        [Tooltip("Referência ao AdvisorGlossaryUI para ativar ao abrir a aba")]
        [SerializeField] private Forge.View.UI.Glossary.AdvisorGlossaryUI _tamerGlossaryPanel;

        [Header("--- 5. AUDIO FEEDBACK ---")]
        [SerializeField] private Forge.Core.Audio.AudioCueSO _tabChangeSound;
        /// <summary>
        /// Played by OpenSubTab only when the index changes through a non-instant open, such as a
        /// click or a cycle key.
        /// </summary>
        [SerializeField] private Forge.Core.Audio.AudioCueSO _subTabChangeSound;

        [Header("--- LEGACY / DEPRECATED UI ---")]
        [SerializeField] private Button _btnPrevTab;
        [SerializeField] private Button _btnNextTab;
        /// <summary>
        /// OpenTab fills this with the resume title while a run is active on the Play tab,
        /// otherwise with the tab's localized name.
        /// </summary>
        [SerializeField] private TextMeshProUGUI _txtTabTitle;

        [Space]
        [SerializeField] private Color _activeTabColor = Color.white;
        [SerializeField] private Color _inactiveTabColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        [SerializeField] private float _activeTabScale = 1.1f;

        /// <summary>
        /// Built once in RegisterSubTabs. A main tab with no entry here, such as Quests, shows no
        /// sub-tab bar.
        /// </summary>
        private Dictionary<LobbyTab, List<SubTabDefinition>> _subTabDefinitions = new Dictionary<LobbyTab, List<SubTabDefinition>>();
        /// <summary>
        /// Remembers the last sub-tab index per main tab; GenerateSubTabsFor restores it when it is
        /// still in range, otherwise it falls back to 0.
        /// </summary>
        private Dictionary<LobbyTab, int> _lastSelectedSubTab = new Dictionary<LobbyTab, int>();
        /// <summary>
        /// Holds the buttons in the sub-tab bar right now; their positions match the indexes of the
        /// current tab's definition list.
        /// </summary>
        private List<UIJuiceButton> _activeSubTabButtons = new List<UIJuiceButton>();
        /// <summary>
        /// A single index shared by all main tabs, so switching main tabs to the same index counts
        /// as the same sub-tab in OpenSubTab: no modal hiding and no sound.
        /// </summary>
        private int _currentSubTabIndex = 0;

        // ------------------------------------------------------------------
        // Ranked Tab Fields
        // ------------------------------------------------------------------
        [Header("Ranked Tab Components")]
        [SerializeField] private RankSystemConfigSO _rankSystemConfig;
        /// <summary>
        /// Hidden together with the other hub elements while the registration, icon selection or
        /// leaderboard panels are in front.
        /// </summary>
        [SerializeField] private GameObject _rankedMainHubContainer;
        [SerializeField] private Image _imgCurrentRank;
        [SerializeField] private TextMeshProUGUI _txtRankName;
        /// <summary>
        /// Receives the fraction of the current division, or 1 at the apex tier.
        /// </summary>
        [SerializeField] private UIJuiceProgressBar _rankedProgressBar;
        [SerializeField] private TextMeshProUGUI _txtRankPoints;

        [SerializeField] private TextMeshProUGUI _txtRankedPlayerName;
        /// <summary>
        /// Preferred over the plain text field when both are assigned; only one of the two receives
        /// the player name.
        /// </summary>
        [SerializeField] private UIJuiceText _juiceRankedPlayerName;
        [SerializeField] private Image _imgRankedProfileIcon;
        [SerializeField] private UIJuiceButton _btnChangeRankedIcon;
        /// <summary>
        /// Its Button listener starts the ranked search, which is refused while the device reports
        /// no internet.
        /// </summary>
        [SerializeField] private UIJuiceButton _btnPlayRanked;
        [SerializeField] private TextMeshProUGUI _txtPlayRankedBtn;

        [Header("Ranked Coins & Animations")]
        [SerializeField] private TextMeshProUGUI _txtRankedCoins;
        /// <summary>
        /// Both diff labels are hidden at each ranked refresh and shown only by the progress
        /// animation coroutine.
        /// </summary>
        [SerializeField] private TextMeshProUGUI _txtRankedCoinsDiff;
        [SerializeField] private TextMeshProUGUI _txtRPDiff;
        [SerializeField] private Forge.Core.Audio.AudioCueSO _sfxCoinGain;
        [SerializeField] private Forge.Core.Audio.AudioCueSO _sfxRPGain;
        [SerializeField] private Forge.Core.Audio.AudioCueSO _sfxRPLoss;

        [Header("Ranked Leaderboard")]
        [SerializeField] private UIJuiceButton _btnLeaderboard;
        /// <summary>
        /// Opened over a hidden lobby; its close callback reopens the lobby and refreshes the
        /// ranked hub.
        /// </summary>
        [SerializeField] private RankedLeaderboardUI _rankedLeaderboardPanel;

        [Header("Ranked Registration & Icon Selection")]
        [SerializeField] private RankedDisclaimerPanel _rankedDisclaimerPanel;
        [SerializeField] private RankedIdentityRegistrationPanel _rankedRegistrationPanel;
        [SerializeField] private ProfileIconSelectionPanel _iconSelectionPanel;
        [SerializeField] private Forge.Core.Data.ProfileIconDatabaseSO _profileIconDatabase;
        /// <summary>
        /// Toggled by Update every 1.5 seconds while the ranked container is in the hierarchy, and
        /// also played when a ranked search is blocked.
        /// </summary>
        [SerializeField] private UIJuiceText _juiceOfflineWarning;

        /// <summary>
        /// The tier last drawn by UpdateRankedVisuals. While it still holds Bronze3, a tier change
        /// plays no punch animation.
        /// </summary>
        private Forge.Core.Systems.Online.RankTier _lastDisplayedTier = Forge.Core.Systems.Online.RankTier.Bronze3;

        // ------------------------------------------------------------------
        // Play Tab Fields
        // ------------------------------------------------------------------
        [Header("Play Tab Components")]
        [SerializeField] private HonorLevelCarouselUI _carousel;
        [SerializeField] private Button _btnBackCarousel;
        [SerializeField] private TextMeshProUGUI _txtBackCarousel;

        [Header("Resume Run Banner (Run Summary)")]
        [SerializeField] private GameObject _resumeRunContainer;
        [SerializeField] private TextMeshProUGUI _txtResumeDetails;
        [SerializeField] private TextMeshProUGUI _txtPlayTime;

        // Advisor
        [Header("Resume Run - Advisor")]
        [SerializeField] private Image _imgAdvisorPortrait;
        [SerializeField] private TextMeshProUGUI _txtAdvisorName;

        // MVP
        [Header("Resume Run - MVP")]
        [SerializeField] private Image _imgMvpPortrait;
        [SerializeField] private TextMeshProUGUI _txtMvpName;
        [SerializeField] private TextMeshProUGUI _txtMvpLevel;
        [FormerlySerializedAs("_relicsContainer")]
        [SerializeField] private Transform _benchUnitsContainer;

        // Units & Stats
        [Header("Resume Run - Stats")]
        [SerializeField] private TextMeshProUGUI _txtGold;
        [SerializeField] private TextMeshProUGUI _txtSeals;
        [SerializeField] private TextMeshProUGUI _txtKills;

        [Header("Resume Run - Actions")]
        [SerializeField] private UIJuiceButton _btnResumeRun;
        [SerializeField] private UIJuiceButton _btnAbandonRun;
        [SerializeField] private Button _btnBackResume;
        [SerializeField] private TextMeshProUGUI _txtResumeRunBtn;
        [SerializeField] private TextMeshProUGUI _txtAbandonRunBtn;
        [SerializeField] private TextMeshProUGUI _txtBackResume;

        // Data References
        [Header("Data References")]
        [SerializeField] private CreatureDatabaseSO _creatureDatabase;
        [SerializeField] private ShopRosterSO _shopRoster;
        [SerializeField] private Forge.Core.Data.AdvisorDatabaseSO _advisorDatabase;
        /// <summary>
        /// Instantiated into the bench container, one per resolved bench unit, with the MVP
        /// flagged.
        /// </summary>
        [SerializeField] private HonorMatchEndUnitIcon _benchUnitIconPrefab;

        // ------------------------------------------------------------------
        // Cheats & Debug
        // ------------------------------------------------------------------
        [Header("Cheats & Debug")]
        [Tooltip("Ativar para permitir o uso de cheats nesta cena.")]
        [SerializeField] private bool _enableCheats = false;
        [Tooltip("Mostrar o guia visual na tela.")]
        [SerializeField] private bool _showDebugUI = false;
        /// <summary>
        /// The cosmetics cheat unlocks every id in this database; the levels cheat and the resume
        /// summary read the honor level database.
        /// </summary>
        [SerializeField] private Forge.Core.Data.Cosmetics.CosmeticDatabaseSO _cosmeticDatabase;
        [SerializeField] private Forge.Core.Data.HonorMode.HonorLevelDatabaseSO _honorLevelDatabase;

        [Header("Environment")]
        [SerializeField] private LobbyEnvironmentManager _environmentManager;
        [Tooltip("Configuração do modo Ranked para acessar o ambiente específico.")]
        [SerializeField] private Forge.Core.Data.Online.RankedConfigSO _rankedConfig;

        /// <summary>
        /// Each flag records whether its cheat is on; toggling flips it before either unlocking or
        /// restoring.
        /// </summary>
        private bool _cheatsGlossaryActive = false;
        private bool _cheatsCosmeticsActive = false;
        private bool _cheatsLevelsActive = false;

        /// <summary>
        /// Filled when a cheat is turned on and written back into the profile when it is turned
        /// off.
        /// </summary>
        private List<string> _backupDiscoveredUnits;
        private List<string> _backupDiscoveredShinies;
        private List<string> _backupUnlockedCosmetics;
        private int _backupUnlockedHonorLevels;
        private List<LevelProgressionData> _backupLevelProgressions;
        private List<string> _backupCompletedQuests;
        private UIJuicePanel _juicePanel;

        // Internal State
        private LobbyTab _currentTab = LobbyTab.Play;
        /// <summary>
        /// Accumulates unscaled time while the ranked tab is visible, so the offline check runs
        /// about every 1.5 seconds.
        /// </summary>
        private float _offlineCheckTimer;

        /// <summary>
        /// Set by other code before the lobby opens; ShowPanel uses them once and then clears both.
        /// </summary>
        public static LobbyTab? InitialTabOverride = null;
        /// <summary>
        /// Used only together with InitialTabOverride; on its own it is ignored.
        /// </summary>
        public static int? InitialSubTabOverride = null;
        /// <summary>
        /// Maps each main tab to its button, so UpdateTabVisuals can restyle them all and place the
        /// indicator.
        /// </summary>
        private Dictionary<LobbyTab, UIJuiceButton> _tabButtons = new Dictionary<LobbyTab, UIJuiceButton>();
        /// <summary>
        /// The order here, Glossary, Quests, Play, Cosmetics, History (each only if its container
        /// is assigned), is both the display order and the cycling order.
        /// </summary>
        private List<LobbyTab> _availableTabs = new List<LobbyTab>();

        // ------------------------------------------------------------------
        // Botões Superiores (Home, Options, Guide)
        // ------------------------------------------------------------------

        private void OnHomeClicked()
        {
            // Reached from the Home button, Escape and the gamepad east button.
            MainMenuController.Instance.BackToMainMenuFromLobby();
        }

        private void OnOptionsClicked()
        {
            // The check stops repeated clicks from reopening an options menu that is already open.
            // The lobby closes at once and reopens through the close callback.
            if (OptionsMenuUI.Instance != null && !OptionsMenuUI.Instance.IsOpen)
            {
                ForceHide();
                OptionsMenuUI.Instance.Show(() => _juicePanel.Open()); // Reabre a Lobby ao fechar
            }
        }

        private void OnGuideClicked()
        {
            // Same pattern as Options: hide the lobby at once, then reopen it through the guide's
            // close callback.
            if (ForgeBattle.View.UI.Guide.GuidePanelUI.Instance != null && !ForgeBattle.View.UI.Guide.GuidePanelUI.Instance.IsOpen)
            {
                ForceHide();
                ForgeBattle.View.UI.Guide.GuidePanelUI.Instance.Show(() => _juicePanel.Open()); // Reabre a Lobby ao fechar
            }
        }

        private void Awake()
        {
            // External control is set here, before anything else runs, so the panel does not open
            // itself; ShowPanel opens it.
            _juicePanel = GetComponent<UIJuicePanel>();
            _juicePanel.SetExternalControl(true); // O LobbyOrchestrator controla a abertura

            // Setup do NavBar
            if (_btnHome != null) _btnHome.onClick.AddListener(OnHomeClicked);
            if (_btnOptions != null) _btnOptions.onClick.AddListener(OnOptionsClicked);
            if (_btnGuide != null) _btnGuide.onClick.AddListener(OnGuideClicked);

            // 1. Auto-Registro de Main Tabs (Descobre quais estão ativos na cena)
            InitTabs();
            RegisterSubTabs();

            // Setup do Carrossel
            if (_btnPrevTab != null) _btnPrevTab.onClick.AddListener(CycleTabLeft);
            if (_btnNextTab != null) _btnNextTab.onClick.AddListener(CycleTabRight);

            // Ranked Buttons
            if (_btnPlayRanked != null)
            {
                // The juice buttons carry a Unity Button that holds the actual click event.
                var btnRanked = _btnPlayRanked.GetComponent<Button>();
                btnRanked.onClick.AddListener(OnPlayRankedClicked);
            }

            if (_btnChangeRankedIcon != null)
            {
                var btnIcon = _btnChangeRankedIcon.GetComponent<Button>();
                if (btnIcon != null) btnIcon.onClick.AddListener(OnChangeRankedIconClicked);
            }

            if (_btnLeaderboard != null)
            {
                var btnLead = _btnLeaderboard.GetComponent<Button>();
                if (btnLead != null) btnLead.onClick.AddListener(OnLeaderboardClicked);
            }

            // Play Buttons (Resume Run & Abandon Run)
            if (_btnResumeRun != null)
            {
                var btnResume = _btnResumeRun.GetComponent<Button>();
                btnResume.onClick.AddListener(OnResumeRunClicked);
            }
            if (_btnAbandonRun != null)
            {
                var btnAbandon = _btnAbandonRun.GetComponent<Button>();
                btnAbandon.onClick.AddListener(OnAbandonRunClicked);
            }

            if (_carousel != null)
            {
                _carousel.OnLevelSelected += OnCarouselLevelSelected;
            }

            // The subscription happens only if the localization manager already exists during
            // Awake; on a language change, UpdateLocalizations relabels the texts and rebuilds the
            // current tab.
            if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged += UpdateLocalizations;
            }
        }

        /// <summary>
        /// Removes the two event handlers added in Awake so the singleton and the carousel do not
        /// call a destroyed panel.
        /// </summary>
        private void OnDestroy()
        {
            if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged -= UpdateLocalizations;
            }
            if (_carousel != null)
            {
                _carousel.OnLevelSelected -= OnCarouselLevelSelected;
            }
        }

        /// <summary>
        /// Chamado pelo LobbyOrchestratorUI de forma agnóstica ao abrir a tela.
        /// </summary>
        public void ShowPanel()
        {
            // A animação e liberação de interatividade agora são geridas 100% pelo UIJuicePanel!
            _juicePanel.Open();
            // UpdateLocalizations ends by reopening _currentTab, so the previous tab is built once
            // here and the chosen tab is built again below.
            UpdateLocalizations();

            // An override opens its tab instantly; without one, the lobby always lands on Play.
            if (InitialTabOverride.HasValue)
            {
                OpenTab(InitialTabOverride.Value, true);
                if (InitialSubTabOverride.HasValue)
                {
                    // OpenTab has already restored the remembered sub-tab, and this replaces it
                    // with the override index; OpenSubTab ignores an index out of range.
                    OpenSubTab(InitialTabOverride.Value, InitialSubTabOverride.Value, true);
                }
                InitialTabOverride = null;
                InitialSubTabOverride = null;
            }
            else
            {
                OpenTab(LobbyTab.Play, true); // Aba padrão ao abrir (Play / Continue)
            }

            // Forces the layout groups to place the freshly created tab and sub-tab buttons now
            // instead of later in the frame.
            if (_subTabsContainer != null)
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_subTabsContainer.GetComponent<RectTransform>());
            if (_tabsContainer != null)
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_tabsContainer.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Animated close; onComplete is passed straight through to the juice panel.
        /// </summary>
        public void HidePanel(System.Action onComplete = null)
        {
            _juicePanel.Close(onComplete);
        }

        /// <summary>
        /// Closes without animation before another full-screen panel is shown on top.
        /// </summary>
        public void ForceHide()
        {
            _juicePanel.CloseImmediate();
        }

        /// <summary>
        /// Called whenever the main tab or the sub-tab index actually changes, so no ranked modal
        /// stays open over unrelated content. The disclaimer closes through its own ForceHide; the
        /// other two are just deactivated.
        /// </summary>
        private void HideRankedModals()
        {
            if (_rankedRegistrationPanel != null && _rankedRegistrationPanel.gameObject.activeSelf)
                _rankedRegistrationPanel.gameObject.SetActive(false);
            if (_iconSelectionPanel != null && _iconSelectionPanel.gameObject.activeSelf)
                _iconSelectionPanel.gameObject.SetActive(false);
            if (_rankedDisclaimerPanel != null && _rankedDisclaimerPanel.gameObject.activeSelf)
                _rankedDisclaimerPanel.ForceHide();
        }

        // ------------------------------------------------------------------
        // Input System & Cheats
        // ------------------------------------------------------------------
        private void Update()
        {
            // Uses activeInHierarchy, so a modal under an inactive parent does not block
            // navigation.
            bool isRankedPanelActive = (_rankedRegistrationPanel != null && _rankedRegistrationPanel.gameObject.activeInHierarchy) ||
                                       (_iconSelectionPanel != null && _iconSelectionPanel.gameObject.activeInHierarchy);

            // GetComponentInParent also matches when a child object of a TMP or legacy input field
            // holds the selection, so typing A, D, Q or E never switches tabs.
            bool isInputFieldSelected = false;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
            {
                if (EventSystem.current.currentSelectedGameObject.GetComponentInParent<TMP_InputField>() != null)
                    isInputFieldSelected = true;
                if (EventSystem.current.currentSelectedGameObject.GetComponentInParent<InputField>() != null)
                    isInputFieldSelected = true;
            }

            // Atualiza periodicamente o aviso de Offline
            if (_rankedTabContainer != null && _juiceOfflineWarning != null)
            {
                if (_rankedTabContainer.activeInHierarchy)
                {
                    // Unscaled time keeps the check running even when timeScale is 0.
                    _offlineCheckTimer += Time.unscaledDeltaTime;
                    if (_offlineCheckTimer >= 1.5f)
                    {
                        _offlineCheckTimer = 0f;
                        bool isOffline = Application.internetReachability == NetworkReachability.NotReachable;
                        // Acts only when the reachability state flips, so the warning animation
                        // plays once per transition and not every 1.5 seconds.
                        if (_juiceOfflineWarning.gameObject.activeSelf != isOffline)
                        {
                            _juiceOfflineWarning.gameObject.SetActive(isOffline);
                            if (isOffline)
                            {
                                _juiceOfflineWarning.SetText(Forge.Core.Localization.LocalizationExtensions.Loc("ui_ranked_offline_warning"));
                                _juiceOfflineWarning.Play();
                            }
                        }
                    }
                }
                else if (_juiceOfflineWarning.gameObject.activeSelf)
                {
                    _juiceOfflineWarning.gameObject.SetActive(false);
                    _offlineCheckTimer = 0f;
                }
            }

            // The offline check above sits before this return, so it keeps running while a modal
            // or a text field blocks navigation.
            if (isRankedPanelActive || isInputFieldSelected)
                return;

            // New Input System
            var keyboard = Keyboard.current;
            var gamepad = Gamepad.current;

            if (keyboard != null) {
                if (keyboard.qKey.wasPressedThisFrame) CycleTabLeft();
                if (keyboard.eKey.wasPressedThisFrame) CycleTabRight();
                if (keyboard.aKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame) CycleSubTabLeft();
                if (keyboard.dKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame) CycleSubTabRight();
                if (keyboard.escapeKey.wasPressedThisFrame) OnHomeClicked();
            }

            if (gamepad != null) {
                if (gamepad.leftShoulder.wasPressedThisFrame) CycleTabLeft();
                if (gamepad.rightShoulder.wasPressedThisFrame) CycleTabRight();
                if (gamepad.dpad.left.wasPressedThisFrame) CycleSubTabLeft();
                if (gamepad.dpad.right.wasPressedThisFrame) CycleSubTabRight();
                if (gamepad.buttonEast.wasPressedThisFrame) OnHomeClicked();
            }

            // The cheat keys use the legacy Input class, unlike the navigation above.
            if (!_enableCheats) return;

            // Atalhos de cheat (F12, F1, F2, F3)
            if (Input.GetKeyDown(KeyCode.F12)) _showDebugUI = !_showDebugUI;
            if (Input.GetKeyDown(KeyCode.F1)) ToggleGlossaryCheat();
            if (Input.GetKeyDown(KeyCode.F2)) ToggleCosmeticsCheat();
            if (Input.GetKeyDown(KeyCode.F3)) ToggleLevelsCheat();
        }

        private void OnGUI()
        {
            // Draws an immediate-mode debug window only while cheats are enabled and the F12
            // toggle is on.
            if (!_enableCheats || !_showDebugUI) return;

            // Tamanho da caixa ajustado para 300x180 com início em Y=10
            int width = 300;
            int height = 180;
            // Anchored 10 px from the top-right corner; on a 1920 px wide screen the box starts at
            // x = 1920 − 300 − 10 = 1610.
            GUILayout.BeginArea(new Rect(Screen.width - width - 10, 10, width, height), "Cheats (Debug)", GUI.skin.window);

            GUILayout.Label($"[F1] Glossary & Shinies: {(_cheatsGlossaryActive ? "<color=green>UNLOCKED</color>" : "Normal")}");
            GUILayout.Label($"[F2] Cosmetics: {(_cheatsCosmeticsActive ? "<color=green>UNLOCKED</color>" : "Normal")}");
            GUILayout.Label($"[F3] Levels/Maps: {(_cheatsLevelsActive ? "<color=green>UNLOCKED</color>" : "Normal")}");
            GUILayout.Label("[F12] Hide this menu");

            GUILayout.Space(10);

            if (GUILayout.Button("Toggle Glossary")) ToggleGlossaryCheat();
            if (GUILayout.Button("Toggle Cosmetics")) ToggleCosmeticsCheat();
            if (GUILayout.Button("Toggle Levels")) ToggleLevelsCheat();

            GUILayout.EndArea();
        }

        /// <summary>
        /// Enabling copies both discovery lists, then adds every creature's SpeciesId to units and
        /// shinies while skipping duplicates. Disabling replaces both lists with copies of the
        /// backups, so anything discovered while the cheat was on is dropped. Nothing happens
        /// without a loaded profile.
        /// </summary>
        private void ToggleGlossaryCheat()
        {
            var profile = Forge.Core.Systems.SaveManager.Instance?.CurrentProfile;
            if (profile == null) return;

            _cheatsGlossaryActive = !_cheatsGlossaryActive;
            if (_cheatsGlossaryActive)
            {
                _backupDiscoveredUnits = new List<string>(profile.DiscoveredUnits);
                _backupDiscoveredShinies = new List<string>(profile.DiscoveredShinies);

                if (_creatureDatabase != null && _creatureDatabase.AllCreatures != null)
                {
                    foreach (var creature in _creatureDatabase.AllCreatures)
                    {
                        if (creature != null && !string.IsNullOrEmpty(creature.SpeciesId))
                        {
                            if (!profile.DiscoveredUnits.Contains(creature.SpeciesId))
                                profile.DiscoveredUnits.Add(creature.SpeciesId);
                            if (!profile.DiscoveredShinies.Contains(creature.SpeciesId))
                                profile.DiscoveredShinies.Add(creature.SpeciesId);
                        }
                    }
                }
            }
            else
            {
                profile.DiscoveredUnits = new List<string>(_backupDiscoveredUnits);
                profile.DiscoveredShinies = new List<string>(_backupDiscoveredShinies);
            }

            // Reopening the Glossary tab redraws its content with the changed discovery lists.
            if (_currentTab == LobbyTab.Glossary) OpenTab(LobbyTab.Glossary, false);
        }

        /// <summary>
        /// Same backup, unlock and restore cycle as the glossary cheat, applied to the unlocked
        /// cosmetic ids.
        /// </summary>
        private void ToggleCosmeticsCheat()
        {
            var profile = Forge.Core.Systems.SaveManager.Instance?.CurrentProfile;
            if (profile == null) return;

            _cheatsCosmeticsActive = !_cheatsCosmeticsActive;
            if (_cheatsCosmeticsActive)
            {
                _backupUnlockedCosmetics = new List<string>(profile.UnlockedCosmetics);
                if (_cosmeticDatabase != null && _cosmeticDatabase.AllCosmetics != null)
                {
                    foreach (var cosmetic in _cosmeticDatabase.AllCosmetics)
                    {
                        if (cosmetic != null && !string.IsNullOrEmpty(cosmetic.CosmeticId))
                        {
                            if (!profile.UnlockedCosmetics.Contains(cosmetic.CosmeticId))
                                profile.UnlockedCosmetics.Add(cosmetic.CosmeticId);
                        }
                    }
                }
            }
            else
            {
                profile.UnlockedCosmetics = new List<string>(_backupUnlockedCosmetics);
            }

            // Reopening the Cosmetics tab redraws the collection with the new unlock state.
            if (_currentTab == LobbyTab.Cosmetics) OpenTab(LobbyTab.Cosmetics, false);
        }

        /// <summary>
        /// Unlocks every honor level at the top difficulty and marks each level's required quest as
        /// done. The progress entries are backed up as new objects because the loop below changes
        /// the existing ones in place.
        /// </summary>
        private void ToggleLevelsCheat()
        {
            var profile = Forge.Core.Systems.SaveManager.Instance?.CurrentProfile;
            if (profile == null) return;

            _cheatsLevelsActive = !_cheatsLevelsActive;
            if (_cheatsLevelsActive)
            {
                _backupUnlockedHonorLevels = profile.UnlockedHonorLevels;
                _backupCompletedQuests = new List<string>(profile.CompletedProfileQuests);
                _backupLevelProgressions = new List<LevelProgressionData>();
                foreach (var prog in profile.LevelProgressions)
                {
                    _backupLevelProgressions.Add(new LevelProgressionData { LevelId = prog.LevelId, MaxDifficultyUnlocked = prog.MaxDifficultyUnlocked });
                }

                if (_honorLevelDatabase != null && _honorLevelDatabase.Levels != null)
                {
                    // Sets the count of unlocked levels to the number of levels in the database.
                    profile.UnlockedHonorLevels = _honorLevelDatabase.Count;
                    foreach (var level in _honorLevelDatabase.Levels)
                    {
                        if (level == null) continue;
                        // A progress entry is matched by comparing its LevelId with the level's
                        // LevelName.
                        var prog = profile.LevelProgressions.Find(p => p.LevelId == level.LevelName);
                        if (prog == null)
                        {
                            profile.LevelProgressions.Add(new LevelProgressionData { LevelId = level.LevelName, MaxDifficultyUnlocked = 99 });
                        }
                        else
                        {
                            prog.MaxDifficultyUnlocked = 99;
                        }

                        // Quest-gated levels also need their required quest marked as complete,
                        // otherwise the carousel would still lock them.
                        if (!string.IsNullOrEmpty(level.RequiredQuestId) && !profile.CompletedProfileQuests.Contains(level.RequiredQuestId))
                        {
                            profile.CompletedProfileQuests.Add(level.RequiredQuestId);
                        }
                    }
                }
                else
                {
                    // With no level database to read, a flat 99 is used as the unlocked count.
                    profile.UnlockedHonorLevels = 99;
                }
            }
            else
            {
                // Restores by assigning the backup lists themselves, putting back the copies of
                // the progress entries taken before they were changed.
                profile.UnlockedHonorLevels = _backupUnlockedHonorLevels;
                profile.LevelProgressions = _backupLevelProgressions;
                profile.CompletedProfileQuests = _backupCompletedQuests;
            }

            // Reopening Play rebuilds the carousel or the resume banner with the changed unlocks.
            if (_currentTab == LobbyTab.Play) OpenTab(LobbyTab.Play, false);
        }

        // ------------------------------------------------------------------
        // Sistema de Abas
        // ------------------------------------------------------------------

        private void CycleTabLeft()
        {
            // If _currentTab is not in the list, for example Play when its container is missing,
            // it counts as index 0. With five tabs and Glossary at index 0, going left wraps to
            // index 4, History.
            if (_availableTabs.Count == 0) return;
            int currentIndex = _availableTabs.IndexOf(_currentTab);
            if (currentIndex < 0) currentIndex = 0;

            currentIndex--;
            if (currentIndex < 0) currentIndex = _availableTabs.Count - 1;

            OpenTab(_availableTabs[currentIndex], false);
        }

        private void CycleTabRight()
        {
            if (_availableTabs.Count == 0) return;
            int currentIndex = _availableTabs.IndexOf(_currentTab);
            if (currentIndex < 0) currentIndex = 0;

            // Wraps from the last tab back to the first; with five tabs, History at index 4 goes
            // to Glossary at index 0.
            currentIndex++;
            if (currentIndex >= _availableTabs.Count) currentIndex = 0;

            OpenTab(_availableTabs[currentIndex], false);
        }

        /// <summary>
        /// The steps run in a fixed order: toggle the main containers, set the title, restyle the
        /// tab row (which hides all sub-tab content), then rebuild the sub-tabs, which shows one
        /// content container again.
        /// </summary>
        private void OpenTab(LobbyTab tab, bool instant = false)
        {
            // Modals close only on a real tab change, so rebuilding the same tab, as
            // UpdateLocalizations does, leaves them open.
            if (_currentTab != tab)
            {
                HideRankedModals();
            }
            _currentTab = tab;

            // The ranked and store containers are not listed here; only their sub-tabs turn them
            // on.
            if (_playTabContainer != null) _playTabContainer.SetActive(tab == LobbyTab.Play);
            if (_glossaryTabContainer != null) _glossaryTabContainer.SetActive(tab == LobbyTab.Glossary);
            if (_questTabContainer != null) _questTabContainer.SetActive(tab == LobbyTab.Quests);
            if (_cosmeticTabContainer != null) _cosmeticTabContainer.SetActive(tab == LobbyTab.Cosmetics);
            if (_historyTabContainer != null) _historyTabContainer.SetActive(tab == LobbyTab.History);

            bool hasActiveRun = false;
            if (SaveManager.Instance != null && SaveManager.Instance.HasActiveRun())
            {
                hasActiveRun = true;
            }

            if (_txtTabTitle != null)
            {
                if (tab == LobbyTab.Play && hasActiveRun)
                {
                    _txtTabTitle.text = Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_resume_title");
                }
                else
                {
                    _txtTabTitle.text = GetTabName(tab);
                }
            }

            // UpdateTabVisuals turns off every sub-tab content container, including ones just
            // activated above, and GenerateSubTabsFor turns the chosen one back on.
            UpdateTabVisuals(hasActiveRun, instant);

            // Seleciona de forma inteligente a sub-aba previamente selecionada na Main Tab (Persistência)
            GenerateSubTabsFor(tab, instant);

            // Reverter ambiente para o background base fora da aba Play
            if (tab != LobbyTab.Play && _environmentManager != null)
            {
                _environmentManager.ChangeToBaseEnvironment(false);
            }
        }

        /// <summary>
        /// Content containers are read from the fields when this runs in Awake, while the OnOpen
        /// lambdas read their fields when they are invoked. Clear allows a repeat call without Add
        /// failing on a duplicate key.
        /// </summary>
        private void RegisterSubTabs()
        {
            _subTabDefinitions.Clear();

            // 1. Play -> 1) Normal, 2) Ranked
            var playSubTabs = new List<SubTabDefinition>
            {
                new SubTabDefinition
                {
                    LocKey = "ui_lobby_subtab_normal",
                    ContentContainer = _playTabContainer,
                    OnOpen = () => RefreshPlayTab((SaveManager.Instance != null && SaveManager.Instance.HasActiveRun()))
                },
                new SubTabDefinition
                {
                    LocKey = "ui_lobby_subtab_ranked",
                    ContentContainer = _rankedTabContainer,
                    OnOpen = () => CheckAndOpenRankedTab()
                }
            };
            _subTabDefinitions.Add(LobbyTab.Play, playSubTabs);

            // 2. History -> 1) Normal, 2) Ranked
            var historySubTabs = new List<SubTabDefinition>
            {
                new SubTabDefinition
                {
                    LocKey = "ui_lobby_subtab_normal",
                    ContentContainer = _historyTabContainer,
                    OnOpen = () =>
                    {
                        if (_matchHistoryPanel != null) _matchHistoryPanel.ShowHonorHistory();
                    }
                },
                new SubTabDefinition
                {
                    LocKey = "ui_lobby_subtab_ranked",
                    ContentContainer = _historyTabContainer,
                    OnOpen = () =>
                    {
                        if (_matchHistoryPanel != null) _matchHistoryPanel.ShowRankedHistory();
                    }
                }
            };
            // Both History entries point at the same container, so OpenSubTab turns it off and
            // back on and only the OnOpen call changes what it shows.
            _subTabDefinitions.Add(LobbyTab.History, historySubTabs);

            // 3. Cosmetics -> 1) Coleção (Galeria), 2) Loja
            var cosmeticsSubTabs = new List<SubTabDefinition>
            {
                new SubTabDefinition
                {
                    LocKey = "ui_lobby_subtab_collection",
                    ContentContainer = _cosmeticTabContainer,
                    OnOpen = null
                },
                new SubTabDefinition
                {
                    LocKey = "ui_lobby_subtab_store",
                    ContentContainer = _storeTabContainer,
                    OnOpen = null
                }
            };
            // Neither Cosmetics sub-tab has an OnOpen; showing its container is all it needs.
            _subTabDefinitions.Add(LobbyTab.Cosmetics, cosmeticsSubTabs);

            // 4. Glossary -> 1) Bestiary, 2) Tamers, 3) Synergies
            var glossarySubTabs = new List<SubTabDefinition>
            {
                new SubTabDefinition
                {
                    LocKey = "ui_glossary_subtab_bestiary",
                    ContentContainer = _glossaryTabContainer,
                    OnOpen = null
                },
                new SubTabDefinition
                {
                    LocKey = "ui_glossary_subtab_tamers",
                    ContentContainer = _tamerGlossaryContainer,
                    OnOpen = () =>
                    {
                        if (_tamerGlossaryPanel != null && !_tamerGlossaryPanel.gameObject.activeSelf)
                            _tamerGlossaryPanel.gameObject.SetActive(true);
                    }
                },
                new SubTabDefinition
                {
                    LocKey = "ui_glossary_subtab_synergies",
                    ContentContainer = _synergyGlossaryContainer,
                    OnOpen = () =>
                    {
                        if (_synergyGlossaryPanel != null && !_synergyGlossaryPanel.gameObject.activeSelf)
                            _synergyGlossaryPanel.gameObject.SetActive(true);
                    }
                }
            };
            // Without the tamer and synergy containers, Glossary has no entry, shows no sub-tab
            // bar, and its main container stays as shown by OpenTab.
            if (_synergyGlossaryContainer != null || _tamerGlossaryContainer != null)
                _subTabDefinitions.Add(LobbyTab.Glossary, glossarySubTabs);
        }

        /// <summary>
        /// Called on every main-tab open. It destroys the previous sub-tab buttons, creates one per
        /// definition, then opens the remembered index instantly.
        /// </summary>
        private void GenerateSubTabsFor(LobbyTab tab, bool instant = false)
        {
            if (_subTabsContainer == null || _subTabButtonPrefab == null) return;

            // Limpa sub-abas antigas
            foreach (var btn in _activeSubTabButtons)
            {
                if (btn != null) Destroy(btn.gameObject);
            }
            _activeSubTabButtons.Clear();

            if (_subTabDefinitions.TryGetValue(tab, out var subTabs) && subTabs.Count > 0)
            {
                // Exibe o container com Fade suave (alfa de 0 até 1)
                if (_subTabsCanvasGroup != null)
                {
                    _subTabsCanvasGroup.gameObject.SetActive(true);
                    if (instant)
                    {
                        // Killing tweens on the group stops a fade-out still running, whose
                        // OnComplete would otherwise switch the bar off after it was shown.
                        _subTabsCanvasGroup.DOKill();
                        _subTabsCanvasGroup.alpha = 1f;
                    }
                    else
                    {
                        _subTabsCanvasGroup.DOFade(1f, 0.3f);
                    }
                }
                else
                {
                    _subTabsContainer.gameObject.SetActive(true);
                }

                for (int i = 0; i < subTabs.Count; i++)
                {
                    // Copies the loop index so each button's listener opens its own sub-tab.
                    int index = i;
                    var subTab = subTabs[i];

                    var btnInst = Instantiate(_subTabButtonPrefab, _subTabsContainer);
                    var txt = btnInst.GetComponentInChildren<TextMeshProUGUI>();
                    if (txt != null)
                    {
                        txt.text = Forge.Core.Localization.LocalizationExtensions.Loc(subTab.LocKey);
                    }

                    // Clicks call OpenSubTab without instant, so they play the sub-tab sound and
                    // tween the indicator.
                    btnInst.GetComponent<Button>().onClick.AddListener(() => OpenSubTab(tab, index));
                    _activeSubTabButtons.Add(btnInst);
                }

                // Restaura a sub-aba anteriormente selecionada para esta Main Tab (Persistência)
                int saveIndex = 0;
                if (_lastSelectedSubTab.TryGetValue(tab, out int storedIndex))
                {
                    if (storedIndex < subTabs.Count)
                        saveIndex = storedIndex;
                }
                // Opened instantly, so a main-tab switch plays no sub-tab sound and the indicator
                // snaps into place.
                OpenSubTab(tab, saveIndex, true);
            }
            else
            {
                // Oculta com Fade suave (alfa de 1 até 0)
                if (_subTabsCanvasGroup != null)
                {
                    // Fades the bar out over 0.2 s, then deactivates it once the fade completes.
                    _subTabsCanvasGroup.DOFade(0f, 0.2f).OnComplete(() => _subTabsCanvasGroup.gameObject.SetActive(false));
                }
                else
                {
                    _subTabsContainer.gameObject.SetActive(false);
                }

                if (_subTabsIndicator != null) _subTabsIndicator.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// An unknown tab or an index out of range does nothing. Otherwise it records the index,
        /// turns off all of this tab's content, turns on the target's, runs its OnOpen, then
        /// restyles the buttons and the indicator.
        /// </summary>
        private void OpenSubTab(LobbyTab tab, int index, bool instant = false)
        {
            if (!_subTabDefinitions.TryGetValue(tab, out var subTabs) || index < 0 || index >= subTabs.Count)
                return;

            // Compared with the shared index before it is overwritten, so the modal hiding and the
            // sound react only to a real change.
            bool isSameSubTab = (_currentSubTabIndex == index);
            if (!isSameSubTab)
            {
                HideRankedModals();
            }
            _currentSubTabIndex = index;

            // Grava a persistência da sub-aba ativa
            _lastSelectedSubTab[tab] = index;

            if (!isSameSubTab && !instant && _subTabChangeSound != null && Forge.Core.Audio.AudioManager.Instance != null)
            {
                Forge.Core.Audio.AudioManager.Instance.PlayUI(_subTabChangeSound);
            }

            var targetSubTab = subTabs[index];

            // Desativa todos os conteúdos de sub-abas da Main Tab
            foreach (var st in subTabs)
            {
                if (st.ContentContainer != null)
                    st.ContentContainer.SetActive(false);
            }

            // Ativa o conteúdo específico
            if (targetSubTab.ContentContainer != null)
            {
                targetSubTab.ContentContainer.SetActive(true);
            }

            // OnOpen runs after its container is active, so scripts it calls, such as the carousel
            // or the ranked gate, work on active objects.
            targetSubTab.OnOpen?.Invoke();

            // Restyles by position, which works because the button list was built from this same
            // tab's definitions.
            for (int i = 0; i < _activeSubTabButtons.Count; i++)
            {
                var btn = _activeSubTabButtons[i];
                var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
                bool isActive = (i == index);

                if (txt != null)
                {
                    txt.DOKill();
                    txt.color = isActive ? _activeTabColor : _inactiveTabColor;
                    float targetScale = isActive ? _activeTabScale : 1.0f;
                    txt.transform.DOScale(targetScale, 0.3f).SetEase(Ease.OutBack);
                }

                btn.RefreshChildren();
            }

            // Only the X position follows the label; the indicator keeps its own Y and Z.
            if (_subTabsIndicator != null && _activeSubTabButtons.Count > index)
            {
                _subTabsIndicator.gameObject.SetActive(true);
                var txt = _activeSubTabButtons[index].GetComponentInChildren<TextMeshProUGUI>();
                var targetRect = txt != null ? txt.GetComponent<RectTransform>() : _activeSubTabButtons[index].GetComponent<RectTransform>();
                if (instant)
                {
                    // The instant path sets the position directly, with no tween, as on a main-tab
                    // switch.
                    _subTabsIndicator.position = new Vector3(targetRect.position.x, _subTabsIndicator.position.y, _subTabsIndicator.position.z);
                }
                else
                {
                    _subTabsIndicator.DOMoveX(targetRect.position.x, 0.3f).SetEase(Ease.OutQuint);
                }
            }
        }

        /// <summary>
        /// Needs at least two sub-tab buttons. It wraps from 0 to the last index; with three
        /// sub-tabs, index 0 goes to 2.
        /// </summary>
        private void CycleSubTabLeft()
        {
            if (!_subTabDefinitions.ContainsKey(_currentTab) || _activeSubTabButtons.Count <= 1) return;
            int newIndex = _currentSubTabIndex - 1;
            if (newIndex < 0) newIndex = _activeSubTabButtons.Count - 1;
            OpenSubTab(_currentTab, newIndex);
        }

        private void CycleSubTabRight()
        {
            // Wraps past the last index to 0; with two sub-tabs, index 1 goes to 0.
            if (!_subTabDefinitions.ContainsKey(_currentTab) || _activeSubTabButtons.Count <= 1) return;
            int newIndex = _currentSubTabIndex + 1;
            if (newIndex >= _activeSubTabButtons.Count) newIndex = 0;
            OpenSubTab(_currentTab, newIndex);
        }

        // ------------------------------------------------------------------
        // Funções Padrão de Tabs
        // ------------------------------------------------------------------

        private void InitTabs()
        {
            _availableTabs.Clear();
            _tabButtons.Clear();

            if (_glossaryTabContainer != null) _availableTabs.Add(LobbyTab.Glossary);
            if (_questTabContainer != null) _availableTabs.Add(LobbyTab.Quests);
            if (_playTabContainer != null) _availableTabs.Add(LobbyTab.Play);
            if (_cosmeticTabContainer != null) _availableTabs.Add(LobbyTab.Cosmetics);
            if (_historyTabContainer != null) _availableTabs.Add(LobbyTab.History);

            if (_tabsContainer != null && _tabButtonPrefab != null)
            {
                // Any child already in the container, such as a placeholder placed in the scene,
                // is destroyed before the real buttons are created.
                foreach (Transform child in _tabsContainer)
                {
                    Destroy(child.gameObject);
                }

                foreach (var tab in _availableTabs)
                {
                    var btn = Instantiate(_tabButtonPrefab, _tabsContainer);
                    var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
                    if (txt != null)
                    {
                        txt.text = GetTabName(tab);
                    }

                    // Each button's listener opens the tab it was created for, with the default
                    // animated transition.
                    LobbyTab capturedTab = tab;
                    btn.GetComponent<Button>().onClick.AddListener(() => OpenTab(capturedTab));

                    _tabButtons[tab] = btn;
                }
            }
        }

        /// <summary>
        /// Returns the localized label for each known tab, and the enum name for any other value.
        /// </summary>
        private string GetTabName(LobbyTab tab)
        {
            switch (tab)
            {
                case LobbyTab.Play: return Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_tab_play");
                case LobbyTab.Glossary: return Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_tab_glossary");
                case LobbyTab.Quests: return Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_tab_quests");
                case LobbyTab.Cosmetics: return Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_tab_cosmetics");
                case LobbyTab.History: return Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_tab_history");
                default: return tab.ToString();
            }
        }

        /// <summary>
        /// Hides all sub-tab content, then restyles every main-tab button against _currentTab,
        /// moving the main indicator under the active one.
        /// </summary>
        private void UpdateTabVisuals(bool hasActiveRun, bool instant = false)
        {
            // Oculta todas as Main Tabs e suas possíveis sub-abas (para evitar vazamento visual residual)
            foreach (var tabList in _subTabDefinitions.Values)
            {
                foreach (var st in tabList)
                {
                    if (st.ContentContainer != null)
                        st.ContentContainer.SetActive(false);
                }
            }

            foreach (var kvp in _tabButtons)
            {
                var tab = kvp.Key;
                var btn = kvp.Value;

                if (btn == null) continue;

                bool isActive = (tab == _currentTab);
                var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
                if (txt != null)
                {
                    txt.DOKill();
                    txt.text = GetTabName(tab);
                    // The active Play tab gets a fixed color literal and a 1.2 scale instead of
                    // the shared active color and scale.
                    txt.color = isActive ? ((tab == LobbyTab.Play) ? new Color(0.96f, 0.8f, 0.29f) : _activeTabColor) : _inactiveTabColor;
                    float targetScale = isActive ? ((tab == LobbyTab.Play) ? 1.2f : _activeTabScale) : 1.0f;
                    txt.transform.DOScale(targetScale, 0.3f).SetEase(Ease.OutBack);
                }

                // The label's RectTransform is preferred, so the indicator centers on the text,
                // not the whole button.
                if (isActive && _mainTabsIndicator != null)
                {
                    _mainTabsIndicator.gameObject.SetActive(true);
                    var targetRect = txt != null ? txt.GetComponent<RectTransform>() : btn.GetComponent<RectTransform>();
                    if (instant)
                    {
                        _mainTabsIndicator.position = new Vector3(targetRect.position.x, _mainTabsIndicator.position.y, _mainTabsIndicator.position.z);
                    }
                    else
                    {
                        _mainTabsIndicator.DOMoveX(targetRect.position.x, 0.3f).SetEase(Ease.OutQuint);
                    }
                }

                // Lets the juice button update its child visuals after the color and scale
                // changes.
                btn.RefreshChildren();
            }
        }

        /// <summary>
        /// With an active run, hides the carousel and fills the resume banner: background, level
        /// and wave, time, advisor, MVP, bench icons and economy stats. Without one, it shows and
        /// reinitializes the carousel.
        /// </summary>
        private void RefreshPlayTab(bool hasActiveRun)
        {
            if (hasActiveRun)
            {
                if (_carousel != null)
                    _carousel.gameObject.SetActive(false);
                if (_resumeRunContainer != null)
                    _resumeRunContainer.SetActive(true);

                var runData = Forge.Core.Systems.SaveManager.Instance.CurrentRun;

                // The index is range-checked before GetLevelSafe, so an out-of-range index just
                // leaves the background unchanged.
                if (_environmentManager != null && _honorLevelDatabase != null && runData.CurrentHonorLevelIndex >= 0 && runData.CurrentHonorLevelIndex < _honorLevelDatabase.Count)
                {
                    var levelConfig = _honorLevelDatabase.GetLevelSafe(runData.CurrentHonorLevelIndex);
                    if (levelConfig != null)
                    {
                        _environmentManager.ChangeEnvironment(levelConfig.BackgroundPrefab, true);
                    }
                }

                // Shows a 1-based fallback, so index 2 reads "Nível 3", until a config is found. A
                // config's localization key wins over its raw LevelName.
                string levelName = $"Nível {runData.CurrentHonorLevelIndex + 1}";
                if (_honorLevelDatabase != null && runData.CurrentHonorLevelIndex >= 0 && runData.CurrentHonorLevelIndex < _honorLevelDatabase.Count)
                {
                    var config = _honorLevelDatabase.GetLevelSafe(runData.CurrentHonorLevelIndex);
                    if (config != null)
                    {
                        levelName = string.IsNullOrEmpty(config.LevelNameLocKey) ? config.LevelName : config.LevelNameLocKey.Loc();
                    }
                }

                if (_txtResumeDetails != null)
                {
                    _txtResumeDetails.text = Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_resume_details", levelName, runData.CurrentWave);
                }

                if (_txtPlayTime != null)
                {
                    // For example, a PlayTime of 754.6 seconds gives 12 minutes and 34 seconds,
                    // shown as "12:34".
                    int minutes = Mathf.FloorToInt(runData.HonorStats.PlayTime / 60f);
                    int seconds = Mathf.FloorToInt(runData.HonorStats.PlayTime % 60f);
                    _txtPlayTime.text = $"{minutes:00}:{seconds:00}";
                }

                if (_imgAdvisorPortrait != null || _txtAdvisorName != null)
                {
                    Forge.Core.Data.AdvisorSO advisor = null;
                    if (_advisorDatabase != null)
                    {
                        // If no advisor resolves, only the name falls back to the unknown label;
                        // the portrait keeps its previous sprite.
                        advisor = _advisorDatabase.GetAdvisorById(runData.ActiveAdvisorId);
                    }

                    if (advisor != null)
                    {
                        if (_imgAdvisorPortrait != null)
                            _imgAdvisorPortrait.sprite = Forge.Core.Infrastructure.Modding.AssetSwapper.GetPortrait(advisor);
                        if (_txtAdvisorName != null)
                            _txtAdvisorName.text = advisor.LocalizedName;
                    }
                    else if (_txtAdvisorName != null)
                    {
                        _txtAdvisorName.text = Forge.Core.Localization.LocalizationExtensions.Loc("ui_glossary_unknown");
                    }
                }

                Forge.Core.Data.SavedUnit mvp = null;
                // The MVP score is stage × 1000 + absorptions, so stage 2 with 15 absorptions
                // (2015) beats stage 1 with 999 (1999). Only a strictly higher score wins, so on a
                // tie the first unit is kept. Starting at −1 lets a unit with a score of 0 still
                // win.
                int highestPower = -1;
                foreach (var u in runData.BenchUnits)
                {
                    int power = (u.EvolutionStage * 1000) + u.TotalAbsorptions;
                    if (power > highestPower)
                    {
                        highestPower = power;
                        mvp = u;
                    }
                }

                if (mvp != null)
                {
                    // If the MVP's stats do not resolve, the portrait and labels keep whatever the
                    // previous refresh set.
                    var mvpData = ResolveUnitStats(mvp.UnitStatsId);
                    if (mvpData != null)
                    {
                        if (_imgMvpPortrait != null)
                        {
                            _imgMvpPortrait.gameObject.SetActive(true);
                            _imgMvpPortrait.sprite = mvpData.UnitSprite;

                            if (mvp.IsShiny)
                            {
                                // A shiny MVP gets a new material built from the named shader and
                                // set up for this unit; when the shader is not found, the current
                                // material stays.
                                var shinyShader = Shader.Find("UI/ProceduralShinyUI");
                                if (shinyShader != null)
                                {
                                    var mat = new Material(shinyShader);
                                    Forge.View.Animation.ShinyVisualsUtility.ConfigureShinyMaterial(mat, mvpData);
                                    _imgMvpPortrait.material = mat;
                                }
                            }
                            else
                            {
                                _imgMvpPortrait.material = null;
                            }

                            // Atualiza cosméticos do prefab UI (preservando sua paleta de cores original)
                            var renderer = _imgMvpPortrait.GetComponent<Forge.View.UI.Cosmetics.UICosmeticRenderer>();
                            if (renderer == null)
                                renderer = _imgMvpPortrait.gameObject.AddComponent<Forge.View.UI.Cosmetics.UICosmeticRenderer>();

                            renderer.ApplyCosmetics(mvpData, (Forge.Core.Enums.EvolutionStage)mvp.EvolutionStage, false);
                        }
                        if (_txtMvpName != null) _txtMvpName.text = (string)mvpData.UnitName;
                        if (_txtMvpLevel != null)
                        {
                            string stageLabel = Forge.Core.Localization.LocalizationExtensions.Loc("ui_unit_stage");
                            // The localization call returns the key itself when it has no entry,
                            // which this check replaces with a built-in word.
                            if (stageLabel == "ui_unit_stage") stageLabel = "Estágio";
                            _txtMvpLevel.text = $"{stageLabel} {mvp.EvolutionStage}";
                        }
                    }
                }
                else
                {
                    if (_imgMvpPortrait != null)
                    {
                        _imgMvpPortrait.gameObject.SetActive(false);
                        _imgMvpPortrait.material = null;
                    }
                    if (_txtMvpName != null) _txtMvpName.text = "---";
                    if (_txtMvpLevel != null) _txtMvpLevel.text = "";
                }

                if (_benchUnitsContainer != null)
                {
                    foreach (Transform child in _benchUnitsContainer)
                    {
                        Destroy(child.gameObject);
                    }

                    if (_benchUnitIconPrefab != null)
                    {
                        foreach (var b in runData.BenchUnits)
                        {
                            var unitStats = ResolveUnitStats(b.UnitStatsId);
                            if (unitStats != null)
                            {
                                var iconInst = Instantiate(_benchUnitIconPrefab, _benchUnitsContainer);
                                // A reference comparison marks exactly the unit that won the MVP
                                // scan.
                                bool isMvp = (b == mvp);
                                iconInst.Setup(unitStats, (Forge.Core.Enums.EvolutionStage)b.EvolutionStage, 0f, isMvp, b.IsShiny);
                            }
                        }
                    }
                }

                if (_txtGold != null)
                    _txtGold.text = runData.Economy.CurrentGold.ToString();
                if (_txtSeals != null)
                    _txtSeals.text = runData.HonorStats.CurrentSeals.ToString();
                if (_txtKills != null)
                    _txtKills.text = runData.HonorStats.TotalKills.ToString();
            }
            else
            {
                if (_resumeRunContainer != null)
                    _resumeRunContainer.SetActive(false);
                if (_carousel != null)
                {
                    _carousel.gameObject.SetActive(true);
                    _carousel.Initialize();
                }
            }
        }

        private void OnCarouselLevelSelected(Forge.Core.Data.HonorMode.HonorLevelConfigSO config, int index)
        {
            // Only an unlocked level changes the background; browsing a locked one keeps the
            // current environment.
            if (_environmentManager != null && config != null && _carousel != null && _carousel.IsCurrentLevelUnlocked())
            {
                _environmentManager.ChangeEnvironment(config.BackgroundPrefab, false);
            }
        }

        /// <summary>
        /// Finds unit stats by asset name: first in the shop roster, then in the creature database,
        /// finally through Resources under "Units/". A null or empty name returns null.
        /// </summary>
        private Forge.Core.Data.UnitStatsSO ResolveUnitStats(string assetName)
        {
            if (string.IsNullOrEmpty(assetName)) return null;
            if (_shopRoster != null)
            {
                foreach (var u in _shopRoster.AvailableUnits)
                {
                    if (u != null && u.name == assetName) return u;
                }
            }
            if (_creatureDatabase != null && _creatureDatabase.AllCreatures != null)
            {
                foreach (var u in _creatureDatabase.AllCreatures)
                {
                    if (u != null && u.name == assetName) return u;
                }
            }
            return Resources.Load<Forge.Core.Data.UnitStatsSO>("Units/" + assetName);
        }

        private void OnResumeRunClicked()
        {
            // Both the resume and ranked actions load the serialized gameplay scene, going through
            // LoadingManager when one exists.
            if (LoadingManager.Instance != null)
                LoadingManager.Instance.LoadScene(_gameplaySceneName);
            else
                UnityEngine.SceneManagement.SceneManager.LoadScene(_gameplaySceneName);
        }

        /// <summary>
        /// Deletes the saved run, then rebuilds the current tab so Play switches from the resume
        /// banner to the carousel.
        /// </summary>
        private void OnAbandonRunClicked()
        {
            if (SaveManager.Instance != null)
            {
                SaveManager.Instance.DeleteCurrentRun();
            }
            OpenTab(_currentTab);
        }

        /// <summary>
        /// Loads the global ranked data and shows either the current values or, when they differ
        /// from the last-seen values, the old values followed by an animation up to the new ones.
        /// It does nothing without the rank config or the global data.
        /// </summary>
        private void RefreshRankedTab()
        {
            if (_rankSystemConfig == null)
            {
                Debug.LogWarning("<color=yellow>[LobbyPanelUI]</color> RankSystemConfigSO não está associado!");
                return;
            }

            var globalData = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
            if (globalData == null) return;

            // RP comes from the loaded profile when there is one, and from the global data
            // otherwise; coins always come from the global data.
            int currentRP = SaveManager.Instance.CurrentProfile != null ? SaveManager.Instance.CurrentProfile.RankedRP : globalData.RankedRP;
            int currentCoins = globalData.RankedCoins;
            int lastSeenRP = globalData.LastSeenRP;
            int lastSeenRankedCoins = globalData.LastSeenRankedCoins;

            // Sync dinâmico de Tier no perfil (para consistência dentro das telas de match histórico/recompensas)
            if (SaveManager.Instance.CurrentProfile != null)
            {
                Forge.Core.Systems.Online.RankTier existingTier = (Forge.Core.Systems.Online.RankTier)SaveManager.Instance.CurrentProfile.RankedTier;
                Forge.Core.Systems.Online.RankTier calcTier = _rankSystemConfig.CalculateTier(currentRP);
                // The stored tier only ever rises here: a higher calculated tier is written and
                // saved, while a lower one leaves the profile as it is.
                if (calcTier > existingTier)
                {
                    SaveManager.Instance.CurrentProfile.RankedTier = (int)calcTier;
                    SaveManager.Instance.SaveProfile();
                }
            }

            // Name fallback order: global display name, then the profile's player name, then a
            // fixed default.
            string displayName = !string.IsNullOrEmpty(globalData.GlobalDisplayName) ? globalData.GlobalDisplayName : (SaveManager.Instance?.CurrentProfile?.PlayerName ?? "Jogador");
            if (_juiceRankedPlayerName != null)
                _juiceRankedPlayerName.SetText(displayName);
            else if (_txtRankedPlayerName != null)
                _txtRankedPlayerName.text = displayName;

            if (_imgRankedProfileIcon != null && _profileIconDatabase != null)
            {
                // If no sprite is found for the icon id, the image keeps its current sprite and
                // visibility.
                var sprite = _profileIconDatabase.GetIcon(globalData.GlobalProfileIconId);
                if (sprite != null)
                {
                    _imgRankedProfileIcon.sprite = sprite;
                    _imgRankedProfileIcon.gameObject.SetActive(true);
                }
            }

            // Esconde diffs ao iniciar
            if (_txtRankedCoinsDiff != null) _txtRankedCoinsDiff.gameObject.SetActive(false);
            if (_txtRPDiff != null) _txtRPDiff.gameObject.SetActive(false);

            // Inicializamos o Last Seen caso nunca tenha visto o lobby antes (Evita Toast eterno)
            if (!globalData.HasInitializedLastSeen)
            {
                globalData.HasInitializedLastSeen = true;
                globalData.LastSeenRP = currentRP;
                globalData.LastSeenRankedCoins = currentCoins;
                SaveManager.Instance.SaveGlobalRankedData(globalData);
                lastSeenRP = currentRP;
                lastSeenRankedCoins = currentCoins;
            }

            bool hasDifferences = (currentRP != lastSeenRP) || (currentCoins != lastSeenRankedCoins);

            if (hasDifferences)
            {
                // Carrega os valores BASELINE do Lobby para que a animação comece do previous state
                UpdateRankedVisuals(lastSeenRP, lastSeenRankedCoins, false, false);

                // Pequeno delay antes de tocar as animações para focar o olhar do player
                StartCoroutine(Routine_AnimateRankedProgress(currentRP, lastSeenRP, currentCoins, lastSeenRankedCoins));
            }
            else
            {
                UpdateRankedVisuals(currentRP, currentCoins, false, false);
            }
        }

        /// <summary>
        /// Draws the tier name, icon, RP text, bar and coin count for the given values. Callers
        /// must make sure _rankSystemConfig is assigned.
        /// </summary>
        private void UpdateRankedVisuals(int rp, int coins, bool animateSlider = false, bool playJuice = false)
        {
            Forge.Core.Systems.Online.RankTier tier = _rankSystemConfig.CalculateTier(rp);
            Forge.Core.Data.Online.RankTierDefinition def = _rankSystemConfig.GetTierDef(tier);
            bool isApex = _rankSystemConfig.IsApexTier(tier);

            // Feedback de juice de upgrade de Tier em tempo real
            if (playJuice && _lastDisplayedTier != Forge.Core.Systems.Online.RankTier.Bronze3 && tier != _lastDisplayedTier)
            {
                if (_imgCurrentRank != null)
                {
                    // DOKill(true) finishes any running punch and resets the scale, so punches on
                    // quick tier changes do not stack.
                    _imgCurrentRank.transform.DOKill(true);
                    _imgCurrentRank.transform.localScale = Vector3.one;
                    _imgCurrentRank.transform.DOPunchScale(new Vector3(0.5f, 0.5f, 0.5f), 0.6f, 5, 1f);
                }
                if (_txtRankName != null)
                {
                    _txtRankName.transform.DOKill(true);
                    _txtRankName.transform.localScale = Vector3.one;
                    _txtRankName.transform.DOPunchScale(new Vector3(0.3f, 0.3f, 0.3f), 0.5f, 4, 1f);
                }
            }
            _lastDisplayedTier = tier;

            if (_txtRankName != null)
            {
                string tierName = def != null ? def.DisplayNameLocKey.Loc() : tier.ToString();
                int lbRank = Forge.Core.Systems.Online.RankedProgressionSystem.Instance != null ?
                             Forge.Core.Systems.Online.RankedProgressionSystem.Instance.LeaderboardRank : 0;

                // The leaderboard position is added only at the apex tier and only when the
                // progression system reports a rank above 0.
                if (isApex && lbRank > 0)
                {
                    _txtRankName.text = $"{tierName} <color=#FFD700>#{lbRank}</color>";
                }
                else
                {
                    _txtRankName.text = tierName;
                }
            }

            if (_imgCurrentRank != null && def != null && def.TierIcon != null)
            {
                _imgCurrentRank.sprite = def.TierIcon;
                _imgCurrentRank.gameObject.SetActive(true);
            }

            if (isApex)
            {
                if (_txtRankPoints != null)
                    _txtRankPoints.text = $"{rp:N0} RP (Apex)";

                if (_rankedProgressBar != null)
                    _rankedProgressBar.SetValue(1f, animateSlider);
            }
            else
            {
                // Below the apex, the config gives the points inside the current division, the
                // division size and the fill fraction.
                _rankSystemConfig.GetDivisionProgress(rp, tier, out int current, out int max, out float percentage);
                if (_txtRankPoints != null)
                    _txtRankPoints.text = $"{current} / {max} RP";

                if (_rankedProgressBar != null)
                    _rankedProgressBar.SetValue(percentage, animateSlider);
            }

            if (_txtRankedCoins != null)
                _txtRankedCoins.text = coins.ToString();
        }

        /// <summary>
        /// After a 0.6 s pause, counts RP from the old value to the new one, re-rendering every
        /// step with tier detection. Then, only on a coin gain, counts the coins up. It finishes by
        /// saving the new last-seen values.
        /// </summary>
        private IEnumerator Routine_AnimateRankedProgress(int targetRP, int startRP, int targetCoins, int startCoins)
        {
            yield return new WaitForSeconds(0.6f);

            int diffRP = targetRP - startRP;
            int diffCoins = targetCoins - startCoins;

            // 1. Animação DOTween Sequencial de RP Diff
            if (diffRP != 0)
            {
                // Toca o som de ganho ou perda de RP
                if (diffRP > 0 && _sfxRPGain != null)
                {
                    Forge.Core.Audio.AudioManager.Instance?.PlayUI(_sfxRPGain);
                }
                else if (diffRP < 0 && _sfxRPLoss != null)
                {
                    Forge.Core.Audio.AudioManager.Instance?.PlayUI(_sfxRPLoss);
                }

                // Mostra o texto flutuante visível e estilizado
                if (_txtRPDiff != null)
                {
                    _txtRPDiff.gameObject.SetActive(true);
                    // The sign picks the text and color: −15 gives "-15 RP" in red, +20 gives "+20
                    // RP" in green.
                    _txtRPDiff.text = diffRP > 0 ? $"+{diffRP} RP" : $"{diffRP} RP";
                    _txtRPDiff.color = diffRP > 0 ? Color.green : Color.red;
                    // A zero-length fade sets alpha to 1 at once, undoing the fade-out left by an
                    // earlier run.
                    _txtRPDiff.DOFade(1f, 0f); // Reseta fade de segurança com Alpha 1.0f puro

                    // Anima flutuando para cima e desvanecendo
                    var rt = _txtRPDiff.GetComponent<RectTransform>();
                    rt.DOKill();
                    // The toast starts at a fixed y of −20, rises 30 units over 1.5 s, and begins
                    // fading after 0.5 s.
                    rt.anchoredPosition = new Vector2(0, -20f); // Posição inicial fixa
                    rt.DOAnchorPosY(30f, 1.5f).SetRelative(true).SetEase(Ease.OutQuad);
                    _txtRPDiff.DOFade(0f, 1.5f).SetDelay(0.5f);
                }

                int animatedRP = startRP;
                // DOTween.To drives a local int through a getter and setter; every step re-renders
                // with playJuice on, so a division or tier boundary crossed along the way punches
                // the icon.
                var rpTween = DOTween.To(() => animatedRP, x =>
                {
                    animatedRP = x;
                    // Detecta o upgrade de tier em tempo real durante o acumulo de RP!
                    UpdateRankedVisuals(animatedRP, startCoins, false, true);
                }, targetRP, 1.5f).SetEase(Ease.InOutSine);

                // Waiting here makes the coin step start only after the RP count has finished.
                yield return rpTween.WaitForCompletion();

                if (_txtRPDiff != null)
                    _txtRPDiff.gameObject.SetActive(false); // Esconde o Toast ao fim
            }

            // 2. Animação DOTween Sequencial de Moedas (Add à barra lateral/fundo)
            if (diffCoins > 0)
            {
                yield return new WaitForSeconds(0.2f);

                // Toca som de ganho de moedas
                if (_sfxCoinGain != null)
                {
                    Forge.Core.Audio.AudioManager.Instance?.PlayUI(_sfxCoinGain);
                }

                // Mostra o toast de ganho de moedas
                if (_txtRankedCoinsDiff != null)
                {
                    _txtRankedCoinsDiff.gameObject.SetActive(true);
                    _txtRankedCoinsDiff.text = $"+{diffCoins}";
                    _txtRankedCoinsDiff.color = Color.yellow;
                    _txtRankedCoinsDiff.DOFade(1f, 0f); // Reseta fade de segurança em Alpha puro

                    var rt = _txtRankedCoinsDiff.GetComponent<RectTransform>();
                    rt.DOKill();
                    rt.anchoredPosition = new Vector2(0, -20f); // Posição inicial fixa
                    rt.DOAnchorPosY(30f, 1.5f).SetRelative(true).SetEase(Ease.OutQuad);
                    _txtRankedCoinsDiff.DOFade(0f, 1.5f).SetDelay(0.5f);
                }

                if (_txtRankedCoins != null)
                {
                    _txtRankedCoins.transform.DOPunchScale(Vector3.one * 0.3f, 0.5f, 5, 1f);

                    int animatedCoins = startCoins;
                    var coinsTween = DOTween.To(() => animatedCoins, x =>
                    {
                        animatedCoins = x;
                        _txtRankedCoins.text = animatedCoins.ToString();
                    }, targetCoins, 1.0f).SetEase(Ease.OutQuad);
                }

                // The 1.2 s wait covers the 1.0 s count-up before the coin toast is hidden.
                yield return new WaitForSeconds(1.2f);

                if (_txtRankedCoinsDiff != null)
                    _txtRankedCoinsDiff.gameObject.SetActive(false);
            }

            // 3. Finalizado: Consome o feedback ("consome o toast" lendo) e atualiza LastSeen
            var finalGlobalData = SaveManager.Instance.LoadGlobalRankedData();
            if (finalGlobalData != null)
            {
                finalGlobalData.LastSeenRP = targetRP;
                finalGlobalData.LastSeenRankedCoins = targetCoins;
                SaveManager.Instance.SaveGlobalRankedData(finalGlobalData);
            }
        }

        /// <summary>
        /// Shows or hides the ranked hub: its main container, every other direct child of the
        /// ranked container except the two modal panels, and hub widgets placed outside that
        /// container.
        /// </summary>
        private void SetRankedHubElementsVisible(bool visible)
        {
            // Oculta o container principal do Hub para isolar os elementos anteriores
            if (_rankedMainHubContainer != null)
            {
                _rankedMainHubContainer.SetActive(visible);
            }

            // Oculta todos os filhos diretos do container Ranked para esconder a leaderboard interna e botões,
            // preservando rigorosamente o RankedRegistrationPanel e o ProfileIconSelectionPanel.
            if (_rankedTabContainer != null)
            {
                foreach (Transform child in _rankedTabContainer.transform)
                {
                    // The modals and the hub are skipped so that hiding the hub never hides the
                    // panel being shown over it.
                    if (_rankedRegistrationPanel != null && child == _rankedRegistrationPanel.transform) continue;
                    if (_iconSelectionPanel != null && child == _iconSelectionPanel.transform) continue;
                    if (_rankedMainHubContainer != null && child == _rankedMainHubContainer.transform) continue;
                    child.gameObject.SetActive(visible);
                }
            }

            // Elementos antigos de RankedTab que não estão mais dentro do container
            if (_btnPlayRanked != null) _btnPlayRanked.gameObject.SetActive(visible);
            if (_rankedProgressBar != null) _rankedProgressBar.gameObject.SetActive(visible);
            if (_imgCurrentRank != null) _imgCurrentRank.gameObject.SetActive(visible);
            if (_txtRankName != null) _txtRankName.gameObject.SetActive(visible);
            if (_txtRankPoints != null) _txtRankPoints.gameObject.SetActive(visible);
            if (_txtRankedPlayerName != null) _txtRankedPlayerName.gameObject.SetActive(visible);
            if (_juiceRankedPlayerName != null) _juiceRankedPlayerName.gameObject.SetActive(visible);
            if (_imgRankedProfileIcon != null) _imgRankedProfileIcon.gameObject.SetActive(visible);
            if (_btnChangeRankedIcon != null) _btnChangeRankedIcon.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Swaps to the ranked background, then runs the gate: disclaimer, then registration, then
        /// hub. Players who are already registered go straight to a refreshed hub.
        /// </summary>
        private void CheckAndOpenRankedTab()
        {
            // 1. Garante a troca de fundo para o fundo exclusivo do Ranked
            if (_environmentManager != null && _rankedConfig != null && _rankedConfig.RankedLevel != null)
            {
                _environmentManager.ChangeEnvironment(_rankedConfig.RankedLevel.BackgroundPrefab, false);
            }

            // Registro unificado de identidade, independente do RankedDisclaimerPanel ainda estar ativo na cena
            bool hasIdentity = Forge.Core.Systems.MatchLobby.RankedIdentityController.Instance != null &&
                               RankedIdentityController.Instance.HasRegisteredIdentity();
            bool forceShowReg = _rankedRegistrationPanel != null && _rankedRegistrationPanel.ForceShowForTesting;
            bool forceShowDisclaimer = _rankedDisclaimerPanel != null && _rankedDisclaimerPanel.ForceShowForTesting;

            // The gate runs only when a registration panel is assigned; without one, the hub is
            // shown regardless of identity.
            if ((!hasIdentity || forceShowReg || forceShowDisclaimer) && _rankedRegistrationPanel != null)
            {
                SetRankedHubElementsVisible(false);

                // Shows registration only when identity is missing or forced for testing;
                // otherwise it goes straight to the hub. Confirming reveals and refreshes the hub,
                // and declining returns to Play.
                System.Action showReg = () =>
                {
                    if (!hasIdentity || forceShowReg)
                    {
                        _rankedRegistrationPanel.Show(
                            () =>
                            {
                                SetRankedHubElementsVisible(true);
                                RefreshRankedTab();
                            },
                            () =>
                            {
                                OpenTab(LobbyTab.Play); // retorna para Play se recusar
                            }
                        );
                    }
                    else
                    {
                        SetRankedHubElementsVisible(true);
                        RefreshRankedTab();
                    }
                };

                // The disclaimer comes first, and only when identity is missing or it is forced;
                // accepting it continues to showReg, and declining returns to Play.
                if (_rankedDisclaimerPanel != null && (!hasIdentity || forceShowDisclaimer))
                {
                    _rankedDisclaimerPanel.Show(showReg, () =>
                    {
                        OpenTab(LobbyTab.Play);
                    });
                }
                else
                {
                    showReg();
                }
            }
            else
            {
                // Opcional: Esconder se estiver aberta
                if (_rankedRegistrationPanel != null && _rankedRegistrationPanel.gameObject.activeSelf)
                {
                    _rankedRegistrationPanel.gameObject.SetActive(false);
                }

                // Garante visibilidade dos elementos Ranked do Hub
                SetRankedHubElementsVisible(true);

                // Atualiza visuais com animações de progresso pendentes!
                RefreshRankedTab();
            }
        }

        private void OnLeaderboardClicked()
        {
            if (_rankedLeaderboardPanel == null) return;

            // The hub is hidden and the lobby closed at once; the close callback reverses both and
            // refreshes the ranked values.
            SetRankedHubElementsVisible(false);

            ForceHide();
            _rankedLeaderboardPanel.OnClosedCallback = () =>
            {
                SetRankedHubElementsVisible(true);
                RefreshRankedTab();
                _juicePanel.Open(); // Use UIJuicePanel.Open directly to gain full control
            };
            _rankedLeaderboardPanel.Open();
        }

        private void OnChangeRankedIconClicked()
        {
            if (_iconSelectionPanel == null) return;
            var globalData = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
            // Falls back to "icon_default" as the preselected id when there is no global data.
            string currentGlobalIconId = globalData != null ? globalData.GlobalProfileIconId : "icon_default";

            // Esconde elementos antigos de RankedTab para evitar sobreposição
            SetRankedHubElementsVisible(false);

            ForceHide();
            _iconSelectionPanel.Show(
                (newIconId) =>
                {
                    // Confirming saves the new icon id and marks the profile dirty; with no global
                    // data, only the hub is restored. Cancelling only restores the hub and the
                    // lobby, without refreshing.
                    if (globalData != null)
                    {
                        globalData.GlobalProfileIconId = newIconId;
                        globalData.IsProfileDirty = true;
                        SaveManager.Instance.SaveGlobalRankedData(globalData);
                    }
                    SetRankedHubElementsVisible(true);
                    RefreshRankedTab();
                    _juicePanel.Open();
                },
                () =>
                {
                    SetRankedHubElementsVisible(true);
                    _juicePanel.Open();
                },
                currentGlobalIconId,
                "ui_profile_icon_title"
            );
        }

        /// <summary>
        /// Refuses to search while the device reports no internet, showing the warning instead.
        /// Otherwise it marks the current run as ranked with its phase reset, then loads the
        /// gameplay scene.
        /// </summary>
        private void OnPlayRankedClicked()
        {
            // Bloqueio Rigoroso Ativo Offline: Matchmaking Ranked exige Online = true para evitar matches fake
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                Debug.LogWarning("<color=yellow>[LobbyPanelUI]</color> Sem conexão com a internet. Busca Ranked bloqueada.");
                if (_juiceOfflineWarning != null)
                {
                    _juiceOfflineWarning.SetText(Forge.Core.Localization.LocalizationExtensions.Loc("ui_ranked_offline_warning"));
                    _juiceOfflineWarning.Play();
                }
                return;
            }

            Debug.Log("<color=cyan>[LobbyPanelUI]</color> Iniciando Busca de Partida Ranked...");
            // Marca uma nova partida ranqueada limpa
            if (Forge.Core.Systems.SaveManager.Instance?.CurrentRun != null)
            {
                Forge.Core.Systems.SaveManager.Instance.CurrentRun.IsRankedRun = true;
                Forge.Core.Systems.SaveManager.Instance.CurrentRun.CurrentPhase = Forge.Core.Enums.GamePhase.None;
            }

            if (LoadingManager.Instance != null)
                LoadingManager.Instance.LoadScene(_gameplaySceneName);
            else
                UnityEngine.SceneManagement.SceneManager.LoadScene(_gameplaySceneName);
        }

        /// <summary>
        /// Re-localizes the fixed button labels, then rebuilds the current tab so the generated tab
        /// and sub-tab labels pick up the new language too.
        /// </summary>
        private void UpdateLocalizations()
        {
            if (_txtBackCarousel != null)
                _txtBackCarousel.text = Forge.Core.Localization.LocalizationExtensions.Loc("ui_menu_back");
            if (_txtBackResume != null)
                _txtBackResume.text = Forge.Core.Localization.LocalizationExtensions.Loc("ui_menu_back");
            if (_txtResumeRunBtn != null)
                _txtResumeRunBtn.text = Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_resume_btn");
            if (_txtAbandonRunBtn != null)
                _txtAbandonRunBtn.text = Forge.Core.Localization.LocalizationExtensions.Loc("ui_lobby_abandon_btn");
            if (_txtPlayRankedBtn != null)
                _txtPlayRankedBtn.text = Forge.Core.Localization.LocalizationExtensions.Loc("ui_ranked_search_match");

            OpenTab(_currentTab);
        }

        private void OnBackClicked()
        {
            // Leaves the lobby for the profile screen through the main menu controller.
            MainMenuController.Instance.BackToProfileScreen();
        }

        /// <summary>
        /// Scene loaded by both the resume action and the ranked search; its value can be changed
        /// in the Inspector.
        /// </summary>
        [Header("Scenes")]
        [SerializeField] private string _gameplaySceneName = "Gameplay";
    }
}
