// Stand-in for Unity's textures, render textures, meshes, renderers, materials, shaders, fonts,
// cameras, canvases and box-collider physics. Textures keep real pixels; PNG reading and writing
// hand on to StbImageSharp and StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Texture : Object
    {
        protected int pixelWidth, pixelHeight;
        /// <summary>Rows run from the bottom up, as Unity stores them.</summary>
        internal Color32[] pixels = new Color32[0];
        public virtual int width => pixelWidth;
        public virtual int height => pixelHeight;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;
        public float mipMapBias;
        internal void Allocate(int w, int h) { pixelWidth = w; pixelHeight = h; pixels = new Color32[w * h]; }
        /// <summary>
        /// Sampling here always takes the nearest pixel and clamps at the edges, whatever
        /// filterMode and wrapMode say, so a Blit never blends or repeats texels, unlike Unity,
        /// which filters and wraps on the GPU by those settings.
        /// </summary>
        internal Color32 Sample(float u, float v)
        {
            if (pixelWidth == 0 || pixelHeight == 0) return new Color32();
            int x = Mathf.Clamp((int)(u * pixelWidth), 0, pixelWidth - 1), y = Mathf.Clamp((int)(v * pixelHeight), 0, pixelHeight - 1);
            return pixels[y * pixelWidth + x];
        }
    }

    public class Texture2D : Texture
    {
        private readonly bool mipChain;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// The linear argument is ignored in this stub, and pixels are stored the same way whether
        /// it is true or false.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            Allocate(width, height);
            this.format = format; this.mipChain = mipChain;
        }
        public int mipmapCount => mipChain ? (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) + 1 : 1;
        private static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.pixels[i] = new Color32(255, 255, 255, 255); }
                return white;
            }
        }
        private void CheckReadable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])pixels.Clone(); }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whereas Unity clamps or repeats them
        /// according to the texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) { CheckReadable(); return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        /// <summary>
        /// The miplevel argument is ignored: the colors always replace the single full-size pixel
        /// array, unlike Unity, which writes into the named mip level.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new UnityException("SetPixels32: size mismatch");
            Array.Copy(colors, pixels, colors.Length);
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height || colors.Length < blockWidth * blockHeight)
                throw new UnityException("SetPixels32: block out of range");
            for (int row = 0; row < blockHeight; row++) Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
        }
        /// <summary>Copies from RenderTexture.active; the source rect is measured from the bottom left.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture active = RenderTexture.active;
            // With no active render texture this stub throws, whereas Unity reads from the screen
            // instead.
            if (active == null) throw new UnityException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= active.width || sy >= active.height || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = active.pixels[sy * active.width + sx];
                }
        }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored: Sample and GetPixels32 already read
        /// the stored pixels, so only the readable flag can change here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        internal void Load(int w, int h, byte[] rgbaTopDown, bool markNonReadable)
        {
            Allocate(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(rgbaTopDown[s], rgbaTopDown[s + 1], rgbaTopDown[s + 2], rgbaTopDown[s + 3]);
                }
            isReadable = !markNonReadable;
        }
        internal byte[] TopDownBytes()
        {
            var bytes = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x];
                    int d = (y * width + x) * 4;
                    bytes[d] = c.r; bytes[d + 1] = c.g; bytes[d + 2] = c.b; bytes[d + 3] = c.a;
                }
            return bytes;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, resizing it; false when the data is not an image.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            // When decoding fails, this stub leaves the texture as it was, whereas Unity replaces
            // it with a small placeholder image.
            try
            {
                StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                texture.Load(image.Width, image.Height, image.Data, markNonReadable);
                return true;
            }
            catch (Exception) { return false; }
        }
        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            if (!texture.isReadable) throw new UnityException("EncodeToPNG: texture is not readable");
            using (var output = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(texture.TopDownBytes(), texture.width, texture.height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, output);
                return output.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaries = new List<RenderTexture>();
        private bool created;
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { Allocate(width, height); }
        public bool IsCreated() => created && !destroyed;
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => GetTemporary(width, height, depth, format, RenderTextureReadWrite.Default);
        /// <summary>
        /// Every call makes a new texture, and format and readWrite are ignored; unlike Unity,
        /// nothing is pooled, so a released temporary is never handed out again.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var texture = new RenderTexture(width, height, depth) { name = "TempBuffer " + width + "x" + height };
            texture.Create();
            temporaries.Add(texture);
            return texture;
        }
        public static void ReleaseTemporary(RenderTexture texture) { if (temporaries.Remove(texture)) texture.Release(); }
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the destination, scaled with nearest sampling.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + .5f) / dest.width, (y + .5f) / dest.height);
        }
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private Color[] vertexColors = new Color[0];
        private List<int[]> submeshes = new List<int[]> { new int[0] };
        public Bounds bounds;
        public Vector3[] vertices { set { verts = (Vector3[])value.Clone(); } }
        public Vector3[] normals { set { norms = (Vector3[])value.Clone(); } }
        public Vector2[] uv { set { uvs = (Vector2[])value.Clone(); } }
        public int[] triangles { set { submeshes = new List<int[]> { Check(value) }; } }
        public int subMeshCount
        {
            get { return submeshes.Count; }
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        private int[] Check(IEnumerable<int> indices)
        {
            int[] array = indices.ToArray();
            if (array.Length % 3 != 0 || array.Any(i => i < 0 || i >= verts.Length)) throw new UnityException("Mesh.triangles: invalid indices");
            return array;
        }
        public void SetTriangles(List<int> indices, int submesh) => SetTriangles(indices.ToArray(), submesh);
        public void SetTriangles(int[] indices, int submesh)
        {
            if (submesh >= submeshes.Count) throw new UnityException("SetTriangles: submesh out of range");
            submeshes[submesh] = Check(indices);
        }
        public void SetVertices(List<Vector3> values) => verts = values.ToArray();
        /// <summary>
        /// Channels other than 0 are silently dropped here, whereas Unity keeps UVs for its other
        /// channels as well.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) { if (channel == 0) uvs = values.ToArray(); }
        public void SetColors(List<Color> values) => vertexColors = values.ToArray();
        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; vertexColors = new Color[0];
            submeshes = new List<int[]> { new int[0] }; bounds = new Bounds();
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            bounds = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) bounds.Encapsulate(v);
        }
        public void RecalculateNormals()
        {
            var sums = new Vector3[verts.Length];
            foreach (int[] tris in submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                    sums[tris[i]] += n; sums[tris[i + 1]] += n; sums[tris[i + 2]] += n;
                }
            norms = sums.Select(n => n.normalized).ToArray();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled = true;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } set { materials = new[] { value }; } }
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => blocks[materialIndex] = properties;
        protected virtual Bounds LocalBounds => new Bounds();
        /// <summary>World box around the local bounds carried through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Bounds world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null) return filter.sharedMesh.bounds;
                TextMesh text = GetComponent<TextMesh>();
                return text != null ? text.LocalBounds : new Bounds();
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Bounds localBounds => sharedMesh == null ? new Bounds() : sharedMesh.bounds;
        protected override Bounds LocalBounds => localBounds;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        private static readonly string[] available = { "Unlit/Texture", "Unlit/Transparent", "Unlit/Color", "Sprites/Default", "Standard", "KSP/Diffuse" };
        public bool isSupported => true;
        /// <summary>
        /// Only the six names listed are found, and any other gives null, whereas Unity finds any
        /// shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!available.Contains(name)) return null;
            if (!known.TryGetValue(name, out Shader shader)) known[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader;
        public Color color = Color.white;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        /// <summary>
        /// The answer depends only on the property name and never on the shader, unlike Unity,
        /// where it depends on what the material's shader declares.
        /// </summary>
        public bool HasProperty(string property) => property == "_MainTex" || property == "_Color";
        public void SetTexture(string property, Texture texture) => textures[property] = texture;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;
        /// <summary>
        /// Texture scale and offset are ignored in this stub, and nothing reads them back.
        /// </summary>
        public void SetTextureScale(string property, Vector2 scale) { }
        public void SetTextureOffset(string property, Vector2 offset) { }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public void SetVector(string property, Vector4 value) => values[property] = value;
    }

    public struct CharacterInfo
    {
        public int advance, minX, maxX, minY, maxY;
        public Vector2 uvBottomLeft, uvTopLeft, uvTopRight, uvBottomRight;
    }

    /// <summary>A font with plain glyph metrics: every glyph is 0.55 of the size wide, 0.7 tall.</summary>
    public class Font : Object
    {
        internal static readonly Font Builtin = new Font { name = "Arial" };
        private readonly HashSet<(char, int, FontStyle)> requested = new HashSet<(char, int, FontStyle)>();
        public static event Action<Font> textureRebuilt;
        public Material material { get; }
        public Font()
        {
            // No glyph art: the atlas is plain.
            var atlas = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" };
            material = new Material(Shader.Find("Unlit/Transparent")) { mainTexture = atlas };
        }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            bool grew = false;
            foreach (char c in characters) grew |= requested.Add((c, size, style));
            if (grew) textureRebuilt?.Invoke(this);
        }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = new CharacterInfo();
            if (!requested.Contains((ch, size, style))) return false;
            int width = Mathf.RoundToInt(size * (style == FontStyle.Bold ? .6f : .55f));
            bool blank = char.IsWhiteSpace(ch);
            bool descender = "gjpqy".IndexOf(ch) >= 0;
            float u = (ch % 16) / 16f, v = (ch / 16 % 16) / 16f;
            info = new CharacterInfo
            {
                advance = Mathf.RoundToInt(size * .62f),
                minX = 0, maxX = blank ? 0 : width,
                minY = blank ? 0 : descender ? -Mathf.RoundToInt(size * .2f) : 0,
                maxY = blank ? 0 : Mathf.RoundToInt(size * .7f),
                uvBottomLeft = new Vector2(u, v), uvTopLeft = new Vector2(u, v + 1 / 16f),
                uvTopRight = new Vector2(u + 1 / 16f, v + 1 / 16f), uvBottomRight = new Vector2(u + 1 / 16f, v)
            };
            return true;
        }
    }

    public class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1;
        public FontStyle fontStyle;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public bool richText = true;
        public Color color = Color.white;
        /// <summary>Ten font-size units a world unit at characterSize 1, centred for MiddleCenter.</summary>
        internal Bounds LocalBounds
        {
            get
            {
                string[] lines = (text ?? "").Split('\n');
                int longest = lines.Max(l => l.Length);
                float unit = Math.Max(1, fontSize) * characterSize / 10f;
                return new Bounds(Vector3.zero, new Vector3(longest * unit * .6f, lines.Length * unit, 0));
            }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Never assigned, so this is always null in the stub, whereas Unity returns the enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; }
        public RenderTexture targetTexture;
        /// <summary>The scene is not rendered here; the target keeps the image the host gave it.</summary>
        public void Render() { if (targetTexture != null) targetTexture.Create(); }
    }

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RenderCanvases() => willRenderCanvases?.Invoke();
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>Every enabled box collider on the ray, tested in the collider's own frame.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0 || (box.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                Transform t = box.transform;
                Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformVector(dir);
                Vector3 min = box.center - box.size * .5f, max = box.center + box.size * .5f;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1; float sign = 0;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) miss = true; continue; }
                    float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                    float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                    if (near > enter) { enter = near; axis = i; sign = d[i] > 0 ? -1 : 1; }
                    exit = Math.Min(exit, far);
                }
                // A ray that starts inside a collider does not report it, as in Unity.
                if (miss || axis < 0 || enter > exit || enter < 0 || enter > maxDistance) continue;
                Vector3 localNormal = Vector3.zero; localNormal[axis] = sign;
                Vector3 scale = t.lossyScale;
                Vector3 worldNormal = (t.rotation * new Vector3(localNormal.x / scale.x, localNormal.y / scale.y, localNormal.z / scale.z)).normalized;
                hits.Add(new RaycastHit { point = origin + dir * enter, normal = worldNormal, distance = enter, collider = box });
            }
            return hits.ToArray();
        }
    }

    namespace Rendering
    {
        public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
        public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    }

    namespace UI
    {
        public class RawImage : Behaviour
        {
            public Texture texture;
        }
    }
}
