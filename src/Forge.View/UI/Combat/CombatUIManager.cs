using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Logic;
using Forge.Core.Settings;

namespace Forge.View.UI.Combat
{
    /// <summary>
    /// Gerenciador da UI de combate: Timer e Controle de Velocidade.
    /// 
    /// HIERARQUIA SUGERIDA:
    /// Canvas_Combat
    /// ├── TimerContainer
    /// │   ├── TimerText (TMP) ← _timerText
    /// │   └── TimerBackground (Image) ← _timerBackground
    /// │
    /// └── SpeedContainer (canto superior esquerdo)
    ///     ├── SpeedButton (Button) ← _speedButton
    ///     │   ├── SpeedIcon (Image) ← _speedIcon
    ///     │   └── SpeedText (TMP) ← _speedText
    ///     └── SpeedButtonBackground (Image) ← _speedButtonBackground
    /// </summary>
    public class CombatUIManager : MonoBehaviour
    {
        // ═══════════════════════════════════════════════════════════════
        // TIMER REFERENCES
        // ═══════════════════════════════════════════════════════════════

        [Header("═══ TIMER ═══")]
        [SerializeField] private TextMeshProUGUI _timerText;
        [SerializeField] private Image _timerBackground;
        
        [SerializeField] private Color _timerNormalColor = new Color(0.9f, 0.9f, 0.9f);
        [SerializeField] private Color _timerLongFightColor = new Color(1f, 0.7f, 0.3f);
        [SerializeField] private float _longFightThreshold = 45f;
        
        // ═══════════════════════════════════════════════════════════════
        // SPEED CONTROL REFERENCES
        // ═══════════════════════════════════════════════════════════════

        [Header("═══ SPEED CONTROL ═══")]
        [SerializeField] private Button _speedButton;
        [SerializeField] private TextMeshProUGUI _speedText;
        [SerializeField] private Image _speedIcon;
        [SerializeField] private Image _speedButtonBackground;

        [Header("═══ SPEED SETTINGS ═══")]
        [SerializeField] private float[] _speedMultipliers = new float[] { 1f, 1.5f, 2f, 3f };
        [SerializeField] private string[] _speedLabels = new string[] { "1×", "1.5×", "2×", "3×" };
        [SerializeField] private Color[] _speedColors = new Color[]
        {
            new Color(0.85f, 0.85f, 0.85f),
            new Color(0.95f, 0.85f, 0.3f),
            new Color(1f, 0.6f, 0.2f),
            new Color(1f, 0.3f, 0.25f),
        };
        
        private int _speedIndex = 0;
        private int _savedSpeedIndex = 0;  // Salva velocidade do preparo para restaurar no combate
        
        // ═══════════════════════════════════════════════════════════════
        // INSTANCE (Singleton for easy access)
        // ═══════════════════════════════════════════════════════════════
        
        public static CombatUIManager Instance { get; private set; }
        
        // ═══════════════════════════════════════════════════════════════
        // COMBAT TIME TRACKING
        // ═══════════════════════════════════════════════════════════════
        
        private float _combatTime;
        private bool _timerRunning;
        private bool _isLongFight;
        
        // ═══════════════════════════════════════════════════════════════
        // PLAYER PREFS
        // ═══════════════════════════════════════════════════════════════
        
        private const string PREF_SPEED_INDEX = "CombatSavedSpeed";
        
        // ═══════════════════════════════════════════════════════════════
        // UNITY LIFECYCLE
        // ═══════════════════════════════════════════════════════════════
        
        private void Awake()
        {
            // The last instance to run Awake becomes Instance; an earlier one is replaced without
            // being destroyed or checked.
            Instance = this;
            
            // Carregar velocidade salva
            _savedSpeedIndex = PlayerPrefs.GetInt(PREF_SPEED_INDEX, 0);
        }
        
        private void Start()
        {
            // Setup do botão de velocidade
            if (_speedButton != null)
            {
                // Start runs once per component, so the listener is added once. Re-enabling the
                // object does not add a second one.
                _speedButton.onClick.AddListener(CycleSpeed);
            }
            
            // Atualizar visual inicial (mas NÃO mostrar tudo ainda)
            UpdateSpeedUI();
        }
        
        private void OnEnable()
        {
            // O CanvasManager chama StartCombat() ou PrepareForPreCombat()
        }
        
        private void OnDisable()
        {
            // StopCombat sets the global Time.timeScale back to 1. Disabling this object therefore
            // returns the whole game to normal speed, not just this UI.
            StopCombat();
        }
        
        private void Update()
        {
            if (!_timerRunning) return;
            
            // Time.deltaTime is scaled by timeScale, so the timer counts game time. At 2× speed,
            // one real second adds two seconds to the clock.
            _combatTime += Time.deltaTime;
            UpdateTimerDisplay();
        }
        
        // ═══════════════════════════════════════════════════════════════
        // INITIALIZATION
        // ═══════════════════════════════════════════════════════════════
        
