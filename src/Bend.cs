using System.Collections.Generic;
using UnityEngine;

namespace PotatoPainter;

// When the plant a paint is sitting on sways in the wind, the etched figure has to move with it. The mesh the paint is made from is displaced on the CPU, following the host vertices the way the sway shader moves them.
internal static class Bend
{
    internal sealed class Bender
    {
        internal Mesh Mesh;
        // The thing that sways, its vertices in its own space and, when the shader height-masks by them, its second uvs.
        internal Renderer Host;
        internal Renderer Paint;
        internal Material HostMat;
        internal Vector3[] HostLocal; internal Vector2[] HostUV2;

        // Per paint vertex, the three host vertices the paint sits on and where on that triangle it sits.
        internal int[] Corners; internal Vector3[] Bary; internal bool[] Ok;
        // How far off that triangle the paint floats.
        internal float LiftLocal;
        // The paint's vertices as they were, and scratch for this frame's.
        internal Vector3[] Buf; internal Vector3[] Nrm; internal Vector3[] Bent; internal int[] BentFrame;
    }

    internal static readonly List<Bender> All = new();
    private static readonly int Wind1 = Shader.PropertyToID("_GlobalWind1"), Wind2 = Shader.PropertyToID("_GlobalWind2"), WindAlpha = Shader.PropertyToID("_GlobalWindAlpha");

    internal static bool Sways(Material m)
    {
        // A material counts as swaying when any of its sway, ripple or push distances is nonzero;
        // with all three at zero the shader leaves its vertices where they are.
        return m && m.shader && m.shader.name == "Custom/Vegetation" && (m.GetFloat("_SwayDistance") != 0 || m.GetFloat("_RippleDistance") != 0 || m.GetFloat("_PushDistance") != 0);
    }

    // A vertex taken where the shader has taken it, for the wind flowing at time t between frames w1 and w2 blended by alpha.
    private static Vector3 Bent(Vector3 v, float uv2y, Material m, Matrix4x4 l2w, Matrix4x4 w2l, float t, Vector4 w1, Vector4 w2, float alpha)
    {
        float H = m.GetFloat("_Height");
        float speed = m.GetFloat("_SwaySpeed"), dist = m.GetFloat("_SwayDistance");
        bool uv2 = m.HasProperty("_UV2Height") && m.GetFloat("_UV2Height") != 0;
        // The height fraction runs from 0 at the base to 1 at the top, by the second uv's y or by
        // y over _Height; with neither, it is 0 and the vertex does not sway.
        float t2 = Mathf.Clamp01(uv2 ? uv2y : H != 0 ? v.y / H : 0);
        // Sway grows with the square of height, so a vertex halfway up gets a quarter of the full
        // sway.
        float h2 = t2 * t2;

        // The sway, once for each of the two wind frames and blended by alpha.
        float objX = l2w.m03, objZ = l2w.m23;
        Vector3 Block(Vector4 W)
        {
            float a = (W.w * 0.5f + 0.5f) * speed;
            // The host's world x and z offset the phase, so plants standing apart do not sway in
            // step.
            float f = t * a + objX, g = a * t * 0.61234f + objZ;
            // The wind direction is in world space; MultiplyVector brings it into host space
            // without the host's translation.
            return w2l.MultiplyVector(new Vector3(W.x, W.y, W.z)) * (dist * W.w * h2 * (Mathf.Sin(g) * Mathf.Sin(f) + 0.5f));
        }
        Vector3 s = Block(w1), r = Block(w2), sway = s + (r - s) * alpha;

        // The swayed point is put back at its own distance from the origin, then the ripple is added.
        float rad = v.magnitude;
        Vector3 flat = v + sway;
        // A point at the origin that the sway leaves there cannot be normalized, so it is kept as
        // it was.
        return (flat.sqrMagnitude > 1e-12f ? flat.normalized * rad : v) + Flutter(v, t2, uv2, m, t, w1, w2, alpha);
    }

