// Stand-in for the game's event system: GameEvents with the events the mod and the host use,
// really adding, removing and firing handlers, and the event payload types.
using System;
using System.Collections.Generic;

public delegate void Callback();

public class EventVoid
{
    public delegate void OnEvent();
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire() { foreach (OnEvent h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T1 data0, T2 data1) { foreach (OnEvent h in handlers.ToArray()) h(data0, data1); }
}

public class EventData<T1, T2, T3>
{
    public delegate void OnEvent(T1 data0, T2 data1, T3 data2);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { if (!handlers.Contains(handler)) handlers.Add(handler); }
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T1 data0, T2 data1, T3 data2) { foreach (OnEvent h in handlers.ToArray()) h(data0, data1, data2); }
}

public enum FlightEvents { LAUNCH, CRASH, COLLISION, OVERHEAT, OVERG, OVERPRESSURE, SPLASHDOWN_CRASH, CREW_KILLED }

public class EventReport
{
    public Part origin;
    public string sender, other, msg;
    public double param;
    public EventReport(FlightEvents type, Part eventCreator, string name = null, string otherName = null, int stageNumber = 0, string customMsg = "", double parameter = 0)
    {
        // The type and stageNumber arguments are dropped in this stub, while the game's
        // EventReport keeps them as its eventType and stage.
        origin = eventCreator; sender = name; other = otherName; msg = customMsg; param = parameter;
    }
}

public static class GameEvents
{
    public struct FromToAction<A, B> { public A from; public B to; public FromToAction(A from, B to) { this.from = from; this.to = to; } }
    public struct HostedFromToAction<H, T> { public H host; public T from, to; public HostedFromToAction(H host, T from, T to) { this.host = host; this.from = from; this.to = to; } }
    public struct ExplosionReaction { public float distance, magnitude; public ExplosionReaction(float distance, float magnitude) { this.distance = distance; this.magnitude = magnitude; } }

    public static readonly EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus> onKerbalStatusChange = new();
    public static readonly EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus> onKerbalStatusChanged = new();
    public static readonly EventData<ProtoCrewMember, string, string> onKerbalNameChanged = new();
    public static readonly EventData<EventReport> onCrewKilled = new();
    public static readonly EventData<FromToAction<Part, Part>> onCrewOnEva = new();
    public static readonly EventData<FromToAction<Part, Part>> onCrewBoardVessel = new();
    public static readonly EventData<EventReport> onLaunch = new();
    public static readonly EventData<HostedFromToAction<ProtoCrewMember, Part>> onCrewTransferred = new();
    public static readonly EventData<ProtoVessel, bool> onVesselRecovered = new();
    public static readonly EventVoid onFlightReady = new();
    public static readonly EventData<Part> onPartDie = new();
    public static readonly EventData<ExplosionReaction> onPartExplode = new();
    public static readonly EventData<Part> onPartExplodeGroundCollision = new();
    public static readonly EventData<EventReport> onCrash = new();
    public static readonly EventData<EventReport> onOverheat = new();
    public static readonly EventData<EventReport> onOverG = new();
    public static readonly EventData<EventReport> onOverPressure = new();
    public static readonly EventData<EventReport> onCollision = new();
    public static readonly EventData<EventReport> onCrashSplashdown = new();
    public static readonly EventData<Part> onPartFailure = new();
    public static readonly EventData<PartJoint, float> onPartJointBreak = new();
    public static readonly EventData<Vessel> onVesselExplodeGroundCollision = new();
    public static readonly EventData<Vessel> onVesselWillDestroy = new();
    public static readonly EventData<ProtoVessel> onVesselTerminated = new();
    public static readonly EventData<ProtoCrewMember, int> OnCrewmemberLeftForDead = new();
    public static readonly EventVoid onHideUI = new();
    public static readonly EventVoid onShowUI = new();
    public static readonly EventVoid onGamePause = new();
    public static readonly EventVoid onGameUnpause = new();
}
