/*
 * Holds a debuff that records which kind of crowd control applies and, optionally, the unit that
 * caused it; it adds no timing or stat logic of its own.
 */
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Logic.Handlers;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class CrowdControlStatusEffect : StatusEffectBase
    {
        public CCType Type;
        
        // Se for TAUNT, guardar quem taunta
        public UnitEntity Taunter;

        public CrowdControlStatusEffect(string id, string name, float duration, CCType type, UnitEntity taunter = null) 
            : base(id, name, duration, false)
        {
            Type = type;
            Taunter = taunter;
        }
    }
}
