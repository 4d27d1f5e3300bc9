/*
 * Two test classes call the mod's rules directly rather than through the game. The aim tests check
 * the frame that Trace.Aim builds from an eye and a direction, and they reach the private
 * Paint.Repeats check by reflection. The glow tests pin the numbers behind the Settings defaults,
 * GlowCap's hue caps, SunDim's factor and RuneLight's boost. Settings is static, so a test that
 * changes it restores the defaults before it ends.
 */
using System.Reflection;
using PotatoPainter;
using UnityEngine;
using Xunit;

namespace Tests;

public class AimRuleTests
{
    [Fact]
    public void AimFramesTheHitUprightFacingTheEyeAndTurnsAboutTheNormal()
    {
        // The value of Game.StartLog is discarded; it is read only so that whatever that getter
        // sets up runs before Trace.Aim.
        _ = Game.StartLog;
        Vector3 eye = new Vector3(0f, 1.6f, 0f), dir = (new Vector3(0.3f, 1.2f, 3.75f) - eye).normalized;
        Assert.True(Trace.Aim(eye, dir, 50f, 0.5f, Vector3.right, 0f, out Frame f));
        Assert.Equal(new Vector3(0.3f, 1.2f, 3.75f), f.Center);
        Assert.Equal(new Vector3(0f, 0f, -1f), f.Normal);
        Assert.Equal(Vector3.up, f.Up);
        Assert.False(f.Tree);
        // A 90° turn about the normal (0,0,-1) carries up (0,1,0) onto right (1,0,0).
        Assert.True(Trace.Aim(eye, dir, 50f, 0.5f, Vector3.right, 90f, out Frame turned));
        Assert.True(turned.Up == Vector3.right);
        // flat ground takes the camera's right, so the sign reads from where the eye stands
        Assert.True(Trace.Aim(eye, (new Vector3(1f, 0f, 1f) - eye).normalized, 50f, 0.5f, Vector3.back, 0f, out Frame ground));
        Assert.True(ground.Up.x > 0.9f);
        // PaintTests places a mark at this same point, and there it lands on the Beech1 tree.
        Assert.True(Trace.Aim(eye, (new Vector3(3f, 1.5f, 4.5f) - eye).normalized, 50f, 0.5f, Vector3.right, 0f, out Frame tree));
        Assert.True(tree.Tree);
        Assert.False(Trace.Aim(eye, Vector3.up, 50f, 0.5f, Vector3.right, 0f, out _));
    }

    /// <summary>
    /// Only the frame, size and colour vary between calls; the rune, etched flag, glow and lit flag
    /// all come from p. If the method is renamed, GetMethod returns null and the call throws.
    /// </summary>
    private static bool Repeats(Paint p, Frame f, float size, Color col) =>
        (bool)typeof(Paint).GetMethod("Repeats", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, new object[] { p, p.Rune, p.Etched, f, size, col, p.Glow, p.Lit, true });

    [Fact]
    public void RepeatsOnlyTheSameMarkAtTheSameSpotFacingTheSameWay()
    {
        Paint p = new GameObject("repeat test").AddComponent<Paint>();
        p.Rune = Runes.All[0];
        p.Size = 0.5f;
        p.Col = Look.RedOchre;
        p.Glow = Color.black;
        p.Frame = new Frame { Center = Vector3.zero, Normal = Vector3.up, Up = Vector3.forward };
        Frame near = p.Frame;
        near.Center = new Vector3(0.07f, 0f, 0f);   // under 15% of the size
        Assert.True(Repeats(p, near, 0.5f, Look.RedOchre));
        // 0.08 passes 0.075, which is 15% of 0.5, so this counts as a new spot.
        near.Center = new Vector3(0.08f, 0f, 0f);
        Assert.False(Repeats(p, near, 0.5f, Look.RedOchre));
        Frame tilted = p.Frame;
        tilted.Normal = Quaternion.AngleAxis(30f, Vector3.right) * Vector3.up;
        Assert.False(Repeats(p, tilted, 0.5f, Look.RedOchre));
        // At the very same frame, a size 10% larger or a different colour still counts as a
        // different mark.
        Assert.False(Repeats(p, p.Frame, 0.55f, Look.RedOchre));
        Assert.False(Repeats(p, p.Frame, 0.5f, Look.Ember));
        Object.DestroyImmediate(p.gameObject);
    }
}

