using UnityEngine;
using DG.Tweening;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.View.VFX;
using Forge.View.UI;
using Forge.Core.Systems.Effects;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Cosmetics;
using Forge.Core.Data;
using Forge.Core.Data.Cosmetics;
using System.Collections.Generic;
using Forge.View.CameraSystems;

namespace Forge.View.Animation
{
    /// <summary>
    /// Controller visual para unidades - gerencia animações reativas baseadas em eventos.
    /// 
    /// - Animations baseadas em eventos (não FixedUpdate)
    /// - Movimento determinado pelo estado de combate da unidade
    /// - Camera shake proporcional ao dano
    /// 
    /// NOTA: Usa DOTween existente.
    /// </summary>
    public class UnitVisualController : MonoBehaviour
    {
        #region Inspector Fields
        
        [Header("═══ DEPENDENCIES ═══")]
        [SerializeField] private UnitEntity _unitEntity;
        [SerializeField] private HealthBarUI _healthBar;

        [Header("═══ ABSORPTION ═══")]
        [SerializeField] private float _absorptionPulseScale = 1.25f;

        [Header("═══ MANUAL SETUP ═══")]
        [SerializeField] private SpriteRenderer _existingSpriteRenderer;
        
        [Header("═══ HIT FEEDBACK ═══")]
        [SerializeField] private float _heavyHitThreshold = 0.15f;

        [Header("═══ CAMERA SHAKE (Substitui Hit Stop) ═══")]
        [Tooltip("Trauma leve para hits normais")]
        [SerializeField] private float _lightHitTrauma = 0.08f;
        [Tooltip("Trauma médio para hits pesados")]
        [SerializeField] private float _heavyHitTrauma = 0.15f;
        [Tooltip("Trauma forte para hits muito pesados (>25% HP)")]
        [SerializeField] private float _massiveHitTrauma = 0.25f;

        [Header("═══ VÍNCULO VFX ═══")]
        [Tooltip("Prefab de partículas de coração disparado no benefício de Vínculo (configurável no Inspector)")]
        [SerializeField] private GameObject _heartVFXPrefab;

        // Propriedade pública para leitura/escrita do prefab (sem reflexão)
        public GameObject HeartVFXPrefab
        {
            get => _heartVFXPrefab;
            set => _heartVFXPrefab = value;
        }

        // Components
        private ProceduralAnimator _animator;
        private SpriteRenderer _spriteRenderer;

        // State
        private bool _isHoverAuraActive = false;
        private Color _defaultColor;
        private Color _currentTintColor;
        private Vector3 _baseScale;
        private Vector3 _targetBaseScale;
        private Sequence _currentSequence;
        private bool _isInitialized = false;
        private bool _forceMovingAnimation = false;
        private bool _externalMovingOverride = false;  // NOVO: Override da BattleIntroController
        private bool _shinySpawnEffectPlayed = false;
        private Tween _colorFlashTween = null;
        private Vector3 _lastTrackedPosition;      // NOVO: Tracking de posição para detecção de movimento
        private const float MOVEMENT_DETECTION_THRESHOLD = 0.01f;  // NOVO: Threshold para considerar movimento

        // Cache do UnitCombatBrain da unidade
        private Forge.Core.Logic.Handlers.UnitCombatBrain _cachedCombatBrain;
        
        #endregion

        #region Public Properties
        
        /// <summary>
        /// Only reflects _currentSequence. Flashes, punches and the evolution text timer are not
        /// counted, and a paused sequence reads false.
        /// </summary>
        public bool IsPlayingSpecialAnimation => 
            _currentSequence != null && 
            _currentSequence.IsActive() && 
            _currentSequence.IsPlaying();
        
        #endregion

        #region Unity Lifecycle
        
        private void Awake()
        {
            _animator = GetComponent<ProceduralAnimator>();
            
            // Prioridade: SpriteRenderer existente fornecido > buscar na hierarchy
            if (_existingSpriteRenderer != null)
            {
                _spriteRenderer = _existingSpriteRenderer;
            }
            else
            {
                _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }
            
            if (_unitEntity == null)
            {
                _unitEntity = GetComponentInParent<UnitEntity>();
            }

            if (_spriteRenderer != null)
            {
                // Captured from whatever renderer was chosen above. A renderer replaced later
                // updates these fields in CreateNewVisuals.
                _defaultColor = _spriteRenderer.color;
                _currentTintColor = _defaultColor;
            }

            // Every scale multiplier in this class is applied to this Awake-time local scale, so
            // later changes to the prefab's root scale become the new baseline.
            _baseScale = transform.localScale;
            _targetBaseScale = _baseScale;

            // Marca como inicializado após Awake completo
            _isInitialized = true;
            
            // Armazena posição inicial para tracking
            _lastTrackedPosition = transform.position;

            // Cache do UnitCombatBrain (buscado no parent)
            _cachedCombatBrain = GetComponentInParent<Forge.Core.Logic.Handlers.UnitCombatBrain>();
        }
        
        private void Start()
        {
            // HP Bar inicializa no Start para garantir que links estáticos já existam
            if (_healthBar != null && _unitEntity != null)
            {
                // Done in Start, not Awake, so the health bar sees the unit after every Awake has
                // run.
                _healthBar.Initialize(_unitEntity);
            }
            
            if (_unitEntity != null && _unitEntity.EvolutionData != null)
            {
                // See _lastKnownStage.
                _lastKnownStage = _unitEntity.EvolutionData.CurrentStage;
            }
        }
        
        private void Update()
        {
            if (_unitEntity == null || _animator == null) return;

            // ✅ Update só chama coisas que precisam de frame-by-frame sync
            bool isMoving = DetermineMovementAnimation();
            // Pushed every frame, so any SetMoving call made elsewhere is overwritten on the next
            // Update.
            _animator.SetMoving(isMoving);
        }
        
        #endregion
        
        #region Public API
        
        public void SetStatusTint(Color tintColor)
        {
            if (_spriteRenderer == null) return;
            
            // Half-way between the base color and the tint.
            Color blendedColor = Color.Lerp(_defaultColor, tintColor, 0.5f);
            // Not tracked. A later color flash ends on _defaultColor, so the tint does not survive
            // the next flash.
            _spriteRenderer.DOColor(blendedColor, 0.3f)
                .SetEase(Ease.OutQuad);
        }

