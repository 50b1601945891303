/*
 * Builds a four-colour palette (working, clone, non-working, default) from one dominant colour.
 * GeneratePalette first moves extreme lightness toward the middle, converts the colour to HSL
 * once, and passes both to a named strategy that shifts hue, saturation or lightness. Unknown
 * names fall back to a stored theme. All the colour maths uses the RgbToHsl and HslToRgb pair,
 * with H, S and L as fractions from 0 to 1.
 */
using System;
using System.Drawing;

namespace IV_Play.Classes
{
    public static class DynamicThemeGenerator
    {
        /// <summary>
        /// Below this base lightness, the strategies that check it switch to larger or upward-only
        /// steps.
        /// </summary>
        private const float DarkThreshold = 0.35f;
        private const float SafeLightnessFloor = 0.60f;
        
        // For non-working sidebar text (Needs to be readable on dark sidebar)
        private const float MinNonWorkingLightness = 0.35f;

        /// <summary>
        /// Names match exactly and case-sensitively. Strategies return unnamed tuples, so element
        /// order alone decides which colour becomes Working, Clone, NonWorking and Default.
        /// </summary>
        public static (Color Working, Color Clone, Color NonWorking, Color Default) GeneratePalette(string strategy, Color dominantColor)
        {
            dominantColor = EnsureBaseContrast(dominantColor);
            var hsl = RgbToHsl(dominantColor);

            switch (strategy)
            {
                case "Brightness Ladder":
                    return GenerateBrightnessLadder(dominantColor, hsl);
                case "Saturation Gradient":
                    return GenerateSaturationGradient(dominantColor, hsl);
                case "Analogous Palette":
                    return GenerateAnalogous(dominantColor, hsl);
                case "Dual Contrast":
                    return GenerateDualContrast(dominantColor, hsl);
                case "Miami Pastels":
                    return GenerateMiamiPastels(dominantColor, hsl);
            }

            // Any other name uses the stored theme, or "Default" if there is none. Its Item3
            // becomes Working, Item1 Clone, Item2 NonWorking and Item4 Default.
            var palette = SettingsManager.Themes.ContainsKey(strategy)
                ? SettingsManager.Themes[strategy]
                : SettingsManager.Themes["Default"];

            return (palette.Item3, palette.Item1, palette.Item2, palette.Item4); 
        }
     
        #region Theme Strategies

        /// <summary>
        /// Dark bases only step upward: at L 0.30, working is 0.57, clone 0.426 and non-working
        /// 0.336. Lighter bases spread around the base: at L 0.50, working is 0.725, clone is the
        /// base, non-working 0.35, and default 0.20 at half saturation.
        /// </summary>
        private static (Color, Color, Color, Color) GenerateBrightnessLadder(Color baseColor, HslColor hsl)
        {
            float stepBg = 0.15f;
            if (hsl.L < DarkThreshold)
            {
                float boost = 0.18f; 
                
                Color working = HslToRgb(hsl.H, hsl.S, Math.Clamp(hsl.L + (boost * 1.5f), 0f, 1f));
                Color clone   = HslToRgb(hsl.H, hsl.S, Math.Clamp(hsl.L + (boost * 0.7f), 0f, 1f));
                Color nonWorking = HslToRgb(hsl.H, hsl.S, Math.Clamp(hsl.L + (boost * 0.2f), 0f, 1f));
                Color defaultTree = Color.DarkGray;

                return (working, clone, nonWorking, defaultTree);
            }

            Color w = HslToRgb(hsl.H, hsl.S, Math.Clamp(hsl.L + stepBg * 1.5f, 0f, 1f));
            Color c = baseColor; 
            Color nw = HslToRgb(hsl.H, hsl.S, Math.Clamp(hsl.L - stepBg, 0f, 1f));
            Color d = HslToRgb(hsl.H, hsl.S * 0.5f, Math.Clamp(hsl.L - stepBg * 2f, 0f, 1f));

            return (w, c, nw, d);
        }

