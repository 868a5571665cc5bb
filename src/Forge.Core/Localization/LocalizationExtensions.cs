using System;
using UnityEngine;

namespace Forge.Core.Localization
{
    /// <summary>
    /// Extension methods for easy localization access.
    /// </summary>
    public static class LocalizationExtensions
    {
        /// <summary>
        /// Gets the localized string for the specified key.
        /// </summary>
        /// <param name="key">The translation key.</param>
        /// <returns>The localized string, or "[key]" if the key does not exist.</returns>
        public static string Loc(this string key)
        {
            // An empty key yields empty text rather than a "[]" marker.
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            if (LocalizationManager.Instance != null)
            {
                return LocalizationManager.Instance.Get(key);
            }

            // With no manager, the bracketed key is returned, e.g. "[ui_btn_play]".
            return $"[{key}]";
        }

        /// <summary>
        /// Gets the localized string for the specified key with formatting parameters.
        /// </summary>
        /// <param name="key">The translation key.</param>
        /// <param name="args">Formatting parameters.</param>
        /// <returns>The formatted localized string.</returns>
        public static string Loc(this string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            if (LocalizationManager.Instance != null)
            {
                return LocalizationManager.Instance.Get(key, args);
            }

            // Without a manager the args are dropped and only the bracketed key comes back.
            return $"[{key}]";
        }

        /// <summary>
        /// Gets the localized string or returns a default value if the key does not exist.
        /// Useful for dynamic assets (units, cards, maps) that may not yet be in JSON.
        /// </summary>
        public static string LocOrDefault(this string key, string defaultText)
        {
            if (string.IsNullOrEmpty(key))
                return defaultText;

            // HasKey is checked first, so a missing key yields defaultText instead of whatever Get
            // returns for an unknown key.
            if (LocalizationManager.Instance != null && LocalizationManager.Instance.HasKey(key))
            {
                return LocalizationManager.Instance.Get(key);
            }

            return defaultText;
        }

        /// <summary>
        /// Gets the localized string with format parameters, falling back to a default template.
        /// </summary>
        public static string LocOrDefault(this string key, string defaultTemplate, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
                return string.Format(defaultTemplate, args);

            if (LocalizationManager.Instance != null && LocalizationManager.Instance.HasKey(key))
            {
                return LocalizationManager.Instance.Get(key, args);
            }

            // Fallback to the runtime string format
            try
            {
                // A template with more placeholders than args, e.g. "{0} of {1}" with one arg,
                // throws here. The raw template is then returned unformatted.
                return string.Format(defaultTemplate, args);
            }
            catch
            {
                return defaultTemplate;
            }
        }

        /// <summary>
        /// Gets the localized name for an enum value using the format: prefix_enumvalue_lower
        /// e.g. element_earth, status_bleed, stat_atk, trigger_on_hit
        /// Automatically infers prefix from enum type name if not specified.
        /// </summary>
        public static string GetLocalizedName(this Enum enumValue, string prefix = null)
        {
            if (enumValue == null) return string.Empty;

            // Invariant lowercasing keeps keys independent of culture; under a Turkish locale
            // "Ice" still becomes "ice".
            string valueStr = enumValue.ToString().ToLowerInvariant();
            
            // Auto-inference of prefix based on type if not provided
            if (string.IsNullOrEmpty(prefix))
            {
                string type = enumValue.GetType().Name;
                if (type == "ElementType") prefix = "element";
                else if (type == "SynergyStatType") prefix = "stat";
                else if (type == "SynergyMetaBonusType") prefix = "metabonus";
                else
                {
                    // Generic fallback (e.g. StatusEffectType -> enum_statuseffect)
                    if (type.EndsWith("Type"))
                    {
                        // Strips the four-letter "Type" suffix: StatusEffectType becomes
                        // StatusEffect, giving "enum_statuseffect".
                        type = type.Substring(0, type.Length - 4);
                    }
                    prefix = "enum_" + type.ToLowerInvariant();
                }
            }

            // Stat keys use abbreviated names (stat_atk, stat_crit, stat_critdmg, stat_def, stat_dodge)
            if (prefix == "stat")
            {
                // These aliases apply whenever the prefix is "stat", whether passed in or
                // inferred: SynergyStatType.CritChance becomes "stat_crit".
                if (valueStr == "attack") valueStr = "atk";
                else if (valueStr == "critchance") valueStr = "crit";
                else if (valueStr == "critmultiplier") valueStr = "critdmg";
                else if (valueStr == "defense") valueStr = "def";
                else if (valueStr == "dodgechance") valueStr = "dodge";
            }

            // The fallback is the enum name as declared, not lowercased, e.g. "CritChance".
            return $"{prefix}_{valueStr}".LocOrDefault(enumValue.ToString());
        }
    }
}
