// The start: a short console program that plays the game's part over the stand-ins. It loads
// the plug-ins from <root>/GameData, starts at the main menu, then reads commands, one a line,
// from a script file or standard input, and prints what each does and what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Dialogs;
using ToolbarControl_NS;
using UnityEngine;

/// <summary>
/// Runs a game session from a text script. Main reads command lines, Run dispatches each one, Boot
/// starts the game once, and Frames advances time; every command shares the static fields below.
/// </summary>
static class Program
{
    /// <summary>
    /// Game seconds per simulated frame; wait turns seconds into frames with it, so wait 1 gives
    /// round(1 / 0.1) = 10 frames, and a running game clock moves this much each frame.
    /// </summary>
    const float FrameSeconds = .1f;
    /// <summary>
    /// Starts as the folder RepoRoot finds; a --root argument replaces it, and Boot reads it once
    /// to set the application root path, so it has to be settled before the first command that
    /// boots.
    /// </summary>
    static string root = RepoRoot();
    /// <summary>
    /// Set by the first command other than install; it keeps Boot to a single run and makes any
    /// later install throw.
    /// </summary>
    static bool booted;
    /// <summary>
    /// Assemblies queued by install; Boot registers them after the GameData plug-ins, so only
    /// installs made before every other command count.
    /// </summary>
    static readonly List<Assembly> optional = new List<Assembly>();
    /// <summary>
    /// The part made by the part command, which partevent, variant and PrintPart act on; LoadScene
    /// clears it, so it never outlives its scene and those commands throw after a scene change.
    /// </summary>
    static Part shownPart;

