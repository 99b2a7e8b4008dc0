/*
 * Tests for the cleanup and uninstall jobs: the disk-usage analyzer and its recycle-bin guard, the
 * disk health rules, the uninstaller's registry list and its leftovers, the quarantine, and the
 * program's own self-check reports. The helpers make uniquely named temp folders and entries under
 * the current user's Uninstall registry key, and each test removes them in a finally block.
 * Several tests point the process-wide MAGO_PASTA_DADOS variable and the static
 * Quarentena.PastaDeTeste at temp folders, then restore them in finally. Autoteste runs a
 * self-check job and accepts a failure line only if it contains one of the given fragments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CydaZo.Testes
{
    /// <summary>
    /// There is no instance state, so each test builds its own data, and GUID suffixes keep names
    /// from clashing with other runs or with real entries.
    /// </summary>
    public class LimpezaTestes
    {
        /// <summary>
        /// The trailing backslash lets Lista + name form a subkey path directly. ApagarChave trims
        /// it to open the Uninstall key itself, and tests compare ProgramaInstalado.Chave against
        /// Lista + name.
        /// </summary>
        const string Lista = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every call yields a fresh folder,
        /// created here so callers can write into it at once.
        /// </summary>
        static string PastaTemp()
        {
            string p = Path.Combine(Path.GetTempPath(), "cydazo-limpeza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        /// <summary>
        /// Every exception is swallowed so cleanup in a finally block can never hide the test's own
        /// assertion failure. A missing folder is a no-op.
        /// </summary>
        static void Apagar(string pasta)
        {
            try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); } catch { }
        }

        /// <summary>
        /// Passing false to DeleteSubKeyTree means a subkey that was never created, or was already
        /// deleted, does not throw. A null parent key is skipped.
        /// </summary>
        static void ApagarChave(string nome)
        {
            using (RegistryKey k = Reg.Abrir(Lista.TrimEnd('\\'), true, false))
                if (k != null) k.DeleteSubKeyTree(nome, false);
        }

        /// <summary>
        /// SetValue with a plain object picks the registry kind from the value, so every entry
        /// written here is a string. Tests that need a DWord write it separately with an explicit
        /// RegistryValueKind.
        /// </summary>
        static void Registrar(string nome, Dictionary<string, object> valores)
        {
            using (RegistryKey k = Reg.Abrir(Lista + nome, true, true))
                foreach (var v in valores) k.SetValue(v.Key, v.Value);
        }

        // Roda o autoteste de um trabalho e lê o relatório: só pode falhar o que tiver um dos
        // trechos de podemFalhar (o que depende do Windows), e as linhas pedidas têm de estar lá.
        static string Autoteste(Func<string, int> rodar, string[] podemFalhar, params string[] linhas)
        {
            // Relatorios.Rodar runs the job and hands back the whole report text, which the checks
            // below scan line by line.
            Relatorios.Rodar(rodar, out string texto);
            // Only lines beginning with FALHA or ERRO count as failures, and each one must contain
            // at least one fragment of podemFalhar. With Nada, any failure fails the test, and the
            // full report is the assertion message.
            foreach (string l in texto.Split('\n').Where(l => l.StartsWith("FALHA") || l.StartsWith("ERRO")))
                Assert.True(podemFalhar.Any(l.Contains), texto);
            // Required lines are matched as substrings anywhere in the report, so their exact
            // spacing after "ok" must match the job's output.
            foreach (string l in linhas) Assert.Contains(l, texto);
            return texto;
        }

        /// <summary>
        /// Passed as podemFalhar when no failure line is tolerated.
        /// </summary>
        static readonly string[] Nada = new string[0];

        /// <summary>
        /// Every line the job outputs through Saida is appended to log, so tests can assert on
        /// exactly what a real or simulated run would print.
        /// </summary>
        static Contexto Ctx(List<string> log, bool simulacao = false)
        {
            return new Contexto { Simulacao = simulacao, SemHistorico = true, Saida = l => log.Add(l) };
        }

        // A árvore do --teste-analisador do Programa (lá com junction do Windows, aqui com link)
        [Fact]
        public void AnalisadorSomaAArvoreSemSeguirLinkEGuardaOsMaiores()
        {
            // Tree built here: A holds 1 MiB plus B with 3 MiB, and C holds 2 MiB plus ten 1 KiB
            // files. The link J points back at A.
            string b = PastaTemp();
            try
            {
                Directory.CreateDirectory(Path.Combine(b, "A", "B"));
                Directory.CreateDirectory(Path.Combine(b, "C"));
                // Total: 1048576 + 3145728 + 2097152 + 10 × 1024 = 6301696, the value asserted
                // below.
                File.WriteAllBytes(Path.Combine(b, "A", "um-mega.bin"), new byte[1048576]);
                File.WriteAllBytes(Path.Combine(b, "A", "B", "tres-megas.bin"), new byte[3145728]);
                File.WriteAllBytes(Path.Combine(b, "C", "dois-megas.bin"), new byte[2097152]);
                for (int i = 0; i < 10; i++) File.WriteAllBytes(Path.Combine(b, "C", "pequeno" + i + ".txt"), new byte[1024]);
                // Armadilha: J aponta para A e não pode ser somada de novo.
                Process.Start("ln", "-s \"" + Path.Combine(b, "A") + "\" \"" + Path.Combine(b, "J") + "\"").WaitForExit();
                // This confirms the link really resolves before analysis, so a correct total
                // proves J was skipped rather than broken.
                Assert.True(Directory.Exists(Path.Combine(b, "J", "B")));

                var vistos = new List<long>();
                // The callback receives a partial result and the current path while the scan runs.
                ResultadoAnalise r = Analisador.Analisar(b, (parcial, caminho) => vistos.Add(parcial.BytesVistos));

                // If J were followed, A's 4194304 bytes would be counted twice, giving 10496000.
                Assert.Equal(6301696, r.Raiz.Tamanho);
                // J is absent from the children, and A comes before C.
                Assert.Equal(new[] { "A", "C" }, r.Raiz.Filhas.Select(x => x.Nome).ToArray());
                NoPasta a = r.Raiz.Filhas[0];
                // A's size includes nested B: 1048576 + 3145728. Arquivos counts both files in
                // that subtree, while TamanhoSoltos counts only the file lying directly in A.
                Assert.Equal(4194304, a.Tamanho);
                Assert.Equal(2, a.Arquivos);
                Assert.Equal(1048576, a.TamanhoSoltos);
                Assert.Same(r.Raiz, a.Mae);
                Assert.Equal(Path.Combine(b, "A", "B"), a.Filhas[0].Caminho);
                // 13 files = 1 + 1 + 1 + 10. The three folders are A, B and C, and neither the
                // root nor J is counted.
                Assert.Equal(13, r.Arquivos);
                Assert.Equal(3, r.Pastas);
                Assert.Equal(0, r.SemAcesso);
                // All 13 files fit under the cap, and the pairwise Zip below checks that sizes
                // never increase along the list.
                Assert.Equal(13, r.Maiores.Count);
                Assert.EndsWith("tres-megas.bin", r.Maiores[0].Caminho);
                Assert.Equal("dois-megas.bin", r.Maiores[1].Nome);
                Assert.True(r.Maiores.Zip(r.Maiores.Skip(1), (x, y) => x.Tamanho >= y.Tamanho).All(x => x));
            }
            finally
            {
                // The link is deleted on its own first, as a file entry, before the recursive
                // delete of the temp folder.
                try { File.Delete(Path.Combine(b, "J")); } catch { }
                Apagar(b);
            }
        }

        [Fact]
        public void AnalisadorGuardaSoOsSessentaMaiores()
        {
            string b = PastaTemp();
            try
            {
                // Files f1..f70 are sized 10, 20, … 700 bytes.
                for (int i = 1; i <= 70; i++) File.WriteAllBytes(Path.Combine(b, "f" + i), new byte[i * 10]);
                ResultadoAnalise r = Analisador.Analisar(b, null);
                // The list is capped at 60: the largest is 700 and the 60th is 700 − 59 × 10 =
                // 110, so the ten files of 10..100 bytes are dropped.
                Assert.Equal(60, r.Maiores.Count);
                Assert.Equal(700, r.Maiores[0].Tamanho);
                Assert.Equal(110, r.Maiores[59].Tamanho);
            }
            finally { Apagar(b); }
        }

        /// <summary>
        /// A drive root, a root-level pagefile and anything under Program Files, Program Files
        /// (x86), ProgramData or Windows are refused on any drive letter. A folder whose name
        /// merely contains ".EXE", and a pagefile.sys that is not at a root, may be deleted.
        /// </summary>
        [Theory]
        [InlineData(@"C:\", false)]
        [InlineData(@"C:\pagefile.sys", false)]
        [InlineData(@"D:\Program Files (x86)\Steam\bin\cef\cef.win64\libcef.dll", false)]
        [InlineData(@"E:\Program Files\Jogo\jogo.exe", false)]
        [InlineData(@"D:\ProgramData\algo.dat", false)]
        [InlineData(@"E:\Windows\System32\x.dll", false)]
        [InlineData(@"D:\APPS .EXE\GitHubDesktopSetup-x64.exe", true)]
        [InlineData(@"D:\Jogos\pagefile.sys", true)]
        public void LixeiraProtegeSistemaEmQualquerDisco(string caminho, bool pode)
        {
            Assert.Equal(pode, Analisador.PodeApagar(caminho));
        }

        [Fact]
        public void MandarParaLixeiraRespeitaSimulacao()
        {
            string b = PastaTemp();
            try
            {
                string arquivo = Path.Combine(b, "grande.bin");
                File.WriteAllBytes(arquivo, new byte[2048]);
                var log = new List<string>();
                // In simulation the call reports false and the file stays. The real call must
                // return true, with the collected log as the failure message.
                Assert.False(Analisador.MandarParaLixeira(arquivo, Ctx(log, true)));
                Assert.True(File.Exists(arquivo));
                Assert.True(Analisador.MandarParaLixeira(arquivo, Ctx(log)), string.Join("\n", log));
                Assert.False(File.Exists(arquivo));
                // A path under Windows is refused even outside simulation.
                Assert.False(Analisador.MandarParaLixeira(@"C:\Windows\explorer.exe", Ctx(log)));
            }
            finally { Apagar(b); }
        }

        // --teste-antivirus: aqui o PowerShell do Defender não existe; só a leitura do PC falha.
        [Fact]
        public void AntivirusPassaNoProprioTesteForaDaLeituraDoWindows()
        {
            // Only the report line about reading the antivirus state may fail. Both listed ok
            // lines must appear.
            Autoteste(r => Antivirus.Testar(r, false), new[] { "leu o estado do antivírus" }, "ok     simulação não atualiza nem varre", "ok     PC limpo");
        }

        // As regras do disco: a leitura pelo WMI cai no erro dela aqui; as regras não dependem dele.
        [Fact]
        public void DiscoDesgasteZeroSoValeNoNvmeEOtimizarSoAceitaLetra()
        {
            Assert.ThrowsAny<Exception>(() => SaudeDisco.Listar());
            // A wear value of 0 is trusted only for NVMe. A nonzero value is kept for SATA, and
            // null stays null.
            Assert.Null(SaudeDisco.DesgasteConfiavel("SATA", 0));
            Assert.Equal(0, SaudeDisco.DesgasteConfiavel("NVMe", 0));
            Assert.Equal(7, SaudeDisco.DesgasteConfiavel("SATA", 7));
            Assert.Null(SaudeDisco.DesgasteConfiavel("NVMe", null));

            var log = new List<string>();
            // The letter with shell text appended is rejected with a log line. The valid "D:" in
            // simulation only logs the command it would run, and the exact array match proves
            // nothing else was logged.
            SaudeDisco.Otimizar("C:\\ & del", false, Ctx(log, true));
            SaudeDisco.Otimizar("D:", true, Ctx(log, true));
            Assert.Equal(new[] { "  letra de unidade invalida", "  defrag D: /A /V" }, log.ToArray());
        }


        // A lista do desinstalador, lida do registro (no Mono, o registro em arquivos)
        [Fact]
        public void DesinstaladorLeAListaDoRegistro()
        {
            // Eight hex digits from a GUID make the key name unique to this run.
            string n = "CydaZoTesteLista" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string b = PastaTemp();
            try
            {
                // InstallLocation is written quoted and with a trailing backslash, and the test
                // expects Local to equal b, so both are stripped. InstallDate uses yyyyMMdd, so
                // "20240131" becomes 31 January 2024.
                Registrar(n, new Dictionary<string, object> { { "DisplayName", n + " App" }, { "DisplayVersion", "2.1" }, { "Publisher", "Editora" },
                    { "InstallLocation", "\"" + b + "\\\"" }, { "UninstallString", "\"" + b + "\\unins.exe\"" }, { "InstallDate", "20240131" },
                    { "DisplayIcon", b + "\\app.exe,0" } });
                // EstimatedSize is read back as TamanhoKB, so it needs the DWord kind here.
                using (RegistryKey k = Reg.Abrir(Lista + n, true, false)) k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                // Three entries must be left out of the list: one marked SystemComponent = 1, one
                // with a ParentKeyName, and one with no UninstallString.
                Registrar(n + "Sis", new Dictionary<string, object> { { "DisplayName", n + " Sistema" }, { "UninstallString", "x.exe" } });
                using (RegistryKey k = Reg.Abrir(Lista + n + "Sis", true, false)) k.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
                Registrar(n + "Upd", new Dictionary<string, object> { { "DisplayName", n + " Update" }, { "UninstallString", "x.exe" }, { "ParentKeyName", n } });
                Registrar(n + "SemDesinst", new Dictionary<string, object> { { "DisplayName", n + " Sem" } });

                List<ProgramaInstalado> lista = Desinstalador.Listar();
                // Of the four entries sharing the prefix n, only "App" may be listed.
                Assert.Equal(new[] { n + " App" }, lista.Where(x => x.Nome.StartsWith(n)).Select(x => x.Nome).ToArray());
                ProgramaInstalado p = lista.First(x => x.Nome == n + " App");
                // Chave holds the full registry path, compared ignoring case.
                Assert.Equal(Lista + n, p.Chave, ignoreCase: true);
                Assert.Equal("2.1", p.Versao);
                Assert.Equal("Editora", p.Editor);
                Assert.Equal(b, p.Local);
                Assert.Equal(2048, p.TamanhoKB);
                Assert.Equal(new DateTime(2024, 1, 31), p.InstaladoEm);
                // The entry lives under HKCU and has no protection reason and no MSI command, so
                // these three flags are fixed.
                Assert.True(p.DoUsuario && !p.Protegido && !p.Msi);

                // O ícone só conta quando o arquivo existe.
                Assert.Null(Desinstalador.CaminhoDoIcone(p));
                // Once the file exists, Icone is replaced with a quoted Path.Combine path followed
                // by ",0". The result must drop both the quotes and the index.
                File.WriteAllBytes(Path.Combine(b, "app.exe"), new byte[10]);
                p.Icone = "\"" + Path.Combine(b, "app.exe") + "\",0";
                Assert.Equal(Path.Combine(b, "app.exe"), Desinstalador.CaminhoDoIcone(p));
            }
            finally
            {
                // The empty suffix removes the main entry. DeleteSubKeyTree tolerates keys that
                // were never created.
                foreach (string s in new[] { "", "Sis", "Upd", "SemDesinst" }) ApagarChave(n + s);
                Apagar(b);
            }
        }

        [Theory]
        [InlineData("Git", "The Git Development Community", "usado pelo Claude")]
        [InlineData("GitHub Desktop", "GitHub, Inc.", null)]
        [InlineData("NVIDIA Graphics Driver 560.94", "NVIDIA Corporation", "driver de vídeo")]
        [InlineData("Mago Booster Programa de Teste", "Mago Booster (teste)", null)]
        public void ProtegidosNaListaDoDesinstalador(string nome, string editor, string motivo)
        {
            string n = "CydaZoTesteProtegido" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                Registrar(n, new Dictionary<string, object> { { "DisplayName", nome }, { "Publisher", editor }, { "UninstallString", "x.exe" } });
                // The entry is found by its unique key rather than by display name, since other
                // entries on the machine can share a name such as "Git".
                ProgramaInstalado p = Desinstalador.Listar().First(x => x.Chave.EndsWith(n, StringComparison.OrdinalIgnoreCase));
                Assert.Equal(motivo, p.Motivo);
                Assert.Equal(motivo != null, p.Protegido);
            }
            finally { ApagarChave(n); }
        }

        /// <summary>
        /// For MSI, the /I{GUID} install switch becomes msiexec.exe with "/x {GUID}". A quoted path
        /// loses its quotes, an unquoted path with spaces is split after ".exe", and a command with
        /// no arguments yields "" rather than null.
        /// </summary>
        [Theory]
        [InlineData("MsiExec.exe /I{12345678-1234-1234-1234-1234567890AB}", true, "msiexec.exe", "/x {12345678-1234-1234-1234-1234567890AB}")]
        [InlineData("\"C:\\Program Files\\Exemplo\\uninst.exe\" /S --x", false, @"C:\Program Files\Exemplo\uninst.exe", "/S --x")]
        [InlineData(@"C:\Program Files\Sem Aspas\unins000.exe /SILENT", false, @"C:\Program Files\Sem Aspas\unins000.exe", "/SILENT")]
        [InlineData(@"C:\App\remover.exe", false, @"C:\App\remover.exe", "")]
        public void SepararComandoDeDesinstalar(string comando, bool msi, string exe, string argumentos)
        {
            string e, a;
            Desinstalador.Separar(new ProgramaInstalado { ComandoDesinstalar = comando, Msi = msi }, out e, out a);
            Assert.Equal(exe, e);
            Assert.Equal(argumentos, a);
        }

        [Fact]
        public void DesinstalarEmSimulacaoSoMostraODesinstalador()
        {
            var log = new List<string>();
            // A simulated run must not report the program as gone, and it logs exactly one line
            // naming the unquoted uninstaller and its arguments.
            bool saiu = Desinstalador.Desinstalar(new ProgramaInstalado { Nome = "X", Chave = Lista + "CydaZoNaoExiste", ComandoDesinstalar = "\"/nao/existe/unins.exe\" /S" }, Ctx(log, true), null);
            Assert.False(saiu);
            Assert.Single(log);
            Assert.Contains("desinstalador: /nao/existe/unins.exe /S", log[0]);
        }

        // O programa que saiu da lista chega ao relatório do cliente, que lê o histórico.
        [Fact]
        public void DesinstalacaoChegaAoRelatorioDoCliente()
        {
            // The previous value is kept so finally can restore it. Setting it back to null
            // removes the variable.
            string b = PastaTemp(), antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", b);
            try
            {
                // The window opens one second early and closes one second late, so the history
                // entry falls inside it despite clock granularity.
                DateTime de = DateTime.Now.AddSeconds(-1);
                // This overload takes only the program and returns an (ok, msg) pair. /bin/true
                // exits with 0.
                var r = Desinstalador.Desinstalar(new ProgramaInstalado { Nome = "Programa Chato", Chave = Lista + "CydaZoNaoExiste", ComandoDesinstalar = "/bin/true" });
                Assert.True(r.ok, r.msg);
                Assert.Contains("Programa desinstalado: Programa Chato", Relatorio.AcoesDoHistorico(de, DateTime.Now.AddSeconds(1)));
            }
            finally { Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes); Apagar(b); }
        }

        [Fact]
        public void RestosAchaAPastaQueFicouENuncaUmaPastaDoSistema()
        {
            string b = PastaTemp();
            try
            {
                string pasta = Path.Combine(b, "Programa Que Saiu");
                Directory.CreateDirectory(pasta);
                File.WriteAllBytes(Path.Combine(pasta, "resto.dat"), new byte[5000]);
                // The GUID in the name keeps other folders from matching. The single leftover must
                // be the folder itself, with its 5000 bytes.
                var restos = Desinstalador.Restos(new ProgramaInstalado { Nome = "Programa Que Saiu " + Guid.NewGuid().ToString("N"), Local = pasta });
                Assert.Equal(pasta, restos.Single().Item1);
                Assert.Equal(5000, restos.Single().Item2);

                // Used as Local, the user profile, temp folder, filesystem root and local app data
                // folder must never come back as leftovers.
                foreach (string sistema in new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Path.GetTempPath(), "/",
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
                    Assert.Empty(Desinstalador.Restos(new ProgramaInstalado { Nome = "Qualquer" + Guid.NewGuid().ToString("N"), Local = sistema }));

                var log = new List<string>();
                // One folder exists and one never did. The missing one is reported as already
                // deleted, and neither is reported as a failure.
                Desinstalador.RemoverRestos(new List<Tuple<string, long>> { Tuple.Create(pasta, 5000L), Tuple.Create(pasta + "-que-ja-sumiu", 1L) }, Ctx(log), true);
                Assert.False(Directory.Exists(pasta));
                Assert.Contains(log, l => l.Contains("já tinha sido apagada"));
                Assert.DoesNotContain(log, l => l.Contains("não deu"));
            }
            finally { Apagar(b); }
        }

        // A remoção forçada nunca leva a pasta que guarda outro programa da lista.
        [Fact]
        public void ForcarNaoLevaAPastaDeOutroPrograma()
        {
            string n = "CydaZoTesteJogoB" + Guid.NewGuid().ToString("N").Substring(0, 8), b = PastaTemp();
            try
            {
                Directory.CreateDirectory(Path.Combine(b, "Jogo B"));
                // The other entry's InstallLocation lies inside b, which is the Local of the
                // program being forced out.
                Registrar(n, new Dictionary<string, object> { { "DisplayName", n }, { "InstallLocation", Path.Combine(b, "Jogo B") }, { "UninstallString", "x.exe" } });
                var log = new List<string>();
                // The forced program's key does not exist, and the run is simulated. No "lixeira:
                // " line means b was never proposed for the recycle bin.
                Desinstalador.Forcar(new ProgramaInstalado { Nome = n + " Jogos", Chave = Lista + n + "Jogos", Local = b }, Ctx(log, true));
                Assert.DoesNotContain(log, l => l.Contains("lixeira: "));
            }
            finally { ApagarChave(n); Apagar(b); }
        }

        // --teste-remocao-forcada
        [Fact]
        public void RemocaoForcadaPassaNoProprioTeste()
        {
            // Nada means every check of the forced-removal self-test must pass.
            Autoteste(Desinstalador.TestarForcada, Nada, "ok     a entrada saiu da lista do Windows", "ok     a pasta foi para a lixeira");
        }

        // --sobras: a entrada cujo desinstalador sumiu aparece no relatório
        [Fact]
        public void SobrasListaEntradaFantasma()
        {
            string n = "CydaZoTesteFantasma" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // The uninstaller path points into a temp subfolder that is never created.
                Registrar(n, new Dictionary<string, object> { { "DisplayName", n }, { "UninstallString", "\"" + Path.Combine(Path.GetTempPath(), n, "unins.exe") + "\"" } });
                string texto = Sobras.Texto(Sobras.Listar(null, null));
                // When no report line names this key, the empty string makes Contains fail and
                // show what was searched.
                Assert.Contains("[alta ] entrada", texto.Split('\n').FirstOrDefault(l => l.IndexOf(Lista + n, StringComparison.OrdinalIgnoreCase) >= 0) ?? "");
            }
            finally { ApagarChave(n); }
        }

        // --teste-sobras: aqui só falham as duas conferências que dependem do Windows
        // (variável de ambiente do usuário e a pasta do Windows).
        [Fact]
        public void SobrasPassaNoProprioTesteForaDoQueDependeDoWindows()
        {
            // Only the two Windows-dependent checks may fail.
            Autoteste(r => Sobras.Testar(r, false), new[] { "variável de ambiente", "dentro do Windows" }, "ok     entrada fantasma");
        }

        // --teste-quarentena: a pasta vai e volta inteira; a parte das entradas usa o reg.exe e o
        // teste de cópia entre discos usa o ping.exe do Windows, que não existem aqui.
        [Fact]
        public void QuarentenaLevaAPastaEDevolveInteira()
        {
            // Failures are tolerated only for lines mentioning the registry or ping.exe. The three
            // ok lines cover moving, restoring and leaving the real quarantine unchanged.
            Autoteste(Quarentena.Testar, new[] { "registro:", "ping.exe" },
                "ok     mover: o conteúdo está inteiro na quarentena (hash igual)",
                "ok     restaurar: voltou ao lugar, byte a byte (hash igual)",
                "ok     a quarentena REAL do senhor ficou idêntica antes e depois do teste");
        }

        // A quarentena da tela de sobras: manda, recusa o que já está lá e devolve.
        [Fact]
        public void QuarentenaDasSobrasMandaContaEDevolve()
        {
            string b = PastaTemp(), antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            // The folder is placed under the real local app data path because the test expects
            // Sobras.Listar to find it there.
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZzTesteQS" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // A quarentena e o histórico do teste ficam na pasta temporária.
            Quarentena.PastaDeTeste = Path.Combine(b, "quarentena");
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", Path.Combine(b, "dados"));
            try
            {
                Directory.CreateDirectory(pasta);
                File.WriteAllBytes(Path.Combine(pasta, "app.exe"), new byte[102400]);
                // The file's size and age are fixed before listing. Single fails if the folder is
                // missing from the list or appears twice.
                File.SetLastWriteTime(Path.Combine(pasta, "app.exe"), DateTime.Now.AddDays(-90));
                Sobra s = Sobras.Listar(null, null).Single(x => x.Caminho == pasta);

                // The first send counts one folder in the first slot and the folder leaves its
                // place. Sending the same Sobra again counts it in the third slot instead.
                Assert.Equal((1, 0, 0), QuarentenaSobras.Mandar(new List<Sobra> { s }));
                Assert.False(Directory.Exists(pasta));
                Assert.Equal((0, 0, 1), QuarentenaSobras.Mandar(new List<Sobra> { s }));
                // Exactly one quarantine item exists, and it remembers where it came from.
                ItemQuarentena item = QuarentenaSobras.Carregar().Single();
                Assert.Equal(pasta, item.Origem);
                Assert.Contains("voltou para " + pasta, QuarentenaSobras.Restaurar(item));
                Assert.True(File.Exists(Path.Combine(pasta, "app.exe")));
                // After the restore the file is back, and the quarantine list is empty again.
                Assert.Empty(QuarentenaSobras.Carregar());
            }
            finally
            {
                Quarentena.PastaDeTeste = null;
                Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes);
                // Both folders are removed in case the test stopped between send and restore.
                Apagar(pasta);
                Apagar(b);
            }
        }

        // A caça aos rastros da desinstalação só leva o que vem marcado: a pasta que ficou não.
        [Fact]
        public void RastrosDaDesinstalacaoDeixamAPastaNaLista()
        {
            string b = PastaTemp(), nome = "ZzTesteRastro" + Guid.NewGuid().ToString("N").Substring(0, 8), antes = Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS");
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), nome);
            // Quarantine and data folder both point at b, so nothing lands in the user's real
            // data.
            Quarentena.PastaDeTeste = b;
            Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", b);
            try
            {
                Directory.CreateDirectory(pasta);
                File.WriteAllBytes(Path.Combine(pasta, "config.dat"), new byte[102400]);
                // The two callbacks ignore their messages. A count of 0 means nothing was taken.
                Assert.Equal(0, RastroDesinstalacao.CacarRastros(new ProgramaInstalado { Nome = nome }, m => { }, m => { }));
                Assert.True(Directory.Exists(pasta));
            }
            finally { Quarentena.PastaDeTeste = null; Environment.SetEnvironmentVariable("MAGO_PASTA_DADOS", antes); Apagar(pasta); Apagar(b); }
        }

        // --teste-vigia: o vigia de desinstalação com o registro e as pastas de verdade (no Mono, em arquivos)
        [Fact]
        public void VigiaDeDesinstalacaoPassaNoProprioTeste()
        {
            // Every check must pass, including the one that deletes a real key and waits for the
            // watcher.
            Autoteste(TesteVigia.Rodar, Nada, "ok     registro real: apagou a chave, esperou, e o vigia achou a pasta dele");
        }

        // --teste-limpeza-rapida: a escolha dos itens passa; a limpeza de teste para logo porque
        // aqui o TEMP do Windows não muda a pasta temporária, e ela não limpa nada.
        [Fact]
        public void LimpezaRapidaEscolheOsItensEParaSemOTempDeTeste()
        {
            // Only the check that needs the temp folder to change may fail. Both item-selection
            // lines must appear.
            Autoteste(LimpezaRapida.Testar, new[] { "o temporario nao virou a pasta de teste" },
                "ok     ficam de fora: lixeira, minidumps, cache de shaders e limpeza completa do Windows",
                "ok     sao exatamente 5 fora da limpeza rapida (com o cache dos navegadores)");
        }

        // --teste-limpeza-completa: o item fica de fora de tudo que é automático; as categorias
        // do cleanmgr são do registro do Windows e não existem aqui.
        [Fact]
        public void LimpezaCompletaSoNaMao()
        {
            // A path exception message ("not of a legal form") is tolerated along with the
            // registry-based category check.
            Autoteste(r => LimpezaRapida.TestarCompleta(r, false, false), new[] { "entram: instalacoes anteriores", "not of a legal form" },
                "ok     vem desmarcado e so na mao", "ok     fica fora da limpeza rapida e do Otimizar agora");
        }

        // --teste-navegadores: perfil, senhas e favoritos nunca saem e o navegador aberto fica de
        // fora; o PC de mentira do teste é montado com caminhos do Windows (com \), que aqui não
        // viram pastas, então as conferências de achar e limpar o cache falham.
        [Fact]
        public void NavegadoresNuncaApagamPerfilNemONavegadorAberto()
        {
            // The four tolerated fragments are the checks that need real Windows folders. The
            // safety lines about profile data, an open browser and the quick cleanup must all
            // pass.
            Autoteste(LimpezaRapida.TestarNavegadores, new[] { "achou as 7 pastas", "o cache saiu", "20 perfis limpos", "o terminal avisa o que ficou" },
                "ok     favoritos, senhas, cookies, histórico, armazenamento dos sites e o perfil do Firefox ficaram",
                "ok     Edge aberto: nada dele foi apagado", "ok     fica fora da limpeza rápida (Alt+L)");
        }

        // --teste-icone-limpeza: o ícone é uma janela WPF e para onde o WPF carrega. Num domínio
        // novo, para não depender do que outro teste já carregou.
        static void Icone() { IconeCarregando.Testar(Relatorios.Novo()); }

        [Fact]
        public void IconeDaLimpezaParaNoWpf()
        {
            // Icone is a static method with no captured state, so it can be handed over as a bare
            // callback.
            LicencaTestes.SoComWpf(Icone);
        }

        // --teste-analisador: no Mono os caminhos com \ do autoteste viram nomes de arquivo e não há
        // junction nem pasta do Windows; o que não depende disso passa.
        [Fact]
        public void TesteAnalisadorDoPrograma()
        {
            // The expected total and file count match the tree built in the first test: 6301696
            // bytes and 13 files.
            Autoteste(r => (int)Relatorios.Programa("TesteAnalisador", r, false),
                new[] { "junction de armadilha", "pasta A soma", "pastas em ordem", "lixeira protege Windows", "not of a legal form" },
                "ok     total exato: 6301696 bytes", "ok     13 arquivos, maior primeiro", "ok     simulação não apaga",
                "ok     em outros discos também protege Program Files, ProgramData e Windows",
                "ok     arquivo foi para a lixeira", "ok     pasta de teste apagada no fim");
        }

        // --teste-desinstalar: sem o PowerShell nem programas instalados na máquina, o autoteste
        // do Programa cai no próprio erro; o que ele confere das regras passa.
        [Fact]
        public void TesteDesinstalarDoPrograma()
        {
            // The third argument is null. A zero count, the missing PowerShell and a failed First
            // are tolerated, and only the count line itself is required.
            Autoteste(r => (int)Relatorios.Programa("TesteDesinstalar", r, null), new[] { "programas listados: 0", "powershell.exe", "Sequence contains no matching element" },
                "programas listados: ");
        }

        // --teste-disco: a leitura pelo WMI não existe aqui; o autoteste registra o erro e conta a falha.
        [Fact]
        public void TesteDiscoDoProgramaCaiNoErroDoWmi()
        {
            // Both "administrador: " and an "ERRO: " line must appear, so the job has to reach the
            // WMI read and log its failure.
            Autoteste(r => (int)Relatorios.Programa("TesteDisco", r), new[] { "NotImplementedException" }, "administrador: ", "ERRO: ");
        }
    }
}
