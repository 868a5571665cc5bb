using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Systems;
using Forge.Core.Logic;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.View.UI;
using Forge.View.UI.GameState;
using Forge.View.CameraSystems;
using Forge.View.UI.Core;
using Forge.View.UI.Juice.Components;

namespace Forge.Core.DebugTools
{
    public class DeveloperConsole : MonoBehaviour
    {
        [Header("Databases (Para testes e VS)")]
        [SerializeField] private AdvisorDatabaseSO _advisorDatabase;
        [SerializeField] private CreatureDatabaseSO _creatureDatabase;

        [Header("Configuração de Cartas de Teste")]
        [Tooltip("Arraste unidades aqui para poder invocá-las rapidamente pelo console")]
        [SerializeField] private List<UnitStatsSO> _debugUnits = new List<UnitStatsSO>();
        [Tooltip("Arraste magias/prédios aqui")]
        [SerializeField] private List<CardDefSO> _debugCards = new List<CardDefSO>();

        private bool _showConsole = false;
        private string _commandInput = "";
        private List<string> _commandHistory = new List<string>();
        private Vector2 _scrollPosition;
        private Vector2 _autocompleteScrollPosition;

        private bool _godModeEnabled = false;
        private bool _ghostModeEnabled = false;

        // Estilos customizados
        private GUIStyle _windowStyle;
        private GUIStyle _btnStyle;
        private GUIStyle _inputStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _autocompleteBtnStyle;
        private bool _stylesInitialized = false;

        private void Awake()
        {
            // Não destrói entre cenas
            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            // Ativa/Desativa com ' ou F1
            if (Input.GetKeyDown(KeyCode.Quote) || Input.GetKeyDown(KeyCode.F1))
            {
                _showConsole = !_showConsole;
                if (_showConsole)
                {
                    _commandInput = "";
                }
            }

            // F7 simula o Advisor Versus
            if (Input.GetKeyDown(KeyCode.F7))
            {
                if (GameLoopManager.Instance != null && GameLoopManager.Instance.CurrentPhase == GamePhase.Setup)
                {
                    StartCoroutine(SimulateAdvisorVersusCoroutine());
                    ShowToast("Simulando Advisor Versus (F7)!", UIJuiceToast.ToastType.Info);
                }
                else
                {
                    ShowToast("Advisor Versus só pode ser testado na fase de Setup!", UIJuiceToast.ToastType.Warning);
                }
            }

            // Processa God Mode e Ghost Mode em loop
            if (_godModeEnabled && BattleManager.Instance != null)
            {
                var allUnits = BattleManager.Instance.GetAllUnits();
                foreach (var unit in allUnits)
                {
                    if (unit.Team == Team.Player && !unit.IsDead)
                    {
                        unit.Heal(9999f); // Cura full constante
                    }
                }
            }

            if (_ghostModeEnabled && BattleManager.Instance != null)
            {
                var allUnits = BattleManager.Instance.GetAllUnits();
                foreach (var unit in allUnits)
                {
                    if (unit.Team == Team.Player)
                    {
                        unit.IsTargetable = false; // Fica intocável pelos inimigos
                    }
                }
            }
        }

        private void InitStyles()
        {
            if (_stylesInitialized) return;

            // Background escuro minimalista
            Texture2D bgTex = new Texture2D(1, 1);
            bgTex.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.15f, 0.95f));
            bgTex.Apply();

            // Botão brilhante cian
            Texture2D btnTex = new Texture2D(1, 1);
            btnTex.SetPixel(0, 0, new Color(0.2f, 0.6f, 1f, 0.8f));
            btnTex.Apply();

            Texture2D btnHoverTex = new Texture2D(1, 1);
            btnHoverTex.SetPixel(0, 0, new Color(0.3f, 0.3f, 0.4f, 0.9f));
            btnHoverTex.Apply();

            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = bgTex;
            _windowStyle.fontSize = 14;
            
            _btnStyle = new GUIStyle(GUI.skin.button);
            _btnStyle.normal.background = btnTex;
            _btnStyle.normal.textColor = Color.white;
            _btnStyle.fontStyle = FontStyle.Bold;
            _btnStyle.fontSize = 12;

