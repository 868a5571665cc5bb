using UnityEngine;
using CraftCards;
using Forge.Core.Enums;
using Forge.Core.Data.Events;

namespace Forge.Core.Data
{
    /// <summary>
    /// Agrega perfis de componentes visuais reutilizáveis para ambientes ultra-premium (Honor Mode).
    /// Organiza elementos, raridades e perfis semânticos por comportamento (Ex: Conselheiros, Oráculos, etc).
    /// </summary>
    [CreateAssetMenu(fileName = "ShopTheme", menuName = "Forge/Shop Theme")]
    public class ShopThemeSO : ScriptableObject
    {
        [Header("Configuração Visual dos Conselheiros (Honor Mode)")]
        [SerializeField] private AdvisorVisualProfile _advisorProfile;

        [Header("Configuração Visual de Eventos (Honor Mode)")]
        [SerializeField] private OracleVisualProfile _oracleProfile;
        [SerializeField] private RelicVisualProfile[] _relicProfiles;

        [Header("Frames por Estágio Evolutivo")]
        [SerializeField] private StageFrameProfile[] _stageFrames;

        [Header("Frame Padrão")]
        [Tooltip("Usado quando nenhum frame específico do estágio é encontrado.")]
        [SerializeField] private Sprite _defaultFrame;

        [Header("Perfis por Elemento")]
        [SerializeField] private ElementVisualProfile[] _elementProfiles;

        [Header("Perfis por Tipo de Card (Non-Unit)")]
        [SerializeField] private CardKindVisualProfile[] _cardKindProfiles;

        [Header("Ícones de Stats")]
        [SerializeField] private Sprite _hpIcon;
        [SerializeField] private Sprite _atkIcon;
        [SerializeField] private Sprite _spdIcon;

        // Caches para resolução rápida de assets (Performance)
        private System.Collections.Generic.Dictionary<ElementType, ElementVisualProfile> _elementCache;
        private System.Collections.Generic.Dictionary<EvolutionStage, StageFrameProfile> _stageCache;
        private System.Collections.Generic.Dictionary<CardKind, CardKindVisualProfile> _cardKindCache;

        /// <summary>
        /// Resolve o perfil visual configurado para os Advisors (Conselheiros/Shops).
        /// </summary>
        public AdvisorVisualProfile GetAdvisorProfile()
        {
            return _advisorProfile;
        }

        /// <summary>
        /// Resolve o perfil visual configurado para os Oráculos.
        /// </summary>
        public OracleVisualProfile GetOracleProfile()
        {
            return _oracleProfile;
        }

        /// <summary>
        /// Resolve o perfil visual para uma relíquia específica com base na sua raridade.
        /// </summary>
        public RelicVisualProfile GetRelicProfile(RelicRarity rarity)
        {
            if (_relicProfiles == null) return null;

            foreach (var profile in _relicProfiles)
            {
                if (profile.Rarity == rarity)
                    return profile;
            }
            return null;
        }

        /// <summary>
        /// Retorna o perfil visual de um elemento.
        /// </summary>
        public ElementVisualProfile GetElementProfile(ElementType element)
        {
            BuildElementCache();
            return _elementCache.TryGetValue(element, out var profile) ? profile : null;
        }

        /// <summary>
        /// Retorna o sprite de frame para um estágio evolutivo.
        /// </summary>
        public Sprite GetFrameByStage(EvolutionStage stage)
        {
            BuildStageCache();
            if (_stageCache.TryGetValue(stage, out var profile) && profile.FrameSprite != null)
                return profile.FrameSprite;
            return _defaultFrame;
        }

        /// <summary>
        /// Retorna o RarityProfile por estágio evolutivo.
        /// </summary>
        public RarityProfile GetRarityByStage(EvolutionStage stage)
        {
            BuildStageCache();
            return _stageCache.TryGetValue(stage, out var profile) ? profile.RarityOverride : null;
        }

        /// <summary>
        /// Retorna o perfil visual de um estágio.
        /// </summary>
        public StageFrameProfile GetStageProfile(EvolutionStage stage)
        {
            BuildStageCache();
            return _stageCache.TryGetValue(stage, out var profile) ? profile : null;
        }

        /// <summary>
        /// Retorna o ícone de um stat.
        /// </summary>
        public Sprite GetStatIcon(string statName)
        {
            return statName switch
            {
                "HP" => _hpIcon,
                "ATK" => _atkIcon,
                "SPD" => _spdIcon,
                _ => null
            };
        }

        /// <summary>
        /// (L5) Retorna o perfil visual de um CardKind (non-Unit: Ritual, Omen, Relic, Facility, Job).
        /// </summary>
        public CardKindVisualProfile GetCardKindProfile(CardKind kind)
        {
            BuildCardKindCache();
            return _cardKindCache.TryGetValue(kind, out var profile) ? profile : null;
        }

        private void BuildElementCache()
        {
            if (_elementCache != null) return;
            _elementCache = new System.Collections.Generic.Dictionary<ElementType, ElementVisualProfile>();
            if (_elementProfiles == null) return;
            foreach (var profile in _elementProfiles)
            {
                _elementCache[profile.Element] = profile;
            }
        }

        private void BuildStageCache()
        {
            if (_stageCache != null) return;
            _stageCache = new System.Collections.Generic.Dictionary<EvolutionStage, StageFrameProfile>();
            if (_stageFrames == null) return;
            foreach (var frame in _stageFrames)
            {
                _stageCache[frame.Stage] = frame;
            }
        }

        private void BuildCardKindCache()
        {
            if (_cardKindCache != null) return;
            _cardKindCache = new System.Collections.Generic.Dictionary<CardKind, CardKindVisualProfile>();
            if (_cardKindProfiles == null) return;
            foreach (var profile in _cardKindProfiles)
            {
                _cardKindCache[profile.Kind] = profile;
            }
        }

        private void OnValidate()
        {
            // Invalida caches quando editado no Inspector
            _elementCache = null;
            _stageCache = null;
            _cardKindCache = null;
        }
    }
}
