using System;
using System.Collections.Generic;

namespace Forge.Core.Systems.Lobby
{
    [Serializable]
    public class FinalStandings
    {
        public PlayerData Winner;
        public List<PlacementInfo> Placements;
        public int TotalRounds;
    }

    [Serializable]
    public class PlacementInfo
    {
        public PlayerData Player;
        public int Placement;           // 1st, 2nd, etc.
        public int Reward;              // Reward for this placement
        public int EliminatedAtRound;   // Round number they were eliminated
    }
}
