namespace Forge.Core.Traits
{
    /// <summary>
    /// Resultado da rolagem de herança de traços, informando se ocorreu a herança
    /// e qual foi o status (herdado, substituído, positivo bypass).
    /// </summary>
    public struct TraitInheritOutcome
    {
        public bool Success;
        public UnitTraitSO InheritedTrait;
        public UnitTraitSO ReplacedTrait;
        public bool PurifiedNegative;
    }
}
