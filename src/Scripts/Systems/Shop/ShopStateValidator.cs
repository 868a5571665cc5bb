using UnityEngine;
using System;
using Forge.Core.Data;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Validador de estado da Shop.
    /// Garante que o jogador não fique preso sem unidades.
    /// </summary>
    public class ShopStateValidator : MonoBehaviour
    {
        public static ShopStateValidator Instance { get; private set; }

        [Header("Rules")]
        [SerializeField] private int _minimumUnits = 1;
        
        // Referência para contar cartas na mão (atribuída externamente)
        public Func<int> GetPlayerHandCount;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        /// <summary>
        /// Retorna quantas cartas (possíveis de jogar) o player tem na mão.
        /// </summary>
        public int CurrentHandCount => GetPlayerHandCount?.Invoke() ?? 0;

        /// <summary>
        /// Valida se o player pode re-rolar a loja.
        /// </summary>
        public ValidationResult CanReroll(int currentGold, int rerollCost)
        {
            if (currentGold < rerollCost)
            {
                return ValidationResult.Fail("Ouro insuficiente para reroll");
            }
            return ValidationResult.Success();
        }

        /// <summary>
        /// Valida se a loja pode ser fechada (pular).
        /// Só permite fechar se o jogador tem pelo menos 1 unidade no campo/mão.
        /// OU o jogador está "Quebrado" (sem dinheiro e sem ação possível).
        /// </summary>
        public ValidationResult CanCloseShop(int currentGold, int cheapestShopCard, bool hasUnitsOnField)
        {
            if (CurrentHandCount > 0 || hasUnitsOnField)
            {
                return ValidationResult.Success();
            }

            // Check for "Broke" state
            // Se não tem unidades, verifica se tem dinheiro para comprar a carta mais barata
            // Se não tem dinheiro E não tem unidades, está preso -> Liberado
            
            int validPriceRef = cheapestShopCard > 0 ? cheapestShopCard : 1; // Evita preços zero

            if (currentGold < validPriceRef)
            {
                // Stuck state - Broke
                return ValidationResult.Success();
            }

            return ValidationResult.Fail($"Você precisa de pelo menos {_minimumUnits} unidade no campo ou na mão!");
        }

        /// <summary>
        /// Verifica se o player terminou a fase sem unidades (Derrota/Quebrado).
        /// </summary>
        public bool IsPlayerStuck(int currentGold, int cheapestShopCard, bool hasUnitsOnField)
        {
            if (CurrentHandCount > 0 || hasUnitsOnField) return false;

            int validPriceRef = cheapestShopCard > 0 ? cheapestShopCard : 1;
            return currentGold < validPriceRef;
        }
    }

    public struct ValidationResult
    {
        public bool IsValid;
        public string Message;

        public static ValidationResult Success() => new ValidationResult { IsValid = true, Message = "" };
        public static ValidationResult Fail(string message) => new ValidationResult { IsValid = false, Message = message };
    }
}
