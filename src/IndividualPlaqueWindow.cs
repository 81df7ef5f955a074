using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ClickThroughFix;

namespace KerbalMemorial {
// Uses plaque artwork with IMGUI-rendered text for one casualty.
internal sealed class IndividualPlaqueWindow {
    /// <summary>
    /// This is the contents area's width divided by its height. The sizing in OnGUI keeps that
    /// ratio unless the screen height caps it.
    /// </summary>
    const float Aspect = 2.0574412f;
    Rect rect = new Rect(100, 100, 960, 540);
    string selected, pending, portraitData;
    bool open, artworkAttempted, alternate, fading, closing, closeRequested;
    // Queue-held plaques must stay passive while waiting or fading.
    bool interactionAllowed;
    readonly bool deferClose;
    float pendingFadeDuration, fadeDuration, fadeStartedAt = -1f, opacity = 1f;
    Color plaqueTint;
    Casualty record;
    Texture2D classic, industrial, portrait;
    GUIStyle label, inscription;
    Vector2 noteScroll;
    readonly PlaqueInfoWindow info=new PlaqueInfoWindow();

    /// <summary>
    /// With deferClose set, the Close button only sets IsCloseRequested. The owner must then call
    /// BeginClose to start the fade.
    /// </summary>
    internal IndividualPlaqueWindow(bool deferClose=false){this.deferClose=deferClose;}
    /// <summary>
    /// This is true as soon as a request is queued, before OnGUI has promoted or rejected it.
    /// </summary>
    internal bool IsOpen => open || pending!=null;
    internal bool IsCloseRequested => closeRequested;
    // Expose the live window rect so a caller can place a prompt just outside
    // the plaque. The backing field remains private to this window.
    internal Rect WindowRect => rect;
    // alignToParent=true sets this window's rect to the caller's exact Rect. The
    // overlay queue passes its dynamic top-center rect and then resizes around it.
    internal void Open(string id,Rect parent,float fadeSeconds=0,bool alignToParent=false){
        if(string.IsNullOrEmpty(id))return;
        pending=id;
        pendingFadeDuration=(float)FatalityPlaqueQueue.ClampFadeDuration(fadeSeconds);
        // OnGUI resolves the record; hide an unavailable request safely.
        if(alignToParent){rect=parent;return;}
        // Preserve a dragged position while already open. A fresh open is
        // centred just below the parent.
        if(!open){rect.x=parent.center.x-rect.width/2;rect.y=parent.y+32;}
    }
    internal void Close(){
        info.Close();
        open=false;
        // pending must be cleared with selected/record; otherwise an invalid
        // record can immediately promote the previous request.
        selected=pending=portraitData=null;record=null;
        // Resetting artworkAttempted lets the next open reload the theme textures released here.
        Release(ref portrait);Release(ref classic);Release(ref industrial);artworkAttempted=false;
        noteScroll=Vector2.zero;pendingFadeDuration=fadeDuration=0;fading=closing=closeRequested=false;fadeStartedAt=-1;opacity=1;
    }
    // Closing from the plaque's own button fades it out like any other close.
    // Repeated clicks do not restart it; deferred owners call BeginClose themselves.
    void RequestClose(){
        if(fading||closeRequested)return;
        closeRequested=true;info.Close();
        if(!deferClose)BeginClose();
    }
    // Starts the closing fade, or closes at once when no fade was requested.
    // Repeated calls are harmless.
    internal void BeginClose(){
        if(closing||!open)return;
        if(fadeDuration<=0){Close();return;}
        // A close during a fade-in restarts from full opacity, and its clock restarts on the next
        // repaint.
        info.Close();closing=true;fading=true;fadeStartedAt=-1;opacity=1;
    }
    internal void OnGUI(int id,CasualtyTracker tracker,bool allowInput=true){
        if(tracker==null){Close();return;}
        interactionAllowed=allowInput;
        bool attention=false;
        if(Event.current.type==EventType.Repaint){
            if(pending!=null){
                // A different record starts with a fresh portrait and inscription scroll.
                if(selected!=pending){
                    Release(ref portrait);portraitData=null;noteScroll=Vector2.zero;
                }
                // Any new request, even for the same record, closes the details pane and restarts
                // the fade-in.
                info.Close();selected=pending;pending=null;open=true;attention=true;
                fadeDuration=pendingFadeDuration;pendingFadeDuration=0;
                closing=false;closeRequested=false;
                fading=fadeDuration>0;fadeStartedAt=-1;opacity=fading?0f:1f;
            }
            // Resolved on every repaint: a record deleted or hidden meanwhile
            // closes the plaque.
            if(open){
                record=tracker.VisibleRecords(false).FirstOrDefault(r=>r.Id==selected&&Ledger.IsMemorialLoss(r));
                if(record==null){Close();return;}
                // The theme is read on every repaint, so an option change switches the artwork
                // live. The textures still load only once.
                alternate=CasualtyTracker.Options.alternateWallTheme;EnsureArtwork();
                // Decode again only when the saved portrait changes.
                string data=record.PortraitPng??"";
                if(portraitData!=data){Release(ref portrait);portraitData=data;portrait=PortraitCache.Decode(data);}
            }}
        if(!open||record==null)return;
        // For example, an 800 by 400 screen gives w of about 707 and a height of 400, so the
        // contents keep Aspect and fit vertically. Larger screens cap w at 960.
        float w=Mathf.Min(960,Mathf.Min(Screen.width,Mathf.Max(1,Screen.height-64)*Aspect+16));
        rect.width=w;rect.height=Mathf.Min(Screen.height,(w-16)/Aspect+64);
        rect.x=Mathf.Clamp(rect.x,0,Mathf.Max(0,Screen.width-rect.width));
        rect.y=Mathf.Clamp(rect.y,0,Mathf.Max(0,Screen.height-rect.height));
        // The fade clock starts on the first repaint after opening or closing.
        if(fading&&Event.current.type==EventType.Repaint){
            float now=Time.realtimeSinceStartup;
            if(fadeStartedAt<0)fadeStartedAt=now;
            // fadeDuration is positive whenever fading is set, so this never divides by zero. For
            // example, 0.5 s into a 2 s fade gives progress 0.25.
            float progress=Mathf.Clamp01((now-fadeStartedAt)/fadeDuration);
            opacity=closing?Mathf.SmoothStep(1,0,progress):Mathf.SmoothStep(0,1,progress);
            // A closing fade stays in the fading state so the Close below can finish it.
            if(progress>=1&&!closing){fading=false;opacity=1;}
        }
        Color oldColor=GUI.color;plaqueTint=oldColor;plaqueTint.a*=opacity;
        Rect moved;
        // The finally keeps an exception inside the window from leaving the whole GUI tinted.
        try{GUI.color=plaqueTint;moved=ClickThruBlocker.GUIWindow(id,rect,Draw,"Individual Memorial Plaque");}
        finally{GUI.color=oldColor;}
        rect.x=moved.x;rect.y=moved.y;
        // Destroy only during this frame's normal Repaint.
        if(closing&&opacity<=0&&Event.current.type==EventType.Repaint){Close();return;}
        if(attention&&open)GUI.BringWindowToFront(id);
        // XOR with a nonzero constant always gives the details pane an id that differs from the
        // plaque's.
        if(open)info.OnGUI(id^0x494e,tracker);
    }
    void Draw(int id){
        Color oldColor=GUI.color;
        try{
            GUI.color=plaqueTint;
            DrawContents();
        } finally {
            GUI.color=oldColor;
        }
    }
    void DrawContents(){
        if(record==null)return;
        // The styles are built lazily because GUI.skin is only available inside OnGUI.
        if(label==null){
            label=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold,wordWrap=false,richText=false,clipping=TextClipping.Clip,padding=new RectOffset(0,0,0,0)};
            inscription=new GUIStyle(label){fontStyle=FontStyle.Normal,wordWrap=true,alignment=TextAnchor.MiddleCenter};
        }
        // Full contents coordinates, excluding the drag bar and command row.
        Rect content=new Rect(8,24,rect.width-16,rect.height-64);
        // Layout is relative to the contents area.
        Texture2D artwork=alternate?industrial:classic;
        // Put rendered text on the visible panel interiors, never on frames,
        // rails, shadows, or other border art. These fractions are based on the
        // authored classic and alternate plaque coordinates.
        Rect image=alternate?Section(content,.071f,.103f,.176f,.416f):Section(content,.088f,.095f,.165f,.409f);
        Rect title=alternate?Section(content,.29f,.105f,.64f,.19f):Section(content,.357f,.115f,.515f,.17f);
        Rect notes=alternate?Section(content,.042f,.663f,.916f,.275f):Section(content,.065f,.59f,.87f,.27f);
        Color ink=alternate?new Color(.96f,.97f,.98f):new Color(1f,.81f,.48f);
        // Pure drawing runs only on Repaint. The inscription and buttons run on every event
        // because they handle input.
        if(Event.current.type==EventType.Repaint){
            if(artwork!=null)GUI.DrawTexture(content,artwork,ScaleMode.StretchToFill,true);
            else Fill(content,alternate?new Color(.22f,.24f,.27f):new Color(.25f,.16f,.09f));
            if(portrait!=null)GUI.DrawTexture(image,portrait,ScaleMode.ScaleToFit,true);
            else FitLabel(image,"Portrait unavailable",ink,Mathf.Max(10,Mathf.RoundToInt(content.width*.018f)));
            FitLabel(title,record.Name??"Unknown",ink,Mathf.Max(12,Mathf.RoundToInt(content.width*.057f)));
            if(alternate)Fill(Section(content,.310f,.305f,.600f,.003f),new Color(.75f,.77f,.79f));
        }
        // The casualty's inscription in the lower panel.
        DrawInscription(notes,Inscriptions.Display(record),ink);
        // No buttons while fading in or while input is withheld.
        if(fading&&!closing||!interactionAllowed)return;
        // The command row sits in the strip below the contents.
        float buttonWidth=Mathf.Min(110,Mathf.Max(1,(rect.width-24)/2));
        float left=(rect.width-(buttonWidth*2+8))/2;
        float buttonTop=rect.height-34;
        // Buttons are always laid out, but only act while the plaque is responsive.
        bool responsive=interactionAllowed&&!fading&&!closeRequested;
        if(GUI.Button(new Rect(left,buttonTop,buttonWidth,26),"Details")&&responsive)info.Open(record.Id,rect);
        bool close=GUI.Button(new Rect(left+buttonWidth+8,buttonTop,buttonWidth,26),"Close");
        // Dragging is registered after the buttons so the buttons receive their clicks first.
        if(responsive)GUI.DragWindow();
        if(close&&responsive)RequestClose();
    }
    void DrawInscription(Rect panel,string text,Color ink){
        if(string.IsNullOrEmpty(text))return;
        GUIContent content=new GUIContent(text);
        // Primary: auto-fit the entire note with paragraph wrapping.
        float textWidth=Mathf.Max(1,panel.width*.8f),max=Mathf.Max(1,panel.height-4),maxSize=Mathf.Max(1,Mathf.FloorToInt(max*.65f)),minSize=Mathf.Min(maxSize,Mathf.Max(12,Mathf.RoundToInt(max*.22f)));
        inscription.fontSize=(int)maxSize;inscription.normal.textColor=ink;
        inscription.alignment=TextAnchor.MiddleCenter;
        while(inscription.fontSize>minSize&&inscription.CalcHeight(content,textWidth)>max)inscription.fontSize--;
        float height=inscription.CalcHeight(content,textWidth);
        // Otherwise scroll the note at the smallest size.
        if(height<=max){noteScroll=Vector2.zero;GUI.Label(new Rect(panel.center.x-textWidth/2,panel.y+2,textWidth,max),content,inscription);return;}
        // 22 px are left for the vertical scrollbar.
        float viewportWidth=Mathf.Max(1,panel.width-22);textWidth=Mathf.Min(textWidth,viewportWidth);
        // The content is at least as tall as the panel, so short text never collapses the view.
        float contentHeight=Mathf.Max(panel.height,inscription.CalcHeight(content,textWidth)+4);
        noteScroll=GUI.BeginScrollView(panel,noteScroll,new Rect(0,0,viewportWidth,contentHeight),false,true);
        GUI.Label(new Rect((viewportWidth-textWidth)/2,2,textWidth,contentHeight-4),content,inscription);
        GUI.EndScrollView();
    }
    static Rect Section(Rect a,float x,float y,float w,float h){return new Rect(a.x+x*a.width,a.y+y*a.height,w*a.width,h*a.height);}
    void FitLabel(Rect area,string text,Color color,int size){
        GUIContent t=new GUIContent(text);label.fontSize=size;
        while(label.fontSize>7&&(label.CalcSize(t).x>area.width||label.CalcSize(t).y>area.height))label.fontSize--;
        // A dark copy offset by 1 and 2 pixels forms a drop shadow behind the text.
        label.normal.textColor=new Color(0,0,0,.85f);GUI.Label(new Rect(area.x+1,area.y+2,area.width,area.height),t,label);
        label.normal.textColor=color;GUI.Label(area,t,label);
    }
    static void Fill(Rect area,Color color){
        Color oldColor=GUI.color;
        // Alpha is the product of alpha values
        color.a*=oldColor.a;
        try{GUI.color=color;GUI.DrawTexture(area,Texture2D.whiteTexture);}
        finally{GUI.color=oldColor;}
    }
    /// <summary>
    /// Loading is tried once per open. A missing or bad image is logged once, and the coloured Fill
    /// is drawn instead.
    /// </summary>
    void EnsureArtwork(){if(artworkAttempted)return;artworkAttempted=true;classic=Load("IndividualClassic");industrial=Load("IndividualAlternate");}
    static Texture2D Load(string name){
        Texture2D result=null;
        try{using(Stream stream=typeof(IndividualPlaqueWindow).Assembly.GetManifestResourceStream("KerbalMemorial.Artwork."+name+".png")){
                if(stream==null)throw new InvalidOperationException("Missing artwork: "+name);
                // LoadImage replaces the 2x2 size, and passing true drops the CPU-side copy after
                // upload.
                using(MemoryStream memory=new MemoryStream()){stream.CopyTo(memory);result=new Texture2D(2,2,TextureFormat.RGBA32,false);
                    if(!ImageConversion.LoadImage(result,memory.ToArray(),true))throw new InvalidOperationException("Invalid artwork: "+name);}}
            result.wrapMode=TextureWrapMode.Clamp;result.filterMode=FilterMode.Bilinear;return result;}
        catch(Exception e){Release(ref result);RegisterToolbar.Log.Warning("[KerbalMemorial] Individual plaque: "+e.Message);return null;}
    }
    static void Release(ref Texture2D texture){if(texture!=null)UnityEngine.Object.Destroy(texture);texture=null;}
}}
