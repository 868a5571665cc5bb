using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Systems;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Data.Events;
using Forge.Core.Localization;
using Forge.Core.Audio;
using Forge.View.UI.Juice;
using Forge.View.UI.Core;
using Forge.View.UI.Cards;
using Forge.Core;
using CraftCards;
using Forge.Core.Data;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// HONOR RELIC SELECTION UI - Interface de seleção de relíquias.
    /// </summary>
    public class HonorRelicSelectionUI : MonoBehaviour
    {
        [Header("Juice References")]
        [SerializeField] private UIJuicePanel _mainPanel;
        
        [Header("CraftCards Integration")]
        [SerializeField] private GameObject _relicCardPrefab;
        [SerializeField] private HandManager _handManager;
        [SerializeField] private ShopThemeSO _shopTheme;
        
        [Header("UI Elements")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _skipRewardText;
        
        [Header("Audio")]
        [SerializeField] private AudioCueSO _showSound;
        [SerializeField] private AudioCueSO _skipSound;
        
        private int _skipGoldReward = 5;
        
        private CanvasGroup _rootCanvasGroup;

        private void Awake()
        {
            if (_mainPanel == null)
            {
                _mainPanel = GetComponentInChildren<UIJuicePanel>();
            }

            _rootCanvasGroup = GetComponent<CanvasGroup>();
            if (_rootCanvasGroup == null)
            {
                _rootCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            SetRootVisibility(false);
        }

        private void SetRootVisibility(bool visible)
        {
            if (_rootCanvasGroup != null)
            {
                _rootCanvasGroup.alpha = visible ? 1f : 0f;
                _rootCanvasGroup.blocksRaycasts = visible;
                _rootCanvasGroup.interactable = visible;
            }
        }

        private void Start()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            }
            
            if (_skipRewardText != null)
            {
                _skipRewardText.text = "ui_relic_skip_btn".Loc(_skipGoldReward);
            }
        }

        private void OnDestroy()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }
        }

        private void HandlePhaseChanged(Forge.Core.Enums.GamePhase phase)
        {
            if (phase == Forge.Core.Enums.GamePhase.RelicSelection)
            {
                ShowRelicOffer();
            }
            else
            {
                HideRelicOffer();
            }
        }

        /// <summary>
        /// Mostra as ofertas de relíquias.
        /// </summary>
        public void ShowRelicOffer()
        {
            if (RelicManager.Instance == null)
            {
                Debug.LogWarning("[HonorRelicSelectionUI] RelicManager ausente! Pulando fase.");
                GameLoopManager.Instance?.ContinueFromRelicSelection();
                return;
            }

            if (RelicManager.Instance.IsAtCap || !RelicManager.Instance.HasAvailableRelics())
            {
                GrantSkipGoldAndAdvance();
                return;
            }

            List<HonorRelicSO> offers = RelicManager.Instance.GetRelicOffers(3, RelicRarity.Legendary);

            if (offers == null || offers.Count == 0)
            {
                GrantSkipGoldAndAdvance();
                return;
            }

            if (_relicCardPrefab == null || _handManager == null)
            {
                Debug.LogError("<color=red>[HonorRelicSelectionUI]</color> Prefab de Carta ou HandManager não assinalados!");
                GameLoopManager.Instance?.ContinueFromRelicSelection();
                return;
            }

            _handManager.ClearHand();
            
            if (_titleText != null)
            {
                _titleText.text = "ui_relic_selection_title".Loc();
            }

            foreach (var relic in offers)
            {
                GameObject cardObj = Instantiate(_relicCardPrefab, _handManager.transform);
                
                CardInteraction interaction = cardObj.GetComponent<CardInteraction>();
                if(interaction != null)
                {
                    _handManager.RegisterCard(interaction);
                }
                else
                {
                    Debug.LogError($"<color=red>[HonorRelicSelectionUI]</color> O prefab de carta {cardObj.name} não possui o componente CardInteraction!");
                }
                
                var adapter = cardObj.GetComponent<RelicCardAdapter>();
                if (adapter == null)
                {
                    adapter = cardObj.AddComponent<RelicCardAdapter>();
                }
                
                adapter.Setup(relic, _shopTheme, (selectedRelic) => OnRelicSelected(selectedRelic));
            }

            if (_showSound != null && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlayUI(_showSound);
            }
            
            SetRootVisibility(true);

            if (_mainPanel != null)
            {
                _mainPanel.gameObject.SetActive(true);
                _mainPanel.Open();
            }
        }

        /// <summary>
        /// Esconde a UI de ofertas.
        /// </summary>
        public void HideRelicOffer()
        {
            if (_mainPanel != null && _mainPanel.gameObject.activeSelf)
            {
                _mainPanel.Close(() => 
                {
                    if (_handManager != null) _handManager.ClearHand();
                    SetRootVisibility(false);
                });
            }
            else
            {
                if (_handManager != null) _handManager.ClearHand();
                SetRootVisibility(false);
            }
        }

        private void OnRelicSelected(HonorRelicSO relic)
        {
            if (relic != null && RelicManager.Instance != null)
            {
                bool added = RelicManager.Instance.AddRelic(relic);

                if (added)
                {
                    var ftMgr = FloatingTextManager.Instance;
                    if (ftMgr != null)
                    {
                        ftMgr.SpawnText(relic.RelicName, 
                            new Vector3(Screen.width / 2f, Screen.height / 2f, 0), 
                            new Color(1f, 0.84f, 0f),
                            2f);
                    }
                }
            }

            HideRelicOffer();
            Invoke(nameof(ContinueFlow), 0.5f);
        }

        /// <summary>
        /// Handler para o botão Skip.
        /// </summary>
        public void SkipSelection()
        {
            if (_skipSound != null && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlayUI(_skipSound);
            }
            GrantSkipGoldAndAdvance();
        }

        /// <summary>
        /// Concede ouro de compensação e avança a fase.
        /// </summary>
        private void GrantSkipGoldAndAdvance()
        {
            if (CurrencyManager.Instance != null)
            {
                string source = "gold_source_relic_skip".Loc();
                CurrencyManager.Instance.AddGold(_skipGoldReward, source);
            }

            var ftMgr = FloatingTextManager.Instance;
            if (ftMgr != null)
            {
                string goldMsg = $"+{_skipGoldReward}g";
                ftMgr.SpawnText(goldMsg, 
                    new Vector3(Screen.width / 2f, Screen.height / 2f, 0), 
                    Color.yellow,
                    1.5f);
            }

            HideRelicOffer();
            Invoke(nameof(ContinueFlow), 0.5f);
        }

        private void ContinueFlow()
        {
            GameLoopManager.Instance?.ContinueFromRelicSelection();
        }
    }
}
