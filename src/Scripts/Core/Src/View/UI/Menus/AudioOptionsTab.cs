/*
 * Binds five volume sliders to a settings data object and forwards every slider change straight to
 * the audio manager's mixer under a fixed parameter name. Setup loads the stored values and
 * attaches the listeners. Populate copies the current slider values back into the caller's data.
 * UpdateLoc refreshes the five label texts from localization keys.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Audio;
using Forge.Core.Settings;
using Forge.Core.Localization;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Handles the AudioPanel section of the settings popup.
    /// </summary>
    public class AudioOptionsTab : MonoBehaviour
    {
        [SerializeField] private Slider _master;
        [SerializeField] private Slider _music;
        [SerializeField] private Slider _sfx;
        [SerializeField] private Slider _ambient;
        [SerializeField] private Slider _ui;

        [SerializeField] private TextMeshProUGUI _txtMaster;
        [SerializeField] private TextMeshProUGUI _txtMusic;
        [SerializeField] private TextMeshProUGUI _txtSfx;
        [SerializeField] private TextMeshProUGUI _txtAmbient;
        [SerializeField] private TextMeshProUGUI _txtUi;

        public void Setup(GameSettingsData data)
        {
            // Each string is the mixer parameter that this slider's later changes are sent to.
            InitSlider(_master, data.MasterVolume, "MasterVolume");
            InitSlider(_music, data.MusicVolume, "MusicVolume");
            InitSlider(_sfx, data.SFXVolume, "SFXVolume");
            InitSlider(_ambient, data.AmbientVolume, "AmbientVolume");
            InitSlider(_ui, data.UIVolume, "UIVolume");
        }

        private void InitSlider(Slider sld, float val, string mixerParam)
        {
            // An unassigned slider is skipped. The value is set while any listener from an earlier
            // Setup call is still attached. Removing all listeners afterwards keeps repeated Setup
            // calls from stacking handlers.
            if (!sld) return;
            sld.value = val;
            sld.onValueChanged.RemoveAllListeners();
            sld.onValueChanged.AddListener((v) =>
            {
                // If no AudioManager instance exists, the change is dropped and only the slider
                // moves.
                AudioManager.Instance?.SetMixerVolume(mixerParam, v);
            });
        }

        /// <summary>
        /// Writes through ref, so the caller's own variable receives the five slider values.
        /// </summary>
        public void Populate(ref GameSettingsData data)
        {
            data.MasterVolume = _master.value;
            data.MusicVolume = _music.value;
            data.SFXVolume = _sfx.value;
            data.AmbientVolume = _ambient.value;
            data.UIVolume = _ui.value;
        }

        public void UpdateLoc()
        {
            // Each label is optional. A missing one is left out rather than failing the refresh.
            if (_txtMaster) _txtMaster.text = "ui_opt_audio_master".Loc();
            if (_txtMusic) _txtMusic.text = "ui_opt_audio_music".Loc();
            if (_txtSfx) _txtSfx.text = "ui_opt_audio_sfx".Loc();
            if (_txtAmbient) _txtAmbient.text = "ui_opt_audio_ambient".Loc();
            if (_txtUi) _txtUi.text = "ui_opt_audio_ui".Loc();
        }
    }
}
