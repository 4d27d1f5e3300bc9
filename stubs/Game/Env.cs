// Stand-in for the game's surroundings of the player: camera, sun and daylight, world keys,
// no-build locations and wards, the heightmap, grass clutter, the HUD's build menu, light LOD,
// and the one class of another mod the mod looks for by name (VPOBatchedPrefab).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    public bool m_isDaylight = true;
    private void Awake() => instance = this;
    public static bool IsDaylight() => instance && instance.m_isDaylight;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 10f;
    private void OnEnable() => s_allLocations.Add(this);
    private void OnDisable() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Any(l => l && l.m_noBuild && Flat(l.transform.position - point) < l.m_exteriorRadius);
    internal static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public long m_owner;
    public bool m_enabled = true;
    private void OnEnable() => m_allAreas.Add(this);
    private void OnDisable() => m_allAreas.Remove(this);

    /// <summary>False inside an enabled ward that someone else owns.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => a && a.m_enabled && a.m_owner != ZDOMan.SessionID && Location.Flat(a.transform.position - point) < a.m_radius + radius);
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1 }
    private Mesh m_renderMesh;
    private Texture2D m_paintMask;
    private Material m_materialInstance;

    /// <summary>A square patch of the given width around the object, one vertex a metre.</summary>
    internal void Build(int width, Func<float, float, float> height, Material material)
    {
        int n = width + 1;
        var v = new Vector3[n * n];
        var uv = new Vector2[n * n];
        var colors = new Color[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                float wx = x - width / 2f, wz = z - width / 2f;
                v[z * n + x] = new Vector3(wx, height(wx, wz), wz);
                uv[z * n + x] = new Vector2((float)x / width, (float)z / width);
                colors[z * n + x] = new Color(0f, 0f, 0f, 0f);
            }
        var t = new List<int>();
        for (int z = 0; z < width; z++)
            for (int x = 0; x < width; x++)
            {
                int a = z * n + x;
                t.AddRange(new[] { a, a + n, a + 1, a + 1, a + n, a + n + 1 });
            }
        m_renderMesh = new Mesh { name = "terrain", vertices = v, uv = uv, colors = colors, triangles = t.ToArray() };
        m_renderMesh.RecalculateNormals();
        m_paintMask = new Texture2D(width, width, TextureFormat.RGBA32, false) { name = "paintmask" };
        m_paintMask.SetPixels(new Color[width * width]);
        m_paintMask.Apply(false);
        m_materialInstance = new Material(material);
        gameObject.AddComponent<MeshCollider>().sharedMesh = m_renderMesh;
    }
}

public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Vector3 m_scale = Vector3.one;
    public readonly List<Vector3> m_instances = new List<Vector3>();
    public void AddInstance(Vector3 p) => m_instances.Add(p);
    public void Clear() => m_instances.Clear();
}

