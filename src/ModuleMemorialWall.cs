/*
 * A part module that shows one page of fatality records on the wall's plaques. OnStart builds the
 * plaque renderer once, and Update limits Refresh to one call per real-time second, skipping it
 * while KrashIntegration reports a simulation. Refresh reads CasualtyTracker and clamps the
 * persisted page to the current page count. It then updates the page buttons and label, and passes
 * the page and the variant flag to MemorialPlaqueRenderer. An exception during a refresh clears
 * the plaques and stops all further refreshes on this part.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalMemorial
{
    /// <summary>
    /// Part module for the physical memorial wall. A plaque set is assigned a
    /// page of fatality records, refreshed about once a second.
    /// </summary>
    public sealed class ModuleMemorialWall : PartModule
    {
        private const string Prefix = "[KerbalMemorial] Wall part: ";

        /// <summary>
        /// This field is saved with the vessel or craft. Because the number of records can shrink,
        /// each Refresh re-clamps it.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int memorialPage;

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Memorial page")]
        public string pageDisplay = "Waiting for records";

        private MemorialPlaqueRenderer plaques;
        private ModulePartVariants variants;
        /// <summary>
        /// Starts at 1, so NextPage cannot move past page 0 until the first Refresh computes the
        /// real count.
        /// </summary>
        private int pageCount = 1;
        private bool started;
        private bool failed;
        /// <summary>
        /// A real-time deadline for the next refresh. Setting it to 0 makes the next Update refresh
        /// at once, so page button presses show immediately.
        /// </summary>
        private float nextRefresh;

        public override void OnStart(PartModule.StartState state)
        {
            base.OnStart(state);
            if (!(HighLogic.LoadedSceneIsEditor || HighLogic.LoadedSceneIsFlight) || part == null) return;
            // Stops a second renderer from being built if OnStart runs again.
            if (started) return;
            started = true;
            variants = part.FindModuleImplementing<ModulePartVariants>();
            plaques = new MemorialPlaqueRenderer(name => part.FindModelTransform(name), MemorialPlaqueRenderer.Capacity);
            SetPageControls();
            nextRefresh = 0;
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Previous memorial page")]
        public void PreviousPage()
        {
            memorialPage = Math.Max(0, memorialPage - 1);
            nextRefresh = 0;
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Next memorial page")]
        public void NextPage()
        {
            // With pageCount 3 and page 2, Min(2, 3) keeps the page at 2, and with a single page
            // the page stays 0.
            memorialPage = Math.Min(pageCount - 1, memorialPage + 1);
            nextRefresh = 0;
        }

        private void SetPageControls()
        {
            Events["PreviousPage"].guiActive = memorialPage > 0;
            Events["PreviousPage"].guiActiveEditor = memorialPage > 0;
            Events["NextPage"].guiActive = memorialPage + 1 < pageCount;
            Events["NextPage"].guiActiveEditor = memorialPage + 1 < pageCount;
        }

        private void Update()
        {
            if (!started || failed || part == null || Time.realtimeSinceStartup < nextRefresh) return;
            // The deadline is set before the simulation check, so a running simulation is also
            // polled only once a second.
            nextRefresh = Time.realtimeSinceStartup + 1f;
            if (KrashIntegration.IsSimulationActive) return;

            try { Refresh(); }
            catch (Exception exception)
            {
                plaques.ClearSlots();
                // Latches the module off, so the warning is logged once instead of every second.
                failed = true;
                Events["PreviousPage"].guiActive = false;
                Events["PreviousPage"].guiActiveEditor = false;
                Events["NextPage"].guiActive = false;
                Events["NextPage"].guiActiveEditor = false;
                pageDisplay = "Plaques unavailable";
                RegisterToolbar.Log.Warning(Prefix + exception);
            }
        }

        private void Refresh()
        {
            CasualtyTracker tracker = CasualtyTracker.Instance;
            if (tracker == null || !tracker.IsReady)
            {
                plaques.ClearSlots();
                Events["PreviousPage"].guiActive = false;
                Events["PreviousPage"].guiActiveEditor = false;
                Events["NextPage"].guiActive = false;
                Events["NextPage"].guiActiveEditor = false;
                pageDisplay = "Waiting for records";
                return;
            }

            List<Casualty> fatalities = Ledger.WallFatalities(tracker.VisibleRecords(false));
            pageCount = Ledger.WallPageCount(fatalities.Count);
            // For example, if the saved page is 4 and the ledger now gives pageCount 2, this
            // yields page 1. The outer Max keeps the page at 0 even if the count were 0.
            memorialPage = Math.Max(0, Math.Min(pageCount - 1, memorialPage));
            SetPageControls();
            pageDisplay = (memorialPage + 1) + " / " + pageCount + " (" + fatalities.Count + " fatalities)";
            // The variant name is compared case-insensitively, and a missing variants module
            // counts as the standard wall.
            bool alternateWall = variants != null && variants.SelectedVariant != null &&
                string.Equals(variants.SelectedVariant.Name, "Alternate", StringComparison.OrdinalIgnoreCase);
            plaques.Refresh(fatalities, memorialPage, alternateWall);
        }

        public void OnDestroy()
        {
            // plaques stays null when OnStart returned early outside the editor and flight scenes.
            if (plaques != null) plaques.Dispose();
        }
    }
}
