namespace Forge.View.UI.Events
{
    /// <summary>
    /// Sentiment classification for event descriptions: Positive, Negative, Neutral, or Mixed.
    /// </summary>
    public enum EventSentiment
    {
        Neutral = 0,
        Positive = 1,
        Negative = 2,
        Mixed = 3
    }
}
