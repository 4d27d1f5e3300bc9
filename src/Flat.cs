using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PotatoPainter;

// While a paint holds a renderer, its rippling VPO materials are swapped for copies without the ripple and the object's VPO component is switched off; a second after the last hold lets go, the original materials are given back.
internal static class Flat
{
    private static readonly int Ripple = Shader.PropertyToID("_RippleDistance");
    private static readonly Dictionary<Material, Material> flatOf = new();
    private static readonly Dictionary<Renderer, (Material[] saved, int holds, Behaviour vpo)> held = new();
    // A count per VPO component: several held renderers may share one, and it is switched back on only when the last lets go.
    private static readonly Dictionary<Behaviour, int> vpoOff = new();

    private static bool Rippled(Material m) => m && m.shader && m.shader.name.StartsWith("VPO/", StringComparison.Ordinal) && m.HasProperty(Ripple) && m.GetFloat(Ripple) != 0;

    // An object's VPO component rides on it or on a parent; the nearest one above the renderer is the one that is meant.
    private static Behaviour VpoOf(Renderer r)
    {
        // The type is looked up only once; when it is not found, no VPO component is ever
        // switched.
        if (!vpoLooked)
        {
            vpoLooked = true;
            vpoType = AccessTools.TypeByName("ValheimPerformanceOptimizations.Patches.IndirectRendering.VPOBatchedPrefab");
        }
        return vpoType != null ? r.GetComponentInParent(vpoType, true) as Behaviour : null;
    }

    private static Type vpoType;
    private static bool vpoLooked;

    private const float GiveBackAfter = 1;

    // Returns whether anything was flattened, which Etched records.
    internal static bool Hold(Renderer r)
    {
        if (!r) return false;
        // A renderer already held only counts one more hold and stops any give-back waiting for
        // it; its materials are not swapped again.
        if (held.TryGetValue(r, out var g)) { held[r] = (g.saved, g.holds + 1, g.vpo); letGo.Remove(r); return true; }
        Material[] saved = r.sharedMaterials;
        bool any = false;
        Material[] flat = new Material[saved.Length];
        for (int i = 0; i < saved.Length; i++)
        {
            Material m = saved[i];
            if (!Rippled(m)) { flat[i] = m; continue; }
            // A copy that has since been destroyed is made anew.
            if (!flatOf.TryGetValue(m, out var f) || !f)
            {
                // One shared copy per material, with the ripple off.
                f = new Material(m) { name = m.name + " (PotatoPainter flat)" };
                f.SetFloat(Ripple, 0);
                flatOf[m] = f;
            }
            flat[i] = f;
            any = true;
        }
        // A renderer with nothing rippled is not recorded, so releasing it later does nothing.
        if (!any) return false;
        // VPO's component for the object is switched off while it is held, or it keeps drawing the original materials.
        var vpo = VpoOf(r);
        // Only the first hold on a shared component switches it off.
        if (vpo) { vpoOff.TryGetValue(vpo, out int n0); vpoOff[vpo] = n0 + 1; if (n0 == 0) vpo.enabled = false; }
        r.sharedMaterials = flat;
        held[r] = (saved, 1, vpo);
        return true;
    }

    internal static void Release(Renderer r)
    {
        // A destroyed renderer is still found by reference, so its hold can be let go.
        if (r is null || !held.TryGetValue(r, out var h)) return;
        if (h.holds > 1) { held[r] = (h.saved, h.holds - 1, h.vpo); return; }
        // The entry stays at zero holds until given back, so a Hold in between reuses the saved
        // materials.
        held[r] = (h.saved, 0, h.vpo);
        // Given back a little later, so a hold that comes straight back does not swap the materials again.
        letGo[r] = Time.time;
    }

    private static readonly Dictionary<Renderer, float> letGo = new();
    private static readonly List<Renderer> due = new();

    private static void Give(Renderer r)
    {
        if (held.TryGetValue(r, out var h) && h.holds <= 0)
        {
            held.Remove(r);
            // A destroyed renderer gets no materials back, but its VPO count is still lowered.
            if (r) r.sharedMaterials = h.saved;
            if (h.vpo && vpoOff.TryGetValue(h.vpo, out var n)) { if (n > 1) vpoOff[h.vpo] = n - 1; else { vpoOff.Remove(h.vpo); h.vpo.enabled = true; } }
            else if (h.vpo is not null) vpoOff.Remove(h.vpo);
        }
    }

    // Renderers let go of long enough ago get their original materials back.
    internal static void Tick()
    {
        if (letGo.Count == 0) return;
        float now = Time.time;
        // Due renderers are gathered first, since letGo cannot change while it is enumerated.
        due.Clear();
        // A renderer let go at 10.0 seconds is given back on the first tick at or after 11.0.
        foreach (var kv in letGo)
            if (now - kv.Value >= GiveBackAfter) due.Add(kv.Key);
        foreach (var r in due) { letGo.Remove(r); Give(r); }
    }
}
