/*
 * Shows short-lived texts in the world for combat hits, heals, evolution, Mega, merge and status
 * sources. Each public method picks a category, color, scale and optionally a lifetime and rise
 * speed, then forwards to Spawn. Spawn drops empty text and any category the player turned off in
 * GameSettings. It then shifts the position through ApplyStacking and takes a FloatingText from
 * the ObjectPool built in Awake. The stacking fields are shared by every call, whatever its
 * category, so texts fired close together in time and space climb in steps. Pooled texts come from
 * the prefab, or are assembled with a TextMeshPro component when no prefab is assigned.
 */
using UnityEngine;
using UnityEngine.Pool;
using TMPro;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Settings;

namespace Forge.View.UI
{
    /// <summary>
    /// Textos flutuantes no mundo (dano, cura, crítico, evolução, buffs, avisos).
    /// Cada Spawn* configura um FloatingText tirado de um pool (o próprio FloatingText se devolve
    /// ao terminar a animação). Sem prefab atribuído, o objeto de texto é montado em código
    /// (TextMeshPro + FloatingText).
    ///
    /// Respeita as opções de jogo (GameSettings): ShowDamageFloatingTexts (dano, crítico, esquiva),
    /// ShowHealFloatingTexts (cura) e ShowStatusFloatingTexts (buffs permanentes, relíquias, oráculo, conselheiro).
    /// Avisos de jogo (evolução, falha de merge, Mega, ouro, pontos, eventos de honra, SpawnText) sempre aparecem.
    /// </summary>
    public class FloatingTextManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only by the instance that owns it, so a
        /// rejected duplicate never nulls out the live manager.
        /// </summary>
        public static FloatingTextManager Instance { get; private set; }

        /// <summary>
        /// Always skips the settings check entirely. Damage, Heal and Status each map to one
        /// GameSettings flag in IsCategoryEnabled.
        /// </summary>
        private enum TextCategory { Always, Damage, Heal, Status }

        [Header("═══ PREFAB ═══")]
        [Tooltip("Prefab com FloatingText + TextMeshPro. Se vazio, o texto é criado em código.")]
        [SerializeField] private FloatingText _floatingTextPrefab;
        /// <summary>
        /// Starting capacity of the pool's internal storage. Idle texts are created lazily, only
        /// when Get finds the pool empty.
        /// </summary>
        [SerializeField] private int _defaultPoolCapacity = 32;
        /// <summary>
        /// Once this many idle texts are held, Unity's ObjectPool runs the destroy callback on any
        /// further released text instead of keeping it.
        /// </summary>
        [SerializeField] private int _maxPoolSize = 128;

        [Header("═══ FONTE (texto criado em código) ═══")]
        [SerializeField] private TMP_FontAsset _font;
        /// <summary>
        /// Applied only to texts built in code. A prefab keeps its own TextMeshPro settings.
        /// </summary>
        [SerializeField] private float _fontSize = 6f;

        [Header("═══ CORES ═══")]
        [SerializeField] private Color _damageColor = new Color(1f, 0.35f, 0.3f);
        [SerializeField] private Color _superEffectiveColor = new Color(1f, 0.55f, 0.1f);
        [SerializeField] private Color _critColor = new Color(1f, 0.84f, 0f);
        [SerializeField] private Color _dodgeColor = new Color(0.3f, 0.9f, 1f);
        [SerializeField] private Color _healColor = new Color(0.3f, 1f, 0.4f);
        [SerializeField] private Color _mergeFailColor = new Color(1f, 0.3f, 0.3f);
        [SerializeField] private Color _megaExpiredColor = new Color(0.8f, 0.3f, 1f);
        [SerializeField] private Color _megaCountdownColor = new Color(1f, 0.8f, 0.2f);
        [SerializeField] private Color _relicColor = new Color(1f, 0.84f, 0f);
        [SerializeField] private Color _oracleColor = new Color(0.8f, 0.5f, 1f);

