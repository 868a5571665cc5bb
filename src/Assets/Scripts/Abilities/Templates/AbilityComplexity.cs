namespace Forge.Core.Abilities.Templates
{
    /// <summary>
    /// Complexity rating of an ability template (AbilityTemplate.Complexity).
    /// No value is read by the code: the field only exists in the template data.
    /// </summary>
    public enum AbilityComplexity
    {
    }
}