        public void ClearStatusTint()
        {
            if (_spriteRenderer == null) return;
            
            _spriteRenderer.DOColor(_defaultColor, 0.3f)
                .SetEase(Ease.OutQuad);
        }

        public void AddDebuffIconToUI(string effectId, Sprite icon, Color color)
        {
            if (_healthBar != null)
                _healthBar.AddDebuffIcon(effectId, icon, color);
        }

        public void RemoveDebuffIconFromUI(string effectId)
        {
            if (_healthBar != null)
                _healthBar.RemoveDebuffIcon(effectId);
        }

        public void ApplyGhostEffect()
        {
            if (_spriteRenderer != null)
            {
                // Ghost color becomes the base, but any later RecalculateDefaultColor, including
                // every color flash, replaces it with the normal base color.
                _defaultColor = new Color(0.85f, 0.85f, 0.9f, 0.9f);
                _currentTintColor = _defaultColor;
                _spriteRenderer.color = _defaultColor;
            }
            
            KillCurrentSequence();
            Vector3 targetScale = _targetBaseScale;
            // Starts from zero so the pop-in scales up to the current stage's target scale.
            transform.localScale = Vector3.zero;

            Sequence seq = DOTween.Sequence();
            seq.Append(transform.DOScale(targetScale, 0.6f).SetEase(Ease.OutBack, 1.2f));
            seq.Join(transform.DOShakePosition(0.4f, 0.1f, 15, 90f, false, false));
            seq.SetLink(gameObject);

            _currentSequence = seq;

            if (VFXManager.Instance != null)
                VFXManager.Instance.PlayEvolutionEffect(transform.position, EvolutionStage.Child, ElementType.None);
        }

        public void ResetColorTint()
        {
            if (_animator != null)
            {
                // The animator is reset first, so the recalculated base color is applied after its
                // restore.
                _animator.ResetToInitial();
                _animator.ResetMomentumSpeed();
            }
            
            // Re-aplica cor base da unidade
            RecalculateDefaultColor();
        }
        #endregion

        #region Event Subscription
        
        private void OnEnable()
        {
            SubscribeToEvents();
            
            // ✅ Reaplica cor base após ressuscitar (OnEnable é chamado após SetActive(true))
            if (_spriteRenderer != null && _unitEntity != null)
            {
                // OnEnable runs after Awake, so _spriteRenderer and _unitEntity are already
                // resolved here.
                RecalculateDefaultColor();
            }

            
            // ✅ Reaplica visuais de Boss/Shiny caso a unidade tenha acabado de nascer ou resetado
            if (_unitEntity != null && _unitEntity.Stats != null)
            {
                // Boss takes precedence over shiny. A shiny boss gets boss visuals, with the shiny
                // flag passed along.
                if (_unitEntity.Stats.IsBoss || _unitEntity.IsBossRuntime)
                {
                    ApplyBossVisuals(_unitEntity.Stats, _unitEntity.IsShiny);
                }
                else if (_unitEntity.IsShiny)
                {
                    ApplyShinyVisuals(_unitEntity.Stats);
                }
            }
        }
        
        /// <summary>
        /// Calcula _defaultColor da unidade.
        /// Shiny (não boss): white. Demais: 0.85 white + 0.15 cor do elemento.
        /// Se já está em flash, atualiza apenas _defaultColor (o flash restaura ao terminar).
        /// </summary>
        private void RecalculateDefaultColor()
        {
            if (_spriteRenderer == null || _unitEntity == null) return;
            
            // Shiny non-boss units render pure white. Bosses, and all non-shiny units, get a 15%
            // element tint.
            if (_unitEntity.IsShiny && !_unitEntity.Stats.IsBoss && !_unitEntity.IsBossRuntime)
            {
                _defaultColor = Color.white;
            }
            else
            {
                Color elementTint = _unitEntity.Element != ElementType.None ? _unitEntity.Element.GetColor() : Color.white;
                // Example: an element color of pure red gives (1, 0.85, 0.85).
                _defaultColor = Color.Lerp(Color.white, elementTint, 0.15f);
            }
            
            _currentTintColor = _defaultColor;
            
            // Se NÃO está em flash, aplica imediatamente
            if (_colorFlashTween == null || !_colorFlashTween.IsActive())
            {
                _spriteRenderer.color = _defaultColor;
            }
            // Se está em flash: nada a fazer — OnKill restaurará com a cor NOVA automaticamente
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
            KillAllTweens();
        }

        private void OnDestroy()
        {
            KillAllTweens();
        }
        
        // NOVO: Detecção de movimento real via posição
        private bool DetectRealMovement()
        {
            Vector3 currentPosition = _unitEntity != null ? _unitEntity.transform.position : transform.position;
            
            // Verifica se está em movimento (posição mudou desde última frame)
            Vector3 posFlat = new Vector3(currentPosition.x, 0, currentPosition.z);
            Vector3 lastPosFlat = new Vector3(_lastTrackedPosition.x, 0, _lastTrackedPosition.z);
            float distanceMoved = Vector3.Distance(posFlat, lastPosFlat);
            _lastTrackedPosition = currentPosition;
            
            return distanceMoved > 0.02f;
        }
        
        private void SubscribeToEvents()
        {
            if (_unitEntity == null) return;
            
            _unitEntity.OnAttack += HandleAttack;
            _unitEntity.OnTakeDamage += HandleDamage;
            _unitEntity.OnDeath += HandleDeath;
            _unitEntity.OnAbilityCast += HandleCast;
            _unitEntity.OnHeal += HandleHeal;
            _unitEntity.OnAbsorption += HandleAbsorption;
            _unitEntity.OnEvolution += HandleEvolution;
            _unitEntity.OnCriticalHit += HandleCriticalHit;
            _unitEntity.OnRevive += HandleRevive;
        }
        
        private void UnsubscribeFromEvents()
        {
            if (_unitEntity == null) return;
            
            _unitEntity.OnAttack -= HandleAttack;
            _unitEntity.OnTakeDamage -= HandleDamage;
            _unitEntity.OnDeath -= HandleDeath;
            _unitEntity.OnAbilityCast -= HandleCast;
            _unitEntity.OnHeal -= HandleHeal;
            _unitEntity.OnAbsorption -= HandleAbsorption;
            _unitEntity.OnEvolution -= HandleEvolution;
            _unitEntity.OnCriticalHit -= HandleCriticalHit;
            _unitEntity.OnRevive -= HandleRevive;
        }
        
