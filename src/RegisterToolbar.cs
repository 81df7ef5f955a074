/*
 * Runs once when the main menu first loads: it registers the mod with the toolbar controller and
 * creates the shared log at error level.
 */
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalMemorial
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class RegisterToolbar : MonoBehaviour
    {
        public static KSP_Log.Log Log;

        public void Start()
        {
            ToolbarControl_NS.ToolbarControl.RegisterMod("KerbalMemorial", "Kerbal Memorial", false, true, true);
            Log = new KSP_Log.Log("KerbalMemorial", KSP_Log.Log.LEVEL.ERROR);
        }
    }
}