public class GlowRuleTests
{
    [Fact]
    public void SettingsDefaultsGiveTheOchreAndTheEmber()
    {
        Settings.Defaults(true, true);
        Assert.Equal(Look.RedOchre.r, Settings.PaintColor.r, 4);
        Assert.Equal(Look.RedOchre.b, Settings.PaintColor.b, 4);
        Assert.Equal(1f, Settings.GlowColor.r, 4);
        Assert.Equal(0.267f, Settings.GlowColor.g, 3);
        Assert.Equal(0.62f, Settings.Colour(true).r, 4);
        Assert.Equal(Color.black, Settings.KeptFor(false));
        Assert.Equal(Color.black, Settings.GlowFor(false));
        Settings.Glow = 0.5f;
        // The ember's r is 1, so a Glow of 0.5 shows as 0.5 in KeptGlow, while alpha stays at 1.
        Assert.Equal(0.5f, Settings.KeptGlow.r, 4);
        Assert.Equal(1f, Settings.KeptGlow.a);
        Settings.Defaults(true, true);
    }

    [Fact]
    public void CapsFollowHueSaturationAndBloom()
    {
        Assert.Equal(0.85f * 0.76f, GlowCap.Cap(new Color(1f, 0f, 0f), true), 4);
        Assert.Equal(0.85f * 0.90f, GlowCap.Cap(new Color(1f, 0f, 0f), false), 4);
        Assert.Equal(0.85f, GlowCap.Cap(Color.white, true), 4);
        // past the last measured hue the caps run back to the first
        Assert.Equal(0.85f * (0.71f + 0.76f) / 2f, GlowCap.Cap(Color.HSVToRGB(0.91665f, 1f, 1f), true), 3);
        // 0.646 is red's bloom cap, 0.85 × 0.76. With true, the 0.5 is scaled by it to 0.323. With
        // false, 0.5 is under the cap and passes unchanged, while 2 is cut down to 0.646.
        Color shared = GlowCap.Emission(new Color(0.5f, 0f, 0f), true, true), cut = GlowCap.Emission(new Color(0.5f, 0f, 0f), false, true);
        Assert.Equal(0.5f * 0.646f, shared.r, 3);
        Assert.Equal(0.5f, cut.r, 4);
        Assert.Equal(0.646f, GlowCap.Emission(new Color(2f, 0f, 0f), false, true).r, 3);
        Assert.Equal(Color.black, GlowCap.Emission(Color.black, true, true));
    }

    [Fact]
    public void SunDimsByDaySunAndShare()
    {
        Color red = new Color(1f, 0f, 0f);
        Assert.Equal(1f, SunDim.Factor(red, 0.5f, 0f, 0f, true));
        Assert.Equal(0.8f, SunDim.Factor(red, 0f, 1f, 1f, true), 4);
        Assert.Equal(0.62f, SunDim.Factor(red, 1f, 1f, 1f, true), 4);
        Assert.Equal(0.94f, SunDim.Factor(red, 1f, 1f, 0f, false), 4);   // in shade, bloom off
        // A third argument of 50 drives the factor down to its floor, MinFactor, and no lower.
        Assert.Equal(SunDim.MinFactor, SunDim.Factor(red, 0f, 0f, 50f, true));
        Assert.Equal(1f, SunDim.Factor(new Color(0f, 1f, 0f), 0f, 1f, 1f, false));
    }

    [Fact]
    public void LightIsBoostedForDarkReadingHues()
    {
        Assert.Equal(1f, RuneLight.Boost(new Color(0f, 1f, 0f)));
        // 0.7152 is green's Rec. 709 luma weight. Divided by 0.325 for pure red, it gives a boost
        // of about 2.2.
        Assert.Equal(0.7152f / 0.325f, RuneLight.Boost(new Color(1f, 0f, 0f)), 3);
        Assert.Equal(1f, RuneLight.Boost(Color.white));
        Assert.Equal(RuneLight.MaxBoost, RuneLight.Boost(Color.black));
        // (0.4, 0.2, 0) has a largest channel of 0.4 and a hue of (1, 0.5, 0). Its intensity is
        // therefore 1.2 × 0.4 times that hue's boost.
        Assert.Equal(1.2f * 0.4f * RuneLight.Boost(new Color(1f, 0.5f, 0f)), RuneLight.Intensity(new Color(0.4f, 0.2f, 0f)), 4);
        Assert.Equal(new Color(1f, 0.5f, 0f, 1f), RuneLight.Hue(new Color(0.4f, 0.2f, 0f)));
    }
}
