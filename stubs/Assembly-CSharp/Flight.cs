// Stand-in for the game's flight, editor and space-centre objects: vessels, parts, part modules,
// kerbals, celestial bodies with their surface geometry, the editor's driver and flag, the
// space centre's buildings, and the UI types the mod looks up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute { public bool isPersistant, guiActive, guiActiveEditor; public string guiName = ""; }

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute { public bool guiActive, guiActiveEditor; public string guiName = ""; }

public class BaseEvent
{
    public string name, guiName;
    public bool guiActive, guiActiveEditor;
    internal Action invoke;
    public void Invoke() => invoke();
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] => this.FirstOrDefault(e => e.name == name);
}

public class AvailablePart
{
    public string name, title;
    public ConfigNode partConfig;
}

public class PartModule : MonoBehaviour
{
    [Flags] public enum StartState { Editor = 1, Landed = 4 }
    private BaseEventList events;
    public Part part;
    /// <summary>The module's [KSPEvent] methods, with their attribute values.</summary>
    public BaseEventList Events
    {
        get
        {
            if (events != null) return events;
            events = new BaseEventList();
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                KSPEvent info = method.GetCustomAttribute<KSPEvent>();
                if (info == null) continue;
                events.Add(new BaseEvent { name = method.Name, guiName = info.guiName, guiActive = info.guiActive, guiActiveEditor = info.guiActiveEditor,
                    invoke = () => method.Invoke(this, null) });
            }
            return events;
        }
    }
    public virtual void OnStart(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
}

public class PartVariant
{
    public string Name;
}

public class ModulePartVariants : PartModule
{
    public readonly List<PartVariant> variantList = new List<PartVariant>();
    public PartVariant SelectedVariant;
    public override void OnLoad(ConfigNode node)
    {
        foreach (ConfigNode variant in node.GetNodes("VARIANT"))
            variantList.Add(new PartVariant { Name = variant.GetValue("name") });
        SelectedVariant = variantList.FirstOrDefault(v => v.Name == node.GetValue("baseVariant")) ?? variantList.FirstOrDefault();
    }
    public void SetVariant(string variantName) => SelectedVariant = variantList.First(v => v.Name == variantName);
}

public class Part : MonoBehaviour
{
    private static uint nextFlightId = 1000;
    public Vessel vessel;
    public uint flightID = nextFlightId++;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public AvailablePart partInfo;
    public float crashTolerance = 9;
    public double temperature = 290, maxTemp = 2000, skinTemperature = 290, skinMaxTemp = 2400, gTolerance = 50, dynamicPressurekPa;
    public int CrewCapacity = 1;
    public T FindModuleImplementing<T>() where T : class => GetComponents<T>().FirstOrDefault();
    public IEnumerable<PartModule> Modules => GetComponents<PartModule>();
    /// <summary>The first transform of that name in the part's model.</summary>
    public Transform FindModelTransform(string childName)
    {
        Transform model = transform.Find("model") ?? transform;
        return model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == childName);
    }
}

public static class PartLoader
{
    /// <summary>The PART config of that name, from the game database.</summary>
    public static AvailablePart getPartInfoByName(string name)
    {
        ConfigNode node = GameDatabase.Instance.GetConfigNodes("PART").FirstOrDefault(n => n.GetValue("name") == name);
        return node == null ? null : new AvailablePart { name = name, title = node.GetValue("title") ?? name, partConfig = node };
    }
    /// <summary>Builds a part from its config: the model under "model", then its modules in order.</summary>
    public static Part CreatePart(string name)
    {
        AvailablePart info = getPartInfoByName(name) ?? throw new ArgumentException("No part config named " + name);
        var go = new GameObject(name);
        Part part = go.AddComponent<Part>();
        part.partInfo = info;
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        foreach (ConfigNode modelNode in info.partConfig.GetNodes("MODEL"))
        {
            GameObject prefab = GameDatabase.Instance.GetModelPrefab(modelNode.GetValue("model"));
            if (prefab == null) throw new ArgumentException("No model " + modelNode.GetValue("model"));
            GameObject copy = UnityEngine.Object.Instantiate(prefab);
            copy.transform.SetParent(model.transform, false);
            copy.SetActive(true);
        }
        foreach (ConfigNode moduleNode in info.partConfig.GetNodes("MODULE"))
        {
            Type type = AssemblyLoader.FindType(moduleNode.GetValue("name")) ?? typeof(PartModule).Assembly.GetType(moduleNode.GetValue("name"));
            if (type == null || !typeof(PartModule).IsAssignableFrom(type)) throw new ArgumentException("No part module " + moduleNode.GetValue("name"));
            var module = (PartModule)go.AddComponent(type);
            module.part = part;
            module.OnLoad(moduleNode);
        }
        return part;
    }
}

