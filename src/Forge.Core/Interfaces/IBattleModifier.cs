/*
 * Callbacks a battle modifier receives at battle start, on each unit death, and at battle end.
 */
using Forge.Core.Logic;

namespace Forge.Core.Interfaces
{
    public interface IBattleModifier
    {
        void OnBattleStart(BattleManager battleManager);
        void OnUnitDied(UnitEntity deadUnit, UnitEntity killer);
        void OnBattleEnd(string result);
    }
}
