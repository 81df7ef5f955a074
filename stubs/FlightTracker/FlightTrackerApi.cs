// Stand-in for the flight-tracker mod's API: it counts each crew member's completed flights and
// mission time from the launch and recovery events it hears, and the world firsts the host records.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FlightTracker
{
    /// <summary>
    /// Each crew member's name keys every dictionary, and a launch stamps the universal time for
    /// each crew member aboard. A later recovery counts a flight only for names that still hold a
    /// stamp. It then adds the elapsed time, drops the stamp and fires OnFlightTrackerUpdated.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class FlightTrackerApi : MonoBehaviour
    {
        public static FlightTrackerApi Instance;
        public static EventData<ProtoCrewMember> OnFlightTrackerUpdated = new();
        private readonly Dictionary<string, double> launched = new Dictionary<string, double>();
        private readonly Dictionary<string, int> flights = new Dictionary<string, int>();
        private readonly Dictionary<string, double> missionSeconds = new Dictionary<string, double>();
        private readonly Dictionary<string, int> worldFirsts = new Dictionary<string, int>();

        private void Awake()
        {
            Instance = this;
            GameEvents.onLaunch.Add(Launched);
            GameEvents.onVesselRecovered.Add(Recovered);
        }
        private void OnDestroy()
        {
            GameEvents.onLaunch.Remove(Launched);
            GameEvents.onVesselRecovered.Remove(Recovered);
            if (Instance == this) Instance = null;
        }
        private void Launched(EventReport report)
        {
            if (report?.origin?.vessel == null) return;
            foreach (ProtoCrewMember crew in report.origin.vessel.GetVesselCrew()) launched[crew.name] = Planetarium.GetUniversalTime();
        }
        private void Recovered(ProtoVessel vessel, bool quick)
        {
            foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
            {
                if (!launched.TryGetValue(crew.name, out double start)) continue;
                launched.Remove(crew.name);
                flights[crew.name] = GetNumberOfFlights(crew.name) + 1;
                missionSeconds[crew.name] = GetRecordedMissionTimeSeconds(crew.name) + Planetarium.GetUniversalTime() - start;
                OnFlightTrackerUpdated.Fire(crew);
            }
        }
        /// <summary>Records a world first achieved by the crew member.</summary>
        public void RecordWorldFirst(string kerbalName) => worldFirsts[kerbalName] = GetNumberOfWorldFirsts(kerbalName) + 1;
        public string ConvertUtToString(double time) => Math.Floor(time / 3600).ToString("0");
        public int GetNumberOfFlights(string kerbalName) => flights.TryGetValue(kerbalName, out int n) ? n : 0;
        public double GetRecordedMissionTimeSeconds(string kerbalName) => missionSeconds.TryGetValue(kerbalName, out double s) ? s : 0;
        public double GetRecordedMissionTimeHours(string kerbalName) => GetRecordedMissionTimeSeconds(kerbalName) / 3600;
        public double GetLaunchTime(string kerbalName) => launched.TryGetValue(kerbalName, out double t) ? t : 0;
        public int GetNumberOfWorldFirsts(string kerbalName) => worldFirsts.TryGetValue(kerbalName, out int n) ? n : 0;
        public double VesselRealMet(Vessel vessel) => vessel == null ? 0 : vessel.missionTime;
        public double VesselRealMet(Guid vesselId) => VesselRealMet(FlightGlobals.Vessels.FirstOrDefault(v => v != null && v.id == vesselId));
    }
}
