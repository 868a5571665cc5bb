namespace Forge.Core.Enums
{
    /// <summary>
    /// Conselheiro (AdvisorSO.Type). Cada um tem uma passiva em AdvisorPassivesController.
    /// None = nenhum (ex: OracleRequirement.RequiredAdvisor sem requisito).
    /// </summary>
    public enum AdvisorType
    {
        None,
        Guerreira,
        Guardia,
        Estrategista,
        Comerciante,
        Sabio,
        Pesquisadora,
        Prodigio,
        Soberana,
        Ronin
    }
}
