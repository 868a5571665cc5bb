/*
 * Records ability activity reported by other code into a short on-screen log, optional console
 * messages and per-name use counts, and draws them with Unity's immediate-mode GUI. While
 * debugging is on, each Log method formats a coloured rich-text line and passes it to AddLogEntry,
 * which keeps only the newest entries. While it is off, the Log methods return at once. Update
 * flips the enabled flag on the toggle key and expires old entries, and OnGUI builds its styles
 * lazily before drawing a corner hint and the log panel. A logged execution also spawns a floating
 * TextMesh above the caster, which DebugTextAnimator raises, fades and destroys.
 */
using System.Collections.Generic;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Logic;
using UnityEngine;

namespace Forge.Core.Abilities.Debug
{
    /// <summary>
    /// Sistema de debug para visualizar habilidades em execução
    /// </summary>
    public class AbilityDebugger : MonoBehaviour
    {
        /// <summary>
        /// Holds the first instance to run Awake; any later instance destroys its own GameObject
        /// there instead of replacing this value.
        /// </summary>
        public static AbilityDebugger Instance { get; private set; }

        [Header("Settings")]
        [SerializeField] private bool _enabled = true;
        [SerializeField] private bool _logToConsole = true;
        [SerializeField] private bool _showOnScreenLog = true;
        /// <summary>
        /// Upper bound on kept lines; AddLogEntry trims the oldest beyond it, so zero or a negative
        /// value leaves the log empty after every add.
        /// </summary>
        [SerializeField] private int _maxLogEntries = 15;
        /// <summary>
        /// Seconds a line is kept: Update removes entries older than this, and DrawDebugPanel fades
        /// each line linearly over the same span.
        /// </summary>
        [SerializeField] private float _logEntryDuration = 5f;

        [Header("Input & UI Settings")]
        [Tooltip("Tecla para ativar/desativar o painel de debug in-game")]
        [SerializeField] private KeyCode _toggleKey = KeyCode.F3;
        [Tooltip("Mostrar o aviso de qual botão apertar para abrir o debug")]
        [SerializeField] private bool _showToggleHint = true;

        [Header("Visual Settings")]
        [SerializeField] private Color _triggerColor = Color.cyan;
        [SerializeField] private Color _executeColor = Color.green;
        [SerializeField] private Color _failColor = Color.red;

        // Log de habilidades recentes
        private List<DebugLogEntry> _logEntries = new List<DebugLogEntry>();
        
        // Stats
        private Dictionary<string, int> _abilityUseCounts = new Dictionary<string, int>();
        /// <summary>
        /// Running totals that are never reset and count only calls made while enabled;
        /// _abilityUseCounts above is keyed by ability name, so different abilities sharing a name
        /// share one count.
        /// </summary>
        private int _totalAbilitiesTriggered;
        private int _totalAbilitiesExecuted;
        
        // Estilos para UI
        private GUIStyle _logStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _statsStyle;
        private GUIStyle _hintStyle;

        /// <summary>
        /// One on-screen log line: pre-formatted rich text, the colour it was logged with, and the
        /// Time.time at which it was added, used both for expiry and for fading.
        /// </summary>
        private struct DebugLogEntry
        {
            public string Message;
            public Color Color;
            public float Timestamp;
        }

