/*
 * Collects the gold-economy tuning values in one editor-created asset: fixed round income, the
 * interest step and cap, streak length and bonus, base reroll cost and the sell-back fraction. It
 * holds no logic; readers use the fields directly.
 */
using UnityEngine;

namespace Forge.Core.Data
{
    [CreateAssetMenu(fileName = "NewEconomyConfig", menuName = "Forge/Economy/EconomyConfig")]
    public class EconomyConfigSO : ScriptableObject
    {
        [Header("Income Settings")]
        [Tooltip("Renda fixa ganha todo round")]
        public int BaseIncome = 5;
        [Tooltip("Quantidade de ouro salva para ganhar 1 de juros")]
        public int InterestRateThreshold = 10;
        [Tooltip("Limite máximo de juros normais")]
        public int MaxInterest = 5;

        [Header("Streak Settings")]
        [Tooltip("Vitórias ou derrotas consecutivas necessárias para ganhar bônus")]
        public int StreakThreshold = 3;
        [Tooltip("Bônus de ouro por streak alcançado")]
        public int StreakBonusGold = 1;

        [Header("Costs")]
        [Tooltip("Custo base para dar reroll na loja")]
        public int BaseRerollCost = 2;
        [Tooltip("Porcentagem de ouro recuperado ao vender unidade (0.0 a 1.0)")]
        public float SellReturnPercentage = 0.8f; // 80%
    }
}
