// Stand-in for the game's own running: the assembly loader, addon and scenario creation per
// scene, the current game with its settings and roster, saving and loading persistent.sfs, the
// universal time and calendar, screen messages and popups.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8 }
public enum ScenarioCreationOptions { None = 0, AddToAllGames = 3 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -3, MainMenu = 2, EditorAny = 6, Flight = 7 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public readonly ScenarioCreationOptions createOptions;
    public readonly GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

public class ScenarioModule : MonoBehaviour
{
    protected void Awake() => OnAwake();
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public class UISkinDef { public string name = "KSP window"; }

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name, path, url;
    }
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
    /// <summary>Loads every DLL under GameData; url is its folder relative to GameData.</summary>
    public static void LoadPlugins()
    {
        string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (!Directory.Exists(gameData)) return;
        foreach (string file in Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(file)).Substring(Path.GetFullPath(gameData).Length).Trim(Path.DirectorySeparatorChar).Replace('\\', '/');
            Add(Assembly.LoadFrom(file), folder, Path.GetFullPath(file));
        }
    }
    public static void Add(Assembly assembly, string url, string path) =>
        loadedAssemblies.Add(new LoadedAssembly { assembly = assembly, name = assembly.GetName().Name, url = url, path = path });
    public static IEnumerable<Type> Types() => loadedAssemblies.Select(a => a.assembly).Distinct().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } });
    public static Type FindType(string name) => Types().FirstOrDefault(t => t.Name == name || t.FullName == name);
}

public static class HighLogic
{
    private static readonly HashSet<Type> onceCreated = new HashSet<Type>();
    public static Game CurrentGame;
    public static string SaveFolder = "";
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static readonly GUISkin Skin = new GUISkin { name = "KSP window" };
    public static readonly UISkinDef UISkin = new UISkinDef();

    /// <summary>Creates the Instantly addons, as the game does once its assemblies are loaded.</summary>
    public static void StartUp() => CreateAddons(a => a.startup == KSPAddon.Startup.Instantly);

    /// <summary>
    /// Saves the scene's scenario modules into the game, destroys the scene, then creates the new
    /// scene's addons and scenario modules, handing each module its node from the game.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        // Saving, unloading and creating the new scene's objects all happen inside this call in
        // the stub, while the game switches scenes over later frames.
        StoreScenarios();
        EngineHost.UnloadScene();
        LoadedScene = scene;
        CreateAddons(a => a.startup == KSPAddon.Startup.EveryScene && scene != GameScenes.LOADING || (int)a.startup == (int)scene);
        if (CurrentGame == null) return;
        foreach (Type type in AssemblyLoader.Types().Where(t => typeof(ScenarioModule).IsAssignableFrom(t) && !t.IsAbstract))
        {
            KSPScenario info = type.GetCustomAttribute<KSPScenario>();
            if (info == null || info.createOptions == ScenarioCreationOptions.None || !info.tgtScenes.Contains(scene)) continue;
            var module = (ScenarioModule)new GameObject(type.Name).AddComponent(type);
            ConfigNode node = CurrentGame.Scenario(type.Name);
            module.OnLoad(node);
        }
    }
    /// <summary>Each live scenario module writes its node into the current game.</summary>
    public static void StoreScenarios()
    {
        if (CurrentGame == null) return;
        foreach (ScenarioModule module in UnityEngine.Object.FindObjectsOfType<ScenarioModule>())
        {
            var node = new ConfigNode("SCENARIO");
            node.AddValue("name", module.GetType().Name);
            module.OnSave(node);
            CurrentGame.scenarios[module.GetType().Name] = node;
        }
    }
    private static void CreateAddons(Func<KSPAddon, bool> fits)
    {
        foreach (Type type in AssemblyLoader.Types().Where(t => typeof(MonoBehaviour).IsAssignableFrom(t)))
        {
            KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
            if (addon == null || !fits(addon) || addon.once && onceCreated.Contains(type)) continue;
            var go = new GameObject(type.Name);
            // In this stub a once addon's object is always kept across scenes. The game only keeps
            // such an addon from being made again, and leaves any DontDestroyOnLoad call to the
            // addon itself.
            if (addon.once) { onceCreated.Add(type); UnityEngine.Object.DontDestroyOnLoad(go); }
            go.AddComponent(type);
        }
    }
}

