/*
 * Draws memorial plaques as runtime Unity objects beneath named anchor transforms, with one slot
 * per anchor, and pages a casualty list across those slots. The constructor finds the anchors by
 * grid name and removes any runtime roots left under them. Refresh maps one page of records onto
 * the slots and skips slots whose cached inputs have not changed. Changed slots are rebuilt, and
 * the first rebuild loads the shaders, font, artwork and a shared quad. Any rebuild, or a rebuild
 * of the font atlas, makes the next Refresh lay out all lettering again as hand-built glyph meshes
 * that sample a white copy of the font atlas. Clear, ClearSlots and Dispose destroy what this
 * class created, and Dispose also removes the font event handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KerbalMemorial
{
    // Displays persisted individual plaques directly under the stock plaque anchors. Runtime
    // Unity objects are parented beneath the anchors, so the original KSC asset is never patched.
    internal sealed class MemorialPlaqueRenderer : IDisposable
    {
        /// <summary>
        /// Anchors are named by row and column with this many anchors per row, so slot index 7 maps
        /// to row 2, column 2.
        /// </summary>
        private const int Columns = 6;
        /// <summary>
        /// Default slot count, which is three rows of Columns anchors.
        /// </summary>
        internal const int Capacity = 18;
        /// <summary>
        /// Local size of one plaque in anchor units. Every layout rect here is given in plaque
        /// fractions from 0 to 1 and is multiplied by these values to get local coordinates.
        /// </summary>
        private const float Width = .79101562f, Height = .38085938f;
        /// <summary>
        /// Glyphs must be requested and looked up at this same size, or GetCharacterInfo will not
        /// find them.
        /// </summary>
        private const int LetteringFontSize = 64;
        /// <summary>
        /// The reference strings are measured to give fixed scales, so short and long texts share
        /// one letter height. "Hg" provides the vertical extent from ascender to descender.
        /// </summary>
        private const string ReferenceName = "Jebediah Kerman";
        private const string ReferenceDate = "Year 1, Day 123";
        private const string ReferenceHeight = "Hg";
        private const string ReferenceInscription = "Forever among the stars, remembered.";
        /// <summary>
        /// The constructor searches anchor children for this name, so roots left by an earlier
        /// instance are removed.
        /// </summary>
        private const string RootName = "KerbalMemorialRuntimePlaque";
        private const string Prefix = "[KerbalMemorial] Wall renderer: ";

        /// <summary>
        /// The array index is the position on the current page, and it also chooses the anchor
        /// name.
        /// </summary>
        private readonly Slot[] slots;
        private Texture2D classic, alternate;
        private Texture2D whiteLetteringAtlas;
        private Material classicMaterial, alternateMaterial;
        private Material letteringMaterial;
        private Mesh quad;
        private Shader shader;
        private Font font;
        /// <summary>
        /// This is set before anything loads, so EnsureResources runs its body at most once, even
        /// when it throws partway through.
        /// </summary>
        private bool resourcesAttempted;
        /// <summary>
        /// Set when a slot is rebuilt or the font atlas is rebuilt. RefreshLettering clears it.
        /// </summary>
        private bool letteringDirty;
        /// <summary>
        /// Records whether the handler was added, so Dispose removes it only after a real
        /// subscription.
        /// </summary>
        private bool fontSubscribed;

        /// <summary>
        /// findAnchor is called once per slot. A null result leaves that slot with no anchor, and
        /// Refresh then skips it.
        /// </summary>
        internal MemorialPlaqueRenderer(Func<string, Transform> findAnchor, int capacity = Capacity)
        {
            slots = new Slot[capacity];
            int found = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                // For example, i = 13 gives row 13/6+1 = 3 and column 13%6+1 = 2, so the name is
                // "Plaque_03_02".
                string name = $"Plaque_{i / Columns + 1:00}_{i % Columns + 1:00}";
                Transform anchor = findAnchor(name);
                slots[i] = new Slot { Anchor = anchor };
                if (anchor != null)
                {
                    found++;
                    for (int child = anchor.childCount - 1; child >= 0; child--)
                    {
                        GameObject existing = anchor.GetChild(child).gameObject;
                        if (existing.name == RootName)
                        {
                            // Destroy takes effect later in the frame, so the object is
                            // deactivated first to hide it at once.
                            existing.SetActive(false);
                            UnityEngine.Object.Destroy(existing);
                        }
                    }
                }
            }
            // Missing anchors only produce a warning, and the renderer still works with the slots
            // it found.
            if (found != slots.Length)
                RegisterToolbar.Log.Warning(Prefix + "Found " + found + " of " + slots.Length + " plaque anchors");
        }
        /// <summary>
        /// page is zero-based. With 18 slots, page 1 shows records 18 to 35. If the list holds only
        /// 20 records, slots 2 to 17 are cleared.
        /// </summary>
        internal void Refresh(List<Casualty> records, int page, bool industrial)
        {
            int first = page * slots.Length;
            for (int i = 0; i < slots.Length; i++)
            {
                Slot slot = slots[i];
                // Slots are never null after construction. Slots without an anchor have nowhere to
                // draw.
                if (slot == null || slot.Anchor == null)
                    continue;
                int index = first + i;
                if (index >= records.Count)
                {
                    Clear(slot);
                    continue;
                }

                Casualty record = records[index];
                string name = string.IsNullOrEmpty(record.Name) ? "Unknown" : record.Name;
                // A negative DeathUT counts as not set and falls back to UT. A result that is
                // still negative, NaN or infinite shows as "Date unknown".
                double death = record.DeathUT >= 0 ? record.DeathUT : record.UT;
                string date = death < 0 || double.IsNaN(death) || double.IsInfinity(death) ? "Date unknown"
                    : KSPUtil.PrintDateCompact(death, false, false);
                string inscription = Inscriptions.Display(record);
                string data = record.PortraitPng ?? "";
                // The slot is skipped only when it already has a root built from the same id,
                // text, portrait data and theme. Changing industrial therefore rebuilds every
                // occupied slot.
                if (slot.Root != null && slot.Id == record.Id && slot.Name == name && slot.Date == date
                    && slot.Inscription == inscription && slot.PortraitData == data
                    && slot.Alternate == industrial)
                    continue;

                // Build uses the materials, quad and font, so resources must exist first. Clear
                // then removes the old root and the objects owned by the slot.
                EnsureResources();
                Clear(slot);
                Build(slot, name, date, inscription, data, industrial);
                slot.Id = record.Id;
                slot.Name = name;
                slot.Date = date;
                slot.Inscription = inscription;
                slot.PortraitData = data;
                slot.Alternate = industrial;
                // Build creates empty lettering meshes, and RefreshLettering fills them below.
                letteringDirty = true;
            }
            // font stays null until EnsureResources has run, so a Refresh that rebuilt nothing and
            // never loaded resources skips the lettering pass.
            if (letteringDirty && font != null)
                RefreshLettering();
        }
        /// <summary>
        /// Throws InvalidOperationException when a plaque shader, the built-in font, a lettering
        /// shader or an artwork resource cannot be found.
        /// </summary>
        private void EnsureResources()
        {
            if (resourcesAttempted)
                return;
            resourcesAttempted = true;
            shader = Shader.Find("Unlit/Texture");
            if (shader == null)
                shader = Shader.Find("KSP/Diffuse");
            if (shader == null)
                throw new InvalidOperationException("No plaque texture shader available");
            font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null)
                throw new InvalidOperationException("No built-in plaque font available");
            // When Unity repacks the dynamic font atlas, glyph UVs already written into meshes
            // become invalid. The handler marks the lettering dirty so the next Refresh rebuilds
            // it.
            Font.textureRebuilt += OnFontTextureRebuilt;
            fontSubscribed = true;
            // Each lettering shader candidate is used only if the current GPU supports it.
            Shader text = Shader.Find("Sprites/Default");
            if (text == null || !text.isSupported)
                text = Shader.Find("Unlit/Transparent");
            if (text == null || !text.isSupported)
                throw new InvalidOperationException("No depth-tested plaque lettering shader available");
            letteringMaterial = new Material(text)
            {
                name = "KM depth-tested plaque lettering"
            };
            if (letteringMaterial.HasProperty("_Color"))
                letteringMaterial.color = Color.white;
            // Lettering belongs after the scene's opaque plaque geometry in the render queue
            // rather than painting over the bronze.
            letteringMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            classic = LoadArtwork("IndividualClassic");
            alternate = LoadArtwork("IndividualAlternate");
            classicMaterial = CreateMaterial(classic, "KM plaque bronze");
            alternateMaterial = CreateMaterial(alternate, "KM plaque steel");
            quad = new Mesh { name = "KM plaque quad" };
            // The shared unit quad spans -0.5 to 0.5 in X and Y. AddQuad scales it per use. Vertex
            // order is bottom-left, top-left, top-right, bottom-right, matching the UV list.
            quad.vertices = new []
            {
                new Vector3(-.5f, -.5f, 0), new Vector3(-.5f, .5f, 0),
                new Vector3(.5f, .5f, 0), new Vector3(.5f, -.5f, 0)
            };
            quad.normals = new []
            {
                Vector3.back, Vector3.back, Vector3.back, Vector3.back
            };
            quad.uv = new []
            {
                Vector2.zero, Vector2.up, Vector2.one, Vector2.right
            };
            // Winding is clockwise when seen from the -Z side. That front face points the same way
            // as the normals and the negative z offsets used for layering.
            quad.triangles = new [] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateBounds();
        }
        /// <summary>
        /// Reads the embedded PNG "KerbalMemorial.Artwork.&lt;name&gt;.png". LoadImage replaces the
        /// 2x2 placeholder size. The true argument drops the CPU copy after upload. If decoding
        /// fails, the texture is destroyed before the exception is thrown.
        /// </summary>
        private static Texture2D LoadArtwork(string name)
        {
            using (Stream input = typeof(MemorialPlaqueRenderer).Assembly.GetManifestResourceStream("KerbalMemorial.Artwork." + name + ".png"))
            {
                if (input == null) throw new InvalidOperationException("Missing plaque artwork: " + name);
                using (MemoryStream buffer = new MemoryStream())
                {
                    input.CopyTo(buffer);
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!texture.LoadImage(buffer.ToArray(), true))
                    {
                        UnityEngine.Object.Destroy(texture);
                        throw new InvalidOperationException("Cannot load plaque artwork: " + name);
                    }
                    texture.name = name;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Trilinear;
                    return texture;
                }
            }
        }
        /// <summary>
        /// Uses the shader chosen in EnsureResources, so it must not be called before that runs.
        /// Each slot's portrait material is made here too, and Clear destroys it.
        /// </summary>
        private Material CreateMaterial(Texture2D texture, string name)
        {
            Material result = new Material(shader)
            {
                name = name,
                mainTexture = texture
            };
            // Opaque geometry ordering lets Unity's scene depth buffer reject rim and pillar
            // fragments that stand in front of a plaque.
            result.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            if (result.HasProperty("_Color")) result.color = Color.white;
            return result;
        }
        /// <summary>
        /// Builds the root, the plaque quad, and either a portrait quad or fallback text. It then
        /// creates the three lettering meshes empty. The root copies the anchor's layer so cameras
        /// that cull by layer treat it like the anchor.
        /// </summary>
        private void Build(Slot slot, string name, string date, string inscription, string data, bool industrial)
        {
            slot.Root = new GameObject(RootName);
            slot.Root.layer = slot.Anchor.gameObject.layer;
            Transform rootTransform = slot.Root.transform;
            rootTransform.SetParent(slot.Anchor, false);
            // The z offsets stack toward the viewer: plaque at -0.006, portrait 0.008 further,
            // lettering 0.016 further. Each layer therefore passes the depth test over the one
            // behind it.
            rootTransform.localPosition = new Vector3(0, 0, -.006f);
            Rect full = new Rect(0, 0, 1, 1);
            AddQuad(rootTransform, "Plaque artwork", full, 0, industrial ? alternateMaterial : classicMaterial);

            // Rects are plaque fractions measured from the top-left with y downwards. Center flips
            // y into local space.
            Rect portrait = industrial ? new Rect(.071f, .103f, .176f, .416f)
                : new Rect(.088f, .095f, .165f, .409f);
            slot.Portrait = PortraitCache.Decode(data);
            if (slot.Portrait != null)
            {
                slot.PortraitMaterial = CreateMaterial(slot.Portrait, "KM plaque portrait");
                // The portrait fits inside the rect with its aspect ratio kept. For a square
                // classic portrait, the height limit allows .409×Height/Width ≈ .197 of plaque
                // width, so the rect width .165 wins. Height becomes .165×Width/Height ≈ .343,
                // centred vertically in the rect.
                float portraitAspect = slot.Portrait.width / (float)slot.Portrait.height;
                float portraitWidth = Mathf.Min(portrait.width,
                    portrait.height * Height * portraitAspect / Width);
                float portraitHeight = portraitWidth * Width / (Height * portraitAspect);
                Rect portraitArea = new Rect(portrait.center.x - portraitWidth / 2,
                    portrait.center.y - portraitHeight / 2, portraitWidth, portraitHeight);
                AddQuad(rootTransform, "Portrait", portraitArea, -.008f, slot.PortraitMaterial);
            }
            else
                AddText(rootTransform, "No\nportrait", portrait, Color.white, false);

            slot.NameMesh = CreateLettering(rootTransform, "Plaque name", out slot.NameRenderer);
            slot.DateMesh = CreateLettering(rootTransform, "Plaque date", out slot.DateRenderer);
            slot.InscriptionMesh = CreateLettering(rootTransform, "Plaque inscription",
                out slot.InscriptionRenderer);
        }
        /// <summary>
        /// Converts a plaque-fraction rect to the local position of its centre. The full rect
        /// (0,0,1,1) maps to (0,0,z), and a rect centred at y = .25 lands above the middle.
        /// </summary>
        private static Vector3 Center(Rect area, float z) =>
            new Vector3((area.center.x - .5f) * Width, (.5f - area.center.y) * Height, z);
        /// <summary>
        /// Every plaque and portrait quad shares one Mesh and only scales its transform, so
        /// destroying these objects leaves the shared mesh intact.
        /// </summary>
        private void AddQuad(Transform parent, string name, Rect area, float z, Material material)
        {
            GameObject quadObject = new GameObject(name);
            quadObject.layer = parent.gameObject.layer;
            quadObject.transform.SetParent(parent, false);
            quadObject.transform.localPosition = Center(area, z);
            quadObject.transform.localScale = new Vector3(area.width * Width, area.height * Height, 1);
            quadObject.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer renderer = quadObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        /// <summary>
        /// Each slot owns a separate mesh. Destroying the root does not destroy Mesh objects that
        /// its filters reference, so Clear destroys these meshes itself.
        /// </summary>
        private Mesh CreateLettering(Transform parent, string name, out MeshRenderer renderer)
        {
            GameObject textObject = new GameObject(name);
            textObject.layer = parent.gameObject.layer;
            textObject.transform.SetParent(parent, false);
            textObject.transform.localPosition = new Vector3(0, 0, -.016f);
            Mesh mesh = new Mesh { name = name };
            textObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = textObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = letteringMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return mesh;
        }
        /// <summary>
        /// Only sets the flag. The meshes are laid out again on the next Refresh, not inside the
        /// event.
        /// </summary>
        private void OnFontTextureRebuilt(Font changedFont)
        {
            if (changedFont == font)
                letteringDirty = true;
        }
        /// <summary>
        /// Turns null into an empty string and CR, LF and tab into spaces, so measurement handles
        /// one line.
        /// </summary>
        private static string SingleLine(string value) => (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        /// <summary>
        /// Moves a pen along the text by each glyph's advance and records each visible glyph with
        /// its pen x. Characters with no glyph use '?'. If '?' is also missing, the character is
        /// skipped without advancing. Bounds start at 0, so they always include the pen start and
        /// the baseline.
        /// </summary>
        private LetteringLine MeasureLine(string value, FontStyle style = FontStyle.Bold)
        {
            LetteringLine line = new LetteringLine();
            float x = 0;
            string text = SingleLine(value);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                CharacterInfo info;
                if (font.GetCharacterInfo(ch, out info, LetteringFontSize, style)
                    || font.GetCharacterInfo('?', out info, LetteringFontSize, style))
                {
                    // Glyphs with an empty box, such as a space, advance the pen but add no quad.
                    if (info.maxX > info.minX && info.maxY > info.minY)
                    {
                        line.Glyphs.Add(new Glyph { Info = info, X = x });
                        line.Left = Mathf.Min(line.Left, x + info.minX);
                        line.Right = Mathf.Max(line.Right, x + info.maxX);
                        line.Bottom = Mathf.Min(line.Bottom, info.minY);
                        line.Top = Mathf.Max(line.Top, info.maxY);
                    }
                    x += info.advance;
                }
            }
            // Right is at least the final pen position, so trailing advances such as spaces count
            // toward the width.
            line.Right = Mathf.Max(line.Right, x);
            return line;
        }
        /// <summary>
        /// Requests every needed glyph, refreshes the white atlas, measures the reference lines,
        /// then fills the lettering meshes of every built slot. Names and dates use Bold and
        /// inscriptions use Normal, each requested at its own style.
        /// </summary>
        private void RefreshLettering()
        {
            // GetCharacterInfo only finds glyphs already requested at the same size and style. So
            // the reference strings, "Hg" and the '?' fallback are requested along with every
            // shown name, date and inscription.
            HashSet<char> nameLetters = new HashSet<char>(
                ReferenceName + ReferenceDate + ReferenceHeight + "?");
            HashSet<char> inscriptionLetters = new HashSet<char>(
                ReferenceInscription + ReferenceHeight + "?");
            // Only slots with a root show text. Empty slots add no characters.
            foreach (Slot item in slots)
            {
                if (item.Root == null) continue;
                nameLetters.UnionWith(SingleLine(item.Name));
                nameLetters.UnionWith(SingleLine(item.Date));
                inscriptionLetters.UnionWith(SingleLine(item.Inscription));
            }
            font.RequestCharactersInTexture(new String(nameLetters.ToArray()), LetteringFontSize, FontStyle.Bold);
            font.RequestCharactersInTexture(new String(inscriptionLetters.ToArray()), LetteringFontSize, FontStyle.Normal);
            // The flag is cleared after the requests, so an atlas rebuild caused by these requests
            // does not force another pass.
            letteringDirty = false;
            // The atlas is copied after the requests so the copy holds any newly added glyphs.
            RefreshWhiteLetteringAtlas();

            // The references fix one vertical scale for every name, date and inscription, however
            // long each text is.
            LetteringLine nameReference = MeasureLine(ReferenceName, FontStyle.Bold);
            LetteringLine dateReference = MeasureLine(ReferenceDate, FontStyle.Bold);
            LetteringLine heightReference = MeasureLine(ReferenceHeight, FontStyle.Bold);
            LetteringLine inscriptionReference = MeasureLine(ReferenceInscription, FontStyle.Normal);
            LetteringLine inscriptionHeightReference = MeasureLine(ReferenceHeight, FontStyle.Normal);
            foreach (Slot slot in slots)
            {
                if (slot.Root == null) continue;
                if (slot.NameMesh == null || slot.DateMesh == null) continue;
                // Alternate is the industrial theme, and its name and date areas differ from the
                // classic bronze layout.
                Rect nameArea = slot.Alternate ? new Rect(.290f, .09f, .640f, .19f)
                    : new Rect(.357f, .100f, .515f, .170f);
                Rect dateArea = slot.Alternate ? new Rect(.290f, .350f, .640f, .180f)
                    : new Rect(.405f, .347f, .425f, .170f);
                Color ink = Color.white;
                BuildLettering(slot.NameMesh, MeasureLine(slot.Name), nameReference, heightReference,
                    nameArea, ink);
                BuildLettering(slot.DateMesh, MeasureLine(slot.Date), dateReference, heightReference,
                    dateArea, ink);
                // Every lettering renderer is given the shared material again on each pass.
                slot.NameRenderer.sharedMaterial = letteringMaterial;
                slot.DateRenderer.sharedMaterial = letteringMaterial;
                Rect inscriptionArea = slot.Alternate
                    ? new Rect(.042f, .663f, .916f, .275f)
                    : new Rect(.065f, .590f, .870f, .270f);
                // Keeps the middle 80% of the inscription area. For example, classic x .065, width
                // .870 becomes x .152, width .696.
                inscriptionArea.x += inscriptionArea.width * .1f;
                inscriptionArea.width *= .8f;
                BuildInscription(slot.InscriptionMesh, slot.Inscription, inscriptionReference,
                    inscriptionHeightReference, inscriptionArea, ink);
                slot.InscriptionRenderer.sharedMaterial = letteringMaterial;
            }
        }
        /// <summary>
        /// Copies the font atlas into a texture with every pixel's colour forced to white and its
        /// alpha kept, then points the lettering material at that copy. A readable atlas is read
        /// directly. Otherwise it is blitted to a temporary render texture and read back.
        /// </summary>
        private void RefreshWhiteLetteringAtlas()
        {
            Texture source = font.material.mainTexture;
            if (source == null) return;
            Texture2D copy = null;
            RenderTexture temporary = null, previous = RenderTexture.active;
            try
            {
                Color32[] pixels = null;
                Texture2D readable = source as Texture2D;
                if (readable != null && readable.isReadable)
                {
                    // GetPixels32 can throw for some texture formats. The throw is caught and the
                    // GPU readback path below takes over.
                    try { pixels = readable.GetPixels32(); }
                    catch (UnityException) { }
                }
                // A missing or wrongly sized pixel array also sends the copy through the GPU
                // readback path.
                if (pixels == null || pixels.Length != source.width * source.height)
                {
                    // ReadPixels reads from the active render texture, so the temporary must
                    // become active before the read. The finally block restores the previous one.
                    temporary = RenderTexture.GetTemporary(source.width, source.height, 0,
                        RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    Graphics.Blit(source, temporary);
                    RenderTexture.active = temporary;
                    copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, true);
                    copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
                    pixels = copy.GetPixels32();
                }
                // Only alpha carries the glyph shapes. With RGB set to 255, the visible colour
                // comes from the material and vertex colour.
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(255, 255, 255, pixels[i].a);
                // The texture is reallocated only when the atlas size changes. The old texture is
                // destroyed after the new one replaces it.
                if (whiteLetteringAtlas == null
                    || whiteLetteringAtlas.width != source.width
                    || whiteLetteringAtlas.height != source.height)
                {
                    Texture2D old = whiteLetteringAtlas;
                    whiteLetteringAtlas = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, true)
                    {
                        name = "KM white plaque font atlas"
                    };
                    whiteLetteringAtlas.wrapMode = TextureWrapMode.Clamp;
                    whiteLetteringAtlas.filterMode = source.filterMode;
                    if (old != null) UnityEngine.Object.Destroy(old);
                }
                whiteLetteringAtlas.SetPixels32(pixels);
                // Uploads without mipmaps and keeps the texture readable, so SetPixels32 can reuse
                // it on a later pass.
                whiteLetteringAtlas.Apply(false, false);
                letteringMaterial.mainTexture = whiteLetteringAtlas;
            }
            catch (Exception exception)
            {
                // Preserve stock-font readability rather than submitting a wholly unrendered mesh.
                letteringMaterial.mainTexture = source;
                RegisterToolbar.Log.Warning(Prefix + "Could not create white lettering atlas: " + exception.Message);
            }
            finally
            {
                // Runs on both success and failure, restoring the active render texture and
                // releasing the temporary copies.
                RenderTexture.active = previous;
                if (temporary != null)
                    RenderTexture.ReleaseTemporary(temporary);
                if (copy != null) UnityEngine.Object.Destroy(copy);
            }
        }
        /// <summary>
        /// The vertical scale comes from the reference width and the "Hg" height. The horizontal
        /// scale shrinks only for this line. With hypothetical numbers: if availableWidth is 0.35
        /// and the reference is 500 units wide, the scale is .0007. A 700-unit line gets .0005
        /// horizontally but keeps .0007 vertically.
        /// </summary>
        private static void BuildLettering(Mesh mesh, LetteringLine line, LetteringLine reference,
            LetteringLine heightReference, Rect area, Color ink)
        {
            mesh.Clear();
            // An empty line or a degenerate reference leaves the mesh cleared and draws nothing.
            if (line.Glyphs.Count == 0 || reference.Width <= 0 || heightReference.Top <= heightReference.Bottom)
                return;

            float availableWidth = area.width * Width * .92f;
            float availableHeight = area.height * Height * .92f;
            float scale = Mathf.Min(availableWidth / reference.Width,
                availableHeight / (heightReference.Top - heightReference.Bottom));
            // A line wider than the available space is squeezed horizontally while keeping the
            // common letter height.
            float allowedScale = Mathf.Min(scale, availableWidth / Mathf.Max(1, line.Width));
            Vector3 center = Center(area, 0);
            // The line is centred horizontally on its own extent. Vertically, the "Hg" box is
            // centred, not the actual glyphs, so every name sits on the same baseline whether or
            // not it has descenders.
            float startX = center.x - (line.Left + line.Right) * .5f * allowedScale;
            float baseline = center.y - (heightReference.Bottom + heightReference.Top) * .5f * scale;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();
            AppendGlyphs(line, startX, baseline, allowedScale, scale, ink, vertices, uv, colors, triangles);
            FinishLettering(mesh, vertices, uv, colors, triangles);
        }
        // Wrapped inscription lines share one height scale; the widest line decides the
        // common horizontal scale.
        private void BuildInscription(Mesh mesh, string value, LetteringLine reference,
            LetteringLine heightReference, Rect area, Color ink)
        {
            // Whitespace-only text leaves the mesh empty.
            mesh.Clear();
            if (string.IsNullOrWhiteSpace(value) || reference.Width <= 0
                    || heightReference.Top <= heightReference.Bottom)
                return;
            // Wraps at 42 characters. Trim removes blank lines at the start and end before
            // splitting.
            string[] rawLines = Wrap(value, 42).Trim().Split('\n');
            List<LetteringLine> measured = rawLines.Select(line => MeasureLine(line, FontStyle.Normal)).ToList();
            float availableWidth = area.width * Width * .92f;
            float availableHeight = area.height * Height * .92f;
            float capitalHeight = heightReference.Top - heightReference.Bottom;
            float lineHeight = capitalHeight * 1.2f;
            // The first line adds one capital height and each further line adds 1.2 times that.
            // With 3 lines and a capital height of 40, that gives 40 + 2×48 = 136.
            float totalHeight = capitalHeight + (measured.Count - 1) * lineHeight;
            float scale = Mathf.Min(availableWidth / reference.Width, availableHeight / totalHeight);
            float lineScale = Mathf.Min(scale, availableWidth / Mathf.Max(1,
                measured.Max(line => line.Width)));
            Vector3 center = Center(area, 0);
            // The top of the block sits half the scaled total height above the centre. The first
            // baseline lies one "Hg" top below that edge.
            float baseline = center.y + totalHeight * scale * .5f - heightReference.Top * scale;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();
            foreach (LetteringLine line in measured)
            {
                // Each line is centred on its own extent but uses the shared horizontal scale, so
                // all lines keep one letter width.
                float startX = center.x - (line.Left + line.Right) * .5f * lineScale;
                AppendGlyphs(line, startX, baseline, lineScale, scale, ink, vertices, uv, colors, triangles);
                // Moves down one line pitch in the shared vertical scale.
                baseline -= lineHeight * scale;
            }
            FinishLettering(mesh, vertices, uv, colors, triangles);
        }
        /// <summary>
        /// Adds one quad per glyph. The vertex order, bottom-left, top-left, top-right,
        /// bottom-right, matches the glyph UV corners and the plaque quad's winding, so the glyphs
        /// face the same side.
        /// </summary>
        private static void AppendGlyphs(LetteringLine line, float startX, float baseline,
            float scaleX, float scaleY, Color ink, List<Vector3> vertices, List<Vector2> uv,
            List<Color> colors, List<int> triangles)
        {
            foreach (Glyph glyph in line.Glyphs)
            {
                CharacterInfo info = glyph.Info;
                float left = startX + (glyph.X + info.minX) * scaleX;
                float right = startX + (glyph.X + info.maxX) * scaleX;
                float bottom = baseline + info.minY * scaleY;
                float top = baseline + info.maxY * scaleY;
                int start = vertices.Count;
                vertices.Add(new Vector3(left, bottom, 0));
                vertices.Add(new Vector3(left, top, 0));
                vertices.Add(new Vector3(right, top, 0));
                vertices.Add(new Vector3(right, bottom, 0));
                uv.Add(info.uvBottomLeft); uv.Add(info.uvTopLeft);
                uv.Add(info.uvTopRight); uv.Add(info.uvBottomRight);
                for (int corner = 0; corner < 4; corner++) colors.Add(ink);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }
        }
        /// <summary>
        /// Writes the collected lists into the mesh. Bounds are recalculated so culling sees the
        /// new glyph extent.
        /// </summary>
        private static void FinishLettering(Mesh mesh, List<Vector3> vertices, List<Vector2> uv,
            List<Color> colors, List<int> triangles)
        {
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
        /// <summary>
        /// Used only for the fallback portrait text. The TextMesh is measured while it still sits
        /// unparented at the origin, then scaled to fit the area with an 8% margin. On any error,
        /// the object is destroyed and the exception is thrown again.
        /// </summary>
        private void AddText(Transform parent, string value, Rect area, Color color, bool bold)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            GameObject textObject = new GameObject("Plaque lettering");
            textObject.layer = parent.gameObject.layer;
            try
            {
                TextMesh text = textObject.AddComponent<TextMesh>();
                text.font = font;
                text.fontSize = LetteringFontSize;
                text.characterSize = 1;
                text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.richText = false;
                text.color = color;
                text.text = value;

                MeshRenderer renderer = textObject.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = letteringMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                Bounds bounds = renderer.bounds;
                Vector3 position = Center(area, -.016f);
                float scale;
                // The fit scale is the tighter of the width and height ratios. The centre offset
                // of the text bounds is then removed so the text centres on the area.
                if (bounds.size.x > 1e-4f && bounds.size.y > 1e-4f)
                {
                    scale = Mathf.Min(area.width * Width / bounds.size.x,
                        area.height * Height / bounds.size.y) * .92f;
                    position.x -= bounds.center.x * scale;
                    position.y -= bounds.center.y * scale;
                }
                else
                {
                    // The renderer can report empty bounds; estimate the glyph envelope from
                    // the character count and line count instead.
                    string[] estimateLines = value.Split('\n');
                    // For example, "No\nportrait" gives 2 lines with a longest line of 8
                    // characters. The scale becomes min(w/(8×.6), h/2)/64, where w and h are the
                    // local area size.
                    int characters = Math.Max(1, estimateLines.Max(line => line.Length));
                    float lineHeight = LetteringFontSize;
                    scale = Mathf.Min(area.width * Width / (characters * .6f),
                        area.height * Height / estimateLines.Length) / lineHeight;
                }

                // Parenting happens only after measuring, so the bounds above were taken without
                // the anchor's transform.
                textObject.transform.SetParent(parent, false);
                textObject.transform.localPosition = position;
                textObject.transform.localScale = Vector3.one * scale;
            }
            catch
            {
                UnityEngine.Object.Destroy(textObject);
                throw;
            }
        }
        /// <summary>
        /// Trims each paragraph and breaks it at the last space at or before index maxLength. If no
        /// space is found, or the only one is at index 0, it cuts hard at maxLength. Empty
        /// paragraphs stay as empty lines.
        /// </summary>
        private static string Wrap(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var lines = new List<string>();
            foreach (string paragraph in value.Replace("\r", "").Split('\n'))
            {
                string text = paragraph.Trim();
                while (text.Length > maxLength)
                {
                    int split = text.LastIndexOf(' ', maxLength);
                    if (split <= 0) split = maxLength;
                    lines.Add(text.Substring(0, split).TrimEnd());
                    text = text.Substring(split).TrimStart();
                }
                lines.Add(text);
            }
            return String.Join("\n", lines);
        }
        /// <summary>
        /// Destroys what the slot owns: root, lettering meshes, portrait material and portrait
        /// texture. Shared materials, artwork and the quad stay. Resetting the cached strings makes
        /// the next Refresh comparison fail, so the slot is rebuilt.
        /// </summary>
        private static void Clear(Slot slot)
        {
            if (slot == null)
                return;
            if (slot.Root != null)
            {
                slot.Root.SetActive(false);
                UnityEngine.Object.Destroy(slot.Root);
            }
            if (slot.NameMesh != null) UnityEngine.Object.Destroy(slot.NameMesh);
            if (slot.DateMesh != null) UnityEngine.Object.Destroy(slot.DateMesh);
            if (slot.InscriptionMesh != null) UnityEngine.Object.Destroy(slot.InscriptionMesh);
            slot.InscriptionMesh = null;
            slot.InscriptionRenderer = null;
            slot.NameMesh = slot.DateMesh = null;
            slot.NameRenderer = slot.DateRenderer = null;
            if (slot.PortraitMaterial != null) UnityEngine.Object.Destroy(slot.PortraitMaterial);
            if (slot.Portrait != null) UnityEngine.Object.Destroy(slot.Portrait);
            slot.Root = null;
            slot.PortraitMaterial = null;
            slot.Portrait = null;
            slot.Id = slot.Name = slot.Date = slot.Inscription = slot.PortraitData = null;
        }
        /// <summary>
        /// Empties every slot but keeps the shared resources, so a later Refresh can rebuild
        /// without reloading them.
        /// </summary>
        internal void ClearSlots()
        {
            foreach (Slot slot in slots)
                Clear(slot);
        }
        /// <summary>
        /// Removes the font handler first, then clears the slots, then destroys the shared
        /// materials, textures and quad. The built-in font is not destroyed.
        /// </summary>
        public void Dispose()
        {
            if (fontSubscribed)
            {
                Font.textureRebuilt -= OnFontTextureRebuilt;
                fontSubscribed = false;
            }
            ClearSlots();
            if (letteringMaterial != null) UnityEngine.Object.Destroy(letteringMaterial);
            if (whiteLetteringAtlas != null) UnityEngine.Object.Destroy(whiteLetteringAtlas);
            if (classicMaterial != null) UnityEngine.Object.Destroy(classicMaterial);
            if (alternateMaterial != null) UnityEngine.Object.Destroy(alternateMaterial);
            if (classic != null) UnityEngine.Object.Destroy(classic);
            if (alternate != null) UnityEngine.Object.Destroy(alternate);
            if (quad != null) UnityEngine.Object.Destroy(quad);
        }

        /// <summary>
        /// Holds one anchor, the runtime objects built for it, and the inputs last used to build
        /// it, which Refresh compares.
        /// </summary>
        private sealed class Slot
        {
            internal Transform Anchor;
            internal GameObject Root;
            internal Texture2D Portrait;
            internal Material PortraitMaterial;
            internal Mesh NameMesh, DateMesh, InscriptionMesh;
            internal MeshRenderer NameRenderer, DateRenderer, InscriptionRenderer;
            internal string Id, Name, Date, Inscription, PortraitData;
            internal bool Alternate;
        }
        /// <summary>
        /// Bounds are in font units, relative to the pen start and the baseline, and start at 0.
        /// Width is Right minus Left.
        /// </summary>
        private sealed class LetteringLine
        {
            internal readonly List<Glyph> Glyphs = new List<Glyph>();
            internal float Left, Right, Bottom, Top;
            internal float Width => Right - Left;
        }
        /// <summary>
        /// A glyph's font metrics plus the pen x where it starts, both in unscaled font units.
        /// </summary>
        private struct Glyph
        {
            internal CharacterInfo Info;
            internal float X;
        }
    }
}
