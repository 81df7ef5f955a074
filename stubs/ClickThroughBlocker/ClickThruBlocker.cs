// Stand-in for the click-through blocker mod: its windows hand on to Unity's GUI windows.
using UnityEngine;

namespace ClickThroughFix
{
    public static class ClickThruBlocker
    {
        public static Rect GUILayoutWindow(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) =>
            GUILayout.Window(id, screenRect, func, text, options);
        public static Rect GUIWindow(int id, Rect clientRect, GUI.WindowFunction func, string text) => GUI.Window(id, clientRect, func, text);
    }
}
