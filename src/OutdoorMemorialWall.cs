/*
 * Builds an outdoor memorial wall out of identical model sections joined edge to edge, turning a
 * fixed angle per section for curved shapes. The section count follows the number of fatalities.
 * The constructor places the first section. Refresh then adds or removes sections from the end and
 * hands each one its page of records. A section owns its instantiated model, material and plaque
 * renderer, so Dispose must run on every section that is dropped. One exception during Refresh
 * sets a flag, and after that Refresh does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalMemorial {
internal sealed class OutdoorMemorialWall : IDisposable {
    internal const float ModelWidth = 6.24f;
    /// <summary>
    /// Six rows give 2.45. Every other row count gives the three-row value.
    /// </summary>
    internal static float BaseOffset(int rows) {
        return rows == 6 ? 2.45f : 1.6677735f;
    }
    /// <summary>
    /// Convex variants give a negative depth and curved variants a positive one. The sign decides
    /// which way Turn bends. Flat and unlisted shapes give 0.
    /// </summary>
    internal static float CurveDepth(MemorialWallShape shape) {
        if (shape == MemorialWallShape.Convex) return -0.5f;
        if (shape == MemorialWallShape.ShallowConvex) return -0.25f;
        if (shape == MemorialWallShape.DeepConvex) return -0.75f;
        if (shape == MemorialWallShape.ThreeQuarterConvex) return -0.375f;
        if (shape == MemorialWallShape.SevenEighthsConvex) return -0.4375f;
        if (shape == MemorialWallShape.ShallowCurved) return 0.25f;
        if (shape == MemorialWallShape.Curved) return 0.5f;
        return 0.0f;
    }
    internal int SectionCount { get { return sections.Count; } }
    /// <summary>
    /// A page here is one full set of up to MaxSections sections. It starts at 1 before the first
    /// Refresh.
    /// </summary>
    internal int PageCount { get; private set; } = 1;
    private readonly List<Section> sections = new List<Section>();
    private readonly Transform parent;
    private readonly float scale;
    private readonly MemorialWallShape shape;
    private readonly bool expandLeft;
    private readonly int rows;
    /// <summary>
    /// Once set, this flag is never cleared, so Refresh returns at once for the rest of this
    /// object's life.
    /// </summary>
    private bool failed;

    internal OutdoorMemorialWall(Transform parent, float scale,
                                 MemorialWallShape shape, bool expandLeft, int rows) {
        this.parent = parent; this.scale = scale; this.shape = shape;
        // Any row count other than 6 becomes 3, so plaque counts and model folders only ever see 3
        // or 6.
        this.expandLeft = expandLeft; this.rows = rows == 6 ? 6 : 3;
        // The wall always has at least one section, even before any records are known.
        AddSection();
    }
    private float Turn {
        get {
            float depth = 1.8632812f;
            // Flat and unknown shapes give depth 0, so no turn. For Curved (0.5):
            // 2·atan(0.5·4.8632812/9) ≈ 30.2°, which makes MaxSections floor(360/30.2) − 1 = 10.
            return 2 * Mathf.Atan(CurveDepth(shape) * (3f + depth) / 9f) * Mathf.Rad2Deg;
        }
    }
    /// <summary>
    /// Flat has no turn, so it has no limit. For other shapes the limit is the number of turns that
    /// fit in a full circle, less one, and never under 1.
    /// </summary>
    private int MaxSections {
       get { return shape == MemorialWallShape.Flat ? int.MaxValue :
           Mathf.Max(1, Mathf.FloorToInt(360 / Mathf.Abs(Turn)) - 1); }
    }
    /// <summary>
    /// A new section's rotation is index times Turn, mirrored when expandLeft is set, so section 0
    /// has no rotation and sits at the origin.
    /// </summary>
    private void AddSection() {
        int index = sections.Count;
        float side = expandLeft ? -1.0f : 1.0f;
                float turn = Turn;
                Quaternion rotation = Quaternion.AngleAxis(side * turn * index, Vector3.up);
                Vector3 position = Vector3.zero;
                if (index > 0) {
                        Section prior = sections[index - 1];
                        Quaternion priorRotation = prior.Rotation;
                        // The joining edges of the prior and new sections are matched. Each sits
                        // half a model width out from its section's centre and is pushed back by
                        // the scaled curve depth. A half-unit gap follows the mid-angle direction,
                        // and the whole offset is scaled. For Flat: (3.12 + 3.12 + 0.5) × scale,
                        // so each section lies 6.74 × scale further along x.
                        float joinDepth = CurveDepth(shape) * 1.0648438f;
                        Vector3 priorJoin = new Vector3(side * ModelWidth / 2.0f, 0, -joinDepth);
                        Vector3 newJoin = new Vector3(-side * ModelWidth / 2.0f, 0, -joinDepth);
                        Vector3 midpoint = Quaternion.AngleAxis(side * turn * (index - 0.5f),
                            Vector3.up) * Vector3.right * (side * 0.5f);
                        position = prior.Position + scale * (priorRotation * priorJoin -
                            rotation * newJoin + midpoint);
                }
        sections.Add(new Section(parent, scale, shape, position, rotation, rows));
    }

    /// <summary>
    /// The caller's page is clamped to the range of PageCount and written back.
    /// </summary>
    internal void Refresh(ref int page) {
        // While a simulation is active or after a failure, the sections keep whatever they last
        // showed.
        if (failed || KrashIntegration.IsSimulationActive) return;
        CasualtyTracker tracker = CasualtyTracker.Instance;
        // Without a ready tracker, the plaques are emptied but the sections stay.
        if (tracker == null || !tracker.IsReady) {
            foreach (var section in sections) section.Clear();
            return;
        }
        try {
            var records = Ledger.WallFatalities(tracker.VisibleRecords(false));
            // Example: 3 rows give 18 plaques per section. With 40 records, pages = 57/18 = 3. A
            // Curved wall has maxSections 10, so PageCount = 1, page becomes 0 and required =
            // min(10, 3) = 3. Zero records still give one page, so one section remains.
            int plaques = rows * 6;
            int pages = Math.Max(1, (records.Count + plaques - 1) / plaques);
            int maxSections = MaxSections;
            PageCount = (pages - 1) / maxSections + 1;
            page = Math.Max(0, Math.Min(PageCount - 1, page));
            int firstPage = page * maxSections;
            int required = Math.Min(maxSections, pages - firstPage);
            if (sections.Count != required) RegisterToolbar.Log.Info(
                "[KerbalMemorial] Outdoor expansion: " + records.Count +
                " fatalities; " + required + " physical sections required; existing " +
                sections.Count);
            while (sections.Count < required) AddSection();
            // Excess sections are disposed before they are removed, so their scene objects and
            // material are destroyed.
            while (sections.Count > required) {
                int last = sections.Count - 1;
                sections[last].Dispose(); sections.RemoveAt(last);
            }
            // Section i shows page firstPage + i, so the sections together show one page of the
            // wall.
            for (int i = 0; i < sections.Count; i++)
                sections[i].Refresh(records, firstPage + i,
                    CasualtyTracker.Options.alternateWallTheme);
        } catch (Exception error) {
            // Sections are cleared but kept. Because failed is set, later Refresh calls leave them
            // empty.
            foreach (var section in sections) section.Clear(); failed = true;
            RegisterToolbar.Log.Warning("[KerbalMemorial] Outdoor memorial sections: " + error);
        }
    }
    public void Dispose() {
        // Disposes every section and empties the list.
        foreach (var section in sections) section.Dispose(); sections.Clear();
    }
    /// <summary>
    /// One wall piece, made of a model instance under its own root. Its plaque anchors are the
    /// model's descendants whose names start with "Plaque_".
    /// </summary>
    private sealed class Section : IDisposable {
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        private const string ModelPath = "KerbalMemorial/Parts/MemorialWall/";
        private const int SceneryLayer = 15;
        private readonly GameObject root, model;
        private readonly Material material;
        private readonly Texture2D classic, alternate;
        private readonly MemorialPlaqueRenderer plaques;
        /// <summary>
        /// Flat and unlisted shapes use the plain "model" prefab.
        /// </summary>
        private static string ModelName(MemorialWallShape shape) {
    return shape == MemorialWallShape.Convex ? "modelConvex" :
        shape == MemorialWallShape.ShallowConvex ? "modelShallowConvex" :
        shape == MemorialWallShape.DeepConvex ? "modelDeepConvex" :
        shape == MemorialWallShape.ThreeQuarterConvex ? "modelThreeQuarterConvex" :
        shape == MemorialWallShape.SevenEighthsConvex ? "modelSevenEighthsConvex" :
        shape == MemorialWallShape.ShallowCurved ? "modelShallowCurved" :
        shape == MemorialWallShape.Curved ? "modelCurved" : "model";
}
        internal Section(Transform parent, float scale, MemorialWallShape shape,
                         Vector3 position, Quaternion rotation, int rows) {
            Position = position; Rotation = rotation;
            // Any failure below disposes whatever was already built and rethrows. This reaches the
            // wall constructor or the catch in Refresh.
            try {
                GameDatabase database = GameDatabase.Instance;
                string rowPath = ModelPath + (rows == 6 ? "SixRows/" : "ThreeRows/");
                GameObject prefab = database.GetModelPrefab(rowPath + ModelName(shape));
                classic = database.GetTexture(rowPath + "WallClassic", false);
                alternate = database.GetTexture(rowPath + "WallAlternate", false);
                if (prefab == null || classic == null || alternate == null)
                    throw new InvalidOperationException("Outdoor memorial model or textures unavailable");
                root = new GameObject("KerbalMemorial section");
                root.layer = SceneryLayer;
                root.transform.SetParent(parent, false);
                root.transform.localPosition = position;
                root.transform.localRotation = rotation;
                root.transform.localScale = Vector3.one * scale;
                // The model is reset to identity under root, so only the root transform carries
                // position, rotation and scale.
                model = UnityEngine.Object.Instantiate(prefab);
                model.transform.SetParent(root.transform, false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one;
                // The true argument includes inactive children, so the whole hierarchy moves to
                // the scenery layer.
                foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = SceneryLayer;
                Shader shader = Shader.Find("KSP/Diffuse");
                if (shader == null || !shader.isSupported) shader = Shader.Find("Unlit/Texture");
                if (shader == null || !shader.isSupported)
                    throw new InvalidOperationException("Outdoor memorial shader unavailable");
                // Every renderer in this section shares one material, so changing its texture
                // reskins the whole section at once.
                material = new Material(shader);
                material.name = "Kerbal Memorial outdoor wall material";
                material.mainTexture = classic;
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
                if (material.HasProperty("_Color")) material.color = Color.white;
                foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
                    renderer.sharedMaterial = material;
                Collider[] colliders = model.GetComponentsInChildren<Collider>(true);
                // Each collider is forced to be solid and enabled, whatever the prefab set.
                foreach (Collider collider in colliders) {
                    collider.gameObject.layer = SceneryLayer;
                    collider.isTrigger = false; collider.enabled = true;
                }
                // If two anchors share a name, the later one wins. The lookup below returns null
                // for any name it does not find.
                var anchors = new Dictionary<string, Transform>(StringComparer.Ordinal);
                foreach (Transform transform in model.GetComponentsInChildren<Transform>(true))
                    if (transform.name.StartsWith("Plaque_", StringComparison.Ordinal))
                        anchors[transform.name] = transform;
                plaques = new MemorialPlaqueRenderer(n => {
                    Transform result; return anchors.TryGetValue(n, out result) ? result : null;
                }, rows * 6);
                model.SetActive(true);
                RegisterToolbar.Log.Info("[KerbalMemorial] Outdoor section created at local " +
                    position + "; world " + root.transform.position + "; rotation " +
                    rotation.eulerAngles + "; colliders=" + colliders.Length +
                    "; scenery layer=" + SceneryLayer);
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Only the plaques are emptied. The model and its texture stay.
        /// </summary>
        internal void Clear() { plaques.ClearSlots(); }
        internal void Refresh(List<Casualty> records, int page, bool industrial) {
            // The flag picks between the two textures loaded at construction.
            material.mainTexture = industrial ? alternate : classic;
            plaques.Refresh(records, page, industrial);
        }
        /// <summary>
        /// Null checks let this run on a section that failed partway through construction. The
        /// model is deactivated first because Destroy takes effect only later in the frame.
        /// </summary>
        public void Dispose() {
            if (plaques != null) plaques.Dispose();
            if (model != null) { model.SetActive(false); UnityEngine.Object.Destroy(model); }
            if (root != null) UnityEngine.Object.Destroy(root);
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
}
