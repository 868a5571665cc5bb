using System;

namespace Forge.Core.Localization
{
    /// <summary>
    /// Maps a key prefix to the JSON file that owns it.
    /// Example: prefix "ui_" → file "ui" → ui.json
    /// </summary>
    [Serializable]
    public struct KeyRouteRule
    {
        [UnityEngine.Tooltip("Prefixo da chave (ex: ui_, card_, unit_)")]
        public string Prefix;

        [UnityEngine.Tooltip("Nome do arquivo JSON (sem extensão). Ex: 'ui' → ui.json")]
        public string FileName;
    }
}
