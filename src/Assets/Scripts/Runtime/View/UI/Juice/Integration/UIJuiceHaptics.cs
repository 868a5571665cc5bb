using UnityEngine;

namespace Forge.View.UI.Juice.Integration
{
    /// <summary>
    /// Helper para feedback háptico (vibração).
    /// Funciona em mobile e pode ser estendido para gamepads.
    /// </summary>
    public static class UIJuiceHaptics
    {
        private static bool _enabled = true;
        private static float _intensity = 1f;

        /// <summary>
        /// Habilita/desabilita feedback háptico globalmente.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            _enabled = enabled;
        }

        /// <summary>
        /// Configura a intensidade global (0-1).
        /// </summary>
        public static void SetIntensity(float intensity)
        {
            _intensity = Mathf.Clamp01(intensity);
        }

        /// <summary>
        /// Vibração leve (hover, toque suave).
        /// </summary>
        public static void Light()
        {
            if (!_enabled) return;
#if UNITY_ANDROID || UNITY_IOS
            Vibrate(10);
#endif
        }

        /// <summary>
        /// Vibração média (clique, confirmação).
        /// </summary>
        public static void Medium()
        {
            if (!_enabled) return;
#if UNITY_ANDROID || UNITY_IOS
            Vibrate(25);
#endif
        }

        /// <summary>
        /// Vibração forte (erro, impacto).
        /// </summary>
        public static void Heavy()
        {
            if (!_enabled) return;
#if UNITY_ANDROID || UNITY_IOS
            Vibrate(50);
#endif
        }

        /// <summary>
        /// Vibração de erro (padrão).
        /// </summary>
        public static void Error()
        {
            if (!_enabled) return;
#if UNITY_ANDROID || UNITY_IOS
            // Padrão: vibrar-pausa-vibrar
            long[] pattern = { 0, 20, 50, 20 };
            VibratePattern(pattern);
#endif
        }

        /// <summary>
        /// Vibração de sucesso (padrão).
        /// </summary>
        public static void Success()
        {
            if (!_enabled) return;
#if UNITY_ANDROID || UNITY_IOS
            // Padrão: vibração crescente
            long[] pattern = { 0, 10, 30, 20 };
            VibratePattern(pattern);
#endif
        }

        /// <summary>
        /// Vibração customizada.
        /// </summary>
        public static void Custom(long milliseconds)
        {
            if (!_enabled) return;
            Vibrate((long)(milliseconds * _intensity));
        }

        // ═══════════════════════════════════════════════════════════════
        // PLATFORM-SPECIFIC IMPLEMENTATION
        // ═══════════════════════════════════════════════════════════════

        private static void Vibrate(long milliseconds)
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            Handheld.Vibrate();
#elif UNITY_IOS && !UNITY_EDITOR
            // iOS não suporta duração customizada facilmente
            Handheld.Vibrate();
#else
            // Editor / Standalone: não faz nada
#endif
        }

        private static void VibratePattern(long[] pattern)
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            foreach (var duration in pattern)
            {
                if (duration > 0)
                {
                    Handheld.Vibrate();
                }
            }
#elif UNITY_IOS && !UNITY_EDITOR
            // iOS não suporta pattern, vibra no início
            Handheld.Vibrate();
#endif
        }
    }
}
