/*
 * Draws enemy health and damage numbers as screen labels above each tracked enemy. Update runs
 * every frame against the runtime's track table. Every quarter second it refreshes cached
 * positions and picks up to 32 of the nearest eligible tracks. It then fills one reused Row per
 * pick with screen coordinates and cached text. Draw reads only those rows and the plugin
 * settings, so Update must run first for the rows to match the current frame.
 */
using System; using System.Linq; using UnityEngine; using Photon.Pun; using static Welvavia.REPO.Localization.Localizer;
namespace Welvavia.REPO.EnemyInfo
{
    internal sealed class EnemyHud
    {
        private readonly Plugin plugin; private GUIStyle textStyle,damageStyle;
        internal EnemyHud(Plugin plugin){this.plugin=plugin;}
        /// <summary>
        /// Fixed pool of 32 rows reused each frame, so strings are rebuilt only when shown values
        /// change. selected holds the last quarter-second pick, nearest first.
        /// </summary>
        private readonly Row[] rows=Enumerable.Range(0,32).Select(_=>new Row()).ToArray(); private float nextSelection; private EnemyTrack[] selected=Array.Empty<EnemyTrack>();
        internal void Update(EnemyRuntime runtime)
        {
            // With no main camera, or with both health display and damage numbers off, every row
            // is hidden and Draw renders nothing.
            Camera camera=Camera.main; if(!camera||(!plugin.Show.Value&&!plugin.Damage.Value)){foreach(Row hidden in rows) hidden.Visible=false;return;}
            // Range is squared to compare against sqrMagnitude without square roots; a range of 40
            // gives a limit of 1600.
            Vector3 origin=camera.transform.position; float maximum=plugin.Range.Value*plugin.Range.Value;
            if(Time.unscaledTime>=nextSelection)
            {
                // Unscaled time keeps selection running while the game's time scale is slowed or
                // zero.
                nextSelection=Time.unscaledTime+0.25f;
                foreach(EnemyTrack inspected in runtime.Tracks.Values) if(inspected.Health&&inspected.Health.gameObject.activeInHierarchy&&inspected.Center) inspected.Position=inspected.Center.position;
                // A track qualifies if its health object is active or a damage pop is still
                // showing, and it is in range. A dead track with no pop left is dropped. Inactive
                // tracks keep their last cached Position, so a dying enemy's number stays where it
                // was.
                selected=runtime.Tracks.Values.Where(t=>((t.Health&&t.Health.gameObject.activeInHierarchy)||t.PopUntil>Time.unscaledTime)&&!(t.Dead&&t.PopUntil<=Time.unscaledTime)&&(t.Position-origin).sqrMagnitude<=maximum).OrderBy(t=>(t.Position-origin).sqrMagnitude).Take(rows.Length).ToArray();
            }
            // Each row is hidden first and shown again only if its track passes the checks below;
            // those checks are repeated because the selection can be a quarter second old.
            for(int i=0;i<rows.Length;i++) { Row row=rows[i]; row.Visible=false; if(i>=selected.Length)continue; EnemyTrack track=selected[i];
              if(track.Center&&track.Health&&track.Health.gameObject.activeInHierarchy)track.Position=track.Center.position;
              if((!track.Health||!track.Health.gameObject.activeInHierarchy)&&track.PopUntil<=Time.unscaledTime)continue;
              // The label point is raised by the track's own height plus the configured offset.
              // Points behind the camera (z at or below zero) or outside the screen are skipped.
              if((track.Position-origin).sqrMagnitude>maximum)continue; Vector3 projected=camera.WorldToScreenPoint(track.Position+Vector3.up*(track.Height+plugin.Height.Value)); if(projected.z<=0f||projected.x<0||projected.x>Screen.width||projected.y<0||projected.y>Screen.height)continue;
              // HP counts as confirmed only if the track is known and the runtime is synced;
              // otherwise the text becomes "? / ?".
              bool confirmed=track.Known&&runtime.Synced;
              // Cached text is rebuilt only when the track or any shown value differs from what
              // the row last held.
              if(row.Track!=track||row.Hp!=track.Hp||row.Max!=track.Max||row.Known!=confirmed||row.Name!=track.Name)
              {
                  row.HealthText=confirmed?track.Hp+" / "+track.Max:"? / ?";
                  row.Hp=track.Hp; row.Max=track.Max;
                  row.Known=confirmed;
                  row.Name=track.Name;
              }
              // The sign is a plain minus on the host or once a host has announced, and
              // tilde-minus otherwise. Neither form starts with the other, so the StartsWith check
              // rebuilds the text when only the sign changes.
              string sign=runtime.Host||runtime.HostAnnounced?"−":"~−";
              if(row.Track!=track||row.Pop!=track.Pop||!row.PopText.StartsWith(sign,StringComparison.Ordinal)){ row.PopText=sign+track.Pop; row.Pop=track.Pop; }
              // Screen y is flipped because WorldToScreenPoint counts from the bottom while GUI
              // rects count from the top.
              row.Track=track;row.Point=new Vector2(projected.x,Screen.height-projected.y);row.Visible=true;
            }
        }
        internal void Draw()
        {
            // Drawing only on Repaint skips IMGUI's layout and input passes.
            if(Event.current.type!=EventType.Repaint)return;
            if(textStyle==null){textStyle=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,richText=false,wordWrap=false,fontStyle=FontStyle.Bold};damageStyle=new GUIStyle(textStyle);}
            // Size follows screen height relative to 1080, clamped to 0.6–2, times the user scale.
            // At 2160 pixels and scale 1, text is 30 and damage is 44. GUI color and depth are
            // restored in finally.
            Color oldColor=GUI.color;int oldDepth=GUI.depth;GUI.depth=-100;try{float scale=plugin.Scale.Value*Mathf.Clamp(Screen.height/1080f,.6f,2f);textStyle.fontSize=Mathf.RoundToInt(15*scale);damageStyle.fontSize=Mathf.RoundToInt(22*scale);
                foreach(Row item in rows) if(item.Visible){EnemyTrack track=item.Track;float width=150*scale,x=item.Point.x-width/2,y=item.Point.y;
                    // Health shows only for live, active enemies, either permanently or until
                    // VisibleUntil passes.
                    if(plugin.Show.Value&&track.Health&&track.Health.gameObject.activeInHierarchy&&!track.Dead&&(plugin.Always.Value||track.VisibleUntil>Time.unscaledTime))
                    {
                        if(plugin.Names.Value)Label(new Rect(x-50*scale,y-24*scale,width+100*scale,22*scale),item.Name,textStyle,plugin.TextColor.Value);
                        if(plugin.Mode.Value!=HealthDisplay.NurZahlen){GUI.color=new Color(.03f,.04f,.06f,.9f);GUI.DrawTexture(new Rect(x,y,width,12*scale),Texture2D.whiteTexture);
                        // Max is floored at 1 to avoid dividing by zero. At 25 of 100 HP the ratio
                        // is 0.25, which is below 0.3, so the low color is used.
                        if(item.Known){float ratio=Mathf.Clamp01(item.Hp/(float)Math.Max(1,item.Max));GUI.color=ratio<.3f?plugin.LowColor.Value:plugin.BarColor.Value;GUI.DrawTexture(new Rect(x+scale,y+scale,(width-2*scale)*ratio,10*scale),Texture2D.whiteTexture);}}
                        // Unconfirmed HP always gets its question-mark text, even in bar-only
                        // mode, because no fill is drawn for it.
                        if(plugin.Mode.Value!=HealthDisplay.NurBalken||!item.Known)Label(new Rect(x,y+12*scale,width,24*scale),item.HealthText,textStyle,plugin.TextColor.Value);
                    }
                    // The pop rises by up to 25 scaled units as its remaining time shrinks
                    // relative to DamageDuration, and it fades over its last 0.3 seconds; with
                    // 0.15 s left, alpha is halved.
                    if(plugin.Damage.Value&&track.Pop>0&&track.PopUntil>Time.unscaledTime){float visibleFor=track.PopUntil-Time.unscaledTime,rise=25*scale*(1-Mathf.Clamp01(visibleFor/plugin.DamageDuration));Color color=plugin.DamageColor.Value;color.a*=Mathf.Clamp01(visibleFor/.3f);Label(new Rect(x,y-58*scale-rise,width,28*scale),item.PopText,damageStyle,color);}
                }}
                finally{GUI.color=oldColor;GUI.depth=oldDepth;}
        }
        /// <summary>
        /// Draws a black shadow one pixel down and right, then the text. The shadow uses the text's
        /// alpha, so fading labels fade their shadow too. This overwrites the shared style's text
        /// color.
        /// </summary>
        private static void Label(Rect rect,string value,GUIStyle style,Color color)
        {
            GUI.color=Color.white;
            style.normal.textColor=new Color(0,0,0,color.a);
            GUI.Label(new Rect(rect.x+1,rect.y+1,rect.width,rect.height),value,style);
            style.normal.textColor=color;
            GUI.Label(rect,value,style);
        }
        /// <summary>
        /// Per-slot record of what was last shown. The -1 starting values force a text rebuild on
        /// first use.
        /// </summary>
        private sealed class Row
        {
            internal EnemyTrack Track;
			internal Vector2 Point;
            internal bool Visible,Known;
            internal int Hp=-1,Max=-1;
            internal long Pop=-1;
            internal string HealthText="?",PopText="",Name="";
        }
    }
    /// <summary>
    /// Per-enemy state kept by the runtime, with timers in unscaled time. State copies ViewId,
    /// Life, HP, Max, Dead, Damage and Name into an EnemyState. Name is translated in the language
    /// active when the track is created.
    /// </summary>
    internal sealed class EnemyTrack
    {
        internal EnemyHealth Health;internal PhotonView View;internal Transform Center;internal Vector3 Position;internal float VisibleUntil,PopUntil,Height=1.5f,RetainUntil;internal int ViewId,Hp,Max,Life=1;internal bool Dead,Dirty=true,Known;internal long Damage,Pop;internal EnemyState State(){return new EnemyState{View=ViewId,Life=Life,Hp=Hp,Max=Max,Dead=Dead,Damage=Damage,Name=Name};}internal string Name=Translate("Gegner");
    }
}
