/*
 * Reads and sets GPU fan coolers through the NVAPI driver library. Abrir must run first: it looks
 * up driver functions by numeric id, keeps the first GPU handle and stores the delegates in
 * fields. The other methods return -1, an empty list or false when the delegate they need is null.
 * Each driver call gets a zeroed unmanaged buffer stamped with its size and struct version, and
 * fields are read at fixed byte offsets before the buffer is freed. Ler joins status and control
 * entries by cooler Id, Mudar edits the control block or falls back to a per-cooler level call,
 * and AutomaticoEmTodas chains the two.
 */
using System;using System.Collections.Generic;using System.Runtime.InteropServices;using System.Text;namespace CydaZo{public class VentoinhaItem{public uint Id;public uint Rpm;public uint Min;public uint Max;public uint Nivel;public bool Manual;}
// Controle de ventoinha de placa NVIDIA pela NVAPI (nvapi64.dll): as funcoes sao pegas pelo id em nvapi_QueryInterface.
public class VentoinhaNvidia : IDriverVentoinha{
public string Nome{get{return nome;}}public string Erro{get{return erro;}}string nome="";string erro="";
[DllImport("nvapi64.dll",EntryPoint="nvapi_QueryInterface",CallingConvention=CallingConvention.Cdecl)]static extern IntPtr QueryInterface(uint id);
// delegates
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int FnSemArg();
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int FnEnum([Out]IntPtr[] placas,out int quantas);
[UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Ansi)]delegate int FnNome(IntPtr gpu,StringBuilder nome);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int FnBuffer(IntPtr gpu,IntPtr buffer);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int FnIndiceBuffer(IntPtr gpu,int indice,IntPtr buffer);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int FnSaidaInt(IntPtr gpu,out int valor);
FnBuffer getStatus;FnBuffer getControle;FnBuffer setControle;FnIndiceBuffer getCoolers;FnIndiceBuffer setNiveis;FnIndiceBuffer getTermica;FnSaidaInt getTach;IntPtr gpu;
/// <summary>
/// A zero pointer yields null instead of an exception, so a driver that lacks one function still
/// opens, and only the methods needing that delegate give up.
/// </summary>
static T Fn<T>(uint id) where T:class{var p=QueryInterface(id);return p==IntPtr.Zero?null:(T)(object)Marshal.GetDelegateForFunctionPointer(p,typeof(T));}
public bool Abrir(){try{
// Only the 64-bit library is imported, so a 32-bit process stops here.
if(IntPtr.Size!=8){erro="32bits";return false;}
var init=Fn<FnSemArg>(0x0150E828);if(init==null){erro="driver sem NVAPI";return false;}
int rc=init();if(rc!=0){erro="NvAPI_Initialize "+rc;return false;}
// Up to 64 handles are received, but only the first one is kept, so every later call targets a
// single card.
var enumHandles=Fn<FnEnum>(0xE5AC921F);var placas=new IntPtr[64];int n;rc=enumHandles(placas,out n);
if(rc!=0||n<1){erro="nenhuma placa NVIDIA ("+rc+")";return false;}
gpu=placas[0];
var nomear=Fn<FnNome>(0xCEEE8E9F);if(nomear!=null){var b=new StringBuilder(64);if(nomear(gpu,b)==0)nome=b.ToString();}
getStatus=Fn<FnBuffer>(0x35B5AED8);getControle=Fn<FnBuffer>(0x8134DBDF);setControle=Fn<FnBuffer>(0xA58971A5);
getCoolers=Fn<FnIndiceBuffer>(0xDA141340);setNiveis=Fn<FnIndiceBuffer>(0x891FA0AE);getTermica=Fn<FnIndiceBuffer>(0xE3640A56);
getTach=Fn<FnSaidaInt>(0x5F608315);
return true;
}catch(DllNotFoundException){erro="sem nvapi64.dll (placa nao e NVIDIA)";return false;}catch(Exception e){erro=e.GetType().Name+": "+e.Message;return false;}}
// campo de versao da struct: tamanho(bits 0-15)+versao(bits16-23), alocado zerado
static IntPtr Novo(int tam,int versao){var p=Marshal.AllocHGlobal(tam);for(int i=0;i<tam;i++)Marshal.WriteByte(p,i,0);Marshal.WriteInt32(p,0,tam|(versao<<16));return p;}
// Le o status (RPM e nivel) e o controle de cada cooler (politica automatica ou manual).
public List<VentoinhaItem> Ler(out int codStatus,out int codControle){
const int PoliticaAuto=32;
var lista=new List<VentoinhaItem>();codStatus=codControle=-999;
if(getStatus==null)return lista;
const int TamStatus=1704,IniStatus=40,TamItemStatus=0x34;
// The header word becomes 1704|(1<<16) = 67240; the finally block frees the buffer even if the
// driver call throws.
IntPtr b=Novo(TamStatus,1);
try{
codStatus=getStatus(gpu,b);
if(codStatus==0){
  // The count is capped at 32, so the last entry ends at 40+32*52 = 1704, exactly the buffer size.
  int n=Math.Min(PoliticaAuto,Marshal.ReadInt32(b,4));
  for(int i=0;i<n;i++){int o=IniStatus+i*TamItemStatus;
   lista.Add(new VentoinhaItem{Id=(uint)Marshal.ReadInt32(b,o),Rpm=(uint)Marshal.ReadInt32(b,o+4),Min=(uint)Marshal.ReadInt32(b,o+8),Max=(uint)Marshal.ReadInt32(b,o+12),Nivel=(uint)Marshal.ReadInt32(b,o+16)});}
}
}finally{Marshal.FreeHGlobal(b);}
// Control data only sets Manual on coolers already found by the status read, so with no status
// entries there is nothing to update.
if(getControle==null||lista.Count==0)return lista;
const int TamControle=1452,IniControle=44,TamItemControle=44;
b=Novo(TamControle,1);
try{
codControle=getControle(gpu,b);
if(codControle==0){
  // The same cap keeps reads inside 44+32*44 = 1452 bytes.
  int n=Math.Min(PoliticaAuto,Marshal.ReadInt32(b,8));
  for(int k=0;k<n;k++){int o=IniControle+k*TamItemControle;uint id=(uint)Marshal.ReadInt32(b,o);
   // Control entries whose Id is not in the status list are ignored.
   var item=lista.Find(x=>x.Id==id);if(item!=null){item.Manual=Marshal.ReadInt32(b,o+8)==1;}}
}
}finally{Marshal.FreeHGlobal(b);}
return lista;}
// leitura no formato antigo (versao 2 da struct): so mostra os coolers, nao mexe em nada.
public string LerLegado(){
if(getCoolers==null)return "funcao ausente";
// 8+20*48 = 968 bytes, version 2, with room for at most 20 entries.
int tam=8+20*48;IntPtr b=Novo(tam,2);
try{int rc=getCoolers(gpu,7,b);if(rc!=0)return "codigo "+rc;
int n=Math.Min(20,Marshal.ReadInt32(b,4));var sb=new StringBuilder(n+" cooler(s)");
// L(x) reads the x-th 32-bit word of entry k.
for(int k=0;k<n;k++){int o=8+k*48;Func<int,int> L=x=>Marshal.ReadInt32(b,o+4*x);
 sb.AppendFormat(" | #{0}: nivel {1} (min {2} max {3}), politica atual {4} padrao {5}, ativo {6}",k,L(6),L(4),L(5),L(8),L(7),L(11));}
return sb.ToString();}finally{Marshal.FreeHGlobal(b);}}
public int Rotacao(){int r;if(getTach==null)return -1;int rc=getTach(gpu,out r);return rc==0?r:-1;}
public int Temperatura(){
if(getTermica==null)return -1;
// Version 2 is tried before version 1, and the first answer with a positive count at offset 4
// wins.
for(int v=2;v>=1;v--){IntPtr b=Novo(68,v);try{
 if(getTermica(gpu,15,b)==0&&Marshal.ReadInt32(b,4)>0)return Marshal.ReadInt32(b,20);
}finally{Marshal.FreeHGlobal(b);}}return -1;}
// manual=true + nivel (0 a 100) ou manual=false (automatico). Tenta o caminho novo do driver e cai no legado.
public bool Mudar(uint id,bool manual,int nivel,out string como){
como="";
if(getControle!=null&&setControle!=null){
 IntPtr b=Novo(1452,1);
 // The current control block is read first, so the other coolers' settings are sent back
 // unchanged.
 try{int rc=getControle(gpu,b);
 if(rc==0){int n=Math.Min(32,Marshal.ReadInt32(b,8));bool achou=false;
  for(int k=0;k<n;k++){int o=44+k*44;if((uint)Marshal.ReadInt32(b,o)==id){Marshal.WriteInt32(b,o+4,manual?nivel:0);Marshal.WriteInt32(b,o+8,manual?1:0);achou=true;}}
  // On failure the return code stays in como and execution continues to the per-cooler path.
  if(achou){rc=setControle(gpu,b);como="ClientFanCoolersSetControl="+rc;if(rc==0)return true;}else como="cooler "+id+" nao achado";
 }else como="ClientFanCoolersGetControl="+rc;
 }finally{Marshal.FreeHGlobal(b);}
}
if(setNiveis!=null){
 IntPtr b=Novo(164,1);
 // Level goes at offset 4 and mode at offset 8, where manual writes 1 and automatic writes 32.
 try{Marshal.WriteInt32(b,4,manual?nivel:0);Marshal.WriteInt32(b,8,manual?1:32);
  int rc=setNiveis(gpu,(int)id,b);como+= (como.Length>0?", ":"")+"SetCoolerLevels="+rc;return rc==0;
 }finally{Marshal.FreeHGlobal(b);}
}
return false;}
// Devolve cada ventoinha ao controle automatico do driver.
public void AutomaticoEmTodas(){
int s,ctl;var lista=Ler(out s,out ctl);string como;
// Each cooler is tried separately and errors are swallowed, so one failure does not stop the rest;
// Mudar's result is ignored.
foreach(var c in lista){try{Mudar(c.Id,false,0,out como);}catch{}}}
}}
