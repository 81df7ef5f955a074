/*
 * A scenario module that keeps a memorial record of crew who die or go missing, across the flight,
 * space centre, tracking station and editor scenes. Game-event handlers and a once-a-second roster
 * scan feed two short-lived, name-keyed stores: location snapshots (Context) and cause hints.
 * Record turns a roster status change into a Casualty in the Live ledger and attaches the freshest
 * snapshot, mission times, a hint-derived cause, career history and an inscription. When permanent
 * history is on, each change is copied into an archive dictionary that is written to disk through
 * Persistence. Every handler does nothing until OnLoad or Start has set ready, and stops again
 * when the save folder changes or a KrashIntegration simulation is active.
 */
using KSP.UI.Screens;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace KerbalMemorial
{
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public sealed partial class CasualtyTracker : ScenarioModule
    {
        /// <summary>
        /// Set in OnAwake and cleared on destroy only while it still points here. Active requires
        /// Instance == this, so an older module that is still alive ignores events once a newer one
        /// has woken.
        /// </summary>
        public static CasualtyTracker Instance { get; private set; }
        /// <summary>
        /// Reading this property has a side effect. When the plaque option is off, the queued
        /// plaques are cleared, so turning the option off throws away pending plaques instead of
        /// holding them for later.
        /// </summary>
        internal bool CanPresentDeathPlaques
        {
            get
            {
                if (!Active) return false;
                if (Options.showDeathPlaques) return true;
                DeathPlaques.Clear();
                return false;
            }
        }
        /// <summary>
        /// Casualties for the current save. OnLoad replaces them from the save node and OnSave
        /// writes them back.
        /// </summary>
        internal readonly Ledger Live = new Ledger();
        /// <summary>
        /// OnLoad replaces the queue, so plaques queued before a load are dropped.
        /// </summary>
        internal FatalityPlaqueQueue DeathPlaques { get; private set; } = new FatalityPlaqueQueue();
        /// <summary>
        /// Inscription rotation state saved with the game. archiveCycles is the copy stored with
        /// the archive, and the two are kept equal through CopyFrom in EnsureArchive and
        /// PickInscription.
        /// </summary>
        private InscriptionCycles inscriptionCycles = new InscriptionCycles();
        private InscriptionCycles archiveCycles = new InscriptionCycles();
        private readonly PortraitCache portraits = new PortraitCache();
        /// <summary>
        /// Archive records keyed by Casualty.Id. It is filled only while permanent history is on.
        /// Changed and EnsureArchive store Copy() results, so edits to live records reach the
        /// archive only through Changed.
        /// </summary>
        private readonly Dictionary<string, Casualty> archive = new Dictionary<string, Casualty>();
        /// <summary>
        /// Latest location snapshot per kerbal name, replaced on every Store. It is dropped when
        /// the kerbal returns Available, reboards from EVA, or has a closed record, so a stale
        /// position is not attached to a later death.
        /// </summary>
        private readonly Dictionary<string, Context> snapshots = new Dictionary<string, Context>();
        private readonly CrewMissionTimes missions = new CrewMissionTimes();
        /// <summary>
        /// Last roster status seen per name, from Poll or from status events. Poll compares against
        /// it to find transitions. OnLoad clears it, so the first scan after a load treats every
        /// kerbal as never seen before.
        /// </summary>
        private readonly Dictionary<string, ProtoCrewMember.RosterStatus> seen = new Dictionary<string, ProtoCrewMember.RosterStatus>();
        /// <summary>
        /// Cause evidence per name. Poll removes entries that Fresh rejects.
        /// </summary>
        private readonly Dictionary<string, Hint> hints = new Dictionary<string, Hint>();
        /// <summary>
        /// UT at which an EVA kerbal part left its vessel, keyed by that part's flightID as text.
        /// It is saved as EVA_DEPARTURE nodes and copied into EVA contexts by AttachEvaDeparture.
        /// </summary>
        private readonly Dictionary<string, double> evaDepartures = new Dictionary<string, double>();
        /// <summary>
        /// Set by OnLoad or Start. It is false while OnLoad rebuilds state, so events arriving in
        /// between are ignored.
        /// </summary>
        private bool ready;
        /// <summary>
        /// True once a full roster scan has completed. It is persisted, so IsReady holds right
        /// after a reload.
        /// </summary>
        private bool initialized;
        private bool archiveLoaded;
        /// <summary>
        /// Set whenever the archive dictionary or archive cycles change. Cleared only by a
        /// successful FlushArchive.
        /// </summary>
        private bool archiveDirty;
        /// <summary>
        /// Whether the previous EnsureArchive call saw permanent history. The off-to-on transition
        /// runs the archive merge once.
        /// </summary>
        private bool wasPermanent;
        /// <summary>
        /// These deadlines use Time.realtimeSinceStartup, so game time warp and pause do not affect
        /// the polling rates.
        /// </summary>
        private float nextPoll;
        private float nextWrite;
        private float nextPortraitPoll;
        private float nextInscriptionPoll;
        /// <summary>
        /// Save folder captured at load. Active and FlushArchive compare it with the current one,
        /// so a module that belongs to another save neither reacts nor writes.
        /// </summary>
        private string saveFolder;
        /// <summary>
        /// Active vessel seen by the last portrait scan. A change starts a new portrait flight.
        /// </summary>
        private Vessel portraitVessel;
        internal string Error { get; private set; }
        private bool subscribed;
        /// <summary>
        /// Universal game time in seconds. All UT fields and the 5-second matching windows use this
        /// clock.
        /// </summary>
        internal static double Now => Planetarium.GetUniversalTime();
        internal static Settings Options => HighLogic.CurrentGame.Parameters.CustomParams<Settings>();
        internal bool Permanent => HighLogic.CurrentGame != null && Options.permanentHistory;
        /// <summary>
        /// Every handler checks this first: the module is ready and current, a game exists, the
        /// save folder is unchanged, and no KrashIntegration simulation is active.
        /// </summary>
        private bool Active => ready && Instance == this && HighLogic.CurrentGame != null &&
            saveFolder == HighLogic.SaveFolder && !KrashIntegration.IsSimulationActive;
        /// <summary>
        /// Adds the requirement that at least one roster scan has finished, either in this session
        /// or before the persisted save.
        /// </summary>
        internal bool IsReady => Active && initialized;
        /// <summary>
        /// Tourists are included alongside regular crew. Returns an empty sequence when no game is
        /// loaded.
        /// </summary>
        private static IEnumerable<ProtoCrewMember> Roster() => HighLogic.CurrentGame == null ? Enumerable.Empty<ProtoCrewMember>() :
            HighLogic.CurrentGame.CrewRoster.Crew.Concat(HighLogic.CurrentGame.CrewRoster.Tourist);
        private static bool Lost(ProtoCrewMember.RosterStatus status) =>
            status == ProtoCrewMember.RosterStatus.Dead || status == ProtoCrewMember.RosterStatus.Missing;
        private static bool Alive(ProtoCrewMember.RosterStatus status) =>
            status == ProtoCrewMember.RosterStatus.Assigned || status == ProtoCrewMember.RosterStatus.Available;
        /// <summary>
        /// The subscribed flag keeps a repeated OnAwake on the same object from registering
        /// handlers twice. Every Add here has a matching Remove in OnDestroy.
        /// </summary>
        public override void OnAwake()
        {
            base.OnAwake();
            Instance = this;
            if (subscribed) return;
            subscribed = true;
            GameEvents.onKerbalStatusChange.Add(BeforeStatus);
            GameEvents.onKerbalStatusChanged.Add(StatusChanged);
            GameEvents.onKerbalNameChanged.Add(Renamed);
            GameEvents.onCrewKilled.Add(Killed);
            GameEvents.onCrewOnEva.Add(CrewOnEva);
            GameEvents.onCrewBoardVessel.Add(CrewBoarded);
            GameEvents.onLaunch.Add(Launched);
            GameEvents.onCrewTransferred.Add(CrewTransferred);
            GameEvents.onVesselRecovered.Add(Recovered);
            GameEvents.onFlightReady.Add(FlightReady);
            GameEvents.onPartDie.Add(PartDied);
            GameEvents.onPartExplode.Add(PartExploded);
            GameEvents.onPartExplodeGroundCollision.Add(GroundImpact);
            GameEvents.onCrash.Add(Crash);
            GameEvents.onOverheat.Add(Overheat);
            GameEvents.onOverG.Add(OverG);
            GameEvents.onOverPressure.Add(OverPressure);
            GameEvents.onCollision.Add(Collision);
            GameEvents.onCrashSplashdown.Add(Splashdown);
            GameEvents.onPartFailure.Add(PartFailure);
            GameEvents.onPartJointBreak.Add(JointBreak);
            GameEvents.onVesselExplodeGroundCollision.Add(VesselGroundImpact);
            GameEvents.onVesselWillDestroy.Add(VesselDestroying);
            GameEvents.onVesselTerminated.Add(Terminated);
            GameEvents.OnCrewmemberLeftForDead.Add(LeftForDead);
        }
        public void OnDestroy()
        {
            // The flush must come before Instance is cleared, because Active, and with it the
            // flush, depends on Instance == this.
            if (Active) FlushArchive();
            if (subscribed)
            {
                GameEvents.onKerbalStatusChange.Remove(BeforeStatus);
                GameEvents.onKerbalStatusChanged.Remove(StatusChanged);
                GameEvents.onKerbalNameChanged.Remove(Renamed);
                GameEvents.onCrewKilled.Remove(Killed);
                GameEvents.onCrewOnEva.Remove(CrewOnEva);
                GameEvents.onCrewBoardVessel.Remove(CrewBoarded);
                GameEvents.onLaunch.Remove(Launched);
                GameEvents.onCrewTransferred.Remove(CrewTransferred);
                GameEvents.onVesselRecovered.Remove(Recovered);
                GameEvents.onFlightReady.Remove(FlightReady);
                GameEvents.onPartDie.Remove(PartDied);
                GameEvents.onPartExplode.Remove(PartExploded);
                GameEvents.onPartExplodeGroundCollision.Remove(GroundImpact);
                GameEvents.onCrash.Remove(Crash);
                GameEvents.onOverheat.Remove(Overheat);
                GameEvents.onOverG.Remove(OverG);
                GameEvents.onOverPressure.Remove(OverPressure);
                GameEvents.onCollision.Remove(Collision);
                GameEvents.onCrashSplashdown.Remove(Splashdown);
                GameEvents.onPartFailure.Remove(PartFailure);
                GameEvents.onPartJointBreak.Remove(JointBreak);
                GameEvents.onVesselExplodeGroundCollision.Remove(VesselGroundImpact);
                GameEvents.onVesselWillDestroy.Remove(VesselDestroying);
                GameEvents.onVesselTerminated.Remove(Terminated);
                GameEvents.OnCrewmemberLeftForDead.Remove(LeftForDead);
                subscribed = false;
            }
            portraits.Clear();
            if (Instance == this) Instance = null;
        }
        public override void OnLoad(ConfigNode node)
        {
            // ready goes false first so handlers ignore events while the stores are rebuilt. It
            // becomes true again only at the end of the method.
            base.OnLoad(node); ready = false;
            DeathPlaques = new FatalityPlaqueQueue();
            Live.Records.Clear();
            Live.Records.AddRange(Persistence.Read(node));
            inscriptionCycles = Persistence.ReadCycles(node);
            archiveCycles = new InscriptionCycles();
            // Portraits come back from the save node, while the snapshots and hints, which are
            // session-only, start empty.
            archive.Clear(); portraitVessel = null; portraits.Read(node); snapshots.Clear(); hints.Clear();
            evaDepartures.Clear();
            // Entries with an empty or "0" part id, or with an unparsable, negative, infinite or
            // NaN UT, are skipped. NaN is dropped because ut >= 0d is false for NaN.
            foreach (ConfigNode entry in node.GetNodes("EVA_DEPARTURE"))
            {
                string partId = entry.GetValue("partId");
                if (!string.IsNullOrEmpty(partId) && partId != "0" &&
                    double.TryParse(entry.GetValue("ut"), NumberStyles.Float, CultureInfo.InvariantCulture, out double ut) &&
                    ut >= 0d && !double.IsInfinity(ut)) evaDepartures[partId] = ut;
            }
            Persistence.ReadMissions(node, missions);
            // archiveCycleAdopted is reset so the archive's inscription cycles can be adopted once
            // per load in EnsureArchive.
            seen.Clear(); initialized = archiveLoaded = archiveDirty = wasPermanent = archiveCycleAdopted = false; Error = null;
            // A missing or malformed value leaves initialized false, because TryParse writes false
            // when it fails.
            bool.TryParse(node.GetValue("initialized"), out initialized);
            saveFolder = HighLogic.SaveFolder; nextPoll = nextWrite = nextPortraitPoll = nextInscriptionPoll = 0f; ready = true;
        }
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // A forced scan and archive flush run first, so the saved ledger reflects the roster
            // at save time. Any failure is only logged, so the save itself still completes.
            if (Active) try { Poll(true); FlushArchive(); } catch (Exception e) { RegisterToolbar.Log.Warning("[KerbalMemorial] Save scan: " + e); }
            node.SetValue("initialized", initialized.ToString(), true);
            Persistence.Write(node, Live.Records);
            Persistence.WriteCycles(node, inscriptionCycles);
            Persistence.WriteMissions(node, missions);
            portraits.Write(node);
            // Old EVA_DEPARTURE nodes are removed before writing, so repeated saves into one node
            // do not stack duplicates. Ordering by key keeps the output stable, and the "R" format
            // round-trips the exact double that OnLoad parses.
            node.RemoveNodes("EVA_DEPARTURE");
            foreach (KeyValuePair<string, double> entry in evaDepartures.OrderBy(pair => pair.Key))
            {
                ConfigNode child = node.AddNode("EVA_DEPARTURE");
                child.AddValue("partId", entry.Key);
                child.AddValue("ut", entry.Value.ToString("R", CultureInfo.InvariantCulture));
            }
        }
        /// <summary>
        /// When OnLoad has not already marked the module ready, this captures the save folder and
        /// starts with the empty initial state.
        /// </summary>
        public void Start() { if (!ready) { saveFolder = HighLogic.SaveFolder; ready = true; } }
        public void Update()
        {
            if (!Active) return;
            // The deadline is set before Poll runs, so a scan that throws is retried a second
            // later rather than on every frame.
            if (Time.realtimeSinceStartup >= nextPoll) { nextPoll = Time.realtimeSinceStartup + 1f; try { Poll(); } catch (Exception e) { RegisterToolbar.Log.Warning("[KerbalMemorial] Poll: " + e); } }
            // FlushArchive sets nextWrite five seconds ahead after each attempt, so a failing
            // write is retried about every 5 s while the archive stays dirty.
            if (archiveDirty && Time.realtimeSinceStartup >= nextWrite) FlushArchive();
        }
        private void FlightReady()
        {
            if (!Active) return;
            // Starts a new portrait flight and snapshots every vessel's crew as "Flight ready", so
            // later deaths have a position even before the first scan.
            portraits.BeginFlight(); portraitVessel = null; nextPortraitPoll = 0f;
            if (FlightGlobals.Vessels != null) foreach (Vessel vessel in FlightGlobals.Vessels) CaptureVessel(vessel, "Flight ready");
        }
        public void LateUpdate()
        {
            // Portraits are scanned at most every 0.2 real seconds, and only in flight.
            if (!Active || !HighLogic.LoadedSceneIsFlight || Time.realtimeSinceStartup < nextPortraitPoll) return;
            nextPortraitPoll = Time.realtimeSinceStartup + .2f;
            try { CaptureActiveCrew(); } catch (Exception ex) { RegisterToolbar.Log.Warning("[KerbalMemorial] Flight portrait scan: " + ex.Message); }
        }
        private void CaptureActiveCrew()
        {
            if (!Active || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            // Any change of active vessel, including to null, starts a new portrait flight before
            // capturing.
            if (vessel != portraitVessel) { portraits.BeginFlight(); portraitVessel = vessel; }
            if (vessel == null || !vessel.loaded) return;
            foreach (ProtoCrewMember crew in vessel.GetVesselCrew()) portraits.Capture(crew);
        }
        /// <summary>
        /// The order matters. Vessels are snapshotted as "Last known" before the roster comparison,
        /// so a death found in this same scan can take its location from them. Inscriptions are
        /// refreshed and stale hints purged last.
        /// </summary>
        private void Poll(bool forceInscriptions = false)
        {
            if (!Active) return;
            EnsureArchive();
            if (FlightGlobals.Vessels != null) foreach (Vessel vessel in FlightGlobals.Vessels) CaptureVessel(vessel, "Last known");
            foreach (ProtoCrewMember crew in Roster())
            {
                if (crew == null) continue;
                ProtoCrewMember.RosterStatus status = crew.rosterStatus;
                bool hadPrevious = seen.TryGetValue(crew.name, out ProtoCrewMember.RosterStatus previous);
                // An open record whose status differs is re-recorded only when the new status is
                // Dead, which upgrades Missing to Dead. With no record, the kerbal is recorded if
                // a mission was tracked, if they were last seen alive, or, on first sight, if
                // importExisting is on. Example: after loading a save where a kerbal is already
                // Dead and has no mission entry, with importExisting on, the record is marked
                // imported.
                if (Lost(status))
                {
                    Casualty recorded = Live.Open(crew.name);
                    if (recorded != null && recorded.Status != status.ToString() && status == ProtoCrewMember.RosterStatus.Dead)
                        Record(crew, status, false, false, "Roster scan");
                    else if (recorded == null && (missions.Entries.ContainsKey(crew.name) ||
                        (hadPrevious && !Lost(previous)) || (!hadPrevious && Options.importExisting)))
                        Record(crew, status, false, !hadPrevious && !missions.Entries.ContainsKey(crew.name), "Roster scan");
                }
                else if (Alive(status) && ((hadPrevious && Lost(previous)) || (!hadPrevious && Live.Open(crew.name) != null)))
                    Record(crew, status, false, false, "Roster scan");
                // Available means home. The mission is ended and the location and cause evidence
                // are dropped, so they cannot attach to a later, unrelated loss.
                if (status == ProtoCrewMember.RosterStatus.Available) { missions.End(crew.name); snapshots.Remove(crew.name); hints.Remove(crew.name); }
                seen[crew.name] = status;
            }
            initialized = true;
            RefreshInscriptions(forceInscriptions);
            // Keys are copied to an array first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (string expired in hints.Where(h => !Fresh(h.Value)).Select(h => h.Key).ToArray()) hints.Remove(expired);
        }
        private void BeforeStatus(ProtoCrewMember c, ProtoCrewMember.RosterStatus oldStatus, ProtoCrewMember.RosterStatus newStatus)
        {
            // Runs before the status flips. It snapshots the kerbal's current seat while they are
            // still found aboard, so Record can use that location.
            if (Active && c != null && Lost(newStatus) && !Lost(oldStatus)) CaptureCurrent(c.name);
        }
        private void StatusChanged(ProtoCrewMember c, ProtoCrewMember.RosterStatus oldStatus, ProtoCrewMember.RosterStatus newStatus)
        {
            if (!Active || c == null || oldStatus == newStatus) return;
            // A loss counts as accident activity for the plaque queue before the record is made.
            if (Lost(newStatus)) NoteAccidentActivity();
            if (Lost(newStatus) || (Alive(newStatus) && Lost(oldStatus))) Record(c, newStatus, false, false, "Roster status event");
            // Reaching Available ends the mission only after a loss. The hint and snapshot are
            // dropped in every case.
            if (newStatus == ProtoCrewMember.RosterStatus.Available) { if (Lost(oldStatus)) missions.End(c.name); hints.Remove(c.name); snapshots.Remove(c.name); }
            seen[c.name] = newStatus;
        }
        private void Renamed(ProtoCrewMember c, string oldName, string newName)
        {
            if (!Active) return;
            // Every name-keyed store moves to the new name. Archive records are renamed only when
            // the archive is in use. Changed then pushes the renamed live records into the
            // archive.
            Live.Rename(oldName, newName); portraits.Rename(oldName, newName); missions.Rename(oldName, newName);
            MoveKey(snapshots, oldName, newName);
            MoveKey(seen, oldName, newName);
            MoveKey(hints, oldName, newName);
            EnsureArchive();
            if (Permanent && archiveLoaded)
            {
                foreach (Casualty record in archive.Values.Where(r => r.Name == oldName)) record.Name = newName;
                archiveDirty = true;
            }
            foreach (Casualty record in Live.Records.Where(r => r.Name == newName)) Changed(record);
        }
        private static void MoveKey<T>(Dictionary<string, T> values, string from, string to)
        {
            // Any value already stored under the target name is overwritten. Nothing happens when
            // the source name is absent.
            if (values.TryGetValue(from, out T value)) { values.Remove(from); values[to] = value; }
        }
        private void Launched(EventReport report)
        {
            if (!Active || report == null || report.origin == null) return;
            Vessel vessel = report.origin.vessel;
            if (vessel == null) return;
            foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
                if (crew != null && !Lost(crew.rosterStatus)) missions.Observe(crew.name, Now, 0d, true);
            CaptureVessel(vessel, "Launch event");
        }
        private void CrewTransferred(GameEvents.HostedFromToAction<ProtoCrewMember, Part> action)
        {
            // Crew already lost are ignored. Both vessels are observed for mission time, and the
            // snapshot records the destination part.
            if (!Active || action.host == null || Lost(action.host.rosterStatus)) return;
            if (action.from != null) ObserveMission(action.host.name, action.from.vessel);
            if (action.to != null)
            {
                ObserveMission(action.host.name, action.to.vessel);
                Store(action.host.name, FromVessel(action.to.vessel, action.to, "Crew transfer event"));
            }
        }
        private void Recovered(ProtoVessel vessel, bool quick)
        {
            if (!Active || vessel == null) return;
            foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
                if (crew != null && !Lost(crew.rosterStatus)) missions.End(crew.name);
        }
        private void ObserveMission(string name, Vessel vessel)
        {
            // Vessels still in PRELAUNCH do not start a mission. Once a fatal record is open,
            // mission times are frozen.
            if (vessel == null || vessel.situation == Vessel.Situations.PRELAUNCH) return;
            Casualty current = Live.Open(name);
            if (current != null && current.Fatal) return;
            double now = Now;
            // A stored start later than the current UT is discarded by ending the entry before the
            // new observation.
            if (missions.Entries.TryGetValue(name, out CrewMissionTimes.Entry entry) && entry.StartUT > now) missions.End(name);
            missions.Observe(name, now, vessel.missionTime, false);
        }
        private void CrewOnEva(GameEvents.FromToAction<Part, Part> action)
        {
            // action.to is the EVA kerbal's part. Its flightID keys the departure time, and a zero
            // id is skipped like everywhere else.
            if (!Active || action.to == null || action.to.flightID == 0) return;
            evaDepartures[action.to.flightID.ToString()] = Now;
            foreach (ProtoCrewMember crew in action.to.protoModuleCrew)
                if (crew != null)
                {
                    if (action.from != null) ObserveMission(crew.name, action.from.vessel);
                    ObserveMission(crew.name, action.to.vessel);
                    // The snapshot points at the EVA part and carries the departure time through
                    // Store and AttachEvaDeparture.
                    Store(crew.name, FromVessel(action.to.vessel, action.to, "EVA departure event"));
                }
        }
        private void CrewBoarded(GameEvents.FromToAction<Part, Part> action)
        {
            // action.from is the EVA part that boarded. Its departure entry and every snapshot and
            // hint tied to that part id are removed, so an EVA context does not outlive the EVA.
            if (!Active || action.from == null || action.from.flightID == 0) return;
            string partId = action.from.flightID.ToString();
            evaDepartures.Remove(partId);
            foreach (string name in snapshots.Where(pair => pair.Value.PartId == partId)
                .Select(pair => pair.Key).ToArray())
            {
                ObserveMission(name, action.from.vessel);
                snapshots.Remove(name);
                hints.Remove(name);
            }
            // The boarded vessel is re-snapshotted so the kerbal's new seat is current.
            if (action.to != null) CaptureVessel(action.to.vessel, "Boarding event");
        }
        private void Killed(EventReport report)
        {
            if (!Active || report == null) return;
            NoteAccidentActivity();
            // The kerbal is looked up by report.sender first and by report.other second. Without a
            // roster match nothing is recorded.
            ProtoCrewMember crew = Roster().FirstOrDefault(c => c != null && c.name == report.sender);
            if (crew == null) crew = Roster().FirstOrDefault(c => c != null && c.name == report.other);
            if (crew == null) return;
            // The origin part's location is used only if that part holds the kerbal or was the
            // part of their last snapshot.
            if (report.origin != null && (report.origin.protoModuleCrew.Contains(crew) || (snapshots.TryGetValue(crew.name, out Context last) && last.PartId == report.origin.flightID.ToString())))
                Store(crew.name, FromVessel(report.origin.vessel, report.origin, "Death event"));
            // A kerbal not yet lost is recorded as Missing with the killed flag set, and the
            // current status is used otherwise.
            Casualty record = Record(crew, Lost(crew.rosterStatus) ? crew.rosterStatus : ProtoCrewMember.RosterStatus.Missing, true, false, "Crew killed event");
            // Only a record still at Unknown confidence takes the event message as its source, so
            // stronger evidence is not overwritten.
            if (record != null && record.Confidence == "Unknown" && !string.IsNullOrEmpty(report.msg)) { record.Source = "Crew killed event: " + report.msg; Changed(record); }
        }
        private void LeftForDead(ProtoCrewMember crew, int count)
        {
            if (!Active || crew == null) return;
            NoteAccidentActivity();
            // The hint is stored whatever the status. A record is made only if the kerbal is
            // already lost.
            SetHint(crew.name, "Left for dead", "Probable", "Left-for-dead event", null);
            if (Lost(crew.rosterStatus))
                Record(crew, crew.rosterStatus, false, false, "Left-for-dead event");
        }
        private void NoteAccidentActivity()
        {
            // Activity is noted only in flight, with plaques queued and the plaque option on,
            // using real time.
            if (Active && HighLogic.LoadedSceneIsFlight && DeathPlaques.Count > 0 &&
                Options.showDeathPlaques)
                DeathPlaques.NoteActivity(Time.realtimeSinceStartup);
        }
        private void PartExploded(GameEvents.ExplosionReaction reaction) => NoteAccidentActivity();
        private void PartDied(Part p)
        {
            if (!Active || p == null) return;
            // Buried and drowned checks win over the generic cause. Either one issues its own hint
            // and ends the handler.
            if (BuriedPartHint(p, "onPartDie") || DrownedPartHint(p, "onPartDie")) return;
            // G is NaN for a missing or unloaded vessel, and the g text is then left out of the
            // source.
            double G = p.vessel != null && p.vessel.loaded ? p.vessel.geeForce : double.NaN;
            string cause = Ledger.DestructionCause("Part destroyed", G, false);
            PartHint(p, cause, "Probable", "onPartDie" + (double.IsNaN(G) || double.IsInfinity(G) ? "" : "; vessel acceleration " + G.ToString("F1") + " g"));
        }
        private void GroundImpact(Part p)
        {
            // Applies the same order as PartDied: buried, then drowned, then a confirmed ground
            // impact.
            if (!BuriedPartHint(p, "onPartExplodeGroundCollision") &&
                !DrownedPartHint(p, "onPartExplodeGroundCollision"))
                PartHint(p, "Ground impact", "Confirmed", "onPartExplodeGroundCollision");
        }
        private bool DrownedPartHint(Part p, string eventName)
        {
            // Only a part on a vessel whose situation is SPLASHED counts, and then the hint is
            // confirmed as drowning.
            if (!Active || p == null || p.flightID == 0 || p.vessel == null ||
                p.vessel.situation != Vessel.Situations.SPLASHED) return false;
            PartHint(p, "Drowned", "Confirmed", eventName + "; part destroyed while vessel situation was SPLASHED");
            return true;
        }
        private bool BuriedPartHint(Part p, string eventName)
        {
            // Needs a loaded vessel, a body with a PQS controller, and a transform. Without any of
            // them no burial check is made.
            if (!Active || p == null || p.flightID == 0 || p.vessel == null || !p.vessel.loaded) return false;
            CelestialBody body = p.vessel.mainBody;
            if (body == null || body.pqsController == null || p.transform == null) return false;
            double altitude, terrainElevation;
            try
            {
                Vector3d position = p.transform.position;
                double latitude = body.GetLatitude(position, false);
                double longitude = body.GetLongitude(position, false);
                altitude = body.GetAltitude(position);
                if (double.IsNaN(latitude) || double.IsInfinity(latitude) ||
                    double.IsNaN(longitude) || double.IsInfinity(longitude) ||
                    double.IsNaN(altitude) || double.IsInfinity(altitude)) return false;
                double radius = body.pqsController.radius;
                if (radius <= 0d || double.IsNaN(radius) || double.IsInfinity(radius)) return false;
                // Latitude and longitude in degrees become a unit direction with y as the polar
                // axis, which is passed to GetSurfaceHeight.
                double latitudeRadians = latitude * Math.PI / 180d;
                double longitudeRadians = longitude * Math.PI / 180d;
                Vector3d surfaceDirection = new Vector3d(
                    Math.Cos(latitudeRadians) * Math.Cos(longitudeRadians),
                    Math.Sin(latitudeRadians),
                    Math.Cos(latitudeRadians) * Math.Sin(longitudeRadians));
                double surfaceHeight = body.pqsController.GetSurfaceHeight(surfaceDirection);
                if (surfaceHeight <= 0d || double.IsNaN(surfaceHeight) || double.IsInfinity(surfaceHeight)) return false;
                // The code treats the surface height as distance from the body's centre. Example:
                // radius 600000 and surface height 600150 give a terrain elevation of 150 m. A
                // part at altitude 140 m is then reported 10 m below the terrain.
                terrainElevation = surfaceHeight - radius;
            }
            catch (Exception ex)
            {
                RegisterToolbar.Log.Warning("[KerbalMemorial] Terrain height unavailable: " + ex.Message);
                return false;
            }
            // Whether the depth counts as buried is decided by Ledger.IsBuried. Non-finite inputs
            // and terrain lookup failures return false earlier, leaving the other checks to run.
            if (!Ledger.IsBuried(altitude, terrainElevation)) return false;
            PartHint(p, "Buried", "Confirmed", eventName + "; part altitude " + altitude.ToString("F2") +
                " m, terrain elevation " + terrainElevation.ToString("F2") + " m, depth below terrain " +
                (terrainElevation - altitude).ToString("F2") + " m");
            return true;
        }
        private void Crash(EventReport r) => ImpactHint(r, "Crash", "onCrash");
        private void ImpactHint(EventReport r, string fallback, string eventName, string additional = "")
        {
            if (!Active || r == null || r.origin == null) return;
            Part part = r.origin;
            // The impact speed is taken from the event message or parameter through
            // Ledger.EventMeasurement. It is compared with the part's crash tolerance to choose
            // between the fallback and a more specific cause.
            double speed = Ledger.EventMeasurement(r.msg, r.param, false);
            string cause = Ledger.ImpactCause(fallback, speed, part.crashTolerance);
            string source = ReportEvidence(eventName, r) + additional + "; crash tolerance " +
                part.crashTolerance.ToString("F1") + " m/s";
            // A NaN speed means none was reported, and the speed is left out of the source text.
            if (!double.IsNaN(speed)) source += "; reported impact speed " + speed.ToString("F1") + " m/s";
            PartHint(part, cause, "Probable", source);
        }
        private static string ReportEvidence(string name, EventReport report) =>
            name + (string.IsNullOrEmpty(report.msg) ? "" : ": " + report.msg);
        private void Overheat(EventReport r)
        {
            if (!Active || r == null || r.origin == null) return;
            Part p = r.origin;
            double reported = Ledger.EventMeasurement(r.msg, r.param, true);
            // The cause comes from the reported value together with internal and skin temperatures
            // and their limits. The hint is confirmed.
            string cause = Ledger.ThermalCause(reported, p.temperature, p.maxTemp, p.skinTemperature, p.skinMaxTemp);
            PartHint(p, cause, "Confirmed", ReportEvidence("onOverheat", r) +
                (double.IsNaN(reported) ? "" : "; reported temperature " + reported.ToString("F1") + " K") +
                "; internal " + p.temperature.ToString("F1") + "/" + p.maxTemp.ToString("F1") +
                " K, skin " + p.skinTemperature.ToString("F1") + "/" + p.skinMaxTemp.ToString("F1") + " K");
        }
        private void OverG(EventReport r)
        {
            if (!Active || r == null || r.origin == null) return;
            Part p = r.origin;
            double G = p.vessel != null && p.vessel.loaded ? p.vessel.geeForce : double.NaN;
            // Uses the loaded vessel's G for the cause. The source also lists the part's G
            // tolerance.
            string cause = Ledger.DestructionCause("Excessive G-force (structural failure)", G, false);
            PartHint(p, cause, "Confirmed", ReportEvidence("onOverG", r) + "; part tolerance " + p.gTolerance.ToString("F1") +
                " g" + (p.vessel == null ? "" : ", vessel acceleration " + p.vessel.geeForce.ToString("F1") + " g"));
        }
        private void OverPressure(EventReport r)
        {
            if (!Active || r == null || r.origin == null) return;
            PartHint(r.origin, "Excessive pressure", "Confirmed", ReportEvidence("onOverPressure", r));
        }
        private void Splashdown(EventReport r) => ImpactHint(r, "Water impact", "onCrashSplashdown");
        private void Collision(EventReport r)
        {
            if (!Active || r == null || r.origin == null) return;
            // r.other is matched case-insensitively against the names of loaded vessels and
            // against each part's name, part name and title.
            string other = r.other ?? "";
            Vessel origin = r.origin.vessel;
            HashSet<Vessel> reported = new HashSet<Vessel>();
            if (origin != null && !string.IsNullOrWhiteSpace(other) && FlightGlobals.Vessels != null)
                foreach (Vessel vessel in FlightGlobals.Vessels)
                {
                    if (vessel == null || !vessel.loaded) continue;
                    if (!string.Equals(vessel.vesselName, other, StringComparison.OrdinalIgnoreCase) &&
                        !vessel.parts.Any(p => p != null && (string.Equals(p.name, other, StringComparison.OrdinalIgnoreCase) ||
                            (p.partInfo != null && (string.Equals(p.partInfo.name, other, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p.partInfo.title, other, StringComparison.OrdinalIgnoreCase)))))) continue;
                    reported.Add(vessel);
                }
            // Only exactly one matching vessel that is not the origin makes a vessel collision.
            // Example: when the name matches parts on two vessels, the count is 2 and the cause is
            // plain "Collision".
            bool vesselCollision = origin != null && reported.Count == 1 && !reported.Contains(origin);
            ImpactHint(r, vesselCollision ? "Vessel collision" : "Collision",
                "onCollision", other.Length == 0 ? "" : "; other: " + other);
        }
        private void PartFailure(Part p) => PartHint(p, "Structural failure", "Probable", "onPartFailure");
        private void JointBreak(PartJoint joint, float force)
        {
            // Breaks with non-positive, NaN or infinite force are ignored. When child and parent
            // are the same object, only one hint is made.
            if (!Active || joint == null || float.IsNaN(force) || float.IsInfinity(force) || force <= 0f) return;
            Part first = joint.Child, second = joint.Parent;
            JointHint(first, force);
            if (second != first) JointHint(second, force);
        }
        private void JointHint(Part p, float force)
        {
            if (p == null || p.vessel == null || !p.vessel.loaded) return;
            Vessel.Situations situation = p.vessel.situation;
            // Only FLYING and SUB_ORBITAL count as aerodynamic for Ledger.JointCause. An "Unknown"
            // result produces no hint.
            bool aerodynamic = situation == Vessel.Situations.FLYING ||
                situation == Vessel.Situations.SUB_ORBITAL;
            string cause = Ledger.JointCause(force, p.dynamicPressurekPa, aerodynamic);
            if (cause == "Unknown") return;
            PartHint(p, cause, "Probable", "onPartJointBreak; break force " +
                force.ToString("F1") + ", dynamic pressure " + p.dynamicPressurekPa.ToString("F1") + " kPa");
        }
        private void VesselGroundImpact(Vessel v)
        {
            if (!Active || v == null) return;
            NoteAccidentActivity();
            // An unloaded vessel gets its own cause text and a separate evidence label.
            string cause = v.loaded ? "Ground impact" : "Unloaded vessel terrain impact";
            Context current = FromVessel(v, null, "Vessel ground collision event");
            // CaptureVessel runs first, so loaded crew have fresh part-level snapshots to look up
            // below.
            CaptureVessel(v, "Vessel ground collision event");
            HashSet<string> names = new HashSet<string>();
            // Unloaded vessels have no live crew list, so names and part-level contexts come from
            // the proto part snapshots.
            if (v.loaded) { foreach (ProtoCrewMember crew in v.GetVesselCrew()) if (crew != null) names.Add(crew.name); }
            else if (v.protoVessel != null) foreach (ProtoPartSnapshot part in v.protoVessel.protoPartSnapshots)
                    foreach (ProtoCrewMember crew in part.protoModuleCrew)
                        if (crew != null) { names.Add(crew.name);
                            Context context = FromVessel(v, null, "Unloaded vessel ground collision event");
                            context.PartId = part.flightID.ToString();
                            context.Part = part.partName;
                            context.PartTitle = part.partInfo == null ? part.partName : part.partInfo.title;
                            Store(crew.name, context); }
            // Crew whose snapshot is on this vessel within 5 s of game time are included too, for
            // example someone who just left.
            foreach (var pair in snapshots)
                if (pair.Value.VesselId == current.VesselId && Math.Abs(Now - pair.Value.UT) <= 5d) names.Add(pair.Key);
            foreach (string name in names)
            {
                Context context;
                // Each name uses its own snapshot when it is on this vessel and the vessel-wide
                // context otherwise.
                if (!snapshots.TryGetValue(name, out context) || context.VesselId != current.VesselId)
                    context = current;
                SetHint(name, cause, "Confirmed", "onVesselExplodeGroundCollision" + (v.loaded ? " (loaded)" : " (unloaded)"), context);
            }
        }
        private void PartHint(Part p, string cause, string confidence, string source)
        {
            if (!Active || p == null) return;
            // Accident activity is noted even for a part with flightID 0, which then gets no
            // hints.
            NoteAccidentActivity();
            if (p.flightID == 0) return;
            Context context = FromVessel(p.vessel, p, "Destruction event");
            // Names are the crew in the part plus anyone with a snapshot at the same part id
            // within 5 s. A vessel id check is added when the context has one.
            HashSet<string> names = new HashSet<string>(
                p.protoModuleCrew.Where(c => c != null).Select(c => c.name));
            if (p.vessel != null)
            {
                // Snapshots are refreshed only for living crew, and only when the part still has a
                // vessel.
                foreach (ProtoCrewMember crew in p.protoModuleCrew)
                    if (crew != null && !Lost(crew.rosterStatus)) Store(crew.name, context);
            }
            foreach (var pair in snapshots)
                if (pair.Value.PartId == context.PartId &&
                    (string.IsNullOrEmpty(context.VesselId) || pair.Value.VesselId == context.VesselId) &&
                    Math.Abs(Now - pair.Value.UT) <= 5d) names.Add(pair.Key);
            foreach (string name in names)
            {
                Context hintContext = context;
                // Without a vessel id, the kerbal's own snapshot at the same part is preferred
                // over the bare part context.
                if (string.IsNullOrEmpty(context.VesselId) && snapshots.TryGetValue(name, out Context current) &&
                    current.PartId == context.PartId) hintContext = current;
                SetHint(name, cause, confidence, source, hintContext);
            }
        }
        private void VesselDestroying(Vessel v) { if (Active) { NoteAccidentActivity(); CaptureVessel(v, "Vessel destruction event"); } }
        private void Terminated(ProtoVessel pv)
        {
            if (!Active || pv == null) return;
            NoteAccidentActivity();
            // A vessel that still exists gives a full context. Otherwise the proto vessel's name,
            // id and situation are used with the current UT.
            Context context = pv.vesselRef != null ? FromVessel(pv.vesselRef, null, "Termination event") :
                new Context { Vessel = pv.vesselName, VesselId = pv.vesselID.ToString(), Situation = pv.situation.ToString(), UT = Now, Quality = "Termination event" };
            HashSet<string> names = new HashSet<string>(pv.GetVesselCrew().Where(c => c != null).Select(c => c.name));
            foreach (var pair in snapshots)
                if (pair.Value.VesselId == context.VesselId && Math.Abs(Now - pair.Value.UT) <= 5d) names.Add(pair.Key);
            foreach (string name in names)
            {
                // pv.vesselRef may be null, in which case ObserveMission returns at once.
                ObserveMission(name, pv.vesselRef);
                SetHint(name, "Vessel terminated", "Confirmed", "Tracking Station termination", context);
            }
        }
        private static bool Fresh(Hint hint) =>
            hint != null && Ledger.EvidenceInWindow(hint.UT, Now, Time.realtimeSinceStartup - hint.Time);
        private void SetHint(string name, string cause, string confidence, string source, Context ctx)
        {
            if (!Active || string.IsNullOrEmpty(name)) return;
            cause = Ledger.EvaCause(cause, ctx != null && ctx.EVA == "True");
            // A new hint replaces the old one when there is none, when it is stale, or when it is
            // for a different location. At the same location, stronger evidence replaces it with
            // merged sources, and weaker evidence only adds its source.
            if (!hints.TryGetValue(name, out Hint current) || !Fresh(current) ||
                !Ledger.SameContext(current.Location, ctx))
                hints[name] = new Hint { Cause = cause, Confidence = confidence, Source = source,
                    Time = Time.realtimeSinceStartup, UT = Now, Location = ctx };
            else if (Ledger.PreferEvidence(cause, confidence, source, current.Cause, current.Confidence, current.Source))
                hints[name] = new Hint { Cause = cause, Confidence = confidence,
                    Source = Ledger.MergeEvidence(source, current.Source),
                    Time = Time.realtimeSinceStartup, UT = Now, Location = ctx ?? current.Location };
            else current.Source = Ledger.MergeEvidence(current.Source, source);
            Casualty record = Live.Open(name);
            // An open, non-imported record is updated right away only when its death time, or its
            // record time, is within 5 s of now. Example: death at UT 1000 and a hint at UT 1003
            // applies, while a hint at UT 1006 is only stored.
            double hintUt = record == null ? -1d : record.Fatal && record.DeathUT >= 0d
                ? record.DeathUT : record.UT;
            if (record != null && !record.Imported && hintUt >= 0d && Math.Abs(Now - hintUt) <= 5d)
            {
                string oldCause = record.Cause, oldConfidence = record.Confidence, oldSource = record.Source;
                Context oldContext = record.Location;
                ApplyHint(record);
                // Location is compared by reference. ApplyHint assigns a new copy when it changes
                // it, so that change is caught too.
                if (record.Cause != oldCause || record.Confidence != oldConfidence ||
                    record.Source != oldSource || record.Location != oldContext) Changed(record);
            }
        }
        private void ApplyHint(Casualty r)
        {
            // Externally reported causes, and confirmed causes from non-stock sources, are never
            // overridden by hints.
            if (r.ExternalCause) return;
            if (r.Confidence == "Confirmed" && !Ledger.IsStockEvidence(r.Source)) return;
            double deathUt = r.Fatal && r.DeathUT >= 0d ? r.DeathUT : r.UT;
            // A hint applies only when it is fresh, for the same location, and within 5 s of the
            // death time.
            if (hints.TryGetValue(r.Name, out Hint h) && Fresh(h) &&
                Ledger.SameContext(r.Location, h.Location) && deathUt >= 0d && Math.Abs(h.UT - deathUt) <= 5d)
            {
                string cause = Ledger.EvaCause(h.Cause, h.Location != null && h.Location.EVA == "True" ||
                    r.Location != null && r.Location.EVA == "True");
                if (Ledger.PreferEvidence(cause, h.Confidence, h.Source, r.Cause, r.Confidence, r.Source))
                {
                    r.Cause = cause; r.Confidence = h.Confidence; r.Source = h.Source;
                }
                else r.Source = Ledger.MergeEvidence(r.Source, h.Source);
                // The hint's location replaces the record's only when the record has none or only
                // a "Last known" one. A part-specific location is never replaced by one without a
                // part id.
                if (h.Location != null && (r.Location == null || r.Location.Quality == "Last known") &&
                    (r.Location == null || string.IsNullOrEmpty(r.Location.PartId) || !string.IsNullOrEmpty(h.Location.PartId)))
                {
                    Context location = h.Location.Copy();
                    // The copied EVA location keeps the earlier departure time when it has none
                    // and points at the same part.
                    if (r.Location != null && location.EVA == "True" && location.PartId == r.Location.PartId &&
                        location.EvaDepartureUT < 0d) location.EvaDepartureUT = r.Location.EvaDepartureUT;
                    r.Location = location;
                }
            }
            AttachEvaDeparture(r.Location);
            Ledger.ApplySpaced(r, KSPUtil.dateTimeFormatter.Day, Time.realtimeSinceStartup);
            // A fresh EVA death context with no specific, non-impact cause is labelled a probable
            // EVA accident.
            if (r.Fatal && Ledger.FreshDeathContext(r.Location, r.DeathUT) && r.Location.EVA == "True" &&
                (r.Cause == "Unknown" || r.Cause == "Part destroyed") &&
                !Ledger.IsImpactEvidence(r.Cause, r.Source))
            { r.Cause = "EVA accident — unknown cause"; r.Confidence = "Probable";
                r.Source = Ledger.MergeEvidence(r.Source, "Last known vessel was EVA; specific cause unavailable"); }
        }
        private void AttachEvaDeparture(Context ctx)
        {
            // The departure is attached only if it is not later than the context's UT, so a
            // departure from a later EVA of the same part is not applied.
            if (ctx != null && ctx.EVA == "True" && !string.IsNullOrEmpty(ctx.PartId) &&
                evaDepartures.TryGetValue(ctx.PartId, out double departure) && departure <= ctx.UT)
                ctx.EvaDepartureUT = departure;
        }
        /// <summary>
        /// Null contexts and empty names are ignored. Every stored snapshot gets its EVA departure
        /// first.
        /// </summary>
        private void Store(string name, Context ctx)
        { if (ctx != null && !string.IsNullOrEmpty(name)) { AttachEvaDeparture(ctx); snapshots[name] = ctx; } }
        private static Context FromVessel(Vessel v, Part p, string quality)
        {
            // G is NaN for unloaded vessels. The part field prefers the internal part name over
            // the object name.
            Context c = new Context { UT = Now, Quality = quality, ObservedRealtime = Time.realtimeSinceStartup };
            if (v != null) { c.Vessel = v.vesselName; c.VesselId = v.id.ToString();
                c.Body = v.mainBody == null ? "" : v.mainBody.bodyName; c.Latitude = v.latitude; c.Longitude = v.longitude;
                c.Altitude = v.altitude; c.Speed = v.srfSpeed; c.Gee = v.loaded ? v.geeForce : double.NaN; c.MET = v.missionTime;
                c.Situation = v.situation.ToString(); c.EVA = v.isEVA.ToString(); }
            if (p != null) { c.Part = p.partInfo == null ? p.name : p.partInfo.name; c.PartTitle = p.partInfo == null ? p.name : p.partInfo.title; c.PartId = p.flightID.ToString(); }
            return c;
        }
        private void CaptureVessel(Vessel v, string quality)
        {
            if (v == null) return;
            // Only living crew are snapshotted, and each one also updates mission time. Unloaded
            // vessels take part details from proto snapshots.
            if (v.loaded) { foreach (Part p in v.parts) if (p != null) foreach (ProtoCrewMember c in p.protoModuleCrew) if (c != null && !Lost(c.rosterStatus)) { ObserveMission(c.name, v); Store(c.name, FromVessel(v, p, quality)); } }
            else if (v.protoVessel != null) foreach (ProtoPartSnapshot p in v.protoVessel.protoPartSnapshots) foreach (ProtoCrewMember c in p.protoModuleCrew) if (c != null && !Lost(c.rosterStatus)) { ObserveMission(c.name, v); Context d = FromVessel(v, null, quality); d.Part = p.partName; d.PartTitle = p.partInfo == null ? p.partName : p.partInfo.title; d.PartId = p.flightID.ToString(); Store(c.name, d); }
        }
        private void CaptureCurrent(string name)
        {
            if (FlightGlobals.Vessels == null) return;
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null) continue;
                // Stops at the first vessel and part found holding the name, so only one snapshot
                // is stored.
                if (v.loaded) { foreach (Part p in v.parts) if (p != null && p.protoModuleCrew.Any(c => c != null && c.name == name)) { ObserveMission(name, v); Store(name, FromVessel(v, p, "Status event")); return; } }
                else if (v.protoVessel != null) foreach (ProtoPartSnapshot p in v.protoVessel.protoPartSnapshots)
                        if (p.protoModuleCrew.Any(c => c != null && c.name == name)) { ObserveMission(name, v); Context d = FromVessel(v, null, "Status event (unloaded)"); d.Part = p.partName; d.PartTitle = p.partInfo == null ? p.partName : p.partInfo.title; d.PartId = p.flightID.ToString(); Store(name, d); return; }
            }
        }
        private Casualty Record(ProtoCrewMember crew, ProtoCrewMember.RosterStatus status, bool killed, bool imported, string source)
        {
            if (!Active) return null;
            double realtime = Time.realtimeSinceStartup;
            // The state before Observe is kept, so new deaths are detected by comparing hadFatal
            // with e.Fatal.
            Casualty before = Live.Open(crew.name);
            bool hadFatal = before != null && before.Fatal;
            Casualty e = Live.Observe(crew.name, status.ToString(), Now, killed, imported);
            // A null result from the ledger ends the method, so no inscription, archive update or
            // plaque is produced.
            if (e == null) return null;
            if (!e.Closed)
            {
                if (string.IsNullOrEmpty(e.PortraitPng)) e.PortraitPng = portraits.Get(crew.name);
                e.Trait = crew.trait; e.Gender = crew.gender.ToString(); e.CrewType = crew.type.ToString(); e.Level = crew.experienceLevel.ToString();
                if (e.Source.Length == 0) e.Source = source;
                // For a newly fatal record, the location is re-captured unless the stored snapshot
                // is already a fresh death context.
                if (!imported && !hadFatal && e.Fatal && (!snapshots.TryGetValue(crew.name, out Context fresh) ||
                    !Ledger.FreshDeathContext(fresh, e.DeathUT))) CaptureCurrent(crew.name);
                // The snapshot is copied in when the record has no location, or when a new death
                // has a recent EVA context.
                if (!imported && snapshots.TryGetValue(crew.name, out Context ctx) && (e.Location == null ||
                    (!hadFatal && e.Fatal && Ledger.RecentEvaContext(ctx, e.DeathUT, Time.realtimeSinceStartup))))
                    e.Location = ctx.Copy();
                if (!imported && !hadFatal && e.Fatal)
                {
                    // With no tracked mission, one is rebuilt from the snapshot's UT and elapsed
                    // time, but only when that snapshot is not PRELAUNCH and not later than the
                    // death.
                    if (!missions.Entries.ContainsKey(crew.name) && snapshots.TryGetValue(crew.name, out Context missionContext) &&
                        missionContext.Situation != "PRELAUNCH" && missionContext.UT <= e.DeathUT)
                        missions.Observe(crew.name, missionContext.UT, missionContext.MET, false);
                    // Mission times are written into the record before the entry is ended.
                    missions.Finish(e); missions.End(crew.name);
                }
                if (!imported) ApplyHint(e);
                if (e.Fatal && e.Location != null && e.Location.EVA == "True")
                    evaDepartures.Remove(e.Location.PartId);
                e.History = History(crew);
                // Notifies on a first record or on a new death, with "has died." for fatal records
                // and "is missing." otherwise. Imported records stay silent.
                if (!imported && Options.notifications && (before == null || (!hadFatal && e.Fatal)))
                    ScreenMessages.PostScreenMessage(crew.name + (e.Fatal ? " has died." : " is missing."), 4f, ScreenMessageStyle.UPPER_LEFT);
            }
            else { if (e.Fatal || status == ProtoCrewMember.RosterStatus.Available) missions.End(crew.name); snapshots.Remove(crew.name); hints.Remove(crew.name); }
            if (Inscriptions.NeedsMessage(e))
            {
                EnsureArchive();
                Casualty archived = null;
                // An archived copy with the same id is passed so an inscription already saved
                // there is reused before a new one is picked.
                if (Permanent) archive.TryGetValue(e.Id, out archived);
                Inscriptions.AssignFrom(e, archived,
                    () => PickInscription(false, ReadInscriptionPool(false)),
                    () => PickInscription(true, ReadInscriptionPool(true)));
            }
            Changed(e);
            // Queues a plaque for this change using the real time captured at entry, along with
            // the plaque settings.
            DeathPlaques.Observe(e, hadFatal, imported, realtime, Options.showDeathPlaques, Options.deathPlaqueDelay);
            return e;
        }
        /// <summary>
        /// Pools are read from GameData/KerbalMemorial/PluginData/Inscriptions under the
        /// application root on each call. Warnings go to the log.
        /// </summary>
        private static List<string> ReadInscriptionPool(bool missing) =>
            Inscriptions.ReadStatusPool(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbalMemorial",
                "PluginData", "Inscriptions"), missing,
                message => RegisterToolbar.Log.Warning("[KerbalMemorial] " + message));
        private string PickInscription(bool missing, List<string> pool)
        {
            // The cycles are seeded from the live records before picking, so inscriptions already
            // shown count as used.
            inscriptionCycles.Seed(Live.Records);
            string inscription = inscriptionCycles.For(missing).Pick(pool);
            // A non-empty pick is mirrored into the archive cycles only while the archive is in
            // use.
            if (Permanent && archiveLoaded && !string.IsNullOrEmpty(inscription))
            {
                archiveCycles.CopyFrom(inscriptionCycles);
                archiveDirty = true;
            }
            return inscription;
        }
        private void RefreshInscriptions(bool force = false)
        {
            if (!Active || (!force && Time.realtimeSinceStartup < nextInscriptionPoll)) return;
            // Backfill runs at most every 10 real seconds unless forced.
            nextInscriptionPoll = Time.realtimeSinceStartup + 10f;
            BackfillInscriptions();
        }
        private void BackfillInscriptions()
        {
            EnsureArchive();
            List<string> deceased = null, missing = null;
            // Each pool is read at most once per backfill and only if that kind of inscription is
            // needed.
            string DeceasedMessage() => PickInscription(false,
                deceased ?? (deceased = ReadInscriptionPool(false)));
            string MissingMessage() => PickInscription(true,
                missing ?? (missing = ReadInscriptionPool(true)));
            bool archiveInUse = Permanent && archiveLoaded;
            // The archive is passed only when it is in use. Any change it reports marks the
            // archive dirty and is flushed.
            if (Inscriptions.Backfill(Live.Records, archiveInUse ? archive : null,
                DeceasedMessage, MissingMessage)) archiveDirty = true;
            if (archiveInUse && archiveDirty) FlushArchive();
        }
        private static string History(ProtoCrewMember crew)
        {
            // The career log and a nested FLIGHT_LOG are serialized together as one ConfigNode
            // text.
            ConfigNode career = new ConfigNode("CAREER_LOG");
            if (crew.careerLog != null) crew.careerLog.Save(career);
            ConfigNode flight = career.AddNode("FLIGHT_LOG");
            if (crew.flightLog != null) crew.flightLog.Save(flight);
            return career.ToString();
        }
        internal bool Report(ProtoCrewMember crew, string cause, string source)
        {
            // Entry point for causes from outside this class. A blank cause is rejected. A kerbal
            // not yet lost is recorded as Missing with the killed flag set.
            if (!Active || crew == null || string.IsNullOrWhiteSpace(cause)) return false;
            CaptureCurrent(crew.name);
            Casualty record = Record(crew, Lost(crew.rosterStatus) ? crew.rosterStatus : ProtoCrewMember.RosterStatus.Missing, true, false, source);
            if (record == null) return false;
            // ExternalCause makes ApplyHint skip the record and makes Changed keep this cause in
            // the archive.
            record.Cause = cause; record.Confidence = "Confirmed"; record.Source = source; record.ExternalCause = true; Changed(record);
            return true;
        }
        /// <summary>
        /// Set once this load has merged the archive's inscription cycles. OnLoad resets it.
        /// </summary>
        private bool archiveCycleAdopted;
        private void EnsureArchive()
        {
            if (KrashIntegration.IsSimulationActive) return;
            // With permanent history off, wasPermanent is reset, so turning it back on re-runs the
            // merge below.
            if (!Permanent) { wasPermanent = false; return; }
            if (!archiveLoaded)
            {
                try
                {
                    // A failed read leaves archiveLoaded false and sets Error, so the next call
                    // tries to load again.
                    foreach (Casualty r in Persistence.LoadArchive(out archiveCycles)) archive[r.Id] = r;
                    archiveLoaded = true;
                    Error = null;
                }
                catch (Exception ex) { Error = "Cannot read casualty archive: " + ex.Message; return; }
            }
            if (!wasPermanent)
            {
                bool archiveCyclesInitialized = archiveCycles.Deceased.Initialized ||
                    archiveCycles.Missing.Initialized;
                // When the archive already has cycles, they are adopted once per load, with
                // messages of live records not yet archived marked as used. Otherwise the live
                // cycles are seeded and the messages of archive-only records are marked as used.
                if (archiveCyclesInitialized)
                {
                    if (!archiveCycleAdopted)
                    {
                        var unarchivedRecords = Live.Records.Where(r => !archive.ContainsKey(r.Id)).ToList();
                        archiveCycles.Seed(Live.Records.Concat(archive.Values));
                        archiveCycles.Deceased.Used.UnionWith(unarchivedRecords.Select(Inscriptions.FatalMessage)
                            .Where(m => !string.IsNullOrWhiteSpace(m)));
                        archiveCycles.Missing.Used.UnionWith(unarchivedRecords.Select(Inscriptions.SavedMissingMessage)
                            .Where(m => !string.IsNullOrWhiteSpace(m)));
                        inscriptionCycles.CopyFrom(archiveCycles);
                    }
                }
                else
                {
                    inscriptionCycles.Seed(Live.Records.Concat(archive.Values));
                    inscriptionCycles.Deceased.Used.UnionWith(archive.Values.Where(r => !Live.Records.Any(l => l.Id == r.Id))
                        .Select(Inscriptions.FatalMessage).Where(m => !string.IsNullOrWhiteSpace(m)));
                    inscriptionCycles.Missing.Used.UnionWith(archive.Values.Where(r => !Live.Records.Any(l => l.Id == r.Id))
                        .Select(Inscriptions.SavedMissingMessage).Where(m => !string.IsNullOrWhiteSpace(m)));
                }
                // After either branch, the archive cycles match the live ones, an inscription
                // refresh is due at once, and live records missing from the archive are copied in.
                archiveCycleAdopted = true;
                archiveCycles.CopyFrom(inscriptionCycles); archiveDirty = true;
                wasPermanent = true;
                nextInscriptionPoll = 0f;
                foreach (Casualty r in Live.Records) if (!archive.ContainsKey(r.Id)) { archive[r.Id] = r.Copy(); archiveDirty = true; }
            }
        }
        private void Changed(Casualty r)
        {
            EnsureArchive();
            // Nothing is archived unless permanent history is on and the archive has loaded.
            if (!Permanent || !archiveLoaded) return;
            Casualty copy = r.Copy();
            if (archive.TryGetValue(r.Id, out Casualty current))
            {
                // A closed archived record that has reopened keeps its archived ReturnUT.
                if (current.Closed && !copy.Closed) copy.ReturnUT = current.ReturnUT;
                // Keep the archived mission time when the new copy has no valid one.
                if (!CrewMissionTimes.Valid(copy.MissionElapsedTime) && CrewMissionTimes.Valid(current.MissionElapsedTime))
                {
                    copy.MissionStartUT = current.MissionStartUT;
                    copy.MissionElapsedTime = current.MissionElapsedTime;
                    copy.MissionTimeEstimated = current.MissionTimeEstimated;
                }
                // The archived portrait, inscriptions and external cause are kept when the new
                // copy lacks them.
                if (string.IsNullOrEmpty(copy.PortraitPng)) copy.PortraitPng = current.PortraitPng;
                Inscriptions.AssignFrom(copy, current, null, null);
                if (current.ExternalCause && !copy.ExternalCause)
                {
                    copy.Cause = current.Cause; copy.Confidence = current.Confidence;
                    copy.Source = current.Source; copy.ExternalCause = true;
                }
            }
            // Each change is written at once rather than waiting for the throttled flush in
            // Update.
            archive[r.Id] = copy; archiveDirty = true; FlushArchive();
        }
        private void FlushArchive()
        {
            // No write happens until the archive is loaded and dirty. It is also skipped when the
            // save folder has changed or during a simulation.
            if (!archiveLoaded || !archiveDirty || saveFolder != HighLogic.SaveFolder ||
                KrashIntegration.IsSimulationActive) return;
            try
            {
                Persistence.SaveArchive(archive.Values, archiveCycles);
                archiveDirty = false;
                Error = null;
            }
            catch (Exception ex)
            {
                // On failure the archive stays dirty and Error is set, so Update retries once
                // nextWrite passes.
                Error = "Cannot save casualty archive: " + ex.Message;
                RegisterToolbar.Log.Warning("[KerbalMemorial] " + Error);
            }
            nextWrite = Time.realtimeSinceStartup + 5f;
        }
        internal List<Casualty> VisibleRecords(bool refreshInscriptions = false)
        {
            EnsureArchive();
            RefreshInscriptions(refreshInscriptions);
            List<Casualty> visible = Live.Records.ToList();
            // Live records come first, so an archived copy with the same id is hidden. The list is
            // sorted by newest UT first, then by name.
            if (Permanent) { var ids = new HashSet<string>(visible.Select(r => r.Id)); visible.AddRange(archive.Values.Where(r => !ids.Contains(r.Id))); }
            return visible.OrderByDescending(r => r.UT).ThenBy(r => r.Name).ToList();
        }
        internal bool IsLive(Casualty r) => Live.Records.Any(x => x.Id == r.Id);
        internal void EditNote(Casualty r, string note)
        {
            if (KrashIntegration.IsSimulationActive || r.Notes == note) return;
            r.Notes = note;
            // Notes on live records go through Changed. Notes on archive-only records mark the
            // archive dirty and flush only when permanent history is on.
            if (IsLive(r)) Changed(r);
            else if (Permanent) { archiveDirty = true; FlushArchive(); }
        }
        /// <summary>
        /// Cause evidence for one kerbal. Time is real time and UT is game time at creation, and
        /// Fresh checks both.
        /// </summary>
        private sealed class Hint
        {
            public string Cause;
            public string Confidence;
            public string Source;
            public float Time;
            public double UT;
            public Context Location;
        }
    }
}
