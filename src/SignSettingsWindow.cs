/*
 * Provides an in-game editor for the width, height above floor and mounting of the indoor accident
 * sign in the VAB and the SPH. Open loads each facility's saved layout, snaps the numbers into the
 * slider ranges and places the window under the parent rect. OnGUI must then be called each GUI
 * frame, and it draws only while IsOpen is set. Each changed slider or mounting choice is saved at
 * once through SignSettings. The local field changes only when that save succeeds, and a failed
 * save leaves its exception message on screen.
 */
using System;
using ClickThroughFix;
using UnityEngine;

namespace KerbalMemorial
{
    /// <summary>Lightweight in-game editor for the indoor accident sign values.</summary>
    internal sealed class SignSettingsWindow
    {
        /// <summary>
        /// Starting position and size; OnGUI recomputes the width and keeps the window on screen
        /// every frame.
        /// </summary>
        private Rect rect = new Rect(160, 130, 410, 335);
        private float vabWidth, vabHeight, sphWidth, sphHeight;
        private bool vabPosts, sphPosts;
        private string message = "";
        /// <summary>
        /// These bounds drive both the sliders and Snap, so loaded and edited values share one
        /// range.
        /// </summary>
        private const float MinWidth = 1f, MaxWidth = 5f, MinHeight = 0.1f, MaxHeight = 10f;
        private GUIStyle wrap;

        internal bool IsOpen { get; private set; }

        internal void Open(Rect parent)
        {
            if (IsOpen) return;
            var vab = EditorAccidentSign.SignLayout.Load(EditorFacility.VAB);
            var sph = EditorAccidentSign.SignLayout.Load(EditorFacility.SPH);
            vabWidth = Snap(vab.WidthMeters, MinWidth, MaxWidth);
            vabHeight = Snap(vab.HeightAboveFloor, MinHeight, MaxHeight);
            sphWidth = Snap(sph.WidthMeters, MinWidth, MaxWidth);
            sphHeight = Snap(sph.HeightAboveFloor, MinHeight, MaxHeight);
            vabPosts = vab.PostMounted; sphPosts = sph.PostMounted;
            // Centres the window horizontally over the parent and places it 35 pixels below the
            // parent's top.
            rect.x = parent.x + (parent.width - rect.width) / 2f; rect.y = parent.y + 35f;
            message = ""; IsOpen = true;
        }

        internal void Close() { IsOpen = false; }

        internal void OnGUI(int id)
        {
            if (!IsOpen) return;
            // Built lazily here because Unity's GUI.skin is only usable during OnGUI.
            if (wrap == null) wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            rect.width = Mathf.Min(410f, Screen.width);
            // Mathf.Max keeps the clamp range valid when the screen is narrower than the window,
            // pinning it at 0.
            rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, Screen.width - rect.width));
            rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, Screen.height - rect.height));
            // The returned rect is stored back so dragging the window persists between frames.
            rect = ClickThruBlocker.GUILayoutWindow(id, rect, Draw,
                "Indoor Accident Sign Settings", GUILayout.Width(rect.width));
        }

        private void Draw(int id)
        {
            GUILayout.Label("Vehicle Assembly Building (VAB)");
            Slider("Width", ref vabWidth, MinWidth, MaxWidth, EditorFacility.VAB, true);
            Slider("Height above floor", ref vabHeight, MinHeight, MaxHeight, EditorFacility.VAB, false);
            Mount(ref vabPosts, EditorFacility.VAB);
            GUILayout.Space(8f);
            GUILayout.Label("Spaceplane Hangar (SPH)");
            Slider("Width", ref sphWidth, MinWidth, MaxWidth, EditorFacility.SPH, true);
            Slider("Height above floor", ref sphHeight, MinHeight, MaxHeight, EditorFacility.SPH, false);
            Mount(ref sphPosts, EditorFacility.SPH);
            GUILayout.Space(8f);
            GUILayout.Label("Width: 1.0-5.0 m. Height: 0.1-10.0 m to the bottom edge of the sign.", wrap);
            GUILayout.Label(string.IsNullOrEmpty(message) ? "Changes apply and save immediately." : message, wrap);
            using (new GUILayout.HorizontalScope()) { GUILayout.FlexibleSpace();
                if (GUILayout.Button("Close", GUILayout.Width(100f))) Close(); GUILayout.FlexibleSpace(); }
            GUI.DragWindow();
        }

        private void Mount(ref bool postMounted, EditorFacility facility)
        {
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label("Mounting", GUILayout.Width(145f));
                // Index 0 means Wall and index 1 means Posts.
                int choice = GUILayout.SelectionGrid(postMounted ? 1 : 0, new[] { "Wall", "Posts" }, 2);
                bool next = choice == 1;
                // Nothing is saved unless the choice actually changed.
                if (next == postMounted) return;
                try
                {
                    SignSettings.SaveMount(facility, next);
                    // Assigned only after a successful save, so a failure keeps showing the old
                    // choice.
                    postMounted = next;
                    message = "";
                }
                catch (Exception ex) { message = "Save failed: " + ex.Message; }
            }
        }

        private void Slider(string label, ref float value, float min, float max, EditorFacility facility, bool isWidth)
        {
            using (new GUILayout.HorizontalScope())
            {
                GUILayout.Label(label, GUILayout.Width(145f));
                // Slider output is rounded to one decimal, for example 2.34 becomes 23.4, then 23,
                // then 2.3, so saves fire only on 0.1 steps.
                float next = Snap(GUILayout.HorizontalSlider(value, min, max, GUILayout.ExpandWidth(true)), min, max);
                if (next != value)
                {
                    try { SignSettings.SaveValue(facility, isWidth, next); value = next; message = ""; }
                    catch (Exception ex) { message = "Save failed: " + ex.Message; }
                }
                GUILayout.Label(SignSettings.Format(value) + " m", GUILayout.Width(64f));
            }
        }

        private static float Snap(float value, float min, float max)
        {
            // Non-finite input, such as a corrupt saved layout, falls back to the minimum.
            if (float.IsNaN(value) || float.IsInfinity(value)) return min;
            // The inner clamp bounds the input, for example 0.04 becomes 0.1, before rounding to
            // tenths.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(value, min, max) * 10f) / 10f, min, max);
        }
    }
}
