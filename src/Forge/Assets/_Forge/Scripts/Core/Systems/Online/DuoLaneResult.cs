/*
 * Serializable record of one player's round result, with a win flag, wave kind flags, round number
 * and element count.
 */
using System;
using Newtonsoft.Json;

namespace Forge.Core.Systems.Online
{
    [Serializable]
    public struct DuoLaneResult
    {
        public string PlayerId;
        public bool Won;
        public bool IsBossWave;
        public bool IsHordeWave;
        public int Round;
        public int ElementsCount;
    }
}
