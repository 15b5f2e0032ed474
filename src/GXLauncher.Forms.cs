/*
 * Holds the launcher's Windows Forms pieces and the small data types they pass around. The main
 * window forwards painting to the owning launcher and maps mouse and keyboard input, through the
 * launcher's offset and scale, onto its list of hit boxes, whose actions it fires. UpdateMeter
 * throttles file and byte counts into the launcher's shared progress reading. Blake3 checks a
 * file against a 32-byte tree digest stored at its end. MemoryView estimates graphics memory for
 * the current settings and proposes trimmed ones. MemoryPanel shows it through MemoryArt, asks for
 * a second press before writing settings, and remembers the prior state so the change can be
 * undone.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
internal partial class GXLauncher
{
  private partial class Window : Form
  {
    /// <summary>
    /// Sizes the client area to 16:9 within the primary work area. For example, a 1920×1040 work
    /// area at 96 DPI gives min(1440, 1892, 984·16/9=1749) = 1440 wide and 810 high.
    /// </summary>
    public Window(GXLauncher app)
    {
      a=app;
      Text="GX PORTS   /   Launcher  "+OwnVersion;
      DoubleBuffered=ResizeRedraw=true;
      AutoScaleMode=AutoScaleMode.None;
      BackColor=bg;
      StartPosition=FormStartPosition.CenterScreen;
      try { Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);} catch {}
      Rectangle s=Screen.PrimaryScreen.WorkingArea;
      // Scale factor relative to 96 DPI, so the 1440-pixel cap grows on high-DPI screens.
      float d;using(Graphics g=CreateGraphics()) d=g.DpiX/96f;
      int w=Math.Min((int)(1440f*d),Math.Min(s.Width-28,(s.Height-56)*16/9));
      ClientSize=new Size(w,w*9/16);
      // The minimum size never exceeds the starting size, so small screens can still open the
      // window.
      MinimumSize=new Size(Math.Min(1100,w),Math.Min(660,w*9/16));
      timer.Tick+=delegate { Invalidate(); };
      Resize+=delegate { SyncProgress(); };
      VisibleChanged+=delegate { SyncProgress(); };
      Activated+=delegate { a.ResumeQuick(); };
      // Runs only after the window is on screen, in this order: monitor info, loading packages
      // from the program folder, then background work.
      Shown+=delegate { a.MonitorInfo(); a.LoadRoot(AppDomain.CurrentDomain.BaseDirectory); a.Background(); };
      // Closing is refused while an operation is running, so files are not left half-written.
      FormClosing+=delegate(object sender,FormClosingEventArgs e) { if(a.busy) { e.Cancel=true;a.Info("Finaliza la operación antes de cerrar GX.");} };
      FormClosed+=delegate { timer.Dispose(); a.hero.Dispose(); };
    }
    protected override void WndProc(ref Message m)
    {
      // WM_DISPLAYCHANGE and WM_DEVICECHANGE drop the cached video adapter data so it is read
      // again after a display or device change.
      if(m.Msg==0x7E||m.Msg==0x219) a.videoCache=null;
      base.WndProc(ref m);
    }
    protected override void OnPaint(PaintEventArgs e) { a.Draw(e.Graphics,ClientSize.Width,ClientSize.Height); }
    /// <summary>
    /// Converts window pixels into the launcher's unscaled layout space before testing each hit
    /// box; -1 means nothing was hit.
    /// </summary>
    private int Hit(Point p) { return a.hits.FindIndex(h => h.rect.Contains((p.X-a.ox)/a.scale,(p.Y-a.oy)/a.scale)); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
      int h=Hit(e.Location);
      if(h!=a.hover) { a.hover=h;Cursor=h<0?Cursors.Default:Cursors.Hand;Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) { if(a.hover>=0) { a.hover=-1;Invalidate(); } }
    protected override void OnMouseDown(MouseEventArgs e) { if(e.Button==MouseButtons.Left){pressed=Hit(e.Location);pressedName=pressed<0?null:a.hits[pressed].name;} }
    protected override void OnMouseUp(MouseEventArgs e)
    {
      int h=Hit(e.Location);
      // Fires only when release lands on the same box, with the same name, as the press, so a hit
      // list rebuilt between press and release cannot trigger a different button.
      if(e.Button==MouseButtons.Left&&h>=0&&h==pressed&&a.hits[h].name==pressedName) { a.focus=-1;a.Fire(h); }
      pressed=-1;
    }
    protected override bool ProcessCmdKey(ref Message msg,Keys k)
    {
      int n=a.hits.Count;
      if(n>0&&(k==Keys.Tab||k==Keys.Right||k==Keys.Left||k==Keys.Down||k==Keys.Up||k==(Keys.Shift|Keys.Tab)))
      {
        bool prev=k==Keys.Left||k==Keys.Up||k==(Keys.Shift|Keys.Tab);
        // Cycles focus with wraparound: with 5 boxes, Left from 0 gives (0+5-1)%5 = 4; the first
        // key with no focus picks the first or last box.
        a.focus=a.focus<0?(prev?n-1:0):(a.focus+n+(prev?-1:1))%n;AccessibleName=a.hits[a.focus].name;Invalidate();
        return true;
      }
      if(n>0&&(k==Keys.Return||k==Keys.Space)) { a.Fire(a.focus);return true; }
      // Escape returns to the first view unless an operation is running, and is consumed either
      // way.
      if(n>0&&k==Keys.Escape) { if(!a.busy) a.Go(0);return true; }
      return base.ProcessCmdKey(ref msg,k);
    }
  }
  class MenuTheme : ToolStripProfessionalRenderer
  {
    /// <summary>
    /// Selected menu items are filled purple and the rest use the tile colour; the text is always
    /// white.
    /// </summary>
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    { using(SolidBrush b=new SolidBrush(e.Item.Selected?purple:tile)) e.Graphics.FillRectangle(b,new Rectangle(Point.Empty,e.Item.Size)); }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor=white;base.OnRenderItemText(e); }
  }
  class HitBox { public RectangleF rect;public string name;public Action act; }
  class Package { public string Variant;public string Version;public string Url;public string Digest;public string Name;public bool Experimental; }
  class SelfPackage { public string Version;public string Url;public string Digest;public string Signature; }
  sealed class WorkReading
  {
    public readonly string Title;public readonly string Detail;public readonly int Percent;
    public WorkReading(string title,string detail,int percent) { Title=title;Detail=detail;Percent=percent; }
  }
  sealed class UpdateMeter
  {
    private readonly GXLauncher owner;private readonly string motor;private readonly Stopwatch clock=Stopwatch.StartNew();
    private long last=-200;private string phase="";
    public UpdateMeter(GXLauncher app,string key) { owner=app;motor=key; }
    /// <summary>
    /// Setting last 200 ms in the past lets the first Count after Begin report at once; -1 marks
    /// the reading as indeterminate.
    /// </summary>
    public void Begin(string name,string detail="") { phase=name+" · "+motor;last=clock.ElapsedMilliseconds-200;owner.reading=new WorkReading(phase,detail,-1); }
    public void Count(long files,long count,long bytes,long total,bool verifying=false)
    {
      // Updates are limited to one per 100 ms, except the final one, where every file has been
      // counted, which always gets through.
      long now=clock.ElapsedMilliseconds;bool final=files==count&&count>0;
      if(!final&&now-last<100) return;last=now;
      // Progress follows bytes when a total is known and file counts otherwise; a byte ratio
      // reaching 100 before the last file falls back to the file ratio, so the bar never shows
      // done too early.
      int pct=total>0?Ratio(bytes,total):Ratio(files,count);
      if(pct==100&&!final) pct=Ratio(files,count);
      string detail=files+(count>0?" de "+count:"")+" archivos  ·  "+Volume(bytes)
       +(total>0?" de "+Volume(total):"")+(verifying?"  ·  SHA-256":"");
      owner.reading=new WorkReading(phase,detail,pct);
    }
  }
  public class GraphicsPrefs {
    public string Profile="X",Fps="30",Resolution="Auto",Display="windowed";
    public bool Mfg,VSync,Overlay,NoTearing=true;
    public string Upscaler="auto",Quality="quality",FG="off",Generator="auto";
  }
  class NvFile {
    public string Folder,Name,Digest,Source;
    public NvFile(string dir,string name,string digest,string src) { Folder=dir;Name=name;Digest=digest;Source=src; }
    /// <summary>
    /// Builds dir\Folder\Name from the base folder passed in.
    /// </summary>
    public string At(string dir) { return Path.Combine(dir,Folder,Name); }
  }
  static class Blake3 {
    static readonly uint[] iv={0x6A09E667,0xBB67AE85,0x3C6EF372,0xA54FF53A,0x510E527F,0x9B05688C,0x1F83D9AB,0x5BE0CD19};
    static readonly int[] perm={2,6,3,10,7,0,4,13,1,11,12,5,9,14,15,8};
    /// <summary>
    /// Seven message orders: the first is the identity and each later one applies perm to the
    /// previous one.
    /// </summary>
    static readonly int[][] order=Rounds();
    static int[][] Rounds() { int[][] r=new int[7][];r[0]=Enumerable.Range(0,16).ToArray();
      for(int j=1;j<7;j++) r[j]=perm.Select(i=>r[j-1][i]).ToArray();return r; }
    static uint Rot(uint x,int n) { return (x>>n)|(x<<(32-n)); }
    /// <summary>
    /// Mixes four state words with two message words, using rotations of 16, 12, 8 and 7 bits.
    /// </summary>
    static void Mix(uint[] v,int a,int b,int c,int d,uint x,uint y)
    { v[a]+=v[b]+x;v[d]=Rot(v[d]^v[a],16);v[c]+=v[d];v[b]=Rot(v[b]^v[c],12);
      v[a]+=v[b]+y;v[d]=Rot(v[d]^v[a],8);v[c]+=v[d];v[b]=Rot(v[b]^v[c],7); }
    /// <summary>
    /// The state is the chaining value, four IV words, the counter, a zero word, the block length
    /// and the flags; the output chaining value is the XOR of its two halves.
    /// </summary>
    static void Compress(uint[] cv,uint[] words,uint[] v,uint counter,uint len,uint flags)
    { Array.Copy(cv,v,8);Array.Copy(iv,0,v,8,4);v[12]=counter;v[13]=0;v[14]=len;v[15]=flags;
      // Each round mixes the four columns, then the four diagonals.
      foreach(int[] s in order) { for(int i=0;i<4;i++) Mix(v,i,i+4,i+8,i+12,words[s[2*i]],words[s[2*i+1]]);
       for(int i=0;i<4;i++) Mix(v,i,4+(i+1)%4,8+(i+2)%4,12+(i+3)%4,words[s[8+2*i]],words[s[9+2*i]]); }
      for(int i=0;i<8;i++) cv[i]=v[i]^v[i+8]; }
    /// <summary>
    /// Inputs above 1024 bytes split at the largest power of two that is at least 1024 and below
    /// the size, e.g. 3000 becomes 2048 + 952; the two child values are then compressed as one
    /// parent block with flag 4. The scratch arrays w and v are shared through the recursion, which
    /// works because each child returns its own copy before the parent fills w.
    /// </summary>
    static uint[] Tree(byte[] data,int start,int size,bool root,uint[] w,uint[] v)
    { uint[] cv=(uint[])iv.Clone();uint top=(uint)(root?8:0);
      if(size>1024) { int split=1024;while(split*2<size) split*=2;
        uint[] l=Tree(data,start,split,false,w,v),rgt=Tree(data,start+split,size-split,false,w,v);
        Array.Copy(l,w,8);Array.Copy(rgt,0,w,8,8);Compress(cv,w,v,0,64,4|top);return cv; }
      // Chunks of up to 1024 bytes are processed in 64-byte blocks; an empty input still runs one
      // zeroed block. The first block has flag 1, the last block has flag 2 (plus 8 at the root),
      // and the counter is the chunk index start/1024.
      for(int offset=0;offset<size||offset==0;offset+=64)
      { int n=Math.Min(size-offset,64);if(n<64)Array.Clear(w,0,16);
        Buffer.BlockCopy(data,start+offset,w,0,n);Compress(cv,w,v,(uint)(start/1024),(uint)n,(offset==0?1u:0)|(offset+n==size?2|top:0)); }
      return cv; }
    public static byte[] Hash32(byte[] data) { byte[] o=new byte[32];
      Buffer.BlockCopy(Tree(data,0,data.Length,true,new uint[16],new uint[16]),0,o,0,32);return o; }
    /// <summary>
    /// The file must be 96 bytes to 32 MiB long, and its parent folder name joined with its file
    /// name must be 64 lowercase hex digits. The hashed input is the 32 bytes of that id followed
    /// by every file byte except the last 32; those last 32 bytes, read next by the reader, must
    /// equal the digest.
    /// </summary>
    public static bool Check(string file,BinaryReader reader)
    { Stream s=reader.BaseStream;if(s.Length<96||s.Length>32L<<20)return false;
      string id=Path.GetFileName(Path.GetDirectoryName(file))+Path.GetFileName(file);
      if(!Regex.IsMatch(id,@"\A[0-9a-f]{64}\z"))return false;byte[] sig=new byte[s.Length];
      for(int i=0;i<32;i++)sig[i]=Convert.ToByte(id.Substring(i*2,2),16);s.Position=0;
      for(int got,p=32;p<sig.Length;p+=got)if((got=s.Read(sig,p,sig.Length-p))==0)return false;
      return reader.ReadBytes(32).SequenceEqual(Hash32(sig)); }
  }
  sealed class Video076 { public string Name; public uint Vendor; public ulong Bytes; public override string ToString() { return Name+" · "+(Bytes/1073741824.0).ToString("0.0")+" GiB"; } }
  sealed class FitState076 {
    public GraphicsPrefs P; public bool RR, NR, Warp;
    public string Ini, Prefs, ProfileText;
    public FitState076 Copy() { return new FitState076{P=Clone076(P),RR=RR,NR=NR,Warp=Warp,Ini=Ini,Prefs=Prefs,ProfileText=ProfileText}; }
  }
  sealed class MemoryView {
    public FitState076 state, proposal; public Video076 card;
    public int used, limit, capacity, projected; public string version;
    public bool undo, multiple, review;
    /// <summary>
    /// 0 below the limit with more than 55 to spare, 1 near or at the limit, 2 over it; with a
    /// limit of 4000, a use of 3900 gives 0 and 3950 gives 1.
    /// </summary>
    public int Level { get { return used>limit?2:(used+55<limit?0:1); } }
    public bool Actionable { get { return undo||changes.Length!=0; } }
    public string changes="";
    public MemoryView(FitState076 current,Video076 adapter,string installed,bool many,bool restoring)
    {
      state=current;card=adapter;version=installed;multiple=many;undo=restoring;
      used=Estimate076(current,adapter.Vendor);capacity=Capacity076(adapter.Bytes);limit=Budget076(adapter.Bytes);
      // A proposal is computed only outside undo mode and when use reaches a positive limit; the
      // projected use is filled in only if trimming changed something.
      if(!undo&&used>=limit&&limit>0) { proposal=Trim076(current,adapter);changes=FitChanges076(current,proposal);
        if(changes!="") projected=Estimate076(proposal,adapter.Vendor); }
    }
  }
  sealed class MemoryPanel : Form
  {
    readonly GXLauncher app; readonly List<Video076> cards;
    FitState076 current, previous; MemoryView view; int index; float zoom;
    int hoverId=-1,keyboard=-1,down=-1;
    public MemoryPanel(GXLauncher a,List<Video076> list)
    {
      app=a;cards=list;current=a.ReadFit076();FormBorderStyle=FormBorderStyle.None;
      ShowInTaskbar=false;AutoScaleMode=AutoScaleMode.None;DoubleBuffered=true;
      StartPosition=FormStartPosition.Manual;Text=GXLang.S("Memoria gráfica","Graphics memory","Memória gráfica");BackColor=Color.FromArgb(17,16,31);
      Rectangle work=Screen.FromControl(a.win).WorkingArea,host=a.win.Bounds;
      // Scales the 680×530 design by the DPI factor, but shrinks it so it fits the work area with
      // a 12-pixel margin.
      using(Graphics g=a.win.CreateGraphics()) zoom=Math.Min(g.DpiX/96f,Math.Min((work.Width-12)/680f,(work.Height-12)/530f));
      ClientSize=new Size((int)Math.Ceiling(680*zoom),(int)Math.Ceiling(530*zoom));
      // Centres the panel on the main window, clamped inside the work area.
      Location=new Point(Math.Max(work.Left,Math.Min(work.Right-Width,host.Left+(host.Width-Width)/2)),
       Math.Max(work.Top,Math.Min(work.Bottom-Height,host.Top+(host.Height-Height)/2)));
      using(GraphicsPath path=Shape(ClientRectangle,22*zoom)) Region=new Region(path);
      UpdateView();
    }
    void UpdateView()
    {
      // A stored previous state puts the view in undo mode, which replaces the proposal with a
      // restore.
      view=new MemoryView(current,cards[index],app.versions[0],cards.Count>1,previous!=null);
      ResetFocus();
    }
    void ResetFocus() { keyboard=hoverId=down=-1;Cursor=Cursors.Default;Invalidate(); }
    /// <summary>
    /// Item 0 (close or back) is always selectable; item 1 cycles cards only with several cards and
    /// outside undo and review; item 2 needs an undo or a non-empty change list.
    /// </summary>
    bool Selectable(int id) { return id==0||(id==1&&view.multiple&&!view.undo&&!view.review)||(id==2&&view.Actionable); }
    int At(Point point)
    {
      PointF p=new PointF(point.X/zoom,point.Y/zoom);
      for(int i=0;i<3;i++) if(Selectable(i)&&MemoryArt.Areas[i].Contains(p)) return i;
      return -1;
    }
    void InvokeItem(int id)
    {
      if(!Selectable(id)) return;
      if(id==0) { if(view.review) { view.review=false;ResetFocus(); } else Close();return; }
      if(id==1) { index=(index+1)%cards.Count;UpdateView();return; }
      // The first press of the apply item only enters review; the settings are written on the
      // second press.
      if(!view.undo&&!view.review) { view.review=true;ResetFocus();return; }
      try { FitState076 target=view.undo?previous:view.proposal;
        // Applying a proposal keeps the old state for undo; undoing clears it. The settings are
        // then read back so the view shows what was written.
        app.WriteFit076(current,target,view.undo);previous=view.undo?null:current;current=app.ReadFit076();UpdateView(); }
      catch(Exception ex) { MessageBox.Show(this,GXLang.Display(ex.Message),Text);Close(); }
    }
    protected override void OnMouseMove(MouseEventArgs e) { int id=At(e.Location);
      if(id!=hoverId) { hoverId=id;keyboard=-1;Cursor=id<0?Cursors.Default:Cursors.Hand;Invalidate(); } }
    protected override void OnMouseLeave(EventArgs e) { if(hoverId!=-1) { hoverId=-1;Invalidate(); } }
    /// <summary>
    /// Only single clicks arm a press, so the second press of a double-click cannot fire an item.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if(e.Button==MouseButtons.Left) down=e.Clicks==1?At(e.Location):-1; }
    protected override void OnMouseUp(MouseEventArgs e) { int id=down;down=-1;
      if(e.Button==MouseButtons.Left&&id>=0&&At(e.Location)==id) InvokeItem(id); }
    protected override bool ProcessCmdKey(ref Message m,Keys k)
    {
      if(k==Keys.Escape) { InvokeItem(0);return true; }
      if((k&Keys.KeyCode)==Keys.Tab)
      {
        // Shift+Tab steps by 2 mod 3, that is back one item; the loop always ends because item 0
        // is always selectable.
        do keyboard=keyboard<0?0:(keyboard+((k&Keys.Shift)!=0?2:1))%3;while(!Selectable(keyboard));
        Invalidate();return true;
      }
      if(k==Keys.Return||k==Keys.Space) { if(keyboard>=0) InvokeItem(keyboard);return true; }
      return base.ProcessCmdKey(ref m,k);
    }
    protected override void OnPaint(PaintEventArgs e)
    { Graphics g=e.Graphics;GraphicsState state=g.Save();
      // Draws in the 680×530 design space, with keyboard focus taking priority over mouse hover
      // for highlighting.
      try { g.ScaleTransform(zoom,zoom);new MemoryArt(g).Render(view,keyboard>=0?keyboard:hoverId); }
      finally { g.Restore(state); } }
  }
  sealed partial class MemoryArt {
    readonly Graphics g;
    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque colour.
    /// </summary>
    static Color C(int v) { return Color.FromArgb(255,v>>16&255,v>>8&255,v&255); }
    static string L(string es,string en,string pt) { return GXLang.S(es,en,pt); }
    public MemoryArt(Graphics canvas) { g=canvas; }
    void Box(float x,float y,float w,float h,float radius,Color a,Color b,Color edge)
    { RectangleF r=new RectangleF(x,y,w,h);using(GraphicsPath pp=Shape(r,radius))
      using(LinearGradientBrush br=new LinearGradientBrush(r,a,b,12))using(Pen pen=new Pen(edge,1))
      { g.FillPath(br,pp);g.DrawPath(pen,pp); } }
    /// <summary>
    /// The align value maps to StringAlignment: 0 near, 1 centre, 2 far; text stays on one line and
    /// ends with an ellipsis when it overflows.
    /// </summary>
    void Label(string t,int x,int y,int w,int h,float size,Color c,bool bold=false,int align=0)
    { using(Font f=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel))
      using(SolidBrush b=new SolidBrush(c)) using(StringFormat sf=new StringFormat{Alignment=(StringAlignment)align,
       LineAlignment=StringAlignment.Center,FormatFlags=StringFormatFlags.NoWrap,Trimming=StringTrimming.EllipsisCharacter})
       g.DrawString(t,f,b,new RectangleF(x,y,w,h),sf); }
    /// <summary>
    /// Takes x,y pairs and joins consecutive points into a round-capped polyline.
    /// </summary>
    void Stroke(Color c,float width,params int[] pts) { using(Pen p=new Pen(c,width){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round})
     for(int i=2;i<pts.Length;i+=2) g.DrawLine(p,pts[i-2],pts[i-1],pts[i],pts[i+1]); }
    void Chip(int x,int y)
    { Box(x,y,22,22,4,C(0x432779),C(0x432779),violet);Box(x+6,y+6,10,10,2,C(0x6845A2),C(0x6845A2),ink);
      // Three pins at offsets 5, 11 and 17 stick out 3 pixels on each side of the 22-pixel square.
      for(int i=5;i<=17;i+=6) { Stroke(violet,1.6f,x+i,y-3,x+i,y);Stroke(violet,1.6f,x+i,y+22,x+i,y+25);
        Stroke(violet,1.6f,x-3,y+i,x,y+i);Stroke(violet,1.6f,x+22,y+i,x+25,y+i); } }
    static string Units(int number) { return G076(number)+" GiB"; }
    /// <summary>
    /// Keys and values sit at fixed rows, y 336 and 359, in the design space.
    /// </summary>
    void Field(int x,int w,string key,string value) { Label(key,x,336,w,23,13,muted);Label(value,x,359,w,29,16,ink,true); }
  }
}
