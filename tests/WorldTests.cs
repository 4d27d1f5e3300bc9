/*
 * Play-mode tests that drive a live world through Game: placing marks, aiming the view with
 * scripted commands, waiting game time, then inspecting grass clutter, ground-following sheets,
 * bending on plants, borrowed materials, lights and the ripple weight. Most tests begin with
 * Game.Clean so that marks left by earlier tests do not interfere. Tests that change the shared
 * Settings put the defaults back at their end.
 */
using System.Linq;
using PotatoPainter;
using UnityEngine;
using Xunit;

namespace Tests;

public class WorldTests
{
    /// <summary>
    /// Counts blades within a square of half-width half around center in x and z, ignoring height.
    /// </summary>
    private static int Blades(Vector3 center, float half) =>
        ClutterSystem.instance.Blades.Count(b => Mathf.Abs(b.x - center.x) <= half && Mathf.Abs(b.z - center.z) <= half);
    /// <summary>
    /// The mean of the mesh's vertices in world space, showing where the sheet is actually drawn.
    /// </summary>
    private static Vector3 Mean(Renderer r)
    {
        Vector3[] v = r.GetComponent<MeshFilter>().sharedMesh.vertices;
        return v.Aggregate(Vector3.zero, (s, p) => s + r.transform.TransformPoint(p)) / v.Length;
    }

    [Fact]
    public void GrassIsCutUnderGroundMarksAndComesBack()
    {
        Game.Clean();
        Settings.Defaults(true, true);
        Settings.CutGrass = true;
        Settings.Size = 1f;
        Vector3 spot = new Vector3(-1.5f, 0f, -1.5f);
        int before = Blades(spot, 0.3f);
        // The spot must have grass to begin with, or the later checks would prove nothing.
        Assert.True(before > 0);
        Game.Place("elder_sowilo", "painted", "0 1.6 0 -1.5 0 -1.5");
        Game.Run("look 0 1.6 0 0.3 1.2 3.75", "wait 1");   // the ghost's own cut goes with the aim
        Assert.True(Grass.Hooked);
        // Every blade within 0.3 of the spot is gone.
        Assert.Equal(0, Blades(spot, 0.3f));
        // Deleting the only mark brings back exactly the original blade count within a second.
        Game.Marks.Single().Delete();
        Game.Run("wait 1");
        Assert.Equal(before, Blades(spot, 0.3f));
        // The grass hook stays on right after the last cut goes and is off once 61 more seconds
        // have passed.
        Assert.True(Grass.On);
        Game.Run("wait 61");
        Assert.False(Grass.On);
        Settings.Defaults(true, true);
    }

    [Fact]
    public void HiddenCoversTheSquareWithTheClutterReachAndDepth()
    {
        // StartLog is read only for its side effect, before ClutterSystem.instance is used.
        _ = Game.StartLog;
        var key = new object();
        ClutterSystem.Clutter grass = ClutterSystem.instance.m_clutter[0];
        // The key names this cut so that Clear can remove it, and the square lies flat at (5, 0,
        // 5) with size 1.
        Grass.Set(key, true, new Frame { Center = new Vector3(5f, 0f, 5f), Normal = Vector3.up, Up = Vector3.forward }, 1f);
        try
        {
            // Without a clutter type the square reaches past 0.45 but not to 0.6 from the centre.
            Assert.True(Grass.Hidden(new Vector3(5.45f, 0f, 5f), null));
            Assert.False(Grass.Hidden(new Vector3(5.6f, 0f, 5f), null));
            // With grass clutter the reach grows to cover 0.7 but not 0.8, and the height limit
            // sits between 0.7 and 0.8.
            Assert.True(Grass.Hidden(new Vector3(5.7f, 0f, 5f), grass));      // a blade leaning in from beside it
            Assert.False(Grass.Hidden(new Vector3(5.8f, 0f, 5f), grass));
            Assert.False(Grass.Hidden(new Vector3(5f, 0.8f, 5f), grass));     // too far off the ground
            Assert.True(Grass.Hidden(new Vector3(5f, 0.7f, 5.4f), grass));
        }
        finally { Grass.Clear(key); }
        // After Clear, not even the centre is hidden.
        Assert.False(Grass.Hidden(new Vector3(5f, 0f, 5f), grass));
    }

    [Fact]
    public void GroundSheetsKeepToTheTessellatedTerrain()
    {
        Game.Clean();
        Game.Place("elder_sowilo", "painted", "0 1.6 0 1 0 1");
        Renderer sheet = Game.Marks.Single().Drawn.Strokes.Single();
        float near = Mean(sheet).y;
        // Looking from 25 units away moves the sheet's mean height, since it follows the
        // tessellated ground and not the flat mesh.
        Game.Run("look 0 1.6 -25 1 0 1", "wait 0.2");
        float far = Mean(sheet).y;
        Assert.NotEqual(near, far, 4);
        // With the tessellation keyword off the sheet settles at yet another height, and it
        // returns to the near height once the keyword and view are restored.
        Shader.DisableKeyword("TESSELATION_ON");
        Game.Run("wait 0.2");
        float flat = Mean(sheet).y;
        Shader.EnableKeyword("TESSELATION_ON");
        Game.Run("look 0 1.6 0 1 0 1", "wait 0.2");
        Assert.Equal(near, Mean(sheet).y, 4);
        Assert.NotEqual(near, flat, 4);
        // every vertex lies within the wave's reach of the ground under it
        foreach (Vector3 v in sheet.GetComponent<MeshFilter>().sharedMesh.vertices.Select(sheet.transform.TransformPoint))
        {
            // A ray from 5 above down over 10 units finds the terrain under each vertex.
            Physics.Raycast(v + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 10f, LayerMask.GetMask("terrain"));
            Assert.InRange(v.y - hit.point.y, -0.3f, 0.3f);
        }
    }

