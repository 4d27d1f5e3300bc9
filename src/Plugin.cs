using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PotatoPainter
{
    [BepInPlugin(Id, "PotatoPainter", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "potato.painter";
        public const string Version = "1.0.3";

        public const string ToolPrefab = "potato_runakefli";

        // what the pieces table is called to the game and to Jotunn
        public const string TablePrefab = "_PotatoRunakefliPieceTable";

        /// <summary>
        /// The per value goes in as the per-level amount, and true marks the item as recovered.
        /// </summary>
        static readonly (string item, int amount, int per)[] Recipe =
        {
            ("HardAntler", 1, 0),
            ("ElderBark", 5, 2),
            ("Raspberry", 10, 3),
            ("Blueberries", 10, 3),
            ("WitheredBone", 3, 1),
        };

        // What it costs to paint and to carve — an etching is a painting plus a second pass, so it
        // asks a little more.
        static readonly (string item, int amount)[] PaintedCost = { ("Coal", 1) };
        static readonly (string item, int amount)[] EtchedCost = { ("Coal", 1), ("Resin", 1) };

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static PieceTable Table;
        internal static ConfigEntry<bool> RuneLightShadows;

        void Awake()
        {
            Log = Logger;
            Instance = this;
            RuneLightShadows = Config.Bind("Rune lights", "Rune light shadows", false,
                "Etched runes' lights cast shadows, so their light stops at walls instead of shining through. Costs some frame time (about 1 ms with 11 runes nearby); only the nearest get shadows, as many as the game's Point light shadows setting allows.");
            // Read before any light is made, since Make looks at Shadows.
            RuneLight.Shadows = RuneLightShadows.Value;
            RuneLightShadows.SettingChanged += (_, __) =>
            {
                RuneLight.Shadows = RuneLightShadows.Value;
                // Existing lights took the old shadow setting when they were made, so each one is
                // remade to pick up the new one.
                foreach (Paint p in Paint.Loaded)
                    if (p && p.HasData) p.RemakeLight();
            };
            // Patches every [HarmonyPatch] class in this assembly, the nested ones here included.
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            // the vanilla prefabs aren't there until just after Awake returns — add everything then
            PrefabManager.OnVanillaPrefabsAvailable += AddContent;
        }

        static void AddContent()
        {
            // Unsubscribes first, so the content is added only once even if the event is raised
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddContent;

            var tokens = new Dictionary<string, string>
            {
                {"item_potato_runakefli", "Rúnakefli"},
                {"item_potato_runakefli_description", "A carved rune stick with pigment of berries, bark and bone. Paints runes onto walls, floors, rocks, trees and the ground, or etches them to glow. Middle mouse takes a rune away again."},
                {"msg_potato_paint_nosurface", "Nothing to paint on there"},
                {"msg_potato_paint_removed", "Paint removed"},
                {"msg_potato_paint_repeat", "Already painted there"},
                {"msg_potato_etch_nosurface", "Nothing to etch there"},
                {"msg_potato_paint_toofar", "Too far away to paint"},
                {"msg_potato_etch_toofar", "Too far away to etch"},
                {"msg_potato_etch_repeat", "Already etched there"},
                {"msg_potato_symbol_locked", "You haven't unlocked this symbol yet"},
            };
            // Token keys carry no "$"; the piece configs add it when they refer to them.
            foreach (Rune r in Runes.All)
            {
                tokens[r.NameToken] = Runes.Shown(r);
                tokens[r.DescriptionToken] = Runes.Describe(r);
            }
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string english = "English";
            loc.AddTranslation(ref english, tokens);

            // Order matters: the tool and the runes name the table by TablePrefab, so it comes
            // first. If one step fails, the ones after it are not added.
            try
            {
                AddTable();
                AddTool();
                AddRunes();
            }
            catch (Exception e)
            {
                Log.LogError("Couldn't add the Rúnakefli and its runes: " + e);
            }
        }

        static void AddTable()
        {
            // The game's own removal stays off for this table, and RemoveAimed handles the Remove
            // button instead.
            var table = new CustomPieceTable(TablePrefab, new PieceTableConfig { CanRemovePieces = false });
            PieceManager.Instance.AddPieceTable(table);
            Table = table.PieceTable;
        }

        static void AddTool()
        {
            var config = new ItemConfig
            {
                Name = "$item_potato_runakefli",
                Description = "$item_potato_runakefli_description",
                CraftingStation = "piece_workbench",
                PieceTable = TablePrefab,
            };
            foreach ((string item, int amount, int per) in Recipe)
            {
                // if a recipe item isn't there, leave it out of the recipe rather than refuse to
                // build the tool at all
                if (PrefabManager.Instance.GetPrefab(item))
                    config.AddRequirement(new RequirementConfig(item, amount, per, true));
                else
                    Log.LogWarning($"The Rúnakefli's recipe item {item} wasn't found; it's left out of the recipe this session.");
            }
            var tool = new CustomItem(ToolPrefab, "Hammer", config);
            // make it look like a carved stick rather than a hammer; if that part breaks on some
            // game version, the stick is still a tool and the rest of the mod is unaffected
            try
            {
                Tool.Dress(tool.ItemPrefab);
                Tool.Icon(tool.ItemDrop);
            }
            catch (Exception e)
            {
                Log.LogWarning("The Rúnakefli keeps the hammer's look this session: " + e);
            }
            ItemManager.Instance.AddItem(tool);
        }

        static void AddRunes()
        {
            int made = 0;
            // the costs name vanilla items — if any of them isn't there (a mod removed it), the
            // rune's cost just leaves that one out rather than refusing to add
            foreach (string item in PaintedCost.Concat(EtchedCost).Select(c => c.item).Distinct())
                if (!PrefabManager.Instance.GetPrefab(item))
                    Log.LogWarning($"The runes' cost item {item} wasn't found; it's left out of their cost this session.");
            foreach (Rune rune in Runes.All)
            {
                // A skipped design is not counted in made, so the log's "made of" shows how many
                // had art.
                if (Runes.ArtBytes(rune) == null) continue; // no bundled picture, no mark
                // Every design becomes two pieces, a painted one and an etched one, each on its
                // own tab.
                foreach (bool etched in new[] { false, true })
                {
                    var config = new PieceConfig
                    {
                        Name = "$" + rune.NameToken,
                        Description = "$" + rune.DescriptionToken,
                        PieceTable = TablePrefab,
                        Category = rune.Tab(etched),
                        AllowedInDungeons = false,
                    };
                    foreach ((string item, int amount) in etched ? EtchedCost : PaintedCost)
                        if (PrefabManager.Instance.GetPrefab(item))
                            config.AddRequirement(new RequirementConfig(item, amount, 0, true));
                    // the table's picture; a server doesn't make images, the client has the real thing
                    if (!GUIManager.IsHeadless())
                        config.Icon = Look.Icon(rune, etched);
                    var piece = new CustomPiece(etched ? rune.EtchedPrefab : rune.Prefab, true, config);
                    GameObject g = piece.PiecePrefab;
                    // the rune draws itself: no collider to stand in a builder's way and no mesh
                    // of its own are left on the piece
                    foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                    foreach (MeshRenderer m in g.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(m);
                    foreach (MeshFilter m in g.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(m);
                    var paint = g.AddComponent<Paint>();
                    paint.Art = rune.Art;
                    paint.Etched = etched;
                    PieceManager.Instance.AddPiece(piece);
                }
                made++;
            }
            Log.LogInfo($"Rúnakefli ready: {made} of {Runes.All.Count} designs ({Runes.All.Count(r => r.Row != Runes.Symbols)} runes, {Runes.All.Count(r => r.Row == Runes.Symbols)} symbols), painted and etched.");
        }

        void Update()
        {
            if (Doomed.Count > 0)
            {
                // Loops over a copy, so the loop still holds even if deleting touches the set.
                foreach (Paint p in Doomed.ToList())
                    if (p) p.Delete();
                Doomed.Clear();
            }

            // do nothing at all while an inventory or a menu is up
            Player player = Player.m_localPlayer;
            if (!player || !Table || !player.InPlaceMode()
                || Plugin.BuildPieces(player) != Table) return;
            if (!TakeInput(player)) return;
            // Removal runs only after the tool and TakeInput checks above it have passed.
            if (ZInput.GetButtonDown("Remove") || ZInput.GetButtonDown("JoyRemove")) RemoveAimed(player);
        }

        void LateUpdate()
        {
            Bend.Update();
            Ground.Update();
            Panel.Update();
            GlowCap.Update();
            Flat.Tick();
            Grass.Tick();
        }

        static void RemoveAimed(Player player)
        {
            var cam = GameCamera.instance;
            if (!cam) return;
            // The ray is capped at 50 m. The real limit is the player's place distance, measured
            // from the eye rather than the camera.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f,
                    Trace.Mask, QueryTriggerInteraction.Ignore))
                return;
            if (Vector3.Distance(hit.point, player.GetEyePoint()) > player.m_maxPlaceDistance)
                return;
            Vector3 point = hit.point;
            // Picks the rune the hit lands on: within 0.6 of its Size from the centre and under
            // 0.3 m off its plane. For a Size of 1 that is 0.6 m out and 0.3 m deep. Where marks
            // overlap, the highest Layer wins, then the nearest centre.
            Paint best = Paint.Loaded
                .Where(p => p && p.HasData && (p.Frame.Center - point).magnitude <= p.Size * 0.6f
                            && Mathf.Abs(Vector3.Dot(point - p.Frame.Center, p.Frame.Normal)) < 0.3f)
                .OrderByDescending(p => p.Layer).ThenBy(p => (p.Frame.Center - point).sqrMagnitude)
                .FirstOrDefault();
            if (!best) return;
            Vector3 where = best.Frame.Center;
            // The zone and ward checks use the rune's centre, not the hit point.
            if (Location.IsInsideNoBuildLocation(where))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                return;
            }
            if (!PrivateArea.CheckAccess(where, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return;
            }
            // the game's own rule on whether a piece may be removed right now
            Piece host = best.GetComponent<Piece>();
            // A paint with no Piece skips this rule and is removed without a refund.
            if (host && !host.CanBeRemoved())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
                return;
            }
            // the cost comes back before the paint goes
            if (host) host.DropResources(null);
            best.Delete();
            player.Message(MessageHud.MessageType.TopLeft, "$msg_potato_paint_removed");
        }

        /// <summary>
        /// Paints whose host is going away. They are filled from the ZNetScene.Destroy prefix but
        /// deleted in the next Update, not inside the game's own destroy call.
        /// </summary>
        internal static readonly HashSet<Paint> Doomed = new HashSet<Paint>();
        /// <summary>
        /// Accessors for private Player fields, looked up once.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces =
            AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
        internal static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        /// <summary>
        /// A delegate to the private Player.TakeInput, looked up once.
        /// </summary>
        static readonly Func<Player, bool> TakeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        /// <summary>
        /// Set by the UpdatePlacementGhost postfix and read by the TryPlacePiece postfix. Null
        /// means the game's own status stands with no message of ours.
        /// </summary>
        static string refused;

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        internal static class PlacementCheck
        {
            static void Postfix(Player __instance, GameObject ___m_placementMarkerInstance,
                ref Player.PlacementStatus ___m_placementStatus)
            {
                // Only while this tool's table is in hand; other build tools keep the vanilla
                // behaviour.
                if (!Table || BuildPieces(__instance) != Table) return;
                // no ground marker under a paint
                if (___m_placementMarkerInstance) ___m_placementMarkerInstance.SetActive(false);
                // the look that rides the ghost: local player only
                GameObject ghost = __instance == Player.m_localPlayer ? PlacementGhost(__instance) : null;
                var ghostPaint = ghost ? ghost.GetComponent<Paint>() : null;
                if (ghostPaint) ghostPaint.GhostUpdate(ghost.activeInHierarchy);
                refused = null;
                // Only a placement the game already finds valid is checked further, so the game's
                // own refusals keep their own messages.
                if (___m_placementStatus != Player.PlacementStatus.Valid) return;
                if (!Unlock.Open(__instance.GetSelectedPiece(), __instance))
                    // a PlacementStatus doesn't carry a message, so say it when the placement is refused
                    refused = "$msg_potato_symbol_locked";
                else refused = Paint.Refusal();
                // Invalid makes TryPlacePiece fail, and RefusedMessage then shows the reason kept
                // in refused.
                if (refused != null) ___m_placementStatus = Player.PlacementStatus.Invalid;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateWearNTearHover")]
        internal static class NoSupportColours
        {
            static bool Prefix(Player __instance, ref Piece ___m_hoveringPiece)
            {
                if (!Table || BuildPieces(__instance) != Table) return true;
                // Returning false skips the vanilla method for this table.
                ___m_hoveringPiece = null;  // no support colours on the aimed paint
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        internal static class RefusedMessage
        {
            static void Postfix(Player __instance, bool __result)
            {
                if (!__result && refused != null && Table && BuildPieces(__instance) == Table)
                    __instance.Message(MessageHud.MessageType.Center, refused);
            }
        }

        // a paint goes with the object it was put on, or with anything that object hangs from
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        internal static class HostDestroyed
        {
            static void Prefix(GameObject go)
            {
                // This runs on every networked destroy, so it returns early when no paint is
                // loaded.
                if (!go || Paint.Loaded.Count == 0) return;
                Transform t = go.transform;
                foreach (Paint p in Paint.Loaded)
                    if (p && p.CenterHost && (p.CenterHost == t || p.CenterHost.IsChildOf(t)))
                        Doomed.Add(p);
            }
        }
    }

    // the light an etched rune casts: a point light in the colour's own hue
    internal static class RuneLight
    {
        internal const float RangePerSize = 7f;
        internal const float IntensityPerGlow = 1.2f;
        internal const float Off = 0.15f;    // a hair in front of the wall or floor it's cut into
        internal const float LodDistance = 30f;  // beyond this (metres) the game hides the light

        // Config's "Rune light shadows" — no shadow casting, ever, until someone turns it on
        internal static bool Shadows;
        internal const float ShadowDistance = 20f;  // only beyond this are shadows off
        internal const float MaxBoost = 2.5f;
        internal const float WeightR = 0.325f;
        internal const float WeightG = 0.7152f;
        internal const float WeightB = 0.503f;

        // the same hue at full brightness — what Light.color is given
        internal static Color Hue(Color glow)
        {
            float top = glow.maxColorComponent;
            // Scales so the strongest channel is 1; for example (0.4, 0.2, 0) becomes (1, 0.5, 0).
            // All-dark stays black rather than dividing by zero.
            var hue = top > 0f ? glow / top : Color.black;
            hue.a = 1f;
            return hue;
        }

        // how bright the colour reads by itself — its weighted linear channels
        static float Brightness(Color c)
        {
            var l = c.linear;
            return WeightR * l.r + WeightG * l.g + WeightB * l.b;
        }

        // how much stronger the light is made for a hue that reads darker: the green weight over
        // the hue's brightness, kept between 1 and MaxBoost
        internal static float Boost(Color hue)
        {
            // Green at full brightness reads 0.7152 and gets 1. Pure red reads 0.325, so 0.7152 /
            // 0.325 gives about 2.2. Pure blue gives about 1.42. White reads 1.5432 and is clamped
            // up to 1. An all-dark hue hits the 1e-4 floor and is clamped to 2.5.
            return Mathf.Clamp(WeightG / Mathf.Max(Brightness(hue), 1e-4f), 1f, MaxBoost);
        }

        // the glow's strength, lifted by the boost of its hue
        internal static float Intensity(Color glow)
        {
            // For example, glow (0.4, 0.2, 0) gives 1.2 × 0.4 × the boost of (1, 0.5, 0). An
            // all-dark glow gives 0.
            return IntensityPerGlow * glow.maxColorComponent * Boost(Hue(glow));
        }

        // a light a hair in front of the frame, under parent if one is given. Returns null for an
        // all-dark colour: such a light would light nothing.
        internal static GameObject Make(Frame f, float size, Color glow, Transform parent, string name) // explicit names are "PotatoPainter … light"
        {
            if (glow.maxColorComponent <= 0f) return null;
            var host = new GameObject("PotatoPainter " + name + " light");
            host.SetActive(false); // until the glow is given — LightLod picks the light up on enable
            if (parent) host.transform.SetParent(parent, false);
            host.transform.position = f.Center + f.Normal * Off;
            Light l = host.AddComponent<Light>();
            Setup(l, size, glow);
            // Shadows are chosen only when a light is made, and Tint never touches them. This is
            // why changing the setting remakes every light.
            if (Shadows)
            {
                l.shadows = LightShadows.Soft;
                l.shadowStrength = 1f;
            }
            LightLod lod = host.AddComponent<LightLod>();
            lod.m_lightLod = true;
            lod.m_lightDistance = LodDistance;
            lod.m_shadowLod = Shadows;
            lod.m_shadowDistance = ShadowDistance;
            // Activated only once LightLod's settings are in place.
            host.SetActive(true);
            return host;
        }

        // recolour a light that is already there
        internal static void Tint(Light l, Color glow)
        {
            if (!l) return;
            l.color = Hue(glow);
            l.intensity = Intensity(glow);
        }

        internal static void Setup(Light l, float size, Color glow)
        {
            l.type = LightType.Point;
            l.color = Hue(glow);
            // For example, Size 1 gives a 7 m range.
            l.range = size * RangePerSize;
            l.intensity = Intensity(glow);
            // no shadows here — Make turns them on when the setting asks for them
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.Auto;
        }
    }

    internal sealed class Rune
    {
        internal string Row, Aett, Name, Sound, Letter, Art, Meaning, Note;
        internal int Position;
        internal string Boss, Also;

        /// <summary>
        /// Prefab and token names come from Art, so two runes sharing an Art would share names.
        /// </summary>
        internal string Prefab => "potato_paint_" + Art;
        internal string EtchedPrefab => "potato_etch_" + Art;
        internal string NameToken => "piece_" + Prefab;
        internal string DescriptionToken => "piece_" + Prefab + "_description";
        /// <summary>
        /// For example, Row "Symbols" with etched gives "Symbols: Etched"; any other row with
        /// painted gives "Runes: Painted".
        /// </summary>
        internal string Tab(bool etched) => (Row == Runes.Symbols ? "Symbols" : "Runes") + (etched ? ": Etched" : ": Painted");
    }
}
