/*
 * One font swap pair: the font found on a prefab and the font that replaces it for a language.
 */
using System;
using UnityEngine;
using TMPro;

namespace Forge.Core.Localization
{
    [Serializable]
    public struct FontReplacement
    {
        [Tooltip("A fonte original (geralmente ocidental) que está no prefab")]
        public TMP_FontAsset OriginalFont;

        [Tooltip("A fonte que deve substituir a original neste idioma")]
        public TMP_FontAsset ReplacementFont;
    }
}
