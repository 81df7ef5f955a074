// Stand-in for the toolbar wrapper mod: buttons are registered and kept in a list the host can
// read and press; SetTrue and SetFalse change the button's state.
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace ToolbarControl_NS
{
    public class ToolbarControl : MonoBehaviour
    {
        public static readonly List<string> RegisteredMods = new List<string>();
        /// <summary>The buttons currently on the toolbars.</summary>
        public static readonly List<ToolbarControl> Buttons = new List<ToolbarControl>();
        private Callback onTrue, onFalse;
        public string ToolTip { get; private set; }
        public Texture2D Icon { get; private set; }
        public bool Enabled { get; private set; }

        public static bool RegisterMod(string nameSpace, string displayName, bool useBlizzy, bool useStock, bool noneAllowed)
        {
            if (!RegisteredMods.Contains(nameSpace)) RegisteredMods.Add(nameSpace);
            return true;
        }
        public void AddToAllToolbars(Callback onTrue, Callback onFalse, ApplicationLauncher.AppScenes visibleInScenes, string nameSpace, string toolbarId,
            string largeToolbarIcon, string smallToolbarIcon, string toolTip)
        {
            this.onTrue = onTrue; this.onFalse = onFalse; ToolTip = toolTip;
            Icon = GameDatabase.Instance.GetTexture(largeToolbarIcon, false);
            if (Icon == null) Debug.LogWarning("[ToolbarControl] Icon not found: " + largeToolbarIcon);
            if (!Buttons.Contains(this)) Buttons.Add(this);
        }
        /// <summary>A click toggles the button and calls the matching callback.</summary>
        public void Click() { if (Enabled) SetFalse(true); else SetTrue(true); }
        public void SetTrue(bool makeCall) { Enabled = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall) { Enabled = false; if (makeCall) onFalse?.Invoke(); }
        public void OnDestroy() => Buttons.Remove(this);
    }
}
