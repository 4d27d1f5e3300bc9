/*
 * Tests that read the start log and the objects the plugin registered once the game was up: the
 * config entry, the Harmony patches, the tool cloned from the hammer with its recipe, mesh,
 * materials and icon, and the build table of rune pieces. They inspect state that startup left
 * behind and change nothing.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PotatoPainter;
using UnityEngine;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsWithItsConfigAndPatches()
    {
        Assert.Contains("Loading [PotatoPainter 1.0.3]", Game.StartLog);
        // Config entries are looked up by section and key, and light shadows default to off.
        var shadows = (ConfigEntry<bool>)Plugin.Instance.Config["Rune lights", "Rune light shadows"];
        Assert.False(shadows.Value);
        // Each listed Player method must name the plugin's Harmony id among its patch owners, so
        // an unpatched method fails the test.
        foreach (string method in new[] { "UpdatePlacementGhost", "UpdateWearNTearHover", "TryPlacePiece" })
            Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), method)).Owners);
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(PieceTable), "UpdateAvailable")).Owners);
    }

    [Fact]
    public void ContentIsAddedOnceThePrefabsAreThere()
    {
        // 65 designs (51 + 14), each as a painted and an etched piece, which is why the table
        // below holds 130 pieces.
        Assert.Contains("Rúnakefli ready: 65 of 65 designs (51 runes, 14 symbols), painted and etched.", Game.StartLog);
        // Startup must log no warning at all.
        Assert.DoesNotContain("Warning", Game.StartLog);

        GameObject tool = ObjectDB.instance.GetItemPrefab(Plugin.ToolPrefab);
        ItemDrop.SharedData shared = tool.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("Rúnakefli", Localization.instance.Localize(shared.m_name));
        // The tool builds from the plugin's own table object and not a copy.
        Assert.Same(Plugin.Table, shared.m_buildPieces);
        // the clone has its own copy of the hammer's data
        Assert.Equal("$item_hammer", ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // Exactly one recipe makes the tool, since Single throws on none or several.
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.gameObject == tool);
        Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
        // Each requirement reads as name, amount and amount per level, in this order.
        Assert.Equal(new[] { "HardAntler 1/0", "ElderBark 5/2", "Raspberry 10/3", "Blueberries 10/3", "WitheredBone 3/1" },
            recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}/{r.m_amountPerLevel}"));
        // the stick look: one thin mesh, wood-tinted copies of the hammer's materials
        Assert.All(tool.GetComponentsInChildren<MeshFilter>(true), f => Assert.Equal(8, f.sharedMesh.vertexCount));
        Assert.All(tool.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(Tool.Wood, r.sharedMaterial.GetColor("_Color")));
        // There is a single 64×64 icon with at least one nearly opaque texel, so it is not blank.
        Texture2D icon = shared.m_icons.Single().texture;
        Assert.Equal((64, 64), (icon.width, icon.height));
        Assert.Contains(icon.GetPixels(), c => c.a > 0.9f);

        Assert.Equal(130, Plugin.Table.m_pieces.Count);
        // Piece names are potato_etch_ followed by the rune's Art name.
        Piece fehu = Plugin.Table.m_pieces.Single(p => p.name == "potato_etch_elder_fehu").GetComponent<Piece>();
        Assert.Equal("Fehu", Localization.instance.Localize(fehu.m_name));
        Assert.Equal("Runes: Etched", fehu.m_category);
        // Etched pieces cost coal and resin, in that order.
        Assert.Equal(new[] { "Coal", "Resin" }, fehu.m_resources.Select(r => r.m_resItem.name));
        Assert.True(fehu.GetComponent<Paint>().Etched);
        Assert.NotNull(fehu.GetComponent<ZNetView>());
        Assert.Equal(64, fehu.m_icon.texture.width);
    }
}
