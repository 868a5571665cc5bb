/*
 * Keeps the sibling Image showing the sprite that fits the language LocalizationManager reports as
 * active. OnEnable subscribes Refresh to the manager's language-changed event and refreshes at
 * once; OnDisable unsubscribes. Refresh picks the sprite by scanning the variations in list order
 * and taking the first entry that matches and has a sprite, falling back to the default sprite,
 * which Awake fills from the Image's starting sprite when left empty. SetVariation edits or
 * appends entries at runtime and refreshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.Core.Localization
{
    [RequireComponent(typeof(Image))]
    [AddComponentMenu("Forge/Localization/Localized Image")]
    [DisallowMultipleComponent]
    public class LocalizedImage : MonoBehaviour
    {
        [Serializable]
        public struct LocalizedSpriteEntry
        {
            [Tooltip("Código do idioma ou códigos separados por vírgula (ex: 'ja-JP', 'ko-KR' ou 'zh-CN, zh-TW')")]
            public string LanguageCode;
            
            [Tooltip("Sprite específico para este(s) idioma(s)")]
            public Sprite Sprite;

            /// <summary>
            /// Splits the code list on commas, semicolons and spaces, then accepts an exact
            /// case-insensitive match or a base code followed by a hyphen: an entry "zh" matches
            /// "zh-TW", but an entry "zh-CN" does not match "zh-TW".
            /// </summary>
            public bool Matches(string activeLanguage)
            {
                // An entry with no code never matches, so it can only be reached through the
                // default.
                if (string.IsNullOrEmpty(LanguageCode) || string.IsNullOrEmpty(activeLanguage)) return false;

                string[] codes = LanguageCode.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string code in codes)
                {
                    string trimmed = code.Trim();
                    if (string.Equals(trimmed, activeLanguage, StringComparison.OrdinalIgnoreCase)) return true;
                    if (activeLanguage.StartsWith(trimmed + "-", StringComparison.OrdinalIgnoreCase)) return true;
                }

                return false;
            }
        }

        [Header("═══ DEFAULT / FALLBACK ═══")]
        [Tooltip("Sprite padrão usado para idiomas sem variação própria (ex: en-US, pt-BR, etc.)")]
        [SerializeField] private Sprite _defaultSprite;
        
        [Tooltip("Se verdadeiro, ajusta as dimensões do RectTransform para o tamanho nativo do Sprite")]
        [SerializeField] private bool _setNativeSize;

        [Header("═══ LOCALIZED VARIATIONS ═══")]
        [Tooltip("Variações de Sprite para idiomas específicos (ex: ja-JP, ko-KR, zh-CN/zh-TW)")]
        [SerializeField] private List<LocalizedSpriteEntry> _variations = new List<LocalizedSpriteEntry>();

        [Header("═══ DISPLAY OPTIONS ═══")]
        [Tooltip("Garante que a proporção da imagem seja preservada ao trocar de idioma")]
        [SerializeField] private bool _preserveAspect = true;

        private Image _imageComponent;

        public Sprite DefaultSprite => _defaultSprite;
        public IReadOnlyList<LocalizedSpriteEntry> Variations => _variations;

        private void Awake()
        {
            _imageComponent = GetComponent<Image>();
            
            // Se o DefaultSprite não foi atribuído, assume o Sprite que já está na imagem ao iniciar
            if (_imageComponent != null && _defaultSprite == null)
            {
                _defaultSprite = _imageComponent.sprite;
            }
        }

        private void OnEnable()
        {
            // If the manager does not exist yet at enable time, no subscription is made and later
            // language changes are not seen until the next enable.
            if (LocalizationManager.Instance != null)
            {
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

        /// <summary>
        /// Força o refresh da imagem de acordo com o idioma atualmente ativo.
        /// </summary>
        public void Refresh()
        {
            // Refresh can be called through SetVariation before Awake has cached the Image, so it
            // fetches the Image itself.
            if (_imageComponent == null) _imageComponent = GetComponent<Image>();
            if (_imageComponent == null) return;

            // With no manager the lookup uses "en-US", which normally lands on the default unless
            // an entry lists "en" or "en-US".
            string activeLang = LocalizationManager.Instance != null ? LocalizationManager.Instance.ActiveLanguage : "en-US";
            Sprite activeSprite = ResolveSpriteForLanguage(activeLang);

            // Só troca o sprite se houver mudança real para evitar dirty flags desnecessários
            if (_imageComponent.sprite != activeSprite)
            {
                _imageComponent.sprite = activeSprite;
            }

            _imageComponent.preserveAspect = _preserveAspect;

            // Runs on every refresh, so the RectTransform is resized to each newly chosen sprite.
            if (_setNativeSize)
            {
                _imageComponent.SetNativeSize();
            }
        }

        /// <summary>
        /// Resolve o melhor Sprite disponível para o idioma informado.
        /// </summary>
        public Sprite ResolveSpriteForLanguage(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode)) return _defaultSprite;

            for (int i = 0; i < _variations.Count; i++)
            {
                // Entries with a null sprite are skipped, letting a later entry or the default
                // apply.
                if (_variations[i].Matches(languageCode) && _variations[i].Sprite != null)
                {
                    return _variations[i].Sprite;
                }
            }

            return _defaultSprite;
        }

        /// <summary>
        /// Permite atribuir ou atualizar a variação de um idioma em tempo de execução via Script.
        /// </summary>
        public void SetVariation(string languageCode, Sprite sprite)
        {
            for (int i = 0; i < _variations.Count; i++)
            {
                // Compares the whole stored string, so an entry "zh-CN, zh-TW" is updated only by
                // passing that exact text; passing "zh-CN" appends a new entry after it, and
                // resolution still returns the earlier combined entry first.
                if (string.Equals(_variations[i].LanguageCode, languageCode, StringComparison.OrdinalIgnoreCase))
                {
                    // The entry is a struct, so the copy must be written back into the list for
                    // the change to stick.
                    var entry = _variations[i];
                    entry.Sprite = sprite;
                    _variations[i] = entry;
                    Refresh();
                    return;
                }
            }

            _variations.Add(new LocalizedSpriteEntry { LanguageCode = languageCode, Sprite = sprite });
            Refresh();
        }
    }
}
