using System;
using System.Collections.Generic;
using Forge.Core.Enums;

namespace Forge.Core.Data
{
    /// <summary>
    /// Dados de evolução de uma criatura.
    /// Armazena estágio, pontos elementais e rastreia criaturas absorvidas.
    ///
    /// SISTEMA DE PONTOS ELEMENTAIS:
    /// - Cada criatura absorvida adiciona seus pontos elementais à evolução
    /// - Os pontos acumulados determinam a evolução resultante
    /// </summary>
    [Serializable]
    public class UnitEvolutionData
    {
        // ========================================
        // ESTADO ATUAL
        // ========================================

        /// <summary>Estágio atual na linha evolutiva (Baby, Child, Adult, etc.).</summary>
        public EvolutionStage CurrentStage = EvolutionStage.Baby;

        /// <summary>Pontos elementais acumulados pela criatura.</summary>
        public ElementalPoints Points;

        /// <summary>ID da espécie atual na linha evolutiva.</summary>
        public string SpeciesId = "";

        /// <summary>Se true, impede evolução (criatura travada).</summary>
        public bool IsLocked;

        /// <summary>
        /// Total de criaturas absorvidas.
        /// Usado para calcular valor de venda.
        /// </summary>
        public int TotalAbsorptions;

        /// <summary>
        /// Bond level of this unit. Increases by 1 per wave survived, up to a given maximum.
        /// </summary>
        public int BondLevel = 0;

        /// <summary>Wave number when BondLevel was last incremented. Prevents double increments in the same wave.</summary>
        public int LastBondIncrementWave = -1;

        /// <summary>
        /// Histórico de espécies (pelo stats_id) ligadas à evolução.
        /// </summary>
        public List<string> EvolutionHistoryStatsIds = new List<string>();

        // ========================================
        // MEGA (duração limitada em rounds)
        // ========================================

        /// <summary>Round em que o Mega foi ativado. -1 = sem timer de Mega.</summary>
        public int MegaActivatedAtRound = -1;

        /// <summary>Duração do Mega em rounds, fixada na ativação (MegaEvolutionConfigSO.DefaultDurationRounds).</summary>
        public int MegaDurationRounds;

        /// <summary>Criaturas que formaram o Mega; voltam ao tabuleiro quando ele expira.</summary>
        public List<MegaConstituentSnapshot> MegaConstituents = new List<MegaConstituentSnapshot>();

        /// <summary>
        /// Not serialized, so these pending death-penalty values are never saved and come back at
        /// their defaults after loading. Clone does not copy them either.
        /// </summary>
        [NonSerialized]
        public bool HasPendingDeathPenalty;
        [NonSerialized]
        public int PendingLostEP;
        [NonSerialized]
        public bool PendingRegressionNotice;

        // ========================================
        // MÉTODOS DE AÇÃO
        // ========================================

        /// <summary>Marca que a criatura sobreviveu a uma wave e soma +1 ao BondLevel.</summary>
        public void IncrementBond(int currentWave, int maxBond)
        {
            // Repeated calls in the same wave do nothing. The wave is recorded even when BondLevel
            // is already at maxBond, so the cap never allows a second increment later in that
            // wave.
            if (LastBondIncrementWave != currentWave)
            {
                LastBondIncrementWave = currentWave;
                if (BondLevel < maxBond)
                {
                    BondLevel++;
                }
            }
        }

        /// <summary>
        /// Absorve uma criatura (recebe sua essência) e adiciona seus pontos elementais.
        /// Incrementa contador de absorções para persistência e cálculo de valor.
        /// </summary>
        /// <returns>Retorna true se atingiu condições para evoluir (mas não evolui automática).</returns>
        public bool AbsorbPoints(ElementalPoints incomingPoints, int incomingAbsorptions = 0)
        {
            // Points and the absorption count are added even when the unit is locked or at its
            // final stage. The return value only reports readiness to evolve.
            Points += incomingPoints;
            // Include the main absorption (+1) plus all nested absorption depth
            TotalAbsorptions += 1 + incomingAbsorptions;
            // This only reports whether evolution is possible. The stage change happens in
            // CompleteEvolution.
            return !IsLocked && CurrentStage.CanEvolve();
        }

        /// <summary>
        /// Absorve um único elemento (sempre conta como 1 absorção).
        /// </summary>
        public bool AbsorbElement(ElementType element, int amount = 1)
        {
            // A None element adds no points and does not count as an absorption.
            if (element == ElementType.None) return false;
            return AbsorbPoints(ElementalPoints.Single(element, amount));
        }

        /// <summary>
        /// Cria um snapshot do estado atual (pontos + estágio).
        /// Usado quando uma criatura morre para transferir sua essência.
        /// </summary>
        public EvolutionSnapshot CreateSnapshot()
        {
            return new EvolutionSnapshot
            {
                Stage = CurrentStage,
                Points = Points,
                SpeciesId = SpeciesId,
                TotalAbsorptions = TotalAbsorptions
            };
        }