        [Header("═══ CORES POR ESTÁGIO (evolução) ═══")]
        [SerializeField] private Color _babyColor = new Color(0.7f, 0.7f, 0.7f);
        [SerializeField] private Color _childColor = new Color(0.4f, 0.8f, 0.4f);
        [SerializeField] private Color _adultColor = new Color(0.3f, 0.5f, 1f);
        [SerializeField] private Color _ultimateColor = new Color(0.8f, 0.4f, 1f);
        [SerializeField] private Color _megaColor = new Color(1f, 0.8f, 0.2f);

        [Header("═══ EMPILHAMENTO ═══")]
        [Tooltip("Textos nascidos quase no mesmo lugar dentro desta janela sobem um degrau para não se sobrepor.")]
        [SerializeField] private float _stackWindow = 0.2f;
        /// <summary>
        /// Compared as squared distance against the previous spawn's unshifted position, so the
        /// burst test is not affected by the upward offset already applied.
        /// </summary>
        [SerializeField] private float _stackRadius = 0.35f;
        /// <summary>
        /// World-space rise per stacked text. With 0.45, the third text of a burst sits 0.9 above
        /// its requested point.
        /// </summary>
        [SerializeField] private float _stackStep = 0.45f;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs;

        private IObjectPool<FloatingText> _pool;
        private Vector3 _lastSpawnPosition;
        /// <summary>
        /// Starting far in the past guarantees the first spawn can never fall inside the stack
        /// window.
        /// </summary>
        private float _lastSpawnTime = -999f;
        private int _stackCount;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            // The duplicate destroys itself before creating a pool, so only the surviving manager
            // ever owns pooled texts.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Get reactivates a text and Release hides it. Destroy is used only for texts beyond
            // the max size. The true flag turns on Unity's collection check, which throws in the
            // editor when a text is released twice.
            _pool = new ObjectPool<FloatingText>(
                CreatePooledText,
                text => text.gameObject.SetActive(true),
                text => text.gameObject.SetActive(false),
                text => { if (text != null) Destroy(text.gameObject); },
                true,
                _defaultPoolCapacity,
                _maxPoolSize);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// The pool factory, called only when Get finds no idle text.
        /// </summary>
        private FloatingText CreatePooledText()
        {
            FloatingText text;
            if (_floatingTextPrefab != null)
            {
                text = Instantiate(_floatingTextPrefab, transform);
            }
            else
            {
                // Sem prefab: monta o texto em código (o FloatingText pega o TextMeshPro no Awake)
                var go = new GameObject("FloatingText");
                // Passing false makes the new object take the manager's transform, so its local
                // position starts at zero.
                go.transform.SetParent(transform, false);

                var tmp = go.AddComponent<TextMeshPro>();
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.fontSize = _fontSize;
                // Rich text is enabled so callers can pass TMP markup tags inside their strings.
                tmp.richText = true;
                if (_font != null) tmp.font = _font;

                text = go.AddComponent<FloatingText>();
            }

            // Every text, from the prefab or built in code, receives the pool before being handed
            // out, so it has somewhere to release itself.
            text.SetPool(_pool);
            return text;
        }

        // ═══════════════════════════════════════════════════════════
        // COMBATE
        // ═══════════════════════════════════════════════════════════

        public void SpawnDamage(float amount, Vector3 position)
        {
            // Zero or negative amounts produce no text. Otherwise the value is rounded, for
            // example 12.6 becomes "13".
            if (amount <= 0f) return;
            Spawn(TextCategory.Damage, Mathf.RoundToInt(amount).ToString(), position, _damageColor, 1f);
        }

        /// <summary>Dano com vantagem elemental: maior, laranja e com "!".</summary>
        public void SpawnSuperEffectiveDamage(float amount, Vector3 position)
        {
            if (amount <= 0f) return;
            Spawn(TextCategory.Damage, $"{Mathf.RoundToInt(amount)}!", position, _superEffectiveColor, 1.35f);
        }

