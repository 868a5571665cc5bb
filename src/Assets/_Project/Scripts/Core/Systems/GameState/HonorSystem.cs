using System;
using Forge.Core.Data;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Events;
using UnityEngine;

namespace Forge.Core.Systems.GameState
{
    /// <summary>
    /// Sistema da Bipartida de Honra (Honor Run) - Ponto 4, 6 e 8.
    /// Gerencia os Selos da Honra, processa dano entre rodadas e aplica o spawn e recompensas de "Selos Digitais" via Event System Data-Driven.
    /// </summary>
    public class HonorSystem : MonoBehaviour
    {
        public static HonorSystem Instance { get; private set; }

        [Header("Configuration")]
        [SerializeField] private int _maxSeals = 10;
        
        [SerializeField] private HonorAITeamConfigSO _aiGenerator;

        [Header("Debug")]
        [SerializeField] private bool _debugLogs = true;

        private int _currentSeals;

        public int CurrentSeals => _currentSeals;
        
        public int MaxSeals 
        {
            get
            {
                int flatBonus = 0;
                if (HonorEventSystem.Instance != null)
                {
                    flatBonus = Mathf.RoundToInt(HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.ExtraSealCapacity));
                }
                return _maxSeals + flatBonus;
            }
        }

        /// <summary>Gerador de times de IA customizado para a run de Honra. Pode ser nulo.</summary>
        public HonorAITeamConfigSO AIGenerator => _aiGenerator;

        public void SetAIGenerator(HonorAITeamConfigSO generator)
        {
            _aiGenerator = generator;
        }

        /// <summary>Disparado quando perde um Selo da Honra.</summary>
        public event Action<int, int> OnSealLost; // (selosPerdidos, totalRestantes)

        /// <summary>Disparado quando recupera Selos.</summary>
        public event Action<int> OnSealRestored; // (amount)

        /// <summary>Disparado quando os Selos chegam a zero (Fim de Jogo). O ponto 8 exige que isso salve a run.</summary>
        public event Action OnHonorDepleted;
        
