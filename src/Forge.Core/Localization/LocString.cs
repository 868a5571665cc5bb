using System;
using UnityEngine;

namespace Forge.Core.Localization
{
    /// <summary>
    /// Texto localizável serializado nos assets (nome de unidade, descrição de habilidade, sinergia...).
    ///
    /// Guarda a chave de tradução e um texto de fallback (o texto inline do asset).
    /// O valor é resolvido pelo LocalizationManager no momento da leitura:
    /// - chave traduzida → tradução do idioma ativo;
    /// - chave sem tradução (ou sem manager) → texto de fallback, ou "[chave]" quando não há fallback
    ///   (a mesma convenção de LocalizationManager.Get e de "key".Loc());
    /// - sem chave → o texto de fallback.
    ///
    /// Converte de/para string: <c>LocString nome = "New Ability";</c> usa o texto como chave e fallback,
    /// e <c>string s = unit.UnitName;</c> devolve o valor resolvido.
    /// </summary>
    [Serializable]
    public class LocString
    {
        [Tooltip("Chave de tradução (ex: 'unit_fire_baby_name')")]
        [SerializeField] private string _key;

        [Tooltip("Texto exibido quando a chave não tem tradução")]
        [SerializeField] private string _fallback;

        public LocString()
        {
            _key = string.Empty;
            _fallback = string.Empty;
        }

        /// <summary>O texto serve de chave e de fallback.</summary>
        public LocString(string text) : this(text, text)
        {
        }

        public LocString(string key, string fallback)
        {
            _key = key ?? string.Empty;
            _fallback = fallback ?? string.Empty;
        }

        /// <summary>Chave de tradução (vazia quando o texto é só inline).</summary>
        public string Key => _key ?? string.Empty;

        /// <summary>True quando existe uma chave de tradução.</summary>
        public bool HasKey => !string.IsNullOrEmpty(_key);

        /// <summary>Texto resolvido no idioma ativo.</summary>
        public string Value
        {
            get
            {
                if (string.IsNullOrEmpty(_key))
                    return _fallback ?? string.Empty;

                var manager = LocalizationManager.Instance;
                if (manager != null && manager.HasKey(_key))
                    return manager.Get(_key);

                if (!string.IsNullOrEmpty(_fallback))
                    return _fallback;

                return $"[{_key}]";
            }
        }

        public override string ToString() => Value;

        /// <summary>Valor resolvido (null continua null).</summary>
        public static implicit operator string(LocString locString) => locString?.Value;

        /// <summary>Texto inline: vira chave e fallback.</summary>
        public static implicit operator LocString(string text) => new LocString(text);
    }
}
