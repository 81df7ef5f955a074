/*
 * Draws an optional FlightTracker summary for one kerbal through a label/value callback supplied
 * by the caller. The values are read from FlightTrackerWrapper only during the Layout event and
 * cached in fields. The Repaint pass that follows then draws exactly the fields that Layout
 * measured. Nothing is drawn when the name is empty or FlightTracker is unavailable.
 */
using System;
using UnityEngine;

namespace KerbalMemorial
{
    /// <summary>Optional FlightTracker summary without turning the wall into a second archive UI.</summary>
    internal sealed class FlightTrackerDetails
    {
        private bool available;
        private int flights;
        private int worldFirsts;
        private string missionTime;

        internal void Draw(string kerbalName, Action<string, string> field)
        {
            // Refreshing only on Layout keeps the set of controls the same between Layout and
            // Repaint. Without this, IMGUI would report a layout mismatch.
            if (Event.current.type == EventType.Layout)
            {
                available = !string.IsNullOrEmpty(kerbalName) && FlightTrackerWrapper.IsAvailable;
                if (available)
                {
                    flights = FlightTrackerWrapper.GetNumberOfFlights(kerbalName);
                    double seconds = FlightTrackerWrapper.GetRecordedMissionTimeSeconds(kerbalName);
                    missionTime = Ledger.FormatRecordedMissionTime(seconds, KSPUtil.dateTimeFormatter.Day);
                    worldFirsts = FlightTrackerWrapper.GetNumberOfWorldFirsts(kerbalName);
                }
            }

            if (!available)
                return;

            field("Number of completed flights", flights.ToString());
            field("Recorded Mission Time (completed)", missionTime);
            // The world-firsts row appears only when the count is positive.
            if (worldFirsts > 0)
                field("Number of World Firsts", worldFirsts.ToString());
        }
    }
}
