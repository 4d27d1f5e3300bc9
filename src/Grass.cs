using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PotatoPainter;

// Keeps grass from growing through ground paint. The hook transforms the game's own placement
// method and asks before placing each clutter match; a cut answers yes, and the areas are
// regenerated whenever a cut changes. The hook is there while there is a cut.
internal static class Grass
{
    internal const float Margin = 0.05f;
    internal const float Depth = 0.75f;

    // The reach of a clutter is measured from its mesh, scale and tilt rather than taken from the
    // config, and never more than this.
    internal const float ReachCap = 0.5f;

    // When a cut's vegetation is reset, the area is reset this much larger than measured; the
    // check below is the real deciding one.
    private const float ResetReach = 2.5f;

    internal static bool On { get; private set; }
    internal static bool Hooked;   // did the placement hook find its place

    private static Harmony harmony;
    private const float Hold = 60f;   // seconds without a cut before the hook comes down
    private static bool broken;       // the hook failed to apply; it stays off

    // SteadyFrame and FarLands (GpuGrass) cache the world's grass. They are asked to look again
    // after the game's reset.
    private static bool GpuGrass
        => Chainloader.PluginInfos.ContainsKey("ru.ivest.farlands")
        || Chainloader.PluginInfos.ContainsKey("ru.ivest.steadyframe");

    private static bool warned;   // the foreign caches, found to be missing, said once

    // Reach per clutter, taken once: the check may run hundreds of times a frame.
    private static readonly Dictionary<ClutterSystem.Clutter, float> reach = new();

    internal static void Tick()
    {
        if (!On || areas.Count > 0)
        {
            // The hold timer restarts whenever a cut exists or the hook is off.
            emptySince = -1f;
            return;
        }
        // Nothing is cut: after a hold period the hook is taken out of the game again.
        if (emptySince < 0f) { emptySince = Time.time; return; }
        if (Time.time - emptySince > Hold) Switch(false);
    }

    private static void Switch(bool on)
    {
        // broken is never cleared, so a failed hook isn't retried.
        if (on == On || (on && broken)) return;   // a hook that failed to apply stays off
        MethodInfo original = AccessTools.Method(typeof(ClutterSystem), "GenerateVegPatch");
        MethodInfo transpiler = AccessTools.Method(typeof(Patch), "Transpiler");
        if (original == null || transpiler == null)
        {
            broken = true;
            Plugin.Log.LogWarning("Grass stays under ground paint: the game's clutter placement " +
                "(ClutterSystem.GenerateVegPatch) wasn't found.");
            return;
        }
        harmony ??= new Harmony("potato.painter.grass");
        if (on)
        {
            Hooked = false;
            harmony.Patch(original, transpiler: new HarmonyMethod(transpiler));
            // Hooked is set only by the transpiler during Patch. If it stayed false, the layout
            // didn't match, and the hook is removed for the session.
            if (!Hooked) { broken = true; harmony.Unpatch(original, transpiler); return; }
        }
        else harmony.Unpatch(original, transpiler);
        On = on;
        // When the hook comes down and the GPU grass caches could be asked again, the whole
        // world's grass is regenerated; then every remaining cut area is regenerated.
        ClutterSystem c = ClutterSystem.instance;
        // AskAgain runs whenever GpuGrass is present, coming up or down. The whole-world reset
        // follows only when the hook comes down.
        if (c && GpuGrass && AskAgain() && !on) c.ResetGrass(Vector3.zero, float.MaxValue);
        // When the hook comes down no areas remain, so this loop matters when it comes up.
        if (c) foreach (Area a in areas.Values) c.ResetGrass(a.Center, a.Half + ResetReach);
    }

    // The foreign caches, asked to look again; true when there were some to ask. Every loaded
    // assembly is searched for the shared GpuGrass type with a static field of the game's
    // clutter type.
    private static bool AskAgain()
    {
        bool found = false;
        foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            System.Type gpu;
            // GetType can throw for some loaded assemblies. Those are skipped.
            try { gpu = asm.GetType("ValheimMods.Shared.GpuGrass", false); }
            catch { continue; }
            FieldInfo foreignChecked = gpu?.GetField("_foreignChecked",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (foreignChecked == null || foreignChecked.FieldType != typeof(ClutterSystem)) continue;
            foreignChecked.SetValue(null, null);
            found = true;
        }
        if (!found && !warned)
        {
            warned = true;
            Plugin.Log.LogWarning("FarLands or SteadyFrame couldn't be asked to look at the grass " +
                "again: a change to cut grass shows from the next world load.");
        }
        return found;
    }

