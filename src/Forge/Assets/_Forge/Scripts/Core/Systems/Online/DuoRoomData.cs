using Firebase.Firestore;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Sala Duo 2v2 (documento duoRooms/{RoomCode} no Firestore): identidade e ranque dos dois parceiros,
    /// prontidão do lobby e do combate, advisor, snapshot do time, progresso do combate e quick chat de cada lado.
    /// Cada jogador escreve apenas o seu lado (Host* ou Guest*); PartnerLeft é marcado por quem sai da partida.
    /// </summary>
    [FirestoreData]
    public class DuoRoomData
    {
        [FirestoreProperty] public string RoomId { get; set; }
        [FirestoreProperty] public string RoomCode { get; set; }

        // ═══ HOST ═══
        [FirestoreProperty] public string HostUid { get; set; }
        [FirestoreProperty] public string HostDisplayName { get; set; }
        [FirestoreProperty] public string HostProfileIconId { get; set; }
        [FirestoreProperty] public int HostRP { get; set; }
        [FirestoreProperty] public RankTier HostTier { get; set; }
        [FirestoreProperty] public bool HostIsReady { get; set; }
        [FirestoreProperty] public string HostAdvisorId { get; set; }
        [FirestoreProperty] public string HostSnapshotJson { get; set; }
        [FirestoreProperty] public bool HostCombatReady { get; set; }
        [FirestoreProperty] public float HostCombatHp { get; set; } = 1f;
        [FirestoreProperty] public float HostEnemyCombatHp { get; set; } = 1f;
        [FirestoreProperty] public bool HostCombatFinished { get; set; }
        [FirestoreProperty] public bool HostCombatWon { get; set; }
        [FirestoreProperty] public string HostChatKey { get; set; }
        [FirestoreProperty] public int HostChatCount { get; set; }

        // ═══ GUEST ═══
        [FirestoreProperty] public string GuestUid { get; set; }
        [FirestoreProperty] public string GuestDisplayName { get; set; }
        [FirestoreProperty] public string GuestProfileIconId { get; set; }
        [FirestoreProperty] public int GuestRP { get; set; }
        [FirestoreProperty] public RankTier GuestTier { get; set; }
        [FirestoreProperty] public bool GuestIsReady { get; set; }
        [FirestoreProperty] public string GuestAdvisorId { get; set; }
        [FirestoreProperty] public string GuestSnapshotJson { get; set; }
        [FirestoreProperty] public bool GuestCombatReady { get; set; }
        [FirestoreProperty] public float GuestCombatHp { get; set; } = 1f;
        [FirestoreProperty] public float GuestEnemyCombatHp { get; set; } = 1f;
        [FirestoreProperty] public bool GuestCombatFinished { get; set; }
        [FirestoreProperty] public bool GuestCombatWon { get; set; }
        [FirestoreProperty] public string GuestChatKey { get; set; }
        [FirestoreProperty] public int GuestChatCount { get; set; }

        // ═══ PARTIDA ═══
        [FirestoreProperty] public bool PartnerLeft { get; set; }

        public bool HasGuest => !string.IsNullOrEmpty(GuestUid);
        public bool BothReady => HostIsReady && GuestIsReady;
    }
}
