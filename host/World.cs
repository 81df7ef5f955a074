// The host's game world: the home body, the space centre's buildings and ground, the hangar
// flag and floor, and the vessel, crew and accident actions that the game and player take.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds the world's scenery: the home body, the editor's cameras, flag and floor, and the space
/// centre's ground and buildings, all as plain game objects.
/// </summary>
static class Scenery
{
    /// <summary>
    /// Every scenery object is put on this layer.
    /// </summary>
    const int SceneryLayer = 15;
    /// <summary>
    /// Null until Body runs; Home returns it, and vessels take it as their main body.
    /// </summary>
    static CelestialBody body;

    /// <summary>Kerbin, placed so that latitude 0, longitude 0 is the world origin with +Y up, east +Z, north -X.</summary>
    public static void Body()
    {
        var go = new GameObject("Kerbin");
        body = go.AddComponent<CelestialBody>();
        body.pqsController = go.AddComponent<PQS>();
        // The centre sits one radius below the origin, so the body's surface touches the origin
        // and y acts as height above it.
        go.transform.position = new Vector3(0, (float)-body.Radius, 0);
        go.transform.rotation = Quaternion.AngleAxis(90, Vector3.forward);
        // Clearing first leaves exactly one body, however many scenes have been loaded.
        FlightGlobals.Bodies.Clear();
        FlightGlobals.Bodies.Add(body);
    }
    public static CelestialBody Home => body;
    /// <summary>The launch pad, east of the buildings, at the altitude given.</summary>
    public static Vector3 Surface(double altitude) => new Vector3(0, (float)altitude, 400);

    /// <summary>
    /// Creates an EditorDriver with a VAB camera and an SPH camera as its children.
    /// </summary>
    public static void Editor()
    {
        var driver = new GameObject("EditorDriver").AddComponent<EditorDriver>();
        driver.vabCamera = Camera<VABCamera>(driver.transform);
        driver.sphCamera = Camera<SPHCamera>(driver.transform);
    }
    /// <summary>
    /// Both cameras get the same world position (0, 10, 40) and a pivot at (0, 8, 30); a T other
    /// than VABCamera or SPHCamera fails the cast and throws.
    /// </summary>
    static T Camera<T>(Transform parent) where T : MonoBehaviour
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(parent, false);
        go.transform.position = new Vector3(0, 10, 40);
        var pivot = new GameObject("pivot").transform;
        pivot.SetParent(go.transform, false);
        pivot.position = new Vector3(0, 8, 30);
        T camera = go.AddComponent<T>();
        if (camera is VABCamera vab) vab.pivot = pivot; else ((SPHCamera)(object)camera).pivot = pivot;
        return camera;
    }

    public static void Build()
    {
        // The editor gets an 8 by 5 flag quad at height 12, with its renderer handed to the
        // EditorBackgroundFlag, and a 200 by 200 solid floor with no mesh.
        if (HighLogic.LoadedSceneIsEditor)
        {
            var flag = new GameObject("EditorBackgroundFlag").AddComponent<EditorBackgroundFlag>();
            GameObject cloth = Box("flag", flag.transform, new Vector3(0, 12, 0), new Vector3(8, 5, 1), Quad(), false);
            flag.flagMeshRenderer = cloth.GetComponent<MeshRenderer>();
            Box("floor", null, new Vector3(0, -.5f, 0), new Vector3(200, 1, 200), null, true);
            Console.WriteLine("scenery: " + EditorDriver.editorFacility + " flag and floor");
            return;
        }
        // The ground is a 6000 m square, 1 m thick and centred at y -0.5, so its top is at y 0.
        Box("Ground", null, new Vector3(0, -.5f, 0), new Vector3(6000, 1, 6000), null, true);
        // Buildings stand along the X axis at -300, -150, 0 and 120, each with its own size and
        // destructible-building id.
        Building("VehicleAssemblyBuilding", "SpaceCenter/VehicleAssemblyBuilding/Facility/VAB_lev3", -300, new Vector3(60, 80, 80));
        Building("SpaceplaneHangar", "SpaceCenter/SpaceplaneHangar/Facility/SPH_lev3", -150, new Vector3(60, 25, 50));
        Building("AstronautComplex", "SpaceCenter/AstronautComplex/Facility/mainBuilding", 0, new Vector3(40, 15, 40));
        Building("FlagPole", "SpaceCenter/FlagPole/Facility/flagPole", 120, new Vector3(3, 12, 3));
        Console.WriteLine("scenery: ground and 4 buildings");
    }
    /// <summary>
    /// Each building is a PQSCity parent at (x, 0, 0) holding a child with the DestructibleBuilding
    /// id, which holds a solid cube mesh.
    /// </summary>
    static void Building(string name, string id, float x, Vector3 size)
    {
        var city = new GameObject("KSC " + name);
        city.AddComponent<PQSCity>();
        city.transform.position = new Vector3(x, 0, 0);
        var building = new GameObject(name);
        building.layer = SceneryLayer;
        building.transform.SetParent(city.transform, false);
        building.AddComponent<DestructibleBuilding>().id = id;
        // The mesh is placed at half its height, so its base rests on y 0; the VAB, 80 high, is
        // centred at y 40.
        Box("mesh", building.transform, new Vector3(x, size.y / 2, 0), size, Cube(), true);
    }
    /// <summary>
    /// The object is parented first and then given a world position, and its local scale is the
    /// size; the mesh and the collider are each optional.
    /// </summary>
    static GameObject Box(string name, Transform parent, Vector3 position, Vector3 size, Mesh mesh, bool solid)
    {
        var go = new GameObject(name) { layer = SceneryLayer };
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.transform.localScale = size;
        if (mesh != null) { go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>(); }
        if (solid) go.AddComponent<BoxCollider>();
        return go;
    }
    static Mesh Cube()
    {
        var mesh = new Mesh { name = "cube" };
        // Bits 0, 1 and 2 of i choose -0.5 or +0.5 for x, y and z, so i = 5 (binary 101) gives
        // (0.5, -0.5, 0.5); the eight corners form a unit cube centred on the origin.
        mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f)).ToArray();
        // Twelve triangles, two for each face of the cube.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateBounds();
        return mesh;
    }
    static Mesh Quad()
    {
        // A unit square in the XY plane at z 0, split into two triangles.
        var mesh = new Mesh { name = "flag", vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0), new Vector3(.5f, -.5f, 0) } };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }
}

