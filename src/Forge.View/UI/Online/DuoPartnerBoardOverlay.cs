/*
 * Shows a partner's snapshot units as cards laid over the local arena. Each unit's bench slot is
 * projected from world space into the overlay rectangle, and a centered row is used when that
 * projection fails. EnsureInstance finds one overlay or builds its UI hierarchy in code. Show then
 * fills the cards, wires the close button to the peek controller and fades in, while Hide fades
 * out and destroys the cards afterwards. The card list, the fade tween and the current snapshot
 * are instance state shared by Show, SetLoadingState, PopulateUnits and Hide, and a small pointer
 * handler scales a card on hover and shows or hides the unit tooltip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Data;
using Forge.Core.Data.Online;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Lobby;
using Forge.View.UI.Tooltip;
using DG.Tweening;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Live spectator overlay showing the current private board units of the partner during combat.
    /// Places the partner's units over the arena slots, preserving spatial context.
    /// </summary>
    public class DuoPartnerBoardOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set by EnsureInstance or Awake; Awake destroys any second overlay's GameObject, so this
        /// keeps pointing at the first one.
        /// </summary>
        public static DuoPartnerBoardOverlay Instance { get; private set; }

        [Header("═══ ROOT ═══")]
        [SerializeField] private CanvasGroup _mainCanvasGroup;
        /// <summary>
        /// BuildAndSerializeHierarchy sets this to the overlay's own GameObject, so Show and Hide
        /// toggling it activate and deactivate this component's object too.
        /// </summary>
        [SerializeField] private GameObject _overlayContainer;

        [Header("═══ HEADER ═══")]
        [SerializeField] private Button _btnClose;

        [Header("═══ BOARD SLOTS CONTAINER ═══")]
        [SerializeField] private RectTransform _cardsContainer;
        [SerializeField] private TextMeshProUGUI _emptyStateText;

        [Header("═══ PREFAB & THEME ═══")]
        [SerializeField] private DuoPartnerUnitCard _unitCardPrefab;
        [SerializeField] private ShopThemeSO _shopTheme;

        /// <summary>
        /// Cards created by the last PopulateUnits; ClearCards kills their tweens and destroys them
        /// before each refill and after hiding.
        /// </summary>
        private readonly List<GameObject> _spawnedCards = new();
        /// <summary>
        /// Killed before every new fade; a killed DOTween tween does not fire OnComplete, so a Show
        /// during a running Hide keeps the fresh cards instead of having them cleared.
        /// </summary>
        private Tween _fadeTween;
        /// <summary>
        /// Kept so SetLoadingState can decide, once loading ends, whether the empty-state text is
        /// still needed.
        /// </summary>
        private DuoPartnerSnapshot _currentSnapshot;

        /// <summary>
        /// Finds or creates and helps initialize the singleton instance.
        /// </summary>
        public static DuoPartnerBoardOverlay EnsureInstance()
        {
            if (Instance != null) return Instance;

            // Attempt to find an existing instance in the scene (even inactive)
            var existing = FindFirstObjectByType<DuoPartnerBoardOverlay>(FindObjectsInactive.Include);
            // FindObjectsInactive.Include lets an overlay that Hide has deactivated be reused
            // instead of building a duplicate.
            if (existing != null)
            {
                Instance = existing;
                return existing;
            }

            // Find any active canvas in the scene to anchor the overlay
            Canvas anchorCanvas = null;
            // Only active canvases are returned, in unspecified order because sorting is off; the
            // first screen-space overlay or root canvas in that array is taken.
            var canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (var c in canvases)
            {
                // Any root canvas passes this test, so a world-space or camera root canvas can be
                // picked before a screen-space overlay canvas later in the array.
                if (c.renderMode == RenderMode.ScreenSpaceOverlay || c.isRootCanvas)
                {
                    anchorCanvas = c;
                    break;
                }
            }
            // Reached only when every found canvas is nested and not screen-space overlay; the
            // first of them is used.
            if (anchorCanvas == null && canvases.Length > 0)
            {
                anchorCanvas = canvases[0];
            }

            // Create a dedicated overlay canvas if none exists
            if (anchorCanvas == null)
            {
                // No active canvas exists, so a screen-space overlay canvas is created; the
                // GraphicRaycaster lets the close button and hover handlers receive pointer
                // events.
                var canvasGO = new GameObject("[DuoBoardOverlayCanvas]", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                anchorCanvas = canvasGO.GetComponent<Canvas>();
                anchorCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                
                var scaler = canvasGO.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Scaling against 1920x1080 keeps the fixed pixel sizes used by the hierarchy
                // builder proportional on other resolutions.
                scaler.referenceResolution = new Vector2(1920, 1080);
            }

            // Instantiate the overlay panel
            var go = new GameObject("[DuoPartnerBoardOverlay]", typeof(RectTransform));
            // Passing false keeps the new rect's local values instead of compensating for the
            // canvas transform, and SetStretch then makes it fill the canvas.
            go.transform.SetParent(anchorCanvas.transform, false);
            SetStretch(go);

            var overlay = go.AddComponent<DuoPartnerBoardOverlay>();
            // Builds the header, cards container and empty-state text on this GameObject and
            // leaves it inactive at alpha zero until Show.
            overlay.BuildRuntimeHierarchy();

            Instance = overlay;
            return overlay;
        }

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, so the first instance and its hierarchy
            // stay in charge.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// With isLoading true, only the loading text is shown and no cards are created for the
        /// snapshot.
        /// </summary>
        public void Show(DuoPartnerSnapshot snapshot, bool isLoading = false)
        {
            // Stored before building and populating so a later SetLoadingState(false) reads this
            // snapshot.
            _currentSnapshot = snapshot;

            // Any missing reference triggers a full rebuild, which destroys every child of this
            // GameObject and resets alpha to zero, so Show then fades in from zero.
            if (_overlayContainer == null || _cardsContainer == null || _btnClose == null)
            {
                BuildRuntimeHierarchy();
            }

            // Must follow the rebuild, which leaves the container inactive.
            _overlayContainer.SetActive(true);
            PopulateUnits(snapshot, isLoading);

            // Close button logic
            if (_btnClose != null)
            {
                // Clearing first keeps a single handler across repeated Show calls; closing is
                // routed through the peek controller rather than calling Hide directly.
                _btnClose.onClick.RemoveAllListeners();
                _btnClose.onClick.AddListener(() =>
                {
                    DuoPartnerPeekController.EnsureInstance().ExitPeekMode();
                });
            }

            // Fade-in transition
            _fadeTween?.Kill();
            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.blocksRaycasts = true;
                _mainCanvasGroup.interactable = true;
                // An overlay already near full opacity, as when Show refreshes an open overlay,
                // skips the fade; anything lower, such as 0.5 midway through a Hide, restarts from
                // zero over 0.28 seconds.
                if (_mainCanvasGroup.alpha < 0.95f)
                {
                    _mainCanvasGroup.alpha = 0f;
                    // SetUpdate(true) runs the fade on unscaled time, so it finishes even when
                    // Time.timeScale is zero.
                    _fadeTween = _mainCanvasGroup
                        .DOFade(1f, 0.28f)
                        .SetEase(Ease.OutQuad)
                        .SetUpdate(true);
                }
                else
                {
                    _mainCanvasGroup.alpha = 1f;
                }
            }
        }

        /// <summary>
        /// Touches only the empty-state text, never the cards; with isLoading false it shows the
        /// no-units message when the stored snapshot has no army, otherwise hides the text.
        /// </summary>
        public void SetLoadingState(bool isLoading)
        {
            if (_emptyStateText != null)
            {
                if (isLoading)
                {
                    _emptyStateText.gameObject.SetActive(true);
                    _emptyStateText.text = "Sincronizando time do parceiro...";
                }
                else
                {
                    // A null snapshot, a null army and an empty army are all treated as having no
                    // units.
                    if (_currentSnapshot == null || _currentSnapshot.Army == null || _currentSnapshot.Army.Count == 0)
                    {
                        _emptyStateText.gameObject.SetActive(true);
                        _emptyStateText.text = "O parceiro não possui unidades posicionadas nesta rodada.";
                    }
                    else
                    {
                        _emptyStateText.gameObject.SetActive(false);
                    }
                }
            }
        }

        public void Hide()
        {
            // Dismiss any active tooltip
            UnitTooltip.Instance?.Hide();

            // Fade-out transition
            _fadeTween?.Kill();
            // Raycasts and interaction are cut at once so the fading overlay stops catching input,
            // while the cards and container remain until the 0.22 second fade ends.
            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.blocksRaycasts = false;
                _mainCanvasGroup.interactable = false;
                _fadeTween = _mainCanvasGroup
                    .DOFade(0f, 0.22f)
                    .SetEase(Ease.InQuad)
                    .SetUpdate(true)
                    .OnComplete(() =>
                    {
                        // Runs only if the fade completes; a Kill from a following Show or Hide
                        // skips this teardown.
                        ClearCards();
                        if (_overlayContainer != null)
                        {
                            _overlayContainer.SetActive(false);
                        }
                    });
            }
            else
            {
                // With no canvas group there is nothing to fade, so teardown happens immediately.
                ClearCards();
                if (_overlayContainer != null)
                {
                    _overlayContainer.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Elevates the overlay sibling hierarchy index so it is fully visible and interactable.
        /// </summary>
        public void BringToFront()
        {
            // The last sibling is drawn above its siblings under the same parent and is hit first
            // by that canvas's raycaster.
            transform.SetAsLastSibling();
        }

        /// <summary>
        /// Clears old cards, then either shows a text state or creates one card per valid unit,
        /// placing it over that unit's arena slot or in a fallback row.
        /// </summary>
        private void PopulateUnits(DuoPartnerSnapshot snapshot, bool isLoading = false)
        {
            ClearCards();

            // Loading takes precedence over whatever the snapshot contains.
            if (isLoading)
            {
                if (_emptyStateText != null)
                {
                    _emptyStateText.gameObject.SetActive(true);
                    _emptyStateText.text = "Sincronizando time do parceiro...";
                }
                return;
            }

            if (snapshot == null || snapshot.Army == null || snapshot.Army.Count == 0)
            {
                if (_emptyStateText != null)
                {
                    _emptyStateText.gameObject.SetActive(true);
                    _emptyStateText.text = "O parceiro não possui unidades posicionadas nesta rodada.";
                }
                return;
            }

            if (_emptyStateText != null)
            {
                _emptyStateText.gameObject.SetActive(false);
            }

            // Retrieve the arena slot layout mapping
            List<BenchSlot> slots = null;
            if (SlotManager.Instance != null)
            {
                // Unlocked slots are preferred and all slots are used when that list is null or
                // empty; without a SlotManager, slots stays null and every card goes to the row
                // layout.
                slots = SlotManager.Instance.GetUnlockedSlots();
                if (slots == null || slots.Count == 0)
                {
                    slots = SlotManager.Instance.GetAllSlots();
                }
            }

            // Project the slots to the screen using the main camera
            var mainCam = Camera.main;
            // When false, every card takes the fallback row below.
            bool hasWorldMapping = mainCam != null && slots != null && slots.Count > 0;

            for (int i = 0; i < snapshot.Army.Count; i++)
            {
                var unit = snapshot.Army[i];
                // A skipped unit leaves no card but keeps its index i, so the row positions and
                // entrance delays leave a gap where it would be.
                if (unit == null || unit.Stats == null) continue;

                var cardGO = CreateUnitCard(unit, i);
                _spawnedCards.Add(cardGO);

                var rt = cardGO.GetComponent<RectTransform>();

                // Match the unit to its spatial arena slot
                BenchSlot targetSlot = null;
                if (slots != null && slots.Count > 0)
                {
                    // Slot choice: a SlotIndex inside the list indexes it directly; otherwise a
                    // nonzero Position picks the nearest slot ignoring height; otherwise the army
                    // index is used. With 5 slots, SlotIndex 7 and Position (3, 1, 2), the slot
                    // closest to x 3, z 2 is taken.
                    if (unit.SlotIndex >= 0 && unit.SlotIndex < slots.Count)
                    {
                        targetSlot = slots[unit.SlotIndex];
                    }
                    else if (unit.Position != Vector3.zero)
                    {
                        // Find the slot with the closest spatial proximity (XZ plane)
                        float minDist = float.MaxValue;
                        foreach (var s in slots)
                        {
                            // If every entry is null, targetSlot stays null and the card falls
                            // back to the row.
                            if (s == null) continue;
                            var slotPos = new Vector3(s.transform.position.x, 0f, s.transform.position.z);
                            var unitPos = new Vector3(unit.Position.x, 0f, unit.Position.z);
                            float dist = Vector3.Distance(slotPos, unitPos);
                            if (dist < minDist)
                            {
                                minDist = dist;
                                targetSlot = s;
                            }
                        }
                    }
                    else
                    {
                        // Fallback to list order if no specific mapping is found
                        targetSlot = i < slots.Count ? slots[i] : null;
                    }
                }

                // Attempt to overlay exactly onto the 3D spatial world slot
                if (hasWorldMapping && targetSlot != null)
                {
                    var worldPos = targetSlot.transform.position + Vector3.up * 0.4f; // Slightly raise above tile surface
                    var screenPos = mainCam.WorldToScreenPoint(worldPos);

                    // A z of zero or less means the point is behind the camera, where the
                    // projected x and y are not usable, so such cards use the row.
                    if (screenPos.z > 0)
                    {
                        // Resolve local coordinates within the overlay's container rect transform
                        var rootRT = _cardsContainer != null ? _cardsContainer 
                                                              : GetComponentInParent<Canvas>()?.GetComponent<RectTransform>();

                        // The null camera matches a screen-space overlay canvas; the point comes
                        // back relative to the container's pivot, which is its center, so using it
                        // as anchoredPosition with centered anchors puts the card right on the
                        // projected spot.
                        if (rootRT != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRT, screenPos, null, out var localPoint))
                        {
                            // Align the card at its spatial world position without layout group interference
                            rt.anchorMin = new Vector2(0.5f, 0.5f);
                            rt.anchorMax = new Vector2(0.5f, 0.5f);
                            rt.pivot = new Vector2(0.5f, 0.5f);
                            rt.anchoredPosition = localPoint;

                            AnimateCardEntrance(cardGO, i);
                            continue; // Successfully placed in world perspective
                        }
                    }
                }

                // Fallback: position in a centered row
                const float fallbackSpacing = 195f;
                // The row is centered on the anchor: for 4 units the offset is -(3 * 195) / 2 =
                // -292.5, giving x positions of -292.5, -97.5, 97.5 and 292.5.
                float centeredOffset = -((snapshot.Army.Count - 1) * fallbackSpacing) / 2f;
                // The row's anchor sits at 42% of the container height, a little below center.
                rt.anchorMin = new Vector2(0.5f, 0.42f);
                rt.anchorMax = new Vector2(0.5f, 0.42f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(centeredOffset + (i * fallbackSpacing), 0f);
                AnimateCardEntrance(cardGO, i);
            }
        }

        /// <summary>
        /// An unassigned prefab is loaded from Resources and cached in the field, so the load
        /// happens once when it succeeds.
        /// </summary>
        private GameObject CreateUnitCard(PlayerUnitData data, int index)
        {
            if (_unitCardPrefab == null)
            {
                _unitCardPrefab = Resources.Load<DuoPartnerUnitCard>("UI/Cards/DuoPartner_Card");
            }

            if (_unitCardPrefab == null)
            {
                Debug.LogError("[DuoPartnerBoardOverlay] Unit Card Prefab is not assigned! Please assign it in the inspector.");
                return new GameObject($"PartnerUnitCard_Fallback_{index}");
            }

            // Instantiate the card prefab
            var card = Instantiate(_unitCardPrefab, _cardsContainer);
            card.gameObject.name = $"PartnerUnitCard_{index}";

            // Normalize local scale & rotation so that container scaling or LayoutGroups
            // don't introduce nested scale multiplications
            var rectTransform = card.GetComponent<RectTransform>();
            // 0.8 is the card's resting scale; AnimateCardEntrance reads it as the target, and the
            // tooltip trigger receives it as its hover base.
            rectTransform.localScale = new Vector3(0.8f, 0.8f, 1f);
            rectTransform.localRotation = Quaternion.identity;
            rectTransform.anchoredPosition3D = Vector3.zero;

            // External control with dragging and clicking turned off keeps these cards
            // display-only.
            var cardInteraction = card.GetComponent<CraftCards.CardInteraction>();
            if (cardInteraction != null)
            {
                cardInteraction.BeginExternalControl();
                cardInteraction.SetDraggable(false);
                cardInteraction.SetClickable(false);
            }

            // Initialize with the unit data and theme
            card.Initialize(data, _shopTheme);
            return card.gameObject;
        }

        private void AnimateCardEntrance(GameObject card, int index)
        {
            var targetScale = card.transform.localScale;
            // Guards against animating to a zero scale by falling back to the default resting
            // scale.
            if (targetScale == Vector3.zero)
            {
                targetScale = new Vector3(0.8f, 0.8f, 1f);
            }

            var trigger = card.GetComponent<PartnerCardTooltipTrigger>();
            if (trigger != null)
            {
                // The trigger receives the target before the card is shrunk to zero, so it never
                // records zero or a mid-entrance scale as its base.
                trigger.SetBaseScale(targetScale);
            }

            card.transform.localScale = Vector3.zero;
            // Cards are staggered by 0.04 seconds per army index, so the card at index 4 starts
            // after 0.16 seconds.
            float delay = index * 0.04f;
            
            // OutBack overshoots slightly before settling; unscaled time keeps the entrance
            // running while the game is paused.
            card.transform.DOScale(targetScale, 0.38f)
                .SetDelay(delay)
                .SetEase(Ease.OutBack)
                .SetUpdate(true);
        }

        private void ClearCards()
        {
            foreach (var go in _spawnedCards)
            {
                if (go != null)
                {
                    // Tweens on the transform are killed first so that no running scale tween
                    // still targets a destroyed object.
                    go.transform.DOKill();
                    Destroy(go);
                }
            }
            _spawnedCards.Clear();
        }

        #region Runtime Hierarchy Builder

        /// <summary>
        /// Called by EnsureInstance on a new overlay and by Show when a serialized reference is
        /// missing.
        /// </summary>
        public void BuildRuntimeHierarchy()
        {
            BuildAndSerializeHierarchy(gameObject, this);
        }

        /// <summary>
        /// Writes the overlay's private fields directly, so any root and overlay pair can be wired
        /// without inspector assignments.
        /// </summary>
        public static void BuildAndSerializeHierarchy(GameObject rootGO, DuoPartnerBoardOverlay overlay)
        {
            if (rootGO == null || overlay == null) return;

            // The root itself becomes the container, so Show and Hide toggle the overlay's own
            // GameObject.
            overlay._overlayContainer = rootGO;
            SetStretch(overlay._overlayContainer);

            // An existing CanvasGroup or Image is reused, so repeated builds do not stack
            // components.
            if (!rootGO.TryGetComponent<CanvasGroup>(out overlay._mainCanvasGroup))
            {
                overlay._mainCanvasGroup = rootGO.AddComponent<CanvasGroup>();
            }
            overlay._mainCanvasGroup.alpha = 0f;
            overlay._mainCanvasGroup.blocksRaycasts = false;
            overlay._mainCanvasGroup.interactable = false;

            // Translucent dimming backdrop fills the entire host screen/panel
            if (!rootGO.TryGetComponent<Image>(out var bgImage))
            {
                bgImage = rootGO.AddComponent<Image>();
            }
            bgImage.color = new Color(0.02f, 0.04f, 0.09f, 0.55f); // Rich midnight dim
            // The backdrop takes no raycasts, so clicks on empty overlay areas reach UI behind it;
            // only raycast-target children such as the close button image catch them.
            bgImage.raycastTarget = false;

            // Clean out any existing children
            for (int i = rootGO.transform.childCount - 1; i >= 0; i--)
            {
                // Iterating backward keeps the indices valid while DestroyImmediate removes
                // children at once; outside play mode Destroy is not allowed, hence the split.
                var child = rootGO.transform.GetChild(i).gameObject;
                if (Application.isPlaying) Destroy(child);
                else DestroyImmediate(child);
            }

            // ── 1. TOP HEADER CLOSE BAR ──
            var headerPanel = CreateUIElement("HeaderPanel", overlay._overlayContainer);
            // The header is a 100x76 box anchored to the top-right corner, centered 56 units below
            // it.
            SetAnchoredPosition(headerPanel, new Vector2(100f, 76f), new Vector2(0f, -56f), new Vector2(1f, 1f), new Vector2(1f, 1f));

            // Close Button
            var btnCloseGO = CreateUIElement("Btn_Close", headerPanel);
            // A 44x44 button anchored to the header's right-edge midpoint, 16 units inward.
            SetAnchoredPosition(btnCloseGO, new Vector2(44f, 44f), new Vector2(-16f, 0f), new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
            var btnCloseImg = btnCloseGO.AddComponent<Image>();
            btnCloseImg.color = new Color(0.12f, 0.15f, 0.22f, 0.9f);
            overlay._btnClose = btnCloseGO.AddComponent<Button>();
            overlay._btnClose.targetGraphic = btnCloseImg;

            var closeTxtGO = CreateTextMeshPro("Txt_Close", btnCloseGO, "X", 22f, TextAlignmentOptions.Center, new Color(0.8f, 0.85f, 0.9f));
            SetStretch(closeTxtGO);

            // ── 2. BOARD CARDS CONTAINER ──
            var cardsContainerGO = CreateUIElement("CardsContainer", overlay._overlayContainer);
            // A full-stretch rect with the default center pivot, which PopulateUnits relies on
            // when converting screen points to local positions.
            SetStretch(cardsContainerGO);
            overlay._cardsContainer = cardsContainerGO.GetComponent<RectTransform>();

            // Empty State text
            var emptyTxtGO = CreateTextMeshPro("Txt_EmptyState", overlay._overlayContainer, "", 15f, TextAlignmentOptions.Center, new Color(0.75f, 0.8f, 0.9f));
            // Added after the cards container, so the text draws above the cards; it is 500x40 and
            // sits at 45% of the height.
            SetAnchoredPosition(emptyTxtGO, new Vector2(500f, 40f), new Vector2(0f, 0f), new Vector2(0.5f, 0.45f), new Vector2(0.5f, 0.45f));
            overlay._emptyStateText = emptyTxtGO.GetComponent<TextMeshProUGUI>();
            overlay._emptyStateText.gameObject.SetActive(false);

            // Left inactive until Show activates it.
            overlay._overlayContainer.SetActive(false);
        }

        /// <summary>
        /// Passing false keeps the default local transform under the parent; a null parent leaves
        /// the object at the scene root.
        /// </summary>
        public static GameObject CreateUIElement(string name, GameObject parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Full anchors with zero offsets make the rect match its parent exactly; objects without a
        /// RectTransform are left unchanged.
        /// </summary>
        public static void SetStretch(GameObject go)
        {
            var rt = go.GetComponent<RectTransform>();
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// pos runs from the anchor point to the centered pivot, and size is the sizeDelta, which
        /// equals the full size only when the anchors coincide, as in every call here.
        /// </summary>
        public static void SetAnchoredPosition(GameObject go, Vector2 size, Vector2 pos, Vector2 anchorMin, Vector2 anchorMax)
        {
            var rt = go.GetComponent<RectTransform>();
            if (rt == null) return;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// Created texts never take raycasts, so pointer events fall through to the graphics
        /// beneath them.
        /// </summary>
        public static GameObject CreateTextMeshPro(string name, GameObject parent, string text, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            var go = CreateUIElement(name, parent);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.alignment = alignment;
            tmp.color = color;
            tmp.raycastTarget = false;
            return go;
        }

        #endregion
    }

    /// <summary>
    /// Hover handler for partner unit card that displays the unit tooltip.
    /// Subscribes directly to pointer enter/exit events with zero Update() overhead.
    /// </summary>
    public class PartnerCardTooltipTrigger : MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler
    {
        /// <summary>
        /// Null until Initialize; with no data, hovering does nothing, but exit still resets the
        /// scale.
        /// </summary>
        private PlayerUnitData _data;
        /// <summary>
        /// The default resting scale, used until SetBaseScale or a capture replaces it.
        /// </summary>
        private Vector3 _baseScale = new Vector3(0.8f, 0.8f, 1f);
        /// <summary>
        /// Once true, the live scale is no longer read, so hover scaling never compounds: the pop
        /// always targets 1.08 times the stored base.
        /// </summary>
        private bool _baseScaleCaptured;

        public void Initialize(PlayerUnitData data)
        {
            _data = data;
            CaptureBaseScale();
        }

        public void SetBaseScale(Vector3 scale)
        {
            _baseScale = scale;
            _baseScaleCaptured = true;
        }

        private void CaptureBaseScale()
        {
            // Only the first nonzero scale is recorded; the zero scale at the start of the
            // entrance tween is never taken.
            if (!_baseScaleCaptured && transform.localScale != Vector3.zero)
            {
                _baseScale = transform.localScale;
                _baseScaleCaptured = true;
            }
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (_data == null) return;
            CaptureBaseScale();

            // Visual hover pop
            transform.DOKill();
            // Killing first stops the entrance tween or a previous hover tween; with a base of
            // 0.8, the pop targets 0.864 over 0.18 seconds.
            transform.DOScale(_baseScale * 1.08f, 0.18f)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true);

            if (UnitTooltip.Instance != null)
            {
                // The tooltip is placed at the pointer's screen position carried by the event.
                Vector2 pointerScreenPosition = eventData.position;
                UnitTooltip.Instance.Show(_data, pointerScreenPosition);
            }
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Runs even without data, returning the card to its base scale over 0.16 seconds.
            CaptureBaseScale();

            // Visual settle back to base scale
            transform.DOKill();
            transform.DOScale(_baseScale, 0.16f)
                .SetEase(Ease.InQuad)
                .SetUpdate(true);

            // Hide tooltip locally on exit
            UnitTooltip.Instance?.Hide();
        }

        /// <summary>
        /// Runs when the card is disabled or destroyed, which includes ClearCards and deactivating
        /// the overlay container.
        /// </summary>
        private void OnDisable()
        {
            // Always hide tooltip if the card is deactivated or destroyed
            UnitTooltip.Instance?.Hide();
        }
    }
}
