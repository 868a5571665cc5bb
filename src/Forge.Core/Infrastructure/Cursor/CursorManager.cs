/*
 * Drives the OS cursor image from a priority chain that is re-resolved each LateUpdate and after
 * every override change. The chain checks, in order: the highest-priority override, then
 * registered evaluators (newest first), then the topmost matching UI hit, then world hover from
 * InteractionSystem, and finally Default. ApplyCursorVisual caches the applied type in
 * _currentType, so repeated requests for the same type cost nothing unless forced. It sets the
 * texture and hotspot from CursorConfigSO and raises OnCursorTypeChanged. Device changes and
 * gamepad use toggle visibility instead; while a gamepad is active, the LateUpdate evaluation is
 * skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Forge.Core;
using Forge.Core.InputManagement;
using Forge.Core.Systems;
using Forge.Core.Enums;
using Forge.View.UI;
using Forge.View.UI.Juice;

namespace Forge.Core.Infrastructure.Cursor
{
    /// <summary>
    /// Implementação limpa do padrão Event/Pipeline Modifier para cursores.
    /// Sistema de prioridade com pilha (override stack).
    /// Integra-se ao InputReader para parser híbrido de Mouse, Gamepad e Toque.
    /// </summary>
    public class CursorManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned by the first instance to reach Awake; later duplicates destroy their own
        /// GameObject. OnDestroy clears it only if it still points at this instance.
        /// </summary>
        public static CursorManager Instance { get; private set; }

        [Header("Configuration")]
        [Tooltip("ScriptableObject com o mapeamento das sprites e hotspots de cada cursor.")]
        [SerializeField] private CursorConfigSO _config;

        /// <summary>
        /// When off, LateUpdate does nothing, so the cursor changes only through SetOverride,
        /// ClearOverride, ClearAllOverrides or direct calls to EvaluateAndApplyCursor or
        /// ApplyCursorVisual.
        /// </summary>
        [Header("Pipeline & Raycasting")]
        [Tooltip("Habilita a avaliação automática de cursor frame a frame em LateUpdate.")]
        [SerializeField] private bool _enableAutoEvaluation = true;

        [Tooltip("LayerMask para raycasting de mundo 3D caso InteractionSystem não esteja ativo.")]
        [SerializeField] private LayerMask _worldRaycastMask;

        /// <summary>
        /// Last type handed to ApplyCursorVisual. It is compared there to skip redundant SetCursor
        /// calls.
        /// </summary>
        private CursorType _currentType = CursorType.Default;
        private bool _isCursorVisible = true;

        // UI Raycast setup
        private PointerEventData _pointerEventData;
        /// <summary>
        /// Reused every frame to avoid allocations, and cleared before each RaycastAll.
        /// </summary>
        private readonly List<RaycastResult> _uiRaycastResults = new List<RaycastResult>();

        // Stack de Overrides e Registro de Callbacks customizados (ex: DragSystem.OnDragStarted)
        private readonly List<CursorOverrideEntry> _overrideStack = new List<CursorOverrideEntry>();
        /// <summary>
        /// An evaluator returns null to defer to later stages. A non-null value wins over UI and
        /// world checks but never over an override.
        /// </summary>
        private readonly List<Func<CursorType?>> _customEvaluators = new List<Func<CursorType?>>();

        // Evento disparado quando o tipo de cursor aplicado muda
        public event Action<CursorType> OnCursorTypeChanged;

        public CursorType CurrentType => _currentType;
        public bool IsCursorVisible => _isCursorVisible;
        public CursorConfigSO Config
        {
            get => _config;
            // Setting a new config initializes it first, then forces a reapply of the unchanged
            // current type, so the new textures show at once instead of waiting for a type change.
            set
            {
                _config = value;
                if (_config != null)
                {
                    _config.Initialize();
                }
                ApplyCursorVisual(_currentType, forceRefresh: true);
            }
        }

        /// <summary>
        /// One entry per requester, keyed by reference. SetOverride replaces any existing entry for
        /// the same requester rather than stacking a second one.
        /// </summary>
        private struct CursorOverrideEntry
        {
            public object Requester;
            public CursorType Type;
            public int Priority;
        }

        // ========== LIFECYCLE ==========

        private void Awake()
        {
            // A duplicate manager removes its whole GameObject and stops before touching Instance
            // or loading config.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Detaching first makes the object a root, because DontDestroyOnLoad only applies to
            // root GameObjects.
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            // Carrega a configuração se estiver nula e reside em Resources (com fallback para a raiz)
            if (_config == null)
            {
                // Tries the Cursor subfolder of Resources first, then the Resources root. If both
                // loads fail, _config stays null and every cursor falls back to the engine
                // default.
                _config = Resources.Load<CursorConfigSO>("Cursor/CursorConfig") 
                       ?? Resources.Load<CursorConfigSO>("CursorConfig");
            }

            if (_config != null)
            {
                // Initialize must run before any TryGetCursor lookup in ApplyCursorVisual.
                _config.Initialize();
            }
        }

        private void Start()
        {
            // Sincroniza visibilidade do cursor com input device ativo
            if (InputReader.Instance != null)
            {
                // Subscribed here and removed in OnDestroy. Without an InputReader, the cursor is
                // simply shown and never auto-hidden by device changes.
                InputReader.Instance.OnDeviceChanged += HandleDeviceChanged;
                SyncDeviceVisibility(InputReader.Instance.CurrentDevice);
            }
            else
            {
                SetCursorVisibility(true);
            }

            // Forced because _currentType already starts as Default; without forcing, the early
            // return would skip setting the texture.
            ApplyCursorVisual(CursorType.Default, true);
        }

        private void OnDestroy()
        {
            if (InputReader.Instance != null)
            {
                InputReader.Instance.OnDeviceChanged -= HandleDeviceChanged;
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void LateUpdate()
        {
            if (!_enableAutoEvaluation)
                return;

            // Se o device atual for Gamepad, deixamos de depender de raycasts de mouse (posição null)
            if (InputReader.Instance != null && InputReader.Instance.IsUsingGamepad)
            {
                // Esconde o mouse automaticamente
                if (_isCursorVisible)
                {
                    // A missing config counts as hide-on-gamepad. The early return leaves
                    // _currentType at whatever was last applied until the pointer device returns.
                    if (_config == null || _config.HideOnGamepad)
                    {
                        SetCursorVisibility(false);
                    }
                }
                return;
            }

            // Garante que o mouse esteja visível em mouse/touch
            if (!_isCursorVisible)
            {
                // Restores visibility as soon as a frame runs on mouse or touch, even if no
                // device-change event fired.
                SetCursorVisibility(true);
            }

            // Avalia pipeline de cursores por Raycast
            EvaluateAndApplyCursor();
        }

        private void HandleDeviceChanged(InputDeviceType deviceType)
        {
            SyncDeviceVisibility(deviceType);
        }

        private void SyncDeviceVisibility(InputDeviceType deviceType)
        {
            // A gamepad with HideOnGamepad off falls through to the visible branch, just like
            // mouse or touch.
            if (deviceType == InputDeviceType.Gamepad)
            {
                if (_config == null || _config.HideOnGamepad)
                {
                    SetCursorVisibility(false);
                    return;
                }
            }

            // Mouse, Keyboard ou Touch
            SetCursorVisibility(true);
            // Re-sends the current texture, since it may not be applied while the cursor was
            // hidden.
            ApplyCursorVisual(_currentType, forceRefresh: true);
        }

        // ========== API PÚBLICA ==========

        public void SetCursorVisibility(bool visible)
        {
            _isCursorVisible = visible;
            // Both the cached flag and Unity's own flag are updated, so LateUpdate checks only
            // need the cached one.
            UnityEngine.Cursor.visible = visible;
        }

        /// <summary>
        /// Ignores a null requester, then replaces this requester's previous entry and sorts
        /// descending by priority. For example, entries with priorities 50 and 200 put 200 at index
        /// 0, and that one wins. List.Sort is not stable, so equal priorities have no guaranteed
        /// order. The new state is applied immediately.
        /// </summary>
        public void SetOverride(CursorType type, object requester, int priority = 100)
        {
            if (requester == null)
                return;

            // Remove se já existir entrada deste requester
            _overrideStack.RemoveAll(entry => entry.Requester == requester);

            _overrideStack.Add(new CursorOverrideEntry
            {
                Requester = requester,
                Type = type,
                Priority = priority
            });

            // Ordena de forma decrescente pela prioridade
            _overrideStack.Sort((a, b) => b.Priority.CompareTo(a.Priority));

            EvaluateAndApplyCursor();
        }

        public void ClearOverride(object requester)
        {
            if (requester == null)
                return;

            // Removes entries that match by reference or by Unity object equality. The same pass
            // also drops any entry whose Unity requester has been destroyed. Re-evaluation happens
            // only if something was removed.
            if (_overrideStack.RemoveAll(entry => 
                    entry.Requester == requester || (entry.Requester is UnityEngine.Object requesterUnityObj && requester is UnityEngine.Object comparisonUnityObj && requesterUnityObj == comparisonUnityObj) || (entry.Requester is UnityEngine.Object destroyedUnityObj && destroyedUnityObj == null)) > 0)
            {
                EvaluateAndApplyCursor();
            }
        }

        public void ClearAllOverrides()
        {
            // Drops every override regardless of requester, then re-resolves immediately.
            _overrideStack.Clear();
            EvaluateAndApplyCursor();
        }

        public void RegisterCustomEvaluator(Func<CursorType?> evaluator)
        {
            // Duplicates are refused using delegate equality, so passing the same method of the
            // same instance twice registers it only once.
            if (evaluator != null && !_customEvaluators.Contains(evaluator))
            {
                _customEvaluators.Add(evaluator);
            }
        }

        public void UnregisterCustomEvaluator(Func<CursorType?> evaluator)
        {
            if (evaluator != null)
            {
                // Removes one matching delegate; unknown evaluators are ignored.
                _customEvaluators.Remove(evaluator);
            }
        }

        /// <summary>
        /// Runs the full chain, including raycasts, even when called while a gamepad is active.
        /// </summary>
        public void EvaluateAndApplyCursor()
        {
            CursorType resolvedType = ResolveCursorType();
            ApplyCursorVisual(resolvedType);
        }

        /// <summary>
        /// Avalia o tipo de cursor atual baseado na pilha:
        /// 1. Topo do override stack (ex: drag ativo).
        /// 2. Avaliadores customizados registrados.
        /// 3. Popups/UI (interativo, bloqueado ou padrão).
        /// 4. Mundo 3D (unidades, propriedades, inimigos).
        /// </summary>
        public CursorType ResolveCursorType()
        {
            // 1. Override Stack (ex: Drag App, Push/Call states)
            if (_overrideStack.Count > 0)
            {
                // Limpa entradas nulas/destruídas
                _overrideStack.RemoveAll(entry => 
                    entry.Requester == null || 
                    (entry.Requester is UnityEngine.Object destroyedUnityObj && destroyedUnityObj == null));
            }

            // After pruning null or destroyed requesters, index 0 holds the highest priority
            // because the list is kept sorted descending.
            if (_overrideStack.Count > 0)
            {
                return _overrideStack[0].Type;
            }

            // 2. Customizações/Eventos registrados (ex: DragSystem.OnDragStarted / OnDragEnded)
            for (int i = _customEvaluators.Count - 1; i >= 0; i--)
            {
                // A null delegate yields a null result through ?., so it is skipped like an
                // evaluator that defers.
                CursorType? evalResult = _customEvaluators[i]?.Invoke();
                if (evalResult.HasValue)
                {
                    return evalResult.Value;
                }
            }

            // 3. UI Raycast: Verifica se a posição do ponteiro está sobre UI
            if (EventSystem.current != null)
            {
                // Uses InputReader's pointer position when available, so gamepad and touch
                // pointers resolve the same way as the legacy mouse position.
                Vector2 pointerPos = InputReader.Instance != null 
                    ? InputReader.Instance.GetPointerPosition() 
                    : (Vector2)UnityEngine.Input.mousePosition;

                // Created once and bound to the EventSystem that is current at that moment; later
                // frames only move its position.
                if (_pointerEventData == null)
                {
                    _pointerEventData = new PointerEventData(EventSystem.current);
                }
                _pointerEventData.position = pointerPos;
                _uiRaycastResults.Clear();
                // RaycastAll sorts hits front-to-back, so EvaluateUIRaycast inspects the topmost
                // element first.
                EventSystem.current.RaycastAll(_pointerEventData, _uiRaycastResults);

                // UI hits that match none of the known component kinds fall through to the world
                // check instead of returning Default.
                if (_uiRaycastResults.Count > 0)
                {
                    CursorType? uiCursor = EvaluateUIRaycast(_uiRaycastResults);
                    if (uiCursor.HasValue)
                    {
                        return uiCursor.Value;
                    }
                }
            }

            // 4. World Raycast: Verifica hover de entidades 3D via InteractionSystem
            if (InteractionSystem.Instance != null)
            {
                CursorType? worldCursor = EvaluateWorldInteraction();
                if (worldCursor.HasValue)
                {
                    return worldCursor.Value;
                }
            }

            return CursorType.Default;
        }

        /// <summary>
        /// For each hit, checks ICursorTarget, then UIJuiceButton, then Selectable, then
        /// CardInteraction, each via GetComponentInParent; the first match decides. A hit with no
        /// match is skipped, so a plain image lying over a button lets the button underneath
        /// decide.
        /// </summary>
        private CursorType? EvaluateUIRaycast(List<RaycastResult> results)
        {
            foreach (var res in results)
            {
                var go = res.gameObject;
                if (go == null) continue;

                // A. Verifica implementação de interface ICursorTarget
                var target = go.GetComponentInParent<ICursorTarget>();
                if (target != null)
                {
                    // A custom target anywhere up the hierarchy overrides the built-in button and
                    // selectable rules below it.
                    return target.GetCursorType();
                }

                // B. UIJuiceButton (PlayableCardUI, Shop buttons)
                var juiceButton = go.GetComponentInParent<UIJuiceButton>();
                if (juiceButton != null)
                {
                    return juiceButton.IsInteractable 
                        ? CursorType.HoverInteractable 
                        : CursorType.HoverBlocked;
                }

                // C. Botões/Controles comuns de UI do Unity (Button, Toggle, Slider)
                var selectable = go.GetComponentInParent<Selectable>();
                if (selectable != null)
                {
                    // A Selectable counts as interactable only if it is both interactable and
                    // active and enabled; otherwise it shows as blocked.
                    return (selectable.interactable && selectable.isActiveAndEnabled) 
                        ? CursorType.HoverInteractable 
                        : CursorType.HoverBlocked;
                }

                // D. Integração nativa com CraftCards / CardInteraction
                if (go.GetComponentInParent<CraftCards.CardInteraction>() != null)
                {
                    var shopAdapter = go.GetComponentInParent<Forge.View.UI.Shop.ShopCardAdapter>();
                    // A card inside a ShopCardAdapter that is locked this turn shows as blocked.
                    // Every other card shows as interactable.
                    if (shopAdapter != null && shopAdapter.IsLockedThisTurn)
                    {
                        return CursorType.HoverBlocked;
                    }
                    return CursorType.HoverInteractable;
                }
            }

            return null;
        }

        private CursorType? EvaluateWorldInteraction()
        {
            var intSystem = InteractionSystem.Instance;
            if (intSystem == null)
            {
                return null;
            }

            // Verifica se podemos interagir (Drag Phase check)
            bool isInteractive = GameLoopManager.Instance == null || 
                                 GameLoopManager.Instance.CurrentPhase.AllowsDrag();

            if (intSystem.HoveredUnit != null)
            {
                return isInteractive ? CursorType.HoverInteractable : CursorType.HoverBlocked;
            }

            // Non-unit hovers get exactly the same result as unit hovers. Units are checked first
            // only as a matter of order.
            if (intSystem.HoveredNonUnit != null)
            {
                return isInteractive ? CursorType.HoverInteractable : CursorType.HoverBlocked;
            }

            return null;
        }

        /// <summary>
        /// Returns early when the type matches and forceRefresh is false. Otherwise it stores the
        /// type and applies its texture and hotspot. If there is no config or no entry for the
        /// type, it falls back to the engine's default cursor.
        /// </summary>
        public void ApplyCursorVisual(CursorType type, bool forceRefresh = false)
        {
            if (_currentType == type && !forceRefresh)
            {
                return;
            }

            _currentType = type;

            if (_config != null)
            {
                if (_config.TryGetCursor(type, out Texture2D texture, out Vector2 hotspot))
                {
                    UnityEngine.Cursor.SetCursor(texture, hotspot, _config.CursorMode);
                }
                else
                {
                    // Fallback padrão para textura null / cursor nativo engine
                    UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                }
            }
            else
            {
                UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }

            // Also fires on forced refreshes of an unchanged type, so listeners may get the same
            // value twice.
            OnCursorTypeChanged?.Invoke(type);
        }

        /// <summary>
        /// API Legada mantida para retrocompatibilidade.
        /// </summary>
        public void SetCursorState(CursorType type)
        {
            // Not forced, so a repeated type is a no-op. With auto-evaluation on, the next
            // LateUpdate replaces the result with whatever the chain resolves.
            ApplyCursorVisual(type);
        }
    }
}
