using System;

namespace CraftCards
{
    /// <summary>
    /// Estado global de pausa das cartas. O PauseManager do jogo sincroniza aqui
    /// (CraftCards.PauseState.SetPaused) e os adaptadores de carta ignoram cliques enquanto pausado.
    /// </summary>
    public static class PauseState
    {
        /// <summary>True enquanto o jogo está pausado.</summary>
        public static bool IsPaused { get; private set; }

        /// <summary>Disparado quando o estado de pausa muda (true = pausado).</summary>
        public static event Action<bool> OnPauseChanged;

        /// <summary>
        /// Define o estado de pausa; só notifica quando o valor muda.
        /// </summary>
        public static void SetPaused(bool paused)
        {
            if (IsPaused == paused) return;
            IsPaused = paused;
            OnPauseChanged?.Invoke(paused);
        }
    }
}
