/*
 * Keeps sign overrides for the VAB and SPH editors in a config file under
 * GameData/KerbalMemorial/PluginData, loading it once and lazily. ApplyOverrides reads width,
 * height above floor and the mount flag for a facility, ignoring values that are unparseable or
 * out of range. SaveValue and SaveMount check their input, then SaveField rebuilds the whole file
 * from the in-memory overrides plus the one changed value, swaps it in through a temp file with a
 * backup, and increments Revision.
 */
using System;
using System.Globalization;
using System.IO;

namespace KerbalMemorial {
    static class SignSettings {
        const string NodeName = "KERBAL_MEMORIAL_SIGN_SETTINGS";
        /// <summary>
        /// Starts empty and is replaced by the file's root node after a load, or by the rebuilt
        /// node after a save.
        /// </summary>
        static ConfigNode overrides;
        static bool loaded;
        internal static int Revision { get; private set; }
        static string SettingsPath {
            get {
                return Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbalMemorial",
                                    "PluginData", "SignSettings.cfg");
            }
        }

        static void EnsureLoaded() {
            if (loaded)
                return;
            // The flag is set before reading, so a failed load is not retried and leaves an empty
            // override node in place.
            loaded = true;
            overrides = new ConfigNode(NodeName);
            try {
                if (File.Exists(SettingsPath)) {
                    var file = ConfigNode.Load(SettingsPath);
                    var root = file == null ? null : file.GetNode(NodeName);
                    if (root == null)
                        throw new IOException("Invalid sign settings file.");
                    overrides = root;
                }
            }
            catch (Exception e) {
                RegisterToolbar.Log.Warning("[KerbalMemorial] Could not load sign settings: " + e.Message);
            }
        }

        /// <summary>
        /// Tries invariant parsing first, then the current culture. For example, "1,5" fails the
        /// invariant parse because NumberStyles.Float allows no group separators, but under a
        /// comma-decimal culture it gives 1.5. NaN, infinity and values outside the inclusive range
        /// return false, and null text fails both parses.
        /// </summary>
        internal static bool TryValue(string text, float min, float max, out float value) {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    || float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
            return false;
        }

        /// <summary>
        /// Always one decimal and a period separator: 1.5 gives "1.5" and 3 gives "3.0".
        /// </summary>
        internal static string Format(float value) {
            return value.ToString("F1", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any ref value without a valid override keeps what the caller passed in.
        /// </summary>
        internal static void ApplyOverrides(EditorFacility facility,
                                            ref float width,
                                            ref float height,
                                            ref bool postMounted) {
            EnsureLoaded();
            var node = overrides.GetNode(facility.ToString());
            if (node == null)
                return;
            float value;
            if (TryValue(node.GetValue("widthMeters"), 0f, 100f, out value))
                width = value;
            // Height accepts exactly -1 or a value from 0 to 100, so -0.5 lies in the parse range
            // but is still rejected.
            if (TryValue(node.GetValue("heightAboveFloor"), -1f, 100f, out value)
                    && (value == -1f || value >= 0f))
                height = value;
            bool mounted;
            if (bool.TryParse(node.GetValue("postMounted"), out mounted))
                postMounted = mounted;
        }

        internal static void SaveValue(EditorFacility facility, bool isWidth, float value) {
            if (facility != EditorFacility.VAB && facility != EditorFacility.SPH)
                throw new ArgumentOutOfRangeException("facility");
            // The ranges here are narrower than the ones ApplyOverrides accepts, so -1 or a width
            // above 5 can come from the file but cannot be saved through this method.
            float min = isWidth ? 1f : 0.1f;
            float max = isWidth ? 5f : 10f;
            if (float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max)
                throw new ArgumentOutOfRangeException("value");
            SaveField(facility, isWidth ? "widthMeters" : "heightAboveFloor", Format(value));
        }

        internal static void SaveMount(EditorFacility facility, bool postMounted) {
            SaveField(facility, "postMounted", postMounted ? "true" : "false");
        }

        static void SaveField(EditorFacility facility, string field, string value) {
            if (facility != EditorFacility.VAB && facility != EditorFacility.SPH)
                throw new ArgumentOutOfRangeException("facility");
            EnsureLoaded();
            // Write a temporary file, then replace, so a failed save cannot
            // erase the valid settings file.
            var file = new ConfigNode();
            var root = file.AddNode(NodeName);
            // Visits VAB then SPH. The other facility's node is copied only if it already exists,
            // while the target facility's node is always written. Only the three known keys are
            // copied, so any other keys in an existing node are not written back.
            foreach (var sceneFacility in new[] { EditorFacility.VAB, EditorFacility.SPH }) {
                var existing = overrides.GetNode(sceneFacility.ToString());
                if (existing == null && sceneFacility != facility)
                    continue;
                var scene = root.AddNode(sceneFacility.ToString());
                foreach (var name in new[] { "widthMeters", "heightAboveFloor", "postMounted" }) {
                    var inherited = existing == null ? null : existing.GetValue(name);
                    if (sceneFacility == facility && name == field)
                        inherited = value;
                    if (inherited != null)
                        scene.AddValue(name, inherited);
                }
            }
            var path = SettingsPath;
            var temp = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            file.Save(temp);
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak");
            else
                File.Move(temp, path);
            // The in-memory state and Revision change only after the file swap succeeds; an
            // exception earlier leaves both as they were.
            overrides = root;
            loaded = true;
            Revision++;
        }
    }
}
