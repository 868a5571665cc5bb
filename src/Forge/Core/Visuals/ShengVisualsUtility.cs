/*
 * Builds the UI materials and labels for unit variants: boss, shiny and Sheng.
 * ApplyVariantMaterial picks a shader in that priority order, creates a new Material and hands it
 * either to the shiny configurator or to ConfigureShengMaterial. ConfigureShengMaterial recolours
 * a card by pairing each of its three source colours, plus a derived shadow and highlight anchor,
 * with a colour from the target element's five-step ramp. These are written as
 * _BaseColorN/_TargetColorN pairs. Shader lookups are cached in static fields that all callers
 * share.
 */
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.View.Animation
{
    public static class ShengVisualsUtility
    {
        /// <summary>
        /// Filled lazily by the getters below. A failed Shader.Find leaves it null, so the lookup
        /// is retried on the next call.
        /// </summary>
        private static Shader _cachedShinyShader;
        private static Shader _cachedBossShader;

        /// <summary>
        /// Returns null when the shader cannot be found, which sends ApplyVariantMaterial to the
        /// default material.
        /// </summary>
        private static Shader GetShinyUIShader()
        {
            if (_cachedShinyShader == null)
            {
                _cachedShinyShader = Shader.Find("UI/ProceduralShinyUI");
            }
            return _cachedShinyShader;
        }

        private static Shader GetBossUIShader()
        {
            if (_cachedBossShader == null)
            {
                _cachedBossShader = Shader.Find("UI/ProceduralBossUI");
            }
            return _cachedBossShader;
        }

        /// <summary>
        /// Writes five base/target pairs into mat. Slots 1 to 3 hold the card's own colours and
        /// their ramp-mapped versions. Slot 4 holds the darkest source pushed toward near-black,
        /// paired with the ramp's deepest step. Slot 5 holds the brightest source pushed toward
        /// white, paired with the ramp's highlight. It returns without touching mat if mat or stats
        /// is null.
        /// </summary>
        public static void ConfigureShengMaterial(Material mat, UnitStatsSO stats, ElementType shengElement)
        {
            if (mat == null || stats == null) return;

            // Si el elemento configurado es None, calcularlo como el elemento generado por el elemento base del stats
            if (shengElement == ElementType.None)
            {
                shengElement = stats.Element.GetGeneratedElement();
            }

            // Obtener la rampa de 5 colores temáticos del elemento
            GetElementalPaletteRamp(shengElement, out Color deepDark, out Color dark, out Color mid, out Color light, out Color highlight);

            // Colores de origen de la carta
            Color origin1 = stats.PrimaryColor;
            Color origin2 = stats.SecondaryColor;
            Color origin3 = stats.DetailColor;

            // Mapear cada color de origen a la rampa temática correspondiente manteniendo los valores tonales locales
            Color target1 = MapColorToRamp(origin1, deepDark, dark, mid, light, highlight);
            Color target2 = MapColorToRamp(origin2, deepDark, dark, mid, light, highlight);
            Color target3 = MapColorToRamp(origin3, deepDark, dark, mid, light, highlight);

            // Each base colour shares its index with the target mapped from it, so slot N's source
            // and replacement stay aligned.
            mat.SetColor("_BaseColor1", origin1);
            mat.SetColor("_BaseColor2", origin2);
            mat.SetColor("_BaseColor3", origin3);

            mat.SetColor("_TargetColor1", target1);
            mat.SetColor("_TargetColor2", target2);
            mat.SetColor("_TargetColor3", target3);

            // Calcular y asignar los anclajes de sombra y luz (BaseColors 4 y 5)
            // utilizando los colores originales de la carta para garantizar un alineamiento exacto:
            Color shadowOrigin = GetShadowAnchor(origin1, origin2, origin3);
            mat.SetColor("_BaseColor4", shadowOrigin);
            mat.SetColor("_TargetColor4", deepDark); // Mapeado al Oscuro profundo temático

            Color highlightOrigin = GetHighlightAnchor(origin1, origin2, origin3);
            mat.SetColor("_BaseColor5", highlightOrigin);
            mat.SetColor("_TargetColor5", highlight);
        }

        /// <summary>
        /// dark receives the ramp's second step, because the deepest one is discarded. mid and
        /// light get the third and fourth steps, and highlight is not returned. Unknown elements
        /// yield gray, white, white.
        /// </summary>
        public static void GetShengColors(ElementType element, out Color dark, out Color mid, out Color light)
        {
            GetElementalPaletteRamp(element, out Color _, out Color deepDarkVar, out Color midVar, out Color lightVar, out Color highlightVar);
            dark = deepDarkVar;
            mid = midVar;
            light = lightVar;
        }

        /// <summary>
        /// Passes the element's kanji and the original name as arguments to the ui_sheng_prefix
        /// localization entry. The final string depends on that entry's text.
        /// </summary>
        public static string FormatShengUnitName(string originalName, ElementType shengElement)
        {
            string shengKanji = shengElement.GetKanji();
            return "ui_sheng_prefix".Loc(shengKanji, originalName);
        }

        /// <summary>
        /// Devuelve el nombre de una unidad formateado según su variante.
        /// Añade el prefijo [生] si es una unidad Sheng.
        /// </summary>
        public static string GetFormattedUnitName(string baseName, bool isSheng)
        {
            // Unlike FormatShengUnitName, the prefix here is a fixed literal that is not
            // localized. A null or empty name yields an empty string even for Sheng units.
            if (string.IsNullOrEmpty(baseName)) return "";
            if (!isSheng) return baseName;
            return $"[生] {baseName}";
        }

        /// <summary>
        /// A null image is left untouched. With null stats the image gets defaultMaterial. Each
        /// successful branch assigns a newly created Material, so every call produces a new
        /// instance.
        /// </summary>
        public static void ApplyVariantMaterial(Image image, UnitStatsSO stats, bool isShiny, bool isSheng, ElementType shengElement = ElementType.None, bool isBoss = false, UnityEngine.Material defaultMaterial = null)
        {
            if (image == null) return;
            if (stats == null)
            {
                image.material = defaultMaterial;
                return;
            }

            // Prioridad de shaders en la interfaz
            if (isBoss || stats.IsBoss)
            {
                Shader shader = GetBossUIShader();
                if (shader != null)
                {
                    Material bossMat = new Material(shader);
                    // Shiny configuration wins over Sheng on the boss shader. If neither applies,
                    // the boss material keeps its shader defaults.
                    if (isShiny)
                    {
                        ShinyVisualsUtility.ConfigureShinyMaterial(bossMat, stats);
                    }
                    else if (isSheng)
                    {
                        if (shengElement == ElementType.None)
                        {
                            shengElement = stats.Element.GetGeneratedElement();
                        }
                        ConfigureShengMaterial(bossMat, stats, shengElement);
                    }
                    image.material = bossMat;
                    return;
                }
            }
            else if (isShiny)
            {
                Shader shader = GetShinyUIShader();
                if (shader != null)
                {
                    Material shinyMat = new Material(shader);
                    ShinyVisualsUtility.ConfigureShinyMaterial(shinyMat, stats);
                    image.material = shinyMat;
                    return;
                }
            }
            else if (isSheng)
            {
                // Sheng reuses the shiny UI shader, filled with Sheng colour pairs instead of
                // shiny ones.
                Shader shader = GetShinyUIShader();
                if (shader != null)
                {
                    Material shengMat = new Material(shader);
                    if (shengElement == ElementType.None)
                    {
                        shengElement = stats.Element.GetGeneratedElement();
                    }
                    ConfigureShengMaterial(shengMat, stats, shengElement);
                    image.material = shengMat;
                    return;
                }
            }
            
            // Por defecto, restablecer material a null (para heredar UI Standard Sprite) o al material por defecto
            image.material = defaultMaterial;
        }

        /// <summary>
        /// Shiny wins over Sheng. Sheng passes shengElement as given, without resolving None. Any
        /// other case calls Stop first, then disables the component and hides its object.
        /// </summary>
        public static void ApplyVariantJuiceText(Forge.View.UI.Juice.UIJuiceText juiceText, bool isShiny, bool isSheng, ElementType shengElement)
        {
            if (juiceText == null) return;

            if (isShiny)
            {
                juiceText.gameObject.SetActive(true);
                juiceText.enabled = true;
                juiceText.SetText("SHINY");
                juiceText.Play();
            }
            else if (isSheng)
            {
                juiceText.gameObject.SetActive(true);
                juiceText.enabled = true;
                juiceText.SetElementalPulse(shengElement, "SHENG");
            }
            else
            {
                juiceText.Stop();
                juiceText.enabled = false;
                juiceText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Fills the ramp from darkest to brightest using the static tables below. None and any
        /// unlisted value fall back to black, gray and three whites.
        /// </summary>
        private static void GetElementalPaletteRamp(ElementType element, out Color deepDark, out Color dark, out Color mid, out Color light, out Color highlight)
        {
            switch (element)
            {
                case ElementType.Fire:
                    deepDark = FireDeepDark;
                    dark = FireDark;
                    mid = FireMid;
                    light = FireLight;
                    highlight = FireHighlight;
                    break;
                case ElementType.Wood:
                    deepDark = WoodDeepDark;
                    dark = WoodDark;
                    mid = WoodMid;
                    light = WoodLight;
                    highlight = WoodHighlight;
                    break;
                case ElementType.Earth:
                    deepDark = EarthDeepDark;
                    dark = EarthDark;
                    mid = EarthMid;
                    light = EarthLight;
                    highlight = EarthHighlight;
                    break;
                case ElementType.Metal:
                    deepDark = MetalDeepDark;
                    dark = MetalDark;
                    mid = MetalMid;
                    light = MetalLight;
                    highlight = MetalHighlight;
                    break;
                case ElementType.Water:
                    deepDark = WaterDeepDark;
                    dark = WaterDark;
                    mid = WaterMid;
                    light = WaterLight;
                    highlight = WaterHighlight;
                    break;
                default:
                    deepDark = Color.black;
                    dark = Color.gray;
                    mid = Color.white;
                    light = Color.white;
                    highlight = Color.white;
                    break;
            }
        }

        /// <summary>
        /// Maps a colour onto the ramp by luminance (weights 0.299, 0.587, 0.114) in four bands
        /// split at 0.18, 0.42 and 0.72, blending the two adjacent steps. For example, gray 0.5
        /// falls in the third band with t = (0.5 - 0.42) / 0.30 ≈ 0.27, so the result lies 27% of
        /// the way from mid to light. The source's hue is dropped and only its alpha is kept.
        /// </summary>
        private static Color MapColorToRamp(Color originalColor, Color deepDark, Color dark, Color mid, Color light, Color highlight)
        {
            // Near-transparent colours come back unchanged, so empty colour slots are not given a
            // visible ramp colour.
            if (originalColor.a <= 0.001f) return originalColor;

            float lum = 0.299f * originalColor.r + 0.587f * originalColor.g + 0.114f * originalColor.b;
            
            Color mapped;
            if (lum <= 0.18f)
            {
                mapped = Color.Lerp(deepDark, dark, lum / 0.18f);
            }
            else if (lum <= 0.42f)
            {
                mapped = Color.Lerp(dark, mid, (lum - 0.18f) / (0.42f - 0.18f));
            }
            else if (lum <= 0.72f)
            {
                mapped = Color.Lerp(mid, light, (lum - 0.42f) / (0.72f - 0.42f));
            }
            else
            {
                // The clamp also covers luminance above 1 from HDR inputs.
                mapped = Color.Lerp(light, highlight, Mathf.Clamp01((lum - 0.72f) / (1.0f - 0.72f)));
            }

            mapped.a = originalColor.a;
            return mapped;
        }

        /// <summary>
        /// Picks the lowest-luminance colour, starting from c1. c2 and c3 compete only when their
        /// alpha exceeds 0.01, and ties keep the earlier colour. A transparent c1 scores 0 and
        /// stays the pick. The pick then moves 55% toward (0.05, 0.05, 0.07): a 0.3 gray becomes
        /// about 0.16 in red and green and 0.17 in blue, always fully opaque.
        /// </summary>
        private static Color GetShadowAnchor(Color c1, Color c2, Color c3)
        {
            Color darkest = c1;
            float lumDarkest = GetLuminance(c1);

            float lum2 = GetLuminance(c2);
            if (c2.a > 0.01f && lum2 < lumDarkest)
            {
                lumDarkest = lum2;
                darkest = c2;
            }

            float lum3 = GetLuminance(c3);
            if (c3.a > 0.01f && lum3 < lumDarkest)
            {
                lumDarkest = lum3;
                darkest = c3;
            }

            // Empujar ligeramente el ancla de sombra de la carta hacia un negro puro/marino para dar contraste extremo
            Color extremeShadow = Color.Lerp(darkest, new Color(0.05f, 0.05f, 0.07f, 1f), 0.55f);
            extremeShadow.a = 1f;
            return extremeShadow;
        }

        /// <summary>
        /// Mirror of GetShadowAnchor for the highest luminance. Here a transparent c1 scores 0 and
        /// loses to any visible c2 or c3 with positive luminance. The pick moves 25% toward white,
        /// so a 0.6 gray becomes 0.6 + 0.4 × 0.25 = 0.7, with alpha forced to 1.
        /// </summary>
        private static Color GetHighlightAnchor(Color c1, Color c2, Color c3)
        {
            Color brightest = c1;
            float lumBrightest = GetLuminance(c1);

            float lum2 = GetLuminance(c2);
            if (c2.a > 0.01f && lum2 > lumBrightest)
            {
                lumBrightest = lum2;
                brightest = c2;
            }

            float lum3 = GetLuminance(c3);
            if (c3.a > 0.01f && lum3 > lumBrightest)
            {
                lumBrightest = lum3;
                brightest = c3;
            }

            Color intenseHighlight = Color.Lerp(brightest, Color.white, 0.25f);
            intenseHighlight.a = 1f;
            return intenseHighlight;
        }

        /// <summary>
        /// Scoring transparent colours as 0 favours them as the darkest candidate and disfavours
        /// them as the brightest.
        /// </summary>
        private static float GetLuminance(Color c)
        {
            if (c.a <= 0.001f) return 0f;
            return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        }

        /// <summary>
        /// One ramp per element, ordered from deepDark to highlight and read only through
        /// GetElementalPaletteRamp.
        /// </summary>
        private static readonly Color32 FireDeepDark = new Color32(0x3b, 0x17, 0x25, 0xff);
        private static readonly Color32 FireDark = new Color32(0x73, 0x17, 0x2d, 0xff);
        private static readonly Color32 FireMid = new Color32(0xdf, 0x3e, 0x23, 0xff);
        private static readonly Color32 FireLight = new Color32(0xfa, 0x6a, 0x0a, 0xff);
        private static readonly Color32 FireHighlight = new Color32(0xff, 0xd5, 0x41, 0xff);

        private static readonly Color32 WoodDeepDark = new Color32(0x12, 0x20, 0x20, 0xff);
        private static readonly Color32 WoodDark = new Color32(0x24, 0x52, 0x3b, 0xff);
        private static readonly Color32 WoodMid = new Color32(0x14, 0xa0, 0x2e, 0xff);
        private static readonly Color32 WoodLight = new Color32(0x59, 0xc1, 0x35, 0xff);
        private static readonly Color32 WoodHighlight = new Color32(0xd6, 0xf2, 0x64, 0xff);

        private static readonly Color32 EarthDeepDark = new Color32(0x22, 0x1c, 0x1a, 0xff);
        private static readonly Color32 EarthDark = new Color32(0x71, 0x41, 0x3b, 0xff);
        private static readonly Color32 EarthMid = new Color32(0xbb, 0x75, 0x47, 0xff);
        private static readonly Color32 EarthLight = new Color32(0xdb, 0xa4, 0x63, 0xff);
        private static readonly Color32 EarthHighlight = new Color32(0xf4, 0xd2, 0x9c, 0xff);

        private static readonly Color32 MetalDeepDark = new Color32(0x33, 0x39, 0x41, 0xff);
        private static readonly Color32 MetalDark = new Color32(0x4a, 0x54, 0x62, 0xff);
        private static readonly Color32 MetalMid = new Color32(0x6d, 0x75, 0x8d, 0xff);
        private static readonly Color32 MetalLight = new Color32(0xb3, 0xb9, 0xd1, 0xff);
        private static readonly Color32 MetalHighlight = new Color32(0xda, 0xe0, 0xea, 0xff);

        private static readonly Color32 WaterDeepDark = new Color32(0x14, 0x34, 0x64, 0xff);
        private static readonly Color32 WaterDark = new Color32(0x28, 0x5c, 0xc4, 0xff);
        private static readonly Color32 WaterMid = new Color32(0x24, 0x9f, 0xde, 0xff);
        private static readonly Color32 WaterLight = new Color32(0x20, 0xd6, 0xc7, 0xff);
        private static readonly Color32 WaterHighlight = new Color32(0xa6, 0xfc, 0xdb, 0xff);
    }
}
