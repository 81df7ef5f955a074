using System; using System.Collections.Generic; using System.Xml.Serialization; using UnityEngine;
namespace KerbalMemorial {
	public sealed class Casualty {
		/// <summary>
		/// Copies made by Copy keep the same Id.
		/// </summary>
		public string Id = Guid.NewGuid().ToString("N"), Name = "", OriginalName = "";
		public string Trait = "", Gender = "", CrewType = "", Level = "";
		public string Status = "Missing", Cause = "Unknown", Confidence = "Unknown";
		public string Source = "", Notes = "", History = "", PortraitPng = "", Inscription = "";
		/// <summary>
		/// -1 means not recorded. CrewMissionTimes.Valid rejects negative values.
		/// </summary>
		public double UT = -1, DeathUT = -1, ReturnUT = -1, MissionStartUT = -1, MissionElapsedTime = -1;
		/// <summary>True when the mission start was derived from the vessel's mission time rather than observed at launch.</summary>
		public bool MissionTimeEstimated;
		public bool ReportedKilled;
		public bool Imported, ExternalCause, InscriptionForMissing, InscriptionFromMissingPool;
		// UT is KSP universal time. For a closed record, ReturnUT marks the
		// crew member's return.
		/// <summary>True once a recovery/return event has been observed for this crew member.</summary>
		public bool Closed { get { return ReturnUT >= 0; } }
		/// <summary>True when the record currently represents a death, reported or inferred.</summary>
		public bool Fatal { get { return ReportedKilled || Status == "Dead"; } }
		/// <summary>Human-readable archive result for historical records.</summary>
		public string DisplayStatus { get { return Closed ? (Fatal ? "Respawned" : "Returned") : (Status == "Missing" && ReportedKilled ? "Killed / MIA" : Status); } }
		public Context Location;
		/// <summary>
		/// The clone is shallow apart from Location. The copy gets its own Context, so changes to
		/// one record's location do not reach the other.
		/// </summary>
		public Casualty Copy() { Casualty c = (Casualty)MemberwiseClone(); c.Location = Location == null ? null : Location.Copy(); return c; }
	}
	public sealed class Context {
		public string Vessel = "", VesselId = "", Part = "", PartTitle = "", PartId = "", Body = "", Situation = "", EVA = "";
		public string Quality = "";
		public double EvaDepartureUT = -1;
		internal double ObservedRealtime = -1;
		public double UT = -1;
		/// <summary>
		/// NaN marks a reading that was not taken, as distinct from zero.
		/// </summary>
		public double Latitude = double.NaN, Longitude = double.NaN, Altitude = double.NaN, Speed = double.NaN, Gee = double.NaN, MET = double.NaN;
		public Context Copy() { return (Context)MemberwiseClone(); }
	}
}