            _inputStyle = new GUIStyle(GUI.skin.textField);
            _inputStyle.fontSize = 16;
            _inputStyle.normal.textColor = Color.green; // Matrix green!
            _inputStyle.focused.textColor = Color.cyan;

            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.fontSize = 13;
            _labelStyle.normal.textColor = Color.white;

            _autocompleteBtnStyle = new GUIStyle(GUI.skin.button);
            _autocompleteBtnStyle.alignment = TextAnchor.MiddleLeft;
            _autocompleteBtnStyle.normal.textColor = Color.yellow;
            _autocompleteBtnStyle.hover.background = btnHoverTex;
            _autocompleteBtnStyle.fontSize = 13;

            _stylesInitialized = true;
        }

        private void OnGUI()
        {
            if (!_showConsole) return;

            InitStyles();

            // Central na tela
            float width = 600;
            float height = 450;
            Rect consoleRect = new Rect(
                (Screen.width - width) / 2,
                (Screen.height - height) / 2,
                width,
                height
            );

            GUI.color = Color.white; // Reset cor base do GUI
            GUILayout.Window(999, consoleRect, DrawConsoleWindow, "🛠️ FORGE BATTLE DEVELOPER CONSOLE", _windowStyle);
        }

        private void DrawConsoleWindow(int windowID)
        {
            GUILayout.Space(10);

            // Botões de cheat rápidos no topo
            GUILayout.Label("➤ Economia & Jogo", _labelStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+100 Ouro", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("addgold 100");
            }
            if (GUILayout.Button("Pular Fase (Skip)", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("skip");
            }
            if (GUILayout.Button("Pular Wave/Round", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("skipwave");
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(5);
            GUILayout.Label("➤ Combate & Hacks", _labelStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Forçar Vitória", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("win");
            }
            if (GUILayout.Button("Forçar Derrota", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("lose");
            }
            if (GUILayout.Button("Testar Versus", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("testversus");
            }
            
            GUI.backgroundColor = _godModeEnabled ? Color.green : Color.white;
            if (GUILayout.Button("God Mode", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("godmode");
            }
            
            GUI.backgroundColor = _ghostModeEnabled ? Color.green : Color.white;
            if (GUILayout.Button("Ghost Mode", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("ghostmode");
            }
            
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(5);
            GUILayout.Label("➤ Sistema de Cartas & Mão", _labelStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Comprar Carta Teste", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("draw");
            }
            if (GUILayout.Button("Limpar Mão", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("clearhand");
            }
            if (GUILayout.Button("Velocidade 2x", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("speed 2");
            }
            if (GUILayout.Button("Velocidade Normal", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("speed 1");
            }

            GUI.backgroundColor = ShopManager.Instance != null && ShopManager.Instance.DevForceShiny ? Color.green : Color.white;
            if (GUILayout.Button("Forçar Shiny", _btnStyle, GUILayout.Height(30)))
            {
                ExecuteCommand("forceshiny");
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(15);

            // Console de Histórico (Preto, Frio)
            _scrollPosition = GUILayout.BeginScrollView(_scrollPosition, GUI.skin.box, GUILayout.Height(150));
            foreach (var log in _commandHistory)
            {
                GUILayout.Label(log, _labelStyle);
            }
            GUILayout.EndScrollView();

            GUILayout.Space(10);

            // Campo de Digitação e Botão Executar
            GUILayout.BeginHorizontal();
            
            GUI.SetNextControlName("TerminalInput");
            _commandInput = GUILayout.TextField(_commandInput, _inputStyle, GUILayout.Height(30));
            
            if (GUILayout.Button("EXECUTAR", _btnStyle, GUILayout.Width(100), GUILayout.Height(30)) || 
                (Event.current.isKey && Event.current.keyCode == KeyCode.Return && GUI.GetNameOfFocusedControl() == "TerminalInput"))
            {
                ExecuteCommand(_commandInput);
                _commandInput = "";
                GUI.FocusControl("TerminalInput");
            }
            
            GUILayout.EndHorizontal();

            // Dropdown / Autocomplete para o comando "draw"
            DrawAutoComplete();
        }

        private void DrawAutoComplete()
        {
            string trimmedInput = _commandInput.TrimStart().ToLower();
            if (trimmedInput.StartsWith("draw"))
            {
                string filter = trimmedInput.Length > 4 ? trimmedInput.Substring(4).Trim() : "";

                GUILayout.BeginVertical("box");
                _autocompleteScrollPosition = GUILayout.BeginScrollView(_autocompleteScrollPosition, GUILayout.MaxHeight(120));

                bool hasMatches = false;

                // Sugerir Unidades (Soldados)
                foreach (var unit in _debugUnits)
                {
                    if (unit != null && unit.name.ToLower().Contains(filter))
                    {
                        hasMatches = true;
                        if (GUILayout.Button($"[Unidade] {unit.name}", _autocompleteBtnStyle))
                        {
                            _commandInput = $"draw {unit.name}";
                            GUI.FocusControl("TerminalInput");
                        }
                    }
                }

                // Sugerir Magias/Estruturas
                foreach (var card in _debugCards)
                {
                    if (card != null && card.name.ToLower().Contains(filter))
                    {
                        hasMatches = true;
                        if (GUILayout.Button($"[Magia/Prédio] {card.name}", _autocompleteBtnStyle))
                        {
                            _commandInput = $"draw {card.name}";
                            GUI.FocusControl("TerminalInput");
                        }
                    }
                }

                if (!hasMatches)
                {
                    GUILayout.Label("Nenhuma carta encontrada...", _labelStyle);
                }

                GUILayout.EndScrollView();
                GUILayout.EndVertical();
            }
        }

        private void ExecuteCommand(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return;

            string[] parts = input.Trim().ToLower().Split(' ');
            string command = parts[0];
            
            LogHistory($"> {input}");

            try
            {
                switch (command)
                {
                    case "addgold":
                        int gold = parts.Length > 1 ? int.Parse(parts[1]) : 100;
                        CurrencyManager.Instance?.AddGold(gold, "");
                        ShowToast($"Adicionado {gold} Ouro!", UIJuiceToast.ToastType.Success);
                        break;

                    case "skip":
                        GameLoopManager.Instance?.DevSkipPhase();
                        ShowToast("Fase Pulada!", UIJuiceToast.ToastType.Info);
                        break;

                    case "skipwave":
                        GameLoopManager.Instance?.DevSkipWave();
                        ShowToast("Pulando para o próximo Round...", UIJuiceToast.ToastType.Warning);
                        break;

                    case "win":
                        GameLoopManager.Instance?.DevForceBattleResult(true);
                        ShowToast("Forçando Vitória!", UIJuiceToast.ToastType.Success);
                        break;

                    case "lose":
                        GameLoopManager.Instance?.DevForceBattleResult(false);
                        ShowToast("Forçando Derrota!", UIJuiceToast.ToastType.Error);
                        break;

                    case "godmode":
                        _godModeEnabled = !_godModeEnabled;
                        ShowToast($"God Mode: {(_godModeEnabled ? "LIGADO" : "DESLIGADO")}", _godModeEnabled ? UIJuiceToast.ToastType.Success : UIJuiceToast.ToastType.Error);
                        break;

                    case "ghostmode":
                        _ghostModeEnabled = !_ghostModeEnabled;
                        if (!_ghostModeEnabled && BattleManager.Instance != null)
                        {
                            var allUnits = BattleManager.Instance.GetAllUnits();
                            foreach (var unit in allUnits)
                            {
                                if (unit.Team == Team.Player) unit.IsTargetable = true;
                            }
                        }
                        ShowToast($"Invisibilidade: {(_ghostModeEnabled ? "LIGADA" : "DESLIGADA")}", _ghostModeEnabled ? UIJuiceToast.ToastType.Success : UIJuiceToast.ToastType.Error);
                        break;

                    case "testversus":
                        StartCoroutine(SimulateAdvisorVersusCoroutine());
                        ShowToast("Simulando Advisor Versus!", UIJuiceToast.ToastType.Info);
                        break;

                    case "speed":
                        float speed = parts.Length > 1 ? float.Parse(parts[1]) : 1f;
                        Time.timeScale = speed;
                        ShowToast($"Velocidade do Jogo: {speed}x", UIJuiceToast.ToastType.Info);
                        break;

                    case "clearhand":
                        PlayerHandController.Instance?.ClearHand();
                        ShowToast("Mão limpa!", UIJuiceToast.ToastType.Info);
                        break;

                    case "forceshiny":
                        if (ShopManager.Instance != null)
                        {
                            ShopManager.Instance.DevForceShiny = !ShopManager.Instance.DevForceShiny;
                            ShowToast($"Forçar Shiny: {(ShopManager.Instance.DevForceShiny ? "LIGADO" : "DESLIGADO")}", ShopManager.Instance.DevForceShiny ? UIJuiceToast.ToastType.Success : UIJuiceToast.ToastType.Error);
                        }
                        break;

                    case "draw":
                        string cardName = input.Length > 4 ? input.Substring(4).Trim() : "";
                        bool foundDraw = false;

                        if (string.IsNullOrEmpty(cardName)) {
                            if (_debugUnits.Count > 0) {
                                TryDrawCard(_debugUnits[0]);
                            } else {
                                ShowToast("Especifique um nome: draw <nome>", UIJuiceToast.ToastType.Warning);
                            }
                        }
                        else
                        {
                            // Busca no pool de unidades primeiro
                            foreach (var u in _debugUnits)
                            {
                                if (u != null && u.name.ToLower() == cardName.ToLower())
                                {
                                    TryDrawCard(u);
                                    foundDraw = true;
                                    break;
                                }
                            }

                            // Se não achou, busca nas magias/estruturas
                            if (!foundDraw)
                            {
                                foreach (var c in _debugCards)
                                {
                                    if (c != null && c.name.ToLower() == cardName.ToLower())
                                    {
                                        LogHistory($"<color=green>Carta '{c.name}' identificada!</color>");
                                        ShowToast($"Carta {c.name} invocada!", UIJuiceToast.ToastType.Success);
                                        foundDraw = true;
                                        break;
                                    }
                                }
                            }

                            if (!foundDraw)
                            {
                                LogHistory($"<color=red>Carta não encontrada: '{cardName}'</color>");
                                ShowToast("Carta não encontrada!", UIJuiceToast.ToastType.Error);
                            }
                        }
                        break;

                    default:
                        LogHistory($"<color=red>Comando desconhecido: {command}</color>");
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogHistory($"<color=red>Erro ao executar comando: {ex.Message}</color>");
            }
        }

        private void TryDrawCard(UnitStatsSO unit)
        {
            bool success = PlayerHandController.Instance.AddCardToHand(unit, false, null, false);
            if (success)
            {
                ShowToast($"Carta {unit.name} comprada!", UIJuiceToast.ToastType.Success);
            }
            else
            {
                ShowToast("Mão cheia ou falha!", UIJuiceToast.ToastType.Error);
            }
        }

        private IEnumerator SimulateAdvisorVersusCoroutine()
        {
            // Verifica se a UI de Versus existe
            if (AdvisorVersusUI.Instance == null)
            {
                ShowToast("UI de Versus não encontrada na cena!", UIJuiceToast.ToastType.Error);
                yield break;
            }

            // Pega o banco de dados para sortear os advisors mockados
            if (_advisorDatabase == null || _creatureDatabase == null)
            {
                ShowToast("Databases não referenciados no DeveloperConsole!", UIJuiceToast.ToastType.Error);
                yield break;
            }

            List<AdvisorSO> possibleAdvisors = _advisorDatabase.Advisors;
            if (possibleAdvisors == null || possibleAdvisors.Count < 2)
            {
                ShowToast("Não há Advisors suficientes no banco de dados!", UIJuiceToast.ToastType.Error);
                yield break;
            }

            UnitStatsSO[] allUnits = _creatureDatabase.AllCreatures;
            if (allUnits == null || allUnits.Length < 4)
            {
                ShowToast("Não há Unidades suficientes no banco de dados!", UIJuiceToast.ToastType.Error);
                yield break;
            }

            // Sorteia Advisors
            AdvisorSO pAdvisor = possibleAdvisors[Random.Range(0, possibleAdvisors.Count)];
            AdvisorSO eAdvisor = null;
            for (int i = 0; i < 10; i++)
            {
                eAdvisor = possibleAdvisors[Random.Range(0, possibleAdvisors.Count)];
                if (eAdvisor != pAdvisor) break;
            }

            // Sorteia tropas iniciais (2 unidades)
            var playerUnits = new AdvisorVersusUI.BannerUnitData[2];
            var enemyUnits = new AdvisorVersusUI.BannerUnitData[2];

            for (int i = 0; i < 2; i++)
            {
                UnitStatsSO pRef = allUnits[Random.Range(0, allUnits.Length)];
                playerUnits[i] = new AdvisorVersusUI.BannerUnitData {
                    Sprite = pRef.UnitSprite,
                    IsShiny = Random.value < 0.05f,
                    Stats = pRef
                };

                UnitStatsSO eRef = allUnits[Random.Range(0, allUnits.Length)];
                enemyUnits[i] = new AdvisorVersusUI.BannerUnitData {
                    Sprite = eRef.UnitSprite,
                    IsShiny = Random.value < 0.05f,
                    Stats = eRef
                };
            }

            // Toca a sequência cinematográfica!
            // Pausa os HUDs principais durante o show de Versus
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.ToggleCinematicHUD(false);
            }

            AdvisorVersusUI versusUI = AdvisorVersusUI.Instance;
            Canvas versusCanvas = versusUI.GetComponent<Canvas>();
            bool wasCanvasAdded = false;
            int originalSortingOrder = 0;
            bool originalOverride = false;

            if (versusCanvas == null)
            {
                versusCanvas = versusUI.gameObject.AddComponent<Canvas>();
                wasCanvasAdded = true;
            }
            else
            {
                originalSortingOrder = versusCanvas.sortingOrder;
                originalOverride = versusCanvas.overrideSorting;
            }

            versusCanvas.enabled = true;
            versusCanvas.overrideSorting = true;
            versusCanvas.sortingOrder = 30000;

            // Ajusta a câmera para o enquadramento da intro dentro de Versus
            if (CameraStateController.Instance != null && GameLoopManager.Instance != null)
            {
                CameraStateController.Instance.TransitionToStatic(
                    GameLoopManager.Instance.ArenaCenterPoint, 
                    CameraStateController.Instance.IntroProfile
                );
            }

            // Aguarda um frame para injeção de UI limpa antes da animação
            yield return null;

            yield return StartCoroutine(AdvisorVersusUI.Instance.PlayVersusSequence(pAdvisor, eAdvisor, playerUnits, enemyUnits));

            // Restaura Canvas.sortingOrder e overrideSorting para seus valores originais se não foram adicionados
            if (wasCanvasAdded)
            {
                Destroy(versusCanvas);
            }
            else
            {
                versusCanvas.overrideSorting = originalOverride;
                versusCanvas.sortingOrder = originalSortingOrder;
            }

            // Religa os HUDs
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.ToggleCinematicHUD(true);
            }

            // Volta a câmera
            if (CameraStateController.Instance != null && GameLoopManager.Instance != null)
            {
                CameraStateController.Instance.TransitionToStatic(
                    GameLoopManager.Instance.BenchFocusPoint,
                    CameraStateController.Instance.SetupProfile
                );
            }
        }

        private void LogHistory(string msg)
        {
            _commandHistory.Add(msg);
            if (_commandHistory.Count > 8)
            {
                _commandHistory.RemoveAt(0);
            }
        }

        private void ShowToast(string message, UIJuiceToast.ToastType type)
        {
            UIJuiceToast toasty = Object.FindFirstObjectByType<UIJuiceToast>(FindObjectsInactive.Include);
            if (toasty != null)
            {
                toasty.Show(message, type);
            }
            else
            {
                Debug.Log($"[DevConsole] {message}");
            }
        }
    }
}
