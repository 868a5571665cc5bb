// Stand-in for TextMeshPro's TMP_Dropdown (TMPro): a list of options and the chosen index; setting value clamps it, shows the
// option in captionText and fires onValueChanged. Show builds the list from the template as Unity does (an "Item i: text" toggle
// per option, under "Dropdown List"); clicking an item chooses it and Hide removes the list.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;

            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(Sprite image) { m_Image = image; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        /// <summary>The component Show puts on each item of the list, as Unity's does.</summary>
        protected internal class DropdownItem : MonoBehaviour, ICancelHandler
        {
            [SerializeField] TMP_Text m_Text;
            [SerializeField] Image m_Image;
            [SerializeField] RectTransform m_RectTransform;
            [SerializeField] Toggle m_Toggle;

            public TMP_Text text { get => m_Text; set => m_Text = value; }
            public Image image { get => m_Image; set => m_Image = value; }
            public RectTransform rectTransform { get => m_RectTransform; set => m_RectTransform = value; }
            public Toggle toggle { get => m_Toggle; set => m_Toggle = value; }

            /// <summary>
            /// Unity's DropdownItem also handles pointer enter and selects the item under the
            /// pointer. This stub only handles cancel, so hovering an item selects nothing.
            /// </summary>
            public virtual void OnCancel(BaseEventData eventData)
            {
                var dropdown = GetComponentInParent<TMP_Dropdown>();
                if (dropdown) dropdown.Hide();
            }
        }

        [SerializeField] RectTransform m_Template;
        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] TMP_Text m_ItemText;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        [NonSerialized] GameObject m_Dropdown;
        [NonSerialized] List<DropdownItem> m_Items = new List<DropdownItem>();

        // ═══ Parts ═══
        public RectTransform template { get => m_Template; set { m_Template = value; RefreshShownValue(); } }
        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public TMP_Text itemText { get => m_ItemText; set { m_ItemText = value; RefreshShownValue(); } }

        // ═══ Options ═══
        public List<OptionData> options
        {
            get => m_Options;
            set { m_Options = value ?? new List<OptionData>(); RefreshShownValue(); }
        }

        public void AddOptions(List<OptionData> options)
        {
            m_Options.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (var s in options) m_Options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        // ═══ Value ═══
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>The chosen index: clamped to the options; ignored while there are none or when unchanged.</summary>
        public int value
        {
            get => m_Value;
            set => SetValue(value, true);
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        void SetValue(int input, bool sendCallback)
        {
            if (input == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        /// <summary>Shows the chosen option's text in captionText.</summary>
        public void RefreshShownValue()
        {
            OptionData data = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)] : null;
            // TMP also shows the option's sprite in captionImage. This stub has no caption image,
            // so option images are never shown.
            if (m_CaptionText != null) m_CaptionText.text = data != null && data.text != null ? data.text : "";
        }

        // ═══ List ═══
        /// <summary>Builds the list from the template: a copy named "Dropdown List" beside it, with one "Item i: text" per option.</summary>
        public void Show()
        {
            // TMP also gives the template a Canvas, a raycaster and a canvas group, puts a
            // full-screen blocker behind the list that hides it on an outside click, and positions
            // and fades the list in. This stub only copies the template in place, so a click
            // outside the list leaves it open.
            if (!IsActive() || !IsInteractable() || m_Dropdown != null) return;
            if (m_Template == null)
            {
                Debug.LogError("The dropdown template is not assigned. The template needs to be assigned and must have a child GameObject with a Toggle component serving as the item.", this);
                return;
            }
            var itemToggle = m_ItemText != null ? m_ItemText.GetComponentInParent<Toggle>(true) : m_Template.GetComponentInChildren<Toggle>(true);
            if (itemToggle == null || itemToggle.transform == m_Template || !itemToggle.transform.IsChildOf(m_Template))
            {
                Debug.LogError("The dropdown template is not valid. The template must have a child GameObject with a Toggle component serving as the item.", m_Template);
                return;
            }
            if (itemToggle.GetComponent<DropdownItem>() == null)
            {
                var di = itemToggle.gameObject.AddComponent<DropdownItem>();
                di.text = m_ItemText;
                di.toggle = itemToggle;
                di.rectTransform = itemToggle.transform as RectTransform;
            }

            m_Dropdown = Instantiate(m_Template.gameObject, m_Template.parent, false);
            m_Dropdown.name = "Dropdown List";
            m_Dropdown.SetActive(true);

            var itemTemplate = m_Dropdown.GetComponentInChildren<DropdownItem>(true);
            var content = itemTemplate.transform.parent;
            itemTemplate.gameObject.SetActive(true);
            m_Items.Clear();
            for (int i = 0; i < m_Options.Count; i++)
            {
                var data = m_Options[i];
                var item = Instantiate(itemTemplate, content, false);
                item.gameObject.name = "Item " + i + (data.text != null ? ": " + data.text : "");
                item.gameObject.SetActive(true);
                if (item.text != null) item.text.text = data.text;
                if (item.toggle != null)
                {
                    item.toggle.isOn = i == m_Value;
                    var picked = item.toggle;
                    item.toggle.onValueChanged.AddListener(x => OnSelectItem(picked));
                }
                m_Items.Add(item);
            }
            itemTemplate.gameObject.SetActive(false);
        }

        /// <summary>Removes the list (destroyed at the end of the frame) and selects the dropdown again.</summary>
        public void Hide()
        {
            // TMP fades the list out and destroys it and the blocker after a short delay. Here the
            // copy is destroyed straight away.
            if (m_Dropdown != null) Destroy(m_Dropdown);
            m_Dropdown = null;
            m_Items.Clear();
            if (IsActive()) Select();
        }

        void OnSelectItem(Toggle toggle)
        {
            if (!toggle.isOn) toggle.SetIsOnWithoutNotify(true);
            int index = m_Items.FindIndex(it => it != null && it.toggle == toggle);
            if (index < 0) return;
            value = index;
            Hide();
        }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();

        // ═══ Lifecycle ═══
        protected override void Awake()
        {
            base.Awake();
            if (m_Template != null) m_Template.gameObject.SetActive(false);
        }

        protected override void Start()
        {
            base.Start();
            RefreshShownValue();
        }

        protected override void OnDisable()
        {
            if (m_Dropdown != null) { Destroy(m_Dropdown); m_Dropdown = null; m_Items.Clear(); }
            base.OnDisable();
        }
    }
}
