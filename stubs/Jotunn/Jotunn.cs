// Stand-in for Jotunn, the modding library: its prefab container and lookup, the vanilla-prefabs
// event, localization, custom piece tables, items (cloned from a vanilla item, with a recipe) and
// pieces (with their costs, icons and categories), and the GUI helpers the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> list) => list.Select(r =>
        {
            ItemDrop item = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>();
            if (!item) Main.Log.LogWarning($"Could not resolve the requirement item {r.Item}");
            return new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover };
        }).Where(r => r.m_resItem).ToArray();
    }

    public class PieceTableConfig
    {
        public bool CanRemovePieces = true;
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation, PieceTable;
        public int Amount = 1;
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig r) => Requirements.Add(r);
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public bool AllowedInDungeons;
        public Sprite Icon;
        internal readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig r) => Requirements.Add(r);
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> tokens)
        {
            if (language != "English") return;
            foreach (var (key, value) in tokens) Localization.instance.AddWord(key.TrimStart('$'), value);
        }
    }

    public class CustomPieceTable
    {
        public GameObject PieceTablePrefab { get; }
        public PieceTable PieceTable { get; }
        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = Managers.PrefabManager.Instance.CreateEmptyPrefab(name);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
            PieceTable.m_canRemovePieces = config.CanRemovePieces;
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        public Recipe Recipe { get; internal set; }
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            Config = config;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public CustomPiece(string name, bool addZNetView, PieceConfig config)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateEmptyPrefab(name);
            Piece = PiecePrefab.AddComponent<Piece>();
            if (addZNetView) PiecePrefab.AddComponent<ZNetView>();
            Config = config;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised once the game's own prefabs are loaded.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        private GameObject container;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        // mod prefabs are kept under an inactive object, so they never run
        private Transform Container
        {
            get
            {
                if (!container) { container = new GameObject("_JotunnPrefabs"); container.SetActive(false); }
                return container.transform;
            }
        }

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out var p) && p) return p;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            return found ? found : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        internal GameObject CreateEmptyPrefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Container, false);
            prefabs[name] = go;
            return go;
        }

        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) { Main.Log.LogWarning($"Could not find the prefab {baseName} to clone"); return null; }
            GameObject go = UnityEngine.Object.Instantiate(source, Container, false);
            go.name = name;
            prefabs[name] = go;
            return go;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly Dictionary<string, PieceTable> tables = new Dictionary<string, PieceTable>();

        internal PieceTable Table(string name)
        {
            if (name != null && tables.TryGetValue(name, out var t)) return t;
            GameObject prefab = name != null ? PrefabManager.Instance.GetPrefab(name) : null;
            return prefab ? prefab.GetComponent<PieceTable>() : null;
        }

        public void AddPieceTable(CustomPieceTable table) => tables[table.PieceTablePrefab.name] = table.PieceTable;

        public void AddPiece(CustomPiece piece)
        {
            PieceConfig c = piece.Config;
            Piece p = piece.Piece;
            p.m_name = c.Name ?? p.m_name;
            p.m_description = c.Description ?? p.m_description;
            p.m_icon = c.Icon ? c.Icon : p.m_icon;
            p.m_category = c.Category ?? "Misc";
            p.m_allowedInDungeons = c.AllowedInDungeons;
            p.m_resources = RequirementConfig.Resolve(c.Requirements);
            PieceTable table = Table(c.PieceTable);
            if (!table) { Main.Log.LogWarning($"Piece table {c.PieceTable} not found for {piece.PiecePrefab.name}"); return; }
            if (!table.m_categories.Contains(p.m_category)) table.m_categories.Add(p.m_category);
            table.m_pieces.Add(piece.PiecePrefab);
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Add(piece.PiecePrefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public void AddItem(CustomItem item)
        {
            ItemConfig c = item.Config;
            ItemDrop.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = c.Name ?? shared.m_name;
            shared.m_description = c.Description ?? shared.m_description;
            if (c.PieceTable != null) shared.m_buildPieces = PieceManager.Instance.Table(c.PieceTable);
            item.Recipe = ScriptableObject.CreateInstance<Recipe>();
            item.Recipe.name = "Recipe_" + item.ItemPrefab.name;
            item.Recipe.m_item = item.ItemDrop;
            item.Recipe.m_amount = c.Amount;
            item.Recipe.m_craftingStation = c.CraftingStation != null ? PrefabManager.Instance.GetPrefab(c.CraftingStation)?.GetComponent<CraftingStation>() : null;
            item.Recipe.m_resources = RequirementConfig.Resolve(c.Requirements);
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(item.Recipe);
            ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        // a dedicated server draws nothing; the stand-in is a client
        public static bool IsHeadless() => false;

        private static Sprite Blank(string name) => Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        /// <summary>
        /// This stub fills the resources with blank 4×4 sprites, while Jotunn fills them with the
        /// game's own UI sprites.
        /// </summary>
        public DefaultControls.Resources ValheimControlResources { get; } = new DefaultControls.Resources { standard = Blank("standard"), background = Blank("background"), knob = Blank("knob") };

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var button = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(parent, false);
            var rect = (RectTransform)button.transform;
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = new Vector2(width, height);
            var label = new GameObject("Text", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(button.transform, false);
            label.GetComponent<Text>().text = text;
            return button;
        }

        public void ApplySliderStyle(Slider slider)
        {
            foreach (Image image in slider.GetComponentsInChildren<Image>(true)) image.color = new Color(0.8f, 0.6f, 0.4f);
        }
    }
}
