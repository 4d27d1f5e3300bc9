// Stand-in only: the game's start. It registers the vanilla prefabs the mod names, builds a small
// world (ground with grass, a wall, a rock, a tree, a rippling rock), the local player, the main
// camera, the sun, the HUD and the game's systems, then has Jotunn raise OnVanillaPrefabsAvailable.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;

public static class World
{
    public static readonly Color NightAmbient = new Color(0.357f, 0.368f, 0.485f), DayAmbient = new Color(0.463f, 0.574f, 0.706f);
    // loaded assets stay loaded
    private static readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
    private static Transform prefabs;

    public static void Start()
    {
        var main = new GameObject("_GameMain");
        prefabs = new GameObject("_Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        ZNetScene scene = main.AddComponent<ZNetScene>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        main.AddComponent<MessageHud>();
        main.AddComponent<ZoneSystem>();
        Shader.EnableKeyword("TESSELATION_ON");
        Shader.SetGlobalVector("_GlobalWind1", new Vector4(1f, 0f, 0.2f, 0.6f));
        Shader.SetGlobalVector("_GlobalWind2", new Vector4(0.6f, 0f, 0.8f, 0.9f));
        Shader.SetGlobalFloat("_GlobalWindAlpha", 0.35f);

        var embers = Mat("Particles/Standard Unlit2", Color.white, ("_SrcBlend", 5f), ("_DstBlend", 1f), ("_SoftParticlesEnabled", 0f));
        embers.name = "embers";
        embers.EnableKeyword("_ALPHABLEND_ON");
        assets.Add(embers);

        foreach (string item in new[] { "HardAntler", "ElderBark", "Raspberry", "Blueberries", "WitheredBone", "Coal", "Resin" })
            db.m_items.Add(Item(item, Mesh(Box(new Vector3(0.2f, 0.2f, 0.2f))), new Color(0.5f, 0.4f, 0.3f)));
        GameObject bench = Prefab("piece_workbench");
        bench.AddComponent<Piece>().m_name = "$piece_workbench";
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        bench.AddComponent<ZNetView>();
        GameObject hammerTable = Prefab("_HammerPieceTable");
        hammerTable.AddComponent<PieceTable>().m_pieces.Add(bench);
        GameObject hammer = Item("Hammer", Mesh(Box(new Vector3(0.25f, 0.12f, 0.12f)), new Vector3(0f, 0.45f, 0f)), new Color(0.45f, 0.45f, 0.5f));
        Model(hammer, "handle", Mesh(Box(new Vector3(0.05f, 0.8f, 0.05f))), Mat("Custom/Creature", new Color(0.4f, 0.3f, 0.2f)), Vector3.zero);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable.GetComponent<PieceTable>();
        db.m_items.Add(hammer);
        GameObject beech = Tree(Prefab("Beech1"));
        foreach (var (boss, key) in new[] { ("Eikthyr", "defeated_eikthyr"), ("gd_king", "defeated_gdking"), ("Bonemass", "defeated_bonemass") })
        {
            var c = Prefab(boss).AddComponent<Character>();
            c.m_name = boss;
            c.m_defeatSetGlobalKey = key;
        }
        scene.m_prefabs.AddRange(prefabs.Cast<Transform>().Select(t => t.gameObject).Where(g => !g.name.StartsWith("_")));

        // the world
        var ground = new GameObject("Heightmap") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<Heightmap>().Build(32, (x, z) => 0.12f * Mathf.Sin(x * 0.35f) * Mathf.Cos(z * 0.3f) + 0.004f * x,
            Mat("Custom/Heightmap", Color.white, ("_Tess", 4f), ("_WaterLevel", 30f)));
        var clutter = new GameObject("_Clutter").AddComponent<ClutterSystem>();
        var blade = Prefab("instanced_grass");
        blade.AddComponent<InstanceRenderer>().m_mesh = Mesh(Box(new Vector3(0.1f, 0.4f, 0.02f)), new Vector3(0f, 0.2f, 0f));
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass", m_prefab = blade, m_scaleMin = 0.8f, m_scaleMax = 1.2f, m_maxTilt = 15f });
        clutter.Grow(2);

        var wall = new GameObject("stone_wall") { layer = LayerMask.NameToLayer("piece") };
        wall.transform.position = new Vector3(0f, 1f, 4f);
        wall.AddComponent<ZNetView>();
        wall.AddComponent<Piece>().m_name = "$piece_stonewall";
        Model(wall, "new", Mesh(Box(new Vector3(4f, 2f, 0.5f))), Mat("Custom/Piece", new Color(0.6f, 0.6f, 0.6f), ("_RippleDistance", 0f), ("_RippleFreq", 0f)), Vector3.zero);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 0.5f);

        var rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
        rock.transform.position = new Vector3(-4f, 0.2f, 0f);
        Mesh rockMesh = Mesh(Sphere(1.2f, 8, 12));
        Model(rock, "model", rockMesh, Mat("Custom/StaticRock", new Color(0.5f, 0.5f, 0.45f), ("_RippleDistance", 0f), ("_RippleFreq", 0f)), Vector3.zero);
        rock.AddComponent<MeshCollider>().sharedMesh = rockMesh;

        GameObject tree = UnityEngine.Object.Instantiate(beech, new Vector3(3f, 0f, 4.5f), Quaternion.identity);
        tree.name = "Beech1";

        var vpo = new GameObject("vpo_rock") { layer = LayerMask.NameToLayer("static_solid") };
        vpo.transform.position = new Vector3(0f, 0.75f, -4f);
        Model(vpo, "model", Mesh(Box(new Vector3(1.5f, 1.5f, 1.5f))), Mat("VPO/StaticRock", new Color(0.5f, 0.5f, 0.5f), ("_RippleDistance", 0.05f), ("_RippleFreq", 2f)), Vector3.zero);
        vpo.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1.5f, 1.5f);
        vpo.AddComponent<ValheimPerformanceOptimizations.Patches.IndirectRendering.VPOBatchedPrefab>();