public class PartJoint
{
    public Part Child, Parent;
}

public class ProtoPartSnapshot
{
    public string partName;
    public AvailablePart partInfo;
    public uint flightID;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
}

public class ProtoVessel
{
    public Vessel vesselRef;
    public string vesselName;
    public Guid vesselID;
    public Vessel.Situations situation;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
    /// <summary>A snapshot of the vessel's parts and crew as they are now.</summary>
    public ProtoVessel(Vessel vessel)
    {
        vesselRef = vessel; vesselName = vessel.vesselName; vesselID = vessel.id; situation = vessel.situation;
        foreach (Part p in vessel.parts)
            protoPartSnapshots.Add(new ProtoPartSnapshot { partName = p.partInfo?.name ?? p.name, partInfo = p.partInfo, flightID = p.flightID, protoModuleCrew = p.protoModuleCrew.ToList() });
    }
    public List<ProtoCrewMember> GetVesselCrew() => protoPartSnapshots.SelectMany(p => p.protoModuleCrew).ToList();
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public string vesselName = "Untitled Craft";
    public Guid id = Guid.NewGuid();
    public CelestialBody mainBody;
    public double latitude, longitude, altitude, srfSpeed, geeForce;
    public bool loaded = true, isEVA;
    public Situations situation = Situations.PRELAUNCH;
    /// <summary>Universal time of launch; negative before launch, when the mission time is 0.</summary>
    public double launchTime = -1;
    public List<Part> parts = new List<Part>();
    public ProtoVessel protoVessel;
    public double missionTime => launchTime < 0 ? 0 : Planetarium.GetUniversalTime() - launchTime;
    public List<ProtoCrewMember> GetVesselCrew() => loaded ? parts.SelectMany(p => p.protoModuleCrew).ToList() : protoVessel?.GetVesselCrew() ?? new List<ProtoCrewMember>();
    private void Awake() => FlightGlobals.Vessels.Add(this);
    private void OnDestroy() { FlightGlobals.Vessels.Remove(this); if (FlightGlobals.ActiveVessel == this) FlightGlobals.SetActiveVessel(null); }
    /// <summary>Reads latitude, longitude and altitude from the vessel's world position.</summary>
    public void UpdatePosition()
    {
        if (mainBody == null) return;
        Vector3d p = transform.position;
        latitude = mainBody.GetLatitude(p); longitude = mainBody.GetLongitude(p); altitude = mainBody.GetAltitude(p);
    }
}

public class Kerbal : MonoBehaviour
{
    public enum States { ALIVE, DEAD }
    public ProtoCrewMember protoCrewMember;
    public States state;
    public RenderTexture avatarTexture;
    public float staticOverlayDuration = 3f;
    public Camera kerbalCam;
}

public class PQS : MonoBehaviour
{
    public double radius = 600000;
    /// <summary>Terrain elevation above the datum, the same everywhere in this stand-in.</summary>
    public double terrainHeight;
    public double GetSurfaceHeight(Vector3d radialVector) => radius + terrainHeight;
}

