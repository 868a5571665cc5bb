/*
 * Holds project-wide UI juice settings in one ScriptableObject asset, reached through a lazily
 * loaded static Instance. On first access the asset is loaded from Resources. If no asset exists,
 * a warning is logged and an in-memory instance with the field defaults below is used instead.
 * GetDuration lets animation code apply the global toggle, the reduced-motion option and the speed
 * multiplier in one place. The arrow and preset fields supply default values for interactive
 * elements.
 */
using UnityEngine;
using DG.Tweening;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Configuração global para o sistema de juice de UI.
    /// Crie um asset deste tipo e arraste para o UIJuiceConfig no Resources
    /// </summary>
    [CreateAssetMenu(fileName = "UIJuiceConfig", menuName = "Forge/UI Juice/Global Config", order = 1)]
    public class UIJuiceConfig : ScriptableObject
    {
        #region Singleton

        /// <summary>
        /// Cached after the first lookup; a fallback made with CreateInstance is cached too, so
        /// later calls return it without reloading.
        /// </summary>
        private static UIJuiceConfig _instance;
        public static UIJuiceConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The path is relative to a Resources folder, so the asset must sit at
                    // Resources/UIJuice/UIJuiceConfig.
                    _instance = Resources.Load<UIJuiceConfig>("UIJuice/UIJuiceConfig");
                    if (_instance == null)
                    {
                        Debug.LogWarning("[UIJuice] Config não encontrado. Criando padrão.");
                        _instance = CreateInstance<UIJuiceConfig>();
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Global Toggles

        [Header("═══════════════════════════════════════")]
        [Header("         GLOBAL TOGGLES")]
        [Header("═══════════════════════════════════════")]

        [Tooltip("Desabilita todas as animações de juice")]
        public bool juiceEnabled = true;

        [Tooltip("Habilita sons de UI")]
        public bool soundsEnabled = true;

        [Tooltip("Habilita vibração/haptics")]
        public bool hapticsEnabled = true;

        [Tooltip("Multiplicador global de velocidade")]
        [Range(0.5f, 2f)]
        public float speedMultiplier = 1f;

        #endregion

        #region Accessibility
        
        [Header("═══════════════════════════════════════")]
        [Header("         ACCESSIBILITY")]
        [Header("═══════════════════════════════════════")]
        
        [Tooltip("Reduz intensidade de movimento para sensibilidade")]
        public bool reduceMotion = false;
        
        #endregion

        #region Gamepad / Selection Arrow

        [Header("═══════════════════════════════════════")]
        [Header("         SELECTION ARROW (GAMEPAD)")]
        [Header("═══════════════════════════════════════")]

        [Tooltip("Habilita o indicador de seta verde/limão por padrão em botões e elementos interativos")]
        public bool showArrowIndicatorByDefault = true;

        [Tooltip("Cor padrão da seta indicadora")]
        public Color defaultArrowColor = new Color(0.55f, 0.89f, 0.14f, 1f);

        [Tooltip("Distância do bobbing da seta")]
        public float defaultArrowBobDistance = 6f;

        [Tooltip("Sprite opcional global da seta. Se nulo, usa a seta procedural")]
        public Sprite defaultArrowSprite;

        #endregion

        #region Default Preset

        [Header("═══════════════════════════════════════")]
        [Header("         DEFAULT PRESET")]
        [Header("═══════════════════════════════════════")]

        public UIJuicePreset defaultPreset;

        #endregion

        #region Methods

        /// <summary>
        /// Retorna a duração ajustada pelo multiplicador global.
        /// </summary>
        public float GetDuration(float baseDuration)
        {
            // Checks run in order. With juice off, every duration collapses to 0.01 whatever the
            // other settings are. With reduced motion, the base is cut to 30% and speedMultiplier
            // is ignored, so 0.5 becomes 0.15. Otherwise the base is divided by the multiplier, so
            // 0.3 at 2x gives 0.15 and at 0.5x gives 0.6.
            if (!juiceEnabled) return 0.01f;
            if (reduceMotion) return baseDuration * 0.3f;
            return baseDuration / speedMultiplier;
        }



        /// <summary>
        /// Retorna se animações estão habilitadas e não reduzidas.
        /// </summary>
        public bool IsEnabled => juiceEnabled && !reduceMotion;

        #endregion
    }
}
