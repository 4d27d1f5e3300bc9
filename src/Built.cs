using System.Collections.Generic;
using UnityEngine;

namespace PotatoPainter;

/// <summary>
/// What one trace made: the sheets and halos it drew, their host, the light, and everything it
/// registered elsewhere (LOD levels, ground sheets, benders, flattened renderers), so that Clear
/// can take it all back.
/// </summary>
internal sealed class Built
{
    /// <summary>The host under the stroke centre; the mark goes with it.</summary>
    internal Transform CenterHost;
    /// <summary>Instance ids of every host root in the sphere around the mark when it was traced.</summary>
    internal readonly HashSet<int> Hosts = new HashSet<int>();
    internal int Sheets;
    internal bool OnGround;
    internal GameObject Light;
    /// <summary>Every object made for the mark, the light included once it is made.</summary>
    internal readonly List<GameObject> Objects = new List<GameObject>();
    internal readonly List<Renderer> Strokes = new List<Renderer>();
    internal readonly List<Renderer> Halos = new List<Renderer>();
    /// <summary>Renderers held flat while the mark lies on them.</summary>
    internal readonly List<Renderer> Flattened = new List<Renderer>();
    internal readonly List<Ground.Sheet> GroundSheets = new List<Ground.Sheet>();
    internal readonly List<Bend.Bender> Benders = new List<Bend.Bender>();
    /// <summary>Renderers added to a host's LOD level, with the group and level index.</summary>
    internal readonly List<(LODGroup Group, int Index, Renderer R)> Registered = new List<(LODGroup, int, Renderer)>();

    /// <summary>Undoes what Trace.Job.Finish set up. The lists are emptied, so a second Clear does nothing.</summary>
    internal void Clear()
    {
        foreach (GameObject o in Objects)
            if (o) Object.Destroy(o);
        if (Light) Object.Destroy(Light);
        foreach (var (group, index, r) in Registered)
        {
            // GetLODs hands out a copy, so the edited array is written back.
            if (!group) continue;
            var lods = group.GetLODs();
            if (index >= lods.Length) continue;
            lods[index].renderers = System.Array.FindAll(lods[index].renderers, x => !ReferenceEquals(x, r));
            group.SetLODs(lods);
        }
        foreach (Ground.Sheet s in GroundSheets) Ground.Remove(s);
        foreach (Bend.Bender b in Benders) Bend.All.Remove(b);
        foreach (Renderer r in Flattened) Flat.Release(r);
        Objects.Clear();
        Light = null;
        Strokes.Clear();
        Halos.Clear();
        Registered.Clear();
        GroundSheets.Clear();
        Benders.Clear();
        Flattened.Clear();
        Sheets = 0;
    }
}
