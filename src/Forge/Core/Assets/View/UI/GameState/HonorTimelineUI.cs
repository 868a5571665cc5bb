/*
 * Shows a horizontal strip of wave nodes around the current wave, but only while the game loop
 * reports Honor or Ranked mode. A fixed pool of node objects is built once. After that, each
 * wave-change event re-labels every node with a wave number, icon, localization keys and a past,
 * current or future style, so no nodes are created or destroyed. The pool must exist before
 * UpdateTimeline runs, and OnEnable ensures this by initializing before the first refresh. Sprites
 * and text keys come from HonorEventSystem when it is present; otherwise every tenth wave is
 * treated as a boss wave.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Systems;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.Events;
using Forge.Core.Localization;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Gerencia a Linha do Tempo de Honra (Infinite Scroll otimizado).
    /// Exibe as rodadas anteriores, a atual e as próximas em um pool fixo de nós, mantendo a atual no centro.
    /// </summary>
    public class HonorTimelineUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform _nodeContainer;
        [SerializeField] private GameObject _nodePrefab;
        [SerializeField] private TextMeshProUGUI _currentWaveText;
        [SerializeField] private SharedTimelineTooltip _sharedTooltip;

        [Header("Settings")]
        [Tooltip("O número de nós na pool é fixo em 5 para otimização infinita e centralização perfeita na rodada 3.")]
        private int _visibleNodesCount = 5;
        [SerializeField] private int _horizontalPadding = 60;
        
        [Header("Sprites")]
        [SerializeField] private Sprite _normalRoundSprite;
        [SerializeField] private Sprite _bossRoundSprite;
        [SerializeField] private Sprite _hordeRoundSprite;
        [SerializeField] private Sprite _victoryRoundSprite;
        [SerializeField] private Sprite _oracleRoundSprite;

        [Header("Colors & Scales")]
        [SerializeField] private Color _pastNodeColor = new Color(0.6f, 0.6f, 0.6f, 0.5f);
        [SerializeField] private Color _currentNodeColor = Color.white;
        [SerializeField] private Color _futureNodeColor = new Color(0.8f, 0.8f, 0.8f, 0.8f);
        
        [SerializeField] private Vector3 _pastNodeScale = new Vector3(1f, 1f, 1f);
        [SerializeField] private Vector3 _currentNodeScale = new Vector3(2.5f, 2.5f, 2.5f);
        [SerializeField] private Vector3 _futureNodeScale = new Vector3(1f, 1f, 1f);
        
        /// <summary>
        /// InitializeNodes fills this pool once. It can hold fewer than _visibleNodesCount entries
        /// if the prefab lacks a WaveTimelineNode, and UpdateTimeline iterates only over the
        /// entries actually held.
        /// </summary>
        private List<WaveTimelineNode> _spawnedNodes = new List<WaveTimelineNode>();
        private bool _isInitialized = false;
        /// <summary>
        /// This is the index of the middle node. With 5 nodes it is 2, which is also how many
        /// earlier waves appear before the current one once the run is past wave 2.
        /// </summary>
        private int _centerIndex;

        private void OnEnable()
        {
            // If GameLoopManager has no instance when the component is enabled, it neither
            // subscribes nor builds nodes, and nothing is retried until the next enable.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnWaveChanged += UpdateTimeline;
                
                if (!_isInitialized)
                {
                    InitializeNodes();
                }
                // Refreshes immediately so the strip matches the current wave without waiting for
                // the next change event.
                UpdateTimeline(GameLoopManager.Instance.CurrentWave);
            }
        }

        private void OnDisable()
        {
            if (GameLoopManager.Instance != null)
            {
                // Pairs with the subscription in OnEnable so that repeated enable and disable
                // cycles do not stack handlers.
                GameLoopManager.Instance.OnWaveChanged -= UpdateTimeline;
            }
        }

        private void InitializeNodes()
        {
            if (_isInitialized) return;

            // Garante que seja IMPAR para haver um nó central
            if (_visibleNodesCount % 2 == 0) _visibleNodesCount++;
            _centerIndex = _visibleNodesCount / 2;

            // Garante RectMask2D
            if (_nodeContainer.GetComponent<RectMask2D>() == null)
            {
                // The mask clips node graphics to the container's rectangle.
                _nodeContainer.gameObject.AddComponent<RectMask2D>();
            }

            // Adiciona padding ao layout
            var hLayout = _nodeContainer.GetComponent<HorizontalLayoutGroup>();
            if (hLayout != null)
            {
                // Only the left and right padding are replaced; the layout's existing top and
                // bottom values are kept.
                hLayout.padding = new RectOffset(_horizontalPadding, _horizontalPadding, hLayout.padding.top, hLayout.padding.bottom);
            }

            // Limpa nós antigos do layout
            foreach (Transform child in _nodeContainer)
            {
                // Unity destroys these objects at the end of the frame, so for the rest of this
                // frame they still sit under the container alongside the new pool.
                Destroy(child.gameObject);
            }
            _spawnedNodes.Clear();

            // Busca o tooltip entre os filhos se não estiver referenciado na inspector
            if (_sharedTooltip == null)
            {
                // The true argument includes inactive children, so a tooltip that is hidden at
                // startup is still found.
                _sharedTooltip = GetComponentInChildren<SharedTimelineTooltip>(true);
            }

            // Cria o pool fixo de nós
            for (int i = 0; i < _visibleNodesCount; i++)
            {
                var go = Instantiate(_nodePrefab, _nodeContainer);
                var node = go.GetComponent<WaveTimelineNode>();
                
                if(node != null)
                    _spawnedNodes.Add(node);
                else
                    Debug.LogError("[HonorTimelineUI] Missing WaveTimelineNode on prefab!");
            }
            
            // This is set only after the pool is built, so a later OnEnable skips rebuilding and
            // reuses the same nodes.
            _isInitialized = true;
        }

        private void UpdateTimeline(int currentWave)
        {
            // This is not null-checked here. It is reached from OnEnable after the instance check,
            // or from that instance's own event.
            var loopManager = GameLoopManager.Instance;
            
            // Verifica se estamos no Modo Honra ou Ranked para mostrar ou esconder
            if (!loopManager.IsHonorOrRanked)
            {
                // Visibility is toggled only when it differs from the current state, so repeated
                // calls outside Honor or Ranked mode just return early. While hidden, the nodes
                // keep their last data.
                if(_nodeContainer.gameObject.activeSelf) _nodeContainer.gameObject.SetActive(false);
                if(_currentWaveText != null && _currentWaveText.gameObject.activeSelf) _currentWaveText.gameObject.SetActive(false);
                return;
            }
            else
            {
                if(!_nodeContainer.gameObject.activeSelf) _nodeContainer.gameObject.SetActive(true);
                if(_currentWaveText != null && !_currentWaveText.gameObject.activeSelf) _currentWaveText.gameObject.SetActive(true);
            }

            // Calcula a rodada inicial mantendo a atual no centro
            int startWave = Mathf.Max(1, currentWave - _centerIndex);
            
            // Quantidade de rodadas já concluídas visíveis antes da atual
            int filledRounds = currentWave - startWave;

            // Example: with a center index of 2 and current wave 7, startWave is 5 and
            // filledRounds is 2, so the nodes show waves 5 to 9 with index 2 as the current one.
            // At wave 1, startWave clamps to 1 and filledRounds is 0, so the first node is current
            // and waves 2 to 5 sit to its right. The current node is therefore centered only from
            // wave 3 onward.
            for (int i = 0; i < _spawnedNodes.Count; i++)
            {
                var node = _spawnedNodes[i];
                int waveNum = startWave + i;
                
                // Prepara os dados da rodada
                Sprite icon = DetermineNodeSprite(waveNum);
                string title = DetermineTitleKey(waveNum);
                string desc = DetermineDescKey(waveNum);
                
                // Every node is set up again on each call, so a node's wave number shifts as the
                // window slides.
                node.Setup(waveNum, icon, title, desc);
                node.SetTooltip(_sharedTooltip);

                // Nodes before filledRounds are completed waves, the node at filledRounds is the
                // current wave, and the rest are upcoming waves.
                if (i < filledRounds)
                {
                    node.SetState(TimelineNodeState.Past, _pastNodeColor, _pastNodeScale, true);
                }
                else if (i == filledRounds)
                {
                    node.SetState(TimelineNodeState.Current, _currentNodeColor, _currentNodeScale, true);
                }
                else
                {
                    node.SetState(TimelineNodeState.Future, _futureNodeColor, _futureNodeScale, true);
                }
            }

            // Atualiza o texto principal
            UpdateMainText(currentWave);
        }

        private void UpdateMainText(int currentWave)
        {
            if (_currentWaveText == null) return;

            // The text is built before the fade starts and captured by the callback, so it is
            // swapped in only once the old text is fully transparent.
            string title = $"{"ui_timeline_wave_prefix".Loc(currentWave)} - {DetermineTitleKey(currentWave).Loc()}".ToUpper();
            
            // Fades out over 0.2 seconds, then sets the new text and fades back in over another
            // 0.2 seconds.
            _currentWaveText.DOFade(0, 0.2f).OnComplete(() => {
                _currentWaveText.text = title;
                _currentWaveText.DOFade(1, 0.2f);
            });
        }

        /// <summary>
        /// Checks in priority order: victory, oracle, boss, then horde. A wave that is both boss
        /// and horde gets the boss sprite. Victory and horde waves fall back to the boss sprite
        /// when their own sprite is unassigned. Without HonorEventSystem or its RunConfig, only
        /// multiples of 10 such as wave 20 get the boss sprite, and every other wave gets the
        /// normal one.
        /// </summary>
        private Sprite DetermineNodeSprite(int wave)
        {
            if (HonorEventSystem.Instance != null && HonorEventSystem.Instance.RunConfig != null)
            {
                if (HonorEventSystem.Instance.IsVictoryWave(wave))
                    return _victoryRoundSprite != null ? _victoryRoundSprite : _bossRoundSprite;

                if (HonorEventSystem.Instance.IsOracleWave(wave))
                    return _oracleRoundSprite;

                if (HonorEventSystem.Instance.IsBossWave(wave) && HonorEventSystem.Instance.IsHordeWave(wave))
                    return _bossRoundSprite; // fallback

                if (HonorEventSystem.Instance.IsBossWave(wave))
                    return _bossRoundSprite;

                if (HonorEventSystem.Instance.IsHordeWave(wave))
                    return _hordeRoundSprite != null ? _hordeRoundSprite : _bossRoundSprite;
            }
            else
            {
                if (wave % 10 == 0) return _bossRoundSprite;
            }

            return _normalRoundSprite;
        }

        /// <summary>
        /// The priority order is victory, boss plus horde, boss, horde, and finally oracle, whereas
        /// the sprite order checks oracle before boss. This method checks only that
        /// HonorEventSystem exists, not its RunConfig. Without it, wave 30 yields the boss key and
        /// wave 31 keeps the combat default.
        /// </summary>
        private string DetermineTitleKey(int wave)
        {
            string titleKey = "ui_timeline_combat";
            if (HonorEventSystem.Instance != null)
            {
                if (HonorEventSystem.Instance.IsVictoryWave(wave)) titleKey = "ui_timeline_victory";
                else if (HonorEventSystem.Instance.IsBossWave(wave) && HonorEventSystem.Instance.IsHordeWave(wave)) titleKey = "ui_timeline_boss_horde";
                else if (HonorEventSystem.Instance.IsBossWave(wave)) titleKey = "ui_timeline_boss";
                else if (HonorEventSystem.Instance.IsHordeWave(wave)) titleKey = "ui_timeline_horde";
                else if (HonorEventSystem.Instance.IsOracleWave(wave)) titleKey = "ui_timeline_fate_encounter";
            }
            else if (wave % 10 == 0)
            {
                titleKey = "ui_timeline_boss";
            }
            return titleKey;
        }

        /// <summary>
        /// Uses the same branch order as DetermineTitleKey, so a wave's title and description keys
        /// always fall into the same category.
        /// </summary>
        private string DetermineDescKey(int wave)
        {
            string descKey = "ui_timeline_desc_combat";
            if (HonorEventSystem.Instance != null)
            {
                if (HonorEventSystem.Instance.IsVictoryWave(wave)) descKey = "ui_timeline_desc_victory";
                else if (HonorEventSystem.Instance.IsBossWave(wave) && HonorEventSystem.Instance.IsHordeWave(wave)) descKey = "ui_timeline_desc_boss_horde";
                else if (HonorEventSystem.Instance.IsBossWave(wave)) descKey = "ui_timeline_desc_boss";
                else if (HonorEventSystem.Instance.IsHordeWave(wave)) descKey = "ui_timeline_desc_horde";
                else if (HonorEventSystem.Instance.IsOracleWave(wave)) descKey = "ui_timeline_desc_fate_encounter";
            }
            else if (wave % 10 == 0)
            {
                descKey = "ui_timeline_desc_boss";
            }
            return descKey;
        }
    }
}
