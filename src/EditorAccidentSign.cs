/*
 * Puts a "days since accident" safety sign beside the largest active background flag in the editor
 * building and keeps it current. LateUpdate drives everything. About once a second it checks that
 * the sign and its flag are still usable; if not, it destroys the sign, picks a flag with
 * FindFlag, and builds a new one with CreateBoard. It calls PositionBoard again whenever the
 * SignSettings revision changes. Every half second it asks CasualtyTracker for the sign text and
 * repaints the texture only when that text differs. RemoveBoard is the single teardown path for
 * every mesh, material, texture and object the sign creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbalMemorial
{
    // The sign is anchored to the facility-owned Editor background flag.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class EditorAccidentSign : MonoBehaviour
    {
        /// <summary>
        /// The flag renderer the board was built against. It is set only after CreateBoard has
        /// finished, so a failed build leaves it null.
        /// </summary>
        private Renderer anchor;
        private GameObject board;
        private GameObject face;
        private GameObject stand;
        private GameObject backing;
        /// <summary>
        /// The face quad mesh. postMesh is one cylinder that both posts and both feet share, which
        /// is why it is destroyed once in RemoveBoard.
        /// </summary>
        private Mesh mesh;
        private Mesh postMesh;
        private Mesh backingMesh;
        private Material standMaterial;
        private Material material;
        private Texture2D texture;
        /// <summary>
        /// Text last painted onto the texture. Resetting it to null makes the next refresh repaint.
        /// </summary>
        private string lastLine;
        /// <summary>
        /// Deadlines in realtime seconds: the flag check runs at most once a second and the text
        /// refresh at most every half second.
        /// </summary>
        private float nextSearch;
        private float nextRefresh;
        /// <summary>
        /// When the current facility session began. It delays the "no flag" warning by 10 seconds,
        /// and warned limits warnings to one per session or build.
        /// </summary>
        private float started;
        private bool warned;
        private EditorFacility facility;
        private const string Prefix = "[KerbalMemorial] Accident sign: ";
        private readonly GameObject[] posts = new GameObject[2];
        private readonly GameObject[] feet = new GameObject[2];
        /// <summary>
        /// Starts at -1 so it never equals SignSettings.Revision before the first PositionBoard
        /// call records the revision it used.
        /// </summary>
        private int appliedSettingsRevision = -1;

        private void Start() { started = Time.realtimeSinceStartup; }

        private void LateUpdate()
        {
            if (!HighLogic.LoadedSceneIsEditor) return;
            float now = Time.realtimeSinceStartup;
            // Switching between the VAB and SPH throws away the old sign and resets the timers, so
            // the search runs this frame for the new building.
            if (facility != EditorDriver.editorFacility)
            {
                facility = EditorDriver.editorFacility;
                RemoveBoard(); nextSearch = nextRefresh = 0f; started = now; warned = false;
            }
            if (now >= nextSearch)
            {
                nextSearch = now + 1f;
                // The sign is kept only while its flag renderer is still active and enabled and
                // the board still exists. Any other case rebuilds it from scratch.
                bool usable = anchor != null && anchor.gameObject.activeInHierarchy && anchor.enabled && board != null;
                if (!usable)
                {
                    RemoveBoard();
                    Renderer flag = FindFlag();
                    if (flag != null)
                    {
                        // A build that throws, for example because no shader was found, is cleaned
                        // up so no half-built objects remain, and it is retried on the next
                        // one-second check.
                        try { CreateBoard(flag); }
                        catch (Exception e)
                        {
                            RemoveBoard();
                            if (!warned) { RegisterToolbar.Log.Warning(Prefix + e); warned = true; }
                        }
                    }
                    else if (!warned && now - started > 10f)
                    {
                        RegisterToolbar.Log.Warning(Prefix + "No active editor background flag found in " + facility);
                        warned = true;
                    }
                }
            }
            // Settings changed since the last layout. Because the board is rotated with
            // LookRotation(-normal), -board.transform.forward gives back the same normal it was
            // built with.
            if (board != null && anchor != null && appliedSettingsRevision != SignSettings.Revision)
            {
                try { PositionBoard(anchor, -board.transform.forward); }
                catch (Exception e)
                {
                    RemoveBoard();
                    if (!warned) { RegisterToolbar.Log.Warning(Prefix + e); warned = true; }
                }
            }

            if (board == null || now < nextRefresh) return;
            nextRefresh = now + 0.5f;
            CasualtyTracker t = CasualtyTracker.Instance;
            // "--- DAYS" is shown until the tracker exists and is ready. Ledger.SafetySignDays
            // uses the game's day length, so its result follows the calendar being used.
            string shown = t != null && t.IsReady
                ? Ledger.SafetySignDays(t.Live.Records, CasualtyTracker.Now, KSPUtil.dateTimeFormatter.Day)
                : "--- DAYS";
            // Painting is skipped when the text is unchanged, so the texture is only rewritten
            // when the day count actually changes.
            if (shown != lastLine) { SafetySignArtwork.Paint(texture, shown); lastLine = shown; }
        }

        /// <summary>
        /// Looks at both the static and the skinned renderer of each active flag and keeps the one
        /// with the largest area. It returns null if none qualify.
        /// </summary>
        private static Renderer FindFlag()
        {
            Renderer best = null; float bestArea = 0f;
            var flags = FindObjectsOfType<EditorBackgroundFlag>();
            for (int i = 0; i < flags.Length; i++)
            {
                if (flags[i] == null || !flags[i].gameObject.activeInHierarchy) continue;
                Consider(flags[i].flagMeshRenderer, ref best, ref bestArea);
                Consider(flags[i].skinnedMeshRender, ref best, ref bestArea);
            }
            return best;
        }
        private static void Consider(Renderer renderer, ref Renderer best, ref float bestArea)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) return;
            Bounds b = renderer.bounds;
            // Area is height times the wider horizontal side. For bounds 4 x 6 x 0.2 the area is 6
            // × 4 = 24. Renderers 0.1 m or less in height or width are rejected as too small.
            float area = b.size.y * Mathf.Max(b.size.x, b.size.z), largestFace = Mathf.Max(b.size.x, b.size.z);
            if (area > bestArea && b.size.y > .1f && largestFace > .1f) { best = renderer; bestArea = area; }
        }
        /// <summary>
        /// Finds the flag's thin direction. Each local mesh axis is turned into a world axis, axes
        /// tilted more than about 0.35 toward vertical are skipped, and the axis with the smallest
        /// world extent wins. It is then flattened to horizontal so the sign stands upright.
        /// </summary>
        private static Vector3 FlagNormal(Renderer renderer)
        {
            Bounds local;
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (skinned != null && skinned.sharedMesh != null) local = skinned.sharedMesh.bounds;
            else if (filter != null && filter.sharedMesh != null) local = filter.sharedMesh.bounds;
            else return WorldNormal(renderer.bounds);

            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            float bestExtent = float.PositiveInfinity; Vector3 best = WorldNormal(renderer.bounds);
            for (int i = 0; i < axes.Length; i++)
            {
                Vector3 axis = renderer.transform.TransformVector(axes[i]);
                if (axis.sqrMagnitude < 1e-8f) continue;
                // Local size times the axis's world length gives the extent after scaling. A 10 ×
                // 6 × 0.1 mesh at unit scale picks z, with extent 0.1.
                float extent = local.size[i] * axis.magnitude;
                Vector3 candidate = axis.normalized;
                if (Mathf.Abs(candidate.y) > .35f || extent >= bestExtent) continue;
                bestExtent = extent;
                best = Vector3.ProjectOnPlane(candidate, Vector3.up).normalized;
            }
            return best;
        }
        /// <summary>
        /// Used both as the fallback and as the starting result when every axis is filtered out as
        /// too vertical.
        /// </summary>
        private static Vector3 WorldNormal(Bounds b) { return (b.size.x <= b.size.z ? Vector3.right : Vector3.forward); }

        /// <summary>
        /// Returns a point inside the building, used to decide which side of the flag faces the
        /// player. It tries the current facility camera's pivot, then that camera's transform, then
        /// the main camera, then the world origin.
        /// </summary>
        private Vector3 InteriorPoint()
        {
            EditorDriver driver = EditorDriver.fetch;
            if (driver != null)
            {
                Transform pivot = null;
                if (facility == EditorFacility.VAB && driver.vabCamera != null)
                    pivot = driver.vabCamera.GetPivot() ?? driver.vabCamera.GetCameraTransform();
                else if (facility == EditorFacility.SPH && driver.sphCamera != null)
                    pivot = driver.sphCamera.GetPivot() ?? driver.sphCamera.GetCameraTransform();
                if (pivot != null) return pivot.position;
            }
            return Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Half-length of an axis-aligned box measured along a unit direction. For extents
        /// (5,3,0.1) and axis (0.6,0,0.8) it gives 3 + 0.08 = 3.08.
        /// </summary>
        private static float ProjectedExtent(Bounds bounds, Vector3 axis)
        {
            Vector3 e = bounds.extents;
            return Mathf.Abs(axis.x) * e.x + Mathf.Abs(axis.y) * e.y + Mathf.Abs(axis.z) * e.z;
        }

        /// <summary>
        /// Casts nine probes downward: three distances out from the flag face (0.5, 1.5 and 3 m)
        /// times three side offsets. It returns the lowest floor that any probe hit.
        /// </summary>
        private static bool TryFindFloor(Bounds bounds, Vector3 normal, Vector3 horizontal,
                float flagWidth, out float floorY)
        {
            floorY = float.PositiveInfinity;
            float depth = ProjectedExtent(bounds, normal);
            float[] offsets = { .5f, 1.5f, 3f };
            // Side spacing between probes. A 10 m flag gives 1.5, and the value is kept between
            // 0.5 and 2 m.
            float spread = Mathf.Clamp(flagWidth * .15f, .5f, 2f);
            // Probes start just below the flag's bottom edge so the flag itself is never hit.
            float topY = bounds.min.y - .05f;
            foreach (float offset in offsets)
                for (int i = -1; i <= 1; i++)
                {
                    Vector3 origin = bounds.center + normal * (depth + offset) + horizontal * (i * spread);
                    origin.y = topY;
                    float y;
                    if (TryFloorAt(origin, out y)) floorY = Mathf.Min(floorY, y);
                }
            return !float.IsPositiveInfinity(floorY);
        }

        private static bool TryFloorAt(Vector3 origin, out float floorY)
        {
            float best = float.PositiveInfinity; floorY = 0f;
            // Casts up to 250 m down on every layer except layer 2, Unity's Ignore Raycast layer,
            // and skips trigger colliders.
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, 250f, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                // Takes the nearest hit that is close to flat (normal y of at least 0.85) and does
                // not belong to a vessel part, so a craft on display cannot count as the floor.
                if (hits[i].collider == null || hits[i].normal.y < .85f || hits[i].distance >= best) continue;
                if (hits[i].collider.GetComponentInParent<Part>() != null) continue;
                best = hits[i].distance; floorY = hits[i].point.y;
            }
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>
        /// Placement settings for one facility. Each field's initializer is the default used when
        /// no config value or override applies.
        /// </summary>
        internal sealed class SignLayout
        {
            internal float HorizontalOffset;
            internal float DepthOffset;
            internal float WidthMeters;

            /// <summary>
            /// Reads every KERBAL_MEMORIAL_SIGN node's child named after the facility in order, so
            /// later nodes override earlier ones key by key. SignSettings overrides are applied
            /// last to width in metres, height and mounting.
            /// </summary>
            internal static SignLayout Load(EditorFacility facility)
            {
                SignLayout layout = new SignLayout();
                if (GameDatabase.Instance != null)
                {
                    ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("KERBAL_MEMORIAL_SIGN");
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        ConfigNode node = nodes[i].GetNode(facility.ToString());
                        if (node == null) continue;
                        bool post;
                        if (bool.TryParse(node.GetValue("postMounted"), out post)) layout.PostMounted = post;
                        layout.Width = Read(node, "widthMultiplier", layout.Width, .1f, 3f);
                        layout.WidthMeters = Read(node, "widthMeters", layout.WidthMeters, 0f, 100f);
                        layout.HeightAboveFloor = Read(node, "heightAboveFloor", layout.HeightAboveFloor, -1f, 100f);
                        layout.FloorY = Read(node, "floorY", layout.FloorY, -10000f, 10000f);
                        layout.Gap = Read(node, "gapMultiplier", layout.Gap, 0f, 3f);
                        layout.HorizontalOffset = Read(node, "horizontalOffset", layout.HorizontalOffset, -3f, 3f);
                        layout.DepthOffset = Read(node, "depthOffset", layout.DepthOffset, -1f, 1f);
                    }
                }
                SignSettings.ApplyOverrides(facility, ref layout.WidthMeters,
                    ref layout.HeightAboveFloor, ref layout.PostMounted);
                return layout;
            }

            /// <summary>
            /// Missing, unparsable, NaN or infinite values keep the fallback. Other values are
            /// parsed with invariant culture and clamped, so "5" for widthMultiplier becomes 3.
            /// </summary>
            private static float Read(ConfigNode node, string key, float fallback, float min, float max)
            {
                float value;
                if (!float.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    || float.IsNaN(value) || float.IsInfinity(value))
                    return fallback;
                return Mathf.Clamp(value, min, max);
            }
            // 1.0 = flag width.
            internal float Width = .45f;
            // Fraction of the flag width between the flag bottom and the sign top when HeightAboveFloor is negative.
            internal float Gap = .05f;
            // Height above the floor; negative hangs the sign Gap below the flag.
            internal float HeightAboveFloor = 2f;
            /// <summary>
            /// NaN means no fixed floor is configured, so PositionBoard probes for one.
            /// </summary>
            internal float FloorY = float.NaN;
            // True stands the board on two posts with feet and a backing.
            internal bool PostMounted = true;
        }

        /// <summary>
        /// Sizes and places the board in front of the flag and, when post-mounted, builds its
        /// posts. For a 10 m wide flag at default settings, the sign is 4.5 × 3 m and stands out
        /// 0.03 + 1.125 = 1.155 m from the flag face, with 2 m between the floor and the sign's
        /// bottom edge.
        /// </summary>
        private void PositionBoard(Renderer flag, Vector3 normal)
        {
            Bounds b = flag.bounds;
            Vector3 horizontal = Vector3.Cross(Vector3.up, normal).normalized;
            float width = 2f * ProjectedExtent(b, horizontal);
            SignLayout layout = SignLayout.Load(facility);
            // A positive WidthMeters wins over the multiplier. The sign never gets narrower than
            // 0.1 m.
            float signWidth = Mathf.Max(.1f, layout.WidthMeters > 0f ? layout.WidthMeters : width * layout.Width);
            // The height is always two thirds of the width, which is the 9:6 ratio the face
            // artwork is stretched across.
            float signHeight = signWidth * 6f / 9f;
            float offset = Mathf.Max(.025f, width * .003f) + width * layout.DepthOffset;
            float backingDepth = Mathf.Clamp(signWidth * .035f, .025f, .18f);
            float postSize = Mathf.Clamp(signWidth * .075f, .035f, .4f);
            float postDepth = backingDepth + postSize * .25f;
            // Free-standing signs are pushed further out so the posts and backing behind the face
            // stay clear of the flag.
            if (layout.PostMounted) offset = Mathf.Max(.4f + postDepth, offset + Mathf.Max(.6f, signWidth * .25f));
            Vector3 position = b.center + horizontal * (width * layout.HorizontalOffset)
                + normal * (ProjectedExtent(b, normal) + offset);
            float floorY = layout.FloorY;
            float[] footY = { float.NaN, float.NaN };
            string floorSource = "configured floor Y";
            // For posts, the floor is probed directly under each foot. With both probes hit, the
            // higher floor is used so neither foot ends up buried.
            if (float.IsNaN(floorY) && layout.PostMounted)
            {
                for (int i = 0; i < 2; i++)
                {
                    Vector3 origin = position - normal * postDepth
                        + horizontal * ((i == 0 ? .5f : -.5f) * signWidth * .56f);
                    origin.y = b.min.y - .05f;
                    float y;
                    if (TryFloorAt(origin, out y)) footY[i] = y;
                }
                if (!float.IsNaN(footY[0]) || !float.IsNaN(footY[1]))
                {
                    floorY = float.IsNaN(footY[0]) ? footY[1]
                        : float.IsNaN(footY[1]) ? footY[0] : Mathf.Max(footY[0], footY[1]);
                    floorSource = "detected support floor Y";
                }
            }
            // A wall-hung sign that sits below the flag needs no floor. Every other case either
            // finds one or falls back to world Y 0 with a warning.
            if (float.IsNaN(floorY) && (layout.PostMounted || layout.HeightAboveFloor >= 0f))
            {
                if (TryFindFloor(b, normal, horizontal, width, out floorY)) floorSource = "detected floor Y";
                else
                {
                    floorY = 0f; floorSource = "fallback floor Y";
                    RegisterToolbar.Log.Warning(Prefix + facility + " floor not detected; using world Y=0. Set floorY in AccidentSign.cfg if needed.");
                }
            }
            if (layout.HeightAboveFloor < 0f)
            {
                // A negative height hangs the sign below the flag bottom. With width 10 and Gap
                // 0.05, its top edge is 0.5 m below the flag.
                position.y = b.min.y - width * layout.Gap - signHeight * .5f;
                floorSource = "flag gap";
            }
            else
            {
                position.y = floorY + layout.HeightAboveFloor + signHeight * .5f;
                floorSource += "=" + floorY.ToString("F2", CultureInfo.InvariantCulture);
            }
            // A post-mounted board's bottom edge is kept at least 1 cm above the floor.
            if (layout.PostMounted) position.y = Mathf.Max(position.y, floorY + signHeight * .5f + .01f);
            board.transform.position = position;
            board.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up);
            face.transform.localScale = new Vector3(signWidth, signHeight, 1f);

            if (layout.PostMounted)
            {
                EnsureStand();
                stand.SetActive(true);
                // Local +z points back toward the flag, so the slightly smaller backing box sits
                // directly behind the face.
                SetGeometry(backing, new Vector3(0f, 0f, backingDepth * .5f + .002f),
                    new Vector3(signWidth * .98f, signHeight * .98f, backingDepth));
                for (int i = 0; i < 2; i++)
                {
                    // Each post reaches down to the floor under its own foot, or to the shared
                    // floor if that foot's probe missed. In the VAB, feet go a further 1.75 m
                    // down.
                    float y = footY[i]; if (float.IsNaN(y)) y = floorY;
                    float footBottom = y - position.y - ((facility == EditorFacility.VAB) ? 1.75f : 0f);
                    float postTop = -signHeight * .28f;
                    // Example: with sign height 3, board centre at 3.5 and floor at 0 in the SPH,
                    // the foot bottom is -3.5, the post top is -0.84, and the length is 2.66.
                    float length = Mathf.Max(.01f, postTop - footBottom);
                    float x = (i == 0 ? -.5f : .5f) * signWidth * .56f;
                    // A foot is a short, wide disc, 1.6 times the post's width and 0.35 times its
                    // width in height, shortened if the post itself is shorter than that.
                    float contact = Mathf.Min(postSize * .35f, length);
                    SetGeometry(posts[i], new Vector3(x, footBottom + length * .5f, postDepth),
                        new Vector3(postSize, length, postSize));
                    SetGeometry(feet[i], new Vector3(x, footBottom + contact * .5f, postDepth),
                        new Vector3(postSize * 1.6f, contact, postSize * 1.6f));
                }
            }
            else if (stand != null) stand.SetActive(false);
            appliedSettingsRevision = SignSettings.Revision;
            RegisterToolbar.Log.Info(Prefix + facility + " flag " + flag.name + ", position " + position
                + ", size " + signWidth.ToString("F2") + " x " + signHeight.ToString("F2") + ", "
                + floorSource + ", mounting " + (layout.PostMounted ? "posts" : "wall"));
        }

        private static void SetGeometry(GameObject item, Vector3 position, Vector3 scale)
        {
            item.transform.localPosition = position;
            item.transform.localScale = scale;
        }

        /// <summary>
        /// Builds one child object on the board's layer, using a shared mesh and material. Shadows
        /// are switched off both ways.
        /// </summary>
        private GameObject Geometry(string name, Transform parent, Mesh geometry, Material surface)
        {
            GameObject item = new GameObject(name);
            item.layer = board.layer;
            item.transform.SetParent(parent, false);
            item.AddComponent<MeshFilter>().sharedMesh = geometry;
            MeshRenderer renderer = item.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = surface;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return item;
        }

        /// <summary>
        /// Builds the stand only once per board. A missing shader throws, so CreateBoard or
        /// LayoutBoard callers in LateUpdate catch it and tear the board down.
        /// </summary>
        private void EnsureStand()
        {
            if (stand != null) return;
            Shader shader = Shader.Find("KSP/Diffuse");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) throw new InvalidOperationException("No suitable support shader available.");
            standMaterial = new Material(shader) { name = "KerbalMemorial steel supports",
                color = new Color(.32f, .33f, .36f, 1f) };
            postMesh = MakeCylinder();
            backingMesh = MakeBacking();
            stand = new GameObject("KerbalMemorial freestanding mount");
            stand.layer = board.layer;
            stand.transform.SetParent(board.transform, false);
            backing = Geometry("Sign backing", stand.transform, backingMesh, standMaterial);
            for (int i = 0; i < 2; i++)
            {
                posts[i] = Geometry("Support post " + (i + 1), stand.transform, postMesh, standMaterial);
                feet[i] = Geometry("Support foot " + (i + 1), stand.transform, postMesh, standMaterial);
            }
        }

        /// <summary>
        /// Builds a cylinder of diameter 1 and height 1 centred on the origin, with 24 sides.
        /// SetGeometry scales it to the size of each post and foot.
        /// </summary>
        internal static Mesh MakeCylinder()
        {
            const int segments = 24;
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                vertices.Add(radial * .5f - Vector3.up * .5f); vertices.Add(radial * .5f + Vector3.up * .5f);
                normals.Add(radial); normals.Add(radial);
                int b = i * 2, c = ((i + 1) % segments) * 2;
                triangles.AddRange(new int[] { b, b + 1, c + 1, b, c + 1, c });
            }
            for (int cap = 0; cap < 2; cap++)
            {
                float y = cap == 0 ? -.5f : .5f;
                Vector3 normal = cap == 0 ? Vector3.down : Vector3.up;
                int center = vertices.Count; vertices.Add(new Vector3(0, y, 0)); normals.Add(normal);
                for (int i = 0; i < segments; i++)
                {
                    // Each cap copies the side vertices but has its own normals, so the edges
                    // render sharp. The winding is reversed between caps so both face outward.
                    Vector3 p = vertices[i * 2]; p.y = y; vertices.Add(p); normals.Add(normal);
                    int a = center + 1 + i, b = center + 1 + ((i + 1) % segments);
                    triangles.AddRange(cap == 0 ? new[] { center, a, b } : new[] { center, b, a });
                }
            }
            Mesh mesh = new Mesh { name = "KerbalMemorial support cylinder", vertices = vertices.ToArray(),
                normals = normals.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds a unit cube with four separate vertices per face, giving 24 in all, so
        /// RecalculateNormals yields flat per-face normals.
        /// </summary>
        internal static Mesh MakeBacking()
        {
            List<Vector3> vertices = new List<Vector3>(); List<int> triangles = new List<int>();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 reference = Mathf.Abs(n.y) > .5f ? Vector3.forward : Vector3.up;
                // u and v are two directions in the plane of face n. The reference axis is changed
                // for the top and bottom faces so the cross product never collapses to zero.
                Vector3 u = Vector3.Cross(reference, n), v = Vector3.Cross(n, u);
                int i = vertices.Count;
                vertices.Add((n - u - v) * .5f); vertices.Add((n + u - v) * .5f);
                vertices.Add((n + u + v) * .5f); vertices.Add((n - u + v) * .5f);
                triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            Mesh mesh = new Mesh { name = "KerbalMemorial sign backing", vertices = vertices.ToArray(),
                triangles = triangles.ToArray() };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        private void CreateBoard(Renderer flag)
        {
            Vector3 normal = FlagNormal(flag);
            // The normal is flipped if needed so it points toward the camera's side of the flag,
            // and the sign is placed on that side.
            if (Vector3.Dot(InteriorPoint() - flag.bounds.center, normal) < 0f) normal = -normal;
            Shader shader = Shader.Find("Unlit/Texture");
            if (shader == null) shader = Shader.Find("KSP/Diffuse");
            if (shader == null) throw new InvalidOperationException("No suitable sign shader available.");
            // The texture uses the artwork's fixed size with mipmaps. It is first painted with the
            // placeholder text until real data arrives.
            texture = new Texture2D(SafetySignArtwork.Width, SafetySignArtwork.Height, TextureFormat.RGBA32, true) { name = "KerbalMemorial safety sign texture" };
            SafetySignArtwork.Initialize(texture);
            SafetySignArtwork.Paint(texture, "--- DAYS");
            material = new Material(shader) { name = "KerbalMemorial safety sign material", mainTexture = texture };
            // A unit quad centred on the origin whose UVs cover the whole texture. face.localScale
            // later stretches it to the sign size.
            mesh = new Mesh { name = "KerbalMemorial safety sign mesh",
                vertices = new[] { new Vector3(-.5f,-.5f,0), new Vector3(-.5f,.5f,0), new Vector3(.5f,.5f,0), new Vector3(.5f,-.5f,0) },
                uv = new[] { new Vector2(0,0), new Vector2(0,1), new Vector2(1,1), new Vector2(1,0) },
                triangles = new[] { 0,1,2, 0,2,3 } };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            board = new GameObject("KerbalMemorial Accident Sign");
            board.layer = flag.gameObject.layer;
            face = Geometry("Safety sign face", board.transform, mesh, material);
            PositionBoard(flag, normal);
            // Resetting lastLine and nextRefresh makes the next LateUpdate paint the real text
            // straight away.
            anchor = flag; lastLine = null; nextRefresh = 0f; warned = false;
        }

        private void RemoveBoard()
        {
            // Destroy is deferred until the end of the frame, so the board is deactivated first to
            // hide it immediately. Its children go with it.
            if (board != null) { board.SetActive(false); UnityEngine.Object.Destroy(board); }
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (postMesh != null) UnityEngine.Object.Destroy(postMesh);
            if (backingMesh != null) UnityEngine.Object.Destroy(backingMesh);
            if (standMaterial != null) UnityEngine.Object.Destroy(standMaterial);
            // The posts, feet and backing are children of the board, so only their references need
            // clearing here. Their meshes and material are destroyed above.
            face = null; stand = null; backing = null; postMesh = null; backingMesh = null; standMaterial = null;
            Array.Clear(posts, 0, posts.Length); Array.Clear(feet, 0, feet.Length);
            if (material != null) UnityEngine.Object.Destroy(material);
            if (texture != null) UnityEngine.Object.Destroy(texture);
            board = null; mesh = null; material = null; texture = null; anchor = null; lastLine = null;
        }

        private void OnDestroy() { RemoveBoard(); }
    }
}
