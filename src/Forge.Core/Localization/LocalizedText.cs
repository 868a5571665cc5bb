using TMPro;
using UnityEngine;

namespace Forge.Core.Localization
{
    /// <summary>
    /// Componente que traduz automaticamente um TextMeshProUGUI.
    /// Busca traduções via LocalizationManager singleton.
    /// </summary>
    [RequireComponent(typeof(TextMeshProUGUI))]
    [AddComponentMenu("Forge/Localization/Localized Text")]
    [DisallowMultipleComponent]
    public class LocalizedText : MonoBehaviour
    {
        [Header("═══ LOCALIZATION ═══")]
        [Tooltip("Chave de localização (ex: ui_pause_title, unit_goblin_name)")]
        [SerializeField] private string _localizationKey;
        
        private TextMeshProUGUI _textComponent;
        /// <summary>
        /// Captured in Awake before any swap, so the override is always chosen from the source font
        /// rather than from a previously swapped one.
        /// </summary>
        private TMP_FontAsset _originalFont;  // cached source font (copy identification)
        private object[] _formatArgs;

        public string LocalizationKey => _localizationKey;

        private void Awake()
        {
            _textComponent = GetComponent<TextMeshProUGUI>();
            if (_textComponent != null)
                _originalFont = _textComponent.font;
        }

        private void OnEnable()
        {
            // Subscribes and updates immediately
            if (LocalizationManager.Instance != null)
            {
                // If the manager does not exist yet when this runs, no subscription is made and
                // language changes are missed until the component is re-enabled.
                LocalizationManager.Instance.OnLanguageChanged += Refresh;
            }
            Refresh();
        }

        private void OnDisable()
        {
            if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged -= Refresh;
            }
        }

        public void SetKey(string key)
        {
            _localizationKey = key;
            // Clears old arguments so a plain key is not formatted with values meant for a
            // previous one.
            _formatArgs = null;
            Refresh();
        }

        /// <summary>
        /// Define a chave E aplica parâmetros de uma vez — evita dupla atualização
        /// e evita que Refresh() em OnEnable sobrescreva com texto não formatado.
        /// </summary>
        public void SetFormatted(string key, params object[] args)
        {
            _localizationKey = key;
            // Stored so that Refresh on a language change formats with the same arguments.
            _formatArgs = args;

            // May run before Awake, e.g. on an inactive object, so the component is fetched here
            // if needed.
            if (_textComponent == null) _textComponent = GetComponent<TextMeshProUGUI>();
            if (_textComponent == null || string.IsNullOrEmpty(key)) return;

            _textComponent.text = LocalizationManager.Instance != null
                ? LocalizationManager.Instance.Get(key, args)
                : $"[{key}]";
        }

        public void Refresh()
        {
            if (_textComponent == null)
            {
                _textComponent = GetComponent<TextMeshProUGUI>();
            }

            if (_textComponent == null) return;
            // An empty key leaves whatever text is already on the component.
            if (string.IsNullOrEmpty(_localizationKey)) return;

            _textComponent.text = LocalizationManager.Instance != null
                ? (_formatArgs != null
                    ? LocalizationManager.Instance.Get(_localizationKey, _formatArgs)
                    : LocalizationManager.Instance.Get(_localizationKey))
                : $"[{_localizationKey}]";

            // Apply font override for the active locale (e.g. Chinese auto-swaps to CJK font)
            FontSwapUtility.ApplyFontOverride(_textComponent, _originalFont);
        }
    }
}
