using UnityEngine;

namespace PotatoPainter;

/// <summary>The Rúnakefli's own look: the cloned hammer made into a carved stick, and its icon.</summary>
internal static class Tool
{
    internal static readonly Color Wood = new Color(0.55f, 0.38f, 0.22f, 1f);

    /// <summary>Every mesh of the item becomes one thin stick, and every material a wood-tinted copy.</summary>
    internal static void Dress(GameObject item)
    {
        Mesh stick = Stick(0.025f, 0.8f);
        foreach (MeshFilter f in item.GetComponentsInChildren<MeshFilter>(true))
        {
            f.sharedMesh = stick;
            f.transform.localPosition = Vector3.zero;
        }
        foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (!mats[i]) continue;
                mats[i] = new Material(mats[i]) { name = "PotatoPainter stick" };
                if (mats[i].HasProperty("_Color")) mats[i].SetColor("_Color", Wood);
            }
            r.sharedMaterials = mats;
        }
    }

    /// <summary>A square stick of the given half width, standing from y = 0 to length.</summary>
    private static Mesh Stick(float half, float length)
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = new Vector3((i & 1) == 0 ? -half : half, (i & 2) == 0 ? 0f : length, (i & 4) == 0 ? -half : half);
        var mesh = new Mesh { name = "PotatoPainter stick" };
        mesh.vertices = v;
        // Four sides and the two ends, two triangles each, wound outward.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// A 64x64 icon drawn in code like Look.Icon's: a wood stick laid corner to corner, its tip
    /// dipped in red ochre, with soft edges.
    /// </summary>
    internal static void Icon(ItemDrop item)
    {
        const int Size = 64;
        var icon = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "PotatoPainter icon " + Plugin.ToolPrefab };
        var pixels = new Color[Size * Size];
        Vector2 from = new Vector2(10f, 10f), to = new Vector2(54f, 54f), along = (to - from) / (to - from).magnitude;
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Samples at texel centres, as Look.Icon does.
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f) - from;
                float t = Mathf.Clamp(p.x * along.x + p.y * along.y, 0f, (to - from).magnitude);
                float off = (p - along * t).magnitude;
                // 3 px thick, fading over the last pixel.
                float a = Mathf.Clamp01(3.5f - off);
                Color tint = t > (to - from).magnitude * 0.8f ? Look.RedOchre : Wood;
                pixels[y * Size + x] = new Color(tint.r, tint.g, tint.b, a);
            }
        }
        icon.SetPixels(pixels);
        icon.Apply(false);
        item.m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f)) };
    }
}
