/*
 * Tests Ledger's static rules and CrewMissionTimes directly, with hand-made Casualty and Context
 * values. They cover how status observations open, stamp and close records, how the safety sign
 * and wall count, order and page losses, how causes come from measurements and competing evidence,
 * CSV fields, the orbital EVA rule and text summaries and durations. Each assertion is meant to be
 * read as a worked example of one rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace KerbalMemorial.Tests
{
    /// <summary>The record, cause and evidence rules that tracking and the wall rest on.</summary>
    public class LedgerTests
    {
        [Fact]
        public void ObserveOpensStampsAndClosesRecords()
        {
            var ledger = new Ledger();
            // Available opens nothing. Missing at 10 opens a non-fatal record with DeathUT -1,
            // since no death has been seen yet.
            Assert.Null(ledger.Observe("Jeb", "Available", 5));
            Casualty missing = ledger.Observe("Jeb", "Missing", 10);
            Assert.Equal("Missing", missing.Status);
            Assert.False(missing.Fatal);
            Assert.Equal(-1, missing.DeathUT);
            // Dead at 20 returns the same record and stamps 20, and the later Dead at 30 does not
            // restamp it.
            Assert.Same(missing, ledger.Observe("Jeb", "Dead", 20));
            Assert.Equal(20, missing.DeathUT);
            ledger.Observe("Jeb", "Dead", 30);
            Assert.Equal(20, missing.DeathUT);
            // A negative return time is stored as 0. A record that died and then came back shows
            // Respawned.
            ledger.Observe("Jeb", "Available", -4);
            Assert.Equal(0, missing.ReturnUT);
            Assert.Equal("Respawned", missing.DisplayStatus);
            // After the return, a new Missing opens a second record, and killed: true labels it
            // Killed / MIA.
            Casualty second = ledger.Observe("Jeb", "Missing", 40, killed: true);
            Assert.NotSame(missing, second);
            Assert.Equal("Killed / MIA", second.DisplayStatus);
            // An imported record gets -1 for both UT and DeathUT.
            Casualty imported = ledger.Observe("Val", "Dead", 50, imported: true);
            Assert.Equal(-1, imported.UT);
            Assert.Equal(-1, imported.DeathUT);
        }

        [Fact]
        public void IncidentDaysAndSignCountIgnoreImportedAndFutureRecords()
        {
            var records = new List<Casualty> { new Casualty { UT = -1 }, new Casualty { UT = 500 } };
            // A list holding only an imported record gives "--- DAYS", and so does a time of 499,
            // which falls before the only timed record at 500. The empty list counts from 0, and
            // 90000 / 21600 ≈ 4.2 gives 4 DAYS. From the record at 500, 90500 - 500 = 90000 also
            // gives 4 DAYS, and NaN gives "---".
            Assert.Equal("--- DAYS", Ledger.SafetySignDays(records.Take(1).ToList(), 90000, 21600));
            Assert.Equal("--- DAYS", Ledger.SafetySignDays(records, 499, 21600));
            Assert.Equal("4 DAYS", Ledger.SafetySignDays(new List<Casualty>(), 90000, 21600));
            Assert.Equal("4 DAYS", Ledger.SafetySignDays(records, 90500, 21600));
            Assert.Equal("--- DAYS", Ledger.SafetySignDays(records, double.NaN, 21600));
            // Exactly one 21600 s day reads as the singular "1 day", and negative time reads as 0
            // days.
            Assert.Equal("1 day", Ledger.FormatElapsedDays(21600, 21600));
            Assert.Equal("0 days", Ledger.FormatElapsedDays(-5, 21600));
        }

        [Fact]
        public void WallOrdersFatalitiesByDeathAndPagesByEighteen()
        {
            var late = new Casualty { Name = "B", Status = "Dead", DeathUT = 300 };
            var early = new Casualty { Name = "C", UT = 100, ReportedKilled = true };
            var unknown = new Casualty { Name = "A", Status = "Dead" };
            var missing = new Casualty { Name = "D", Status = "Missing", UT = 1 };
            // C, reported killed at UT 100, sorts before B's death at 300. A has no time and sorts
            // last, and D, being only Missing, is left off the wall.
            Assert.Equal(new[] { early, late, unknown }, Ledger.WallFatalities(new[] { unknown, late, missing, early }));
            // Pages hold 18 plaques and there is always at least one: 0 → 1, 18 → 1, 19 → 2.
            Assert.Equal(1, Ledger.WallPageCount(0));
            Assert.Equal(1, Ledger.WallPageCount(18));
            Assert.Equal(2, Ledger.WallPageCount(19));
            // A missing kerbal counts as a loss until a return time is set.
            Assert.True(Ledger.IsMemorialLoss(missing));
            missing.ReturnUT = 5;
            Assert.False(Ledger.IsMemorialLoss(missing));
        }

        [Fact]
        public void CausesFromMeasurements()
        {
            // The first figure in the text is taken, with its thousands comma: "12,500" reads as
            // 12500, and the second speed in the next case is ignored. Text with no figure gives
            // NaN.
            Assert.Equal(12500, Ledger.ReportMeasurement("cooked at 12,500 K", true));
            Assert.Equal(45, Ledger.ReportMeasurement("hit at 45 m/s, then 60 m/s", false));
            Assert.True(double.IsNaN(Ledger.ReportMeasurement("no figure here", false)));
            // Empty event text falls back to the given figure, 7.
            Assert.Equal(7, Ledger.EventMeasurement("", 7, false));
            // A figure of 24 against 12 turns Crash into Stomped (1), while 23 leaves Crash.
            Assert.Equal("Stomped (1)", Ledger.ImpactCause("Crash", 24, 12));
            Assert.Equal("Crash", Ledger.ImpactCause("Crash", 23, 12));
            // The same 12000 heat reads Atomized against 2000 but Cooked against 15000.
            Assert.Equal("Atomized", Ledger.ThermalCause(double.NaN, 12000, 2000, 0, 0));
            Assert.Equal("Cooked", Ledger.ThermalCause(double.NaN, 12000, 15000, 0, 0));
            Assert.Equal("Stomped (2)", Ledger.DestructionCause("Part destroyed", 15, false));
            Assert.Equal("Part destroyed", Ledger.DestructionCause("Part destroyed", 15, true));
            // A joint failure with no second figure is a structural failure, and a zero first
            // figure gives Unknown.
            Assert.Equal("Aerodynamic breakup", Ledger.JointCause(5, 10, true));
            Assert.Equal("Structural failure", Ledger.JointCause(5, double.NaN, true));
            Assert.Equal("Unknown", Ledger.JointCause(0, 20, true));
            // The burial cut-off lies between 99.4 and 99.6 when measured against 100.
            Assert.True(Ledger.IsBuried(99.4, 100));
            Assert.False(Ledger.IsBuried(99.6, 100));
            Assert.Equal("EVA ground impact", Ledger.EvaCause("Unloaded vessel terrain impact", true));
            Assert.Equal("Ground impact", Ledger.EvaCause("Ground impact", false));
        }

        [Fact]
        public void EvidencePreferenceRanksConfidenceThenSpecificity()
        {
            Assert.True(Ledger.PreferEvidence("Buried", "Probable", "", "Atomized", "Confirmed", ""));
            Assert.False(Ledger.PreferEvidence("Atomized", "Confirmed", "", "Drowned", "Probable", ""));
            Assert.False(Ledger.PreferEvidence("Crash", "Confirmed", "", "Eaten", "Confirmed", "Host"));
            Assert.False(Ledger.PreferEvidence("Stomped (2)", "Confirmed", "", "Crash", "Probable", "onCrash"));
            Assert.True(Ledger.PreferEvidence("Ground impact", "Possible", "", "Stomped (2)", "Confirmed", ""));
            Assert.True(Ledger.PreferEvidence("Left for dead", "Probable", "", "Spaced", "Probable", ""));
            Assert.False(Ledger.PreferEvidence("Spaced", "Probable", "", "Unknown", "Unknown", "onCrash: boom"));
            Assert.True(Ledger.PreferCause("Crash", "Probable", "Cooked", "Possible"));
            Assert.False(Ledger.PreferCause("Crash", "Probable", "Cooked", "Probable"));
            var record = new Casualty { Cause = "Crash", Confidence = "Probable" };
            // Cause replaces the stored cause only when the new finding wins: an equally Probable
            // Collision leaves Crash in place, and a Confirmed one takes over.
            Ledger.Cause(record, "Collision", "Probable", "x");
            Assert.Equal("Crash", record.Cause);
            Ledger.Cause(record, "Collision", "Confirmed", "x");
            Assert.Equal("Collision", record.Cause);
        }

        [Fact]
        public void EvidenceSourcesMatchWindowsAndMerge()
        {
            // "onCrash" is matched only as a whole event name, so "onCrashing" and
            // "onCrashSplashdownX" do not count. In a " | "-joined list a matching piece may carry
            // a note after it.
            Assert.True(Ledger.IsStockEvidence("onCrash: boom"));
            Assert.False(Ledger.IsStockEvidence("onCrashing"));
            Assert.True(Ledger.IsImpactEvidence("Unknown", "x | onCrashSplashdown (loaded)"));
            Assert.False(Ledger.IsImpactEvidence("Unknown", "onCrashSplashdownX"));
            // Merging keeps the order and drops pieces already present. Seven pieces plus three
            // new ones are cut to 8.
            Assert.Equal("a | b | c", Ledger.MergeEvidence("a | b", "b | c"));
            Assert.Equal(8, Ledger.MergeEvidence(string.Join(" | ", Enumerable.Range(0, 7)), "x | y | z").Split(" | ").Length);
            Assert.True(Ledger.EvidenceInWindow(10, 15, 5));
            Assert.False(Ledger.EvidenceInWindow(10, 9, 0));
            Assert.False(Ledger.EvidenceInWindow(10, 12, 6));
            // Matching vessel ids are enough even when only one side names a part, while differing
            // part ids never match.
            Assert.True(Ledger.SameContext(new Context { VesselId = "a" }, new Context { VesselId = "a", PartId = "1" }));
            Assert.False(Ledger.SameContext(new Context { PartId = "2" }, new Context { PartId = "1" }));
        }

        [Fact]
        public void CsvFieldsAreQuotedAndMissingNumbersBlank()
        {
            // Embedded quotes are doubled and the field is wrapped in quotes.
            Assert.Equal("\"He said \"\"hi\"\"\"", Ledger.Csv("He said \"hi\""));
            Assert.Equal("", Ledger.Number(double.NaN));
        }

        [Fact]
        public void OrbitalEvaDeathIsSpacedOnlyWithoutAnExplanation()
        {
            // Builds an EVA death at 1000 whose last known context was at 998, in the given
            // situation, with the given departure time and cause.
            Casualty Death(string situation, double departure, string cause = "Unknown") => new Casualty
            {
                Status = "Dead", DeathUT = 1000, Cause = cause,
                Location = new Context { EVA = "True", Situation = situation, UT = 998, EvaDepartureUT = departure }
            };
            Casualty spaced = Death("ORBITING", 900);
            // In orbit with an Unknown cause and a departure at 900, the record becomes Spaced at
            // Probable, and the source cites 1000 - 900 = 100.0 s.
            Assert.True(Ledger.ApplySpaced(spaced, 21600));
            Assert.Equal("Probable", spaced.Confidence);
            Assert.Contains("time since hatch departure 100.0 s", spaced.Source);
            Casualty noDeparture = Death("ORBITING", -1);
            // Without a departure time the same death is only Possible. A flying EVA, or one that
            // already has a cause such as Crash, is not changed.
            Assert.True(Ledger.ApplySpaced(noDeparture, 21600));
            Assert.Equal("Possible", noDeparture.Confidence);
            Assert.False(Ledger.ApplySpaced(Death("FLYING", 900), 21600));
            Assert.False(Ledger.ApplySpaced(Death("ORBITING", 900, "Crash"), 21600));
            Assert.True(Ledger.RecentEvaContext(new Context { EVA = "True", UT = 10, ObservedRealtime = 5 }, 500, 6.5));
            Assert.False(Ledger.RecentEvaContext(new Context { EVA = "True", UT = 10, ObservedRealtime = 5 }, 500, 8));
        }

        [Fact]
        public void SummariesAndDurationsFormatTheLogsAndTimes()
        {
            // The history has two flights. Its flight-1 entries are Land at "Mun, North" and Die,
            // and a nested FLIGHT_LOG has one Kerbin flight. The career summary groups entries by
            // type and counts flights from the flight value, while the flight summary reads only
            // the nested log.
            string history = "CAREER_LOG\n{\n\tflight = 2\n\t0 = Flight,Kerbin\n\t1 = Land, Mun, North\n\t1 = Die\n\tFLIGHT_LOG\n\t{\n\t\t0 = Flight,Kerbin\n\t}\n}\n";
            string career = Ledger.SummarizeCareerLog(history);
            Assert.Contains("Number of flights: 2", career);
            Assert.Contains("Land:\n    Mun, North: 1", career.Replace("\r", ""));
            Assert.Contains("Deaths:\n    1", career.Replace("\r", ""));
            Assert.Equal("Flights:\n    Kerbin: 1", Ledger.SummarizeFlightLog(history).Replace("\r", ""));
            // Empty history gives a fixed sentence rather than an empty summary.
            Assert.Equal("No flight history available.", Ledger.SummarizeFlightLog(""));
            // 93784 s = 4 × 21600 + 7384, and 7384 s = 2 h + 3 m + 4 s, giving 4d 02h 03m 04s.
            Assert.Equal("4d 02h 03m 04s", Ledger.FormatMissionDuration(93784, 21600));
            Assert.Equal("Unknown", Ledger.FormatMissionDuration(-1, 21600));
            // 21600 + 3660 s is one day, one hour and one minute, each in the singular. A negative
            // time reads Unknown.
            Assert.Equal("1 day, 1 hour, 1 minute", Ledger.FormatRecordedMissionTime(21600 + 3660, 21600));
            Assert.Equal("Unknown", Ledger.FormatRecordedMissionTime(-1, 21600));
        }

        [Fact]
        public void MissionTimesStartOnceAndFinishOnce()
        {
            var times = new CrewMissionTimes();
            // A start is UT minus mission time. 5000 - 6000 would fall before zero, so nothing is
            // recorded. The next call sets 5000 - 1200 = 3800, and the later call leaves that
            // start alone.
            times.Observe("Jeb", 5000, 6000);
            Assert.Empty(times.Entries);
            times.Observe("Jeb", 5000, 1200);
            times.Observe("Jeb", 5100, 0, true);
            Assert.Equal(3800, times.Entries["Jeb"].StartUT);
            Assert.True(times.Entries["Jeb"].Estimated);
            // Rename moves the entry to the new name, so the record under that name can finish it.
            times.Rename("Jeb", "Jebediah");
            var record = new Casualty { Name = "Jebediah", Status = "Dead", DeathUT = 4100 };
            // Finishing a death at 4100 gives 4100 - 3800 = 300 s and removes the entry, so the
            // mission is only finished once.
            Assert.True(times.Finish(record));
            Assert.Equal(300, record.MissionElapsedTime);
            Assert.True(record.MissionTimeEstimated);
            Assert.Empty(times.Entries);
            times.Observe("Jebediah", 5000, 0, true);
            Assert.False(times.Finish(record));
            // A death at 4000 comes before the new 5000 start, so it is refused.
            Assert.False(times.Finish(new Casualty { Name = "Jebediah", Status = "Dead", DeathUT = 4000 }));
        }
    }
}
