using UnityEngine;
using Forge.Core.Audio;

namespace Forge.Core.Logic
{
    /// <summary>
    /// Componente que pode ser colocado em qualquer cena para iniciar a playlist de músicas específica dela.
    /// </summary>
    public class SceneMusicStarter : MonoBehaviour
    {
        [Tooltip("A playlist de música que deve tocar nesta cena.")]
        [SerializeField] private MusicPlaylistSO _sceneMusic;

        void Start()
        {
            if (_sceneMusic != null && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlayMusic(_sceneMusic);
            }
        }
    }
}
