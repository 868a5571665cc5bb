/*
 * Stores one advisor's identity, portrait and passive settings as an editor-created asset, and
 * builds localized text from them. The localized properties read the shared LocalizationManager
 * instance each time they are read. When that instance is absent or the related key is empty, they
 * fall back to the raw inspector strings. Both description properties run the same steps: pick the
 * localized template, expand named {key} tokens through the manager, then fill numbered {0}, {1}
 * slots from PassiveValues. Nothing is cached, so every read repeats the lookups.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Data
{
    [CreateAssetMenu(fileName = "NewAdvisor", menuName = "Forge/Economy/Advisor")]
    public class AdvisorSO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        public AdvisorType Type;
        [Tooltip("ID único para o Advisor persistir no Save. Ex: 'Estrategista'")]
        public string AdvisorId;
        public string AdvisorName;
        [Tooltip("Chave de localização para o nome")]
        public string NameLocKey;
        public ElementType Element;
        public string Difficulty;
        [Tooltip("Chave de localização para a dificuldade")]
        public string DifficultyLocKey;
        [TextArea(3, 5)]
        public string Description;
        [Tooltip("Chave de localização para a descrição")]
        public string DescriptionLocKey;
        public Sprite Portrait;
        
        [Tooltip("Ícone da passiva para o HUD")]
        public Sprite PassiveIcon;
        [TextArea(2, 3)]
        [Tooltip("Descrição curta da passiva para exibir no HUD (ex: 'Primeira unidade aliada a morrer revive com 50% HP')")]
        public string PassiveDescription;
        [Tooltip("Chave de localização para o nome da passiva (ex: 'advisor_guerreira_passive')")]
        public string PassiveLocKey;
        /// <summary>
        /// Entry i fills the {i} slot in both descriptions. Slots with no matching entry stay in
        /// the text as written, and entries with no matching slot are ignored.
        /// </summary>
        [Tooltip("Valores numéricos injetados na string localizada (ex: {0}, {1}) e na lógica de código.")]
        public float[] PassiveValues;
        
        // Propriedades Localizadas
        public string LocalizedName => LocalizationManager.Instance != null && !string.IsNullOrEmpty(NameLocKey) ? LocalizationManager.Instance.Get(NameLocKey, AdvisorName) : AdvisorName;
        public string LocalizedDescription
        {
            get
            {
                // With no manager or no key, the raw Description comes back with no placeholder
                // expansion at all, so any {0} style slot shows literally.
                if (LocalizationManager.Instance == null || string.IsNullOrEmpty(DescriptionLocKey)) return Description;
                var raw = Description;
                // If the manager lacks the key, the inspector Description stays the template, but
                // the expansion steps below still run on it.
                if (LocalizationManager.Instance.HasKey(DescriptionLocKey))
                    raw = LocalizationManager.Instance.Get(DescriptionLocKey);
                // The pattern needs a letter or underscore first, so numeric slots like {0} are
                // not matched here and survive for the PassiveValues loop. A name the manager does
                // not know is kept as written.
                raw = Regex.Replace(raw, @"\{([a-zA-Z_][a-zA-Z0-9_]*)\}", match =>
                {
                    var key = match.Groups[1].Value;
                    return LocalizationManager.Instance.HasKey(key) ? LocalizationManager.Instance.Get(key) : match.Value;
                });
                // Substitui placeholders numerados {0}, {1}, ... com os valores do array PassiveValues
                if (PassiveValues != null)
                {
                    // Example: PassiveValues {50} turns 'revive com {0}% HP' into 'revive com 50%
                    // HP'. The number is written with float.ToString, so its format follows the
                    // current culture.
                    for (int i = 0; i < PassiveValues.Length; i++)
                        raw = raw.Replace($"{{{i}}}", PassiveValues[i].ToString());
                }
                return raw;
            }
        }
        public string LocalizedDifficulty => LocalizationManager.Instance != null && !string.IsNullOrEmpty(DifficultyLocKey) ? LocalizationManager.Instance.Get(DifficultyLocKey, Difficulty) : Difficulty;
        public string LocalizedPassiveDescription
        {
            get
            {
                // Follows the same steps as LocalizedDescription, using PassiveLocKey and
                // PassiveDescription in place of the description fields.
                if (LocalizationManager.Instance == null || string.IsNullOrEmpty(PassiveLocKey)) return PassiveDescription;
                var raw = PassiveDescription;
                if (LocalizationManager.Instance.HasKey(PassiveLocKey))
                    raw = LocalizationManager.Instance.Get(PassiveLocKey);
                raw = Regex.Replace(raw, @"\{([a-zA-Z_][a-zA-Z0-9_]*)\}", match =>
                {
                    var key = match.Groups[1].Value;
                    return LocalizationManager.Instance.HasKey(key) ? LocalizationManager.Instance.Get(key) : match.Value;
                });
                // Substitui placeholders numerados {0}, {1}, ... com os valores do array PassiveValues
                if (PassiveValues != null)
                {
                    for (int i = 0; i < PassiveValues.Length; i++)
                        raw = raw.Replace($"{{{i}}}", PassiveValues[i].ToString());
                }
                return raw;
            }
        }

        [Tooltip("Se for verdadeiro, o jogador não precisa desbloquear para usar (sempre ativo).")]
        public bool IsDefault = true;

        [Header("═══ PASSIVE CONFIG ═══")]
        [Tooltip("Cor temática do Advisor para textos flutuantes e tints de ativação")]
        public Color ThemeColor = Color.white;
    }
}
