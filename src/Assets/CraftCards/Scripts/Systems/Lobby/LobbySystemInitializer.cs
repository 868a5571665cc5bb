/*
 * Makes sure each of seven scene systems exists: when the flag is on, Awake looks for each
 * component type and, if none is found, adds it to a new child GameObject named in brackets.
 */
using UnityEngine;
using Forge.Core.Systems.Events;

namespace Forge.Core.Systems.Lobby {
    /// <summary>
    /// Script Helper para automatizar a criação de prefabs de sistema.
    /// Anexe a um GameObject vazio na cena.
    /// </summary>
    public class LobbySystemInitializer : MonoBehaviour {
        [Header("═══ PREFABS (Opcional) ═══")]
        [SerializeField] private GameObject _lobbyManagerPrefab;
        [SerializeField] private GameObject _matchmakingPrefab;
        [SerializeField] private GameObject _aiControllerPrefab;
        [Header("═══ AUTO CREATE ═══")]
        [SerializeField] private bool _autoCreateMissingSystems = true;
        /// <summary>
        /// Running in Awake lets the created systems exist before any Start method runs; turning
        /// the flag off skips every check.
        /// </summary>
        private void Awake( ) {
            if ( !_autoCreateMissingSystems )
                return;
            EnsureSystemExists<LobbyManager>( "LobbyManager" );
            EnsureSystemExists<MatchmakingSystem>( "MatchmakingSystem" );
            EnsureSystemExists<GhostArmyManager>( "GhostArmyManager" );
            EnsureSystemExists<UnitResetManager>( "UnitResetManager" );
            EnsureSystemExists<BattleDamageCalculator>( "BattleDamageCalculator" );
            EnsureSystemExists<EliminationTracker>( "EliminationTracker" );
            EnsureSystemExists<Forge.Core.Systems.AI.AIPlayerController>( "AIPlayerController" );
        }
        private void EnsureSystemExists<T>( string name ) where T : Component {
            // By default inactive objects aren't found, so an inactive existing instance still
            // leads to a second one being created.
            if ( FindFirstObjectByType<T>() == null ) {
                var go = new GameObject( $"[{name}]" );
                // Parenting groups the created systems under this object; destroying it destroys
                // them too.
                go.transform.SetParent( transform );
                go.AddComponent<T>();
                UnityEngine.Debug.Log( $"<color=cyan>[LobbyInit]</color> Created {name}" );
            }
        }
    }
}
