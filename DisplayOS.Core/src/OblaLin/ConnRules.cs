using DisplayOS.Core;
using DisplayOS.Core.Telas;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLin{
public static class ConnRules{
/// <summary>O lado maior conta como largura e o menor como altura: propriedades do
/// monitor, que por sua vez varia pela adaptação de vídeo do aparelho USB.</summary>
public static (int W,int H) Landscape(int w,int h)=>(Math.Max(w,h),Math.Min(w,h));

/// <summary>Assinatura das telas ligadas de verdade, pelo monitor: o GDI rebatiza
/// DISPLAY2 quantas vezes o aparelho reconectar.</summary>
public static (string Ids,string Nomes) Signature(IEnumerable<MonitorInfo> monitors){
// One entry per Id, sorted ordinally, so the same set of screens always yields the same signature
// whatever the enumeration order.
var names=monitors
.GroupBy(m=>m.Id)
.Select(g=>g.First())
.OrderBy(m=>m.Id,StringComparer.Ordinal)
.ToList();
return(string.Join("|",names.Select(m=>m.Id)),
string.Join(" + ",names.Select(m=>m.Name)));
}

/// <summary>True quando duas telas têm o mesmo nome do GDI, isto é, estão
/// duplicadas e mostram a mesma imagem.</summary>
public static bool HasDuplicates(IEnumerable<MonitorInfo> monitors)
=>monitors.GroupBy(m=>m.GdiName,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()>1);

/// <summary>
/// Issues come out in a fixed order: duplicates first, then resolution or refresh and output limits
/// per screen, then scaling. With no scales given, the scaling check is skipped.
/// </summary>
public static List<ConnIssue> Detect(IReadOnlyList<MonitorInfo> mons,IReadOnlyDictionary<string,double>? scaleById=null){
var out_=new List<ConnIssue>();
// Mirrored screens share a GDI name; each group yields one issue, keyed by its first monitor's Id.
foreach(var dup in mons.GroupBy(m=>m.GdiName,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()>1)){
var nomes=string.Join(" e ",dup.Select(m=>m.Name));
out_.Add(new ConnIssue("duplicadas",dup.First().Id,nomes,
"Telas duplicadas",
nomes+" estão mostrando a mesma imagem. Com as telas estendidas, cada uma fica independente e o mouse passa de uma para a outra.",true));
}
// 1) O monitor aceita um modo maior ou mais rápido do que o atual: dá para
//    subir no Windows, sem mexer no aparelho.
foreach(var m in mons.GroupBy(x=>x.GdiName,StringComparer.OrdinalIgnoreCase).Select(g=>g.First())){
var usb=m.Connection==ConnectionType.UsbDisplayLink;
// Current mode and native mode are both turned landscape, so a rotated screen still compares equal
// to its best mode.
var(mw,mh)=Landscape(m.Width,m.Height);
var best=ModeCatalog.BestMode(m);
var native=m.Edid?.Native;
if(native!=null){var(nw,nh)=Landscape(native.Width,native.Height);native=native with{Width=nw,Height=nh};}
// Compares pixel area as long, because width times height can overflow int for large modes.
if(best!=null&&(long)best.Width*best.Height>(long)mw*mh){
// Without a native mode, or when the best mode matches it, the flag is true; otherwise the text
// adds the virtual-resolution warning.
var natOk=native==null||(native.Width==best.Width&&native.Height==best.Height);
out_.Add(new ConnIssue("resolucao",m.Id,m.Name,"Resolução abaixo da real",
m.Name+" está em "+mw+" × "+mh+", mas aceita "+best.Width+" × "+best.Height+". Por isso tudo aparece maior e menos nítido nela."
+(natOk?"":" (Esse modo maior pode ser uma resolução virtual da placa de vídeo; confira em Monitores.)"),natOk));
}else if(best!=null&&best.Width==mw&&best.Height==mh&&best.Hz>Math.Round(m.Hz)+1){
// Reached only when the resolution already equals the best one. The "+1" ignores near rates: at 60
// Hz, a best of 61 is not reported but 75 is.
out_.Add(new ConnIssue("frequencia",m.Id,m.Name,"Frequência abaixo do possível",
m.Name+" está a "+Math.Round(m.Hz)+" Hz e aceita "+best.Hz+" Hz nesta ligação.",true));
}
// 2) O monitor aceita mais do que a saída dele. Aqui o Windows não tem o que fazer:
//    é saída ou aparelho, e às vezes o problema leva um cabo.
if(native!=null&&best!=null&&(long)native.Width*native.Height>(long)best.Width*best.Height){
// This is checked apart from step 1, so one screen can get both a resolution issue and a limit
// issue.
var aviso=usb
?"Ela está num adaptador USB, que não chega à resolução real do monitor. Ligue este monitor direto numa saída de vídeo do computador (HDMI, DisplayPort ou USB-C com vídeo)."
:"A saída onde ela está ligada não chega à resolução real do monitor. Se dois monitores estão no mesmo aparelho USB-C, eles dividem uma única saída de vídeo e o segundo fica com o que sobra: baixe os Hz do outro monitor desse aparelho, ou ligue este numa saída só dele. Também vale trocar o cabo.";
out_.Add(new ConnIssue("limite",m.Id,m.Name,"Saída não aguenta a resolução do monitor",
m.Name+" é "+native.Width+" × "+native.Height+", mas a ligação de agora só deixa até "+best.Width+" × "+best.Height+". "+aviso,false));
}
}
// 3) Monitores iguais com escalas diferentes: cada um respeita o próprio DPI, então
//    do nada um parece maior que o outro. Chave nome+tamanho: ignora posição.
if(scaleById!=null)
foreach(var g in mons.Where(m=>scaleById.ContainsKey(m.Id))
   .GroupBy(m=>m.Name+"|"+Landscape(m.Width,m.Height))){
// Drops repeats of the same Id, so one monitor listed twice does not count as a pair.
var iguais=g.GroupBy(m=>m.Id).Select(x=>x.First()).ToList();
if(iguais.Count<2)continue;
// Rounding to two places keeps 1.2499 and 1.25 from counting as different scales.
if(iguais.Select(m=>Math.Round(scaleById[m.Id],2)).Distinct().Count()>1)
out_.Add(new ConnIssue("escala",iguais[0].Id,iguais[0].Name,"Monitores iguais com tamanho de letra diferente",
$"Os monitores {iguais[0].Name} estão com escala diferente ({string.Join(" e ",iguais.Select(m=>Math.Round(scaleById[m.Id]*100)+"%"))}). Para igualar: botão direito na área de trabalho › Configurações de vídeo › clique na tela › Escala.",false));
}
return out_;
}


/// <summary>Aplica a resolução recomendada dos monitores pedidos por cima da disposição.
/// Largura e altura trocam junto com a rotação.</summary>
public static (List<MonitorPlacement> Layout, List<string> Applied) PlanModes(IReadOnlyList<MonitorPlacement> snapshot,
IReadOnlyList<MonitorInfo> mons, IEnumerable<string> monitorIds){
var want=new HashSet<string>(monitorIds);
// Works on copies, so the snapshot is never changed.
var list=snapshot.Select(Copy).ToList();
var applied=new List<string>();
foreach(var w in list){
var m=mons.FirstOrDefault(x=>x.Id==w.MonitorId);
if(m==null||!want.Contains(m.Id))continue;
var best=ModeCatalog.BestMode(m);
if(best==null)continue;
// At 90 or 270 the best mode is stored swapped: 2560 × 1440 becomes 1440 × 2560.
bool rotated=w.Rotation==90||w.Rotation==270;
w.Width=rotated?best.Height:best.Width;
w.Height=rotated?best.Width:best.Height;
w.Hz=best.Hz;
applied.Add(m.Name+": "+best.Width+" × "+best.Height+" a "+best.Hz+" Hz");
}
// Com a resolução nova as telas podem se sobrepor; se estavam lado a lado,
// a disposição é refeita.
if(applied.Count>0&&SideBySide(list))
list=DisplayLayout.Normalize(list);
return(list,applied);
}

/// <summary>True quando cada uma das telas ocupa o seu trecho na horizontal, isto é,
/// nenhuma empilha em cima da outra. Sobrepor sem querer agora pode sumir a tela
/// embaixo do mouse, então o desenho na vertical só pode estar no que a pessoa fez
/// de propósito, nunca no que sobrou de uma mudança de resolução.</summary>
public static bool SideBySide(IReadOnlyList<MonitorPlacement> list)
=>list.All(a=>list.All(b=>a==b||a.Y<b.Y+Math.Max(b.Height,1)&&b.Y<a.Y+Math.Max(a.Height,1)));

/// <summary>Decide o layout a aplicar: a ordem esquerda→direita dos monitores numa
/// faixa e os que giram para ficar em pé. Separado do Windows para ser conferido
/// sem ele.</summary>
public static (List<MonitorPlacement> Layout,List<string> Applied) PlanLayout(IReadOnlyList<MonitorPlacement> snapshot,
IReadOnlyList<MonitorInfo> mons,IList<string> orderGdi,ISet<string> standingGdi,ISet<string> askedGdi){
var list=snapshot.Select(Copy).ToList();
var applied=new List<string>();
foreach(var w in list){
var m=mons.FirstOrDefault(x=>x.Id==w.MonitorId);
if(m==null||!askedGdi.Contains(m.GdiName))continue;
var want=standingGdi.Contains(m.GdiName);
bool rotated=w.Rotation==90||w.Rotation==270;
// Already in the wanted orientation; a screen at 180 stays at 180 when lying down is asked.
if(want==rotated)continue;
w.Rotation=want?90:0;
(w.Width,w.Height)=(w.Height,w.Width);
applied.Add(m.Name+(want?": em pé":": deitada"));
}
// Screens missing from orderGdi sort after all listed ones, then by their current X.
var lido=list.OrderBy(w=>{
var m=mons.FirstOrDefault(x=>x.Id==w.MonitorId);var i=m==null?-1:orderGdi.IndexOf(m.GdiName);return i>=0?i:orderGdi.Count;
}).ThenBy(w=>w.X).ToList();
// Only the order matters here; the 100000 step keeps screens narrower than that from overlapping
// on one row.
for(int i=0;i<lido.Count;i++){lido[i].X=i*100000;lido[i].Y=0;}
var layout=DisplayLayout.Normalize(lido);
// A GDI name with no matching monitor is shown as is.
applied.Add("Ordem: "+string.Join(" · ",orderGdi.Select(g=>mons.FirstOrDefault(m=>m.GdiName==g)?.Name??g)));
return(layout,applied);
}

/// <summary>Onde pôr uma janela levada para outra tela. Retângulos em coordenadas
/// virtuais: rc é o da janela por fora (com as sombras invisíveis do Windows 10/11)
/// e vis, a parte visível dela; fromWork e toWork são as áreas úteis de origem e
/// destino; k é a escala do tamanho da janela.</summary>
public static Box PlaceWindow(Box rc,Box vis,Box fromWork,Box toWork,string mode,double k){
// The invisible border on each side, never negative.
var ovL=Math.Max(0,vis.Left-rc.Left);
var ovT=Math.Max(0,vis.Top-rc.Top);
var ovR=Math.Max(0,rc.Right-vis.Right);
var ovB=Math.Max(0,rc.Bottom-vis.Bottom);
var to=toWork;
int W=to.Width,H=to.Height;
if(mode is "esquerda"or"direita"){
// Integer halves: with W = 1919, left covers 0..959 and right 959..1919.
var(areaL,areaR)=mode=="esquerda"?(0,W/2):(W/2,W);
// Widened by the borders, so the visible part exactly fills the half.
return new Box(to.Left+areaL-ovL,to.Top-ovT,to.Left+areaR+ovR,to.Bottom+ovB);
}
// Size is kept between 1 and the target area. This keeps the Clamp below from getting a minimum
// above its maximum.
int w=Math.Max(1,Math.Min((int)Math.Round(rc.Width*k),W));
int h=Math.Max(1,Math.Min((int)Math.Round(rc.Height*k),H));
var fr=fromWork;
// Window centre as a fraction of the source area. Max(1) avoids dividing by zero on an empty area.
double fx=Math.Clamp((((double)rc.Left+rc.Right)/2-fr.Left)/Math.Max(1,fr.Width),0,1);
double fy=Math.Clamp((((double)rc.Top+rc.Bottom)/2-fr.Top)/Math.Max(1,fr.Height),0,1);
// Example: fx = 0.5, W = 1920, w = 800 gives x = to.Left + 560.
int x=Math.Clamp((int)Math.Round(to.Left+fx*W-w/2.0),to.Left,to.Right-w);
int y=Math.Clamp((int)Math.Round(to.Top+fy*H-h/2.0),to.Top,to.Bottom-h);
return new Box(x,y,x+w,y+h);
}

/// <summary>A regra de janela deste processo, ou null.</summary>
public static WindowRule? RuleFor(IEnumerable<WindowRule>? rules,string process)
=>rules==null?null:rules.FirstOrDefault(r=>string.Equals(r.Process,process,StringComparison.OrdinalIgnoreCase));

public static readonly string[]WindowModes={"manter","cheia","esquerda","direita"};

/// <summary>O modo que vale para a janela: a de tamanho fixo (caixa de diálogo)
/// fica sempre em "manter", e um modo desconhecido também.</summary>
public static string EffectiveMode(string mode,bool sizable)
=>!sizable?"manter":(Array.IndexOf( WindowModes,mode)>=0?mode:"manter");

/// <summary>
/// A MonitorPlacement property not listed here is lost in every plan.
/// </summary>
static MonitorPlacement Copy(MonitorPlacement x)=>new(){MonitorId=x.MonitorId,Name=x.Name,X=x.X,Y=x.Y,Width=x.Width,Height=x.Height,Hz=x.Hz,Rotation=x.Rotation,Primary=x.Primary};
}

public sealed class WindowRule{
public string Process{get;set;}="";
public string MonitorId{get;set;}="";
public string MonitorName{get;set;}="";
public string Mode{get;set;}="manter";
}

/// <summary>O retângulo de uma janela.</summary>
public readonly record struct Box(int Left,int Top,int Right,int Bottom){
public int Width=>Right-Left;
public int Height=>Bottom-Top;
}
}
