/*
 * Drives the game from a script of text commands. Start loads the plugin through Chainloader.Load,
 * calls World.Start, and equips the prefab named by Plugin.ToolPrefab, whose build table puts the
 * player in place mode. Run takes one line, drops blanks and # lines, echoes the rest and hands
 * its words to Command. Command picks a case by the first word and the word count, and returns
 * false when none fits. Most cases end with Loop.Step, while turn, defeat, ward, nobuild, shadows,
 * day and sun only change state. Status prints the player, table, marks, grass, panel and dropped
 * items.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using PotatoPainter;
using TMPro;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// Plays the host: the game starts with the plugin loaded as BepInEx loads it, the Rúnakefli goes
/// into the player's hand, and each command is what the player does or what the game does to the
/// world. What the player would see is printed.
/// </summary>
public static class Host
{
    /// <summary>
    /// Writes Player's private m_placeRotation. UpdatePlacementGhost yaws the ghost by this step
    /// times m_placeRotationDegrees (22.5), so turn 4 gives 90 degrees.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, int> PlaceRotation = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

    public static void Start()
    {
        Chainloader.Load(typeof(Plugin));
        World.Start();
        GameObject tool = ObjectDB.instance.GetItemPrefab(Plugin.ToolPrefab);
        // EquipItem copies the item's build table into the player. Without the tool, InPlaceMode
        // stays false, so Player.Update neither shows a ghost nor places anything.
        if (tool) Player.m_localPlayer.EquipItem(tool.GetComponent<ItemDrop>().m_itemData);
        else Console.WriteLine("The Rúnakefli isn't there: nothing in hand.");
        Loop.Step();
    }

    public static void Run(string line)
    {
        line = line.Trim();
        // After this the trimmed line is not empty, so the split below always yields a w[0].
        if (line.Length == 0 || line.StartsWith("#")) return;
        Console.WriteLine("> " + line);
        // Removing empty entries lets doubled spaces between arguments still match the word counts
        // in Command.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // A known word with the wrong number of arguments also ends here, so "place now" is
            // reported as unknown.
            if (!Command(w)) Console.WriteLine($"unknown command or arguments: {line}");
        }
        catch (FormatException) { Console.WriteLine($"not a number in: {line}"); }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot on any machine. NumberStyles.Float also
    /// accepts a sign and an exponent, as in -1.5e2.
    /// </summary>
    private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    private static Vector3 V(string[] w, int at) => new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]));
    /// <summary>
    /// Only the exact words on and off pass. Anything else throws FormatException, which Run
    /// reports as not a number.
    /// </summary>
    private static bool On(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException();

    private static bool Command(string[] w)
    {
        Player player = Player.m_localPlayer;
        switch (w[0])
        {
            case "look" when w.Length == 7:
                Vector3 eye = V(w, 1);
                // Moves the body so its eye lands on the point. For example, with m_eye at local
                // (0, 1.6, 0), look 0 2 0 0 0 5 puts the player at (0, 0.4, 0).
                player.transform.position = eye - player.m_eye.localPosition;
                // The ghost and the hovered piece follow the camera, not the body: both Player
                // raycasts start at GameCamera and run along its forward axis, so the target point
                // decides where they land.
                Transform cam = GameCamera.instance.transform;
                cam.position = eye;
                cam.LookAt(V(w, 4));
                Loop.Step();
                return true;
            case "select" when w.Length == 3 && (w[2] == "painted" || w[2] == "etched"):
                // For example, select rune etched looks for potato_etch_rune, and select rune
                // painted looks for potato_paint_rune.
                string name = (w[2] == "etched" ? "potato_etch_" : "potato_paint_") + w[1];
                GameObject piece = Plugin.Table ? Plugin.Table.m_pieces.FirstOrDefault(p => p.name == name) : null;
                // A missing table or piece still returns true, so the line is not also reported as
                // unknown.
                if (!piece) { Console.WriteLine($"no piece {name} in the Rúnakefli's table"); return true; }
                // SetSelected also sets the table's category to the piece's. The next ghost update
                // rebuilds the ghost because m_ghostOf no longer matches.
                Plugin.Table.SetSelected(piece.GetComponent<Piece>());
                Loop.Step();
                return true;
            case "turn" when w.Length == 2:
                // Takes effect at the next ghost update. A non-integer such as 1.5 throws
                // FormatException.
                PlaceRotation(player) = int.Parse(w[1], CultureInfo.InvariantCulture);
                return true;
            case "place" when w.Length == 1:
                // Player.Update places the selected piece when GetButtonDown("Attack") holds and
                // that frame's ghost update found Valid. In a no-build zone or someone else's
                // ward, only a message appears.
                ZInput.Press("Attack");
                Loop.Step();
                return true;
            case "remove" when w.Length == 1:
                ZInput.Press("Remove");
                Loop.Step();
                return true;
            case "wait" when w.Length == 2:
                Loop.Run(F(w[1]));
                return true;
            case "menu" when w.Length == 2 && (w[1] == "open" || w[1] == "close"):
                // Opening does nothing outside place mode. While the window is up, TakeInput is
                // false, so the ghost stops updating and place does nothing.
                Hud.instance.ShowPieceSelection(w[1] == "open");
                Loop.Step();
                return true;
            case "slider" when w.Length == 3:
                // For example, slider 2 0.5 sets PotatoPainter_Slider2. GameObject.Find sees only
                // active objects, and setting value raises the slider's onValueChanged.
                Slider slider = GameObject.Find("PotatoPainter_Slider" + w[1])?.GetComponent<Slider>();
                if (!slider) { Console.WriteLine("no such slider shown"); return true; }
                slider.value = F(w[2]);
                Loop.Step();
                return true;
            case "click" when w.Length == 2 && (w[1] == "default" || w[1] == "light" || w[1] == "grass"):
                // The word is capitalised into the name, so click light finds PotatoPainter_Light.
                Button button = GameObject.Find("PotatoPainter_" + char.ToUpperInvariant(w[1][0]) + w[1].Substring(1))?.GetComponent<Button>();
                if (!button) { Console.WriteLine("no such button shown"); return true; }
                button.onClick.Invoke();
                Loop.Step();
                return true;
            case "destroy" when w.Length == 2:
                GameObject target = GameObject.Find(w[1]);
                if (!target) { Console.WriteLine($"no object {w[1]}"); return true; }
                ZNetScene.instance.Destroy(target);
                Loop.Step();
                return true;
            case "defeat" when w.Length == 2:
                // The boss is named by its prefab. Its key goes into ZoneSystem's HashSet, so
                // defeating it twice changes nothing.
                Character boss = ZNetScene.instance.GetPrefab(w[1])?.GetComponent<Character>();
                if (!boss) { Console.WriteLine($"no boss {w[1]}"); return true; }
                ZoneSystem.instance.SetGlobalKey(boss.m_defeatSetGlobalKey);
                return true;
            case "ward" when w.Length == 5:
                var ward = new GameObject("guard_stone");
                ward.transform.position = V(w, 1);
                // AddComponent runs OnEnable at once, so the ward is already in
                // PrivateArea.m_allAreas.
                ward.AddComponent<PrivateArea>().m_radius = F(w[4]);
                // An owner one past the session id makes the ward someone else's, so CheckAccess
                // denies points closer than the radius on x and z. For example, ward 0 0 0 5
                // blocks placing within 5 m of the origin at any height.
                ward.GetComponent<PrivateArea>().m_owner = ZDOMan.SessionID + 1;
                return true;
            case "nobuild" when w.Length == 5:
                var location = new GameObject("location");
                location.transform.position = V(w, 1);
                // m_noBuild defaults to true. UpdatePlacementGhost tests no-build zones before
                // wards, so a point inside both reports NoBuildZone.
                location.AddComponent<Location>().m_exteriorRadius = F(w[4]);
                return true;
            case "shadows" when w.Length == 2:
                ((ConfigEntry<bool>)Plugin.Instance.Config["Rune lights", "Rune light shadows"]).Value = On(w[1]);
                return true;
            case "bloom" when w.Length == 2:
                GameCamera.instance.GetComponent<PostProcessingBehaviour>().profile.bloom.enabled = On(w[1]);
                Loop.Step();
                return true;
            case "day" when w.Length == 2:
                // Color.Lerp clamps t to 0..1: day 0.5 gives the midpoint of the two ambients, and
                // day 2 is the same as day 1.
                RenderSettings.ambientLight = Color.Lerp(World.NightAmbient, World.DayAmbient, F(w[1]));
                return true;
            case "sun" when w.Length == 2:
                // Only the light component is switched. m_isDaylight is untouched, so
                // EnvMan.IsDaylight still reports day.
                EnvMan.instance.m_dirLight.enabled = On(w[1]);
                return true;
            case "status" when w.Length == 1:
                Status();
                return true;
        }
        return false;
    }

    private static string C(Color c) => $"({c.r:0.000}, {c.g:0.000}, {c.b:0.000})";

    // a sheet's host, size and where its drawn cells lie on average
    private static void Sheet(string kind, Renderer r)
    {
        Mesh mesh = r.GetComponent<MeshFilter>().sharedMesh;
        Vector3[] v = mesh.vertices;
        int[] t = mesh.triangles;
        // The mean runs over triangle indices, not distinct vertices, so a vertex shared by three
        // triangles weighs three times. The points are in world space.
        Vector3 mean = t.Length == 0 ? Vector3.zero : t.Aggregate(Vector3.zero, (s, i) => s + r.transform.TransformPoint(v[i])) / t.Length;
        // Each cell is counted as 12 indices (four triangles), so 48 indices print as 4 cells.
        Console.WriteLine($"  {kind} on {r.transform.parent?.name ?? "(world)"}: {v.Length} vertices, {t.Length / 12} cells, mean {mean.x:0.0000}, {mean.y:0.0000}, {mean.z:0.0000}");
    }

    private static void Status()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData hand = player.GetRightItem();
        Console.WriteLine($"in hand: {(hand != null ? Localization.instance.Localize(hand.m_shared.m_name) : "nothing")}");
        if (Plugin.Table)
            Console.WriteLine($"table {Plugin.TablePrefab}: {Plugin.Table.m_pieces.Count} pieces, {Plugin.Table.m_availablePieces.Count} available; selected {Plugin.Table.GetSelectedPiece()?.name ?? "none"}");
        foreach (Paint p in Paint.Loaded.Where(p => p && p.HasData))
        {
            Built b = p.Drawn;
            // the colours as drawn: the first sheet's property block
            var drawn = new MaterialPropertyBlock();
            // If the mark is untraced or has no live stroke, the block stays empty and the printed
            // colours are the block's defaults.
            b?.Strokes.FirstOrDefault(r => r)?.GetPropertyBlock(drawn);
            Console.WriteLine($"mark {p.name} ({(p.Etched ? "etched" : "painted")}) at {p.Frame.Center} normal {p.Frame.Normal} up {p.Frame.Up} size {p.Size:0.00} m layer {p.Layer} colour {C(drawn.GetColor("_Color"))} emission {C(drawn.GetColor("_EmissionColor"))}");
            if (b == null) { Console.WriteLine("  not traced yet"); continue; }
            foreach (Renderer r in b.Strokes.Concat(b.Halos).Where(r => r)) Sheet(b.Halos.Contains(r) ? "halo" : "sheet", r);
            Light l = b.Light ? b.Light.GetComponent<Light>() : null;
            if (l) Console.WriteLine($"  light range {l.range:0.00} intensity {l.intensity:0.000} colour {C(l.color)} shadows {l.shadows}");
            if (b.Benders.Count > 0) Console.WriteLine($"  benders {b.Benders.Count}");
            if (b.Flattened.Count > 0) Console.WriteLine($"  holds flat: {string.Join(", ", b.Flattened.Where(r => r).Select(r => r.name))}");
            if (b.OnGround && ClutterSystem.instance)
            {
                // side is the mark's second in-plane axis. A blade counts when its offset along
                // both side and Up is within half the size, so size 1 counts blades up to 0.5 m
                // each way, at any depth along the normal.
                Vector3 side = Vector3.Cross(p.Frame.Normal, p.Frame.Up);
                int standing = ClutterSystem.instance.Blades.Count(x => Mathf.Abs(Vector3.Dot(x - p.Frame.Center, side)) <= p.Size / 2 && Mathf.Abs(Vector3.Dot(x - p.Frame.Center, p.Frame.Up)) <= p.Size / 2);
                Console.WriteLine($"  grass standing in its square: {standing}");
            }
        }
        // Previews are found by name alone: MeshRenderers whose names start with Trace.Prefix plus
        // preview, with " halo " in the name marking a halo.
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name.StartsWith(Trace.Prefix + "preview")))
            Sheet(r.name.Contains(" halo ") ? "preview halo" : "preview", r);
        if (ClutterSystem.instance) Console.WriteLine($"grass: {ClutterSystem.instance.Blades.Count()} blades standing; hook {(Grass.On ? "on" : "off")}");
        GameObject vpo = GameObject.Find("vpo_rock");
        Renderer vr = vpo ? vpo.GetComponentInChildren<Renderer>() : null;
        if (vr) Console.WriteLine($"vpo_rock: materials {string.Join(", ", vr.sharedMaterials.Select(m => m.name))}; batching {(vpo.GetComponent<MonoBehaviour>() is Behaviour vb && vb.enabled ? "on" : "off")}");
        GameObject panel = GameObject.Find("PotatoPainter_Panel");
        if (panel)
        {
            // Only the panel's direct children are searched, since enumerating a Transform yields
            // its immediate children. A missing child prints as empty text.
            string Text(string n) => panel.transform.Cast<Transform>().FirstOrDefault(t => t.name == "PotatoPainter_" + n)?.GetComponent<TMP_Text>()?.text;
            Console.WriteLine($"panel {Text("Title")}");
            for (int i = 0; i < 4; i++) Console.WriteLine($"  {Text("Label" + i)}: {Text("Value" + i)}");
            Image swatch = panel.transform.Cast<Transform>().FirstOrDefault(t => t.name == "PotatoPainter_Swatch")?.GetComponent<Image>();
            if (swatch) Console.WriteLine($"  swatch {C(swatch.color)}");
            // Prints the raw string stored in the player's custom data, not the panel's fields.
            Console.WriteLine($"  saved {(player.m_customData.TryGetValue("PotatoPainter.Panel", out string saved) ? saved : "nothing")}");
            foreach (Button button in panel.GetComponentsInChildren<Button>())
                Console.WriteLine($"  button {button.GetComponentInChildren<UnityEngine.UI.Text>()?.text ?? button.GetComponentInChildren<TMP_Text>()?.text}");
        }
        // s_instances holds the enabled ItemDrops, so resources left by Piece.DropResources show
        // here with their stack counts.
        foreach (ItemDrop item in ItemDrop.s_instances.Where(i => i))
            Console.WriteLine($"dropped {item.name} x{item.m_itemData.m_stack} at {item.transform.position}");
    }
}
