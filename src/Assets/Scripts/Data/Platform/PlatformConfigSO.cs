/*
 * Holds the build platform choice and the Steam app IDs in one asset, reached through a static
 * instance that is loaded lazily from Resources and then cached. The static platform flags are
 * fixed in code and do not read the serialized CurrentPlatform field. GetEffectiveSteamAppId picks
 * between the two IDs based on whether the game runs in the Editor and on a flag.
 */
using UnityEngine;

namespace Forge.Core.Data.Platform
{
    [CreateAssetMenu(fileName = "PlatformConfig", menuName = "Forge/Platform/Platform Config", order = 0)]
    public class PlatformConfigSO : ScriptableObject
    {
        [Header("Target Platform")]
        [Tooltip("A plataforma para a qual você deseja compilar o jogo. Mudar esta opção e clicar em 'Apply' no Inspector recompilará o projeto com as defines corretas.")]
        public TargetPlatform CurrentPlatform;

        [Tooltip("Se true, usa DevSteamAppId (Spacewar 480) no Editor. Se false, usa o SteamAppId real.")]
        public bool UseDevAppIdInEditor = false;

        private static PlatformConfigSO _cachedInstance;
        public static PlatformConfigSO Instance
        {
            get
            {
                // Unity's overloaded null check also catches a cached asset that has been
                // destroyed, so it is loaded again.
                if (_cachedInstance == null)
                {
                    _cachedInstance = Resources.Load<PlatformConfigSO>("PlatformConfig");
                    if (_cachedInstance == null)
                    {
                        // Without a PlatformConfig asset in a Resources folder, an unsaved
                        // instance with the field defaults is used, so SteamAppId is 0.
                        _cachedInstance = ScriptableObject.CreateInstance<PlatformConfigSO>();
                    }
                }
                return _cachedInstance;
            }
        }

        public uint GetEffectiveSteamAppId()
        {
            // Example: in the Editor with the flag on, DevSteamAppId is returned, which is 480 by
            // default. In a player build Application.isEditor is false, so SteamAppId is returned
            // whatever the flag says.
            if (Application.isEditor && UseDevAppIdInEditor)
            {
                return DevSteamAppId;
            }
            return SteamAppId;
        }
        
        public static TargetPlatform ActivePlatform
        {
            get
            {
                return TargetPlatform.Firebase;
            }
        }

        public static TargetPlatform CompiledPlatform => TargetPlatform.Firebase;

        /// <summary>
        /// Since ActivePlatform returns Firebase, only IsFirebase is true of these three.
        /// </summary>
        public static bool IsSteam => ActivePlatform == TargetPlatform.Steam;
        public static bool IsFirebase => ActivePlatform == TargetPlatform.Firebase;
        public static bool IsOffline => ActivePlatform == TargetPlatform.Offline;
        
        [Header("Steam Configuration")]
        [Tooltip("AppID oficial do jogo na Steam (Produção).")]
        public uint SteamAppId = 0;
        
        [Tooltip("AppID de desenvolvimento da Valve para testes locais / Spacewar (Development).")]
        public uint DevSteamAppId = 480;
        
        [Tooltip("Permite desativar a inicialização da Steam no Editor para testar fluxos offline sem precisar fechar o cliente Steam.")]
        public bool EnableSteamInEditor = true;
        
        [Tooltip("URL da página do jogo na loja Steam.")]
        public string SteamStoreUrl = "https://store.steampowered.com/app/YOUR_STEAM_APP_ID/Mokomon_Five_Elements";
    }
}