    // The foliage flutter, once for each of the two wind frames and blended by alpha.
    private static Vector3 Flutter(Vector3 v, float h, bool useUV2, Material m, float t, Vector4 w1, Vector4 w2, float alpha)
    {
        float rd = m.HasProperty("_RippleDistance") ? m.GetFloat("_RippleDistance") : 0;
        if (rd == 0) return Vector3.zero;
        float w = Weight(v, m);
        if (w == 0) return Vector3.zero;
        float rs = m.GetFloat("_RippleSpeed");
        Vector3 Block(Vector4 W)
        {
            float f = t * (W.w * 0.5f + 0.5f) * rs;
            float n = Mathf.Sin(0.61234f * f + v.x * 10 + v.y * 10);
            // Only a height-masked material scales the ripple by height; otherwise every vertex
            // past the dead zone gets all of it.
            float ripple = rd * w * W.w * (useUV2 ? h : 1);
            return new Vector3(n * Mathf.Sin(f + v.x * 10 + v.y * 10) * 0.1f, Mathf.Sin(f + v.z * 10 + v.x * 10) * 0.05f, n * Mathf.Sin(f + v.z * 10 + v.y * 10) * 0.1f) * ripple;
        }
        Vector3 a = Block(w1), b = Block(w2);
        return a + (b - a) * alpha;
    }

    // How much of the ripple a vertex gets, by its distance from the vertical axis between the dead zone's bounds.
    internal static float Weight(Vector3 v, Material m)
    {
        if (!m || !m.HasProperty("_RippleDistance") || m.GetFloat("_RippleDistance") == 0) return 0;
        float dMin = m.GetFloat("_RippleDeadzoneMin"), dMax = m.GetFloat("_RippleDeadzoneMax");
        float L = Mathf.Sqrt(v.x * v.x + v.z * v.z);
        // With bounds 0.5 and 1.5, a vertex 1 from the axis gets half the ripple. When the upper
        // bound is not above the lower, the weight is all or nothing past the lower bound.
        return dMax > dMin ? Mathf.Clamp01((L - dMin) / (dMax - dMin)) : L > dMin ? 1 : 0;
    }

    internal static void Update()
    {
        if (All.Count == 0) return;
        float t = Time.timeSinceLevelLoad / 20;
        Vector4 w1 = Shader.GetGlobalVector(Wind1), w2 = Shader.GetGlobalVector(Wind2);
        float alpha = Shader.GetGlobalFloat(WindAlpha);
        int frame = Time.frameCount;

        // Benders whose paint or host was destroyed are dropped before the loop, since the list
        // cannot change while it is walked.
        All.RemoveAll(b => !b.Paint || !b.Host);
        foreach (Bender b in All)
        {
            // A paint out of view keeps the shape it was last given.
            if (!b.Paint.isVisible) continue;
            Matrix4x4 l2w = b.Host.transform.localToWorldMatrix, w2l = b.Host.transform.worldToLocalMatrix;
            // A host vertex is bent once per frame and reused by every paint vertex that stands on it.
            Vector3 Corner(int idx)
            {
                if (b.BentFrame[idx] != frame)
                {
                    b.Bent[idx] = Bent(b.HostLocal[idx], b.HostUV2 != null ? b.HostUV2[idx].y : 0, b.HostMat, l2w, w2l, t, w1, w2, alpha);
                    b.BentFrame[idx] = frame;
                }
                return b.Bent[idx];
            }
            for (int i = 0; i < b.Ok.Length; i++)
            {
                // A vertex with no triangle under it keeps whatever Buf already holds for it.
                if (!b.Ok[i]) continue;
                Vector3 a = Corner(b.Corners[3 * i]), e = Corner(b.Corners[3 * i + 1]), c = Corner(b.Corners[3 * i + 2]);
                // The bent triangle's normal is turned to the side of the paint's own normal, so
                // the lift stays on the etched side whichever way the corners wind.
                Vector3 n = Vector3.Cross(e - a, c - a).normalized;
                if (Vector3.Dot(n, b.Nrm[i]) < 0) n = -n;
                b.Buf[i] = a * b.Bary[i].x + e * b.Bary[i].y + c * b.Bary[i].z + n * b.LiftLocal;
            }
            // The bounds follow the bent vertices so the paint is culled where it now is.
            b.Mesh.vertices = b.Buf; b.Mesh.RecalculateBounds();
        }
    }
}
