/*
 * These tests drive a running scene through Game's text commands. select picks a rune and a style,
 * look gives an eye and a point to aim at, wait lets time pass, and Game.Place takes the same six
 * numbers as look. The tests check the preview that follows the aim, which object hosts a mark,
 * the layers of stacked marks, the etched glow and light, retracing when a host vanishes, and the
 * tool's hiding of the game's own hover. Each test starts with Game.Clean.
 */
using System.Linq;
using HarmonyLib;
using PotatoPainter;
using UnityEngine;
using Xunit;

namespace Tests;

public class PaintTests
{
    /// <summary>
    /// Rounds to thousandths, so a channel of 0.6204 compares as 0.62 against the ochre's channels.
    /// </summary>
    private static float Round(float f) => Mathf.Round(f * 1000f) / 1000f;


    [Fact]
    public void PreviewFollowsTheEyeAndRefusesWhatCantBePlaced()
    {
        Game.Clean();
        Game.Run("select elder_ansuz painted", "look 0 1.6 0 0.3 1.2 3.75", "wait 0.5");
        // 324 vertices and 289 cells make an 18 × 18 grid of 17 × 17 cells. The mean z of 3.7461
        // sits about 0.004 in front of the wall at 3.75.
        Assert.Contains("preview on (world): 324 vertices, 289 cells, mean 0.3000, 1.2000, 3.7461", Game.Run("status"));
        Game.Run("look 0 1.6 0 -0.5 1 3.75", "wait 0.3");
        Assert.Contains("mean -0.5000, 1.0000, 3.7461", Game.Run("status"));

        Assert.Contains("[Center] Too far away to paint", Game.Place("elder_ansuz", "painted", "0 1.6 0 12 0 0"));
        Assert.Empty(Game.Marks);
        Game.Place("elder_ansuz", "painted", "0 1.6 0 0.3 1.2 3.75");
        // A second mark of the same rune at the same spot is refused as a repeat.
        Assert.Contains("[Center] Already painted there", Game.Place("elder_ansuz", "painted", "0 1.6 0 0.3 1.2 3.75"));
        Assert.Single(Game.Marks);
    }

    [Fact]
    public void PaintLandsOnWallRockTreeAndGroundAndStacks()
    {
        Game.Clean();
        Game.Place("elder_fehu", "painted", "0 1.6 0 0.3 1.2 3.75");
        Paint wall = Game.Marks.Single();
        Assert.Equal(new Vector3(0.3f, 1.2f, 3.75f), wall.Frame.Center);
        Assert.Equal(0, wall.Layer);
        Assert.Equal("stone_wall", wall.CenterHost.name);
        Renderer sheet = wall.Drawn.Strokes.Single();
        // The stroke's renderer hangs under the object that hosts it, so it moves with that
        // object.
        Assert.Same(wall.CenterHost, sheet.transform.parent);
        Assert.True(sheet.GetComponent<MeshFilter>().sharedMesh.triangles.Length > 0);
        var block = new MaterialPropertyBlock();
        sheet.GetPropertyBlock(block);
        Color drawn = block.GetColor("_Color");
        Assert.Equal((Look.RedOchre.r, Look.RedOchre.g, Look.RedOchre.b), (Round(drawn.r), Round(drawn.g), Round(drawn.b)));

        Game.Place("elder_fehu", "painted", "0 1.6 0 0.5 1.3 3.75");
        // This mark is 0.2 right of and 0.1 above the first one, so it overlaps it and goes on the
        // next layer.
        Assert.Equal(1, Game.Marks.Last().Layer);

        Game.Place("elder_fehu", "painted", "0 1.6 0 -2.7 0.5 0");
        Game.Place("elder_fehu", "painted", "0 1.6 0 3 1.5 4.5");
        Game.Place("elder_fehu", "painted", "0 1.6 0 1 0 1");
        Assert.Equal(new[] { "stone_wall", "stone_wall", "rock", "Beech1", "Heightmap" }, Game.Marks.Select(p => p.CenterHost.root.name));
        Assert.True(Game.Marks[3].Frame.Tree);
        Assert.True(Game.Marks[4].Drawn.OnGround);
        Assert.All(Game.Marks, p => Assert.True(p.Drawn.Sheets > 0));
    }

