using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Data
{
    /// <summary>
    /// Utilitário estático para calcular valores de venda de criaturas.
    /// Considera o custo original da loja + investimentos de ouro nas criaturas
    /// absorvidas durante evolução.
    /// </summary>
    public static class UnitValueCalculator
    {
        private const float MERGED_SELL_RATIO = 0.85f; // 85% para criaturas com absorções (mantém bônus de fusão)
        private const float PURE_SHOP_SELL_RATIO = 0.5f; // 50% para criaturas de shop (imposto de loja)

        /// <summary>
        /// Calcula o valor total investido em uma criatura viva.
        /// Inclui o custo base da loja + todo ouro gasto em absorções.
        /// </summary>
        public static int CalculateTotalValue(UnitEntity unit)
        {
            if (unit == null) return 0;

            // Backward compat: if GoldInvested is 0 (old save), fall back to ShopCost
            if (unit.GoldInvested <= 0)
            {
                return unit.Stats?.ShopCost ?? 0;
            }

            return unit.GoldInvested;
        }

        /// <summary>
        /// Calcula o preço de venda de uma criatura.
        /// Regra:
        /// - Sem absorções: total × 0.50 (imposto de loja já cobrado na compra)
        /// - Com absorções: total × 0.85 (bônus de fusão)
        /// </summary>
        public static int CalculateSellValue(UnitEntity unit)
        {
            if (unit == null) return 0;

            int totalValue = CalculateTotalValue(unit);
            int absorptions = unit.EvolutionData?.TotalAbsorptions ?? 0;

            // Sem absorções: subtrai o imposto de loja já embutido na compra
            if (absorptions == 0)
            {
                return Mathf.Max(1, Mathf.RoundToInt(totalValue * PURE_SHOP_SELL_RATIO));
            }

            // Com absorções: ouro incorporado mantém bônus de fusão
            return Mathf.Max(1, Mathf.RoundToInt(totalValue * MERGED_SELL_RATIO));
        }

        /// <summary>
        /// Retorna uma string formatada com o detalhamento do cálculo (para debug/UI).
        /// </summary>
        public static string GetValueBreakdown(UnitEntity unit)
        {
            if (unit == null) return "Invalid unit";

            int totalValue = CalculateTotalValue(unit);
            int sellValue = CalculateSellValue(unit);
            int absorptions = unit.EvolutionData?.TotalAbsorptions ?? 0;
            float ratio = absorptions == 0 ? PURE_SHOP_SELL_RATIO : MERGED_SELL_RATIO;
            string ratioText = absorptions == 0 ? "<color=red>Imposto de Loja</color>" : "<color=green>Bônus de Fusão</color>";

            return $"Investimento Acumulado: {totalValue}g\n" +
                   $"Absorções ({absorptions}): {ratioText}\n" +
                   $"<color=yellow>Valor de Venda: {sellValue}g ({ratio * 100f:F0}%)</color>";
        }

        /// <summary>
        /// Calcula rapidamente o valor de venda sem precisar de uma instância UnitEntity.
        /// Útil para UI de preview antes de vender.
        /// </summary>
        public static int GetQuickSellValue(UnitStatsSO stats, EvolutionStage stage, int totalAbsorptions)
        {
            if (stats == null) return 0;
            float ratio = totalAbsorptions == 0 ? PURE_SHOP_SELL_RATIO : MERGED_SELL_RATIO;
            int basePrice = stats.ShopCost;
            return Mathf.Max(1, Mathf.RoundToInt(basePrice * ratio));
        }
    }
}
