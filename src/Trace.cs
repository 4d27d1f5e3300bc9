/*
 * Finds the triangles under an aimed brush stroke and builds paint meshes that follow them. Aim
 * raycasts with physics, gathers the colliders near the hit into hosts, and places a stroke frame
 * on the nearest rendered triangle. Read turns each host into LOD levels of world-space triangle
 * surfaces. A build is a Job in three phases. Prepare gathers hosts and snapshots transforms on
 * the main thread; Compute casts a square grid of samples down the stroke normal against each host
 * and level, on the caller or on a pool thread through Run. Finish then creates the mesh objects,
 * halos, ground and bender hooks and LOD registrations on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace PotatoPainter;

/// <summary>
/// Finds the surfaces under an aimed stroke and builds paint sheets that follow them, one per
/// host and LOD level.
/// </summary>
internal static class Trace
{
    /// <summary>
    /// Every sheet and halo object is named with this prefix, and Ours tests renderer names against
    /// it so that Read never gathers earlier strokes as surfaces to paint on.
    /// </summary>
    internal const string Prefix = "PotatoPainter ";

    /// <summary>
    /// Shared by the aim raycast, both overlap spheres and the collider fallback in Read, so all of
    /// them see the same set of layers.
    /// </summary>
    internal static readonly int Mask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "piece_nonsolid");

    /// <summary>
    /// A triangle soup in world space: T holds vertex indices in threes into V, and triangle number
    /// k spans T[3k..3k+2]. Near builds filtered copies that share V and UV2 with the surface they
    /// came from.
    /// </summary>
    internal sealed class Surface
    {
        /// <summary>
        /// Near hands this same array to its filtered copies, so changing it after gathering would
        /// change every copy too.
        /// </summary>
        internal Vector3[] V;
        /// <summary>
        /// A renderer surface without rippling materials keeps the mesh's own vertex numbering
        /// here, which Finish relies on when it hands Corners to a bender that indexes the host
        /// mesh's vertices.
        /// </summary>
        internal int[] T;
        internal Renderer R;               // null for collider geometry
        /// <summary>
        /// Indexed by triangle number, not by T position; Near compacts it together with T so the
        /// two stay aligned. Ground surfaces leave it null, and collider surfaces fill it with
        /// nulls.
        /// </summary>
        internal Material[] TriMat;
        /// <summary>
        /// Per-vertex second UV set, or null when the mesh has none or its length does not match
        /// the vertex count; Cast interpolates it at the hit point.
        /// </summary>
        internal Vector2[] UV2;
        /// <summary>
        /// Snapshotted in Job.Prepare, and only for surfaces that have a renderer; the normal
        /// matrix is the transposed localToWorld, which is the inverse transpose of worldToLocal,
        /// so normals stay perpendicular under non-uniform scale.
        /// </summary>
        internal Matrix4x4 RToLocal;
        internal Matrix4x4 RNormalToLocal;
        internal bool Vpo;                 // the renderer uses a VPO/ shader
    }

    /// <summary>One LOD level of a host, with the world-space surfaces of its renderers.</summary>
    private sealed class Level
    {
        /// <summary>
        /// Null for levels that do not come from an LODGroup: ground patches, plain renderer sets
        /// and the collider fallback.
        /// </summary>
        internal LODGroup Group;
        /// <summary>
        /// The position in the group's GetLODs array; it is kept even when earlier levels were
        /// skipped as empty, so Finish can register renderers in the right slot.
        /// </summary>
        internal int Index;
        internal Transform Parent;         // live, read when the sheet is built
        internal bool Active;              // drawing now
        /// <summary>
        /// Captured in Prepare so that Finish can tell a parent that has been destroyed since then
        /// (HasParent set, Parent now false) from a level that never had one.
        /// </summary>
        internal bool HasParent;
        /// <summary>
        /// Parent's matrices, read on the main thread in Prepare and used by Finish to move
        /// world-space sheet vertices into the parent's space.
        /// </summary>
        internal Matrix4x4 ToLocal;
        internal Matrix4x4 NormalToLocal;
        internal readonly List<Surface> Surfaces = new List<Surface>();
    }

    /// <summary>
    /// Everything gathered under one root transform as chosen by RootOf; Reference holds the active
    /// LOD0 surfaces, or the single level when there is no LODGroup.
    /// </summary>
    private sealed class Host
    {
        internal Transform Root;
        internal readonly List<Level> Levels = new List<Level>();
        internal readonly List<Surface> Reference = new List<Surface>();   // used for aiming and ownership
    }

    /// <summary>
    /// Carried through Gather for one search; seen stops a root from being read twice when several
    /// colliders in the sphere belong to it.
    /// </summary>
    private struct HostScan
    {
        public HashSet<Transform> seen;
        public List<Host> hosts;
    }

    /// <summary>
    /// When On, Cast picks the hit closest to this plane within Band instead of the hit nearest
    /// along the ray; strokes on vegetation-shaded triangles use this mode.
    /// </summary>
    private struct Plane
    {
        internal bool On;
        internal Vector3 Point;
        internal Vector3 Normal;
        internal float Band;
    }

    /// <summary>
    /// The frame number of the last finish slot handed out; starting at -1 lets the first request
    /// succeed.
    /// </summary>
    private static int finishFrame = -1;

    /// <summary>Casts from the eye and, on a hit, places a stroke frame on the surface found.</summary>
    internal static bool Aim(Vector3 eye, Vector3 dir, float max, float size, Vector3 cameraRight, float turn, out Frame frame)
    {
        // Every early return leaves the frame at its default values.
        frame = default;
        // The physics hit only locates a collider and a distance; the stroke is placed on rendered
        // triangles by the cast further down.
        if (!Physics.Raycast(eye, dir, out var rayHit, max, Mask, QueryTriggerInteraction.Ignore)) return false;
        // The hit collider is gathered first, then every collider in a sphere of radius size × 0.8
        // + 0.1 around the hit point, e.g. 0.9 for a stroke of size 1.
        var hosts = Hosts(rayHit.point, size, rayHit.collider);
        if (hosts.Count == 0) return false;

        // Casts from the eye against the reference surfaces of all hosts, up to 1.5 beyond the
        // collider hit so triangles lying a little behind the collider are still reached. With the
        // default plane, which is off, the nearest hit wins.
        if (!Cast(hosts.SelectMany(h => h.Reference).ToList(), eye, dir, rayHit.distance + 1.5f, default,
            out var point, out var normal, out var surface, out var tri, out _))
            return false;

        // Ground surfaces carry no TriMat, so on ground the material is null and Tree stays false.
        var mat = surface.TriMat != null ? surface.TriMat[tri] : null;
        frame.Center = point;
        frame.Normal = normal;
        // The Tree flag switches Prepare and Compute to plane-guided casts around the stroke
        // centre.
        frame.Tree = mat && mat.shader && mat.shader.name == "Custom/Vegetation";

        // A tangent that stays horizontal: cross(up, normal). When the normal is within about 5.7°
        // of vertical its squared length drops below 0.01 and the camera's right is used; a flat
        // floor with normal = up gives the zero vector and takes that fallback.
        var right = Vector3.Cross(Vector3.up, normal);
        if (right.sqrMagnitude < 0.01f) right = cameraRight;
        right = Vector3.ProjectOnPlane(right, normal).normalized;
        // Flipping right towards the camera's right keeps the stroke from appearing mirrored when
        // the surface faces away from the default tangent.
        if (Vector3.Dot(right, cameraRight) < 0f) right = -right;
        frame.Up = Vector3.Cross(right, normal);
        // Turn is in degrees, as Quaternion.AngleAxis takes it, and rotates the stroke's up
        // direction about the surface normal.
        if (turn != 0f) frame.Up = Quaternion.AngleAxis(turn, normal) * frame.Up;
        return true;
    }

    /// <summary>Runs all three phases of a job at once on the calling thread.</summary>
    internal static Built Build(Frame f, float size, float lift, Material material, Material halo,
        Color col, Color glow, bool preview, string name)
    {
        // The synchronous path: all three phases run here in order, with the same result Run
        // followed by Finish would give.
        var job = Job.Prepare(f, size, lift, material, halo, col, glow, preview, name);
        // Prepare marks a job Done when there are no hosts or no material; Compute is then skipped
        // and Finish returns the partly filled Built.
        if (!job.Done) job.Compute();
        return job.Finish();
    }

    /// <summary>Runs a job's computation on the thread pool; Ready is set when it ends.</summary>
    internal static void Run(Job j)
    {
        // A Done job has nothing to compute, so it is marked Ready at once instead of being
        // queued.
        if (j.Done) { j.Ready = true; return; }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // An exception is stored for Finish to log instead of escaping on the pool thread;
            // Ready is set in finally, so a poller waiting on it is released whether Compute
            // succeeds or fails.
            try { j.Compute(); }
            catch (Exception e) { j.Error = e; }
            finally { j.Ready = true; }
        });
    }

    /// <summary>Allows at most one finish per frame.</summary>
    internal static bool TakeFinishSlot()
    {
        // A second request within the same Time.frameCount is refused, so callers can spread
        // several Finish calls over separate frames.
        if (finishFrame == Time.frameCount) return false;
        finishFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Instance IDs of the roots of every non-character collider in the same sphere Hosts uses.
    /// Unlike Hosts, it also counts roots that yield no paintable surfaces.
    /// </summary>
    internal static HashSet<int> HostIds(Vector3 center, float size)
    {
        var ids = new HashSet<int>();
        foreach (var c in Physics.OverlapSphere(center, size * 0.8f + 0.1f, Mask, QueryTriggerInteraction.Ignore))
        {
            if (c.GetComponentInParent<Character>()) continue;
            var root = RootOf(c);
            if (root) ids.Add(root.GetInstanceID());
        }
        return ids;
    }

    /// <summary>
    /// Returns hosts in gathering order; with a null first collider, as in Prepare, Gather returns
    /// at once and only the sphere contributes.
    /// </summary>
    private static List<Host> Hosts(Vector3 center, float size, Collider first)
    {
        var scan = new HostScan { hosts = new List<Host>(), seen = new HashSet<Transform>() };
        Gather(first, ref scan);
        foreach (var c in Physics.OverlapSphere(center, size * 0.8f + 0.1f, Mask, QueryTriggerInteraction.Ignore))
            Gather(c, ref scan);
        return scan.hosts;
    }

    /// <summary>
    /// Prepare(), Compute() and Finish() are the three phases of a build. Prepare and Finish run
    /// on the main thread; Compute only reads the gathered surfaces and may run on a worker.
    /// A job with nothing to compute is flagged Done.
    /// </summary>
    internal sealed class Job
    {
        /// <summary>
        /// Inputs copied in Prepare; Compute and Finish read them from here rather than from the
        /// caller.
        /// </summary>
        internal Frame F;
        internal float Size, Lift;
        internal Material Material, Halo;
        internal Color Col, Glow;
        internal bool Preview;
        internal string Name;

        /// <summary>
        /// Set by Prepare; Run, Build and Finish all skip the computation when it is set.
        /// </summary>
        internal bool Done;                // nothing to compute
        internal volatile bool Ready;      // computation finished, success or not
        internal Exception Error;

        /// <summary>
        /// Prepare fills Hosts and CenterHost, and Finish adds objects, renderers, benders and
        /// registrations; a Done or failed job returns it with only the Prepare fields.
        /// </summary>
        internal Built Built = new Built();
        /// <summary>
        /// Indexed in step with nearRef and with Sheet.HostIndex, so the order Hosts returned must
        /// stay unchanged after Prepare.
        /// </summary>
        private List<Host> hosts;
        private List<Surface>[] nearRef;     // per host, reference surfaces near the stroke
        // One per host and LOD level that produced triangles.
        private readonly List<Sheet> sheets = new List<Sheet>();

        internal static Job Prepare(Frame f, float size, float lift, Material material, Material halo,
            Color col, Color glow, bool preview, string name)
        {
            var j = new Job { F = f, Size = size, Lift = lift, Material = material, Halo = halo,
                Col = col, Glow = glow, Preview = preview, Name = name };

            // Hosts are gathered around the stroke centre, not the original ray hit, so a stroke
            // placed by Aim and then built sees the colliders near where it landed.
            j.hosts = Hosts(f.Center, size, null);
            // Host IDs are recorded before the early exit, so even a Done job reports which roots
            // lay under the stroke.
            j.Built.Hosts.UnionWith(HostIds(f.Center, size));
            if (j.hosts.Count == 0 || !material) { j.Done = true; return j; }

            // Transforms and materials are read here, on the main thread, for the later phases.
            foreach (var h in j.hosts)
                foreach (var l in h.Levels)
                {
                    // Unity's object-to-bool conversion treats a destroyed transform as false, so
                    // a level whose parent died before Prepare never counts as parented.
                    l.HasParent = l.Parent;
                    if (l.HasParent) { l.ToLocal = l.Parent.worldToLocalMatrix; l.NormalToLocal = l.Parent.localToWorldMatrix.transpose; }
                    foreach (var s in l.Surfaces)
                        if (s.R)
                        {
                            s.RToLocal = s.R.transform.worldToLocalMatrix;
                            s.RNormalToLocal = s.R.transform.localToWorldMatrix.transpose;
                            // Materials, shader names and transforms are read here because they
                            // must be read on the main thread; Compute and Finish use only these
                            // copies.
                            s.Vpo = s.R.sharedMaterials.Any(m => m && m.shader && m.shader.name.StartsWith("VPO/", StringComparison.Ordinal));
                        }
                }

            var n = f.Normal;
            // g0 is both the height above the stroke plane at which each cast starts and half its
            // length, so casts reach g0 below the plane. For size 1, g0 is 0.5 and the radius is
            // 1.25.
            var g0 = 0.25f + size * 0.25f;
            // Half the grid diagonal is about 0.71 × size, so size × 0.75 plus the cast height
            // keeps every triangle a corner cast could reach within the Near filter.
            var radius = size * 0.75f + g0;

            // For vegetation the band is size × 0.35 + 0.05, e.g. 0.4 for size 1: hits farther
            // than that from the stroke plane are ignored.
            Plane plane = f.Tree ? new Plane { On = true, Point = f.Center, Normal = n, Band = size * 0.35f + 0.05f } : default;
            // Only triangles within the radius are kept, which shortens every later cast against
            // the reference surfaces.
            j.nearRef = j.hosts.Select(h => Near(h.Reference, f.Center, radius)).ToArray();

            // CenterHost becomes the host whose near reference is hit closest by a single cast
            // down through the stroke centre, and stays null when no host is hit.
            var best = float.MaxValue;
            for (var k = 0; k < j.hosts.Count; k++)
                if (Cast(j.nearRef[k], f.Center + n * g0, -n, g0 * 2f, plane,
                    out var hit, out _, out _, out _, out _)
                    && Vector3.Distance(f.Center + n * g0, hit) < best)
                { best = Vector3.Distance(f.Center + n * g0, hit); j.Built.CenterHost = j.hosts[k].Root; }
            return j;
        }

        /// <summary>Samples the stroke grid against every host and level and builds the sheet
        /// triangles. Reads gathered surfaces only, so it may run off the main thread.</summary>
        internal void Compute()
        {
            var f = F;
            var size = Size; var lift = Lift; var preview = Preview;
            var n = f.Normal;
            var up = f.Up;
            // Side completes the frame, so the grid spans side × up, and casts run along -n.
            var side = Vector3.Cross(n, up);
            Plane plane = f.Tree ? new Plane { On = true, Point = f.Center, Normal = n, Band = size * 0.35f + 0.05f } : default;
            // About one sample per 0.03 units, held between 16 and 96 segments: size 1 gives 33,
            // size 0.3 gives 16, and size 5 gives 96.
            var segments = Mathf.Clamp(Mathf.RoundToInt(size / 0.03f), 16, 96);
            // With 33 segments the grid has 34 × 34 = 1156 samples.
            var vertexGrid = (segments + 1) * (segments + 1);
            var g0 = 0.25f + size * 0.25f;
            var radius = size * 0.75f + g0;

            // Row i runs along up and column t along side, stored row-major as i × (segments + 1)
            // + t; every start point is raised g0 along the normal.
            var sp = new Vector3[vertexGrid];
            for (var i = 0; i <= segments; i++)
                for (var t = 0; t <= segments; t++)
                {
                    var u = (float)t / segments;
                    var v = (float)i / segments;
                    var id = i * (segments + 1) + t;
                    sp[id] = f.Center + side * ((u - 0.5f) * size) + up * ((v - 0.5f) * size) + n * g0;
                }

            // Cast indexes are built lazily per surface list and span the grid's corners and centre.
            var queries = new[] { sp[0], sp[segments], sp[vertexGrid - 1 - segments], sp[vertexGrid - 1], f.Center + n * g0 };
            // Index resolution is half the segment count, held between 8 and 48, e.g. 16 for 33
            // segments.
            var cells = Mathf.Clamp(segments / 2, 8, 48);
            // Keyed by list reference, so each distinct list gets one index. Make may return null;
            // that null is stored too, and Cast then tests every triangle. An index is only valid
            // for rays along the normal it was built with, and every cast here runs along -n.
            var indexes = new Dictionary<List<Surface>, CastIndex>();
            CastIndex Ix(List<Surface> list) =>
                list == null || list.Count == 0 ? null
                : indexes.TryGetValue(list, out var ix) ? ix : indexes[list] = CastIndex.Make(list, n, side, queries, cells);

            // Each sample is owned by the host whose reference surface it hits nearest.
            var owner = new int[vertexGrid];
            // -1 marks a sample that hit no host; such samples are skipped in every sheet.
            for (var k = 0; k < vertexGrid; k++) owner[k] = -1;
            // The winning ownership hit for each sample, kept so onOwn hosts can reuse it instead
            // of casting again.
            var op = new Vector3[vertexGrid];
            var on = new Vector3[vertexGrid];
            var os = new Surface[vertexGrid];
            var ot = new int[vertexGrid];
            var ou = new Vector2[vertexGrid];
            // Each sample is cast against every host's near reference; the nearest hit wins, and
            // on an exact tie the earlier host keeps it because the comparison is strict.
            for (var k = 0; k < vertexGrid; k++)
            {
                var best = float.MaxValue;
                for (var h = 0; h < hosts.Count; h++)
                    if (Cast(Ix(nearRef[h]), nearRef[h], sp[k], -n, g0 * 2f, plane, out var hit, out var hn, out var hs, out var ht, out var hu)
                        && Vector3.Distance(sp[k], hit) < best)
                    { best = Vector3.Distance(sp[k], hit); owner[k] = h; op[k] = hit; on[k] = hn; os[k] = hs; ot[k] = ht; ou[k] = hu; }
            }

            // A host whose only active LOD0 is exactly its reference can reuse the ownership hits.
            var onOwn = hosts.Select(h =>
            {
                // Reference is filled with the same Surface objects as the active LOD0 level, so
                // SequenceEqual holds when a single active group or plain level supplied it. With
                // two active LOD groups the count is 2 and the hits are not reused.
                var act = h.Levels.Where(l => l.Active && l.Index == 0).ToList();
                return act.Count == 1 && act[0].Surfaces.SequenceEqual(h.Reference);
            }).ToArray();

            // Samples owned by another host are cast against the matching level of that host,
            // or its highest level with the same activity, or its reference.
            var otherCache = new Dictionary<(int, int, bool), List<Surface>>();
            // Cached per (host, level index, activity), because several levels of the sheet host
            // may ask for the same neighbour set and Near builds a new list on each call.
            List<Surface> Other(int h, Level like) =>
                otherCache.TryGetValue((h, like.Index, like.Active), out var l2) ? l2
                : otherCache[(h, like.Index, like.Active)] =
                    Near((hosts[h].Levels.FirstOrDefault(l => l.Index == like.Index && l.Active == like.Active)
                          ?? hosts[h].Levels.Where(l => l.Active == like.Active).OrderByDescending(l => l.Index).FirstOrDefault())?.Surfaces
                         ?? hosts[h].Reference, f.Center, radius);

            // For each host that owns samples and each of its levels, sample the grid against
            // that level. A preview only uses the active LOD0.
            for (var hh = 0; hh < hosts.Count; hh++)
            {
                // A host that owns no sample gets no sheet at all.
                if (!owner.Contains(hh)) continue;
                foreach (var lv in hosts[hh].Levels)
                {
                    // Previews skip every level except the active LOD0, so only what is drawn now
                    // is traced.
                    if (preview && !(lv.Active && lv.Index == 0)) continue;

                    // Filtered afresh for each level, so each level gets its own cast index.
                    var near = Near(lv.Surfaces, f.Center, radius);

                    // These arrays belong to the sheet built below, and Finish later transforms
                    // Verts and Normals in place.
                    var verts = new Vector3[vertexGrid];
                    var normals = new Vector3[vertexGrid];
                    var ok = new bool[vertexGrid];
                    var uv2 = new Vector2[vertexGrid];
                    var corners = new int[vertexGrid * 3];
                    var bary = new Vector3[vertexGrid];
                    var hostR = new Renderer[vertexGrid];
                    Material hostMat = null;
                    Renderer hostSharedR = null;
                    Surface hostSurface = null;
                    // The triangle under the centre on this level decides the host material and
                    // renderer; surfaces with a null renderer reference, such as ground and
                    // collider surfaces, give neither.
                    if (Cast(Ix(near), near, f.Center + n * g0, -n, g0 * 2f, plane,
                        out var ch, out _, out var cs, out var ct, out _) && !ReferenceEquals(cs.R, null) && cs.TriMat != null)
                    { hostMat = cs.TriMat[ct]; hostSharedR = cs.R; hostSurface = cs; }

                    // Only the active LOD0 can reuse ownership hits, since those were cast against
                    // the reference surfaces.
                    var hostSheetOn = lv.Active && lv.Index == 0;
                    for (var k = 0; k < vertexGrid; k++)
                    {
                        if (owner[k] < 0) continue;
                        bool hit;
                        Vector3 pos, hn;
                        Surface hs;
                        int ht;
                        Vector2 hu;
                        if (hostSheetOn && onOwn[owner[k]])
                        {
                            // The ownership cast already hit this exact surface.
                            hit = true; pos = op[k]; hn = on[k]; hs = os[k]; ht = ot[k]; hu = ou[k];
                        }
                        else
                        {
                            // Samples owned by another host are still positioned, against that
                            // host's matching level. This matters because a cell is kept when its
                            // first corner is owned by this host, yet all four corners must have
                            // hit.
                            var set = owner[k] == hh ? near : Other(owner[k], lv);
                            hit = Cast(Ix(set), set, sp[k], -n, g0 * 2f, plane,
                                out pos, out hn, out hs, out ht, out hu);
                        }
                        if (!hit) continue;
                        // Each vertex is pushed off the surface by lift along the hit normal,
                        // which faces back up the ray.
                        verts[k] = pos + hn * lift;
                        normals[k] = hn;
                        uv2[k] = hu;
                        ok[k] = true;
                        // Kept per sample only to work out AllOnHostR below.
                        hostR[k] = hs.R;
                        // Corners are indices into the hit surface's V, and bary weights the hit
                        // point against those three vertices; Ground and Bender use both to
                        // rebuild the point from their own vertex data.
                        var i0 = hs.T[3 * ht]; var i1 = hs.T[3 * ht + 1]; var i2 = hs.T[3 * ht + 2];
                        corners[3 * k] = i0; corners[3 * k + 1] = i1; corners[3 * k + 2] = i2;
                        bary[k] = Barycentric(pos, hs.V[i0], hs.V[i1], hs.V[i2]);
                    }

                    // A cell is kept only when all four samples hit and no edge stretches past
                    // two and a half grid steps; both windings are emitted.
                    var tri = new List<int>();
                    // The longest allowed cell edge: for size 1 and 33 segments the grid step is
                    // about 0.030, so edges over about 0.076 drop the cell, which cuts sheets
                    // apart across gaps and steps.
                    var maskStep = size / segments * 2.5f;
                    for (var i = 0; i < segments; i++)
                        for (var t = 0; t < segments; t++)
                        {
                            // p0 is the cell's lower-left sample, p1 its right neighbour, p2 the
                            // sample one row up, and p3 the diagonal one.
                            var p0 = i * (segments + 1) + t;
                            var p1 = p0 + 1;
                            var p2 = p0 + segments + 1;
                            var p3 = p2 + 1;
                            // Only the first corner's owner decides which host's sheet gets the
                            // cell, so neighbouring hosts do not draw the same cell twice. The
                            // four edges are checked, but the diagonal is not.
                            if (owner[p0] == hh && ok[p0] && ok[p1] && ok[p2] && ok[p3]
                                && (verts[p0] - verts[p1]).magnitude <= maskStep
                                && (verts[p0] - verts[p2]).magnitude <= maskStep
                                && (verts[p3] - verts[p1]).magnitude <= maskStep
                                && (verts[p3] - verts[p2]).magnitude <= maskStep)
                                tri.AddRange(new[] { p0, p2, p1, p1, p2, p3, p0, p1, p2, p1, p3, p2 });
                        }
                    if (tri.Count == 0) continue;
                    var allOnHostR = true;
                    // True when every hit sample lies on the centre renderer, compared by
                    // reference; Finish bends a sheet with its host only in that case.
                    for (var k = 0; k < vertexGrid && allOnHostR; k++)
                        if (ok[k] && !ReferenceEquals(hostR[k], hostSharedR)) allOnHostR = false;
                    // Owner is the same array in every sheet of this job; the other arrays belong
                    // to this sheet alone.
                    sheets.Add(new Sheet { HostIndex = hh, Lv = lv, Verts = verts, Normals = normals, Bary = bary,
                        Ok = ok, Uv2 = uv2, Corners = corners, Tri = tri.ToArray(), Owner = owner,
                        HostMat = hostMat, HostR = hostSharedR, HostSurface = hostSurface, AllOnHostR = allOnHostR });
                }
            }
        }

        /// <summary>Mesh objects, renderer registration, wind benders. Only ever called on the
        /// main thread.</summary>
        internal Built Finish()
        {
            var b = Built;
            // Done means Prepare found nothing to paint on or had no material; the Built then
            // carries only Hosts and CenterHost.
            if (Done) return b;
            // A failed Compute leaves the sheet list incomplete, so nothing is built and the error
            // is logged.
            if (Error != null) { Plugin.Log.LogWarning($"PotatoPainter: tracing {Name} failed: {Error}"); return b; }

            var size = Size; var lift = Lift; var preview = Preview;
            var material = Material;
            var halo = Halo;
            var col = Col;
            var glow = Glow;
            var name = Name;
            // Recomputed from Size with the same formula as in Compute, so the UV grid has the
            // same shape as the sheet arrays.
            var segments = Mathf.Clamp(Mathf.RoundToInt(size / 0.03f), 16, 96);
            var vertexGrid = (segments + 1) * (segments + 1);
            // Texture coordinates run 0 to 1 across the grid, u along side and v along up, so the
            // stroke's texture spans the full square on every sheet.
            var uvs = new Vector2[vertexGrid];
            for (var i = 0; i <= segments; i++)
                for (var t = 0; t <= segments; t++)
                    uvs[i * (segments + 1) + t] = new Vector2((float)t / segments, (float)i / segments);

            foreach (var sh in sheets)
            {
            var lv = sh.Lv;
            var k = sh.HostIndex;
            var verts = sh.Verts;
            var normals = sh.Normals;
            var ok = sh.Ok;
            var corners = sh.Corners;
            var bary = sh.Bary;
            var owner = sh.Owner;
            var hostMat = sh.HostMat;
            var hostR = sh.HostR;

                // Roots and level parents can be destroyed while Compute runs; their sheets are
                // skipped rather than attached to a dead transform.
                if (!hosts[k].Root || (lv.HasParent && !lv.Parent)) continue;

                // Every VPO renderer of this level is held flat, once.
                foreach (var s in lv.Surfaces)
                    if (s.Vpo && s.R && !b.Flattened.Contains(s.R) && Flat.Hold(s.R)) b.Flattened.Add(s.R);

                // On a swaying host with every sample on one renderer, the sheet lives in that
                // renderer's space and is bent along with it; otherwise it follows the level.
                var viaHost = Bend.Sways(hostMat) && !preview && hostR
                    && hostMat.GetFloat("_PushDistance") == 0 && sh.AllOnHostR;
                // Previews stay unparented in world space; otherwise the sheet goes under the host
                // renderer when bending, or under the level's parent.
                var parent = preview ? null : viaHost ? hostR.transform : lv.Parent;
                if (parent)
                {
                    // The matrices come from the Prepare snapshot, so vertices are placed relative
                    // to where the parent stood then.
                    var toLocal = viaHost ? sh.HostSurface.RToLocal : lv.ToLocal;
                    var normalToLocal = viaHost ? sh.HostSurface.RNormalToLocal : lv.NormalToLocal;
                    for (var kk = 0; kk < vertexGrid; kk++)
                        if (ok[kk])
                        {
                            verts[kk] = toLocal.MultiplyPoint3x4(verts[kk]);
                            // Only hit samples are moved; missed ones are never used by a
                            // triangle, since a cell needs all four corners. Normals are
                            // renormalised because the transposed matrix also scales them.
                            normals[kk] = normalToLocal.MultiplyVector(normals[kk]).normalized;
                        }
                }

                // At most 97 × 97 = 9409 vertices, within the 65535 limit of the default 16-bit
                // index format.
                var mesh = new Mesh { name = "PotatoPainter sheet" };
                mesh.vertices = verts;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.colors = Enumerable.Repeat(Color.white, vertexGrid).ToArray();
                mesh.uv2 = sh.Uv2;
                mesh.triangles = sh.Tri;
                // Tangents need normals and UVs, which is why they are computed after both are
                // set.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();

                // The Prefix keeps this object out of future gathers through Ours.
                var go = new GameObject(Prefix + name + " LOD" + lv.Index);
                go.layer = parent ? parent.gameObject.layer : hosts[k].Root.gameObject.layer;
                // worldPositionStays is false because the vertices are already in the parent's
                // local space.
                if (parent) go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = material;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = true;
                Look.Colour(mr, col, glow);
                b.Objects.Add(go);
                b.Strokes.Add(mr);
                b.Sheets++;

                // Stays null without a halo material; the LOD registration below checks it.
                MeshRenderer hmr = null;
                if (halo)
                {
                    // The halo uses the same Mesh object, so a ground sheet or bender rewriting
                    // the mesh moves the halo with it.
                    var hgo = new GameObject(Prefix + name + " halo LOD" + lv.Index);
                    hgo.layer = go.layer;
                    if (parent) hgo.transform.SetParent(parent, false);
                    hgo.AddComponent<MeshFilter>().sharedMesh = mesh;
                    hmr = hgo.AddComponent<MeshRenderer>();
                    hmr.sharedMaterial = halo;
                    hmr.shadowCastingMode = ShadowCastingMode.Off;
                    hmr.receiveShadows = false;
                    Look.HaloColour(hmr, glow);
                    b.Objects.Add(hgo);
                    b.Halos.Add(hmr);
                }

                // RootOf returns a heightmap collider's own transform, so the component is found
                // on the root when the host is ground.
                var gh = hosts[k].Root.GetComponent<Heightmap>();
                if (gh)
                {
                    b.OnGround = true;
                    // Only samples owned by this host are passed; the lift is taken back off along
                    // the normal to recover the traced position.
                    var gs = new List<(int vi, int v0, int v1, int v2, Vector3 bc, Vector3 paintedPos, Vector3 normal)>();
                    for (var kk = 0; kk < vertexGrid; kk++)
                        if (ok[kk] && owner[kk] == k)
                            // Samples owned by this ground patch, with their unlifted position.
                            gs.Add((kk, corners[3 * kk], corners[3 * kk + 1], corners[3 * kk + 2],
                                    bary[kk], verts[kk] - normals[kk] * lift, normals[kk]));
                    mesh.MarkDynamic();
                    // Ground.Make may decline and return null, in which case the sheet stays as
                    // traced.
                    var g = Ground.Make(gh, mesh, mr, parent, lift, gs);
                    if (g != null) b.GroundSheets.Add(g);
                }

                // A swaying host gets a bender that rewrites the sheet from the host's mesh.
                if (viaHost)
                {
                    // The host mesh is read through the renderer's MeshFilter, the same mesh
                    // FromRenderer read, so the stored Corners index its vertices.
                    var hostMesh = hostR.GetComponent<MeshFilter>().sharedMesh;
                    var hostUv2 = hostMesh.uv2;
                    // UV2 is passed on only when there is one entry per vertex.
                    if (hostUv2 == null || hostUv2.Length != hostMesh.vertexCount) hostUv2 = null;
                    // The lift is given in world units; convert it by the host's average scale.
                    var scale = hostR.transform.lossyScale;
                    // The lift is divided by the average absolute scale, e.g. lift 0.01 on a host
                    // scaled by 2 gives 0.005 in local units; Max keeps a zero scale from dividing
                    // by zero.
                    var meanScale = (Mathf.Abs(scale.x) + Mathf.Abs(scale.y) + Mathf.Abs(scale.z)) / 3f;
                    mesh.MarkDynamic();   // rewritten in place
                    // Buf and Nrm are cloned so the bender has its own copies; Bent is sized to
                    // the host mesh, and BentFrame starts with every entry at -1.
                    var bd = new Bend.Bender
                    {
                        Mesh = mesh, Host = hostR, Paint = mr, HostMat = hostMat,
                        HostLocal = hostMesh.vertices, HostUV2 = hostUv2,
                        Corners = corners, Bary = bary, Ok = ok,
                        LiftLocal = lift / Mathf.Max(meanScale, 0.0001f),
                        Buf = (Vector3[])verts.Clone(), Nrm = (Vector3[])normals.Clone(),
                        Bent = new Vector3[hostMesh.vertexCount],
                        BentFrame = Enumerable.Repeat(-1, hostMesh.vertexCount).ToArray()
                    };
                    // Kept both in the shared list and in Built.Benders.
                    Bend.All.Add(bd);
                    b.Benders.Add(bd);
                }

                // Registering the stroke in its level makes the LODGroup show and hide it with the
                // host geometry; previews are never registered.
                if (!preview && lv.Group)
                {
                    // GetLODs returns a copy, so the changed array only takes effect through
                    // SetLODs.
                    var lods = lv.Group.GetLODs();
                    // The stroke and its halo join the renderers of their LOD level.
                    lods[lv.Index].renderers = lods[lv.Index].renderers.Concat(hmr ? new Renderer[] { mr, hmr } : new Renderer[] { mr }).ToArray();
                    lv.Group.SetLODs(lods);

                    // Every renderer added to a group is also recorded with its level, whether
                    // stroke or halo.
                    b.Registered.Add((lv.Group, lv.Index, mr));
                    if (hmr) b.Registered.Add((lv.Group, lv.Index, hmr));
                }
            }
            return b;
        }

        /// <summary>One host's LOD: the samples that hit it and the triangles kept over the
        /// sample grid.</summary>
        private sealed class Sheet
        {
            /// <summary>
            /// Index into the job's hosts list.
            /// </summary>
            internal int HostIndex;
            internal Level Lv;
            internal Vector3[] Verts;
            internal Vector3[] Normals;
            internal Vector3[] Bary;
            internal bool[] Ok;
            internal Vector2[] Uv2;
            internal int[] Corners;
            internal int[] Tri;
            /// <summary>
            /// The job-wide ownership array, shared by every sheet of the job.
            /// </summary>
            internal int[] Owner;
            internal Material HostMat;
            internal Renderer HostR;
            internal Surface HostSurface;
            internal bool AllOnHostR;
        }
    }

    /// <summary>A uniform grid over a list of triangles, projected onto the plane across the
    /// stroke normal. A cast from outside the grid falls back to the brute hit test.</summary>
    private sealed class CastIndex
    {
        /// <summary>
        /// The list the index was built from, so the pairs in Cells index into it.
        /// </summary>
        internal List<Surface> Surfaces;
        /// <summary>
        /// Orthonormal axes across the stroke normal; a point's cell depends only on its position
        /// across that normal.
        /// </summary>
        internal Vector3 B1, B2;
        internal float MinU, MinV, Cell;
        /// <summary>
        /// Cells per side; the grid is N × N square cells.
        /// </summary>
        internal int N;
        /// <summary>
        /// A null entry is an empty cell, since lists are only created when a triangle lands there.
        /// </summary>
        internal List<int>[] Cells;     // two ints per triangle, surface index and triangle start

        /// <summary>
        /// Projects every triangle onto the plane across the normal and buckets it by its padded 2D
        /// bounds.
        /// </summary>
        internal static CastIndex Make(List<Surface> surfaces, Vector3 normal, Vector3 side, Vector3[] queryPoints, int n)
        {
            var w = normal.normalized;
            var b1 = Vector3.ProjectOnPlane(side, w);
            // Falls back to world right, then forward, when side is parallel to the normal and its
            // projection vanishes.
            if (b1.sqrMagnitude < 1e-8f) b1 = Vector3.ProjectOnPlane(Vector3.right, w);
            if (b1.sqrMagnitude < 1e-8f) b1 = Vector3.ProjectOnPlane(Vector3.forward, w);
            b1.Normalize();
            var b2 = Vector3.Cross(w, b1).normalized;

            // The grid spans the query points, with a small margin.
            var near0 = float.MaxValue;
            var near1 = float.MaxValue;
            var far0 = float.MinValue;
            var far1 = float.MinValue;
            foreach (var q in queryPoints)
            {
                var c0 = Vector3.Dot(q, b1);
                var c1 = Vector3.Dot(q, b2);
                near0 = Mathf.Min(near0, c0);
                far0 = Mathf.Max(far0, c0);
                near1 = Mathf.Min(near1, c1);
                far1 = Mathf.Max(far1, c1);
            }
            near0 -= 0.01f;
            near1 -= 0.01f;
            far0 += 0.01f;
            far1 += 0.01f;

            // Square cells sized by the longer extent: for size 1 both extents are about 1.02, and
            // with 16 cells each one is about 0.064 wide.
            var cell = Mathf.Max(far0 - near0, far1 - near1) / n;
            // Make returns null here, and Cast then tests every triangle.
            if (cell <= 0f) return null;

            var ix = new CastIndex { Surfaces = surfaces, B1 = b1, B2 = b2, MinU = near0, MinV = near1, Cell = cell, N = n, Cells = new List<int>[n * n] };
            for (var s = 0; s < surfaces.Count; s++)
            {
                var v = surfaces[s].V;
                var t = surfaces[s].T;
                // Every triangle goes into each cell its padded bounds overlap, so a cell may list
                // triangles that miss it; Cast does the exact test.
                for (var j = 0; j + 2 < t.Length; j += 3)
                {
                    var a = v[t[j]]; var b = v[t[j + 1]]; var c = v[t[j + 2]];
                    var u0 = Vector3.Dot(a, b1); var u1 = Vector3.Dot(b, b1); var u2 = Vector3.Dot(c, b1);
                    var w0 = Vector3.Dot(a, b2); var w1 = Vector3.Dot(b, b2); var w2 = Vector3.Dot(c, b2);
                    var minU = Mathf.Min(u0, Mathf.Min(u1, u2)) - 0.001f;
                    var maxU = Mathf.Max(u0, Mathf.Max(u1, u2)) + 0.001f;
                    var minW = Mathf.Min(w0, Mathf.Min(w1, w2)) - 0.001f;
                    var maxW = Mathf.Max(w0, Mathf.Max(w1, w2)) + 0.001f;
                    // Triangles wholly outside the grid are left out, which is why Cast falls back
                    // to brute force for origins outside it.
                    if (maxU < near0 || maxW < near1 || minU > near0 + cell * n || minW > near1 + cell * n) continue;
                    var cMinU = Mathf.Clamp((int)((minU - near0) / cell), 0, n - 1);
                    var cMaxU = Mathf.Clamp((int)((maxU - near0) / cell), 0, n - 1);
                    var cMinW = Mathf.Clamp((int)((minW - near1) / cell), 0, n - 1);
                    var cMaxW = Mathf.Clamp((int)((maxW - near1) / cell), 0, n - 1);
                    for (var cw = cMinW; cw <= cMaxW; cw++)
                        for (var cu = cMinU; cu <= cMaxU; cu++)
                        {
                            // Each entry adds two ints: the surface index and the triangle's start
                            // offset in T.
                            var list = ix.Cells[cw * n + cu] ??= new List<int>();
                            list.Add(s);
                            list.Add(j);
                        }
                }
            }
            return ix;
        }

        /// <summary>
        /// Returns the cell under a point; null both outside the grid and for an empty cell, and
        /// outside tells the two apart.
        /// </summary>
        internal List<int> At(Vector3 from, out bool outside)
        {
            var u = Vector3.Dot(from, B1);
            var v = Vector3.Dot(from, B2);
            // Floor comes before the int cast because the cast truncates towards zero: -0.5 must
            // become cell -1 and count as outside, not cell 0.
            var cu = (int)Mathf.Floor((u - MinU) / Cell);
            var cv = (int)Mathf.Floor((v - MinV) / Cell);
            outside = cu < 0 || cv < 0 || cu >= N || cv >= N;
            return outside ? null : Cells[cv * N + cu];
        }
    }

    /// <summary>
    /// Solid flags per foliage submesh and material, reused across gathers instead of sampling
    /// textures again.
    /// </summary>
    private static readonly Dictionary<(Mesh mesh, int sub, Material mat), bool[]> barkCache = new Dictionary<(Mesh, int, Material), bool[]>();
    /// <summary>
    /// Alpha read back at AlphaSize, once per texture.
    /// </summary>
    private static readonly Dictionary<Texture, Color32[]> alphaCache = new Dictionary<Texture, Color32[]>();
    /// <summary>
    /// With six samples per triangle, a ten-triangle piece has 60 samples and needs at least 57
    /// opaque ones.
    /// </summary>
    private const float BarkSolid = 0.95f;     // share of opaque samples for a piece to count as solid

    /// <summary>
    /// Adds at most one host per root; character colliders and roots already seen are ignored.
    /// </summary>
    private static void Gather(Collider c, ref HostScan scan)
    {
        if (!c || c.GetComponentInParent<Character>()) return;   // the player and NPCs, not shapes to paint over
        var root = RootOf(c);
        if (!root || !scan.seen.Add(root)) return;               // each root is read once
        var h = Read(c);
        // A root that yields no reference surface stays in seen and is not read again in this
        // scan.
        if (h.Reference.Count > 0) scan.hosts.Add(h);
    }

    /// <summary>
    /// Textures are resampled to 256 × 256 before their alpha is tested.
    /// </summary>
    private const int AlphaSize = 256;

    /// <summary>Whether a renderer is one of this painter's own sheets.</summary>
    internal static bool Ours(Renderer r) => r && r.name.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Per triangle of a foliage submesh, whether it is solid. Returns null for
    /// materials that are not foliage, so every triangle counts.</summary>
    private static bool[] Bark(Mesh mesh, int sub, Material m)
    {
        // Returning null tells FromRenderer to keep every triangle of the submesh.
        if (!IsFoliage(m)) return null;
        var key = (mesh, sub, m);
        if (barkCache.TryGetValue(key, out var cached)) return cached;

        // One flag per triangle of this submesh, numbered as GetTriangles returns them.
        var tris = mesh.GetTriangles(sub);
        var n = tris.Length / 3;
        var bark = new bool[n];
        var pixels = Alpha(m.mainTexture);
        var uv = mesh.uv;
        // With no texture, or no UV per vertex, the flags stay false and every triangle of this
        // foliage submesh is dropped.
        if (pixels == null || uv == null || uv.Length != mesh.vertexCount)
        { barkCache[key] = bark; return bark; }

        // The material's alpha cutoff, or 0.5 when it has none.
        var cutoff = m.HasProperty("_Cutoff") ? m.GetFloat("_Cutoff") : 0.5f;
        // Tiling in xy and offset in zw, applied to the UVs the way the main texture is sampled.
        var st = m.HasProperty("_MainTex_ST") ? m.GetVector("_MainTex_ST") : new Vector4(1, 1, 0, 0);

        // Triangles that share vertices form one connected piece; a piece counts as solid only
        // when nearly all of its alpha samples are opaque.
        var parent = new int[mesh.vertexCount];
        // Union-find over vertices, with path halving so repeated lookups stay short.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (var i = 0; i < parent.Length; i++) parent[i] = i;
        // Joins the three vertices of each triangle, so vertices linked through shared triangles
        // end up with one root.
        for (var t = 0; t < n; t++)
        {
            var a = Find(tris[3 * t]); var b = Find(tris[3 * t + 1]);
            if (a != b) parent[a] = b;
            var c = Find(tris[3 * t + 2]); b = Find(tris[3 * t + 1]);
            if (c != b) parent[c] = b;
        }
        var groups = new Dictionary<int, (int solid, int total)>();

        // Six barycentric sample points inside each triangle.
        var bary = new[]
        {
            new Vector3(1, 1, 1) / 3f,
            new Vector3(3, 1, 1) / 5f, new Vector3(1, 3, 1) / 5f, new Vector3(1, 1, 3) / 5f,
            new Vector3(0.45f, 0.45f, 0.1f), new Vector3(0.1f, 0.45f, 0.45f)
        };

        // The cutoff as a byte, rounded up: 0.5 gives ceil(127.5) = 128, and alpha must reach it
        // to count as opaque.
        var bCutoff = (byte)Mathf.Clamp(Mathf.CeilToInt(cutoff * 255f), 0, 255);

        for (var t = 0; t < n; t++)
        {
            var u0 = uv[tris[3 * t]]; var u1 = uv[tris[3 * t + 1]]; var u2 = uv[tris[3 * t + 2]];
            // A triangle's piece is the root of its first vertex; its other two vertices share
            // that root after the unions.
            var g = Find(tris[3 * t]);
            // A piece not seen yet starts at (0, 0); the tuple is a value copy, so it is written
            // back after sampling.
            groups.TryGetValue(g, out var gr);
            foreach (var b in bary)
            {
                var fuv = u0 * b.x + u1 * b.y + u2 * b.z;
                // Keeps only the fractional part so tiled UVs wrap: 1.25 becomes 0.25 and -0.25
                // becomes 0.75.
                var fx = fuv.x * st.x + st.z; fx -= Mathf.Floor(fx);
                var fy = fuv.y * st.y + st.w; fy -= Mathf.Floor(fy);
                // Rows are y and columns x in the read-back pixel array, and both are clamped into
                // the texture.
                int itx = Mathf.Clamp((int)(fx * AlphaSize), 0, AlphaSize - 1), ity = Mathf.Clamp((int)(fy * AlphaSize), 0, AlphaSize - 1);

                gr.total++;
                if (pixels[ity * AlphaSize + itx].a >= bCutoff) gr.solid++;
            }
            groups[g] = gr;
        }

        for (var t = 0; t < n; t++)
        {
            var (solid, total) = groups[Find(tris[3 * t])];
            // Each triangle takes its piece's verdict: 58 opaque samples out of 60 pass the 0.95
            // share, and 56 fail.
            bark[t] = total > 0 && solid >= total * BarkSolid;
        }
        barkCache[key] = bark;
        return bark;
    }

    private static Color32[] Alpha(Texture tex)
    {
        if (!tex) return null;
        if (alphaCache.TryGetValue(tex, out var cached)) return cached;

        // Blit rescales any source texture into a 256 × 256 ARGB32 target with linear read-write.
        var rt = RenderTexture.GetTemporary(AlphaSize, AlphaSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // The active render texture is restored in finally, so a failed read does not leave this
        // temporary one bound.
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var t2 = new Texture2D(AlphaSize, AlphaSize, TextureFormat.RGBA32, false, true);
            // ReadPixels copies from the active render texture, which is why rt is made active
            // first.
            t2.ReadPixels(new Rect(0, 0, AlphaSize, AlphaSize), 0, 0);
            t2.Apply(false);
            cached = t2.GetPixels32();
            // Only the pixel array is kept; the intermediate texture is destroyed.
            UnityEngine.Object.Destroy(t2);
        }
        finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        // An exception above skips this line, so nothing is cached for that texture.
        alphaCache[tex] = cached;
        return cached;
    }

    /// <summary>
    /// Foliage means the vegetation shader with a positive ripple distance; other vegetation
    /// materials keep all their triangles.
    /// </summary>
    private static bool IsFoliage(Material m) =>
        m && m.shader && m.shader.name == "Custom/Vegetation" && m.HasProperty("_RippleDistance")
        && m.GetFloat("_RippleDistance") > 0f;

    /// <summary>
    /// A case-insensitive substring test on each shader name.
    /// </summary>
    private static bool Snow(Renderer r) =>
        r.sharedMaterials.Any(m => m && m.shader && m.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>The transform a hit belongs to: a heightmap's own transform, else the piece,
    /// else the attached rigidbody, else the hierarchy root.</summary>
    internal static Transform RootOf(Collider c)
    {
        // A heightmap collider is its own root, so each ground patch is a separate host.
        if (c.GetComponent<Heightmap>()) return c.transform;
        var p = c.GetComponentInParent<Piece>();
        return p ? p.transform : c.attachedRigidbody ? c.attachedRigidbody.transform : c.transform.root;
    }

    /// <summary>Read a host near the aim: every LOD of it, and which of them are drawing now.
    /// Without an LODGroup all child mesh renderers form one level, and without readable
    /// renderers its solid colliders do.</summary>
    private static Host Read(Collider c)
    {
        // Levels always get a parent here, which Finish uses to place the sheet.
        var root = RootOf(c);
        var h = new Host { Root = root };

        // Ground is read only from its mesh collider, never from renderers.
        if (c is MeshCollider mc && c.GetComponent<Heightmap>())
        {
            // A ground patch is read from its collider mesh.
            if (!mc.sharedMesh || !mc.sharedMesh.isReadable) return h;
            var gs = FromMesh(mc.sharedMesh, mc.transform);
            var gl = new Level { Index = 0, Parent = mc.transform, Active = true };
            gl.Surfaces.Add(gs);
            h.Levels.Add(gl);
            h.Reference.Add(gs);
            return h;
        }

        // LOD groups with any snow-shaded renderer are left out.
        var lods = root.GetComponentsInChildren<LODGroup>(true)
            .Where(g => !g.GetLODs().SelectMany(l => l.renderers).Any(r => r && Snow(r)))
            .ToList();
        foreach (var lg in lods)
        {
            var lodset = lg.GetLODs();
            // Activity is read once at gather time from the group's GameObject.
            var active = lg.gameObject.activeInHierarchy;
            for (var lod = 0; lod < lodset.Length; lod++)
            {
                var lv = new Level { Group = lg, Index = lod, Parent = lg.transform, Active = active };
                foreach (var r in lodset[lod].renderers)
                    if (r && !Ours(r))
                    {
                        var s = FromRenderer(r);
                        if (s != null) lv.Surfaces.Add(s);
                    }
                // Empty levels are left out, but the others keep their original LOD index.
                if (lv.Surfaces.Count > 0) h.Levels.Add(lv);
                // The LOD0 of every active group is added, so a root with several active groups
                // gets all of them in its reference.
                if (active && lod == 0) h.Reference.AddRange(lv.Surfaces);
            }
        }

        // GetComponentsInChildren without includeInactive skips inactive renderers in this path.
        if (lods.Count == 0)
        {
            var lv = new Level { Index = 0, Parent = root, Active = true };
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>())
                if (!Snow(r) && !Ours(r))
                {
                    var s = FromRenderer(r);
                    if (s != null) lv.Surfaces.Add(s);
                }
            if (lv.Surfaces.Count > 0) { h.Levels.Add(lv); h.Reference.AddRange(lv.Surfaces); }
        }

        // Also reached when LOD groups exist but none gave an active LOD0 surface.
        if (h.Reference.Count == 0)
        {
            // No readable renderer mesh: the host's own solid colliders on the cast layers stand in.
            var lv = new Level { Index = 0, Parent = root, Active = true };
            foreach (var col in root.GetComponentsInChildren<Collider>())
            {
                // Skips triggers, colliders on layers outside Mask, and colliders that belong to a
                // nested root such as another piece or rigidbody.
                if (col.isTrigger || ((1 << col.gameObject.layer) & Mask) == 0 || RootOf(col) != root) continue;
                var s = FromCollider(col);
                if (s != null) lv.Surfaces.Add(s);
            }
            if (lv.Surfaces.Count > 0) { h.Levels.Add(lv); h.Reference.AddRange(lv.Surfaces); }
        }
        return h;
    }

    /// <summary>
    /// Copies each surface with only the triangles whose closest point lies within the radius;
    /// surfaces left with none are omitted, so the result may be empty.
    /// </summary>
    private static List<Surface> Near(List<Surface> surfaces, Vector3 center, float radius)
    {
        var r2 = radius * radius;
        var result = new List<Surface>();
        foreach (var s in surfaces)
        {
            var tri = new List<int>();
            var triMat = new List<Material>();
            for (var j = 0; j + 2 < s.T.Length; j += 3)
            {
                var a = s.V[s.T[j]];
                var b = s.V[s.T[j + 1]];
                var c = s.V[s.T[j + 2]];
                // Squared distances avoid a square root per triangle.
                if ((Closest(center, a, b, c) - center).sqrMagnitude <= r2)
                { tri.Add(s.T[j]); tri.Add(s.T[j + 1]); tri.Add(s.T[j + 2]); if (s.TriMat != null) triMat.Add(s.TriMat[j / 3]); }
            }
            if (tri.Count > 0)
                result.Add(new Surface { V = s.V, T = tri.ToArray(), R = s.R, TriMat = s.TriMat != null ? triMat.ToArray() : null,
                    UV2 = s.UV2, RToLocal = s.RToLocal, RNormalToLocal = s.RNormalToLocal, Vpo = s.Vpo });
        }
        return result;
    }

    /// <summary>The point of triangle abc nearest to p.</summary>
    private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // Tests the regions around each vertex and edge in turn, and projects onto the face only
        // when p lies over its interior. With a = origin, b = (1,0,0), c = (0,1,0) and p =
        // (-1,-1,0), d1 and d2 are both -1 and a is returned.
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        var d1 = Vector3.Dot(ab, ap);
        var d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return a;

        var bp = p - b;
        var d3 = Vector3.Dot(ab, bp);
        var d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;

        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));

        var cp = p - c;
        var d5 = Vector3.Dot(ab, cp);
        var d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;

        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));

        var va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));

        // Inside the face, the region values act as unnormalised barycentric weights for b and c.
        var denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    /// <summary>Barycentric weights of p in triangle abc; a degenerate triangle gives (1, 0, 0).</summary>
    private static Vector3 Barycentric(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // For p equal to b: e2 equals e0, so v = 1 and w = 0, and the result is (0, 1, 0).
        var e0 = b - a;
        var e1 = c - a;
        var e2 = p - a;
        var d00 = Vector3.Dot(e0, e0);
        var d01 = Vector3.Dot(e0, e1);
        var d11 = Vector3.Dot(e1, e1);
        var d20 = Vector3.Dot(e2, e0);
        var d21 = Vector3.Dot(e2, e1);
        var denom = d00 * d11 - d01 * d01;
        if (Mathf.Abs(denom) < 1e-12f) return new Vector3(1f, 0f, 0f);
        var v = (d11 * d20 - d01 * d21) / denom;
        var w = (d00 * d21 - d01 * d20) / denom;
        return new Vector3(1f - v - w, v, w);
    }

    /// <summary>
    /// Transforms the vertices to world space once; the triangles are all submeshes concatenated,
    /// with no renderer or materials.
    /// </summary>
    private static Surface FromMesh(Mesh mesh, Transform at)
    {
        var lv = mesh.vertices;
        var v = new Vector3[lv.Length];
        var m = at.localToWorldMatrix;
        for (var i = 0; i < lv.Length; i++) v[i] = m.MultiplyPoint3x4(lv[i]);
        return new Surface { V = v, T = mesh.triangles };
    }

    /// <summary>Whether a material's vertex pass ripples its vertices, with the ripple's
    /// distance, frequency and vertical factor.</summary>
    private static bool Ripple(Material m, out float dist, out float freq, out float k)
    {
        // Only two shader names ripple: the piece shader moves vertically at 0.4 of the strength
        // and the rock shader at full strength; a zero distance counts as no ripple.
        dist = freq = 0f;
        k = 1f;
        if (!m || !m.shader) return false;
        var s = m.shader.name;
        if (s == "Custom/Piece") k = 0.4f;
        else if (s != "Custom/StaticRock") return false;
        if (!m.HasProperty("_RippleDistance") || !m.HasProperty("_RippleFreq")) return false;
        dist = m.GetFloat("_RippleDistance");
        freq = m.GetFloat("_RippleFreq");
        return dist != 0f;
    }

    /// <summary>A position where its material's vertex pass would put it.</summary>
    private static Vector3 Rippled(Vector3 w, float dist, float f, float k)
    {
        // Recomputes the displacement on the CPU in double precision from the world position; at
        // the origin all three sines are zero and the point is unchanged.
        var dn = (double)(w.y + w.z) * f;
        var dk = (double)(w.z + w.x) * f;
        var dr = (double)(w.y + w.x) * f;
        return w + dist * new Vector3(
            (float)(Math.Sin(dn) * Math.Sin(0.568562 * dn)),
            k * (float)(Math.Sin(dk) * Math.Sin(0.457431 * dk)),
            (float)(Math.Sin(dr) * Math.Sin(0.642344 * dr)));
    }

    /// <summary>A renderer's mesh in world space, with a material per triangle. Without rippling
    /// materials, see-through foliage triangles are dropped; with them, each submesh gets its own
    /// displaced copy of the vertices.</summary>
    private static Surface FromRenderer(Renderer r)
    {
        // Only mesh renderers are read; skinned and other renderers give no surface.
        if (!(r is MeshRenderer)) return null;
        var mf = r.GetComponent<MeshFilter>();
        if (!mf || !mf.sharedMesh || !mf.sharedMesh.isReadable) return null;
        var mesh = mf.sharedMesh;
        var mats = r.sharedMaterials;
        var world = FromMesh(mesh, mf.transform);
        var uv2 = mesh.uv2;
        if (uv2 == null || uv2.Length != world.V.Length) uv2 = null;

        if (!mats.Any(m => Ripple(m, out _, out _, out _)))
        {
            var triMat = new List<Material>();
            var tri = new List<int>();
            for (var sub = 0; sub < mesh.subMeshCount; sub++)
            {
                // Submesh k uses material k, the last material when there are fewer materials than
                // submeshes, or null when there are none.
                var m = mats.Length == 0 ? null : mats[Mathf.Min(sub, mats.Length - 1)];
                var st = mesh.GetTriangles(sub);
                // Foliage triangles that fail the solidity test are dropped along with their
                // material entry.
                var bark = Bark(mesh, sub, m);
                for (var t = 0; t < st.Length / 3; t++)
                    if (bark == null || bark[t])
                    {
                        tri.Add(st[3 * t]); tri.Add(st[3 * t + 1]); tri.Add(st[3 * t + 2]);
                        triMat.Add(m);
                    }
            }
            // V keeps the mesh's vertex order, so triangle indices and Corners still match the
            // mesh.
            return new Surface { V = world.V, T = tri.ToArray(), R = r, TriMat = triMat.ToArray(), UV2 = uv2 };
        }

        // With any rippling material, each submesh gets its own copy of every vertex, rippled only
        // if its own material ripples, and the foliage filter is not applied. A 100-vertex mesh
        // with three submeshes yields 300 vertices, and the third submesh's indices are offset by
        // 200.
        var verts = new List<Vector3>();
        var tris = new List<int>();
        var mat = new List<Material>();
        var uvs = new List<Vector2>();
        for (var sub = 0; sub < mesh.subMeshCount; sub++)
        {
            var m = mats.Length == 0 ? null : mats[Mathf.Min(sub, mats.Length - 1)];
            var offset = verts.Count;
            // UV2 is appended once per copy, so it stays aligned with the duplicated vertices.
            if (uv2 != null) uvs.AddRange(uv2);
            if (Ripple(m, out var dist, out var freq, out var k))
                foreach (var p in world.V) verts.Add(Rippled(p, dist, freq, k));
            else
                verts.AddRange(world.V);
            var st = mesh.GetTriangles(sub);
            foreach (var i in st) tris.Add(i + offset);
            for (var t = 0; t < st.Length / 3; t++) mat.Add(m);
        }
        return new Surface { V = verts.ToArray(), T = tris.ToArray(), R = r, TriMat = mat.ToArray(), UV2 = uv2 != null ? uvs.ToArray() : null };
    }

    /// <summary>A box or readable mesh collider as a world-space surface without materials.</summary>
    private static Surface FromCollider(Collider col)
    {
        // Corner i takes its x sign from bit 0, y from bit 1 and z from bit 2; i = 5 is (+x, -y,
        // +z).
        if (col is BoxCollider box)
        {
            var m = box.transform.localToWorldMatrix;
            var center = box.center;
            var half = box.size * 0.5f;
            var v = new Vector3[8];
            for (var i = 0; i < 8; i++)
                v[i] = m.MultiplyPoint3x4(center + new Vector3(
                    (i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y,
                    (i & 4) == 0 ? -half.z : half.z));
            // Twelve triangles, two for each face of the box.
            var t = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            // A null material per triangle keeps TriMat lookups by triangle number in range, as
            // Aim does.
            return new Surface { V = v, T = t, TriMat = new Material[12] };
        }
        // Mesh colliders also get an all-null material array sized to their triangle count.
        if (col is MeshCollider mc && mc.sharedMesh && mc.sharedMesh.isReadable)
        {
            var s = FromMesh(mc.sharedMesh, mc.transform);
            s.TriMat = new Material[s.T.Length / 3];
            return s;
        }
        return null;
    }

    /// <summary>Ray cast through an index: only the triangles in the cell under the ray's origin
    /// are tested. Without an index, or from outside it, every triangle is tested.</summary>
    private static bool Cast(CastIndex ix, List<Surface> surfaces, Vector3 from, Vector3 dir, float max, Plane plane,
        out Vector3 point, out Vector3 normal, out Surface hitSurface, out int hitTri, out Vector2 hitUV2)
    {
        // The indexed cast tests only the cell under the origin, which covers the ray only when it
        // runs along the index normal.
        if (ix == null)
            return Cast(surfaces, from, dir, max, plane, out point, out normal, out hitSurface, out hitTri, out hitUV2);
        var cell = ix.At(from, out var outside);
        if (outside)
            return Cast(surfaces, from, dir, max, plane, out point, out normal, out hitSurface, out hitTri, out hitUV2);

        normal = point = Vector3.zero;
        var d = max;
        hitSurface = null;
        hitTri = -1;
        hitUV2 = Vector2.zero;
        // Inside the grid an empty cell holds no triangle that could be hit, so the cast misses
        // without testing anything.
        if (cell == null) return false;
        var planeErr = float.MaxValue;

        // Entries come in pairs, and i is the triangle's start offset in T, so i / 3 is its
        // triangle number.
        for (var c = 0; c + 1 < cell.Count; c += 2)
        {
            var s = ix.Surfaces[cell[c]];
            var i = cell[c + 1];
            var verts = s.V;
            var tris = s.T;
            var a = verts[tris[i]];
            var edge1 = verts[tris[i + 1]] - a;
            var edge2 = verts[tris[i + 2]] - a;
            // Solves for the hit's distance and its weights u and v on the two edges, rejecting
            // rays nearly parallel to the triangle and points outside it.
            var h = Vector3.Cross(dir, edge2);
            var det = Vector3.Dot(edge1, h);
            if (Mathf.Abs(det) < 1e-8f) continue;
            var inv = 1f / det;
            var t = from - a;
            var u = Vector3.Dot(t, h) * inv;
            if (u < 0f || u > 1f) continue;
            var q = Vector3.Cross(t, edge1);
            var v = Vector3.Dot(dir, q) * inv;
            if (v < 0f || u + v > 1f) continue;
            var dist = Vector3.Dot(edge2, q) * inv;
            if (plane.On)
            {
                // In plane mode the range limit stays at max instead of shrinking, because the hit
                // that wins is the one nearest the plane, not the one nearest along the ray.
                if (dist <= 0f || dist >= max) continue;
                var off = Mathf.Abs(Vector3.Dot(from + dir * dist - plane.Point, plane.Normal));
                if (off > plane.Band || off >= planeErr) continue;
                planeErr = off;
                d = dist;
            }
            else
            {
                // Shrinking d to each accepted hit leaves the nearest one at the end.
                if (dist <= 0f || dist >= d) continue;
                d = dist;
            }
            point = from + dir * dist;
            hitSurface = s;
            hitTri = i / 3;
            if (s.UV2 != null)
                hitUV2 = s.UV2[tris[i]] * (1f - u - v) + s.UV2[tris[i + 1]] * u + s.UV2[tris[i + 2]] * v;
            normal = Vector3.Cross(edge1, edge2).normalized;
            // Flipped to face against the ray, so the sheet lift always moves back towards the
            // cast origin.
            if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
        }
        return hitSurface != null;
    }

    /// <summary>
    /// Ray cast against every triangle of the surfaces. Without a plane the nearest hit within
    /// max wins; with one, the hit closest to the plane within its band wins. The normal is
    /// turned to face the ray.
    /// </summary>
    private static bool Cast(List<Surface> surfaces, Vector3 from, Vector3 dir, float max, Plane plane,
        out Vector3 point, out Vector3 normal, out Surface hitSurface, out int hitTri, out Vector2 hitUV2)
    {
        // Same selection rules as the indexed cast, but every triangle of every surface is tested.
        normal = point = Vector3.zero;
        var d = max;
        hitSurface = null;
        hitTri = -1;
        hitUV2 = Vector2.zero;
        var planeErr = float.MaxValue;

        foreach (var s in surfaces)
        {
            var verts = s.V;
            var tris = s.T;
            // Steps through T in threes; any trailing indices short of a full triangle are
            // ignored.
            for (var i = 0; i + 2 < tris.Length; i += 3)
            {
                var a = verts[tris[i]];
                var edge1 = verts[tris[i + 1]] - a;
                var edge2 = verts[tris[i + 2]] - a;
                var h = Vector3.Cross(dir, edge2);
                var det = Vector3.Dot(edge1, h);
                if (Mathf.Abs(det) < 1e-8f) continue;
                var inv = 1f / det;
                var t = from - a;
                var u = Vector3.Dot(t, h) * inv;
                if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(t, edge1);
                var v = Vector3.Dot(dir, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                // The distance is in units of dir's length, which is the surface normal or a ray
                // direction for every caller here.
                var dist = Vector3.Dot(edge2, q) * inv;
                if (plane.On)
                {
                    // Among the hits within the band, the one closest to the plane wins.
                    if (dist <= 0f || dist >= max) continue;
                    var off = Mathf.Abs(Vector3.Dot(from + dir * dist - plane.Point, plane.Normal));
                    if (off > plane.Band || off >= planeErr) continue;
                    planeErr = off;
                    d = dist;
                }
                else
                {
                    // A hit behind the origin or at zero distance is rejected.
                    if (dist <= 0f || dist >= d) continue;
                    d = dist;
                }
                point = from + dir * dist;
                hitSurface = s;
                hitTri = i / 3;
                if (s.UV2 != null)
                    hitUV2 = s.UV2[tris[i]] * (1f - u - v) + s.UV2[tris[i + 1]] * u + s.UV2[tris[i + 2]] * v;
                // The face normal comes from the edge cross product, not from the mesh's vertex
                // normals, so it is flat across each triangle.
                normal = Vector3.Cross(edge1, edge2).normalized;
                if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
            }
        }
        return hitSurface != null;
    }
}
