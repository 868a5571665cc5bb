namespace CraftCards
{
    /// <summary>
    /// O que está sob a carta durante o arraste, informado pelo gerente da mão (PlayerHandController)
    /// via CardInteraction.SetDragContext. A carta só muda o seu feedback visual; quem executa a ação é o gerente.
    /// </summary>
    public enum CardDragContext
    {
        /// <summary>Nada válido sob o ponteiro: soltar devolve a carta à mão.</summary>
        Invalid = 0,
        /// <summary>Unidade aliada válida para absorção/merge.</summary>
        Unit = 1,
        /// <summary>Slot do banco livre para invocar a unidade (ou construção/armadilha).</summary>
        Slot = 2,
        /// <summary>Unidade alvo de uma carta não-unidade (consumível, encantamento, invocação).</summary>
        NonUnitTarget = 3
    }
}