    /// <summary>
    /// Returns 0 when every command succeeded and 1 when any failed; a failing command is reported
    /// and counted but the script keeps running.
    /// </summary>
    static int Main(string[] args)
    {
        // Any word that is not --root or its value becomes the script path, and the last one wins;
        // a trailing --root with no value is itself taken as the script path, and with no script
        // commands come from standard input.
        string script = null;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--root" && i + 1 < args.Length) root = Path.GetFullPath(args[++i]);
            else script = args[i];
        // Engine log lines are written straight to the console, so they appear in order between
        // the commands that caused them.
        EngineHost.LogSink = (level, text) => Console.WriteLine("log [" + level + "] " + text);
        TextReader input = script == null ? Console.In : new StreamReader(script);
        int failures = 0;
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Runs of spaces split into words and empty entries are dropped, so arguments cannot
            // hold spaces except where a command joins the tail with Rest; any exception,
            // including an index error from too few words, is printed and counted.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { failures++; Console.WriteLine("error: " + e.Message); }
        }
        return failures == 0 ? 0 : 1;
    }

    /// <summary>The repository that holds this build of the host, else the current folder.</summary>
    static string RepoRoot()
    {
        // Walks up from the build output folder to the first ancestor holding the solution file,
        // so GameData is found whether the host runs from bin or elsewhere; with no such ancestor
        // the working folder is used.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "KerbalMemorial.sln"))) return dir.FullName;
        return Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Start-up order is: root path, GameData plug-ins, installed assemblies, HighLogic start, main
    /// menu, then two frames, so the menu has run before the first command acts on it.
    /// </summary>
    static void Boot()
    {
        if (booted) return;
        booted = true;
        // The root is stored with a trailing separator, so /repo becomes /repo/.
        KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
        AssemblyLoader.LoadPlugins();
        // Each installed assembly is registered under <assembly name>/Plugins with its own file
        // location.
        foreach (Assembly assembly in optional)
            AssemblyLoader.Add(assembly, assembly.GetName().Name + "/Plugins", assembly.Location);
        HighLogic.StartUp();
        HighLogic.LoadScene(GameScenes.MAINMENU);
        Frames(2);
    }

    /// <summary>
    /// Each frame advances the clock when it is running, refreshes every vessel's position, then
    /// lets the engine run one frame of FrameSeconds.
    /// </summary>
    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Game time runs only with a game loaded, not paused, and in flight, the space centre
            // or the tracking station; in the menu or editor, frames pass while the clock stands
            // still.
            bool clock = HighLogic.CurrentGame != null && !FlightDriver.Pause &&
                (HighLogic.LoadedScene == GameScenes.FLIGHT || HighLogic.LoadedScene == GameScenes.SPACECENTER || HighLogic.LoadedScene == GameScenes.TRACKSTATION);
            if (clock) Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + FrameSeconds);
            // The list is copied first, so vessels created or destroyed during the frame do not
            // disturb this loop; null entries are skipped.
            foreach (Vessel v in FlightGlobals.Vessels.ToArray()) if (v != null) v.UpdatePosition();
            EngineHost.RunFrame(FrameSeconds);
        }
    }

    /// <summary>
    /// With no game loaded the null-conditional yields null, and a roster lookup that gives null is
    /// treated the same: both throw an ArgumentException naming the crew member.
    /// </summary>
    static ProtoCrewMember Crew(string name) => HighLogic.CurrentGame?.CrewRoster[name] ?? throw new ArgumentException("No crew member " + name);
    /// <summary>
    /// Reads word i as an invariant-culture number, so 1.5 always uses a dot; a missing word gives
    /// the fallback, while a malformed one throws.
    /// </summary>
    static double Number(string[] a, int i, double fallback) => a.Length > i ? double.Parse(a[i], CultureInfo.InvariantCulture) : fallback;
    /// <summary>
    /// Joins the words from index from onward with single spaces, so ["kill","Jeb","fell","down"]
    /// from 2 gives "fell down"; runs of spaces in the input come back as one.
    /// </summary>
    static string Rest(string[] a, int from) => string.Join(" ", a.Skip(from));

    /// <summary>
    /// The first word names the command, in any case; the other words are positional arguments, and
    /// too few of them throw out to Main.
    /// </summary>
    static void Run(string[] a)
    {
        string command = a[0].ToLowerInvariant();
        if (command == "install")
        {
            // Handled before Boot because a queued assembly is only registered while plug-ins
            // load; once the game has started, install throws.
            if (booted) throw new InvalidOperationException("install must come before the game starts");
            // The name krash, in any case, queues the KRASH assembly; any other name queues the
            // FlightTracker assembly.
            optional.Add(a[1].ToLowerInvariant() == "krash" ? typeof(KRASH.KRASHShelter).Assembly : typeof(FlightTracker.FlightTrackerApi).Assembly);
            Console.WriteLine("installed " + a[1]);
            return;
        }
        // Every command except install boots the game first, so the first such command also
        // triggers start-up.
        Boot();
        switch (command)
        {
            case "new":
                // A new game titled and saved under a[1] starts with the clock at 0 and opens at
                // the space centre.
                HighLogic.LoadScene(GameScenes.LOADING);
                HighLogic.CurrentGame = new Game { Title = a[1] };
                HighLogic.SaveFolder = a[1];
                Planetarium.SetUniversalTime(0);
                LoadScene(GameScenes.SPACECENTER);
                break;
            case "load": LoadGame(a[1]); break;
            case "save":
                // Prints whatever SaveGame returns for the current game and save folder.
                Console.WriteLine("saved " + GamePersistence.SaveGame(HighLogic.CurrentGame, HighLogic.SaveFolder));
                break;
            case "option":
                SetOption(a[1], a[2]);
                break;
            case "crew":
                // Usage is crew <name> [trait] [status]: the trait Tourist makes a tourist and any
                // other trait a crew member, the trait defaults to Pilot, and the status is parsed
                // case-insensitively with Available as default; crew Bill Engineer Assigned adds
                // an Assigned Crew member with trait Engineer.
                var crew = new ProtoCrewMember(a.Length > 2 && a[2] == "Tourist" ? ProtoCrewMember.KerbalType.Tourist : ProtoCrewMember.KerbalType.Crew, a[1], a.Length > 3 ? Enum.Parse<ProtoCrewMember.RosterStatus>(a[3], true) : ProtoCrewMember.RosterStatus.Available) { trait = a.Length > 2 ? a[2] : "Pilot" };
                HighLogic.CurrentGame.CrewRoster.AddCrewMember(crew);
                Console.WriteLine(crew.type + " " + crew.name + " (" + crew.trait + ", " + crew.rosterStatus + ")");
                break;
            case "scene":
                // The facility word only matters for the editor and defaults to VAB.
                LoadScene(SceneOf(a[1]), a.Length > 2 ? a[2] : "VAB");
                break;
            case "scenery":
                Scenery.Build();
                break;
            case "vessel":
                // Usage is vessel <name> <situation> [crew,crew|-] [altitude]: crew are
                // comma-separated roster names and - means none, so vessel Pod LANDED Jeb,Bill 5
                // spawns Pod landed 5 m above the pad with two crew.
                Flight.Spawn(a[1], Enum.Parse<Vessel.Situations>(a[2], true), a.Length > 3 && a[3] != "-" ? a[3].Split(',').Select(Crew).ToArray() : new ProtoCrewMember[0], Number(a, 4, 0));
                break;
            case "situation":
                Flight.Situation(Enum.Parse<Vessel.Situations>(a[1], true));
                // An optional altitude moves the active vessel over the pad; the position update
                // that follows makes the printed altitude reflect the move.
                if (a.Length > 2) Flight.Active.transform.position = Scenery.Surface(Number(a, 2, 0));
                Flight.Active.UpdatePosition();
                Console.WriteLine(Flight.Active.vesselName + " is " + Flight.Active.situation + " at " + Flight.Active.altitude.ToString("F0", CultureInfo.InvariantCulture) + " m");
                break;
            case "unload":
                // Snapshots the active vessel into a new ProtoVessel and marks it unloaded,
                // leaving its object in the scene.
                Flight.Active.protoVessel = new ProtoVessel(Flight.Active); Flight.Active.loaded = false;
                Console.WriteLine(Flight.Active.vesselName + " is unloaded");
                break;
            case "launch": Flight.Launch(); break;
            case "eva": Flight.Eva(Crew(a[1])); break;
            case "board": Flight.Board(Crew(a[1]), a[2]); break;
            case "transfer": Flight.Transfer(Crew(a[1])); break;
            case "recover": Flight.Recover(); break;
            case "accident": Flight.Accident(a); break;
            case "kill":
                ProtoCrewMember victim = Crew(a[1]);
                Part where = Flight.FindCrewPart(victim);
                // The killed event fires before the death is logged, the status set to Dead and
                // the crew member taken out of the part, so listeners still find them alive and
                // aboard; the words after the name become the event text.
                GameEvents.onCrewKilled.Fire(new EventReport(FlightEvents.CREW_KILLED, where, victim.name, null, 0, Rest(a, 2)));
                // A crew member in no part gets the death logged at the home body; before any body
                // exists, that name is null.
                victim.careerLog.AddEntry("Die", (where?.vessel.mainBody ?? Scenery.Home)?.bodyName);
                victim.rosterStatus = ProtoCrewMember.RosterStatus.Dead;
                where?.protoModuleCrew.Remove(victim);
                Console.WriteLine(victim.name + " was killed");
                break;
            case "status":
                // Sets the roster status directly, with no game event fired.
                Crew(a[1]).rosterStatus = Enum.Parse<ProtoCrewMember.RosterStatus>(a[2], true);
                Console.WriteLine(a[1] + " is " + Crew(a[1]).rosterStatus);
                break;
            case "leftfordead":
                GameEvents.OnCrewmemberLeftForDead.Fire(Crew(a[1]), 0);
                break;
            case "rename":
                // Later commands have to use the new name, since Crew looks people up by name.
                Crew(a[1]).ChangeName(a[2]);
                Console.WriteLine(a[1] + " is now " + a[2]);
                break;
            // The default is one second (10 frames); 0.25 s gives round(2.5) = 2 frames, because
            // Math.Round rounds halves to even.
            case "wait": Frames((int)Math.Round(Number(a, 1, 1) / FrameSeconds)); break;
            case "warp":
                // Jumps the clock by a[1] seconds in one step whatever the scene or pause state,
                // then runs one frame so the new time is seen before the date prints; the default
                // is 0.
                Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + Number(a, 1, 0));
                Frames(1);
                Console.WriteLine("now " + KSPUtil.PrintDateCompact(Planetarium.GetUniversalTime(), true));
                break;
            case "pause":
                // Pausing sets three things: FlightDriver.Pause stops the clock in Frames, a time
                // scale of 0 stops engine time, and the event tells listeners; one frame lets them
                // react.
                FlightDriver.Pause = true; Time.timeScale = 0; GameEvents.onGamePause.Fire(); Frames(1); break;
            case "unpause":
                FlightDriver.Pause = false; Time.timeScale = 1; GameEvents.onGameUnpause.Fire(); Frames(1); break;
            case "toolbar":
                // Only the first button in ToolbarControl.Buttons is clicked; with none registered
                // the command throws.
                ToolbarControl button = ToolbarControl.Buttons.FirstOrDefault() ?? throw new InvalidOperationException("No toolbar button");
                button.Click(); Frames(1);
                Console.WriteLine("toolbar button " + (button.Enabled ? "on" : "off"));
                break;
            case "press":
                // press #n presses the control numbered n; any other argument is joined into a
                // label and the control is pressed by that text.
                if (a[1].StartsWith("#")) EngineHost.PressNumber(int.Parse(a[1].Substring(1))); else EngineHost.Press(Rest(a, 1));
                Input();
                break;
            case "type":
                // The control number may be given with or without #, and the rest of the line is
                // the text typed.
                EngineHost.TypeInto(int.Parse(a[1].TrimStart('#')), Rest(a, 2)); Input();
                break;
            case "slide":
                EngineHost.Slide(int.Parse(a[1].TrimStart('#')), float.Parse(a[2], CultureInfo.InvariantCulture)); Input();
                break;
            case "scroll":
                EngineHost.Scroll(int.Parse(a[1].TrimStart('#')), float.Parse(a[2], CultureInfo.InvariantCulture)); Input();
                break;
            case "drag":
                // Usage is drag x1 y1 x2 y2, from the first point to the second, with any missing
                // coordinate taken as 0; the result prints dragged or no window there.
                EngineHost.Drag(new Vector2((float)Number(a, 1, 0), (float)Number(a, 2, 0)), new Vector2((float)Number(a, 3, 0), (float)Number(a, 4, 0)));
                Input("dragged", "no window there");
                break;
            case "screen": PrintScreen(); break;
            // The name prefix defaults to KerbalMemorial.
            case "objects": PrintObjects(a.Length > 1 ? Rest(a, 1) : "KerbalMemorial"); break;
            // The image path may contain spaces and is resolved against the working folder.
            case "camera": Flight.Camera(Crew(a[1]), Path.GetFullPath(Rest(a, 2))); break;
            case "kerbal":
                // KerbalRef is set by the camera command, so the avatar state can only be set for
                // a crew member who already has one.
                Kerbal avatar = Crew(a[1]).KerbalRef ?? throw new InvalidOperationException("No camera for " + a[1]);
                avatar.state = Enum.Parse<Kerbal.States>(a[2], true);
                Console.WriteLine(a[1] + " avatar " + avatar.state);
                break;
            case "results":
                // Creates a flight results dialog and gives it one frame; the screen command then
                // reports whether it is shown or held back.
                new GameObject("FlightResultsDialog").AddComponent<FlightResultsDialog>();
                Frames(1);
                break;
            case "krash":
                // The simulator saves a revert point as it starts and reverts to it as it ends.
                bool simulating = a[1] == "on";
                // Order matters: turning on takes the revert save before the flag is set, and
                // turning off loads the revert save, clears the flag and deletes the file last.
                if (simulating) GamePersistence.SaveGame(HighLogic.CurrentGame, HighLogic.SaveFolder, "KRASHRevert");
                else LoadGame(HighLogic.SaveFolder, "KRASHRevert");
                KRASH.KRASHShelter.persistent.shelterSimulationActive = simulating;
                if (!simulating) File.Delete(GamePersistence.SavePath(HighLogic.SaveFolder, "KRASHRevert"));
                Console.WriteLine("simulation " + a[1]);
                break;
            case "firsts":
                // Records a world first under the id in a[1] through the FlightTracker singleton.
                FlightTracker.FlightTrackerApi.Instance.RecordWorldFirst(a[1]);
                break;
            case "report":
                // MemorialAPI is looked up by name through the loader and its static
                // ReportDeath(crew, cause, source) is called by reflection, with "Host mod" as the
                // source; its return value is printed.
                Type api = AssemblyLoader.FindType("KerbalMemorial.MemorialAPI") ?? throw new InvalidOperationException("No MemorialAPI");
                object reported = api.GetMethod("ReportDeath").Invoke(null, new object[] { Crew(a[1]), Rest(a, 2), "Host mod" });
                Console.WriteLine("ReportDeath: " + reported);
                break;
            case "part":
                // The new part sits 20 m along +Z, its modules start in Editor state in the editor
                // and Landed state elsewhere, and one frame runs before it prints.
                shownPart = PartLoader.CreatePart(a[1]);
                shownPart.transform.position = new Vector3(0, 0, 20);
                foreach (PartModule module in shownPart.Modules) module.OnStart(HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor : PartModule.StartState.Landed);
                Frames(1);
                PrintPart();
                break;
            case "partevent":
                // Modules are searched in order, and the first that gives a non-null event under
                // that name wins.
                BaseEvent ev = shownPart.Modules.Select(m => m.Events[a[1]]).FirstOrDefault(e => e != null) ?? throw new ArgumentException("No event " + a[1]);
                ev.Invoke(); Frames(1); PrintPart();
                break;
            case "variant":
                shownPart.FindModuleImplementing<ModulePartVariants>().SetVariant(a[1]);
                // Eleven frames (1.1 s of frame time) pass between switching the variant and
                // printing the part.
                Frames(11); PrintPart();
                break;
            // An unknown command throws, and Main counts it as a failure.
            default: throw new ArgumentException("Unknown command " + a[0]);
        }
    }

    /// <summary>
    /// Used by load and by krash off: it passes through the loading scene, reads the named file
    /// (persistent by default) from the folder, makes it the current game and save folder, then
    /// opens the space centre.
    /// </summary>
    static void LoadGame(string folder, string file = "persistent")
    {
        HighLogic.LoadScene(GameScenes.LOADING);
        // A null result from LoadGame throws, naming the folder.
        Game game = GamePersistence.LoadGame(folder, file) ?? throw new ArgumentException("No save " + folder);
        HighLogic.CurrentGame = game; HighLogic.SaveFolder = folder;
        LoadScene(GameScenes.SPACECENTER);
        Console.WriteLine("loaded " + folder + (file == "persistent" ? "" : " from " + file) + ": " + game.CrewRoster.Count + " crew, " + KSPUtil.PrintDateCompact(Planetarium.GetUniversalTime(), true));
    }

    /// <summary>
    /// Case-insensitive, accepts both spellings of space centre, and throws on any other name.
    /// </summary>
    static GameScenes SceneOf(string name)
    {
        switch (name.ToLowerInvariant())
        {
            case "mainmenu": return GameScenes.MAINMENU;
            case "spacecentre": case "spacecenter": return GameScenes.SPACECENTER;
            case "editor": return GameScenes.EDITOR;
            case "flight": return GameScenes.FLIGHT;
            case "trackingstation": return GameScenes.TRACKSTATION;
            default: throw new ArgumentException("Unknown scene " + name);
        }
    }

    /// <summary>
    /// Steps run in order: clear the ready flag and shown part, set the editor facility (None
    /// outside the editor), load the scene, build the body or editor cameras, mark flight ready,
    /// then run one frame.
    /// </summary>
    static void LoadScene(GameScenes scene, string facility = "VAB")
    {
        FlightGlobals.ready = false;
        shownPart = null;
        // The facility name is parsed case-insensitively, and a name that is not an EditorFacility
        // throws.
        EditorDriver.editorFacility = scene == GameScenes.EDITOR ? Enum.Parse<EditorFacility>(facility, true) : EditorFacility.None;
        HighLogic.LoadScene(scene);
        // The body is rebuilt on every such load, and Scenery.Body replaces FlightGlobals.Bodies
        // with it.
        if (scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER || scene == GameScenes.TRACKSTATION) Scenery.Body();
        if (scene == GameScenes.EDITOR) Scenery.Editor();
        // Flight is marked ready and onFlightReady fired only after the body exists, so listeners
        // find a home body.
        if (scene == GameScenes.FLIGHT) { FlightGlobals.ready = true; GameEvents.onFlightReady.Fire(); }
        Frames(1);
        Console.WriteLine("scene " + scene + (scene == GameScenes.EDITOR ? " " + EditorDriver.editorFacility : ""));
    }

    /// <summary>
    /// Searches every concrete CustomParameterNode type the loader knows; the first with a public
    /// field of that name takes the value in the current game's node for that type, and if none has
    /// it, the command throws.
    /// </summary>
    static void SetOption(string field, string value)
    {
        foreach (Type type in AssemblyLoader.Types().Where(t => typeof(GameParameters.CustomParameterNode).IsAssignableFrom(t) && !t.IsAbstract))
        {
            FieldInfo f = type.GetField(field);
            if (f == null) continue;
            // The text is converted to the field's type with the invariant culture, so option
            // enabled true sets a bool and 0.5 sets a float; a value that cannot convert throws.
            f.SetValue(HighLogic.CurrentGame.Parameters.CustomParams(type), Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
            Console.WriteLine(type.Name + "." + field + " = " + value);
            return;
        }
        throw new ArgumentException("No option " + field);
    }

    /// <summary>
    /// One frame runs before LastInputFound is read and one after, so the report follows a
    /// processed input and the next command sees its effects.
    /// </summary>
    static void Input(string found = "pressed", string missing = "no such control")
    {
        Frames(1);
        Console.WriteLine(EngineHost.LastInputFound ? found : missing);
        Frames(1);
    }

    /// <summary>
    /// Prints the scene and date, registered toolbar mods, each button's tooltip, state and icon
    /// size, screen messages, flight results dialogs, then the engine's own screen lines.
    /// </summary>
    static void PrintScreen()
    {
        Console.WriteLine("--- screen: " + HighLogic.LoadedScene + ", " + KSPUtil.PrintDateCompact(Planetarium.GetUniversalTime(), true) + " ---");
        if (ToolbarControl.RegisteredMods.Count > 0) Console.WriteLine("toolbar mods registered: " + string.Join(", ", ToolbarControl.RegisteredMods));
        foreach (ToolbarControl button in ToolbarControl.Buttons)
            Console.WriteLine("toolbar button " + button.ToolTip + " [" + (button.Enabled ? "on" : "off") + "]" + (button.Icon != null ? " icon " + button.Icon.width + "x" + button.Icon.height : ""));
        foreach (ScreenMessages.Message m in ScreenMessages.Showing()) Console.WriteLine("message " + m.text);
        foreach (FlightResultsDialog d in UnityEngine.Object.FindObjectsOfType<FlightResultsDialog>())
            Console.WriteLine("flight results " + (d.Showing ? "shown" : "held back"));
        foreach (string line in EngineHost.Screen) Console.WriteLine(line);
        Console.WriteLine("---");
    }

    static void PrintObjects(string prefix)
    {
        // Only objects active in the hierarchy whose names start with the prefix are listed; the
        // match is ordinal and case-sensitive.
        foreach (GameObject go in EngineHost.SceneObjects.Where(o => o.name.StartsWith(prefix, StringComparison.Ordinal) && o.activeInHierarchy))
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
            // The bounds start at the first renderer and grow to hold all of them; an object with
            // no renderers reports size zero.
            Bounds size = renderers.Length == 0 ? new Bounds() : renderers[0].bounds;
            foreach (Renderer r in renderers) size.Encapsulate(r.bounds);
            Console.WriteLine("object " + go.name + " at " + go.transform.position + " size " + size.size + " children " + go.transform.childCount);
        }
        // The signs' artwork is blank placeholder art, so the line each sign last painted is read out.
        foreach (MonoBehaviour sign in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            if (sign.GetType().GetField("lastLine", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(sign) is string line)
                Console.WriteLine(sign.GetType().Name + " shows \"" + line + "\"");
    }

    /// <summary>
    /// Lists the part's title and variant, then each module's fields and events that are visible in
    /// the current context, then the runtime plaques; throws when no part is shown.
    /// </summary>
    static void PrintPart()
    {
        if (shownPart == null) throw new InvalidOperationException("No part");
        bool editor = HighLogic.LoadedSceneIsEditor;
        Console.WriteLine("part " + shownPart.partInfo.title + (shownPart.FindModuleImplementing<ModulePartVariants>() is ModulePartVariants v ? " variant " + v.SelectedVariant?.Name : ""));
        foreach (PartModule module in shownPart.Modules)
        {
            // A field is shown only if it is public and carries a KSPField whose guiActiveEditor
            // (in the editor) or guiActive (elsewhere) is set.
            foreach (FieldInfo f in module.GetType().GetFields().Where(f => f.GetCustomAttribute<KSPField>() is KSPField k && (editor ? k.guiActiveEditor : k.guiActive)))
                Console.WriteLine("  " + f.GetCustomAttribute<KSPField>().guiName + ": " + f.GetValue(module));
            foreach (BaseEvent e in module.Events.Where(e => editor ? e.guiActiveEditor : e.guiActive))
                Console.WriteLine("  [" + e.guiName + "] (partevent " + e.name + ")");
        }
        // Plaques are counted by transform name among all the part's children, and the first one's
        // child mesh gives the material name printed.
        Transform[] plaques = shownPart.GetComponentsInChildren<Transform>().Where(t => t.name == "KerbalMemorialRuntimePlaque").ToArray();
        Console.WriteLine("  plaques shown: " + plaques.Length + (plaques.Length > 0 ? " (" + plaques[0].GetComponentInChildren<MeshRenderer>().sharedMaterial.name + ")" : ""));
    }
}