public class GameParameters
{
    [Flags] public enum GameMode { SANDBOX = 1, CAREER = 2, SCIENCE = 4, ANY = 15 }
    [AttributeUsage(AttributeTargets.Field)]
    public class CustomParameterUI : Attribute { public string title, toolTip = ""; public CustomParameterUI(string title) { this.title = title; } }
    [AttributeUsage(AttributeTargets.Field)]
    public class CustomFloatParameterUI : Attribute
    {
        public string title, toolTip = "", displayFormat = "";
        public float minValue, maxValue = 1;
        public int stepCount = 11;
        public CustomFloatParameterUI(string title) { this.title = title; }
    }
    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string Section { get; }
        public virtual string DisplaySection => Section;
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }
        internal IEnumerable<FieldInfo> Options => GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Where(f => f.IsDefined(typeof(CustomParameterUI)) || f.IsDefined(typeof(CustomFloatParameterUI)));
        public void Save(ConfigNode node) { foreach (FieldInfo f in Options) node.AddValue(f.Name, Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)); }
        public void Load(ConfigNode node)
        {
            foreach (FieldInfo f in Options)
            {
                string text = node.GetValue(f.Name);
                if (text != null) f.SetValue(this, Convert.ChangeType(text, f.FieldType, CultureInfo.InvariantCulture));
            }
        }
    }
    private readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();
    internal ConfigNode saved = new ConfigNode("PARAMETERS");
    /// <summary>One instance per type, made on first use with any values the save holds.</summary>
    public T CustomParams<T>() where T : CustomParameterNode => (T)CustomParams(typeof(T));
    public CustomParameterNode CustomParams(Type type)
    {
        if (custom.TryGetValue(type, out CustomParameterNode node)) return node;
        node = (CustomParameterNode)Activator.CreateInstance(type);
        ConfigNode values = saved.GetNode(type.Name);
        if (values != null) node.Load(values);
        return custom[type] = node;
    }
    internal void Save(ConfigNode node)
    {
        foreach (ConfigNode kept in saved.nodes.Where(n => custom.Keys.All(t => t.Name != n.name))) node.AddNode(kept);
        foreach (var entry in custom) entry.Value.Save(node.AddNode(entry.Key.Name));
    }
}

public class FlightLog
{
    public sealed class Entry { public int flight; public string type, target; }
    public int Flight;
    public readonly List<Entry> Entries = new List<Entry>();
    public void AddEntry(string type, string target) => Entries.Add(new Entry { flight = Flight, type = type, target = target });
    public void AddFlight() => Flight++;
    /// <summary>The game's log node: the flight count, then one "flight = type,target" line an entry.</summary>
    public void Save(ConfigNode node)
    {
        node.AddValue("flight", Flight);
        foreach (Entry e in Entries) node.AddValue(e.flight.ToString(CultureInfo.InvariantCulture), string.IsNullOrEmpty(e.target) ? e.type : e.type + "," + e.target);
    }
    public void Load(ConfigNode node)
    {
        int.TryParse(node.GetValue("flight"), out Flight);
        foreach (ConfigNode.Value v in node.values)
            if (int.TryParse(v.name, out int flight))
            {
                string[] parts = v.value.Split(new[] { ',' }, 2);
                Entries.Add(new Entry { flight = flight, type = parts[0], target = parts.Length > 1 ? parts[1] : "" });
            }
    }
}

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public enum Gender { Male, Female }
    public enum KerbalType { Crew, Tourist }
    private RosterStatus status;
    public string name;
    public string trait = "Pilot";
    public Gender gender;
    public KerbalType type = KerbalType.Crew;
    public int experienceLevel;
    public FlightLog careerLog = new FlightLog(), flightLog = new FlightLog();
    public Kerbal KerbalRef;
    public ProtoCrewMember(KerbalType type, string name) { this.type = type; this.name = name; }
    /// <summary>A crew member whose status is already set, as one read from a save.</summary>
    public ProtoCrewMember(KerbalType type, string name, RosterStatus status) : this(type, name) { this.status = status; }
    /// <summary>A change fires onKerbalStatusChange before and onKerbalStatusChanged after, as in the game.</summary>
    public RosterStatus rosterStatus
    {
        get { return status; }
        set
        {
            RosterStatus old = status;
            if (old == value) return;
            GameEvents.onKerbalStatusChange.Fire(this, old, value);
            status = value;
            GameEvents.onKerbalStatusChanged.Fire(this, old, value);
        }
    }
    public bool ChangeName(string newName)
    {
        string old = name;
        name = newName;
        GameEvents.onKerbalNameChanged.Fire(this, old, newName);
        return true;
    }
    internal void Save(ConfigNode node)
    {
        node.AddValue("name", name); node.AddValue("type", type); node.AddValue("trait", trait); node.AddValue("gender", gender);
        node.AddValue("state", status); node.AddValue("experienceLevel", experienceLevel);
        careerLog.Save(node.AddNode("CAREER_LOG")); flightLog.Save(node.AddNode("FLIGHT_LOG"));
    }
    internal static ProtoCrewMember Load(ConfigNode node)
    {
        var crew = new ProtoCrewMember((KerbalType)Enum.Parse(typeof(KerbalType), node.GetValue("type")), node.GetValue("name"))
        {
            trait = node.GetValue("trait"), gender = (Gender)Enum.Parse(typeof(Gender), node.GetValue("gender")),
            status = (RosterStatus)Enum.Parse(typeof(RosterStatus), node.GetValue("state")), experienceLevel = int.Parse(node.GetValue("experienceLevel"))
        };
        crew.careerLog.Load(node.GetNode("CAREER_LOG")); crew.flightLog.Load(node.GetNode("FLIGHT_LOG"));
        return crew;
    }
}

