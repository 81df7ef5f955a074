/*
 * Drives the mod end to end through Host. Each test feeds a text script of game commands and
 * checks the printed output, the last rendered screen, exported CSV rows, save files or settings
 * files. Most tests start from a fresh Host.NewRoot, so saves, archives and settings cannot leak
 * between them. Scripts begin with "new" to create a save, then usually add QuietFlight so that
 * death plaque popups do not cover the screens being checked. Screens and command outputs are
 * found by splitting the output on the markers Host prints.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace KerbalMemorial.Tests
{
    /// <summary>One test a job, each run from the host's start as the game would drive the mod.</summary>
    public class JobTests
    {
        /// <summary>
        /// Only the plaque fade-in test leaves this out, because it needs the plaques.
        /// </summary>
        private const string QuietFlight = "option showDeathPlaques false\n";

        [Fact]
        public void ExampleScriptShowsThePlaqueAndTheMemorialListsTheLoss()
        {
            string root = Host.NewRoot();
            // Runs the shipped example script. The plaque heading may appear anywhere in the
            // output, while the listing and cause are checked on the final screen only.
            string output = Host.RunFile(Path.Combine(Host.Repo, "examples", "first-loss.txt"), root);
            Assert.Contains("== Individual Memorial Plaque", output);
            string screen = Host.LastScreen(output);
            Assert.Contains("toggle [x] \"Jebediah — Dead", screen);
            Assert.Contains("Cause: Stomped (1)", screen);
        }

        [Fact]
        public void StartUpLogsVersionRegistersToolbarAndWarnsOfAMisplacedInstall()
        {
            // With a normal install no warning dialog appears.
            string output = Host.Run("screen\n");
            Assert.Contains("[KerbalMemorial] Version KerbalMemorial", output);
            Assert.Contains("toolbar mods registered: KerbalMemorial", output);
            Assert.DoesNotContain("== Incorrect", output);

            string root = Host.NewRoot();
            // Moving the Plugins folder out of GameData/KerbalMemorial triggers the
            // incorrect-installation dialog. Pressing OK dismisses it, so the last screen no
            // longer shows it.
            Directory.Move(Path.Combine(root, "GameData", "KerbalMemorial", "Plugins"), Path.Combine(root, "GameData", "Elsewhere"));
            output = Host.Run("screen\npress OK\nscreen\n", root);
            Assert.Contains("== Incorrect KerbalMemorial Installation", output);
            Assert.DoesNotContain("== Incorrect", Host.LastScreen(output));
        }

        [Fact]
        public void TrackingRecordsImportsDeathsMissingReturnsAndRenames()
        {
            // Valentina starts out Dead, so she is imported rather than seen dying: there is no
            // death message, and her cause and vessel read Unknown. Bob goes Missing and then
            // Available, which the wall shows as Returned. Bill is left for dead, killed and then
            // renamed, and his record follows the new name.
            string output = Host.Run("new t\n" + QuietFlight +
                "crew Valentina Pilot Dead\ncrew Bob\ncrew Bill\nwait 2\n" +
                "status Bob Missing\nwait 1\nscreen\nstatus Bob Available\n" +
                "scene flight\nvessel X FLYING Bill\nleftfordead Bill\nkill Bill\nrename Bill William\nwait 1\n" +
                "toolbar\npress Kerbal Memorial\nscreen\n");
            Assert.Contains("message Bob is missing.", output);
            Assert.DoesNotContain("Valentina has died", output);
            string screen = Host.LastScreen(output);
            Assert.Contains("\"Valentina — Dead / Unknown | Unknown vessel\"", screen);
            Assert.Contains("\"Bob — Returned", screen);
            Assert.Contains("\"William — Dead", screen);
            Assert.Contains("message Bill has died.", screen);
        }

        [Fact]
        public void AccidentsGiveCauseConfidenceAndLocation()
        {
            string root = Host.NewRoot();
            // Each kerbal dies in a different situation so that one cause rule fires per row: a
            // crash with figure 45, a part death while splashed, overheating with figure 12000, a
            // landed part death expected as Buried, a death after leaving an orbiting vessel on
            // EVA, and a collision with V1.
            Host.Run("new c\n" + QuietFlight + "crew Adam\ncrew Bea\ncrew Cid\ncrew Eve\ncrew Gus\ncrew Hal\nscene flight\n" +
                "vessel V1 FLYING Adam\naccident crash 45\nkill Adam\n" +
                "vessel V2 SPLASHED Bea\naccident partdie\nkill Bea\n" +
                "vessel V3 FLYING Cid\naccident overheat 12000\nkill Cid\n" +
                "vessel V5 LANDED Eve -3\naccident partdie\nkill Eve\n" +
                "vessel V7 ORBITING Gus 80000\neva Gus\nwait 1\nkill Gus\n" +
                "vessel V8 FLYING Hal\naccident collision V1\nkill Hal\nwait 1\n" +
                "toolbar\npress Kerbal Memorial\npress Export CSV\n", root);
            string[][] rows = Host.ExportedCsv(root, "c");
            // Columns are looked up by header name, so the test does not depend on column order.
            int name = Array.IndexOf(rows[0], "Name"), cause = Array.IndexOf(rows[0], "Cause"), vessel = Array.IndexOf(rows[0], "Vessel");
            string Cause(string who) => rows.Single(r => r[name] == who)[cause];
            Assert.Equal("Stomped (1)", Cause("Adam"));
            Assert.Equal("Drowned", Cause("Bea"));
            Assert.Equal("Atomized", Cause("Cid"));
            Assert.Equal("Buried", Cause("Eve"));
            Assert.Equal("Spaced", Cause("Gus"));
            Assert.Equal("Vessel collision", Cause("Hal"));
            // Gus died on EVA, so his Vessel column holds his own name rather than V7.
            Assert.Equal("Gus", rows.Single(r => r[name] == "Gus")[vessel]);
        }

        [Fact]
        public void MissionTimeRunsFromTheLaunchThroughEvaBoardingAndTransfer()
        {
            // The first flight's 600 s ends with the recovery and is not counted. The clock
            // restarts at the second launch and survives Val's EVA and boarding and Jeb's
            // transfer: 100 + 20 + 3600 = 3720 s, shown as 0d 01h 02m 00s.
            string screen = Host.LastScreen(Host.Run("new m\n" + QuietFlight + "crew Jeb\ncrew Val\nscene flight\n" +
                "vessel First PRELAUNCH Jeb,Val\nlaunch\nwarp 600\nrecover\n" +
                "vessel Second PRELAUNCH Jeb,Val\nlaunch\nwarp 100\neva Val\nwarp 20\nboard Val Second\ntransfer Jeb\nwarp 3600\nkill Jeb\n" +
                "toolbar\npress Kerbal Memorial\nscreen\n"));
            Assert.Contains("Mission duration at death: 0d 01h 02m 00s\"", screen);
            Assert.Contains("Part: Crew Cabin", screen);
        }

        [Fact]
        public void RecordsCyclesAndMissionStartsComeBackFromTheSave()
        {
            string root = Host.NewRoot();
            // Jeb dies 50 s after launch, and Val's EVA leaves an EVA departure to save as well.
            Host.Run("new s\n" + QuietFlight + "crew Jeb\ncrew Val\nscene flight\nvessel X PRELAUNCH Jeb,Val\nlaunch\nwarp 50\nkill Jeb\neva Val\nsave\n", root);
            string save = File.ReadAllText(Path.Combine(root, "saves", "s", "persistent.sfs"));
            Assert.Contains("CASUALTY", save);
            Assert.Contains("INSCRIPTION_CYCLE", save);
            Assert.Contains("CREW_MISSION", save);
            Assert.Contains("EVA_DEPARTURE", save);
            // After reloading, the record and its 50 s mission duration must both come back from
            // the save.
            string screen = Host.LastScreen(Host.Run("load s\nscene flight\ntoolbar\npress Kerbal Memorial\nscreen\n", root));
            Assert.Contains("toggle [x] \"Jeb — Dead", screen);
            Assert.Contains("Mission duration at death: 0d 00h 00m 50s", screen);
        }

        [Fact]
        public void PermanentHistoryKeepsIncidentsAcrossARevert()
        {
            string root = Host.NewRoot();
            // With permanentHistory on, the deaths survive loading the save made before the
            // flight. Jeb's record still appears on the wall, marked Archived.
            Host.Run("new p\n" + QuietFlight + "option permanentHistory true\ncrew Jeb\ncrew Bob\nsave\n" +
                "scene flight\nvessel X FLYING Jeb,Bob\nkill Jeb\nwait 1\nkill Bob\nwait 1\nscene spacecentre\n", root);
            string screen = Host.LastScreen(Host.Run("load p\ntoolbar\npress Kerbal Memorial\nscreen\n", root));
            Assert.Contains("\"Jeb — Dead [Archived]", screen);
        }

        [Fact]
        public void NothingIsRecordedOrArchivedDuringACrashSimulation()
        {
            string root = Host.NewRoot();
            // The KRASH simulation is switched on around the death. No death message, wall entry
            // or archive record may result, even after the simulation is switched off and time
            // passes.
            string output = Host.Run("install KRASH\nnew k\n" + QuietFlight + "option permanentHistory true\ncrew Jeb\n" +
                "scene flight\nvessel X FLYING Jeb\nkrash on\nkill Jeb\nwait 2\nkrash off\nwait 2\ntoolbar\npress Kerbal Memorial\nscreen\n", root);
            Assert.DoesNotContain("Jeb has died", output);
            Assert.Contains("0 memorial plaques", Host.LastScreen(output));
            Assert.DoesNotContain("Jeb — ", Host.LastScreen(output));
            // The archive file lives under the save's KerbalMemorial folder.
            Assert.DoesNotContain("CASUALTY", File.ReadAllText(Path.Combine(root, "saves", "k", "KerbalMemorial", "Casualties.cfg")));
        }

        [Fact]
        public void InscriptionsAreNotRepeatedUntilAllAreUsed()
        {
            string root = Host.NewRoot();
            string[] crew = Enumerable.Range(1, 7).Select(i => "K" + i).ToArray();
            // Six kerbals die in one batch, then K7 dies alone. Six distinct inscriptions show
            // that no message repeated within the cycle. K7 is expected to reuse one of them,
            // which can only happen once the cycle has started a new round.
            Host.Run("new i\n" + QuietFlight + string.Concat(crew.Select(c => "crew " + c + "\n")) + "scene flight\nvessel X FLYING " + string.Join(",", crew) + "\n" +
                string.Concat(crew.Take(6).Select(c => "kill " + c + "\n")) + "wait 1\nkill K7\nwait 1\ntoolbar\npress Kerbal Memorial\npress Export CSV\n", root);
            string[][] rows = Host.ExportedCsv(root, "i");
            int name = Array.IndexOf(rows[0], "Name"), inscription = Array.IndexOf(rows[0], "Inscription");
            string[] first = rows.Skip(1).Where(r => r[name] != "K7").Select(r => r[inscription]).ToArray();
            Assert.Equal(6, first.Distinct().Count());
            Assert.Contains(rows.Single(r => r[name] == "K7")[inscription], first);
        }

        [Fact]
        public void APortraitCapturedInFlightIsShownAfterReload()
        {
            string root = Host.NewRoot();
            // The camera command gives Jeb a portrait while he is alive in flight. After his death
            // and a save, the reloaded wall must draw a 64x64 image under his label instead of the
            // unavailable text.
            Host.Run("new f\n" + QuietFlight + "crew Jeb\nscene flight\nvessel X FLYING Jeb\ncamera Jeb examples/jebediah.png\nkerbal Jeb dead\nwait 6\nkill Jeb\nsave\n", root);
            string screen = Host.LastScreen(Host.Run("load f\ntoolbar\npress Kerbal Memorial\nscreen\n", root));
            Assert.DoesNotContain("Portrait unavailable", screen);
            Assert.Contains("label \"Jeb — Dead\"\n  image 64x64", screen.Replace("\r", ""));
        }

        [Fact]
        public void MemorialWindowSearchesFiltersDetailsStatisticsNotesAndExports()
        {
            string root = Host.NewRoot();
            // The script takes five screens in order. The first is the search for bob, which hides
            // Jeb. The second is after clearing the search, switching to the Fatal filter and
            // opening full details. Next come Statistics, and then the Memorial view after typing
            // notes, exporting and dragging the window.
            string output = Host.Run("new w\n" + QuietFlight + "crew Jeb\ncrew Bob\nscene flight\nvessel X PRELAUNCH Jeb,Bob\nlaunch\nsituation ORBITING 80000\nkill Jeb\nstatus Bob Missing\nwait 1\n" +
                "toolbar\npress Kerbal Memorial\ntype #10 bob\nscreen\npress Clear\npress Fatal\npress Show Full Details\nscreen\n" +
                "type #21 Brave to the end\npress Statistics\nscreen\npress Memorial\npress Export CSV\ndrag 870 650 100 50\nscreen\n", root);
            // screens[0] is the text before the first screen command, so screens[1] onward match
            // the screen commands in order.
            string[] screens = output.Split("--- screen:");
            Assert.Contains("\"Bob — Missing", screens[1]);
            Assert.DoesNotContain("\"Jeb — Dead", screens[1]);
            Assert.Contains("Career summary", screens[2]);
            Assert.Contains("Last recorded flight summary", screens[2]);
            // Jeb died in orbit after launch, so the summary counts one Kerbin orbit.
            Assert.Contains("Orbit: /     Kerbin: 1", screens[2]);
            Assert.DoesNotContain("\"Bob — Missing", screens[2]);
            Assert.Contains("By cause", screens[3]);
            Assert.Contains("Exported: ", screens[4]);
            Assert.Contains("text area \"Brave to the end\"", screens[4]);
            // After the drag, the window header reports its new position and size.
            Assert.Contains("== Kerbal Memorial at 100,80 size 880x630", screens[4]);
            // The exported CSV carries the notes typed into the text area.
            Assert.Contains("Brave to the end", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "saves", "w", "KerbalMemorial"), "*.csv").Single()));
        }

        [Fact]
        public void WallSwitchesThemeAndOpensPlaqueAndInformationPane()
        {
            // Fifteen losses fill more rows than the wall shows; Jeb's, the last, is reached by scrolling.
            string[] others = Enumerable.Range(1, 14).Select(i => "K" + i.ToString("00")).ToArray();
            // The first screen shows the wall with its 239x980 image, the "Fallen" label and all
            // fifteen plaques counted, but Jeb is off view. Switching theme and scrolling brings
            // his name in, and pressing his plaque and then Details opens the plaque and the
            // information pane together.
            string output = Host.Run("new wall\n" + QuietFlight + "crew Jeb\n" + string.Concat(others.Select(k => "crew " + k + "\n")) +
                "scene flight\nvessel X FLYING Jeb," + string.Join(",", others) + "\n" + string.Concat(others.Select(k => "kill " + k + "\n")) +
                "wait 1\nkill Jeb\nwait 1\ntoolbar\nscreen\npress Theme: Classic\nscroll #2 1000\nscreen\npress #14\npress Details\nscreen\n");
            string[] screens = output.Split("--- screen:");
            Assert.Contains("image 239x980", screens[1]);
            Assert.Contains("label \"Fallen\"", screens[1]);
            Assert.Contains("15 memorial plaques", screens[1]);
            Assert.DoesNotContain("label \"Jeb\"", screens[1]);
            // After the press, the button offers the other theme, showing that the switch took
            // effect.
            Assert.Contains("[1] button \"Theme: Alternate\"", screens[2]);
            Assert.Contains("label \"Jeb\"", screens[2]);
            Assert.Contains("== Individual Memorial Plaque", screens[3]);
            Assert.Contains("== Kerbal Information", screens[3]);
            Assert.Contains("label \"Jeb — Dead\"", screens[3]);
        }

        [Fact]
        public void DeathPlaquesFadeInOneAfterAnotherWithFlightResultsBehindThem()
        {
            // QuietFlight is left out so plaques appear. One second after the deaths no plaque has
            // faded in yet and the flight results are held back. At four seconds Jeb's plaque
            // shows alone. Bill's plaque comes only after Jeb's is closed, and the results are
            // shown only after both are closed.
            string output = Host.Run("new d\ncrew Jeb\ncrew Bill\nscene flight\nvessel X FLYING Jeb,Bill\nkill Jeb\nkill Bill\nresults\n" +
                "wait 1\nscreen\nwait 3\nscreen\npress Close\nwait 4\nscreen\npress Close\nwait 4\nscreen\n");
            string[] screens = output.Split("--- screen:");
            Assert.DoesNotContain("Individual Memorial Plaque", screens[1]);
            Assert.Contains("flight results held back", screens[1]);
            Assert.Contains("label \"Jeb\"", screens[2]);
            Assert.DoesNotContain("label \"Bill\"", screens[2]);
            Assert.Contains("label \"Bill\"", screens[3]);
            Assert.Contains("flight results held back", screens[3]);
            Assert.Contains("flight results shown", screens[4]);
        }

        [Fact]
        public void IndoorSignCountsDaysBesideTheHangarFlagAndSavesItsSettings()
        {
            string root = Host.NewRoot();
            // Warping 90000 s after Jeb's death gives 4 DAYS, as in LedgerTests with a 21600 s day
            // (90000 / 21600 ≈ 4.2). The slider and button change the sign's width to 3.0 m and
            // take it off its post, which moves it from (0.0, 3.2, 0.9) to (0.0, 3.0, 0.0).
            string output = Host.Run("new e\n" + QuietFlight + "crew Jeb\nscene flight\nvessel X FLYING Jeb\nkill Jeb\nwarp 90000\n" +
                "scene editor SPH\nscenery\nwait 2\nobjects\ntoolbar\npress Kerbal Memorial\npress Settings / Help\npress Indoor Accident Sign Settings\n" +
                "slide #27 3\npress #29\nwait 2\nobjects\n", root);
            Assert.Contains("EditorAccidentSign shows \"4 DAYS\"", output);
            Assert.Contains("object KerbalMemorial Accident Sign at (0.0, 3.2, 0.9) size (3.6,", output);
            Assert.Contains("object KerbalMemorial Accident Sign at (0.0, 3.0, 0.0) size (3.0,", output);
            // Sign settings are written under the mod's PluginData folder, not the save, so they
            // outlast the game.
            string settings = File.ReadAllText(Path.Combine(root, "GameData", "KerbalMemorial", "PluginData", "SignSettings.cfg"));
            Assert.Contains("widthMeters = 3.0", settings);
            Assert.Contains("postMounted = false", settings);
        }

        [Fact]
        public void OutdoorSignsAndWallStandAtTheSpaceCentreAndTheirSettingsSave()
        {
            string root = Host.NewRoot();
            // A 50000 s warp shows 2 DAYS on the flight sign (50000 / 21600 ≈ 2.3). Choosing the
            // flat flag pole and 6 rows and saving moves the wall to the flag pole. Reset All to
            // Defaults then moves it back to the astronaut complex.
            string output = Host.Run("new o\n" + QuietFlight + "crew Jeb\nscene flight\nscenery\nvessel X PRELAUNCH Jeb\nkill Jeb\nwarp 50000\nwait 4\nobjects\n" +
                "toolbar\npress Kerbal Memorial\npress Settings / Help\npress Outdoor Accident Sign Settings\npress Flag pole (flat)\npress 6 rows\npress Save\nwait 4\nobjects\n" +
                "press Reset All to Defaults\npress Confirm Reset\nwait 4\nobjects\n", root);
            // Each "> objects" prompt starts a part, so parts[1], [2] and [3] are the object lists
            // before the change, after the save and after the reset.
            string[] parts = output.Split("> objects");
            Assert.Contains("object KerbalMemorial VAB outdoor accident sign", parts[1]);
            Assert.Contains("object KerbalMemorial MEMORIALWALL_ASTRONAUTCOMPLEX outdoor memorial wall", parts[1]);
            Assert.Contains("FlightAccidentSigns shows \"2 DAYS\"", parts[1]);
            Assert.Contains("object KerbalMemorial MEMORIALWALL_FLAGPOLE outdoor memorial wall", parts[2]);
            Assert.DoesNotContain("MEMORIALWALL_ASTRONAUTCOMPLEX", parts[2]);
            Assert.Contains("MEMORIALWALL_ASTRONAUTCOMPLEX outdoor memorial wall", parts[3]);
            string settings = File.ReadAllText(Path.Combine(root, "GameData", "KerbalMemorial", "PluginData", "OutdoorSignSettings.cfg"));
            Assert.Contains("memorialLocation = MEMORIALWALL_ASTRONAUTCOMPLEX", settings);
            // The settings file ends up holding the defaults that the reset wrote back.
            Assert.Contains("wallRows = 3", settings);
        }

        [Fact]
        public void WallPartShowsPagesOfEighteenWithPageButtonsAndTheAlternateVariant()
        {
            // Nineteen kerbals created already Dead fill one 18-plaque page and one more, so the
            // first page shows 18 and the next page shows 1. Switching to the alternate variant
            // keeps page two and changes the plaque material from bronze to steel.
            string dead = string.Concat(Enumerable.Range(1, 19).Select(i => "crew Dead" + i + " Pilot Dead\n"));
            string output = Host.Run("new part\n" + QuietFlight + dead + "wait 2\nscene editor VAB\npart KerbalMemorialWall\npartevent NextPage\nvariant Alternate\n");
            // Splitting on the "> " prompt gives one chunk per command, each starting with the
            // command text, which picks out the part, partevent and variant outputs.
            string[] menus = output.Split("> ");
            Assert.Contains("Memorial page: 1 / 2 (19 fatalities)", menus.Single(m => m.StartsWith("part ")));
            Assert.Contains("plaques shown: 18 (KM plaque bronze)", menus.Single(m => m.StartsWith("part ")));
            Assert.Contains("[Next memorial page]", menus.Single(m => m.StartsWith("part ")));
            Assert.Contains("plaques shown: 1 (KM plaque bronze)", menus.Single(m => m.StartsWith("partevent")));
            Assert.Contains("[Previous memorial page]", menus.Single(m => m.StartsWith("partevent")));
            Assert.Contains("plaques shown: 1 (KM plaque steel)", menus.Single(m => m.StartsWith("variant")));
        }

        [Fact]
        public void AnotherModReportsADeathWithItsCause()
        {
            // The report command stands in for another mod announcing a death. Its free-text cause
            // is used as given, and the evidence names the host mod.
            string screen = Host.LastScreen(Host.Run("new api\n" + QuietFlight + "crew Jeb\nscene flight\nvessel X FLYING Jeb\nreport Jeb Eaten by the Kraken\ntoolbar\npress Kerbal Memorial\nscreen\n"));
            Assert.Contains("Cause: Eaten by the Kraken", screen);
            Assert.Contains("Evidence: Host mod", screen);
        }

        [Fact]
        public void FlightTrackerFiguresShowInTheDetails()
        {
            // With FlightTracker installed, the first flight of 3900 s is recovered and counts as
            // one completed flight of 1 hour 5 minutes. The second flight ends in death, and the
            // firsts command adds one world first.
            string screen = Host.LastScreen(Host.Run("install FlightTracker\nnew ft\n" + QuietFlight + "crew Jeb\nscene flight\n" +
                "vessel X PRELAUNCH Jeb\nlaunch\nwarp 3900\nrecover\nvessel Y PRELAUNCH Jeb\nlaunch\nfirsts Jeb\nkill Jeb\ntoolbar\npress Kerbal Memorial\nscreen\n"));
            Assert.Contains("Number of completed flights: 1", screen);
            Assert.Contains("Recorded Mission Time (completed): 0 days, 1 hour, 5 minutes", screen);
            Assert.Contains("Number of World Firsts: 1", screen);
        }
    }
}
