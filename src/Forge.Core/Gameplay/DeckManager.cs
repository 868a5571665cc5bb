/*
 * Keeps the player's deck as a list of card definitions on a singleton and answers shop queries by
 * filtering that list by shop level. Changes go through AddCard, RemoveCard, ClearDeck and
 * SetDeck, and each successful one raises OnDeckChanged so listeners can refresh. AddCard applies
 * the size cap and the per-id copy limit as cards are added. ValidateDeck rechecks those rules,
 * and the unit minimum, over the whole list, because SetDeck and the serialized inspector list
 * skip them. The filtering queries and the counts skip null entries.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Gerencia o deck de cards do jogador.
    /// Responsável por: deck building, validação, reset.
    /// </summary>
    public class DeckManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. A second DeckManager destroys its whole GameObject, so Instance keeps
        /// pointing to the first one that woke.
        /// </summary>
        public static DeckManager Instance { get; private set; }
        
        [Header("Deck")]
        [SerializeField] private List<CardDefSO> _deck = new();
        
        [Header("Constraints")]
        [SerializeField] private int _maxDeckSize = 30;
        /// <summary>
        /// Counts only cards with IsUnit and a non-null LinkedUnit. Only ValidateDeck enforces it,
        /// so RemoveCard can drop a deck below it.
        /// </summary>
        [SerializeField] private int _minUnitCards = 5;
        
        [Header("Debug")]
        [SerializeField] private bool _showDebugLogs = true;
        
        public event System.Action OnDeckChanged;
        
        public int DeckSize => _deck.Count;
        public int MaxDeckSize => _maxDeckSize;
        /// <summary>
        /// Runs a full ValidateDeck, including the grouping pass, every time it is read.
        /// </summary>
        public bool HasValidDeck => _deck.Count > 0 && ValidateDeck().IsValid;
        
        #region Initialization
        
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        
        #endregion
        
        #region Public API
        
        /// <summary>
        /// Retorna units disponíveis para o shop atual.
        /// </summary>
        public List<UnitStatsSO> GetAvailableUnits(int shopLevel)
        {
            // Results are deduplicated by LinkedUnit reference, so each unit appears once however
            // many cards link to it.
            var result = new List<UnitStatsSO>();
            
            foreach (var card in _deck)
            {
                if (card == null) continue;
                if (!card.IsUnit || card.LinkedUnit == null) continue;
                // A card is left out while its ShopMinLevel is above the given level. For example,
                // ShopMinLevel 3 first appears at shopLevel 3.
                if (card.ShopMinLevel > shopLevel) continue;
                
                if (!result.Contains(card.LinkedUnit))
                    result.Add(card.LinkedUnit);
            }
            
            return result;
        }
        
        /// <summary>
        /// Retorna cards não-unit disponíveis para o shop.
        /// </summary>
        public List<CardDefSO> GetAvailableNonUnitCards(int shopLevel)
        {
            var result = new List<CardDefSO>();
            
            foreach (var card in _deck)
            {
                if (card == null) continue;
                if (card.IsUnit) continue;
                if (card.ShopMinLevel > shopLevel) continue;
                // Contains compares references, so several copies of the same asset show up once.
                if (result.Contains(card)) continue;
                
                result.Add(card);
            }
            
            return result;
        }
        
        /// <summary>
        /// Expõe todos os cards do deck (read-only).
        /// </summary>
        public IReadOnlyList<CardDefSO> GetAllCards()
        {
            // Returns the live list. SetDeck later replaces the field, so a reference held from
            // here will not see the new deck.
            return _deck;
        }
        
        /// <summary>
        /// Retorna cards de um tipo específico.
        /// </summary>
        public List<CardDefSO> GetCardsByKind(CardKind kind)
        {
            return _deck.Where(c => c != null && c.Kind == kind).ToList();
        }
        
        /// <summary>
        /// Adiciona um card ao deck.
        /// </summary>
        public bool AddCard(CardDefSO card)
        {
            if (card == null) return false;
            
            if (_deck.Count >= _maxDeckSize)
            {
                Log($"Deck cheio ({_maxDeckSize})! Não pode adicionar {card.DisplayName}");
                return false;
            }
            
            // Verificar limite de cópias
            int currentCopies = _deck.Count(c => c != null && c.CardId == card.CardId);
            // Copies are matched by CardId, not by reference, so distinct assets that share an id
            // also share one limit. For example, with DeckLimit 2 and two copies already present,
            // a third is refused.
            if (currentCopies >= card.DeckLimit)
            {
                Log($"Limite de cópias ({card.DeckLimit}) atingido para {card.DisplayName}");
                return false;
            }
            
            _deck.Add(card);
            OnDeckChanged?.Invoke();
            Log($"Card adicionado ao deck: {card.DisplayName} (Total: {_deck.Count})");
            return true;
        }
        
        /// <summary>
        /// Remove um card do deck pelo ID.
        /// </summary>
        public bool RemoveCard(string cardId)
        {
            // Removes only the first entry with a matching id, one copy per call.
            var card = _deck.FirstOrDefault(c => c != null && c.CardId == cardId);
            if (card == null) return false;
            
            _deck.Remove(card);
            OnDeckChanged?.Invoke();
            Log($"Card removido do deck: {card.DisplayName} (Total: {_deck.Count})");
            return true;
        }
        
        /// <summary>
        /// Obtém quantidade de cópias de um card.
        /// </summary>
        public int GetCardCount(string cardId)
        {
            return _deck.Count(c => c != null && c.CardId == cardId);
        }

        /// <summary>
        /// Limpa todo o deck.
        /// </summary>
        public void ClearDeck()
        {
            _deck.Clear();
            OnDeckChanged?.Invoke();
            Log("Deck limpo");
        }

        /// <summary>
        /// Substitui o deck inteiro.
        /// </summary>
        public void SetDeck(List<CardDefSO> newDeck)
        {
            // Copies the given list so later edits to the caller's list do not change the deck.
            // Null yields an empty deck. No size or copy checks happen here.
            _deck = newDeck != null ? new List<CardDefSO>(newDeck) : new List<CardDefSO>();
            OnDeckChanged?.Invoke();
            Log($"Deck substituído ({_deck.Count} cards)");
        }

        /// <summary>
        /// Valida o deck atual.
        /// </summary>
        public DeckValidationResult ValidateDeck()
        {
            if (_deck.Count == 0)
            {
                return DeckValidationResult.Fail("Deck vazio");
            }
            
            // Can only fail for decks built through SetDeck or the inspector, since AddCard
            // refuses to go past the cap. The count includes null entries.
            if (_deck.Count > _maxDeckSize)
            {
                return DeckValidationResult.Fail($"Deck excede tamanho máximo ({_deck.Count}/{_maxDeckSize})");
            }
            
            // Verificar min unit cards
            int unitCount = _deck.Count(c => c != null && c.IsUnit && c.LinkedUnit != null);
            if (unitCount < _minUnitCards)
            {
                return DeckValidationResult.Fail(
                    $"Deck precisa de pelo menos {_minUnitCards} unit cards (tem {unitCount})");
            }
            
            // Verificar limites de cópias
            var cardGroups = _deck.Where(c => c != null).GroupBy(c => c.CardId);
            foreach (var group in cardGroups)
            {
                // The limit is taken from the group's first card in deck order, so same-id cards
                // with different DeckLimit values are judged by that earlier one.
                var card = group.First();
                if (group.Count() > card.DeckLimit)
                {
                    return DeckValidationResult.Fail(
                        $"'{card.DisplayName}' excede o limite ({group.Count()}/{card.DeckLimit})");
                }
            }
            
            // The checks run in order and return at the first failure, so Reason describes only
            // one problem even when several exist.
            return DeckValidationResult.Success();
        }
        
        #endregion
        
        #region Private Methods
        
        private void Log(string msg)
        {
            if (_showDebugLogs)
            {
                Debug.Log($"<color=#DDA0DD>[DeckManager]</color> {msg}");
            }
        }
        
        #endregion
    }
    
    /// <summary>
    /// Resultado da validação de deck.
    /// </summary>
    public struct DeckValidationResult
    {
        public bool IsValid;
        public string Reason;
        
        /// <summary>
        /// Success carries an empty Reason rather than null, so callers can read Reason without a
        /// null check.
        /// </summary>
        public static DeckValidationResult Success() => new() { IsValid = true, Reason = "" };
        public static DeckValidationResult Fail(string reason) => new() { IsValid = false, Reason = reason };
    }
}