    [Fact]
    public void MarksOnSwayingPlantsBendWithThem()
    {
        Game.Clean();
        // The mark is aimed at a plant, so the drawing gets benders.
        Game.Place("elder_sowilo", "painted", "0 1.6 0 3 1.5 4.5");
        Paint mark = Game.Marks.Single();
        Renderer sheet = mark.Drawn.Strokes.First();
        Assert.NotEmpty(mark.Drawn.Benders);
        Vector3 was = Mean(sheet);
        Game.Run("wait 0.7");
        Assert.NotEqual(was, Mean(sheet));
        // After 0.7 s the sheet has moved with the sway, but by less than 0.1.
        Assert.True((Mean(sheet) - was).magnitude < 0.1f);
    }

    [Fact]
    public void RipplingObjectsAreHeldFlatAndGivenBackASecondAfter()
    {
        Game.Clean();
        var vpo = GameObject.Find("vpo_rock");
        Renderer r = vpo.GetComponentInChildren<Renderer>();
        Material own = r.sharedMaterial;
        // Two marks are placed on the same rock, so both hold its material.
        Game.Place("elder_sowilo", "painted", "0 1.6 0 0 0.75 -3.25");
        Game.Place("elder_sowilo", "painted", "0 1.6 0 0.5 1.1 -3.25");
        Game.Run("look 0 1.6 0 0.3 1.2 3.75", "wait 0.2");
        // While held, the rock draws with a replacement material whose ripple distance is 0, and
        // its batched-prefab component is off.
        Assert.Equal(0f, r.sharedMaterial.GetFloat("_RippleDistance"));
        Assert.False(vpo.GetComponent<ValheimPerformanceOptimizations.Patches.IndirectRendering.VPOBatchedPrefab>().enabled);
        Game.Marks[0].Delete();
        Game.Run("wait 2");
        Assert.NotSame(own, r.sharedMaterial);     // the other mark still holds it
        // Deleting the second mark releases the rock, but only after about a second: it is still
        // replaced at 0.5 s and back by 1.1 s.
        Game.Marks[0].Delete();
        Game.Run("wait 0.5");
        Assert.NotSame(own, r.sharedMaterial);
        Game.Run("wait 0.6");
        Assert.Same(own, r.sharedMaterial);
        Assert.True(vpo.GetComponent<ValheimPerformanceOptimizations.Patches.IndirectRendering.VPOBatchedPrefab>().enabled);
    }

    [Fact]
    public void ShadowSettingRemakesTheLights()
    {
        Game.Clean();
        Game.Place("elder_sowilo", "etched", "0 1.6 0 -1 1.2 3.75");
        Paint mark = Game.Marks.Single();
        // Etched marks get a light, without shadows by default.
        Assert.Equal(LightShadows.None, mark.Drawn.Light.GetComponent<Light>().shadows);
        Game.Run("shadows on");
        // The shadows command switches the light to soft shadows and turns on its shadow LOD.
        Assert.Equal(LightShadows.Soft, mark.Drawn.Light.GetComponent<Light>().shadows);
        Assert.True(mark.Drawn.Light.GetComponent<LightLod>().m_shadowLod);
        Game.Run("shadows off");
        Assert.Equal(LightShadows.None, mark.Drawn.Light.GetComponent<Light>().shadows);
    }

    [Fact]
    public void RippleWeightGrowsAcrossTheDeadZone()
    {
        var m = new Material(Shader.Find("Custom/Vegetation"));
        m.SetFloat("_RippleDistance", 1f);
        m.SetFloat("_RippleDeadzoneMin", 0.5f);
        m.SetFloat("_RippleDeadzoneMax", 1.5f);
        // The weight uses x and z distance, ignoring height: (1 − 0.5) / (1.5 − 0.5) = 0.5 across
        // the dead zone, 0 inside it and 1 beyond it.
        Assert.Equal(0.5f, Bend.Weight(new Vector3(1f, 3f, 0f), m), 4);
        Assert.Equal(0f, Bend.Weight(new Vector3(0.2f, 0f, 0.2f), m));
        Assert.Equal(1f, Bend.Weight(new Vector3(0f, 0f, 2f), m));
        // With both dead-zone bounds at 0.5 the weight becomes a step from 0 to 1.
        m.SetFloat("_RippleDeadzoneMax", 0.5f);
        Assert.Equal(1f, Bend.Weight(new Vector3(0.6f, 0f, 0f), m));
        Assert.Equal(0f, Bend.Weight(new Vector3(0.4f, 0f, 0f), m));
        // A ripple distance of 0 gives weight 0 at any distance.
        m.SetFloat("_RippleDistance", 0f);
        Assert.Equal(0f, Bend.Weight(new Vector3(2f, 0f, 0f), m));
    }
}
