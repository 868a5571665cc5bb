using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.Cosmetics;

namespace Forge.Core.Systems.Cosmetics
{
    /// <summary>
    /// Coleção de cosméticos do perfil ativo (singleton persistente, DontDestroyOnLoad).
    /// Desbloqueados e equipados vivem no ProfileSaveData (UnlockedCosmetics / EquippedCosmetics);
    /// as definições vêm do CosmeticDatabaseSO (atribuído ou Resources "CosmeticDatabase").
    ///
    /// Regras:
    /// - Só um cosmético equipado por slot (CosmeticType): equipar um chapéu troca o anterior.
    /// - Só se equipa o que está desbloqueado; um item "randomizer" exige ao menos um item normal
    ///   desbloqueado do mesmo tipo e, na hora de desenhar, vira um desses itens sorteado
    ///   (o sorteio vale até a próxima cena, troca de equipamento ou de perfil).
    /// - Equipados que deixaram de estar desbloqueados não são desenhados.
    /// </summary>
    public class CosmeticManager : MonoBehaviour
    {
        public static CosmeticManager Instance { get; private set; }

        private const string DATABASE_RESOURCE = "CosmeticDatabase";

        [Header("═══ DATA ═══")]
        [Tooltip("Banco de cosméticos. Se vazio, carrega Resources/CosmeticDatabase.")]
        [SerializeField] private CosmeticDatabaseSO _database;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs;

        // Sorteio dos itens "randomizer" (por tipo), válido para a cena/perfil atuais
        private readonly Dictionary<CosmeticType, CosmeticSO> _randomizerPicks = new Dictionary<CosmeticType, CosmeticSO>();
        private ProfileSaveData _picksProfile;