        private void Awake()
        {
            // A second instance removes its whole GameObject, including any other components on
            // it, and returns before claiming Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Update()
        {
            // Toggle debug por input
            if (Input.GetKeyDown(_toggleKey))
            {
                // The key is read before the enabled check, so the debugger can be switched back
                // on while it is off.
                ToggleDebugInGame();
            }

            // Limpa logs antigos
            if (_enabled)
            {
                // Pruned only while enabled; entries that were already present when debugging was
                // switched off stay in the list, then go on the first enabled frame if they are
                // older than _logEntryDuration.
                _logEntries.RemoveAll(e => Time.time - e.Timestamp > _logEntryDuration);
            }
        }

        private void OnGUI()
        {
            // GUI.skin can only be read inside OnGUI, so the styles are built here on the first
            // GUI call rather than in Awake.
            InitStyles();

            // The hint is drawn even while disabled so the ON/OFF state stays visible; the panel
            // needs both flags set.
            if (_showToggleHint) DrawToggleHint();
            if (!_enabled || !_showOnScreenLog) return;

            DrawDebugPanel();
        }

        private void InitStyles()
        {
            // _logStyle serves as the marker for all four styles because they are created
            // together.
            if (_logStyle != null) return; // Já inicializado

            // Rich text is on so the color and bold tags written by the Log methods render;
            // wrapping is off so each entry stays on its fixed 22-pixel row.
            _logStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                richText = true,
                wordWrap = false,
                padding = new RectOffset(6, 4, 2, 2)
            };

            _headerStyle = new GUIStyle(GUI.skin.box)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white }
            };

