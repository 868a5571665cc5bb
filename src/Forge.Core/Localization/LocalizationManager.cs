using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using Forge.Core.Infrastructure.Modding;

namespace Forge.Core.Localization
{
    /// <summary>
    /// Gerenciador de localização baseado em ScriptableObject.
    /// Suporta fallback de idioma, DLC expansion, e compatibilidade com mods.
    /// </summary>
    public class LocalizationManager : MonoBehaviour
    {
        public static LocalizationManager Instance { get; private set; }

        [Header("═══ CONFIGURATION ═══")]
        [Tooltip("Referência ao ScriptableObject de configuração. Se nulo, usa defaults.")]
        [SerializeField] private LocalizationConfig _config;
        
        [Tooltip("Idioma padrão (usado se Config não estiver atribuído)")]
        [SerializeField] private string _defaultLanguage = "en-US";
        
        private string _activeLanguage;
        private int _loadVersion;
        
        // Dicionário de traduções com pre-allocation
        private readonly Dictionary<string, string> _translations = new Dictionary<string, string>(512);
        
        public event Action OnLanguageChanged;
        public string ActiveLanguage => _activeLanguage;
        public int LoadedKeyCount => _translations.Count;
        public LocalizationConfig Config => _config;

        private const string LOG_PREFIX = "<color=#00BFFF>[Loc]</color>";
        private const string RESOURCES_BASE_PATH = "Loc";

        /// <summary>
        /// Retorna o FontOverride para o idioma ativo (pode ser null).
        /// Usado pelo LocalizedText para swap de fonte runtime.
        /// </summary>
        public TMPro.TMP_FontAsset GetFontOverride(TMPro.TMP_FontAsset originalFont)
        {
            if (_config == null || string.IsNullOrEmpty(_activeLanguage) || originalFont == null) return null;
            return _config.GetFontOverride(_activeLanguage, originalFont);
        }

        #region Lifecycle

        private void Awake()
        {
            // Only the first instance survives; a later duplicate destroys its own GameObject and
            // returns before touching Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            
            Instance = this;

            // Pega idioma padrão do Config ou do campo local
            string defaultLang = _config != null ? _config.DefaultLanguage : _defaultLanguage;
            SetLanguage(defaultLang);

            Debug.Log($"{LOG_PREFIX} Inicializado. Idioma: {_activeLanguage} | Chaves: {_translations.Count}");
        }

        private void OnDestroy()
        {
            if(Instance == this)
            {
                Instance = null;
            }
            if (ModManager.Instance != null)
            {
                ModManager.Instance.OnActiveModsChanged -= HandleModsChanged;
            }
        }

        private async void Start()
        {
            if (ModManager.Instance != null)
            {
                ModManager.Instance.OnActiveModsChanged += HandleModsChanged;
                // Called once after subscribing so that mods already active at startup are merged
                // without waiting for a change event.
                HandleModsChanged();
            }
        }

        private void HandleModsChanged()
        {
            if (!string.IsNullOrEmpty(_activeLanguage))
            {
                // Reloads the current language from scratch so keys from mods that were just
                // deactivated drop out.
                SetLanguage(_activeLanguage);
            }
        }
        #endregion

        #region Public API

        /// <summary>
        /// Define o idioma ativo e recarrega as traduções.
        /// </summary>
        /// <param name="languageCode">Código BCP-47 (ex: "en-US", "pt-BR")</param>
        public void SetLanguage(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
            {
                Debug.LogWarning($"{LOG_PREFIX} SetLanguage chamado com código vazio. Ignorando.");
                return;
            }
            _activeLanguage = languageCode;
            // Bumping the version makes any mod load still in flight discard its result, since it
            // compares this number after each await.
            _loadVersion++;
            // The base load clears the dictionary, and mod keys are written after it, so mod
            // values always overwrite base values with the same key.
            LoadAllTranslations(languageCode);
            LoadModTranslationsAsync(languageCode);
        }

        private void FinishLanguageChange()
        {
            Debug.Log($"{LOG_PREFIX} Idioma alterado para '{_activeLanguage}' | {_translations.Count} chaves carregadas (Base + Mods).");
            OnLanguageChanged?.Invoke();
        }

