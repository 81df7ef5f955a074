using System;
using System.Linq;
using UnityEngine;
using ClickThroughFix;
namespace KerbalMemorial{
    // A focused explanation. The list windows already own this detail view,
    // so reuse it instead of teaching plaque panels a second, divergent one.
    internal sealed class PlaqueInfoWindow{
        Rect rect=new Rect(120,100,460,540);Vector2 scroll;
        string selected,pending,portraitData,portraitId;bool full,open;GUIStyle wrap;Texture2D portrait;
        // The record is resolved again on every repaint, so history edits
        // cannot leave the pane showing stale data.
        CasualtyTracker tracker;Casualty record;
        // Live flight details shown inside the casualty details.
        readonly FlightTrackerDetails flightTrackerDetails=new FlightTrackerDetails();
        // GUI events cannot tell whether a layout pass will later return null.
        // The caller requests the pane on input; OnGUI promotes or drops it.
        internal void Open(string id,Rect parent){
            // An empty id is ignored and leaves any open pane and its pending request untouched.
            if(string.IsNullOrEmpty(id))return;
            pending=id;
            // Preserve a user-dragged position while this pane stays open. A fresh
            // open is centred over the parent.
            if(!open){rect.x=parent.x+(parent.width-rect.width)/2;rect.y=parent.y+40;}
        }
        /// <summary>
        /// This also runs when the plaque closes. It drops the portrait texture and forgets the
        /// scroll and expansion state, so the next record starts fresh.
        /// </summary>
        internal void Close(){open=false;selected=pending=null;record=null;tracker=null;scroll=Vector2.zero;full=false;ReleasePortrait();}
        internal void OnGUI(int id,CasualtyTracker current){
            bool bringToFront=false;
            if(Event.current.type==EventType.Repaint){
                if(pending!=null){
                    // A different record invalidates which optional panels were expanded.
                    if(selected!=pending){scroll=Vector2.zero;full=false;ReleasePortrait();}
                    selected=pending;pending=null;open=true;bringToFront=true;
                }
                if(open){
                    tracker=current;
                    // A null record is kept on purpose here. Draw then shows the "no longer
                    // present" message instead of closing the pane.
                    record=tracker.VisibleRecords(false).FirstOrDefault(r=>r.Id==selected&&Ledger.IsMemorialLoss(r));
                }
            }
            if(!open)return;
            if(wrap==null)wrap=new GUIStyle(GUI.skin.label){wordWrap=true};
            // The size is recomputed every frame, so a screen smaller than 460 by 540 shrinks the
            // pane. For example, on a 1280 wide screen x stays within 0 to 820.
            rect.width=Mathf.Min(460,Screen.width);
            rect.height=Mathf.Min(540,Screen.height);
            rect.x=Mathf.Clamp(rect.x,0,Mathf.Max(0,Screen.width-rect.width));
            rect.y=Mathf.Clamp(rect.y,0,Mathf.Max(0,Screen.height-rect.height));
            Rect moved=ClickThruBlocker.GUILayoutWindow(id,rect,Draw,"Kerbal Information",GUILayout.Width(rect.width),GUILayout.Height(rect.height));
            // Only the position is kept from the window result, because the size is reset above on
            // the next frame.
            rect.x=moved.x;rect.y=moved.y;
            // A freshly opened pane is raised above the window that requested it.
            if(bringToFront&&open)GUI.BringWindowToFront(id);
        }
        void Draw(int id){
            scroll=GUILayout.BeginScrollView(scroll,GUILayout.ExpandHeight(true));
            if(record!=null)MemorialWindow.DrawDetailContents(tracker,record,full,wrap,DrawPortrait,flightTrackerDetails);
            else{
                ReleasePortrait();
                // The record can disappear while its pane is open; say so rather
                // than leaving a blank window the player cannot easily dismiss.
                GUILayout.Label("This casualty is no longer present in the memorial history.",wrap);
            }
            GUILayout.EndScrollView();
            // Matches the list views: only a usable detail record has this control.
            if(record!=null)if(GUILayout.Button(full?"Hide Full Details":"Show Full Details"))
                { full=!full;scroll=Vector2.zero;}
            bool close=false;
            using(new GUILayout.HorizontalScope()){
                GUILayout.FlexibleSpace();
                close=GUILayout.Button("Close",GUILayout.Width(100));
                GUILayout.FlexibleSpace();
            }
            GUI.DragWindow();
            if(close)Close();
        }
        // The saved portrait may be unavailable or undecodable; keep a label
        // instead of hiding the whole optional subsection.
        void DrawPortrait(Casualty r){
            string data=r.PortraitPng??"";
            // The decode is keyed on both id and data, so a re-saved portrait for the same
            // casualty is decoded again.
            if(portraitId!=r.Id||portraitData!=data){ReleasePortrait();portraitId=r.Id;portraitData=data;portrait=PortraitCache.Decode(data);}
            if(portrait==null){GUILayout.Label("Portrait unavailable (no valid saved image)",wrap);return;}
            using(new GUILayout.HorizontalScope()){GUILayout.FlexibleSpace();
                Rect p=GUILayoutUtility.GetRect(128,128,GUILayout.Width(128),GUILayout.Height(128));
                // The rect is reserved on every event to keep the layout stable, but drawing
                // happens only on Repaint.
                if(Event.current.type==EventType.Repaint)GUI.DrawTexture(p,portrait,ScaleMode.ScaleToFit,true);
                GUILayout.FlexibleSpace();}
        }
        /// <summary>
        /// Textures are native Unity objects and must be destroyed explicitly. Clearing the keys
        /// forces a fresh decode.
        /// </summary>
        void ReleasePortrait(){if(portrait!=null)UnityEngine.Object.Destroy(portrait);portrait=null;portraitId=portraitData=null;}
    }
}
