using UnityEngine;

namespace PotatoPainter
{
    // Darkens a painted mark so it matches the light the sun and sky give the spot.
    internal static class SunDim
    {
        /// <summary>
        /// Sun divides the light's intensity by this, so a fully clear surface under intensity 1.7
        /// scores 1. The MaxSun cap is reached at intensity 2.55.
        /// </summary>
        internal const float MeasuredSun = 1.7f;
        /// <summary>
        /// Factor never darkens a mark below 15% of its colour.
        /// </summary>
        internal const float MinFactor = 0.15f;
        internal const float MaxSun = 1.5f;

        private static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        // The factor for a pixel: read the tables at the glow's hue, blend between their two readings by
        // saturation, then mix sunlit, sky-lit and shaded strengths by share, day and sun.
        internal static float Factor(Color glow, float share, float day, float sun, bool bloom)
        {
            // With neither day nor sun there is no dimming, and the tables are not read.
            if (day <= 0f && sun <= 0f) return 1f;
            Color.RGBToHSV(glow, out float h, out float sat, out _);
            int bl = bloom ? 0 : 1;
            float At(float[][][] t)
            {
                // Saturation up to 0.5 reads the pale row. Above that it blends toward the
                // saturated row, so 0.75 lands halfway.
                float saturated = AtHue(t[bl][0], h), pale = AtHue(t[bl][1], h);
                return sat < 0.5f ? pale : Mathf.Lerp(pale, saturated, (sat - 0.5f) * 2f);
            }
            share = Mathf.Clamp01(share);
            // Reciprocals: a table value of 0.8 becomes 1.25, and a value of 1 adds nothing.
            float sunInv = 1f / At(SunNoGlow), dayInv = 1f / At(SunGlow), shadeInv = 1f / At(ShadeGlow);
            float lit = sunInv + share * (dayInv - sunInv);
            float shadow = 1f + share * (shadeInv - 1f);
            // With day 1, sun 1 and share 0 this equals sunInv, so a table value of 0.8 gives a
            // factor of 0.8.
            float amb = 1f + day * (shadow - 1f) + sun * (lit - shadow);
            // The floor on amb prevents dividing by zero. Results above 1 are clamped, so marks
            // are never brightened.
            return Mathf.Clamp(1f / Mathf.Max(amb, 1e-3f), MinFactor, 1f);
        }

        // How far the ambient light is from night (0) to day (1).
        internal static float Day() =>
            Mathf.Clamp01((Lum(RenderSettings.ambientLight) - NightAmbient) / (DayAmbient - NightAmbient));

        // How much sun the surface catches: one ray at the middle and four beside it, scaled by the
        // light's intensity against the measured sun and capped.
        internal static float Sun(Frame f, float size)
        {
            EnvMan env = EnvMan.instance;
            Light sun = env ? env.m_dirLight : null;
            if (!sun || !sun.isActiveAndEnabled || !EnvMan.IsDaylight()) return 0f;
            Vector3 toward = -sun.transform.forward;
            if (Vector3.Dot(f.Normal, toward) <= 0f) return 0f;
            Vector3 across = Vector3.Cross(f.Normal, f.Up);
            int hit = 0;
            // Each ray starts 0.05 off the surface so it can't hit that surface. Only unblocked
            // rays count: 3 of 5 clear at intensity 1.7 gives 0.6.
            foreach (var o in Offsets)
                if (!Physics.Raycast(f.Center + (across * o.x + f.Up * o.y) * size + f.Normal * 0.05f, toward, 1000f, ~0, QueryTriggerInteraction.Ignore))
                    hit++;
            return Mathf.Min(MaxSun, (float)hit / Offsets.Length * sun.intensity / MeasuredSun);
        }

        // A table value at hue h (0..1), between the nine hues below; past the last it wraps back to the first.
        private static float AtHue(float[] t, float h)
        {
            int n = Hue.Length;
            // Hues past 0.8333 blend from the last value back to the first; 0.9 is about 40% of
            // the way toward t[0].
            if (h >= Hue[n - 1])
                return Mathf.Lerp(t[n - 1], t[0], (h - Hue[n - 1]) / (1f - Hue[n - 1]));
            int i = 0;
            while (i < n - 2 && h >= Hue[i + 1]) i++;
            return Mathf.Lerp(t[i], t[i + 1], (h - Hue[i]) / (Hue[i + 1] - Hue[i]));
        }

        /// <summary>
        /// Every table row must hold exactly one value per hue here.
        /// </summary>
        private static readonly float[] Hue = {0f, 0.0445f, 0.0833f, 0.1667f, 0.3333f, 0.5f, 0.6667f, 0.75f, 0.8333f};
        private static readonly float[][][] SunGlow = // [bloom][0: saturated, 1: pale][hue]
        {
            new[] {
                new[] {0.62f, 0.64f, 0.67f, 0.64f, 0.69f, 0.66f, 0.86f, 0.89f, 0.62f},
                new[] {0.67f, 0.75f, 0.73f, 0.70f, 0.70f, 0.61f, 0.69f, 0.69f, 0.67f}
            },
            new[] {
                new[] {0.69f, 0.70f, 0.72f, 0.73f, 0.73f, 0.73f, 0.88f, 0.89f, 0.67f},
                new[] {0.73f, 0.83f, 0.83f, 0.77f, 0.73f, 0.66f, 0.77f, 0.70f, 0.70f}
            }
        };
        private static readonly float[][][] SunNoGlow =
        {
            new[] {
                new[] {0.80f, 0.80f, 0.84f, 0.91f, 1.00f, 0.98f, 1.00f, 1.00f, 0.78f},
                new[] {0.86f, 0.91f, 1.00f, 1.00f, 1.00f, 0.83f, 1.00f, 1.00f, 0.84f}
            },
            new[] {
                new[] {0.92f, 0.91f, 0.94f, 1.00f, 1.00f, 1.00f, 1.00f, 1.00f, 0.88f},
                new[] {0.97f, 1.00f, 1.00f, 1.00f, 1.00f, 0.97f, 1.00f, 1.00f, 0.91f}
            }
        };
        private static readonly float[][][] ShadeGlow =
        {
            new[] {
                new[] {1.00f, 1.00f, 1.00f, 0.98f, 1.00f, 1.00f, 1.00f, 1.00f, 1.00f},
                new[] {1.00f, 0.97f, 0.97f, 0.95f, 1.00f, 1.00f, 1.00f, 1.00f, 1.00f}
            },
            new[] {
                new[] {0.94f, 0.98f, 0.98f, 0.92f, 0.89f, 0.94f, 0.95f, 0.95f, 0.97f},
                new[] {1.00f, 0.92f, 0.92f, 0.89f, 0.91f, 0.89f, 1.00f, 0.88f, 0.98f}
            }
        };

        private static readonly float NightAmbient = Lum(new Color(0.357f, 0.368f, 0.485f)), DayAmbient = Lum(new Color(0.463f, 0.574f, 0.706f));

        private static readonly Vector2[] Offsets = {Vector2.zero, new Vector2(0.35f, 0), new Vector2(-0.35f, 0), new Vector2(0, 0.35f), new Vector2(0, -0.35f)};
    }
}
