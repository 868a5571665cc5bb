namespace Forge.Core.Abilities
{
    /// <summary>
    /// Etiquetas de classificação de uma habilidade (AbilitySO.Tags, AbilityTemplate.DefaultTags).
    /// Nenhum valor é lido pelo código: as etiquetas só existem nos dados.
    /// </summary>
    public enum AbilityTag
    {
    }
}