        public void SpawnCritText(Vector3 position)
        {
            Spawn(TextCategory.Damage, "combat_text_crit".LocOrDefault("CRÍTICO!"), position, _critColor, 1.3f);
        }

        public void SpawnDodgeText(Vector3 position)
        {
            Spawn(TextCategory.Damage, "combat_text_dodge".LocOrDefault("ESQUIVA!"), position, _dodgeColor, 1.1f);
        }

        public void SpawnHeal(float amount, Vector3 position)
        {
            if (amount <= 0f) return;
            Spawn(TextCategory.Heal, $"+{Mathf.RoundToInt(amount)}", position, _healColor, 1f);
        }

        // ═══════════════════════════════════════════════════════════
        // EVOLUÇÃO / MERGE / MEGA
        // ═══════════════════════════════════════════════════════════

        public void SpawnEvolutionText(Vector3 position, string text, EvolutionStage stage)
        {
            // Mega evolutions show at 2x scale and other stages at 1.6x. Both pass lifetime 2 and
            // rise speed 1 explicitly.
            float scale = stage == EvolutionStage.Mega ? 2f : 1.6f;
            Spawn(TextCategory.Always, text, position, GetStageColor(stage), scale, 2f, 1f);
        }

        public void SpawnMergeFailText(Vector3 position, string reason)
        {
            // A caller-supplied reason replaces the generic message. Null or empty falls back to
            // the localized key.
            string text = string.IsNullOrEmpty(reason) ? "combat_text_merge_fail".LocOrDefault("Fusão inválida!") : reason;
            Spawn(TextCategory.Always, text, position, _mergeFailColor, 1.1f, 1.4f);
        }

        public void SpawnMegaExpiredText(Vector3 position)
        {
            Spawn(TextCategory.Always, "combat_text_mega_expired".LocOrDefault("MEGA EXPIROU!"), position, _megaExpiredColor, 1.6f, 2f, 1f);
        }

        public void SpawnMegaCountdownText(Vector3 position, int roundsRemaining)
        {
            string text = "combat_text_mega_countdown".LocOrDefault("MEGA: {0} rodada(s)", roundsRemaining);
            Spawn(TextCategory.Always, text, position, _megaCountdownColor, 1.3f, 1.6f);
        }

        /// <summary>Pontos elementais ganhos por absorção: "+N 火" na cor do elemento.</summary>
        public void SpawnXPText(Vector3 position, ElementType element, int amount)
        {
            // Zero is skipped. A positive amount gets an explicit "+", while a negative one
            // already prints its own "-" from ToString. For example, 5 renders as "+5 " followed
            // by the element's kanji.
            if (amount == 0) return;
            string sign = amount > 0 ? "+" : "";
            Spawn(TextCategory.Always, $"{sign}{amount} {element.GetKanji()}", position, element.GetColor(), 1.2f);
        }

        // ═══════════════════════════════════════════════════════════
        // GENÉRICOS
        // ═══════════════════════════════════════════════════════════

        public void SpawnText(string text, Vector3 position, Color color, float scale)
        {
            Spawn(TextCategory.Always, text, position, color, scale);
        }

        /// <summary>Mesmo que SpawnText, com a posição primeiro (SellZone, PlayerHandController).</summary>
        public void SpawnFloatingText(Vector3 position, string text, Color color, float scale)
        {
            // Identical behavior to SpawnText. Only the parameter order differs.
            Spawn(TextCategory.Always, text, position, color, scale);
        }

        // ═══════════════════════════════════════════════════════════
        // BUFFS / FONTES (conselheiro, relíquia, oráculo, honra)
        // ═══════════════════════════════════════════════════════════

        public void SpawnPermanentBuffText(string text, Vector3 position, Color color)
        {
            // Status category: hidden when ShowStatusFloatingTexts is off. The texts also pass a
            // longer lifetime (1.8) and a faster rise (1.2) than the defaults.
            Spawn(TextCategory.Status, text, position, color, 1.1f, 1.8f, 1.2f);
        }