        #endregion
        
        #region Event Handlers
        
        private void HandleRevive()
        {
            if (_animator != null)
            {
                _animator.ResetToInitial();
            }
        }

        private void HandleAttack()
        {
            if (_animator == null) return;

            // Direção para alvo
            Vector3 direction = Vector3.forward;
            if (_unitEntity != null && _unitEntity.CurrentTarget != null)
            {
                // Not flattened, so height differences tilt the direction. If the target sits
                // exactly on this position, normalizing yields a zero vector.
                direction = (_unitEntity.CurrentTarget.transform.position - transform.position).normalized;
            }

            // Escalona velocidade da animação de ataque pelo modificador de velocidade
            float attackTimeScale = 1f;
            if (_unitEntity != null)
            {
                float speedMod = StatModifierCalculator.GetSpeedModifier(_unitEntity);
                // Floored at 0.1 so a large negative modifier cannot freeze or reverse the
                // animation. Example: a modifier of 0.25 gives 1.25; -0.95 gives 0.1.
                attackTimeScale = Mathf.Max(0.1f, 1f + speedMod);
            }

            _animator.PlayAttack(direction, attackTimeScale);
        }

        private void HandleCast()
        {
            // Calcula ataque baseado na velocidade
            float attackTimeScale = 1f;
            if (_unitEntity != null)
            {
                float speedMod = StatModifierCalculator.GetSpeedModifier(_unitEntity);
                // Unificado: Atk Speed também afeta o multiplicador de tempo da animação
                attackTimeScale = Mathf.Max(0.1f, 1f + speedMod);
            }
            
            // Uses the PlayAttack overload without a direction.
            _animator?.PlayAttack(attackTimeScale);
            // Impact VFX when casting - configurable via VFXManager
            if (VFXManager.Instance != null)
            {
                VFXManager.Instance.PlayHitEffect(transform.position);
            }
            
            // Cast flash mais visível com elemento
            if (_unitEntity != null && _unitEntity.Element != ElementType.None)
            {
                Color elemColor = _unitEntity.Element.GetColor();
                PlayColorFlash(elemColor, 0.12f);
            }
        }
        
        private void HandleDamage(float amount, GameObject attackerObj, bool isSuperEffective = false)
        {
            UnitEntity attacker = attackerObj != null ? attackerObj.GetComponent<UnitEntity>() : null;
            
            // ✅ Guard: não processa eventos de dano antes da inicialização completa
            if (!_isInitialized) return;
            
            // Calcula proporção do dano em relação à vida máxima
            float currentMaxHealth = (_unitEntity != null && _unitEntity.Stats != null)
                ? _unitEntity.Stats.MaxHealth
                : 100f;
            
            // Fraction of max health lost in this hit. Example with MaxHealth 200: 60 gives 0.3
            // (massive), 40 gives 0.2 (heavy), 20 gives 0.1 (light).
            float hitRatio = amount / currentMaxHealth;
            
            // Anima recebimento
            _animator?.PlayHit(attacker != null ? attacker.transform.position : (Vector3?)null);
            
            // Flash vermelho
            PlayColorFlash(Color.red, 0.05f);
            
            // FloatingText para dano recebido
            if (FloatingTextManager.Instance != null)
            {
                Vector3 textPos = Vector3.up + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.2f);
                if (isSuperEffective)
                {
                    FloatingTextManager.Instance.SpawnSuperEffectiveDamage(amount, transform.position + textPos);
                }
                else
                {
                    FloatingTextManager.Instance.SpawnDamage(amount, transform.position + textPos);
                }
            }
            
            // VFX de hit ao receber dano — posicionado um pouco acima da base da unidade
            if (VFXManager.Instance != null)
            {
                Vector3 hitPos = transform.position + Vector3.up * 0.5f;
                VFXManager.Instance.PlayHitEffect(hitPos);
            }
            
            // Camera Shake (CameraJuice)
            // Scale de trauma proporcional ao dano (pequeno ataques = shakes leves)
            if (CameraJuice.Instance != null)
            {
                float traumaAmount;
                // The massive cutoff is fixed at 25% here, unlike the heavy cutoff, which comes
                // from the Inspector.
                if (hitRatio > 0.25f)
                {
                    traumaAmount = _massiveHitTrauma;  // 0.25f - hit muito forte
                }
                else if (hitRatio > _heavyHitThreshold)  // usa SerializeField 0.15f
                {
                    traumaAmount = _heavyHitTrauma;    // 0.15f - hit pesado
                }
                else
                {
                    traumaAmount = _lightHitTrauma;    // 0.08f - hit normal
                }
                
                CameraJuice.Instance.AddTrauma(traumaAmount);
            }
            
            // Low HP pulse
            float healthPercent = _unitEntity != null ? _unitEntity.GetHealthPercentage() : 1f;
            // Strictly above zero, so a hit that kills gets no pulse. The pulse starts a new flash
            // and therefore replaces the red hit flash started above.
            if (healthPercent < 0.25f && healthPercent > 0f)
            {
                PlayLowHealthPulse();
            }
        }
        
        private void HandleHeal(float amount)
        {
            // Efeito de cura visual
            PlayColorFlash(Color.green, 0.08f);
            
            // FloatingText ao curar
            if (FloatingTextManager.Instance != null)
            {
                FloatingTextManager.Instance.SpawnHeal(amount, transform.position + Vector3.up);
            }
        }
        
        private void HandleDeath()
        {
            // ✅ Shake de morte
            if (CameraJuice.Instance != null)
                CameraJuice.Instance.AddTrauma(0.35f);
                
            _animator?.PlayDeath();
            _animator?.ResetMomentumSpeed();
            
            // Death VFX via VFXManager
            if (VFXManager.Instance != null)
            {
                VFXManager.Instance.PlayHitEffect(transform.position);
            }
        }
        
