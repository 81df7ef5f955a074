/*
 * Captures crew portraits during flight as small base64 PNG strings keyed by crew name, and saves
 * and loads them as CREW_PORTRAIT nodes. Capture is called repeatedly and only acts for an
 * assigned crew member whose avatar is dead or absent. It waits out a pause after first seeing a
 * source texture, then needs two consecutive snapshots that pass the quality check before storing.
 * Snapshot shrinks the texture to at most 128 pixels on its longer side and encodes it.
 * PortraitQuality rejects flat or noise-like images. Decode checks header and size before loading,
 * and Read keeps only strings that Decode accepts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalMemorial {
    internal sealed class PortraitCache {
        /// <summary>
        /// MaxSize bounds both the snapshot's longer side and the width and height Decode will
        /// accept. MaxEncodedLength caps the base64 length Decode will look at.
        /// </summary>
        const int MaxSize = 128;
        const int MaxEncodedLength = 100000;
        readonly Dictionary<string, string> pngs = new Dictionary<string, string>();
        /// <summary>
        /// Holds, per name, the real time before which Capture returns at once.
        /// </summary>
        readonly Dictionary<string, float> retryAfter = new Dictionary<string, float>();
        /// <summary>
        /// Holds a capture that has seen a source texture and is waiting out its pause or gathering
        /// good frames.
        /// </summary>
        readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        readonly HashSet<string> capturedThisFlight = new HashSet<string>();
        sealed class Pending {
            internal Texture Source;
            internal Kerbal Avatar;
            internal float ReadyReal;
            /// <summary>
            /// ReadyReal and ReadyGame are compared against the real-time clock and the game clock
            /// respectively, and both must have passed before snapshots start.
            /// </summary>
            internal float ReadyGame;
            internal int GoodFrames;
        }

        /// <summary>
        /// Resets only the per-flight state. Stored portraits stay, but every crew member becomes
        /// eligible for capture again.
        /// </summary>
        internal void BeginFlight() {
            capturedThisFlight.Clear();
            retryAfter.Clear();
            pending.Clear();
        }

        internal void Clear() {
            pngs.Clear();
            BeginFlight();
        }

        /// <summary>
        /// Moves a stored portrait and the captured-this-flight mark to the new name. Retry and
        /// pending state are dropped for both names, so any capture in progress under either name
        /// starts over.
        /// </summary>
        internal void Rename(string oldName, string newName) {
            if (pngs.TryGetValue(oldName, out string png)) {
                pngs.Remove(oldName);
                pngs[newName] = png;
            }
            if (capturedThisFlight.Remove(oldName)) capturedThisFlight.Add(newName);
            retryAfter.Remove(oldName);
            retryAfter.Remove(newName);
            pending.Remove(oldName);
            pending.Remove(newName);
        }

        /// <summary>
        /// Returns "" for a name with no stored portrait.
        /// </summary>
        internal string Get(string name) => pngs.TryGetValue(name, out string png) ? png : "";

        internal void Capture(ProtoCrewMember crew) {
            // Leaves at once for a null or unnamed crew member, outside the flight scene, for crew
            // not in Assigned status, or once this flight already produced their portrait.
            if (crew == null || string.IsNullOrEmpty(crew.name)
                    || !HighLogic.LoadedSceneIsFlight
                    || crew.rosterStatus != ProtoCrewMember.RosterStatus.Assigned
                    || capturedThisFlight.Contains(crew.name)) return;
            if (retryAfter.TryGetValue(crew.name, out float retry)
                    && Time.realtimeSinceStartup < retry) return;
            // Throttles attempts to one per 0.2 s of real time per name. This holds even when the
            // attempt below returns early.
            retryAfter[crew.name] = Time.realtimeSinceStartup + 0.2f;
            try {
                var avatar = crew.KerbalRef;
                // An avatar linked to a different crew record is discarded, so it cannot supply
                // another kerbal's texture.
                if (avatar != null && avatar.protoCrewMember != crew) avatar = null;
                RenderTexture gallerySource = null;
                var gallery = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance;
                if (gallery != null && gallery.Portraits != null)
                    foreach (var candidate in gallery.Portraits) {
                        if (candidate == null || candidate.crewPcm != crew) continue;
                        if (avatar == null && candidate.crewMember != null
                                && candidate.crewMember.protoCrewMember == crew)
                            avatar = candidate.crewMember;
                        if (candidate.portrait == null) break;
                        gallerySource = candidate.portrait.texture as RenderTexture;
                        break;
                    }
                // A living avatar cancels any pending capture. Only a DEAD avatar, or no avatar at
                // all, proceeds.
                if (avatar != null && avatar.state != Kerbal.States.DEAD) {
                    pending.Remove(crew.name);
                    return;
                }
                var source = avatar != null && avatar.avatarTexture != null
                    ? avatar.avatarTexture : gallerySource;
                if (source == null || !source.IsCreated()) {
                    pending.Remove(crew.name);
                    return;
                }
                // Starts a new wait when nothing is pending or the source or avatar changed. The
                // pause is max(5, overlay + 1): an overlay of 3 s gives 5 s, an overlay of 6 s
                // gives 7 s, and without an avatar 3 is used, giving 5 s.
                if (!pending.TryGetValue(crew.name, out Pending wait)
                        || wait.Source != source || wait.Avatar != avatar) {
                    float deathPause = Mathf.Max(5f,
                        (avatar != null ? avatar.staticOverlayDuration : 3f) + 1f);
                    pending[crew.name] = new Pending {
                        Source = source,
                        Avatar = avatar,
                        ReadyReal = Time.realtimeSinceStartup + deathPause,
                        ReadyGame = Time.time + deathPause
                    };
                    return;
                }
                // Time.time does not advance while the game is paused, so a paused game also holds
                // the capture back even after the real-time pause has passed.
                if (Time.realtimeSinceStartup < wait.ReadyReal
                        || Time.time < wait.ReadyGame) return;
                // Once the wait is over, snapshot attempts are spaced 0.5 s apart.
                retryAfter[crew.name] = Time.realtimeSinceStartup + 0.5f;
                var png = Snapshot(source);
                // When the first snapshot is empty and the avatar's camera renders into this very
                // texture, renders it once by hand and tries again, then restores the previously
                // active render texture.
                if (string.IsNullOrEmpty(png) && avatar != null
                        && avatar.kerbalCam != null
                        && avatar.kerbalCam.gameObject.activeInHierarchy
                        && avatar.kerbalCam.targetTexture == source) {
                    var previous = RenderTexture.active;
                    try {
                        avatar.kerbalCam.Render();
                        png = Snapshot(source);
                    } finally { RenderTexture.active = previous; }
                }
                // An empty result resets the count, so two usable snapshots in a row are needed,
                // and the second one is the one stored.
                if (string.IsNullOrEmpty(png)) { wait.GoodFrames = 0; return; }
                if (++wait.GoodFrames < 2) return;
                pngs[crew.name] = png;
                capturedThisFlight.Add(crew.name);
                retryAfter.Remove(crew.name);
                pending.Remove(crew.name);
            } catch (Exception ex) {
                // Any exception drops the pending capture and backs off for 2 s before the next
                // attempt.
                pending.Remove(crew.name);
                RegisterToolbar.Log.Warning("[KerbalMemorial] Portrait capture: " + ex.Message);
                retryAfter[crew.name] = Time.realtimeSinceStartup + 2f;
            }
        }

        /// <summary>
        /// Never upscales, and keeps each side at least 2. For example, 256×128 gives scale 0.5 and
        /// 128×64, while 64×64 gives scale 1 and stays 64×64. Returns "" when the image fails the
        /// quality check. The finally block restores the active render texture and frees both
        /// temporaries.
        /// </summary>
        static string Snapshot(Texture source) {
            if (source.width < 2 || source.height < 2) return "";
            if (source is RenderTexture live && !live.IsCreated()) return "";
            float scale = Mathf.Min(1f, (float)MaxSize / Mathf.Max(source.width, source.height));
            int width = Mathf.Max(2, Mathf.RoundToInt(source.width * scale));
            int height = Mathf.Max(2, Mathf.RoundToInt(source.height * scale));
            var previous = RenderTexture.active;
            RenderTexture small = null;
            Texture2D image = null;
            try {
                small = RenderTexture.GetTemporary(
                    width, height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, small);
                RenderTexture.active = small;
                // RGB24 drops alpha, so the encoded PNG carries only color.
                image = new Texture2D(width, height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply(false, false);
                return UsableImage(image) ? Convert.ToBase64String(image.EncodeToPNG()) : "";
            } finally {
                RenderTexture.active = previous;
                if (small != null) RenderTexture.ReleaseTemporary(small);
                if (image != null) UnityEngine.Object.Destroy(image);
            }
        }

        /// <summary>
        /// Clears everything first, so the loaded portraits replace the current ones. A portrait is
        /// kept only if Decode accepts it, and the decoded texture is destroyed right away because
        /// it serves only as a check. A name with invalid base64 skips that child.
        /// </summary>
        internal void Read(ConfigNode node) {
            Clear();
            foreach (var child in node.GetNodes("CREW_PORTRAIT")) {
                try {
                    var name = System.Text.Encoding.UTF8.GetString(
                        Convert.FromBase64String(child.GetValue("name") ?? ""));
                    var png = child.GetValue("png") ?? "";
                    if (name.Length == 0) continue;
                    var texture = Decode(png);
                    if (texture == null) continue;
                    pngs[name] = png;
                    UnityEngine.Object.Destroy(texture);
                } catch (FormatException) { }
            }
        }

        internal void Write(ConfigNode node) {
            node.RemoveNodes("CREW_PORTRAIT");
            foreach (var entry in pngs) {
                var child = node.AddNode("CREW_PORTRAIT");
                child.AddValue("name", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(entry.Key)));
                child.AddValue("png", entry.Value);
            }
        }

        /// <summary>
        /// Reduces each pixel to the sum r + g + b, a value from 0 to 765, before the quality
        /// check.
        /// </summary>
        static bool UsableImage(Texture2D image) {
            var pixels = image.GetPixels32();
            var light = new int[pixels.Length];
            for (int i = 0; i < pixels.Length; ++i)
                light[i] = pixels[i].r + pixels[i].g + pixels[i].b;
            return PortraitQuality.IsUsable(light, image.width, image.height);
        }

        static bool IsValid(string png) => !string.IsNullOrEmpty(png) && png.Length <= MaxEncodedLength;

        /// <summary>
        /// Returns a texture the caller then owns and must destroy, or null. Data that is empty or
        /// longer than MaxEncodedLength, whose fixed leading bytes differ, or whose big-endian
        /// width or height in bytes 16 to 23 is 0 or above MaxSize is rejected before any texture
        /// is created. Apply with true discards the CPU-side pixel copy once the image has passed
        /// the check.
        /// </summary>
        internal static Texture2D Decode(string png) {
            if (!IsValid(png)) return null;
            Texture2D texture = null;
            try {
                var bytes = Convert.FromBase64String(png);
                if (bytes.Length < 24 || bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78
                        || bytes[3] != 71 || bytes[4] != 13 || bytes[5] != 10 || bytes[6] != 26
                        || bytes[7] != 10 || bytes[12] != 73 || bytes[13] != 72 || bytes[14] != 68
                        || bytes[15] != 82) return null;
                uint width = (uint)bytes[16] << 24 | (uint)bytes[17] << 16 | (uint)bytes[18] << 8 | bytes[19];
                uint height = (uint)bytes[20] << 24 | (uint)bytes[21] << 16 | (uint)bytes[22] << 8 | bytes[23];
                if (width == 0 || height == 0 || width > MaxSize || height > MaxSize) return null;
                texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (texture.LoadImage(bytes, false) && UsableImage(texture)) {
                    texture.Apply(false, true);
                    return texture;
                }
            } catch (Exception ex) { RegisterToolbar.Log.Warning("[KerbalMemorial] Portrait decode: " + ex.Message); }
            if (texture != null) UnityEngine.Object.Destroy(texture);
            return null;
        }
    }

    internal static class PortraitQuality {
        /// <summary>
        /// Requires a brightness range of at least 24 and a variance of at least 16. It then
        /// divides the mean squared difference between horizontal, and between vertical, neighbours
        /// by the variance. The 2×2 rows [0,100],[0,100] have variance 2500, a horizontal ratio of
        /// 10000/2500 = 4 and a vertical ratio of 0. Because 4 exceeds 2.7, that image is rejected;
        /// both ratios above 1.45 also reject.
        /// </summary>
        internal static bool IsUsable(int[] light, int width, int height) {
            if (light == null || width < 2 || height < 2
                    || light.Length != width * height) return false;
            int minimum = 765, maximum = 0;
            double sum = 0, sumSquared = 0, horizontal = 0, vertical = 0;
            for (int y = 0; y < height; ++y) for (int x = 0; x < width; ++x) {
                int index = y * width + x, value = light[index];
                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
                sum += value;
                sumSquared += (double)value * value;
                if (x > 0) {
                    double delta = value - light[index - 1];
                    horizontal += delta * delta;
                }
                if (y > 0) {
                    double delta = value - light[index - width];
                    vertical += delta * delta;
                }
            }
            double mean = sum / light.Length;
            double variance = sumSquared / light.Length - mean * mean;
            if (maximum - minimum < 24 || variance < 16) return false;
            double horizontalRatio = horizontal / ((width - 1) * height) / variance;
            double verticalRatio = vertical / (width * (height - 1)) / variance;
            if (horizontalRatio > 1.45 && verticalRatio > 1.45) return false;
            if (Math.Max(horizontalRatio, verticalRatio) > 2.7) return false;
            return true;
        }
    }
}
