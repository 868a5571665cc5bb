using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.View.UI.Combat
{
    /// <summary>
    /// Efeito de vignette quando um lado está na última unidade.
    /// 
    /// Comportamento:
    /// - Normal: vignette invisível
    /// - Player na última unidade: vignette vermelha pulsa (intensa se configurado)
    /// - Inimigo na última unidade: vignette verde pulsa
    /// - Ambos na última unidade: vermelho intenso pulsante
    /// 
    /// Setup:
    /// - Imagem com cor vermelha/preta radial nas bordas
    /// - Colocada por cima de tudo no Canvas
    /// - Raycast Target desabilitado
    /// </summary>
    public class CombatVignette : MonoBehaviour
    {
        // ═══════════════════════════════════════════════════════════════
        // REFERENCES
        // ═══════════════════════════════════════════════════════════════
        
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private Image _vignetteImage;
        
        // ═══════════════════════════════════════════════════════════════
        // CONFIG
        // ═══════════════════════════════════════════════════════════════
        
        [Header("═══ THRESHOLDS ═══")]
        [Tooltip("Quando um lado tem essa % de HP ou menos, o efeito começa")]
        [SerializeField] private float _activationThreshold = 0.25f;
        
        [Tooltip("Quando resta apenas 1 unidade, intensifica")]
        [SerializeField] private bool _intensifyOnLastUnit = true;
        
        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _losingColor = new Color(0.8f, 0.1f, 0.1f, 0.35f);
        [SerializeField] private Color _winningColor = new Color(0.1f, 0.8f, 0.2f, 0.25f);
        
        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _pulseSpeed = 1.5f;
        [SerializeField] private float _maxAlpha = 0.35f;
        [SerializeField] private float _intensifiedMaxAlpha = 0.5f;
        
        [Header("═══ UPDATE ═══")]
        [SerializeField] private float _checkInterval = 0.3f;
        
        // ═══════════════════════════════════════════════════════════════
        // PRIVATE STATE
        // ═══════════════════════════════════════════════════════════════
        
        private bool _isActive;
        private float _lastCheckTime;
        private float _pulseTime;
        private bool _shouldPulse;
        private Color _currentPulseColor;
        private float _currentMaxAlpha;
        
        // ═══════════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════════
        
        /// <summary>
        /// Ativa a vignette (chamado pelo CanvasManager no combate).
        /// </summary>
        public void Activate()
        {
            _isActive = true;
            _shouldPulse = false;
            // Alpha is zeroed before the image is shown, so a colour left from an earlier pulse
            // does not flash.
            _pulseTime = 0f;
            
            if (_vignetteImage != null)
            {
                Color c = _vignetteImage.color;
                c.a = 0f;
                _vignetteImage.color = c;
                _vignetteImage.gameObject.SetActive(true);
            }
        }
        
        /// <summary>
        /// Desativa a vignette (chamado quando sai do combate/vitória).
        /// </summary>
        public void Deactivate()
        {
            _isActive = false;
            _shouldPulse = false;
            
            if (_vignetteImage != null)
            {
                Color c = _vignetteImage.color;
                c.a = 0f;
                _vignetteImage.color = c;
                _vignetteImage.gameObject.SetActive(false);
            }
        }
        
        private void Update()
        {
            // While inactive, neither evaluation nor pulsing runs, so the image keeps whatever
            // colour Deactivate left.
            if (!_isActive) return;
            
            // Checa situação em intervalo
            if (Time.time - _lastCheckTime >= _checkInterval)
            {
                // Evaluation is throttled to about three checks a second. Time.time is scaled, so
                // at 3× speed a check happens every 0.1 real seconds.
                _lastCheckTime = Time.time;
                EvaluateSituation();
            }
            
            // Pulsa se necessário
            if (_shouldPulse && _vignetteImage != null)
            {
                // The pulse uses scaled time and speeds up with combat speed. At _pulseSpeed 1.5,
                // one full cycle takes about 0.67 game seconds.
                _pulseTime += Time.deltaTime * _pulseSpeed;
                // Maps sine to 0..1: at _pulseTime 0.25, sin(π/2) = 1 gives full alpha, and at
                // 0.75 the alpha is 0.
                float pulse = (Mathf.Sin(_pulseTime * Mathf.PI * 2f) + 1f) * 0.5f;
                float alpha = pulse * _currentMaxAlpha;
                
                // Only RGB comes from the pulse colour. Its own alpha is replaced by the pulsed
                // value.
                _vignetteImage.color = new Color(
                    _currentPulseColor.r,
                    _currentPulseColor.g,
                    _currentPulseColor.b,
                    alpha
                );
            }
        }
        
        // ═══════════════════════════════════════════════════════════════
        // EVALUATION
        // ═══════════════════════════════════════════════════════════════
        
        /// <summary>
        /// Avalia o estado do combate e decide o efeito de vignette.
        /// </summary>
        private void EvaluateSituation()
        {
            // Without a BattleManager the previous decision stands, so an active pulse keeps
            // running.
            if (BattleManager.Instance == null) return;
            
            int playerAlive = BattleManager.Instance.GetAliveUnitCount(Team.Player);
            int enemyAlive = BattleManager.Instance.GetAliveUnitCount(Team.Enemy);
            
            // Combate acabou — esconde vignette
            if (playerAlive == 0 || enemyAlive == 0)
            {
                // Once either side has no units left, the vignette is hidden so the result screen
                // shows no pulse.
                _shouldPulse = false;
                if (_vignetteImage != null)
                {
                    Color c = _vignetteImage.color;
                    c.a = 0f;
                    _vignetteImage.color = c;
                }
                return;
            }
            
            bool playerLastUnit = playerAlive == 1;
            bool enemyLastUnit = enemyAlive == 1;
            
            // SITUAÇÃO: Player perdendo
            if (playerLastUnit && !enemyLastUnit)
            {
                _shouldPulse = true;
                _currentPulseColor = _losingColor;
                // _intensifyOnLastUnit only affects the case where the player alone is down to one
                // unit. When both sides are, the pulse is always intensified.
                _currentMaxAlpha = _intensifyOnLastUnit ? _intensifiedMaxAlpha : _maxAlpha;
                return;
            }
            
            // SITUAÇÃO: Inimigo perdendo (player ganhando)
            if (enemyLastUnit && !playerLastUnit)
            {
                _shouldPulse = true;
                _currentPulseColor = _winningColor;
                _currentMaxAlpha = _maxAlpha;
                return;
            }
            
            // SITUAÇÃO: Ambos no último — crítico total
            if (playerLastUnit && enemyLastUnit)
            {
                _shouldPulse = true;
                _currentPulseColor = _losingColor; // Vermelho porque player está em risco
                _currentMaxAlpha = _intensifiedMaxAlpha;
                return;
            }
            
            // SITUAÇÃO NORMAL: Para pulsação e esconde vignette
            if (_shouldPulse)
            {
                // Alpha is reset only on the change back to normal, not on every check. _pulseTime
                // is not reset, so a later pulse resumes mid-cycle.
                _shouldPulse = false;
                if (_vignetteImage != null)
                {
                    Color c = _vignetteImage.color;
                    c.a = 0f;
                    _vignetteImage.color = c;
                }
            }
        }
    }
}