    internal static void Set(object key, bool on, Frame f, float size)
    {
        if (areas.TryGetValue(key, out Area had))
        {
            // The same area (centre within 1 cm, half size within 1 mm) is a no-op, so repeated
            // strokes don't regenerate grass.
            if (on && (had.Center - f.Center).sqrMagnitude < 1e-4f && Mathf.Abs(had.Half - size * 0.5f) < 1e-3f) return;
            areas.Remove(key);
            list = areas.Values.ToArray();
            Reset(had);   // this chunk goes back to what the world has here
        }
        if (on)
        {
            Area a = new()
            {
                Center = f.Center,
                Normal = f.Normal,
                Up = f.Up,
                Side = Vector3.Cross(f.Normal, f.Up),
                Half = size * 0.5f,
            };
            areas[key] = a;
            // The list is refreshed before Reset or Switch so that the regeneration they start
            // already filters with the new area.
            list = areas.Values.ToArray();
            // While the hook is down, a new stroke brings it up, which also resets the areas.
            if (On) Reset(a); else Switch(true);
        }
        list = areas.Values.ToArray();
    }

    internal static void Clear(object key)
    {
        if (!areas.TryGetValue(key, out Area had)) return;
        areas.Remove(key);
        // refreshed before the reset, so the regrowth no longer filters with the area taken out
        list = areas.Values.ToArray();
        Reset(had);
    }

    // The game's own reset: the area's grass regenerates with the hook filtering.
    private static void Reset(Area a)
    {
        // With the hook off, a regeneration wouldn't filter, so nothing is reset.
        if (!On) return;
        if (!ClutterSystem.instance) return;
        ClutterSystem.instance.ResetGrass(a.Center, a.Half + ResetReach);
    }

    // Asked by the hook for each placement match.
    public static bool Hidden(Vector3 p, ClutterSystem.Clutter clutter)
    {
        // The list is only ever replaced by a new array, never changed in place. Reading it once
        // gives a consistent set for the loop.
        Area[] snapshot = list;   // one painting thread, steadily an array: no lock in here
        if (snapshot.Length == 0) return false;
        float reach = Reach(clutter);
        foreach (Area a in snapshot)
        {
            Vector3 d = p - a.Center;
            float extent = a.Half + reach;
            // The cut's square has corners at extent·√2 from its centre. 0.0625 · 9 is Depth². For
            // example, Half 1 and reach 0.5 give extent 1.5, a bound of 4.5 + 0.5625 = 5.0625, a
            // radius of 2.25.
            if (d.sqrMagnitude > extent * extent * 2f + 0.0625f * 9f) continue;   // outside its bounding sphere
            if (Mathf.Abs(Vector3.Dot(d, a.Side)) > extent) continue;
            if (Mathf.Abs(Vector3.Dot(d, a.Up)) > extent) continue;
            if (Mathf.Abs(Vector3.Dot(d, a.Normal)) > Depth) continue;
            return true;
        }
        return false;
    }

