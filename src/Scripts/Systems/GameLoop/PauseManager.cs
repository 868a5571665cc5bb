/*
 * Tracks one global pause flag and toggles it from the Escape key or the gamepad east button,
 * except while the options menu is open. Pausing is allowed only when GameLoopManager exists, is
 * not transitioning, and last reported Shopping, Setup or Combat. Phase changes update that
 * permission and force a resume when it is lost. Every change of state goes through SetPause,
 * which updates the flag, mirrors it to PauseState, swaps Time.timeScale with a saved value,
 * pauses or resumes SFX, and raises OnPauseStateChanged.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Forge.Core.Enums;
using Forge.Core.Audio;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Manages global game pause state.
    /// Handles Time.timeScale and notifies UI.
    /// </summary>
    public class PauseManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance in Awake, and cleared in OnDestroy only by that same instance,
        /// so destroying a duplicate leaves it intact.
        /// </summary>
        public static PauseManager Instance { get; private set; }

        /// <summary>
        /// Raised only when the flag actually changes, and carries the new value.
        /// </summary>
        public event Action<bool> OnPauseStateChanged;

        public bool IsPaused => _isPaused;
        /// <summary>
        /// Evaluated on each call rather than cached, so an ongoing transition blocks pausing even
        /// when the current phase allows it.
        /// </summary>
        public bool CanPause
        {
            get
            {
                if (GameLoopManager.Instance == null) return false;
                if (GameLoopManager.Instance.IsTransitioning) return false;
                return _canPause;
            }
        }

        private bool _isPaused;
        private bool _canPause;
        /// <summary>
        /// Starts at 1 and holds the scale captured at the moment of pausing. It is restored on
        /// resume, or on destroy while paused.
        /// </summary>
        private float _savedTimeScale = 1f;
        public float SavedTimeScale => _savedTimeScale;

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
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
                // The event reports only later changes, so the current phase is applied here once.
                HandlePhaseChanged(GameLoopManager.Instance.CurrentPhase);
            }
            else
            {
                // Fallback for editor testing without GameLoop
                _canPause = true;
            }
        }

        private void OnDestroy()
        {
            if (GameLoopManager.Instance != null)
            {
                // Unsubscribes so the loop manager stops calling into this destroyed component.
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }
            
            // Safety: Ensure time is running if destroyed
            if (_isPaused)
            {
                Time.timeScale = _savedTimeScale;
            }
            
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // If Keyboard.current is null, the whole expression is false/null, and we don't access .escapeKey
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true ||
                Gamepad.current?.buttonEast.wasPressedThisFrame == true) // Back/Circle button
            {
                // Don't toggle pause if options menu is open (OptionsMenuUI handles its own escape)
                if (Forge.View.UI.Menus.OptionsMenuUI.Instance != null && 
                    Forge.View.UI.Menus.OptionsMenuUI.Instance.IsOpen)
                {
                    return;
                }
                TogglePause();
            }
        }

        public void TogglePause()
        {
            // When the phase disallows pausing, TryPause does nothing, so the key press is
            // ignored.
            if (_isPaused)
            {
                Resume();
            }
            else
            {
                TryPause();
            }
        }

        public void TryPause()
        {
            // If already paused, do nothing
            if (_isPaused) return;

            // If phase prevents pausing, ignore
            if (!CanPause) return;
            
            SetPause(true);
        }

        public void Resume()
        {
            if (!_isPaused) return;
            SetPause(false);
        }
        
        /// <summary>
        /// SetPause already returns when not paused, so this behaves the same as Resume.
        /// </summary>
        public void ForceResume()
        {
             SetPause(false);
        }

        private void SetPause(bool paused)
        {
            // Without this guard, a second pause would overwrite _savedTimeScale with the scale
            // set by the first pause and lose the original.
            if (_isPaused == paused) return;
            
            _isPaused = paused;
            CraftCards.PauseState.SetPaused(paused); // Sync to global event

            HandleTimeScale(paused);
            
            // Handle SFX
            if (paused)
                AudioManager.Instance?.PauseSFX();
            else
                AudioManager.Instance?.ResumeSFX();

            OnPauseStateChanged?.Invoke(_isPaused);
        }

        private void HandleTimeScale(bool pausing)
        {
            if (pausing)
            {
                // For example, a scale of 0.5 at pause time is restored as 0.5 on resume.
                _savedTimeScale = Time.timeScale;
                Time.timeScale = 1f;
            }
            else
            {
                Time.timeScale = _savedTimeScale;
            }
        }

        private void HandlePhaseChanged(GamePhase phase)
        {
            bool wasPausable = _canPause;
            
            // Allow pausing during Shopping, Setup, Combat
            _canPause = (phase == GamePhase.Shopping || 
                         phase == GamePhase.Setup || 
                         phase == GamePhase.Combat);

            // If pause becomes disallowed, force resume
            if (wasPausable != _canPause && !_canPause && _isPaused)
            {
                ForceResume();
            }
        }
    }
}
