// Stand-in for the game's items, pieces, build tables, recipes and characters: the data the mod
// reads and writes, dropped items, the piece table's lists of what is available, and the object
// database.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The game's placement calls OnPlaced on every component of a newly placed piece that has it.</summary>
public interface IPlaced
{
    void OnPlaced();
}

public class HitData { }

public class Character : MonoBehaviour
{
    public string m_name = "";
    public string m_defeatSetGlobalKey = "";
}

public class Humanoid : Character { }

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
    }

    public ItemData m_itemData = new ItemData();

    private void OnEnable() => s_instances.Add(this);
    private void OnDisable() => s_instances.Remove(this);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public string m_category = "";
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_allowedInDungeons;
    public Requirement[] m_resources = new Requirement[0];

    public bool CanBeRemoved() => m_canBeRemoved;

    /// <summary>Drops what can be recovered of the piece's cost where it stands.</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement r in m_resources)
        {
            if (!r.m_recover || !r.m_resItem || r.m_amount <= 0) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(r.m_resItem.name) ?? r.m_resItem.gameObject;
            GameObject drop = Instantiate(prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            drop.name = prefab.name;
            drop.GetComponent<ItemDrop>().m_itemData.m_stack = r.m_amount;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public List<string> m_categories = new List<string>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<Piece> m_enabledPieces = new List<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public string m_selectedCategory = "";
    private Piece m_selected;

    /// <summary>Lists the table's pieces: every enabled one, and by category.</summary>
    public void UpdateAvailable(HashSet<string> knownRecipes, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_enabledPieces.Clear();
        m_availablePiecesByCategory = m_categories.Select(_ => new List<Piece>()).ToList();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece || !piece.m_enabled) continue;
            m_enabledPieces.Add(piece);
            // player and hideUnavailable are never read here. In the game, hideUnavailable leaves
            // out pieces the player lacks the resources for.
            if (knownRecipes != null && !knownRecipes.Contains(piece.m_name) && !noPlacementCost) continue;
            m_availablePieces.Add(piece);
            int c = m_categories.IndexOf(piece.m_category);
            if (c >= 0) m_availablePiecesByCategory[c].Add(piece);
        }
    }

    internal List<List<Piece>> ByCategory => m_availablePiecesByCategory;

    public Piece GetSelectedPiece() => m_selected;

    public void SetSelected(Piece piece)
    {
        m_selected = piece;
        if (piece) m_selectedCategory = piece.m_category;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
}
