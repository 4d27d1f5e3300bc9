// Stand-in for the Unity engine's physics queries: rays and sphere overlaps against box and mesh
// colliders, by layer mask, with triggers skipped when asked.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal virtual (Vector3 a, Vector3 b, Vector3 c)[] Triangles() => new (Vector3, Vector3, Vector3)[0];
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override (Vector3, Vector3, Vector3)[] Triangles()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = m.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            int[] t = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            var tris = new (Vector3, Vector3, Vector3)[12];
            for (int i = 0; i < 12; i++) tris[i] = (v[t[3 * i]], v[t[3 * i + 1]], v[t[3 * i + 2]]);
            return tris;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override (Vector3, Vector3, Vector3)[] Triangles()
        {
            if (!sharedMesh) return new (Vector3, Vector3, Vector3)[0];
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.vertices.Select(m.MultiplyPoint3x4).ToArray();
            int[] t = sharedMesh.triangles;
            var tris = new (Vector3, Vector3, Vector3)[t.Length / 3];
            for (int i = 0; i < tris.Length; i++) tris[i] = (v[t[3 * i]], v[t[3 * i + 1]], v[t[3 * i + 2]]);
            return tris;
        }
    }

    public sealed class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & mask) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        /// <summary>
        /// A hit counts from either side of a triangle here. So a ray that starts inside a box
        /// collider reports the inner face it leaves through, unlike Unity, which does not detect a
        /// collider that contains the ray's origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            foreach (Collider c in Candidates(layerMask, q))
                foreach (var (a, b, e) in c.Triangles())
                    if (Ray(origin, dir, a, b, e, out float d) && d <= best)
                    {
                        best = d;
                        Vector3 n = Vector3.Cross(b - a, e - a).normalized;
                        if (Vector3.Dot(n, dir) > 0) n = -n;
                        hit = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c };
                    }
            return hit.collider;
        }

        /// <summary>
        /// Only the colliders' surface triangles are tested here. So a sphere that lies wholly
        /// inside a box collider without touching its faces is not returned, unlike Unity, which
        /// treats a box as a solid volume and returns it.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 center, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.Triangles().Any(t => (Closest(center, t.a, t.b, t.c) - center).sqrMagnitude <= radius * radius)).ToArray();

        private static bool Ray(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a, h = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, h);
            if (MathF.Abs(det) < 1e-9f) return false;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, h) / det;
            if (u < 0 || u > 1) return false;
            Vector3 qv = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, qv) / det;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, qv) / det;
            return t >= 0;
        }

        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }
}
