/*
 * Moves gamepad focus between navigation groups as the game phase and input device change. Awake
 * fills a map from focus context to group with the groups assigned in the inspector, and Start
 * subscribes to device-change and phase-change events. A phase change becomes a context through
 * SetContext, which acts only while a gamepad is the current device. ApplyContext then deactivates
 * the old group and focuses the first element of the new one. A stack keeps earlier contexts for
 * PopContext, and Update clears focus once the active group runs out of items.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.View.UI.Juice;

namespace Forge.Core.InputManagement
{
    /// <summary>
    /// Gerencia o foco de navegação por gamepad entre as telas do jogo.
    /// Cada contexto registra seu UIJuiceNavGroup; o controller troca entre eles
    /// conforme a fase muda ou o jogador navega por menus.
    ///
    /// Integração:
    ///   - Escuta InputReader.OnDeviceChanged para ativar/desativar foco
    ///   - Escuta GameLoopManager.OnPhaseChanged para mudar o grupo ativo
    /// </summary>
    public class GamepadFocusController : MonoBehaviour
    {
        // ── Singleton ─────────────────────────────────────────────────────────
        public static GamepadFocusController Instance { get; private set; }

        // ── Inspector ─────────────────────────────────────────────────────────
        [Header("═══ NAV GROUPS ═══")]
        [Tooltip("NavGroup da loja (Shopping Phase)")]
        [SerializeField] private UIJuiceNavGroup _shopGroup;

        [Tooltip("NavGroup das cards na mão (Setup Phase)")]
        [SerializeField] private UIJuiceNavGroup _handCardsGroup;

        [Tooltip("NavGroup dos slots do tabuleiro (Setup Phase — após pick)")]
        [SerializeField] private UIJuiceNavGroup _boardSlotsGroup;

        [Tooltip("NavGroup do Oracle (OracleEvent Phase)")]
        [SerializeField] private UIJuiceNavGroup _oracleGroup;

        [Tooltip("NavGroup de Relics (RelicSelection Phase)")]
        [SerializeField] private UIJuiceNavGroup _relicGroup;

        [Tooltip("NavGroup dos Advisors (AdvisorSelection Phase)")]
        [SerializeField] private UIJuiceNavGroup _advisorGroup;

        [Tooltip("NavGroup do Pause Menu")]
        [SerializeField] private UIJuiceNavGroup _pauseMenuGroup;

        [Tooltip("NavGroup do Options Menu")]
        [SerializeField] private UIJuiceNavGroup _optionsMenuGroup;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs;

        // ── Estado ────────────────────────────────────────────────────────────
        private readonly Stack<FocusContext> _contextStack = new();
        /// <summary>
        /// Holds one group per context. A later registration for the same context replaces the
        /// earlier one.
        /// </summary>
        private readonly Dictionary<FocusContext, UIJuiceNavGroup> _registry = new();

        private FocusContext _currentContext;
        private UIJuiceNavGroup _activeGroup;
        /// <summary>
        /// Kept up to date even while the mouse is in use, so OnDeviceChanged can replay the latest
        /// phase when the gamepad returns.
        /// </summary>
        private GamePhase _currentPhase;
        /// <summary>
        /// Starts false, so all focus requests are ignored until a device change reports a gamepad.
        /// </summary>
        private bool _isUsingGamepad;

        public FocusContext CurrentContext => _currentContext;
        /// <summary>
        /// True only when a group is assigned and that group also reports itself active.
        /// </summary>
        public bool HasFocus => _activeGroup != null && _activeGroup.IsActive;
        public bool IsUsingGamepad => _isUsingGamepad;

        // ── Ciclo de Vida ─────────────────────────────────────────────────────
        private void Awake()
        {
            // A second instance destroys itself and returns before registering, so it never fills
            // a registry. Its OnDestroy then removes handlers that were never added, which does
            // nothing.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            RegisterFromInspector();
        }

        private void Start()
        {
            // If the other singleton is not set yet, no subscription is made and this controller
            // never reacts to that event.
            if (InputReader.Instance != null)
                InputReader.Instance.OnDeviceChanged += OnDeviceChanged;

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
        }

        private void OnDestroy()
        {
            if (InputReader.Instance != null)
                InputReader.Instance.OnDeviceChanged -= OnDeviceChanged;

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
        }

        // ── Update ────────────────────────────────────────────────────────────
        private void Update()
        {
            // Polling happens only in gamepad mode. In mouse mode the active group is already
            // cleared.
            if (!_isUsingGamepad) return;
            ValidateActiveFocus();
        }

        // ── Registro de NavGroups ─────────────────────────────────────────────

        /// <summary>Registra um NavGroup para um contexto específico.</summary>
        public void RegisterGroup(FocusContext context, UIJuiceNavGroup group)
        {
            // A null group is dropped without changing the registry.
            if (group == null) return;
            _registry[context] = group;
            Log($"Registered group '{group.name}' for context {context}");
        }

        /// <summary>Remove o registro de um contexto.</summary>
        public void UnregisterGroup(FocusContext context)
        {
            // Removing the active context's entry does not deactivate the group that is already in
            // use.
            _registry.Remove(context);
        }

        // ── Controle de Contexto ──────────────────────────────────────────────

        /// <summary>Define o contexto de foco ativo.</summary>
        public void SetContext(FocusContext context, bool pushToStack = false)
        {
            // The whole call is skipped under the mouse, including the stack push.
            if (!_isUsingGamepad)
            {
                Log($"SetContext({context}) ignorado — mouse ativo.");
                return;
            }

            // None is never pushed, so a pop returns either a real context or the None fallback
            // below.
            if (pushToStack && _currentContext != FocusContext.None)
                _contextStack.Push(_currentContext);

            ApplyContext(context);
        }

        /// <summary>Restaura o contexto anterior da pilha (back navigation).</summary>
        public void PopContext()
        {
            // With an empty stack, None is applied, which clears the EventSystem selection.
            if (_contextStack.Count > 0)
                ApplyContext(_contextStack.Pop());
            else
                ApplyContext(FocusContext.None);
        }

        /// <summary>Navega no grupo ativo na direção indicada.</summary>
        public void Navigate(Vector2 direction)
        {
            // Does nothing when no group is active, for example after switching to the mouse or
            // when the context has no registered group.
            _activeGroup?.HandleNavigate(direction);
        }

        /// <summary>O GamepadGameplayCoordinator passou o foco para as cartas da mão (GamepadCardNavigator).</summary>
        public void NotifyHandContext() => SetContext(FocusContext.HandCards);

        /// <summary>O GamepadGameplayCoordinator passou o foco para os slots do tabuleiro (GamepadBoardNavigator).</summary>
        public void NotifyBoardContext() => SetContext(FocusContext.BoardSlots);

        /// <summary>Desativa o foco de gamepad completamente.</summary>
        public void ClearFocus()
        {
            // Unlike ClearFocusWithoutStack, this also clears the EventSystem selection. Neither
            // one touches the context stack.
            _activeGroup?.Deactivate();
            _activeGroup = null;
            _currentContext = FocusContext.None;
            EventSystem.current?.SetSelectedGameObject(null);
        }

        // ── Eventos ───────────────────────────────────────────────────────────

        private void OnPhaseChanged(GamePhase phase)
        {
            // The phase is stored before the gamepad check so it can be replayed later.
            _currentPhase = phase;
            if (!_isUsingGamepad) return;

            Log($"Phase changed to {phase}");

            // Phases not listed leave the current context unchanged. BoardSlots is never chosen
            // here; it is reached only through NotifyBoardContext.
            switch (phase)
            {
                case GamePhase.Shopping:       SetContext(FocusContext.Shopping); break;
                case GamePhase.Setup:          SetContext(FocusContext.HandCards); break;
                case GamePhase.OracleEvent:    SetContext(FocusContext.OracleCards); break;
                case GamePhase.RelicSelection: SetContext(FocusContext.RelicCards); break;
                case GamePhase.AdvisorSelection: SetContext(FocusContext.AdvisorCards); break;
                case GamePhase.BattleIntro:
                case GamePhase.Combat:
                case GamePhase.Resolution:
                case GamePhase.GameOver:       ClearFocus(); break;
            }
        }

        private void OnDeviceChanged(InputDeviceType deviceType)
        {
            // Any device other than a gamepad counts as mouse mode.
            _isUsingGamepad = deviceType == InputDeviceType.Gamepad;

            if (_isUsingGamepad)
            {
                Log("Gamepad ativo — restaurando contexto.");
                // Example: during Shopping with the mouse active, a gamepad press replays
                // Shopping, and SetContext(Shopping) focuses the shop group's first item. Menu
                // contexts that were set by hand are not restored.
                OnPhaseChanged(_currentPhase);
            }
            else
            {
                Log("Mouse ativo — limpando foco.");
                ClearFocusWithoutStack();
                EventSystem.current?.SetSelectedGameObject(null);
            }
        }

        // ── Privados ──────────────────────────────────────────────────────────

        private void RegisterFromInspector()
        {
            // UnityEngine.Object's bool conversion treats unassigned or destroyed groups as false.
            // MainMenu and DialogModal have no field here and must come through RegisterGroup.
            if (_shopGroup)         _registry[FocusContext.Shopping]      = _shopGroup;
            if (_handCardsGroup)    _registry[FocusContext.HandCards]     = _handCardsGroup;
            if (_boardSlotsGroup)   _registry[FocusContext.BoardSlots]    = _boardSlotsGroup;
            if (_oracleGroup)       _registry[FocusContext.OracleCards]   = _oracleGroup;
            if (_relicGroup)        _registry[FocusContext.RelicCards]     = _relicGroup;
            if (_advisorGroup)      _registry[FocusContext.AdvisorCards]   = _advisorGroup;
            if (_pauseMenuGroup)    _registry[FocusContext.PauseMenu]     = _pauseMenuGroup;
            if (_optionsMenuGroup)  _registry[FocusContext.OptionsMenu]   = _optionsMenuGroup;
        }

        private void ApplyContext(FocusContext context)
        {
            // The old group is always deactivated first, even when the same context is applied
            // again. That group is then refocused from its first item.
            _activeGroup?.Deactivate();
            _activeGroup = null;
            // The context is recorded even when no group is found, so CurrentContext can name a
            // context while HasFocus is false.
            _currentContext = context;

            if (context == FocusContext.None)
            {
                EventSystem.current?.SetSelectedGameObject(null);
                return;
            }

            // The null test uses Unity's equality, so a registered group whose object has been
            // destroyed is treated as missing.
            if (_registry.TryGetValue(context, out var group) && group != null)
            {
                _activeGroup = group;
                _activeGroup.FocusFirst();
                Log($"Context set to {context}, group: {group.name}");
            }
            else
            {
                Log($"Context {context}: nenhum NavGroup registrado.");
            }
        }

        /// <summary>
        /// Used on a switch to the mouse. The caller clears the EventSystem selection itself.
        /// </summary>
        private void ClearFocusWithoutStack()
        {
            _activeGroup?.Deactivate();
            _activeGroup = null;
            _currentContext = FocusContext.None;
        }

        private void ValidateActiveFocus()
        {
            // A group with no items cannot hold focus, so focus is dropped to None. A later
            // SetContext or phase change picks a group again.
            if (_activeGroup != null && _activeGroup.Count == 0)
            {
                Log("Grupo ativo ficou vazio — limpando foco.");
                ClearFocus();
            }
        }

        private void Log(string msg)
        {
            // Output is written only when the inspector debug flag is on, and each message carries
            // the class name as a prefix.
            if (_showDebugLogs) Debug.Log($"[GamepadFocusController] {msg}");
        }

        // ── Tipos ─────────────────────────────────────────────────────────────

        public enum FocusContext
        {
            /// <summary>
            /// Zero makes None the default value, so a new controller starts with no context.
            /// </summary>
            None           = 0,
            MainMenu       = 1,
            Shopping       = 2,
            HandCards      = 3,
            BoardSlots     = 4,
            OracleCards    = 5,
            RelicCards      = 6,
            AdvisorCards    = 7,
            PauseMenu      = 8,
            OptionsMenu    = 9,
            DialogModal    = 10,
        }
    }
}
