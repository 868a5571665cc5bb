/*
 * Shows a modal grid of profile icons from a database, lets the player pick one, and reports the
 * choice through callbacks. Show stores the callbacks and preselection, refreshes the texts,
 * rebuilds the icon buttons and then opens the UIJuicePanel. Each icon click sets the selected id,
 * and UpdateButtonStates reflects it by scaling the buttons and toggling a dark overlay on the
 * unselected ones. Hide closes the panel and deactivates the object only from the close callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Data;
using Forge.Core.Localization;
using Forge.View.UI.Juice;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Awake fetches this required UIJuicePanel, and Show and Hide drive it directly, so its open
    /// state is controlled only from here.
    /// </summary>
    [RequireComponent(typeof(UIJuicePanel))]
    public class ProfileIconSelectionPanel : MonoBehaviour
    {
        [Header("Config")]
        [SerializeField] private ProfileIconDatabaseSO _database;
        [SerializeField] private Transform _gridContainer;

        [Tooltip("Deve ser um botão com um componente Image, preferencialmente usando UIJuiceButton")]
        [SerializeField] private Button _iconButtonPrefab;
        
        [Header("UI")]
        [SerializeField] private Button _btnConfirm;
        [SerializeField] private TextMeshProUGUI _txtConfirm;
        [SerializeField] private Button _btnCancel;
        [SerializeField] private TextMeshProUGUI _txtCancel;
        [SerializeField] private TextMeshProUGUI _txtTitle;

        private UIJuicePanel _juicePanel;
        /// <summary>
        /// Maps each icon id to its button. If two database entries share an id, the later button
        /// wins the entry. The earlier button stays in the grid and stays clickable, but
        /// UpdateButtonStates never rescales it or toggles its overlay.
        /// </summary>
        private Dictionary<string, Button> _instantiatedButtons = new Dictionary<string, Button>();
        private Action<string> _onConfirmCallback;
        private Action _onCancelCallback;
        /// <summary>
        /// Null or empty means nothing is selected, which keeps Confirm disabled.
        /// </summary>
        private string _selectedIconId;
        /// <summary>
        /// Optional key that replaces the default title key. It stays in effect until the next Show
        /// overwrites it.
        /// </summary>
        private string _customTitleLocKey;

        private void Awake()
        {
            _juicePanel = GetComponent<UIJuicePanel>();
            // Garante que o controle é externo, o popup gerencia o Open/Close manualmente.
            _juicePanel.SetExternalControl(true);
            
            if (_btnConfirm != null) _btnConfirm.onClick.AddListener(OnConfirmClicked);
            if (_btnCancel != null) _btnCancel.onClick.AddListener(OnCancelClicked);

            // The subscription happens only if the manager exists when Awake runs. Otherwise texts
            // refresh only when Show is called.
            if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged += UpdateLocalizations;
            }
        }

        private void OnDestroy()
        {
            if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged -= UpdateLocalizations;
            }
        }

        /// <summary>
        /// Reports open only when the object is active and the juice panel also reports open.
        /// </summary>
        public bool IsOpen => gameObject.activeSelf && _juicePanel != null && _juicePanel.IsOpen;

        /// <summary>
        /// A preselected id that matches no icon still enables Confirm, because only emptiness is
        /// checked, while every button shows as unselected.
        /// </summary>
        public void Show(Action<string> onConfirmCallback, Action onCancelCallback = null, string preselectedIconId = null, string customTitleLocKey = null)
        {
            _onConfirmCallback = onConfirmCallback;
            _onCancelCallback = onCancelCallback;
            _selectedIconId = preselectedIconId;
            _customTitleLocKey = customTitleLocKey;

            UpdateLocalizations();
            PopulateGrid();
            // Must run after PopulateGrid, since it styles the buttons that PopulateGrid puts into
            // the map.
            UpdateButtonStates();

            gameObject.SetActive(true); // depois da grade: a navegação do painel coleta os ícones ao ativar
            _juicePanel.Open();
        }

        public void Hide(Action onClosed = null)
        {
            // Deactivation and onClosed wait until the panel invokes this completion callback.
            _juicePanel.Close(() => 
            {
                gameObject.SetActive(false);
                onClosed?.Invoke();
            });
        }

        private void PopulateGrid()
        {
            // If any reference is missing, the previous grid and button map are left untouched.
            if (_database == null || _gridContainer == null || _iconButtonPrefab == null) return;

            // Clear existing buttons
            foreach (Transform child in _gridContainer)
            {
                // Destroy only takes effect at the end of the frame, so the old children would
                // still be present until then.
                Destroy(child.gameObject);
            }
            _gridContainer.DetachChildren(); // já fora da grade: a navegação do painel coleta só os ícones novos
            _instantiatedButtons.Clear();

            foreach (var def in _database.Icons)
            {
                // Each button is created already parented to the grid container.
                var iconButton = Instantiate(_iconButtonPrefab, _gridContainer);
                
                var imgComp = GetChildImage(iconButton.gameObject);
                if (imgComp != null) 
                {
                    imgComp.sprite = def.Icon;
                    
                    // Adiciona a imagem preta "por cima" da imagem original quando não for selecionado
                    GameObject overlay = new GameObject("DarkOverlay");
                    // Passing false makes the overlay take its layout from its new parent instead
                    // of keeping world coordinates.
                    overlay.transform.SetParent(imgComp.transform, false);
                    var overlayImg = overlay.AddComponent<Image>();
                    overlayImg.color = new Color(0, 0, 0, 0.6f); // Preto semi-transparente
                    overlayImg.raycastTarget = false; // Não bloqueia os cliques
                    
                    // Anchors from 0 to 1 with zero offsets stretch the overlay over the whole
                    // image rectangle.
                    RectTransform rt = overlay.GetComponent<RectTransform>();
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                }

                // Each listener keeps its own icon id.
                string capturedId = def.Id;
                iconButton.onClick.AddListener(() => OnIconClicked(capturedId));
                _instantiatedButtons[def.Id] = iconButton;
            }
        }

        private Image GetChildImage(GameObject root)
        {
            var imgs = root.GetComponentsInChildren<Image>();
            foreach (var img in imgs)
            {
                // The name check matters when the fallback picked the root image. In that case the
                // overlay is a direct child of the root, and later lookups would otherwise return
                // the overlay itself.
                if (img.gameObject != root && img.gameObject.name != "DarkOverlay") return img;
            }
            return root.GetComponent<Image>(); // Fallback no próprio game object 
        }

        private void OnIconClicked(string id)
        {
            _selectedIconId = id;
            UpdateButtonStates();
        }

        private void UpdateButtonStates()
        {
            if (_btnConfirm != null)
            {
                _btnConfirm.interactable = !string.IsNullOrEmpty(_selectedIconId);
            }

            foreach (var kvp in _instantiatedButtons)
            {
                bool isSelected = kvp.Key == _selectedIconId;
                
                // Apenas aumenta o tamanho do selecionado (sem bordas esquisitas e cores mutadas)
                kvp.Value.transform.localScale = isSelected ? Vector3.one * 1.15f : Vector3.one * 0.95f;
                
                var imgComp = GetChildImage(kvp.Value.gameObject);
                if (imgComp != null)
                {
                    // Mostra a imagem preta por cima apenas quando NÃO for o selecionado
                    Transform overlay = imgComp.transform.Find("DarkOverlay");
                    if (overlay != null)
                    {
                        overlay.gameObject.SetActive(!isSelected);
                    }
                }
            }
        }

        private void OnConfirmClicked()
        {
            // Blocks confirming with no selection even if the button is clicked while it should be
            // disabled.
            if (string.IsNullOrEmpty(_selectedIconId)) return;
            
            Hide();
            // The callback runs right away, without waiting for Hide's completion callback.
            _onConfirmCallback?.Invoke(_selectedIconId);
        }

        private void OnCancelClicked()
        {
            Hide();
            // Like confirm, the callback runs right away rather than through Hide's onClosed.
            _onCancelCallback?.Invoke();
        }

        private void UpdateLocalizations()
        {
            // Evita que os textos localizados apareçam como "[ui_profile_icon_title]" se a chave não existir no JSON
            // Se a chave cair no fallback, usa o texto padrão amigável.
            string titleKey = !string.IsNullOrEmpty(_customTitleLocKey) ? _customTitleLocKey : "ui_profile_icon_title";
            
            if (_txtTitle != null)
            {
                string t = LocalizationExtensions.Loc(titleKey);
                // A lookup that returns the key itself or the bracketed key counts as missing, so
                // fixed fallback text is shown. For example, Loc returning
                // "[ui_profile_icon_title]" leads to "Escolha o seu Ícone".
                _txtTitle.text = (t == titleKey || t == "[" + titleKey + "]") ? "Escolha o seu Ícone" : t;
            }
            if (_txtConfirm != null)
            {
                string t = LocalizationExtensions.Loc("ui_confirm");
                _txtConfirm.text = (t == "ui_confirm" || t == "[ui_confirm]") ? "Confirmar" : t;
            }
            if (_txtCancel != null)
            {
                string t = LocalizationExtensions.Loc("ui_cancel");
                _txtCancel.text = (t == "ui_cancel" || t == "[ui_cancel]") ? "Cancelar" : t;
            }
        }
    }
}
