/*
 * Groups the font swaps for one language code; a config made with default has a null replacement
 * list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Localization
{
    [Serializable]
    public struct LanguageFontConfig
    {
        [Tooltip("Código do idioma (ex: ja-JP, zh-CN)")]
        public string LanguageCode;

        [Tooltip("Lista de fontes que devem ser substituídas quando este idioma estiver ativo")]
        public List<FontReplacement> FontReplacements;
    }
}
