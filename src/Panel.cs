/*
 * Builds a side panel beside the game's build menu and keeps it in step with the brush settings in
 * Settings: four sliders, a colour swatch and three buttons. Update does all the gating. It builds
 * the panel for the current Hud when needed, shows or hides it, and works out which brush it
 * edits. Show loads slider ranges and values from Settings inside the syncing guard. The slider
 * and button handlers write back into Settings, save for the local player, and call Refresh to
 * redraw labels, the swatch and the gradient strips. If building or showing throws, the panel is
 * destroyed and stays off until a different Hud appears.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PotatoPainter
{
    // Slider panel for the two brushes. It shows while a piece from the Rúnakefli's table is
    // selected and the piece selection is open, next to the build menu.
    internal static class Panel
    {
        /// <summary>
        /// Pixel width of each gradient texture; Paint samples x / 63, so the first pixel gets 0
        /// and the last gets 1.
        /// </summary>
        private const int StripWidth = 64;
        /// <summary>
        /// Row 0 is hue, row 1 saturation, row 2 brightness or glow, row 3 size; Build recreates
        /// all four.
        /// </summary>
        private static readonly Row[] rows = new Row[4];
        /// <summary>
        /// Delegate to BuildUi's non-public GetCurrentTagButton, bound once; the BuildUi instance
        /// is passed as its argument.
        /// </summary>
        private static readonly Func<BuildUi, GameObject> CurrentTagButton =
            AccessTools.MethodDelegate<Func<BuildUi, GameObject>>(AccessTools.Method(typeof(BuildUi), "GetCurrentTagButton"), null, true);
        /// <summary>
        /// The panel belongs to owner; if Hud.instance differs from owner, Build runs again.
        /// </summary>
        private static GameObject panel;
        private static Hud owner;
        // Set when building or showing threw: the panel stays off until a new Hud comes.
        private static bool off;
        private static TMP_Text title;
        private static Image swatch;
        private static GameObject lightButton;
        private static GameObject grassButton;
        // The panel writes the live settings on every gesture; a slider moved by code must not.
        private static bool syncing;
        /// <summary>
        /// Null means no brush has been loaded into the sliders since the panel last became active,
        /// true means etched, false means painted; the handlers check it before writing anything.
        /// </summary>
        private static bool? shown;
        /// <summary>
        /// Player whose settings were last loaded, so Settings.Load runs once per avatar.
        /// </summary>
        private static Player loadedFor;

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            Hud hud = Hud.instance;
            // A changed avatar loads its own settings.
            if (player != null && player != loadedFor)
            {
                Settings.Load(player);
                loadedFor = player;
            }
            // Any failed condition hides the panel but keeps it, so it reappears with the same
            // objects.
            if (player == null || hud == null || Plugin.Table == null || !player.InPlaceMode() || Plugin.BuildPieces(player) != Plugin.Table || !Hud.IsPieceSelectionVisible())
            {
                if (panel != null && panel.activeSelf) panel.SetActive(false);
                return;
            }
            try
            {
                // After a failure the panel stays off for that same Hud; a new Hud clears the flag
                // and retries.
                if (off && owner == hud) return;
                off = false;
                if (panel == null || owner != hud) Build(hud);
                // Build leaves panel null when the menu lacks the parts it copies.
                if (panel == null) return;
                if (!panel.activeSelf)
                {
                    panel.SetActive(true);
                    // Clearing shown forces Show below, so the sliders reload from Settings each
                    // time the panel reopens.
                    shown = null;
                    // Fit runs on activation because the rectangle is measured from live layout.
                    Fit();
                }
                bool etched = EtchedShown(player);
                // Show runs only when the brush changes; otherwise it would reset the sliders
                // while the player drags them.
                if (shown != etched)
                {
                    shown = etched;
                    Show(etched);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("The Rúnakefli's panel is off this session: " + exception);
                // Any exception leaves no half-built panel; owner and off together block retries
                // for this Hud.
                if (panel != null) UnityEngine.Object.Destroy(panel);
                panel = null;
                owner = hud;
                off = true;
            }
        }

        // Which brush the sliders edit. The tab the player clicked decides; without a matching
        // tab, the selected piece does.
        private static bool EtchedShown(Player player)
        {
            GameObject tagButton = Hud.instance != null && Hud.instance.m_buildUi != null ? CurrentTagButton(Hud.instance.m_buildUi) : null;
            BuildUiTagButton tag = tagButton != null ? tagButton.GetComponent<BuildUiTagButton>() : null;
            // Compared in lower case, so a tab named "Etched" gives "etched" and selects the
            // etched brush.
            string name = tag != null ? (tag.m_displayName ?? "").ToLowerInvariant() : "";
            if (name.EndsWith("etched")) return true;
            if (name.EndsWith("painted")) return false;
            // With no matching tab, a selected piece without a Paint component, or no piece at
            // all, means painted.
            Piece selected = player.GetSelectedPiece();
            Paint paint = selected != null ? selected.GetComponent<Paint>() : null;
            return paint != null && paint.Etched;
        }

        private static void Show(bool etched)
        {
            title.text = etched ? "Etched" : "Painted";
            string[] names = etched ? new[] { "Hue", "Saturation", "Glow", "Size" } : new[] { "Hue", "Saturation", "Brightness", "Size" };
            // Setting a slider's range or value fires onValueChanged; the flag stops Changed from
            // writing those values back as gestures.
            syncing = true;
            for (int i = 0; i < 4; i++) rows[i].Label.text = names[i];
            Range(rows[0].Slider, 0f, 1f, etched ? Settings.EtchH : Settings.PaintH);
            Range(rows[1].Slider, 0f, 1f, etched ? Settings.EtchS : Settings.PaintS);
            // The third slider switches range with the brush: GlowMin..GlowMax for etched, 0..1
            // for painted.
            if (etched) Range(rows[2].Slider, Settings.GlowMin, Settings.GlowMax, Settings.Glow);
            else Range(rows[2].Slider, 0f, 1f, Settings.PaintV);
            Range(rows[3].Slider, Settings.SizeMin, Settings.SizeMax, Settings.Size);
            syncing = false;
            // Called after syncing is cleared, so labels and strips match the freshly loaded
            // values.
            Refresh();
        }

        private static void Range(Slider s, float min, float max, float value)
        {
            // The range is set before the value, so the clamp uses the new bounds; a stored value
            // outside them is shown clamped while Settings keeps it until the next gesture.
            s.minValue = min; s.maxValue = max;
            s.value = Mathf.Clamp(value, min, max);
        }

        private static void Changed()
        {
            // Ignores code-driven changes and any change before a brush has been shown.
            if (syncing || shown == null) return;
            if (shown.Value)
            {
                Settings.EtchH = rows[0].Slider.value;
                Settings.EtchS = rows[1].Slider.value;
                Settings.Glow = rows[2].Slider.value;
            }
            else
            {
                Settings.PaintH = rows[0].Slider.value;
                Settings.PaintS = rows[1].Slider.value;
                Settings.PaintV = rows[2].Slider.value;
            }
            // Size snaps to twentieths of a metre.
            Settings.Size = Mathf.Round(rows[3].Slider.value * 20f) / 20f;
            // Every slider move saves immediately for the local player.
            Settings.Save(Player.m_localPlayer);
            Refresh();
        }

        private static void Refresh()
        {
            // While shown is null, the painted look is used.
            bool etched = shown == true;
            float hue = rows[0].Slider.value, saturation = rows[1].Slider.value, third = rows[2].Slider.value;
            // Hue 0..1 is shown in degrees: 0.5 becomes 180°.
            rows[0].Value.text = Mathf.RoundToInt(hue * 360f).ToString(CultureInfo.InvariantCulture) + "°";
            rows[1].Value.text = Mathf.RoundToInt(saturation * 100f).ToString(CultureInfo.InvariantCulture) + "%";
            // The third value is always multiplied by 100, whatever its range, so a glow of 1.5
            // reads 150%.
            rows[2].Value.text = Mathf.RoundToInt(third * 100f).ToString(CultureInfo.InvariantCulture) + "%";
            rows[3].Value.text = Settings.Size.ToString("0.00", CultureInfo.InvariantCulture) + " m";
            // The swatch takes the colour computed by Settings, not the raw slider values.
            swatch.color = etched ? Settings.GlowColor : Settings.PaintColor;
            if (lightButton != null)
            {
                // The light toggle exists only for the etched brush.
                lightButton.SetActive(etched);
                string text = "Light: " + (Settings.Light ? "On" : "Off");
                // The button's label may be a TextMeshPro or a legacy Text component, so both are
                // tried.
                TMP_Text label = lightButton.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = text;
                else
                {
                    Text oldText = lightButton.GetComponentInChildren<Text>(true);
                    if (oldText != null) oldText.text = text;
                }
            }
            if (grassButton != null)
            {
                string text = "Cut grass: " + (Settings.CutGrass ? "On" : "Off");
                TMP_Text label = grassButton.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = text;
                else
                {
                    Text oldText = grassButton.GetComponentInChildren<Text>(true);
                    if (oldText != null) oldText.text = text;
                }
            }

            // The hue strip runs through every hue at full saturation and brightness.
            Paint(rows[0], x => Color.HSVToRGB(x, 1f, 1f));
            // For painted, brightness is floored at 0.35 so the strip stays visible: a brightness
            // of 0.1 draws at 0.35.
            Paint(rows[1], x => Color.HSVToRGB(hue, x, etched ? 1f : Mathf.Max(third, 0.35f)));
            // The glow strip previews the brightness after the bloom cap.
            float cap = GlowCap.Cap(Color.HSVToRGB(hue, saturation, 1f), GlowCap.Bloom);
            // Strip position x maps linearly onto GlowMin..GlowMax, is multiplied by the cap, then
            // clamped to 0..1.
            if (etched) Paint(rows[2], x => Color.HSVToRGB(hue, saturation, Mathf.Clamp01(Mathf.Lerp(Settings.GlowMin, Settings.GlowMax, x) * cap)));
            else Paint(rows[2], x => Color.HSVToRGB(hue, saturation, x));
        }

        private static void Paint(Row row, Func<float, Color> at)
        {
            // The size row has no strip.
            if (row.Strip == null) return;
            for (int x = 0; x < StripWidth; x++) row.Strip.SetPixel(x, 0, at(x / (StripWidth - 1f)));
            // Uploads the edited pixels to the GPU without rebuilding mipmaps; the texture has
            // none.
            row.Strip.Apply(false);
        }

        private static void ToggleGrass()
        {
            // Grass cutting applies to both brushes.
            if (shown == null) return;
            Settings.CutGrass = !Settings.CutGrass;
            Settings.Save(Player.m_localPlayer);
            Refresh();
        }

        private static void ToggleLight()
        {
            // Light can be toggled only while the etched brush is shown.
            if (shown != true) return;
            Settings.Light = !Settings.Light;
            Settings.Save(Player.m_localPlayer);
            Refresh();
        }

        private static void Reset()
        {
            if (shown == null) return;
            // Show then reloads every slider from the defaulted settings inside the syncing guard,
            // so the reload is not saved as a gesture.
            Settings.Defaults(!shown.Value, shown.Value);
            Settings.Save(Player.m_localPlayer);
            Show(shown.Value);
        }

        private static void Build(Hud hud)
        {
            // Rebuilding for a new Hud drops the previous panel first.
            if (panel != null) UnityEngine.Object.Destroy(panel);
            panel = null;
            owner = hud;
            // The strips' textures and sprites are assets, which destroying the panel leaves behind.
            foreach (Row old in rows)
                if (old != null && old.Strip != null) { UnityEngine.Object.Destroy(old.Sprite); UnityEngine.Object.Destroy(old.Strip); }

            // The panel hangs off the build menu and copies the piece description's text style.
            RectTransform window = hud.m_buildUi != null ? hud.m_buildUi.transform as RectTransform : null;
            TMP_Text source = hud.m_pieceDescription;
            if (window == null || source == null)
            {
                Plugin.Log.LogWarning("The build menu changed; the Rúnakefli's panel stays off.");
                return;
            }
            // The root canvas width sets the 80% limit below.
            Canvas root = window.GetComponentInParent<Canvas>()?.rootCanvas;
            // The menu's background, recognised by its size instead of its name: the largest image
            // outside any selectable wins, and only when it is narrower than most of the screen.
            Image background = window.GetComponentsInChildren<Image>(true)
                .Where(image => image.sprite && !image.GetComponentInParent<Selectable>())
                .OrderByDescending(image => image.rectTransform.rect.width * image.rectTransform.rect.height)
                .FirstOrDefault();
            RectTransform sibling = window;
            // A background at least 80% of the canvas width is treated as a full-screen image, and
            // the panel attaches to the menu window instead.
            if (background != null && root != null && background.rectTransform.rect.width < ((RectTransform)root.transform).rect.width * 0.8f)
                sibling = background.transform as RectTransform;

            const float Height = 296f;
            panel = new GameObject("PotatoPainter_Panel", typeof(RectTransform));
            RectTransform rect = (RectTransform)panel.transform;
            rect.SetParent(sibling, false);
            // Anchored at the sibling's top-right corner with a top-left pivot, the panel sits 12
            // units to the right of the menu, level with its top.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(12f, 0f);
            rect.sizeDelta = new Vector2(340f, Height);

            Image backgroundImage = panel.AddComponent<Image>();
            // Copies the menu background's look; without one, a 75% opaque black box is used.
            if (background != null)
            {
                backgroundImage.sprite = background.sprite;
                backgroundImage.type = background.type;
                backgroundImage.color = background.color;
                backgroundImage.material = background.material;
                backgroundImage.pixelsPerUnitMultiplier = background.pixelsPerUnitMultiplier;
            }
            else backgroundImage.color = new Color(0f, 0f, 0f, 0.75f);
            // Lets the panel catch clicks, so they land on it rather than on whatever lies behind.
            backgroundImage.raycastTarget = true;

            // Y is measured down from the top edge. The title sits at 16 and the rows at 50, 84,
            // 118 and 152, leaving 186 for the swatch and buttons. The grass button ends at 186 +
            // 50 + 36 = 272, inside the 296 height.
            float y = 16f;
            title = Text(source, "Title", 16f, y, 308f, 30f);
            title.alignment = TextAlignmentOptions.Center;
            title.fontSize = source.fontSize * 1.2f;
            y += 34f;

            for (int i = 0; i < 4; i++)
            {
                rows[i] = new Row();
                rows[i].Label = Text(source, "Label" + i, 16f, y, 96f, 26f);
                rows[i].Label.alignment = TextAlignmentOptions.Left;
                GameObject control = DefaultControls.CreateSlider(GUIManager.Instance.ValheimControlResources);
                control.name = "PotatoPainter_Slider" + i;
                control.layer = panel.layer;
                // The created slider's children must share the panel's layer to render with it.
                foreach (Transform child in control.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = panel.layer;
                control.transform.SetParent(rect, false);
                Slider slider = control.GetComponent<Slider>();
                GUIManager.Instance.ApplySliderStyle(slider);
                slider.wholeNumbers = false;
                // The listener ignores the new value, because Changed reads all four sliders.
                slider.onValueChanged.AddListener(_ => Changed());
                Place((RectTransform)control.transform, 116f, y + 4f, 146f, 18f);
                rows[i].Slider = slider;
                // Only hue, saturation and the third row get gradient strips.
                if (i < 3) Strip(rows[i]);

                rows[i].Value = Text(source, "Value" + i, 266f, y, 58f, 26f);
                rows[i].Value.alignment = TextAlignmentOptions.Right;
                y += 34f;
            }

            GameObject swatchObject = new GameObject("PotatoPainter_Swatch", typeof(RectTransform)) { layer = panel.layer };
            swatchObject.transform.SetParent(rect, false);
            Place((RectTransform)swatchObject.transform, 16f, y + 8f, 40f, 30f);
            swatch = swatchObject.AddComponent<Image>();
            swatch.raycastTarget = false;

            // Jotunn places the button with its own anchors; Place then moves it onto the panel's
            // top-left grid.
            GameObject action = GUIManager.Instance.CreateButton("Default", rect, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 130f, 36f);
            action.name = "PotatoPainter_Default";
            Place((RectTransform)action.transform, 194f, y + 6f, 130f, 36f);
            action.GetComponent<Button>().onClick.AddListener(Reset);

            lightButton = GUIManager.Instance.CreateButton("Light: On", rect, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 130f, 36f);
            lightButton.name = "PotatoPainter_Light";
            Place((RectTransform)lightButton.transform, 60f, y + 6f, 130f, 36f);
            lightButton.GetComponent<Button>().onClick.AddListener(ToggleLight);
            grassButton = GUIManager.Instance.CreateButton("Cut grass: Off", rect, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, 170f, 36f);
            grassButton.name = "PotatoPainter_Grass";
            Place((RectTransform)grassButton.transform, 16f, y + 50f, 170f, 36f);
            grassButton.GetComponent<Button>().onClick.AddListener(ToggleGrass);
            // Built inactive, so Update's activation step clears shown, which makes Show load the
            // sliders, and runs Fit.
            panel.SetActive(false);
        }

        private static void Strip(Row row)
        {
            Slider slider = row.Slider;
            RectTransform handle = slider.handleRect;
            // Hides the slider's track and fill images but keeps the handle, so the gradient shows
            // through.
            foreach (Image image in slider.GetComponentsInChildren<Image>(true))
                if (handle == null || !image.transform.IsChildOf(handle)) image.enabled = false;

            row.Strip = new Texture2D(StripWidth, 1, TextureFormat.RGBA32, false);
            row.Strip.wrapMode = TextureWrapMode.Clamp;
            row.Strip.filterMode = FilterMode.Bilinear;
            row.Strip.name = "PotatoPainter strip";
            GameObject strip = new GameObject("PotatoPainter_Strip", typeof(RectTransform));
            strip.layer = panel.layer;
            RectTransform rect = (RectTransform)strip.transform;
            rect.SetParent(slider.transform, false);
            // Becoming the first child draws the strip behind the handle.
            rect.SetAsFirstSibling();
            // The strip fills the middle 60% of the slider's height, edge to edge.
            rect.anchorMin = new Vector2(0f, 0.2f);
            rect.anchorMax = new Vector2(1f, 0.8f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            row.StripImage = strip.AddComponent<Image>();
            // The sprite covers the whole 64×1 texture, stretched by the Image.
            row.StripImage.sprite = row.Sprite = Sprite.Create(row.Strip, new Rect(0f, 0f, StripWidth, 1f), new Vector2(0.5f, 0.5f));
            // Presses over the strip still hit a slider child, so dragging works across the
            // gradient.
            row.StripImage.raycastTarget = true;
        }

        // Measure the fitted rectangle, then move it inside the screen. Never scale it away.
        private static void Fit()
        {
            RectTransform rect = (RectTransform)panel.transform;
            // Each fit starts from the default offset, so earlier shifts never build up.
            rect.anchoredPosition = new Vector2(12f, 0f);
            Canvas root = rect.GetComponentInParent<Canvas>()?.rootCanvas;
            if (root == null) return;
            // Forces layout so the corners measured below are current.
            Canvas.ForceUpdateCanvases();
            RectTransform canvas = (RectTransform)root.transform;
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            float left = float.MaxValue, right = float.MinValue, bottom = float.MaxValue, top = float.MinValue;
            foreach (Vector3 corner in corners)
            {
                // Corners are converted into root-canvas space to compare with the canvas
                // rectangle.
                Vector3 local = canvas.InverseTransformPoint(corner);
                left = Mathf.Min(left, local.x);
                right = Mathf.Max(right, local.x);
                bottom = Mathf.Min(bottom, local.y);
                top = Mathf.Max(top, local.y);
            }

            Rect area = canvas.rect;
            float shiftX = 0f, shiftY = 0f;
            // Right overflow pushes left, but if that exposes the left edge, the left edge wins.
            // Example: with xMin −960, xMax 960, left 700 and right 1100, the shift is −140.
            // Vertically the top edge wins in the same way.
            if (right > area.xMax) shiftX = area.xMax - right;
            if (left + shiftX < area.xMin) shiftX = area.xMin - left;
            if (bottom < area.yMin) shiftY = area.yMin - bottom;
            if (top + shiftY > area.yMax) shiftY = area.yMax - top;
            if (shiftX == 0f && shiftY == 0f) return;
            // The shift is in canvas units; anchoredPosition is in the parent's local units, so
            // the vector is converted through world space.
            Vector3 parent = rect.parent.InverseTransformVector(canvas.TransformVector(new Vector3(shiftX, shiftY, 0f)));
            rect.anchoredPosition += new Vector2(parent.x, parent.y);
        }

        private static TMP_Text Text(TMP_Text source, string name, float x, float y, float w, float h)
        {
            // Cloning the menu's description text inherits its font, material and colour.
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, panel.transform, false);
            copy.name = "PotatoPainter_" + name;
            // Localize would overwrite the set text, and layout components would override the
            // rectangle Place assigns.
            foreach (Localize localization in copy.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.Destroy(localization);
            foreach (LayoutElement layout in copy.GetComponents<LayoutElement>()) UnityEngine.Object.Destroy(layout);
            foreach (ContentSizeFitter fitter in copy.GetComponents<ContentSizeFitter>()) UnityEngine.Object.Destroy(fitter);
            // The clone's children are removed so only the text itself remains.
            foreach (Transform child in copy.transform) UnityEngine.Object.Destroy(child.gameObject);
            TMP_Text text = copy.GetComponent<TMP_Text>();
            text.text = "";
            // Single-line labels cut off with an ellipsis instead of wrapping into the next row.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            Place((RectTransform)copy.transform, x, y, w, h);
            return text;
        }

        private static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            // Top-left anchor and pivot make x and y offsets from the parent's top-left corner; y
            // grows downward, hence the negation.
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// One slider row; Strip, StripImage and Sprite stay null for the size row, which Paint and
        /// Build check for.
        /// </summary>
        private sealed class Row
        {
            internal TMP_Text Label;
            internal TMP_Text Value;
            internal Slider Slider;
            internal Texture2D Strip;
            internal Image StripImage;
            internal Sprite Sprite;
        }
    }
}
