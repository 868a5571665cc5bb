/*
 * Serializable record describing one ranked tier: its enum value, localized name key, minimum RP
 * threshold, icon, apex flag and theme colour. It has no logic of its own; TierColor defaults to
 * white when left unset.
 */
using System;
using UnityEngine;
using Forge.Core.Systems.Online;

namespace Forge.Core.Data.Online
{
    [Serializable]
    public class RankTierDefinition
    {
        [Tooltip("O Tier (Enum)")]
        public RankTier Tier;

        [Tooltip("Chave de localizacao do nome do Tier, ex: 'tier_bronze_3'")]
        public string DisplayNameLocKey;

        [Tooltip("RP minimo para alcancar este Tier")]
        public int MinRP;

        [Tooltip("Icone/Emblema do Tier")]
        public Sprite TierIcon;

        [Tooltip("Se verdadeiro, é um Tier Ápice (sem divisões fixas, com acúmulo contínuo de RP e ranking no Leaderboard)")]
        public bool IsApexTier;

        [Tooltip("Cor tema do Tier para textos e brilhos de interface")]
        public Color TierColor = Color.white;
    }
}
