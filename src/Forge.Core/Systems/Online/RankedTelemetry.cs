/*
 * Counts ranked-match events in memory on one scene component and exposes them as totals, a
 * fallback-AI rate, an average RP change and a trophy histogram. Callers report each match start
 * and each match end with its trophies, win flag and RP change. They also report each abandon and
 * whether each round's opponent was fallback AI. GetSnapshot copies the current figures into a
 * serializable object, and LogSummary prints them to the Unity console.
 */
using System;
using UnityEngine;

namespace Forge.Core.Systems.Online
{
    public class RankedTelemetry : MonoBehaviour
    {
        [Serializable]
        public class TelemetrySnapshot
        {
            public int MatchesPlayed;
            public int MatchesWon;
            public float FallbackAIRate;
            public float AverageRPDelta;
            public int AbandonCount;
            public int[] TrophyHistogram;
        }

        private int _matchesPlayed;
        private int _matchesWon;
        private int _fallbackAICount;
        /// <summary>
        /// Counts rounds whose opponent was not fallback AI, which is the other half of the
        /// fallback-rate denominator.
        /// </summary>
        private int _totalSnapshotRounds;
        private float _averageRPDelta;
        private int _abandonCount;
        private int _totalRPDeltaAccum;
        private int _rpDeltaSamples;
        /// <summary>
        /// Thirteen buckets, indices 0 to 12, matching the clamp in RecordMatchEnded.
        /// </summary>
        private int[] _trophyHistogram = new int[13];

        public static RankedTelemetry Instance { get; private set; }

        /// <summary>Fila da partida ranqueada atual: Duo quando a run tem parceiro.</summary>
        public RankedQueue CurrentQueue => SaveManager.Instance?.CurrentRun != null && SaveManager.Instance.CurrentRun.IsDuoRun ? RankedQueue.Duo : RankedQueue.Solo;

        public int MatchesPlayed => _matchesPlayed;
        public int MatchesWon => _matchesWon;

        public float FallbackAIRate
        {
            get
            {
                // Returns zero before any round is recorded, which avoids dividing by zero; with 3
                // fallback and 9 other rounds the rate is 3 / 12 = 0.25.
                if (_fallbackAICount + _totalSnapshotRounds <= 0) return 0f;
                return (float)_fallbackAICount / (_fallbackAICount + _totalSnapshotRounds);
            }
        }

        private void Awake()
        {
            // The first instance stays the singleton, and any later duplicate destroys its own
            // GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        public void RecordMatchStarted()
        {
            // Only starts are counted here, while wins and the histogram count ends, so a started
            // match that is never ended widens the gap.
            _matchesPlayed++;
        }

        public void RecordMatchEnded(int trophies, bool won, int rpDelta)
        {
            if (won) _matchesWon++;

            // Out-of-range values land in the end buckets; for example, 15 trophies counts in
            // bucket 12 and -2 counts in bucket 0.
            int clamped = Mathf.Clamp(trophies, 0, 12);
            _trophyHistogram[clamped]++;

            _totalRPDeltaAccum += rpDelta;
            _rpDeltaSamples++;
            // This is a running mean over all ended matches; deltas of +20 and -10 give 5.0.
            _averageRPDelta = _rpDeltaSamples > 0
                ? (float)_totalRPDeltaAccum / _rpDeltaSamples
                : 0f;
        }

        public void RecordAbandoned()
        {
            _abandonCount++;
        }

        public void RecordRoundOpponent(bool usedFallbackAI)
        {
            if (usedFallbackAI)
                _fallbackAICount++;
            else
                _totalSnapshotRounds++;
        }

        public TelemetrySnapshot GetSnapshot()
        {
            return new TelemetrySnapshot
            {
                MatchesPlayed = _matchesPlayed,
                MatchesWon = _matchesWon,
                FallbackAIRate = FallbackAIRate,
                AverageRPDelta = _averageRPDelta,
                AbandonCount = _abandonCount,
                TrophyHistogram = (int[])_trophyHistogram.Clone()
            };
        }

        /// <summary>
        /// The attribute also makes this callable from the component's context menu in the Unity
        /// Inspector.
        /// </summary>
        [ContextMenu("Log Telemetry Summary")]
        public void LogSummary()
        {
            Debug.Log(
                $"<color=cyan>[RankedTelemetry]</color> Partidas: {_matchesPlayed} | Vitorias: {_matchesWon} " +
                $"| Fallback AI Rate: {FallbackAIRate:P1} | RP medio: {_averageRPDelta:+0.0;-0.0} | Abandonos: {_abandonCount}");

            string hist = "Trofeus: ";
            for (int i = 0; i < _trophyHistogram.Length; i++)
                hist += $"[{i}]={_trophyHistogram[i]} ";

            Debug.Log($"<color=cyan>[RankedTelemetry]</color> {hist}");
        }
    }
}
