/*
 * Holds the tunable numbers for battle formation placement as a Unity asset. GetFormationSlot
 * passes the asset to FormationSolver, which reads these fields to turn a team side, a role, an
 * index within that role and team counts into one world position. The Range attributes only bound
 * inspector edits, and the solver applies its own clamps afterwards.
 */
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Systems.Combat.Formation
{
    /// <summary>
    /// Configuração ajustável da formação tática (RTS-style deployment).
    /// Simula recuo tático e arremesso atrás da cerca vermelha para ocupar o terreno.
    /// </summary>
    [CreateAssetMenu(fileName = "FormationConfig", menuName = "Forge/Combat/Formation Config")]
    public class FormationConfigSO : ScriptableObject
    {
        /// <summary> Resolve e retorna o slot tático absoluto no mundo. </summary>
        public Vector3 GetFormationSlot(Transform anchor, int teamSide, CombatRole role, int indexInRole, int totalInRole, int totalTeamUnits = 9)
        {
            // The solver treats teamSide >= 0 as the enemy side and negative values as the player.
            return FormationSolver.GetFormationSlot(anchor, teamSide, role, indexInRole, totalInRole, totalTeamUnits, this);
        }

        [Header("═══ SPACING (HORIZONTAL) ═══")]
        [Tooltip("Espaçamento horizontal fallback entre unidades na mesma linha")]
        [SerializeField, Range(1.5f, 6f)] public float HorizontalSpacing = 3.2f;

        /// <summary>
        /// A value of 0 falls back to HorizontalSpacing. The solver then scales the spacing by
        /// totalTeamUnits / 4, clamped to 0.75..1, so a 2-unit team at 2.8 gets 2.1.
        /// </summary>
        [Tooltip("Espaçamento horizontal específico para o Player (se <= 0, usa HorizontalSpacing).")]
        [SerializeField, Range(0f, 6f)] public float PlayerHorizontalSpacing = 2.8f;

        [Tooltip("Espaçamento horizontal específico para o Inimigo (se <= 0, usa HorizontalSpacing).")]
        [SerializeField, Range(0f, 6f)] public float EnemyHorizontalSpacing = 2.8f;

        [Header("═══ DEPTH BY ROLE (VERTICAL) ═══")]
        [Tooltip("Distância da linha Frontline em relação ao centro de choque")]
        [SerializeField, Range(0.5f, 3f)] public float FrontlineDistance = 1.0f;

        /// <summary>
        /// The solver uses at least FrontlineDistance + 1.2 here, so a FrontlineDistance of 3 turns
        /// a Midline of 2.2 into 4.2. Backline is likewise raised to at least that Midline + 1.2.
        /// </summary>
        [Tooltip("Distância da linha Midline (separação real de profundidade da Frontline)")]
        [SerializeField, Range(1f, 4f)] public float MidlineDistance = 2.2f;

        [Tooltip("Distância da linha Backline (retaguarda aproveitando o recuo até a borda branca)")]
        [SerializeField, Range(2f, 5f)] public float BacklineDistance = 3.4f;

        /// <summary>
        /// The solver clamps this to 1.8..2.4, so larger values change nothing.
        /// </summary>
        [Tooltip("Offset lateral do Assassin (distribui nas asas e flancos)")]
        [SerializeField, Range(1.5f, 5f)] public float AssassinLateralOffset = 2.4f;

        /// <summary>
        /// After depth is mirrored, player rows sit at negative Z and enemy rows at positive Z, and
        /// the matching Z offset then shifts the whole team.
        /// </summary>
        [Header("═══ ARENA TERRITORY OFFSETS ═══")]
        [Tooltip("Ajuste em Z para o time do Player (recua a Frontline para dar respiro de choque e leva a Backline para a borda branca)")]
        [SerializeField, Range(-4f, 2f)] public float PlayerZOffset = -1.4f;

        [Tooltip("Ajuste em Z para o time Inimigo (mantém o exército no campo superior com amplo respiro da cerca)")]
        [SerializeField, Range(-3f, 2f)] public float EnemyZOffset = -0.5f;

        [Tooltip("Deslocamento horizontal em X para o time do Player (-X move para a esquerda da tela)")]
        [SerializeField, Range(-8f, 0f)] public float PlayerXOffset = -2.5f;

        [Tooltip("Deslocamento horizontal em X para o time Inimigo (+X move para a direita da tela)")]
        [SerializeField, Range(0f, 8f)] public float EnemyXOffset = 2.5f;

        [Header("═══ HORIZONTAL ALIGNMENT ═══")]
        [Tooltip("Se true, centraliza ambos os times no mesmo eixo X da arena, garantindo alinhamento mútuo")]
        [SerializeField] public bool AlignHorizontalCenter = true;

        /// <summary>
        /// This replaces the anchor's X when AlignHorizontalCenter is on, and the team X offsets
        /// then split the two sides around it, for example 8.5 - 2.5 = 6 for the player.
        /// </summary>
        [Tooltip("Posição X central da arena quando AlignHorizontalCenter estiver ativo")]
        [SerializeField, Range(0f, 15f)] public float ArenaCenterX = 8.5f;

        /// <summary>
        /// Outer front and mid units move back by their distance from the row centre × CurveDepth,
        /// while outer backline units move forward by half that. The noise uses sine and cosine of
        /// the index and role, so each slot gets the same offset on every call.
        /// </summary>
        [Header("═══ ORGANIC VARIATION ═══")]
        [Tooltip("Curvatura da linha. Valores > 0 puxam as pontas para trás (arco / V-shape).")]
        [SerializeField, Range(0f, 1f)] public float CurveDepth = 0.25f;

        [Tooltip("Amplitude do zigue-zague alternado entre unidades da mesma linha")]
        [SerializeField, Range(0f, 0.5f)] public float StaggerAmount = 0.15f;

        [Tooltip("Ruído orgânico determinístico (não muda entre frames)")]
        [SerializeField, Range(0f, 0.3f)] public float RandomNoise = 0.10f;

        [Header("═══ ANIMATION ═══")]
        [Tooltip("Velocidade de marcha do player para a formação")]
        [SerializeField, Range(0.5f, 15f)] public float PlayerMarchSpeed = 7.5f;

        [Tooltip("Velocidade de marcha do inimigo (ghost) para a formação")]
        [SerializeField, Range(2f, 15f)] public float EnemyMarchSpeed = 8.5f;

        [Tooltip("Delay entre cada unidade começar a marchar (cascata)")]
        [SerializeField, Range(0f, 0.5f)] public float StaggerDelay = 0.12f;
    }
}
