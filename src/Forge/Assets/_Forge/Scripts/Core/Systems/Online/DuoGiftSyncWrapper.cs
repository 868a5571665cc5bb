/*
 * Serializable record of one gift between two players, holding the sent and deliverable rounds, a
 * JSON payload string, delivered and returned flags, and a delayed-rounds count.
 */
using System;
using Forge.Core.Interfaces;
using Newtonsoft.Json;

namespace Forge.Core.Systems.Online
{
    [Serializable]
    public struct DuoGiftData
    {
        public string GiftId;
        public string FromPlayerId;
        public string ToPlayerId;
        public int RoundSent;
        public int RoundDeliverable;
        public string ItemOrUnitJson;
        public bool IsDelivered;
        public bool IsReturned;
        public int DelayedRoundsCount;
    }
}