/// <summary>
/// Acts out what the game and player do to vessels and crew: it moves crew between parts, writes
/// their logs and fires the game events that listeners react to.
/// </summary>
static class Flight
{
    /// <summary>
    /// Throws when no vessel is active.
    /// </summary>
    internal static Vessel Active => FlightGlobals.ActiveVessel ?? throw new InvalidOperationException("No active vessel");
    /// <summary>The part that holds the crew member, or null.</summary>
    internal static Part FindCrewPart(ProtoCrewMember crew) => FlightGlobals.Vessels.Where(v => v != null).SelectMany(v => v.parts).FirstOrDefault(p => p.protoModuleCrew.Contains(crew));
    /// <summary>
    /// Like FindCrewPart, but throws when the crew member is in no part.
    /// </summary>
    static Part CrewPart(ProtoCrewMember crew) => FindCrewPart(crew) ?? throw new InvalidOperationException(crew.name + " is in no part");

    /// <summary>
    /// Each part is a child of the vessel and is appended to its parts list, so parts[0] is always
    /// the first part added.
    /// </summary>
    static Part AddPart(Vessel vessel, string name, string title)
    {
        var go = new GameObject(name);
        go.transform.SetParent(vessel.transform, false);
        Part part = go.AddComponent<Part>();
        part.partInfo = new AvailablePart { name = name, title = title };
        part.vessel = vessel;
        vessel.parts.Add(part);
        return part;
    }
    /// <summary>
    /// Creates the vessel at the given position on the home body and updates its position so its
    /// altitude is current.
    /// </summary>
    static Vessel NewVessel(string name, Vessel.Situations situation, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        Vessel vessel = go.AddComponent<Vessel>();
        vessel.vesselName = name; vessel.situation = situation; vessel.mainBody = Scenery.Home;
        vessel.UpdatePosition();
        return vessel;
    }
    /// <summary>
    /// Only works in flight. The first part is a pod of capacity 3 and the second a cabin of 4;
    /// every listed crew member goes into the pod and becomes Assigned, and the new vessel becomes
    /// the active one.
    /// </summary>
    public static void Spawn(string name, Vessel.Situations situation, ProtoCrewMember[] crew, double altitude)
    {
        if (!HighLogic.LoadedSceneIsFlight) throw new InvalidOperationException("Vessels are spawned in flight");
        Vessel vessel = NewVessel(name, situation, Scenery.Surface(altitude));
        Part pod = AddPart(vessel, "mk1pod", "Mk1 Command Pod");
        pod.CrewCapacity = 3;
        AddPart(vessel, "crewCabin", "Crew Cabin").CrewCapacity = 4;
        foreach (ProtoCrewMember c in crew) { pod.protoModuleCrew.Add(c); c.rosterStatus = ProtoCrewMember.RosterStatus.Assigned; }
        FlightGlobals.SetActiveVessel(vessel);
        Console.WriteLine("vessel " + name + " " + situation + " with " + (crew.Length == 0 ? "no crew" : string.Join(", ", crew.Select(c => c.name))));
    }
    /// <summary>
    /// Flight-log entry names for each situation; situations not listed change without any log
    /// entry.
    /// </summary>
    static readonly Dictionary<Vessel.Situations, string> LogEntries = new Dictionary<Vessel.Situations, string>
    {
        [Vessel.Situations.FLYING] = "Flight", [Vessel.Situations.SUB_ORBITAL] = "Suborbit", [Vessel.Situations.ORBITING] = "Orbit",
        [Vessel.Situations.LANDED] = "Land", [Vessel.Situations.SPLASHED] = "Splashdown", [Vessel.Situations.ESCAPING] = "Escape",
    };
    /// <summary>The active vessel's new situation, written into its crew's flight logs as the game does.</summary>
    public static void Situation(Vessel.Situations situation)
    {
        Vessel v = Active;
        // Setting the current situation again does nothing, so repeated commands write no
        // duplicate entries.
        if (v.situation == situation) return;
        v.situation = situation;
        if (LogEntries.TryGetValue(situation, out string entry))
            foreach (ProtoCrewMember c in v.GetVesselCrew()) c.flightLog.AddEntry(entry, v.mainBody.bodyName);
    }
    public static void Launch()
    {
        Vessel v = Active;
        v.launchTime = Planetarium.GetUniversalTime();
        // Each crew member's flight log takes the career log's flight number before the career log
        // adds a flight, then logs Launch; the change to FLYING then logs Flight after it.
        foreach (ProtoCrewMember c in v.GetVesselCrew()) { c.flightLog.Flight = c.careerLog.Flight; c.careerLog.AddFlight(); c.flightLog.AddEntry("Launch", v.mainBody.bodyName); }
        Situation(Vessel.Situations.FLYING);
        GameEvents.onLaunch.Fire(new EventReport(FlightEvents.LAUNCH, v.parts[0], v.vesselName));
        Console.WriteLine(v.vesselName + " launched");
    }
    public static void Eva(ProtoCrewMember crew)
    {
        Part from = CrewPart(crew);
        // The EVA vessel appears 2 m along +X from the source vessel, with its situation and
        // launch time.
        Vessel eva = NewVessel(crew.name, from.vessel.situation, from.vessel.transform.position + new Vector3(2, 0, 0));
        eva.isEVA = true; eva.launchTime = from.vessel.launchTime;
        Part kerbal = AddPart(eva, "kerbalEVA", "Kerbal EVA");
        // The crew member moves to the EVA part before the event fires, so listeners see them in
        // their new place.
        from.protoModuleCrew.Remove(crew); kerbal.protoModuleCrew.Add(crew);
        GameEvents.onCrewOnEva.Fire(new GameEvents.FromToAction<Part, Part>(from, kerbal));
        FlightGlobals.SetActiveVessel(eva);
        Console.WriteLine(crew.name + " is on EVA from " + from.vessel.vesselName);
    }
    public static void Board(ProtoCrewMember crew, string vesselName)
    {
        Part evaPart = CrewPart(crew);
        // The target is the first vessel with exactly that name; the crew member boards its first
        // part, then the EVA vessel is destroyed and the target made active.
        Vessel target = FlightGlobals.Vessels.FirstOrDefault(v => v != null && v.vesselName == vesselName) ?? throw new ArgumentException("No vessel " + vesselName);
        Part to = target.parts[0];
        evaPart.protoModuleCrew.Remove(crew); to.protoModuleCrew.Add(crew);
        GameEvents.onCrewBoardVessel.Fire(new GameEvents.FromToAction<Part, Part>(evaPart, to));
        UnityEngine.Object.Destroy(evaPart.vessel.gameObject);
        FlightGlobals.SetActiveVessel(target);
        Console.WriteLine(crew.name + " boarded " + vesselName);
    }
    public static void Transfer(ProtoCrewMember crew)
    {
        Part from = CrewPart(crew);
        // The crew member moves to the first other part of the same vessel, pod to cabin on a
        // spawned vessel; a vessel with one part makes First throw.
        Part to = from.vessel.parts.First(p => p != from);
        from.protoModuleCrew.Remove(crew); to.protoModuleCrew.Add(crew);
        GameEvents.onCrewTransferred.Fire(new GameEvents.HostedFromToAction<ProtoCrewMember, Part>(crew, from, to));
        Console.WriteLine(crew.name + " moved to " + to.partInfo.title);
    }
    public static void Recover()
    {
        Vessel v = Active;
        // The snapshot is taken before the event, and the crew list is read from it, because the
        // vessel is destroyed afterwards.
        var proto = new ProtoVessel(v);
        GameEvents.onVesselRecovered.Fire(proto, false);
        // Recovery closes the flight: its log goes into the career log.
        foreach (ProtoCrewMember c in proto.GetVesselCrew())
        {
            c.flightLog.AddEntry("Recover", v.mainBody.bodyName);
            c.careerLog.Entries.AddRange(c.flightLog.Entries); c.flightLog.Entries.Clear();
            c.rosterStatus = ProtoCrewMember.RosterStatus.Available;
        }
        UnityEngine.Object.Destroy(v.gameObject);
        // Destroys are flushed at once, so the vessel is gone before the next command runs.
        EngineHost.FlushDestroys();
        Console.WriteLine(v.vesselName + " recovered");
    }
    public static void Camera(ProtoCrewMember crew, string png)
    {
        var image = new Texture2D(2, 2);
        // LoadImage resizes the 2 by 2 texture to the image's size, and a file that is not an
        // image throws.
        if (!image.LoadImage(File.ReadAllBytes(png), false)) throw new ArgumentException("Not an image: " + png);
        var target = new RenderTexture(image.width, image.height, 24);
        Graphics.Blit(image, target);
        target.Create();
        // An existing avatar is reused; otherwise a new Kerbal is created, and either way it gets
        // a new camera that renders into the copied image.
        Kerbal kerbal = crew.KerbalRef != null ? crew.KerbalRef : new GameObject("kerbal " + crew.name).AddComponent<Kerbal>();
        kerbal.protoCrewMember = crew; kerbal.avatarTexture = target;
        kerbal.kerbalCam = new GameObject("kerbalCam " + crew.name).AddComponent<UnityEngine.Camera>();
        kerbal.kerbalCam.targetTexture = target;
        crew.KerbalRef = kerbal;
        // The flight UI's portrait gallery shows the same camera image.
        var gallery = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance;
        if (gallery == null) gallery = new GameObject("KerbalPortraitGallery").AddComponent<KSP.UI.Screens.Flight.KerbalPortraitGallery>();
        // Removing this crew member's old portrait first keeps the gallery at one portrait each
        // after repeated camera commands.
        gallery.Portraits.RemoveAll(p => p.crewPcm == crew);
        var portrait = new GameObject("portrait " + crew.name).AddComponent<UnityEngine.UI.RawImage>();
        portrait.texture = target;
        gallery.Portraits.Add(new KSP.UI.Screens.Flight.KerbalPortrait { crewPcm = crew, crewMember = kerbal, portrait = portrait });
        Console.WriteLine(crew.name + " camera shows " + image.width + "x" + image.height);
    }
    public static void Accident(string[] a)
    {
        Vessel v = Active;
        // The accident happens to the first part holding crew, or to the first part when none
        // does.
        Part part = v.parts.FirstOrDefault(p => p.protoModuleCrew.Count > 0) ?? v.parts[0];
        string title = part.partInfo.title;
        // a[2] is an optional number, NaN when it is missing or not a number; accident crash 12.34
        // sets the surface speed to 12.34 and ends the message with at 12.3 m/s.
        double value = a.Length > 2 && double.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN;
        string speed = double.IsNaN(value) ? "" : " at " + value.ToString("F1", CultureInfo.InvariantCulture) + " m/s";
        switch (a[1].ToLowerInvariant())
        {
            case "crash":
                if (!double.IsNaN(value)) v.srfSpeed = value;
                GameEvents.onCrash.Fire(new EventReport(FlightEvents.CRASH, part, title, "the surface", 0, title + " crashed" + speed)); break;
            case "splashdown":
                if (!double.IsNaN(value)) v.srfSpeed = value;
                GameEvents.onCrashSplashdown.Fire(new EventReport(FlightEvents.SPLASHDOWN_CRASH, part, title, "the water", 0, title + " hit the water" + speed)); break;
            case "collision":
                string other = a.Length > 2 ? a[2] : "";
                // Here a[2] is read as the name of the other object, not as a number.
                GameEvents.onCollision.Fire(new EventReport(FlightEvents.COLLISION, part, title, other, 0, title + " collided into " + other)); break;
            case "overheat":
                if (!double.IsNaN(value)) part.temperature = value;
                GameEvents.onOverheat.Fire(new EventReport(FlightEvents.OVERHEAT, part, title, null, 0, title + " exploded due to overheating")); break;
            case "overg":
                if (!double.IsNaN(value)) v.geeForce = value;
                GameEvents.onOverG.Fire(new EventReport(FlightEvents.OVERG, part, title, null, 0, title + " exceeded its g-force tolerance")); break;
            case "overpressure": GameEvents.onOverPressure.Fire(new EventReport(FlightEvents.OVERPRESSURE, part, title, null, 0, title + " was crushed by pressure")); break;
            case "failure": GameEvents.onPartFailure.Fire(part); break;
            case "jointbreak":
                if (a.Length > 3) part.dynamicPressurekPa = double.Parse(a[3], CultureInfo.InvariantCulture);
                // An optional a[3] sets the dynamic pressure; the joint's parent is the first
                // other part, or the part itself on a one-part vessel, and the break force
                // defaults to 100.
                GameEvents.onPartJointBreak.Fire(new PartJoint { Child = part, Parent = v.parts.FirstOrDefault(p => p != part) ?? part }, double.IsNaN(value) ? 100 : (float)value); break;
            case "partdie": GameEvents.onPartDie.Fire(part); break;
            case "ground": GameEvents.onPartExplodeGroundCollision.Fire(part); break;
            // Fires an explosion reaction with no part or vessel attached.
            case "explode": GameEvents.onPartExplode.Fire(new GameEvents.ExplosionReaction(0, 1)); break;
            case "vesselground": GameEvents.onVesselExplodeGroundCollision.Fire(v); break;
            case "destroy": GameEvents.onVesselWillDestroy.Fire(v); break;
            case "terminate": GameEvents.onVesselTerminated.Fire(new ProtoVessel(v)); break;
            default: throw new ArgumentException("Unknown accident " + a[1]);
        }
        // Printed for every kind of accident after its event has fired.
        Console.WriteLine("accident " + a[1] + " on " + title + " of " + v.vesselName);
    }
}