        /// <summary>Disparado quando a capacidade máxima de selos é alterada.</summary>
        public event Action<int> OnMaxSealsChanged;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Inicializa no máximo configurado
            ResetSeals();
        }

        /// <summary>Reseta os Selos ao iniciar a Honor Run.</summary>
        public void ResetSeals()
        {
            _currentSeals = MaxSeals;
        }

        /// <summary>
        /// Processa o resultado de uma rodada de combate (chamado pelo BattleManager).
        /// </summary>
        /// <param name="playerWon">Se o jogador ganhou a rodada</param>
        /// <returns>True se houver Game Over global (0 Selos alcançado)</returns>
        public bool ProcessCombatResult(bool playerWon, int forcedDamage = -1)
        {
            if (playerWon)
            {
                return false; // Sem dano se ganhar a rodada
            }

            // forcedDamage: quando >= 0, usa valor pré-calculado do encontro (ex: BossEncounterSO) em vez do cálculo dinâmico.
            int damageTaken = forcedDamage >= 0 ? forcedDamage : CalculateDamage();

            if (damageTaken <= 0) return false;

            _currentSeals -= damageTaken;
            
            if (_debugLogs) Debug.Log($"<color=red>[HonorSystem]</color> Sofreu {damageTaken} dano. Selos restantes: {_currentSeals}");

            OnSealLost?.Invoke(damageTaken, Mathf.Max(0, _currentSeals));

            if (_currentSeals <= 0)
            {
                OnHonorDepleted?.Invoke();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calcula o dano da Honra (Ponto 4.1):
        /// Dano Central (2) + 1 por Adulto inimigo + 0.5 por Jovem inimigo.
        /// Clamped entre 2 e 5.
        /// </summary>
        public int CalculateDamage()
        {
            if (BattleManager.Instance == null)
            {
                return 2; // Fallback
            }

            int enemyAdults = 0;
            int enemyYoungs = 0;

            // Contar unidades inimigas vivas ao fim do combate
            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                if (unit != null && !unit.IsDead && unit.Team == Team.Enemy)
                {
                    if (unit.CurrentStage == EvolutionStage.Adult || 
                        unit.CurrentStage == EvolutionStage.Ultimate || 
                        unit.CurrentStage == EvolutionStage.Mega)
                    {
                        enemyAdults++;
                    }
                    else if (unit.CurrentStage == EvolutionStage.Child)
                    {
                        enemyYoungs++;
                    }
                }
            }

            // Load da configuração escopada
            float baseDamage = 2f;
            float adultPenalty = 1.0f;
            float childPenalty = 0.5f;
            int minDamage = 2;
            int maxDamage = 5;
            
            var eventSys = HonorEventSystem.Instance;
            if (eventSys != null && eventSys.RunConfig != null)
            {
                var cfg = eventSys.RunConfig;
                baseDamage = cfg.BaseSealDamage;
                adultPenalty = cfg.AdultSurvivingPenalty;
                childPenalty = cfg.ChildSurvivingPenalty;
                minDamage = cfg.MinMaxSealDamage.x;
                maxDamage = cfg.MinMaxSealDamage.y;
            }

            int calculatedDamage = Mathf.FloorToInt(baseDamage + (enemyAdults * adultPenalty) + (enemyYoungs * childPenalty));

            // Clamp do dano final (padrão: Mínimo de 2, Máximo de 5)
            calculatedDamage = Mathf.Clamp(calculatedDamage, minDamage, maxDamage);
            
            // Relíquias de Escudo: Reduz o dano aplicado
            if (eventSys != null)
            {
                int reduction = Mathf.RoundToInt(HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.ReduceSealDamage));
                calculatedDamage -= reduction;
            }
            
            return Mathf.Max(0, calculatedDamage);
        }

        /// <summary>
        /// Chamado por um Evento global (CraftCards - ex: Santuário Digital - Ponto 5.2).
        /// </summary>
        public void RestoreSeals(int amount)
        {
            if (_currentSeals >= MaxSeals || amount <= 0) return;
            
            _currentSeals = Mathf.Min(_currentSeals + amount, MaxSeals);
            OnSealRestored?.Invoke(amount);
            
            if (_debugLogs) Debug.Log($"<color=green>[HonorSystem]</color> Restaurou {amount} selos. Total: {_currentSeals}");
        }
        
        /// <summary>
        /// Define os selos exatos Atuais (usado caso algum evento queira zerar ou preencher ignorando os cálculos nativos).
        /// </summary>
        public void SetSeals(int amount)
        {
            _currentSeals = Mathf.Clamp(amount, 0, MaxSeals);
            if (_debugLogs) Debug.Log($"<color=green>[HonorSystem]</color> Selos definidos para: {_currentSeals}");
        }
        
        /// <summary>
        /// Redefine o pool total máximo e restabelece os selos para o novo Máximo.
        /// Ponto 6.1: A capacidade padrão é 10, dinâmico e protegido contra valores inválidos.
        /// </summary>
        public void SetMaxAndCurrentSeals(int amount)
        {
            _maxSeals = Mathf.Max(1, amount); // Garante positivo mínimo
            _currentSeals = _maxSeals; // Reseta pro máximo ao alterar
            if (_debugLogs) Debug.Log($"<color=green>[HonorSystem]</color> Selos max e atuais definidos para: {_currentSeals}");
            
            OnMaxSealsChanged?.Invoke(MaxSeals);
        }
        
        /// <summary>
        /// Aplica dano direto de Selos da Honra (sem calcular com base em combate).
        /// Útil para efeitos de dano fixo de Relíquias.
        /// </summary>
        public void DirectSealDamage(int amount)
        {
            if (amount <= 0) return;

            _currentSeals = Mathf.Max(0, _currentSeals - amount);
            OnSealLost?.Invoke(amount, _currentSeals);

            if (_debugLogs) Debug.Log($"<color=red>[HonorSystem]</color> Dano direto: -{amount} selos. Total: {_currentSeals}");

            if (_currentSeals <= 0)
            {
                OnHonorDepleted?.Invoke();
            }
        }
    }
}