        /// <summary>
        /// Retorna a tradução para uma chave.
        /// Fallback: retorna [chave] se não encontrada.
        /// </summary>
        public string Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // A missing key comes back bracketed, e.g. "ui_title" gives "[ui_title]", so
            // untranslated text shows on screen.
            if (!_translations.TryGetValue(key, out var val)) return $"[{key}]";
            
            return val;
        }

        /// <summary>
        /// Retorna tradução formatada com parâmetros (FormatException-safe).
        /// </summary>
        public string Get(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            
            if (!_translations.TryGetValue(key, out var template))
                return $"[{key}]";
            
            try
            {
                // A template such as "HP {0}/{1}" given one argument throws FormatException; the
                // raw template is then returned unformatted.
                return string.Format(template, args);
            }
            catch (FormatException e)
            {
                Debug.LogWarning($"{LOG_PREFIX} Erro ao formatar chave '{key}': {e.Message}");
                return template;
            }
        }

        /// <summary>
        /// Verifica se uma chave existe no dicionário.
        /// </summary>
        public bool HasKey(string key) => !string.IsNullOrEmpty(key) && _translations.ContainsKey(key);

        #endregion

        #region Internal

        /// <summary>
        /// Carrega e faz merge de TODOS os arquivos JSON do idioma.
        /// Isso permite ter arquivos separados por domínio (ex: relics.json, cards.json).
        /// </summary>
        private void LoadAllTranslations(string langCode)
        {
            // Cleared first so keys from the previous language never remain; if no files are
            // found, every lookup returns a bracketed key.
            _translations.Clear();
            
            // Caminho no Resources: "Loc/{langCode}/"
            string path = $"{RESOURCES_BASE_PATH}/{langCode}";
            
            // Carrega todos os TextAssets da pasta
            TextAsset[] jsonFiles = Resources.LoadAll<TextAsset>(path);

            if (jsonFiles == null || jsonFiles.Length == 0)
            {
                Debug.LogWarning($"{LOG_PREFIX} Nenhum arquivo encontrado em Resources/{path}/. Verifique se a pasta existe e contém arquivos .json.");
                return;
            }

            int totalKeys = 0;
            int filesProcessed = 0;
            int filesFailed = 0;

            foreach (var jsonFile in jsonFiles)
            {
                if (jsonFile == null || string.IsNullOrEmpty(jsonFile.text))
                {
                    Debug.LogWarning($"{LOG_PREFIX} Arquivo vazio ou nulo ignorado.");
                    filesFailed++;
                    continue;
                }

                try
                {
                    var dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonFile.text);

                    if (dictionary == null)
                    {
                        Debug.LogWarning($"{LOG_PREFIX} JSON retornou null ao desserializar '{jsonFile.name}'. Verifique a sintaxe do arquivo.");
                        filesFailed++;
                        continue;
                    }

                    foreach (var kvp in dictionary)
                    {
                        if (string.IsNullOrEmpty(kvp.Key))
                        {
                            Debug.LogWarning($"{LOG_PREFIX} Chave vazia encontrada em '{jsonFile.name}'. Ignorando.");
                            continue;
                        }

                        // Se a chave já existe, SOBRESCREVE (Merge)
                        if (_translations.ContainsKey(kvp.Key))
                        {
                            Debug.LogWarning($"{LOG_PREFIX} Chave duplicada '{kvp.Key}' em '{jsonFile.name}'. Sobrescrevendo valor anterior.");
                        }

                        // A null JSON value is stored as an empty string, so Get never returns
                        // null for an existing key.
                        _translations[kvp.Key] = kvp.Value ?? string.Empty;
                        totalKeys++;
                    }

                    filesProcessed++;
                }
                catch (JsonException jsonEx)
                {
                    Debug.LogError($"{LOG_PREFIX} Erro de parsing em '{jsonFile.name}': {jsonEx.Message}");
                    filesFailed++;
                }
                catch (Exception e)
                {
                    Debug.LogError($"{LOG_PREFIX} Erro inesperado ao carregar '{jsonFile.name}': {e.Message}");
                    filesFailed++;
                }
                finally
                {
                    // Descarrega o asset do Resources para não ocupar memória duplicada depois do Dictionary
                    Resources.UnloadAsset(jsonFile);
                }
            }

