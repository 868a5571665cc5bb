/*
 * Shows a single-instance strip of round nodes around the current round, with up to
 * _pastWavesCount completed rounds before it. On enable it subscribes to GameLoopManager wave
 * changes, reads the current round (LobbyManager first, GameLoopManager otherwise), rebuilds when
 * the node count differs from _visibleWaves, refreshes every node and resets the visuals. A wave
 * change updates _currentRound, refreshes the nodes and pulses the current node. The _nodes and
 * _connectors lists are the shared state, emptied by ClearTimeline and read by the refresh and
 * animation methods.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Forge.Core.Systems;
using Forge.Core.Systems.Lobby;

namespace Forge.View.UI.WaveTimeline
{
    public class WaveTimelineUI : MonoBehaviour
    {
        [Header("═══ LAYOUT ═══")]
        [SerializeField, Range(3, 7)] private int _visibleWaves = 5;
        /// <summary>
        /// Upper limit on completed rounds shown before the current one; near the start fewer exist
        /// and RefreshAllNodes clamps to those.
        /// </summary>
        [SerializeField, Range(1, 3)] private int _pastWavesCount = 2;
        
        [Header("═══ CONFIG ═══")]
        [Header("═══ ICONS ═══")]
        [Tooltip("Ícone genérico para rounds futuros/desconhecidos")]
        [SerializeField] private Sprite _unknownOpponentIcon;
        [Tooltip("Ícone de espada/caveira para rounds já vencidos (opcional)")]
        [SerializeField] private Sprite _completedRoundIcon;
        
        [Header("═══ STRUCTURE ═══")]
        [SerializeField] private RectTransform _container;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _nodesParent;
        [SerializeField] private RectTransform _connectorsParent;
        
        [Header("═══ PREFABS ═══")]
        [SerializeField] private WaveTimelineNode _nodePrefab;
        [SerializeField] private WaveTimelineConnector _connectorPrefab;

        private readonly List<WaveTimelineNode> _nodes = new List<WaveTimelineNode>();
        private readonly List<WaveTimelineConnector> _connectors = new List<WaveTimelineConnector>();
        /// <summary>
        /// Kept at least 1 when read from the managers, but OnRoundChanged stores the event value
        /// as it arrives.
        /// </summary>
        private int _currentRound = 1;
        private bool _isInitialized;
        private Sequence _animSequence;

        public static WaveTimelineUI Instance { get; private set; }

        private void Awake()
        {
            // A second instance destroys its own GameObject and leaves the existing Instance in
            // place.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        private void OnEnable()
        {
            // Subscription is attempted only here; if GameLoopManager.Instance is null at this
            // point, wave events are missed until the component is enabled again.
            Subscribe();
            Initialize();
        }

        private void OnDisable()
        {
            Unsubscribe();
            KillAnimations();
        }
        
        private void OnDestroy()
        {
            KillAnimations();
            // Only the registered instance clears the static, so a destroyed duplicate cannot null
            // out the live one.
            if (Instance == this) Instance = null;
        }

        private void Initialize()
        {
            // Get current round
            if (LobbyManager.Instance != null)
                _currentRound = Mathf.Max(1, LobbyManager.Instance.CurrentRound);
            else if (GameLoopManager.Instance != null)
                _currentRound = Mathf.Max(1, GameLoopManager.Instance.CurrentWave);

            // Rebuild if needed
            if (!_isInitialized || _nodes.Count != _visibleWaves)
            {
                // Rebuilds on first enable and whenever _visibleWaves was changed to a different
                // count from the current nodes.
                BuildTimeline();
            }

            RefreshAllNodes();
            PlayShowAnimation();
        }

        private void BuildTimeline()
        {
            // ClearTimeline resets _isInitialized to false, so the flag must be set after it and
            // not before.
            ClearTimeline();
            
            _isInitialized = true;
        }
        
        private void ClearTimeline()
        {
            foreach (var node in _nodes)
            {
                // Destroyed Unity objects compare equal to null, so entries already destroyed
                // elsewhere are skipped.
                if (node != null) Destroy(node.gameObject);
            }
            _nodes.Clear();

            foreach (var conn in _connectors)
            {
                if (conn != null) Destroy(conn.gameObject);
            }
            _connectors.Clear();

            _isInitialized = false;
        }

        private void Subscribe()
        {
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnWaveChanged += OnRoundChanged;
        }

        private void Unsubscribe()
        {
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnWaveChanged -= OnRoundChanged;
        }

        private void OnRoundChanged(int newRound)
        {
            // A repeated round number causes no refresh and no pulse.
            if (_currentRound == newRound) return;
            _currentRound = newRound;
            
            RefreshAllNodes();
            PlayTransitionFeedback();
        }

        private void RefreshAllNodes()
        {
            if (!_isInitialized || _nodes.Count == 0) return;

            // Example: round 5 with _pastWavesCount 2 gives pastCount 2, startRound 3 and
            // currentIndex 2; round 1 gives pastCount 0, startRound 1 and currentIndex 0.
            // currentIndex always equals pastCount.
            int pastCount = Mathf.Min(Mathf.Max(0, _currentRound - 1), _pastWavesCount);
            int startRound = Mathf.Max(1, _currentRound - pastCount);
            int currentIndex = _currentRound - startRound; 

            for (int i = 0; i < _nodes.Count; i++)
            {
                int round = startRound + i;
                WaveNodeState state = GetState(round);
                bool isCurrent = (i == currentIndex);
                // Distance counts node slots from the current node in either direction and is
                // passed on to the node.
                int distance = Mathf.Abs(i - currentIndex);

                // The icon depends only on the state, not on the round number.
                Sprite icon = GetOpponentIconForRound(state);
                _nodes[i].UpdateVisuals(round, icon, state, isCurrent, distance);
            }
            
            for (int i = 0; i < _connectors.Count; i++)
            {
                // Connectors ocultos pois o novo design usa Glow central
            }
        }

        private WaveNodeState GetState(int round)
        {
            if (round < _currentRound) return WaveNodeState.Completed;
            if (round == _currentRound) return WaveNodeState.Current;
            return WaveNodeState.Future;
        }

        private Sprite GetOpponentIconForRound(WaveNodeState state)
        {
            switch (state)
            {
                case WaveNodeState.Current:
                    // For current round, try to get actual opponent of the match
                    if (GhostArmyManager.Instance != null && GhostArmyManager.Instance.CurrentOpponent != null)
                        return GhostArmyManager.Instance.CurrentOpponent.ProfileIcon;
                    return _unknownOpponentIcon;

                case WaveNodeState.Future:
                    return _unknownOpponentIcon;

                case WaveNodeState.Completed:
                    // Completed rounds use the dedicated icon when assigned and fall back to the
                    // unknown icon.
                    return _completedRoundIcon != null ? _completedRoundIcon : _unknownOpponentIcon;
                    
                default:
                    return _unknownOpponentIcon;
            }
        }

        private void PlayShowAnimation()
        {
            KillAnimations();
            // _canvasGroup and _container are used without null checks here, so both must be
            // assigned in the Inspector.
            _canvasGroup.alpha = 1f;
            _container.localScale = Vector3.one;

            foreach (var node in _nodes)
            {
                node.transform.localScale = Vector3.one;
            }

            foreach (var conn in _connectors)
            {
                conn.SetAlpha(1f);
            }
            
            // Removemos o efeito de "Slide-In Suave e Organizado" do timeline antigo
            _animSequence = DOTween.Sequence();
            // The container ends this call at 0.95 scale; ForceVisible sets it back to 1.
            _container.localScale = Vector3.one * 0.95f;
            
            for (int i = 0; i < _nodes.Count; i++)
            {
                var node = _nodes[i];
            }
            
            // Linking the sequence to this GameObject makes DOTween kill it when the object is
            // destroyed.
            _animSequence.SetLink(gameObject);
        }
        
        private void PlayTransitionFeedback()
        {
            int pastCount = Mathf.Min(Mathf.Max(0, _currentRound - 1), _pastWavesCount);
            // pastCount matches the currentIndex that RefreshAllNodes computes, so this pulses the
            // current node; the bounds check skips the pulse when the list is shorter or empty.
            if (pastCount >= 0 && pastCount < _nodes.Count)
            {
                _nodes[pastCount].PlayPulse();
            }
        }

        private void KillAnimations()
        {
            // Passing false kills without completing, so tweens stop where they are instead of
            // jumping to their end values.
            _animSequence?.Kill(false);
            _animSequence = null;

            // Also kills any tween whose target is the container or the canvas group, which the
            // sequence kill alone does not reach.
            DOTween.Kill(_container, false);
            DOTween.Kill(_canvasGroup, false);
        }
        
        /// <summary>
        /// Re-reads the round and refreshes the nodes without rebuilding or animating; it does
        /// nothing while the timeline is uninitialized or holds no nodes.
        /// </summary>
        public void ForceRefresh()
        {
            if (LobbyManager.Instance != null)
                _currentRound = Mathf.Max(1, LobbyManager.Instance.CurrentRound);
            else if (GameLoopManager.Instance != null)
                _currentRound = Mathf.Max(1, GameLoopManager.Instance.CurrentWave);
            
            RefreshAllNodes();
        }
        
        /// <summary>
        /// Resets alpha and all scales to their resting values and stops running tweens, leaving
        /// the timeline fully shown at once.
        /// </summary>
        public void ForceVisible()
        {
            KillAnimations();
            _canvasGroup.alpha = 1f;
            _container.localScale = Vector3.one;

            foreach (var node in _nodes)
            {
                node.transform.localScale = Vector3.one;
            }

            foreach (var conn in _connectors)
            {
                conn.SetAlpha(1f);
            }
        }
    }
}
