using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Gerenciador singleton de todos os tooltips da cena.
    /// Responsável por: visibilidade, posicionamento, transições e conflitos.
    /// </summary>
    public class UIJuiceTooltipManager : MonoBehaviour
    {
        #region Singleton

        private static UIJuiceTooltipManager _instance;
        
        /// <summary>
        /// Singleton instance. Cria automaticamente se não existir.
        /// </summary>
        public static UIJuiceTooltipManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<UIJuiceTooltipManager>();
                    
                    if (_instance == null)
                    {
                        var go = new GameObject("UIJuiceTooltipManager");
                        _instance = go.AddComponent<UIJuiceTooltipManager>();
                        DontDestroyOnLoad(go);
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Configuration

        [Header("═══ CONFIGURATION ═══")]
        [SerializeField] private UIJuiceTooltipConfig _config;
        
        /// <summary>
        /// Configuração global dos tooltips.
        /// </summary>
        public UIJuiceTooltipConfig Config => _config ?? (_config = UIJuiceTooltipConfig.CreateDefault());

        #endregion

        #region State

        [Header("═══ CANVAS ═══")]
        [SerializeField] private Canvas _tooltipCanvas;
        [SerializeField] private RectTransform _canvasRectTransform;

        // Estado atual
        private UIJuiceTooltip _currentTooltip;
        private UIJuiceTooltipTrigger _currentTrigger;
        private UIJuiceTooltipPositioner _positioner;
        private Dictionary<string, UIJuiceTooltip> _tooltipRegistry = new Dictionary<string, UIJuiceTooltip>();
        
        private bool _isTooltipVisible;
        private bool _isAnimating;
        private float _showTimer;
        private float _hideTimer;
        private float _visibleTimer;
        private bool _pendingShow;
        private bool _pendingHide;
        
        // Safety
        private Vector2 _lastMousePosition;
        private bool _isUsingGamepad;
        
        // Coroutines
        private Coroutine _followCoroutine;

        #endregion

        #region Properties

        /// <summary>
        /// Se um tooltip está visível atualmente.
        /// </summary>
        public bool IsTooltipVisible => _isTooltipVisible;

        /// <summary>
        /// Se há transição em andamento.
        /// </summary>
        public bool IsAnimating => _isAnimating;

        /// <summary>
        /// Tooltip atualmente exibido (null se nenhum).
        /// </summary>
        public UIJuiceTooltip CurrentTooltip => _currentTooltip;

        /// <summary>
        /// Trigger associado ao tooltip atual (null se nenhum).
        /// </summary>
        public UIJuiceTooltipTrigger CurrentTrigger => _currentTrigger;

        /// <summary>
        /// Se estamos usando input de gamepad.
        /// </summary>
        public bool IsUsingGamepad => _isUsingGamepad;

        /// <summary>
        /// Canvas onde os tooltips são exibidos.
        /// </summary>
        public Canvas TooltipCanvas => _tooltipCanvas;

        #endregion

        #region Events

        /// <summary>
        /// Chamado quando um tooltip começa a aparecer.
        /// </summary>
        public event Action<UIJuiceTooltip> OnTooltipShown;

        /// <summary>
        /// Chamado quando um tooltip desaparece.
        /// </summary>
        public event Action<UIJuiceTooltip> OnTooltipHidden;

        /// <summary>
        /// Chamado quando o modo de input muda.
        /// </summary>
        public event Action<bool> OnInputModeChanged;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // Singleton setup
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            _instance = this;
            
            // Se não for child de outro objeto, persiste entre cenas
            if (transform.parent == null)
            {
                DontDestroyOnLoad(gameObject);
            }

            // Auto-find canvas
            FindTooltipCanvas();
        }

        private void Update()
        {
            // Detectar modo de input
            UpdateInputMode();

            // Atualizar timers
            UpdateTimers();

            // Verificar safety conditions
            CheckSafetyConditions();
        }

        private void OnDestroy()
        {
            StopAllCoroutines();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        #endregion

        #region Initialization

        private void FindTooltipCanvas()
        {
            if (_tooltipCanvas != null)
            {
                _canvasRectTransform = _tooltipCanvas.GetComponent<RectTransform>();
                return;
            }

            // Procura canvas específico para tooltips
            var canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            int highestSortOrder = int.MinValue;
            
            foreach (var canvas in canvases)
            {
                if (canvas.sortingOrder > highestSortOrder)
                {
                    highestSortOrder = canvas.sortingOrder;
                    _tooltipCanvas = canvas;
                }
            }

            if (_tooltipCanvas != null)
            {
                _canvasRectTransform = _tooltipCanvas.GetComponent<RectTransform>();
            }
        }

        private void EnsurePositioner()
        {
            if (_positioner == null && _currentTooltip != null)
            {
                Camera uiCamera = null;
                if (_tooltipCanvas != null && _tooltipCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    uiCamera = _tooltipCanvas.worldCamera;
                }
                
                _positioner = new UIJuiceTooltipPositioner(
                    _currentTooltip.RectTransform,
                    _canvasRectTransform,
                    uiCamera,
                    Config
                );
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Solicita mostrar um tooltip.
        /// </summary>
        /// <param name="trigger">Trigger associado</param>
        /// <param name="tooltip">Tooltip a mostrar</param>
        /// <param name="priority">Prioridade (maior = tem precedência)</param>
        public void RequestShow(UIJuiceTooltipTrigger trigger, UIJuiceTooltip tooltip, TooltipPriority priority = TooltipPriority.Normal)
        {
            if (trigger == null || tooltip == null) return;

            Log($"RequestShow: {trigger.name} -> {tooltip.name}");

            // Cancelar hide pendente
            CancelPendingHide();

            // Verificar prioridade
            if (_isTooltipVisible && _currentTrigger != null)
            {
                if ((int)priority < (int)_currentTrigger.Priority)
                {
                    return;
                }
            }

            // Se é o mesmo tooltip já visível, apenas cancela hide
            if (_currentTooltip == tooltip && _isTooltipVisible && !_isAnimating)
            {
                return;
            }

            // Esconder tooltip atual se diferente
            if (_isTooltipVisible && _currentTooltip != tooltip)
            {
                HideCurrentImmediate();
                
                // Se configurado para mostrar instantaneamente
                if (Config.instantShowIfAlreadyVisible)
                {
                    _currentTrigger = trigger;
                    _currentTooltip = tooltip;
                    _positioner = null;
                    ShowTooltipImmediate();
                    return;
                }
            }

            // Configurar novo tooltip
            _currentTrigger = trigger;
            _currentTooltip = tooltip;
            _positioner = null; // Reset positioner

            // Calcular delay
            float delay = Config.showDelay;
            if (trigger.OverrideShowDelay >= 0f)
            {
                delay = trigger.OverrideShowDelay;
            }

            // Agendar show
            StartPendingShow(delay);
        }

        /// <summary>
        /// Solicita esconder o tooltip atual.
        /// </summary>
        /// <param name="trigger">Trigger que solicita o hide</param>
        public void RequestHide(UIJuiceTooltipTrigger trigger)
        {
            if (trigger == null || _currentTrigger != trigger)
            {
                // Trigger diferente - ignorar
                return;
            }

            Log($"RequestHide: {trigger.name}");

            // Cancelar show pendente
            CancelPendingShow();

            if (!_isTooltipVisible) return;

            // Calcular delay
            float delay = Config.hideDelay;
            if (trigger.OverrideHideDelay >= 0f)
            {
                delay = trigger.OverrideHideDelay;
            }

            // Agendar hide
            StartPendingHide(delay);
        }

        /// <summary>
        /// Cancela um hide pendente (usado quando mouse move dentro do tooltip).
        /// </summary>
        /// <param name="trigger">Trigger associado</param>
        public void CancelHide(UIJuiceTooltipTrigger trigger)
        {
            if (_currentTrigger != trigger) return;
            CancelPendingHide();
        }

        /// <summary>
        /// Força esconder tudo imediatamente (sem animação).
        /// </summary>
        public void ForceHideAll()
        {
            Log("ForceHideAll");
            
            StopAllCoroutines();
            _pendingShow = false;
            _pendingHide = false;
            
            HideCurrentImmediate();
        }

        /// <summary>
        /// Força mostrar um tooltip específico.
        /// </summary>
        public void ForceShow(UIJuiceTooltipTrigger trigger, UIJuiceTooltip tooltip)
        {
            if (trigger == null || tooltip == null) return;

            StopAllCoroutines();
            
            if (_isTooltipVisible && _currentTooltip != tooltip)
            {
                HideCurrentImmediate();
            }

            _currentTrigger = trigger;
            _currentTooltip = tooltip;
            _positioner = null;
            
            ShowTooltipImmediate();
        }

        /// <summary>
        /// Registra um tooltip para busca por ID.
        /// </summary>
        public void RegisterTooltip(string id, UIJuiceTooltip tooltip)
        {
            if (string.IsNullOrEmpty(id) || tooltip == null) return;
            _tooltipRegistry[id] = tooltip;
        }

        /// <summary>
        /// Remove um tooltip do registro.
        /// </summary>
        public void UnregisterTooltip(string id)
        {
            if (_tooltipRegistry.ContainsKey(id))
            {
                _tooltipRegistry.Remove(id);
            }
        }

        /// <summary>
        /// Busca um tooltip por ID.
        /// </summary>
        public UIJuiceTooltip GetTooltip(string id)
        {
            return _tooltipRegistry.TryGetValue(id, out var tooltip) ? tooltip : null;
        }

        /// <summary>
        /// Atualiza posição do tooltip (para modo Mouse que segue o cursor).
        /// </summary>
        public void UpdateTooltipPosition()
        {
            if (_currentTooltip == null || _currentTrigger == null) return;
            
            EnsurePositioner();
            if (_positioner == null) return;

            var mode = _isUsingGamepad ? _currentTrigger.GamepadPositionMode : _currentTrigger.PositionMode;
            var offset = _isUsingGamepad ? _currentTrigger.GamepadOffset : _currentTrigger.Offset;

            var result = _positioner.CalculatePosition(
                _currentTrigger.RectTransform,
                mode,
                offset,
                _currentTrigger.ScreenMargin
            );

            _positioner.ApplyPosition(result);
            Log($"Position calculated: {result.UsedAnchor}, clamped: {result.WasClamped}");
        }

        #endregion

        #region Private Methods - Timers

        private void UpdateTimers()
        {
            float dt = Time.unscaledDeltaTime;

            // Pending show
            if (_pendingShow)
            {
                _showTimer -= dt;
                if (_showTimer <= 0f)
                {
                    _pendingShow = false;
                    ShowTooltipAnimated();
                }
            }

            // Pending hide
            if (_pendingHide)
            {
                _hideTimer -= dt;
                if (_hideTimer <= 0f)
                {
                    _pendingHide = false;
                    HideTooltipAnimated();
                }
            }

            // Max visible time (safety)
            if (_isTooltipVisible && Config.maxVisibleTime > 0f)
            {
                _visibleTimer += dt;
                if (_visibleTimer >= Config.maxVisibleTime)
                {
                    ForceHideAll();
                }
            }
        }

        private void StartPendingShow(float delay)
        {
            _pendingShow = true;
            _pendingHide = false;
            _showTimer = delay;
        }

        private void StartPendingHide(float delay)
        {
            _pendingHide = true;
            _pendingShow = false;
            _hideTimer = delay;
        }

        private void CancelPendingShow()
        {
            _pendingShow = false;
            _showTimer = 0f;
        }

        private void CancelPendingHide()
        {
            _pendingHide = false;
            _hideTimer = 0f;
        }

        #endregion

        #region Private Methods - Show/Hide

        private void ShowTooltipAnimated()
        {
            if (_currentTooltip == null) return;

            Log($"ShowTooltipAnimated: {_currentTooltip.name}");

            _isAnimating = true;
            _isTooltipVisible = true;
            _visibleTimer = 0f;

            // Calcular posição
            UpdateTooltipPosition();

            // Mostrar com animação
            _currentTooltip.Show(() =>
            {
                _isAnimating = false;
                OnTooltipShown?.Invoke(_currentTooltip);
            });
        }

        private void ShowTooltipImmediate()
        {
            if (_currentTooltip == null) return;

            Log($"ShowTooltipImmediate: {_currentTooltip.name}");

            _isTooltipVisible = true;
            _visibleTimer = 0f;

            UpdateTooltipPosition();
            _currentTooltip.ShowImmediate();

            OnTooltipShown?.Invoke(_currentTooltip);
        }

        private void HideTooltipAnimated()
        {
            if (_currentTooltip == null) return;

            Log($"HideTooltipAnimated: {_currentTooltip.name}");

            _isAnimating = true;
            var tooltip = _currentTooltip;

            tooltip.Hide(() =>
            {
                _isAnimating = false;
                _isTooltipVisible = false;
                
                // Só limpa referências SE este tooltip ainda é o ativo (evita race condition)
                if (_currentTooltip == tooltip)
                {
                    _currentTooltip = null;
                    _currentTrigger = null;
                    _positioner = null;
                }

                OnTooltipHidden?.Invoke(tooltip);
            });
        }

        private void HideCurrentImmediate()
        {
            if (_currentTooltip != null)
            {
                var tooltip = _currentTooltip;
                tooltip.HideImmediate();
                OnTooltipHidden?.Invoke(tooltip);
            }
            
            _isTooltipVisible = false;
            _isAnimating = false;
            _currentTooltip = null;
            _currentTrigger = null;
            _positioner = null;
        }

        #endregion

        #region Private Methods - Safety

        private void CheckSafetyConditions()
        {
            if (!_isTooltipVisible) return;

            // Hide on click (fora do tooltip)
            if (Config.hideOnClick && Input.GetMouseButtonDown(0))
            {
                if (!IsPointerOverCurrentTooltip() && !IsPointerOverCurrentTrigger())
                {
                    ForceHideAll();
                    return;
                }
            }

            // Hide on scroll (check mouse wheel OR trackpad scroll)
            if (Config.hideOnScroll && Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f)
            {
                ForceHideAll();
                return;
            }

            // Hide on drag
            if (Config.hideOnDrag && Input.GetMouseButton(0))
            {
                float movement = ((Vector2)Input.mousePosition - _lastMousePosition).magnitude;
                if (movement > 10f)
                {
                    ForceHideAll();
                    return;
                }
            }

            // Verificar se mouse ainda está sobre trigger
            if (_currentTrigger != null)
            {
                // Se o trigger NÃO está sendo hovered E NÃO está selecionado,
                // verificar se ainda estamos na área de segurança
                if (!_currentTrigger.IsHovering && !_currentTrigger.IsSelected)
                {
                    // Exceção específica: se o tooltip é isStayVisibleOnHover e estamos hoverando ele
                    // então não escondemos mesmo sem o trigger sendo hovered.
                    bool isHoveringTooltip = _currentTooltip != null && _currentTooltip.StayVisibleOnHover && _currentTooltip.IsHoveredByMouse;

                    if (!isHoveringTooltip)
                    {
                        if (!IsPointerInSafetyArea())
                        {
                            ForceHideAll();
                            return;
                        }
                    }
                }
            }

            _lastMousePosition = Input.mousePosition;
        }

        private bool IsPointerOverCurrentTooltip()
        {
            if (_currentTooltip == null) return false;

            var rect = _currentTooltip.RectTransform;
            if (rect == null) return false;

            Camera cam = null;
            if (_tooltipCanvas != null && _tooltipCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = _tooltipCanvas.worldCamera;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, cam);
        }

        private bool IsPointerOverCurrentTrigger()
        {
            if (_currentTrigger == null) return false;

            var rect = _currentTrigger.RectTransform;
            if (rect == null) return false;

            Camera cam = null;
            if (_tooltipCanvas != null && _tooltipCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = _tooltipCanvas.worldCamera;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, cam);
        }

        /// <summary>
        /// Verifica se o mouse está na área de segurança (trigger com margem).
        /// </summary>
        private bool IsPointerInSafetyArea()
        {
            if (_currentTrigger == null) return false;

            var triggerRect = _currentTrigger.RectTransform;
            if (triggerRect == null) return true; // Sem rect, considera dentro da área

            // Obter bounds do trigger
            var corners = new Vector3[4];
            triggerRect.GetWorldCorners(corners);
            
            float margin = Config.safetyMargin;
            var bounds = new Rect(
                corners[0].x - margin,
                corners[0].y - margin,
                (corners[2].x - corners[0].x) + margin * 2,
                (corners[2].y - corners[0].y) + margin * 2
            );

            // Verificar também o tooltip
            if (_currentTooltip != null)
            {
                var tooltipCorners = new Vector3[4];
                _currentTooltip.RectTransform.GetWorldCorners(tooltipCorners);
                
                var tooltipBounds = new Rect(
                    tooltipCorners[0].x - margin,
                    tooltipCorners[0].y - margin,
                    (tooltipCorners[2].x - tooltipCorners[0].x) + margin * 2,
                    (tooltipCorners[2].y - tooltipCorners[0].y) + margin * 2
                );

                if (tooltipBounds.Contains(Input.mousePosition))
                {
                    return true;
                }
            }

            return bounds.Contains(Input.mousePosition);
        }

        private void UpdateInputMode()
        {
            bool wasGamepad = _isUsingGamepad;

            // Detectar input de mouse
            bool mouseMoved = Input.GetAxis("Mouse X") != 0f || Input.GetAxis("Mouse Y") != 0f;
            bool mouseButton = Input.GetMouseButton(0) || Input.GetMouseButton(1);
            
            if (mouseMoved || mouseButton)
            {
                _isUsingGamepad = false;
            }

            // Detectar input de gamepad
            bool gamepadAxis = Input.GetAxis("Horizontal") != 0f || Input.GetAxis("Vertical") != 0f;

            if (gamepadAxis)
            {
                // Verificar se há gamepad conectado
                var joysticks = Input.GetJoystickNames();
                if (joysticks.Length > 0)
                {
                    _isUsingGamepad = true;
                }
            }

            // Verifica botões do primeiro gamepad
            for (int i = 0; i < 20; i++)
            {
                if (Input.GetKeyDown(KeyCode.Joystick1Button0 + i))
                {
                    _isUsingGamepad = true;
                    break;
                }
            }

            // Notificar mudança
            if (wasGamepad != _isUsingGamepad)
            {
                OnInputModeChanged?.Invoke(_isUsingGamepad);
                
                // Re-posicionar se tooltip visível
                if (_isTooltipVisible)
                {
                    UpdateTooltipPosition();
                }
            }
        }

        #endregion

        #region Private Methods - Utility

        private void Log(string message)
        {
            if (Config != null && Config.enableDebugLogs)
            {
                Debug.Log($"<color=cyan>[TooltipManager]</color> {message}");
            }
        }

        #endregion
    }
}
