/*
 * Shows the end-of-round result panel: it fades in, shows a title and subtitle, lays out one seal
 * per HonorSystem.MaxSeals, and plays either a victory loop with confetti (plus a trophy intro in
 * ranked mode) or a right-to-left cascade that breaks the seals lost this round. Everything runs
 * in one coroutine that the caller must drive, and it calls onComplete once the panel has faded
 * out again. The shared _isSkipping flag lets one press of the select input cut short every
 * remaining timed wait.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Forge.Core.Systems;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.Events;
using Forge.Core.Localization;
using Forge.Core.InputManagement;
using Forge.View.UI.Juice;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Painel central de revelação do resultado da rodada.
    /// Exibe "VITÓRIA DA RODADA" com título pulsante e confetes,
    /// ou "DERROTA DA RODADA" com animação de selos quebrando em cascata.
    /// </summary>
    public class HonorResolutionUI : MonoBehaviour
    {
        /// <summary>
        /// Single live instance; a second copy destroys its own GameObject in Awake.
        /// </summary>
        public static HonorResolutionUI Instance { get; private set; }

        [Header("References")]
        [SerializeField] private CanvasGroup _mainCanvasGroup;
        [SerializeField] private UIJuiceElement _panelJuice;
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _subtitleText;

        [Header("Ranked Rewards")]
        [SerializeField] private GameObject _rankedTrophyIcon;
        [SerializeField] private UIJuiceElement _trophyJuiceElement;
        
        [Header("Seal Animation (SAP Style)")]
        [SerializeField] private GameObject _sealPrefab;
        [SerializeField] private Transform _sealsContainer;

        [Header("Colors")]
        [SerializeField] private Color _victoryColor = new Color(0.2f, 0.8f, 0.2f, 1f); // Verde vibrante
        [SerializeField] private Color _defeatColor = new Color(0.8f, 0.2f, 0.2f, 1f); // Vermelho sangue

        [Header("Configuration")]
        [SerializeField] private float _displayDuration = 3f;

        [Header("Seal Sprites")]
        [SerializeField] private Sprite _intactSealSprite;
        [SerializeField] private Sprite _brokenSealSprite;
        [SerializeField] private Color _lostSealColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);
        [SerializeField] private float _delayBetweenSeals = 0.4f;


        // Pool de selos
        private List<GameObject> _spawnedSeals = new List<GameObject>();
        /// <summary>
        /// Set by WaitOrSkip on the first select press and cleared only when a new sequence starts,
        /// so later waits in the same run return at once.
        /// </summary>
        private bool _isSkipping;

        /// <summary>
        /// Endless title pulse on victory. It is killed and the title scale is reset only when the
        /// next sequence starts.
        /// </summary>
        private Tween _victoryTween;
        /// <summary>
        /// Captured before any tween moves the icon. The ranked intro snaps back to it because the
        /// bobbing loop shifts localPosition.
        /// </summary>
        private Vector3 _trophyIconRestPosition;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            // Read here, before the bob tween in ResolutionSequence has run, so it holds the
            // layout position.
            if (_rankedTrophyIcon != null) _trophyIconRestPosition = _rankedTrophyIcon.transform.localPosition;

            // Hidden and click-through until a sequence fades it in.
            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.alpha = 0;
                _mainCanvasGroup.blocksRaycasts = false;
                _mainCanvasGroup.interactable = false;
            }
        }

        /// <summary>
        /// Returns the enumerator without starting it. Nothing plays until the caller yields it or
        /// passes it to StartCoroutine.
        /// </summary>
        public IEnumerator PlayResolutionSequence(bool playerWon, int damage, System.Action onComplete)
        {
            return ResolutionSequence(playerWon, damage, onComplete);
        }

        private IEnumerator ResolutionSequence(bool playerWon, int damage, System.Action onComplete)
        {
            // A skip from the previous run must not carry over.
            _isSkipping = false;

            // 1. Limpa selos antigos
            foreach (var s in _spawnedSeals) Destroy(s);
            _spawnedSeals.Clear();

            _victoryTween?.Kill();
            if (_titleText != null) _titleText.transform.localScale = Vector3.one;
            if (_rankedTrophyIcon != null)
            {
                // The trophy intro sequence uses this transform as its target, so this also kills
                // an earlier intro and its endless bob.
                _rankedTrophyIcon.transform.DOKill();
                _rankedTrophyIcon.SetActive(false);
            }

            // 2. Configura Texto
            if (playerWon)
            {
                _titleText.text = "ui_honor_round_victory_title".Loc();
                _titleText.color = _victoryColor; 
                _subtitleText.text = "ui_honor_round_victory_subtitle".Loc();
                _subtitleText.gameObject.SetActive(true);
            }
            else
            {
                _titleText.text = "ui_honor_round_defeat_title".Loc();
                _titleText.color = _defeatColor;
                // Only the defeat subtitle gets the damage value as a formatting argument for Loc.
                _subtitleText.text = "ui_honor_round_defeat_subtitle".Loc(damage);
                _subtitleText.gameObject.SetActive(true);
            }

            // 3. Prepara Selos do HonorSystem
            if (_sealPrefab != null && _sealsContainer != null && HonorSystem.Instance != null)
            {
                int maxSeals = HonorSystem.Instance.MaxSeals;
                int currentSeals = HonorSystem.Instance.CurrentSeals; // ex: 1
                // On defeat, damage is added back so the layout starts with the seals that are
                // about to break still intact. Example: MaxSeals 5, CurrentSeals 1, damage 2 gives
                // 3, so indices 0–2 get the intact sprite and 3–4 the broken one.
                int trueSealsCount = playerWon ? currentSeals : (currentSeals + damage);

                for (int i = 0; i < maxSeals; i++)
                {
                    var go = Instantiate(_sealPrefab, _sealsContainer);
                    // Starts invisible. Step 5 scales it in after the panel fade.
                    go.transform.localScale = Vector3.zero;
                    
                    var icon = go.GetComponent<Image>();
                    if (icon == null) icon = go.GetComponentInChildren<Image>();

                    if (icon != null)
                    {
                        // Seals are laid out left to right, so intact seals always come before
                        // broken ones.
                        if (i < trueSealsCount)
                        {
                            if (_intactSealSprite != null) icon.sprite = _intactSealSprite;
                        }
                        else
                        {
                            if (_brokenSealSprite != null) icon.sprite = _brokenSealSprite;
                        }
                    }
                    _spawnedSeals.Add(go);
                }
            }

            // 4. Fade In
            if (_mainCanvasGroup != null)
            {
                _mainCanvasGroup.blocksRaycasts = true;
                float t = 0;
                // This fade ignores skipping and always takes at least 0.3 s.
                while (t < 0.3f)
                {
                    t += Time.deltaTime;
                    _mainCanvasGroup.alpha = Mathf.Lerp(0f, 1f, t / 0.3f);
                    yield return null;
                }
                // Forces full opacity, since t stops as soon as it passes 0.3 and the last lerp
                // value may fall short of 1.
                _mainCanvasGroup.alpha = 1f;
            }

            // 5. Animar Aparição dos Selos
            for (int i = 0; i < _spawnedSeals.Count; i++)
            {
                // Staggered by index, so with 5 seals the last one starts growing 0.2 s after the
                // first. The loop does not wait for these tweens.
                _spawnedSeals[i].transform.DOScale(Vector3.one, 0.4f).SetEase(Ease.OutBack).SetDelay(i * 0.05f);
            }

            // 6. Iniciar Juice do Painel (UIJuiceElement)
            if (_panelJuice != null)
            {
                _panelJuice.StartAllEffects();
            }

            if (playerWon)
            {
                // Scales from 1 to 1.2 and back every 0.5 s without end.
                _victoryTween = _titleText.transform.DOScale(1.2f, 0.5f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutSine);

                // The trophy intro needs ranked mode, an active GameLoopManager and an assigned
                // icon.
                if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsRankedMode && _rankedTrophyIcon != null)
                {
                    _rankedTrophyIcon.SetActive(true);
                    var iconTransform = _rankedTrophyIcon.transform;
                    iconTransform.DOKill();
                    // Resets pose before the intro: 3.2× size and tilted −25° so it can slam down
                    // to normal scale and upright.
                    iconTransform.localPosition = _trophyIconRestPosition;
                    iconTransform.localScale = Vector3.one * 3.2f;
                    iconTransform.localRotation = Quaternion.Euler(0f, 0f, -25f);

                    // A CanvasGroup is added if missing so the icon's alpha can be faded.
                    var iconCanvasGroup = _rankedTrophyIcon.GetComponent<CanvasGroup>();
                    if (iconCanvasGroup == null)
                    {
                        iconCanvasGroup = _rankedTrophyIcon.AddComponent<CanvasGroup>();
                    }
                    iconCanvasGroup.alpha = 0f;

                    // Timeline: 0.1 s pause, then a fade of 0.12 s overlapping a 0.35 s scale and
                    // rotate, then the punch callback, a 0.4 s punch, and finally an endless bob.
                    var iconSequence = DOTween.Sequence().SetTarget(iconTransform);
                    iconSequence.AppendInterval(0.1f);
                    iconSequence.Append(iconCanvasGroup.DOFade(1f, 0.12f));
                    iconSequence.Join(iconTransform.DOScale(Vector3.one, 0.35f).SetEase(Ease.OutBack, 3f));
                    iconSequence.Join(iconTransform.DORotate(Vector3.zero, 0.35f).SetEase(Ease.OutBack));
                    iconSequence.AppendCallback(() =>
                    {
                        if (_panelJuice != null) _panelJuice.PlayPunch();
                        if (_trophyJuiceElement != null) _trophyJuiceElement.StartAllEffects();
                    });
                    iconSequence.Append(iconTransform.DOPunchScale(new Vector3(0.45f, 0.45f, 0f), 0.4f, 10, 0.8f));
                    iconSequence.Join(iconTransform.DOPunchRotation(new Vector3(0f, 0f, 18f), 0.4f, 12, 1f));
                    // The target y is read now, while the icon sits at its rest position, so it
                    // bobs 10 units above rest every 1.1 s.
                    iconSequence.Append(iconTransform.DOLocalMoveY(iconTransform.localPosition.y + 10f, 1.1f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutSine));
                }

                SpawnVictoryConfetti();
                yield return WaitOrSkip(_displayDuration);
            }
            else
            {
                // A short pause before the break cascade on defeat.
                yield return WaitOrSkip(0.5f);
            }

            // 7. Sequência de Quebra de Selos
            if (!playerWon && _spawnedSeals.Count > 0 && HonorSystem.Instance != null)
            {
                // Read again here, and the seals above it that the loss took are broken, highest
                // index first. With CurrentSeals 1 and damage 2, indices 2 then 1 break.
                int currentSeals = HonorSystem.Instance.CurrentSeals;
                int pieces = currentSeals + damage;

                // Quebramos de DIR para ESQ (índice de selos intactos de cima para baixo)
                for (int i = pieces - 1; i >= currentSeals; i--)
                {
                    // Guards against damage pushing the index past the spawned seals, or below
                    // zero.
                    if (i >= 0 && i < _spawnedSeals.Count)
                    {
                        var sealToBreak = _spawnedSeals[i];
                        // Stops a scale-in tween that may still be running, so the seal pops from
                        // full size.
                        sealToBreak.transform.DOKill();
                        sealToBreak.transform.localScale = Vector3.one;

                        // Punch de choque
                        sealToBreak.transform.DOPunchScale(new Vector3(0.5f, 0.5f, 0), 0.35f, 10, 1f);

                        // Pequeno atraso antes de partir o selo
                        yield return WaitOrSkip(0.15f);

                        // Troca pra imagem de quebrado
                        var icon = sealToBreak.GetComponentInChildren<Image>();
                        if (icon != null && _brokenSealSprite != null)
                        {
                            icon.sprite = _brokenSealSprite;
                            icon.color = Color.white;
                        }

                        // Feedback de Juice
                        if (_panelJuice != null) _panelJuice.PlayPunch();

                        // Delay antes do próximo selo
                        yield return WaitOrSkip(_delayBetweenSeals);
                    }
                }
                
                // Espera tempo extra para fritar o jogador
                yield return WaitOrSkip(_displayDuration);
            }

            // 8. Parar Efeitos e Fade Out
            if (_panelJuice != null)
            {
                _panelJuice.StopAllEffects();
                // Gives the stopped effects time to settle before the fade.
                yield return WaitOrSkip(0.3f); // Suaviza o stop
            }

            // Like the fade in, this fade is not skippable.
            if (_mainCanvasGroup != null)
            {
                float t = 0;
                while (t < 0.3f)
                {
                    t += Time.deltaTime;
                    _mainCanvasGroup.alpha = Mathf.Lerp(1f, 0f, t / 0.3f);
                    yield return null;
                }
                _mainCanvasGroup.alpha = 0;
                _mainCanvasGroup.blocksRaycasts = false;
            }

            // Called only after the fade out finishes, so a caller chaining game flow here sees a
            // hidden panel.
            onComplete?.Invoke();
        }

        /// <summary>
        /// Counts frame time and polls the select input each frame. A press ends this wait and sets
        /// _isSkipping so all later waits in the run are skipped.
        /// </summary>
        private IEnumerator WaitOrSkip(float duration)
        {
            // Returns in the same frame without waiting.
            if (_isSkipping) yield break;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                if (InputReader.Instance != null && InputReader.Instance.IsSelectPressed())
                {
                    _isSkipping = true;
                    break;
                }
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        private void SpawnVictoryConfetti()
        {
            // Confetti is parented to the panel's transform, so nothing spawns without it.
            if (_mainCanvasGroup == null) return;

            Color[] colors = { Color.yellow, Color.green, new Color(1f, 0.5f, 0f), Color.cyan, Color.magenta };

            // Spawns 40 pieces and does not wait for them. Each piece destroys itself when its
            // fade ends.
            for (int i = 0; i < 40; i++)
            {
                GameObject go = new GameObject("Confetti");
                go.transform.SetParent(_mainCanvasGroup.transform, false);
                
                var img = go.AddComponent<Image>();
                img.color = colors[Random.Range(0, colors.Length)];

                var rect = go.GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(15f, 15f);
                rect.anchoredPosition = Vector2.zero; // Partem do centro

                // Vetor de explosão
                float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float distance = Random.Range(150f, 500f); // Raio da explosão
                // Picks a random direction and a distance of 150–500 units from the panel center.
                Vector2 targetPos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;

                // Example with duration 2: rise 0.6 s to 200 units above the target, fall 1.4 s to
                // 800 below it, fade from 1.7 s, destroyed at 2.0 s.
                float duration = Random.Range(1.5f, 2.5f);

                // Animação de queda livre (sobe levemente no início e depois cai bastante)
                rect.DOAnchorPos(targetPos + new Vector2(0, 200f), duration * 0.3f).SetEase(Ease.OutQuad).OnComplete(() => {
                    // Unity's null check also catches a piece that has already been destroyed.
                    if (rect != null) rect.DOAnchorPos(targetPos + new Vector2(0, -800f), duration * 0.7f).SetEase(Ease.InQuad);
                });

                // Rotação
                rect.DORotate(new Vector3(0, 0, Random.Range(-360f, 360f) * 4f), duration, RotateMode.FastBeyond360);

                // Fade Out vai ocorrendo e destruir ao fim
                img.DOFade(0, 0.3f).SetDelay(duration - 0.3f).OnComplete(() => Destroy(go));
            }
        }
    }
}
