/*
 * Drives the oracle event screen. When GameLoopManager reports the OracleEvent phase, it asks
 * OracleManager for an oracle, builds cards inside the CraftCards HandManager and plays a timed
 * reveal; any other phase hides the screen. The root CanvasGroup acts as the on/off switch, so the
 * GameObject stays active while invisible. Each early exit in ShowOracle calls ContinueFromOracle
 * so the loop moves on without the screen. A chosen card ends up in OnChoiceSelected. That method
 * ignores clicks while the reveal runs, applies the choice through OracleManager, hides the screen
 * and resumes the game loop half a second later.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using DG.Tweening;
using Forge.Core.Systems;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Data;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Audio;
using Forge.View.UI.Juice;
using CraftCards;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Gerencia a exibição da tela do Oráculo com cartas em leque (CraftCards HandManager).
    /// </summary>
    public class HonorOracleUI : MonoBehaviour
    {
        [Header("Juice References")]
        [SerializeField] private UIJuicePanel _mainPanel;

        [Header("CraftCards Integration")]
        [SerializeField] private GameObject _oracleCardPrefab;
        
        /// <summary>
        /// Acts as the parent of the instantiated cards, and both ShowOracle and HideOracle clear
        /// it, so earlier cards are removed before new ones are built and again when the screen
        /// closes.
        /// </summary>
        [SerializeField] private HandManager _handManager;
        
        [SerializeField] private ShopThemeSO _shopTheme;

        [Header("Cinematics")]
        [SerializeField] private Image _backgroundImage;
        [SerializeField] private Image _foregroundImage;
        [SerializeField] private RectTransform _foregroundRect;

        /// <summary>
        /// It is hidden and made non-interactive at the start of the reveal and only faded in at
        /// its final step, so cards cannot be clicked before then.
        /// </summary>
        [SerializeField] private CanvasGroup _cardsCanvasGroup;

        [Header("UI Elements")]
        [SerializeField] private UIJuiceText _hexagramTitleText;
        [SerializeField] private UIJuiceText _hexagramDescriptionText;

        [Header("Audio")]
        [SerializeField] private AudioCueSO _showSound;

        /// <summary>
        /// Found or added in Awake. Toggling its alpha, raycasts and interactability hides the
        /// whole screen without deactivating the GameObject, so this component keeps receiving
        /// phase changes.
        /// </summary>
        private CanvasGroup _rootCanvasGroup;
        private UIParallaxEffect _bgParallax;
        private UIParallaxEffect _fgParallax;

        /// <summary>
        /// Set at the first line of ShowOracleSequence and cleared at its last step;
        /// OnChoiceSelected drops any click while it is true.
        /// </summary>
        private bool _isCinematicPlaying = false;

        private void Awake()
        {
            if (_mainPanel == null) _mainPanel = GetComponentInChildren<UIJuicePanel>();
            
            _rootCanvasGroup = GetComponent<CanvasGroup>();
            if (_rootCanvasGroup == null) _rootCanvasGroup = gameObject.AddComponent<CanvasGroup>();

            if (_backgroundImage != null)
            {
                _bgParallax = _backgroundImage.GetComponent<UIParallaxEffect>();
                if (_bgParallax == null) _bgParallax = _backgroundImage.gameObject.AddComponent<UIParallaxEffect>();
                _bgParallax.MovementAmount = -15f;
                _bgParallax.DriftAmount = 10f;
            }

            if (_foregroundImage != null)
            {
                _fgParallax = _foregroundImage.GetComponent<UIParallaxEffect>();
                if (_fgParallax == null) _fgParallax = _foregroundImage.gameObject.AddComponent<UIParallaxEffect>();
                _fgParallax.MovementAmount = 25f;
                _fgParallax.DriftAmount = 15f;
            }

            // Oculta visualmente quando não estiver na fase de evento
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
                // If GameLoopManager.Instance is null at Start, no subscription is made and the
                // screen never opens from phase changes. OnDestroy removes the same handler.
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            }
        }

        private void OnDestroy()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }
        }

        private void HandlePhaseChanged(GamePhase phase)
        {
            if (phase == GamePhase.OracleEvent)
            {
                ShowOracle();
            }
            else
            {
                // This runs on every change to a phase other than OracleEvent, even when the
                // screen is already hidden.
                HideOracle();
            }
        }

        public void ShowOracle()
        {
            if (OracleManager.Instance == null)
            {
                Debug.LogWarning("[HonorOracleUI] OracleManager ausente! Pulando fase.");
                GameLoopManager.Instance?.ContinueFromOracle();
                return;
            }

            // 1. Obtém o Oráculo contextual / estratégico
            HonorOracleEventSO oracle = OracleManager.Instance.GetSmartOracle();
            if (oracle == null)
            {
                // A null oracle from GetSmartOracle skips the event without showing anything.
                GameLoopManager.Instance?.ContinueFromOracle();
                return;
            }

            // Verifica referências de gerenciamento
            if (_oracleCardPrefab == null || _handManager == null)
            {
                Debug.LogError("<color=red>[HonorOracleUI]</color> Prefab de Carta ou HandManager não assinalados!");
                GameLoopManager.Instance?.ContinueFromOracle();
                return;
            }

            // Limpa a mão anterior
            _handManager.ClearHand();

            // Instancia as cartas dentro do HandManager (fan layout dinâmico e curvatura do CraftCards!)
            int numChoices = 3;
            // The relic bonus is added to the base of three after rounding. For example, a total
            // effect value of 1.6 rounds to 2, giving five allowed choices. The Min below still
            // caps the count at the oracle's own list, so an oracle with four choices shows four
            // cards.
            int extraChoices = 0;
            if (HonorEventSystem.Instance != null)
            {
                extraChoices = Mathf.RoundToInt(HonorEventSystem.Instance.GetTotalEffectValue(Forge.Core.Data.Events.RelicEffectType.ExtraOracleChoice));
            }
            int totalChoices = numChoices + extraChoices;

            // A null Choices list gives a count of zero, so no cards are built, but the reveal
            // sequence below still plays.
            int count = Mathf.Min(oracle.Choices != null ? oracle.Choices.Count : 0, totalChoices);
            for (int i = 0; i < count; i++)
            {
                OracleChoice choice = oracle.Choices[i];
                
                GameObject cardObj = Instantiate(_oracleCardPrefab, _handManager.transform);
                
                // Registra a carta na mão para cálculo de curvatura em leque
                CardInteraction cardItem = cardObj.GetComponent<CardInteraction>();
                if (cardItem != null)
                {
                    // A card without CardInteraction is still created and set up, but it is not
                    // registered for the fan layout.
                    _handManager.RegisterCard(cardItem);
                }

                // Adiciona o adaptador da carta do Oráculo
                OracleCardAdapter adapter = cardObj.GetComponent<OracleCardAdapter>();
                if (adapter == null)
                {
                    adapter = cardObj.AddComponent<OracleCardAdapter>();
                }
                
                // Passes the card index and OnChoiceSelected as the callback. OnChoiceSelected
                // resolves whatever index it receives against
                // OracleManager.Instance.CurrentOracle.Choices, not against this local oracle
                // object.
                adapter.Setup(oracle, choice, i, _shopTheme, OnChoiceSelected);
            }

            // Inicia a cinemática dramática de entrada
            StartCoroutine(ShowOracleSequence(oracle));
        }

        /// <summary>
        /// The reveal runs on unscaled time: every wait is WaitForSecondsRealtime and every tween
        /// uses SetUpdate(true), so it plays even with Time.timeScale at zero. The waits add up to
        /// 0.2 + 0.4 + 0.5 = 1.1 s before the cards fade in, or 1.0 s when there is no character
        /// sprite.
        /// </summary>
        private IEnumerator ShowOracleSequence(HonorOracleEventSO oracle)
        {
            _isCinematicPlaying = true;

            // 0. Pausa os efeitos de Parallax ambiente
            if (_bgParallax != null) _bgParallax.IsActive = false;
            // Both parallax layers stay paused while the images fade and slide in, and are
            // switched back on once the character slide has started.
            if (_fgParallax != null) _fgParallax.IsActive = false;

            // 1. Oculta cartas e textos inicialmente
            if (_cardsCanvasGroup != null)
            {
                _cardsCanvasGroup.alpha = 0f;
                _cardsCanvasGroup.interactable = false;
                _cardsCanvasGroup.blocksRaycasts = false;
            }

            if (_hexagramTitleText != null) _hexagramTitleText.SetText("");
            if (_hexagramDescriptionText != null) _hexagramDescriptionText.SetText("");

            // 2. Configura as ilustrações e esconde-as inicialmente
            if (_backgroundImage != null)
            {
                // Falls back to the event illustration when no separate background is set.
                _backgroundImage.sprite = oracle.BackgroundIllustration != null ? oracle.BackgroundIllustration : oracle.EventIllustration;
                _backgroundImage.color = new Color(1f, 1f, 1f, 0f);
            }

            if (_foregroundImage != null && _foregroundRect != null)
            {
                _foregroundImage.sprite = oracle.ForegroundCharacter;
                _foregroundImage.color = new Color(1f, 1f, 1f, 0f);
                // Without a character sprite the foreground object is hidden, and its fade and
                // slide are skipped later.
                _foregroundImage.gameObject.SetActive(oracle.ForegroundCharacter != null);

                // Define posição inicial deslocada para a esquerda (Entrada Cinemática Dramática)
                _foregroundRect.anchoredPosition = new Vector2(-600f, _foregroundRect.anchoredPosition.y);
            }

            // Toca o som de abertura se configurado no Inspetor
            if (_showSound != null && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlayUI(_showSound);
            }

            // Garante que o root está visível e abre rápido para suporte aos DOTweens
            SetRootVisibility(true);

            // The root was made visible just above. Its CanvasGroup alpha multiplies everything
            // beneath it, so without that step the panel and all tweens would stay invisible.
            if (_mainPanel != null)
            {
                _mainPanel.gameObject.SetActive(true);
                _mainPanel.Open();
            }

            // 3. Inicia a cinemática em cascata com WaitForSecondsRealtime

            // Passo 1: Surgimento da Ilustração de Fundo (Fade In em 0.5s)
            yield return new WaitForSecondsRealtime(0.2f);
            if (_backgroundImage != null)
            {
                _backgroundImage.DOFade(1f, 0.5f).SetUpdate(true);
            }

            // Passo 2: Ilustração do Personagem (Fade + Slide Lateral Dramático)
            if (_foregroundImage != null && _foregroundRect != null && oracle.ForegroundCharacter != null)
            {
                _foregroundImage.DOFade(1f, 0.3f).SetUpdate(true);
                // Slides from the -600 start position set earlier back to X 0. The OutBack ease
                // overshoots slightly before settling. The 0.6 s slide outlasts the 0.4 s wait
                // below, so the titles begin while the character is still moving.
                _foregroundRect.DOAnchorPosX(0f, 0.6f).SetEase(Ease.OutBack).SetUpdate(true);
                
                yield return new WaitForSecondsRealtime(0.4f);
            }
            else
            {
                yield return new WaitForSecondsRealtime(0.3f);
            }

            // --- INÍCIO DO MOVIMENTO DE FUNDO (PARALLAX) CONTÍNUO ---
            if (_bgParallax != null) _bgParallax.IsActive = true;
            if (_fgParallax != null) _fgParallax.IsActive = true;

            // Passo 3: Títulos Narrativos da Carta
            if (_hexagramTitleText != null)
            {
                _hexagramTitleText.SetText(oracle.LocalizedTitle, true);
            }

            if (_hexagramDescriptionText != null)
            {
                _hexagramDescriptionText.SetText(oracle.LocalizedDescription, true);
            }

            yield return new WaitForSecondsRealtime(0.5f);

            // Passo 4: Surgimento das Cartas (Cards Fade In)
            if (_cardsCanvasGroup != null)
            {
                _cardsCanvasGroup.DOFade(1f, 0.5f).SetUpdate(true);
                // Interactivity is switched on at once while alpha is still fading, and
                // _isCinematicPlaying clears on the next line, so clicks are accepted during the
                // 0.5 s fade.
                _cardsCanvasGroup.interactable = true;
                _cardsCanvasGroup.blocksRaycasts = true;
            }

            _isCinematicPlaying = false;
        }

        /// <summary>
        /// With an active panel, clearing the hand and hiding the root wait for the panel's close
        /// callback, so the cards stay visible during the close animation. Otherwise both happen
        /// right away.
        /// </summary>
        public void HideOracle()
        {
            // Tenta fechar via Root Juice Panel antes de limpar
            if (_mainPanel != null && _mainPanel.gameObject.activeSelf)
            {
                _mainPanel.Close(() =>
                {
                    if (_handManager != null)
                    {
                        _handManager.ClearHand();
                    }
                    SetRootVisibility(false);
                });
            }
            else
            {
                if (_handManager != null)
                {
                    _handManager.ClearHand();
                }
                SetRootVisibility(false);
            }
        }

        /// <summary>
        /// Invoked through the card adapters' callback with the index of the chosen card.
        /// </summary>
        private void OnChoiceSelected(int index)
        {
            // Bloqueia seleções durante a cinemática de entrada
            if (_isCinematicPlaying) return;
            
            // Without an OracleManager or a current oracle, this returns before hiding the screen
            // or resuming the loop.
            if (OracleManager.Instance == null || OracleManager.Instance.CurrentOracle == null) return;

            HonorOracleEventSO oracle = OracleManager.Instance.CurrentOracle;
            // An out-of-range index skips the feedback and ProcessOracleChoice, but the screen
            // still closes and the loop still resumes.
            if (index >= 0 && index < oracle.Choices.Count)
            {
                OracleChoice choice = oracle.Choices[index];

                // Exibe FloatingText preditivo no centro da tela
                FloatingTextManager floatingTextManager = FloatingTextManager.Instance;
                string feedbackText = oracle.GetLocalizedTitle(oracle.EventId, index);
                // The pattern is true only for a non-null string of at least one character, so a
                // null or empty title spawns no floating text.
                bool isFeedbackValid = feedbackText is { Length: > 0 };
                
                if (floatingTextManager != null && isFeedbackValid && floatingTextManager != null)
                {
                    // Screen centre in pixels, for example (960, 540) on a 1920x1080 display.
                    Vector3 screenCenter = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                    floatingTextManager.SpawnText(
                        feedbackText, 
                        screenCenter, 
                        new Color(0.8f, 0.5f, 1f), // Roxo místico/arcano
                        2.0f
                    );
                }
                
                // Processa a escolha no manager (aplica estado para a batalha)
                OracleManager.Instance.ProcessOracleChoice(choice);
            }

            // Oculta o Oráculo e inicia a batalha
            HideOracle();
            
            // Continua o fluxo no GameLoopManager
            Invoke(nameof(ContinueFlow), 0.5f); // Pequeno delay para o fechamento do painel
        }

        /// <summary>
        /// Called by Invoke 0.5 s after a choice. Invoke counts scaled game time, unlike the
        /// realtime waits and tweens of the reveal.
        /// </summary>
        private void ContinueFlow()
        {
            GameLoopManager.Instance?.ContinueFromOracle();
        }
    }
}
