/*
 * Checks how Persistence maps records, crew mission starts, inscription cycles and the archive
 * onto ConfigNode trees and files. Reads skip entries that are bad, empty or duplicated instead of
 * failing. The archive test points KSPUtil.ApplicationRootPath and HighLogic.SaveFolder at a temp
 * folder before any archive call, then shows that loading falls back to the .bak copy and throws
 * only when both files are unusable.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace KerbalMemorial.Tests
{
    /// <summary>Records, missions, cycles and the archive as the save and the archive file hold them.</summary>
    public class PersistenceTests
    {
        [Fact]
        public void RecordsRoundTripAndBadNodesAreDropped()
        {
            // The notes contain a line break and " = ", and must come back unchanged.
            var record = new Casualty { Name = "Jeb", Notes = "line one\nline = two", DeathUT = 12.5, ReportedKilled = true,
                Location = new Context { Vessel = "X", Latitude = 1.25 } };
            var node = new ConfigNode("SCENARIO");
            // The copy shares the original's Id and the empty-named record has no name, so Read
            // keeps a single record. The hand-added node whose Name cannot be read is dropped as
            // well.
            Persistence.Write(node, new[] { record, record.Copy(), new Casualty { Name = "" } });
            node.AddNode("CASUALTY").AddValue("Name", "not base64!");
            Casualty read = Persistence.Read(node).Single();
            Assert.Equal(record.Id, read.Id);
            Assert.Equal("line one\nline = two", read.Notes);
            Assert.Equal(12.5, read.DeathUT);
            // Fatal comes back true because ReportedKilled was saved.
            Assert.True(read.Fatal);
            Assert.Equal("X", read.Location.Vessel);
            // A coordinate that was never set reads back as NaN.
            Assert.True(double.IsNaN(read.Location.Longitude));
            // Writing an empty list removes the CASUALTY nodes already in the node.
            Persistence.Write(node, new Casualty[0]);
            Assert.Empty(node.GetNodes("CASUALTY"));
        }

        [Fact]
        public void MissionsAndCyclesSkipInvalidEntries()
        {
            var node = new ConfigNode();
            // Only Jeb survives reading: an empty name, a start of -1 and an unparsable start are
            // all skipped. A start read from the save is not marked Estimated.
            foreach (var (name, start) in new[] { ("Jeb", "100"), ("", "5"), ("Bob", "-1"), ("Val", "x") })
            {
                ConfigNode child = node.AddNode("CREW_MISSION");
                child.AddValue("name", name); child.AddValue("startUT", start);
            }
            var missions = new CrewMissionTimes();
            Persistence.ReadMissions(node, missions);
            Assert.Equal(new[] { "Jeb" }, missions.Entries.Keys);
            Assert.False(missions.Entries["Jeb"].Estimated);

            var cycles = new InscriptionCycles();
            cycles.Missing.Restore(new[] { "Out there" });
            Persistence.WriteCycles(node, cycles);
            // A cycle node with an unknown status is ignored. The Deceased cycle was never
            // restored, so it stays uninitialized, while Missing keeps its used list.
            node.AddNode("INSCRIPTION_CYCLE").AddValue("status", "Other");
            InscriptionCycles read = Persistence.ReadCycles(node);
            Assert.False(read.Deceased.Initialized);
            Assert.Equal(new[] { "Out there" }, read.Missing.Used);
        }

        [Fact]
        public void ArchiveFallsBackToItsBackupAndThenFails()
        {
            KSPUtil.ApplicationRootPath = Host.TempFolder("archive-");
            HighLogic.SaveFolder = "save";
            // With no archive file yet, loading gives an empty list.
            Assert.Empty(Persistence.LoadArchive(out _));
            var first = new Casualty { Name = "Jeb" };
            Persistence.SaveArchive(new[] { first }, new InscriptionCycles());
            Persistence.SaveArchive(new[] { first, new Casualty { Name = "Bob" } }, new InscriptionCycles());
            Assert.Equal(2, Persistence.LoadArchive(out _).Count);
            // The second save left the first file, holding only Jeb, as .bak. Overwriting the
            // archive with a record-less file makes loading fall back to that backup.
            File.WriteAllText(Persistence.ArchivePath, "KERBAL_MEMORIAL\n{\n\tformat = 2\n}\n");
            Assert.Equal("Jeb", Persistence.LoadArchive(out _).Single().Name);
            File.Delete(Persistence.ArchivePath + ".bak");
            // Once the backup is deleted as well, loading throws rather than returning an empty
            // archive.
            Assert.ThrowsAny<IOException>(() => Persistence.LoadArchive(out _));
        }
    }
}
