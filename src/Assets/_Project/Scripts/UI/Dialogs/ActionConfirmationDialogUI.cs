/*
 * Shows one modal yes/no dialog for an ActionConfirmationRequest and routes the player's answer
 * back to that request's OnConfirm or OnCancel callback. Callers obtain the dialog through
 * EnsureInstance, which reuses a live or inactive scene copy, instantiates a Resources prefab, or
 * builds the whole hierarchy in code, and then call Show. Show stores the request, fills texts and
 * icon previews, and opens the UIJuicePanel. Keyboard, secondary input and the buttons all lead
 * into OnConfirmClicked or OnCancelClicked, which set _isActionHandled so only the first answer
 * counts. Close plays the panel's close animation, hides the object, clears the request and only
 * then runs the chosen callback; a language change re-localizes the texts, and entering Combat or
 * GameOver cancels the dialog.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.View.UI.Juice;
using Forge.Core.Systems.Confirmation;
using Forge.Core.Localization;
using Forge.Core.InputManagement;
using Forge.Core.Systems;
using Forge.Core.Enums;
using Forge.View.Animation;

namespace Forge.View.UI.Dialogs
{
    /// <summary>
    /// ConfirmationDialog Component - Supports Variant Layout and Precise Creature Previews.
    /// </summary>
    [RequireComponent(typeof(UIJuicePanel))]
    public class ActionConfirmationDialogUI : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake on the first copy and by EnsureInstance; later copies destroy themselves in
        /// Awake, and OnDestroy clears it only while it still points at this object.
        /// </summary>
        public static ActionConfirmationDialogUI Instance { get; private set; }

        [Header("═══ ELEMENTOS VISUAIS ═══")]
        [SerializeField] private CanvasGroup _backdrop;
        [SerializeField] private RectTransform _panelContainer;
        [SerializeField] private TextMeshProUGUI _txtTitle;
        [SerializeField] private TextMeshProUGUI _txtDescription;

        [Header("═══ PREVIEW DE ÍCONES (OPCIONAL) ═══")]
        [SerializeField] private GameObject _previewContainer;
        /// <summary>
        /// Preview images whose materials may be replaced per request; CleanupIconMaterials
        /// destroys any material on them that differs from the Image's default.
        /// </summary>
        [SerializeField] private Image _imgPrimaryIcon;
        [SerializeField] private Image _imgSecondaryIcon;
        [SerializeField] private GameObject _arrowIndicator;

        [Header("═══ TOGGLE / NÃO PERGUNTAR ═══")]
        [SerializeField] private Toggle _toggleDontAskAgain;
        [SerializeField] private TextMeshProUGUI _txtDontAskAgain;

        [Header("═══ BOTÕES DE AÇÃO ═══")]
        [SerializeField] private Button _btnConfirm;
        [SerializeField] private TextMeshProUGUI _txtConfirm;
        [SerializeField] private Button _btnCancel;
        [SerializeField] private TextMeshProUGUI _txtCancel;

        private UIJuicePanel _juicePanel;
        /// <summary>
        /// The request being answered, null while closed. Show sets it before activating the
        /// object, so Awake, which runs at that moment for a copy that has never been active, sees
        /// it and does not hide the object again.
        /// </summary>
        private ActionConfirmationRequest _currentRequest;
        /// <summary>
        /// One-shot latch per Show: the first confirm or cancel sets it, so a click and a key press
        /// in the same frame, or a cancel arriving during the close animation, cannot fire a second
        /// callback.
        /// </summary>
        private bool _isActionHandled = false;

        /// <summary>
        /// False whenever there is no juice panel, and Update reads input only while this is true.
        /// </summary>
        public bool IsOpen => _juicePanel != null && _juicePanel.IsOpen;

        private void Awake()
        {
            // A duplicate is destroyed before it subscribes to anything, so only the registered
            // Instance listens to language and phase events.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            _juicePanel = GetComponent<UIJuicePanel>();
            if (_juicePanel != null) _juicePanel.SetExternalControl(true);

            // Prefab and scene copies have serialized references at this point; for the dialog
            // built by CreateProceduralDialog the fields are still null here, so that method calls
            // SetupButtons again after wiring them.
            SetupButtons();

            // These subscriptions happen only if the managers already exist when Awake runs; a
            // manager created later is not subscribed to.
            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged += RefreshTexts;

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;

            if (_backdrop != null) _backdrop.gameObject.SetActive(false);
            // Starts hidden unless a request is already stored, which is the case when Show itself
            // activates a copy that has never been active.
            if (_currentRequest == null) gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Releases any per-request icon materials along with the dialog.
            CleanupIconMaterials();

            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged -= RefreshTexts;

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
        }

        private void SetupButtons()
        {
            if (_btnConfirm != null)
            {
                // Clearing first keeps the second call from CreateProceduralDialog from adding a
                // duplicate runtime handler.
                _btnConfirm.onClick.RemoveAllListeners();
                _btnConfirm.onClick.AddListener(OnConfirmClicked);
            }
            if (_btnCancel != null)
            {
                _btnCancel.onClick.RemoveAllListeners();
                _btnCancel.onClick.AddListener(OnCancelClicked);
            }
        }

        private void Update()
        {
            // Input is read only while the panel is open and no answer has been taken yet.
            if (!IsOpen || _isActionHandled) return;

            // Cancel is tested before confirm, so Escape and Enter pressed in the same frame count
            // as a cancel.
            if (Input.GetKeyDown(KeyCode.Escape) || (InputReader.Instance != null && InputReader.Instance.IsSecondaryPressed()))
            {
                OnCancelClicked();
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                OnConfirmClicked();
            }
            else if (GamepadFocusController.Instance != null && GamepadFocusController.Instance.IsUsingGamepad)
            {
                // While a gamepad is in use, the selection is moved back to the confirm button
                // whenever nothing is selected or the selection is anything other than the confirm
                // button, the cancel button or the toggle, which keeps focus inside the dialog.
                var current = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
                if (current == null || (current != _btnConfirm.gameObject && current != _btnCancel.gameObject && (_toggleDontAskAgain == null || current != _toggleDontAskAgain.gameObject)))
                {
                    UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_btnConfirm.gameObject);
                }
            }
        }

        public void Show(ActionConfirmationRequest request)
        {
            // A null request is ignored and the dialog stays as it was.
            if (request == null) return;

            _currentRequest = request;
            // Cleared for the new request so it can be answered even though the previous one
            // already set the latch.
            _isActionHandled = false;

            // For a copy that has never been active, this call runs Awake, after _currentRequest
            // is already set.
            gameObject.SetActive(true);
            if (_backdrop != null)
            {
                _backdrop.gameObject.SetActive(true);
                _backdrop.alpha = 1f;
                _backdrop.blocksRaycasts = true;
            }

            // Texts and icons are filled only after _currentRequest is set, because RefreshTexts
            // returns early when there is no request.
            RefreshTexts();
            SetupIcons(request);

            if (_toggleDontAskAgain != null)
            {
                _toggleDontAskAgain.gameObject.SetActive(request.ShowDontAskAgain);
                // The opt-out is cleared every time, so a choice made on one prompt never carries
                // over to the next.
                _toggleDontAskAgain.isOn = false;
            }

            if (_juicePanel != null)
            {
                _juicePanel.Open();
            }
            else
            {
                // Without a juice panel, the object's own CanvasGroup, if present, is made visible
                // and interactive directly.
                var cg = GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.alpha = 1f;
                    cg.interactable = true;
                    cg.blocksRaycasts = true;
                }
            }

            // The modal focus context is pushed only when a gamepad is in use; Close pops it under
            // the same check.
            if (GamepadFocusController.Instance != null && GamepadFocusController.Instance.IsUsingGamepad)
            {
                GamepadFocusController.Instance.SetContext(GamepadFocusController.FocusContext.DialogModal, true);
            }

            if (_btnConfirm != null)
            {
                // Confirm is preselected so that keyboard or gamepad navigation starts on it.
                UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_btnConfirm.gameObject);
            }
        }

        private void SetupIcons(ActionConfirmationRequest request)
        {
            // Materials from the previous request are released first, before any early return
            // below.
            CleanupIconMaterials();

            if (_previewContainer == null) return;

            if (request == null)
            {
                _previewContainer.SetActive(false);
                return;
            }

            // Resolução robusta do sprite (prioriza PrimaryIcon, fallback para PrimaryStats?.UnitSprite)
            Sprite primarySprite = request.PrimaryIcon != null ? request.PrimaryIcon : request.PrimaryStats?.UnitSprite;
            Sprite secondarySprite = request.SecondaryIcon != null ? request.SecondaryIcon : request.SecondaryStats?.UnitSprite;

            // Example: with PrimaryIcon null and PrimaryStats.UnitSprite set, hasPrimary is true
            // and the unit sprite is shown with its variant material; with both missing,
            // hasPrimary is false.
            bool hasPrimary = primarySprite != null;
            bool hasSecondary = secondarySprite != null;

            // With neither sprite the whole preview row is hidden, which also hides the arrow.
            if (!hasPrimary && !hasSecondary)
            {
                _previewContainer.SetActive(false);
                return;
            }

            _previewContainer.SetActive(true);

            if (_imgPrimaryIcon != null)
            {
                // Each side is shown or hidden on its own; a request with only a secondary sprite
                // shows just that icon and no arrow.
                _imgPrimaryIcon.gameObject.SetActive(hasPrimary);
                if (hasPrimary)
                {
                    _imgPrimaryIcon.sprite = primarySprite;
                    // The variant material is applied only when stats exist; an icon without stats
                    // gets the default material back by setting the material to null.
                    if (request.PrimaryStats != null)
                    {
                        ShengVisualsUtility.ApplyVariantMaterial(
                            _imgPrimaryIcon,
                            request.PrimaryStats,
                            request.PrimaryIsShiny,
                            request.PrimaryIsSheng,
                            request.PrimaryShengElement,
                            request.PrimaryIsBoss,
                            null
                        );
                    }
                    else
                    {
                        _imgPrimaryIcon.material = null;
                    }
                }
                else
                {
                    _imgPrimaryIcon.material = null;
                }
            }

            if (_imgSecondaryIcon != null)
            {
                _imgSecondaryIcon.gameObject.SetActive(hasSecondary);
                if (hasSecondary)
                {
                    _imgSecondaryIcon.sprite = secondarySprite;
                    if (request.SecondaryStats != null)
                    {
                        ShengVisualsUtility.ApplyVariantMaterial(
                            _imgSecondaryIcon,
                            request.SecondaryStats,
                            request.SecondaryIsShiny,
                            request.SecondaryIsSheng,
                            request.SecondaryShengElement,
                            request.SecondaryIsBoss,
                            null
                        );
                    }
                    else
                    {
                        _imgSecondaryIcon.material = null;
                    }
                }
                else
                {
                    _imgSecondaryIcon.material = null;
                }
            }

            if (_arrowIndicator != null)
            {
                // The arrow only appears between two icons, so it shows only when both sprites
                // resolved.
                _arrowIndicator.SetActive(hasPrimary && hasSecondary);
            }
        }

        private void RefreshTexts()
        {
            // Also runs on every language change, including while the dialog is closed; with no
            // request there is nothing to localize.
            if (_currentRequest == null) return;

            if (_txtTitle != null)
            {
                // A null or empty key falls back to a generic key; the title and both buttons use
                // this rule.
                string titleKey = string.IsNullOrEmpty(_currentRequest.TitleLocKey) ? "ui_confirm_action_title" : _currentRequest.TitleLocKey;
                _txtTitle.text = titleKey.Loc();
            }

            // The description has no fallback key: an empty key leaves the label's previous text
            // untouched.
            if (_txtDescription != null && !string.IsNullOrEmpty(_currentRequest.DescriptionLocKey))
            {
                // Arguments go to Loc only when there is at least one; otherwise the plain
                // overload is used.
                if (_currentRequest.DescriptionArgs != null && _currentRequest.DescriptionArgs.Length > 0)
                {
                    _txtDescription.text = _currentRequest.DescriptionLocKey.Loc(_currentRequest.DescriptionArgs);
                }
                else
                {
                    _txtDescription.text = _currentRequest.DescriptionLocKey.Loc();
                }
            }

            if (_txtDontAskAgain != null)
            {
                _txtDontAskAgain.text = "ui_confirm_dont_ask_again".Loc();
            }

            if (_txtConfirm != null)
            {
                string confirmKey = string.IsNullOrEmpty(_currentRequest.ConfirmBtnLocKey) ? "ui_confirm" : _currentRequest.ConfirmBtnLocKey;
                _txtConfirm.text = confirmKey.Loc();
            }

            if (_txtCancel != null)
            {
                string cancelKey = string.IsNullOrEmpty(_currentRequest.CancelBtnLocKey) ? "ui_cancel" : _currentRequest.CancelBtnLocKey;
                _txtCancel.text = cancelKey.Loc();
            }
        }

        private void OnConfirmClicked()
        {
            if (_isActionHandled) return;
            _isActionHandled = true;

            // Captured locally because Close clears _currentRequest before the callback runs.
            var req = _currentRequest;

            // The opt-out applies only on confirm and only to a typed request;
            // ActionConfirmationType.None is never disabled.
            if (_toggleDontAskAgain != null && _toggleDontAskAgain.isOn && req != null && req.Type != ActionConfirmationType.None)
            {
                ActionConfirmationService.Instance?.SetConfirmationEnabled(req.Type, false);
            }

            // The confirm callback runs when the close finishes, after the animation when there is
            // a juice panel.
            Close(() => req?.OnConfirm?.Invoke());
        }

        private void OnCancelClicked()
        {
            if (_isActionHandled) return;
            _isActionHandled = true;

            // Captured for the same reason as on confirm; cancel never reads the opt-out toggle.
            var req = _currentRequest;

            Close(() => req?.OnCancel?.Invoke());
        }

        public void CancelActive()
        {
            // Returns only when the dialog is both closed and inactive; an object that is still
            // active mid-close reaches OnCancelClicked, whose latch ignores the call if an answer
            // was already taken.
            if (!IsOpen && !gameObject.activeSelf) return;
            OnCancelClicked();
        }

        private void CleanupIconMaterials()
        {
            // Any material other than the Image's default is treated as belonging to the dialog:
            // it is destroyed, and setting the slot to null makes the Image use its default again.
            if (_imgPrimaryIcon != null && _imgPrimaryIcon.material != null && _imgPrimaryIcon.material != _imgPrimaryIcon.defaultMaterial)
            {
                Destroy(_imgPrimaryIcon.material);
                _imgPrimaryIcon.material = null;
            }
            if (_imgSecondaryIcon != null && _imgSecondaryIcon.material != null && _imgSecondaryIcon.material != _imgSecondaryIcon.defaultMaterial)
            {
                Destroy(_imgSecondaryIcon.material);
                _imgSecondaryIcon.material = null;
            }
        }

        private void Close(Action onClosed)
        {
            // Pops the focus context that Show pushed under the same gamepad check.
            if (GamepadFocusController.Instance != null && GamepadFocusController.Instance.IsUsingGamepad)
            {
                GamepadFocusController.Instance.PopContext();
            }

            CleanupIconMaterials();

            if (_juicePanel != null)
            {
                // Teardown waits for the close animation. _currentRequest is cleared before
                // onClosed, so a callback that calls Show for a follow-up request keeps that new
                // request and the visible dialog.
                _juicePanel.Close(() =>
                {
                    if (_backdrop != null) _backdrop.gameObject.SetActive(false);
                    gameObject.SetActive(false);
                    _currentRequest = null;
                    onClosed?.Invoke();
                });
            }
            else
            {
                // Without a juice panel the same teardown runs at once, in the same order.
                if (_backdrop != null) _backdrop.gameObject.SetActive(false);
                gameObject.SetActive(false);
                _currentRequest = null;
                onClosed?.Invoke();
            }
        }

        private void HandlePhaseChanged(GamePhase phase)
        {
            // Entering Combat or GameOver cancels an open prompt, which runs the request's
            // OnCancel callback.
            if (phase == GamePhase.Combat || phase == GamePhase.GameOver)
            {
                CancelActive();
            }
        }

        public static ActionConfirmationDialogUI EnsureInstance()
        {
            if (Instance != null) return Instance;

            // FindObjectsInactive.Include is needed because the dialog deactivates itself when
            // idle, so an existing scene copy is usually inactive.
            var existing = FindFirstObjectByType<ActionConfirmationDialogUI>(FindObjectsInactive.Include);
            if (existing != null)
            {
                Instance = existing;
                return existing;
            }

            // Second choice: a prefab loaded from Resources, parented under the best canvas when
            // one is found.
            var prefab = Resources.Load<GameObject>("UI/ActionConfirmationDialog");
            Canvas targetCanvas = FindBestCanvas();

            if (prefab != null)
            {
                var go = targetCanvas != null ? Instantiate(prefab, targetCanvas.transform) : Instantiate(prefab);
                go.name = "ActionConfirmationDialogUI";
                Instance = go.GetComponent<ActionConfirmationDialogUI>();
                // If the prefab lacks the component, one is added; its Awake then registers it as
                // Instance.
                if (Instance == null) Instance = go.AddComponent<ActionConfirmationDialogUI>();
                return Instance;
            }

            // Last choice: build the whole dialog in code.
            return CreateProceduralDialog(targetCanvas);
        }

        private static Canvas FindBestCanvas()
        {
            // Only enabled, active root canvases count, and the one with the highest sortingOrder
            // is kept.
            var canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas bestCanvas = null;
            // Starting at -1 excludes canvases with a sortingOrder below -1, and null is returned
            // when none qualify. The >= test lets a later canvas win a tie, and
            // FindObjectsSortMode.None fixes no order, so with orders 0, 5 and 5 either canvas
            // with order 5 may be picked.
            int maxSortOrder = -1;

            foreach (var c in canvases)
            {
                if (c.enabled && c.gameObject.activeInHierarchy && c.isRootCanvas)
                {
                    if (c.sortingOrder >= maxSortOrder)
                    {
                        maxSortOrder = c.sortingOrder;
                        bestCanvas = c;
                    }
                }
            }
            return bestCanvas;
        }

        private static ActionConfirmationDialogUI CreateProceduralDialog(Canvas parentCanvas)
        {
            // The root carries the UIJuicePanel so that Awake, run by the AddComponent call below,
            // finds a panel.
            var root = new GameObject("ActionConfirmationDialogUI", typeof(RectTransform), typeof(CanvasGroup), typeof(UIJuicePanel));
            if (parentCanvas != null) root.transform.SetParent(parentCanvas.transform, false);

            // Anchors at zero and one with a zero sizeDelta stretch the root over its whole
            // parent; the backdrop below is sized the same way.
            var rt = root.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;

            var backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            backdrop.transform.SetParent(root.transform, false);
            var backdropRT = backdrop.GetComponent<RectTransform>();
            backdropRT.anchorMin = Vector2.zero;
            backdropRT.anchorMax = Vector2.one;
            backdropRT.sizeDelta = Vector2.zero;
            var backdropImg = backdrop.GetComponent<Image>();
            // The translucent full-screen image sits behind the card and catches clicks aimed at
            // the UI underneath.
            backdropImg.color = new Color(0f, 0f, 0f, 0.75f);
            var backdropCG = backdrop.GetComponent<CanvasGroup>();
            backdropCG.blocksRaycasts = true;

            var card = new GameObject("DialogCard", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            card.transform.SetParent(root.transform, false);
            var cardRT = card.GetComponent<RectTransform>();
            // The card is centered at a fixed size of 480 by 320.
            cardRT.anchorMin = new Vector2(0.5f, 0.5f);
            cardRT.anchorMax = new Vector2(0.5f, 0.5f);
            cardRT.pivot = new Vector2(0.5f, 0.5f);
            cardRT.sizeDelta = new Vector2(480f, 320f);
            var cardImg = card.GetComponent<Image>();
            cardImg.color = new Color(0.11f, 0.13f, 0.18f, 0.96f);

            var cardLayout = card.GetComponent<VerticalLayoutGroup>();
            cardLayout.padding = new RectOffset(24, 24, 20, 20);
            cardLayout.spacing = 14f;
            cardLayout.childAlignment = TextAnchor.MiddleCenter;
            // The card sets each child's width but not its height, so the y of each child's
            // sizeDelta below becomes its height, for example 32 for the title and 42 for the
            // button row.
            cardLayout.childControlWidth = true;
            cardLayout.childControlHeight = false;
            cardLayout.childForceExpandWidth = true;
            cardLayout.childForceExpandHeight = false;

            var titleGO = new GameObject("TxtTitle", typeof(RectTransform), typeof(TextMeshProUGUI));
            titleGO.transform.SetParent(card.transform, false);
            var titleTxt = titleGO.GetComponent<TextMeshProUGUI>();
            titleTxt.fontSize = 22f;
            titleTxt.fontStyle = FontStyles.Bold;
            titleTxt.alignment = TextAlignmentOptions.Center;
            titleTxt.color = new Color(1f, 0.84f, 0.25f, 1f);
            var titleRT = titleGO.GetComponent<RectTransform>();
            titleRT.sizeDelta = new Vector2(0, 32);

            var previewContainer = new GameObject("PreviewContainer", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            previewContainer.transform.SetParent(card.transform, false);
            var previewRT = previewContainer.GetComponent<RectTransform>();
            previewRT.sizeDelta = new Vector2(0, 64);

            var previewLayout = previewContainer.GetComponent<HorizontalLayoutGroup>();
            previewLayout.spacing = 16f;
            previewLayout.childAlignment = TextAnchor.MiddleCenter;
            // The preview row leaves its children's sizes alone, so the icons stay 56 by 56 and
            // the arrow 30 by 56.
            previewLayout.childControlWidth = false;
            previewLayout.childControlHeight = false;

            var primaryIconGO = new GameObject("PrimaryIcon", typeof(RectTransform), typeof(Image));
            primaryIconGO.transform.SetParent(previewContainer.transform, false);
            var primaryIconRT = primaryIconGO.GetComponent<RectTransform>();
            primaryIconRT.sizeDelta = new Vector2(56f, 56f);
            var primaryIconImg = primaryIconGO.GetComponent<Image>();
            // Keeps sprites of any shape undistorted inside the square.
            primaryIconImg.preserveAspect = true;

            var arrowGO = new GameObject("Arrow", typeof(RectTransform), typeof(TextMeshProUGUI));
            arrowGO.transform.SetParent(previewContainer.transform, false);
            var arrowRT = arrowGO.GetComponent<RectTransform>();
            arrowRT.sizeDelta = new Vector2(30f, 56f);
            var arrowTxt = arrowGO.GetComponent<TextMeshProUGUI>();
            arrowTxt.text = "➔";
            arrowTxt.fontSize = 24f;
            arrowTxt.alignment = TextAlignmentOptions.Center;
            arrowTxt.color = new Color(0.9f, 0.9f, 0.95f, 0.9f);

            var secondaryIconGO = new GameObject("SecondaryIcon", typeof(RectTransform), typeof(Image));
            secondaryIconGO.transform.SetParent(previewContainer.transform, false);
            var secondaryIconRT = secondaryIconGO.GetComponent<RectTransform>();
            secondaryIconRT.sizeDelta = new Vector2(56f, 56f);
            var secondaryIconImg = secondaryIconGO.GetComponent<Image>();
            secondaryIconImg.preserveAspect = true;

            var descGO = new GameObject("TxtDescription", typeof(RectTransform), typeof(TextMeshProUGUI));
            descGO.transform.SetParent(card.transform, false);
            var descTxt = descGO.GetComponent<TextMeshProUGUI>();
            descTxt.fontSize = 16f;
            descTxt.alignment = TextAlignmentOptions.Center;
            descTxt.color = new Color(0.9f, 0.92f, 0.95f, 1f);
            descTxt.textWrappingMode = TextWrappingModes.Normal;
            var descRT = descGO.GetComponent<RectTransform>();
            descRT.sizeDelta = new Vector2(0, 48f);

            // The Toggle shares its object with the row layout. The background square is its
            // target graphic, and the inner checkmark is the graphic shown while it is on.
            var toggleRow = new GameObject("ToggleDontAskAgain", typeof(RectTransform), typeof(Toggle), typeof(HorizontalLayoutGroup));
            toggleRow.transform.SetParent(card.transform, false);
            var toggleRowRT = toggleRow.GetComponent<RectTransform>();
            toggleRowRT.sizeDelta = new Vector2(0, 26f);

            var toggleLayout = toggleRow.GetComponent<HorizontalLayoutGroup>();
            toggleLayout.spacing = 8f;
            toggleLayout.childAlignment = TextAnchor.MiddleCenter;
            toggleLayout.childControlWidth = false;
            toggleLayout.childControlHeight = false;

            var toggleBgGO = new GameObject("Background", typeof(RectTransform), typeof(Image));
            toggleBgGO.transform.SetParent(toggleRow.transform, false);
            var toggleBgRT = toggleBgGO.GetComponent<RectTransform>();
            toggleBgRT.sizeDelta = new Vector2(20f, 20f);
            var toggleBgImg = toggleBgGO.GetComponent<Image>();
            toggleBgImg.color = new Color(0.25f, 0.28f, 0.35f, 1f);

            var toggleCheckGO = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            toggleCheckGO.transform.SetParent(toggleBgGO.transform, false);
            var toggleCheckRT = toggleCheckGO.GetComponent<RectTransform>();
            // These anchors inset the checkmark by 15 percent on each side of the 20 by 20
            // background.
            toggleCheckRT.anchorMin = new Vector2(0.15f, 0.15f);
            toggleCheckRT.anchorMax = new Vector2(0.85f, 0.85f);
            toggleCheckRT.sizeDelta = Vector2.zero;
            var toggleCheckImg = toggleCheckGO.GetComponent<Image>();
            toggleCheckImg.color = new Color(0.2f, 0.85f, 0.45f, 1f);

            var toggle = toggleRow.GetComponent<Toggle>();
            toggle.targetGraphic = toggleBgImg;
            toggle.graphic = toggleCheckImg;

            var toggleLabelGO = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            toggleLabelGO.transform.SetParent(toggleRow.transform, false);
            var toggleLabelRT = toggleLabelGO.GetComponent<RectTransform>();
            toggleLabelRT.sizeDelta = new Vector2(250f, 24f);
            var toggleLabelTxt = toggleLabelGO.GetComponent<TextMeshProUGUI>();
            toggleLabelTxt.fontSize = 13f;
            toggleLabelTxt.alignment = TextAlignmentOptions.Left;
            toggleLabelTxt.color = new Color(0.75f, 0.78f, 0.85f, 1f);

            var btnRow = new GameObject("ButtonRow", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            btnRow.transform.SetParent(card.transform, false);
            var btnRowRT = btnRow.GetComponent<RectTransform>();
            btnRowRT.sizeDelta = new Vector2(0, 42f);

            var btnLayout = btnRow.GetComponent<HorizontalLayoutGroup>();
            btnLayout.spacing = 16f;
            btnLayout.childAlignment = TextAnchor.MiddleCenter;
            // The buttons stretch to share the row equally; cancel is added first, so it sits left
            // of confirm.
            btnLayout.childControlWidth = true;
            btnLayout.childControlHeight = true;
            btnLayout.childForceExpandWidth = true;
            btnLayout.childForceExpandHeight = true;

            var cancelBtn = new GameObject("BtnCancel", typeof(RectTransform), typeof(Image), typeof(Button));
            cancelBtn.transform.SetParent(btnRow.transform, false);
            var cancelBtnImg = cancelBtn.GetComponent<Image>();
            cancelBtnImg.color = new Color(0.35f, 0.38f, 0.45f, 1f);
            var cancelButton = cancelBtn.GetComponent<Button>();

            var cancelTxtGO = new GameObject("TxtCancel", typeof(RectTransform), typeof(TextMeshProUGUI));
            cancelTxtGO.transform.SetParent(cancelBtn.transform, false);
            var cancelTxtRT = cancelTxtGO.GetComponent<RectTransform>();
            cancelTxtRT.anchorMin = Vector2.zero;
            cancelTxtRT.anchorMax = Vector2.one;
            cancelTxtRT.sizeDelta = Vector2.zero;
            var cancelTxt = cancelTxtGO.GetComponent<TextMeshProUGUI>();
            cancelTxt.fontSize = 15f;
            cancelTxt.fontStyle = FontStyles.Bold;
            cancelTxt.alignment = TextAlignmentOptions.Center;
            cancelTxt.color = Color.white;

            var confirmBtn = new GameObject("BtnConfirm", typeof(RectTransform), typeof(Image), typeof(Button));
            confirmBtn.transform.SetParent(btnRow.transform, false);
            var confirmBtnImg = confirmBtn.GetComponent<Image>();
            confirmBtnImg.color = new Color(0.18f, 0.68f, 0.38f, 1f);
            var confirmButton = confirmBtn.GetComponent<Button>();

            var confirmTxtGO = new GameObject("TxtConfirm", typeof(RectTransform), typeof(TextMeshProUGUI));
            confirmTxtGO.transform.SetParent(confirmBtn.transform, false);
            var confirmTxtRT = confirmTxtGO.GetComponent<RectTransform>();
            confirmTxtRT.anchorMin = Vector2.zero;
            confirmTxtRT.anchorMax = Vector2.one;
            confirmTxtRT.sizeDelta = Vector2.zero;
            var confirmTxt = confirmTxtGO.GetComponent<TextMeshProUGUI>();
            confirmTxt.fontSize = 15f;
            confirmTxt.fontStyle = FontStyles.Bold;
            confirmTxt.alignment = TextAlignmentOptions.Center;
            confirmTxt.color = Color.white;

            // AddComponent runs Awake at once on the active root while every field is still null:
            // Awake registers Instance and, finding no request, deactivates the root. The private
            // fields can be set here because this static method belongs to the same class.
            var dialogUI = root.AddComponent<ActionConfirmationDialogUI>();
            dialogUI._backdrop = backdropCG;
            dialogUI._panelContainer = cardRT;
            dialogUI._txtTitle = titleTxt;
            dialogUI._txtDescription = descTxt;
            dialogUI._previewContainer = previewContainer;
            dialogUI._imgPrimaryIcon = primaryIconImg;
            dialogUI._imgSecondaryIcon = secondaryIconImg;
            dialogUI._arrowIndicator = arrowGO;
            dialogUI._toggleDontAskAgain = toggle;
            dialogUI._txtDontAskAgain = toggleLabelTxt;
            dialogUI._btnConfirm = confirmButton;
            dialogUI._txtConfirm = confirmTxt;
            dialogUI._btnCancel = cancelButton;
            dialogUI._txtCancel = cancelTxt;

            // Listeners are wired now that the buttons exist, since the earlier call from Awake
            // found none.
            dialogUI.SetupButtons();
            Instance = dialogUI;
            return dialogUI;
        }
    }
}