            // Rich text is off here, so ability names in the stats line show literally.
            _statsStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                richText = false,
                fontStyle = FontStyle.Italic,
                normal = { textColor = new Color(0.7f, 0.7f, 0.7f) },
                padding = new RectOffset(6, 4, 2, 2)
            };

            _hintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.9f, 0.9f, 0.9f) }
            };
        }

        // ==================== LOGGING METHODS ====================

        public void LogAbilityTriggered(UnitEntity caster, AbilitySO ability)
        {
            // Nothing is counted, listed or printed while disabled.
            if (!_enabled) return;

            _totalAbilitiesTriggered++;

            // The tag colour comes from the serialized field as a hex RGB string; caster and
            // ability use null-conditional access, so a missing one leaves an empty slot instead
            // of throwing.
            string msg = $"<color=#{ColorUtility.ToHtmlStringRGB(_triggerColor)}>[TRIGGER]</color> " +
                        $"<b>{caster?.name}</b> → <color=yellow>{ability?.AbilityName}</color>";

            AddLogEntry(msg, _triggerColor);

            if (_logToConsole)
            {
                UnityEngine.Debug.Log($"[AbilityDebug] {caster?.name} TRIGGERED: {ability?.AbilityName} ({ability?.Trigger})");
            }
        }

        public void LogAbilityExecuted(UnitEntity caster, AbilitySO ability, int targetCount)
        {
            if (!_enabled) return;

            _totalAbilitiesExecuted++;

            // Atualizar contagem
            string abilityName = (string)(ability != null ? ability.AbilityName : (LocString)"Unknown");
            // The name comes from the ability's LocString, or "Unknown" when ability is null; a
            // new name starts at zero and is then incremented, so the first execution records 1.
            if (!_abilityUseCounts.ContainsKey(abilityName))
                _abilityUseCounts[abilityName] = 0;
            _abilityUseCounts[abilityName]++;

            string msg = $"<color=#{ColorUtility.ToHtmlStringRGB(_executeColor)}>[EXECUTE]</color> " +
                        $"<b>{caster?.name}</b> used <color=green>{ability?.AbilityName}</color> " +
                        $"on {targetCount} target(s)";

            AddLogEntry(msg, _executeColor);

            if (_logToConsole)
            {
                UnityEngine.Debug.Log($"<color=green>[AbilityDebug] {caster?.name} EXECUTED: {ability?.AbilityName} → {targetCount} targets</color>");
            }

            // Visual feedback
            ShowVisualFeedback(caster, ability);
        }

        /// <summary>
        /// Failures add to no counter, and the console copy uses LogWarning instead of Log.
        /// </summary>
        public void LogAbilityFailed(UnitEntity caster, AbilitySO ability, string reason)
        {
            if (!_enabled) return;

            string msg = $"<color=#{ColorUtility.ToHtmlStringRGB(_failColor)}>[FAILED]</color> " +
                        $"<b>{caster?.name}</b> → {ability?.AbilityName}: {reason}";

            AddLogEntry(msg, _failColor);

            if (_logToConsole)
            {
                UnityEngine.Debug.LogWarning($"[AbilityDebug] {caster?.name} FAILED: {ability?.AbilityName} - {reason}");
            }
        }

        public void LogEffectApplied(UnitEntity caster, UnitEntity target, AbilityEffect effect)
        {
            if (!_enabled) return;

            // The effect is shown by its runtime type name, not by any data it holds; a null
            // effect logs as Unknown.
            string effectName = effect?.GetType().Name ?? "Unknown";
            
            string msg = $"<color=white>[EFFECT]</color> {effectName} → <b>{target?.name}</b>";
            AddLogEntry(msg, Color.white);

            if (_logToConsole)
            {
                UnityEngine.Debug.Log($"[AbilityDebug] Effect {effectName} applied to {target?.name}");
            }
        }

        /// <summary>
        /// Goes only to the on-screen log, never to the console, and leaves the counters untouched.
        /// </summary>
        public void LogAttackProgress(UnitEntity unit, int currentCount, int threshold, string abilityName)
        {
            if (!_enabled) return;

            string msg = $"<color=gray>[PROGRESS]</color> {unit?.name}: {currentCount}/{threshold} → {abilityName}";
            AddLogEntry(msg, Color.gray);
        }

        // ==================== VISUAL FEEDBACK ====================

        private void ShowVisualFeedback(UnitEntity caster, AbilitySO ability)
        {
            // Without a caster there is no position to place the popup, so nothing is spawned.
            if (caster == null) return;

            // Text popup acima da unidade
            GameObject textObj = new GameObject("AbilityDebugText");
            // Three units above the caster's pivot; DebugTextAnimator captures this as its start
            // point in Initialize, so it must be set before that call.
            textObj.transform.position = caster.transform.position + Vector3.up * 3f;

            TextMesh textMesh = textObj.AddComponent<TextMesh>();
            textMesh.text = $"★ {ability?.AbilityName} ★";
            textMesh.fontSize = 24;
            // Uses the ability's own colour, falling back to yellow only when ability is null.
            textMesh.color = ability?.AbilityColor ?? Color.yellow;
            textMesh.alignment = TextAlignment.Center;
            textMesh.anchor = TextAnchor.MiddleCenter;
            // Scaled to a tenth so the 24-point world-space text stays small in the scene.
            textObj.transform.localScale = Vector3.one * 0.1f;

            // Animação simples
            DebugTextAnimator animator = textObj.AddComponent<DebugTextAnimator>();
            // Two-second lifetime; the animator destroys the object itself, so this method keeps
            // no reference to it.
            animator.Initialize(2f);
        }

        // ==================== HELPER METHODS ====================

        private void AddLogEntry(string message, Color color)
        {
            // Stamped with Time.time so Update can expire the entry and the panel can fade it.
            _logEntries.Add(new DebugLogEntry
            {
                Message = message,
                Color = color,
                Timestamp = Time.time
            });

            // Limita tamanho do log
            while (_logEntries.Count > _maxLogEntries)
            {
                // Index 0 is the oldest entry; with the default limit of 15, a 16th add removes
                // the first.
                _logEntries.RemoveAt(0);
            }
        }

        private void DrawToggleHint()
        {
            float hintWidth = 220f;
            float hintHeight = 25f;
            // Anchored top-right with a 10-pixel margin; on a 1920-wide screen the 220-pixel box
            // starts at x = 1690.
            Rect hintRect = new Rect(Screen.width - hintWidth - 10, 10, hintWidth, hintHeight);
            
            // GUI.color tints the white texture into a translucent black backdrop, and it is reset
            // before the label so the text is not tinted too.
            GUI.color = new Color(0, 0, 0, 0.6f);
            GUI.DrawTexture(hintRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            
            string status = _enabled ? "<color=#00FF00>ON</color>" : "<color=#FF0000>OFF</color>";
            GUI.Label(hintRect, $"[{_toggleKey}] Toggle Debug: {status}", _hintStyle);
        }

        private void DrawDebugPanel()
        {
            // Painel
            float panelWidth = 500f;
            float lineHeight = 22f;
            // 40 pixels for the header, 22 per entry and 50 for the separator and stats; 15
            // entries give 40 + 330 + 50 = 420.
            float panelHeight = 40f + _logEntries.Count * lineHeight + 50f;
            
            // Starts at y = 45 when the hint is shown, below the hint's 10–35 pixel band.
            Rect panelRect = new Rect(10, _showToggleHint ? 45 : 10, panelWidth, panelHeight);
            GUI.color = new Color(0, 0, 0, 0.75f);  // FUNDO ESCURO
            GUI.DrawTexture(panelRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            
            GUILayout.BeginArea(panelRect);
            
            // Header
            GUILayout.Box($"⚡ Ability Debugger  |  Triggered: {_totalAbilitiesTriggered}  |  Executed: {_totalAbilitiesExecuted}", 
                _headerStyle, GUILayout.ExpandWidth(true));
            
            GUILayout.Space(4);

            // Log entries
            foreach (var entry in _logEntries)
            {
                // Fades with age; an entry 2.5 s old with the default 5 s duration draws at alpha
                // 0.5.
                float alpha = 1f - (Time.time - entry.Timestamp) / _logEntryDuration;
                GUI.color = new Color(1, 1, 1, alpha);
                
                GUILayout.Label(entry.Message, _logStyle, GUILayout.Height(lineHeight));
            }
            
            // Reset so the last entry's fade does not carry over to the separator and stats.
            GUI.color = Color.white;
            
            GUILayout.Space(4);
            
            // Separator line
            Rect separatorRect = GUILayoutUtility.GetRect(panelWidth, 1f);
            GUI.color = new Color(1, 1, 1, 0.3f);
            GUI.DrawTexture(separatorRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            
            // Top abilities (sempre visível)
            GUILayout.Label("  🏆 Top abilities: " + GetTopAbilitiesString(), _statsStyle, GUILayout.Height(22));
            
            GUILayout.EndArea();
        }

        private string GetTopAbilitiesString()
        {
            // Returns "None" until an execution has been logged.
            if (_abilityUseCounts.Count == 0) return "None";

            var sorted = new List<KeyValuePair<string, int>>(_abilityUseCounts);
            // Sorted by descending count; List.Sort is not stable, so names with equal counts may
            // come out in any order.
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));

            string result = "";
            // At most three names; counts Slash 7, Fireball 5, Heal 2, Shield 1 give "Slash(7),
            // Fireball(5), Heal(2)".
            int count = Mathf.Min(3, sorted.Count);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) result += ", ";
                result += $"{sorted[i].Key}({sorted[i].Value})";
            }
            return result;
        }

        private void ToggleDebugInGame()
        {
            _enabled = !_enabled;
        }
    }

    /// <summary>
    /// Helper para animar textos de debug
    /// </summary>
    public class DebugTextAnimator : MonoBehaviour
    {
        /// <summary>
        /// _duration and _startPos are set by Initialize, which must run before the first Update;
        /// left at zero, _duration makes the object destroy itself on that Update.
        /// </summary>
        private float _duration;
        private float _elapsed;
        private Vector3 _startPos;

        public void Initialize(float duration)
        {
            _duration = duration;
            _startPos = transform.position;
        }

        private void Update()
        {
            // The elapsed time drives both the rise and the fade, so the two stay in step.
            _elapsed += Time.deltaTime;

            // Subir
            transform.position = _startPos + Vector3.up * (_elapsed * 0.5f);

            // Fade out
            TextMesh text = GetComponent<TextMesh>();
            if (text != null)
            {
                Color c = text.color;
                // Alpha drops linearly to zero at _duration; one second into a two-second popup it
                // is 0.5, and by then the text has risen half a unit.
                c.a = 1f - (_elapsed / _duration);
                text.color = c;
            }

            // Look at camera
            if (Camera.main != null)
            {
                // Copying the camera's rotation keeps the text facing the view; it is skipped when
                // no camera is tagged MainCamera.
                transform.rotation = Camera.main.transform.rotation;
            }

            // Checked after the move and fade, so the last frame still updates before the object
            // is destroyed at the end of the frame.
            if (_elapsed >= _duration)
            {
                Destroy(gameObject);
            }
        }
    }
}
