/*
 * Moves the vertices of prebuilt sheet meshes so they follow a heightmap's displaced surface. Make
 * records, for each sheet vertex, a terrain triangle and a barycentric point in it, then adds the
 * sheet to All. Update walks All, dropping sheets whose mesh or heightmap is gone and refreshing
 * the visible ones. Refresh tessellates each recorded triangle and runs Offset at every
 * tessellated point. It then bins the small triangles with Bins, looks up each sheet vertex
 * through Interpolate and writes the vertex array back. One shared Tess instance serves every
 * triangle, so its outputs are copied out before the next call.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PotatoPainter;

/// <summary>
/// Keeps sheet meshes on the terrain's rendered surface.
///
/// Every sheet vertex is tied to the terrain triangle it lies on and to its
/// barycentric point in that triangle. On refresh, each terrain triangle is
/// tessellated with factors derived from the camera distance and the
/// material's `_Tess` value (or not subdivided when the `TESSELATION_ON`
/// keyword is off), a height offset is evaluated at every tessellated point
/// from the interpolated vertex colour, uv and paint mask, and the sheet
/// vertex takes the offset interpolated at its own point. Work is skipped
/// when the camera, tessellation state, factors, water level and mask are
/// unchanged.
/// </summary>
internal static class Ground
{
    /// <summary>
    /// Accessors for Heightmap's private render mesh, paint mask and material instance. Make reads
    /// the render mesh's vertices, colours and uvs, and Refresh reads the mask and material.
    /// </summary>
    private static readonly AccessTools.FieldRef<Heightmap, Mesh> RenderMesh =
        AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");
    private static readonly AccessTools.FieldRef<Heightmap, Texture2D> PaintMask =
        AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");
    private static readonly AccessTools.FieldRef<Heightmap, Material> MaterialInstance =
        AccessTools.FieldRefAccess<Heightmap, Material>("m_materialInstance");

    /// <summary>Bins per axis of the barycentric domain.</summary>
    private const int BinN = 8;

    /// <summary>
    /// Arrays from Verts to Normal are indexed by sheet vertex and have one entry per captured
    /// entry. Buf is the whole mesh vertex array that Refresh writes back. The Last* fields keep
    /// the inputs of the last refresh for its skip checks.
    /// </summary>
    internal sealed class Sheet
    {
        internal Mesh Mesh;
        internal Renderer R;
        internal Heightmap Hm;
        internal Transform Space;
        internal int[] Verts;       // sheet vertex -> Buf index
        internal int[] Tri;         // sheet vertex -> shell triangle index
        internal Vector2[] Domain;  // point in that triangle's barycentric domain
        internal Vector3[] Base;    // position before the height offset
        internal Vector3[] Normal;
        /// <summary>
        /// Distance added along each vertex's Normal, on top of the height offset.
        /// </summary>
        internal float Lift;
        internal Vector3[] Buf;
        internal readonly List<Corner3> Tris = new();
        internal bool LastTess;
        internal Vector3 LastCam = Vector3.positiveInfinity;
        internal int LastFrame = -1;
        internal float LastTessAmount = -1f;
        internal float LastWater = float.NaN;
        internal float[] LastFactors;
        internal bool LastNear;
        internal uint LastMask = uint.MaxValue;
    }

    /// <summary>
    /// Corners are taken to world space once, in Make, with the heightmap's transform at that
    /// moment. They carry the source colours and uvs that Refresh interpolates as inputs to Offset.
    /// </summary>
    internal struct Corner3
    {
        internal Vector3 P0, P1, P2;
        internal Color C0, C1, C2;
        internal Vector2 UV0, UV1, UV2;
    }

    internal static readonly List<Sheet> All = new();
    /// <summary>
    /// Reused for every triangle of every sheet, so Index and U/V hold only the most recent
    /// tessellation.
    /// </summary>
    private static readonly Tess tess = new();

    /// <summary>
    /// Returns null and registers nothing in these cases: the heightmap or its render mesh is
    /// missing or unreadable, on is empty, or the colour or uv array length differs from the vertex
    /// count. Each entry names the sheet vertex (Flat), the terrain triangle's vertex indices,
    /// barycentric Coords, base position and normal.
    /// </summary>
    internal static Sheet Make(Heightmap hm, Mesh mesh, Renderer r, Transform space, float lift,
        List<(int Flat, int P0, int P1, int P2, Vector3 Coords, Vector3 Base, Vector3 Normal)> on)
    {
        Mesh source = hm ? RenderMesh(hm) : null;
        if (!hm || !source || !source.isReadable || on.Count == 0) return null;
        Vector3[] sv = source.vertices;
        Color[] sc = source.colors;
        Vector2[] su = source.uv;
        if (sc == null || sc.Length != sv.Length || su == null || su.Length != sv.Length) return null;
        Sheet s = new()
        {
            Mesh = mesh, R = r, Hm = hm, Space = space, Lift = lift,
            Verts = new int[on.Count], Tri = new int[on.Count], Domain = new Vector2[on.Count],
            Base = new Vector3[on.Count], Normal = new Vector3[on.Count],
        };
        // Entries with the same ordered (P0, P1, P2) share one Corner3. The same triangle listed
        // with its corners in another order gets its own entry.
        Dictionary<(int, int, int), int> tri = new();
        Matrix4x4 W = hm.transform.localToWorldMatrix;
        for (int i = 0; i < on.Count; i++)
        {
            var m = on[i];
            var key = (m.P0, m.P1, m.P2);
            if (!tri.TryGetValue(key, out int t))
            {
                t = s.Tris.Count;
                tri[key] = t;
                s.Tris.Add(new Corner3
                {
                    P0 = W.MultiplyPoint3x4(sv[m.P0]), P1 = W.MultiplyPoint3x4(sv[m.P1]), P2 = W.MultiplyPoint3x4(sv[m.P2]),
                    C0 = sc[m.P0], C1 = sc[m.P1], C2 = sc[m.P2],
                    UV0 = su[m.P0], UV1 = su[m.P1], UV2 = su[m.P2],
                });
            }
            s.Verts[i] = m.Flat;
            s.Tri[i] = t;
            // Only x and y are kept. In Refresh, x weights P0, y weights P1, and P2 takes 1 - x -
            // y.
            s.Domain[i] = new Vector2(m.Coords.x, m.Coords.y);
            s.Base[i] = m.Base;
            s.Normal[i] = m.Normal;
        }
        // Buf starts as the mesh's current vertices, so vertices not listed in Verts keep their
        // positions on every refresh.
        s.Buf = mesh.vertices;
        All.Add(s);
        // Forced, so the sheet is placed at once, unless there is no main camera, in which case
        // Refresh returns early.
        Refresh(s, true);
        return s;
    }

    internal static void Remove(Sheet s)
    {
        if (s != null) All.Remove(s);
    }

    internal static void Update()
    {
        // Runs backwards so that RemoveAt does not shift entries that are still to be visited.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            Sheet s = All[i];
            if (s == null || !s.Mesh || !s.Hm)
            {
                All.RemoveAt(i);
                continue;
            }
            // Sheets without a renderer are still refreshed; only those with a renderer that is
            // not visible are skipped.
            if (s.R && !s.R.isVisible) continue;
            Refresh(s, false);
        }
    }

    private static void Refresh(Sheet s, bool force)
    {
        Camera cam = Utils.GetMainCamera();
        if (!cam) return;
        Vector3 camPos = cam.transform.position;
        bool tessOn = Shader.IsKeywordEnabled("TESSELATION_ON");
        // Unforced refreshes happen at most once per frame per sheet.
        if (!force && s.LastFrame == Time.frameCount) return;
        Material m = MaterialInstance(s.Hm);
        // Falls back to 4 and 30 when the material is missing or lacks the property.
        float tessAmount = m && m.HasProperty("_Tess") ? m.GetFloat("_Tess") : 4f;
        float water = m && m.HasProperty("_WaterLevel") ? m.GetFloat("_WaterLevel") : 30f;
        Texture2D mask = PaintMask(s.Hm);
        // The texture's update count serves as a change stamp; a sheet without a mask uses 0.
        uint maskStamp = mask ? (uint)mask.updateCount : 0;
        // A move under 1 cm (sqrMagnitude below 1e-4) counts as unchanged, while the mask, water
        // level and tessellation amount stay the same.
        if (!force && tessOn == s.LastTess && (camPos - s.LastCam).sqrMagnitude < 1e-4f && tessAmount == s.LastTessAmount
            && water == s.LastWater && maskStamp == s.LastMask) return;
        s.LastCam = camPos;
        s.LastTess = tessOn;
        s.LastFrame = Time.frameCount;
        // Three factors per triangle, one per corner in P0, P1, P2 order.
        float[] factors = new float[s.Tris.Count * 3];
        bool near = true;  // every corner lies within 100 m of the camera
        for (int i = 0; i < s.Tris.Count; i++)
        {
            var c = s.Tris[i];
            factors[3 * i] = Factor(c.P0, camPos);
            factors[3 * i + 1] = Factor(c.P1, camPos);
            factors[3 * i + 2] = Factor(c.P2, camPos);
            if (Flat(c.P0, camPos) >= 100f || Flat(c.P1, camPos) >= 100f || Flat(c.P2, camPos) >= 100f) near = false;
        }
        // The camera moved, but the result can still be unchanged. Offset depends on the camera
        // only through its fade, which is zero within 100 m horizontally. Every tessellated point
        // lies inside its triangle, so it is within 100 m when all corners are. So, if the
        // per-corner factors are identical too, the tessellation and offsets would come out the
        // same.
        if (!force && near && s.LastNear && tessAmount == s.LastTessAmount && water == s.LastWater
            && maskStamp == s.LastMask && Same(factors, s.LastFactors)) return;
        s.LastFactors = factors;
        s.LastNear = near;
        s.LastTessAmount = tessAmount;
        s.LastWater = water;
        s.LastMask = maskStamp;
        // Turns tessellated points into heightmap-local space; Offset compares their local y with
        // the water level.
        Matrix4x4 hmInv = s.Hm.transform.worldToLocalMatrix;
        Matrix4x4 space = s.Space ? s.Space.worldToLocalMatrix : Matrix4x4.identity;
        // World up expressed in Space's local frame, so the excursion stays vertical in world
        // terms whatever Space's rotation.
        Vector3 lift = space.MultiplyVector(Vector3.up);
        var per = new (float[] U, float[] V, float[] Dy, int[] Idx, int N, List<int>[] Bins)[s.Tris.Count];
        for (int i = 0; i < s.Tris.Count; i++)
        {
            var c = s.Tris[i];
            if (tessOn)
            {
                // Edge factors averaged from the corner factors, inside factor from all three.
                float f0 = factors[3 * i], f1 = factors[3 * i + 1], f2 = factors[3 * i + 2];
                // Each edge factor averages the two corners at the ends of the edge opposite one
                // corner. For example, factors 1, 0.5, 0.5 with tessAmount 4 give t = 4, 2, 2,
                // edges 2, 3, 3 and an inside factor of about 2.67.
                float t0 = f0 * tessAmount, t1 = f1 * tessAmount, t2 = f2 * tessAmount;
                tess.TessellateTri((t1 + t2) * 0.5f, (t0 + t2) * 0.5f, (t0 + t1) * 0.5f,
                    (t0 + t1 + t2) * 0.333333f);
            }
            else tess.TessellateTri(1f, 1f, 1f, 1f);
            int n = tess.NumPoints;
            float[] du = new float[n], dv = new float[n], dy = new float[n];
            for (int p = 0; p < n; p++)
            {
                float uu = tess.U[p], vv = tess.V[p], ww = 1f - uu - vv;
                du[p] = uu;
                dv[p] = vv;
                // Same weighting as the sheet's Domain: uu weights P0 and vv weights P1.
                Vector3 o = c.P1 * vv + c.P0 * uu + c.P2 * ww;
                dy[p] = Offset(o, hmInv.MultiplyPoint3x4(o).y,
                    c.C1 * vv + c.C0 * uu + c.C2 * ww,
                    c.UV1 * vv + c.UV0 * uu + c.UV2 * ww,
                    Sample(mask, c.UV1 * vv + c.UV0 * uu + c.UV2 * ww),
                    camPos, water, tessOn);
            }
            // Copied because the next TessellateTri call reuses tess's arrays.
            int[] idx = new int[tess.NumIndices];
            System.Array.Copy(tess.Index, idx, tess.NumIndices);
            per[i] = (du, dv, dy, idx, tess.NumIndices, Bins(du, dv, idx, tess.NumIndices));
        }
        for (int i = 0; i < s.Verts.Length; i++)
        {
            var p = per[s.Tri[i]];
            float excursion = Interpolate(p.U, p.V, p.Dy, p.Idx, p.N, p.Bins, s.Domain[i]);
            // Example: Base y 5, lift (0,1,0), excursion 0.12, Normal up and Lift 0.02 give y
            // 5.14.
            s.Buf[s.Verts[i]] = s.Base[i] + lift * excursion + s.Normal[i] * s.Lift;
        }
        s.Mesh.vertices = s.Buf;
        // Bounds are recomputed so culling follows the moved vertices.
        s.Mesh.RecalculateBounds();
    }

    /// <summary>Per-corner tessellation factor from the camera distance.</summary>
    private static float Factor(Vector3 corner, Vector3 cam)
    {
        // Example: 10 m gives 1 and 30 m gives 0.5. From about 49.6 m the result is clamped to
        // 0.01.
        float d = Vector3.Distance(corner, cam) - 10f;
        return Mathf.Min(Mathf.Max(-d * (1f / 40f) + 1f, 0.01f), 1f);
    }

    private static Color Sample(Texture2D mask, Vector2 uv)
    {
        // With no usable mask, opaque black makes the paint terms vanish. It also leaves mask
        // alpha at 1 in the stone term.
        if (!mask || !mask.isReadable) return new Color(0f, 0f, 0f, 1f);
        int w = mask.width, h = mask.height;
        Color Texel(int x, int y)
        {
            // Coordinates are clamped, so samples at the texture border repeat the edge texels.
            Color raw = mask.GetPixel(Mathf.Clamp(x, 0, w - 1), Mathf.Clamp(y, 0, h - 1));
            Color lin = raw.linear;
            // Only rgb is converted to linear; alpha stays as stored.
            lin.a = raw.a;
            return lin;
        }
        // Texel centres sit at half-pixel offsets. With w = 4 and uv.x = 0.5, px = 1.5, so texels
        // 1 and 2 are blended equally.
        float px = uv.x * w - 0.5f, py = uv.y * h - 0.5f;
        int x0 = Mathf.FloorToInt(px), y0 = Mathf.FloorToInt(py);
        float fx = px - x0, fy = py - y0;
        return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx),
            Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
    }

    private static float Sat(float x) => Mathf.Clamp01(x);

    /// <summary>
    /// Height offset at a tessellated point: displacement from the vertex
    /// colour's slope, stone and shore weights and the paint mask, a wave
    /// pattern when tessellation is on (except at the heightmap's uv border),
    /// and a distance fade from 100 m that pushes the height up above the
    /// water level and down below it.
    /// </summary>
    private static float Offset(Vector3 world, float localY, Color c, Vector2 uv, Color m, Vector3 cam, float water, bool tessOn)
    {
        // Each weight is 1 when the colour matches its pattern exactly: slope (0,1,0,0), stone
        // (1,0,0,1), shore (0,0,1,1). It falls with the largest channel deviation and is 0 once
        // any channel is off by 1.
        float slope = Mathf.Max(1f - Mathf.Max(Mathf.Max(Mathf.Abs(c.r), Mathf.Abs(c.g - 1f)), Mathf.Max(Mathf.Abs(c.b), Mathf.Abs(c.a))), 0f);
        float stone = Mathf.Max(1f - Mathf.Max(Mathf.Max(Mathf.Abs(c.g), Mathf.Abs(c.r - 1f)), Mathf.Max(Mathf.Abs(c.b), Mathf.Abs(c.a - 1f))), 0f);
        float shore = Mathf.Max(1f - Mathf.Max(Mathf.Max(Mathf.Abs(c.r), Mathf.Abs(c.g)), Mathf.Max(Mathf.Abs(c.b - 1f), Mathf.Abs(c.a - 1f))), 0f);
        // Mask blue counts ten times and red plus green once; a sum of 1 or more removes the paint
        // term.
        float paint = slope * (1f - Sat(m.b * 10f + (m.r + m.g)));
        float displacement = paint * 0.1f + stone * 0.1f + stone * m.a * 0.8f;
        if (tessOn)
        {
            // Points within 1e-3 of the uv border get no wave term, so neighbouring heightmaps
            // meet without it.
            bool flat = uv.x < 1e-3f || uv.y < 1e-3f || uv.x > 1f - 1e-3f || uv.y > 1f - 1e-3f;
            float shorelineIndent = (0.25f - 0.15f * Sat(m.b * 10f + m.r * 4f)) * (1f - shore) * Mathf.Min(1f, 1f - paint);
            float tex = Mathf.Sin(1.4f * world.x) * Mathf.Cos(1.5f * world.z)
                      * Mathf.Sin(2.235f * world.x) * Mathf.Cos(2.435f * world.z);
            if (!flat) displacement += tex * shorelineIndent;
        }
        float dist = new Vector2(world.x - cam.x, world.z - cam.z).magnitude;
        // The fade is 0 up to 100 m horizontally and reaches 1 at 300 m, shaped by smoothstep. At
        // 200 m, t = 0.5 stays 0.5 after the curve.
        float t = Mathf.Clamp((dist - 100f) * 0.005f, 0f, 1f);
        t = t * t * (3f - 2f * t);
        // Heights above the water level are pushed up and others down. The conditional is
        // evaluated before the addition.
        displacement += localY + displacement > water ? t : -t;
        return displacement;
    }

    private static float Flat(Vector3 p, Vector3 cam)
    {
        // Horizontal distance: the height difference is ignored.
        return new Vector2(p.x - cam.x, p.z - cam.z).magnitude;
    }

    private static bool Same(float[] a, float[] b)
    {
        // No previous factors, or a different triangle count, counts as changed; otherwise
        // equality is exact.
        if (b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>Bins every tessellated triangle by its barycentric bounding box.</summary>
    private static List<int>[] Bins(float[] u, float[] v, int[] idx, int n)
    {
        // Bins stay null until a triangle lands in them. Stored values are starting offsets into
        // idx, each a multiple of 3.
        var bins = new List<int>[BinN * BinN];
        for (int i = 0; i + 2 < n; i += 3)
        {
            int ia = idx[i], ib = idx[i + 1], ic = idx[i + 2];
            // The 1e-5 padding also files a triangle in bins it only touches at an edge, so a
            // point on a bin boundary still finds it.
            float umn = Mathf.Min(u[ia], Mathf.Min(u[ib], u[ic])) - 1e-5f;
            float umx = Mathf.Max(u[ia], Mathf.Max(u[ib], u[ic])) + 1e-5f;
            float vmn = Mathf.Min(v[ia], Mathf.Min(v[ib], v[ic])) - 1e-5f;
            float vmx = Mathf.Max(v[ia], Mathf.Max(v[ib], v[ic])) + 1e-5f;
            // The clamp keeps u or v of exactly 1 in the last bin.
            int bu0 = Mathf.Clamp((int)(umn * BinN), 0, BinN - 1), bu1 = Mathf.Clamp((int)(umx * BinN), 0, BinN - 1);
            int bv0 = Mathf.Clamp((int)(vmn * BinN), 0, BinN - 1), bv1 = Mathf.Clamp((int)(vmx * BinN), 0, BinN - 1);
            for (int bv = bv0; bv <= bv1; bv++)
                for (int bu = bu0; bu <= bu1; bu++)
                    (bins[bv * BinN + bu] ??= new List<int>()).Add(i);
        }
        return bins;
    }

    /// <summary>
    /// Interpolates the offset at a barycentric point from the first binned
    /// triangle that contains it; falls back to the full scan otherwise.
    /// </summary>
    private static float Interpolate(float[] u, float[] v, float[] dy, int[] idx, int n, List<int>[] bins, Vector2 p)
    {
        // Points outside [0,1), including a coordinate of exactly 1, and points whose bin is empty
        // or has no triangle containing them fall through to the full scan.
        int binU = (int)Mathf.Floor(p.x * BinN), binV = (int)Mathf.Floor(p.y * BinN);
        if (binU >= 0 && binV >= 0 && binU < BinN && binV < BinN)
        {
            List<int> bin = bins[binV * BinN + binU];
            if (bin != null)
            {
                foreach (int i in bin)
                {
                    int ia = idx[i], ib = idx[i + 1], ic = idx[i + 2];
                    float au = u[ia], av = v[ia], bu = u[ib], bv = v[ib], cu = u[ic], cv = v[ic];
                    float denom = (bv - cv) * (au - cu) + (cu - bu) * (av - cv);
                    // Triangles of near-zero area are skipped to avoid dividing by zero.
                    if (Mathf.Abs(denom) < 1e-12f) continue;
                    // bA and bB are the weights of the first and second index; points on an edge
                    // count as inside.
                    float bA = ((bv - cv) * (p.x - cu) + (cu - bu) * (p.y - cv)) / denom;
                    float bB = ((cv - av) * (p.x - cu) + (au - cu) * (p.y - cv)) / denom;
                    float bC = 1f - bA - bB;
                    if (Mathf.Min(bA, Mathf.Min(bB, bC)) >= 0f) return bA * dy[ia] + bB * dy[ib] + bC * dy[ic];
                }
            }
        }
        return Interpolate(u, v, dy, idx, n, p);
    }

    /// <summary>Scans all triangles, using the one the point lies least outside of.</summary>
    private static float Interpolate(float[] u, float[] v, float[] dy, int[] idx, int n, Vector2 p)
    {
        // Keeps the triangle with the largest minimum weight and returns at the first one that
        // contains the point. Otherwise it extrapolates from the triangle the point is least
        // outside of, and returns 0 when every triangle is degenerate or there are none.
        float best = float.NegativeInfinity;
        float fallback = 0f;
        for (int i = 0; i + 2 < n; i += 3)
        {
            int ia = idx[i], ib = idx[i + 1], ic = idx[i + 2];
            float au = u[ia], av = v[ia], bu = u[ib], bv = v[ib], cu = u[ic], cv = v[ic];
            float denom = (bv - cv) * (au - cu) + (cu - bu) * (av - cv);
            if (Mathf.Abs(denom) < 1e-12f) continue;
            float bA = ((bv - cv) * (p.x - cu) + (cu - bu) * (p.y - cv)) / denom;
            float bB = ((cv - av) * (p.x - cu) + (au - cu) * (p.y - cv)) / denom;
            float bC = 1f - bA - bB;
            float mn = Mathf.Min(bA, Mathf.Min(bB, bC));
            if (mn <= best) continue;
            best = mn;
            fallback = bA * dy[ia] + bB * dy[ib] + bC * dy[ic];
            if (best >= 0f) return fallback;
        }
        return fallback;
    }
}