    private static float Reach(ClutterSystem.Clutter c)
    {
        // A null clutter is not cached and gets no reach, so only the area's own half size counts.
        if (c == null) return 0f;
        if (reach.TryGetValue(c, out float cached)) return cached;
        float radius = 0f;   // mesh extent around its origin, world size
        float height = 0f;
        GameObject prefab = c.m_prefab;
        InstanceRenderer instanced = prefab ? prefab.GetComponent<InstanceRenderer>() : null;
        if (c.m_instanced && instanced && instanced.m_mesh)
        {
            Bounds b = instanced.m_mesh.bounds;
            // This is the farther side of the mesh from its origin, not its width. For example,
            // centre 0.1 and extent 0.3 give max(0.4, 0.2) = 0.4, times |scale|.
            radius = Mathf.Max(b.center.x + b.extents.x, -(b.center.x - b.extents.x)) * Mathf.Abs(instanced.m_scale.x);
            float rz = Mathf.Max(b.center.z + b.extents.z, -(b.center.z - b.extents.z)) * Mathf.Abs(instanced.m_scale.z);
            height = (b.center.y + b.extents.y) * Mathf.Abs(instanced.m_scale.y);
            if (rz > radius) radius = rz;
        }
        else if (prefab) foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            Bounds b = r.bounds;   // world bounds track their transform's own scale
            Vector3 origin = prefab.transform.position;
            radius = Mathf.Max(radius, Mathf.Abs(b.min.x - origin.x), Mathf.Abs(b.max.x - origin.x),
                Mathf.Abs(b.min.z - origin.z), Mathf.Abs(b.max.z - origin.z));
            height = Mathf.Max(height, b.max.y - origin.y);
        }
        // The floor of 0 keeps negative scale settings from giving a negative reach.
        float scale = Mathf.Max(c.m_scaleMin, c.m_scaleMax, 0f);
        float tilt = Mathf.Clamp(Mathf.Max(Mathf.Abs(c.m_maxTilt), Mathf.Abs(c.m_minTilt)), 0f, 90f) * Mathf.Deg2Rad;
        // For example, radius 0.2, height 0.4, tilt 30° (sin 0.5) and scale 1.2 give (0.2 + 0.2) ·
        // 1.2 + 0.05 = 0.53, capped to 0.5.
        float measured = Mathf.Min((radius + height * Mathf.Sin(tilt)) * scale + Margin, ReachCap);
        reach[c] = measured;
        return measured;
    }

    private struct Area { internal Vector3 Center, Side, Up, Normal; internal float Half; }

    private static readonly Dictionary<object, Area> areas = new();
    private static Area[] list = new Area[0];
    private static float emptySince = -1f;

    // The game's placement, transformed: each match is asked before it is placed. The check is
    // inserted right after the branch that follows the ground call; refusal takes that branch's
    // jump. If the layout doesn't match, grass stays under the paint, with one warning.
    private static class Patch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo ground = AccessTools.Method(typeof(ClutterSystem), "GetGroundInfo");
            MethodInfo hidden = AccessTools.Method(typeof(Grass), nameof(Hidden));
            // The ground call takes five parameters with an out Vector3 second; the spot is loaded
            // by address four instructions before it, and the call is followed by a brfalse and a
            // load of a clutter field.
            System.Reflection.ParameterInfo[] parameters = ground?.GetParameters();
            int at = ground == null ? -1 : code.FindIndex(c => c.Calls(ground));
            // at >= 5 keeps code[at - 4] in range. at + 3 < Count does the same for the three
            // instructions after the call.
            bool shaped = at >= 5 && parameters is { Length: 5 }
                && parameters[1].ParameterType == typeof(Vector3).MakeByRefType()   // out Vector3
                && (code[at - 4].opcode == OpCodes.Ldloca_S || code[at - 4].opcode == OpCodes.Ldloca)
                                                            // the spot, before the call
                && at + 3 < code.Count
                && (code[at + 1].opcode == OpCodes.Brfalse || code[at + 1].opcode == OpCodes.Brfalse_S)
                && code[at + 1].operand is Label
                && (code[at + 2].opcode == OpCodes.Ldloc_S || code[at + 2].opcode == OpCodes.Ldloc)
                                                            // the clutter the branch tests
                && code[at + 3].opcode == OpCodes.Ldfld
                && code[at + 3].operand is System.Reflection.FieldInfo cf
                && cf.DeclaringType == typeof(ClutterSystem.Clutter);
            if (!shaped)
            {
                Plugin.Log.LogWarning("Grass stays under ground paint this session: the game's " +
                    "clutter placement isn't laid out as expected (ClutterSystem.GenerateVegPatch).");
                return code;
            }
            // brfalse and the inserted brtrue share this label, so a hidden spot is skipped
            // exactly like a spot with no ground.
            Label refuse = (Label)code[at + 1].operand;
            // The ground call gets the spot's address (ldloca). Loading the same local by value
            // passes Hidden the spot the ground call filled.
            CodeInstruction point = new(OpCodes.Ldloc, code[at - 4].operand);   // the spot, as passed
            // Jumps that landed on the branch body now land on the check first. Without moving
            // them, a path jumping straight in would skip the check.
            point.labels.AddRange(code[at + 2].labels);   // the branch's body takes over the labels
            code[at + 2].labels.Clear();
            // The array is built before InsertRange runs, so code[at + 2] here is still the
            // original clutter load. Inserting first would shift it to the new point load.
            code.InsertRange(at + 2, new[]
            {
                point,
                new CodeInstruction(OpCodes.Ldloc, code[at + 2].operand),   // the same clutter
                new CodeInstruction(OpCodes.Call, hidden),                  // Grass.Hidden(point, clutter)
                new CodeInstruction(OpCodes.Brtrue, refuse),                // refusal takes the branch's jump
            });
            Hooked = true;
            return code;
        }
    }
}
