/*
 * ScriptableObject asset that holds the localization setup: a default and supported language
 * codes, an ordered list of prefix rules that route translation keys to JSON file names, a
 * fallback file, and per-language font replacement tables. GetFileNameForKey walks the routing
 * list top to bottom and returns the first match, so list order decides where a key lands.
 * GetFontOverride searches the font tables for one language and original font and returns null
 * when nothing is configured.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Forge.Core.Localization
{
    /// <summary>
    /// ScriptableObject that configures the localization system.
    /// Defines the supported languages, key routing rules, and language-specific fonts.
    /// </summary>
    [CreateAssetMenu(fileName = "LocalizationConfig", menuName = "Forge/Localization Config")]
    public class LocalizationConfig : ScriptableObject
    {
        [Header("═══ LANGUAGES ═══")]
        [Tooltip("Idioma padrão carregado na inicialização")]
        [SerializeField] private string _defaultLanguage = "en-US";

        /// <summary>
        /// Neither method in this class checks a language code against this list.
        /// </summary>
        [Tooltip("Lista de todos os idiomas suportados pelo jogo")]
        [SerializeField]
        private List<string> _supportedLanguages = new List<string>
        {
            "en-US", "pt-BR", "fr-FR", "it-IT", "de-DE", "es-ES",
            "zh-CN", "zh-TW", "ko-KR", "ja-JP", "pt-PT", "ru-RU", "uk-UA", "es-419"
        };

        /// <summary>
        /// GetFileNameForKey returns the first rule whose prefix matches, so a prefix that begins
        /// with another prefix, such as "ui_shop_" and "ui_", must sit above it to be reached.
        /// </summary>
        [Header("═══ KEY ROUTING ═══")]
        [Tooltip("Regras de roteamento: chaves com determinado prefixo vão para o arquivo JSON correspondente")]
        [SerializeField]
        private List<KeyRouteRule> _routingRules = new List<KeyRouteRule>
        {
            new KeyRouteRule { Prefix = "ui_opt_", FileName = "options" },
            new KeyRouteRule { Prefix = "ui_shop_", FileName = "ui_shop" },
            new KeyRouteRule { Prefix = "ui_honor_", FileName = "ui_honor" },
            new KeyRouteRule { Prefix = "ui_online_", FileName = "ui_online" },
            new KeyRouteRule { Prefix = "tier_", FileName = "ui_online" },
            new KeyRouteRule { Prefix = "combat_", FileName = "ui_combat" },
            new KeyRouteRule { Prefix = "debuff_", FileName = "ui_combat" },
            new KeyRouteRule { Prefix = "buff_", FileName = "ui_combat" },
            new KeyRouteRule { Prefix = "ui_", FileName = "ui_core" },
            new KeyRouteRule { Prefix = "level_", FileName = "maps" },
            new KeyRouteRule { Prefix = "quest_", FileName = "quests" },
            new KeyRouteRule { Prefix = "relic_", FileName = "relics" },
            new KeyRouteRule { Prefix = "synergy_", FileName = "synergies" },
            new KeyRouteRule { Prefix = "advisor_", FileName = "advisors" },
            new KeyRouteRule { Prefix = "oracle_", FileName = "oracles" },
            new KeyRouteRule { Prefix = "boss_", FileName = "bosses" },
            new KeyRouteRule { Prefix = "horde_", FileName = "bosses" },
            new KeyRouteRule { Prefix = "cosmetic_", FileName = "cosmetics" },
            new KeyRouteRule { Prefix = "card_", FileName = "cards" },
            new KeyRouteRule { Prefix = "unit_", FileName = "units" },
            new KeyRouteRule { Prefix = "ability_", FileName = "abilities" },
            new KeyRouteRule { Prefix = "status_", FileName = "terminology" },
            new KeyRouteRule { Prefix = "stat_", FileName = "terminology" },
            new KeyRouteRule { Prefix = "term_", FileName = "terminology" },
            new KeyRouteRule { Prefix = "trigger_", FileName = "terminology" },
            new KeyRouteRule { Prefix = "auto_trigger_", FileName = "terminology" },
            new KeyRouteRule { Prefix = "element_", FileName = "terminology" },
            new KeyRouteRule { Prefix = "event_", FileName = "events" },
            new KeyRouteRule { Prefix = "dialogue_", FileName = "dialogues" },
            new KeyRouteRule { Prefix = "tutorial_", FileName = "ui_tutorial" },
            new KeyRouteRule { Prefix = "ui_history_", FileName = "ui_history" },
            new KeyRouteRule { Prefix = "ui_combat_", FileName = "ui_combat" }
        };

        /// <summary>
        /// Returned for null or empty keys and for keys that no routing rule matches.
        /// </summary>
        [Tooltip("Arquivo JSON padrão para chaves sem prefixo reconhecido")]
        [SerializeField] private string _fallbackFileName = "terminology";

        /// <summary>
        /// Each entry ties one language code to a list of original-to-replacement font pairs read
        /// by GetFontOverride.
        /// </summary>
        [Header("═══ FONTS ═══")]
        [Tooltip("Configurações de substituição de fontes por idioma")]
        [SerializeField] private List<LanguageFontConfig> _languageFontConfigs = new List<LanguageFontConfig>();

        public string DefaultLanguage => _defaultLanguage;
        public IReadOnlyList<string> SupportedLanguages => _supportedLanguages;
        public IReadOnlyList<KeyRouteRule> RoutingRules => _routingRules;
        public string FallbackFileName => _fallbackFileName;

        /// <summary>
        /// Determines which JSON file a translation key belongs to based on its prefix.
        /// </summary>
        /// <param name="key">Translation key (e.g. "ui_btn_play" -> "ui_core")</param>
        /// <returns>File name without extension</returns>
        public string GetFileNameForKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return _fallbackFileName;

            for (int i = 0; i < _routingRules.Count; i++)
            {
                // The match is ordinal and ignores case, so "UI_Shop_Buy" hits "ui_shop_" and
                // returns "ui_shop". "ui_btn_play" passes every earlier rule and stops at "ui_",
                // giving "ui_core". An empty prefix would match every key.
                if (key.StartsWith(_routingRules[i].Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return _routingRules[i].FileName;
                }
            }

            // For example, "misc_label" matches no prefix and goes to the fallback file,
            // "terminology" by default.
            return _fallbackFileName;
        }

        /// <summary>
        /// Retrieves a font override for a specific language code.
        /// </summary>
        public TMP_FontAsset GetFontOverride(string langCode, TMP_FontAsset originalFont)
        {
            // Null tells the caller to keep the original font, and it is also what comes back when
            // no language entry or font pair matches.
            if (string.IsNullOrEmpty(langCode) || originalFont == null)
                return null;

            // If several entries share a language code, the search moves on to later entries until
            // one holds a pair for this font.
            for (int i = 0; i < _languageFontConfigs.Count; i++)
            {
                // Plain string equality is ordinal and case-sensitive, so "pt-br" does not match
                // "pt-BR".
                if (_languageFontConfigs[i].LanguageCode == langCode)
                {
                    var config = _languageFontConfigs[i];
                    for (int j = 0; j < config.FontReplacements.Count; j++)
                    {
                        // Fonts are compared with Unity object equality, so the same asset that is
                        // configured as OriginalFont must be passed in.
                        if (config.FontReplacements[j].OriginalFont == originalFont)
                        {
                            // The first matching pair wins, and its ReplacementFont is returned as
                            // stored.
                            return config.FontReplacements[j].ReplacementFont;
                        }
                    }
                }
            }

            return null;
        }
    }
}
