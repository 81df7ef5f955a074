/*
 * Exercises the epitaph rules: inscription text files are parsed into messages and pooled by
 * status folder, messages are assigned to and shown for Casualty records, live records are
 * backfilled from an archive, and InscriptionCycle hands out every pool entry before any repeats.
 * Each test builds its own records, cycle or temp folder, so none depends on another's state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace KerbalMemorial.Tests
{
    /// <summary>Epitaph files, their assignment to records, and the no-repeat cycle.</summary>
    public class InscriptionTests
    {
        [Fact]
        public void ParseKeepsMessagesAndDropsMarkup()
        {
            // The expected output shows what is kept. The leading byte-order mark, the "# "
            // heading, blank lines and lines of only asterisks (with or without a list marker) are
            // dropped. List markers and emphasis are stripped, while "#1 crew" (no space after #)
            // and a lone "**" stay as text, and surrounding spaces are trimmed.
            string[] lines = { "\uFEFF# Heading", "", "- **Bold one**", "2) Second", "***", "- ***", "#1 crew", "_x_", "**", "   plain   " };
            Assert.Equal(new[] { "Bold one", "Second", "#1 crew", "x", "**", "plain" }, Inscriptions.Parse(lines).ToArray());
        }

        [Fact]
        public void PoolsReadOnlyTextFilesOfTheirStatus()
        {
            // Only the .txt file under the Missing folder feeds the true pool, so b.md never
            // counts. The false pool finds no files in this root.
            string root = Host.TempFolder("inscriptions-");
            Directory.CreateDirectory(Path.Combine(root, "Missing"));
            File.WriteAllLines(Path.Combine(root, "Missing", "a.txt"), new[] { "- Lost" });
            File.WriteAllLines(Path.Combine(root, "Missing", "b.md"), new[] { "Ignored" });
            Assert.Equal(new[] { "Lost" }, Inscriptions.ReadStatusPool(root, true));
            Assert.Empty(Inscriptions.ReadStatusPool(root, false));
        }

        [Fact]
        public void MissingRecordsGetTheMissingPoolThenLoseItOnDeath()
        {
            var record = new Casualty { Status = "Missing" };
            // The missing pool yields nothing here, yet Assign still reports a change by writing
            // the fixed MissingMessage. NeedsMessage stays true, so the next Assign can swap in
            // real pool text.
            Assert.True(Inscriptions.Assign(record, () => "Epitaph", () => ""));
            Assert.Equal(Inscriptions.MissingMessage, record.Inscription);
            Assert.True(Inscriptions.NeedsMessage(record));
            Assert.True(Inscriptions.Assign(record, () => "Epitaph", () => "Still out there"));
            Assert.False(Inscriptions.NeedsMessage(record));
            Assert.Equal("Still out there", Inscriptions.Display(record));
            // A record with Notes and no inscription displays its notes.
            Assert.Equal("Notes here", Inscriptions.Display(new Casualty { Status = "Dead", Notes = "Notes here" }));
            // Once the record is Dead, its missing-era text is not a fatal epitaph, so
            // FatalMessage is null until Assign draws from the deceased source. After that a
            // second Assign changes nothing and returns false.
            record.Status = "Dead";
            Assert.Null(Inscriptions.FatalMessage(record));
            Assert.True(Inscriptions.Assign(record, () => "Epitaph"));
            Assert.Equal("Epitaph", Inscriptions.FatalMessage(record));
            Assert.False(record.InscriptionForMissing);
            Assert.False(Inscriptions.Assign(record, () => "Other"));
        }

        [Fact]
        public void BackfillSharesTheArchivedEpitaphWithTheLiveTwin()
        {
            var live = new Casualty { Id = "1", Status = "Dead" };
            var archived = new Casualty { Id = "1", Status = "Dead", Inscription = "Kept" };
            var orphan = new Casualty { Id = "2", Status = "Dead" };
            var archive = new Dictionary<string, Casualty> { ["1"] = archived, ["2"] = orphan };
            // Backfill returns true if any record changed. The live record copies "Kept" from its
            // archived twin with the same Id, and the archived orphan, which has no epitaph, draws
            // "New".
            Assert.True(Inscriptions.Backfill(new[] { live }, archive, () => "New"));
            Assert.Equal("Kept", live.Inscription);
            Assert.Equal("New", orphan.Inscription);
            // A live record that copies a complete twin's epitaph is still a change.
            var again = new Casualty { Id = "1", Status = "Dead" };
            Assert.True(Inscriptions.Backfill(new[] { again }, archive, () => "New"));
            Assert.Equal("Kept", again.Inscription);
        }

        [Fact]
        public void CycleUsesEveryMessageBeforeAnyRepeat()
        {
            var cycle = new InscriptionCycle();
            cycle.Seed(new[] { "a" });
            // The pool holds a duplicate "c" and a blank entry. With "a" seeded as used, only b
            // and c are left, so two picks return both, in either order.
            string[] pool = { "a", "b", "c", "c", " " };
            var picks = new[] { cycle.Pick(pool), cycle.Pick(pool) };
            Assert.Equal(new[] { "b", "c" }, picks.OrderBy(p => p));
            // Seeding b makes Used cover a, b and c, the whole distinct pool, so the next Pick
            // starts a new round and Used keeps only the message it just handed out.
            cycle.Seed(new[] { "b" });
            Assert.Equal(3, cycle.Used.Count);
            cycle.Pick(pool);
            Assert.Single(cycle.Used);
            // An empty pool gives an empty string rather than throwing.
            Assert.Equal("", new InscriptionCycle().Pick(new string[0]));
        }
    }
}
