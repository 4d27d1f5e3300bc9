using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PotatoPainter
{
  /// <summary>A painted or etched rune — one fixed stroke set with a world position, its size, colour and glow. Painted or etched is chosen when it is placed (Settings.Etched), matching mallets.</summary>
  public sealed class Paint : MonoBehaviour, IPlaced
  {
    /// <summary>
    /// Every placed mark that has started and is not a ghost; OnDestroy takes it out again. Repeat,
    /// pile and layer checks only see marks in this list.
    /// </summary>
    internal static readonly List<Paint> Loaded = new List<Paint>();
    /// <summary>
    /// Left at 0 when placement wrote no aim. Load reads 0 as a refused placement, so this key is
    /// written last in OnPlaced.
    /// </summary>
    private static readonly int KVersion = "PotatoPainter.Version".GetStableHashCode();
    private static readonly int KCenter = "PotatoPainter.Center".GetStableHashCode();
    private static readonly int KNormal = "PotatoPainter.Normal".GetStableHashCode();
    private static readonly int KUp = "PotatoPainter.Up".GetStableHashCode();
    private static readonly int KTree = "PotatoPainter.Tree".GetStableHashCode();
    private static readonly int KSize = "PotatoPainter.Size".GetStableHashCode();
    private static readonly int KColor = "PotatoPainter.Color".GetStableHashCode();
    private static readonly int KLayer = "PotatoPainter.Layer".GetStableHashCode();
    private static readonly int KGlow = "PotatoPainter.Glow".GetStableHashCode();
    private static readonly int KLight = "PotatoPainter.Light".GetStableHashCode();
    /// <summary>How the mark shares the light — set to 1 for marks placed with the kept-glow share.</summary>
    private static readonly int KGlowShare = "PotatoPainter.GlowShare".GetStableHashCode();
    private static readonly int KGrass = "PotatoPainter.Grass".GetStableHashCode();
    public string Art;
    public bool Etched;
    /// <summary>Size a rune is cast at by default.</summary>
    internal const float DefaultSize = 0.5f;
    /// <summary>Scratch for the aim recorded when one is cast, made once.</summary>
    private static Frame aim;
    /// <summary>Whether the aim at the cast was past the player's reach rather than off the world — told apart so one cast where the point is out of reach says as much instead of that there was no surface. Reach is the player's m_maxPlaceDistance, measured from the player's eye.</summary>
    private static bool aimValid, aimFar;
    /// <summary>When that aim was taken — a cast this long after it found no surface is from an eye since looked away.</summary>
    private static float aimTime;
    /// <summary>Stacking level a rune cast at that aim would have — where it lies against the runes already covering that patch, recorded with the aim for the same reason.</summary>
    private static int aimLayer;
    /// <summary>What building the last preview cost on the game thread, in seconds. Held so the next preview waits long enough to keep that share of a frame small.</summary>
    private static float previewCost;
    /// <summary>What that aim said — for Paint to record with it, so it's told apart from another cast.</summary>
    private static Rune aimRune;
    private static bool aimEtched;
    private static float aimSize = DefaultSize;
    private static Color aimCol, aimGlow;
    private static bool aimLit, aimCut;
    /// <summary>How near a stroke a cast counts as adding to what's already there rather than stacking on top of it, as a share of the smaller rune.</summary>
    private const float RepeatShare = 0.15f;
    internal Rune Rune;
    internal Frame Frame;
    internal float Size;
    internal Color Col;
    internal Color Glow;
    internal int Layer;
    internal bool CutGrass;
    internal bool Lit;
    /// <summary>The day-cycle dim (Dim) on top of the share the light itself takes out; tinting reads the total.</summary>
    internal Color Emission
    {
      get
      {
        // Painted runes never emit; only etched ones reach the glow cap and the day dim.
        if (!Etched) return Color.black;
        var e = GlowCap.Emission(Glow, GlowShare) * Dim;
        e.a = 1f;
        return e;
      }
    }

    internal float Dim = 1f;

    /// <summary>What the finished mark is drawn with — colour as placed. Read by Dragging to hand it into the carry.</summary>
    internal Color DrawCol { get { return Col; } }

    /// <summary>When the sun was last looked at for a kept rune — a cycle turns over in minutes, so it isn't read on every frame.</summary>
    private float nextSun;
    /// <summary>How much light the glow itself lets off, out of what it was given — read from the mark itself.</summary>
    internal float Share
    {
      get
      {
        if (!Etched) return 0f;
        // Marks saved with the kept share store the share as the glow colour's own brightness.
        // Older marks divide by the colour's cap instead, with a floor of 0.001 so a zero cap
        // can't divide by zero.
        if (GlowShare) return Mathf.Clamp01(Glow.maxColorComponent);
        return Mathf.Clamp01(Glow.maxColorComponent / Mathf.Max(GlowCap.Cap(Glow, GlowCap.Bloom), 0.001f));
      }
    }
    /// <summary>The drawn stroke set's host — the pending job's while one is being built, the finished set's otherwise.</summary>
    internal Transform CenterHost { get { return job != null && job.Built.CenterHost ? job.Built.CenterHost : built?.CenterHost; } }
    /// <summary>The drawn stroke set, for Dragging to take for the carry (Paint has no data while held).</summary>
    internal Built Drawn { get { return built; } }
    /// <summary>How far the strokes sit off the surface, raised per stacking level.</summary>
    private float Lift { get { return 0.004f + 0.002f * Layer; } }
    /// <summary>Whether the mark has loaded its data, and whether its glow lets off its own light.</summary>
    internal bool HasData, GlowShare;

    private ZNetView nview;
    /// <summary>Placed copies keep going; the one wearing the ghost draws the preview while the cast is shown.</summary>
    private bool ghost, listed, placedWithoutAim, repeat;
    private Built built, preview;
    private Trace.Job job;
    private Light previewLight;
    /// <summary>When the hosts under the mark are next checked, and when the preview was last built.</summary>
    private float nextCheck, previewTime;
    /// <summary>What the last cast-mode preview was taken of — when nothing it reads has moved, the preview is rebuilt less often.</summary>
    private Vector3 lastEye = Vector3.positiveInfinity, lastDir;
    private int lastSettings = -1;
    /// <summary>The placement rotation the preview was last built with.</summary>
    private float lastTurn;
    private static readonly AccessTools.FieldRef<Player, int> PlaceRotation = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
    private static readonly AccessTools.FieldRef<Player, float> PlaceRotationDegrees = AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
    /// <summary>Where the ghost's grass patch was cut from, so it's cleared when the aim moves.</summary>
    private Vector3? ghostGrassAt;
    internal bool RemakeLight()
    {
      // Needs a finished etched, lit mark that drew at least one sheet. Otherwise there is nothing
      // to light and false is returned.
      if (built == null || !Etched || !Lit || built.Sheets == 0) return false;
      if (built.Light)
      {
        built.Objects.Remove(built.Light);
        Destroy(built.Light);
      }
      built.Light = RuneLight.Make(Frame, Size, Emission, built.CenterHost, "etch " + Rune.Art);
      if (built.Light) built.Objects.Add(built.Light);
      return built.Light;
    }

    /// <summary>Recolours the finished mark from what it is now — the strokes, the halos and the light at once.</summary>
    internal bool Retint()
    {
      if (built == null || !Etched) return false;
      var e = Emission;
      foreach (var r in built.Strokes) if (r) Look.Colour(r, DrawCol, e);
      foreach (var r in built.Halos) if (r) Look.HaloColour(r, e);
      if (built.Light) RuneLight.Tint(built.Light.GetComponent<Light>(), e);
      return true;
    }

    private void Awake()
    {
      nview = GetComponent<ZNetView>();
      Rune = Runes.All.FirstOrDefault(r => r.Art == Art);
    }

    private void Start()
    {
      // Headless servers draw nothing, and an Art that names no known rune has nothing to draw, so
      // the component turns itself off.
      if (GUIManager.IsHeadless() || Rune == null) { enabled = false; return; }
      // Without network data this is a preview copy; it never joins Loaded or loads data.
      ghost = Player.IsPlacementGhost(gameObject) || !nview || nview.GetZDO() == null;
      if (ghost) return;
      Loaded.Add(this);
      listed = true;
      Load();
    }

    /// <summary>Placement calls this once the object's in — the recorded aim is written into the object's data, or the placement is marked to be refused.</summary>
    public void OnPlaced()
    {
      if (!nview || nview.GetZDO() == null) return;
      // The aim must be valid and under a second old. An aim from an earlier look would place the
      // mark where the eye no longer points.
      if (!(aimValid && Time.time - aimTime <= 1f))
      {
        placedWithoutAim = true;
        return;
      }
      // Share is passed as true because a placement always saves KGlowShare as 1, which is what a
      // stored repeat would carry.
      if (Loaded.Any(p => p && p.HasData && Repeats(p, Rune, Etched, aim, aimSize, aimCol, aimGlow, aimLit, true)))
      {
        repeat = true;
        return;
      }
      // The layer is worked out again here because marks may have loaded since the last preview.
      aimLayer = Paint.LayerAt(aim.Center, aimSize, null);
      var z = nview.GetZDO();
      z.Set(KCenter, aim.Center);
      z.Set(KNormal, aim.Normal);
      z.Set(KUp, aim.Up);
      z.Set(KTree, aim.Tree ? 1 : 0);
      z.Set(KSize, aimSize);
      z.Set(KColor, new Vector3(aimCol.r, aimCol.g, aimCol.b));
      z.Set(KLayer, aimLayer);
      if (Etched)
      {
        z.Set(KGlow, new Vector3(aimGlow.r, aimGlow.g, aimGlow.b));
        z.Set(KGlowShare, 1);
        // Stored as 1 or 2 rather than 0 or 1, so a missing key (read as 1) still loads as lit.
        // KGrass uses the same rule.
        z.Set(KLight, aimLit ? 1 : 2);
      }
      z.Set(KGrass, aimCut ? 1 : 2);
      z.Set(KVersion, 1);
      // The object is moved onto the aimed point so its position matches the stored centre.
      z.SetPosition(aim.Center);
      transform.position = aim.Center;
    }

    private void Load()
    {
      var z = nview.GetZDO();
      // Only the owner destroys a refused placement and shows why. Other peers return with HasData
      // false, so Update does nothing for them.
      if (z.GetInt(KVersion, 0) == 0)
      {
        if (nview.IsOwner())
        {
          if (repeat) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Etched ? "$msg_potato_etch_repeat" : "$msg_potato_paint_repeat");
          else if (placedWithoutAim) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Etched ? "$msg_potato_etch_nosurface" : "$msg_potato_paint_nosurface");
          ZNetScene.instance.Destroy(gameObject);
        }
        return;
      }
      Frame = new Frame {
        Center = z.GetVec3(KCenter, transform.position),
        Normal = z.GetVec3(KNormal, Vector3.up),
        Up = z.GetVec3(KUp, Vector3.forward),
        Tree = z.GetInt(KTree, 0) != 0
      };
      Size = z.GetFloat(KSize, Paint.DefaultSize);
      var c = z.GetVec3(KColor, new Vector3(Look.RedOchre.r, Look.RedOchre.g, Look.RedOchre.b));
      Col = new Color(c.x, c.y, c.z, 1f);
      // Painted marks load a black glow, so Repeats compares them as equal on glow.
      var g = Etched ? z.GetVec3(KGlow, new Vector3(Look.Ember.r, Look.Ember.g, Look.Ember.b)) : Vector3.zero;
      Glow = new Color(g.x, g.y, g.z, 1f);
      Lit = Etched && z.GetInt(KLight, 1) != 2;
      GlowShare = Etched && z.GetInt(KGlowShare, 0) == 1;
      CutGrass = z.GetInt(KGrass, 1) != 2;
      Layer = z.GetInt(KLayer, 0);
      HasData = true;
      // If this copy was deleted as a duplicate, it must not build strokes.
      if (ClearPile()) return;
      Rebuild();
    }

    /// <summary>What makes a cast of this kind impossible now, null when it stands — what the preview names before casting.</summary>
    internal static string Refusal()
    {
      if (!aimValid && aimFar) return aimEtched ? "$msg_potato_etch_toofar" : "$msg_potato_paint_toofar";
      if (!(aimValid && Time.time - aimTime <= 1f)) return aimEtched ? "$msg_potato_etch_nosurface" : "$msg_potato_paint_nosurface";
      if (aimRune != null && Loaded.Any(p => p && p.HasData && Repeats(p, aimRune, aimEtched, aim, aimSize, aimCol, aimGlow, aimLit, true)))
        return aimEtched ? "$msg_potato_etch_repeat" : "$msg_potato_paint_repeat";
      return null;
    }

    /// <summary>Whether two marks are the same mark set down again — the same rune, kind, size, colour, glow and light, the same standing on the stone, and their faces pointing the same way.</summary>
    private static bool Repeats(Paint p, Rune rune, bool etched, Frame f, float size, Color col, Color glow, bool lit, bool share)
    {
      // Centres must be closer than 15% of the smaller size, e.g. sizes 0.5 and 1 give 0.075. A
      // dot above 0.9 means the normals lie within about 26 degrees.
      return p.Rune == rune && p.Etched == etched && Mathf.Abs(p.Size - size) < 0.01f
        && Near(p.Col, col) && Near(p.Glow, glow) && p.Lit == lit
        && (!etched || p.GlowShare == share)
        && Vector3.Distance(p.Frame.Center, f.Center) < Mathf.Min(p.Size, size) * RepeatShare
        && Vector3.Dot(p.Frame.Normal, f.Normal) > 0.9f;
    }

    private static bool Near(Color a, Color b)
    {
      return Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f;
    }

    /// <summary>Repeats of one mark landing in the same place are reduced to one: the deepest-layered keeps, the rest are deleted, and the kept one is re-layered on top of whatever else overlaps it. Returns whether this mark was among those deleted.</summary>
    private bool ClearPile()
    {
      var pile = Loaded.Where(p => p && p.HasData && Repeats(p, Rune, Etched, Frame, Size, Col, Glow, Lit, GlowShare)).ToList();
      if (pile.Count < 2) return false;
      // The copy with the highest Layer value is the one kept.
      var keep = pile.OrderByDescending(p => p.Layer).First();
      var dying = new HashSet<Paint>(pile.Where(p => p != keep));
      var layer = 0;
      foreach (var p in Loaded)
      {
        // Only marks below the kept one count, so the kept mark can only stay or move down.
        if (!p || !p.HasData || pile.Contains(p) || p.Layer >= keep.Layer) continue;
        // Overlap means centres closer than 90% of the mean size, e.g. two 0.5 marks overlap under
        // 0.45 apart.
        if (Vector3.Distance(p.Frame.Center, keep.Frame.Center) < (p.Size + keep.Size) * 0.5f * 0.9f)
          layer = Mathf.Max(layer, p.Layer + 1);
      }
      foreach (var p in dying)
      {
        // Cleared before deleting because destruction lands later. Until then, other piles and
        // repeat checks already skip this copy.
        p.HasData = false;
        p.Delete();
      }
      if (keep.Layer != layer) keep.SetLayer(layer);
      return dying.Contains(this);
    }

    /// <summary>Moves the mark to another stacking level, saved with it, and rebuilds it there.</summary>
    private void SetLayer(int layer)
    {
      if (!nview || !nview.IsValid()) return;
      // Ownership is claimed first so this peer is the one writing the layer.
      nview.ClaimOwnership();
      nview.GetZDO().Set(KLayer, layer);
      Layer = layer;
      // A mark not yet building is left alone, since Load's own Rebuild follows with the new
      // Layer.
      if (built != null || job != null) Rebuild();
    }

    private void Rebuild()
    {
      // A rebuild takes the current day-cycle dim before the strokes are drawn.
      if (Etched)
      {
        UpdateDim();
        // Up to one extra random second spreads sun checks across frames when many marks load
        // together.
        nextSun = Time.time + 2f + UnityEngine.Random.value;
      }
      job = Trace.Job.Prepare(Frame, Size, Lift, Look.Material(Rune, Etched),
        Etched ? Look.HaloFor(Rune) : null, DrawCol, Emission, false, (Etched ? "etch " : "paint ") + Rune.Art);
      Trace.Run(job);
      nextCheck = Time.time + 2f + UnityEngine.Random.value;
    }

    /// <summary>Takes the finished stroke set on the game thread once its job is done.</summary>
    private void Apply(Trace.Job j)
    {
      var b = j.Finish();
      // The old strokes stay until the new set is ready, so the mark never blinks out.
      built?.Clear();
      built = b;
      if (Etched && Lit && built.Sheets > 0)
      {
        built.Light = RuneLight.Make(Frame, Size, Emission, built.CenterHost, "etch " + Rune.Art);
        if (built.Light) built.Objects.Add(built.Light);
      }
      if (Etched) Retint();
      Grass.Set(this, built.OnGround && CutGrass, Frame, Size);
    }

    private bool UpdateDim()
    {
      var day = SunDim.Day();
      var sun = SunDim.Sun(Frame, Size);
      var d = SunDim.Factor(Glow, Share, day, sun, GlowCap.Bloom);
      // Changes of 0.01 or less are ignored, so a slow sun doesn't retint every check.
      if (Mathf.Abs(d - Dim) <= 0.01f) return false;
      Dim = d;
      return true;
    }

    private void Update()
    {
      if (ghost) return;
      if (!HasData) return;
      if (job != null)
      {
        // With no finish slot free, the job is kept and tried again next frame.
        if (!job.Ready || !Trace.TakeFinishSlot()) return;
        var j = job;
        job = null;
        Apply(j);
      }
      // The sun is checked every two seconds, and the hosts under the mark likewise; a changed host set rebuilds the mark.
      if (Etched && built != null && Time.time >= nextSun)
      {
        nextSun = Time.time + 2f;
        if (UpdateDim()) Retint();
      }
      if (Time.time < nextCheck || built == null) return;
      nextCheck = Time.time + 2f;
      var now = Trace.HostIds(Frame.Center, Size);
      // Hosts under the mark changed, so the strokes are rebuilt to sit on what is there now.
      if (!now.SetEquals(built.Hosts)) Rebuild();
    }

    /// <summary>Casting a rune shows it wherever the eye is pointed. The preview is rebuilt at most every tenth of a second while the eye, the rotation or the settings move, every half second otherwise, and never more often than four times what the last build cost.</summary>
    private void Preview()
    {
      var cam = Utils.GetMainCamera();
      if (!cam) return;
      var from = cam.transform.position;
      var dir = cam.transform.forward;
      var player = Player.m_localPlayer;
      // Rotation is steps times degrees per step, wrapped into [0, 360); e.g. 5 × 22.5 = 112.5.
      var rotation = player ? Mathf.Repeat(PlaceRotation(player) * PlaceRotationDegrees(player), 360f) : 0f;
      // A squared distance of 0.0001 is one centimetre of eye movement.
      var moved = (from - lastEye).sqrMagnitude >= 0.0001f || Vector3.Angle(dir, lastDir) > 0.05f || rotation != lastTurn || Settings.Version != lastSettings;
      // E.g. a last build of 0.05 s holds the next one off for 0.2 s, even while moving.
      if (Time.time - previewTime < Mathf.Max(moved ? 0.1f : 0.5f, previewCost * 4f)) return;
      lastEye = from; lastDir = dir; lastTurn = rotation; lastSettings = Settings.Version;
      previewTime = Time.time;
      var size = Settings.Size;
      var col = Settings.Colour(Etched);
      var kept = Settings.KeptFor(Etched);
      var glow = Settings.GlowFor(Etched);
      preview?.Clear();
      aimValid = Trace.Aim(from, dir, 50f, size, cam.transform.right, rotation, out aim);
      // Reach is measured from the player's eye point, not the camera, matching placement
      // distance.
      var far = aimValid && player && Vector3.Distance(player.GetEyePoint(), aim.Center) > player.m_maxPlaceDistance;
      // A point past reach is invalid but flagged far, so Refusal reports too far rather than no
      // surface.
      aimFar = far && player;
      aimValid = aimValid && !far;
      aimTime = Time.time;
      aimRune = Rune;
      aimEtched = Etched;
      aimSize = size;
      aimCol = col;
      aimGlow = kept;
      aimLit = Etched && Settings.Light;
      aimCut = Settings.CutGrass;
      if (!aimValid)
      {
        Grass.Clear(this);
        ghostGrassAt = null;
        if (previewLight) previewLight.enabled = false;
        return;
      }
      // The ghost's cut patch is dropped when grass cutting is off or the aim has moved over 0.25.
      if (ghostGrassAt.HasValue && (!Settings.CutGrass || Vector3.Distance(ghostGrassAt.Value, aim.Center) > 0.25f))
      {
        Grass.Clear(this);
        ghostGrassAt = null;
      }
      aimLayer = Paint.LayerAt(aim.Center, size, null);
      if (Etched)
      {
        // The preview's glow is dimmed for the sun just as a placed mark's would be.
        var dim = SunDim.Factor(kept, Settings.Glow, SunDim.Day(), SunDim.Sun(aim, size), GlowCap.Bloom);
        glow *= dim;
        glow.a = 1f;
      }
      var sw = System.Diagnostics.Stopwatch.StartNew();
      preview = Trace.Build(aim, size, 0.004f + 0.002f * aimLayer, Look.Material(Rune, Etched),
        Etched ? Look.HaloFor(Rune) : null, col, glow, true, "preview");
      previewCost = (float)sw.Elapsed.TotalSeconds;
      // No preview light over an existing copy of the same mark, since casting there would be
      // refused.
      var lit = aimLit && preview.Sheets > 0 && glow.maxColorComponent > 0f
        && !Loaded.Any(p => p && p.HasData && Repeats(p, Rune, Etched, aim, size, aimCol, kept, true, true));
      if (lit && !previewLight)
      {
        var go = new GameObject("PotatoPainter preview light");
        previewLight = go.AddComponent<Light>();
      }
      if (previewLight)
      {
        previewLight.enabled = lit;
        if (lit)
        {
          RuneLight.Setup(previewLight, size, glow);
          previewLight.transform.position = aim.Center + aim.Normal * RuneLight.Off;
        }
      }
      // The grass under the ghost is cut only once the aim has settled, so the patch follows where the rune is right now.
      if (aimCut && !moved && !ghostGrassAt.HasValue && preview.OnGround) { Grass.Set(this, true, aim, size); ghostGrassAt = aim.Center; }
    }

    /// <summary>Where a rune cast here would stack — one above the highest loaded mark it overlaps, leaving out the given marks.</summary>
    private static int LayerAt(Vector3 center, float size, HashSet<Paint> leaveOut)
    {
      var layer = 0;
      foreach (var p in Loaded)
      {
        if (!p || !p.HasData) continue;
        if (leaveOut != null && leaveOut.Contains(p)) continue;
        if (Vector3.Distance(p.Frame.Center, center) < (p.Size + size) * 0.5f * 0.9f)
          layer = Mathf.Max(layer, p.Layer + 1);
      }
      return layer;
    }
    private void OnDisable()
    {
      // Hides only for a former ghost that is no longer a placement ghost.
      if (!ghost || Player.IsPlacementGhost(gameObject)) return;
      HidePreview();
    }
    internal void GhostUpdate(bool shown)
    {
      if (Rune == null) return;
      ghost = true;
      if (shown) Preview(); else HidePreview();
    }

    private void HidePreview()
    {
      // A placement after the preview is hidden finds no valid aim and is refused.
      aimValid = false;
      preview?.Clear();
      preview = null;
      if (previewLight) previewLight.enabled = false;
      Grass.Clear(this);
      ghostGrassAt = null;
      // The next preview is built as if the eye had moved.
      lastEye = Vector3.positiveInfinity;
    }

    private void OnDestroy()
    {
      // Dropping the job means a finished trace is never applied to a destroyed mark.
      job = null;
      if (listed) Loaded.Remove(this);
      Grass.Clear(this);
      built?.Clear();
      preview?.Clear();
      if (previewLight) Destroy(previewLight.gameObject);
    }

    /// <summary>Removes a placed copy — claimed first, since what's erased is the deleter's rather than whoever placed it.</summary>
    internal void Delete()
    {
      if (!nview || !nview.IsValid()) return;
      nview.ClaimOwnership();
      ZNetScene.instance.Destroy(gameObject);
    }
  }
}
