using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Forge.Core.Audio;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.View.CameraSystems;

namespace Forge.Core.Settings
{
    /// <summary>
    /// Configurações do jogador: carrega/salva GameSettingsData em JSON (JsonUtility) no
    /// persistentDataPath e aplica os valores ao jogo.
    ///
    /// - Current: cópia salva em vigor (o OptionsMenuUI edita uma cópia e chama Save ao aplicar).
    /// - Save(data): passa a valer, grava o arquivo e aplica.
    /// - ApplyAll(): reaplica o que está salvo (desfaz prévias ao vivo, ex.: sliders de áudio).
    /// - SetCombatSpeed(i): grava a velocidade de combate escolhida no HUD.
    ///
    /// Singleton persistente (DontDestroyOnLoad); a cena inicial deve conter um.
    /// Ao carregar cada cena, reaplica o que depende de objetos da cena (câmera, GameLoopManager).
    /// </summary>
    public class GameSettings : MonoBehaviour
    {
        public static GameSettings Instance { get; private set; }

        [Header("═══ PERSISTÊNCIA ═══")]
        [Tooltip("Nome do arquivo JSON dentro de Application.persistentDataPath")]
        [SerializeField] private string _fileName = "settings.json";

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs;

        /// <summary>PlayerPrefs lido pelo CombatUIManager (mantido em sincronia com CombatSpeedIndex).</summary>
        private const string PREF_COMBAT_SPEED = "CombatSavedSpeed";
        /// <summary>
        /// Files with a lower SettingsVersion are discarded and replaced by defaults. Raising this
        /// resets every player's settings.
        /// </summary>
        private const int CURRENT_VERSION = 1;

        private GameSettingsData _current;

        /// <summary>Configurações em vigor (cópia: struct).</summary>
        public GameSettingsData Current => _current;

        private string FilePath => Path.Combine(Application.persistentDataPath, _fileName);

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            // The first instance wins. Later copies, for example from reloading the initial scene,
            // destroy themselves.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // DontDestroyOnLoad only works on root objects, so the object is detached from any
            // parent first.
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            // Loading in Awake makes Current valid for other scripts' Start. Applying waits until
            // this object's Start.
            Load();
        }

        private void Start()
        {
            if (Instance != this) return; // duplicata aguardando o Destroy

            // Start: LocalizationManager, AudioManager e câmera já passaram pelo Awake
            ApplyAll();
            // Later scenes reapply their scene-bound values through this handler. The first scene
            // is covered by ApplyAll above.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                // Only the live instance subscribed, so only it unsubscribes and clears Instance.
                SceneManager.sceneLoaded -= OnSceneLoaded;
                Instance = null;
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplySceneSettings();
        }

        // ═══════════════════════════════════════════════════════════
        // API
        // ═══════════════════════════════════════════════════════════

        /// <summary>Torna <paramref name="data"/> as configurações em vigor, grava no JSON e aplica.</summary>
        public void Save(GameSettingsData data)
        {
            // The version is stamped before writing so the saved file passes the version check in
            // Load.
            data.SettingsVersion = CURRENT_VERSION;
            // GameSettingsData is a struct, so later edits to the caller's copy do not change the
            // settings in effect.
            _current = data;
            WriteToDisk();
            ApplyAll();
            Log("Configurações salvas e aplicadas.");
        }

        /// <summary>Aplica as configurações salvas (áudio, vídeo, idioma e gameplay).</summary>
        public void ApplyAll()
        {
            ApplyAudio();
            ApplyGraphics();
            ApplyLanguage();
            ApplySceneSettings();
        }

        /// <summary>Grava a velocidade de combate escolhida (índice dos multiplicadores do CombatUIManager).</summary>
        public void SetCombatSpeed(int speedIndex)
        {
            // Negative indices become 0. No upper bound is applied here.
            speedIndex = Mathf.Max(0, speedIndex);
            // An unchanged speed returns early, with no PlayerPrefs or file write.
            if (_current.CombatSpeedIndex == speedIndex) return;

            _current.CombatSpeedIndex = speedIndex;
            // The value is written to both PlayerPrefs and the JSON file so the pref read by
            // CombatUIManager matches CombatSpeedIndex.
            PlayerPrefs.SetInt(PREF_COMBAT_SPEED, speedIndex);
            PlayerPrefs.Save();
            WriteToDisk();
        }

        // ═══════════════════════════════════════════════════════════
        // APLICAÇÃO
        // ═══════════════════════════════════════════════════════════

