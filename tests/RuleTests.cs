/*
 * Unit tests for the rune table, the triangle tessellator and the texture helpers, called directly
 * without driving the world. The rune tests check how Runes.All splits into rows and positions and
 * how names and descriptions are folded for display. The Tess tests trace point and index counts
 * for chosen factors and check that its buffers are reused. The Look tests build mipmapped
 * textures and measure what share of texels a half-alpha cutoff keeps at each level.
 */
using System.Linq;
using System.Reflection;
using PotatoPainter;
using UnityEngine;
using Xunit;

namespace Tests;

public class RuneTableTests
{
    [Fact]
    public void RowsAreNumberedFromOneInTheirOrder()
    {
        // Rows appear in this order with these sizes: 24 + 6 + 9 + 12 + 14 = 65 designs, the same
        // total the start log reports.
        Assert.Equal(new[] { (Runes.Elder, 24), (Runes.Younger, 6), (Runes.ShortTwig, 9), (Runes.Futhorc, 12), (Runes.Symbols, 14) },
            Runes.All.GroupBy(r => r.Row).Select(g => (g.Key, g.Count())));
        // Positions restart at 1 in every row and rise by one with no gaps, in the order the table
        // lists them.
        foreach (var row in Runes.All.GroupBy(r => r.Row))
            Assert.Equal(Enumerable.Range(1, row.Count()), row.Select(r => r.Position));
        Assert.Equal("t", Runes.All.Single(r => r.Art == "elder_tiwaz").Aett);
        // Distinct keeps first-seen order, so the three bosses must first occur in this order
        // through the table.
        Assert.Equal(new[] { "Eikthyr", "gd_king", "Bonemass" }, Runes.All.Where(r => r.Boss != null).Select(r => r.Boss).Distinct());
        // Exactly two symbols carry no boss.
        Assert.Equal(2, Runes.All.Count(r => r.Row == Runes.Symbols && r.Boss == null));
    }

    [Fact]
    public void ShownNamesAndDescriptionsFoldTheMarkedLetters()
    {
        // This rune is reused below for its description and its tab name.
        Rune ihwaz = Runes.All.Single(r => r.Art == "elder_ihwaz");
        Assert.Equal("Ihwaz", Runes.Shown(ihwaz));
        Assert.Equal("Uruz", Runes.Shown(Runes.All.Single(r => r.Art == "elder_uruz")));
        Assert.Equal("Cen", Runes.Shown(Runes.All.Single(r => r.Art == "futhorc_cen")));
        // Plain drops the combining macron but keeps the letters Þ, œ, þ and æ themselves.
        Assert.Equal("Þurisaz œþel æsc", Runes.Plain("Þurisaz œ̄þel æsc"));
        // Describe joins its lines with a newline, and the last line here comes from the rune's
        // Also text.
        Assert.Equal("Yew tree\nStands for strength and steadiness.\nAlso iw in the futhorc.", Runes.Describe(ihwaz));
        Assert.Null(Runes.All.Single(r => r.Art == "younger_oss").Also);
        // Tab takes the etched flag: false gives Painted and true gives Etched, after the row's
        // group name.
        Assert.Equal("Symbols: Painted", Runes.All.Last().Tab(false));
        Assert.Equal("Runes: Etched", ihwaz.Tab(true));
    }
}

public class TessTests
{
    [Fact]
    public void UnitFactorsGiveTheTriangleItself()
    {
        var t = new Tess();
        // With all four factors at 1 the result is the single triangle, three points at the
        // corners of the unit UV triangle.
        t.TessellateTri(1f, 1f, 1f, 1f);
        Assert.Equal(3, t.NumPoints);
        Assert.Equal(3, t.NumIndices);
        // Sorting the corner pairs makes the check independent of winding and point order.
        var corners = Enumerable.Range(0, 3).Select(i => (t.U[t.Index[i]], t.V[t.Index[i]])).OrderBy(c => c).ToArray();
        Assert.Equal(new[] { (0f, 0f), (0f, 1f), (1f, 0f) }, corners);
    }

