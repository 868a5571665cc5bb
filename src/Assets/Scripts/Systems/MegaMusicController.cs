using System;
using System.Collections;
using UnityEngine;
using Forge.Core.Audio;
using Forge.Core.Data;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Gerencia a troca de música durante a Mega Evolution.
    /// Ouve eventos do MegaTimerSystem e toca/para a música temática
    /// com crossfade, sem interferir no timer ou nos sistemas de combate.
    /// 
    /// Padrão: Observer — reage a OnMegaActivated/OnMegaExpired do MegaTimerSystem.
    /// Usa Time.unscaledDeltaTime para funcionar mesmo em Pause.
    /// </summary>
    [DefaultExecutionOrder(-45)]
    public class MegaMusicController : MonoBehaviour
    {
        public static MegaMusicController Instance { get; private set; }

        private MusicPlaylistSO _playlistBeforeMega;
        private Coroutine _musicTimerRoutine;
        private bool _isMegaMusicActive;
        private int _megaActivationCount;

        public bool IsMegaMusicActive => _isMegaMusicActive;

        /// <summary>
        /// Evento disparado quando o timer da música acaba e retorna para a anterior.
        /// </summary>
        public event System.Action OnMegaMusicEnded;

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
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Toca a música temática do Mega imediatamente (via PlayDirect).
        /// Pode ser chamado em qualquer fase (Preparation, Combat, etc.).
        /// </summary>
        public void PlayMegaTheme()
        {
            var cfg = MegaTimerSystem.Instance?.Config;
            if (cfg == null || cfg.MegaThemeCue == null) return;

            var music = AudioManager.Instance?.Music;
            if (music == null) return;

            _megaActivationCount++;

            if (!_isMegaMusicActive)
            {
                // Salva a playlist atual
                _playlistBeforeMega = music.CurrentPlaylist;
                _isMegaMusicActive = true;

                // Reproduz direto do clip
                var megaClip = cfg.MegaThemeCue.GetClip();
                if (megaClip == null && cfg.MegaThemeCue.Clips != null && cfg.MegaThemeCue.Clips.Length > 0)
                {
                    megaClip = cfg.MegaThemeCue.Clips[0];
                }
                if (megaClip != null)
                {
                    float volume = cfg.MegaThemeCue.GetRandomVolume();
                    music.PlayDirect(megaClip, fadeDuration: cfg.MusicCrossfadeDuration, volume: volume);
                }
            }

            // Reinicia o timer da música (extensão no reactivation)
            RestartMusicTimer(cfg.MusicDurationSeconds, cfg.MusicCrossfadeDuration);
        }

        /// <summary>
        /// Compatibilidade: entrada quando o Mega é ativado (via MegaTimerSystem).
        /// Na Preparation Phase, simplesmente chama PlayMegaTheme.
        /// </summary>
        public void OnMegaActivated()
        {
            if (!_isMegaMusicActive)
            {
                PlayMegaTheme();
            }
        }

        /// <summary>
        /// Compatibilidade: último Mega removido (via MegaTimerSystem).
        /// Não faz nada no modelo de timer manual.
        /// </summary>
        public void OnLastMegaRemoved()
        {
            // No modelo de timer manual, a remoção do último Mega não afeta a música
        }

        private void RestartMusicTimer(float durationSeconds, float crossfadeDuration)
        {
            StopMusicTimer();
            _musicTimerRoutine = StartCoroutine(MusicTimerRoutine(durationSeconds, crossfadeDuration));
        }

        private void StopMusicTimer()
        {
            if (_musicTimerRoutine != null)
            {
                StopCoroutine(_musicTimerRoutine);
                _musicTimerRoutine = null;
            }
        }

        private IEnumerator MusicTimerRoutine(float durationSeconds, float crossfadeDuration)
        {
            // Espera o tempo da música (conta em tempo real, ignora game phase)
            yield return new WaitForSecondsRealtime(durationSeconds);

            ReturnToPreviousMusic();
        }

        private void ReturnToPreviousMusic()
        {
            _isMegaMusicActive = false;
            _megaActivationCount = 0;

            OnMegaMusicEnded?.Invoke();

            var cfg = MegaTimerSystem.Instance?.Config;
            float fadeTime = cfg != null ? cfg.MusicCrossfadeDuration : 2.5f;

            // Tenta restaurar via PhaseMusicController (fonte da verdade dos estados de fase)
            if (PhaseMusicController.Instance != null)
            {
                PhaseMusicController.Instance.ResumePhaseMusic(fadeTime);
                _playlistBeforeMega = null;
                return;
            }

            // Fallback manual se PhaseMusicController não existir
            var music = AudioManager.Instance?.Music;
            if (music == null)
                return;

            if (_playlistBeforeMega != null)
            {
                music.PlayPlaylist(_playlistBeforeMega, fadeTime);
                _playlistBeforeMega = null;
            }
            else
            {
                music.Stop(fadeTime);
            }
        }
    }
}
