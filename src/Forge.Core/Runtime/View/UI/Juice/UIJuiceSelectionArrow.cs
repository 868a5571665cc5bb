/*
 * Gamepad selection arrow that sits to the left of a UI element, drawn with a triangle sprite
 * generated once and shared by every arrow, and animated with DOTween. AttachArrow builds the
 * object, sets the size, Offset and ArrowColor, then hides it at once, so a new arrow starts
 * inactive with alpha 0. Show, Hide and PlaySubmitPunch share the _isVisible flag and three tween
 * handles. Each call kills the tweens it replaces before starting new ones, so fades, scales and
 * the bob never stack. Every tween uses SetUpdate(true), so it runs on unscaled time and keeps
 * moving when Time.timeScale is 0.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Juice
{
    /// <summary>
    /// Seta indicadora de seleção (estilo Tag Force) para navegação por gamepad: fica à esquerda do elemento
    /// selecionado, apontando para ele, com um balanço contínuo. Criada por código via AttachArrow
    /// (UIJuiceButton, UIJuiceToggle, UIJuiceSlider) com o sprite procedural de GetOrCreateProceduralArrowSprite.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class UIJuiceSelectionArrow : MonoBehaviour
    {
        private const int ArrowTextureSize = 32;
        /// <summary>
        /// Static cache shared by all arrows; filled on the first GetOrCreateProceduralArrowSprite
        /// call and reused afterwards.
        /// </summary>
        private static Sprite _proceduralArrowSprite;

        [Header("═══ APARÊNCIA ═══")]
        [SerializeField] private Image _image;
        [SerializeField] private Vector2 _size = new Vector2(18f, 18f);
        /// <summary>
        /// With the pivot on the arrow's right edge and the anchor on the target's left edge, the
        /// default -16 leaves a 16-pixel gap between the tip and the target.
        /// </summary>
        [SerializeField] private Vector2 _offset = new Vector2(-16f, 0f);
        [SerializeField] private Color _arrowColor = new Color(0.55f, 0.89f, 0.14f, 1f);

        [Header("═══ ANIMAÇÃO ═══")]
        [Tooltip("Amplitude do balanço horizontal (pixels).")]
        [SerializeField] private float _bobAmount = 5f;
        [SerializeField] private float _bobDuration = 0.42f;
        [SerializeField] private float _showDuration = 0.16f;
        [SerializeField] private float _hideDuration = 0.12f;
        [SerializeField] private float _punchAmount = 0.35f;

        private RectTransform _rectTransform;
        private CanvasGroup _canvasGroup;
        private Tween _bobTween;
        private Tween _fadeTween;
        private Tween _scaleTween;
        private bool _isVisible;

        /// <summary>Deslocamento da seta em relação à borda esquerda do alvo.</summary>
        public Vector2 Offset
        {
            get => _offset;
            set
            {
                _offset = value;
                EnsureComponents();
                // The running bob tween would keep writing anchoredPosition.x from the old offset,
                // so it is killed first; it restarts only while the arrow is shown and enabled.
                KillTween(ref _bobTween);
                _rectTransform.anchoredPosition = _offset;
                if (_isVisible && isActiveAndEnabled) StartBob();
            }
        }

        /// <summary>Cor da seta.</summary>
        public Color ArrowColor
        {
            get => _arrowColor;
            set
            {
                _arrowColor = value;
                EnsureComponents();
                if (_image != null) _image.color = _arrowColor;
            }
        }

        #region Criação

        /// <summary>
        /// Cria a seta como filha do alvo, ancorada na borda esquerda (centro vertical) e apontando para a direita.
        /// Começa escondida.
        /// </summary>
        public static UIJuiceSelectionArrow AttachArrow(RectTransform target, Vector2 offset, Color color)
        {
            if (target == null) return null;

            var go = new GameObject("UIJuice_SelectionArrow", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(target, false);
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            // Pivot x = 1 puts the arrow's right edge, where the tip is drawn, on the anchor
            // point, so Offset measures from the tip.
            rect.pivot = new Vector2(1f, 0.5f);

            var image = go.GetComponent<Image>();
            image.sprite = GetOrCreateProceduralArrowSprite();
            image.raycastTarget = false;
            image.preserveAspect = true;

            var canvasGroup = go.GetComponent<CanvasGroup>();
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;

            var arrow = go.AddComponent<UIJuiceSelectionArrow>();
            arrow._image = image;
            rect.sizeDelta = arrow._size;
            arrow.Offset = offset;
            arrow.ArrowColor = color;
            // AddComponent on an active object has already run Awake, so Hide finds its
            // components; Hide(true) zeroes alpha and deactivates the object.
            arrow.Hide(true);
            return arrow;
        }

        /// <summary>
        /// Sprite procedural de uma seta (chevron cheio) apontando para a direita, criado uma vez e reaproveitado.
        /// </summary>
        public static Sprite GetOrCreateProceduralArrowSprite()
        {
            if (_proceduralArrowSprite != null) return _proceduralArrowSprite;

            int size = ArrowTextureSize;
            var texture = new Texture2D(size, size)
            {
                name = "UIJuice_ProceduralArrow",
                filterMode = FilterMode.Bilinear
            };

            // Triângulo apontando para a direita: base em x = 4, ponta em x = size - 4, com bordas suavizadas
            float left = 4f;
            // For size 32: left = 4, right = 28, halfHeight = 12, centerY = 15.5.
            float right = size - 4f;
            float halfHeight = (size - 8f) * 0.5f;
            float centerY = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f;
                    float t = Mathf.InverseLerp(left, right, px);
                    // The allowed half-height shrinks linearly from halfHeight at the base to 0 at
                    // the tip. Example at x = 15: px = 15.5, t ≈ 0.479, allowed ≈ 6.25.
                    float allowed = halfHeight * (1f - t);
                    float distance = Mathf.Abs(y - centerY);
                    // The +0.5 feathers the edge over about one pixel. At x = 15, row y = 15
                    // (distance 0.5) clamps to alpha 1, and row y = 22 (distance 6.5) gives 6.25 -
                    // 6.5 + 0.5 = 0.25.
                    float alpha = px < left || px > right ? 0f : Mathf.Clamp01(allowed - distance + 0.5f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply();

            _proceduralArrowSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            _proceduralArrowSprite.name = "UIJuice_ProceduralArrow";
            return _proceduralArrowSprite;
        }

        #endregion

        #region Ciclo de vida

        private void Awake()
        {
            EnsureComponents();
        }

        private void OnDisable()
        {
            KillTween(ref _bobTween);
            KillTween(ref _fadeTween);
            KillTween(ref _scaleTween);
            // Killing a running hide fade could leave a partial alpha, so a hidden arrow is forced
            // fully transparent.
            if (!_isVisible && _canvasGroup != null) _canvasGroup.alpha = 0f;
        }

        private void OnDestroy()
        {
            KillTween(ref _bobTween);
            KillTween(ref _fadeTween);
            KillTween(ref _scaleTween);
        }

        #endregion

        #region Mostrar / Esconder

        /// <summary>Mostra a seta (pop de escala + fade), ou na hora se instant.</summary>
        public void Show(bool instant = false)
        {
            EnsureComponents();
            // When the arrow is already visible and active, it skips the pop so a repeated Show
            // does not replay the entrance animation.
            bool wasVisible = _isVisible && gameObject.activeSelf;
            _isVisible = true;
            if (!gameObject.activeSelf) gameObject.SetActive(true);

            KillTween(ref _fadeTween);
            KillTween(ref _scaleTween);

            if (instant || wasVisible)
            {
                _canvasGroup.alpha = 1f;
                _rectTransform.localScale = Vector3.one;
            }
            else
            {
                _canvasGroup.alpha = 0f;
                _rectTransform.localScale = Vector3.one * 0.6f;
                _fadeTween = _canvasGroup.DOFade(1f, _showDuration).SetUpdate(true);
                _scaleTween = _rectTransform.DOScale(Vector3.one, _showDuration).SetEase(Ease.OutBack).SetUpdate(true);
            }

            // A null handle means no bob is running. Hide and KillTween null the handle, so the
            // bob is restarted only after it was stopped.
            if (_bobTween == null) StartBob();
        }

        /// <summary>Esconde a seta (fade rápido), ou na hora se instant.</summary>
        public void Hide(bool instant = false)
        {
            EnsureComponents();
            _isVisible = false;

            KillTween(ref _fadeTween);
            KillTween(ref _scaleTween);
            KillTween(ref _bobTween);
            // The bob may have been killed mid-swing, so the position snaps back to the resting
            // offset.
            _rectTransform.anchoredPosition = _offset;

            // Tweens need an active hierarchy to play, so an inactive arrow takes the instant
            // path.
            if (instant || !gameObject.activeInHierarchy)
            {
                _canvasGroup.alpha = 0f;
                gameObject.SetActive(false);
                return;
            }

            _fadeTween = _canvasGroup.DOFade(0f, _hideDuration)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    // The flag check stops the deactivation when Show ran during the fade; this !=
                    // null uses Unity's destroyed-object check.
                    if (!_isVisible && this != null) gameObject.SetActive(false);
                });
        }

        /// <summary>Pulso de escala ao confirmar (submit) o elemento selecionado.</summary>
        public void PlaySubmitPunch()
        {
            if (!_isVisible || !gameObject.activeInHierarchy) return;

            EnsureComponents();
            KillTween(ref _scaleTween);
            _rectTransform.localScale = Vector3.one;
            // Scale is reset first so repeated punches do not build up from a mid-punch scale. The
            // punch lasts 0.2 s with vibrato 8 and elasticity 0.5.
            _scaleTween = _rectTransform.DOPunchScale(Vector3.one * _punchAmount, 0.2f, 8, 0.5f).SetUpdate(true);
        }

        #endregion

        #region Interno

        private void StartBob()
        {
            KillTween(ref _bobTween);
            if (!gameObject.activeInHierarchy) return;
            _rectTransform.anchoredPosition = _offset;
            // The bob loops forever, going back and forth between offset.x and offset.x -
            // _bobAmount; with the defaults, between -16 and -21.
            _bobTween = _rectTransform.DOAnchorPosX(_offset.x - _bobAmount, _bobDuration)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);
        }

        private void EnsureComponents()
        {
            if (_rectTransform == null) _rectTransform = GetComponent<RectTransform>();
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
                // An arrow that was not built by AttachArrow may lack a CanvasGroup, and the fade
                // tweens need one.
                if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            if (_image == null) _image = GetComponent<Image>();
        }

        private static void KillTween(ref Tween tween)
        {
            // Nulling the reference matters as much as killing the tween, because Show tests
            // _bobTween == null to decide whether to start the bob.
            if (tween != null && tween.IsActive()) tween.Kill();
            tween = null;
        }

        #endregion
    }
}
