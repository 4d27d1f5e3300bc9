using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PotatoPainter;

/// <summary>Decides which symbols are open. A symbol tied to a boss opens once that boss is defeated.</summary>
internal static class Unlock
{
  /// <summary>
  /// Only defeat keys that were read are kept here, so a boss whose prefab isn't loaded yet is
  /// looked up again on later calls.
  /// </summary>
  private static readonly Dictionary<string, string?> keys = new();
  /// <summary>
  /// Bosses already warned about, so each one is logged at most once per session.
  /// </summary>
  private static readonly HashSet<string> warned = new();

  /// <summary>The defeat key behind a boss prefab. Read once per boss and kept.</summary>
  internal static string? KeyFor(string boss)
  {
    if (keys.TryGetValue(boss, out var k)) return k;
    var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(boss) : null;
    // ZNetScene may not exist yet, for example before a world is loaded, so Jotunn's prefab
    // registry is tried as well.
    if (!prefab) prefab = PrefabManager.Instance.GetPrefab(boss);
    var character = prefab ? prefab.GetComponent<Character>() : null;
    k = character && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey) ? character.m_defeatSetGlobalKey : null;
    if (k is not null) keys[boss] = k;
    else if (warned.Add(boss)) Plugin.Log.LogWarning($"Couldn't read {boss}'s defeat key; the symbols it unlocks are open this session.");
    return k;
  }

  /// <summary>Whether a symbol is open: its boss's defeat key is set as a world key, or the asking
  /// player holds it. A symbol a boss doesn't unlock, or one whose boss can't be read, is open.</summary>
  internal static bool Open(Rune? rune, Player? player)
  {
    if (rune?.Boss is null) return true;
    var key = KeyFor(rune.Boss);
    if (key is null) return true;
    // A null player only checks the world key.
    return ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key) || player && player.HaveUniqueKey(key);
  }

  internal static bool Open(Piece? piece, Player? player)
  {
    var paint = piece ? piece.GetComponent<Paint>() : null;
    // A piece without Paint, or whose art matches no rune, passes a null rune and so counts as
    // open.
    return !paint || Open(Runes.All.FirstOrDefault(r => r.Art == paint.Art), player);
  }

  /// <summary>The game lists every piece of the mod's table, so the locked symbols are taken back out
  /// here each time the table is updated. A symbol a boss doesn't unlock is never hidden.</summary>
  [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
  internal static class HideLocked
  {
    private static readonly AccessTools.FieldRef<PieceTable, List<List<Piece>>> ByCategory =
      AccessTools.FieldRefAccess<PieceTable, List<List<Piece>>>("m_availablePiecesByCategory");

    /// <summary>
    /// __1 is the second argument of UpdateAvailable, bound by position.
    /// </summary>
    private static void Postfix(PieceTable __instance, Player? __1)
    {
      // Other tables are left as the game built them.
      if (!Plugin.Table || __instance != Plugin.Table) return;
      var locked = new List<Piece>();
      foreach (var o in __instance.m_pieces)
      {
        var piece = o ? o.GetComponent<Piece>() : null;
        var paint = piece ? piece.GetComponent<Paint>() : null;
        var rune = paint ? Runes.All.FirstOrDefault(r => r.Art == paint.Art) : null;
        if (rune?.Boss is not null && !Open(rune, __1)) locked.Add(piece!);
      }
      foreach (var piece in locked)
      {
        __instance.m_availablePieces.Remove(piece);
        __instance.m_enabledPieces.Remove(piece);
        // The list is removed from every category view so the piece can't appear under any tab.
        foreach (var category in ByCategory(__instance) ?? new List<List<Piece>>()) category?.Remove(piece);
      }
    }
  }
}
