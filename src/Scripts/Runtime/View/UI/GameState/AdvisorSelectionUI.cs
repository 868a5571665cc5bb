using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Systems.Economy;
using Forge.Core.Data;
using CraftCards;

namespace Forge.View.UI.GameState
{
    public class AdvisorSelectionUI : MonoBehaviour
    {
        [Header("Juice References")]
        [SerializeField] private Forge.View.UI.Juice.UIJuicePanel _mainPanel;

        [Header("CraftCards Integration")]
        [SerializeField] private GameObject _advisorCardPrefab;
        [SerializeField] private HandManager _handManager;
        [SerializeField] private ShopThemeSO _shopTheme; // Associa o tema (Fire, Gold, etc) no Inspector

        [Header("Configuration")]
        [SerializeField] private Forge.Core.Data.GameMode.HonorDifficultyDatabaseSO _difficultyDatabase;


        private void Awake()
        {
            // Esconde inicialmente
            if (_mainPanel != null) _mainPanel.gameObject.SetActive(false);

            // Subscreve aos eventos do jogo
            if (Forge.Core.Systems.GameLoopManager.Instance != null)
            {
                Forge.Core.Systems.GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            }
        }

        private void OnDestroy()
        {
            if (Forge.Core.Systems.GameLoopManager.Instance != null)
            {
                Forge.Core.Systems.GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }
        }

        private void HandlePhaseChanged(Forge.Core.Enums.GamePhase phase)
        {
            if (phase == Forge.Core.Enums.GamePhase.AdvisorSelection)
            {
                 // Se o modo for Draft (seleção antes da demo), bloqueamos a UI antiga
                 var config = Forge.Core.Systems.Events.HonorEventSystem.Instance != null ? Forge.Core.Systems.Events.HonorEventSystem.Instance.CurrentDifficultyConfig : null;
                 if (config != null && config.PreRunMode == Forge.Core.Enums.PreRunMode.DraftSelection)
                 {
                     // Deixa a AdvisorDraftUI tratar do Draft
                     return;
                 }
                 
                 ShowSelectionPanel();
            }
            else
            {
                HideSelectionPanel();
            }
        }

        public void ShowSelectionPanel()
        {
            if (Forge.Core.Systems.Economy.AdvisorManager.Instance == null)
            {
                return;
            }

            // Verifica se os objetos de Juice estão ligados
            if (_advisorCardPrefab == null || _handManager == null)
            {
                Debug.LogError("<color=red>[AdvisorSelectionUI]</color> Prefab de Carta ou HandManager nao assinalados!");
                return;
            }

            // 1. Limpa cartas antigas da mesa dos Advisors
            _handManager.ClearHand();

            // 2. Escolhe os Advisors
            List<AdvisorSO> options = Forge.Core.Systems.Economy.AdvisorManager.Instance.GetRandomAdvisors(3, false);

            // 3. Cria um prefab das cartas e distribui no HandManager
            foreach (var advisor in options)
            {
                GameObject newCard = Instantiate(_advisorCardPrefab);
                
                // Garante que a nova carta tem o componente do CraftCards
                CardInteraction ci = newCard.GetComponent<CardInteraction>();
                if (ci != null)
                {
                    _handManager.RegisterCard(ci);
                }
                else 
                {
                    Debug.LogError("<color=red>[AdvisorSelectionUI]</color> A Prefab assinalada nao contem o componente CardInteraction do CraftCards!");
                    Destroy(newCard);
                    continue;
                }

                // Adiciona/Obtém o nosso Adaptador para a carta
                var adapter = newCard.GetComponent<AdvisorCardAdapter>();
                if (adapter == null) adapter = newCard.AddComponent<AdvisorCardAdapter>();
                
                // Entrega os dados para desenhar
                adapter.Setup(advisor, _shopTheme, OnAdvisorSelected);
            }

            // 4. Força o painel a aparecer
            _mainPanel.gameObject.SetActive(true);
            _mainPanel.Open();
        }

        public void HideSelectionPanel()
        {
            if (_mainPanel.gameObject.activeSelf)
            {
                _mainPanel.Close(() => {
                    if (_handManager != null) _handManager.ClearHand();
                });
            }
            else
            {
                if (_handManager != null) _handManager.ClearHand();
            }
        }

        private void OnAdvisorSelected(AdvisorSO selected)
        {
            Forge.Core.Systems.Economy.AdvisorManager.Instance.SelectAdvisor(selected);
            HideSelectionPanel();
        }
    }
}
