/*
 * Stores casualty records, per-crew mission start times and inscription cycles in ConfigNode
 * trees, keeps a casualty archive file in the save's folder, and exports casualties to CSV.
 * Casualty fields are copied by reflection over public instance fields. Doubles use round-trip
 * invariant formatting, strings are base64 of their UTF-8 bytes, bools use ToString, and a Context
 * field becomes a nested LOCATION node; other field types are skipped. SaveArchive writes records
 * and cycles under a KERBAL_MEMORIAL node marked format 1, and LoadArchive reads them back through
 * ReadArchive, which also uses Read and ReadCycles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace KerbalMemorial {
    internal static class Persistence {
        /// <summary>
        /// Recurses into a non-null Context as a child LOCATION node; a null Context writes
        /// nothing, so reading leaves that field as it was. A null string is written as the
        /// encoding of "", so it reads back as "" rather than null. Base64 keeps every stored
        /// string to base64 characters whatever the text holds.
        /// </summary>
        static void WriteFields(object obj, ConfigNode node) {
            foreach (var field in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) {
                var value = field.GetValue(obj);
                if (field.FieldType == typeof(Context)) {
                    if (value != null) { var locNode = node.AddNode("LOCATION"); WriteFields(value, locNode); }
                } else if (field.FieldType == typeof(double))
                    node.AddValue(field.Name, ((double)value).ToString("R", CultureInfo.InvariantCulture));
                else if (field.FieldType == typeof(string))
                    node.AddValue(field.Name, Convert.ToBase64String(Encoding.UTF8.GetBytes((string)value ?? "")));
                else if (field.FieldType == typeof(bool))
                    node.AddValue(field.Name, value.ToString());
            }
        }
        /// <summary>
        /// A field whose value is absent or does not parse keeps whatever the object already held,
        /// because each branch sets the field only on success. A string with invalid base64 is also
        /// left unchanged. Doubles parse with the same invariant culture that WriteFields uses.
        /// </summary>
        static void ReadFields(object obj, ConfigNode node) {
            foreach (var field in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) {
                var raw = node.GetValue(field.Name);
                if (field.FieldType == typeof(Context)) {
                    var locNode = node.GetNode("LOCATION");
                    if (locNode != null) { var context = new Context(); ReadFields(context, locNode); field.SetValue(obj, context); }
                } else if (raw != null && field.FieldType == typeof(string)) {
                    try { field.SetValue(obj, Encoding.UTF8.GetString(Convert.FromBase64String(raw))); } catch (FormatException) { }
                } else if (field.FieldType == typeof(double) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    field.SetValue(obj, d);
                else if (field.FieldType == typeof(bool) && bool.TryParse(raw, out bool b))
                    field.SetValue(obj, b);
            }
        }
        internal static void Write(ConfigNode node, IEnumerable<Casualty> records) {
            // Existing CASUALTY children are removed first, so writing twice to the same node
            // replaces the records instead of appending duplicates.
            node.RemoveNodes("CASUALTY");
            foreach (var casualty in records) WriteFields(casualty, node.AddNode("CASUALTY"));
        }
        internal static List<Casualty> Read(ConfigNode node) {
            var result = new List<Casualty>();
            if (node == null) return result;
            var ids = new HashSet<string>();
            foreach (var child in node.GetNodes("CASUALTY")) {
                // Id is preset to "" so a node with no Id value still reaches the length check
                // below and is skipped.
                var casualty = new Casualty { Id = "" };
                ReadFields(casualty, child);
                // HashSet.Add returns false for an Id already seen, so the first record with a
                // given Id is kept and later ones are dropped.
                if (casualty.Id.Length == 0 || casualty.Name.Length == 0 || !ids.Add(casualty.Id)) continue;
                result.Add(casualty);
            }
            return result;
        }
        /// <summary>
        /// Rebuilds the entries from scratch. A child without a name, with an unparseable startUT,
        /// or with a start time CrewMissionTimes.Valid rejects is skipped. A missing or bad
        /// "estimated" value leaves the flag false, and a repeated name overwrites the earlier
        /// entry.
        /// </summary>
        internal static void ReadMissions(ConfigNode node, CrewMissionTimes missions) {
            missions.Entries.Clear();
            foreach (var child in node.GetNodes("CREW_MISSION")) {
                var name = child.GetValue("name");
                if (string.IsNullOrEmpty(name)
                    || !double.TryParse(child.GetValue("startUT"),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out double startUT)
                    || !CrewMissionTimes.Valid(startUT)) continue;
                bool.TryParse(child.GetValue("estimated"), out bool estimated);
                missions.Entries[name] = new CrewMissionTimes.Entry {
                    StartUT = startUT, Estimated = estimated
                };
            }
        }
        internal static void WriteMissions(ConfigNode node, CrewMissionTimes missions) {
            node.RemoveNodes("CREW_MISSION");
            // Ordinal ordering by name makes the written order independent of the dictionary's
            // enumeration order.
            foreach (var entry in missions.Entries.OrderBy(p => p.Key, StringComparer.Ordinal)) {
                var child = node.AddNode("CREW_MISSION");
                child.AddValue("name", entry.Key);
                child.AddValue("startUT", entry.Value.StartUT.ToString("R", CultureInfo.InvariantCulture));
                child.AddValue("estimated", entry.Value.Estimated.ToString());
            }
        }
        internal static void WriteCycles(ConfigNode node, InscriptionCycles cycles) {
            node.RemoveNodes("INSCRIPTION_CYCLE");
            // Visits the deceased cycle and then the missing cycle, so a Deceased node is written
            // before a Missing node. A cycle that is not Initialized gets no node at all.
            foreach (var missing in new[] { false, true }) {
                var cycle = cycles.For(missing);
                if (!cycle.Initialized) continue;
                var child = node.AddNode("INSCRIPTION_CYCLE");
                child.AddValue("status", missing ? "Missing" : "Deceased");
                foreach (var name in cycle.Used.OrderBy(m => m, StringComparer.Ordinal)) {
                    child.AddValue("used", Convert.ToBase64String(Encoding.UTF8.GetBytes(name)));
                }
            }
        }
        /// <summary>
        /// A child whose status is neither "Missing" nor "Deceased" is ignored. A used name with
        /// invalid base64 is dropped on its own, without discarding the rest of that cycle.
        /// </summary>
        internal static InscriptionCycles ReadCycles(ConfigNode node) {
            var result = new InscriptionCycles();
            foreach (var child in node.GetNodes("INSCRIPTION_CYCLE")) {
                var status = child.GetValue("status");
                if (status != "Missing" && status != "Deceased") continue;
                var used = new List<string>();
                foreach (var encoded in child.GetValues("used")) {
                    try { used.Add(Encoding.UTF8.GetString(Convert.FromBase64String(encoded))); }
                    catch (FormatException) { }
                }
                result.For(status == "Missing").Restore(used);
            }
            return result;
        }
        /// <summary>
        /// Resolved on each access from HighLogic.SaveFolder, so the path follows whichever save is
        /// loaded at the time of the call.
        /// </summary>
        internal static string DirectoryPath =>
            Path.Combine(KSPUtil.ApplicationRootPath, "saves", HighLogic.SaveFolder, "KerbalMemorial");
        internal static string ArchivePath => Path.Combine(DirectoryPath, "Casualties.cfg");
        /// <summary>
        /// When neither the archive nor its .bak exists, returns an empty list and fresh cycles
        /// without reading anything. Any exception from reading the primary file switches to the
        /// backup, and an exception from the backup propagates to the caller.
        /// </summary>
        internal static List<Casualty> LoadArchive(out InscriptionCycles cycles) {
            if (!File.Exists(ArchivePath) && !File.Exists(ArchivePath + ".bak")) {
                cycles = new InscriptionCycles();
                return new List<Casualty>();
            }
            try { return ReadArchive(ArchivePath, out cycles); }
            catch { return ReadArchive(ArchivePath + ".bak", out cycles); }
        }
        static List<Casualty> ReadArchive(string path, out InscriptionCycles cycles) {
            var root = ConfigNode.Load(path);
            // Accepts values wrapped in a KERBAL_MEMORIAL node or placed directly at the root. In
            // both cases the format value must be exactly "1".
            var node = root == null ? null : (root.GetNode("KERBAL_MEMORIAL") ?? root);
            if (node == null || node.GetValue("format") != "1") throw new IOException("Invalid archive: " + path);
            cycles = ReadCycles(node);
            return Read(node);
        }
        /// <summary>
        /// Saves to a .tmp file first. File.Replace then swaps it in and moves the previous archive
        /// to .bak, so a failure while saving leaves the existing archive in place. On the first
        /// save there is nothing to replace, so the temp file is simply moved.
        /// </summary>
        internal static void SaveArchive(IEnumerable<Casualty> records, InscriptionCycles cycles) {
            Directory.CreateDirectory(DirectoryPath);
            var root = new ConfigNode();
            var node = root.AddNode("KERBAL_MEMORIAL");
            node.AddValue("format", "1");
            Write(node, records);
            WriteCycles(node, cycles);
            var path = ArchivePath;
            var temp = path + ".tmp";
            root.Save(temp);
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }
        internal static string Export(IEnumerable<Casualty> records, HashSet<string> live) {
            Directory.CreateDirectory(DirectoryPath);
            // The local-time stamp goes down to milliseconds, so exports made in different
            // milliseconds get distinct file names.
            var path = Path.Combine(DirectoryPath,
                "Casualties-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".csv");
            // The header order must match the order of the value array built below, position for
            // position, because each row is joined without naming its columns.
            var lines = new List<string> { "Name,OriginalName,Profession,Gender,Type,Level,Status,Fatal,UT,DeathUT,ReturnUT,Timeline,Vessel,VesselID,Part,Body,Situation,EVA,Latitude,Longitude,Altitude_m,Speed_m_s,G,MET_s,ContextUT,ContextQuality,Cause,Confidence,Source,Notes,History,ID,Inscription,MissionStartUT,MissionElapsedTime_s,MissionTimeEstimated" };
            foreach (var record in records) {
                // A record without a Location uses an empty Context, so the location columns come
                // from that object's defaults instead of throwing.
                var l = record.Location ?? new Context();
                // Timeline is "Current" when the record's Id is in the live set and "Archived"
                // otherwise. Every cell passes through Ledger.Csv before the cells are joined with
                // commas.
                lines.Add(string.Join(",", new[] { record.Name, record.OriginalName, record.Trait, record.Gender, record.CrewType, record.Level, record.DisplayStatus, record.Fatal.ToString(), TimeValue(record.UT), TimeValue(record.DeathUT), TimeValue(record.ReturnUT), live.Contains(record.Id) ? "Current" : "Archived",
                    l.Vessel, l.VesselId, l.PartTitle, l.Body, l.Situation, l.EVA, Ledger.Number(l.Latitude), Ledger.Number(l.Longitude), Ledger.Number(l.Altitude), Ledger.Number(l.Speed), Ledger.Number(l.Gee), Ledger.Number(l.MET), TimeValue(l.UT), l.Quality, record.Cause, record.Confidence, record.Source, record.Notes, record.History, record.Id,
                    record.Inscription, TimeValue(record.MissionStartUT), TimeValue(record.MissionElapsedTime),
                    CrewMissionTimes.Valid(record.MissionElapsedTime)
                        ? record.MissionTimeEstimated.ToString() : "" }.Select(Ledger.Csv)));
            }
            // Writes UTF-8 with a byte-order mark because of the true argument to UTF8Encoding.
            File.WriteAllLines(path, lines, new UTF8Encoding(true));
            return path;
        }
        /// <summary>
        /// Negative times become empty cells. For example, -1 gives "" and 0 gives
        /// Ledger.Number(0).
        /// </summary>
        static string TimeValue(double n) => n < 0d ? "" : Ledger.Number(n);
    }
}
