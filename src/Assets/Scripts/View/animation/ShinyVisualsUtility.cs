/*
 * Builds a per-species recolor: a random generator seeded with a hash of the species id picks an
 * archetype, a hue shift and a saturation/value style, and these shift chosen slots among the
 * primary, secondary and detail colors through HSV. ConfigureShinyMaterial writes both the
 * unshifted and the shifted colors into a material and applies hand-set overrides in CustomColors
 * mode. GetAutoShinyColors returns only the generated colors. Both draw from the generator in the
 * same order (an archetype roll when randomizing, then hue, then style), so the same species id,
 * mode and colors give the same result on each call.
 */
using UnityEngine;
using Forge.Core.Data;

namespace Forge.View.Animation
{
    public static class ShinyVisualsUtility
    {
        public static void ConfigureShinyMaterial(Material mat, UnitStatsSO stats)
        {
            // A null material or null stats returns before any property is set.
            if (mat == null || stats == null) return;

            // Deterministic PRNG based on SpeciesId
            System.Random prng = new System.Random(GetStableHash(stats.SpeciesId));

            // The base slots get the stats colors unchanged, and only the target slots below vary
            // by mode.
            mat.SetColor("_BaseColor1", stats.PrimaryColor);
            mat.SetColor("_BaseColor2", stats.SecondaryColor);
            mat.SetColor("_BaseColor3", stats.DetailColor);

            Color targetP = stats.PrimaryColor;
            Color targetS = stats.SecondaryColor;
            Color targetD = stats.DetailColor;

            if (stats.ShinyMode == ShinyArchetype.CustomColors)
            {
                // Each override's alpha both gates the blend and weights it: alpha 0 keeps the
                // stats color and alpha 0.5 lands halfway. Lerp blends alpha too, so an opaque
                // base with a 0.5-alpha override ends at alpha 0.75.
                if (stats.ShinyPrimaryOverride.a > 0f) targetP = Color.Lerp(stats.PrimaryColor, stats.ShinyPrimaryOverride, stats.ShinyPrimaryOverride.a);
                if (stats.ShinySecondaryOverride.a > 0f) targetS = Color.Lerp(stats.SecondaryColor, stats.ShinySecondaryOverride, stats.ShinySecondaryOverride.a);
                if (stats.ShinyDetailOverride.a > 0f) targetD = Color.Lerp(stats.DetailColor, stats.ShinyDetailOverride, stats.ShinyDetailOverride.a);
            }
            else
            {
                // No override is read on this path; the generator draws decide which slots shift.
                ShinyArchetype actualMode = stats.ShinyMode;

                // Randomize Archetype if needed
                if (actualMode == ShinyArchetype.Random)
                {
                    // Rolls 0–32, 33–65 and 66–99 split Random about evenly among the three
                    // archetypes. This draw happens only in Random mode, so the hue and style
                    // draws after it come from a later point in the sequence than they do for a
                    // fixed archetype.
                    int roll = prng.Next(0, 100);
                    if (roll < 33) actualMode = ShinyArchetype.ShizukuMode;
                    else if (roll < 66) actualMode = ShinyArchetype.RayquazaMode;
                    else actualMode = ShinyArchetype.GlobalMode;
                }

                // Generate Harmony Parameters
                float hueShift = GetHarmonyShift(prng);
                GetStyleSatVal(prng, out float satMult, out float valMult);

                // ShizukuMode leaves the primary color alone and RayquazaMode leaves the detail
                // color alone. Any other value falls to the last branch, which shifts all three
                // slots with the same parameters.
                if (actualMode == ShinyArchetype.ShizukuMode)
                {
                    targetS = GenerateHarmonyColor(targetS, hueShift, satMult, valMult);
                    targetD = GenerateHarmonyColor(targetD, hueShift, satMult, valMult);
                }
                else if (actualMode == ShinyArchetype.RayquazaMode)
                {
                    targetP = GenerateHarmonyColor(targetP, hueShift, satMult, valMult);
                    targetS = GenerateHarmonyColor(targetS, hueShift, satMult, valMult);
                }
                else // GlobalMode
                {
                    targetP = GenerateHarmonyColor(targetP, hueShift, satMult, valMult);
                    targetS = GenerateHarmonyColor(targetS, hueShift, satMult, valMult);
                    targetD = GenerateHarmonyColor(targetD, hueShift, satMult, valMult);
                }
            }

            mat.SetColor("_TargetColor1", targetP);
            mat.SetColor("_TargetColor2", targetS);
            mat.SetColor("_TargetColor3", targetD);
        }

