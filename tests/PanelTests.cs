/*
 * These tests open the mod's panel through Game's commands, move its sliders and buttons, and read
 * back what status prints, what the player's custom data holds and what the next placed mark takes
 * on. Others check that the panel stays on screen, that a panel whose build throws stays off until
 * a new Hud, and that Settings.Load reads both save formats and clamps bad values.
 */
using System.Linq;
using PotatoPainter;
using UnityEngine;
using Xunit;

namespace Tests;

public class PanelTests
{
    /// <summary>
    /// The implicit bool skips destroyed Paints before HasData is checked.
    /// </summary>
    private static Paint Last => Paint.Loaded.Last(p => p && p.HasData);

    [Fact]
    public void PanelSetsTheNextMarkAndSavesIt()
    {
        Game.Clean();
        // Clearing the custom data and then loading gives the defaults the panel shows below.
        Player.m_localPlayer.m_customData.Clear();
        Settings.Load(Player.m_localPlayer);
        string shown = Game.Run("select elder_wunjo painted", "look 0 1.6 0 0.3 1.2 3.75", "menu open", "status");
        Assert.Contains("panel Painted\n  Hue: 6°\n  Saturation: 90%\n  Brightness: 62%\n  Size: 0.50 m\n  swatch (0.620, 0.120, 0.060)", shown);
        Assert.DoesNotContain("button Light", shown);
        // Slider 0 is hue, so 0.6 × 360 gives 216°. Slider 3 is size, and 1.03 comes back as 1.05.
        shown = Game.Run("slider 3 1.03", "slider 0 0.6", "status");
        Assert.Contains("Hue: 216°", shown);
        Assert.Contains("Size: 1.05 m", shown);
        // eh 0.0445 is the etched hue of 16°, since 0.0445 × 360 ≈ 16. The line is already written
        // while the menu is still open.
        Assert.Equal("ph=0.6;ps=0.9032;pv=0.62;eh=0.0445;es=1;gs=1;sz=1.05;el=1;cg=0", Player.m_localPlayer.m_customData["PotatoPainter.Panel"]);
        Game.Run("menu close", "wait 0.5", "place", "wait 1");
        Assert.Equal(1.05f, Last.Size, 3);
        // 216° is a blue, so the placed colour carries more blue than red.
        Assert.True(Last.Col.b > Last.Col.r);

        shown = Game.Run("select elder_wunjo etched", "look 0 1.6 0 -1.2 1.2 3.75", "menu open", "click light", "status");
        Assert.Contains("panel Etched\n  Hue: 16°\n  Saturation: 100%\n  Glow: 100%", shown);
        Assert.Contains("button Light: Off", shown);
        Game.Run("menu close", "wait 0.5", "place", "wait 1");
        Assert.True(Last.Etched);
        Assert.False(Last.Lit);
        Assert.Null(Last.Drawn.Light);

        shown = Game.Run("menu open", "click default", "status");
        Assert.Contains("Size: 0.50 m", shown);
        Assert.Contains("button Light: On", shown);
        Assert.DoesNotContain("panel", Game.Run("menu close", "status"));
        // the avatar's own settings come back when it loads them
        Settings.Size = 2f;
        Settings.Load(Player.m_localPlayer);
        Assert.Equal(0.5f, Settings.Size);
    }

    [Fact]
    public void PanelIsKeptOnTheScreen()
    {
        Game.Clean();
        var ui = (RectTransform)Hud.instance.m_buildUi.transform;
        Vector2 was = ui.anchoredPosition;
        ui.anchoredPosition = new Vector2(600f, 0f);
        try
        {
            Game.Run("select elder_wunjo painted", "menu open");
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find("PotatoPainter_Panel").transform).GetWorldCorners(corners);
            // Even with the build menu pushed 600 to the right, the panel's rightmost corner is
            // expected at x 960 and no further.
            Assert.Equal(960f, corners.Max(c => c.x), 2);
        }
        finally
        {
            Game.Run("menu close");
            // The build menu's position is restored even when an assertion fails.
            ui.anchoredPosition = was;
        }
    }

    [Fact]
    public void PanelThatThrowsStaysOffUntilANewHud()
    {
        Game.Clean();
        // an image without a RectTransform in the build menu makes the panel's build throw
        var broken = new GameObject("Broken");
        broken.transform.SetParent(Hud.instance.m_buildUi.transform, false);
        broken.AddComponent<UnityEngine.UI.Image>().sprite = Jotunn.Managers.GUIManager.Instance.ValheimControlResources.standard;
        NewHud();
        string shown;
        try { shown = Game.Run("select elder_wunjo painted", "menu open", "wait 0.2", "status", "menu close"); }
        finally { NewHud("Broken"); }
        // The notice is expected exactly once in everything that run printed.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(shown, "panel is off this session"));
        Assert.DoesNotContain("panel Painted", shown);
        // The latest Hud was copied without the broken child, so the panel builds here again.
        Assert.Contains("panel Painted", Game.Run("menu open", "status", "menu close"));
    }

    /// <summary>A new session's Hud: a copy of the current one, without the mod's panel or the named child.</summary>
    private static void NewHud(string drop = "PotatoPainter_Panel")
    {
        GameObject gui = Hud.instance.gameObject;
        GameObject copy = Object.Instantiate(gui);
        foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            if (t.name == "PotatoPainter_Panel" || t.name == drop) Object.Destroy(t.gameObject);
        Object.Destroy(gui);
        // Unity's Object.Destroy is deferred to the end of the frame, so the loop is stepped once
        // here.
        Loop.Step();
    }

    [Fact]
    public void SettingsLoadTheCurrentAndTheOlderFormat()
    {
        _ = Game.StartLog;
        Player player = Player.m_localPlayer;
        // ps=2 is clamped to 1, pv=x fails to parse and keeps 0.62, gs=0.1 is raised to GlowMin,
        // sz=5 is cut to SizeMax, and the bare junk entry is skipped.
        player.m_customData["PotatoPainter.Panel"] = "ph=0.5;ps=2;pv=x;eh=0.1;gs=0.1;eg=0.9;sz=5;el=0;cg=1;junk";
        Settings.Load(player);
        Assert.Equal((0.5f, 1f, 0.62f, 0.1f), (Settings.PaintH, Settings.PaintS, Settings.PaintV, Settings.EtchH));
        Assert.Equal(Settings.GlowMin, Settings.Glow);   // gs marks the current format: eg is left alone
        Assert.Equal(Settings.SizeMax, Settings.Size);
        Assert.False(Settings.Light);
        Assert.True(Settings.CutGrass);
        // an older save has the glow as a strength, taken off the colour's cap
        player.m_customData["PotatoPainter.Panel"] = "eh=0;es=1;eg=0.5";
        Settings.Load(player);
        // Red's bloom cap is 0.646, so a strength of 0.5 loads as a Glow of about 0.774.
        Assert.Equal(0.5f / GlowCap.Cap(new Color(1f, 0f, 0f), true), Settings.Glow, 4);
        player.m_customData["PotatoPainter.Panel"] = "eg=0.01";
        Settings.Load(player);
        // 0.01 divided by the cap still falls below GlowMin, so the Glow is raised to GlowMin.
        Assert.Equal(Settings.GlowMin, Settings.Glow);
        player.m_customData.Clear();
        Settings.Load(player);
        Assert.Equal(1f, Settings.Glow);
        Assert.True(Settings.Light);
    }
}
