/*
 * Holds the Duo partner's latest army snapshot and the Wu Xing harmony derived from it, and relays
 * quick chat through the shared room. Each accepted snapshot runs EvaluateHarmony, which compares
 * the dominant element of the local army with the partner's and raises OnPerfectHarmonyChanged
 * only when the result flips. Outgoing chat goes to the online service with the room id and host
 * flag. Incoming chat arrives through the lobby manager's room updates, where a rising per-player
 * counter marks a new message. Chat in both directions needs IsSessionActive, which requires Duo
 * mode and a room id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data.Online;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Sessão cooperativa do Duo na cena de gameplay:
    /// - guarda o espelho do parceiro (DuoPartnerSnapshot) que o DuoCombatSyncManager traz da sala a cada Setup/Shopping;
    /// - Harmonia Wu Xing (Perfect Harmony): o elemento dominante de um time gera o do outro no ciclo Sheng;
    /// - quick chat pela sala: envia a mensagem do jogador e anuncia a do parceiro quando a sala sincronizada traz uma nova.
    /// </summary>
    public class DuoCoopSystem : MonoBehaviour
    {
        public static DuoCoopSystem Instance { get; private set; }

        public event Action<bool> OnPerfectHarmonyChanged;
        public event Action<string> OnQuickChatReceived;

        public DuoPartnerSnapshot PartnerSnapshot { get; private set; }
        public bool HasPerfectHarmony { get; private set; }

        /// <summary>Partida Duo com sala: há um parceiro com quem sincronizar.</summary>
        public bool IsSessionActive => GameLoopManager.Instance != null && GameLoopManager.Instance.IsDuoMode && !string.IsNullOrEmpty(RoomId);

        /// <summary>
        /// Prefers the lobby's current room and falls back to the session id stored in the current
        /// run when the lobby has none.
        /// </summary>
        private static string RoomId => DuoLobbyManager.Instance?.CurrentRoom?.RoomId ?? SaveManager.Instance?.CurrentRun?.DuoSessionId;
        private static bool IsHost => DuoLobbyManager.Instance != null && DuoLobbyManager.Instance.IsHost;

        /// <summary>
        /// Highest partner chat counter already announced; it starts at 0 and is never lowered
        /// here.
        /// </summary>
        private int _partnerChatCount;
        private bool _isSubscribed;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnEnable()
        {
            // Subscribes only if the lobby manager exists when this component is enabled; the flag
            // keeps repeated enables from adding the handler twice.
            if (!_isSubscribed && DuoLobbyManager.Instance != null)
            {
                DuoLobbyManager.Instance.OnRoomUpdated += HandleRoomUpdated;
                _isSubscribed = true;
            }
        }

        private void OnDisable()
        {
            if (_isSubscribed && DuoLobbyManager.Instance != null)
            {
                DuoLobbyManager.Instance.OnRoomUpdated -= HandleRoomUpdated;
            }
            // Cleared even when the lobby manager is gone, so the next enable can subscribe again.
            _isSubscribed = false;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Novo espelho do parceiro; um antigo (isFresh falso) só entra se ainda não há nenhum.</summary>
        public void UpdatePartnerSnapshot(DuoPartnerSnapshot snapshot, bool isFresh)
        {
            // A stale snapshot only fills an empty slot; once any snapshot is held, only fresh
            // ones replace it.
            if (snapshot == null || (!isFresh && PartnerSnapshot != null)) return;

            var previous = PartnerSnapshot;
            PartnerSnapshot = snapshot;
            // Logs only when the round or army size changes, so repeated identical syncs stay
            // silent.
            if (previous == null || previous.Round != snapshot.Round || previous.Army.Count != snapshot.Army.Count)
                Debug.Log($"<color=cyan>[DuoCoopSystem]</color> Espelho do parceiro {snapshot.PartnerName}: round {snapshot.Round}, {snapshot.Army.Count} unidade(s).");
            // Harmony is rechecked on every accepted snapshot, against the player's army as it
            // stands at that moment.
            EvaluateHarmony();
        }

        public void SendQuickChat(string messageKey)
        {
            if (!IsSessionActive || string.IsNullOrEmpty(messageKey)) return;

            // Prefers the dedicated Duo service and falls back to the current online service.
            var service = OnlineServiceLocator.DuoService ?? OnlineServiceLocator.Current;
            if (service == null) return;
            // The returned task is not awaited, so the log below records the request, not a
            // confirmed delivery.
            service.SendDuoQuickChatAsync(RoomId, IsHost, messageKey);
            Debug.Log($"<color=cyan>[DuoCoopSystem]</color> Quick chat enviado: {messageKey}");
        }

        private void HandleRoomUpdated(DuoRoomData room)
        {
            if (room == null || !IsSessionActive) return;

            // Each side reads the other's fields: the host reads the guest's counter and key, and
            // the guest reads the host's.
            int count = IsHost ? room.GuestChatCount : room.HostChatCount;
            string key = IsHost ? room.GuestChatKey : room.HostChatKey;
            // A message counts as new only when its counter rises: going from 2 to 3 announces the
            // key once, and later updates still at 3 are ignored.
            if (count <= _partnerChatCount || string.IsNullOrEmpty(key)) return;

            _partnerChatCount = count;
            Debug.Log($"<color=cyan>[DuoCoopSystem]</color> Quick chat do parceiro: {key}");
            // Listeners receive the localized text, not the key.
            OnQuickChatReceived?.Invoke(key.Loc());
        }

        private void EvaluateHarmony()
        {
            ElementType mine = DominantElement(UnitResetManager.Instance != null ? UnitResetManager.Instance.CollectPlayerArmy() : null);
            ElementType partner = DominantElement(PartnerSnapshot != null ? PartnerSnapshot.Army : null);
            // Harmony needs both armies to have a dominant element, and one of them must generate
            // the other in the Sheng cycle, in either direction.
            bool harmony = mine != ElementType.None && partner != ElementType.None &&
                           (mine.GetGeneratedElement() == partner || partner.GetGeneratedElement() == mine);

            // The event fires only when the state changes.
            if (harmony == HasPerfectHarmony) return;
            HasPerfectHarmony = harmony;
            Debug.Log($"<color=cyan>[DuoCoopSystem]</color> Harmonia Wu Xing {(harmony ? "ativa" : "desfeita")}: {mine} + {partner}");
            OnPerfectHarmonyChanged?.Invoke(harmony);
        }

        /// <summary>O elemento Wu Xing mais presente no exército (None sem unidades elementais).</summary>
        private static ElementType DominantElement(List<PlayerUnitData> army)
        {
            if (army == null) return ElementType.None;
            var counts = new Dictionary<ElementType, int>();
            ElementType best = ElementType.None;
            foreach (var unit in army)
            {
                // Only elements that have a Sheng successor are counted.
                if (unit == null || unit.Element.GetGeneratedElement() == ElementType.None) continue;
                counts.TryGetValue(unit.Element, out int n);
                counts[unit.Element] = ++n;
                // A tie keeps the element that reached the count first: Fire, Water, Water, Fire
                // ends with Water, since Fire's second unit only equals Water's 2.
                if (best == ElementType.None || n > counts[best]) best = unit.Element;
            }
            return best;
        }
    }
}
