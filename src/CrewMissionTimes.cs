using System;
using System.Collections.Generic;

namespace KerbalMemorial {
	// Tracks each crew member's mission start so a death can record its
	// mission-elapsed time. Estimated is true when the start was derived
	// from the vessel's mission time.
	public sealed class CrewMissionTimes {
		public static bool Valid(double value) { return value >= 0 && !double.IsInfinity(value); }
		public sealed class Entry { public double StartUT; public bool Estimated; }
		public readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
		public void Observe(string name, double now, double vesselMET, bool launched = false) {
			// Never rebase a mission that is already tracked.
			if (string.IsNullOrEmpty(name) || !Valid(now) || Entries.ContainsKey(name)) return;
			// Without a launch, the start is taken from the vessel's mission time. With now 5000
			// and MET 1200 the start is 3800, marked Estimated. MET above now would give a
			// negative start.
			if (!launched && (!Valid(vesselMET) || vesselMET > now)) return;
			Entries[name] = new Entry{ StartUT = launched ? now : now-vesselMET, Estimated = !launched };
		}
		public void End(string name) { if(!string.IsNullOrEmpty(name)) Entries.Remove(name); }
		/// <summary>
		/// A missing oldName does nothing. An existing newName entry is overwritten.
		/// </summary>
		public void Rename(string oldName, string newName) { if (!string.IsNullOrEmpty(newName) && Entries.TryGetValue(oldName, out Entry entry)) { Entries.Remove(oldName); Entries[newName] = entry; } }
		public bool Finish(Casualty record) {
			// A record that already has a mission time is skipped, so a death is finished only
			// once.
			if (record == null || !record.Fatal || !Valid(record.DeathUT) || Valid(record.MissionElapsedTime)) return false;
			Entry entry; if (!Entries.TryGetValue(record.Name, out entry) || !Valid(entry.StartUT) || entry.StartUT > record.DeathUT) return false;
			// With start 3800 and death 4100 the elapsed time is 300. The entry is then dropped.
			record.MissionStartUT=entry.StartUT; record.MissionElapsedTime=record.DeathUT-entry.StartUT; record.MissionTimeEstimated=entry.Estimated; End(record.Name); return true;
		}
	}
}
