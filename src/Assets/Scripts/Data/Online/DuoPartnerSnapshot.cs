using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Data.Online
{
    /// <summary>
    /// Estrutura para armazenar o espelho do parceiro de Trio Duo.
    /// Contém todos os dados necessários para recriar visualmente o parceiro
    /// no oponente quando o Mega Unite acontece.
    /// Enviado uma vez na Trio Intro e atualizado a cada round no Sync.
    /// </summary>
    [System.Serializable]
    public class DuoPartnerSnapshot
    {
        public string PartnerName;
        public string PartnerUid;
        public AdvisorSO PartnerAdvisor;
        public List<PlayerUnitData> Army = new List<PlayerUnitData>();
        public int PartnerTrophies;
        public int PartnerSeals;
        public int Round = 1;
        public DateTime SnapshotTime;

        public bool HasUnits => Army != null && Army.Count > 0;
        public bool IsValid => HasUnits || PartnerAdvisor != null || !string.IsNullOrEmpty(PartnerName);
    }
}