        /// <summary>
        /// Aplica um snapshot recebido (ao matar uma criatura ou fundir essências).
        /// Cada criatura vira UMA — a essência absorvida adiciona pontos ao portador.
        /// </summary>
        public void ApplySnapshot(EvolutionSnapshot snapshot)
        {
            // A default snapshot (empty points, zero absorptions) is ignored. Stage and SpeciesId
            // never make a snapshot valid.
            if (!snapshot.IsValid) return;

            // Acumula pontos de todas as criaturas (profundidade de absorção)
            // NÃO substitui stage nem species — apenas soma não-destrutivamente
            Points += snapshot.Points;

            // Preserva o total de absorções das criaturas transferidas
            TotalAbsorptions += snapshot.TotalAbsorptions;
        }

        /// <summary>
        /// Evolui manualmente para o próximo estágio.
        /// </summary>
        public void CompleteEvolution(string newSpeciesId = null)
        {
            // At the final stage this returns before touching SpeciesId, so a new species id is
            // dropped too.
            if (!CurrentStage.CanEvolve()) return;

            CurrentStage = CurrentStage.GetNextStage();
            // A null or empty id keeps the current species.
            if (!string.IsNullOrEmpty(newSpeciesId))
            {
                SpeciesId = newSpeciesId;
            }
        }

        /// <summary>Inicia o timer do Mega no round atual, guardando as criaturas que o formaram.</summary>
        public void InitializeMegaTimer(int currentRound, List<MegaConstituentSnapshot> constituents)
        {
            MegaActivatedAtRound = currentRound;
            // Duration is fixed here, so later config changes do not affect a running Mega. It
            // falls back to 3 rounds when no config is set.
            MegaDurationRounds = Systems.MegaTimerSystem.Instance.Config?.DefaultDurationRounds ?? 3;
            // The list is stored as given, not copied. Null becomes an empty list so callers can
            // iterate without checks.
            MegaConstituents = constituents ?? new List<MegaConstituentSnapshot>();
        }

        /// <summary>Rounds que restam ao Mega (0 = expira neste round; sem timer = 0).</summary>
        public int MegaRoundsRemaining(int currentRound)
        {
            if (MegaActivatedAtRound < 0) return 0;
            // Example: activated at round 5 with duration 3. At round 7 this returns 1, and from
            // round 8 on it returns 0 (clamped, never negative).
            return Math.Max(0, MegaActivatedAtRound + MegaDurationRounds - currentRound);
        }

        /// <summary>True quando o Mega já cumpriu sua duração.</summary>
        public bool IsMegaExpired(int currentRound)
        {
            // Without the timer check, a unit with no Mega would also read 0 remaining and count
            // as expired.
            return MegaActivatedAtRound >= 0 && MegaRoundsRemaining(currentRound) <= 0;
        }

        /// <summary>Desliga o timer do Mega (após a regressão).</summary>
        public void ClearMegaTimer()
        {
            MegaActivatedAtRound = -1;
            MegaDurationRounds = 0;
            // The list is replaced rather than cleared, so a list shared with the caller or a
            // clone keeps its contents.
            MegaConstituents = new List<MegaConstituentSnapshot>();
        }

        /// <summary>Define o bloqueio de evolução da criatura.</summary>
        public void SetLocked(bool locked)
        {
            IsLocked = locked;
        }

        /// <summary>Retorna o elemento dominante dos pontos acumulados.</summary>
        public ElementType GetDominantElement()
        {
            return Points.GetDominant();
        }

        /// <summary>Retorna descrição formatada do estado de evolução.</summary>
        public string GetDebugString()
        {
            string lockedStr = IsLocked ? " LOCKED" : "";
            return $"[{CurrentStage}] Species:{SpeciesId} | Total:{TotalAbsorptions} | Points:{Points}{lockedStr}";
        }

        /// <summary>
        /// Both lists are copied into new lists. The pending death-penalty fields start at their
        /// defaults.
        /// </summary>
        public UnitEvolutionData Clone()
        {
            return new UnitEvolutionData
            {
                CurrentStage = this.CurrentStage,
                Points = this.Points,
                SpeciesId = this.SpeciesId,
                IsLocked = this.IsLocked,
                TotalAbsorptions = this.TotalAbsorptions,
                BondLevel = this.BondLevel,
                LastBondIncrementWave = this.LastBondIncrementWave,
                EvolutionHistoryStatsIds = new List<string>(this.EvolutionHistoryStatsIds),
                MegaActivatedAtRound = this.MegaActivatedAtRound,
                MegaDurationRounds = this.MegaDurationRounds,
                MegaConstituents = new List<MegaConstituentSnapshot>(this.MegaConstituents)
            };
        }
    }

    // ========================================
    // ESTRUTURA AUXILIAR
    // ========================================

    /// <summary>
    /// Snapshot do estado de evolução de uma criatura.
    /// Usado para transferir dados ao absorver ou ao morrer.
    /// </summary>
    public struct EvolutionSnapshot
    {
        public EvolutionStage Stage;
        public ElementalPoints Points;
        public string SpeciesId;
        public int TotalAbsorptions;

        /// <summary>
        /// Any elemental points or at least one absorption make the snapshot worth applying.
        /// </summary>
        public bool IsValid => !Points.IsEmpty || TotalAbsorptions > 0;
    }
}