public class KerbalRoster
{
    private readonly List<ProtoCrewMember> all = new List<ProtoCrewMember>();
    public IEnumerable<ProtoCrewMember> Crew => all.Where(c => c.type == ProtoCrewMember.KerbalType.Crew).ToArray();
    public IEnumerable<ProtoCrewMember> Tourist => all.Where(c => c.type == ProtoCrewMember.KerbalType.Tourist).ToArray();
    public int Count => all.Count;
    public ProtoCrewMember this[string name] => all.FirstOrDefault(c => c.name == name);
    public void AddCrewMember(ProtoCrewMember crew) => all.Add(crew);
    internal IEnumerable<ProtoCrewMember> All => all;
}

public class Game
{
    public string Title = "";
    public readonly GameParameters Parameters = new GameParameters();
    public readonly KerbalRoster CrewRoster = new KerbalRoster();
    internal readonly Dictionary<string, ConfigNode> scenarios = new Dictionary<string, ConfigNode>();
    internal ConfigNode Scenario(string name)
    {
        if (!scenarios.TryGetValue(name, out ConfigNode node)) { node = new ConfigNode("SCENARIO"); node.AddValue("name", name); scenarios[name] = node; }
        return node;
    }
}

/// <summary>Writes and reads saves/&lt;folder&gt;/&lt;file&gt;.sfs under the game root, persistent.sfs unless named.</summary>
public static class GamePersistence
{
    public static string SavePath(string folder, string file = "persistent") => Path.Combine(KSPUtil.ApplicationRootPath, "saves", folder, file + ".sfs");
    public static string SaveGame(Game game, string folder, string file = "persistent")
    {
        HighLogic.StoreScenarios();
        var root = new ConfigNode();
        ConfigNode node = root.AddNode("GAME");
        node.AddValue("Title", game.Title);
        node.AddValue("UT", Planetarium.GetUniversalTime().ToString("R", CultureInfo.InvariantCulture));
        game.Parameters.Save(node.AddNode("PARAMETERS"));
        ConfigNode roster = node.AddNode("ROSTER");
        foreach (ProtoCrewMember crew in game.CrewRoster.All) crew.Save(roster.AddNode("KERBAL"));
        foreach (ConfigNode scenario in game.scenarios.Values) node.AddNode(scenario);
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath(folder, file)));
        root.Save(SavePath(folder, file));
        return SavePath(folder, file);
    }
    public static Game LoadGame(string folder, string file = "persistent")
    {
        ConfigNode node = ConfigNode.Load(SavePath(folder, file))?.GetNode("GAME");
        if (node == null) return null;
        var game = new Game { Title = node.GetValue("Title") };
        game.Parameters.saved = node.GetNode("PARAMETERS") ?? new ConfigNode("PARAMETERS");
        foreach (ConfigNode kerbal in node.GetNode("ROSTER")?.GetNodes("KERBAL") ?? new ConfigNode[0]) game.CrewRoster.AddCrewMember(ProtoCrewMember.Load(kerbal));
        foreach (ConfigNode scenario in node.GetNodes("SCENARIO")) game.scenarios[scenario.GetValue("name")] = scenario;
        Planetarium.SetUniversalTime(double.Parse(node.GetValue("UT"), CultureInfo.InvariantCulture));
        return game;
    }
}

