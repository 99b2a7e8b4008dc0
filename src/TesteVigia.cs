using Microsoft.Win32;namespace CydaZo{public static class TesteVigia{public static int Rodar(string relatorio){var sb=new System.Text.StringBuilder();int falhas=0;System.Action<bool,string> Check=(b,t)=>{sb.AppendLine((b?"ok     ":"FALHA  ")+t);if(!b)falhas++;};
// Contexto de teste (nao grava no historico) + pastas descartaveis no LocalAppData do usuário.
string loc=System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),suf=System.DateTime.Now.ToString("HHmmss"),tmp=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"MagoVigiaTeste"+suf);
// Line count of the real history log is taken before anything runs, so the final check can prove
// the test context wrote nothing there.
string logReal=System.IO.Path.Combine(loc,"CydaZo","historico.log");int histAntes=System.IO.File.Exists(logReal)?System.IO.File.ReadAllLines(logReal,System.Text.Encoding.UTF8).Length:0;
var pastas=new System.Collections.Generic.List<string>();
// The uninstall key is created under HKCU; the time suffix keeps each run's key
// unique so a leftover from an earlier run cannot collide.
string chaveUninstall="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZzTesteVigReal"+suf;
// Each fake folder gets a 100 KB exe dated back by the given days; every folder is recorded in
// pastas so the finally block can remove it.
System.Func<string,int,string> Pasta=(nome,dias)=>{string pasta=System.IO.Path.Combine(loc,nome);System.IO.Directory.CreateDirectory(pasta);string e=System.IO.Path.Combine(pasta,"app.exe");System.IO.File.WriteAllBytes(e,new byte[102400]);System.IO.File.SetLastWriteTime(e,System.DateTime.Now.AddDays(-dias));pastas.Add(pasta);return pasta;};
// Keys carry the run suffix so two programs with the same letter from different runs never match.
System.Func<string,string,ProgramaInstalado> NovoPrograma=(nome,chave)=>new ProgramaInstalado{Nome=nome,Chave="HKCU\\ZzTeste\\"+chave+suf,Versao="1.0",Editor="ZzTesteEditor",ComandoDesinstalar="C:\\Windows\\System32\\cmd.exe /c exit"};
System.Func<System.Collections.Generic.List<ProgramaQueSaiu>,string,ProgramaQueSaiu> AcharPorNome=(l,nome)=>System.Linq.Enumerable.FirstOrDefault(l,x=>x.Programa.Nome==nome);
var ctx=new Contexto{SemHistorico=true};
try{
VigiaDesinstalacao.PastaDeTeste=System.IO.Path.Combine(tmp,"vigia");Quarentena.PastaDeTeste=System.IO.Path.Combine(tmp,"quarentena");VigiaDesinstalacao.ZerarParaTeste();
string nA="ZzTesteVigA"+suf,nB="ZzTesteVigB"+suf,nC="ZzTesteVigC"+suf,nD="ZzTesteVigD"+suf,nP="ZzTesteVigP"+suf,nR="ZzTesteVigR"+suf,nG="ZzTesteVigG"+suf;
// pOutro is old but tied to no program; it must never be offered and later serves as the forged
// entry.
string pA=Pasta(nA,90),pR=Pasta(nR,1);Pasta(nC,90);Pasta(nP,90);Pasta(nG,90);string pOutro=Pasta("ZzTesteVigOutro"+suf,90);
var A=NovoPrograma(nA,"A");var B=NovoPrograma(nB,"B");
// --- lista 1: A e R saem deixando pasta, C volta com nome novo (atualização), D sai sem pasta, P é protegido e G o Mago desinstalou
var C1=NovoPrograma(nC,"C1");var D=NovoPrograma(nD,"D");var prot=NovoPrograma(nP,"P");prot.Protegido=true;var R=NovoPrograma(nR,"R");var G=NovoPrograma(nG,"G");var C2=NovoPrograma(nC+" 1.1","C2");
var lista1=new System.Collections.Generic.List<ProgramaInstalado>{A,B,C1,D,prot,R,G};
var lista2=new System.Collections.Generic.List<ProgramaInstalado>{B,C2};
// --- Primeira passada: só grava a foto, sem aviso nenhum
var t0=System.DateTime.Now;var r1=VigiaDesinstalacao.Passo(()=>lista1,t0,90,true);
Check(r1.Count==0&&System.IO.File.Exists(System.IO.Path.Combine(tmp,"vigia","programas-vistos.txt")),"primeira vez: só guarda a foto da lista, sem aviso");
// --- Segunda passada: sumiram A, C1, D, P, R e G; G o Mago desinstalou
VigiaDesinstalacao.ZerarParaTeste();VigiaDesinstalacao.Ignorar(G);
// Times are passed explicitly (t0 plus seconds) so the 90 s waiting window is tested without
// sleeping.
var r2=VigiaDesinstalacao.Passo(()=>lista2,t0.AddSeconds(10),90,true);
// dentro da janela de espera, NADA é oferecido (atualizador que some e volta não conta como desinstalação)
var rEspera=VigiaDesinstalacao.Passo(()=>lista2,t0.AddSeconds(50),90,true);
Check(r2.Count==0&&rEspera.Count==0,"dentro dos 90 s de espera não avisa (atualizador some e volta)");
// At 100 s the 90 s window has passed, so exactly A and R should come back (r3.Count==2).
var r3=VigiaDesinstalacao.Passo(()=>lista2,t0.AddSeconds(100),90,true);
var achouA=AcharPorNome(r3,nA);var achouR=AcharPorNome(r3,nR);
Check(achouA!=null&&achouA.Sobras.Count==1&&string.Equals(achouA.Sobras[0].Caminho,pA,System.StringComparison.OrdinalIgnoreCase),"programa que saiu e deixou pasta: avisa com a pasta dele");
Check(achouR!=null&&achouR.Sobras.Count==1,"pasta mexida há 1 dia, ligada ao programa que saiu, também entra (a lista normal esconderia)");
Check(AcharPorNome(r3,nC)==null&&AcharPorNome(r3,nD)==null&&AcharPorNome(r3,nP)==null&&AcharPorNome(r3,nG)==null&&r3.Count==2,"não avisa: atualização (mesmo nome, versão nova), programa sem sobra, programa protegido e o que o próprio Mago desinstalou");
Check(!System.Linq.Enumerable.Any(r3,x=>System.Linq.Enumerable.Any(x.Sobras,s=>string.Equals(s.Caminho,pOutro,System.StringComparison.OrdinalIgnoreCase))),"pasta velha sem relação com o programa NÃO é oferecida");
Check(achouA!=null&&achouA.Sobras[0].Programa==nA&&VigiaDesinstalacao.Texto(achouA).Contains("quarentena")&&VigiaDesinstalacao.Titulo(achouA).Contains(nA),"o aviso cita o programa e a quarentena");
// --- UMA VEZ SÓ: nem na passada seguinte, nem depois de fechar e abrir o Mago
var r4=VigiaDesinstalacao.Passo(()=>lista2,t0.AddSeconds(130),90,true);VigiaDesinstalacao.ZerarParaTeste();
var r5=VigiaDesinstalacao.Passo(()=>lista2,t0.AddSeconds(300),90,true);
var r6=VigiaDesinstalacao.Passo(()=>lista2,t0.AddSeconds(500),90,true);
Check(r4.Count==0&&r5.Count==0&&r6.Count==0,"avisa uma vez só: nem na conferência seguinte, nem depois de reabrir o Mago");
// --- O programa achado NUNCA é apagado: vai para a quarentena, de onde volta
var item=achouR.Sobras[0];
// Moving without naming the departed program must be refused, since R's folder was touched one day
// ago.
var mR=Quarentena.Mover(item,ctx,null);
Check(!mR.Ok&&System.IO.Directory.Exists(pR),"sem dizer qual programa saiu, a quarentena recusa pasta recente (a trava normal continua valendo)");
// A hand-built package pairing A with an unrelated folder checks that Limpar revalidates the link
// instead of trusting the input.
var itemNoPacote=new ProgramaQueSaiu{Programa=A,Sobras=new System.Collections.Generic.List<Sobra>{new Sobra{Tipo="pasta",Caminho=pOutro,Nome="forjada",Confianca="alta"}}};
var rForjado=VigiaDesinstalacao.Limpar(itemNoPacote,ctx);
Check(rForjado.Movidas==0&&rForjado.Falhas.Count==1&&System.IO.Directory.Exists(pOutro),"Limpar recusa pasta que não é ligada ao programa, mesmo vinda no pacote");
var rMov=VigiaDesinstalacao.Limpar(achouR,ctx);
Check(rMov.Movidas==1&&!System.IO.Directory.Exists(pR)&&rMov.Ids.Count==1&&!string.IsNullOrEmpty(rMov.Ids[0])&&Quarentena.Itens().Count==1,"Limpar manda para a quarentena e devolve o código para desfazer");
int volta=VigiaDesinstalacao.Desfazer(rMov.Ids,ctx);
Check(volta==1&&System.IO.Directory.Exists(pR)&&System.IO.File.Exists(System.IO.Path.Combine(pR,"app.exe"))&&Quarentena.Itens().Count==0,"Desfazer devolve a pasta ao lugar");
// --- foto antiga não conta: o que sumiu com o Mago fechado há muito tempo não aparece
string visDir=System.IO.Path.Combine(tmp,"vigia"),visTxt=System.IO.Path.Combine(visDir,"programas-vistos.txt");
// Backdating the snapshot file by 30 days makes it stale, so programs missing relative to it must
// not be reported.
System.IO.File.SetLastWriteTime(visTxt,System.DateTime.Now.AddDays(-30));
VigiaDesinstalacao.ZerarParaTeste();
var velho1=VigiaDesinstalacao.Passo(()=>new System.Collections.Generic.List<ProgramaInstalado>{B},t0.AddSeconds(600),90,true);
var velho2=VigiaDesinstalacao.Passo(()=>new System.Collections.Generic.List<ProgramaInstalado>{B},t0.AddSeconds(900),90,true);
Check(velho1.Count==0&&velho2.Count==0,"foto de 30 dias atrás não vale: não acusa o que saiu com o Mago fechado há muito tempo");
// --- desligado, nada é oferecido nem guarda nada
VigiaDesinstalacao.ZerarParaTeste();
// Passes with the feature off must neither offer nor record, so turning it back on (o2) still
// finds nothing.
VigiaDesinstalacao.Passo(()=>new System.Collections.Generic.List<ProgramaInstalado>{A,B},t0.AddSeconds(1000),90,false);
var o1=VigiaDesinstalacao.Passo(()=>new System.Collections.Generic.List<ProgramaInstalado>{B},t0.AddSeconds(1010),90,false);
var o2=VigiaDesinstalacao.Passo(()=>new System.Collections.Generic.List<ProgramaInstalado>{B},t0.AddSeconds(1200),90,true);
Check(o1.Count==0&&o2.Count==0,"com o aviso desligado nada é oferecido, nem depois de ligar de novo");
// The switch is restored to on afterwards because it is a real setting and on is the default.
VigiaDesinstalacao.Ligar(false);bool desl=!VigiaDesinstalacao.Ligado();VigiaDesinstalacao.Ligar(true);
Check(desl&&VigiaDesinstalacao.Ligado(),"a chave liga e desliga o aviso (ligado por padrão)");
// limpa a foto de teste antes da passada REAL abaixo
try{System.IO.File.Delete(visTxt);}catch{}
// --- Registro de mentira DE VERDADE (HKCU): a lista normal acha e some com a chave
VigiaDesinstalacao.ZerarParaTeste();
// This folder is 60 days old, so age alone does not hide it, and its name matches the registry
// DisplayName.
string nR2="ZzTesteVigReal"+suf;string pR2=Pasta(nR2,60);
var k=Registry.CurrentUser.CreateSubKey(chaveUninstall);
try{k.SetValue("DisplayName",nR2);k.SetValue("DisplayVersion","1.0");k.SetValue("Publisher","ZzTesteEditor");k.SetValue("UninstallString","C:\\Windows\\System32\\cmd.exe /c exit");}finally{if(k!=null)k.Dispose();}
// registro real, Listar de verdade: a primeira passada só grava a foto
var rr1=VigiaDesinstalacao.Passo(Desinstalador.Listar,System.DateTime.Now,90,true);
Check(rr1.Count==0&&System.Linq.Enumerable.Any(Desinstalador.Listar(),x=>x.Nome==nR2),"registro real: o programa de mentira aparece na lista do Mago");
Registry.CurrentUser.DeleteSubKeyTree(chaveUninstall,false);
// a chave sumiu mas a pasta ficou: dentro da espera não avisa, depois avisa com a pasta
var rr2=VigiaDesinstalacao.Passo(Desinstalador.Listar,System.DateTime.Now.AddSeconds(20),90,true);
var rr3=VigiaDesinstalacao.Passo(Desinstalador.Listar,System.DateTime.Now.AddSeconds(200),90,true);
var achouReal=AcharPorNome(rr3,nR2);
Check(rr2.Count==0&&achouReal!=null&&achouReal.Sobras.Count==1&&string.Equals(achouReal.Sobras[0].Caminho,pR2,System.StringComparison.OrdinalIgnoreCase),"registro real: apagou a chave, esperou, e o vigia achou a pasta dele");
// Limpar is skipped when nothing was found so the check fails instead of throwing.
var rrMov=achouReal==null?null:VigiaDesinstalacao.Limpar(achouReal,ctx);
Check(rrMov!=null&&rrMov.Movidas==1&&!System.IO.Directory.Exists(pR2),"registro real: Limpar levou a pasta para a quarentena");
}catch(System.Exception e){Check(false,"exceção no teste: "+e);}finally{
// Every cleanup step has its own try so one failure does not stop the rest or mask the report.
try{Registry.CurrentUser.DeleteSubKeyTree(chaveUninstall,false);}catch{}
// Restoring everything from quarantine puts folders back so the next loop can delete them.
try{foreach(var it in Quarentena.Itens())Quarentena.Restaurar(it.Id,ctx);}catch{}
// Deletion is limited to folders whose name holds the test prefix, as a guard against removing
// real user data.
foreach(var d in pastas){try{if(System.IO.Directory.Exists(d)&&System.IO.Path.GetFileName(d).IndexOf("ZzTesteVig",System.StringComparison.OrdinalIgnoreCase)>=0)Quarentena.ApagarDoTeste(d);}catch{}}
try{if(tmp.IndexOf("MagoVigiaTeste",System.StringComparison.OrdinalIgnoreCase)>=0&&System.IO.Directory.Exists(tmp))System.IO.Directory.Delete(tmp,true);}catch{}
// Test paths are reset to null so later real use goes back to the normal folders.
VigiaDesinstalacao.PastaDeTeste=null;Quarentena.PastaDeTeste=null;VigiaDesinstalacao.ZerarParaTeste();
Check(System.Linq.Enumerable.All(pastas,d=>!System.IO.Directory.Exists(d))&&!System.IO.Directory.Exists(tmp)&&Registry.CurrentUser.OpenSubKey(chaveUninstall)==null,"limpeza: o teste não deixou pasta, quarentena nem chave de registro");
int histDepois=System.IO.File.Exists(logReal)?System.IO.File.ReadAllLines(logReal,System.Text.Encoding.UTF8).Length:0;
Check(histAntes==histDepois,"o histórico REAL do senhor não ganhou nenhuma linha do teste ("+histAntes+" e "+histDepois+")");
}sb.AppendLine();sb.AppendLine(falhas==0?"TUDO CERTO":falhas+" FALHA(S)");
// The report is written as UTF-8 with BOM; the return value is 0 when all checks pass and 1
// otherwise.
System.IO.File.WriteAllText(relatorio,sb.ToString(),new System.Text.UTF8Encoding(true));return falhas==0?0:1;}}}