            Debug.Log($"{LOG_PREFIX} Merge base completo: {filesProcessed} arquivo(s).");
            
            // With a ModManager, the change event is raised by the mod load instead, so listeners
            // refresh once, with mod keys already merged.
            if (ModManager.Instance == null)
            {
                FinishLanguageChange();
            }
        }

        /// <summary>
        /// Carrega traduções de mods ativos. Mods têm prioridade e SOBRESCREVEM o base.
        /// </summary>
        private async Task LoadModTranslationsAsync(string langCode)
        {
            if (ModManager.Instance == null) return;
            // Captured before the first await and compared after each one.
            int version = _loadVersion;

            // Cada mod deve ter sua própria pasta Loc: ex: mods/DLC_Bestiário/Loc/{langCode}/strings.json
            string relativePath = $"{RESOURCES_BASE_PATH}/{langCode}/strings.json";
            
            // Each mod provides a single file per language, looked up among Cosmetic mods.
            Stream stream = await ModManager.Instance.GetAssetStreamAsync(relativePath, ModType.Cosmetic);
            // A newer SetLanguage call started during the await; the stream was not handed to a
            // using block yet, so it is disposed here.
            if (version != _loadVersion)
            {
                stream?.Dispose();
                return;
            }
            
            if (stream != null)
            {
                using (var reader = new StreamReader(stream))
                {
                    string json = await reader.ReadToEndAsync();
                    // Returning inside the using block still disposes the reader and the stream.
                    if (version != _loadVersion) return;
                    
                    try
                    {
                        var modDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                        if (modDict != null)
                        {
                            int injectedKeys = 0;
                            foreach (var kvp in modDict)
                            {
                                if (!string.IsNullOrEmpty(kvp.Key))
                                {
                                    // Only mod values go through SanitizeRichText; base file
                                    // values are stored as read.
                                    string sanitized = SanitizeRichText(kvp.Value ?? string.Empty);
                                    _translations[kvp.Key] = sanitized;
                                    injectedKeys++;
                                }
                            }
                            Debug.Log($"{LOG_PREFIX} Mod Inject: {injectedKeys} chaves injetadas para {langCode}.");
                        }
                    }
                    catch (JsonException jex)
                    {
                        Debug.LogError($"{LOG_PREFIX} Erro de parsing em mod '{relativePath}': {jex.Message}");
                    }
                }
            }

            // Also reached when no mod file exists or parsing failed, so listeners still refresh
            // with the base keys.
            FinishLanguageChange();
        }

        /// <summary>
        /// Prevenção de UI Defacement.
        /// Permite apenas tags simples de formatação básica do TMP (Bold, Italic, Color, Size).
        /// Remove todo o resto.
        /// </summary>
        private string SanitizeRichText(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;

            // Limite arbitrário para evitar ataques OOM (Out of memory) via strings gigantes no Regex
            if (input.Length > 2000) input = input.Substring(0, 2000);

            // The lazy pattern matches from each '<' to the nearest '>'; without Singleline, a tag
            // that spans a line break is not matched and stays as text.
            return Regex.Replace(input, @"<.*?>", match =>
            {
                // Lowercased only for comparison; a kept tag is returned with its original casing.
                string tag = match.Value.ToLowerInvariant();
                
                // Tags perfeitamente seguras
                if (tag == "<b>" || tag == "</b>" || tag == "<i>" || tag == "</i>" || 
                    tag == "</color>" || tag == "</size>")
                {
                    return match.Value;
                }

                // Valida <color=#RRGGBB> ou <color=cores_tmp>
                if (Regex.IsMatch(tag, @"^<color=(#[0-9a-f]{6,8}|[a-z]+)>$")) return match.Value;
                
                // Valida <size=50%> ou <size=20>
                if (Regex.IsMatch(tag, @"^<size=\d+%?>$")) return match.Value;

                // Remove tags maliciosas/quebras (ex: <material>, <link>, <mark>)
                return string.Empty;
            });
        }

        #endregion
    }
}
