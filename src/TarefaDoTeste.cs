using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace CydaZo
{
    // Desfazer o teste no dia em que ele termina, mesmo com o Mago fechado: o Mago escreve
    // um .ps1 na pasta de dados com as mudanças do backup e cria uma tarefa do Windows que
    // roda um minuto depois do vencimento (e ao entrar no Windows). O script confere o
    // prazo e a licença paga, desfaz (pelo Mago, ou sozinho) e avisa o painel.
    public static class TarefaDoTeste
    {
        private const string N = "tA0Ygrx1zlzTKYrWge4B_mei3b16r3K3NHhnl4dMvwaMGtgcwI4LJ9ag7Oh4NlY4MkT7ZRp6r8kujkP7qjdn4vlg7nYVJVzOpwav_UJqGhAZ69hd9tjBZ9eYGEXuFTpNR50c-ZQvs8ooo27LfEOwhUL3yy0axdAbyuBP2CIXw4o5QYt9TSNmT4Oe19GZieYt1UgJ9Xjx92MATePKN0RXJ81okbfiOkyt1KCKmbkk9E_eKaj-0sb4YXG5zVTY4hHQb9HIVuvJVFuxMDgPw0NQl_epqjLYrAltclyG3WT3ehOgWifIahJ935YHFkmrC77XU3GHZo1Iyxhsgo8iIXlkQQ";

        public static string Nome
        {
            // Built from the startup entry name, so it changes if that name changes; the script
            // and Cancelar use the same value to delete the task.
            get { return InicioAutomatico.Nome + " desfazer teste"; }
        }

        public static string Script
        {
            get { return Path.Combine(Sistema.PastaAntiga, "teste-desfazer.ps1"); }
        }

        // aspas simples duplicadas, pra texto entre aspas simples no PowerShell
        private static string Ps(string s)
        {
            // Null becomes an empty string; doubling each single quote keeps the value inside a
            // PowerShell single-quoted literal.
            return (s ?? "").Replace("'", "''");
        }

        private static string CaminhoPs(string reg)
        {
            // Only these four abbreviations are expanded; other root names pass through unchanged
            // after the "Registry::" prefix.
            string r = reg.Replace("HKLM\\", "HKEY_LOCAL_MACHINE\\")
                          .Replace("HKCU\\", "HKEY_CURRENT_USER\\")
                          .Replace("HKCR\\", "HKEY_CLASSES_ROOT\\")
                          .Replace("HKU\\", "HKEY_USERS\\");
            return "Registry::" + r;
        }

        // Uma mudança do backup virada em linha de PowerShell pra desfazer, sem pedir nada
        // do Mago: o registro usa o provider do PowerShell; o valor sem cópia (A) é apagado;
        // serviço volta o modo guardado (4 desab., 3 manual, 2 auto, e o automático atrasado
        // como auto + atraso, 1 sistema, outros como boot).
        public static string LinhaDeVolta(string chave, string foto)
        {
            // Entries are "REG|path|name" or "SVC|service"; anything else yields an empty line,
            // which MontarScript skips.
            string[] p = chave.Split('|');
            if (p[0] == "REG" && p.Length >= 3)
            {
                string cam = Ps(CaminhoPs(p[1]));
                string nome = Ps(p[2]);
                // o valor guardado pode ter caracteres que num texto de .ps1 quebram o
                // script (aspas, sifrão, crase, acento): vai em base64 e volta por ele
                string[] m = foto.Split(new char[] { '|' }, 3);
                // "A" marks a value that did not exist before the change, so undoing means
                // deleting it.
                if (m[0] == "A")
                {
                    return "Remove-ItemProperty -LiteralPath '" + cam + "' -Name '" + nome + "' -ErrorAction SilentlyContinue";
                }
                if (m.Length < 3) { return ""; }
                string val;
                string tipo = m[1];
                switch (tipo)
                {
                    // Numeric types are inserted into the script as written; no quoting is applied
                    // to them.
                    case "DWord": case "QWord": val = m[2]; break;
                    // o Binary vem em hexadecimal: cada par vira um byte
                    case "Binary": val = "([byte[]](-split ('" + m[2] + "' -replace '..', '0x$& ')))"; break;
                    // The null character separates the entries of the decoded multi-string.
                    case "MultiString": val = "([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + m[2] + "')) -split [char]0)"; break;
                    default:
                        val = "([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + m[2] + "')))";
                        // Every other type is written as String, except ExpandString, which keeps
                        // its type.
                        tipo = tipo == "ExpandString" ? "ExpandString" : "String";
                        break;
                }
                return "if (-not (Test-Path -LiteralPath '" + cam + "')) { New-Item -Path '" + cam +
                    "' -Force | Out-Null }; New-ItemProperty -LiteralPath '" + cam + "' -Name '" + nome +
                    "' -PropertyType " + tipo + " -Value " + val + " -Force | Out-Null";
            }
            if (p[0] == "SVC" && p.Length >= 2)
            {
                string[] m = foto.Split(new char[] { '|' });
                int modo;
                if (!int.TryParse(m[0], out modo)) { return ""; }
                string modoSc = ModoSc(modo, m.Length > 1 && m[1] == "1");
                return "sc.exe config '" + Ps(p[1]) + "' start= " + modoSc + " | Out-Null" +
                    (modo == 2 ? "; sc.exe start '" + Ps(p[1]) + "' | Out-Null" : "");
            }
            return "";
        }

        // Stored modes: 4 disabled, 3 demand, 2 auto (delayed-auto when the second field
        // is "1"), 1 system, and any other number as boot.
        internal static string ModoSc(int modo, bool atraso)
        {
            return modo == 4 ? "disabled" : modo == 3 ? "demand" : modo == 2
                ? (atraso ? "delayed-auto" : "auto") : modo == 1 ? "system" : "boot";
        }

        // O .ps1 inteiro que a tarefa roda: sai se o teste já foi desfeito ou se há chave
        // paga válida no licenca.txt assinado; antes do prazo não faz nada; depois dele
        // chama o Mago pra desfazer e, sem o Mago, devolve o registro e os serviços por
        // conta própria, grava a marca, avisa o painel e apaga a si mesmo e a tarefa.
        // Com -Modo conferir só escreve a decisão.
        public static string MontarScript(string chave, DateTime expiraUtc, string pastaDados, string exeMago,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> mudancas,
            string url = null, string impressao = null)
        {
            // Falls back to a fixed address when the licensing URL cannot be read, so the script
            // can still be built.
            if (url == null) { try { url = Licenciamento.Url(); } catch { url = "https://licencas.example/api/painel"; } }
            if (impressao == null) { try { impressao = ImpressaoPC.Gerar(); } catch { impressao = ""; } }

            StringBuilder s = new StringBuilder();
            // Line breaks in the key are replaced so the key cannot end the comment line and start
            // a new script line.
            s.AppendLine("# Mago Booster: desfaz as otimizações do teste grátis (chave " + (chave ?? "").Replace("\r", " ").Replace("\n", " ") + ") quando ele vence, mesmo sem o Mago.");
            s.AppendLine("# Não desfaz nada de quem tem chave paga válida. Criado pelo Mago Booster; apaga a si mesmo depois de rodar.");
            s.AppendLine("param([string]$Modo = '')");
            s.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
            s.AppendLine("$chave = '" + Ps(chave) + "'");
            // Round-trip format plus RoundtripKind keeps the expiry in UTC when PowerShell parses
            // it back.
            s.AppendLine("$expira = [datetime]::Parse('" + expiraUtc.ToString("o") + "', $null, 'RoundtripKind')");
            s.AppendLine("$pasta = '" + Ps(pastaDados) + "'");
            s.AppendLine("$mago = '" + Ps(exeMago) + "'");
            s.AppendLine("$url = '" + Ps(url) + "'");
            s.AppendLine("$impressao = '" + Ps(impressao) + "'");
            s.AppendLine("$marca = Join-Path $pasta 'teste-desfeito.txt'");
            // In check mode ("conferir") the script only exits; otherwise it removes its own task
            // and file before exiting.
            s.AppendLine("function Sair { if ($Modo -ne 'conferir') { schtasks.exe /delete /tn '" + Ps(Nome) + "' /f 2>$null | Out-Null; Remove-Item -LiteralPath $PSCommandPath -Force }; exit }");
            // Check mode prints the decision and stops before any change is made.
            s.AppendLine("function Decidir([string]$d) { if ($Modo -eq 'conferir') { Write-Output $d; exit } }");
            // já desfeito pra essa chave: não desfaz de novo
            s.AppendLine("if ((Test-Path $marca) -and ((Get-Content $marca -Raw) -like ($chave + '|*'))) { Decidir 'JA_DESFEITO'; Sair }");
            // chave paga válida, conferida sem internet pela licença assinada guardada no disco
            s.AppendLine("function B64Url([string]$s) { $s = $s.Replace('-', '+').Replace('_', '/'); while ($s.Length % 4) { $s += '=' }; [Convert]::FromBase64String($s) }");
            // The public key is embedded, so the offline licence check works without the program
            // or a network connection.
            s.AppendLine("function Assinada([string]$dados, [string]$ass) { try { $p = New-Object Security.Cryptography.RSAParameters; $p.Modulus = B64Url '" + N + "'; $p.Exponent = B64Url 'AQAB';");
            s.AppendLine("  $r = New-Object Security.Cryptography.RSACryptoServiceProvider; $r.ImportParameters($p); $r.VerifyData([Text.Encoding]::UTF8.GetBytes($dados), 'SHA256', [Convert]::FromBase64String($ass)) } catch { $false } }");
            s.AppendLine("$lic = Join-Path $pasta 'licenca.txt'");
            // o licenca.txt pode vir com BOM: sem tirá-lo, o primeiro nome não bate
            s.AppendLine("if (Test-Path $lic) { $l = @{}; foreach ($x in Get-Content $lic -Encoding UTF8) { $i = $x.IndexOf('='); if ($i -gt 0) { $l[$x.Substring(0, $i).TrimStart([char]0xFEFF)] = $x.Substring($i + 1) } }");
            s.AppendLine("  try { $dados = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($l['dados'])) } catch { $dados = '' }");
            s.AppendLine("  if ($dados -and (Assinada $dados $l['assinatura'])) { $d = $dados | ConvertFrom-Json");
            // Only a signed, non-trial, successful licence for a different key that has not yet
            // expired stops the reversal.
            s.AppendLine("    if (-not $d.teste -and $d.resultado -eq 'ok' -and $d.chave -ne $chave -and [datetime]::Parse($d.expira_em, $null, 'RoundtripKind') -gt (Get-Date).ToUniversalTime()) { Decidir 'PAGO'; Sair } } }");
            // Uses plain exit, not Sair, so the task and script stay in place for the logon
            // trigger to run later.
            s.AppendLine("if ((Get-Date).ToUniversalTime() -lt $expira) { Decidir 'AINDA_VALE'; exit }");
            s.AppendLine("Decidir 'DESFAZ'");
            // The data folder is passed only when it differs from the default location; if the
            // program leaves a mark, the script's own restore is skipped.
            s.AppendLine("if (Test-Path -LiteralPath $mago) { $env:MAGO_PASTA_DADOS = $(if ($pasta -ne (Join-Path $env:LOCALAPPDATA 'CydaZo')) { $pasta } else { $null }); Start-Process -FilePath $mago -ArgumentList @('--desfazer-teste', $chave) -Wait -WindowStyle Hidden; if (Test-Path $marca) { Sair } }");
            s.AppendLine("# sem o Mago: devolve o registro e os serviços com os valores guardados");
            int n = 0;
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in mudancas)
            {
                string linha = LinhaDeVolta(kv.Key, kv.Value);
                // Each restore line runs in its own try, so one failure does not stop the rest; n
                // counts only non-empty lines.
                if (linha.Length > 0) { s.AppendLine("try { " + linha + " } catch { }"); n++; }
            }
            s.AppendLine("New-Item -ItemType Directory -Force $pasta | Out-Null");
            // avisa o painel que a tarefa desfez ('via' = 'tarefa')
            s.AppendLine("$enviado = ''");
            s.AppendLine("try { [Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12;");
            s.AppendLine("  $corpo = @{ acao = 'desfez'; chave = $chave; impressao = $impressao; n = " + n + "; via = 'tarefa' } | ConvertTo-Json -Compress");
            s.AppendLine("  $r = Invoke-RestMethod -Uri $url -Method Post -ContentType 'application/json' -Body $corpo -TimeoutSec 15");
            s.AppendLine("  if ($r.ok) { $enviado = '|enviado' } } catch { }");
            // The mark uses the same format as GravarMarca with via "tarefa", so
            // ReenviarSePendente in the program can resend it if the notice failed.
            s.AppendLine("Set-Content -LiteralPath $marca ($chave + '|' + (Get-Date -Format s) + '|" + n + "|tarefa' + $enviado) -Encoding UTF8");
            s.AppendLine("Add-Content -LiteralPath (Join-Path $pasta 'historico.log') ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '  Teste grátis vencido (' + $chave + '): a tarefa do Windows desfez " + n + " mudanças') -Encoding UTF8");
            s.AppendLine("Sair");
            return s.ToString();
        }

        // Deixa o .ps1 e a tarefa prontos enquanto o teste vale; chave paga ativa apaga a tarefa.
        public static void Manter(Licenciamento.Estado e)
        {
            try
            {
                if (e == null || !Sistema.EhAdmin()) { return; }
                // An active paid key removes the task on every round; Cancelar keeps the repeated
                // cost down.
                if (e.Tipo == EstadoLicenca.Ativa && !e.Teste) { Cancelar(); return; }  // chave paga ativa: a tarefa não é mais precisa
                // Only a running trial with a known expiry gets a task; expired or paid states
                // leave any existing task alone.
                if (!e.Teste || e.Tipo != EstadoLicenca.Teste || e.ExpiraEm == null) { return; }
                Backup.Recarregar();
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> mudancas =
                    Backup.Chaves().Select(k => new System.Collections.Generic.KeyValuePair<string, string>(k, Backup.Pegar(k)))
                        .Where(kv => kv.Value != null).ToList();
                // sem mudanças anotadas não há o que desfazer
                if (mudancas.Count == 0) { return; }
                string script = MontarScript(e.Chave, e.ExpiraEm.Value, Sistema.PastaDados, Instalacao.ExeFixo, mudancas);
                // If the script text has not changed and the file still exists, the task is not
                // registered again each round.
                if (script == ultimo && File.Exists(Script)) { return; }
                Directory.CreateDirectory(Path.GetDirectoryName(Script));
                File.WriteAllText(Script, script, new UTF8Encoding(true));  // BOM: o PowerShell lê acento certo
                // ultimo is updated only when the task was created, so a failed schtasks call is
                // retried on the next round.
                if (CriarTarefa(e.ExpiraEm.Value)) { ultimo = script; Sistema.Historico("Teste grátis: tarefa de desfazer no vencimento pronta (" + mudancas.Count + " mudanças)"); }
            }
            catch { }
        }

        // Tarefa de uma vez, um minuto depois do vencimento, e ao entrar no Windows
        // (pega o prazo que passou com o PC desligado).
        private static bool CriarTarefa(DateTime expiraUtc)
        {
            // Escaped because the account name goes inside XML elements.
            string usuario = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
            // The trigger time is local time without an offset, so the UTC expiry is converted
            // first.
            DateTime local = expiraUtc.ToLocalTime().AddMinutes(1);   // um minuto depois de expirar
            string expira = local.ToString("yyyy-MM-ddTHH:mm:ss");
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
                "  <RegistrationInfo><Description>Mago Booster: desfaz as otimizações do teste grátis quando ele vence</Description></RegistrationInfo>\r\n" +
                "  <Triggers><TimeTrigger><StartBoundary>" + expira + "</StartBoundary><Enabled>true</Enabled></TimeTrigger>" +
                "<LogonTrigger><Enabled>true</Enabled><UserId>" + usuario + "</UserId><Delay>PT1M</Delay></LogonTrigger></Triggers>\r\n" +
                "  <Principals><Principal id=\"Author\"><UserId>" + usuario + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
                "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
                "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT10M</ExecutionTimeLimit></Settings>\r\n" +
                "  <Actions Context=\"Author\"><Exec><Command>powershell.exe</Command><Arguments>-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + SecurityElement.Escape(Script) + "\"</Arguments></Exec></Actions>\r\n" +
                "</Task>\r\n";
            string tmp = Path.Combine(Path.GetTempPath(), "mago-teste-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Written in UTF-16 to match the encoding declared in the XML header.
                File.WriteAllText(tmp, xml, Encoding.Unicode);
                string saida;
                return Sistema.Rodar("schtasks.exe", "/create /tn \"" + Nome + "\" /xml \"" + tmp + "\" /f", out saida) == 0;
            }
            catch { return false; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        // Já existe a tarefa agendada do teste?
        public static bool Existe()
        {
            string saida;
            return Sistema.Rodar("schtasks.exe", "/query /tn \"" + Nome + "\"", out saida) == 0;
        }

        // Cancela a tarefa (quando já desfez por outro caminho: o próprio Mago ou pago).
        public static void Cancelar()
        {
            try
            {
                bool tinha = File.Exists(Script);
                if (tinha) { File.Delete(Script); }
                // The schtasks query runs only when a script existed or on the first call of this
                // session, since Cancelar is called every round.
                if (tinha || !canceladoUmaVez)
                {
                    if (Existe())
                    {
                        string saida;
                        Sistema.Rodar("schtasks.exe", "/delete /tn \"" + Nome + "\" /f", out saida);
                    }
                }
                canceladoUmaVez = true;   // chamado a cada rodada: não roda schtasks /query de novo à toa
                // Cleared so that Manter rewrites the script and the task if they are needed
                // again.
                ultimo = "";
            }
            catch { }
        }

        // O desfazer pedido pela tarefa ao Mago ("--desfazer-teste"): não mexe em nada se há
        // chave paga que vale ou se o teste dessa chave ainda vale; sem mudanças anotadas,
        // só grava a marca e avisa o painel.
        public static int DesfazerPelaTarefa(string chave)
        {
            Licenciamento.Estado e = Licenciamento.Atual();
            // Any paid key that can still be used stops the reversal, even when the task was
            // scheduled for another key.
            if (e.PodePagar && !e.Teste) { return 0; }
            // A trial of this same key that is still running means the task fired early.
            if (e.Chave == chave && e.Tipo == EstadoLicenca.Teste) { return 0; }
            Backup.Recarregar();
            if (Backup.Chaves().Count > 0)
            {
                TesteGratis.Desfazer(chave, "tarefa");
            }
            else
            {
                // With nothing recorded, the mark and the panel notice still go out, so the task
                // and the panel treat the trial as closed.
                string quando = DateTime.Now.ToString("s");
                TesteGratis.GravarMarca(chave, quando, 0, "tarefa", false);
                if (Licenciamento.AvisarDesfeito(chave, 0, "tarefa")) { TesteGratis.GravarMarca(chave, quando, 0, "tarefa", true); }
            }
            // Always returns 0, whatever was restored.
            return 0;
        }

        private static string ultimo = "";
        private static bool canceladoUmaVez;
    }

    // Prepara uma pasta de dados de teste (MAGO_PASTA_DADOS) com duas mudanças anotadas no
    // backup, uma em HKLM e outra em HKCU, pra conferir o desfazer do teste grátis.
    // Grava o resultado no arquivo rel.
    public static class PrepararTesteGratis
    {
        public static int Rodar(string rel)
        {
            // Refuses to run without the override folder so the real backup is never written to.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            {
                File.WriteAllText(rel, "PAREI: sem MAGO_PASTA_DADOS");
                return 1;
            }
            Backup.Recarregar();
            if (Backup.Chaves().Count > 0)
            {
                // a pasta de teste precisa começar sem nada anotado
                File.WriteAllText(rel, "PAREI: histórico da pasta de teste não está vazio");
                return 1;
            }
            Contexto ctx = new Contexto();
            RegPasso.Dword(@"HKLM\SOFTWARE\CydaZoTesteGratis", "Otimizacao", 1).Aplicar(ctx);
            RegPasso.Dword(@"HKCU\Software\CydaZoTesteGratis", "Otimizacao", 1).Aplicar(ctx);
            Backup.Recarregar();
            File.WriteAllText(rel, "ADMIN=" + Sistema.EhAdmin() + " ANOTADAS=" + Backup.Chaves().Count);
            // Success means exactly the two test changes were recorded.
            return Backup.Chaves().Count == 2 ? 0 : 1;
        }
    }
}
