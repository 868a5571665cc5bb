/*
 * Keeps one instance per environment prefab under a spawn point and shows only the active one,
 * hiding the others for reuse. Start shows the base prefab instantly. Later requests either swap
 * at once or swap and then ease the main camera's field of view or orthographic size from a
 * slightly widened value back to its original. The active instance, the last requested prefab, the
 * running tween and the prefab-to-instance map are shared across these calls.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Gerencia a troca de cenários virtuais (Loadouts) no Lobby.
    /// A transição é feita por um efeito de "Pop" (FOV da câmera), mantendo o cenário 
    /// base em sua posição original e impedindo que o GPU Instancing quebre.
    /// </summary>
    public class LobbyEnvironmentManager : MonoBehaviour
    {
        [Header("Default Environment")]
        [Tooltip("Cenário padrão que será mostrado nas abas genéricas e ao entrar no jogo.")]
        [SerializeField] private GameObject _baseEnvironmentPrefab;
        
        [Tooltip("Ponto no cenário onde os ambientes serão instanciados.")]
        [SerializeField] private Transform _spawnPoint;
        
        [Header("Juice / Transition Settings")]
        [Tooltip("Duração total da animação de Pop (em segundos).")]
        [SerializeField] private float _transitionDuration = 0.35f;
        
        [Tooltip("Se ativado, aplica o efeito de escala na troca de cenários simulando a câmera, sem quebrar o GPU Instancing.")]
        [SerializeField] private bool _enableScaleJuice = true;

        private GameObject _activeEnvironment;
        /// <summary>
        /// Last prefab passed to ChangeEnvironment, set before any swap, so DoSmoothTransition
        /// swaps to this value rather than its own parameter.
        /// </summary>
        private GameObject _currentPrefabRequest;
        private Tween _currentScaleTween;
        /// <summary>
        /// Keyed by prefab asset, so repeated requests for one prefab reuse a single instance
        /// instead of instantiating again.
        /// </summary>
        private Dictionary<GameObject, GameObject> _spawnedEnvironments = new Dictionary<GameObject, GameObject>();

        private void Start()
        {
            // Carrega o cenário padrão ao iniciar
            if (_baseEnvironmentPrefab != null)
            {
                ChangeEnvironment(_baseEnvironmentPrefab, instant: true);
            }
        }

        /// <summary>
        /// Retorna para o ambiente base. 
        /// </summary>
        public void ChangeToBaseEnvironment(bool instant = false)
        {
            if (_baseEnvironmentPrefab != null)
            {
                ChangeEnvironment(_baseEnvironmentPrefab, instant);
            }
        }

        public void ChangeEnvironment(GameObject newPrefab, bool instant = false)
        {
            // A null prefab is ignored and leaves the current environment shown.
            if (newPrefab == null) return;

            // Evita delays caso solicitem a mesma arena repetidamente
            if (_currentPrefabRequest == newPrefab && _activeEnvironment != null && _activeEnvironment.activeSelf)
                return;

            // Recorded before the instant or smooth branch, so the repeat check above sees it on
            // the next call either way.
            _currentPrefabRequest = newPrefab;

            if (instant)
            {
                KillActiveTweens();
                SwapEnvironmentInstantly(newPrefab);
                return;
            }

            DoSmoothTransition(newPrefab);
        }

        private void SwapEnvironmentInstantly(GameObject prefab)
        {
            // Esconde o anterior em vez de destruí-lo, para reutilização futura
            if (_activeEnvironment != null)
            {
                _activeEnvironment.SetActive(false);
            }

            // Reutiliza a instancia se já fomos lá antes
            if (!_spawnedEnvironments.TryGetValue(prefab, out GameObject spawned) || spawned == null)
            {
                // Reached when the prefab has no entry or its instance was destroyed, since
                // Unity's null comparison treats a destroyed object as null.
                spawned = Instantiate(prefab);
                
                // Without a spawn point the instance is parented to this manager and placed at its
                // origin.
                Transform parent = _spawnPoint != null ? _spawnPoint : this.transform;
                spawned.transform.SetParent(parent);
                spawned.transform.localPosition = Vector3.zero;
                spawned.transform.localRotation = Quaternion.identity;
                spawned.transform.localScale = Vector3.one;

                _spawnedEnvironments[prefab] = spawned;
            }

            spawned.SetActive(true);
            // Reset on every activation, so a reused instance always appears at unit scale.
            spawned.transform.localScale = Vector3.one;
            _activeEnvironment = spawned;
        }

        private void DoSmoothTransition(GameObject targetPrefab)
        {
            KillActiveTweens();

            // 1. Aciona a troca instantânea do objeto por baixo dos panos
            SwapEnvironmentInstantly(_currentPrefabRequest);

            if (_enableScaleJuice)
            {
                Camera cam = Camera.main;
                // With no main camera the swap has already happened and only the animation is
                // skipped.
                if (cam == null) return;

                if (cam.orthographic)
                {
                    float initialSize = cam.orthographicSize;
                    // Widens by about 4%, e.g. size 5 becomes 5.208 and eases back to 5 over the
                    // transition duration.
                    cam.orthographicSize = initialSize * 1.0416f;
                    _currentScaleTween = cam.DOOrthoSize(initialSize, _transitionDuration)
                                            .SetEase(Ease.OutCubic);
                }
                else
                {
                    float initialFov = cam.fieldOfView;
                    // For example a 60° FOV jumps to 62.496° and eases back to 60° with OutCubic.
                    cam.fieldOfView = initialFov * 1.0416f;
                    _currentScaleTween = cam.DOFieldOfView(initialFov, _transitionDuration)
                                            .SetEase(Ease.OutCubic);
                }
            }
        }

        private void KillActiveTweens()
        {
            if (_currentScaleTween != null && _currentScaleTween.IsActive())
            {
                // Complete rather than Kill snaps the camera to the tween's end value, so the next
                // transition reads the true original FOV or size. Otherwise each overlapping
                // transition would widen from an already widened value and ratchet the camera
                // outward.
                _currentScaleTween.Complete();
            }
        }

        private void OnDestroy()
        {
            KillActiveTweens();
        }
    }
}
