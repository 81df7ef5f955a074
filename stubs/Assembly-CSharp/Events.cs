// Stand-in for the game's event system: GameEvents with the events the mod and the host use,
// really adding, removing and firing handlers, and the event payload types.
using System;
using System.Collections.Generic;

public delegate void Callback();

public class EventVoid
{
    public delegate void OnEvent();
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;
    public EventVoid(string name) { this.name = name; }
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire() { foreach (OnEvent h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T1 data0, T2 data1) { foreach (OnEvent h in handlers.ToArray()) h(data0, data1); }
}

public class EventData<T1, T2, T3>
{
    public delegate void OnEvent(T1 data0, T2 data1, T3 data2);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T1 data0, T2 data1, T3 data2) { foreach (OnEvent h in handlers.ToArray()) h(data0, data1, data2); }
}

public enum FlightEvents { LAUNCH, CRASH, COLLISION, OVERHEAT, OVERG, OVERPRESSURE, SPLASHDOWN_CRASH, CREW_KILLED, JOINTBREAK, STAGESEPARATION }

public class EventReport
{
    public FlightEvents eventType;
    public Part origin;
    public string sender, other, msg;
    public double param;
    public int stage;
    public EventReport(FlightEvents type, Part eventCreator, string name = null, string otherName = null, int stageNumber = 0, string customMsg = "", double parameter = 0)
    {
        eventType = type; origin = eventCreator; sender = name; other = otherName; stage = stageNumber; msg = customMsg; param = parameter;
    }
}

public static class GameEvents
{
    public struct FromToAction<A, B> { public A from; public B to; public FromToAction(A from, B to) { this.from = from; this.to = to; } }
    public struct HostedFromToAction<H, T> { public H host; public T from, to; public HostedFromToAction(H host, T from, T to) { this.host = host; this.from = from; this.to = to; } }
    public struct ExplosionReaction { public float distance, magnitude; public ExplosionReaction(float distance, float magnitude) { this.distance = distance; this.magnitude = magnitude; } }

    public static readonly EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus> onKerbalStatusChange = new EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus>("onKerbalStatusChange");
    public static readonly EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus> onKerbalStatusChanged = new EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus>("onKerbalStatusChanged");
    public static readonly EventData<ProtoCrewMember, string, string> onKerbalNameChanged = new EventData<ProtoCrewMember, string, string>("onKerbalNameChanged");
    public static readonly EventData<EventReport> onCrewKilled = new EventData<EventReport>("onCrewKilled");
    public static readonly EventData<FromToAction<Part, Part>> onCrewOnEva = new EventData<FromToAction<Part, Part>>("onCrewOnEva");
    public static readonly EventData<FromToAction<Part, Part>> onCrewBoardVessel = new EventData<FromToAction<Part, Part>>("onCrewBoardVessel");
    public static readonly EventData<EventReport> onLaunch = new EventData<EventReport>("onLaunch");
    public static readonly EventData<HostedFromToAction<ProtoCrewMember, Part>> onCrewTransferred = new EventData<HostedFromToAction<ProtoCrewMember, Part>>("onCrewTransferred");
    public static readonly EventData<ProtoVessel, bool> onVesselRecovered = new EventData<ProtoVessel, bool>("onVesselRecovered");
    public static readonly EventVoid onFlightReady = new EventVoid("onFlightReady");
    public static readonly EventData<Part> onPartDie = new EventData<Part>("onPartDie");
    public static readonly EventData<ExplosionReaction> onPartExplode = new EventData<ExplosionReaction>("onPartExplode");
    public static readonly EventData<Part> onPartExplodeGroundCollision = new EventData<Part>("onPartExplodeGroundCollision");
    public static readonly EventData<EventReport> onCrash = new EventData<EventReport>("onCrash");
    public static readonly EventData<EventReport> onOverheat = new EventData<EventReport>("onOverheat");
    public static readonly EventData<EventReport> onOverG = new EventData<EventReport>("onOverG");
    public static readonly EventData<EventReport> onOverPressure = new EventData<EventReport>("onOverPressure");
    public static readonly EventData<EventReport> onCollision = new EventData<EventReport>("onCollision");
    public static readonly EventData<EventReport> onCrashSplashdown = new EventData<EventReport>("onCrashSplashdown");
    public static readonly EventData<Part> onPartFailure = new EventData<Part>("onPartFailure");
    public static readonly EventData<PartJoint, float> onPartJointBreak = new EventData<PartJoint, float>("onPartJointBreak");
    public static readonly EventData<Vessel> onVesselExplodeGroundCollision = new EventData<Vessel>("onVesselExplodeGroundCollision");
    public static readonly EventData<Vessel> onVesselWillDestroy = new EventData<Vessel>("onVesselWillDestroy");
    public static readonly EventData<ProtoVessel> onVesselTerminated = new EventData<ProtoVessel>("onVesselTerminated");
    public static readonly EventData<ProtoCrewMember, int> OnCrewmemberLeftForDead = new EventData<ProtoCrewMember, int>("OnCrewmemberLeftForDead");
    public static readonly EventVoid onHideUI = new EventVoid("onHideUI");
    public static readonly EventVoid onShowUI = new EventVoid("onShowUI");
    public static readonly EventVoid onGamePause = new EventVoid("onGamePause");
    public static readonly EventVoid onGameUnpause = new EventVoid("onGameUnpause");
}
