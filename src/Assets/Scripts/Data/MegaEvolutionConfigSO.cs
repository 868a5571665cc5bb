/*
 * Holds the tuning for Mega Evolution as one asset: the duration in rounds, a cap per team, the
 * theme cue with its fade and length, and the colours of the countdown and expiry text. Values are
 * public fields read directly, except the debug flag.
 */
using UnityEngine;
using Forge.Core.Audio;

namespace Forge.Core.Data
{
    /// <summary>
    /// Configuração central do sistema de Mega Evolution.
    /// Centraliza durações, limites, música temática e parâmetros visuais.
    /// Criar via Project > Create > Forge > Evolution > Mega Config
    /// </summary>
    [CreateAssetMenu(fileName = "MegaEvolutionConfig", menuName = "Forge/Evolution/Mega Config")]
    public class MegaEvolutionConfigSO : ScriptableObject
    {
        /// <summary>
        /// Read-only view of the serialized flag, so callers cannot switch logging through this
        /// property.
        /// </summary>
        public bool ShowDebugLogs => _showDebugLogs;
        [Header("🔧 DEBUG")]
        [SerializeField] private bool _showDebugLogs = true;
        [Header("⏱️ TIMER")]
        [Tooltip("Duração global do Mega em rounds. Aplicada a todos os jogadores (player e IA).")]
        [Range(1, 20)]
        public int DefaultDurationRounds = 3;

        /// <summary>
        /// Range limits only the Inspector slider; code can still assign values outside 1 to 5.
        /// </summary>
        [Tooltip("Máximo de Megas permitidos em campo simultaneamente por time.")]
        [Range(1, 5)]
        public int MaxMegasPerTeam = 1;

        [Header("🎵 MÚSICA TEMÁTICA")]
        [Tooltip("AudioCueSO reproduzido quando um Mega entra em campo. Faz crossfade suave com a música atual.")]
        public AudioCueSO MegaThemeCue;

        /// <summary>
        /// MegaMusicController uses this as the fade into the theme and again as the fade when the
        /// previous music returns.
        /// </summary>
        [Tooltip("Duração do crossfade de entrada e saída da música Mega (em segundos).")]
        [Range(0.5f, 5f)]
        public float MusicCrossfadeDuration = 2.5f;

        /// <summary>
        /// Counted with a real-time wait, which restarts from the full length each time the theme
        /// is requested again.
        /// </summary>
        [Tooltip("Duração total da música Mega em segundos (wall-clock time, ignora game phase e pause).")]
        [Range(10f, 300f)]
        public float MusicDurationSeconds = 60f;

        [Header("✨ FEEDBACK VISUAL")]
        [Tooltip("Cor do floating text de contagem regressiva exibido sobre os Megas na Setup Phase.")]
        public Color CountdownTextColor = new Color(1f, 0.6f, 0.1f); // Âmbar/laranja

        [Tooltip("Cor do floating text exibido quando o Mega expira.")]
        public Color ExpiredTextColor = new Color(0.8f, 0.2f, 1f); // Roxo/magenta Mega
    }
}