    [Fact]
    public void LargerFactorsSubdivideEvenlyRoundedUpAndCapped()
    {
        var t = new Tess();
        // The largest factor, 2.2, rounds up to three steps, and n steps give (n+1)(n+2)/2 = 10
        // points and n² = 9 triangles.
        t.TessellateTri(1f, 2.2f, 1f, 1.5f);
        // three steps: 10 points, 9 triangles
        Assert.Equal(10, t.NumPoints);
        Assert.Equal(27, t.NumIndices);
        // The absolute areas only sum to the unit triangle's 0.5 if the pieces cover it without
        // overlap, and every point must stay on or inside u + v = 1.
        float area = 0f;
        for (int i = 0; i < t.NumIndices; i += 3)
        {
            int a = t.Index[i], b = t.Index[i + 1], c = t.Index[i + 2];
            area += Mathf.Abs((t.U[b] - t.U[a]) * (t.V[c] - t.V[a]) - (t.U[c] - t.U[a]) * (t.V[b] - t.V[a])) / 2f;
            Assert.All(new[] { a, b, c }, p => Assert.True(t.U[p] + t.V[p] <= 1.0001f));
        }
        Assert.Equal(0.5f, area, 4);
        // A factor of 500 is capped at 64 steps: 65 × 66 / 2 = 2145 points.
        t.TessellateTri(500f, 1f, 1f, 1f);
        Assert.Equal(65 * 66 / 2, t.NumPoints);
        // A smaller tessellation afterwards writes into the same U array instead of allocating a
        // new one, and factor 2 gives 3 × 4 / 2 = 6 points.
        float[] kept = t.U;
        t.TessellateTri(2f, 2f, 2f, 2f);
        Assert.Same(kept, t.U);
        Assert.Equal(6, t.NumPoints);
    }
}

public class LookTests
{
    /// <summary>
    /// Builds a white disc of the given radius on a clear background, with mips generated by
    /// Apply(true).
    /// </summary>
    private static Texture2D Disc(int size, float radius)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.SetPixels(Enumerable.Range(0, size * size).Select(i =>
            new Vector2(i % size - size / 2f + 0.5f, i / size - size / 2f + 0.5f).magnitude < radius ? Color.white : Color.clear).ToArray());
        tex.Apply(true);
        return tex;
    }

    /// <summary>
    /// The fraction of texels that a 0.5 alpha cutoff keeps.
    /// </summary>
    private static float Share(Color[] px) => px.Count(c => c.a >= 0.5f) / (float)px.Length;

    [Fact]
    public void KeepCoverageHoldsTheCutoutShareDownTheMips()
    {
        // a thin ring blurs below the cutoff in the small mips unless its alpha is raised
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
        tex.SetPixels(Enumerable.Range(0, 64 * 64).Select(i =>
        {
            // The ring covers the texels between 20 and 22 texels from the centre.
            float r = new Vector2(i % 64 - 31.5f, i / 64 - 31.5f).magnitude;
            return r > 20f && r < 22f ? Color.white : Color.clear;
        }).ToArray());
        tex.Apply(true);
        float full = Share(tex.GetPixels(0));
        // Before the call, mip 3 (8×8) keeps less than half the base level's share.
        Assert.True(Share(tex.GetPixels(3)) < full * 0.5f);
        // Afterwards mips 1 to 3 keep at least the base share and at most twice it, while mip 0
        // stays unchanged.
        Look.KeepCoverage(tex, 0.5f);
        for (int level = 1; level < 4; level++)
            Assert.InRange(Share(tex.GetPixels(level)), full, full * 2f);   // the smallest scale that reaches it
        Assert.Equal(full, Share(tex.GetPixels(0)));
    }

    [Fact]
    public void HaloGlowsAroundTheSignAndNotOnIt()
    {
        Texture2D disc = Disc(64, 12f);
        // HaloTexture is private and static, so it is reached by reflection and given the disc
        // texture.
        var halo = (Texture2D)typeof(Look).GetMethod("HaloTexture", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { disc });
        Assert.Equal(0f, halo.GetPixel(32, 32).a);        // on the sign
        Assert.True(halo.GetPixel(32, 44).a > 0.3f);       // just outside it
        Assert.Equal(0f, halo.GetPixel(1, 1).a, 2);        // far away
        // The halo comes with its own mip chain.
        Assert.True(halo.mipmapCount > 1);
    }
}
