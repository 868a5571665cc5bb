using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Forge.View.UI.Core;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Troca de cena com tela de loading (singleton persistente, DontDestroyOnLoad).
    /// Fluxo: LoadingScreenUI.Show (fade in) → SceneManager.LoadSceneAsync com barra de progresso →
    /// ativação da cena → um frame para os Awake/Start da nova cena → LoadingScreenUI.Hide (fade out).
    /// A tela de loading é filha deste objeto para sobreviver à troca de cena; sem tela, a cena é
    /// carregada do mesmo jeito (assíncrona, sem visual). Pedidos durante um carregamento são ignorados.
    /// </summary>
    public class LoadingManager : MonoBehaviour
    {
        public static LoadingManager Instance { get; private set; }

        /// <summary>Prefab da tela de loading em Resources (usado se nenhuma tela for atribuída nem existir na cena).</summary>
        private const string LOADING_SCREEN_RESOURCE = "Views/MainMenu/LoadingScreen";

        [Header("═══ LOADING SCREEN ═══")]
        [Tooltip("Tela de loading (filha deste objeto). Se vazio: LoadingScreenUI da cena, ou o prefab em Resources/Views/MainMenu/LoadingScreen.")]
        [SerializeField] private LoadingScreenUI _loadingScreen;

        [Header("═══ TIMING ═══")]
        [Tooltip("Tempo mínimo (segundos, tempo real) com a tela cheia, para não piscar em cargas rápidas.")]
        [SerializeField] private float _minimumDisplayTime = 0.5f;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs;

        private bool _isLoading;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // API
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Carrega a cena (modo Single). Com <paramref name="showLoadingScreen"/> = false, carrega sem a tela.
        /// </summary>
        public void LoadScene(string sceneName, bool showLoadingScreen = true)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                Debug.LogError("<color=red>[LoadingManager]</color> Nome de cena vazio!");
                return;
            }

            if (_isLoading)
            {
                Debug.LogWarning($"<color=orange>[LoadingManager]</color> Já carregando uma cena; pedido '{sceneName}' ignorado.");
                return;
            }

            _isLoading = true;
            if (_showDebugLogs) Debug.Log($"<color=cyan>[LoadingManager]</color> Carregando '{sceneName}'...");

            var screen = showLoadingScreen ? ResolveLoadingScreen() : null;
            if (screen != null)
            {
                screen.Show(() => StartCoroutine(LoadRoutine(sceneName, screen)));
            }
            else
            {
                StartCoroutine(LoadRoutine(sceneName, null));
            }
        }

        // ═══════════════════════════════════════════════════════════
        // INTERNO
        // ═══════════════════════════════════════════════════════════

        private IEnumerator LoadRoutine(string sceneName, LoadingScreenUI screen)
        {
            float startTime = Time.unscaledTime;

            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName);
            if (operation == null)
            {
                Debug.LogError($"<color=red>[LoadingManager]</color> Cena '{sceneName}' não pôde ser carregada.");
                FinishLoading(screen);
                yield break;
            }

            operation.allowSceneActivation = false;

            // A Unity para em 0.9 enquanto a ativação está segurada
            while (!operation.isDone && operation.progress < 0.9f)
            {
                screen?.UpdateProgress(Mathf.Clamp01(operation.progress / 0.9f));
                yield return null;
            }

            screen?.UpdateProgress(1f);

            while (Time.unscaledTime - startTime < _minimumDisplayTime)
            {
                yield return null;
            }

            operation.allowSceneActivation = true;
            while (!operation.isDone)
            {
                yield return null;
            }

            // Um frame para os Awake/Start da nova cena antes de revelar
            yield return null;

            if (_showDebugLogs) Debug.Log($"<color=cyan>[LoadingManager]</color> Cena '{sceneName}' carregada.");
            FinishLoading(screen);
        }

        private void FinishLoading(LoadingScreenUI screen)
        {
            if (screen != null)
            {
                screen.Hide(() => _isLoading = false);
            }
            else
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Tela atribuída, a da cena ou o prefab de Resources; em todos os casos passa a ser filha
        /// deste objeto persistente para continuar viva depois da troca de cena.
        /// </summary>
        private LoadingScreenUI ResolveLoadingScreen()
        {
            if (_loadingScreen == null)
            {
                _loadingScreen = LoadingScreenUI.Instance;
            }

            if (_loadingScreen == null)
            {
                var prefab = Resources.Load<LoadingScreenUI>(LOADING_SCREEN_RESOURCE);
                if (prefab != null)
                {
                    _loadingScreen = Instantiate(prefab, transform);
                }
            }

            if (_loadingScreen != null && !_loadingScreen.transform.IsChildOf(transform))
            {
                _loadingScreen.transform.SetParent(transform, false);
            }

            return _loadingScreen;
        }
    }
}
