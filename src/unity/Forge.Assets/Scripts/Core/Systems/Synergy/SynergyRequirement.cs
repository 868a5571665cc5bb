using System;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Systems.Synergy
{
    /// <summary>
    /// Condition to activate a synergy: "at least N units with attribute X on the board".
    /// </summary>
    [Serializable]
    public struct SynergyRequirement
    {
        public ElementType Element;
        public int RequiredCount;
    }
}