        /// <summary>
        /// Inicia o combate real: mostra timer e restaura a velocidade salva
        /// </summary>
        public void StartCombat()
        {
            // Inicializar timer - zerar e começar a contar
            _combatTime = 0f;
            _timerRunning = true;
            // Clearing the flag lets the long-fight tween run again in the next combat. The text
            // colour is set back below because the previous combat may have tweened it.
            _isLongFight = false;
            
            // Mostrar timer (se existir)
            if (_timerText != null)
            {
                _timerText.gameObject.SetActive(true);
                _timerText.color = _timerNormalColor;
            }
            
            if (_timerBackground != null)
                _timerBackground.gameObject.SetActive(true);
            
            // Restaurar velocidade salva no preparo
            RestoreSavedSpeed();
        }
        
        /// <summary>
        /// Prepara UI para pré-combate: esconde timer e aplica velocidade
        /// </summary>
        public void PrepareForPreCombat()
        {
            _combatTime = 0f;
            _timerRunning = false;
            
            // Esconder timer
            if (_timerText != null)
                _timerText.gameObject.SetActive(false);
            
            if (_timerBackground != null)
                _timerBackground.gameObject.SetActive(false);
            
            // Restaurar velocidade salva (para animações do pré-combate)
            RestoreSavedSpeed();
            
            // FastPreCombat: acelera para a velocidade máxima durante o pré-combate
            if (GameSettings.Instance != null
                && GameSettings.Instance.Current.FastPreCombat)
            {
                // The last entry is treated as the fastest speed (3× with the default array). It
                // is applied only to _speedIndex, so StartCombat's RestoreSavedSpeed returns to
                // the player's saved choice.
                _speedIndex = _speedMultipliers.Length - 1;
                Time.timeScale = _speedMultipliers[_speedIndex];
                UpdateSpeedUI();
            }
        }
        
        /// <summary>
        /// Para o combate (tanto timer quanto velocidade)
        /// </summary>
        private void StopCombat()
        {
            // Only the live speed is reset. _savedSpeedIndex and GameSettings keep the player's
            // choice.
            ResetSpeed();
            _timerRunning = false;
        }
        
        /// <summary>
        /// Atualiza o display do timer
        /// </summary>
        private void UpdateTimerDisplay()
        {
            if (_timerText == null) return;
            
            // Formato MM:SS
            int minutes = Mathf.FloorToInt(_combatTime / 60f);
            // Example: 75.4 s gives minutes 1 and seconds 15, shown as "01:15". From 100 minutes
            // on, the minutes show three digits.
            int seconds = Mathf.FloorToInt(_combatTime % 60f);
            _timerText.text = $"{minutes:00}:{seconds:00}";
            
            // Efeito visual para combates longos
            if (!_isLongFight && _combatTime >= _longFightThreshold)
            {
                // The flag makes the long-fight effect fire once per combat rather than every
                // frame after the threshold.
                _isLongFight = true;
                
                // These tweens run on scaled time, so at 3× they finish in a third of the real
                // time. SetLink kills them if the object is destroyed.
                _timerText.DOColor(_timerLongFightColor, 0.5f).SetLink(_timerText.gameObject);
                _timerText.transform.DOPunchScale(Vector3.one * 0.15f, 0.3f, 8, 0.3f).SetLink(_timerText.gameObject);
                
                if (_timerBackground != null)
                {
                    // Multiplying a Color scales alpha too. (1, 0.7, 0.3, 1) × 0.2 becomes (0.2,
                    // 0.14, 0.06, 0.2), a dim, mostly transparent tint.
                    _timerBackground.DOColor(_timerLongFightColor * 0.2f, 0.5f).SetLink(_timerBackground.gameObject);
                }
            }
        }
        
        // ═══════════════════════════════════════════════════════════════
        // SPEED CONTROL
        // ═══════════════════════════════════════════════════════════════
        
        /// <summary>
        /// Cicla para a próxima velocidade
        /// </summary>
        private void CycleSpeed()
        {
            // Wraps past the last entry: with four speeds, index 3 goes to 0. _speedMultipliers
            // must not be empty, or the modulo divides by zero.
            _speedIndex = (_speedIndex + 1) % _speedMultipliers.Length;
            _savedSpeedIndex = _speedIndex;  // Atualiza velocidade salva global
            
            // Persiste no GameSettings
            GameSettings.Instance?.SetCombatSpeed(_speedIndex);
            
            // Aplica
            Time.timeScale = _speedMultipliers[_speedIndex];
            
            // Atualiza visual
            UpdateSpeedUI();
            
            // Animação no botão
            if (_speedButton != null)
            {
                // Killing the running punch and resetting the scale stops rapid clicks from
                // stacking offsets. Without this the button would not return to its normal size.
                _speedButton.transform.DOKill();
                _speedButton.transform.localScale = Vector3.one;
                // SetUpdate(true) runs the punch on unscaled time, so it lasts 0.25 real seconds
                // whatever timeScale was just set.
                _speedButton.transform.DOPunchScale(Vector3.one * 0.12f, 0.25f, 10, 0.3f).SetUpdate(true).SetLink(_speedButton.gameObject);
            }
        }
        
