namespace Forge.Core.Abilities
{
    /// <summary>
    /// Comportamento da IA de uma unidade invocada (FunctionalSummonEffect.AiBehavior).
    /// </summary>
    public enum SummonAIBehavior
    {
        AttackNearest
    }
}