        /// <summary>
        /// Returns the generated colors without touching a material. Null stats yields three
        /// default colors, which are all-zero and transparent.
        /// </summary>
        public static void GetAutoShinyColors(UnitStatsSO stats, out Color autoPrimary, out Color autoSecondary, out Color autoDetail)
        {
            if (stats == null)
            {
                autoPrimary = default(Color);
                autoSecondary = default(Color);
                autoDetail = default(Color);
                return;
            }

            autoPrimary = stats.PrimaryColor;
            autoSecondary = stats.SecondaryColor;
            autoDetail = stats.DetailColor;

            System.Random prng = new System.Random(GetStableHash(stats.SpeciesId));
            ShinyArchetype actualMode = stats.ShinyMode;

            // Unlike ConfigureShinyMaterial, this treats CustomColors like Random and reads no
            // override, so the result matches what Random mode produces for the same species.
            if (actualMode == ShinyArchetype.Random || actualMode == ShinyArchetype.CustomColors)
            {
                int roll = prng.Next(0, 100);
                if (roll < 33) actualMode = ShinyArchetype.ShizukuMode;
                else if (roll < 66) actualMode = ShinyArchetype.RayquazaMode;
                else actualMode = ShinyArchetype.GlobalMode;
            }

            float hueShift = GetHarmonyShift(prng);
            GetStyleSatVal(prng, out float satMult, out float valMult);

            if (actualMode == ShinyArchetype.ShizukuMode)
            {
                autoSecondary = GenerateHarmonyColor(autoSecondary, hueShift, satMult, valMult);
                autoDetail = GenerateHarmonyColor(autoDetail, hueShift, satMult, valMult);
            }
            else if (actualMode == ShinyArchetype.RayquazaMode)
            {
                autoPrimary = GenerateHarmonyColor(autoPrimary, hueShift, satMult, valMult);
                autoSecondary = GenerateHarmonyColor(autoSecondary, hueShift, satMult, valMult);
            }
            else // GlobalMode
            {
                autoPrimary = GenerateHarmonyColor(autoPrimary, hueShift, satMult, valMult);
                autoSecondary = GenerateHarmonyColor(autoSecondary, hueShift, satMult, valMult);
                autoDetail = GenerateHarmonyColor(autoDetail, hueShift, satMult, valMult);
            }
        }

        /// <summary>
        /// Picks one of three hue offsets with equal chance; the offsets are fractions of the 0–1
        /// hue range, so 0.5 moves a hue halfway around.
        /// </summary>
        private static float GetHarmonyShift(System.Random prng)
        {
            float[] shifts = { 0.5f, 0.33f, 0.66f };
            return shifts[prng.Next(0, shifts.Length)];
        }

        private static void GetStyleSatVal(System.Random prng, out float satMult, out float valMult)
        {
            // Rolls 0–49 take the first style and 50–74 and 75–99 a quarter each. Mythical raises
            // saturation by up to 30% and keeps value within ±10%. Ominous raises saturation by
            // 30–60% and scales value to 60–75%. Pristine varies saturation by ±10% and scales
            // value by 125–150%.
            int roll = prng.Next(0, 100);
            if (roll < 50) // Mythical
            {
                satMult = 1.0f + (float)(prng.NextDouble() * 0.3);
                valMult = 1.0f + (float)(prng.NextDouble() * 0.2 - 0.1);
            }
            else if (roll < 75) // Ominous
            {
                satMult = 1.3f + (float)prng.NextDouble() * 0.3f;
                valMult = 0.6f + (float)prng.NextDouble() * 0.15f;
            }
            else // Pristine
            {
                satMult = 0.9f + (float)prng.NextDouble() * 0.2f;
                valMult = 1.25f + (float)prng.NextDouble() * 0.25f;
            }
        }

        private static Color GenerateHarmonyColor(Color baseColor, float hueShift, float satMult, float valMult)
        {
            // A fully transparent color passes through unchanged, so a slot with alpha 0 is never
            // recolored.
            if (baseColor.a == 0f) return baseColor;

            Color.RGBToHSV(baseColor, out float h, out float s, out float v);

            // Repeat wraps the shifted hue into [0,1): h 0.8 plus a 0.33 shift gives 1.13, which
            // becomes 0.13. Saturation and value are scaled and then clamped, so 0.7 × 1.3 = 0.91
            // but 0.9 × 1.3 stops at 1.
            h = Mathf.Repeat(h + hueShift, 1f);
            s = Mathf.Clamp01(s * satMult);
            v = Mathf.Clamp01(v * valMult);

            Color result = Color.HSVToRGB(h, s, v);
            // HSVToRGB returns an opaque color, so the original alpha is copied back.
            result.a = baseColor.a;
            return result;
        }

        /// <summary>
        /// Folds each char into a running total that starts at 23, multiplying by 31 and adding the
        /// char code; int arithmetic wraps on overflow in the default unchecked context. For "ab",
        /// 23×31+97 = 810, then 810×31+98 = 25208. A null or empty id hashes to 0.
        /// </summary>
        private static int GetStableHash(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int hash = 23;
            foreach (char c in s)
            {
                hash = hash * 31 + c;
            }
            return hash;
        }
    }
}
