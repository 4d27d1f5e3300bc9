using System;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace PotatoPainter
{
  /// <summary>The one colour and size every rune is cast with — tuned once, like Mallet.Tints, and shared by the wall so the ghost shows what casting does. HSV: hue is the hole ochre's and ember's, saturation eased back, brightness made adjustable. Settings live in the player's save like Mallet.Settings.
  /// </summary>
  internal static class Settings
  {
    /// <summary>
    /// Saved sizes are clamped to this range on load.
    /// </summary>
    internal const float SizeMin = 0.25f, SizeMax = 2f;

    /// <summary>For the palette's glow only — the sheet under an etched rune is dimmer than it would be for paint, so brightness can be raised until it reads the way paint does.</summary>
    internal const float GlowMin = 0.25f, GlowMax = 1f;
    internal const float EtchedSurface = 0.62f;
    internal static float PaintH, PaintS, PaintV, EtchH, EtchS, Glow;
    internal static float Size = Paint.DefaultSize;
    internal static bool Light = true;
    internal static bool CutGrass;
    /// <summary>Bumped by anything that changes the preview's look, so the per-frame ghost update redraws where it would otherwise find the aim unmoved.</summary>
    internal static int Version;

    static Settings()
    {
      Defaults(true, true);
    }

    internal static void Defaults(bool painted, bool etched)
    {
      // Defaults come from the red ochre and ember colours, split into hue, saturation and value.
      if (painted) Color.RGBToHSV(Look.RedOchre, out PaintH, out PaintS, out PaintV);
      if (etched)
      {
        // Ember's brightness is thrown away; the glow colour is always built at value 1.
        Color.RGBToHSV(Look.Ember, out EtchH, out EtchS, out _);
        Glow = 1f;
        Light = true;
      }
      Size = Paint.DefaultSize;
      CutGrass = false;
      // Bumped so a ghost showing the old look redraws.
      Version++;
    }

    /// <summary>The colour as painted onto stone — value comes only from brightness here. Alpha is always full, so saved and packed copies of a rune's look are well-formed.</summary>
    internal static Color PaintColor { get { return Opaque(Color.HSVToRGB(PaintH, PaintS, PaintV)); } }

    /// <summary>The etched rune's own colour at full strength, distinct from PaintColor — what the emission reads before the glow is taken out.</summary>
    internal static Color GlowColor { get { return Opaque(Color.HSVToRGB(EtchH, EtchS, 1f)); } }
    /// <summary>
    /// The etched surface is the glow colour at 62% brightness.
    /// </summary>
    internal static Color EtchColor { get { return Opaque(GlowColor * EtchedSurface); } }
    /// <summary>The glow colour at Settings.Glow's kept fraction.
    /// </summary>
    internal static Color KeptGlow { get { return Opaque(GlowColor * Glow); } }
    /// <summary>The glow's value: what's kept, as GlowCap makes it an emission — the value of an etched rune's material colour.</summary>
    internal static Color Emission { get { return GlowCap.Emission(KeptGlow, true); } }

    /// <summary>The surface colour for painted or etched runes.</summary>
    internal static Color Colour(bool etched) { return etched ? EtchColor : PaintColor; }

    /// <summary>The kept glow for etched runes, black for painted ones.</summary>
    internal static Color KeptFor(bool etched) { return etched ? KeptGlow : Color.black; }

    /// <summary>The emission for etched runes, black for painted ones.</summary>
    internal static Color GlowFor(bool etched) { return etched ? Emission : Color.black; }

    internal static void Load(Player player)
    {
      Defaults(true, true);
      string s;
      // With no saved entry, the defaults set above stand.
      if (!player || !player.m_customData.TryGetValue(SaveKey, out s)) return;
      // A save from before the slider's range (glow as the strength) converts to it — the fraction that was kept, taken off the colour's cap.
      var eg = -1f; var convert = false;
      foreach (var part in s.Split(';'))
      {
        var i = part.IndexOf('=');
        float v;
        // Parts with no key, no '=', or an unreadable number are skipped.
        if (i <= 0 || !float.TryParse(part.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
        switch (part.Substring(0, i))
        {
          case "ph": PaintH = Mathf.Clamp01(v); break;
          case "ps": PaintS = Mathf.Clamp01(v); break;
          case "pv": PaintV = Mathf.Clamp01(v); break;
          case "eh": EtchH = Mathf.Clamp01(v); break;
          case "es": EtchS = Mathf.Clamp01(v); break;

          case "eg": eg = v; break;
          // A gs entry marks the current format, and any eg in the same save is then ignored.
          case "gs": Glow = Mathf.Clamp(v, GlowMin, GlowMax); convert = true; break;
          case "sz": Size = Mathf.Clamp(v, SizeMin, SizeMax); break;
          case "el": Light = v != 0f; break;

          case "cg": CutGrass = v != 0f; break;
        }
      }
      // E.g. eg 0.5 against a cap of 1 keeps 0.5; results are clamped to 0.25–1.
      if (!convert && eg > 0f) Glow = Mathf.Clamp(eg / GlowCap.Cap(GlowColor, true), GlowMin, GlowMax);
      Version++;
    }

    internal static void Save(Player player)
    {
      if (!player) return;
      // Up to four decimals in invariant culture, e.g. 0.123456 saves as "0.1235". Decimal commas
      // would otherwise break parsing.
      string F(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
      // eg is never written, so a saved entry always reloads through gs.
      player.m_customData[SaveKey] = string.Format("ph={0};ps={1};pv={2};eh={3};es={4};gs={5};sz={6};el={7};cg={8}",
        F(PaintH), F(PaintS), F(PaintV), F(EtchH), F(EtchS), F(Glow), F(Size), Light ? 1 : 0, CutGrass ? 1 : 0);
      Version++;
    }

    private static Color Opaque(Color c) { c.a = 1f; return c; }
    private const string SaveKey = "PotatoPainter.Panel";
  }
}
