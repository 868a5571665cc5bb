/*
 * Holds the tunable settings for tooltips as a Unity ScriptableObject asset: show and hide delays,
 * tween durations with DOTween eases, positioning offsets and screen margin, conditions that force
 * a hide, gamepad anchoring and a debug flag. The settings are public fields with no logic
 * attached. CreateDefault gives an in-memory instance whose fields keep their initializer values.
 */
using DG.Tweening;
using UnityEngine;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Configuração global para o sistema de tooltips.
    /// Crie um asset via Assets > Create > Forge > UI Juice > Tooltip Config
    /// </summary>
    [CreateAssetMenu(fileName = "UIJuiceTooltipConfig", menuName = "Forge/UI Juice/Tooltip Config")]
    public class UIJuiceTooltipConfig : ScriptableObject
    {
        /// <summary>
        /// Three stacked Header attributes draw a framed section title in the Inspector. Each Range
        /// attribute only bounds the Inspector slider, so values assigned from code are not clamped
        /// to it.
        /// </summary>
        [Header("═══════════════════════════════════════")]
        [Header("              TIMING")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Delay antes de mostrar o tooltip")]
        [Range(0f, 2f)] public float showDelay = 0.4f;
        [Tooltip("Delay antes de esconder o tooltip (permite transição entre elementos)")]
        [Range(0f, 0.5f)] public float hideDelay = 0.1f;
        [Tooltip("Se true, tooltip aparece instantaneamente se outro tooltip estava visível")]
        public bool instantShowIfAlreadyVisible = true;

        [Header("═══════════════════════════════════════")]
        [Header("            ANIMATION")]
        [Header("═══════════════════════════════════════")]
        [Range(0.05f, 0.5f)] public float showDuration = 0.2f;
        [Range(0.05f, 0.3f)] public float hideDuration = 0.15f;
        /// <summary>
        /// These are DOTween ease curves: OutBack overshoots slightly past the target before
        /// settling back, while InQuad starts slow and accelerates toward the end.
        /// </summary>
        public Ease showEase = Ease.OutBack;
        public Ease hideEase = Ease.InQuad;

        /// <summary>
        /// The slider tops out at 0.8, so the default of 0.8 already sits at the upper bound of the
        /// Inspector range.
        /// </summary>
        [Range(0f, 0.8f)] public float startScale = 0.8f;
        [Range(-30f, 30f)] public float startOffsetY = -10f;

        [Header("═══════════════════════════════════════")]
        [Header("           POSITIONING")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Offset do mouse/trigger")]
        public Vector2 offset = new Vector2(20f, -20f);
        [Tooltip("Margem da borda da tela")]
        public float screenMargin = 10f;
        [Tooltip("Se true, tooltip acompanha o mouse")]
        public bool followMouse = false;
        [Tooltip("Frequência de atualização quando seguindo mouse")]
        public float followUpdateRate = 0.016f;

        [Header("═══════════════════════════════════════")]
        [Header("             SAFETY")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Esconde ao clicar")]
        public bool hideOnClick = true;
        [Tooltip("Esconde ao scrollar")]
        public bool hideOnScroll = true;
        [Tooltip("Esconde se arrastar")]
        public bool hideOnDrag = true;
        [Tooltip("Tempo máximo que tooltip pode ficar visível (0 = infinito)")]
        public float maxVisibleTime = 0f;
        [Tooltip("Margem de segurança antes de forçar hide")]
        public float safetyMargin = 100f;

        [Header("═══════════════════════════════════════")]
        [Header("          GAMEPAD/KEYBOARD")]
        [Header("═══════════════════════════════════════")]
        [Tooltip("Mostra tooltip quando elemento é selecionado via navegação")]
        public bool showOnSelect = true;
        [Tooltip("Posição relativa ao trigger quando usando gamepad")]
        public TooltipAnchor gamepadAnchor = TooltipAnchor.Above;
        [Tooltip("Offset adicional para gamepad")]
        public Vector2 gamepadOffset = new Vector2(0f, 20f);

        [Header("═══════════════════════════════════════")]
        [Header("              DEBUG")]
        [Header("═══════════════════════════════════════")]
        public bool enableDebugLogs = false;

        /// <summary>
        /// Cria uma config com valores padrão
        /// </summary>
        public static UIJuiceTooltipConfig CreateDefault()
        {
            // CreateInstance builds an object that lives only in memory and is never saved as an
            // asset file, so every field holds the initializer value declared above.
            var config = CreateInstance<UIJuiceTooltipConfig>();
            // The explicit name lets this generated instance be told apart from asset-backed
            // configs wherever its name is shown, such as in the Inspector.
            config.name = "DefaultTooltipConfig";
            return config;
        }
    }
}
