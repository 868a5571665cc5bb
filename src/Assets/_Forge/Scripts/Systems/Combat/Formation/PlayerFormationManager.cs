using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Systems.Combat.Formation
{
    /// <summary>
    /// Leva o exército do jogador dos slots do banco até a formação tática de batalha (FormationSolver)
    /// durante a BattleIntro.
    ///
    /// FLUXO:
    /// - BattleSequencer: PrepareFormation() calcula o destino de cada unidade viva do jogador
    /// - BattleSequencer: StartFormationSequence(callback) marcha em cascata até a formação e chama o callback
    /// - RoundOrchestrator (fim da Resolution): ClearFormationData() — o UnitResetManager já devolveu as unidades aos slots
    /// </summary>
    public class PlayerFormationManager : MonoBehaviour
    {
        public static PlayerFormationManager Instance { get; private set; }

        [Header("═══ FORMATION ═══")]
        [SerializeField] private FormationConfigSO _formationConfig;
        [Tooltip("Âncora da formação. Vazio = GameLoopManager.ArenaCenterPoint")]
        [SerializeField] private Transform _formationAnchor;

        [Header("═══ MARCH ═══")]
        [Tooltip("Tempo máximo da marcha (o BattleSequencer espera no máximo 15 s)")]
        [SerializeField] private float _marchTimeout = 10f;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string FORMATION_CONFIG_RESOURCE_PATH = "Config/FormationConfig";
        private const int PLAYER_SIDE = -1;

        // Ordem de marcha (Frontline primeiro) e destino de cada unidade
        private readonly List<UnitEntity> _marchOrder = new List<UnitEntity>();
        private readonly Dictionary<UnitEntity, Vector3> _formationTargets = new Dictionary<UnitEntity, Vector3>();
        private Coroutine _formationRoutine;
        private Action _pendingCallback;

        #region Lifecycle

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        #endregion

        #region Formation

        /// <summary>
        /// Calcula a posição de formação de cada unidade viva do jogador, agrupando por papel de combate.
        /// Dentro de cada papel, preserva a ordem lateral (X) que o jogador montou no banco.
        /// </summary>
        public void PrepareFormation()
        {
            StopRoutine();
            _marchOrder.Clear();
            _formationTargets.Clear();

            List<UnitEntity> units = CollectPlayerUnits();
            if (units.Count == 0)
            {
                Log("PrepareFormation: nenhuma unidade do jogador em campo.");
                return;
            }

            FormationConfigSO config = ResolveFormationConfig();
            Transform anchor = ResolveAnchor();

            var byRole = units
                .GroupBy(u => u.Stats.Role)
                .OrderBy(g => (int)g.Key);

            foreach (var roleGroup in byRole)
            {
                var ordered = roleGroup.OrderBy(u => u.transform.position.x).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    UnitEntity unit = ordered[i];
                    Vector3 target = FormationSolver.GetFormationSlot(anchor, PLAYER_SIDE, roleGroup.Key, i, ordered.Count, units.Count, config);
                    target.y = unit.transform.position.y;

                    _formationTargets[unit] = target;
                    _marchOrder.Add(unit);
                }
            }

            Log($"PrepareFormation: {_marchOrder.Count} unidade(s) com destino calculado.");
        }

        /// <summary>
        /// Marcha das unidades até a formação (em cascata, StaggerDelay entre cada uma).
        /// O callback é chamado quando todas chegam, ou imediatamente se não há unidades.
        /// </summary>
        public void StartFormationSequence(Action onComplete)
        {
            if (_formationTargets.Count == 0)
            {
                PrepareFormation();
            }
            else
            {
                StopRoutine();
            }

            _marchOrder.RemoveAll(u => u == null);
            if (_marchOrder.Count == 0)
            {
                onComplete?.Invoke();
                return;
            }

            _pendingCallback = onComplete;
            _formationRoutine = StartCoroutine(FormationRoutine());
        }

        private IEnumerator FormationRoutine()
        {
            FormationConfigSO config = ResolveFormationConfig();
            float speed = Mathf.Max(0.5f, config.PlayerMarchSpeed);
            float stagger = Mathf.Max(0f, config.StaggerDelay);

            float marchTime = 0f;
            yield return MarchUnits(_marchOrder, _formationTargets, speed, stagger, _marchTimeout, t => marchTime = t);

            _formationRoutine = null;
            Log($"Formação concluída em {marchTime:F2}s ({_marchOrder.Count} unidade(s)).");

            Action callback = _pendingCallback;
            _pendingCallback = null;
            callback?.Invoke();
        }

        /// <summary>
        /// Marcha escalonada (pausável) de cada unidade até o seu alvo; no fim, ou no timeout, encaixa todas no alvo.
        /// Compartilhada com a invasão do GhostArmyManager. Devolve o tempo de marcha em <paramref name="onDone"/>.
        /// </summary>
        internal static IEnumerator MarchUnits(List<UnitEntity> units, Dictionary<UnitEntity, Vector3> targets,
            float speed, float stagger, float timeout, Action<float> onDone)
        {
            float marchTime = 0f;
            bool allArrived = false;

            while (!allArrived && marchTime < timeout)
            {
                if (PauseManager.Instance != null && PauseManager.Instance.IsPaused)
                {
                    yield return null;
                    continue;
                }

                marchTime += Time.deltaTime;
                allArrived = true;

                for (int i = 0; i < units.Count; i++)
                {
                    UnitEntity unit = units[i];
                    if (unit == null || unit.IsDead) continue;

                    if (marchTime < i * stagger)
                    {
                        allArrived = false;
                        continue;
                    }

                    Vector3 target = targets[unit];
                    Vector3 next = Vector3.MoveTowards(unit.transform.position, target, speed * Time.deltaTime);
                    unit.transform.position = next;

                    if ((next - target).sqrMagnitude > 0.0001f)
                    {
                        allArrived = false;
                    }
                }

                yield return null;
            }

            // Garante a formação final mesmo se o timeout cortou a marcha
            foreach (UnitEntity unit in units)
            {
                if (unit != null && !unit.IsDead) unit.transform.position = targets[unit];
            }

            onDone?.Invoke(marchTime);
        }

        /// <summary>
        /// Esquece a formação da batalha anterior (as posições de slot são restauradas pelo UnitResetManager).
        /// </summary>
        public void ClearFormationData()
        {
            StopRoutine();
            _marchOrder.Clear();
            _formationTargets.Clear();
        }

        private void StopRoutine()
        {
            if (_formationRoutine != null)
            {
                StopCoroutine(_formationRoutine);
                _formationRoutine = null;
            }

            // Quem esperava pela marcha interrompida não fica preso
            Action pending = _pendingCallback;
            _pendingCallback = null;
            pending?.Invoke();
        }

        #endregion

        #region Queries

        private List<UnitEntity> CollectPlayerUnits()
        {
            var result = new List<UnitEntity>();
            if (BattleManager.Instance == null) return result;

            foreach (UnitEntity unit in BattleManager.Instance.GetUnitsOfTeam(Team.Player))
            {
                if (unit == null || unit.Stats == null || unit.IsDead || !unit.gameObject.activeSelf) continue;
                result.Add(unit);
            }
            return result;
        }

        private FormationConfigSO ResolveFormationConfig()
        {
            if (_formationConfig == null)
            {
                _formationConfig = Resources.Load<FormationConfigSO>(FORMATION_CONFIG_RESOURCE_PATH);
                if (_formationConfig == null)
                {
                    _formationConfig = ScriptableObject.CreateInstance<FormationConfigSO>();
                }
            }
            return _formationConfig;
        }

        private Transform ResolveAnchor()
        {
            if (_formationAnchor != null) return _formationAnchor;
            return GameLoopManager.Instance != null ? GameLoopManager.Instance.ArenaCenterPoint : null;
        }

        #endregion

        #region Logging

        private void Log(string msg)
        {
            if (_showDebugLogs) Debug.Log($"<color=#42A5F5>[PlayerFormation]</color> {msg}");
        }

        #endregion
    }
}
