using UnityEngine;
using System.Collections.Generic;

namespace Forge.Core.Data.Bench
{
    /// <summary>
    /// Configuração de progressão da bancada.
    /// Define quantos slots desbloqueiam conforme as waves.
    /// Crie via: Create > Forge > Bench > Progression Config
    /// </summary>
    [CreateAssetMenu(fileName = "BenchProgressionConfig", menuName = "Forge/Bench/Progression Config")]
    public class BenchProgressionConfigSO : ScriptableObject
    {
        [Header("═══ SLOT PROGRESSION ═══")]
        public List<BenchLevelConfig> Levels = new List<BenchLevelConfig>
        {
            new BenchLevelConfig { Level = 1, UnlockAtWave = 1, MaxSlots = 4 },
            new BenchLevelConfig { Level = 2, UnlockAtWave = 4, MaxSlots = 5 },
            new BenchLevelConfig { Level = 3, UnlockAtWave = 8, MaxSlots = 6 },
            new BenchLevelConfig { Level = 4, UnlockAtWave = 12, MaxSlots = 7 },
            new BenchLevelConfig { Level = 5, UnlockAtWave = 18, MaxSlots = 8 }
        };

        [Header("═══ SLOT VISUAL ═══")]
        [Tooltip("Espaçamento entre slots")]
        public float SlotSpacing = 1.5f;

        [Tooltip("Slots por linha")]
        public int SlotsPerRow = 4;

        /// <summary>
        /// Retorna a configuração correta para a wave informada.
        /// </summary>
        public BenchLevelConfig GetConfigForWave(int wave)
        {
            BenchLevelConfig result = Levels[0];

            foreach (var level in Levels)
            {
                if (wave >= level.UnlockAtWave)
                    result = level;
            }

            return result;
        }

        /// <summary>
        /// Retorna quantos slots devem estar disponíveis na wave atual.
        /// </summary>
        public int GetMaxSlotsForWave(int wave)
        {
            return GetConfigForWave(wave).MaxSlots;
        }
    }

    /// <summary>
    /// Configuração de um nível de progressão.
    /// </summary>
    [System.Serializable]
    public class BenchLevelConfig
    {
        public int Level;
        public int UnlockAtWave;
        public int MaxSlots;
    }
}
