using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data
{
    /// <summary>
    /// Represents a special wave configuration for Challenge of Honor.
    /// This wave will have a special enemy (Boss or Horde) with distinct visuals.
    /// </summary>
    [System.Serializable]
    public class HonorSpecialWave
    {
        public enum WaveType
        {
            Boss,       // Boss special that defeats Horde
            Horde,      // Horde special that defeats Boss
            BossAndHorde // Ambos aparecem na mesma batalha
        }

        public int RoundNumber;
        public WaveType Type;
        public bool IsVictoryCondition; // If true, defeating this wave causes victory in Honor
        public Sprite SpecialPortrait;
        
        [Header("Template")]
        public UnitStatsSO UnitTemplate;
        
        [Tooltip("Se preenchido, a horda sera desta unidade ao inves do Boss (usado para Boss + Horda)")]
        public UnitStatsSO HordeUnitTemplate;
        
        [Header("Display")]
        public string SpecialName = "Alpha";
        
        [Header("Manual Config (Only for Victory Wave)")]
        public EvolutionStage BossEvolutionStage = EvolutionStage.Mega;
        public EvolutionStage HordeEvolutionStage = EvolutionStage.Adult;
    }
}
