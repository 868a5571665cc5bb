using UnityEngine;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Ranked tier progression: Unranked → Bronze/Silver/Gold/Platinum/Diamond → Master → Grandmaster.
    /// </summary>
    public enum RankTier
    {
        Unranked,
        Bronze3, Bronze2, Bronze1,
        Silver3, Silver2, Silver1,
        Gold3, Gold2, Gold1,
        Platinum3, Platinum2, Platinum1,
        Diamond3, Diamond2, Diamond1,
        Master, Grandmaster
    }
}