        var sun = new GameObject("Sun");
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        Light light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = 1.7f;
        main.AddComponent<EnvMan>().m_dirLight = light;
        RenderSettings.ambientLight = DayAmbient;

        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        Player p = player.AddComponent<Player>();
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        p.m_eye = eye.transform;

        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.position = eye.transform.position;
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        var post = cam.AddComponent<PostProcessingBehaviour>();
        post.profile = ScriptableObject.CreateInstance<PostProcessingProfile>();
        post.profile.bloom.enabled = true;

        Hud();
        // The event is raised here by a direct call once the setup above has finished, whereas in
        // Jotunn the library raises it on its own after the game has loaded its prefabs.
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    }

    private static void Hud()
    {
        var root = new GameObject("GUI", typeof(RectTransform));
        root.AddComponent<Canvas>();
        ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
        RectTransform Child(string name, Transform parent, Vector2 anchor, Vector2 at, Vector2 size)
        {
            var g = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)g.transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = anchor;
            r.anchoredPosition = at;
            r.sizeDelta = size;
            return r;
        }
        Hud hud = root.AddComponent<Hud>();
        hud.m_buildHud = Child("BuildHud", root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1920f, 1080f)).gameObject;
        RectTransform ui = Child("BuildUi", hud.m_buildHud.transform, new Vector2(0.5f, 0.5f), new Vector2(-150f, 50f), new Vector2(1000f, 620f));
        hud.m_buildUi = ui.gameObject.AddComponent<BuildUi>();
        Image bkg = Child("Bkg", ui, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1000f, 620f)).gameObject.AddComponent<Image>();
        bkg.sprite = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        bkg.color = new Color(0.2f, 0.15f, 0.1f, 0.9f);
        hud.m_pieceSelectionWindow = Child("PieceSelection", ui, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(980f, 520f)).gameObject;
        RectTransform tab = Child("Tab", hud.m_pieceSelectionWindow.transform, new Vector2(0f, 1f), new Vector2(80f, -20f), new Vector2(160f, 32f));
        tab.gameObject.AddComponent<Button>();
        hud.m_buildUi.m_tagButton = tab.gameObject.AddComponent<BuildUiTagButton>();
        RectTransform description = Child("Description", ui, new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(900f, 60f));
        hud.m_pieceDescription = description.gameObject.AddComponent<TextMeshProUGUI>();
        description.gameObject.AddComponent<Localize>();
        description.gameObject.AddComponent<LayoutElement>();
        description.gameObject.AddComponent<ContentSizeFitter>();
        hud.m_pieceSelectionWindow.SetActive(false);
        hud.m_buildHud.SetActive(false);
    }

    private static GameObject Prefab(string name)
    {
        var g = new GameObject(name);
        g.transform.SetParent(prefabs, false);
        return g;
    }

    private static GameObject Item(string name, Mesh mesh, Color color)
    {
        GameObject g = Prefab(name);
        g.layer = LayerMask.NameToLayer("item");
        ItemDrop drop = g.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        Model(g, "attach", mesh, Mat("Custom/Creature", color), Vector3.zero);
        g.AddComponent<BoxCollider>().size = mesh.bounds.size;
        g.AddComponent<ZNetView>();
        return g;
    }

    private static GameObject Model(GameObject parent, string name, Mesh mesh, Material mat, Vector3 at)
    {
        var g = new GameObject(name) { layer = parent.layer };
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = at;
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        g.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return g;
    }

    /// <summary>A beech: a swaying trunk and rippling see-through leaves over two levels of detail.</summary>
    private static GameObject Tree(GameObject root)
    {
        root.layer = LayerMask.NameToLayer("static_solid");
        var leafTex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "beech_leaf" };
        leafTex.SetPixels(Enumerable.Range(0, 64 * 64).Select(i => new Color(0.3f, 0.5f, 0.2f, (i / 64 / 8 + i % 64 / 8) % 2 == 0 ? 1f : 0f)).ToArray());
        leafTex.Apply();
        Material bark = Mat("Custom/Vegetation", new Color(0.5f, 0.45f, 0.4f), Vegetation(0.12f, 0f));
        Material leaves = Mat("Custom/Vegetation", new Color(0.4f, 0.6f, 0.3f), Vegetation(0.04f, 0.3f));
        leaves.mainTexture = leafTex;
        Mesh trunk = Mesh(Cylinder(0.3f, 6f, 12, 12));
        Renderer Part(string name, Mesh mesh, Material mat) => Model(root, name, mesh, mat, Vector3.zero).GetComponent<Renderer>();
        Renderer trunk0 = Part("trunk", trunk, bark), leaves0 = Part("leaves", Mesh(Leaves()), leaves);
        Renderer trunk1 = Part("trunk_lod1", Mesh(Cylinder(0.3f, 6f, 6, 2)), bark);
        LODGroup lod = root.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(0.3f, new[] { trunk0, leaves0 }), new LOD(0.05f, new[] { trunk1 }) });
        trunk1.gameObject.SetActive(false);
        var collider = new GameObject("collider") { layer = root.layer };
        collider.transform.SetParent(root.transform, false);
        collider.AddComponent<MeshCollider>().sharedMesh = trunk;
        return root;
    }

    private static (string, float)[] Vegetation(float sway, float ripple) => new[]
    {
        ("_Cutoff", 0.5f), ("_SwaySpeed", 1f), ("_SwayDistance", sway), ("_RippleDistance", ripple), ("_RippleSpeed", 2f),
        ("_RippleDeadzoneMin", 0.5f), ("_RippleDeadzoneMax", 1.5f), ("_PushDistance", 0f), ("_Height", 6f), ("_UV2Height", 0f),
    };

    private static Material Mat(string shader, Color color, params (string name, float value)[] floats)
    {
        var m = new Material(Shader.Find(shader)) { name = shader.Split('/').Last() };
        m.SetColor("_Color", color);
        m.SetTexture("_MainTex", null);
        foreach (var (name, value) in floats) m.SetFloat(name, value);
        if (shader == "Custom/Vegetation")
        {
            m.SetColor("_EmissionColor", Color.black);
            m.SetTexture("_EmissiveTex", null);
            m.SetTexture("_BumpMap", null);
        }
        return m;
    }

    private static Mesh Mesh((Vector3[] v, Vector2[] uv, int[] t) data) => Mesh(data, Vector3.zero);
    private static Mesh Mesh((Vector3[] v, Vector2[] uv, int[] t) data, Vector3 offset)
    {
        var m = new Mesh { vertices = data.v.Select(p => p + offset).ToArray(), uv = data.uv, triangles = data.t };
        m.RecalculateNormals();
        return m;
    }

    private static (Vector3[], Vector2[], int[]) Box(Vector3 size)
    {
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        Vector3 h = size * 0.5f;
        foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            Vector3 a = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up, b = Vector3.Cross(n, a);
            int s = v.Count;
            foreach (var (x, y) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            {
                v.Add(Vector3.Scale(n + a * y + b * x, h));
                uv.Add(new Vector2((x + 1) / 2, (y + 1) / 2));
            }
            t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
        }
        return (v.ToArray(), uv.ToArray(), t.ToArray());
    }

    private static (Vector3[], Vector2[], int[]) Sphere(float r, int rings, int sides)
    {
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        for (int i = 0; i <= rings; i++)
            for (int j = 0; j <= sides; j++)
            {
                float a = Mathf.PI * i / rings, b = 2f * Mathf.PI * j / sides;
                v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b) * 1.3f, Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)) * r);
                uv.Add(new Vector2((float)j / sides, (float)i / rings));
            }
        for (int i = 0; i < rings; i++)
            for (int j = 0; j < sides; j++)
            {
                int a = i * (sides + 1) + j, c = a + sides + 1;
                t.AddRange(new[] { a, a + 1, c, a + 1, c + 1, c });
            }
        return (v.ToArray(), uv.ToArray(), t.ToArray());
    }

    private static (Vector3[], Vector2[], int[]) Cylinder(float r, float height, int sides, int rows)
    {
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        for (int i = 0; i <= rows; i++)
            for (int j = 0; j <= sides; j++)
            {
                float b = 2f * Mathf.PI * j / sides;
                v.Add(new Vector3(Mathf.Cos(b) * r, height * i / rows, Mathf.Sin(b) * r));
                uv.Add(new Vector2((float)j / sides, (float)i / rows));
            }
        for (int i = 0; i < rows; i++)
            for (int j = 0; j < sides; j++)
            {
                int a = i * (sides + 1) + j, c = a + sides + 1;
                t.AddRange(new[] { a, c, a + 1, a + 1, c, c + 1 });
            }
        return (v.ToArray(), uv.ToArray(), t.ToArray());
    }

    private static (Vector3[], Vector2[], int[]) Leaves()
    {
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        for (int k = 0; k < 3; k++)
        {
            Quaternion q = Quaternion.Euler(0f, k * 60f, 0f);
            int s = v.Count;
            foreach (var (x, y) in new[] { (-1.5f, 4f), (1.5f, 4f), (1.5f, 6.5f), (-1.5f, 6.5f) }) v.Add(q * new Vector3(x, y, 0f));
            uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
        }
        return (v.ToArray(), uv.ToArray(), t.ToArray());
    }
}