        /// <summary>
        /// Dark bases put every colour at lightness 0.60 so only saturation differs, by ±0.25
        /// clamped. Lighter bases keep their own lightness, with a gray default at 0.7 of it.
        /// </summary>
        private static (Color, Color, Color, Color) GenerateSaturationGradient(Color baseColor, HslColor hsl)
        {
            float satStep = 0.25f;

            if (hsl.L < DarkThreshold)
            {
                float lightness = SafeLightnessFloor;
                Color working = HslToRgb(hsl.H, Math.Clamp(hsl.S + satStep, 0f, 1f), lightness);
                Color clone   = HslToRgb(hsl.H, hsl.S, lightness);
                Color nonWorking = HslToRgb(hsl.H, Math.Clamp(hsl.S - satStep, 0f, 1f), lightness);
                
                // Pure Grayscale Tree: Saturation = 0, Lightness = SafeLightnessFloor
                Color defaultTree = HslToRgb(hsl.H, 0f, lightness);
                
                return (working, clone, nonWorking, defaultTree);
            }

            Color w = HslToRgb(hsl.H, Math.Clamp(hsl.S + satStep, 0f, 1f), hsl.L);
            Color c = baseColor;
            Color nw = HslToRgb(hsl.H, Math.Clamp(hsl.S - satStep, 0f, 1f), hsl.L);
            Color d = HslToRgb(hsl.H, 0, Math.Clamp(hsl.L * 0.7f, 0f, 1f));

            return (w, c, nw, d);
        }

        private static (Color, Color, Color, Color) GenerateAnalogous(Color baseColor, HslColor hsl)
        {
            // 20 degrees as a fraction of a full turn, since H runs from 0 to 1.
            float hueStep = 20f / 360f;
            float minLightness = 0.55f; 

            float safeL = Math.Max(hsl.L, minLightness);

            Color w  = HslToRgb(hsl.H, hsl.S, safeL);
            Color c  = HslToRgb((hsl.H + hueStep) % 1f, hsl.S, safeL);
            // Adding 1 before the modulo keeps the hue non-negative: H 0.02 gives (0.02 − 0.0556 +
            // 1) % 1 ≈ 0.964.
            Color nw = HslToRgb((hsl.H - hueStep + 1f) % 1f, hsl.S, safeL);
            Color d  = Color.LightGray;

            return (w, c, nw, d);
        }

        private static (Color, Color, Color, Color) GenerateDualContrast(Color baseColor, HslColor hsl)
        {
            float lightnessStep = 0.10f;
            float saturationStep = 0.10f;

            // Increase steps on dark themes
            if (hsl.L < DarkThreshold)
            {
                lightnessStep = 0.25f;
                saturationStep = 0.15f;
            }

            // Parent: Brighter + Boosted Saturation
            Color w = HslToRgb(hsl.H, Math.Clamp(hsl.S + saturationStep, 0f, 1f), Math.Clamp(hsl.L + (lightnessStep * 1.5f), 0f, 1f));
            // Clone: Brighter (Moderate)
            Color c = HslToRgb(hsl.H, hsl.S, Math.Clamp(hsl.L + lightnessStep, 0f, 1f));
            // Non-Working: Darker + Muted Saturation
            Color nw = HslToRgb(hsl.H, Math.Clamp(hsl.S - saturationStep, 0f, 1f), Math.Clamp(hsl.L - lightnessStep, 0f, 1f));

            // Safety Clamping for the darker non-working color
            float nwBrightness = nw.GetBrightness();
            // Example for a dark base at L 0.30: working rises to 0.675 and clone to 0.55.
            // Non-working falls to about 0.05, which is below 0.25, so it is lifted to 0.60 here.
            if (hsl.L < DarkThreshold && nwBrightness < 0.25f)
            {
                // Lift gently
                var nwHsl = RgbToHsl(nw);
                nw = HslToRgb(nwHsl.H, nwHsl.S, SafeLightnessFloor);
            }

            // Default Tab Color:  deeply muted grayscale
            var cloneHsl = RgbToHsl(c);
            // Continuing the example, clone L 0.55 × 0.7 ≈ 0.385 is above the 0.35 floor, so the
            // gray default sits near 0.385.
            float grayLightness = Math.Max(MinNonWorkingLightness, cloneHsl.L * 0.7f);  // Must stay readable on dark backgrounds
            Color d = HslToRgb(cloneHsl.H, 0f, grayLightness);

            return (w, c, nw, d);
        }

