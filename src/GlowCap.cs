using UnityEngine;

namespace PotatoPainter;

// The brightest glow a paint may give off, by its hue and saturation and whether bloom is on.
internal static class GlowCap
{
    private const float White = 1.00f;
    internal const float Margin = 0.85f;

    internal static float Cap(Color glow, bool withBloom)
    {
        Color.RGBToHSV(glow, out float h, out float s, out _);
        float full = AtHue(withBloom ? WithBloom : WithoutBloom, h);
        float half = AtHue(withBloom ? HalfWithBloom : HalfWithoutBloom, h);
        // Up to half saturation the cap runs from White to the half cap, then on to the full cap.
        // Red at full saturation with bloom on gets 0.85 × 0.76 ≈ 0.65; any unsaturated colour
        // gets 0.85.
        return Margin * (s >= 0.5f ? Mathf.Lerp(half, full, (s - 0.5f) * 2) : Mathf.Lerp(White, half, s * 2));
    }

    // The hues the caps were measured at.
    private static readonly float[] Hue = { 0.00f, 0.0445f, 0.0833f, 0.1667f, 0.3333f, 0.50f, 0.6667f, 0.75f, 0.8333f };
    // Caps at full saturation, with bloom on and off.
    private static readonly float[] WithBloom = { 0.76f, 0.74f, 0.77f, 0.80f, 0.88f, 0.83f, 0.77f, 0.77f, 0.71f };
    private static readonly float[] WithoutBloom = { 0.90f, 0.84f, 0.91f, 0.92f, 1.08f, 0.97f, 0.93f, 0.94f, 0.78f };
    // Caps at half saturation, with bloom on and off.
    private static readonly float[] HalfWithBloom = { 0.83f, 0.84f, 0.82f, 0.76f, 0.83f, 0.83f, 1.01f, 0.99f, 0.76f };
    private static readonly float[] HalfWithoutBloom = { 0.95f, 1.00f, 0.94f, 0.87f, 0.99f, 1.01f, 1.22f, 1.30f, 0.84f };

    // Linear between the two measured hues around h, wrapping from the last back to the first.
    private static float AtHue(float[] caps, float h)
    {
        int n = Hue.Length;
        // Past the last measured hue the caps run back to the first at hue 1, so hue 0.9167 takes
        // the average of the last and first caps.
        if (h >= Hue[n - 1]) return Mathf.Lerp(caps[n - 1], caps[0], (h - Hue[n - 1]) / (1 - Hue[n - 1]));
        // The search stops at the second to last pair, so i + 1 never passes the last index.
        int i = 0;
        while (i < n - 2 && h >= Hue[i + 1]) i++;
        return Mathf.Lerp(caps[i], caps[i + 1], (h - Hue[i]) / (Hue[i + 1] - Hue[i]));
    }

    // Whether the main camera's post-processing has bloom on, read once per frame.
    private static int frame = -1; private static bool bloom;
    internal static bool Bloom
    {
        get
        {
            if (frame == Time.frameCount) return bloom;
            frame = Time.frameCount; bloom = false;
            // Any failure reading the camera or its profile counts as bloom off.
            try
            {
                var cam = Utils.GetMainCamera();
                var pp = cam ? cam.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>() : null;
                bloom = pp && pp.enabled && pp.profile && pp.profile.bloom.enabled;
            }
            catch { bloom = false; }
            return bloom;
        }
    }

    internal static Color Emission(Color kept, bool share) => Emission(kept, share, Bloom);

    // The emission at its asked brightness, limited by the cap for its hue.
    internal static Color Emission(Color kept, bool share, bool withBloom)
    {
        float peak = kept.maxColorComponent;
        if (peak <= 0) return Color.black;
        // Scaled so its largest channel is 1, the colour is capped by hue and saturation alone.
        Color dir = kept / peak;
        float cap = Cap(dir, withBloom);
        // Shared, the asked brightness is a fraction of the cap; otherwise it is only cut at the
        // cap. With peak 0.5 and cap 0.7 that gives 0.35 or 0.5.
        float brightness = share ? Mathf.Clamp01(peak) * cap : Mathf.Min(peak, cap);
        Color e = dir * brightness; e.a = 1;
        return e;
    }

    // When bloom is switched, etched paints are tinted again for the new caps.
    internal static void Update()
    {
        if (!Player.m_localPlayer) return;
        bool now = Bloom;
        if (lastBloom == now) return;
        // The first reading after a local player exists is only recorded; nothing is retinted for
        // it.
        bool first = lastBloom == null; lastBloom = now;
        if (first) return;
        foreach (var p in Paint.Loaded)
            if (p && p.HasData && p.Etched)
                p.Retint();
    }

    private static bool? lastBloom;
}
