namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Ação de uma escolha do oráculo (OracleAction.Type).
    /// ApplyBlessing aplica OracleAction.BlessingToApply; AddSpecificRelic dá a relíquia OracleAction.RelicId.
    /// </summary>
    public enum OracleActionType
    {
        ApplyBlessing,
        AddSpecificRelic
    }
}
