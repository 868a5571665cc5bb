/*
 * Contract for a unit that evolves by absorbing other evolvable units, reporting its stage,
 * element and absorption count.
 */
using Forge.Core.Enums;

namespace Forge.Core.Interfaces
{
    public interface IEvolvable
    {
        EvolutionStage CurrentStage { get; }
        ElementType Element { get; }
        int TotalAbsorptions { get; }
        float EvolutionProgress { get; }
        bool CanAbsorb(IEvolvable other);
        void Absorb(IEvolvable sacrifice);
    }
}
