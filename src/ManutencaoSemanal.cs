using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CydaZo
{
    /// <summary>
    /// Manutenção semanal: a limpeza rápida (lixeira, TEMP, cache) e o TRIM do SSD, sozinhos, uma vez por semana.
    ///
    /// Regras:
    ///   - É OPCIONAL e vem desligada de fábrica: sem o arquivo de configuração, fica desligada.
    ///   - Faz uma vez por semana (a marca fica anotada nos avisos).
    ///   - Pula se não tem licença: o app gratuito não faz manutenção automática.
    ///   - Pula se tem um jogo rodando ou se o notebook está na bateria.
    ///   - Só mexe nos discos que são SSD. Em HD o TRIM não existe; otimizar HD vira defrag, e defrag é lento,
    ///     então nunca é parte do automático.
    ///   - A limpeza anda pelo mesmo caminho da Limpeza Rápida.
    ///     "Cache do Windows Update" NUNCA entra aqui, porque o Windows pode estar baixando uma atualização.
    ///
    /// Fica num timer em segundo plano, ligado pelo monitor.
    /// </summary>
    public static class ManutencaoSemanal
    {
        public const string Tipo = "manutencao";

        /// <summary>Intervalo, em minutos, entre as conferidas do monitor.</summary>
        public const int MinutosEntreConferidas = 30;

        /// <summary>A hora de agora. Quem conta a semana quer a hora local de quem está no computador.</summary>
        public static System.Func<DateTime> Agora = () => DateTime.Now;

        /// <summary>O app gratuito não faz manutenção automática: ela mexe no disco sem a pessoa pedir.</summary>
        public static System.Func<bool> Pago = () => Licenciamento.PodePagar();

        /// <summary>Jogo rodando: a limpeza espera.</summary>
        public static System.Func<bool> Jogando = () => Avisos.JogandoAgora();

        /// <summary>Notebook na bateria: a manutenção espera ligar na tomada.</summary>
        public static System.Func<bool> NaBateria = () =>
        {
            // If the power status can't be read, this treats it as not on battery, so it doesn't
            // stop maintenance.
            try { return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
            catch { return false; }
        };

        /// <summary>Quem foi aberto sem administrador faz a limpeza (a lixeira e o cache são do usuário de cada um),
        /// mas o TRIM fica para quando houver administrador.</summary>
        public static System.Func<bool> Admin = () => Sistema.EhAdmin();

        /// <summary>A limpeza que a manutenção chama. Em teste a troca por uma que se conta, para não apagar o lixo
        /// do computador de quem roda o teste.</summary>
        public static System.Func<Contexto, LimpezaRapida.Resultado> Limpar = (c) =>
            LimpezaRapida.Rodar(c, LimpezaRapida.Itens().Where(i => i.Nome != ItemForaDaSemanal).ToList());

        /// <summary>O cache do Windows Update não entra na manutenção semanal: o Windows pode estar baixando uma
        /// atualização. Ele segue na Central, onde a pessoa escolhe.</summary>
        public const string ItemForaDaSemanal = "Cache do Windows Update";

        /// <summary>As letras dos volumes dos discos que o Windows diz que são SSD.</summary>
        public static System.Func<List<string>> LetrasDeSsd = () =>
            SaudeDisco.Listar().Where(d => d.Midia == "SSD").SelectMany(d => d.Volumes)
                .Where(v => !string.IsNullOrEmpty(v.Letra)).Select(v => v.Letra).Distinct().ToList();

        /// <summary>O TRIM do Mago, o mesmo caminho da Saúde do Disco. Em teste, a troca não roda TRIM.</summary>
        public static System.Action<string, Contexto> Otimizar = (l, c) => SaudeDisco.Otimizar(l, false, c);

        static System.Threading.Timer relogio;

        /// <summary>O mutex da manutenção isola as instancias do monitor: duas nao podem varrer o mesmo disco ao mesmo tempo.</summary>
        static string NomeTrava
        {
            // The suffix from MAGO_TESTE_SUFIXO lets separate test runs use their own mutex name;
            // when unset the name is only the base. "Local\" scopes the mutex to the current
            // session.
            get { return @"Local\CydaZoManutencao" + (Environment.GetEnvironmentVariable("MAGO_TESTE_SUFIXO") ?? ""); }
        }

        static string ArqConfig
        {
            get { return Path.Combine(Sistema.PastaDados, "manutencao-semanal.txt"); }
        }

        /// <summary>Liga ou não. Le a configuração fresca a cada vez: a caixa da Central de Limpeza grava nesse arquivo e o monitor de outra instância le.</summary>
        public static bool Ligado()
        {
            try
            {
                if (!File.Exists(ArqConfig)) return false;
                foreach (string linha in File.ReadAllLines(ArqConfig))
                {
                    string l = linha.Trim();
                    // Only the first "ligado=" line counts, and only the value exactly "1" turns
                    // it on. A missing file, an unreadable file or any other value all read as
                    // off.
                    if (l.StartsWith("ligado=", StringComparison.OrdinalIgnoreCase))
                        return l.Substring(7).Trim() == "1";
                }
            }
            catch { }
            return false;
        }

        /// <summary>Grava a escolha.</summary>
        public static void Ligar(bool ligado)
        {
            try
            {
                Directory.CreateDirectory(Sistema.PastaDados);
                // The whole file is rewritten, so any other line written by hand is lost. Failures
                // are silent, and Ligado keeps reading the old state.
                File.WriteAllLines(ArqConfig, new[] {
                    "# Manutenção semanal do Mago Booster.",
                    "# ligado=1 faz a limpeza rápida e o TRIM do SSD uma vez por semana, sozinho; ligado=0 desliga.",
                    "ligado=" + (ligado ? "1" : "0") }, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>Quando foi a última passada, pela marca que a manutenção anota nos avisos.</summary>
        public static DateTime? Ultima()
        {
            string d;
            var notas = Avisos.LerAnotado();
            if (!notas.TryGetValue(Tipo, out d) || d.Length < 10) return null;
            DateTime quando;
            // Only the first 10 characters are read, so a mark with a time after the date still
            // parses. A mark that is shorter or not in yyyy-MM-dd gives null, which reads as
            // "never ran".
            if (!DateTime.TryParseExact(d.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out quando)) return null;
            return quando;
        }

        /// <summary>Se está na hora: ligada e ainda não feita nesta semana.</summary>
        public static bool Devida()
        {
            if (!Ligado()) return false;
            return !Avisos.JaNaSemana(Avisos.LerAnotado(), Tipo, Agora());
        }

        /// <summary>
        /// A passada do automático. Nunca levanta exceção: isto corre no monitor em segundo plano e um erro aqui
        /// não pode derrubar o timer. Devolve o texto do balão, ou null quando não fez nada nem tem o que contar.
        /// </summary>
        public static string Rodar(Contexto c)
        {
            Mutex trava = null;
            bool dono = false;
            try
            {
                if (!Devida()) return null;
                if (!Pago()) return null;
                if (Jogando()) return null;
                if (NaBateria()) return null;

                trava = new Mutex(false, NomeTrava);
                // WaitOne(0) does not wait. If another instance holds the lock, this pass gives up
                // and the next timer tick tries again.
                try { dono = trava.WaitOne(0); }
                catch (AbandonedMutexException) { dono = true; }
                // An abandoned mutex still hands ownership to this thread, so it counts as held
                // and must be released in the finally block.
                if (!dono) return null;
                // Outra instância pode ter passado na frente enquanto esta esperava a trava: confere a marca depois.
                if (!Devida()) return null;

                // Marca o trabalho em andamento pelo tempo da limpeza e do TRIM.
                TrabalhoEmAndamento.Entrar();
                try { return Fazer(c); }
                finally { TrabalhoEmAndamento.Sair(); }
            }
            catch (Exception e)
            {
                try { c.Log("MANUTENÇÃO SEMANAL: erro inesperado: " + e.Message); } catch { }
                return null;
            }
            finally
            {
                if (trava != null)
                {
                    // ReleaseMutex is only called when this thread owns the mutex, because
                    // releasing an unowned mutex throws. Dispose always runs, even when the lock
                    // was not won.
                    if (dono) { try { trava.ReleaseMutex(); } catch { } }
                    trava.Dispose();
                }
            }
        }

        static string Fazer(Contexto c)
        {
            c.Log("MANUTENÇÃO SEMANAL" + (c.Simulacao ? " (simulação)" : ""));

            // 1) A limpeza rápida, pelo mesmo caminho da tela.
            LimpezaRapida.Resultado li = null;
            bool limpezaFalhou = false;
            try { li = Limpar(c); }
            catch (Exception e) { limpezaFalhou = true; c.Log("  ERRO na limpeza: " + e.Message); }

            // Nil e exceção são diferentes: um é "a limpeza já estava rodando", o outro é um erro de verdade.
            if (li == null && !limpezaFalhou)
            {
                c.Log("  adiada: já havia uma limpeza rápida rodando");
                return null;
            }

            // 2) O TRIM, só nos SSD. Em HD vira defrag, e defrag é lento.
            //    Precisa de administrador: quem foi aberto sem ele só faz a limpeza.
            int ssd = 0;
            List<string> letras; try { letras = LetrasDeSsd(); } catch (Exception e) { letras = new List<string>(); c.Log("  não consegui ler os discos: " + e.Message); }
            // In simulation the admin check is skipped, so the TRIM loop runs even without admin.
            // With no SSD letters, the loop runs zero times and ssd stays 0.
            if (letras.Count > 0 && !c.Simulacao && !Admin())
            {
                c.Log("  SSD sem administrador: o TRIM fica para quando o Mago abrir como administrador");
            }
            else
            {
                foreach (var l in letras)
                {
                    // ssd is only increased after Otimizar returns, so a failed volume is logged
                    // and not counted. The other letters still run.
                    try { Otimizar(l, c); ssd++; }
                    catch (Exception e) { c.Log("  ERRO no TRIM de " + l + ": " + e.Message); }
                }
            }

            // Example: if li.Disco comes to 1.2 GB with two SSD letters trimmed, the text is
            // "<bytes> no disco, 2 SSD". A failed cleanup still writes the mark, with "limpeza sem
            // resultado".
            string txt = (li != null ? Maquina.Bytes(li.Disco) + " no disco" : "limpeza sem resultado") + ", " + ssd + " SSD";
            c.Log("Manutenção semanal feita: " + txt);
            // The mark is only written outside simulation, so a simulated pass leaves the week
            // due.
            if (!c.Simulacao) Avisos.Anotar(Tipo, txt, Agora());

            return "Manutenção semanal feita. " + (li != null ? Maquina.Bytes(li.Disco) + " liberados no disco e " + Maquina.Bytes(li.Memoria) + " de cache da memória." : "A limpeza não terminou.") + (ssd > 0 ? " SSD otimizado (TRIM)." : "");
        }

        /// <summary>Fica no monitor em segundo plano: a primeira conferida 3 minutos depois, depois uma a cada 30 minutos (o Devida corta o resto da semana).</summary>
        public static void Vigiar(System.Func<bool> pago, System.Action<string> aviso)
        {
            Pago = pago;
            // The timer is kept in a static field so it is not collected. Calling Vigiar again
            // replaces the field and Pago, but does not dispose the earlier timer.
            relogio = new System.Threading.Timer(_ =>
            {
                try
                {
                    var msg = Rodar(new Contexto());
                    if (msg != null) aviso(msg);
                }
                catch { }
            }, null, System.TimeSpan.FromMinutes(3), System.TimeSpan.FromMinutes(MinutosEntreConferidas));
        }

        /// <summary>O que a Central de Limpeza mostra no cartão: se está ligada e a última passada.</summary>
        public static string Resumo()
        {
            var ultima = Ultima();
            string quando = ultima.HasValue
                ? "Última rodada: " + ultima.Value.ToString("dd/MM/yyyy") + "."
                : "Ainda não rodou.";
            // The last date is shown even when the task is off, so the card still reports a pass
            // from before it was turned off.
            if (!Ligado()) return "Desligada. " + quando;
            return "Ligada. Uma vez por semana o Mago limpa o lixo e otimiza o SSD sozinho. " + quando;
        }
    }
}
