using System;
using UnityEngine;

namespace Forge.Core.Settings
{
    /// <summary>
    /// Plain data structure for game settings persistence.
    /// Used with JsonUtility for local serialization.
    /// Lives in Forge.Core (no Unity dependencies on GameObject/Component).
    /// </summary>
    [Serializable]
    public struct GameSettingsData
    {
        /// <summary>
        /// Defaults always write version 1.
        /// </summary>
        public int SettingsVersion;
        public float MasterVolume;
        public float MusicVolume;
        public float SFXVolume;
        public float AmbientVolume;
        public float UIVolume;
        public int QualityLevel;
        public bool VSyncEnabled;
        public bool PostProcessingEnabled;
        public int FPSLimit;
        public int ResolutionWidth;
        public int ResolutionHeight;
        public int FullscreenMode;
        public bool CameraShakeEnabled;
        public bool CameraSwayEnabled;
        public int CombatSpeedIndex;
        public bool SkipBattleIntro;
        public bool FastResolution;
        public string LanguageCode;
        public int AIDifficultyOverrideIndex;
        public int HonorDifficultyIndex;
        public bool FastPreCombat;
        public bool ShowAllFloatingTexts;
        public bool ShowDamageFloatingTexts;
        public bool ShowHealFloatingTexts;
        public bool ShowStatusFloatingTexts;

        /// <summary>
        /// Creates a settings data object populated with the engine's default values.
        /// Detects hardware capabilities for resolution and quality defaults.
        /// </summary>
        public static GameSettingsData CreateDefaults()
        {
            string detectedLang = "en-US";
            // Only Portuguese maps to pt-BR. Every other system language, including others in the
            // supported list, starts as en-US.
            if (Application.systemLanguage == SystemLanguage.Portuguese)
            {
                detectedLang = "pt-BR";
            }

            // Detect hardware performance to set a default QualityLevel
            int vRAM = SystemInfo.graphicsMemorySize;
            // graphicsMemorySize is in megabytes. Under 2000 gives level 0, 6000 or more gives the
            // highest level, and anything between gives 2.
            int autoQuality = 2; // Default: Medium-High
            if (vRAM < 2000) autoQuality = 0; // Potato
            else if (vRAM >= 6000) autoQuality = QualitySettings.names.Length - 1; // Ultra
            // Keeps 2 in range when fewer quality levels exist; with only two levels it becomes 1.
            autoQuality = Mathf.Clamp(autoQuality, 0, QualitySettings.names.Length - 1);

            // currentResolution is the display's current mode, so width and height default to the
            // monitor rather than the window.
            var nativeRes = Screen.currentResolution;

            // Detect native monitor refresh rate (e.g. 60 for 60Hz monitors) to set as FPS cap.
            // This prevents the GPU from rendering excessive frames on low-end hardware,
            // uncapped frame rates cause GPU command buffer saturation and frame timer
            // corruption when the OS window loses focus.
            int nativeFps;
            var refreshRate = nativeRes.refreshRateRatio;
            // The refresh rate is fractional: 59.94 rounds to 60 and 143.98 to 144.
            nativeFps = (int)System.Math.Round(refreshRate.value);
            // A rate that rounds to zero or below is stored as -1 instead of 0.
            if (nativeFps <= 0) nativeFps = -1;

            return new GameSettingsData
            {
                SettingsVersion = 1,
                MasterVolume = 1.0f,
                MusicVolume = 0.8f,
                SFXVolume = 1.0f,
                AmbientVolume = 1.0f,
                UIVolume = 1.0f,
                QualityLevel = autoQuality,
                VSyncEnabled = true, // Enabled: syncs GPU frame output to monitor, prevents queue saturation
                PostProcessingEnabled = true,
                FPSLimit = nativeFps, // Use the exact monitor Hz (60, 144, 180, 240, 360, etc.)
                ResolutionWidth = nativeRes.width,
                ResolutionHeight = nativeRes.height,
                FullscreenMode = 0,
                CameraShakeEnabled = true,
                CameraSwayEnabled = true,
                CombatSpeedIndex = 0,
                SkipBattleIntro = false,
                FastResolution = false,
                LanguageCode = detectedLang,
                AIDifficultyOverrideIndex = 0,
                HonorDifficultyIndex = 0,
                FastPreCombat = false,
                ShowAllFloatingTexts = true,
                ShowDamageFloatingTexts = true,
                ShowHealFloatingTexts = true,
                ShowStatusFloatingTexts = true
            };
        }
    }
}
