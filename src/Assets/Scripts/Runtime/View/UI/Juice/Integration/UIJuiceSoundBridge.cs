/*
 * Routes named UI sound events to cues played through AudioManager.PlayUI, so callers only need
 * this bridge. One persistent instance is kept: the Instance getter creates it on first use when
 * none exists, and Awake destroys later copies. Every play call goes through PlayCue, which checks
 * a single enable flag.
 */
using Forge.Core.Audio;
using UnityEngine;

namespace Forge.View.UI.Juice.Integration
{
    /// <summary>
    /// Bridge para integração com sistema de som existente.
    /// Permite que Juice componentes toquem sons sem depender diretamente do AudioManager.
    /// </summary>
    public class UIJuiceSoundBridge : MonoBehaviour
    {
        /// <summary>
        /// Shared by the Instance getter and Awake, and holds the one surviving bridge.
        /// </summary>
        private static UIJuiceSoundBridge _instance;

        [Header("═══ SOUND LIBRARY ═══")]
        [SerializeField] private AudioCueSO _buttonHover;
        [SerializeField] private AudioCueSO _buttonClick;
        [SerializeField] private AudioCueSO _buttonDisabled;
        [SerializeField] private AudioCueSO _panelOpen;
        [SerializeField] private AudioCueSO _panelClose;
        [SerializeField] private AudioCueSO _notification;
        [SerializeField] private AudioCueSO _error;
        [SerializeField] private AudioCueSO _success;

        [Header("═══ SETTINGS ═══")]
        [SerializeField] private bool _enableSounds = true;

        /// <summary>
        /// A bridge created here is a bare component with no cues assigned, so the named Play
        /// methods return silently on it. Only PlayCue with a cue passed in produces sound.
        /// </summary>
        public static UIJuiceSoundBridge Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("UIJuiceSoundBridge");
                    _instance = go.AddComponent<UIJuiceSoundBridge>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private void Awake()
        {
            // Keeps the first instance. A later bridge, such as one placed in a newly loaded
            // scene, destroys its whole GameObject and stops.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        // ═══════════════════════════════════════════════════════════════
        // SOUND METHODS
        // ═══════════════════════════════════════════════════════════════

        public void PlayButtonHover() => PlayCue(_buttonHover);
        public void PlayButtonClick() => PlayCue(_buttonClick);
        public void PlayButtonDisabled() => PlayCue(_buttonDisabled);
        public void PlayPanelOpen() => PlayCue(_panelOpen);
        public void PlayPanelClose() => PlayCue(_panelClose);
        public void PlayNotification() => PlayCue(_notification);
        public void PlayError() => PlayCue(_error);
        public void PlaySuccess() => PlayCue(_success);

        public void PlayCue(AudioCueSO cue)
        {
            // Skips quietly when sounds are off or the cue is unassigned, and does nothing if no
            // AudioManager exists.
            if (!_enableSounds || cue == null) return;
            AudioManager.Instance?.PlayUI(cue);
        }

        public void PlaySound(AudioCueSO cue, float volumeMultiplier = 1f)
        {
            PlayCue(cue);
        }

        /// <summary>
        /// Affects every caller at once, since all Play methods pass through PlayCue.
        /// </summary>
        public void SetSoundsEnabled(bool enabled)
        {
            _enableSounds = enabled;
        }
    }
}
