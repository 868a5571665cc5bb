using Forge.Core.Systems.Player;
using UnityEngine;

namespace Forge.Core.Systems.MatchLobby
{
    /// <summary>
    /// Identidade ranqueada (nome público + ícone), comum a todos os perfis: fica no
    /// RankedGlobalSaveData do SaveManager. O envio ao serviço online acontece depois,
    /// pelo IsProfileDirty (RankedMatchManager / RankedLeaderboardUI).
    /// </summary>
    public class RankedIdentityController : MonoBehaviour
    {
        public static RankedIdentityController Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>O jogador já registrou um nome ranqueado.</summary>
        public bool HasRegisteredIdentity()
        {
            var global = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
            return global != null && global.HasRegisteredName && !string.IsNullOrEmpty(global.GlobalDisplayName);
        }

        /// <summary>Valida e grava a identidade. Falha → chave de loc do erro em <paramref name="errorMsgKey"/>.</summary>
        public bool TryRegisterIdentity(string displayName, string iconId, out string errorMsgKey)
        {
            if (!LocalProfanityFilter.IsValidName(displayName, out errorMsgKey)) return false;

            var global = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
            if (global == null)
            {
                errorMsgKey = "ui_ranked_register_error_save";
                return false;
            }

            global.GlobalDisplayName = displayName;
            global.GlobalProfileIconId = string.IsNullOrEmpty(iconId) ? "icon_default" : iconId;
            global.HasRegisteredName = true;
            global.IsProfileDirty = true;
            SaveManager.Instance.SaveGlobalRankedData(global);

            Debug.Log($"<color=cyan>[RankedIdentity]</color> Identidade registrada: {displayName} ({global.GlobalProfileIconId}).");
            return true;
        }
    }
}
