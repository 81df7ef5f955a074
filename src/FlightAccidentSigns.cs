/*
 * Builds a textured safety sign or a memorial wall beside configured space center buildings on the
 * home body during flight, and provides a settings window for moving and resizing them. Start
 * loads every site from the game database twice, keeping the second copy as defaults, then applies
 * the saved overrides file. LateUpdate tears down items whose building is gone, rebuilds sites
 * flagged as changed, retries searches every three seconds near the ground, refreshes memorial
 * walls each second and repaints the day count every half second. Placement finds a building by
 * name or id score, measures it in a facade-aligned frame, casts rays for the front wall and the
 * ground, and then parents the new objects under the building. All non-memorial sites are active,
 * but only the memorial site named by memorialLocation is.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalMemorial
{
    // Places the outdoor safety sign and the memorial wall beside space center
    // buildings in the flight scene.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class FlightAccidentSigns : MonoBehaviour
    {
        /// <summary>
        /// One configured location: its config values, the placement the user has edited, text
        /// buffers for the settings fields, and the objects built for it. Defaults is a second Site
        /// loaded from the same node and is only read when resetting.
        /// </summary>
        private sealed class Site
        {
            /// <summary>
            /// Config node name; it is the key for this site's node in the settings file and the
            /// value memorialLocation holds for the selected memorial.
            /// </summary>
            internal readonly string Name;
            /// <summary>
            /// Untouched copy loaded from the same config node; ResetAllDefaults copies from it.
            /// </summary>
            internal Site Defaults;
            /// <summary>
            /// Metres east (XOffset) and north (YOffset) added to the computed position in
            /// TryCreate; Read clamps both to plus or minus 1000.
            /// </summary>
            internal float XOffset;
            internal float YOffset;
            /// <summary>
            /// Facing of the built object in degrees clockwise from north; Load falls back to
            /// Bearing when the config gives none.
            /// </summary>
            internal float RotationDegrees;
            /// <summary>
            /// Text buffers for the settings fields, kept apart from the numbers so partial typing
            /// such as "12." survives between frames; ResetText rewrites them from the numbers.
            /// </summary>
            internal string XText;
            internal string YText;
            internal string RotationText;
            /// <summary>
            /// Set by the settings window or a reset; LateUpdate consumes it once, clearing the
            /// site and rebuilding it on the same building.
            /// </summary>
            internal bool PlacementChanged;
            /// <summary>
            /// Limits the search failure warning to one per site until a successful placement
            /// resets it.
            /// </summary>
            internal bool Warned;
            internal bool IsMemorial;
            internal MemorialWallShape WallShape;
            /// <summary>
            /// Index of the shown section group; passed by ref to Memorial.Refresh, which may
            /// change it.
            /// </summary>
            internal int MemorialPage;
            internal bool ExpandLeft;
            /// <summary>
            /// Wall built for a memorial site; Clear disposes it before the root object is
            /// destroyed.
            /// </summary>
            internal OutdoorMemorialWall Memorial;

            internal Site(string name) { Name = name; }

            /// <summary>
            /// Compass direction in degrees clockwise from north that defines the facade frame used
            /// for measuring in TryCreate; 90 is east.
            /// </summary>
            internal float Bearing = 90;
            internal float Width = 4;
            /// <summary>
            /// Gap in metres from the higher ground sample to the bottom of a sign board; memorials
            /// accept down to -2.
            /// </summary>
            internal float Clearance = 2;
            /// <summary>
            /// Distance in metres in front of the detected facade, before post depth and post size
            /// are added in TryCreate.
            /// </summary>
            internal float FrontOffset = 1;
            /// <summary>
            /// Pulls the board in from the right edge of the facade-aligned bounds; the board's
            /// right edge sits this many metres inside that edge.
            /// </summary>
            internal float LateralOffset = 1;
            /// <summary>
            /// Disabled sites are never searched for or rebuilt.
            /// </summary>
            internal bool Enabled = true;
            /// <summary>
            /// When set, only a building with exactly this id is accepted, and name matching is
            /// ignored.
            /// </summary>
            internal string BuildingId;
            /// <summary>
            /// Label in the wall preset chooser; the site name is shown when it is absent.
            /// </summary>
            internal string PresetLabel;
            /// <summary>
            /// When false, a sign board gets no posts or feet.
            /// </summary>
            internal bool PostMounted = true;
            /// <summary>
            /// Only 3 or 6 are accepted by LoadWallDesign and by the settings grid.
            /// </summary>
            internal int WallRows = 3;
            /// <summary>
            /// Root object built for the site, either a sign or a memorial wall; it ends up
            /// parented under Building.
            /// </summary>
            internal GameObject Board;
            /// <summary>
            /// Building the item was placed on; LateUpdate checks it for deactivation or
            /// destruction and reuses it for rebuilds.
            /// </summary>
            internal DestructibleBuilding Building;

            /// <summary>
            /// Disposes the memorial wall first, then deactivates and destroys the root.
            /// Deactivating hides it at once, since Unity's Destroy only takes effect at the end of
            /// the frame. Building is forgotten too, so a caller that wants to rebuild on the same
            /// building must read it before calling Clear.
            /// </summary>
            internal void Clear()
            {
                if (Memorial != null) { Memorial.Dispose(); Memorial = null; }
                if (Board != null) { Board.SetActive(false); Destroy(Board); }
                Board = null; Building = null;
            }

            /// <summary>
            /// Reads a site from config. The memorial flag sets memorial defaults for width,
            /// clearance and posts before the explicit keys are read, so explicit keys still win.
            /// Offsets fall back to zero and RotationDegrees to the Bearing just read, not to their
            /// current values. Any key that fails to parse leaves the current value.
            /// </summary>
            internal void Load(ConfigNode node)
            {
                bool enabled;
                if (bool.TryParse(node.GetValue("enabled"), out enabled)) Enabled = enabled;
                BuildingId = node.GetValue("buildingId");
                PresetLabel = node.GetValue("presetLabel");
                bool memorial;
                if (bool.TryParse(node.GetValue("memorialWall"), out memorial)) IsMemorial = memorial;
                // Memorial defaults: the model's width, slightly below ground level, and no posts.
                if (IsMemorial) { Width = OutdoorMemorialWall.ModelWidth; Clearance = -0.1f; PostMounted = false; }
                bool mounted;
                if (bool.TryParse(node.GetValue("postMounted"), out mounted)) PostMounted = mounted;
                if (IsMemorial) LoadWallShape(node);
                Bearing = Read(node, "frontBearing", Bearing, 0, 360);
                Width = Read(node, "widthMeters", Width, .5f, 30);
                // Memorials may sit up to 2 m below ground; signs keep at least 0.1 m of
                // clearance.
                Clearance = Read(node, "heightAboveGround", Clearance,
                    IsMemorial ? -2 : .1f, 20);
                FrontOffset = Read(node, "frontOffsetMeters", FrontOffset, .1f, 100);
                LateralOffset = Read(node, "lateralOffsetMeters", LateralOffset, -100, 100);
                XOffset = Read(node, "xOffsetMeters", 0, -1000, 1000);
                YOffset = Read(node, "yOffsetMeters", 0, -1000, 1000);
                // With frontBearing 180 and no rotationDegrees key, RotationDegrees becomes 180.
                RotationDegrees = Read(node, "rotationDegrees", Bearing, 0, 360);
            }

            /// <summary>
            /// Layers saved user values over the config ones, but only when the saved buildingId
            /// equals the configured one, with null and empty treated alike; a saved placement for
            /// a different building is ignored. Unlike Load, each value falls back to its current
            /// value.
            /// </summary>
            internal void ApplyOverrides(ConfigNode node)
            {
                if (node == null) return;
                if (!string.Equals(node.GetValue("buildingId") ?? "", BuildingId ?? "", StringComparison.Ordinal))
                    return;
                XOffset = Read(node, "xOffsetMeters", XOffset, -1000, 1000);
                YOffset = Read(node, "yOffsetMeters", YOffset, -1000, 1000);
                RotationDegrees = Read(node, "rotationDegrees", RotationDegrees, 0, 360);
                Width = Read(node, "widthMeters", Width, .5f, 30);
                Clearance = Read(node, "heightAboveGround", Clearance, IsMemorial ? -2 : .1f, 20);
                bool mounted;
                if (bool.TryParse(node.GetValue("postMounted"), out mounted)) PostMounted = mounted;
                // Only rows and expansion direction are read from the saved wall design here; the
                // shape stays as loaded from config.
                if (IsMemorial) LoadWallDesign(node);
            }

            /// <summary>
            /// Reads rows and expansion direction, then the shape. LoadOverrides also calls this on
            /// a throwaway Site to read the shape from a saved node.
            /// </summary>
            internal void LoadWallShape(ConfigNode node)
            {
                LoadWallDesign(node);
                MemorialWallShape shape;
                // IsDefined rejects numeric strings that TryParse would accept but that name no
                // shape. If wallShape is absent, the older curvedMemorial flag maps true to
                // Curved and false to Flat; if neither key is present, the shape is unchanged.
                if (Enum.TryParse(node.GetValue("wallShape"), true, out shape)
                    && Enum.IsDefined(typeof(MemorialWallShape), shape))
                    WallShape = shape;
                else {
                    bool curved;
                    if (bool.TryParse(node.GetValue("curvedMemorial"), out curved))
                        WallShape = curved ? MemorialWallShape.Curved : MemorialWallShape.Flat;
                }
            }

            private void LoadWallDesign(ConfigNode node)
            {
                int rows;
                // Any other row count, or an unparseable one, keeps the current WallRows.
                if (int.TryParse(node.GetValue("wallRows"), out rows) && (rows == 3 || rows == 6)) WallRows = rows;
                bool left;
                if (bool.TryParse(node.GetValue("expandLeft"), out left)) ExpandLeft = left;
            }

            /// <summary>
            /// Refreshes the field text from the numbers; needed after any change not made through
            /// the field itself, or the fields show stale values.
            /// </summary>
            internal void ResetText()
            {
                XText = FlightAccidentSigns.FormatNumber(XOffset);
                YText = FlightAccidentSigns.FormatNumber(YOffset);
                RotationText = FlightAccidentSigns.FormatNumber(RotationDegrees);
            }

            /// <summary>
            /// Parses with the invariant culture, rejects NaN and infinity, and clamps into range.
            /// For range 0 to 360, "45.5" gives 45.5, "400" gives 360, and a missing or unparseable
            /// value gives the fallback, which is returned unclamped.
            /// </summary>
            internal static float Read(ConfigNode node, string key, float fallback,
                float min, float max)
            {
                float value;
                if (float.TryParse(node.GetValue(key), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out value) &&
                    !float.IsNaN(value) && !float.IsInfinity(value))
                    return Mathf.Clamp(value, min, max);
                return fallback;
            }
        }

        /// <summary>
        /// Prefix for every log line written here.
        /// </summary>
        private const string Prefix = "[KerbalMemorial] Outdoor sign: ";
        /// <summary>
        /// Root node name inside the settings file.
        /// </summary>
        private const string OverrideNode = "KERBAL_MEMORIAL_OUTDOOR_SIGN_SETTINGS";
        /// <summary>
        /// Written on every save; a file whose version differs, or has none, goes through the
        /// memorial preset upgrade in LoadOverrides.
        /// </summary>
        private const string PresetVersion = "1";

        /// <summary>
        /// Set in Start and cleared in OnDestroy only while it still refers to this instance.
        /// </summary>
        internal static FlightAccidentSigns Instance { get; private set; }
        /// <summary>
        /// Layer given to memorial roots, to every solid collider, and to sign boards whose
        /// building sits on ScaledSceneryLayer.
        /// </summary>
        internal const int LocalSceneryLayer = 15;
        private const int ScaledSceneryLayer = 10;
        private const float OffsetLimit = 1000;
        /// <summary>
        /// Every layer except bit 2 and ScaledSceneryLayer; all placement raycasts use it.
        /// </summary>
        private static readonly int PlacementRaycastMask = ~(1 << 2 | 1 << ScaledSceneryLayer);

        /// <summary>
        /// Empty until Start fills it, so the loops elsewhere do nothing before then.
        /// </summary>
        private Site[] sites = new Site[0];
        private Vector2 settingsScroll;
        /// <summary>
        /// settingsDirty marks unsaved changes; confirmReset arms the two-click reset button.
        /// </summary>
        private bool settingsOpen, settingsDirty, confirmReset, showPlacementControls;
        /// <summary>
        /// Snapshots taken on the Layout event so the Layout and Repaint passes of one frame draw
        /// the same controls; IMGUI layout raises errors when the control set differs between the
        /// passes.
        /// </summary>
        private bool showPlacementControlsForLayout;
        /// <summary>
        /// Name of the one memorial site that is active and shown in the settings window.
        /// </summary>
        private string memorialLocation = "MEMORIALWALL_ASTRONAUTCOMPLEX";
        private string layoutMemorialLocation = "MEMORIALWALL_ASTRONAUTCOMPLEX";
        private Rect settingsRect = new Rect(60, 90, 580, 480);
        /// <summary>
        /// Status text shown under the list; empty shows the default hint.
        /// </summary>
        private string settingsMessage = "";
        /// <summary>
        /// Shared by every sign through faceMaterial and a property block; created by
        /// EnsureArtwork, and LateUpdate repaints only while it exists.
        /// </summary>
        private Texture2D texture;
        private Material faceMaterial, steelMaterial;
        private Mesh boardMesh, postMesh;
        /// <summary>
        /// Last text painted, so repainting happens only on change; null forces the next check to
        /// repaint.
        /// </summary>
        private string lastLine;
        /// <summary>
        /// Times in realtimeSinceStartup seconds; zero means the task is due on the next frame.
        /// </summary>
        private float nextSearch, nextRefresh, nextMemorialRefresh;

        /// <summary>
        /// Non-memorial sites are always active; a memorial site only when its name equals
        /// memorialLocation.
        /// </summary>
        private bool IsActiveSite(Site site)
        {
            return !site.IsMemorial || string.Equals(site.Name, memorialLocation, StringComparison.Ordinal);
        }

        /// <summary>
        /// Settings file under GameData/KerbalMemorial/PluginData below the game root.
        /// </summary>
        private static string SettingsPath
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbalMemorial", "PluginData", "OutdoorSignSettings.cfg"); }
        }

        /// <summary>
        /// Per-frame maintenance in a fixed order: teardown of invalid items, rebuild of changed
        /// sites, the periodic search, memorial refresh and sign text.
        /// </summary>
        private void LateUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            float now = Time.realtimeSinceStartup;
            CelestialBody body = FlightGlobals.currentMainBody;
            // Away from the home body everything is removed, and the search below cannot run, so
            // nothing returns until the vessel is back.
            if (body == null || body != FlightGlobals.GetHomeBody())
            {
                foreach (Site site in sites) site.Clear();
                return;
            }

            foreach (Site site in sites)
            {
                // Memorial sites that are not selected are cleared every frame, so changing the
                // preset removes the previous wall.
                if (!IsActiveSite(site)) { site.Clear(); continue; }
                // An item whose board, building, or building activity is gone, or whose building
                // is destroyed, is torn down so the search can build it again.
                if (site.Board != null || site.Memorial != null)
                    if (site.Board == null || site.Building == null || !site.Building.gameObject.activeInHierarchy ||
                        site.Building.IsDestroyed)
                        site.Clear();

                // Rebuilds only sites the settings window or a reset flagged.
                if (!site.PlacementChanged) continue;
                site.PlacementChanged = false;
                // The building is read before Clear forgets it, so the rebuild reuses it through
                // TryCreate's knownBuilding without another search.
                DestructibleBuilding building = site.Building;
                site.Clear();
                // A site that was never placed has no building, so nothing is built here; the line
                // below makes the search run later in this same frame.
                if (site.Enabled && building != null && building.gameObject.activeInHierarchy &&
                    !building.IsDestroyed)
                    try { TryCreate(site, body, building); }
                    catch (Exception e) { site.Clear(); RegisterToolbar.Log.Warning(Prefix + site.Name + ": adjustment failed: " + e.Message); }
                // Zeroing nextSearch makes the search block run at once for any site left without
                // a board.
                if (site.Board == null) nextSearch = 0;
            }

            // Searches run every three seconds and only while the active vessel is below 10000 m
            // altitude.
            if (now >= nextSearch && FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.altitude < 10000)
            {
                nextSearch = now + 3;
                foreach (Site site in sites)
                {
                    if (!IsActiveSite(site)) continue;
                    // Disabled sites and sites already built are skipped.
                    if (!site.Enabled || site.Board != null) continue;
                    // A failure clears any partly built objects; the warning is logged once per
                    // site until a successful placement resets Warned.
                    try { TryCreate(site, body); }
                    catch (Exception e) { site.Clear(); if (!site.Warned) { RegisterToolbar.Log.Warning(Prefix + site.Name + ": " + e); site.Warned = true; } }
                }
            }
            // Memorial walls refresh once per second; Refresh may change the page it is given.
            if (now >= nextMemorialRefresh)
            {
                nextMemorialRefresh = now + 1;
                foreach (Site site in sites)
                    if (site.Memorial != null)
                        site.Memorial.Refresh(ref site.MemorialPage);
            }
            // The sign text is checked every half second, and only once the artwork exists.
            if (texture == null || now < nextRefresh) return;
            nextRefresh = now + .5f;
            CasualtyTracker tracker = CasualtyTracker.Instance;
            // Until the casualty tracker is ready the sign shows a placeholder; afterwards the
            // line comes from Ledger.SafetySignDays over the live records.
            string line = tracker != null && tracker.IsReady
                ? Ledger.SafetySignDays(tracker.Live.Records, CasualtyTracker.Now, KSPUtil.dateTimeFormatter.Day)
                : "--- DAYS";
            // Painting only when the text changes keeps texture uploads to a minimum.
            if (line != lastLine) { SafetySignArtwork.Paint(texture, line); lastLine = line; }
        }

        /// <summary>
        /// Makes a site from every named child node of each KERBAL_MEMORIAL_OUTDOOR_SIGN group,
        /// loading a second copy as its defaults. Nodes with blank names are skipped; duplicate
        /// names each become their own site.
        /// </summary>
        private void Start()
        {
            Instance = this;
            // Without a game database the site list stays empty and nothing is ever placed.
            if (GameDatabase.Instance == null) return;
            var found = new List<Site>();
            foreach (ConfigNode group in GameDatabase.Instance.GetConfigNodes("KERBAL_MEMORIAL_OUTDOOR_SIGN"))
                foreach (ConfigNode node in group.nodes)
                    if (node != null && !string.IsNullOrWhiteSpace(node.name))
                    {
                        Site site = new Site(node.name);
                        site.Load(node);
                        site.Defaults = new Site(node.name);
                        site.Defaults.Load(node);
                        found.Add(site);
                    }
            sites = found.ToArray();
            // Overrides are applied after every site exists, because the preset upgrade copies
            // legacy values onto every memorial site.
            LoadOverrides();
            RegisterToolbar.Log.Info(Prefix + "Loaded " + sites.Length + " configured sites");
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased; "KSC_VAB-lvl 2" becomes "kscvablvl2". Null or
        /// empty gives "".
        /// </summary>
        private static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var result = new System.Text.StringBuilder();
            foreach (char c in text) if (char.IsLetterOrDigit(c)) result.Append(char.ToLowerInvariant(c));
            return result.ToString();
        }

        /// <summary>
        /// Scores how well an object name matches a site name: 3 for a main building or long alias,
        /// 2 for an exact match or the name plus "building", 1 for a level variant or the name
        /// followed by a digit, 0 otherwise. For site "VAB", "KSC_VehicleAssemblyBuilding" scores 3
        /// through the alias and "VAB_lvl2" scores 1.
        /// </summary>
        private static int NameScore(string text, string name)
        {
            string normalized = Normalize(text);
            // The "ksc" prefix is dropped after normalizing, so "KSC_VAB" and "VAB" compare alike.
            if (normalized.StartsWith("ksc", StringComparison.Ordinal)) normalized = normalized.Substring(3);
            string target = Normalize(name);
            // An empty site name matches nothing.
            if (string.IsNullOrEmpty(target)) return 0;
            // The two short names also match their spelled-out forms.
            string alternate = target == "vab" ? "vehicleassemblybuilding" :
                target == "sph" ? "spaceplanehangar" : target;
            if (normalized.StartsWith(target + "mainbuilding", StringComparison.Ordinal) ||
                (alternate != target && normalized.StartsWith(alternate, StringComparison.Ordinal))) return 3;
            if (normalized == target || normalized == target + "building") return 2;
            // "vab2", "vablevel1" and "vablvl3" all score 1 for site "VAB".
            if (normalized.StartsWith(target + "level", StringComparison.Ordinal) ||
                normalized.StartsWith(target + "lvl", StringComparison.Ordinal) ||
                (normalized.StartsWith(target, StringComparison.Ordinal) && normalized.Length > target.Length &&
                    char.IsDigit(normalized[target.Length]))) return 1;
            return 0;
        }

        /// <summary>
        /// Takes the better of the object name's score and the score of the id's last path segment.
        /// </summary>
        private static int BuildingScore(DestructibleBuilding building, string name)
        {
            int score = NameScore(building.name, name);
            // PQSCity DestructibleBuilding ids are hierarchy paths; the final
            // segment is the actual building name (for example ".../CastleLVL_2").
            if (!String.IsNullOrEmpty(building.id))
            {
                // An id with no slash yields a single part, so the whole id is scored.
                var parts = building.id.Split('/');
                score = Mathf.Max(score, NameScore(parts[parts.Length - 1], name));
            }
            return score;
        }

        /// <summary>
        /// Scans every active, undamaged building and keeps the highest score, breaking ties by the
        /// larger bounds volume. Candidates need a PQSCity ancestor and bounds that pass GetBounds.
        /// The out bounds and layer belong to the chosen building; with no match the result is null
        /// and a warning is logged.
        /// </summary>
        private static DestructibleBuilding FindBuilding(Site site, out Bounds bounds, out int layer)
        {
            DestructibleBuilding best = null;
            bounds = new Bounds(); layer = 0;
            int bestScore = 0;
            float bestVolume = 0;
            foreach (DestructibleBuilding building in UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>())
            {
                if (building == null || !building.gameObject.activeInHierarchy || building.IsDestroyed) continue;
// Logs each candidate's name, id and score on every search pass.
if (building != null) RegisterToolbar.Log.Info(Prefix + site.Name + ", building=" + building.name + ", id=" + building.id + ", score=" + BuildingScore(building, site.Name));
                int score = BuildingScore(building, site.Name);
                // With a configured id, name scores no longer matter: the id match gets 10 and all
                // other buildings 0.
                if (!String.IsNullOrEmpty(site.BuildingId))
                    // An exact id match outranks every name score.
                    score = string.Equals(building.id, site.BuildingId, StringComparison.Ordinal) ? 10 : 0;
                Bounds candidate; int candidateLayer;
                // Zero or lower scores, buildings without a PQSCity ancestor, and buildings with
                // no or too-small rendered bounds are skipped.
                if (score == 0 || score < bestScore || building.GetComponentInParent<PQSCity>() == null ||
                    !GetBounds(building, out candidate, out candidateLayer)) continue;
                float volume = candidate.size.x * candidate.size.y * candidate.size.z;
                // An equal score needs a strictly larger volume, so among equal volumes the first
                // one found wins.
                if (score == bestScore && volume <= bestVolume) continue;
                best = building; bestScore = score; bestVolume = volume;
                bounds = candidate; layer = candidateLayer;
            }
            if (best == null) RegisterToolbar.Log.Warning(Prefix + site.Name + ": no matching building found");
            return best;
        }

        /// <summary>
        /// Collects renderers whose nearest building ancestor is this building, which leaves out
        /// nested buildings, plus renderers under its collapsible objects, all filtered through
        /// AddRenderer.
        /// </summary>
        private static List<Renderer> BuildingRenderers(DestructibleBuilding building)
        {
            var result = new List<Renderer>();
            foreach (Renderer renderer in building.GetComponentsInChildren<Renderer>())
                if (renderer.GetComponentInParent<DestructibleBuilding>() == building)
                    AddRenderer(result, renderer);
            // Collapsible objects are included even when they sit outside the building's own
            // hierarchy.
            if (building.CollapsibleObjects != null)
                foreach (DestructibleBuilding.CollapsibleObject collapsible in building.CollapsibleObjects)
                    if (collapsible != null && collapsible.collapseObject != null)
                        foreach (Renderer renderer in collapsible.collapseObject.GetComponentsInChildren<Renderer>())
                            AddRenderer(result, renderer);
            return result;
        }

        // Outdoor signs and memorial walls are parented beneath the building. Keep them out
        // of the building's bounds and collider checks.
        private static bool IsOutdoorDecoration(Transform item)
        {
            // Walks from the item up to the root, so every child of a built sign or wall, such as
            // posts, colliders and wall parts, also counts. The name pattern matches the root
            // names given in TryCreate and CreateMemorial.
            while (item != null)
            {
                if (item.name.StartsWith("KerbalMemorial ", StringComparison.Ordinal) &&
                    (item.name.EndsWith(" outdoor accident sign", StringComparison.Ordinal) ||
                     item.name.EndsWith(" outdoor memorial wall", StringComparison.Ordinal)))
                    return true;
                item = item.parent;
            }
            return false;
        }

        private static void AddRenderer(List<Renderer> result, Renderer renderer)
        {
            // Keeps only enabled, active mesh or skinned mesh renderers, once each, and never the
            // built decorations themselves.
            if ((!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) || !renderer.enabled ||
                !renderer.gameObject.activeInHierarchy || result.Contains(renderer) ||
                IsOutdoorDecoration(renderer.transform))
                return;
            result.Add(renderer);
        }

        /// <summary>
        /// Unions the world bounds of the building's renderers and reports the first renderer's
        /// layer, or the building's layer when none exist. It fails with no renderers or when the
        /// squared diagonal is at most 25: a 3 m cube (27) passes and a 2 m cube (12) fails.
        /// </summary>
        private static bool GetBounds(DestructibleBuilding building, out Bounds bounds, out int layer)
        {
            bounds = new Bounds();
            layer = building.gameObject.layer;
            bool any = false;
            foreach (Renderer renderer in BuildingRenderers(building))
            {
                // The first renderer seeds the bounds, because encapsulating into a default Bounds
                // would stretch it to the world origin.
                if (!any) { bounds = renderer.bounds; layer = renderer.gameObject.layer; any = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return any && bounds.size.sqrMagnitude > 25f;
        }

        /// <summary>
        /// Expresses the building's renderer bounds in a frame centred at reference with the axes
        /// of rotation, so x runs along the facade, y up and z along rotation's forward axis. Mesh
        /// bounds are used where a mesh exists, which fits rotated parts closer than their world
        /// boxes.
        /// </summary>
        private static Bounds OrientedBounds(DestructibleBuilding building, Vector3 reference,
            Quaternion rotation)
        {
            Quaternion inverse = Quaternion.Inverse(rotation);
            Bounds oriented = new Bounds();
            bool any = false;
            foreach (Renderer renderer in BuildingRenderers(building))
            {
                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
                bool hasMeshBounds = (meshFilter != null && meshFilter.sharedMesh != null) ||
                                     (skinnedRenderer != null && skinnedRenderer.sharedMesh != null);
                // Mesh-local bounds when a mesh exists; otherwise the renderer's world box, whose
                // corners are already in world space.
                Bounds local = hasMeshBounds
                    ? (skinnedRenderer != null ? skinnedRenderer.localBounds
                                               : meshFilter.sharedMesh.bounds)
                    : renderer.bounds;
                // The three bits of i pick min or max per axis; i = 5 (binary 101) gives max x,
                // min y, max z, so the loop covers all eight corners.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z);
                    // Subtracting the reference before the inverse rotation makes each point
                    // relative to the building centre in facade axes.
                    Vector3 point = inverse * ((hasMeshBounds
                        ? renderer.transform.TransformPoint(corner) : corner) - reference);
                    // The first point seeds the box for the same reason as in GetBounds; with no
                    // renderers the result is a zero-size box at the frame origin.
                    if (!any) { oriented = new Bounds(point, Vector3.zero); any = true; }
                    else oriented.Encapsulate(point);
                }
            }
            return oriented;
        }

        // A collider belongs to the building when it sits under it or under one of its
        // collapsible objects. Trigger colliders are ignored.
        private static bool BelongsToBuilding(Collider collider, DestructibleBuilding building)
        {
            // Triggers and the built decorations never count as building colliders.
            if (collider == null || collider.isTrigger || IsOutdoorDecoration(collider.transform)) return false;
            // Matches colliders whose nearest building ancestor is this building.
            if (collider.GetComponentInParent<DestructibleBuilding>() == building) return true;
            if (building.CollapsibleObjects != null)
                foreach (DestructibleBuilding.CollapsibleObject collapsible in building.CollapsibleObjects)
                    if (collapsible != null && collapsible.collapseObject != null &&
                        collider.transform.IsChildOf(collapsible.collapseObject.transform)) return true;
            return false;
        }

        // Cast at several heights above the ground toward the face and take the nearest
        // building collider that faces back toward the cast.
        private static bool FindFacade(DestructibleBuilding building, Bounds frontage, Vector3 reference,
            Quaternion rotation, float side, out float frontZ, out int collisionLayer)
        {
            // Fallbacks used when no ray hits: the near side of the bounds and the building's own
            // layer.
            frontZ = frontage.min.z;
            collisionLayer = building.gameObject.layer;
            Vector3 outward = rotation * Vector3.forward;
            // Rays start 5 m beyond the min-z side and reach the full depth plus 10 m, so they
            // begin outside the building and pass all the way through it.
            float startZ = frontage.min.z - 5f;
            float range = frontage.size.z + 10f;
            Vector3 up = rotation * Vector3.up;
            float groundY = frontage.min.y;
            // The ground probe starts 10 m above the bounds top at the cast's lateral position and
            // searches down the full height plus 110 m; if it finds nothing, the bottom of the
            // bounds is used.
            Vector3 probe = reference + rotation * new Vector3(side, frontage.max.y + 10f, startZ);
            Vector3 groundPoint; int probeLayer;
            if (Ground(probe, up, frontage.size.y + 110f, out groundPoint, out probeLayer))
                groundY = Vector3.Dot(groundPoint - reference, up);
            // Heights above ground are tried in this order, and the first height with any
            // qualifying hit wins.
            float[] offsets = { 2f, 4f, 1f, 6f, 8f };
            foreach (float offset in offsets)
            {
                // Capped just below the top so short buildings still get rays inside their bounds;
                // with ground at 0 and a top at 3 the heights become 2, 2.9, 1, 2.9 and 2.9.
                float y = Mathf.Min(frontage.max.y - .1f, groundY + offset);
                Vector3 origin = reference + rotation * new Vector3(side, y, startZ);
                float best = float.PositiveInfinity;
                foreach (RaycastHit hit in Physics.RaycastAll(origin, outward, range,
                             PlacementRaycastMask, QueryTriggerInteraction.Ignore))
                {
                    // Only hits on this building whose normal points back along the ray with a dot
                    // of at least 0.35, within about 70 degrees, count; the nearest such hit is
                    // kept.
                    if (!BelongsToBuilding(hit.collider, building) || hit.distance >= best ||
                        Vector3.Dot(hit.normal, -outward) < .35f) continue;
                    best = hit.distance; collisionLayer = hit.collider.gameObject.layer;
                }
                // Turns the hit distance back into a frame z coordinate.
                if (!float.IsPositiveInfinity(best)) { frontZ = startZ + best; return true; }
            }
            return false;
        }

        /// <summary>
        /// Casts straight down and keeps the nearest hit on a surface within about 41 degrees of up
        /// (dot at least 0.75) that belongs to no vessel part, no building and no built decoration,
        /// so supports rest on terrain or other scenery rather than a roof or a craft.
        /// </summary>
        private static bool Ground(Vector3 origin, Vector3 up, float distance, out Vector3 point,
            out int layer)
        {
            point = Vector3.zero; layer = 0;
            float best = float.PositiveInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, -up, distance, PlacementRaycastMask,
                         QueryTriggerInteraction.Ignore))
                if (hit.collider != null && hit.distance < best && Vector3.Dot(hit.normal, up) >= .75f &&
                    hit.collider.GetComponentInParent<Part>() == null &&
                    hit.collider.GetComponentInParent<DestructibleBuilding>() == null &&
                    !IsOutdoorDecoration(hit.collider.transform))
                { best = hit.distance; point = hit.point; layer = hit.collider.gameObject.layer; }
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>
        /// Builds the item for one site. Without knownBuilding it searches; with one it only
        /// recomputes bounds and gives up if they fail. It needs the active vessel within 5 km,
        /// derives local east and north, measures the building in the Bearing frame and orients the
        /// object by RotationDegrees. Memorials go on to CreateMemorial; signs sample ground under
        /// both posts and build the board, posts, feet and colliders. Exceptions propagate to
        /// LateUpdate.
        /// </summary>
        private void TryCreate(Site site, CelestialBody body,
            DestructibleBuilding knownBuilding = null)
        {
            Bounds bounds; int layer;
            DestructibleBuilding building = knownBuilding;
            if (building == null)
                building = FindBuilding(site, out bounds, out layer);
            else if (!GetBounds(building, out bounds, out layer)) return;
            if (building == null) return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            // Squared distances are compared, so 5000 * 5000 is a 5 km limit.
            if (vessel == null || (vessel.transform.position - bounds.center).sqrMagnitude > 5000f * 5000f) return;

            Vector3 up = (bounds.center - body.transform.position).normalized;
            double latitude = body.GetLatitude(bounds.center);
            double longitude = body.GetLongitude(bounds.center);
            double altitude = body.GetAltitude(bounds.center);
            // East is the direction between surface points 0.01 degrees of longitude apart,
            // projected onto the plane perpendicular to up; a degenerate result normalizes to zero
            // and fails the check below.
            Vector3 east = Vector3.ProjectOnPlane(body.GetWorldSurfacePosition(latitude, longitude + .01, altitude) -
                                                  body.GetWorldSurfacePosition(latitude, longitude, altitude), up).normalized;
            if (east.sqrMagnitude < .5f) return;
            Vector3 north = Vector3.ProjectOnPlane(body.GetWorldSurfacePosition(latitude + .01, longitude, altitude) -
                                                   body.GetWorldSurfacePosition(latitude, longitude, altitude), up).normalized;
            if (north.sqrMagnitude < .5f) return;
            float facingAngle = site.Bearing * Mathf.Deg2Rad;
            // Bearing 0 gives north and 90 gives east, so angles run clockwise from north.
            Vector3 inward = (north * Mathf.Cos(facingAngle) + east * Mathf.Sin(facingAngle)).normalized;
            // The facade frame's forward axis is -inward, so frame z decreases in the inward
            // direction.
            Quaternion facadeRotation = Quaternion.LookRotation(-inward, up);
            Vector3 side = facadeRotation * Vector3.right;
            float rotationAngle = site.RotationDegrees * Mathf.Deg2Rad;
            // The object's own orientation uses RotationDegrees, while measurement stays in the
            // facade frame, so rotating the object does not move its anchor on the facade.
            Vector3 rotatedInward = (north * Mathf.Cos(rotationAngle) + east * Mathf.Sin(rotationAngle)).normalized;
            Quaternion rotation = Quaternion.LookRotation(-rotatedInward, up);
            Vector3 rotatedSide = rotation * Vector3.right;

            // Memorials are measured with a fixed 4 m width here; their own width is applied in
            // CreateMemorial.
            float width = site.IsMemorial ? 4f : site.Width;
            // For width 4: height 2.667, thickness 0.14, post size 0.3 and post depth 0.14 + 0.075
            // = 0.215.
            float height = width * 2f / 3f;
            float thickness = Mathf.Clamp(width * .035f, .025f, .18f);
            float postSize = Mathf.Clamp(width * .075f, .035f, .4f);
            float postDepth = thickness + postSize * .25f;
            Bounds orientedBounds = OrientedBounds(building, bounds.center, facadeRotation);
            // With a bounds max x of 20, width 4 and LateralOffset 1, the board centre is at 17,
            // so its right edge sits 1 m in from the edge.
            float requestedFrontLateral = orientedBounds.max.x - width * .5f - site.LateralOffset;
            // The clamped value only picks where the facade rays are cast, keeping them inside the
            // building; the unclamped value still positions the item.
            float frontLateral = Mathf.Clamp(requestedFrontLateral,
                orientedBounds.min.x + .1f, orientedBounds.max.x - .1f);
            float frontageLocalZ;
            int collisionLayer;
            bool foundFacade = FindFacade(building, orientedBounds, bounds.center, facadeRotation,
                                          frontLateral, out frontageLocalZ, out collisionLayer);
            // Distance out from the facade; FrontOffset 1 with width 4 gives 1 + 0.215 + 0.24 =
            // 1.455 m.
            float frontZ = site.FrontOffset + postDepth + postSize * .8f;
            // Moves to the lateral position, onto the facade plane and then frontZ past it, at the
            // height of the oriented bounds centre.
            Vector3 center = bounds.center + side * requestedFrontLateral +
                             inward * (-frontageLocalZ + frontZ) +
                             up * orientedBounds.center.y;
            // The user offsets are applied in world east and north, independent of either bearing.
            center += east * site.XOffset + north * site.YOffset; // local X = east, Y = north
            if (site.IsMemorial) { CreateMemorial(site, building, layer, collisionLayer, foundFacade,
                    center, up, rotatedSide, rotation, orientedBounds.extents.y); return; }
            Vector3[] topPoints = new Vector3[2];
            // Sample the ground beneath both supports.
            for (int i = 0; i < 2; i++)
            {
                float fraction = (i == 0 ? -1f : 1f) * .28f;
                Vector3 start = center + rotatedSide * (width * fraction) - rotatedInward * postDepth +
                                up * (orientedBounds.extents.y + 10f);
                if (!Ground(start, up, 2f * orientedBounds.extents.y + 100f, out topPoints[i], out int groundLayer)) return;
                // Without a facade hit, the ground's layer is reported as the collision layer; it
                // is only logged.
                if (!foundFacade) collisionLayer = groundLayer;
            }
            // The higher of the two ground points is used so the board clears both.
            float groundHeight = Mathf.Max(Vector3.Dot(topPoints[0] - center, up),
                                        Vector3.Dot(topPoints[1] - center, up));
            // Raises the centre so the board bottom is Clearance above that ground; ground at -5
            // with clearance 2 and height 2.667 moves it by -5 + 2 + 1.333 = -1.667 m.
            center = center + up * (groundHeight + site.Clearance + height * .5f);
            // May throw when no shader is usable; LateUpdate catches it and clears the site.
            EnsureArtwork();
            // Building and Board are assigned before the parts are built, so Clear can remove a
            // half-built sign after an exception.
            site.Building = building;
            site.Board = new GameObject("KerbalMemorial " + site.Name + " outdoor accident sign");
            // A building found on the scaled scenery layer gets a board on the local scenery layer.
            site.Board.layer = layer == ScaledSceneryLayer ? LocalSceneryLayer : layer;
            site.Board.transform.position = center;
            site.Board.transform.rotation = rotation;

            // The front face uses the artwork texture. The other faces use a steel
            // material, so the rim and side posts clearly read as a mounted sign.
            GameObject boardGeometry = Geometry("Textured sign board", site.Board.transform,
                                                boardMesh, faceMaterial,
                                                new Vector3(0, 0, thickness * .5f + .002f),
                                                new Vector3(width, height, thickness));
            MeshRenderer boardRenderer = boardGeometry.GetComponent<MeshRenderer>();
            // Two slots match the board mesh's two submeshes: the front face first, the remaining
            // faces second.
            boardRenderer.sharedMaterials = new Material[] { faceMaterial, steelMaterial };
            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            // The property block sets the artwork and identity tiling on slot 0 for this renderer
            // alone, without changing the shared material.
            properties.SetTexture("_MainTex", texture);
            properties.SetVector("_MainTex_ST", new Vector4(1, 1, 0, 0));
            boardRenderer.SetPropertyBlock(properties, 0);
            // The collider is a unit box under the geometry, so it takes the geometry's scale.
            AddSolidCollider(boardGeometry);
            if (site.PostMounted)
                for (int i = 0; i < 2; i++)
                {
                    // Posts stand at the same plus or minus 28% positions where the ground was
                    // sampled.
                    float postFraction = (i == 0 ? -1f : 1f) * width * .28f;
                    // Height of this post's ground point relative to the final centre, usually
                    // negative.
                    float topY = Vector3.Dot(topPoints[i] - center, up);
                    // Posts end 28% of the board height below the centre, inside the board's lower
                    // half; for height 2.667 that is -0.747.
                    float postTop = -height * .28f;
                    // The 0.01 floor keeps a positive scale when the ground is above the post top.
                    float postHeight = Mathf.Max(.01f, postTop - topY);
                    float supportHeight = Mathf.Min(postSize * .35f, postHeight);
                    // Centred halfway between this post's ground point and postTop.
                    GameObject post = Geometry("Support post " + (i + 1), site.Board.transform, postMesh, steelMaterial,
                                               new Vector3(postFraction, topY + postHeight * .5f, postDepth),
                                               new Vector3(postSize, postHeight, postSize));
                    AddSolidCollider(post);
                    // The wider foot sits on the ground point and is never taller than the post.
                    GameObject foot = Geometry("Support foot " + (i + 1), site.Board.transform, postMesh,
                        steelMaterial, new Vector3(postFraction, topY + supportHeight * .5f, postDepth),
                        new Vector3(postSize * 1.6f, supportHeight, postSize * 1.6f));
                    AddSolidCollider(foot);
                }
            // Parent to the building after construction, keeping the world placement.
            site.Board.transform.SetParent(building.transform, true);
            // Reset after a success so a later failure is reported again.
            site.Warned = false;
            RegisterToolbar.Log.Info(Prefix + site.Name + ": board mesh=" + boardMesh.name +
                "; submeshes=" + boardMesh.subMeshCount + "; material slots=" +
                boardRenderer.sharedMaterials.Length + "; artwork=" + faceMaterial.mainTexture +
                "; shader=" + faceMaterial.shader.name + "; renderer enabled=" +
                boardRenderer.enabled + "; scale=" + boardGeometry.transform.lossyScale);
            RegisterToolbar.Log.Info(Prefix + site.Name + " placed at " + center +
                " on " + building.id + "; frontage=" + (foundFacade ? "wall collider" : "bounds fallback") +
                "; render layer=" + site.Board.layer +
                "; detected collision layer=" + collisionLayer +
                "; assigned collision layer=" + LocalSceneryLayer);
        }

        /// <summary>
        /// Scales the wall by site width over the model width, samples ground at the centre and at
        /// 45% of the width to each side, and gives up if any sample misses. It seats the wall on
        /// the highest sample plus Clearance and the row-dependent base offset, parents the root to
        /// the building, then builds and refreshes the wall on the current page.
        /// </summary>
        private static void CreateMemorial(Site site, DestructibleBuilding building, int layer,
            int collisionLayer, bool foundFacade, Vector3 center, Vector3 up, Vector3 right,
            Quaternion rotation, float frontageHalfHeight)
        {
            // A width equal to ModelWidth gives a scale of 1.
            float panel = site.Width / OutdoorMemorialWall.ModelWidth;
            // Every sampled point across the base must have solid ground; the wall is
            // seated on the highest of them.
            float support = -Mathf.Infinity;
            for (int i = -1; i <= 1; i++)
            {
                Vector3 start = center + right * (i * site.Width * .45f) +
                                up * (frontageHalfHeight + 10);
                // Outer samples are set back by the wall's curve depth.
                if (i != 0) start += rotation * Vector3.back *
                                     (OutdoorMemorialWall.CurveDepth(site.WallShape) * panel);
                Vector3 point; int groundLayer;
                if (!Ground(start, up, 2 * frontageHalfHeight + 100, out point, out groundLayer)) return;
                support = Mathf.Max(support, Vector3.Dot(point - center, up));
                // Only logged, as in TryCreate.
                if (!foundFacade) collisionLayer = groundLayer;
            }
            center = center + up * (support + site.Clearance +
                                    OutdoorMemorialWall.BaseOffset(site.WallRows) * panel);
            site.Building = building;
            site.Board = new GameObject("KerbalMemorial " + site.Name + " outdoor memorial wall");
            // Unlike a sign, the memorial root always uses LocalSceneryLayer whatever layer was
            // detected.
            site.Board.layer = LocalSceneryLayer;
            site.Board.transform.position = center;
            site.Board.transform.rotation = rotation;
            // The root is parented to the building before the wall is built under it.
            site.Board.transform.SetParent(building.transform, true);
            site.Memorial = new OutdoorMemorialWall(site.Board.transform, panel, site.WallShape,
                                                    site.ExpandLeft, site.WallRows);
            site.Memorial.Refresh(ref site.MemorialPage);
            site.Warned = false;
            RegisterToolbar.Log.Info(Prefix + site.Name + " memorial wall placed at " + center +
                " on " + building.id + "; shape=" + site.WallShape +
                "; detected render layer=" + layer +
                "; detected collision layer=" + collisionLayer +
                "; assigned scenery layer=" + LocalSceneryLayer);
        }

        /// <summary>
        /// Creates a child with the given mesh and material, on the parent's layer and without
        /// shadows. Parenting with worldPositionStays false makes the position and scale set
        /// afterwards relative to the parent.
        /// </summary>
        private static GameObject Geometry(string name, Transform parent, Mesh mesh, Material material,
            Vector3 position, Vector3 scale)
        {
            GameObject item = new GameObject(name);
            item.layer = parent.gameObject.layer;
            item.transform.SetParent(parent, false);
            item.transform.localPosition = position;
            item.transform.localScale = scale;
            item.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = item.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return item;
        }

        /// <summary>
        /// Adds a child unit BoxCollider with no local offset, so it fills the item's scaled
        /// extent; it always uses LocalSceneryLayer whatever the item's layer.
        /// </summary>
        private static void AddSolidCollider(GameObject item)
        {
            GameObject collider = new GameObject("Solid collider");
            collider.layer = LocalSceneryLayer;
            collider.transform.SetParent(item.transform, false);
            BoxCollider box = collider.AddComponent<BoxCollider>();
            box.size = Vector3.one; box.isTrigger = false;
        }

        /// <summary>
        /// Creates the shared texture, materials and meshes on first use. If any one is missing,
        /// all are released and rebuilt together so they stay consistent. Throws when no usable
        /// shader is found.
        /// </summary>
        private void EnsureArtwork()
        {
            if (faceMaterial != null && steelMaterial != null && boardMesh != null &&
                postMesh != null && texture != null) return;
            ReleaseArtwork();
            Shader faceShader = Shader.Find("Unlit/Texture");
            // The face falls back from an unlit texture shader to KSP/Diffuse; the steel goes
            // through KSP/Diffuse, Standard and Unlit/Color.
            if (faceShader == null || !faceShader.isSupported) faceShader = Shader.Find("KSP/Diffuse");
            Shader steelShader = Shader.Find("KSP/Diffuse");
            if (steelShader == null || !steelShader.isSupported) steelShader = Shader.Find("Standard");
            if (steelShader == null || !steelShader.isSupported) steelShader = Shader.Find("Unlit/Color");
            if (faceShader == null || !faceShader.isSupported || steelShader == null || !steelShader.isSupported)
                throw new InvalidOperationException("No suitable outdoor sign shaders.");
            texture = new Texture2D(SafetySignArtwork.Width, SafetySignArtwork.Height, TextureFormat.RGBA32, true);
            texture.name = "KerbalMemorial outdoor safety sign texture";
            // RGBA and mipmapped so distant views do not alias.
            SafetySignArtwork.Initialize(texture);
            // The texture starts with the placeholder; clearing lastLine makes the next LateUpdate
            // check paint the real text.
            SafetySignArtwork.Paint(texture, "--- DAYS");
            faceMaterial = new Material(faceShader);
            faceMaterial.name = "KerbalMemorial outdoor artwork";
            // The texture is set as mainTexture and, when the shader has it, on _MainTex with
            // identity tiling.
            faceMaterial.mainTexture = texture;
            if (faceMaterial.HasProperty("_MainTex"))
            {
                faceMaterial.SetTexture("_MainTex", texture);
                faceMaterial.SetTextureScale("_MainTex", Vector2.one);
                faceMaterial.SetTextureOffset("_MainTex", Vector2.zero);
            }
            // A white tint never darkens the artwork.
            if (faceMaterial.HasProperty("_Color")) faceMaterial.color = Color.white;
            steelMaterial = new Material(steelShader);
            // Dark grey for the rim and posts.
            steelMaterial.color = new Color(.32f, .33f, .36f, 1);
            boardMesh = MakeTexturedBoard();
            // Posts and feet reuse the cylinder mesh from EditorAccidentSign.
            postMesh = EditorAccidentSign.MakeCylinder();
            lastLine = null;
            RegisterToolbar.Log.Info(Prefix + "artwork initialized: " + texture.width + "x" +
                texture.height + "; shader=" + faceShader.name + "; format=" + texture.format +
                "; mipmaps=" + texture.mipmapCount + "; sample colors=" +
                texture.GetPixel(128, 128) + ", " + texture.GetPixel(1024, 1024) + ", " +
                texture.GetPixel(1536, 1536));
        }

        /// <summary>
        /// Builds a unit cube centred at the origin with four vertices per face, so each face has
        /// its own normal and full 0 to 1 UVs. The face whose normal is -z goes to submesh 0 for
        /// the artwork; the other five go to submesh 1. For that face, along is up and across =
        /// cross(back, up) = +x, so u grows along +x and v along +y.
        /// </summary>
        private static Mesh MakeTexturedBoard()
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>();
            var uvs = new List<Vector2>(); var front = new List<int>(); var side = new List<int>();
            Vector3[] faces = { Vector3.back, Vector3.forward, Vector3.right, Vector3.left,
                                Vector3.up, Vector3.down };
            foreach (Vector3 normal in faces)
            {
                // Top and bottom faces run along forward, since up would be parallel to their
                // normal.
                Vector3 along = Mathf.Abs(normal.y) > .5f ? Vector3.forward : Vector3.up;
                Vector3 across = Vector3.Cross(normal, along);
                int first = vertices.Count;
                vertices.Add((normal - across - along) * .5f); vertices.Add((normal - across + along) * .5f);
                vertices.Add((normal + across + along) * .5f); vertices.Add((normal + across - along) * .5f);
                for (int i = 0; i < 4; i++) normals.Add(normal);
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(0, 1));
                uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(1, 0));
                List<int> target = normal.z < -.5f ? front : side;
                target.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            Mesh mesh = new Mesh { name = "KerbalMemorial textured outdoor board" };
            mesh.vertices = vertices.ToArray(); mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray(); mesh.subMeshCount = 2;
            mesh.SetTriangles(front, 0); mesh.SetTriangles(side, 1);
            mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Reads the settings file when it exists; a file without the root node counts as invalid.
        /// When the preset version differs, the old memorial location and its node are mapped to a
        /// preset name, and rows, expansion direction and width are copied onto every memorial
        /// site. Then the location is selected if a memorial site has that name, and per-site
        /// overrides are applied. Any exception leaves whatever was applied before it and sets a
        /// message.
        /// </summary>
        private void LoadOverrides()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                ConfigNode root = ConfigNode.Load(SettingsPath);
                ConfigNode node = root == null ? null : root.GetNode(OverrideNode);
                if (node == null) throw new IOException("Invalid outdoor sign settings file.");
                string location = node.GetValue("memorialLocation");
                bool upgradeMemorialPreset = node.GetValue("memorialPresetVersion") != PresetVersion;
                // The bare "MEMORIALWALL" name maps to the astronaut complex wall.
                if (String.Equals(location, "MEMORIALWALL", StringComparison.Ordinal))
                    location = "MEMORIALWALL_ASTRONAUTCOMPLEX";
                if (upgradeMemorialPreset)
                {
                    // For a file without a version, location "MEMORIALWALL_FLAGPOLE" whose node
                    // says wallShape Convex becomes "MEMORIALWALL_FLAGPOLE_CONVEX".
                    bool flagpole = String.Equals(location, "MEMORIALWALL_FLAGPOLE",
                        StringComparison.Ordinal);
                    ConfigNode legacy = node.GetNode(flagpole ? "MEMORIALWALL_FLAGPOLE"
                                                              : "MEMORIALWALL_ASTRONAUTCOMPLEX");
                    // The astronaut complex case also accepts the node saved under the bare
                    // "MEMORIALWALL" name.
                    if (legacy == null && !flagpole) legacy = node.GetNode("MEMORIALWALL");
                    Site legacySite = new Site("legacy");
                    if (legacy != null) legacySite.LoadWallShape(legacy);
                    if (flagpole)
                        location = legacySite.WallShape == MemorialWallShape.Convex
                            ? "MEMORIALWALL_FLAGPOLE_CONVEX"
                            : (legacySite.WallShape == MemorialWallShape.SevenEighthsConvex
                                ? "MEMORIALWALL_FLAGPOLE_SEVENEIGHTHSCONVEX"
                                : "MEMORIALWALL_FLAGPOLE");
                    else
                        location = legacySite.WallShape == MemorialWallShape.ShallowCurved
                            ? "MEMORIALWALL_ASTRONAUTCOMPLEX_HALFCURVE"
                            : "MEMORIALWALL_ASTRONAUTCOMPLEX";
                    foreach (Site memorial in sites)
                        if (memorial.IsMemorial && legacy != null)
                        {
                            memorial.WallRows = legacySite.WallRows;
                            memorial.ExpandLeft = legacySite.ExpandLeft;
                            // Width comes from the old node, keeping the current width when the
                            // key is absent.
                            memorial.Width = Site.Read(legacy, "widthMeters", memorial.Width, .5f, 30f);
                        }
                    // Marks the settings dirty so the next save writes the new version and the
                    // upgrade does not repeat.
                    settingsDirty = true;
                }
                foreach (Site site in sites)
                {
                    // An unknown location leaves memorialLocation at its previous value.
                    if (site.IsMemorial && String.Equals(site.Name, location, StringComparison.Ordinal))
                        memorialLocation = site.Name;
                    // A memorial has one selected location and one shared plaque design; an
                    // upgraded preset does not take the old per-location memorial values.
                    if (!upgradeMemorialPreset || !site.IsMemorial)
                        site.ApplyOverrides(node.GetNode(site.Name));
                }
            }
            catch (Exception e)
            {
                settingsMessage = "Load failed: " + e.Message;
                RegisterToolbar.Log.Warning(Prefix + settingsMessage);
            }
        }

        /// <summary>
        /// Copies placement and design fields back from Defaults; Bearing, FrontOffset,
        /// LateralOffset and Enabled are not edited in the window and are left alone. Every site is
        /// flagged for rebuild, the astronaut complex wall is selected, the timers are zeroed so
        /// search and refresh run next frame, and the result is saved at once.
        /// </summary>
        private void ResetAllDefaults()
        {
            foreach (Site site in sites)
            {
                Site d = site.Defaults;
                site.XOffset = d.XOffset; site.YOffset = d.YOffset; site.RotationDegrees = d.RotationDegrees;
                site.Width = d.Width; site.Clearance = d.Clearance; site.PostMounted = d.PostMounted;
                site.WallShape = d.WallShape; site.WallRows = d.WallRows; site.ExpandLeft = d.ExpandLeft;
                site.MemorialPage = 0; site.ResetText(); site.PlacementChanged = true;
            }
            memorialLocation = "MEMORIALWALL_ASTRONAUTCOMPLEX";
            nextSearch = 0; nextMemorialRefresh = 0; settingsDirty = true;
            if (SaveOverrides()) settingsMessage = "All outdoor sign settings restored to defaults.";
        }

        /// <summary>
        /// Writes only when dirty and returns true when there is nothing to do or the save
        /// succeeds. A failure sets the message, returns false and leaves the settings dirty.
        /// </summary>
        private bool SaveOverrides()
        {
            if (!settingsDirty) return true;
            try
            {
                ConfigNode root = new ConfigNode();
                ConfigNode node = root.AddNode(OverrideNode);
                node.AddValue("memorialLocation", memorialLocation);
                node.AddValue("memorialPresetVersion", PresetVersion);
                foreach (Site site in sites)
                {
                    ConfigNode siteNode = node.AddNode(site.Name);
                    // The building id is saved so ApplyOverrides can drop values when the config
                    // names another building.
                    siteNode.AddValue("buildingId", site.BuildingId ?? "");
                    siteNode.AddValue("xOffsetMeters", FormatNumber(site.XOffset));
                    siteNode.AddValue("yOffsetMeters", FormatNumber(site.YOffset));
                    siteNode.AddValue("rotationDegrees", FormatNumber(site.RotationDegrees));
                    siteNode.AddValue("widthMeters", FormatNumber(site.Width));
                    siteNode.AddValue("heightAboveGround", FormatNumber(site.Clearance));
                    siteNode.AddValue("postMounted", site.PostMounted ? "true" : "false");
                    if (site.IsMemorial)
                    {
                        siteNode.AddValue("wallShape", site.WallShape.ToString());
                        siteNode.AddValue("expandLeft", site.ExpandLeft);
                        siteNode.AddValue("wallRows", site.WallRows);
                    }
                }
                // Saves to a temporary file first and then replaces the target, keeping the
                // previous file as .bak, so an interrupted write never leaves a half-written
                // settings file in place.
                string path = SettingsPath; string temp = path + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                root.Save(temp);
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                else File.Move(temp, path);
                settingsDirty = false; settingsMessage = "Saved outdoor sign settings.";
                return true;
            }
            catch (Exception e)
            {
                settingsMessage = "Save failed: " + e.Message;
                RegisterToolbar.Log.Warning(Prefix + settingsMessage);
                return false;
            }
        }

        /// <summary>
        /// Round-trip format in the invariant culture, so Read parses back exactly the same float;
        /// 1.5f gives "1.5".
        /// </summary>
        private static string FormatNumber(float value)
        {
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns early when already open so text being typed is not overwritten; otherwise
        /// refreshes every field's text, hides the placement controls and disarms the reset.
        /// </summary>
        internal void OpenSettings()
        {
            if (settingsOpen) return;
            foreach (Site site in sites) site.ResetText();
            showPlacementControls = false; showPlacementControlsForLayout = false; confirmReset = false;
            settingsOpen = true;
        }

        /// <summary>
        /// Keeps the window at most 580 by 480 and clamps its position so it stays on screen.
        /// </summary>
        internal void DrawSettingsWindow(int id)
        {
            if (!settingsOpen || !HighLogic.LoadedSceneIsFlight) return;
            settingsRect.width = Mathf.Min(580, Screen.width); settingsRect.height = Mathf.Min(480, Screen.height);
            settingsRect.x = Mathf.Clamp(settingsRect.x, 0, Screen.width - settingsRect.width);
            settingsRect.y = Mathf.Clamp(settingsRect.y, 0, Screen.height - settingsRect.height);
            settingsRect = ClickThroughFix.ClickThruBlocker.GUILayoutWindow(id, settingsRect, DrawSettings,
                "Outdoor Accident Sign Settings", GUILayout.Width(settingsRect.width), GUILayout.Height(settingsRect.height));
        }

        /// <summary>
        /// Case-insensitive lookup; unknown names are shown unchanged.
        /// </summary>
        private static string SiteDisplayName(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "RANDD": return "R & D";
                case "TRACKINGSTATION": return "Tracking Station";
                case "CENTRALBUILDING": return "Central Building";
                case "ADMINISTRATION": return "Administration";
                case "MISSIONCONTROL": return "Mission Control";
                case "ASTRONAUTCOMPLEX": return "Astronaut Complex";
                case "MEMORIALWALL_ASTRONAUTCOMPLEX":
                case "MEMORIALWALL_FLAGPOLE": return "Memorial Wall";
                default: return name;
            }
        }

        /// <summary>
        /// Draws one block per site, skipping memorial sites other than the selected one. Controls
        /// edit Site fields directly and flag the site for rebuild; LateUpdate applies the change
        /// on its next frame.
        /// </summary>
        private void DrawSettings(int id)
        {
            if (Event.current.type == EventType.Layout)
            {
                // The snapshots are updated only on Layout, so a toggle click shows or hides the
                // placement controls from the next layout pass.
                showPlacementControlsForLayout = showPlacementControls;
                layoutMemorialLocation = memorialLocation;
            }
            showPlacementControls = GUILayout.Toggle(showPlacementControls, "Show position and rotation");
            if (showPlacementControlsForLayout)
            {
                GUILayout.Label("X: east (+) / west (-). Y: north (+) / south (-). Angle: clockwise from north.");
                GUILayout.Label("Wall removes the supports; use the offsets to align the board with a wall.");
                using (new GUILayout.HorizontalScope())
                {
                    GUILayout.Label("Site", GUILayout.Width(150));
                    GUILayout.Label("X (m)", GUILayout.Width(122));
                    GUILayout.Label("Y (m)", GUILayout.Width(122));
                    GUILayout.Label("Degrees", GUILayout.Width(122));
                }
            }
            settingsScroll = GUILayout.BeginScrollView(settingsScroll, GUILayout.ExpandHeight(true));
            GUIStyle label = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            foreach (Site site in sites)
            {
                // Uses the layout snapshot of the memorial location, so a preset change made this
                // frame does not alter the rows between passes.
                if (site.IsMemorial && !string.Equals(site.Name, layoutMemorialLocation, StringComparison.Ordinal)) continue;
                if (site.IsMemorial)
                {
                    Rect separator = GUILayoutUtility.GetRect(0, 1, GUILayout.ExpandWidth(true));
                    // The separator line is drawn only on Repaint; the rect is reserved in every
                    // pass.
                    if (Event.current.type == EventType.Repaint) GUI.DrawTexture(separator, Texture2D.whiteTexture);
                    GUILayout.Space(6);
                }
                bool changed = false;
                using (new GUILayout.HorizontalScope())
                {
                    // "(unloaded)" means enabled but not currently built.
                    string suffix = !site.Enabled ? " (off)" : (site.Board == null ? " (unloaded)" : "");
                    GUILayout.Label((site.IsMemorial ? "Memorial Wall" : SiteDisplayName(site.Name)) + suffix, label, GUILayout.Width(150));
                    if (showPlacementControlsForLayout)
                    {
                        changed |= NumberField(ref site.XOffset, ref site.XText, -OffsetLimit, OffsetLimit, 1);
                        changed |= NumberField(ref site.YOffset, ref site.YText, -OffsetLimit, OffsetLimit, 1);
                        changed |= NumberField(ref site.RotationDegrees, ref site.RotationText, 0, 360, 5);
                    }
                }
                if (site.IsMemorial)
                {
                    var choices = new List<Site>(); var choiceLabels = new List<string>();
                    foreach (Site candidate in sites)
                        if (candidate.IsMemorial) { choices.Add(candidate); choiceLabels.Add(candidate.PresetLabel ?? candidate.Name); }
                    using (new GUILayout.HorizontalScope())
                    {
                        GUILayout.Label("Wall preset", GUILayout.Width(100));
                        // Position of this site among the memorial presets.
                        int current = choices.IndexOf(site);
                        int selected = GUILayout.SelectionGrid(current, choiceLabels.ToArray(), 1);
                        if (selected >= 0 && selected < choices.Count && selected != current)
                        {
                            Site chosen = choices[selected];
                            // Rows, direction and width carry over to the new preset; its shape
                            // and offsets remain its own. The old wall is cleared by LateUpdate
                            // because it is no longer active.
                            chosen.WallRows = site.WallRows; chosen.ExpandLeft = site.ExpandLeft;
                            chosen.Width = site.Width;
                            chosen.MemorialPage = 0;
                            chosen.ResetText(); chosen.PlacementChanged = true;
                            // Dropping keyboard focus keeps a focused field from holding stale
                            // text.
                            memorialLocation = chosen.Name; GUI.FocusControl(null);
                            nextSearch = 0; settingsDirty = true; settingsMessage = "";
                        }
                    }
                }
                // The slider covers 1 to 5 m for signs and 1 to 10 m for memorials, narrower than
                // the 0.5 to 30 that Read allows.
                changed |= DimensionSlider("Width", ref site.Width, 1, site.IsMemorial ? 10 : 5);
                changed |= DimensionSlider("Height above ground", ref site.Clearance,
                    site.IsMemorial ? -2 : .1f, 10);
                if (site.IsMemorial)
                {
                    using (new GUILayout.HorizontalScope())
                    {
                        GUILayout.Label("Plaque rows", GUILayout.Width(150));
                        // Grid index 1 means 6 rows; the page resets because the layout changes.
                        int selected = GUILayout.SelectionGrid(site.WallRows == 6 ? 1 : 0, new[] { "3 rows", "6 rows" }, 2) == 1 ? 6 : 3;
                        if (selected != site.WallRows) { site.WallRows = selected; site.MemorialPage = 0; changed = true; }
                    }
                    using (new GUILayout.HorizontalScope())
                    {
                        GUILayout.Label("Expand toward", GUILayout.Width(150));
                        // Grid index 0 means Left.
                        bool left = GUILayout.SelectionGrid(site.ExpandLeft ? 0 : 1, new[] { "Left", "Right" }, 2) == 0;
                        if (left != site.ExpandLeft) { site.ExpandLeft = left; changed = true; }
                    }
                    using (new GUILayout.HorizontalScope())
                    {
                        GUILayout.Label("Wall sections: " + (site.Memorial == null ? 1 : site.Memorial.SectionCount));
                    }
                    if (site.Memorial != null && site.Memorial.PageCount > 1)
                    {
                        using (new GUILayout.HorizontalScope())
                        {
                            int pages = site.Memorial.PageCount;
                            GUILayout.Label("Section group " + (site.MemorialPage + 1) + " / " + pages, GUILayout.Width(150));
                            bool enabled = GUI.enabled;
                            // GUI.enabled is saved and restored so only the paging buttons are
                            // disabled at the ends.
                            GUI.enabled = enabled && site.MemorialPage > 0;
                            if (GUILayout.Button("Previous")) site.MemorialPage--;
                            GUI.enabled = enabled && site.MemorialPage + 1 < pages;
                            if (GUILayout.Button("Next")) site.MemorialPage++;
                            GUI.enabled = enabled;
                        }
                    }
                }
                else
                    using (new GUILayout.HorizontalScope())
                    {
                        GUILayout.Label("Mounting", GUILayout.Width(150));
                        // Grid index 1 means Posts and 0 means Wall.
                        bool posts = GUILayout.SelectionGrid(site.PostMounted ? 1 : 0,
                            new[] { "Wall", "Posts" }, 2) == 1;
                        if (posts != site.PostMounted) { site.PostMounted = posts; changed = true; }
                    }
                // Any edit flags a rebuild and unsaved settings and clears the old status message.
                if (changed) { site.PlacementChanged = true; settingsDirty = true; settingsMessage = ""; }
                GUILayout.Space(10);
            }
            GUILayout.EndScrollView();
            GUILayout.Label(string.IsNullOrEmpty(settingsMessage) ? "Changes apply live. Save or Close to keep them." : settingsMessage);
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.FlexibleSpace();
                // The first click only arms the reset; the second performs it.
                if (GUILayout.Button(confirmReset ? "Confirm Reset" : "Reset All to Defaults", GUILayout.Width(155)))
                {
                    if (confirmReset)
                    {
                        confirmReset = false;
                        // Switch focus away from whichever field was active before replacing
                        // every displayed value.
                        GUI.FocusControl(null);
                        ResetAllDefaults();
                    }
                    else
                    {
                        confirmReset = true;
                        settingsMessage = "Click Confirm Reset to restore every location and sign to defaults.";
                    }
                }
                if (GUILayout.Button("Save", GUILayout.Width(95))) { confirmReset = false; SaveOverrides(); }
                // Close only closes after a successful save or when there is nothing to save, so a
                // failed save keeps the window and its message.
                if (GUILayout.Button("Close", GUILayout.Width(95)) && SaveOverrides()) settingsOpen = false;
                GUILayout.FlexibleSpace();
            }
            // Called last so the whole window can be dragged.
            GUI.DragWindow();
        }

        /// <summary>
        /// Shows the value clamped into range without writing it; only moving the slider writes,
        /// rounded to 0.1 m. Dragging to 2.37 stores 2.4. Returns true only when the stored value
        /// actually changes, so a value outside the range stays as it is until the slider moves.
        /// </summary>
        private static bool DimensionSlider(string label, ref float value, float min, float max)
        {
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label(label, GUILayout.Width(150));
                float clamped = Mathf.Clamp(value, min, max);
                float next = GUILayout.HorizontalSlider(clamped, min, max, GUILayout.ExpandWidth(true));
                bool changed = next != clamped;
                if (changed)
                {
                    float rounded = Mathf.Clamp(Mathf.Round(next * 10) / 10, min, max);
                    changed = rounded != value; value = rounded;
                }
                GUILayout.Label(SignSettings.Format(value) + " m", GUILayout.Width(64));
                return changed;
            }
        }

        // A text field for direct entry with decrement and increment buttons.
        private static bool NumberField(ref float value, ref string text, float min, float max,
            float step)
        {
            // The buttons step from the stored value, clamp, and rewrite the text; otherwise the
            // text is parsed each frame through SignSettings.TryValue within the range. A rotation
            // of 358 plus a step of 5 becomes 360.
            float next = value;
            using (new GUILayout.HorizontalScope(GUILayout.Width(122)))
            {
                bool minus = GUILayout.Button("-", GUILayout.Width(23));
                // A null buffer shows the formatted value; entry is limited to 16 characters.
                text = GUILayout.TextField(text ?? FormatNumber(value), 16, GUILayout.Width(56));
                bool plus = GUILayout.Button("+", GUILayout.Width(23));
                if (minus || plus) { next = Mathf.Clamp(value + (plus ? step : -step), min, max);
                    text = FormatNumber(next); }
                else
                {
                    float entered;
                    // Allow intermediate states like "-" or "12." while typing.
                    // Only a real value changes the sign.
                    if (SignSettings.TryValue(text, min, max, out entered)) next = entered;
                }
            }
            // Reports a change only when the value actually differs.
            if (next == value) return false; value = next; return true;
        }

        /// <summary>
        /// Destroys the shared artwork and nulls every reference, so EnsureArtwork rebuilds all of
        /// it and LateUpdate stops painting meanwhile.
        /// </summary>
        private void ReleaseArtwork()
        {
            if (faceMaterial != null) Destroy(faceMaterial); if (steelMaterial != null) Destroy(steelMaterial);
            if (boardMesh != null) Destroy(boardMesh); if (postMesh != null) Destroy(postMesh);
            if (texture != null) Destroy(texture);
            faceMaterial = null; steelMaterial = null; boardMesh = null; postMesh = null;
            texture = null; lastLine = null;
        }

        /// <summary>
        /// Saves pending changes, releases Instance only if it still refers to this object, removes
        /// every built item and frees the shared artwork.
        /// </summary>
        private void OnDestroy()
        {
            if (settingsDirty) SaveOverrides();
            if (Instance == this) Instance = null;
            foreach (Site site in sites) site.Clear();
            ReleaseArtwork();
        }
    }
}
