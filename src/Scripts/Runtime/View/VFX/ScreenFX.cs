/*
 * Drives two full-screen UI overlays for combat feedback. A flash image jumps to a colour and then
 * fades out. A vignette image either pulses once or loops while health is low. Awake sets a static
 * Instance for callers and hides both images. Each overlay keeps its running DOTween in a field,
 * and every call kills that tween before starting a new one, so the latest request wins. All
 * tweens run on unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Forge.View.VFX
{
    /// <summary>
    /// Sistema de efeitos de tela para feedback visual durante combate.
    /// Gerencia flash, vignette, e outros efeitos overlay.
    /// Usa UI Canvas para os efeitos.
    /// </summary>
    public class ScreenFX : MonoBehaviour
    {
        #region Singleton
        
        public static ScreenFX Instance { get; private set; }
        
        #endregion

        #region Serialized Fields
        
        [Header("Setup")]
        [SerializeField] private Image _flashImage;
        [SerializeField] private Image _vignetteImage;
        
        [Header("Flash Settings")]
        [SerializeField] private float _defaultFlashDuration = 0.1f;
        
        [Header("Vignette Settings")]
        [SerializeField] private float _vignetteIntensity = 0.4f;
        
        #endregion

        #region Private Fields
        
        /// <summary>
        /// Holds the running tween for each overlay so the next request can stop it; the vignette
        /// field is shared by the pulse and low-health calls, so either one cancels the other.
        /// </summary>
        private Tween _flashTween;
        private Tween _vignetteTween;
        
        #endregion

        #region Unity Lifecycle
        
        private void Awake()
        {
            Instance = this;
            
            // Inicializa imagens com alpha 0
            if (_flashImage != null)
            {
                _flashImage.color = Color.clear;
                // Turning off raycast targeting keeps the overlay from blocking clicks on the UI
                // beneath it.
                _flashImage.raycastTarget = false;
            }
            
            if (_vignetteImage != null)
            {
                _vignetteImage.color = Color.clear;
                _vignetteImage.raycastTarget = false;
            }
        }
        
        #endregion

        #region Public API - Flash
        
        /// <summary>
        /// Efeito de flash colorido na tela.
        /// </summary>
        public void Flash(Color color, float duration = -1f)
        {
            if (_flashImage == null) return;
            
            // Any negative duration, including the default -1, falls back to the serialized
            // default duration.
            duration = duration < 0 ? _defaultFlashDuration : duration;
            
            // Mata tween anterior
            _flashTween?.Kill();
            
            // Flash rápido para cima, depois fade out
            color.a = 0.6f;
            // The flash always starts at alpha 0.6, whatever alpha the incoming colour had, and
            // then fades to zero.
            _flashImage.color = color;
            
            // Only alpha is tweened, so the RGB set above stays; SetUpdate(true) uses unscaled
            // time, so the fade still plays while Time.timeScale is 0.
            _flashTween = DOTween.To(
                () => _flashImage.color.a,
                x => {
                    var c = _flashImage.color;
                    c.a = x;
                    _flashImage.color = c;
                },
                0f,
                duration
            ).SetEase(Ease.OutQuad).SetUpdate(true);
        }
        
        /// <summary>
        /// Flash branco padrão (impact).
        /// </summary>
        public void ImpactFlash(float intensity = 0.5f)
        {
            // White flash with a fixed 0.08 s fade.
            Flash(new Color(1f, 1f, 1f, intensity), 0.08f);
        }
        
        /// <summary>
        /// Flash vermelho (dano recebido).
        /// </summary>
        public void DamageFlash(float intensity = 0.3f)
        {
            // Red flash with a fixed 0.12 s fade.
            Flash(new Color(1f, 0f, 0f, intensity), 0.12f);
        }
        
        /// <summary>
        /// Flash verde (cura).
        /// </summary>
        public void HealFlash(float intensity = 0.25f)
        {
            // Green flash with a fixed 0.15 s fade.
            Flash(new Color(0f, 1f, 0.3f, intensity), 0.15f);
        }
        
        #endregion

        #region Public API - Vignette
        
        /// <summary>
        /// Pulsa vignette por cor específica.
        /// </summary>
        public void PulseVignette(Color color, float duration = 0.3f)
        {
            if (_vignetteImage == null) return;
            
            // Killing first keeps the previous vignette tween from writing to the image alongside
            // the new one.
            _vignetteTween?.Kill();
            
            // The first 30% of the duration tweens the full colour from its current value to this
            // one, and the remaining 70% fades alpha to zero. With the default 0.3 s that is 0.09
            // s in and 0.21 s out. Starting from the current colour keeps an interrupted pulse
            // from jumping.
            color.a = _vignetteIntensity;
            
            // Pulso: aparece, depois some
            _vignetteTween = DOTween.Sequence()
                .Append(DOTween.To(
                    () => _vignetteImage.color,
                    x => _vignetteImage.color = x,
                    color,
                    duration * 0.3f
                ))
                .Append(DOTween.To(
                    () => _vignetteImage.color.a,
                    x => {
                        var c = _vignetteImage.color;
                        c.a = x;
                        _vignetteImage.color = c;
                    },
                    0f,
                    duration * 0.7f
                ))
                .SetUpdate(true);
        }
        
        /// <summary>
        /// Vignette para low HP (loop até parar).
        /// </summary>
        public void LowHealthVignette(bool active)
        {
            if (_vignetteImage == null) return;
            
            _vignetteTween?.Kill();
            
            if (active)
            {
                // Yoyo loops forever, moving from the colour at call time to dark red at vignette
                // intensity over 0.5 s and back, until a later call kills it.
                Color targetColor = new Color(0.5f, 0f, 0f, _vignetteIntensity);
                
                // Pulso sutil contínuo
                _vignetteTween = DOTween.To(
                    () => _vignetteImage.color,
                    x => _vignetteImage.color = x,
                    targetColor,
                    0.5f
                ).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutSine).SetUpdate(true);
            }
            else
            {
                // Fade out
                _vignetteTween = DOTween.To(
                    () => _vignetteImage.color.a,
                    x => {
                        // Fades from whatever alpha the loop had reached down to zero over 0.3 s,
                        // leaving RGB unchanged.
                        var c = _vignetteImage.color;
                        c.a = x;
                        _vignetteImage.color = c;
                    },
                    0f,
                    0.3f
                ).SetUpdate(true);
            }
        }
        
        #endregion
    }
}