public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public bool m_instanced = true;
        public float m_scaleMin = 1f, m_scaleMax = 1f, m_minTilt, m_maxTilt;
        public float m_spacing = 0.5f;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_patchSize = 8f;
    private readonly Dictionary<Vector2Int, InstanceRenderer> patches = new Dictionary<Vector2Int, InstanceRenderer>();
    private int groundMask;

    private void Awake() { instance = this; groundMask = LayerMask.GetMask("terrain"); }

    /// <summary>The grass standing in the world, every blade.</summary>
    public IEnumerable<Vector3> Blades => patches.Values.SelectMany(p => p.m_instances);

    /// <summary>Regrows every patch that reaches within radius of the centre.</summary>
    public void ResetGrass(Vector3 center, float radius)
    {
        foreach (var (at, patch) in patches.ToList())
        {
            Vector3 origin = new Vector3((at.x + 0.5f) * m_patchSize, 0f, (at.y + 0.5f) * m_patchSize);
            Vector3 d = new Vector3(Mathf.Max(Mathf.Abs(center.x - origin.x) - m_patchSize / 2, 0f), 0f, Mathf.Max(Mathf.Abs(center.z - origin.z) - m_patchSize / 2, 0f));
            if (d.magnitude <= radius) GenerateVegPatch(patch, origin);
        }
    }

    /// <summary>Stand-in only: the patches over a square of ground, grown.</summary>
    internal void Grow(int half)
    {
        for (int x = -half; x < half; x++)
            for (int z = -half; z < half; z++)
            {
                var go = new GameObject($"clutter {x},{z}");
                go.transform.SetParent(transform, false);
                var patch = go.AddComponent<InstanceRenderer>();
                var at = new Vector2Int(x, z);
                patches[at] = patch;
                GenerateVegPatch(patch, new Vector3((x + 0.5f) * m_patchSize, 0f, (z + 0.5f) * m_patchSize));
            }
    }

    // Laid out as the game's: the ground call fills the spot, a brfalse follows it, then the
    // clutter's fields are read.
    private void GenerateVegPatch(InstanceRenderer patch, Vector3 origin)
    {
        patch.Clear();
        float half = m_patchSize / 2f;
        int count = m_clutter.Count;
        int i = 0;
        Vector3 corner = origin - new Vector3(half, 0f, half);
        while (i < count)
        {
            Clutter clutter = m_clutter[i];
            i++;
            if (!clutter.m_enabled) continue;
            int steps = Mathf.RoundToInt(m_patchSize / clutter.m_spacing);
            for (int k = 0; k < steps * steps; k++)
            {
                Vector3 p = corner + new Vector3((k % steps + 0.5f) * clutter.m_spacing, 0f, (k / steps + 0.5f) * clutter.m_spacing);
                if (GetGroundInfo(p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome))
                {
                    if (clutter.m_instanced) patch.AddInstance(point);
                }
            }
        }
    }

    private bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        point = p; normal = Vector3.up; hmap = null; biome = Heightmap.Biome.None;
        if (!Physics.Raycast(p + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 200f, groundMask, QueryTriggerInteraction.Ignore)) return false;
        // Every hit counts as Meadows here. The game reads the biome from the heightmap at the
        // point.
        point = hit.point; normal = hit.normal; hmap = hit.collider.GetComponent<Heightmap>(); biome = Heightmap.Biome.Meadows;
        return hmap;
    }
}

public struct Vector2Int
{
    public int x, y;
    public Vector2Int(int x, int y) { this.x = x; this.y = y; }
}

public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;
}

public class Localize : MonoBehaviour { }

public class BuildUiTagButton : MonoBehaviour
{
    public string m_displayName = "";
}

public class BuildUi : MonoBehaviour
{
    public BuildUiTagButton m_tagButton;

    // the tab of the table's current category
    private GameObject GetCurrentTagButton()
    {
        PieceTable table = Player.m_localPlayer ? Player.m_localPlayer.BuildPieces : null;
        if (!table || !m_tagButton) return null;
        m_tagButton.m_displayName = table.m_selectedCategory;
        return m_tagButton.gameObject;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_buildHud;
    public GameObject m_pieceSelectionWindow;
    public BuildUi m_buildUi;
    public TMP_Text m_pieceDescription;

    private void Awake() => instance = this;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool building = player && player.InPlaceMode();
        if (m_buildHud.activeSelf != building) m_buildHud.SetActive(building);
        Piece selected = building ? player.GetSelectedPiece() : null;
        m_pieceDescription.text = selected ? Localization.instance.Localize(selected.m_description) : "";
    }

    public static bool IsPieceSelectionVisible() =>
        instance && instance.m_buildHud.activeSelf && instance.m_pieceSelectionWindow.activeSelf;

    /// <summary>Opens or closes the build menu's piece selection; opening it lists the table again.</summary>
    public void ShowPieceSelection(bool open)
    {
        Player player = Player.m_localPlayer;
        if (open && (!player || !player.InPlaceMode())) return;
        m_buildHud.SetActive(open || m_buildHud.activeSelf);
        m_pieceSelectionWindow.SetActive(open);
        if (open) player.UpdateAvailablePiecesList();
    }
}

namespace ValheimPerformanceOptimizations.Patches.IndirectRendering
{
    /// <summary>Another mod's component that draws an object in batches; switched off, the object's own renderer draws.</summary>
    public class VPOBatchedPrefab : MonoBehaviour { }
}