    [Fact]
    public void EtchedMarkGlowsDimsByDayAndRetintsWithBloom()
    {
        Game.Clean();
        // Night, no sun and bloom on set the baseline that the later readings are compared with.
        Game.Run("day 0", "sun off", "bloom on");
        Game.Place("elder_fehu", "etched", "0 1.6 0 -1 1.2 3.75");
        Paint mark = Game.Marks.Single();
        Assert.Single(mark.Drawn.Halos);
        Light light = mark.Drawn.Light.GetComponent<Light>();
        Assert.Equal(mark.Size * RuneLight.RangePerSize, light.range);
        Assert.Equal(RuneLight.Hue(mark.Emission), light.color);
        Assert.Equal(RuneLight.Intensity(mark.Emission), light.intensity, 4);
        Color Drawn()
        {
            var block = new MaterialPropertyBlock();
            mark.Drawn.Strokes.Single().GetPropertyBlock(block);
            return block.GetColor("_EmissionColor");
        }
        float night = Drawn().r;
        Assert.True(night > 0f);

        Game.Run("day 1", "sun on", "wait 3.5");
        Assert.True(Drawn().r < night);
        // Going back to night restores the first reading to within 0.001, so the daytime dimming
        // leaves nothing behind.
        Game.Run("day 0", "sun off", "wait 3.5");
        Assert.Equal(night, Drawn().r, 3);
        Game.Run("bloom off", "wait 0.1");
        Assert.True(Drawn().r > night);   // no bloom lets the glow run higher
        // Bloom is turned back on so that later tests start from the state this one began with.
        Game.Run("bloom on", "wait 0.1");
    }

    [Fact]
    public void MarkRetracesWhenAHostUnderItGoes()
    {
        Game.Clean();
        var rock = GameObject.Find("rock");
        // Aimed at x -2.35 on the ground, the mark reaches onto the rock, so it is drawn as two
        // strokes, one under each host.
        Game.Place("elder_fehu", "painted", "-1.5 1.6 0 -2.35 0 0");
        Paint mark = Game.Marks.Single();
        Assert.Equal(new[] { "Heightmap", "rock" }, mark.Drawn.Strokes.Select(s => s.transform.parent.name));
        rock.SetActive(false);
        Game.Run("wait 3");
        Assert.Equal(new[] { "Heightmap" }, mark.Drawn.Strokes.Select(s => s.transform.parent.name));
        rock.SetActive(true);
        Game.Run("wait 3");
        Assert.Equal(2, mark.Drawn.Strokes.Count);
    }

    [Fact]
    public void NoSupportColoursOrGroundMarkerWithTheTool()
    {
        Game.Clean();
        Game.Run("select elder_fehu painted", "look 0 1.6 0 0.3 1.2 3.75", "wait 0.2");
        Player player = Player.m_localPlayer;
        // Traverse reads the player's private fields. No hovered piece and a hidden placement
        // marker mean the game's own highlight and ground marker are held back while the tool is
        // out.
        Assert.Null(Traverse.Create(player).Field("m_hoveringPiece").GetValue<Piece>());
        Assert.False(Traverse.Create(player).Field("m_placementMarkerInstance").GetValue<GameObject>().activeSelf);
        // another tool keeps the game's own hover
        ItemDrop.ItemData runakefli = player.GetRightItem();
        player.EquipItem(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData);
        // The mod's table is cleared and the hammer's table is given the workbench, so the game's
        // hover has a piece to show.
        Plugin.Table.SetSelected(null);
        Traverse.Create(player).Field("m_buildPieces").GetValue<PieceTable>().SetSelected(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>());
        Game.Run("wait 0.1");
        Assert.Equal("stone_wall", Traverse.Create(player).Field("m_hoveringPiece").GetValue<Piece>().name);
        Assert.True(Traverse.Create(player).Field("m_placementMarkerInstance").GetValue<GameObject>().activeSelf);
        // The tool is equipped again so later tests find the player as they expect.
        player.EquipItem(runakefli);
    }
}