        /// <summary>
        /// Handles critical hit visual feedback - flash dourado + shake forte.
        /// </summary>
        private void HandleCriticalHit(bool isCrit)
        {
            if (isCrit)
            {
                // Dourado/amarelo = critical hit!
                PlayColorFlash(Color.yellow, 0.08f);

                // FloatingText de crit (dourado, bigger)
                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnCritText(
                        transform.position + Vector3.up * 1.5f);
                }
                
                // Camera shake de crit
                if (CameraJuice.Instance != null)
                {
                    CameraJuice.Instance.AddTrauma(0.2f);
                }
            }
            else
            {
                // Cyan = dodge
                PlayColorFlash(Color.cyan, 0.06f);

                // FloatingText de dodge (ciano)
                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnDodgeText(
                        transform.position + Vector3.up);
                }
            }
        }
        
        private void HandleAbsorption(UnitEntity absorbed)
        {
            if (!_isInitialized) return;
            
            // 1. Mata sequência atual para garantir impacto imediato
            KillCurrentSequence();

            // 2. Partículas de absorção
            if (absorbed != null && VFXManager.Instance != null)
            {
                Vector3 fromPos = absorbed.transform.position + Vector3.up;
                Vector3 toPos = transform.position + Vector3.up;
                VFXManager.Instance.PlayAbsorptionParticles(fromPos, toPos, absorbed.Element);
            }
            
            // 3. Flash de cor do elemento absorvido
            ElementType element = absorbed?.Element ?? ElementType.None;
            if (element != ElementType.None)
            {
                Color elemColor = element.GetColor();
                PlayColorFlash(elemColor, 0.1f);
            }
            
            // 4. SEQUÊNCIA COMPLETA: bonus fica PERMANENTE
            // Pulse: expande → encolhe → recupera bonus
            Sequence seq = DOTween.Sequence();
            
            // Atualiza target ANTES do punch (garante recuperação correta)
            _targetBaseScale = _baseScale * GetTargetScaleMultiplier();
            
            Vector3 normalScale = _targetBaseScale;
            // Example: a target of 1.2 with the default pulse of 1.25 peaks at 1.5.
            Vector3 punchScale = normalScale * _absorptionPulseScale;
            
            // Expande rapidamente
            seq.Append(transform.DOScale(punchScale, 0.15f).SetEase(Ease.OutBack, 1.2f));
            
            // Shake durante expansão
            seq.Join(transform.DOShakePosition(0.12f, 0.05f, 10, 90f, false, true));
            
            // Volta para escala NORMAL atualizada
            seq.Append(transform.DOScale(normalScale, 0.2f).SetEase(Ease.OutElastic, 0.5f, 0.2f));
            seq.SetLink(gameObject);
            
            // Limpa o Hover Outline incondicionalmente ao FINAL do efeito de PoP
            seq.OnComplete(() => 
            {
                ClearHoverAura();

                // Limpa também o hover do controller de interação da unidade
                if (_unitEntity != null)
                {
                    var interaction = _unitEntity.GetComponent<Forge.Core.Interaction.UnitInteractionController>();
                    if (interaction != null)
                    {
                        interaction.ForceClearHover();
                    }
                }
                
                if (BenchManager.Instance != null)
                {
                    BenchManager.Instance.HideMergeHighlight();
                }
                if (Forge.Core.Systems.CardMergeController.Instance != null)
                {
                    Forge.Core.Systems.CardMergeController.Instance.ClearHover();
                }
            });

            _currentSequence = seq;
        }
        
        private void HandleEvolution(EvolutionStage newStage)
        {
            if (!_isInitialized) return;
            
            // Store the new stage before branching so both the silent path and the animated path
            // leave the snapshot current.
            EvolutionStage prevStage = _lastKnownStage;
            _lastKnownStage = newStage;
                
            // Downgrade silencioso: load de save ou re-spawn com estágio já avançado.
            // Atualiza scale/cor e sai sem disparar VFX.
            if (newStage <= prevStage)
            {
                _targetBaseScale = _baseScale * GetTargetScaleMultiplier();
                RecalculateDefaultColor();
                return;
            }
            
            KillCurrentSequence();
            // Kills every tween on this transform, including shakes and punches not held in
            // _currentSequence, so none of them fight the evolution scale sequence.
            transform.DOKill();
                
            // Camera shake + zoom
            if (CameraJuice.Instance != null)
            {
                CameraJuice.Instance.AddTrauma(0.25f);
                CameraJuice.Instance.ZoomToTarget(transform, 1.3f, 0.5f);
            }
            
            // The shrink and pop are sized from the unscaled baseline, not _targetBaseScale. Only
            // the final step lands on the new stage's scale.
            Vector3 baseScale = _baseScale;
            // Captured because the shake moves localPosition. OnComplete puts it back, but only if
            // the sequence completes; a Kill(false) skips that restore.
            Vector3 originalPos = transform.localPosition;
            
            // Atualiza target com o novo estágio
            _targetBaseScale = _baseScale * GetTargetScaleMultiplier();
            
            Sequence seq = DOTween.Sequence();
            seq.Append(transform.DOScale(baseScale * 0.75f, 0.4f).SetEase(Ease.InQuad));
            seq.Join(transform.DOShakePosition(0.5f, 0.06f, 15, 90, false, true));
            seq.Append(transform.DOScale(baseScale * 1.8f, 0.1f).SetEase(Ease.OutExpo));
            // The color is switched inside the white flash, at peak scale, so the tint change is
            // hidden by the pulse.
            seq.AppendCallback(() => {
                // Atualiza cor APÓS o impacto visual (cobre o pulso)
                RecalculateDefaultColor();
                PlayColorFlash(Color.white, 0.12f); 
            });
            // Volta ao tamanho do novo estado escalonado
            seq.Append(transform.DOScale(_targetBaseScale, 0.3f).SetEase(Ease.OutElastic, 0.4f, 0.15f));
            seq.OnComplete(() => { 
                transform.localPosition = originalPos; 
                RecalculateDefaultColor();
            });
            seq.SetLink(gameObject);
            
            _currentSequence = seq;
            
            if (VFXManager.Instance != null)
            {
                VFXManager.Instance.PlayEvolutionEffect(transform.position, newStage, _unitEntity?.Element ?? ElementType.None);
            }
            
            // EVOLUTION TEXT
            DOVirtual.DelayedCall(0.6f, () => {
                if (FloatingTextManager.Instance != null)
                {
                    string text = (newStage == EvolutionStage.Mega) ? "★ MEGA ★" : "EVOLUTION!";
                    FloatingTextManager.Instance.SpawnEvolutionText(transform.position + Vector3.up * 2f, text, newStage);
                }
            }).SetLink(gameObject);
        }
        
        #endregion
        
        #region Special Effects
        
        /// <summary>
        /// Efeito de consumo com pulse positivo (elemento).
        /// </summary>
        public void PlayConsumableEffect(ElementType element)
        {
            KillCurrentSequence();
            _targetBaseScale = _baseScale * GetTargetScaleMultiplier();
            
            Sequence seq = DOTween.Sequence();
            
            Color elementColor = element.GetColor();
            
            // Flash do elemento
            seq.Append(_spriteRenderer.DOColor(elementColor, 0.2f));
            seq.Join(transform.DOScale(_targetBaseScale * 1.3f, 0.2f).SetEase(Ease.OutBack));
            
            // Efeito de partículas via VFXManager
            seq.AppendCallback(() => {
                if (VFXManager.Instance != null)
                {
                    VFXManager.Instance.PlayAbsorptionParticles(transform.position + Vector3.up * 2f, transform.position, element);
                }
            });
            
            seq.AppendInterval(0.1f);
            seq.Append(_spriteRenderer.DOColor(_defaultColor, 0.2f));
            seq.Join(transform.DOScale(_targetBaseScale, 0.2f).SetEase(Ease.InQuad));
            
            _currentSequence = seq;
        }

        public void LoadVisualsFromStats(UnitStatsSO stats)
        {
            if (stats == null) return;

            // The animator's pivot, when present, holds the visual children. Otherwise the visuals
            // live under this transform.
            Transform visualParent = _animator != null ? _animator.VisualPivot : transform;
            if (visualParent == null) visualParent = transform;

            // Prepara contêiner para troca de visual
            if (_animator != null)
            {
                _animator.PrepareForEvolution();
            }

            // Modo Manual Animator Direto
            if (_existingSpriteRenderer != null)
            {
                if (stats.UnitSprite != null)
                {
                    _existingSpriteRenderer.sprite = stats.UnitSprite;
                }

                // A renderer directly under the pivot is scaled itself. Otherwise the whole pivot
                // is scaled so nested renderers follow.
                if (_existingSpriteRenderer.transform.parent == visualParent)
                {
                    _existingSpriteRenderer.transform.localScale = Vector3.one * stats.VisualScale;
                }
                else
                {
                    visualParent.localScale = Vector3.one * stats.VisualScale;
                }

                // Atualiza cor base
                RecalculateDefaultColor();

                // Re-seta valores de referência para o novo visual (indispensável!)
                if (_animator != null)
                {
                    // Must follow the sprite, scale and color changes so the animator's reset
                    // values describe the new visual, not the old one.
                    _animator.RefreshInitialValues();
                }

                ApplyCosmetics();
                // Runs last so the transform scale reflects the stage and absorptions of the newly
                // loaded stats.
                RefreshVisualScaleImmediate();
                return;
            }

            // Modo Dinâmico: limpa todos os children do pivô e instancia novo
            for (int i = visualParent.childCount - 1; i >= 0; i--)
            {
                Transform child = visualParent.GetChild(i);
                Destroy(child.gameObject);
            }

            CreateNewVisuals(stats, visualParent);

            ApplyCosmetics();
            RefreshVisualScaleImmediate();
        }

        /// <summary>
        /// Calcula o multiplicador-alvo de escala combinando estágio + absorções.
        /// Feature "Célula Cíclica" — cada Baby que a unidade come a torna visivelmente maior.
        /// </summary>
        private float GetTargetScaleMultiplier()
        {
            // Example: with (int)CurrentStage of 3, the index is 2 and stageScale is 1.24. With 5
            // absorptions, absorptionScale is 1.15. With a custom value of 1, the result is about
            // 1.426. Stage values of 0 or below clamp to index 0.
            if (_unitEntity == null) return 1f;
            int currentLevelIndex = (int)_unitEntity.CurrentStage - 1;
            if (currentLevelIndex < 0) currentLevelIndex = 0;
            float stageScale = 1f + (currentLevelIndex * 0.12f);

            // Bônus por absorções (cap +30% em 10 absorções)
            int absorbs = _unitEntity.EvolutionData != null ? _unitEntity.EvolutionData.TotalAbsorptions : 0;
            // Each absorption adds 3%. The bonus caps at +30%, reached at 10 absorptions, so
            // further absorptions do not grow the unit.
            float absorptionScale = 1f + Mathf.Min(absorbs * 0.03f, 0.3f);

            // Multiplicador de escala customizado da unidade
            float custom = _unitEntity.CustomScaleMultiplier;

            return stageScale * absorptionScale * custom;
        }

        /// <summary>
        /// Atualiza a escala SEM animação.
        /// Reseta escala para baseline imediata (sem DOScale).
        /// </summary>
        public void RefreshVisualScaleImmediate()
        {
            _targetBaseScale = _baseScale * GetTargetScaleMultiplier();
            transform.localScale = _targetBaseScale;
        }

        // LoadVisualsFromStats auxiliar para instanciamento novo
        private void CreateNewVisuals(UnitStatsSO stats, Transform visualParent)
        {
            GameObject newVisual = null;

            // Cria ModelPrefab OU SpriteRenderer puro (Unified System)
            if (stats.ModelPrefab != null)
            {
                newVisual = Instantiate(stats.ModelPrefab, visualParent);
                SpriteRenderer modelSr = newVisual.GetComponentInChildren<SpriteRenderer>();
                if (modelSr != null)
                {
                    _spriteRenderer = modelSr; // Refresh pointer
                    _defaultColor = _spriteRenderer.color;
                    _currentTintColor = _defaultColor;
                }
            }
            else if (stats.UnitSprite != null)
            {
                GameObject spriteObj = new GameObject("SpriteVisual_Auto");
                // Anexa AO VISUAL PARENT (pivô), não á raiz da unidade
                spriteObj.transform.SetParent(visualParent);
                spriteObj.transform.localPosition = Vector3.zero;
                
                var sr = spriteObj.AddComponent<SpriteRenderer>();
                sr.sprite = stats.UnitSprite;
                _spriteRenderer = sr; // Refresh pointer
                spriteObj.AddComponent<Forge.View.Utils.Billboard>();
                newVisual = spriteObj;

                if (_spriteRenderer != null)
                {
                    _defaultColor = _spriteRenderer.color;
                    _currentTintColor = _defaultColor;
                }
            }

            if (newVisual != null)
            {
                newVisual.transform.localScale = Vector3.one * stats.VisualScale;
                // Zera o offset local para não acumular deslocamento a cada troca de visual
                newVisual.transform.localPosition = Vector3.zero; 
                newVisual.transform.localRotation = Quaternion.identity;
                
                // Auto Health Bar Discovery (Fetch Bar/Icons from dynamic mesh)
                HealthBarUI bar = newVisual.GetComponentInChildren<HealthBarUI>();
                if (bar != null)
                {
                    if (_healthBar != null && _healthBar != bar)
                    {
                        Canvas oldCanvas = _healthBar.GetComponentInParent<Canvas>();
                        // Only a canvas parented directly to this transform is destroyed; a canvas
                        // nested elsewhere is left alone.
                        if (oldCanvas != null && oldCanvas.transform.parent == transform)
                        {
                            Destroy(oldCanvas.gameObject);
                        }
                    }
                    _healthBar = bar;
                    
                    // Reaproveita a instância do prefab (sem Destroy/Instantiate) e move o Canvas para a raiz da unidade
                    Canvas prefabCanvas = bar.GetComponentInParent<Canvas>();
                    if (prefabCanvas != null)
                    {
                        Transform canvasTransform = prefabCanvas.transform;
                        
                        // Moved to the unit root so the bar is no longer scaled by VisualScale or
                        // the pivot's animation.
                        canvasTransform.SetParent(transform);
                        canvasTransform.localScale = Vector3.one;    // ✅ sincronizado
                        canvasTransform.localRotation = Quaternion.identity;
                    }
                    
                    if (_unitEntity != null) _healthBar.Initialize(_unitEntity);
                }
            }
            
            // Re-seta valores de referência para o novo visual (após evolução)
            if (_animator != null)
            {
                // Runs in both branches and also when no visual was created, so the animator
                // always rebases on the current pivot contents.
                _animator.RefreshInitialValues();
            }
        }

        
        /// <summary>
        /// Aplica as cosméticas equipadas na unidade visual.
        /// </summary>
        private void ApplyCosmetics()
        {
            if (_unitEntity == null || _spriteRenderer == null) return;
            
            var cosmeticManager = CosmeticManager.Instance;
            if (cosmeticManager == null) return;
            
            // 1. Limpa acessórios antigos (filhos do SpriteRenderer que começam com "Cosmetic_")
            for (int i = _spriteRenderer.transform.childCount - 1; i >= 0; i--)
            {
                var child = _spriteRenderer.transform.GetChild(i);
                // Cleanup matches on the name prefix given to each accessory below. Renaming the
                // created objects would leave old accessories in place.
                if (child.name.StartsWith("Cosmetic_"))
                {
                    Destroy(child.gameObject);
                }
            }
            
            // 2. Coleta cosméticas equipadas
            List<CosmeticSO> equippedVisuals = new List<CosmeticSO>();
            
            // Se é unidade do jogador (Team.Player), usa as equipadas no CosmeticManager
            if (_unitEntity.Team == Team.Player)
            {
                // Player units show the globally equipped set. Other units carry their own list in
                // EquippedCosmeticId.
                equippedVisuals = cosmeticManager.GetAllEquippedCosmetics();
            }
            // Caso contrário, usa os IDs guardados na UnitEntity
            else if (!string.IsNullOrEmpty(_unitEntity.EquippedCosmeticId))
            {
                // Comma-separated without trimming, so "a, b" looks up " b". Ids that are not
                // found are skipped.
                string[] ids = _unitEntity.EquippedCosmeticId.Split(',');
                foreach (string cosmeticId in ids)
                {
                    CosmeticSO data = cosmeticManager.GetCosmeticById(cosmeticId);
                    if (data != null)
                    {
                        equippedVisuals.Add(data);
                    }
                }
            }
            
            // 3. Instancia cosméticas equipadas
            foreach (CosmeticSO cos in equippedVisuals)
            {
                // Only Face cosmetics that have a sprite are instantiated; other types in the list
                // are ignored.
                if (cos.Type == CosmeticType.Face && cos.CosmeticSprite != null)
                {
                    // Cria um objeto filho independente para o acessório
                    GameObject cosObj = new GameObject("Cosmetic_" + cos.CosmeticId);
                    cosObj.transform.SetParent(_spriteRenderer.transform); // Child of character sprite for billboard sync
                    
                    // Configura o SpriteRenderer do cosmético.
                    // IMPORTANTE: NÃO adicionamos o componente Billboard aqui — o DynamicSpriteSorter
                    // (atualizado mais abaixo) cuida da rotação de toda a hierarquia do sprite.
                    var cosRenderer = cosObj.AddComponent<SpriteRenderer>();
                    cosRenderer.sprite = cos.CosmeticSprite;
                    
                    // Ordenação de renderização (1 camada acima do corpo principal do personagem)
                    cosRenderer.sortingOrder = _spriteRenderer.sortingOrder + 1;

                    // ✅ SOCKET: O acessório gruda na cabeça do personagem usando o offset da cabeça
                    CosmeticStageSettings stageSettings = cos.GetSettingsForStage(_unitEntity.CurrentStage);

                    float finalX = _unitEntity.Stats.HeadSocketOffset.x + stageSettings.Offset.x;
                    if (_spriteRenderer.flipX) 
                    {
                        // Mirrors the socket horizontally with the body. The flip is read once at
                        // creation, so a later flipX change does not move existing accessories.
                        finalX = -finalX; // Espelha o posicionamento horizontal junto com o corpo
                    }
                    float finalY = _unitEntity.Stats.HeadSocketOffset.y + stageSettings.Offset.y;

                    // A small negative local z places the accessory slightly toward the viewer
                    // relative to the body.
                    cosObj.transform.localPosition = new Vector3(finalX, finalY, -0.01f);
                    cosObj.transform.localScale = Vector3.one * stageSettings.ScaleMultiplier;
                    cosObj.transform.localRotation = Quaternion.identity;

                    // ✅ Propaga o flipX do pai
                    cosRenderer.flipX = _spriteRenderer.flipX;
                }
            }

            // ✅ Força o DynamicSpriteSorter a revalidar a lista de renderers cacheada,
            // incluindo os cosméticos recém-instanciados.
            var sorter = this.GetComponentInChildren<Forge.View.TwoD.DynamicSpriteSorter>();
            if (sorter != null)
            {
                sorter.RefreshRenderers();
            }
        }





        public void ApplyShinyVisuals(UnitStatsSO stats)
        {
            if (_spriteRenderer == null || stats == null) return;

            // Configura o material para Shiny
            ShinyVisualsUtility.ConfigureShinyMaterial(_spriteRenderer.material, stats);
            
            // Atualiza o material original do ProceduralAnimator para não sobrescrevê-lo ao resetar
            if (_animator != null)
            {
                // Without this, the animator's reset would swap the original material back and
                // drop the shiny setup.
                _animator.UpdateOriginalMaterial(_spriteRenderer.material);
            }

            // Dispara o efeito de spawn shiny uma única vez
            if (!_shinySpawnEffectPlayed)
            {
                _shinySpawnEffectPlayed = true;
                PlayShinySpawnEffect();
            }
        }

        public void ResetShinySpawnFlag()
        {
            _shinySpawnEffectPlayed = false;
        }

        /// <summary>
        /// Aplica os visuais do Boss no material: escurecimento e aura pulsante.
        /// </summary>
        public void ApplyBossVisuals(UnitStatsSO stats, bool isShiny)
        {
            if (_spriteRenderer == null || stats == null) return;

            var mat = _spriteRenderer.material;

            mat.SetFloat("_IsBoss", 1f);
            mat.SetFloat("_BossDarken", 0.55f);

            // Aura: glow interno + auras externas pulsantes
            mat.SetFloat("_UseAura", 1f);
            mat.SetColor("_AuraOuterColor", new Color(0.25f, 0f, 0.45f, 1f));
            mat.SetColor("_AuraOuterColor2", new Color(0f, 0.15f, 0.5f, 1f));
            mat.SetColor("_AuraInnerColor", new Color(0.5f, 0.6f, 1f, 1f) * 1.2f);
            mat.SetFloat("_InnerAuraWidth", 0.2f);
            mat.SetFloat("_AuraThickness", 0.045f);
            mat.SetFloat("_FlowSpeed", 5f);
            mat.SetFloat("_FlameSharpness", 45f);

            if (_animator != null)
            {
                // Same reason as in ApplyShinyVisuals: the animator's reset must restore the boss
                // material, not the plain one.
                _animator.UpdateOriginalMaterial(mat);
            }
        }
        #region Hover Interaction Feedback
        
        public void SetHoverAura(bool active, bool isValidMerge = true)
        {
            if (_spriteRenderer == null) return;

            Material mat = _spriteRenderer.material;

            // ✅ BOSS: NÃO sobrescrever aura
            if (_unitEntity != null && (_unitEntity.Stats.IsBoss || _unitEntity.IsBossRuntime))
            {
                return;
            }


            if (active)
            {
                mat.SetFloat("_UseAura", 1f);
                
                // Branco sólido para Merge Válido; Vermelho para Falha
                Color auraCol = isValidMerge ? Color.white : new Color(1f, 0.3f, 0.3f, 1f);
                mat.SetColor("_AuraOuterColor", auraCol);
                mat.SetColor("_AuraOuterColor2", auraCol);
                mat.SetColor("_AuraInnerColor", auraCol);
                
                // Parâmetros da aura de hover (inner width 0.3, thickness 0.02, speed 3, sharpness 20)
                mat.SetFloat("_InnerAuraWidth", 0.3f);
                mat.SetFloat("_AuraThickness", 0.02f);
                mat.SetFloat("_FlowSpeed", 3f);
                mat.SetFloat("_FlameSharpness", 20f);
            }
            else
            {
                ClearHoverAura();
            }
        }


        public void ClearHoverAura()
        {
            if (_spriteRenderer == null) return;
            
            // ✅ BOSS: Não limpar aura — é permanente
            if (_unitEntity == null || (!_unitEntity.Stats.IsBoss && !_unitEntity.IsBossRuntime))
                _spriteRenderer.material.SetFloat("_UseAura", 0f);

            // Limpa também a aura de todos os renderers filhos que suportam a propriedade
            foreach (var renderer in GetComponentsInChildren<Renderer>())
            {
                // Reading renderer.material instantiates a per-renderer material for each child
                // renderer visited.
                if (renderer != null && renderer.material != null && renderer.material.HasProperty("_UseAura"))
                {
                    if (_unitEntity == null || (!_unitEntity.Stats.IsBoss && !_unitEntity.IsBossRuntime)) 
                        renderer.material.SetFloat("_UseAura", 0f);
                }
            }
        }

        
        #endregion
        
        #region Visual Effects Helpers
        
        private void PlayColorFlash(Color color, float duration)
        {
            if (_spriteRenderer == null) return;
            // Killing the previous flash fires its OnKill, which restores the base color right
            // away. The new flash therefore starts from the base color, not from a mid-flash
            // color.
            _colorFlashTween?.Kill();
            // Recalcula a cor base antes do flash
            RecalculateDefaultColor();
            // Flash → OnKill restaura com _defaultColor
            _colorFlashTween = _spriteRenderer.DOColor(color, duration * 0.3f)
                .SetLoops(2, LoopType.Yoyo)
                .SetEase(Ease.OutQuad)
                .OnKill(() => { if (_spriteRenderer != null) RecalculateDefaultColor(); })
                .SetLink(gameObject);
        }
        
        private void PlayLowHealthPulse()
        {
            if (_spriteRenderer == null) return;
            // Pulse vermelho de baixa vida — HP <25% do MaxHealth
            Color lowHealthColor = Color.Lerp(_defaultColor, Color.red, 0.3f);
            PlayColorFlash(lowHealthColor, 0.2f);
        }
        
        private void PlayShinySpawnEffect()
        {
            // The Unity null check catches a destroyed component, not just a null reference.
            if (this == null || transform == null) return;

            // 1. Cria Ring (Faixa de Iluminação Circular) na base da unidade, expandindo para o exterior
            Color shinyTint = new Color(1f, 0.95f, 0.4f, 1f);
            Vector3 basePos = transform.position + Vector3.up * 0.1f;
            GameObject ring = new GameObject("ShinySubtleRing");
            // The ring is a separate root object, so it stays at the spawn spot while the unit
            // moves.
            ring.transform.position = basePos;
            
            LineRenderer line = ring.AddComponent<LineRenderer>();
            line.positionCount = 40;
            line.loop = true;
            line.useWorldSpace = false;
            line.startWidth = 0.03f;
            line.endWidth = 0.03f;
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.material.color = shinyTint;
            
            for(int i = 0; i < 40; i++)
            {
                // 40 points at 9 degrees each form a unit circle. The scale tween grows it to
                // radius 1.2 while the alpha fades from 1 to 0.
                float angle = i * 360f / 40 * Mathf.Deg2Rad;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)));
            }

            ring.transform.localScale = Vector3.zero;
            
            Sequence seq = DOTween.Sequence();
            seq.Append(ring.transform.DOScale(Vector3.one * 1.2f, 0.4f).SetEase(Ease.OutQuad));
            seq.Join(DOVirtual.Float(1f, 0f, 0.4f, (float v) => { 
                if (line != null) {
                    Color c = line.material.color; 
                    c.a = v; 
                    line.material.color = c; 
                } 
            }));
            // The ring and its material are destroyed only when this sequence completes. It has no
            // SetLink, so it runs on even if the unit is destroyed.
            seq.OnComplete(() => Destroy(ring));

            // 2. Punch de escala e pequeno sparkle
            transform.DOPunchScale(Vector3.one * 0.08f, 0.4f, 3, 0.5f);

            if (_unitEntity != null)
            {
                _unitEntity.PlayShinyPlacementFeedback(transform.position);
            }
        }
        #endregion

        
        private void KillCurrentSequence()
        {
            if (_currentSequence != null && _currentSequence.IsActive())
            {
                // Kill(false) does not jump to the end state or fire OnComplete; the transform
                // stays wherever the tween left it.
                _currentSequence.Kill(false);
            }
            // Cleared even when the sequence already ended, so IsPlayingSpecialAnimation reads
            // false afterwards.
            _currentSequence = null;
        }
        
        private void KillAllTweens()
        {
            KillCurrentSequence();
            _colorFlashTween?.Kill(false);
            // DOKill on the transform stops scale, shake and punch tweens aimed at it. Color
            // tweens target the renderer and are not affected.
            transform.DOKill();
        }

        
        #region Force Movement from External Systems
        
        // NOVO: Permite externos (BattleIntroController) forçarem animação de movimento
        public void SetForceMoving(bool moving)
        {
            // The override persists until ReleaseMovingOverride; a later SetForceMoving(false)
            // still keeps automatic detection off.
            _externalMovingOverride = true;
            _forceMovingAnimation = moving;
            
            // Aplica imediatamente ao animator para evitar atraso
            if (_animator != null)
            {
                _animator.SetMoving(moving);
            }
        }
        
        // NOVO: Libera controle para detecção automática
        public void ReleaseMovingOverride()
        {
            // Both flags cleared; the next Update recomputes movement from game phase and combat
            // state.
            _externalMovingOverride = false;
            _forceMovingAnimation = false;
        }
        
        /// <summary>
        /// Configura a velocidade da animação de movimento baseada no Momentum.
        /// </summary>
        public void SetMomentumAnimationSpeed(float multiplier)
        {
            _animator?.SetMomentumAnimationSpeed(multiplier);
        }
        
        // Determina estado de movimento com base na fase do jogo e no estado de combate
        private bool DetermineMovementAnimation()
        {
            // Se override externo (BattleIntroController), usa ele
            if (_externalMovingOverride)
            {
                return _forceMovingAnimation;
            }
            
            // Detecta fase atual do jogo
            var currentPhase = Forge.Core.Enums.GamePhase.None;
            if (Forge.Core.Systems.GameLoopManager.Instance != null)
            {
                currentPhase = Forge.Core.Systems.GameLoopManager.Instance.CurrentPhase;
            }
            
            // Fora de combate: Idle
            if (currentPhase != Forge.Core.Enums.GamePhase.BattleIntro && currentPhase != Forge.Core.Enums.GamePhase.Combat)
            {
                // The baseline is kept in sync in every branch, so a position-based check starting
                // later does not see accumulated travel as one jump.
                if (_unitEntity != null)
                    _lastTrackedPosition = _unitEntity.transform.position; // Sync baseline
                return false;
            }
            
            // Durante Combate Ativo: usa o estado de movimento da unidade
            if (currentPhase == Forge.Core.Enums.GamePhase.Combat)
            {
                if (_unitEntity != null) _lastTrackedPosition = _unitEntity.transform.position;
                
                if (_cachedCombatBrain != null)
                {
                    var ms = _cachedCombatBrain.MovementState;
                    // These brain states count as standing still even if the unit's IsMoving flag
                    // is set.
                    if (ms == Forge.Core.Enums.UnitMovementState.LockedIn ||
                        ms == Forge.Core.Enums.UnitMovementState.Disengaging ||
                        ms == Forge.Core.Enums.UnitMovementState.Casting)
                    {
                        return false; // ✅ Idle: travado, desengajando ou conjurando
                    }
                }
                
                if (_unitEntity != null)
                {
                    // Atacando: Idle; caso contrário segue o estado de movimento da unidade
                    if (_unitEntity.CombatHandler != null && _unitEntity.CombatHandler.IsAttacking) return false;
                    return _unitEntity.IsMoving;
                }
                return false;
            }
            
            return false;
        }
        
        #endregion
        /// <summary>
        /// Snapshot of the last stage seen, compared by HandleEvolution. Start overwrites it from
        /// EvolutionData, so a unit spawned at an advanced stage does not treat its first evolution
        /// event as an upgrade from Baby.
        /// </summary>
        private Forge.Core.Enums.EvolutionStage _lastKnownStage = Forge.Core.Enums.EvolutionStage.Baby;
        #endregion
    }
}
