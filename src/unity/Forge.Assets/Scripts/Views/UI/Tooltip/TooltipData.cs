/*
 * Pairs an element icon image with its count label for tooltip display.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Forge.View.UI.Tooltip
{
    [Serializable]
    public struct ElementDot
    {
        public Image Icon;
        public TextMeshProUGUI CountText;
    }
}
