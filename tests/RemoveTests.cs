/*
 * The removal tests place marks through Game, aim the remove action at them, and check which mark
 * goes, what it gives back and when the game refuses. UnlockTests check that boss-tied symbols
 * stay out of the mod's table until that boss's defeat key is set for the world or the player.
 */
using System.Linq;
using PotatoPainter;
using UnityEngine;
using Xunit;

namespace Tests;

public class RemoveTests
{
    /// <summary>
    /// Only live drops are listed, each with its stack size and sorted, so the comparison ignores
    /// the order of the drops.
    /// </summary>
    private static string[] Dropped => ItemDrop.s_instances.Where(i => i).Select(i => $"{i.name} x{i.m_itemData.m_stack}").OrderBy(n => n).ToArray();

    [Fact]
    public void RemoveTakesTheAimedMarkAndGivesItsCostBack()
    {
        Game.Clean();
        Game.Place("elder_gebo", "painted", "0 1.6 0 0.3 1.2 3.75");
        Game.Place("elder_gebo", "etched", "0 1.6 0 -1 1.2 3.75");
        // No new look is given, so the aim still rests on the etched mark placed last, and that
        // mark goes first.
        Assert.Contains("[TopLeft] Paint removed", Game.Run("remove", "wait 0.1"));
        // The etched mark gives back coal and resin; the painted one, removed below, gives back
        // only coal.
        Assert.Equal(new[] { "Coal x1", "Resin x1" }, Dropped);
        Paint left = Game.Marks.Single();
        Assert.False(left.Etched);
        Game.Run("look 0 1.6 0 0.3 1.2 3.75", "remove", "wait 0.1");
        Assert.Empty(Game.Marks);
        Assert.Equal(new[] { "Coal x1", "Coal x1", "Resin x1" }, Dropped);
        Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("PotatoPainter etch"));
    }

    [Fact]
    public void RemoveIsRefusedInNoBuildZonesWardsAndForPiecesThatCantGo()
    {
        Game.Clean();
        Game.Place("elder_gebo", "painted", "0 1.6 0 0.3 1.2 3.75");
        // nobuild leaves a location object and ward leaves a guard_stone. Each is destroyed so
        // that the next refusal can be reached.
        Game.Run("nobuild 0 0 4 2");
        Assert.Contains("[Center] A mighty force prevents building here", Game.Run("remove", "wait 0.1"));
        Object.DestroyImmediate(GameObject.Find("location"));
        Game.Run("ward 0 0 4 3");
        Assert.Contains("[Center] This area is protected", Game.Run("remove", "wait 0.1"));
        Object.DestroyImmediate(GameObject.Find("guard_stone"));
        Game.Marks.Single().GetComponent<Piece>().m_canBeRemoved = false;
        Assert.Contains("[Center] This can't be removed right now", Game.Run("remove", "wait 0.1"));
        Assert.Single(Game.Marks);
        // None of the refusals handed anything back.
        Assert.Empty(Dropped);
        Game.Marks.Single().GetComponent<Piece>().m_canBeRemoved = true;
        Game.Run("remove", "wait 0.1");
        Assert.Empty(Game.Marks);
    }

    [Fact]
    public void RemovePicksTheTopLayerThenTheNearestCentre()
    {
        Game.Clean();
        Game.Place("elder_gebo", "painted", "0 1.6 0 0.3 1.2 3.75");
        // Placed 0.2 from the first mark, elder_jera stacks on top of it.
        Game.Place("elder_jera", "painted", "0 1.6 0 0.5 1.2 3.75");
        Game.Place("elder_laguz", "painted", "0 1.6 0 -1 1.2 3.75");
        Game.Place("elder_dagaz", "painted", "0 1.6 0 -1.5 1.2 3.75");
        // the lower mark is under the aim, but the one stacked on it goes first
        Game.Run("look 0 1.6 0 0.3 1.2 3.75", "remove", "wait 0.1");
        Assert.DoesNotContain(Game.Marks, p => p.Rune.Art == "elder_jera");
        // two on one layer: the nearer centre goes
        Game.Run("look 0 1.6 0 -1.2 1.2 3.75", "remove", "wait 0.1");
        // -1 is 0.2 from the aim and -1.5 is 0.3 from it, so elder_laguz is the one removed.
        Assert.Equal(new[] { "elder_gebo", "elder_dagaz" }, Game.Marks.Select(p => p.Rune.Art));
    }

    [Fact]
    public void DestroyedHostTakesTheMarksOnItAndOnWhatHangsFromIt()
    {
        Game.Clean();
        var crate = new GameObject("crate") { layer = LayerMask.NameToLayer("piece") };
        // The crate has no collider of its own. The box that gets hit is its child lid, which
        // spans z -2.5 to -1.5.
        crate.transform.position = new Vector3(-1f, 0.5f, -2f);
        crate.AddComponent<ZNetView>();
        crate.AddComponent<Piece>();
        var lid = new GameObject("lid") { layer = crate.layer };
        lid.transform.SetParent(crate.transform, false);
        lid.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 1f);
        Game.Place("elder_gebo", "painted", "0 1.6 0 -1 0.5 -1.5");
        Game.Place("elder_jera", "painted", "0 1.6 0 1 0 1");
        // The mark hit the lid, but its host is the crate, which carries the Piece.
        Assert.Equal("crate", Game.Marks.First().CenterHost.name);
        Game.Run("destroy crate");
        Assert.Equal(new[] { "elder_jera" }, Game.Marks.Select(p => p.Rune.Art));
    }
}