        private ProfileSaveData CurrentProfile => SaveManager.Instance != null ? SaveManager.Instance.CurrentProfile : null;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            if (_database == null)
            {
                _database = Resources.Load<CosmeticDatabaseSO>(DATABASE_RESOURCE);
                if (_database == null)
                {
                    Debug.LogWarning("<color=orange>[CosmeticManager]</color> CosmeticDatabaseSO não atribuído nem encontrado em Resources/CosmeticDatabase.");
                }
            }

            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
                Instance = null;
            }
        }

        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Nova cena (nova partida ou volta ao menu): novo sorteio dos randomizers
            _randomizerPicks.Clear();
        }

        // ═══════════════════════════════════════════════════════════
        // CONSULTAS
        // ═══════════════════════════════════════════════════════════

        public CosmeticSO GetCosmeticById(string cosmeticId)
        {
            if (_database == null || string.IsNullOrEmpty(cosmeticId)) return null;
            return _database.GetCosmeticById(cosmeticId);
        }

        public bool IsCosmeticUnlocked(string cosmeticId)
        {
            var profile = CurrentProfile;
            return profile != null && !string.IsNullOrEmpty(cosmeticId) &&
                   profile.UnlockedCosmetics != null && profile.UnlockedCosmetics.Contains(cosmeticId);
        }

        /// <summary>Quantos cosméticos normais (não randomizer) desse tipo estão desbloqueados.</summary>
        public int GetNormalUnlockedCount(CosmeticType type)
        {
            return GetNormalUnlocked(type).Count;
        }

        /// <summary>
        /// Cosméticos a desenhar nas unidades do jogador, na ordem em que foram equipados.
        /// Randomizers viram o item sorteado do seu tipo; itens não desbloqueados ficam de fora.
        /// </summary>
        public List<CosmeticSO> GetAllEquippedCosmetics()
        {
            var result = new List<CosmeticSO>();
            var profile = CurrentProfile;
            if (profile == null || profile.EquippedCosmetics == null) return result;

            if (_picksProfile != profile)
            {
                _randomizerPicks.Clear();
                _picksProfile = profile;
            }

            foreach (string id in profile.EquippedCosmetics)
            {
                if (!IsCosmeticUnlocked(id)) continue;

                CosmeticSO cosmetic = GetCosmeticById(id);
                if (cosmetic == null) continue;

                if (cosmetic.IsRandomizer)
                {
                    cosmetic = GetRandomizerPick(cosmetic.Type);
                    if (cosmetic == null) continue;
                }

                if (!result.Contains(cosmetic)) result.Add(cosmetic);
            }

            return result;
        }

        // ═══════════════════════════════════════════════════════════
        // AÇÕES
        // ═══════════════════════════════════════════════════════════

        /// <summary>Desbloqueia no perfil (recompensa de quest). Retorna false se já estava desbloqueado.</summary>
        public bool UnlockCosmetic(string cosmeticId)
        {
            var profile = CurrentProfile;
            if (profile == null || string.IsNullOrEmpty(cosmeticId)) return false;

            if (profile.UnlockedCosmetics == null) profile.UnlockedCosmetics = new List<string>();
            if (profile.UnlockedCosmetics.Contains(cosmeticId)) return false;

            if (_database != null && GetCosmeticById(cosmeticId) == null)
            {
                Debug.LogWarning($"<color=orange>[CosmeticManager]</color> Cosmético '{cosmeticId}' não existe no banco; desbloqueado mesmo assim.");
            }

            profile.UnlockedCosmetics.Add(cosmeticId);
            _randomizerPicks.Clear();
            SaveManager.Instance.SaveProfile(false);

            Debug.Log($"<color=#FFD700>[CosmeticManager]</color> Cosmético desbloqueado: {cosmeticId}");
            return true;
        }

        /// <summary>
        /// Equipa um cosmético desbloqueado, tirando o que ocupava o mesmo slot (tipo).
        /// </summary>
        public bool EquipCosmetic(string cosmeticId)
        {
            var profile = CurrentProfile;
            if (profile == null) return false;

            CosmeticSO cosmetic = GetCosmeticById(cosmeticId);
            if (cosmetic == null)
            {
                Debug.LogWarning($"<color=orange>[CosmeticManager]</color> Cosmético '{cosmeticId}' não encontrado.");
                return false;
            }

            if (!IsCosmeticUnlocked(cosmeticId))
            {
                Debug.LogWarning($"<color=orange>[CosmeticManager]</color> Cosmético '{cosmeticId}' está bloqueado.");
                return false;
            }

            if (cosmetic.IsRandomizer && GetNormalUnlockedCount(cosmetic.Type) < 1)
            {
                Debug.LogWarning($"<color=orange>[CosmeticManager]</color> Randomizer '{cosmeticId}' exige um {cosmetic.Type} normal desbloqueado.");
                return false;
            }

            if (profile.EquippedCosmetics == null) profile.EquippedCosmetics = new List<string>();

            // Um por slot
            profile.EquippedCosmetics.RemoveAll(id =>
            {
                var other = GetCosmeticById(id);
                return id == cosmeticId || (other != null && other.Type == cosmetic.Type);
            });
            profile.EquippedCosmetics.Add(cosmeticId);

            _randomizerPicks.Remove(cosmetic.Type);
            SaveManager.Instance.SaveProfile();

            if (_showDebugLogs) Debug.Log($"<color=cyan>[CosmeticManager]</color> Equipado: {cosmeticId} ({cosmetic.Type})");
            return true;
        }

        public bool UnequipCosmetic(string cosmeticId)
        {
            var profile = CurrentProfile;
            if (profile == null || profile.EquippedCosmetics == null || string.IsNullOrEmpty(cosmeticId)) return false;

            if (!profile.EquippedCosmetics.Remove(cosmeticId)) return false;

            CosmeticSO cosmetic = GetCosmeticById(cosmeticId);
            if (cosmetic != null) _randomizerPicks.Remove(cosmetic.Type);

            SaveManager.Instance.SaveProfile();

            if (_showDebugLogs) Debug.Log($"<color=cyan>[CosmeticManager]</color> Desequipado: {cosmeticId}");
            return true;
        }

        // ═══════════════════════════════════════════════════════════
        // INTERNO
        // ═══════════════════════════════════════════════════════════

        private List<CosmeticSO> GetNormalUnlocked(CosmeticType type)
        {
            var list = new List<CosmeticSO>();
            if (_database == null || _database.AllCosmetics == null) return list;

            foreach (var cosmetic in _database.AllCosmetics)
            {
                if (cosmetic == null || cosmetic.IsRandomizer || cosmetic.Type != type) continue;
                if (IsCosmeticUnlocked(cosmetic.CosmeticId)) list.Add(cosmetic);
            }
            return list;
        }

        private CosmeticSO GetRandomizerPick(CosmeticType type)
        {
            if (_randomizerPicks.TryGetValue(type, out var pick) && pick != null && IsCosmeticUnlocked(pick.CosmeticId))
            {
                return pick;
            }

            var candidates = GetNormalUnlocked(type);
            pick = candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : null;
            _randomizerPicks[type] = pick;
            return pick;
        }
    }
}
