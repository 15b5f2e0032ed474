/*
 * Draws the whole launcher UI with GDI+ onto a fixed 1440×810 virtual canvas, which is scaled and
 * centred inside the window. The list of clickable hit areas is rebuilt on every frame, so only
 * the buttons drawn in the current frame respond. Draw paints the sidebar and then hands off by
 * page to Home, Updates, Tools or Details. Home edits per-engine graphics preferences through
 * Change, which mirrors some values into per-card fields and saves them. Shared flags such as
 * busy, checking, scanning and located decide which buttons get an action and which get null.
 * Static helpers at the end check hashes, parse and compare version strings, and limit download
 * URLs to plain https addresses.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Management;

partial class GXLauncher {
 void Draw(Graphics graphics,int width,int height){
  // Uniform scale fitted to the smaller ratio, with letterboxing. For example, a 1920×900 window
  // gives scale = min(1.333, 1.111) = 1.111, a drawn width of 1600, ox = 160 and oy = 0. hits is
  // cleared first so that hit areas from the previous frame cannot be clicked. The state saved
  // here is restored at the end of Draw to undo the transforms.
  g=graphics;hits.Clear();scale=Math.Min(width/1440f,height/810f);ox=(width-1440*scale)/2;oy=(height-810*scale)/2;g.Clear(bg);GraphicsState state=g.Save();g.TranslateTransform(ox,oy);g.ScaleTransform(scale,scale);g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;g.InterpolationMode=InterpolationMode.HighQualityBicubic;
  Box(0,0,224,809,C(0x17162B),C(0x0D0C1C),C(0x37304E),3,1);using(LinearGradientBrush line=new LinearGradientBrush(new Rectangle(0,300,224,300),C(0x6726B1),C(0x111020),220f)) g.FillPolygon(line,new[]{new Point(0,308),new Point(220,540),new Point(0,415)});
  T("G",23,21,55,62,51,white,true,false,true);T("X",60,21,55,62,51,lilac,true,false,true);T("PORTS",103,28,119,52,27,white,true,false,true);T("Launcher  /  "+OwnVersion,72,78,150,25,15,dim,false);
  // p copies i so that each lambda captures its own index. Page 3 (Details) highlights the third
  // button, because Details is entered from Tools.
  string[] pages={"Inicio","Actualizaciones","Herramientas"};for(int i=0;i<3;i++){int p=i;Button(pages[i],14,130+i*57,196,46,()=>Go(p),page==i||(page==3&&i==2),16,4,-1);}
  // Relies on own starting with the "Actualización disponible · " prefix whenever ownReady is set.
  // The label takes the first space-separated word after that prefix, so "… · 4.5.0 beta" becomes
  // "Ver 4.5.0".
  if(ownReady){T("Actualización disponible",15,313,202,31,15,lilac,true,false,false);string label="Ver "+own.Substring("Actualización disponible · ".Length).Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries)[0];Button(label,14,349,196,43,()=>Go(1),true,16,4,-1);}
  Button(GXLang.S("Idioma · ES","Language · EN","Idioma · PT-BR"),14,514,196,42,()=>Menu(GXLang.Names,v=>{GXLang.Change(Array.IndexOf(GXLang.Names,v));},14,557,false,false),false,15,4,-1);Button("GXApps  ↗",14,574,196,42,()=>OpenUrl("https://portal.example/gxapps/"+GXLang.Query),false,15,4,-1);
  // Shown only when at least one entry of supported is false and no operation is running.
  if(located&&!busy&&!scanning&&!checking&&Array.IndexOf(supported,false)>=0)Button("Completar instalación",14,440,196,43,CompleteInstallManually,true,14,4,-1);
  T("Comunidad",20,632,180,30,16,dim,true);Button("PORTAL.EXAMPLE",14,668,196,44,()=>OpenUrl(Website+GXLang.Query),false,15,4,-1);Button("CANAL OFICIAL",14,723,196,44,()=>OpenUrl(Youtube),false,15,4,-1);
  if(page==0&&Fit076)Button(GXLang.S("Memoria gráfica","Graphics memory","Memória gráfica"),14,397,196,42,(!busy&&!checking&&!scanning)?new Action(VramDialog076):null,false,15,0,-1);
  if(page==0)Home();else if(page==1)Updates();else if(page==2)Tools();else Details();
  // While busy, the progress display replaces the footer. Off the home page, notice is shown even
  // when it is empty.
  if(busy)Progress();else{T(notice!=""||page!=0?notice:(QuickRTX?QuickHint():"F9   Panel del motor     ·     F10   Opciones avanzadas"),250,758,920,40,15,lilac,true);T("GX PORTS    /    v"+OwnVersion,1200,758,215,40,14,dim,false,true);}
  g.Restore(state);
 }
 /// <summary>
 /// Clearing quickStamp and reloading profile from the newly selected engine's prefs keeps the UI
 /// in step with the selection before saving.
 /// </summary>
 void Select(string key){quickStamp=null;gpu=key;profile=Extra().Profile;SavePrefs();}
 /// <summary>
 /// Applies set to the prefs returned by Extra. For the "AMD" and "NVIDIA" keys only, it also
 /// copies Fps, NoTearing and Overlay into that card's own fields. Any other key keeps only the
 /// profile change, and every call ends in SavePrefs.
 /// </summary>
 void Change(Action<GraphicsPrefs> set){GraphicsPrefs p=Extra();if(QuickRTX)notice="";set(p);profile=p.Profile;if(gpu=="AMD"){amdFps=p.Fps;amdNoTearing=p.NoTearing;amdOverlay=p.Overlay;}if(gpu=="NVIDIA"){nvFps=p.Fps;nvNoTearing=p.NoTearing;nvOverlay=p.Overlay;}SavePrefs();}
 /// <summary>
 /// Column i sits at x = 731 + 136·i, so column 4 starts at 1275. QuickRTX lifts the row by 94 px.
 /// In Modern mode the third column shows an "off" value as TAAU. A disabled field passes a null
 /// action.
 /// </summary>
 void FieldBox(int i,string label,string val,string[] list,Action<string> action,bool enabled){int x=731+i*136;int quickShift=QuickRTX?94:0;T(label,x,448-quickShift,136,24,14,dim,true);bool taau=Modern&&i==2;Button(((taau&&val=="off")?"TAAU":ES(val))+"  ▾",x,477-quickShift,128,38,enabled?(new Action(()=>Menu(list,action,x,515-quickShift,taau,false))):null,false,14,0,-1);}
 void Home(){
  // The hero image is scaled to 448 px wide and cropped by the rounded clip. 35% of any extra
  // height is pushed above the top edge. For a 1000×2000 image, mh is 896, the extra is 194 and
  // the top sits at about 42 − 68. In quick mode the content moves up by 94 px.
  using(GraphicsPath clip=Shape(new RectangleF(245,42,448,702),18)) { GraphicsState s=g.Save();g.SetClip(clip);float mh=448f*hero.Height/hero.Width;g.DrawImage(hero,245,42-(mh-702)*0.35f,448,mh);g.Restore(s);using(Pen pen=new Pen(edge))g.DrawPath(pen,clip);}bool q=QuickRTX&&!completingInstall;int shift=q?94:0;
  if(q){
      T("Grand Theft Auto VI",718,8,694,52,38,white,true);
      T("Juego local   "+game+"      |      "+hardware,720,60,695,31,16,dim,false);
  }else{
      T("GX PORTS   /   INICIO",720,23,335,27,15,lilac,true);
      T("Grand Theft Auto VI",718,48,698,60,44,white,true);
      T("Juego local   "+game+"      |      "+hardware,720,107,696,32,17,dim,false);
      // Returns early so that the preparation panel replaces the whole engine selection.
      if(completingInstall){InstallPanel();return;}
      T("Selecciona tu motor",715,146,350,42,22,white,true);if(!located)Button("Localizar instalación",1194,148,222,34,(!scanning&&!checking)?new Action(Locate):null,true,15,0,-1);
  }
  for(int i=0;i<3;i++){int j=i;Button(names[i]+"  |  "+(i==2?"AMD":i==0?(Radeon7?"AMD β":"RTX"):cards[i]),714+i*237,194-shift,227,68,()=>Select(keys[j]),gpu==keys[i],15,0,i);}
  // ok requires a located installation and a supported engine at the selected key's index. Every
  // editing control below gets a null action when ok is false.
  GraphicsPrefs p=Extra();bool ok=supported[Array.IndexOf(keys,gpu)]&&located;
  Box(714,276-shift,702,334+shift,tile,C(0x141425),C(0x33314A),15,1);T("Configuración",730,281-shift,275,38,21,white,true);
  // With more than one screen, each click moves to the next monitor. With a single screen, it
  // refreshes the info and shows a note.
  Button(screen+"  ↻",1022,281-shift,378,34,()=>{if(Screen.AllScreens.Length>1){monitor++;MonitorInfo();}else{MonitorInfo();Info(screen+"\nReferencia de cadencia. La salida la controla el motor.");}},false,15,0,-1);
  T("Perfil gráfico",731,320-shift,264,28,16,dim,true);T("FPS objetivo",1061,320-shift,320,28,16,dim,true);
  for(int i=0;i<2;i++){string val=i==0?"X":"S";Button("Series "+val,731+i*153,351-shift,143,38,ok?new Action(()=>Change(x=>x.Profile=val)):null,p.Profile==val,16,0,-1);}
  // Advanced mode offers a dropdown that includes "auto", and its choice writes p.Fps directly.
  // Otherwise three fixed FPS buttons go through Change.
  if(Advanced){Button((p.Fps=="auto"?"Auto · VODKA":p.Fps+" FPS")+"  ▾",1061,351-shift,338,38,ok?new Action(()=>Menu(new[]{"auto","20","30","40","60"},v=>{p.Fps=v;},1061,389-shift,false,false)):null,true,17,0,-1);}else for(int i=0;i<3;i++){string val=new[]{"30","40","60"}[i];Button(val+" FPS",1061+i*116,351-shift,107,38,ok?new Action(()=>Change(x=>x.Fps=val)):null,p.Fps==val,16,0,-1);}
  Button("Mostrar panel de FPS (F9)",731,399-shift,319,42,ok?new Action(()=>Change(x=>x.Overlay=!x.Overlay)):null,p.Overlay,16,3,-1);
  if(Modern){Button("Evitar cortes",1061,399-shift,168,42,ok?new Action(()=>Change(x=>x.NoTearing=!x.NoTearing)):null,p.NoTearing,14,3,-1);Button("VSync",1239,399-shift,160,42,ok?new Action(()=>Change(x=>x.VSync=!x.VSync)):null,p.VSync,14,3,-1);}else Button("Evitar cortes de imagen",1061,399-shift,338,42,ok?new Action(()=>Change(x=>x.NoTearing=!x.NoTearing)):null,p.NoTearing,16,3,-1);
  // Quality and Generation are only editable when a real upscaler is chosen, not "off" or "auto".
  bool hasUpscale=(p.Upscaler!="off"&&p.Upscaler!="auto");
  FieldBox(0,"Resolución",p.Resolution,Modern?ModesGX:resolutions,s=>p.Resolution=s,ok);
  FieldBox(1,"Ventana",p.Display,displays,s=>p.Display=s,ok);
  // Leaving the "dlss" upscaler while Quality is "native" falls back to "quality". Frame
  // generation is reset to "off" when it is not allowed for the new upscaler, outside Advanced
  // mode, or when the upscaler is auto or off.
  FieldBox(2,"Escalador",p.Upscaler,Available(),s=>{if(s!="dlss"&&p.Quality=="native")p.Quality="quality";p.Upscaler=s;if(Advanced&&!Allowed(GenerationModes(p),p.FG))p.FG="off";if(!Advanced||s=="auto"||s=="off")p.FG="off";},ok);
  FieldBox(3,"Calidad",Effective(p),Dlaa(p)?new[]{"native","quality","balanced","performance"}:qualities,s=>p.Quality=s,ok&&hasUpscale);
  FieldBox(4,"Generación",p.FG,Advanced?GenerationModes(p):generations,s=>p.FG=s,ok&&hasUpscale&&(Advanced||HasFG(p.Upscaler)));
  // The first failing check in this order picks the hint. When every check passes, the estimate
  // from Hint is shown.
  string hint=scanning?"Verificando motores…":!located?"Selecciona la carpeta con Game con el ejecutable del juego.":!ok?"Motor ausente o sin validar. Revisa Herramientas → Detalles.":!Allowed(Modern?ModesGX:resolutions,p.Resolution)?"Elige una resolución compatible con este motor.":!File.Exists(GameExe())?"Falta el ejecutable en Game.":Hint(p);
  T(hint,731,520-shift,670,32,15,dim,false);
  if(Advanced){
      AdvancedButtons(p,ok,q);
      if(q)DrawQuick(p,ok);
  }  else if(Modern&&Rtx){
      Button("Estabilidad",731,558,206,40,ok?new Action(Stable):null,false,16,0,-1);
      Button("Fluidez · 2×",948,558,216,40,(ok&&RtxFG(hardware))?new Action(()=>ApplyNvidia(true)):null,false,16,0,-1);
      Button("Calidad · DLAA",1175,558,225,40,ok?new Action(()=>ApplyNvidia(false)):null,false,16,0,-1);
  } else {
      Button("Perfil estabilidad",731,558,325,40,ok?new Action(Stable):null,false,16,0,-1);
      string[] available=Available();string smooth=Array.Find(available,HasFG);
      // The smoothing preset pairs 30 FPS with 2× generation, which gives a theoretical 60, and
      // uses the first available upscaler that supports generation.
      if(ok&&gpu=="VODKA"&&RtxFG(hardware)&&!(HasFG("dlss")&&Has("dlss","nvngx_dlss.dll")))Button("Preparar DLSS y 2×",1065,558,335,40,()=>SetupNvidia(),false,16,0,-1);else Button("Fluidez   30 → 60  teóricos",1065,558,335,40,(ok&&smooth!=null)?new Action(()=>Change(x=>{x.Fps="30";x.FG="2x";x.Upscaler=smooth;x.Quality="quality";})):null,false,16,0,-1);
  }
  Button("JUGAR AHORA",714,624,702,58,(ok&&File.Exists(GameExe()))?new Action(()=>Launch(gpu,false)):null,true,26,0,-1);Button("Actualizaciones",714,695,344,48,()=>Go(1),false,17,4,-1);Button("Ver registro",1070,695,346,48,()=>Log(gpu,false),false,17,4,-1);
 }
 string Hint(GraphicsPrefs p){
  if(Advanced||p.Fps=="auto")return Preview(p)+"  ·  Límite "+(p.Fps=="auto"?"Auto":p.Fps+" FPS")+"  ·  "+(p.FG=="off"?"Sin generación":ES(Generator(p))+" "+p.FG)+"  ·  F9 para verificar";
  // Reached only when Fps is numeric, because "auto" returns above. The displayed rate is Fps
  // doubled when FG is "2x", so "30" with 2x reads as 60. When there is no preview, cadence is
  // judged against the monitor's hz. A value of 1 or less counts as unconfirmed.
  int fps=int.Parse(p.Fps)*(p.FG=="2x"?2:1);string preview=Preview(p);if(preview!="")return "Est. "+preview+"  ·  "+fps+" FPS teóricos  ·  "+(p.Quality=="native"?(Dlaa(p)?"DLAA · verifica con F9":"DLAA no disponible"):(p.FG=="2x"?"2× añade latencia":"F9 para comprobar"));return fps+" FPS teóricos  ·  "+(hz<=1?"Hz sin confirmar":Cadence(hz,fps)?"Cadencia compatible":"Prueba un divisor de "+hz+" Hz")+"  ·  "+(p.FG=="2x"?"Puede añadir latencia":"Evitar cortes no activa VSync");
 }
 void Header(string title,string subtitle){T("GX PORTS    /    "+GXLang.T(title).ToUpperInvariant(),267,28,880,26,15,lilac,true);T(title,264,53,920,60,44,white,true);T(subtitle,267,112,1135,34,18,dim,false);}

 void Tools(){
  Header("Centro de shaders","VODKA prepara los shaders sin abrir el juego. LarpCity los prepara al iniciar.");
  // One card per engine, every 166 px. The icon is a 38 px square with four pins on each side,
  // spaced 9 px apart.
  for(int i=0;i<3;i++){int y=162+i*166;string k=keys[i];Color c=colors[i];Box(267,y,1120,151,C(0x222137),C(0x141426),c,18,1);using(var a=new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(270,y+4,278,142),Color.FromArgb(38,c),Color.Transparent,0f)) g.FillRectangle(a,275,y+6,267,139);Box(302,y+32,86,86,Color.FromArgb(75,c),tile,c,19,1);using(Pen p=new Pen(c,4f)){g.DrawRectangle(p,326,y+56,38,38);for(int n=0;n<4;n++){int tx=331+n*9;g.DrawLine(p,tx,y+48,tx,y+56);g.DrawLine(p,tx,y+94,tx,y+102);g.DrawLine(p,318,y+61+n*9,326,y+61+n*9);g.DrawLine(p,364,y+61+n*9,372,y+61+n*9);}}
    // Deleting shaders is offered only for supported engines that report existing shaders.
    T(names[i],444,y+6,210,44,29,white,true);T("│   "+cards[i],643,y+6,367,44,23,c,true);Box(445,y+53,910,34,tile,C(0x1D1C32),edge,11,1);T("Espacio ocupado",461,y+53,455,34,17,white,true);T(sizes[i],1016,y+53,332,34,18,white,true,true);Button("Crear shaders",445,y+98,446,41,supported[i]?new Action(()=>Launch(k,true)):null,true,19,0,-1);Button("Borrar shaders",908,y+98,447,41,(supported[i]&&hasShaders[i])?new Action(()=>CleanShaders(k)):null,false,19,2,-1);}
  T("Borrar shaders conserva tus partidas.",268,667,338,53,16,dim);
  Button("DLSS 5  /  GPU +",615,671,201,44,(Ready7&&PerfCount(versions[0])>0&&!checking&&!scanning)?new Action(AdvancedDialog):null,true,15,0,-1);Button("VODKA +",825,671,268,44,(Ready7&&!checking&&!scanning)?new Action(PlusMenu):null,true,16,0,-1);
  Button("Detalles avanzados",1113,671,273,44,()=>Go(3),false,16,4,-1);
 }
 void Updates(){
  Header("Actualizaciones","Solo se instalan paquetes completos verificados. Las versiones experimentales requieren confirmación.");
  // One row per engine, every 128 px. Online updates are gated by Ready(i), and a local ZIP needs
  // a located installation while idle.
  for(int i=0;i<3;i++){int y=159+i*128;string k=keys[i];Box(265,y,1124,114,tile,C(0x171629),colors[i],15,1);T(names[i]+"   /   "+cards[i],286,y+10,562,35,21,colors[i],true);T("Instalado   "+versions[i],286,y+45,573,28,16,white,false);T(remote[i],286,y+74,585,30,16,dim,false);Button("Actualizar",884,y+17,231,40,Ready(i)?new Action(()=>RunPayload(k,false,false)):null,true,16,0,-1);Button("ZIP local",1127,y+17,237,40,(located&&!checking&&!scanning)?new Action(()=>RunPayload(k,true,false)):null,false,16,0,-1);Button("Novedades  ↗",884,y+65,231,36,()=>OpenUrl(k=="VODKA"?VodkaReleases:Releases),false,15,4,-1);Button("Mantenimiento",1127,y+65,237,36,()=>Original(k),false,15,0,-1);}
  Box(265,548,1124,77,tile,bg,edge,11,1);T("GX PORTS  "+OwnVersion,287,554,450,30,20,white,true);T(own,287,584,780,33,16,dim,false);if(ownReady)Button("Actualizar GX",1090,564,270,44,new Action(SelfUpdate),true,16,0,-1);
  // Triggers a fresh check against root. It is disabled while a check or scan is running.
  Button(checking?"Consultando…":"Buscar actualizaciones",266,649,520,53,(!checking&&!scanning)?new Action(()=>LoadRoot(root)):null,true,18,0,-1);
  Button(vodkaAuto?"VODKA · automático":"VODKA · avisar",805,649,281,53,(located&&!checking&&!scanning)?new Action(ChangeVodkaAuto):null,vodkaAuto,16,0,-1);
  Button(auto?"LarpCity · descargar":"LarpCity · avisar",1097,649,290,53,(located&&!checking&&!scanning)?new Action(ToggleAuto):null,auto,16,0,-1);
 }
 /// <summary>
 /// Shows the install root as the subtitle and adds per-engine folder, log, diagnostic and
 /// maintenance actions, each keyed by the engine's key.
 /// </summary>
 void Details(){Header("Detalles avanzados",root);Button("Localizar instalación",1098,57,285,43,(!scanning&&!checking)?new Action(Locate):null,false,16,0,-1);for(int i=0;i<3;i++){string k=keys[i];int y=160+i*126;Box(265,y,1120,114,tile,bg,colors[i],11,1);T(names[i]+"   /   "+cards[i]+"    ·    "+versions[i],287,y+10,1025,34,19,colors[i],true);Button("Carpeta",287,y+54,200,42,()=>Folder(k),false,16,0,-1);Button("Registro",499,y+54,200,42,()=>Log(k,false),false,16,0,-1);Button("Diagnóstico",711,y+54,200,42,()=>Diagnose(k),false,16,0,-1);Button(k=="VODKA"?"VODKA original":"Mantenimiento original",923,y+54,434,42,()=>Original(k),false,16,0,-1);}Button("Rutas de VODKA",265,553,353,46,()=>VodkaPaths(),false,16,0,-1);Button("Registro de shaders",637,553,353,46,()=>Log("VODKA",true),false,16,0,-1);Button("Volver a shaders",1009,553,376,46,()=>Go(2),true,16,4,-1);
  T("VSync independiente pendiente. La generación 2x requiere escalador, componentes compatibles y GPU adecuada.",267,625,1120,37,16,dim);
  T("El monitor sirve de referencia. Para habilitar Calidad y Generación elige un escalador con sus componentes.",267,665,1120,37,16,dim);}

 /// <summary>
 /// True only for exactly 64 hexadecimal characters. Null is treated as empty and fails.
 /// </summary>
 static bool IsSha(string value){return Regex.IsMatch(value??"","\\A[0-9a-fA-F]{64}\\z");}
 /// <summary>
 /// Accepts forms such as "1.2.3", "v1.2.3", "1.2.3-rc.4" and "-amd" variants, and ignores "-amd"
 /// for ordering. A missing rc number becomes int.MaxValue, so 1.2.3-rc.4 gives [1,2,3,4], which
 /// sorts before 1.2.3 at [1,2,3,MaxValue]. The eight-digit limit keeps int.Parse from overflowing.
 /// </summary>
 static bool VersionParts(string value,out int[] p){p=null;Match m=Regex.Match(value??"","\\Av?(\\d{1,8})\\.(\\d{1,8})\\.(\\d{1,8})(?:-amd)?(?:-rc\\.(\\d{1,8}))?(?:-amd)?\\z",RegexOptions.IgnoreCase);if(!m.Success)return false;p=new[]{int.Parse(m.Groups[1].Value),int.Parse(m.Groups[2].Value),int.Parse(m.Groups[3].Value),m.Groups[4].Success?int.Parse(m.Groups[4].Value):int.MaxValue};return true;}
 /// <summary>
 /// Compares the four parts one after another. It throws rather than guessing when either side does
 /// not parse.
 /// </summary>
 static int CompareVersions(string a,string b){int[] x,y;if(!VersionParts(a,out x)||!VersionParts(b,out y))throw new Exception("Formato de versión no reconocido. Comprueba las notas oficiales.");for(int i=0;i<4;i++){int c=x[i].CompareTo(y[i]);if(c!=0)return c;}return 0;}
 /// <summary>
 /// Requires an absolute https URI on port 443 with no user info and no fragment.
 /// </summary>
 static bool SafeUri(Uri u){return u!=null&&u.IsAbsoluteUri&&u.Scheme=="https"&&u.Port==443&&string.IsNullOrEmpty(u.UserInfo)&&string.IsNullOrEmpty(u.Fragment);}
 /// <summary>
 /// Accepts github.com only when the URL equals LateUrl exactly or its path starts with one of the
 /// two release-download prefixes. Any query string rejects it.
 /// </summary>
 static bool GitHubAssetUrl(string url){Uri u;if(Uri.TryCreate(url,UriKind.Absolute,out u)&&SafeUri(u)&&u.Host=="github.com"&&(url==LateUrl||u.AbsolutePath.StartsWith("/larpcity/larp/releases/download/",StringComparison.OrdinalIgnoreCase)||u.AbsolutePath.StartsWith("/skuza-oss/vodka/releases/download/",StringComparison.OrdinalIgnoreCase)))return string.IsNullOrEmpty(u.Query);return false;}
 /// <summary>
 /// Limits the launcher's own update to a query-free .exe path on its portal host. CR and LF in the
 /// raw string are rejected.
 /// </summary>
 static bool OwnAssetUrl(string url){Uri u;return Uri.TryCreate(url,UriKind.Absolute,out u)&&SafeUri(u)&&u.Host=="ixnomex.example"&&string.IsNullOrEmpty(u.Query)&&u.AbsolutePath.StartsWith("/",StringComparison.Ordinal)&&u.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)&&!url.Contains("\n")&&!url.Contains("\r");}
}
