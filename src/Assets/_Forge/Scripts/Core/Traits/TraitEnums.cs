using System;

namespace Forge.Core.Traits
{
    /// <summary>
    /// Qualidade universal da trait (determina cores e feedbacks padronizados).
    /// </summary>
    public enum TraitQuality
    {
        /// <summary>Efeito passivo, situacional ou raça de construto (Rust Gin, Static Charge, etc.) - Cinza</summary>
        Neutral,
        /// <summary>Efeito universal e benéfico para a luta (Barbarian, Mage, Bruiser, etc.) - Verde</summary>
        Positive,
        /// <summary>Efeito com trade-offs (gano dano, mas perco HP) - Amarelo/Dourado</summary>
        Mixed,
        /// <summary>Falha/Debuff grave (Broke, Cowardly, Lazy, Clueless) - Vermelho</summary>
        Negative,
        /// <summary>Raridades puras de lenda (Doppelganger, Shapeshifter, Copycat, Mimic) - Roxo/Arco-íris</summary>
        Special
    }
}
