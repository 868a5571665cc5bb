/*
 * Draws a card's data onto the UI pieces of a card prefab and keeps them reusable across repeated
 * Initialize calls. The first call to ResolveReferences fills any unassigned image, text and stats
 * references by searching descendants by name, and records the prefab's background and frame
 * sprites as fallbacks. Initialize then writes texts, sprites, colours, art placement, the
 * holographic overlay and the stat rows in turn. The art's base position and size are cached on
 * first layout, and each later layout starts from them, adding DynamicYOffset. Stat rows are
 * pooled by index: extra rows are created on demand and hidden rather than destroyed when fewer
 * stats are shown.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftCards
{
    /// <summary>
    /// Desenha um CardData nos elementos visuais da carta: fundo, frame, arte, gema, nome, descrição, custo e stats.
    /// As referências podem ser atribuídas no Inspector; as que faltarem são procuradas pelos nomes habituais
    /// dos filhos do prefab ("Background", "Frame", "Illustration", "Gem", "GemIcon", "Name", "Description", "Cost", "Stats"...).
    /// </summary>
    [DisallowMultipleComponent]
    public class CardRenderer : MonoBehaviour
    {
        [Header("═══ IMAGENS ═══")]
        [SerializeField] private Image _backgroundImage;
        [SerializeField] private Image _frameImage;
        [SerializeField] private Image _illustrationImage;
        [SerializeField] private Image _gemImage;
        [SerializeField] private Image _gemIconImage;
        [Tooltip("Camada holográfica opcional, ligada quando RarityProfile.isHolographic.")]
        [SerializeField] private Image _holoOverlay;

        [Header("═══ TEXTOS ═══")]
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private TextMeshProUGUI _descriptionText;
        [SerializeField] private TextMeshProUGUI _costText;
        [Tooltip("Objeto escondido quando o custo é 0 (gema de custo). Se vazio, usa o próprio texto de custo.")]
        [SerializeField] private GameObject _costRoot;

        [Header("═══ STATS ═══")]
        [SerializeField] private Transform _statsContainer;
        [Tooltip("Modelo de uma linha de stat (TMP de rótulo/valor e Image \"Icon\" opcional). Se vazio, cria um texto simples.")]
        [SerializeField] private GameObject _statTemplate;

        private static readonly string[] BackgroundNames = { "Background", "Card_Background", "BG" };
        private static readonly string[] FrameNames = { "Frame", "Card_Frame", "Base_Frame" };
        private static readonly string[] IllustrationNames = { "Illustration", "Art", "Artwork", "Portrait" };
        private static readonly string[] GemNames = { "Gem", "Card_Gem" };
        private static readonly string[] GemIconNames = { "GemIcon", "Gem_Icon" };
        private static readonly string[] HoloNames = { "Holo", "HoloOverlay", "Holo_Overlay" };
        private static readonly string[] NameNames = { "Name", "CardName", "Title" };
        private static readonly string[] DescriptionNames = { "Description", "Desc" };
        private static readonly string[] CostNames = { "Cost", "CostText" };
        private static readonly string[] StatsNames = { "Stats", "StatsContainer" };

        /// <summary>
        /// The flag is set before any lookup, so the search runs once per instance; a reference
        /// still null after that pass stays null.
        /// </summary>
        private bool _referencesResolved;
        private float _dynamicYOffset;

        // Layout original da arte (restaurado a cada Initialize, os adaptadores ajustam por cima)
        private bool _artLayoutCached;
        /// <summary>
        /// Captured from the rect on the first ApplyArtLayout, so later layouts never accumulate
        /// offsets or size changes.
        /// </summary>
        private Vector2 _artBasePosition;
        private Vector2 _artBaseSize;

        // Sprites originais do prefab (usados quando o CardData/RarityProfile não traz override)
        private Sprite _defaultBackgroundSprite;
        private Sprite _defaultFrameSprite;

        /// <summary>
        /// Row objects indexed by stat position; CreateStatEntry appends to this list, and
        /// RenderStats hides surplus rows instead of removing them.
        /// </summary>
        private readonly List<GameObject> _statEntries = new List<GameObject>();

        /// <summary>Imagem da ilustração da carta (os adaptadores trocam material/cor e ajustam o tamanho).</summary>
        public Image IllustrationImage
        {
            get
            {
                // Resolving here lets a caller that reaches the getter before Awake still receive
                // the found image.
                ResolveReferences();
                return _illustrationImage;
            }
        }

        /// <summary>
        /// Deslocamento vertical da arte (por estágio/tipo de carta), somado à posição original da ilustração.
        /// </summary>
        public float DynamicYOffset
        {
            get => _dynamicYOffset;
            set
            {
                // The value is stored before the layout is reapplied so ApplyArtLayout reads it.
                // Because position is base plus offset, setting 15 twice on a base y of -20 gives
                // -5 both times, not 10.
                _dynamicYOffset = value;
                ResolveReferences();
                ApplyArtLayout();
            }
        }

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Aplica os dados da carta a todos os elementos visuais. Pode ser chamado de novo com o mesmo CardData
        /// (os adaptadores reaproveitam a instância) ou com outro.
        /// </summary>
        public void Initialize(CardData data)
        {
            ResolveReferences();
            // Null data leaves whatever the previous call drew untouched.
            if (data == null) return;

            RarityProfile rarity = data.rarity;
            // Rarity tints apply only when the card asks for them and has a rarity; otherwise the
            // background uses the card's own colour and the frame is reset to white.
            bool useRarityTint = data.useRarityTintColor && rarity != null;

            // Textos
            if (_nameText != null) _nameText.text = data.cardName ?? string.Empty;
            if (_descriptionText != null) _descriptionText.text = data.description ?? string.Empty;
            if (_costText != null) _costText.text = data.cost.ToString();
            GameObject costObject = _costRoot != null ? _costRoot : (_costText != null ? _costText.gameObject : null);
            // The cost text is written first, then its object is hidden for a cost of zero or
            // below.
            if (costObject != null) costObject.SetActive(data.cost > 0);

            // Fundo
            if (_backgroundImage != null)
            {
                // A rarity override wins; otherwise the prefab's original sprite is restored, so
                // an override from an earlier card does not stick.
                Sprite bgSprite = rarity != null && rarity.backgroundOverride != null ? rarity.backgroundOverride : _defaultBackgroundSprite;
                _backgroundImage.sprite = bgSprite;
                _backgroundImage.color = useRarityTint ? rarity.backgroundTint : data.backgroundColor;
            }

            // Frame
            if (_frameImage != null)
            {
                // Priority is rarity override, then the card's base frame, then the prefab's
                // original frame sprite.
                Sprite frameSprite = rarity != null && rarity.frameOverride != null
                    ? rarity.frameOverride
                    : (data.baseFrame != null ? data.baseFrame : _defaultFrameSprite);
                _frameImage.sprite = frameSprite;
                _frameImage.color = useRarityTint ? rarity.frameTint : Color.white;
            }

            // Gema
            if (_gemImage != null) _gemImage.color = data.gemColor;
            if (_gemIconImage != null)
            {
                _gemIconImage.sprite = data.gemIcon;
                // Disabling the image when there is no icon keeps Unity UI from drawing a plain
                // rectangle for an empty sprite.
                _gemIconImage.enabled = data.gemIcon != null;
            }

            // Arte
            if (_illustrationImage != null)
            {
                _illustrationImage.sprite = data.illustration;
                _illustrationImage.enabled = data.illustration != null;
                // The colour is reset to white on every call, so a colour change made after an
                // earlier Initialize does not carry over.
                _illustrationImage.color = Color.white;
            }
            // Also restores the cached size, undoing any resizing applied to the illustration
            // since the last call.
            ApplyArtLayout();

            // Holográfico
            ApplyHolo(rarity);

            // Stats
            RenderStats(data.stats);
        }

        #region Layout

        private void ApplyArtLayout()
        {
            if (_illustrationImage == null) return;
            RectTransform rect = _illustrationImage.rectTransform;
            if (rect == null) return;

            if (!_artLayoutCached)
            {
                _artBasePosition = rect.anchoredPosition;
                _artBaseSize = rect.sizeDelta;
                _artLayoutCached = true;
            }

            rect.sizeDelta = _artBaseSize;
            rect.anchoredPosition = _artBasePosition + new Vector2(0f, _dynamicYOffset);
        }

        private void ApplyHolo(RarityProfile rarity)
        {
            if (_holoOverlay == null) return;

            // Without a rarity profile the overlay is simply switched off.
            bool holo = rarity != null && rarity.isHolographic;
            _holoOverlay.gameObject.SetActive(holo);
            if (!holo) return;

            // Holder simples: a intensidade média do efeito vira o alfa da camada
            float alpha = Mathf.Clamp01((rarity.minAlpha + rarity.maxAlpha) * 0.5f * Mathf.Max(0f, rarity.brightness));
            // Rainbow mode uses white; otherwise the frame tint is reused with its alpha replaced.
            Color tint = rarity.rainbowMode ? Color.white : rarity.frameTint;
            tint.a = alpha;
            _holoOverlay.color = tint;
            // Keeps the overlay from catching pointer events aimed at the card beneath it.
            _holoOverlay.raycastTarget = false;
        }

        #endregion

        #region Stats

        private void RenderStats(List<CardStat> stats)
        {
            int count = stats != null ? stats.Count : 0;
            // With no container no rows are created or updated.
            if (_statsContainer == null)
            {
                return;
            }

            for (int i = 0; i < count; i++)
            {
                CardStat stat = stats[i];
                // Rows are reused by index. Example: after drawing 3 stats, a card with 2 reuses
                // rows 0 and 1, and the second loop hides row 2.
                GameObject entry = i < _statEntries.Count ? _statEntries[i] : CreateStatEntry(i);
                // A pooled row that compares as null is skipped, and its slot is not replaced.
                if (entry == null) continue;
                // A null stat hides its row but keeps its index, so later stats stay aligned with
                // their rows.
                entry.SetActive(stat != null);
                if (stat != null) BindStatEntry(entry, stat);
            }

            // Entradas sobrando ficam escondidas para reaproveitar no próximo Initialize
            for (int i = count; i < _statEntries.Count; i++)
            {
                if (_statEntries[i] != null) _statEntries[i].SetActive(false);
            }
        }

        private GameObject CreateStatEntry(int index)
        {
            GameObject entry;
            if (_statTemplate != null)
            {
                // Copies keep the template's active state; RenderStats sets activity right after,
                // so a hidden template still yields visible rows.
                entry = Instantiate(_statTemplate, _statsContainer, false);
            }
            else
            {
                // The fallback row has a single text, so BindStatEntry takes its one-text branch
                // for it.
                entry = new GameObject($"Stat_{index}", typeof(RectTransform));
                entry.transform.SetParent(_statsContainer, false);
                var text = entry.AddComponent<TextMeshProUGUI>();
                text.raycastTarget = false;
            }
            entry.name = $"Stat_{index}";
            _statEntries.Add(entry);
            return entry;
        }

        private static void BindStatEntry(GameObject entry, CardStat stat)
        {
            // Inactive texts are included, in hierarchy order, so the first text becomes the label
            // and the second the value. A single text shows "HP 120", or just "120" when the name
            // is empty; a row with no text gets none.
            var texts = entry.GetComponentsInChildren<TextMeshProUGUI>(true);
            if (texts.Length >= 2)
            {
                texts[0].text = stat.statName ?? string.Empty;
                texts[1].text = stat.value.ToString();
            }
            else if (texts.Length == 1)
            {
                texts[0].text = string.IsNullOrEmpty(stat.statName) ? stat.value.ToString() : $"{stat.statName} {stat.value}";
            }

            // The icon is looked up case-insensitively at any depth under the row; rows without an
            // Icon image only show text.
            Transform iconTransform = FindDeep(entry.transform, "Icon");
            Image icon = iconTransform != null ? iconTransform.GetComponent<Image>() : null;
            if (icon != null)
            {
                icon.sprite = stat.icon;
                icon.enabled = stat.icon != null;
            }
        }

        #endregion

        #region References

        private void ResolveReferences()
        {
            if (_referencesResolved) return;
            _referencesResolved = true;

            if (_backgroundImage == null) _backgroundImage = FindComponent<Image>(BackgroundNames);
            if (_frameImage == null) _frameImage = FindComponent<Image>(FrameNames);
            if (_illustrationImage == null) _illustrationImage = FindComponent<Image>(IllustrationNames);
            if (_gemImage == null) _gemImage = FindComponent<Image>(GemNames);
            if (_gemIconImage == null) _gemIconImage = FindComponent<Image>(GemIconNames);
            if (_holoOverlay == null) _holoOverlay = FindComponent<Image>(HoloNames);
            if (_nameText == null) _nameText = FindComponent<TextMeshProUGUI>(NameNames);
            if (_descriptionText == null) _descriptionText = FindComponent<TextMeshProUGUI>(DescriptionNames);
            if (_costText == null) _costText = FindComponent<TextMeshProUGUI>(CostNames);
            // Each candidate name is tried in order until one matches a descendant.
            if (_statsContainer == null)
            {
                foreach (string n in StatsNames)
                {
                    _statsContainer = FindDeep(transform, n);
                    if (_statsContainer != null) break;
                }
            }
            if (_statTemplate == null && _statsContainer != null)
            {
                // Transform.Find with a plain name checks only direct children of the container. A
                // found template is hidden so it never appears as a stat row itself.
                Transform template = _statsContainer.Find("StatTemplate");
                if (template != null)
                {
                    _statTemplate = template.gameObject;
                    _statTemplate.SetActive(false);
                }
            }

            // The defaults are whatever sprites the images hold at this one-time pass, whether
            // they were assigned in the Inspector or found by name.
            if (_backgroundImage != null) _defaultBackgroundSprite = _backgroundImage.sprite;
            if (_frameImage != null) _defaultFrameSprite = _frameImage.sprite;
        }

        private T FindComponent<T>(string[] names) where T : Component
        {
            // Names are tried in priority order. A matching object that lacks T falls through to
            // the next name rather than ending the search.
            foreach (string n in names)
            {
                Transform t = FindDeep(transform, n);
                if (t == null) continue;
                T component = t.GetComponent<T>();
                // Falls back to descendants, including inactive ones, so a named wrapper object
                // around the real component still resolves.
                if (component == null) component = t.GetComponentInChildren<T>(true);
                if (component != null) return component;
            }
            return null;
        }

        /// <summary>Busca em largura (nome exato, sem diferenciar maiúsculas) nos descendentes.</summary>
        private static Transform FindDeep(Transform root, string childName)
        {
            if (root == null) return null;
            // Breadth-first order means a shallower match wins over a deeper one, and siblings at
            // the same depth are checked in child order. The root itself is never compared.
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                Transform current = queue.Dequeue();
                for (int i = 0; i < current.childCount; i++)
                {
                    Transform child = current.GetChild(i);
                    if (string.Equals(child.name, childName, StringComparison.OrdinalIgnoreCase)) return child;
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        #endregion
    }
}
