/*
 * Builds and runs a co-op overlay with three parts: a pulsing badge shown while DuoCoopSystem
 * reports perfect harmony, a bar of four quick-chat buttons that share one 3-second cooldown, and
 * a popup for partner messages and disconnect notices. A single static Instance is kept.
 * EnsureInstance reuses it, adopts any loaded copy, or creates one under a canvas and builds its
 * hierarchy in code. Handlers are attached in OnEnable and Start and removed in OnDisable, and
 * RefreshDisplay pulls the current harmony state to resync the badge. SendChat starts the
 * cooldown, and Update counts it down while draining a radial overlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Systems.Online;
using Forge.View.UI.Juice.Integration;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Runtime HUD dedicated to Duo Co-op Mode.
    /// Features a Wu Xing Harmony bonus indicator, Quick Chat triggers with a 3s cooldown and cooldown overlay,
    /// and an animated popup displaying localized messages from the partner with DOTween fades.
    /// </summary>
    public class DuoGameplayHUDUI : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake or EnsureInstance. A second component that wakes while this is set to
        /// another object destroys its own GameObject.
        /// </summary>
        public static DuoGameplayHUDUI Instance { get; private set; }

        /// <summary>
        /// Returns a visible HUD by the first path that succeeds: reactivate the cached instance,
        /// adopt any existing component, or create a new one parented to a canvas. Only the
        /// creation path calls BuildRuntimeHierarchy here. The other paths keep whatever hierarchy
        /// the component already has.
        /// </summary>
        public static DuoGameplayHUDUI EnsureInstance()
        {
            if (Instance != null)
            {
                Instance.gameObject.SetActive(true);
                if (Instance._hudContainer != null) Instance._hudContainer.SetActive(true);
                Instance.RefreshDisplay();
                return Instance;
            }

            // Including inactive objects means a HUD whose GameObject was switched off is found
            // and reactivated rather than duplicated.
            var existing = UnityEngine.Object.FindFirstObjectByType<DuoGameplayHUDUI>(FindObjectsInactive.Include);
            if (existing != null)
            {
                Instance = existing;
                existing.gameObject.SetActive(true);
                if (existing._hudContainer != null) existing._hudContainer.SetActive(true);
                existing.RefreshDisplay();
                return existing;
            }

            Canvas parentCanvas = null;
            var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (var c in canvases)
            {
                // The first overlay or root canvas in the returned array wins. With
                // FindObjectsSortMode.None that order is not guaranteed, so the choice may vary
                // when several canvases match.
                if (c.renderMode == RenderMode.ScreenSpaceOverlay || c.isRootCanvas)
                {
                    parentCanvas = c;
                    break;
                }
            }

            // Falls back to any canvas at all. Only when the scene has none is a new overlay
            // canvas created, with sortingOrder 50.
            if (parentCanvas == null && canvases.Length > 0) parentCanvas = canvases[0];
            if (parentCanvas == null)
            {
                var go = new GameObject("[DuoGameplayCanvas]", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                parentCanvas = go.GetComponent<Canvas>();
                parentCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                parentCanvas.sortingOrder = 50;
            }

            var hudGo = new GameObject("[DuoGameplayHUDUI]", typeof(RectTransform));
            // Passing false keeps the new RectTransform's local values, so its layout is relative
            // to the canvas and not to the world.
            hudGo.transform.SetParent(parentCanvas.transform, false);
            var hud = hudGo.AddComponent<DuoGameplayHUDUI>();
            hud.BuildRuntimeHierarchy();
            hud.RefreshDisplay();
            return hud;
        }

        [Header("═══ ROOT CONTAINER ═══")]
        [SerializeField] private CanvasGroup _mainCanvasGroup;
        /// <summary>
        /// Parent of every visible piece, so hiding it hides the HUD while the component keeps
        /// updating. Awake treats null here as "hierarchy not built yet".
        /// </summary>
        [SerializeField] private GameObject _hudContainer;

        [Header("═══ WU XING HARMONY ═══")]
        [SerializeField] private GameObject _harmonyContainer;
        [SerializeField] private Image _harmonyGlowImage;
        [SerializeField] private TextMeshProUGUI _txtHarmonyBonus;

        [Header("═══ QUICK CHAT PANEL ═══")]
        [SerializeField] private GameObject _quickChatBar;
        [SerializeField] private Button _btnChatGG;
        [SerializeField] private Button _btnChatHelp;
        [SerializeField] private Button _btnChatHarmony;
        [SerializeField] private Button _btnChatDanger;
        [SerializeField] private Image _cooldownOverlay;

        [Header("═══ INCOMING CHAT POPUP ═══")]
        [SerializeField] private GameObject _incomingChatBubble;
        [SerializeField] private TextMeshProUGUI _txtIncomingChatMessage;
        [SerializeField] private CanvasGroup _incomingChatCanvasGroup;

        [SerializeField, HideInInspector] private TextMeshProUGUI _txtTrophies;
        [SerializeField, HideInInspector] private TextMeshProUGUI _txtSeals;

        /// <summary>
        /// The bubble and harmony tweens are kept so that a new animation can kill the previous one
        /// instead of stacking on it.
        /// </summary>
        private Tween _chatBubbleTween;
        private Tween _harmonyPulseTween;
        private Tween _combatBannerTween;

        /// <summary>
        /// Seconds left of the shared quick-chat cooldown. While it is above zero, SendChat ignores
        /// clicks and Update keeps draining the overlay.
        /// </summary>
        private float _cooldownTimer = 0f;
        private const float CooldownDuration = 3.0f;

        /// <summary>
        /// Keeps the first instance and builds the UI only when no container was assigned in the
        /// scene. On the built path, buttons are wired twice, but RemoveAllListeners in WireButtons
        /// leaves one listener per button.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (_hudContainer == null)
            {
                BuildRuntimeHierarchy();
            }

            WireButtons();
        }

        private void Start()
        {
            // Duo mode counts as active if any of three sources says so: the game loop flag, the
            // saved run, or the ranked queue. A missing singleton makes its own clause false.
            bool isDuoActive = (GameLoopManager.Instance != null && GameLoopManager.Instance.IsDuoMode) ||
                                (SaveManager.Instance?.CurrentRun != null && SaveManager.Instance.CurrentRun.IsDuoRun) ||
                                (RankedTelemetry.Instance != null && RankedTelemetry.Instance.CurrentQueue == RankedQueue.Duo);
            // When duo mode is off, the HUD is hidden and no subscription happens here. If no
            // container exists, the whole GameObject is disabled, which also runs OnDisable.
            if (!isDuoActive && Application.isPlaying)
            {
                if (_hudContainer != null) _hudContainer.SetActive(false);
                else gameObject.SetActive(false);
                return;
            }
            if (_hudContainer != null) _hudContainer.SetActive(true);

            // Unity calls OnEnable before Start. Repeating the subscription here hooks any system
            // whose Instance was still null at that point. The -= before += keeps one handler
            // each.
            SubscribeToEvents();
            RefreshDisplay();
        }

        /// <summary>
        /// Runs on every enable, including when EnsureInstance reactivates the object, so events
        /// are re-hooked and the badge matches the current state.
        /// </summary>
        private void OnEnable()
        {
            SubscribeToEvents();
            RefreshDisplay();
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
            // Killed tweens stop where they are, and their completion callbacks do not run.
            _chatBubbleTween?.Kill();
            _harmonyPulseTween?.Kill();
        }

        /// <summary>
        /// Counts the cooldown in scaled time, so it pauses when Time.timeScale is 0. The popup, by
        /// contrast, runs in unscaled time. Example: 1.5 s after a send, the timer is 1.5 and the
        /// fill is 1.5/3 = 0.5.
        /// </summary>
        private void Update()
        {
            if (_cooldownTimer > 0f)
            {
                _cooldownTimer -= Time.deltaTime;
                if (_cooldownOverlay != null)
                {
                    // The last frame can push the timer slightly below zero. Clamp01 holds the
                    // fill at 0 there, and SendChat's > 0 check still accepts the next send.
                    _cooldownOverlay.fillAmount = Mathf.Clamp01(_cooldownTimer / CooldownDuration);
                    if (_cooldownTimer <= 0f)
                    {
                        _cooldownOverlay.gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Each button sends a localization key, not display text. The receiving side delivers an
        /// already localized string to HandleQuickChatReceived. Null checks let a scene-assigned
        /// layout omit any button.
        /// </summary>
        private void WireButtons()
        {
            if (_btnChatGG != null)
            {
                _btnChatGG.onClick.RemoveAllListeners();
                _btnChatGG.onClick.AddListener(() => SendChat("ui_quick_chat_gg"));
            }
            if (_btnChatHelp != null)
            {
                _btnChatHelp.onClick.RemoveAllListeners();
                _btnChatHelp.onClick.AddListener(() => SendChat("ui_quick_chat_help"));
            }
            if (_btnChatHarmony != null)
            {
                _btnChatHarmony.onClick.RemoveAllListeners();
                _btnChatHarmony.onClick.AddListener(() => SendChat("ui_quick_chat_harmony"));
            }
            if (_btnChatDanger != null)
            {
                _btnChatDanger.onClick.RemoveAllListeners();
                _btnChatDanger.onClick.AddListener(() => SendChat("ui_quick_chat_danger"));
            }
        }

        /// <summary>
        /// Hooks only the systems whose Instance exists at call time. Removing each handler before
        /// adding it makes repeated calls harmless.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (DuoCoopSystem.Instance != null)
            {
                DuoCoopSystem.Instance.OnPerfectHarmonyChanged -= HandleHarmonyChanged;
                DuoCoopSystem.Instance.OnPerfectHarmonyChanged += HandleHarmonyChanged;

                DuoCoopSystem.Instance.OnQuickChatReceived -= HandleQuickChatReceived;
                DuoCoopSystem.Instance.OnQuickChatReceived += HandleQuickChatReceived;
            }

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            }

            if (DuoCombatSyncManager.Instance != null)
            {
                DuoCombatSyncManager.Instance.OnPartnerDisconnected -= HandlePartnerDisconnected;
                DuoCombatSyncManager.Instance.OnPartnerDisconnected += HandlePartnerDisconnected;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (DuoCoopSystem.Instance != null)
            {
                DuoCoopSystem.Instance.OnPerfectHarmonyChanged -= HandleHarmonyChanged;
                DuoCoopSystem.Instance.OnQuickChatReceived -= HandleQuickChatReceived;
            }
            if (DuoCombatSyncManager.Instance != null)
            {
                DuoCombatSyncManager.Instance.OnPartnerDisconnected -= HandlePartnerDisconnected;
            }
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }
        }

        private void HandlePhaseChanged(GamePhase phase) {}

        /// <summary>
        /// Pushes the current HasPerfectHarmony through the same path as the event, so a change
        /// that fired while unsubscribed is still reflected. Without a DuoCoopSystem, the badge is
        /// left as it is.
        /// </summary>
        public void RefreshDisplay()
        {
            if (DuoCoopSystem.Instance != null)
            {
                HandleHarmonyChanged(DuoCoopSystem.Instance.HasPerfectHarmony);
            }
        }

        /// <summary>
        /// Shows or hides the badge. Activating it sets localized text and starts the glow pulse,
        /// and deactivating it stops the pulse.
        /// </summary>
        private void HandleHarmonyChanged(bool active)
        {
            if (_harmonyContainer != null) _harmonyContainer.SetActive(active);
            if (active)
            {
                if (_txtHarmonyBonus != null)
                    _txtHarmonyBonus.text = "ui_duo_harmony_active".Loc();

                if (_harmonyGlowImage != null)
                {
                    // Killing first keeps a repeated true event from stacking a second endless
                    // loop on the same transform.
                    _harmonyPulseTween?.Kill();
                    // Loops forever (-1) in yoyo mode: the scale goes to 1.08 over 0.6 s and back
                    // over 0.6 s, so one full pulse takes 1.2 s.
                    _harmonyPulseTween = _harmonyGlowImage.transform
                        .DOScale(1.08f, 0.6f)
                        .SetLoops(-1, LoopType.Yoyo)
                        .SetEase(Ease.InOutSine);
                }
            }
            else
            {
                _harmonyPulseTween?.Kill();
            }
        }

        private void SendChat(string messageKey)
        {
            // Every button shares this single gate, so a click on any button during the cooldown
            // is dropped without sending.
            if (_cooldownTimer > 0f) return;

            // The cooldown starts even when no DuoCoopSystem exists to send the message.
            _cooldownTimer = CooldownDuration;
            if (_cooldownOverlay != null)
            {
                _cooldownOverlay.gameObject.SetActive(true);
                _cooldownOverlay.fillAmount = 1f;
            }

            if (DuoCoopSystem.Instance != null)
            {
                DuoCoopSystem.Instance.SendQuickChat(messageKey);
            }

            // In the editor, or with the mock service, a fake partner reply is scheduled so the
            // popup can be seen without a real partner.
            if (OnlineServiceLocator.Current is MockOnlineService || Application.isEditor)
            {
                StartCoroutine(SimulatePartnerChatReplyRoutine(messageKey));
            }
        }

        /// <summary>
        /// Waits 1.5 s of scaled time, then maps the player's key to a reply. The harmony and
        /// danger keys are echoed, and every other key gets the gg reply. The reply goes through
        /// the network handler, so the notification sound plays too. Disabling the GameObject stops
        /// the coroutine.
        /// </summary>
        private IEnumerator SimulatePartnerChatReplyRoutine(string playerMsgKey)
        {
            yield return new WaitForSeconds(1.5f);
            string replyKey = "ui_quick_chat_gg";
            if (playerMsgKey == "ui_quick_chat_help") replyKey = "ui_quick_chat_gg";
            else if (playerMsgKey == "ui_quick_chat_harmony") replyKey = "ui_quick_chat_harmony";
            else if (playerMsgKey == "ui_quick_chat_danger") replyKey = "ui_quick_chat_danger";

            HandleQuickChatReceived(replyKey.Loc());
        }

        /// <summary>
        /// The message arrives already localized. It is shown as is, with a notification sound when
        /// the sound bridge exists.
        /// </summary>
        private void HandleQuickChatReceived(string localizedMessage)
        {
            ShowPopupMessage(localizedMessage);
            if (UIJuiceSoundBridge.Instance != null) UIJuiceSoundBridge.Instance.PlayNotification();
        }

        /// <summary>
        /// Uses the same popup as chat but plays the error sound instead.
        /// </summary>
        private void HandlePartnerDisconnected()
        {
            ShowPopupMessage("ui_duo_partner_disconnected".Loc());
            if (UIJuiceSoundBridge.Instance != null) UIJuiceSoundBridge.Instance.PlayError();
        }

        /// <summary>
        /// Resets the bubble to invisible at 80% scale, then plays a sequence. The fade-in (0.2 s)
        /// runs together with an OutBack scale to 1 (0.3 s), so the first block ends at 0.3 s. A
        /// hold ends at 3.8 s, and a 0.3 s fade-out and shrink ends at 4.1 s, when the bubble is
        /// deactivated. SetUpdate(true) makes it run in unscaled time. A new message kills the
        /// running sequence and restarts from alpha 0, so the newest text always gets the full
        /// display time.
        /// </summary>
        private void ShowPopupMessage(string localizedMessage)
        {
            if (_incomingChatBubble == null || _txtIncomingChatMessage == null) return;

            _txtIncomingChatMessage.text = localizedMessage;
            _incomingChatBubble.SetActive(true);
            _incomingChatCanvasGroup.alpha = 0f;
            _incomingChatBubble.transform.localScale = Vector3.one * 0.8f;

            _chatBubbleTween?.Kill();
            _chatBubbleTween = DOTween.Sequence()
                .Append(_incomingChatCanvasGroup.DOFade(1f, 0.2f))
                .Join(_incomingChatBubble.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack))
                .AppendInterval(3.5f)
                .Append(_incomingChatCanvasGroup.DOFade(0f, 0.3f))
                .Join(_incomingChatBubble.transform.DOScale(0.9f, 0.3f).SetEase(Ease.InBack))
                .OnComplete(() => _incomingChatBubble.SetActive(false))
                .SetUpdate(true);
        }

        #region UI Hierarchy Builder

        /// <summary>
        /// Creates every view object in code and assigns the serialized fields. The root is
        /// stretched over its parent and a CanvasGroup is reused or added. The badge and the popup
        /// start inactive. The method ends by wiring the new buttons.
        /// </summary>
        public void BuildRuntimeHierarchy()
        {
            var rt = GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }

            _mainCanvasGroup = GetComponent<CanvasGroup>();
            if (_mainCanvasGroup == null) _mainCanvasGroup = gameObject.AddComponent<CanvasGroup>();

            // HUD Container
            _hudContainer = CreateUIElement("HUDContainer", gameObject);
            SetStretch(_hudContainer);

            // Wu Xing Harmony Badge (Top Center)
            _harmonyContainer = CreateUIElement("HarmonyBadge", _hudContainer);
            // Center pivot at (0, -68) from the top edge with height 26, so the badge spans 55 to
            // 81 units below the top of the screen.
            SetAnchoredPosition(_harmonyContainer, new Vector2(250f, 26f), new Vector2(0f, -68f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
            _harmonyGlowImage = _harmonyContainer.AddComponent<Image>();
            _harmonyGlowImage.color = new Color(0.15f, 0.85f, 0.5f, 0.85f);

            // Placeholder text. HandleHarmonyChanged replaces it with the localized string when
            // harmony turns on.
            var harmonyTxtGo = CreateTextMeshPro("Txt_Harmony", _harmonyContainer, "HARMONIA WU XING (+1)", 13f, TextAlignmentOptions.Center, Color.white);
            SetStretch(harmonyTxtGo);
            _txtHarmonyBonus = harmonyTxtGo.GetComponent<TextMeshProUGUI>();
            _harmonyContainer.SetActive(false);

            // Quick Chat Bar (Bottom Center)
            _quickChatBar = CreateUIElement("QuickChatBar", _hudContainer);
            SetAnchoredPosition(_quickChatBar, new Vector2(440f, 44f), new Vector2(0f, 24f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
            _quickChatBar.AddComponent<Image>().color = new Color(0.06f, 0.08f, 0.15f, 0.92f);

            // The layout group sizes the buttons. Inside 440 units, after 16 of horizontal padding
            // and 3 gaps of 8, 400 units remain to share among the four buttons.
            var hGroup = _quickChatBar.AddComponent<HorizontalLayoutGroup>();
            hGroup.spacing = 8f;
            hGroup.padding = new RectOffset(8, 8, 4, 4);
            hGroup.childAlignment = TextAnchor.MiddleCenter;
            hGroup.childControlWidth = true;
            hGroup.childControlHeight = true;

            _btnChatGG = CreateButton("Btn_GG", _quickChatBar, "ui_quick_chat_btn_gg".Loc(), new Color(0.18f, 0.55f, 0.30f));
            _btnChatHelp = CreateButton("Btn_Help", _quickChatBar, "ui_quick_chat_btn_help".Loc(), new Color(0.20f, 0.45f, 0.75f));
            _btnChatHarmony = CreateButton("Btn_Harmony", _quickChatBar, "ui_quick_chat_btn_harmony".Loc(), new Color(0.75f, 0.50f, 0.15f));
            _btnChatDanger = CreateButton("Btn_Danger", _quickChatBar, "ui_quick_chat_btn_danger".Loc(), new Color(0.75f, 0.22f, 0.22f));

            var cdOverlayGo = CreateUIElement("CooldownOverlay", _quickChatBar);
            // ignoreLayout stops the group from treating the overlay as a fifth cell, so
            // SetStretch can make it cover the whole bar.
            cdOverlayGo.AddComponent<LayoutElement>().ignoreLayout = true;
            SetStretch(cdOverlayGo);
            _cooldownOverlay = cdOverlayGo.AddComponent<Image>();
            _cooldownOverlay.color = new Color(0f, 0f, 0f, 0.65f);
            // A radial fill lets Update show the remaining cooldown as a shrinking sweep.
            // raycastTarget is off, so the overlay does not block clicks; the timer check in
            // SendChat is what rejects them.
            _cooldownOverlay.type = Image.Type.Filled;
            _cooldownOverlay.fillMethod = Image.FillMethod.Radial360;
            _cooldownOverlay.fillAmount = 0f;
            _cooldownOverlay.raycastTarget = false;
            cdOverlayGo.SetActive(false);

            // Incoming Chat Bubble (Above Chat Bar)
            _incomingChatBubble = CreateUIElement("IncomingChatBubble", _hudContainer);
            // The bubble is centered 78 up with height 40, so its bottom sits at 58. The chat
            // bar's top is at 24 + 22 = 46, which leaves a 12-unit gap between them.
            SetAnchoredPosition(_incomingChatBubble, new Vector2(340f, 40f), new Vector2(0f, 78f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
            _incomingChatBubble.AddComponent<Image>().color = new Color(0.12f, 0.16f, 0.28f, 0.95f);
            // The sequence in ShowPopupMessage fades this group, which fades the background and
            // the text together.
            _incomingChatCanvasGroup = _incomingChatBubble.AddComponent<CanvasGroup>();

            var bubbleTxtGo = CreateTextMeshPro("Txt_IncomingMsg", _incomingChatBubble, "", 15f, TextAlignmentOptions.Center, Color.white);
            SetStretch(bubbleTxtGo);
            _txtIncomingChatMessage = bubbleTxtGo.GetComponent<TextMeshProUGUI>();
            _incomingChatBubble.SetActive(false);

            WireButtons();
        }

        /// <summary>
        /// With a null parent, the object stays at the scene root. worldPositionStays is false so
        /// that local layout values apply.
        /// </summary>
        private static GameObject CreateUIElement(string name, GameObject parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Full anchors with zero offsets give the same rect as the parent, whatever the parent's
        /// size.
        /// </summary>
        private static void SetStretch(GameObject go)
        {
            var rt = go.GetComponent<RectTransform>();
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// A center pivot makes pos the element's center relative to its anchor point, and size its
        /// full width and height.
        /// </summary>
        private static void SetAnchoredPosition(GameObject go, Vector2 size, Vector2 pos, Vector2 anchorMin, Vector2 anchorMax)
        {
            var rt = go.GetComponent<RectTransform>();
            if (rt == null) return;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        private static GameObject CreateTextMeshPro(string name, GameObject parent, string text, float fontSize, TextAlignmentOptions alignment, Color color)
        {
            var go = CreateUIElement(name, parent);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.alignment = alignment;
            tmp.color = color;
            // Raycasts are off so text never intercepts clicks meant for the button image beneath
            // it.
            tmp.raycastTarget = false;
            return go;
        }

        /// <summary>
        /// The highlighted and pressed tints come from the base color, and alpha is scaled too. For
        /// (0.20, 0.45, 0.75), highlighted is about (0.24, 0.53, 0.89) and pressed about (0.16,
        /// 0.37, 0.62).
        /// </summary>
        private static Button CreateButton(string name, GameObject parent, string label, Color color)
        {
            var go = CreateUIElement(name, parent);
            var img = go.AddComponent<Image>();
            img.color = color;
            var btn = go.AddComponent<Button>();
            var colors = btn.colors;
            colors.normalColor = color;
            colors.highlightedColor = color * 1.18f;
            colors.pressedColor = color * 0.82f;
            btn.colors = colors;

            // The label is stretched over the button and centered. The label text is localized
            // once, when the hierarchy is built.
            var txtGo = CreateTextMeshPro("Txt_Label", go, label, 13f, TextAlignmentOptions.Center, Color.white);
            SetStretch(txtGo);
            return btn;
        }

        #endregion
    }
}
