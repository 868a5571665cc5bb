namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Quando o efeito de uma relíquia se ativa (RelicEffect.Trigger).
    /// OnPickup: vale desde que a relíquia é obtida. ConditionalPassive: vale enquanto a
    /// ActivationCondition da relíquia for verdadeira.
    /// </summary>
    public enum RelicTrigger
    {
        OnPickup,
        ConditionalPassive
    }
}