public class UnlockTests
{
    [Fact]
    public void LockedSymbolsAreHiddenUntilTheirBossFalls()
    {
        Game.Clean();
        ZoneSystem.instance.m_globalKeys.Clear();
        Player.m_localPlayer.UpdateAvailablePiecesList();
        // Of 130 pieces, 24 are locked with no keys set; Eikthyr's defeat opens 8 of them.
        Assert.Equal(130 - 24, Plugin.Table.m_availablePieces.Count);
        Assert.Contains("[Center] You haven't unlocked this symbol yet",
            Game.Run("select symbol_ravens etched", "look 0 1.6 0 0.3 1.2 3.75", "wait 0.5", "place", "wait 1"));
        Assert.DoesNotContain(Paint.Loaded, p => p && p.HasData);
        Game.Run("defeat Eikthyr", "menu open", "menu close");
        Assert.Equal(130 - 16, Plugin.Table.m_availablePieces.Count);
        Assert.Contains(Plugin.Table.m_availablePieces, p => p.name == "potato_etch_symbol_ravens");
        // The selection and aim from the refused attempt still hold, so this place uses them.
        Game.Run("wait 0.5", "place", "wait 1");
        Assert.Single(Paint.Loaded, p => p && p.HasData);
        // The keys are cleared again so later tests see every boss as undefeated.
        ZoneSystem.instance.m_globalKeys.Clear();
        Player.m_localPlayer.UpdateAvailablePiecesList();
    }

    [Fact]
    public void OpenByWorldKeyOrThePlayersOwnKey()
    {
        _ = Game.StartLog;
        ZoneSystem.instance.m_globalKeys.Clear();
        Rune yggdrasil = Runes.All.Single(r => r.Art == "symbol_yggdrasil"), hand = Runes.All.Single(r => r.Art == "symbol_hand_left");
        Player player = Player.m_localPlayer;
        Assert.True(Unlock.Open((Rune)null, player));
        Assert.True(Unlock.Open(hand, null));
        Assert.False(Unlock.Open(yggdrasil, player));
        player.AddUniqueKey("defeated_gdking");
        Assert.True(Unlock.Open(yggdrasil, player));
        // The player's own key counts only for that player. With no player, only the world key
        // opens the symbol.
        Assert.False(Unlock.Open(yggdrasil, null));
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        Assert.True(Unlock.Open(yggdrasil, null));
        ZoneSystem.instance.m_globalKeys.Clear();
        // a boss whose key can't be read leaves its symbols open
        var stray = new Rune { Art = "stray", Boss = "NoSuchBoss" };
        string log = Game.Capture(() => Assert.True(Unlock.Open(stray, null)));
        Assert.Contains("Couldn't read NoSuchBoss's defeat key", log);
        // A piece with no rune behind it is open as well.
        Assert.True(Unlock.Open(new GameObject("plain").AddComponent<Piece>(), null));
    }
}
