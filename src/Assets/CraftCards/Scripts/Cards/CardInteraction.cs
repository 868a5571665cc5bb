using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CraftCards
{
    /// <summary>
    /// Interação de uma carta de UI: hover, clique e arraste vindos do EventSystem.
    /// - Clique (ou Submit do EventSystem, com a carta focada pelo gamepad): dispara OnCardClicked (se clicável e fora de pausa).
    /// - Arraste: a carta segue o ponteiro, dispara OnCardDragging a cada movimento e OnCardDragEnded ao soltar.
    ///   Quem escuta decide o que fazer (PlayerHandController invoca, funde ou vende); se ninguém consumir a carta
    ///   ela volta deslizando ao seu lugar na mão (TargetHandPosition).
    /// - Fora do arraste a carta desliza até TargetHandPosition/TargetHandRotation (definidos pelo HandManager
    ///   ou por quem a posiciona, ex: carrossel e grids do glossário), salvo sob controle externo.
    /// </summary>
    [DisallowMultipleComponent]
    public class CardInteraction : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler,
        ISubmitHandler
    {
        /// <summary>Evento de carta (UnityEvent para aceitar AddListener/RemoveListener).</summary>
        [Serializable]
        public class CardInteractionEvent : UnityEvent<CardInteraction> { }

        /// <summary>
        /// Ponte com o detector de dispositivo do jogo (InputReader): true quando o gamepad está em uso,
        /// caso em que o hover do ponteiro é ignorado (o foco é do navegador de gamepad).
        /// </summary>
        public static Func<bool> ExternalGamepadCheck { get; set; }

        [Header("═══ REFERÊNCIAS ═══")]
        [Tooltip("Transform visual animado (hover, feedback). Se vazio usa o filho \"Visuals\" ou a própria carta.")]
        [SerializeField] private Transform _visualTarget;
        [Tooltip("Imagem opcional de brilho/contorno, tingida com as cores do elemento no hover e no arraste.")]
        [SerializeField] private Image _highlightImage;

        [Header("═══ INTERAÇÃO ═══")]
        [SerializeField] private bool _isDraggable = true;
        [SerializeField] private bool _isClickable = true;

        [Header("═══ MOVIMENTO ═══")]
        [Tooltip("Velocidade com que a carta desliza até o seu lugar na mão.")]
        [SerializeField] private float _followSpeed = 14f;
        [Tooltip("Abaixo desta distância a carta encaixa direto no alvo.")]
        [SerializeField] private float _snapDistance = 0.5f;
        [Tooltip("Duração do retorno quando a carta não tem lugar numa mão.")]
        [SerializeField] private float _returnDuration = 0.25f;

        [Header("═══ HOVER ═══")]
        [SerializeField] private float _hoverScale = 1.08f;
        [SerializeField] private float _pressScale = 0.95f;
        [SerializeField] private float _scaleDuration = 0.12f;

        [Header("═══ ARRASTE ═══")]
        [Tooltip("Alfa relativo da carta quando há um alvo válido sob ela (deixa ver o tabuleiro).")]
        [Range(0.2f, 1f)]
        [SerializeField] private float _validTargetAlpha = 0.75f;
        [SerializeField] private int _hoverSortingBoost = 50;
        [SerializeField] private int _dragSortingBoost = 100;

        [Header("═══ ABSORÇÃO ═══")]
        [SerializeField] private float _absorbDuration = 0.35f;

        [Header("═══ EVENTOS ═══")]
        public CardInteractionEvent OnCardClicked = new CardInteractionEvent();
        public CardInteractionEvent OnCardDragging = new CardInteractionEvent();
        public CardInteractionEvent OnCardDragEnded = new CardInteractionEvent();

        /// <summary>Disparado quando o ponteiro entra (true) ou sai (false) da carta.</summary>
        public event Action<bool> OnHoverStateChanged;

        // Estado
        private HandManager _hand;
        private bool _isDragging;
        private bool _isHovering;
        private bool _isPressed;
        private bool _externalControl;
        private bool _forwardingDrag;
        private CardDragContext _dragContext = CardDragContext.Invalid;

        // Alvo na mão
        private bool _hasHandTarget;
        private Vector3 _targetHandPosition;
        private Quaternion _targetHandRotation = Quaternion.identity;

        // Arraste
        private Vector3 _dragOffset;
        private Vector3 _dragStartPosition;
        private Quaternion _dragStartRotation = Quaternion.identity;
        private float _alphaBeforeDrag = 1f;

        // Visual
        private CanvasGroup _canvasGroup;
        private Canvas _canvas;
        private Vector3 _baseScale = Vector3.one;
        private int _baseSortingOrder;
        private Color _elementColor = Color.white;
        private Color _frameColor = Color.white;
        private Tween _scaleTween;
        private Tween _moveTween;

        #region Propriedades

        /// <summary>True enquanto a carta está sendo arrastada.</summary>
        public bool IsDragging => _isDragging;

        /// <summary>True enquanto o ponteiro está sobre a carta.</summary>
        public bool IsHovering => _isHovering;

        /// <summary>Escala de repouso do VisualTarget.</summary>
        public Vector3 BaseScale => _baseScale;

        /// <summary>Transform visual da carta, alvo das animações de feedback.</summary>
        public Transform VisualTarget => _visualTarget != null ? _visualTarget : transform;

        /// <summary>Posição (mundo) do lugar da carta na mão; a carta desliza até ela quando solta.</summary>
        public Vector3 TargetHandPosition
        {
            get => _targetHandPosition;
            set
            {
                _targetHandPosition = value;
                _hasHandTarget = true;
            }
        }

        /// <summary>Rotação (mundo) da carta no seu lugar na mão.</summary>
        public Quaternion TargetHandRotation
        {
            get => _targetHandRotation;
            set => _targetHandRotation = value;
        }

        #endregion

        #region Ciclo de vida

        private void Awake()
        {
            if (_visualTarget == null)
            {
                Transform visuals = transform.Find("Visuals");
                _visualTarget = visuals != null ? visuals : transform;
            }
            _baseScale = _visualTarget.localScale;

            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            _canvas = GetComponent<Canvas>();

            if (_highlightImage == null)
            {
                Transform highlight = _visualTarget.Find("Highlight");
                if (highlight == null) highlight = transform.Find("Highlight");
                if (highlight != null) _highlightImage = highlight.GetComponent<Image>();
            }

            // A carta pode ter sido registrada numa mão inativa antes do Awake: não apaga o alvo já recebido
            if (!_hasHandTarget)
            {
                _targetHandPosition = transform.position;
                _targetHandRotation = transform.rotation;
            }
            _dragStartPosition = transform.position;
            _dragStartRotation = transform.rotation;

            UpdateHighlight();
        }

        private void OnEnable()
        {
            PauseState.OnPauseChanged += HandlePauseChanged;
        }

        private void OnDisable()
        {
            PauseState.OnPauseChanged -= HandlePauseChanged;

            // Um objeto inativo não recebe mais eventos do EventSystem: encerra o estado de interação aqui
            if (_isDragging) FinishDrag();
            _forwardingDrag = false;
            _isPressed = false;
            _isHovering = false;

            KillTween(ref _scaleTween);
            if (!_externalControl && _visualTarget != null)
                _visualTarget.localScale = _baseScale;
            ApplySorting();
            UpdateHighlight();
        }

        private void OnDestroy()
        {
            if (_hand != null)
            {
                _hand.NotifyCardDestroyed(this);
                _hand = null;
            }

            KillTween(ref _scaleTween);
            KillTween(ref _moveTween);
            DOTween.Kill(this);
        }

        private void Update()
        {
            if (_externalControl || _isDragging || !_hasHandTarget) return;
            if (_moveTween != null && _moveTween.IsActive()) return;

            float t = 1f - Mathf.Exp(-_followSpeed * Time.unscaledDeltaTime);
            Vector3 position = transform.position;
            if ((position - _targetHandPosition).sqrMagnitude <= _snapDistance * _snapDistance)
            {
                transform.position = _targetHandPosition;
            }
            else
            {
                transform.position = Vector3.Lerp(position, _targetHandPosition, t);
            }
            transform.rotation = Quaternion.Slerp(transform.rotation, _targetHandRotation, t);
        }

        #endregion

        #region API pública

        /// <summary>Liga/desliga o arraste (cartas da loja, cartas travadas e fases sem deploy não arrastam).</summary>
        public void SetDraggable(bool draggable)
        {
            _isDraggable = draggable;
        }

        /// <summary>Liga/desliga o clique (OnCardClicked).</summary>
        public void SetClickable(bool clickable)
        {
            _isClickable = clickable;
        }

        /// <summary>
        /// Contexto do que está sob a carta durante o arraste (informado pelo gerente da mão). Só muda o feedback:
        /// com alvo válido a carta fica translúcida e o brilho assume a cor do alvo.
        /// </summary>
        public void SetDragContext(CardDragContext context)
        {
            if (_dragContext == context) return;
            _dragContext = context;

            if (_isDragging && _canvasGroup != null)
            {
                _canvasGroup.alpha = context == CardDragContext.Invalid
                    ? _alphaBeforeDrag
                    : _alphaBeforeDrag * _validTargetAlpha;
            }
            UpdateHighlight();
        }

        /// <summary>Ordem de desenho de repouso (cartas com Canvas próprio com overrideSorting).</summary>
        public void SetBaseSortingOrder(int order)
        {
            _baseSortingOrder = order;
            ApplySorting();
        }

        /// <summary>
        /// Cores do elemento da carta, usadas no brilho de hover/arraste.
        /// </summary>
        public void ApplyElementColors(Color backgroundColor, Color frameColor)
        {
            _elementColor = backgroundColor;
            _frameColor = frameColor;
            UpdateHighlight();
        }

        /// <summary>CanvasGroup da carta (criado no Awake se o prefab não tiver).</summary>
        public CanvasGroup GetCanvasGroup()
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
                if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            return _canvasGroup;
        }

        /// <summary>
        /// Devolve a carta ao seu lugar: encerra o arraste (se houver), retoma o controle da posição e desliza
        /// até o lugar na mão (ou até onde o arraste começou, se a carta não pertence a uma mão).
        /// </summary>
        public void ForceReturnToHand()
        {
            if (_isDragging) FinishDrag();
            _externalControl = false;
            _dragContext = CardDragContext.Invalid;
            KillTween(ref _moveTween);

            if (!_hasHandTarget)
            {
                _moveTween = transform.DOMove(_dragStartPosition, _returnDuration)
                    .SetEase(Ease.OutBack)
                    .SetUpdate(true);
                transform.rotation = _dragStartRotation;
            }

            UpdateScaleVisual();
            UpdateHighlight();
        }

        /// <summary>
        /// Passa o controle da posição para outro sistema (animação de absorção, overlays com layout próprio):
        /// a carta deixa de seguir a mão e de reagir com hover/arraste.
        /// </summary>
        public void BeginExternalControl()
        {
            if (_isDragging) FinishDrag();
            _externalControl = true;
            _forwardingDrag = false;
            _isPressed = false;
            KillTween(ref _moveTween);
            KillTween(ref _scaleTween);
            UpdateHighlight();
        }

        /// <summary>
        /// Animação da carta sendo absorvida pela unidade: voa até a posição (mundo 3D) do alvo na tela,
        /// encolhe e some. onComplete é chamado no fim (quem chama destrói a carta).
        /// </summary>
        public void PlayAbsorbAnimation(Vector3 targetWorldPosition, Action onComplete)
        {
            BeginExternalControl();

            Vector3 uiTarget = WorldToCardPlane(targetWorldPosition);
            float duration = Mathf.Max(0.01f, _absorbDuration);

            Sequence sequence = DOTween.Sequence();
            sequence.Append(transform.DOMove(uiTarget, duration).SetEase(Ease.InBack));
            sequence.Join(transform.DOScale(Vector3.zero, duration).SetEase(Ease.InQuad));
            if (_canvasGroup != null)
            {
                sequence.Join(_canvasGroup.DOFade(0f, duration));
            }
            sequence.SetUpdate(true);
            sequence.SetTarget(this);
            sequence.OnComplete(() => onComplete?.Invoke());
            _moveTween = sequence;
        }

        #endregion

        #region Mão (HandManager)

        internal void AttachToHand(HandManager hand)
        {
            _hand = hand;
        }

        internal void DetachFromHand(HandManager hand)
        {
            if (_hand != hand) return;
            _hand = null;
            // Fora da mão a carta fica onde está até alguém dar um novo alvo
            _hasHandTarget = false;
            if (_isHovering)
            {
                _isHovering = false;
                UpdateScaleVisual();
            }
        }

        #endregion

        #region Ponteiro

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_isDragging || _externalControl) return;
            if (_hand != null && _hand.IsAnyCardDragging) return;
            if (ExternalGamepadCheck != null && ExternalGamepadCheck()) return;
            SetHovering(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isPressed = false;
            SetHovering(false);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (_externalControl || PauseState.IsPaused) return;
            if (!_isClickable && !_isDraggable) return;
            _isPressed = true;
            UpdateScaleVisual();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_isPressed) return;
            _isPressed = false;
            UpdateScaleVisual();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Um arraste que termina sobre a própria carta não é um clique
            if (_isDragging || eventData.dragging) return;
            if (!_isClickable || PauseState.IsPaused) return;

            OnCardClicked.Invoke(this);
        }

        /// <summary>Submit do EventSystem (botão A com a carta focada pela navegação do gamepad): vale como clique.</summary>
        public void OnSubmit(BaseEventData eventData)
        {
            if (_isDragging || _externalControl) return;
            if (!_isClickable || PauseState.IsPaused) return;

            OnCardClicked.Invoke(this);
        }

        #endregion

        #region Arraste

        public void OnBeginDrag(PointerEventData eventData)
        {
            _forwardingDrag = false;

            bool canDrag = _isDraggable && !_externalControl && !PauseState.IsPaused
                && eventData.button == PointerEventData.InputButton.Left;
            if (!canDrag)
            {
                // Carta fixa: o arraste vai para quem estiver acima (ex: carrossel, scroll)
                _forwardingDrag = ForwardToParent(eventData, ExecuteEvents.beginDragHandler);
                return;
            }

            KillTween(ref _moveTween);
            _isDragging = true;
            _isPressed = false;
            _dragContext = CardDragContext.Invalid;
            _dragStartPosition = transform.position;
            _dragStartRotation = transform.rotation;

            if (_canvasGroup != null)
            {
                _alphaBeforeDrag = _canvasGroup.alpha;
                // Deixa os raycasts passarem para o que está embaixo (zonas de venda/drop)
                _canvasGroup.blocksRaycasts = false;
            }

            // Desenha por cima das vizinhas enquanto arrastada
            transform.SetAsLastSibling();

            // Endireita a carta enquanto está na mão do ponteiro
            transform.rotation = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
            // O deslocamento conta a partir de onde a carta foi pressionada (o BeginDrag chega depois do limiar de arraste)
            _dragOffset = TryGetPointerOnCardPlane(eventData, eventData.pressPosition, out Vector3 pressPoint)
                ? transform.position - pressPoint
                : Vector3.zero;

            if (_isHovering)
            {
                _isHovering = false;
                OnHoverStateChanged?.Invoke(false);
            }

            UpdateScaleVisual();
            ApplySorting();
            UpdateHighlight();

            OnCardDragging.Invoke(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_isDragging)
            {
                if (_forwardingDrag) ForwardToParent(eventData, ExecuteEvents.dragHandler);
                return;
            }

            if (TryGetPointerOnCardPlane(eventData, eventData.position, out Vector3 pointer))
            {
                transform.position = pointer + _dragOffset;
            }
            else
            {
                transform.position += new Vector3(eventData.delta.x, eventData.delta.y, 0f);
            }

            OnCardDragging.Invoke(this);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_isDragging)
            {
                if (_forwardingDrag) ForwardToParent(eventData, ExecuteEvents.endDragHandler);
                _forwardingDrag = false;
                return;
            }

            FinishDrag();

            // Os ouvintes decidem o destino; se nenhum consumir a carta, o Update a leva de volta ao lugar
            OnCardDragEnded.Invoke(this);
        }

        /// <summary>Encerra o estado de arraste e restaura raycasts, alfa e ordem de desenho.</summary>
        private void FinishDrag()
        {
            _isDragging = false;
            _dragContext = CardDragContext.Invalid;

            if (_canvasGroup != null)
            {
                _canvasGroup.blocksRaycasts = true;
                _canvasGroup.alpha = _alphaBeforeDrag;
            }

            if (_hand != null) _hand.RestoreSiblingOrder();

            UpdateScaleVisual();
            ApplySorting();
            UpdateHighlight();
        }

        private bool ForwardToParent<T>(PointerEventData eventData, ExecuteEvents.EventFunction<T> function)
            where T : IEventSystemHandler
        {
            Transform parent = transform.parent;
            if (parent == null) return false;

            GameObject handler = ExecuteEvents.GetEventHandler<T>(parent.gameObject);
            if (handler == null) return false;

            ExecuteEvents.Execute(handler, eventData, function);
            return true;
        }

        #endregion

        #region Espaço de tela

        /// <summary>Câmera do Canvas da carta (null em Screen Space Overlay).</summary>
        private Camera GetCanvasCamera()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            return root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
        }

        /// <summary>Ponto de tela do ponteiro projetado no plano da carta (plano do pai), em coordenadas de mundo.</summary>
        private bool TryGetPointerOnCardPlane(PointerEventData eventData, Vector2 screenPoint, out Vector3 worldPoint)
        {
            RectTransform plane = transform.parent as RectTransform;
            if (plane == null) plane = transform as RectTransform;
            if (plane == null)
            {
                worldPoint = Vector3.zero;
                return false;
            }

            Camera camera = eventData.pressEventCamera != null ? eventData.pressEventCamera : GetCanvasCamera();
            return RectTransformUtility.ScreenPointToWorldPointInRectangle(plane, screenPoint, camera, out worldPoint);
        }

        /// <summary>Converte uma posição do mundo 3D (unidade no tabuleiro) para o plano da carta na UI.</summary>
        private Vector3 WorldToCardPlane(Vector3 worldPosition)
        {
            Camera worldCamera = Camera.main;
            if (worldCamera == null) return transform.position;

            Vector3 screen = worldCamera.WorldToScreenPoint(worldPosition);
            RectTransform plane = transform.parent as RectTransform;
            if (plane != null &&
                RectTransformUtility.ScreenPointToWorldPointInRectangle(plane, new Vector2(screen.x, screen.y), GetCanvasCamera(), out Vector3 uiPoint))
            {
                return uiPoint;
            }
            return new Vector3(screen.x, screen.y, transform.position.z);
        }

        #endregion

        #region Visual

        private void HandlePauseChanged(bool paused)
        {
            if (!paused) return;
            _isPressed = false;
            SetHovering(false);
        }

        private void SetHovering(bool hovering)
        {
            if (_isHovering == hovering) return;
            _isHovering = hovering;

            UpdateScaleVisual();
            ApplySorting();
            UpdateHighlight();

            OnHoverStateChanged?.Invoke(hovering);
        }

        private void UpdateScaleVisual()
        {
            if (_externalControl || _isDragging || _visualTarget == null) return;

            float factor = 1f;
            if (_isHovering) factor *= _hoverScale;
            if (_isPressed) factor *= _pressScale;

            KillTween(ref _scaleTween);
            if (!isActiveAndEnabled)
            {
                _visualTarget.localScale = _baseScale * factor;
                return;
            }
            _scaleTween = _visualTarget.DOScale(_baseScale * factor, _scaleDuration)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true);
        }

        private void ApplySorting()
        {
            if (_canvas == null || !_canvas.overrideSorting) return;

            int boost = _isDragging ? _dragSortingBoost : (_isHovering ? _hoverSortingBoost : 0);
            _canvas.sortingOrder = _baseSortingOrder + boost;
        }

        private void UpdateHighlight()
        {
            if (_highlightImage == null) return;

            bool show = !_externalControl && (_isHovering || _isDragging);
            _highlightImage.enabled = show;
            if (!show) return;

            Color color;
            switch (_isDragging ? _dragContext : CardDragContext.Invalid)
            {
                case CardDragContext.Unit:
                case CardDragContext.NonUnitTarget:
                    color = _elementColor;
                    break;
                case CardDragContext.Slot:
                    color = Color.Lerp(_frameColor, Color.white, 0.5f);
                    break;
                default:
                    color = _frameColor;
                    break;
            }
            color.a = _isDragging && _dragContext == CardDragContext.Invalid ? 0.35f : 0.85f;
            _highlightImage.color = color;
        }

        private static void KillTween(ref Tween tween)
        {
            if (tween != null && tween.IsActive()) tween.Kill();
            tween = null;
        }

        #endregion
    }
}
