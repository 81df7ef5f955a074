/*
 * A KSP addon that runs the memorial UI in each supported scene. A toolbar button opens the
 * memorial wall, the wall can ask for the detailed main window, and in flight any queued death
 * plaques are drawn in place of every other window. SyncFlightResults runs from LateUpdate,
 * Canvas.willRenderCanvases and OnGUI. It restarts plaque presentation whenever the fatality queue
 * object changes, and holds the flight-results gate while plaques are waiting or during a short
 * grace period after the last one. Only the instance that creates the static toolbar control
 * subscribes to events and draws anything; the main window's position is carried across scenes in
 * a static rect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClickThroughFix;
using KSP.UI.Screens;
using ToolbarControl_NS;
using UnityEngine;
namespace KerbalMemorial{
/// <summary>
/// A fresh instance is created in every scene; the static toolbar field below decides which
/// instance does any work.
/// </summary>
[KSPAddon(KSPAddon.Startup.EveryScene,false)]public sealed class MemorialWindow:MonoBehaviour{
/// <summary>
/// Shared by all instances: when it is non-null, another instance already owns the toolbar, so
/// Start returns before subscribing.
/// </summary>
static ToolbarControl toolbarController;
readonly SignSettingsWindow indoorSignSettings=new SignSettingsWindow();
readonly MemorialWallWindow wall=new MemorialWallWindow();
/// <summary>
/// Two plaque windows swap roles so one can fade out while the next fades in; DeathPlaque and
/// OutgoingPlaque pick between them using deathPlaqueUsesB.
/// </summary>
readonly IndividualPlaqueWindow deathPlaqueA=new IndividualPlaqueWindow(true),deathPlaqueB=new IndividualPlaqueWindow(true);
readonly FlightResultsGate resultsGate=new FlightResultsGate();
bool open,openMainRequested,hidden,paused,subscribed,resizing,showFullDetails,openOutdoorRequested=false;
FlightAccidentSigns outdoorSignSettings;
/// <summary>
/// presentingQueue is compared by reference to spot a replaced queue; presentingDeath is the queue
/// entry currently shown; releaseResultsAt is a realtime deadline that keeps the results gate held
/// after the last plaque.
/// </summary>
bool deathPlaqueUsesB=false;FatalityPlaqueQueue presentingQueue;string presentingDeath;float releaseResultsAt;
/// <summary>
/// After plaque mode ends, ordinary drawing waits for a Layout event so GUILayout never receives a
/// Repaint without its matching Layout pass.
/// </summary>
bool canvasHooked=false,resumeManualOnLayout;
/// <summary>
/// lastRect is static and updated after every main-window draw, so a new scene's instance reopens
/// the window where the previous one left it.
/// </summary>
Rect rect=new Rect(100,80,780,580);static Rect lastRect=new Rect(100,80,780,580);
Vector2 listScroll,detailScroll,statsScroll,settingsScroll,resizeDelta;int tab,filter;string search="",selected="",message="";GUIStyle wrap,incidentStyle;
readonly FlightTrackerDetails flightTrackerDetails=new FlightTrackerDetails();
static readonly string[]Filters={"All","Fatal","Missing","Respawned","Returned","Archived"};
IndividualPlaqueWindow DeathPlaque{get{return deathPlaqueUsesB?deathPlaqueB:deathPlaqueA;}}
IndividualPlaqueWindow OutgoingPlaque{get{return deathPlaqueUsesB?deathPlaqueA:deathPlaqueB;}}
/// <summary>
/// Window A always gets the instance ID XORed with one constant and window B with the other;
/// swapping roles swaps which property returns which ID, so each window object keeps its own ID
/// through a crossfade.
/// </summary>
int DeathPlaqueId{get{return GetInstanceID()^(deathPlaqueUsesB?0x4b4d4500:0x4b4d4400);}}
int OutgoingPlaqueId{get{return GetInstanceID()^(deathPlaqueUsesB?0x4b4d4400:0x4b4d4500);}}
public void Start(){
// Runs only when no toolbar exists yet and the scene is flight, editor, space center or tracking
// station; otherwise the instance stays unsubscribed and inert.
if(toolbarController!=null||(!HighLogic.LoadedSceneIsFlight&&!HighLogic.LoadedSceneIsEditor&&HighLogic.LoadedScene!=GameScenes.SPACECENTER&&HighLogic.LoadedScene!=GameScenes.TRACKSTATION))return;
rect=lastRect;
toolbarController=gameObject.AddComponent<ToolbarControl>();
// OpenWall and CloseWall are the button's on and off callbacks.
toolbarController.AddToAllToolbars(OpenWall,CloseWall,ApplicationLauncher.AppScenes.SPACECENTER|ApplicationLauncher.AppScenes.FLIGHT|ApplicationLauncher.AppScenes.MAPVIEW|ApplicationLauncher.AppScenes.VAB|ApplicationLauncher.AppScenes.SPH|ApplicationLauncher.AppScenes.TRACKSTATION,"KerbalMemorial","memorial","KerbalMemorial/PluginData/Textures/icon38","KerbalMemorial/PluginData/Textures/icon24","Kerbal Memorial");
// The subscribed flag gates both OnGUI and LateUpdate, so only this instance draws or syncs.
GameEvents.onHideUI.Add(Hide);GameEvents.onShowUI.Add(Show);GameEvents.onGamePause.Add(OnPause);GameEvents.onGameUnpause.Add(OnUnpause);subscribed=true;Canvas.willRenderCanvases+=SyncFlightResults;canvasHooked=true;}
/// <summary>
/// Also calls wall.Hide, which is why UI hiding and pausing route through here.
/// </summary>
void CancelResize(){resizing=false;resizeDelta=Vector2.zero;wall.Hide();}
void Hide(){hidden=true;CancelResize();}void Show(){hidden=false;}
void OnPause(){paused=true;CancelResize();}void OnUnpause(){paused=false;}
public void OnDestroy(){
if(canvasHooked){Canvas.willRenderCanvases-=SyncFlightResults;canvasHooked=false;}
ResetDeathPresentation();CloseAll();
if(subscribed){GameEvents.onHideUI.Remove(Hide);GameEvents.onShowUI.Remove(Show);GameEvents.onGamePause.Remove(OnPause);GameEvents.onGameUnpause.Remove(OnUnpause);subscribed=false;}
// Only the instance whose game object hosts the toolbar control destroys it and clears the static,
// so the next scene's instance can create a new one.
if(toolbarController!=null&&toolbarController.gameObject==gameObject){toolbarController.OnDestroy();Destroy(toolbarController);toolbarController=null;}
}
void RequestMainWindow(){openMainRequested=true;}
void CloseMain(){open=false;openMainRequested=false;resizing=false;resizeDelta=Vector2.zero;indoorSignSettings.Close();ReleasePortrait();}
void OpenWall(){wall.Open();if(toolbarController!=null)toolbarController.SetTrue(false);}
void CloseWall(){CloseAll();if(toolbarController!=null)toolbarController.SetFalse(false);}
void CloseAll(){CloseMain();wall.Close();}
/// <summary>
/// Closes both plaques and releases the gate; resumeManualOnLayout is set so normal windows come
/// back only on a Layout event.
/// </summary>
void ResetDeathPresentation(){deathPlaqueA.Close();deathPlaqueB.Close();deathPlaqueUsesB=false;presentingQueue=null;presentingDeath=null;releaseResultsAt=0;resumeManualOnLayout=true;resultsGate.Release();}
/// <summary>
/// Returns null when there is no tracker or it reports it cannot present plaques.
/// </summary>
FatalityPlaqueQueue CurrentDeathQueue(){CasualtyTracker t=CasualtyTracker.Instance;return t!=null&&t.CanPresentDeathPlaques?t.DeathPlaques:null;}
public void LateUpdate(){if(subscribed)SyncFlightResults();}
void SyncFlightResults(){
if(!isActiveAndEnabled){ResetDeathPresentation();return;}
FatalityPlaqueQueue q=CurrentDeathQueue();
// A different queue object, including a switch to or from null, drops whatever was being presented
// before the new queue is adopted.
if(!ReferenceEquals(q,presentingQueue)){ResetDeathPresentation();presentingQueue=q;}
// Outside flight, or with no queue, the gate is released and any grace deadline is cleared.
if(q==null||!HighLogic.LoadedSceneIsFlight){resultsGate.Release();releaseResultsAt=0;return;}
// Holds while entries are queued; once the queue is empty it keeps an existing hold until the
// deadline. For example, a last plaque closing at t=100 s keeps the gate held until 101.25 s. The
// deadline alone never starts a new hold.
if(q.Count>0||(resultsGate.IsHolding&&Time.realtimeSinceStartup<releaseResultsAt))resultsGate.Hold();else resultsGate.Release();
}
void DrawDeathPlaque(FatalityPlaqueQueue queue,CasualtyTracker tracker){
// Plaque state changes only during Layout, so the Repaint that follows sees the same set of
// windows.
if(Event.current.type==EventType.Layout){
if(presentingDeath!=queue.Current){
// If the queue refuses to start this entry, the method returns without drawing anything for this
// event.
if(!queue.TryStart(queue.Current,Time.realtimeSinceStartup))return;
// The new plaque spans the full screen width and starts 18% down the screen.
DeathPlaque.Close();presentingDeath=queue.Current;DeathPlaque.Open(presentingDeath,new Rect(0,Screen.height*.18f,Screen.width,Screen.height),CasualtyTracker.Options.deathPlaqueFadeDuration,false);
}
// When the active plaque asks to close and no earlier plaque is still fading out, it either
// crossfades to the next entry or, when it is the only one left, fades out.
if(DeathPlaque.IsCloseRequested&&!OutgoingPlaque.IsOpen){
if(queue.TryAdvanceForCrossfade(presentingDeath,Time.realtimeSinceStartup)){
// The next plaque reuses the current window rect. BeginClose runs before the role swap, so the
// closing window becomes the outgoing one while the other opens in crossfade mode.
Rect stableRect=DeathPlaque.WindowRect;DeathPlaque.BeginClose();deathPlaqueUsesB=!deathPlaqueUsesB;presentingDeath=queue.Current;queue.TryStart(presentingDeath,Time.realtimeSinceStartup);DeathPlaque.Open(presentingDeath,stableRect,CasualtyTracker.Options.deathPlaqueFadeDuration,true);
}else if(queue.Count==1)DeathPlaque.BeginClose();
}
}
if(presentingDeath==null)return;
bool outgoingVisible=OutgoingPlaque.IsOpen;
// The outgoing plaque is drawn first and the active plaque gets input only when no outgoing plaque
// is visible.
if(outgoingVisible)OutgoingPlaque.OnGUI(OutgoingPlaqueId,tracker,false);
DeathPlaque.OnGUI(DeathPlaqueId,tracker,!outgoingVisible);
// Keeps the incoming plaque above the one fading out.
if(outgoingVisible&&DeathPlaque.IsOpen)GUI.BringWindowToFront(DeathPlaqueId);
// Once both windows have closed, the entry is acknowledged. If that emptied the queue while the
// gate was held, a 1.25 s grace deadline is set for SyncFlightResults.
if(!DeathPlaque.IsOpen&&!OutgoingPlaque.IsOpen){queue.Acknowledge(presentingDeath);presentingDeath=null;if(queue.Count==0&&resultsGate.IsHolding)releaseResultsAt=Time.realtimeSinceStartup+1.25f;}
}
public void OnGUI(){
if(!subscribed)return;
// Resyncs when the queue object changed, or when entries are waiting but the gate is not yet held,
// so the hold is in place before a plaque is drawn.
FatalityPlaqueQueue deathQueue=CurrentDeathQueue();if(!ReferenceEquals(deathQueue,presentingQueue)||(deathQueue!=null&&deathQueue.Count>0&&!resultsGate.IsHolding))SyncFlightResults();
// Plaque mode always returns from this block, so the wall, main window and sign settings are not
// drawn while deaths are queued.
if(deathQueue!=null&&deathQueue.Count>0){resumeManualOnLayout=true;CancelResize();
// Plaques are still drawn while hidden or paused once the gate is holding; before that, hidden or
// paused UI suppresses them.
if(!resultsGate.IsHolding&&(hidden||paused||(HighLogic.LoadedSceneIsFlight&&FlightDriver.Pause)))return;
if(!deathQueue.IsReady(Time.realtimeSinceStartup))return;
GUI.skin=HighLogic.Skin;DrawDeathPlaque(deathQueue,CasualtyTracker.Instance);return;
}
// Non-Layout events are skipped until a Layout arrives and clears the flag.
if(resumeManualOnLayout){if(Event.current.type!=EventType.Layout)return;resumeManualOnLayout=false;}
if(paused||(HighLogic.LoadedSceneIsFlight&&FlightDriver.Pause)){CancelResize();return;}
if(hidden)return;
GUI.skin=HighLogic.Skin;
outdoorSignSettings=FlightAccidentSigns.Instance;
// The outdoor settings request from the Settings tab is carried out here, on a Layout event and
// only in flight.
if(openOutdoorRequested&&Event.current.type==EventType.Layout){openOutdoorRequested=false;if(HighLogic.LoadedSceneIsFlight&&outdoorSignSettings!=null)outdoorSignSettings.OpenSettings();}
if(outdoorSignSettings!=null&&HighLogic.LoadedSceneIsFlight)outdoorSignSettings.DrawSettingsWindow(GetInstanceID()^0x4b4d4f00);
if(!wall.IsOpen||CasualtyTracker.Instance==null)return;
// A main-window request from the wall is consumed on Layout, which both opens the window and marks
// it to be raised above the wall.
bool bringMainToFront=openMainRequested&&Event.current.type==EventType.Layout;if(bringMainToFront){openMainRequested=false;open=true;}
wall.OnGUI(GetInstanceID()^0x4b4d5700,CasualtyTracker.Instance,RequestMainWindow,CloseWall);
if(!wall.IsOpen||!open)return;
if(wrap==null)wrap=new GUIStyle(GUI.skin.label){wordWrap=true};
if(incidentStyle==null)incidentStyle=new GUIStyle(GUI.skin.label){alignment=TextAnchor.UpperRight,wordWrap=true};
// Minimum size is 550×420, or the screen size if smaller. The position is then clamped on-screen;
// for example, x=1500 with width 780 on a 1920 screen becomes 1140.
rect.width=Mathf.Clamp(rect.width,Mathf.Min(550,Screen.width),Screen.width);
rect.height=Mathf.Clamp(rect.height,Mathf.Min(420,Screen.height),Screen.height);
rect.x=Mathf.Clamp(rect.x,0,Mathf.Max(0,Screen.width-rect.width));rect.y=Mathf.Clamp(rect.y,0,Mathf.Max(0,Screen.height-rect.height));
rect=ClickThruBlocker.GUILayoutWindow(GetInstanceID(),rect,Draw,"Kerbal Memorial",GUILayout.Width(rect.width),GUILayout.Height(rect.height));
// Drag deltas gathered by Resize inside Draw are applied after the window call, capped at the
// screen's right and bottom edges. For example, width 780 at x=100 on a 1920 screen can grow to at
// most 1820.
if(resizeDelta!=Vector2.zero){
rect.width=Mathf.Clamp(rect.width+resizeDelta.x,Mathf.Min(550,Screen.width),Mathf.Max(Mathf.Min(550,Screen.width),Screen.width-rect.x));
rect.height=Mathf.Clamp(rect.height+resizeDelta.y,Mathf.Min(420,Screen.height),Mathf.Max(Mathf.Min(420,Screen.height),Screen.height-rect.y));
resizeDelta=Vector2.zero;
}
lastRect=rect;
if(open&&bringMainToFront)GUI.BringWindowToFront(GetInstanceID());
// Drawn after the main window so the indoor sign settings sit on top.
if(open)indoorSignSettings.OnGUI(GetInstanceID()^0x4b4d5300);
}
void Draw(int id){
CasualtyTracker t=CasualtyTracker.Instance;if(t==null)return;
List<Casualty>records=t.VisibleRecords(false);
using(new GUILayout.HorizontalScope()){
// Missing counts non-fatal records that are not closed; Respawned counts fatal records that are
// closed.
GUILayout.Label("Incidents: "+records.Count+"   Fatalities: "+records.Count(r=>r.Fatal)+"\nMissing: "+records.Count(r=>!r.Fatal&&!r.Closed)+"   Respawned: "+records.Count(r=>r.Fatal&&r.Closed),wrap,GUILayout.ExpandWidth(true));
GUILayout.FlexibleSpace();
GUILayout.Label("Time since last incident:\n"+IncidentElapsed(t),incidentStyle,GUILayout.Width(Mathf.Min(240,rect.width*.43f)));
}
tab=GUILayout.Toolbar(tab,new[]{"Memorial","Statistics","Settings / Help"});
if(tab==0)DrawMemorial(t,records);else if(tab==1)DrawStats(t,records);else DrawSettings(t);
if(!string.IsNullOrEmpty(t.Error))GUILayout.Label(t.Error,wrap);if(!string.IsNullOrEmpty(message))GUILayout.Label(message,wrap);
using(new GUILayout.HorizontalScope()){
float leftColumn=Mathf.Min(180,rect.width*.31f);
using(new GUILayout.HorizontalScope(GUILayout.Width(leftColumn))){
// Export receives the visible records plus the IDs of live records; the result or the exception
// text is shown in the message label.
if(GUILayout.Button("Export CSV",GUILayout.Width(120)))try{message="Exported: "+Persistence.Export(records,new HashSet<string>(t.Live.Records.Select(r=>r.Id)));}catch(Exception e){message="Export failed: "+e.Message;}
GUILayout.FlexibleSpace();
}
GUILayout.FlexibleSpace();
if(GUILayout.Button("Close",GUILayout.Width(100)))CloseMain();
GUILayout.FlexibleSpace();
}
// Resize runs before DragWindow so a press on the corner handle is used before dragging can start,
// and dragging is skipped while resizing.
Resize();if(open&&!resizing)GUI.DragWindow();
// The decoded portrait texture is freed whenever the Memorial tab is not showing.
if(!open||tab!=0)ReleasePortrait();
}
void Resize(){
// A 20×20 handle in the window's bottom-right corner, in window-local coordinates.
Rect r=new Rect(rect.width-21,rect.height-21,20,20);
GUI.Label(r,"//");Event e=Event.current;
if(e.type==EventType.MouseDown&&e.button==0&&r.Contains(e.mousePosition)){resizing=true;e.Use();}
if(e.type==EventType.MouseDrag&&resizing){resizeDelta+=e.delta;e.Use();}
// Tests rawType rather than type to end resizing on any mouse release.
if(e.rawType==EventType.MouseUp)resizing=false;
}
void DrawMemorial(CasualtyTracker tracker,List<Casualty>records){
using(new GUILayout.HorizontalScope()){
GUILayout.Label("Search",GUILayout.Width(52));search=GUILayout.TextField(search);
if(GUILayout.Button("Clear",GUILayout.Width(55)))search="";
}
filter=GUILayout.Toolbar(filter,Filters);
var visible=records.Where(r=>Matches(tracker,r)).ToList();
using(new GUILayout.HorizontalScope(GUILayout.ExpandHeight(true))){
using(new GUILayout.VerticalScope(GUILayout.Width(rect.width*.46f))){
listScroll=GUILayout.BeginScrollView(listScroll,GUILayout.ExpandHeight(true));
foreach(var r in visible){
string label=r.Name+" — "+r.DisplayStatus+(tracker.IsLive(r)?"":" [Archived]")+"\n"+Date(r.UT)+" | "+(r.Location==null?"Unknown vessel":Value(r.Location.Vessel));
// A toggle styled as a button; clicking sets the selection, so exactly one entry appears pressed.
if(GUILayout.Toggle(selected==r.Id,label,GUI.skin.button))selected=r.Id;
}
if(visible.Count==0)GUILayout.Label("No matching casualties.");
GUILayout.EndScrollView();GUILayout.Label(visible.Count+" / "+records.Count+" incidents");
}
using(new GUILayout.VerticalScope(GUILayout.ExpandWidth(true))){
detailScroll=GUILayout.BeginScrollView(detailScroll,GUILayout.ExpandHeight(true));
// Falls back to the first visible record when the selection is filtered out, and that record
// becomes the selection. An empty list frees the portrait instead.
Casualty d=visible.FirstOrDefault(r=>r.Id==selected)??visible.FirstOrDefault();
if(d!=null){selected=d.Id;DrawDetail(tracker,d);}else{ReleasePortrait();GUILayout.Label("Select a casualty to view details.");}
GUILayout.EndScrollView();
// Toggling detail depth resets the detail scroll to the top.
if(d!=null){if(GUILayout.Button(showFullDetails?"Hide Full Details":"Show Full Details")){showFullDetails=!showFullDetails;detailScroll=Vector2.zero;}}
}
}
}
bool Matches(CasualtyTracker t,Casualty r){
// Filter indexes follow Filters: 1 Fatal, 2 Missing (not fatal, not closed), 3 Respawned (fatal
// and closed), 4 Returned (not fatal, closed), 5 Archived (not live); 0 applies no restriction.
if(filter==1&&!r.Fatal||filter==2&&(r.Fatal||r.Closed)||filter==3&&(!r.Fatal||!r.Closed)||filter==4&&(r.Fatal||!r.Closed)||filter==5&&t.IsLive(r))return false;
Context c=r.Location??new Context();
// Searches the joined fields case-insensitively. An empty search matches every record, because
// IndexOf of an empty string returns 0.
return (string.Join(" ",r.Name,r.OriginalName,r.Trait,r.Cause,r.DisplayStatus,c.Vessel,c.Body,r.Notes)).IndexOf(search??"",StringComparison.OrdinalIgnoreCase)>=0;
}
void DrawDetail(CasualtyTracker tracker,Casualty r){DrawDetailContents(tracker,r,showFullDetails,wrap,DrawPortrait,flightTrackerDetails);}
/// <summary>
/// Takes all its state as parameters: the portrait drawer, style and tracker details are supplied
/// by the caller.
/// </summary>
internal static void DrawDetailContents(CasualtyTracker tracker,Casualty r,bool full,GUIStyle wrap,Action<Casualty>drawPortrait,FlightTrackerDetails flightTrackerDetails){
Action<string,string> line=(k,v)=>GUILayout.Label(k+": "+Value(v),wrap);
Context c=r.Location??new Context();
GUILayout.Label(r.Name+" — "+r.DisplayStatus,wrap);drawPortrait(r);
line("Date fatality confirmed",Date(r.DeathUT));line("Cause",r.Cause);line("Evidence",r.Source);
line("Vessel name",c.Vessel);line("Part",string.IsNullOrEmpty(c.PartTitle)?c.Part:c.PartTitle);line("Body",c.Body);
// The "(estimated)" suffix is added only for a valid mission time that is flagged as estimated.
line("Mission duration at death",Ledger.FormatMissionDuration(r.MissionElapsedTime,KSPUtil.dateTimeFormatter.Day)+(CrewMissionTimes.Valid(r.MissionElapsedTime)&&r.MissionTimeEstimated?" (estimated)":""));
flightTrackerDetails.Draw(r.Name,line);
if(!full)return;
GUILayout.Space(8);
DrawDetailSeparator(wrap);GUILayout.Label("Career summary",wrap);GUILayout.Label(Ledger.SummarizeCareerLog(r.History),wrap);
// The flight section is shown only when the summary differs from that exact no-history text.
DrawDetailSeparator(wrap);string flightSummary=Ledger.SummarizeFlightLog(r.History);if(flightSummary!="No flight history available."){
GUILayout.Space(8);GUILayout.Label("Last recorded flight summary",wrap);GUILayout.Label(flightSummary,wrap);
}
GUILayout.Space(8);
GUILayout.Label("Additional details",wrap);
// The original name is listed only when the Kerbal was renamed.
if(r.Name!=r.OriginalName)line("Original name",r.OriginalName);line("Timeline",tracker.IsLive(r)?"Current save":"Archived / alternate timeline");
line("Profession",r.Trait+" / "+r.CrewType);line("Gender / level",r.Gender+" / "+r.Level);
line("Incident",Date(r.UT));if(r.Closed)line("Returned",Date(r.ReturnUT));line("Cause confidence",r.Confidence);
line("Vessel ID",c.VesselId);line("Situation",c.Situation);line("EVA",c.EVA);line("Latitude / longitude",Metric(c.Latitude,"°")+" / "+Metric(c.Longitude,"°"));
line("Altitude",Metric(c.Altitude," m"));line("Surface speed",Metric(c.Speed," m/s"));line("G-force",Metric(c.Gee," g"));line("Vessel mission elapsed time",Metric(c.MET," s"));line("Kerbal mission started",Date(r.MissionStartUT));line("Context",Value(c.Quality)+" — "+Date(c.UT));
GUILayout.Label("Notes");
// Null notes are shown as empty text, and EditNote is called only when the text actually changes.
string newNote=GUILayout.TextArea(r.Notes??"",GUILayout.MinHeight(65));if(newNote!=r.Notes)tracker.EditNote(r,newNote);
}
static void DrawDetailSeparator(GUIStyle style){
GUILayout.Space(4);Rect r=GUILayoutUtility.GetRect(0,1,GUILayout.ExpandWidth(true),GUILayout.Height(1));
// Draws a 1-pixel rule in the label text colour at 60% alpha, only during Repaint, then restores
// GUI.color.
if(Event.current.type==EventType.Repaint){Color old=GUI.color,c=style.normal.textColor;c.a*=.6f;GUI.color=old*c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
GUILayout.Space(4);
}
Texture2D detailPortrait;
void ReleasePortrait(){if(detailPortrait!=null)Destroy(detailPortrait);detailPortrait=null;portraitRecord=portraitData="";}
string portraitRecord="",portraitData="";
void DrawPortrait(Casualty r){
// Decodes only when the record or its PNG data changes. The old texture is destroyed first, and
// null PNG data is cached as an empty string.
if(portraitRecord!=r.Id||portraitData!=r.PortraitPng){ReleasePortrait();portraitRecord=r.Id;portraitData=r.PortraitPng??"";detailPortrait=PortraitCache.Decode(portraitData);}
if(detailPortrait!=null){using(new GUILayout.HorizontalScope()){GUILayout.FlexibleSpace();Rect pr=GUILayoutUtility.GetRect(128,128,GUILayout.Width(128),GUILayout.Height(128));if(Event.current.type==EventType.Repaint)GUI.DrawTexture(pr,detailPortrait,ScaleMode.ScaleToFit);GUILayout.FlexibleSpace();}}
else GUILayout.Label("Portrait unavailable (no valid saved image)",wrap);
}
static string Value(string s){return string.IsNullOrEmpty(s)?"Unknown":s;}
/// <summary>
/// NaN and infinities print as Unknown; other values use N2, for example 1234.5 gives "1,234.50" in
/// an English culture, followed by the unit.
/// </summary>
static string Metric(double n,string unit){return double.IsNaN(n)||double.IsInfinity(n)?"Unknown":n.ToString("N2")+unit;}
/// <summary>
/// Negative UT means the time is unknown.
/// </summary>
static string Date(double ut){return ut<0?"Unknown":KSPUtil.PrintDateCompact(ut,true,false);}
static string IncidentElapsed(CasualtyTracker tracker){
double now=CasualtyTracker.Now,latest=Ledger.LatestIncidentUT(tracker.Live.Records,now);
// A negative result reads "None recorded" when there are no live records, and "Unknown" otherwise.
if(latest<0)return tracker.Live.Records.Count==0?"None recorded":"Unknown";
return Ledger.FormatElapsedDays(now-latest,KSPUtil.dateTimeFormatter.Day);
}
void DrawStats(CasualtyTracker t,List<Casualty>records){
statsScroll=GUILayout.BeginScrollView(statsScroll,GUILayout.ExpandHeight(true));
var f=records.Where(r=>r.Fatal).ToList();GUILayout.Label("Fatal incidents: "+f.Count+"   Distinct names: "+f.Select(r=>r.Name).Distinct().Count());
GUILayout.Label("Current timeline fatalities: "+f.Count(t.IsLive)+"   Archived: "+f.Count(r=>!t.IsLive(r)));
// Uses only live fatalities with a known death time that is not in the future; -1 stands for none.
double lastDeath=f.Where(r=>t.IsLive(r)&&r.DeathUT>=0&&r.DeathUT<=CasualtyTracker.Now).Select(r=>r.DeathUT).DefaultIfEmpty(-1).Max();
GUILayout.Label("Time since last recorded current-timeline fatality: "+(lastDeath<0?"Unknown":Ledger.FormatElapsedDays(CasualtyTracker.Now-lastDeath,KSPUtil.dateTimeFormatter.Day)));
Group("By celestial body",f,r=>r.Location==null?"Unknown":Value(r.Location.Body));
Group("By cause",f,r=>r.Cause);Group("By profession",f,r=>Value(r.Trait));Group("By vessel",f,r=>r.Location==null?"Unknown":Value(r.Location.Vessel));
GUILayout.EndScrollView();
}
static void Group(string title,List<Casualty>records,Func<Casualty,string>key){
GUILayout.Space(10);GUILayout.Label(title);
// Groups are ordered by count, largest first, then by key.
foreach(var g in records.GroupBy(key).OrderByDescending(x=>x.Count()).ThenBy(x=>x.Key)){
// The bar is scaled to 24 blocks with a minimum of one; for example, 3 of 12 fatalities gives 6
// blocks.
using(new GUILayout.HorizontalScope()){GUILayout.Label(g.Key,GUILayout.Width(210));GUILayout.Label(new string('■',Mathf.Max(1,Mathf.RoundToInt(24f*g.Count()/Math.Max(1,records.Count)))),GUILayout.ExpandWidth(true));GUILayout.Label(g.Count().ToString(),GUILayout.Width(45));}
}
}
void DrawSettings(CasualtyTracker t){
settingsScroll=GUILayout.BeginScrollView(settingsScroll,GUILayout.ExpandHeight(true));
GUILayout.Label("Settings are saved in the game difficulty options. Permanent mode additionally writes an archive under this save folder.",wrap);
Settings s=CasualtyTracker.Options;
s.permanentHistory=GUILayout.Toggle(s.permanentHistory,"Keep incidents across quickloads and reverts");
s.notifications=GUILayout.Toggle(s.notifications,"Show casualty notifications");
s.showDeathPlaques=GUILayout.Toggle(s.showDeathPlaques,"Show memorial plaque on death");
using(new GUILayout.HorizontalScope()){
GUILayout.Label(new GUIContent("Death plaque delay","Seconds of quiet after the last accident event before a new plaque appears."),GUILayout.Width(145));
// The stored value is clamped before it reaches the slider, and the result is rounded to tenths;
// for example, 2.37 becomes 2.4.
float d=(float)FatalityPlaqueQueue.ClampDelay(s.deathPlaqueDelay);
s.deathPlaqueDelay=Mathf.Round(GUILayout.HorizontalSlider(d,FatalityPlaqueQueue.MinDelay,FatalityPlaqueQueue.MaxDelay,GUILayout.ExpandWidth(true))*10)/10f;
GUILayout.Label(s.deathPlaqueDelay.ToString("F1")+" s",GUILayout.Width(60));
}
using(new GUILayout.HorizontalScope()){
GUILayout.Label("Death plaque fade",GUILayout.Width(145));
float f=(float)FatalityPlaqueQueue.ClampFadeDuration(s.deathPlaqueFadeDuration);
s.deathPlaqueFadeDuration=Mathf.Round(GUILayout.HorizontalSlider(f,FatalityPlaqueQueue.MinFadeDuration,FatalityPlaqueQueue.MaxFadeDuration,GUILayout.ExpandWidth(true))*10)/10f;
GUILayout.Label(s.deathPlaqueFadeDuration.ToString("F1")+" s",GUILayout.Width(60));
}
s.importExisting=GUILayout.Toggle(s.importExisting,"Import previously dead or missing Kerbals");
GUILayout.Space(8);
GUILayout.Label("Memorial Wall Theme",wrap);
// Toolbar index 1 maps to the alternate theme.
s.alternateWallTheme=GUILayout.Toolbar(s.alternateWallTheme?1:0,new[]{"Classic","Alternate"})==1;
s.hideWallThemeButton=GUILayout.Toggle(s.hideWallThemeButton,"Hide theme button on memorial wall");
GUILayout.Space(10);
GUILayout.Label("Missing is not automatically a fatality. An explicit crew-killed event or Dead status confirms a death. A confirmed fatality remains counted if a Kerbal respawns. Ordinary returns from MIA are not fatalities. Archived incidents do not alter gameplay. Context and inferred causes are best effort; unknown values are not fabricated.",wrap);
GUILayout.Label("CSV exports all currently visible history (not just the search results).",wrap);
using(new GUILayout.HorizontalScope()){
// The indoor window is opened using the main window's rect.
if(GUILayout.Button("Indoor Accident Sign Settings",GUILayout.Width(245)))indoorSignSettings.Open(rect);
GUILayout.FlexibleSpace();
// Only sets a request flag; OnGUI opens the outdoor window on its next Layout event, and only in
// flight.
if(GUILayout.Button("Outdoor Accident Sign Settings",GUILayout.Width(245)))openOutdoorRequested=true;
}
GUILayout.EndScrollView();
}
}
}