        private static (Color, Color, Color, Color) GenerateMiamiPastels(Color baseColor, HslColor hsl)
        {
            float pastelLightness = 0.75f; 
            
            if (hsl.L > 0.8f)
            {
                 pastelLightness = Math.Clamp(pastelLightness - 0.1f, 0.5f, 0.9f);
            }

            // Hues within 0.2 of red on either side count as warm; grays convert to H 0 and so
            // also count as warm.
            bool isWarmBackground = (hsl.H <= 0.2f || hsl.H >= 0.8f);
            float parentHue, cloneHue;

            if (isWarmBackground)
            {
                // WARM THEME (Reds, Oranges, Pinks, Purples)
                parentHue = 0.92f; // Pink
                cloneHue  = 0.50f;  // Cyan
            }
            else
            {
                // COOL THEME (Blues, Greens, Teals, Cyans)
                parentHue = 0.50f;  // Cyan
                cloneHue  = 0.92f;  // Pink
            }

            Logger.WriteToLog($"[MiamiPastels] BaseHSL= H:{hsl.H:F2} S:{hsl.S:F2} L:{hsl.L:F2}. WarmBG={isWarmBackground}. ParentHue={parentHue:F2}, CloneHue={cloneHue:F2}, TargetL={pastelLightness:F2}");

            Color w = HslToRgb(parentHue, 0.90f, pastelLightness); 
            Color c = HslToRgb(cloneHue, 0.90f, pastelLightness);
            Color pbg = HslToRgb(parentHue, 1f, Math.Clamp(pastelLightness + 0.08f, 0f, 1f));
            Color d = Color.LightGray;

            // The saturated, slightly lighter parent-hue colour becomes Working, the parent-hue
            // pastel becomes Clone, and the clone-hue pastel becomes NonWorking.
            return (pbg, w, c, d);
        }

        #endregion

        #region Color Math Helpers

        /// <summary>
        /// Lightness below 0.25 becomes 0.30 and lightness above 0.80 becomes 0.75; anything
        /// between is kept.
        /// </summary>
        private static Color EnsureBaseContrast(Color color)
        {
            var hsl = RgbToHsl(color);
            if (hsl.L < 0.25f) 
            {
                hsl.L = 0.30f;
            }
            else if (hsl.L > 0.80f)
            {
                hsl.L = 0.75f;
            }
            return HslToRgb(hsl.H, hsl.S, hsl.L);
        }

        /// <summary>
        /// Example: pure red (255, 0, 0) gives max 1, min 0, L 0.5, S 1 and H 0.
        /// </summary>
        private static HslColor RgbToHsl(Color color)
        {
            float r = color.R / 255f;
            float g = color.G / 255f;
            float b = color.B / 255f;

            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float h = 0f, s = 0f, l = (max + min) / 2f;

            if (max == min)
            {
                h = s = 0f; 
            }
            else
            {
                float d = max - min;
                s = l > 0.5f ? d / (2f - max - min) : d / (max + min);

                if (max == r) h = (g - b) / d + (g < b ? 6f : 0f);
                else if (max == g) h = (b - r) / d + 2f;
                else if (max == b) h = (r - g) / d + 4f;

                h /= 6f;
            }
            // Wraps H into [0, 1) so a full turn reads as 0.
            h = h < 0 ? h + 1 : h % 1;
            return new HslColor { H = h, S = s, L = l };
        }

        private static Color HslToRgb(float h, float s, float l)
        {
            float r, g, b;

            // Zero saturation is gray: all three channels equal the lightness.
            if (s == 0f)
            {
                r = g = b = l; 
            }
            else
            {
                // Maps a hue offset to one channel. t is wrapped first because the ±1/3 offsets
                // for red and blue can leave [0, 1).
                Func<float, float, float, float> hue2rgb = (p, q, t) => {
                    t = t < 0 ? t + 1 : t % 1;
                    if (t < 1f / 6f) return p + (q - p) * 6f * t;
                    if (t < 1f / 2f) return q;
                    if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
                    return p;
                };

                float q = l < 0.5f ? l * (1 + s) : l + s - l * s;
                float p = 2 * l - q;
                r = hue2rgb(p, q, h + 1f / 3f);
                g = hue2rgb(p, q, h);
                b = hue2rgb(p, q, h - 1f / 3f);
            }

            r = Math.Clamp(r, 0f, 1f);
            g = Math.Clamp(g, 0f, 1f);
            b = Math.Clamp(b, 0f, 1f);

            // Channels are clamped and then truncated, so 0.5 becomes 127, not 128.
            return Color.FromArgb(255, (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        /// <summary>
        /// H, S and L are fractions from 0 to 1; H is a fraction of a full turn, not degrees.
        /// </summary>
        private struct HslColor
        {
            public float H; 
            public float S; 
            public float L; 
        }

        #endregion
    }
}