        public void SpawnAdvisorText(string text, Vector3 position, Color color)
        {
            Spawn(TextCategory.Status, text, position, color, 1.2f, 2f, 1f);
        }

        /// <summary>Nome da relíquia que disparou o efeito (dourado).</summary>
        public void SpawnRelicText(string sourceName, Vector3 position)
        {
            Spawn(TextCategory.Status, sourceName, position, _relicColor, 1.1f, 1.6f);
        }

        /// <summary>Nome da escolha do oráculo que disparou o efeito (lilás).</summary>
        public void SpawnOracleText(string sourceName, Vector3 position)
        {
            Spawn(TextCategory.Status, sourceName, position, _oracleColor, 1.1f, 1.6f);
        }

        public void SpawnHonorEventText(string text, Vector3 position, Color color)
        {
            Spawn(TextCategory.Always, text, position, color, 1.3f, 2f, 1f);
        }

        // ═══════════════════════════════════════════════════════════
        // INTERNO
        // ═══════════════════════════════════════════════════════════

        private void Spawn(TextCategory category, string text, Vector3 position, Color color, float scale,
            float lifetime = -1f, float riseSpeed = -1f)
        {
            // Filtered or empty texts return here, before stacking. Suppressed categories
            // therefore never advance the burst counter.
            if (string.IsNullOrEmpty(text) || !IsCategoryEnabled(category)) return;

            // Stacking runs before taking the pooled text, so the text is set up already at its
            // final height.
            position = ApplyStacking(position);

            // Lifetime and riseSpeed reach Setup unchanged, including the -1 default when a caller
            // omits them.
            var floatingText = _pool.Get();
            floatingText.Setup(text, position, color, scale, lifetime, riseSpeed);

            if (_showDebugLogs)
            {
                Debug.Log($"<color=#{ColorUtility.ToHtmlStringRGB(color)}>[FloatingText]</color> {text}");
            }
        }

        /// <summary>Vários textos no mesmo ponto ao mesmo tempo sobem em degraus.</summary>
        private Vector3 ApplyStacking(Vector3 position)
        {
            // Time.time is scaled game time, so the stack window follows the current time scale.
            float now = Time.time;
            // Worked example with window 0.2, radius 0.35 and step 0.45. Three hits land on one
            // spot at 0.0 s, 0.1 s and 0.25 s. Each gap is within 0.2 s, so the counts go 0, 1, 2
            // and the offsets 0, 0.45, 0.9.
            bool sameBurst = now - _lastSpawnTime <= _stackWindow &&
                             (position - _lastSpawnPosition).sqrMagnitude <= _stackRadius * _stackRadius;

            // A burst can chain indefinitely as long as each spawn follows the previous one
            // closely. Any spawn outside the window or radius resets the count to 0.
            _stackCount = sameBurst ? _stackCount + 1 : 0;
            _lastSpawnTime = now;
            _lastSpawnPosition = position;

            return position + Vector3.up * (_stackStep * _stackCount);
        }

        private static bool IsCategoryEnabled(TextCategory category)
        {
            var settings = GameSettings.Instance;
            // Without a GameSettings instance, every category is shown.
            if (settings == null || category == TextCategory.Always) return true;

            var data = settings.Current;
            switch (category)
            {
                case TextCategory.Damage: return data.ShowDamageFloatingTexts;
                case TextCategory.Heal: return data.ShowHealFloatingTexts;
                case TextCategory.Status: return data.ShowStatusFloatingTexts;
                default: return true;
            }
        }

        private Color GetStageColor(EvolutionStage stage)
        {
            switch (stage)
            {
                case EvolutionStage.Baby: return _babyColor;
                case EvolutionStage.Child: return _childColor;
                case EvolutionStage.Adult: return _adultColor;
                case EvolutionStage.Ultimate: return _ultimateColor;
                case EvolutionStage.Mega: return _megaColor;
                // Any stage not listed here falls back to white.
                default: return Color.white;
            }
        }
    }
}
