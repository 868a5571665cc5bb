using UnityEngine;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Service Locator para IOnlineService.
    /// Permite trocar a implementacao (ex.: MockOnlineService para testes)
    /// sem alterar nenhum sistema consumidor.
    ///
    /// Uso: OnlineServiceLocator.Current.AuthenticateAnonymousAsync()
    /// </summary>
    public static class OnlineServiceLocator
    {
        private static IOnlineService _instance;

        public static IOnlineService Current
        {
            get => _instance;
            set
            {
                _instance = value;
                Debug.Log($"<color=cyan>[OnlineServiceLocator]</color> Servico configurado: {value?.GetType().Name ?? "NULL"}");
            }
        }

        /// <summary>
        /// Servico do Duo Co-op. Os sistemas Duo usam "DuoService ?? Current": sem um servico proprio, o Duo usa o atual.
        /// </summary>
        public static IOnlineService DuoService { get; set; }

        /// <summary>
        /// Garante um servico configurado: sem servico, cria o mock ou o Firebase (e autentica). Pedido o real com o
        /// mock em uso (o Duo nunca sincroniza pelo mock), o Firebase vira o DuoService.
        /// </summary>
        public static void EnsureInitialized(bool useMock)
        {
            if (_instance == null)
            {
                Current = useMock ? (IOnlineService)new MockOnlineService() : new FirebaseOnlineService();
                _ = _instance.AuthenticateAnonymousAsync();
            }
            else if (!useMock && _instance is MockOnlineService && DuoService == null)
            {
                DuoService = new FirebaseOnlineService();
                _ = DuoService.AuthenticateAnonymousAsync();
                Debug.Log("<color=cyan>[OnlineServiceLocator]</color> DuoService configurado: FirebaseOnlineService");
            }
        }

        /// <summary>Verifica se o servico atual e valido e autenticado.</summary>
        public static bool IsOnline => _instance != null && _instance.IsAuthenticated;

        /// <summary>
        /// Nome global de exibicao do jogador. 
        /// Prioridade: 1. Nome do servico online (se online). 2. Nome salvo no disco RankedGlobalSaveData. 3. "Jogador"
        /// </summary>
        public static string PlayerDisplayName
        {
            get
            {
                if (IsOnline && !string.IsNullOrEmpty(_instance.PlayerDisplayName))
                    return _instance.PlayerDisplayName;

                var globalRanked = Forge.Core.Systems.SaveManager.Instance?.LoadGlobalRankedData();
                if (globalRanked != null && !string.IsNullOrEmpty(globalRanked.GlobalDisplayName))
                    return globalRanked.GlobalDisplayName;

                return "Jogador";
            }
        }

        /// <summary>ID do jogador autenticado, ou vazio se offline.</summary>
        public static string PlayerId => _instance?.PlayerId ?? string.Empty;
    }
}
