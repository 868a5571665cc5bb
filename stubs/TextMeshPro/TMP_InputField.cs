// Stand-in for TextMeshPro's TMP_InputField (TMPro): the text is set by code or typed into the focused field; setting it shows it
// in the text component and fires onValueChanged. Focus comes from ActivateInputField or selection; while focused, typed text is
// appended, Return submits (onSubmit) and Escape restores the text and leaves.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = "";
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();

        [NonSerialized] bool m_Focused;
        [NonSerialized] string m_OriginalText = "";

        // ═══ Text ═══
        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        protected void SetText(string value, bool sendCallback)
        {
            if (m_Text == value) return;
            if (value == null) value = "";
            value = value.Replace("\0", string.Empty).Replace("\n", "").Replace("\t", "");
            if (m_Text == value) { UpdateLabel(); return; }
            m_Text = value;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        // ═══ Parts ═══
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }

        // ═══ Events ═══
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }

        // ═══ Focus ═══
        public bool isFocused => m_Focused;

        /// <summary>Gives the field the focus (if it is active and interactable): onSelect fires when the focus is gained.</summary>
        public void ActivateInputField()
        {
            if (m_Focused || !isActiveAndEnabled || !IsInteractable()) return;
            m_Focused = true;
            m_OriginalText = m_Text;
            m_OnSelect.Invoke(m_Text);
        }

        /// <summary>Takes the focus away.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        // ═══ Lifecycle ═══
        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Text == null) m_Text = "";
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>The keys a focused field reacts to: Return submits, Escape cancels the edit.</summary>
        protected virtual void LateUpdate()
        {
            if (!m_Focused) return;
            if (UnityEngine.StandIn.InputState.Text.Length > 0)
            {
                text += UnityEngine.StandIn.InputState.Text; // the keys typed this frame go to the focused field
                UnityEngine.StandIn.InputState.Text = "";
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                text = m_OriginalText;
                DeactivateInputField();
            }
        }

        // ═══ Display ═══
        void UpdateLabel()
        {
            if (m_Text == null) m_Text = "";
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }
    }
}
