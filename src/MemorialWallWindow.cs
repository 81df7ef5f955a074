/*
 * Draws a resizable memorial-wall window that shows every memorial loss as a clickable plaque, in
 * either a classic or an alternate theme. OnGUI runs once per GUI event. It loads the embedded
 * artwork once, picks up the theme from the settings, and rebuilds the sorted record list after
 * Open or on Layout events. It then keeps the window on screen, draws it through ClickThruBlocker,
 * and applies any resize gathered while drawing. Draw lays out the title row, the wall and the
 * buttons, and DrawPlaques shows only the visible rows of a scrolling card grid, where each card
 * opens the individual plaque window. The artwork, the generated concrete background and the
 * decoded portraits are destroyed in Close, and any cached portrait left undrawn by a repaint is
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KerbalMemorial
{
    internal sealed class MemorialWallWindow
    {
        /// <summary>
        /// Starting position and size. OnGUI clamps these to the screen, with a minimum of 520x420,
        /// or the screen size when the screen is smaller.
        /// </summary>
        private Rect rect = new Rect(60, 55, 1060, 760);
        private Vector2 scroll;
        /// <summary>
        /// Resize grip drags add up here inside the window callback, and OnGUI applies the total
        /// only after GUIWindow returns.
        /// </summary>
        private Vector2 resizeDelta;
        private bool resizing;
        /// <summary>
        /// Makes EnsureArtwork load once per opening, so missing artwork is not retried every
        /// frame. Close resets it, so reopening loads again.
        /// </summary>
        private bool artworkAttempted;
        /// <summary>
        /// Set by Open so that the next rebuild passes true to VisibleRecords; it is cleared right
        /// after that call.
        /// </summary>
        private bool refreshRecords;
        private bool useAlternateTheme;
        private bool hideThemeButton;
        private readonly IndividualPlaqueWindow individual = new IndividualPlaqueWindow(false);
        private Texture2D header, side, footer, plaque, wallBackground;
        private Texture2D altFull, altPlaque;
        /// <summary>
        /// -1 means no background has been built yet. DrawBackground compares requested sizes
        /// against these.
        /// </summary>
        private int wallBackgroundWidth = -1;
        private int wallBackgroundHeight = -1;
        private GUIStyle nameStyle, dateStyle, emptyStyle;
        private GUIStyle alternateNameStyle, alternateDateStyle, alternateStatusStyle, alternateEmptyStyle;
        private List<Casualty> records = new List<Casualty>();
        /// <summary>
        /// Keyed by casualty Id. Each entry keeps the PNG string its texture was decoded from, so a
        /// texture is decoded again only when that string changes.
        /// </summary>
        private readonly Dictionary<string, CachedPortrait> portraits = new Dictionary<string, CachedPortrait>();

        private sealed class CachedPortrait
        {
            internal string Data;
            internal Texture2D Texture;
        }

        internal bool IsOpen { get; private set; }

        /// <summary>
        /// Does nothing while already open. Otherwise it resets the scroll and schedules a record
        /// refresh for the next OnGUI.
        /// </summary>
        internal void Open()
        {
            if (IsOpen) return;
            scroll = Vector2.zero;
            refreshRecords = true;
            IsOpen = true;
        }

        /// <summary>
        /// Destroys every texture this window owns and empties the records. OnGUI returns at once
        /// until Open is called again.
        /// </summary>
        internal void Close()
        {
            IsOpen = false; resizing = false; resizeDelta = Vector2.zero;
            individual.Close();
            ClearPortraits();
            Release(ref header); Release(ref side); Release(ref footer);
            Release(ref plaque);
            Release(ref wallBackground);
            Release(ref altFull); Release(ref altPlaque);
            wallBackgroundWidth = wallBackgroundHeight = -1;
            artworkAttempted = false;
            records.Clear();
        }

        /// <summary>
        /// Ends any resize in progress, but keeps the textures, portraits and records, unlike
        /// Close.
        /// </summary>
        internal void Hide() { resizing = false; resizeDelta = Vector2.zero; }

        /// <summary>
        /// Takes the reference by ref so the caller's field or cache entry is set to null after the
        /// Unity object is destroyed.
        /// </summary>
        private static void Release(ref Texture2D texture)
        {
            if (texture != null) UnityEngine.Object.Destroy(texture);
            texture = null;
        }

        private void ClearPortraits()
        {
            // entry is a class instance, so passing entry.Texture by ref clears the field inside
            // the cached object.
            foreach (CachedPortrait entry in portraits.Values) Release(ref entry.Texture);
            portraits.Clear();
        }

        /// <summary>
        /// Reads "KerbalMemorial.Artwork.&lt;name&gt;.png" from the assembly's embedded resources.
        /// Any failure is logged as a warning and returns null, and the drawing code then uses flat
        /// tints or text labels instead.
        /// </summary>
        private static Texture2D Load(string name)
        {
            Texture2D texture = null;
            try
            {
                using (Stream stream = typeof(MemorialWallWindow).Assembly.GetManifestResourceStream(
                    "KerbalMemorial.Artwork." + name + ".png"))
                {
                    if (stream == null) throw new InvalidOperationException("Missing artwork: " + name);
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        // The 2x2 size is a placeholder, because LoadImage resizes the texture to
                        // the PNG's own size. Its true argument makes the pixel data non-readable
                        // after upload.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!texture.LoadImage(buffer.ToArray(), true)) throw new InvalidOperationException("Invalid artwork: " + name);
                    }
                }
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                return texture;
            }
            catch (Exception ex)
            {
                // Destroys a texture that was created but failed to decode, so no texture object
                // is left behind.
                Release(ref texture);
                RegisterToolbar.Log.Warning("[KerbalMemorial] Wall artwork: " + ex.Message);
                return null;
            }
        }

        private void EnsureArtwork()
        {
            if (artworkAttempted) return;
            artworkAttempted = true;
            header = Load("WallHeader");
            side = Load("WallSide");
            footer = Load("WallFooter");
            plaque = Load("WallPlaque");
            altFull = Load("AltWallFull");
            altPlaque = Load("AltWallPlaque");
        }

        internal void OnGUI(int id, CasualtyTracker tracker, Action openMemorial, Action closeWall)
        {
            // Also returns when the tracker is null, because the record list cannot be built
            // without it.
            if (!IsOpen || tracker == null) return;
            EnsureArtwork();
            Settings options = CasualtyTracker.Options;
            // The two themes have different card sizes and content heights, so a theme change
            // returns the scroll to the top.
            if (options.alternateWallTheme != useAlternateTheme)
            {
                useAlternateTheme = options.alternateWallTheme;
                scroll = Vector2.zero;
            }
            hideThemeButton = options.hideWallThemeButton;
            // Rebuilding on each Layout event keeps the list fixed for the events that follow in
            // the same frame. The click pass and the repaint pass therefore index the same
            // records.
            if (refreshRecords || Event.current.type == EventType.Layout)
            {
                // Records with a negative UT sort last by mapping them to double.MaxValue, and
                // ties sort by name. For example, UTs 500, -1 and 200 sort as 200, 500, -1.
                records = tracker.VisibleRecords(refreshRecords)
                    .Where(Ledger.IsMemorialLoss)
                    .OrderBy(r => r.UT < 0 ? double.MaxValue : r.UT)
                    .ThenBy(r => r.Name)
                    .ToList();
                refreshRecords = false;
            }

            rect.width = Mathf.Clamp(rect.width, Mathf.Min(520, Screen.width), Screen.width);
            rect.height = Mathf.Clamp(rect.height, Mathf.Min(420, Screen.height), Screen.height);
            rect.x = Mathf.Clamp(rect.x, 0, Mathf.Max(0, Screen.width - rect.width));
            rect.y = Mathf.Clamp(rect.y, 0, Mathf.Max(0, Screen.height - rect.height));
            // Draw runs inside the window callback. Only the position is taken from the returned
            // rect, because the size is managed through resizeDelta.
            Rect moved = ClickThroughFix.ClickThruBlocker.GUIWindow(
                id, rect, windowId => Draw(windowId, openMemorial, closeWall), "Kerbal Memorial Wall");
            rect.x = moved.x;
            rect.y = moved.y;
            if (resizeDelta != Vector2.zero)
            {
                // The upper bound is the space to the right of x, but never less than the minimum.
                // For example, on a 1920 screen with x = 1500, the bound is max(520, 420) = 520.
                rect.width = Mathf.Clamp(rect.width + resizeDelta.x,
                    Mathf.Min(520, Screen.width), Mathf.Max(Mathf.Min(520, Screen.width), Screen.width - rect.x));
                rect.height = Mathf.Clamp(rect.height + resizeDelta.y,
                    Mathf.Min(420, Screen.height), Mathf.Max(Mathf.Min(420, Screen.height), Screen.height - rect.y));
                resizeDelta = Vector2.zero;
            }
            // The constant XOR gives the individual window an id different from the wall's. It is
            // drawn only if Draw did not close the wall during this pass.
            if (IsOpen) individual.OnGUI(id ^ 0x504C, tracker, true);
        }

        private void Draw(int id, Action openMemorial, Action closeWall)
        {
            // The styles are built lazily here, because GUI.skin can only be read during OnGUI.
            if (nameStyle == null)
            {
                nameStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter, wordWrap = true,
                    fontSize = 15, fontStyle = FontStyle.Bold, richText = false
                };
                nameStyle.normal.textColor = new Color(1f, 0.87f, 0.68f);
                dateStyle = new GUIStyle(nameStyle) { fontSize = 12, fontStyle = FontStyle.Normal };
                emptyStyle = new GUIStyle(nameStyle) { fontSize = 16 };
                alternateNameStyle = new GUIStyle(nameStyle)
                {
                    alignment = TextAnchor.MiddleLeft, fontSize = 15,
                    clipping = TextClipping.Clip
                };
                alternateNameStyle.normal.textColor = new Color(.96f, .97f, .98f);
                alternateDateStyle = new GUIStyle(alternateNameStyle)
                {
                    fontSize = 12, fontStyle = FontStyle.Normal, wordWrap = false
                };
                alternateStatusStyle = new GUIStyle(alternateDateStyle) { fontSize = 10, wordWrap = true };
                alternateStatusStyle.normal.textColor = new Color(.81f, .84f, .87f);
                alternateEmptyStyle = new GUIStyle(alternateDateStyle)
                { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            }
            string themeLabel = useAlternateTheme ? "Theme: Alternate" : "Theme: Classic";
            // Only flips the setting. useAlternateTheme follows it on the next OnGUI call.
            if (!hideThemeButton && GUI.Button(new Rect(rect.width - 150, 24, 132, 24), themeLabel))
                CasualtyTracker.Options.alternateWallTheme = !useAlternateTheme;
            // The summary label is 150 px narrower when it has to leave room for the theme button.
            GUI.Label(new Rect(10, 24, rect.width - (hideThemeButton ? 20 : 170), 22),
                records.Count + " memorial plaques — " +
                records.Count(r => r.Fatal) + " fatal, " + records.Count(r => !r.Fatal) + " missing");
            // Leaves 49 px at the top for the summary row and 42 px at the bottom for the buttons.
            DrawWall(new Rect(8, 49, rect.width - 16, rect.height - 91));

            // On narrow windows the button shrinks so it stays to the left of the centred Close
            // button.
            if (GUI.Button(new Rect(10, rect.height - 34, Mathf.Min(172, (rect.width - 100) / 2 - 20), 26), "Kerbal Memorial"))
                openMemorial();
            // The click is only recorded here. closeWall runs after Resize and DragWindow, so the
            // rest of the window's event handling finishes first.
            bool close = GUI.Button(new Rect((rect.width - 100) / 2, rect.height - 34, 100, 26), "Close");
            Resize();
            // Dragging the window is skipped during a resize, so a drag on the grip resizes the
            // window instead of moving it.
            if (!resizing) GUI.DragWindow();
            if (close) closeWall();
        }

        private void DrawWall(Rect area)
        {
            // An area smaller than 50 px in either direction is not drawn at all.
            if (area.width < 50 || area.height < 50) return;
            if (useAlternateTheme) { DrawAlternateWall(area); return; }
            DrawClassicWall(area);
        }

        private void DrawClassicWall(Rect area)
        {
            // Fills and background are drawn only on Repaint. Layout and input events skip them.
            if (Event.current.type == EventType.Repaint)
            {
                Tint(area, new Color(0.66f, 0.43f, 0.26f));
                Rect facing = new Rect(area.x + 3, area.y + 3, area.width - 6, area.height - 6);
                Tint(facing, new Color(0.13f, 0.115f, 0.12f));
                DrawBackground(new Rect(area.x + 4, area.y + 4, area.width - 8, area.height - 8));
            }

            // The side art keeps a 239:980 width-to-height ratio at full wall height, but takes at
            // most 19% of the wall's width.
            float sideWidth = Mathf.Min(area.width * 0.19f, area.height * 239f / 980f);
            Rect sideRect = new Rect(area.x, area.y, sideWidth, area.height);
            if (side != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(sideRect, side, ScaleMode.ScaleToFit);

            float x = area.x + sideWidth + 8;
            float bodyWidth = Mathf.Max(1, area.xMax - x - 8);
            // The header and footer heights follow 338:1099 and 126:1099 ratios of the body width,
            // capped at 30% and 13% of the wall height.
            float headerHeight = Mathf.Min(bodyWidth * 338f / 1099f, area.height * 0.30f);
            float footerHeight = Mathf.Min(bodyWidth * 126f / 1099f, area.height * 0.13f);
            Rect headerRect = new Rect(x, area.y + 4, bodyWidth, headerHeight);
            Rect footerRect = new Rect(x, area.yMax - footerHeight - 4, bodyWidth, footerHeight);
            if (header != null)
            {
                if (Event.current.type == EventType.Repaint) GUI.DrawTexture(headerRect, header, ScaleMode.ScaleToFit);
            }
            else GUI.Label(headerRect, "KERBAL MEMORIAL WALL\nIN MEMORY OF OUR FALLEN CREW", emptyStyle);
            if (footer != null)
            {
                if (Event.current.type == EventType.Repaint) GUI.DrawTexture(footerRect, footer, ScaleMode.ScaleToFit);
            }
            else GUI.Label(footerRect, "Their missions endured, and so does their legacy", dateStyle);

            // The plaque area fills the space between header and footer, with 5 px margins, and
            // never has a height below 1.
            Rect contentRect = new Rect(x, headerRect.yMax + 5, bodyWidth,
                Mathf.Max(1, footerRect.y - headerRect.yMax - 10));
            // The classic theme uses 7 px gaps and 104 px cards.
            DrawPlaques(contentRect, plaque, 7, 104, false);
        }

        private void DrawAlternateWall(Rect area)
        {
            if (Event.current.type == EventType.Repaint)
            {
                Tint(area, new Color(.34f, .34f, .36f));
                if (altFull != null) GUI.DrawTexture(area, altFull, ScaleMode.StretchToFill);
                else Tint(area, new Color(.19f, .19f, .21f));
            }

            // These fractions place the plaque grid inside the framed area of the full alternate
            // artwork, from 28.8% down to 89.8% of its height.
            Rect contentRect = new Rect(
                area.x + area.width * 0.028f,
                area.y + area.height * 0.288f,
                area.width * 0.944f,
                area.height * 0.61f);
            DrawPlaques(contentRect, altPlaque, 10, 111, true);
        }

        private void DrawBackground(Rect area)
        {
            // The texture size is limited to 256–1536 px. The background is rebuilt only when
            // either size differs by more than 32 px, so small resize steps reuse the existing
            // texture.
            int width = Mathf.Clamp(Mathf.RoundToInt(area.width), 256, 1536);
            int height = Mathf.Clamp(Mathf.RoundToInt(area.height), 256, 1536);
            if (wallBackground == null || Mathf.Abs(width - wallBackgroundWidth) > 32 ||
                Mathf.Abs(height - wallBackgroundHeight) > 32)
            {
                Release(ref wallBackground);
                wallBackground = BuildBackground(width, height);
                wallBackgroundWidth = width;
                wallBackgroundHeight = height;
            }
            if (wallBackground != null) GUI.DrawTexture(area, wallBackground, ScaleMode.StretchToFill);
            else Tint(area, new Color(0.24f, 0.22f, 0.21f));
        }

        /// <summary>
        /// Builds a procedural concrete texture. Perlin noise at four frequencies is mixed between
        /// four concrete shades, then a sine grain, specks and a vignette are added. The texture
        /// has mipmaps, and Apply(true, false) generates them and keeps the texture readable.
        /// </summary>
        private static Texture2D BuildBackground(int width, int height)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
            {
                name = "KerbalMemorial Wall Background",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 8
            };
            Color concreteDark = new Color(0.18f, 0.17f, 0.17f, 1f);
            Color concreteMid = new Color(0.28f, 0.27f, 0.265f, 1f);
            Color concreteWarm = new Color(0.39f, 0.37f, 0.35f, 1f);
            Color concreteLight = new Color(0.47f, 0.435f, 0.39f, 1f);
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                // u and v run from 0 to 1 across the texture. The guard for a size of 1 avoids
                // dividing by zero.
                float v = height > 1 ? y / (float)(height - 1) : 0f;
                for (int x = 0; x < width; x++)
                {
                    float u = width > 1 ? x / (float)(width - 1) : 0f;
                    float lowNoise = Mathf.PerlinNoise(7.3f + u * 3.8f, 19.1f + v * 4.2f);
                    float midNoise = Mathf.PerlinNoise(31.7f + u * 10.7f, 9.4f + v * 11.9f);
                    float highNoise = Mathf.PerlinNoise(3.1f + u * 24f, 5.2f + v * 23f);
                    float speck = Mathf.PerlinNoise(17.4f + u * 52f, 23.9f + v * 54f);
                    // The base shade mixes low-frequency noise with centred mid-frequency noise,
                    // clamped to 0..1, before blending from dark to mid concrete.
                    float p = Mathf.Clamp01(0.18f + lowNoise * 0.50f + (midNoise - 0.5f) * 0.22f);
                    Color color = Color.Lerp(concreteDark, concreteMid, p);
                    color = Color.Lerp(color, concreteWarm,
                        Mathf.Clamp01((highNoise - 0.25f) * 0.45f));

                    // The lighter tone follows sine bands tilted across u and v and bent by
                    // midNoise. The strength of that blend is set by fine, scaled by 0.28.
                    float grain = Mathf.Abs(Mathf.Sin(u * 18f + v * 4.8f + midNoise * 4.3f));
                    float fine = 1f - grain;
                    fine = Mathf.SmoothStep(0.82f, 0.98f, fine);
                    if (fine > 0f) color = Color.Lerp(color, concreteLight, fine * 0.28f);

                    // Speck noise above 0.78 is remapped to 0..1. For example, speck 0.89 gives
                    // 0.5, which becomes an 11% blend toward the warm shade.
                    float largeSpeck = Mathf.Clamp01((speck - 0.78f) / 0.22f);
                    if (largeSpeck > 0f) color = Color.Lerp(color, concreteWarm, largeSpeck * 0.22f);

                    float dx = u - 0.5f;
                    float dy = v - 0.5f;
                    // Pixels are darkened with distance from the centre. At a corner the distance
                    // is 0.707 × 1.18 = 0.834, so vignette is 0.166 and the multiplier is 0.883.
                    // At the centre the multiplier is 1.0.
                    float vignette = 1f - Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) * 1.18f);
                    color *= 0.86f + vignette * 0.14f;
                    pixels[y * width + x] = color;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(true, false);
            return texture;
        }

        private void DrawPlaques(Rect view, Texture2D plaqueTexture, float gap, float cardHeight,
            bool alternate)
        {
            // 22 px are kept for the vertical scrollbar, which BeginScrollView always shows.
            float innerWidth = Mathf.Max(1, view.width - 22);
            // Counts how many cards at least 235 px wide fit. For example, innerWidth 800 with gap
            // 7 gives floor(807 / 242) = 3 columns, each (800 - 14) / 3 = 262 px wide.
            int columns = Mathf.Max(1, Mathf.FloorToInt((innerWidth + gap) / (235 + gap)));
            float cardWidth = (innerWidth - (columns - 1) * gap) / columns;
            // Ceiling division, so a partly filled last row still counts as a row.
            int rows = (records.Count + columns - 1) / columns;
            float contentHeight = Mathf.Max(view.height, rows * (cardHeight + gap) + gap);
            scroll = GUI.BeginScrollView(view, scroll, new Rect(0, 0, innerWidth, contentHeight), false, true);
            // Collects the Ids drawn in this repaint, so portraits that were not drawn can be
            // dropped afterwards.
            HashSet<string> used = new HashSet<string>();
            bool repaint = Event.current.type == EventType.Repaint;
            if (records.Count == 0)
                GUI.Label(new Rect(0, 0, innerWidth, view.height), "No lost Kerbals recorded.",
                    alternate ? alternateEmptyStyle : emptyStyle);
            // Only rows that overlap the visible range are handled. For example, with card height
            // 104, gap 7 and scroll.y 230, the first row is floor(230 / 111) = 2.
            int firstRow = Mathf.Max(0, Mathf.FloorToInt(scroll.y / (cardHeight + gap)));
            // With no records this is -1, so the loop does not run.
            int lastRow = Mathf.Min(rows - 1, Mathf.FloorToInt((scroll.y + view.height) / (cardHeight + gap)));
            for (int row = firstRow; row <= lastRow; row++) for (int col = 0; col < columns; col++)
            {
                int index = row * columns + col;
                if (index >= records.Count) break;
                Casualty r = records[index];
                Rect card = new Rect(col * (cardWidth + gap), gap + row * (cardHeight + gap), cardWidth, cardHeight);
                // An invisible button covers the whole card. It is checked on every event, before
                // the repaint filter, so clicks register.
                if (GUI.Button(card, GUIContent.none, GUIStyle.none))
                    individual.Open(r.Id, rect, 0, false);
                // Drawing and portrait tracking happen only on Repaint, so GetPortrait runs only
                // for cards that are actually painted.
                if (!repaint) continue;
                used.Add(r.Id);
                if (alternate) DrawAlternatePlaque(card, r, plaqueTexture);
                else DrawPlaque(card, r, plaqueTexture);
                // A hovered card gets a 1 px outline made of four tinted strips.
                if (card.Contains(Event.current.mousePosition))
                {
                    Color outline = alternate ? new Color(.8f, .85f, .9f, .9f)
                        : new Color(.95f, .73f, .44f, .9f);
                    Tint(new Rect(card.x, card.y, card.width, 1), outline);
                    Tint(new Rect(card.x, card.yMax - 1, card.width, 1), outline);
                    Tint(new Rect(card.x, card.y, 1, card.height), outline);
                    Tint(new Rect(card.xMax - 1, card.y, 1, card.height), outline);
                }
            }
            GUI.EndScrollView();
            // After a repaint, cached portraits whose cards were not drawn are destroyed. The keys
            // are copied with ToArray, because the dictionary is changed inside the loop.
            if (repaint) foreach (string stale in portraits.Keys.Where(k => !used.Contains(k)).ToArray())
            {
                CachedPortrait entry = portraits[stale];
                Release(ref entry.Texture);
                portraits.Remove(stale);
            }
        }

        /// <summary>
        /// Uses a fixed pixel layout sized for 104 px cards. The portrait is at most 79 px wide, or
        /// a third of the card width, with the text to its right.
        /// </summary>
        private void DrawPlaque(Rect card, Casualty r, Texture2D plaqueTexture)
        {
            if (plaqueTexture != null) GUI.DrawTexture(card, plaqueTexture, ScaleMode.StretchToFill);
            else Tint(card, new Color(.30f, .20f, .13f));
            float portraitWidth = Mathf.Min(79, card.width * 0.33f);
            Rect portrait = new Rect(card.x + 12, card.y + 12, portraitWidth, card.height - 24);
            Tint(portrait, new Color(0.15f, 0.10f, 0.075f));
            Texture2D photo = GetPortrait(r);
            if (photo != null) GUI.DrawTexture(portrait, photo, ScaleMode.ScaleToFit);
            else GUI.Label(portrait, "No\nportrait", dateStyle);
            float textX = portrait.xMax + 5;
            float textWidth = Mathf.Max(1, card.xMax - textX - 10);
            GUI.Label(new Rect(textX, card.y + 8, textWidth, 39), r.Name, nameStyle);
            Tint(new Rect(textX + 4, card.y + 48, Mathf.Max(1, textWidth - 8), 1),
                new Color(0.76f, 0.52f, 0.30f));
            GUI.Label(new Rect(textX, card.y + 50, textWidth, 24), MemorialDate(r), dateStyle);
            GUI.Label(new Rect(textX, card.y + 74, textWidth, 23), MemorialStatus(r), dateStyle);
        }

        /// <summary>
        /// All positions are in 397x187 design units, which AlternateRect scales to the card's
        /// actual size.
        /// </summary>
        private void DrawAlternatePlaque(Rect card, Casualty r, Texture2D plaqueTexture)
        {
            if (plaqueTexture != null) GUI.DrawTexture(card, plaqueTexture, ScaleMode.StretchToFill);
            else Tint(card, new Color(.23f, .24f, .26f));
            Rect portrait = AlternateRect(card, 50, 35, 106, 125);
            Texture2D photo = GetPortrait(r);
            if (photo != null) GUI.DrawTexture(portrait, photo, ScaleMode.ScaleToFit);
            else GUI.Label(portrait, "No portrait", alternateEmptyStyle);
            GUI.Label(AlternateRect(card, 181, 21, 178, 68), r.Name, alternateNameStyle);
            Tint(AlternateRect(card, 181, 96, 178, 2), new Color(.76f, .79f, .82f));
            GUI.Label(AlternateRect(card, 181, 101, 178, 30), MemorialDate(r), alternateDateStyle);
            GUI.Label(AlternateRect(card, 181, 132, 178, 31), MemorialStatus(r), alternateStatusStyle);
        }

        /// <summary>
        /// Scales design coordinates by the card's size. For example, on a 300 px wide card, x =
        /// 181 becomes card.x + 136.8.
        /// </summary>
        private static Rect AlternateRect(Rect card, float x, float y, float width, float height)
            => new Rect(card.x + card.width * x / 397f, card.y + card.height * y / 187f,
                card.width * width / 397f, card.height * height / 187f);

        /// <summary>
        /// A fatal record with a known death time uses DeathUT; every other record uses UT.
        /// Negative, NaN or infinite times show "Date unknown".
        /// </summary>
        private static string MemorialDate(Casualty r)
        {
            double when = r.Fatal && r.DeathUT >= 0 ? r.DeathUT : r.UT;
            return when >= 0 && !double.IsNaN(when) && !double.IsInfinity(when)
                ? KSPUtil.PrintDateCompact(when, false, false)
                : "Date unknown";
        }

        /// <summary>
        /// Fatal records show "Respawned" if closed and "Fallen" otherwise, and non-fatal records
        /// show "Missing". "Archived" is added when a tracker exists and says the record is not
        /// live.
        /// </summary>
        private static string MemorialStatus(Casualty r)
        {
            CasualtyTracker tracker = CasualtyTracker.Instance;
            string status = r.Fatal ? r.Closed ? "Respawned" : "Fallen" : "Missing";
            if (tracker != null && !tracker.IsLive(r)) status += " • Archived";
            return status;
        }

        /// <summary>
        /// A null PortraitPng is treated as "". A new entry's Data starts as null, so the first
        /// call always decodes. A null result from Decode is kept until the string changes, and the
        /// caller then shows the "No portrait" label.
        /// </summary>
        private Texture2D GetPortrait(Casualty r)
        {
            string data = r.PortraitPng ?? "";
            CachedPortrait entry;
            if (!portraits.TryGetValue(r.Id, out entry))
            {
                entry = new CachedPortrait();
                portraits.Add(r.Id, entry);
            }
            if (entry.Data != data)
            {
                Release(ref entry.Texture);
                entry.Data = data;
                entry.Texture = PortraitCache.Decode(data);
            }
            return entry.Texture;
        }

        /// <summary>
        /// Tints by drawing the white texture under a temporary GUI.color, then restores the
        /// previous color so later drawing is unaffected.
        /// </summary>
        private static void Tint(Rect area, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// The 20x20 grip sits in the bottom-right corner, and a left press on it starts a resize.
        /// Drags then add up in resizeDelta. The release is checked with rawType, so letting go
        /// outside the window still ends the resize.
        /// </summary>
        private void Resize()
        {
            Rect grip = new Rect(rect.width - 21, rect.height - 21, 20, 20);
            GUI.Label(grip, "//");
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && grip.Contains(e.mousePosition)) { resizing = true; e.Use(); }
            if (e.type == EventType.MouseDrag && resizing) { resizeDelta += e.delta; e.Use(); }
            if (e.rawType == EventType.MouseUp) resizing = false;
        }
    }
}