/// <summary>
/// A sphere whose surface direction for latitude and longitude is (cos lat cos lon, sin lat,
/// cos lat sin lon) in the body's own frame, turned by its transform.
/// </summary>
public class CelestialBody : MonoBehaviour
{
    public string bodyName = "Kerbin";
    public double Radius = 600000;
    public PQS pqsController;
    private Vector3d Local(Vector3d world) => Quaternion.Inverse(transform.rotation) * (Vector3)(world - (Vector3d)transform.position);
    public double GetLatitude(Vector3d position, bool asUnity = false) { Vector3d l = Local(position); return Math.Asin(Math.Max(-1, Math.Min(1, l.y / l.magnitude))) * 180 / Math.PI; }
    public double GetLongitude(Vector3d position, bool asUnity = false) { Vector3d l = Local(position); return Math.Atan2(l.z, l.x) * 180 / Math.PI; }
    public double GetAltitude(Vector3d position) => Local(position).magnitude - Radius;
    public Vector3d GetWorldSurfacePosition(double latitude, double longitude, double altitude)
    {
        double lat = latitude * Math.PI / 180, lon = longitude * Math.PI / 180, r = Radius + altitude;
        var local = new Vector3d(Math.Cos(lat) * Math.Cos(lon) * r, Math.Sin(lat) * r, Math.Cos(lat) * Math.Sin(lon) * r);
        return (Vector3d)transform.position + (Vector3d)(transform.rotation * (Vector3)local);
    }
}

public static class FlightGlobals
{
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static bool ready;
    public static Vessel ActiveVessel { get; private set; }
    public static CelestialBody currentMainBody => ActiveVessel != null ? ActiveVessel.mainBody : null;
    /// <summary>
    /// The first body in the list stands for home in this stub, while the game picks the body
    /// marked as its home world.
    /// </summary>
    public static CelestialBody GetHomeBody() => Bodies.FirstOrDefault(b => b != null);
    public static void SetActiveVessel(Vessel vessel) => ActiveVessel = vessel;
}

public class FlightDriver : MonoBehaviour
{
    public static bool Pause;
}

public enum EditorFacility { None = 0, VAB = 1, SPH = 2 }

public class VABCamera : MonoBehaviour
{
    public Transform pivot;
    public Transform GetPivot() => pivot;
    public Transform GetCameraTransform() => transform;
}

public class SPHCamera : MonoBehaviour
{
    public Transform pivot;
    public Transform GetPivot() => pivot;
    public Transform GetCameraTransform() => transform;
}

public class EditorDriver : MonoBehaviour
{
    public static EditorFacility editorFacility;
    public static EditorDriver fetch;
    public VABCamera vabCamera;
    public SPHCamera sphCamera;
    private void Awake() => fetch = this;
}

public class EditorBackgroundFlag : MonoBehaviour
{
    public MeshRenderer flagMeshRenderer;
    public SkinnedMeshRenderer skinnedMeshRender;
}

public class PQSCity : MonoBehaviour { }

public class DestructibleBuilding : MonoBehaviour
{
    public class CollapsibleObject { public GameObject collapseObject; }
    public string id = "";
    public bool IsDestroyed;
    public CollapsibleObject[] CollapsibleObjects = new CollapsibleObject[0];
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags] public enum AppScenes { SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32 }
    }
}

namespace KSP.UI.Screens.Flight
{
    public class KerbalPortrait
    {
        public ProtoCrewMember crewPcm;
        public Kerbal crewMember;
        public UnityEngine.UI.RawImage portrait;
    }
    public class KerbalPortraitGallery : MonoBehaviour
    {
        public static KerbalPortraitGallery Instance;
        public List<KerbalPortrait> Portraits = new List<KerbalPortrait>();
        private void Awake() => Instance = this;
    }
}

namespace KSP.UI.Dialogs
{
    /// <summary>The stock flight results screen; its canvas groups decide whether it shows.</summary>
    public class FlightResultsDialog : MonoBehaviour
    {
        public bool Showing => GetComponentsInChildren<CanvasGroup>(true).All(g => g.alpha > 0);
    }
}