        /// <summary>
        /// Restaura a velocidade salva (do preparo)
        /// </summary>
        private void RestoreSavedSpeed()
        {
            // GameSettings is the source here, so the PlayerPrefs value read in Awake is replaced.
            // Without GameSettings, index 0 is used.
            _savedSpeedIndex = GameSettings.Instance != null
                ? GameSettings.Instance.Current.CombatSpeedIndex : 0;
            
            // An index past the end, for example after the multiplier list was shortened, falls
            // back to index 0.
            if (_savedSpeedIndex >= _speedMultipliers.Length)
                _savedSpeedIndex = 0;
            
            _speedIndex = _savedSpeedIndex;
            Time.timeScale = _speedMultipliers[_speedIndex];
            UpdateSpeedUI();
        }
        
        /// <summary>
        /// Chamado por CanvasManager quando o toggle de velocidade muda
        /// no preparo. Se CombatUIManager está ativo (combate rolando),
        /// sincroniza _speedIndex e aplica imediatamente.
        /// </summary>
        public void SyncSpeedFromSettings(int speedIndex)
        {
            _savedSpeedIndex = speedIndex;

            if (_savedSpeedIndex >= _speedMultipliers.Length)
                _savedSpeedIndex = 0;

            // While inactive, only the saved index is stored and timeScale is left alone.
            // StartCombat and PrepareForPreCombat apply the speed when combat begins.
            if (!gameObject.activeInHierarchy)
                return;

            _speedIndex = _savedSpeedIndex;
            Time.timeScale = _speedMultipliers[_speedIndex];
            UpdateSpeedUI();
        }

        /// <summary>
        /// Atualiza a UI do controle de velocidade
        /// </summary>
        private void UpdateSpeedUI()
        {
            // Labels and colours may be shorter than the multiplier list. A missing label leaves
            // the text unchanged, and a missing colour falls back to white.
            if (_speedText != null && _speedIndex < _speedLabels.Length)
            {
                _speedText.text = _speedLabels[_speedIndex];
            }
            
            Color targetColor = _speedIndex < _speedColors.Length ? _speedColors[_speedIndex] : Color.white;
            
            if (_speedIcon != null)
            {
                // Killing the previous colour tween stops fast cycling from leaving two tweens
                // fighting over the colour. Unscaled time keeps the fade at 0.15 real seconds.
                _speedIcon.DOKill();
                _speedIcon.DOColor(targetColor, 0.15f).SetUpdate(true).SetLink(_speedIcon.gameObject);
            }
            
            if (_speedButtonBackground != null)
            {
                _speedButtonBackground.DOKill();
                // The background uses 15% of the target RGB with alpha fixed at 0.9. For (1, 0.3,
                // 0.25) that gives (0.15, 0.045, 0.0375, 0.9).
                Color bgColor = new Color(targetColor.r * 0.15f, targetColor.g * 0.15f, targetColor.b * 0.15f, 0.9f);
                _speedButtonBackground.DOColor(bgColor, 0.15f).SetUpdate(true).SetLink(_speedButtonBackground.gameObject);
            }
            
            if (_speedText != null)
            {
                _speedText.DOKill();
                _speedText.DOColor(targetColor, 0.15f).SetUpdate(true).SetLink(_speedText.gameObject);
            }
        }
        
        /// <summary>
        /// Reseta velocidade para normal (sem salvar)
        /// </summary>
        private void ResetSpeed()
        {
            _speedIndex = 0;
            // Sets 1 directly rather than reading _speedMultipliers[0], so normal speed holds even
            // if the first entry is changed.
            Time.timeScale = 1f;
            UpdateSpeedUI();
        }
        
        // ═══════════════════════════════════════════════════════════════
        // PUBLIC API
        // ═══════════════════════════════════════════════════════════════
        
        /// <summary>
        /// Encerra o combate ao exibir o resultado
        /// </summary>
        public void ShowResult(bool victory)
        {
            // Stops the clock and restores 1× speed so the result screen plays at normal speed.
            // The elapsed time stays readable through GetCombatTime.
            StopCombat();
        }
        
        /// <summary>
        /// Retorna o tempo de combate atual (em segundos)
        /// </summary>
        public float GetCombatTime()
        {
            // Keeps the last combat's value after stopping. It is cleared only by StartCombat or
            // PrepareForPreCombat.
            return _combatTime;
        }
        
        /// <summary>
        /// Retorna a velocidade atual
        /// </summary>
        public float GetCurrentSpeedMultiplier()
        {
            return _speedMultipliers[_speedIndex];
        }
    }
}