public static class Planetarium
{
    private static double universalTime;
    public static double GetUniversalTime() => universalTime;
    /// <summary>
    /// The clock moves only when SetUniversalTime is called in this stub, while the game advances
    /// universal time on its own as play goes on.
    /// </summary>
    public static void SetUniversalTime(double ut) => universalTime = ut;
}

public interface IDateTimeFormatter { int Minute { get; } int Hour { get; } int Day { get; } int Year { get; } }

public static class KSPUtil
{
    private sealed class KerbinCalendar : IDateTimeFormatter
    {
        public int Minute => 60;
        public int Hour => 3600;
        public int Day => 6 * 3600;
        public int Year => 426 * 6 * 3600;
    }
    public static string ApplicationRootPath = "";
    public static IDateTimeFormatter dateTimeFormatter = new KerbinCalendar();
    /// <summary>"Year 1, Day 1" at UT 0, with 6-hour days and 426-day years.</summary>
    public static string PrintDateCompact(double time, bool includeTime, bool includeSeconds = false)
    {
        long seconds = (long)Math.Floor(Math.Max(0, time));
        long year = seconds / dateTimeFormatter.Year + 1, day = seconds % dateTimeFormatter.Year / dateTimeFormatter.Day + 1;
        long rest = seconds % dateTimeFormatter.Day;
        string text = "Year " + year + ", Day " + day;
        if (includeTime) text += string.Format(CultureInfo.InvariantCulture, " - {0:00}:{1:00}", rest / 3600, rest % 3600 / 60);
        if (includeTime && includeSeconds) text += string.Format(CultureInfo.InvariantCulture, ":{0:00}", rest % 60);
        return text;
    }
}

public enum ScreenMessageStyle { UPPER_LEFT }

public static class ScreenMessages
{
    public sealed class Message { public string text; public float until; public ScreenMessageStyle style; }
    public static readonly List<Message> Active = new List<Message>();
    /// <summary>
    /// Nothing is returned in this stub, while the game returns the posted message so a caller can
    /// remove it early.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style) =>
        Active.Add(new Message { text = message, until = Time.realtimeSinceStartup + duration, style = style });
    /// <summary>The messages still on screen.</summary>
    public static IEnumerable<Message> Showing() { Active.RemoveAll(m => m.until < Time.realtimeSinceStartup); return Active.ToArray(); }
}

/// <summary>A window with the message and one button that closes it; it goes with the scene unless it persists.</summary>
public class PopupDialog : MonoBehaviour
{
    public string title, message, button;
    private Rect rect;
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title, string message,
        string buttonMessage, bool persistAcrossScenes, UISkinDef skin, bool isModal = true, string titleExtra = "")
    {
        var dialog = new GameObject(dialogName).AddComponent<PopupDialog>();
        dialog.title = title; dialog.message = message; dialog.button = buttonMessage;
        // In this stub the window is always 400 by 200, placed from anchorMin alone, and it is
        // never modal. anchorMax, skin, isModal and titleExtra are ignored, while the game's
        // dialog uses the anchors and the skin to lay itself out.
        dialog.rect = new Rect(anchorMin.x * Screen.width - 200, anchorMin.y * Screen.height - 100, 400, 200);
        if (persistAcrossScenes) DontDestroyOnLoad(dialog);
        return dialog;
    }
    private void OnGUI() => GUILayout.Window(GetInstanceID(), rect, id =>
    {
        GUILayout.Label(message);
        if (GUILayout.Button(button)) Destroy(gameObject);
    }, title);
}