        private void ApplyAudio()
        {
            var audio = AudioManager.Instance;
            if (audio == null) return;

            audio.SetMixerVolume("MasterVolume", _current.MasterVolume);
            audio.SetMixerVolume("MusicVolume", _current.MusicVolume);
            audio.SetMixerVolume("SFXVolume", _current.SFXVolume);
            audio.SetMixerVolume("AmbientVolume", _current.AmbientVolume);
            audio.SetMixerVolume("UIVolume", _current.UIVolume);
        }

        private void ApplyGraphics()
        {
            QualitySettings.SetQualityLevel(_current.QualityLevel, true);
            // When vSync is on, Unity ignores targetFrameRate on most platforms, so the FPS limit
            // only applies with vSync off.
            QualitySettings.vSyncCount = _current.VSyncEnabled ? 1 : 0;

            // -1 = sem limite (opção 0 do dropdown de FPS)
            Application.targetFrameRate = _current.FPSLimit > 0 ? _current.FPSLimit : -1;

            // A width or height of 0 keeps the current resolution and leaves the fullscreen mode
            // untouched as well.
            if (_current.ResolutionWidth > 0 && _current.ResolutionHeight > 0)
            {
                Screen.SetResolution(_current.ResolutionWidth, _current.ResolutionHeight, ToFullScreenMode(_current.FullscreenMode));
            }
        }

        private void ApplyLanguage()
        {
            var loc = LocalizationManager.Instance;
            if (loc == null || string.IsNullOrEmpty(_current.LanguageCode)) return;

            // Calls SetLanguage only when the language actually changes.
            if (loc.ActiveLanguage != _current.LanguageCode)
            {
                loc.SetLanguage(_current.LanguageCode);
            }
        }

        /// <summary>Valores que vivem em objetos da cena (reaplicados a cada cena carregada).</summary>
        private void ApplySceneSettings()
        {
            // These singletons are absent from some scenes. Their values are then skipped until a
            // scene that has them loads.
            if (CameraJuice.Instance != null)
            {
                CameraJuice.Instance.ShakeEnabled = _current.CameraShakeEnabled;
                CameraJuice.Instance.SwayEnabled = _current.CameraSwayEnabled;
            }

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.SkipBattleIntro = _current.SkipBattleIntro;
                GameLoopManager.Instance.FastResolution = _current.FastResolution;
            }
        }

        /// <summary>Dropdown do GraphicsOptionsTab: 0 = tela cheia sem borda, 1 = exclusiva, 2 = janela.</summary>
        private static FullScreenMode ToFullScreenMode(int index)
        {
            switch (index)
            {
                case 1: return FullScreenMode.ExclusiveFullScreen;
                case 2: return FullScreenMode.Windowed;
                // Unknown indices fall back to borderless fullscreen.
                default: return FullScreenMode.FullScreenWindow;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // PERSISTÊNCIA
        // ═══════════════════════════════════════════════════════════

        private void Load()
        {
            string path = FilePath;
            if (File.Exists(path))
            {
                try
                {
                    // Malformed JSON or an unreadable file throws, is caught below, and falls
                    // through to defaults.
                    _current = JsonUtility.FromJson<GameSettingsData>(File.ReadAllText(path));
                    // Fields missing from the JSON stay at 0, so a file without SettingsVersion
                    // counts as outdated.
                    if (_current.SettingsVersion >= CURRENT_VERSION)
                    {
                        Log($"Configurações carregadas de {path}");
                        return;
                    }
                    Debug.LogWarning($"<color=yellow>[GameSettings]</color> Versão {_current.SettingsVersion} desatualizada. Usando padrões.");
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"<color=yellow>[GameSettings]</color> Falha ao ler {path}: {e.Message}. Usando padrões.");
                }
            }

            // The defaults are written back, replacing the old or broken file.
            _current = GameSettingsData.CreateDefaults();
            WriteToDisk();
        }

        private void WriteToDisk()
        {
            try
            {
                // prettyPrint = true keeps the file readable. A failed write is only logged, and
                // the in-memory settings stay in effect.
                File.WriteAllText(FilePath, JsonUtility.ToJson(_current, true));
            }
            catch (Exception e)
            {
                Debug.LogError($"<color=red>[GameSettings]</color> Falha ao salvar configurações: {e.Message}");
            }
        }

        private void Log(string msg)
        {
            if (_showDebugLogs)
                Debug.Log($"<color=cyan>[GameSettings]</color> {msg}");
        }
    }
}
