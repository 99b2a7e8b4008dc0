/*
 * Runs an end-to-end test of the phone bridge and writes a plain-text report with one line per
 * check. Rodar resets the shared report and counters, refuses to run unless the three environment
 * variables are set, runs the test levels chosen by name and turns the failure count into an exit
 * code. Each level starts a Ponte backed by a ControleCelular and pairs a phone through the real
 * code-and-HTTP route. It then opens a WebSocket as that phone with Cel, sends commands and
 * records each expectation through Conferir. Cel reads frames on a background thread into a locked
 * queue, which Cmd, Esperar and Quantos search or count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CydaZo
{
    // Testes da ponte do celular.
    // Só roda com MAGO_PONTE_SIMULAR=1 + MAGO_PONTE_URL + MAGO_PASTA_DADOS.
    public static class TestePonte
    {
        /// <summary>
        /// One serializer is used for the pairing body, the pairing reply and every incoming
        /// WebSocket frame. JavaScriptSerializer turns JSON objects into Dictionary&lt;string,
        /// object&gt; and JSON arrays into ArrayList, which is why the checks cast nested values to
        /// those two types.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Report buffer for the current run. Rodar replaces it before any level runs, and both
        /// Conferir and the level headers append to it, so it must be set before any check is
        /// recorded.
        /// </summary>
        static StringBuilder rel;
        /// <summary>
        /// Pass and failure counters, reset together by Rodar. Besides Conferir, the catch block in
        /// Rodar adds one failure when a level throws, and the exit code depends only on falhas
        /// being zero.
        /// </summary>
        static int ok, falhas;

        /// <summary>
        /// Records a single expectation. For example, Conferir(false, "x") increments falhas and
        /// appends "  FALHA x". The "OK" label is padded to the width of "FALHA " so the texts line
        /// up in the report.
        /// </summary>
        static void Conferir(bool cond, string texto)
        {
            if (cond) ok++; else falhas++;
            rel.AppendLine((cond ? "  OK    " : "  FALHA ") + texto);
        }

        // Só conta nvidia-smi filho deste próprio teste.
        static bool NvidiaSmiMeu()
        {
            // The current process id is matched against the ParentProcessId of each running
            // nvidia-smi, so instances started by other programs do not count.
            int meu = Process.GetCurrentProcess().Id;
            // A failing WMI query is swallowed and reported as "none found". In that case the
            // final check in Rodar passes instead of aborting the report.
            try
            {
                using (var s = new ManagementObjectSearcher(
                    "SELECT ParentProcessId FROM Win32_Process WHERE Name='nvidia-smi.exe'"))
                {
                    // Returns on the first child of this process that matches. Convert.ToInt32
                    // accepts the boxed unsigned value that WMI returns for the parent id.
                    foreach (ManagementObject o in s.Get())
                        if (Convert.ToInt32(o["ParentProcessId"]) == meu) return true;
                }
            }
            catch { }
            return false;
        }

        static string Http(string url)
        {
            return url.Replace("ws://", "http://").Replace("wss://", "https://");
        }

        // Parear pelo caminho de verdade: pede o código à ponte, entrega no HTTP.
        static Dictionary<string, object> Parear(Ponte p, string nome)
        {
            // The code arrives through a callback that can run on another thread. The event lets
            // this thread wait for it, and codigo is read only after the event is set.
            string codigo = null;
            var chegou = new ManualResetEvent(false);
            // Returns null when the bridge refuses to request a code, for example while it is not
            // connected. Callers then read the token from a null reply.
            if (!p.PedirCodigo((cod, exp) => { codigo = cod; chegou.Set(); })) return null;
            // Waits up to 8 s for the code. If it does not arrive in time, no HTTP request is
            // made.
            if (!chegou.WaitOne(8000)) return null;
            using (var w = new WebClient())
            {
                w.Encoding = Encoding.UTF8;
                w.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The anonymous object is serialized with the property names pc, codigo and nome.
                // These carry the identity of the PC, the code just received and the display name
                // the PC should be told about.
                var corpo = Json.Serialize(new { pc = p.PcId, codigo = codigo, nome = nome });
                try
                {
                    // Success path: the JSON reply is parsed. The levels read "ok" and "token"
                    // from it.
                    return Json.Deserialize<Dictionary<string, object>>(
                        w.UploadString(Http(Ponte.Url) + "/parear", corpo));
                }
                catch (WebException ex)
                {
                    // WebClient throws WebException on an error status, but the server still sends
                    // a JSON body. Reading that body returns the refusal as a dictionary, so the
                    // caller sees ok=false instead of an exception.
                    using (var sr = new StreamReader(ex.Response.GetResponseStream()))
                        return Json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                }
            }
        }

        // Espera a condição ficar verdadeira ou o tempo acabar.
        static bool Ate(Func<bool> f, int ms = 10000)
        {
            // Polls every 50 ms until the deadline. With ms = 0 the loop is skipped and only the
            // final evaluation runs.
            DateTime limite = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < limite)
            {
                if (f()) return true;
                Thread.Sleep(50);
            }
            // One last evaluation after the deadline, so a condition that became true during the
            // final sleep still counts as met.
            return f();
        }

        /// <summary>
        /// Creates a bridge that has not been started, wired to the controller's Executar and
        /// Estado callbacks.
        /// </summary>
        static Ponte NovaPonte(string pasta, ControleCelular ctl)
        {
            // The identity file name contains a new GUID in "N" form (32 hex digits, no dashes),
            // so each bridge starts without an identity saved by an earlier test. The 500 ms state
            // interval lets the live-state checks see a push within a few seconds.
            return new Ponte(Path.Combine(pasta, "ponte-" + Guid.NewGuid().ToString("N") + ".txt"), ctl.Executar, ctl.Estado)
            { IntervaloEstadoMs = 500 };
        }

        // Conexão de teste (PC ou celular).
        class Cel : IDisposable
        {
            /// <summary>
            /// Public so that tests can read W.State directly, for example to see that the server
            /// dropped this phone.
            /// </summary>
            public ClientWebSocket W = new ClientWebSocket();
            /// <summary>
            /// Every parsed JSON object received on this socket, in arrival order. All access goes
            /// through lock(Fila): Ler adds, Esperar removes the first match, and Quantos and the
            /// burst checks count without removing.
            /// </summary>
            public readonly List<Dictionary<string, object>> Fila = new List<Dictionary<string, object>>();
            /// <summary>
            /// True only when the connection reached the Open state within the 10 s wait.
            /// </summary>
            public bool Abriu;

            /// <summary>
            /// Connects synchronously. A refused handshake, such as a stale token, surfaces as an
            /// exception from Wait and leaves Abriu false instead of throwing.
            /// </summary>
            public Cel(string url)
            {
                try
                {
                    // Wait(10000) bounds the connection attempt. If it times out, the state is not
                    // Open and Abriu is set to false on the next line.
                    W.ConnectAsync(new Uri(url), CancellationToken.None).Wait(10000);
                    Abriu = W.State == WebSocketState.Open;
                }
                catch { Abriu = false; }
                // The reader thread starts only for an open socket. Marking it as a background
                // thread keeps a blocked ReceiveAsync from holding the process open when the run
                // ends.
                if (Abriu)
                    new Thread(Ler) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Receive loop. It assembles fragmented frames into whole messages, parses each one as
            /// JSON and queues it. It ends on a Close frame or on any receive error, such as the
            /// one caused by Abort in Dispose.
            /// </summary>
            void Ler()
            {
                // A 64 KiB buffer is reused for every fragment. Longer messages arrive in several
                // receives and are joined in the MemoryStream.
                var buf = new byte[65536];
                try
                {
                    while (W.State == WebSocketState.Open)
                    {
                        // A new stream for each message, so fragments of different messages are
                        // never mixed.
                        var ms = new MemoryStream();
                        WebSocketReceiveResult r;
                        do
                        {
                            var t = W.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                            t.Wait();
                            r = t.Result;
                            // A Close frame from the server ends the reader without answering it.
                            // Messages already queued stay available to Esperar.
                            if (r.MessageType == WebSocketMessageType.Close) return;
                            // Only the bytes actually received in this fragment (r.Count) are
                            // appended, not the whole buffer.
                            ms.Write(buf, 0, r.Count);
                        } while (!r.EndOfMessage);
                        // Decodes the text only after EndOfMessage. Large replies, such as the
                        // full optimization list in Etapa1, are therefore parsed whole.
                        var texto = Encoding.UTF8.GetString(ms.ToArray());
                        // Frames that are not a JSON object are dropped silently, so they can
                        // never satisfy a filter.
                        try
                        {
                            var m = Json.Deserialize<Dictionary<string, object>>(texto);
                            lock (Fila) Fila.Add(m);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Serializes the object and sends it as a single text frame with endOfMessage set to
            /// true.
            /// </summary>
            public void Mandar(object o)
            {
                var bytes = Encoding.UTF8.GetBytes(Json.Serialize(o));
                // The lock keeps two threads from sending at once, because ClientWebSocket allows
                // only one send in progress. Wait(5000) bounds each send, so a stalled socket
                // cannot hang the test forever.
                lock (this)
                    W.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
            }

            // Espera até a fila ter uma mensagem que passe no filtro.
            public Dictionary<string, object> Esperar(Func<Dictionary<string, object>, bool> f, int ms = 8000)
            {
                // Removing the first match means the same reply is never returned twice.
                // Non-matching messages stay queued for later waits and counts. The queue is
                // polled every 30 ms, and null is returned on timeout.
                DateTime limite = DateTime.UtcNow.AddMilliseconds(ms);
                while (DateTime.UtcNow < limite)
                {
                    lock (Fila)
                    {
                        int i = Fila.FindIndex(x => f(x));
                        if (i >= 0) { var m = Fila[i]; Fila.RemoveAt(i); return m; }
                    }
                    Thread.Sleep(30);
                }
                return null;
            }

            // Manda um comando e espera a resposta com o mesmo id, ignorando o resto.
            public Dictionary<string, object> Cmd(string id, string cmd, Dictionary<string, object> args = null, int ms = 8000)
            {
                // Builds the command envelope {t:"cmd", id, cmd, args}. Missing args become an
                // empty dictionary, so the server always receives an object.
                Mandar(new Dictionary<string, object> { { "t", "cmd" }, { "id", id }, { "cmd", cmd }, { "args", args ?? new Dictionary<string, object>() } });
                // Replies are matched by t = "resp" and the same id. Live state and event messages
                // that arrive in between stay in the queue. Reusing an id within one test still
                // works once the earlier reply has been consumed.
                return Esperar(x => Ponte.Texto(x, "t") == "resp" && Ponte.Texto(x, "id") == id, ms);
            }

            /// <summary>
            /// Counts queued messages of one type without removing them. The burst checks use it,
            /// and AbaCelular uses it to detect extra "pc" notices.
            /// </summary>
            public int Quantos(string t)
            {
                lock (Fila) return Fila.Count(x => Ponte.Texto(x, "t") == t);
            }

            /// <summary>
            /// Abort drops the connection without a close handshake. The reader thread then ends
            /// through its catch. Exceptions from Abort are ignored, so Dispose is safe to call on
            /// a socket that never opened.
            /// </summary>
            public void Dispose()
            {
                try { W.Abort(); } catch { }
            }
        }

        public static int Rodar(string relatorio, string nivel)
        {
            // The report and counters are static, so they are reset here before any level appends
            // to them.
            rel = new StringBuilder();
            ok = falhas = 0;
            // The tests start real bridges and write to the data folder, so they run only when
            // simulation is switched on and both the server URL and the data folder are given.
            if (Environment.GetEnvironmentVariable("MAGO_PONTE_SIMULAR") != "1"
                || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PONTE_URL"))
                || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MAGO_PASTA_DADOS")))
            {
                // The refusal is written to the report file itself, so the caller sees the reason
                // even though no checks ran.
                File.WriteAllText(relatorio, "Recusado: rode com MAGO_PONTE_SIMULAR=1, MAGO_PONTE_URL e MAGO_PASTA_DADOS apontando para uma pasta de teste.");
                return 2;
            }
            // One shared temporary folder holds the identity and state files of every level. Each
            // file inside it gets a unique name.
            string pasta = Path.Combine(Path.GetTempPath(), "mago-teste-ponte");
            Directory.CreateDirectory(pasta);
            // The levels run inside a single try. An exception in one of them counts as one
            // failure, its text goes to the report, and the levels after it are skipped.
            try
            {
                // The levels run in this fixed order. Each level creates its own bridge and
                // controller, so they do not depend on one another's state.
                if (nivel == "leve" || nivel == "todos") Leve(pasta);
                if (nivel == "medio" || nivel == "todos") Medio(pasta);
                if (nivel == "pesado" || nivel == "todos") Pesado(pasta);
                if (nivel == "etapa1" || nivel == "todos") Etapa1(pasta);
                if (nivel == "etapa2" || nivel == "todos") Etapa2(pasta);
                if (nivel == "etapa3" || nivel == "todos") Etapa3(pasta);
                if (nivel == "aba" || nivel == "todos") AbaCelular(pasta);
                if (nivel == "som" || nivel == "todos") Som(pasta);
                if (nivel == "temas" || nivel == "todos") Temas(pasta);
                if (nivel == "animacoes" || nivel == "todos") Animacoes(pasta);
                // The demo writes the pairing code to a side file named after the report, plus
                // ".codigo".
                if (nivel == "demo") Demo(pasta, relatorio + ".codigo");
            }
            catch (Exception ex) { falhas++; rel.AppendLine("  FALHA exceção: " + ex); }
            // The 1.5 s pause gives child processes started during the tests time to exit before
            // the nvidia-smi check.
            Thread.Sleep(1500);
            Conferir(!NvidiaSmiMeu(), "nenhum nvidia-smi do teste ficou rodando");
            rel.AppendLine("RESULTADO: " + ok + " ok, " + falhas + " falha(s)");
            File.WriteAllText(relatorio, rel.ToString());
            // The exit code depends only on falhas, so one failed check or one caught exception
            // gives 1.
            return falhas == 0 ? 0 : 1;
        }

        // Mago conecta, celular pareia (código e depois token), manda comandos.
        static void Leve(string pasta)
        {
            // Basic path: the bridge connects, a phone pairs with the code, then connects with the
            // token, runs two commands, receives live state and disconnects.
            rel.AppendLine("[LEVE] Mago conecta, celular pareia e manda comandos");

            var ctl = new ControleCelular();
            // Always treated as paid, so no command here is refused for licensing.
            ctl.Pago = () => true;
            using (var p = NovaPonte(pasta, ctl))
            {
                string pareadoNome = null;
                // The callback stores the name the bridge reports for a newly paired phone. The
                // check below waits for it, because the notice can arrive asynchronously.
                p.AoParear = n => { pareadoNome = n; };
                p.Iniciar();
                Conferir(Ate(() => p.Conectado), "Mago conectou no servidor");

                // Real pairing: the bridge requests a code and the code is posted to /parear. The
                // reply carries the token used to open the phone socket.
                var par = Parear(p, "Celular do teste");
                Conferir(par != null && Ponte.Sim(par, "ok"), "pareamento pelo código deu token");
                Conferir(Ate(() => pareadoNome == "Celular do teste"), "Mago foi avisado do celular novo pelo nome");
                string token = Ponte.Texto(par, "token");

                // The phone URL is the bridge URL plus /cel, with the PC id and the token as query
                // parameters.
                using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + token))
                {
                    Conferir(c.Abriu, "celular conectou");
                    // Olhando counts phones with the app open. The test expects it to reach 1
                    // shortly after the socket opens.
                    Conferir(Ate(() => p.Olhando == 1), "Mago sabe que o celular está olhando");
                    Conferir(Ate(() => p.Celulares.Count == 1 && p.Celulares[0].Nome == "Celular do teste"), "lista de celulares chegou ao Mago");

                    var r = c.Cmd("1", "estado");
                    // The state reply nests the PC data under "estado". The name is compared with
                    // Environment.MachineName of the machine running the test.
                    var dad = r == null ? null : r["estado"] as Dictionary<string, object>;
                    Conferir(r != null && Ponte.Sim(r, "ok") && dad != null && Ponte.Texto(dad, "nome") == Environment.MachineName,
                        "comando 'estado' volta com o nome do PC");
                    Conferir(dad != null && dad.ContainsKey("cpu") && dad.ContainsKey("ram"), "estado traz uso do processador e da memória");

                    var r2 = c.Cmd("2", "modo-jogo", new Dictionary<string, object> { { "ligar", true } });
                    // The controller records each executed command in Anotado. A boolean argument
                    // is written with bool.ToString, so the expected text is "modo-jogo True".
                    Conferir(r2 != null && Ponte.Sim(r2, "ok") && ctl.Anotado.Contains("modo-jogo True"),
                        "Modo Jogo pelo celular chegou ao Mago");

                    // O Mago manda o estado sozinho enquanto o app está aberto.
                    var ev = c.Esperar(x => Ponte.Texto(x, "t") == "estado", 4000);
                    // No command is sent here. With a 500 ms state interval, an unsolicited
                    // "estado" message is expected within 4 s.
                    Conferir(ev != null, "estado ao vivo chega sozinho enquanto o app está aberto");
                }
                // Leaving the using block aborts the socket, and the check expects the bridge's
                // count of watching phones to drop back to 0.
                Conferir(Ate(() => p.Olhando == 0), "celular fechou: Mago para de mandar estado");
            }
            ctl.Dispose();
        }

        // Versão paga, validação, contagem de energia e cancelar.
        static void Medio(string pasta)
        {
            // Licensing, argument validation and the power countdown with cancelling.
            rel.AppendLine("[MEDIO] versão paga, validação, contagem de energia e cancelar");
            // The lambda reads this local variable, so setting it later changes the answer of Pago
            // in the middle of the test without building a new controller.
            bool pago = false;
            var ctl = new ControleCelular();
            ctl.Pago = () => pago;
            // A two-second countdown keeps the power checks short. The argument is ignored.
            ctl.Segundos = a => 2;
            using (var p = NovaPonte(pasta, ctl))
            {
                p.Iniciar();
                Ate(() => p.Conectado);
                var par = Parear(p, "Médio");
                using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(par, "token")))
                {
                    // Sem a chave paga: nada executa, o estado continua.
                    var r = c.Cmd("a", "limpeza");
                    // Without the paid key, limpeza must be refused with a message containing
                    // "versão paga" and must not appear in Anotado. State requests still have to
                    // work.
                    Conferir(r != null && !Ponte.Sim(r, "ok") && Ponte.Texto(r, "texto").Contains("versão paga"),
                        "sem chave paga: recusa com recado claro");
                    Conferir(!ctl.Anotado.Contains("limpeza"), "sem chave paga: nada foi executado");
                    var r2 = c.Cmd("b", "estado");
                    Conferir(r2 != null && Ponte.Sim(r2, "ok"), "sem chave paga: o estado continua visível");

                    pago = true;
                    var r3 = c.Cmd("c", "limpeza");
                    // Once paid, the same command is expected to run and to be recorded in
                    // Anotado.
                    Conferir(Ponte.Sim(r3, "ok") && ctl.Anotado.Contains("limpeza"), "com chave: limpeza executa");

                    var r4 = c.Cmd("d", "formatar-disco");
                    // Each of these requests is refused for a different reason: an unknown
                    // command, a fan controller that is absent in the test controller, lights
                    // without detected parts and an unknown power action.
                    Conferir(r4 != null && !Ponte.Sim(r4, "ok"), "comando desconhecido é recusado");
                    var r5 = c.Cmd("e", "ventoinha", new Dictionary<string, object> { { "modo", "Gamer" } });
                    Conferir(!Ponte.Sim(r5, "ok"), "ventoinha sem placa NVIDIA: recusa");
                    var r6 = c.Cmd("f", "luzes", new Dictionary<string, object> { { "cor", "#FF0000" } });
                    Conferir(!Ponte.Sim(r6, "ok"), "luzes sem peças: recusa");
                    var r7 = c.Cmd("g", "energia", new Dictionary<string, object> { { "acao", "explodir" } });
                    Conferir(!Ponte.Sim(r7, "ok"), "ação de energia inválida: recusa");

                    // Energia: uma por vez, com cancelar durante a contagem.
                    var r8 = c.Cmd("h", "energia", new Dictionary<string, object> { { "acao", "desligar" } });
                    // Starting a shutdown is expected to set EnergiaPendente to "desligar" right
                    // away.
                    Conferir(Ponte.Sim(r8, "ok") && ctl.EnergiaPendente == "desligar", "desligar começa a contagem");
                    var r9 = c.Cmd("i", "energia", new Dictionary<string, object> { { "acao", "reiniciar" } });
                    // A second power action while the countdown is running is refused.
                    Conferir(!Ponte.Sim(r9, "ok"), "segunda ação com contagem rodando é recusada");
                    // The 5 s wait covers the 2 s countdown. Once it runs out, the simulated
                    // action is recorded as "energia desligar".
                    Conferir(Ate(() => ctl.Anotado.Contains("energia desligar"), 5000), "contagem terminou e a ação disparou (simulada)");

                    // A new restart countdown starts, and the next command cancels it. The 3 s
                    // pause is longer than the 2 s countdown, so a restart that was not really
                    // cancelled would already show in Anotado.
                    c.Cmd("j", "energia", new Dictionary<string, object> { { "acao", "reiniciar" } });
                    var r10 = c.Cmd("k", "energia", new Dictionary<string, object> { { "acao", "cancelar" } });
                    Thread.Sleep(3000);
                    Conferir(Ponte.Sim(r10, "ok") && !ctl.Anotado.Contains("energia reiniciar"),
                        "cancelar pelo celular impede o reinício");
                    // After cancelling, the pending action is expected to be the empty string, not
                    // null.
                    Conferir(ctl.EnergiaPendente == "", "depois de cancelar não sobra contagem");
                }
                // Lista de luzes: sem peças contadas, só os modos basicos.
                Conferir(ControleCelular.ModosLuzes(null, true, true).Count == 3, "sem peças contadas, só os 3 modos básicos de luz");
                // A curve built from the "Gamer" template, with the mode set to "Curva", is
                // expected to be recognized as "Gamer" again.
                Conferir(ControleCelular.ModoVentoinhaAtual(new VentoinhaConfig { Modo = "Curva", Curva = VentoinhaConfig.CurvaModelo("Gamer") }) == "Gamer",
                    "modo da ventoinha é reconhecido pela curva");
            }
            ctl.Dispose();
        }

        // Deixa um Mago simulado no ar para o app, até 90 s ou até aparecer o arquivo ".fim".
        static void Demo(string pasta, string arquivoCodigo)
        {
            rel.AppendLine("[DEMO] Mago simulado no ar para o app");
            // Three-second countdowns give whoever uses the demo time to see the countdown and
            // cancel it.
            var ctl = new ControleCelular { Pago = () => true, Segundos = a => 3 };
            using (var p = NovaPonte(pasta, ctl))
            {
                p.Iniciar();
                Conferir(Ate(() => p.Conectado), "Mago conectou");
                string codigo = null;
                var chegou = new ManualResetEvent(false);
                // The return value is not checked. If no code arrives within 8 s, codigo stays
                // null and the file holds only the PC id followed by a space.
                p.PedirCodigo((cod, exp) => { codigo = cod; chegou.Set(); });
                chegou.WaitOne(8000);
                // The side file holds "<pc id> <code>", which is what an external app needs to
                // pair with this simulated PC.
                File.WriteAllText(arquivoCodigo, p.PcId + " " + codigo);
                DateTime limite = DateTime.UtcNow.AddSeconds(90);
                // Keeps the bridge online until 90 s pass or a file with the same name plus ".fim"
                // appears, checking every 200 ms.
                while (DateTime.UtcNow < limite && !File.Exists(arquivoCodigo + ".fim"))
                    Thread.Sleep(200);
                // The lock keeps the snapshot consistent, since the controller can still be adding
                // entries. Every command executed during the demo goes into the report on one
                // line.
                lock (ctl.Anotado)
                    rel.AppendLine("ANOTADO: " + String.Join(" | ", ctl.Anotado.ToArray()));
            }
            ctl.Dispose();
        }

        // Dois celulares, rajada de comandos, remover o celular, e o Mago caindo e voltando.
        static void Pesado(string pasta)
        {
            // Stress and lifecycle: one phone at a time, a burst of 200 commands, identity reuse,
            // the bridge stopping and coming back, removing a phone and an unreachable server.
            rel.AppendLine("[PESADO] rajada, remoção, queda e volta do Mago");
            var ctl = new ControleCelular { Pago = () => true };
            // The path is kept in a variable because the second bridge, p2, must reuse the same
            // identity file to come back as the same PC.
            string arq = Path.Combine(pasta, "ponte-pesado-" + Guid.NewGuid().ToString("N") + ".txt");
            // Not in a using block, because this bridge is stopped mid-test and replaced by p2.
            // Cleanup happens by hand at the end.
            var p = new Ponte(arq, ctl.Executar, ctl.Estado) { IntervaloEstadoMs = 500 };
            p.Iniciar();
            Ate(() => p.Conectado);
            var parB = Parear(p, "B");
            var celB = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(parB, "token"));
            Conferir(celB.Abriu && Ate(() => p.Olhando == 1), "primeiro celular conectado");
            var parA = Parear(p, "A");
            // Pairing a second phone is expected to close the first phone's socket within 5 s.
            // Only one phone is served at a time.
            Conferir(Ate(() => celB.W.State != WebSocketState.Open, 5000), "um celular por vez: conectar outro derruba o primeiro");
            var celA = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(parA, "token"));
            Conferir(celA.Abriu && Ate(() => p.Celulares.Count == 1 && p.Celulares[0].Nome == "A"), "o Mago vê só o celular novo");
            var velho = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(parB, "token"));
            // B's old token must now be refused, so the socket never reaches Open.
            Conferir(!velho.Abriu, "o celular antigo não volta sem parear de novo");

            // Rajada de comandos.
            int n = 200;
            // 200 state commands are sent back to back without waiting for replies. Each has a
            // unique id, "r0" to "r199".
            for (int i = 0; i < n; i++)
                celA.Mandar(new Dictionary<string, object> { { "t", "cmd" }, { "id", "r" + i }, { "cmd", "estado" }, { "args", new Dictionary<string, object>() } });
            // Replies are counted, not consumed. The count at that moment is added to the message,
            // so a partial result shows how many arrived.
            Conferir(Ate(() => celA.Quantos("resp") >= n, 30000), "200 comandos em rajada: todos respondidos (" + celA.Quantos("resp") + ")");

            string pc1, tok1, pc2, tok2;
            // Reading the identity file twice must give the same PC id and token, and the id must
            // match the running bridge.
            Ponte.Identidade(arq, out pc1, out tok1);
            Ponte.Identidade(arq, out pc2, out tok2);
            Conferir(pc1 == p.PcId && pc1 == pc2 && tok1 == tok2, "identidade do PC é guardada e reaproveitada");

            // O Mago cai e volta.
            p.Parar();
            // Stopping the bridge is expected to send the phone a "pc" message with online false
            // within 5 s.
            Conferir(celA.Esperar(x => Ponte.Texto(x, "t") == "pc" && !Ponte.Sim(x, "online"), 5000) != null, "Mago fechou: o celular é avisado que o PC saiu");
            // While the PC is away, the server itself answers. The expected refusal text is under
            // "erro", not "texto".
            var fora = celA.Cmd("x", "limpeza");
            Conferir(fora != null && !Ponte.Sim(fora, "ok") && Ponte.Texto(fora, "erro").Contains("desligado"), "comando com o PC fora responde 'desligado'");
            // A second bridge on the same file, with the default state interval. The phone is
            // expected to get online = true without pairing again.
            var p2 = new Ponte(arq, ctl.Executar, ctl.Estado);
            p2.Iniciar();
            Conferir(Ate(() => p2.Conectado) && celA.Esperar(x => Ponte.Texto(x, "t") == "pc" && Ponte.Sim(x, "online"), 8000) != null,
                "Mago voltou: o celular é avisado sem parear de novo");
            var volta = celA.Cmd("y", "estado");
            Conferir(volta != null && Ponte.Sim(volta, "ok"), "comandos funcionam de novo depois da volta");

            // Remover o celular pelo Mago.
            Ate(() => p2.Celulares.Count == 1);
            // Removes the only listed phone by its Dev id. The server is then expected to drop
            // that phone's socket and the list to become empty.
            p2.Remover(p2.Celulares.First().Dev);
            Conferir(Ate(() => celA.W.State != WebSocketState.Open, 5000), "Desconectar o celular no Mago derruba ele na hora");
            Conferir(Ate(() => p2.Celulares.Count == 0), "lista do Mago fica vazia");

            // Servidor fora do ar.
            var ctlFora = new ControleCelular { Pago = () => true };
            // The current value is saved so it can be restored after the unreachable-server check,
            // since other levels read the same variable.
            string urlAntes = Environment.GetEnvironmentVariable("MAGO_PONTE_URL");
            // Points the variable at a local port where no server is expected. The new bridge
            // below is meant to fail to connect.
            Environment.SetEnvironmentVariable("MAGO_PONTE_URL", "ws://127.0.0.1:1");
            var pFora = new Ponte(Path.Combine(pasta, "fora.txt"), ctlFora.Executar, ctlFora.Estado);
            pFora.Iniciar();
            // Four seconds for connection attempts. The bridge must stay disconnected and keep a
            // non-empty error text, which is added to the report.
            Thread.Sleep(4000);
            Conferir(!pFora.Conectado && pFora.UltimoErro != "", "servidor fora do ar: fica desconectado e anota o erro (" + pFora.UltimoErro + ")");
            pFora.Parar();
            // Restores the original URL before the later levels run.
            Environment.SetEnvironmentVariable("MAGO_PONTE_URL", urlAntes);
            // Manual cleanup of everything created outside a using block: three sockets, the
            // second bridge and both controllers.
            celA.Dispose();
            celB.Dispose();
            velho.Dispose();
            p2.Parar();
            ctl.Dispose();
            ctlFora.Dispose();
        }

        // Etapa 3: monitor completo, luzes por peça, curva da ventoinha, HUD e desinstalar.
        // Tudo simulado: luz e ventoinha falsas.
        static void Etapa3(string pasta)
        {
            // Etapa 3 with a fake light and fake fans: monitor, per-part light colours, fan curves
            // for the graphics card and the processor, HUD settings and uninstalling programs.
            rel.AppendLine("[ETAPA 3] monitor completo, luzes por peça, curva da ventoinha, HUD e desinstalar (simulado, luz e ventoinha falsas)");
            // Luz e ventoinha falsas, e o relógio controlado pelo teste.
            string luzArq = Path.Combine(pasta, "luz-" + Guid.NewGuid().ToString("N") + ".txt");
            // Paired state file and ".orig" file for the light controller, both inside the test
            // folder.
            string luzOrig = luzArq + ".orig";
            // A fake light starting in fixed red mode, with the scan marked as done, so the parts
            // list is available at once.
            var luz = new ControleLuzes(new TesteControleLuzes.LuzFalsa(), new LuzesConfig { Modo = "Fixa", Cor = "#FF0000", VarreduraFeita = true }, luzArq, luzOrig);
            // Zero delay between writes lets the per-part colour changes apply immediately.
            luz.EsperaEntreGravacoesMs = 0;
            luz.Iniciar(0);
            // The fake driver reports 50 degrees. Its state and marker files also stay inside the
            // test folder.
            var vent = new ControleVentoinha(new TesteControleVentoinha.DriverFalso { TempAtual = 50 }, new VentoinhaConfig(),
                Path.Combine(pasta, "vent-" + Guid.NewGuid().ToString("N") + ".txt"), Path.Combine(pasta, "vent-marca.txt"));
            HudConfig hud = new HudConfig();
            // Counts AplicarHud calls, so the HUD checks can tell whether the new settings were
            // applied.
            int aplicou = 0;
            // Clock controlled by the test. Agora returns this captured variable, so adding 2 s
            // here moves the controller's time forward without waiting, which clears the
            // per-second limit on light changes.
            DateTime relogio = DateTime.UtcNow;
            var ctl = new ControleCelular();
            ctl.Pago = () => true;
            ctl.Luzes = () => luz;
            ctl.SituacaoLuzes = () => "ok";
            ctl.Ventoinha = () => vent;
            ctl.HudCfg = () => hud;
            ctl.AplicarHud = () => aplicou++;
            ctl.Agora = () => relogio;
            using (var p = NovaPonteConectada(pasta, ctl))
            {
                var par = Parear(p, "Etapa 3");
                using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(par, "token")))
                {
                    // Two monitor requests 2.2 s apart. The first is only checked for ok. The
                    // fields are read from the second.
                    var r = c.Cmd("m1", "monitor", null, 30000);
                    Thread.Sleep(2200);
                    var m = c.Cmd("m2", "monitor", null, 30000);
                    var dm = Dados(m);
                    // nucleos must hold one entry per logical processor, as given by
                    // Environment.ProcessorCount.
                    Conferir(r != null && Ponte.Sim(r, "ok") && dm != null && dm["nucleos"] is ArrayList && ((ArrayList)dm["nucleos"]).Count == Environment.ProcessorCount,
                        "monitor: um número para cada núcleo (" + Environment.ProcessorCount + ")");
                    Conferir(dm != null && ((ArrayList)dm["top"]).Count > 0 && ((ArrayList)dm["discos"]).Count > 0,
                        "monitor: programas que mais pesam e os discos (leitura completa)");
                    // Memory total must be present, and the download figure must end in "/s".
                    Conferir(dm != null && Ponte.Texto(dm, "ramTotal") != "" && Ponte.Texto(dm, "down").EndsWith("/s"),
                        "monitor: memória usada de total e a rede por segundo");
                    var vols = dm == null ? null : dm["volumes"] as ArrayList;
                    // Processor name longer than 3 characters, and at least one volume whose
                    // "letra" ends with a colon, such as "C:".
                    bool coresTemas = dm != null && Ponte.Texto(dm, "cpuNome").Length > 3 && vols != null && vols.Count > 0 && Ponte.Texto(vols[0] as Dictionary<string, object>, "letra").EndsWith(":");
                    Conferir(coresTemas, "monitor: nome do processador e o espaço dos discos para os temas (" + (dm == null ? "" : Ponte.Texto(dm, "cpuNome")) + ", " + (vols == null ? 0 : vols.Count) + " discos)");
                    // Luzes por peça.
                    var est = c.Cmd("l0", "estado");
                    // Path in the state: estado, then luzes, then pecas. The fake light is
                    // expected to expose exactly 2 parts.
                    var pecas = ((est["estado"] as Dictionary<string, object>)["luzes"] as Dictionary<string, object>)["pecas"] as ArrayList;
                    Conferir(pecas != null && pecas.Count == 2, "luzes: o estado traz as 2 peças do PC falso");
                    string id = pecas == null ? "" : Ponte.Texto(pecas[0] as Dictionary<string, object>, "id");
                    var rp = c.Cmd("l1", "luzes-peca", new Dictionary<string, object> { { "peca", id }, { "cor", "#0040ff" } });
                    // The colour is sent in lowercase and expected back in uppercase, "#0040FF",
                    // for that part only. A part without its own colour, such as "x", keeps the
                    // general red.
                    Conferir(rp != null && Ponte.Sim(rp, "ok") && ctl.Anotado.Contains("luzes-peca " + id + " #0040FF") && luz.Config.CorDe(id) == "#0040FF" && luz.Config.CorDe("x") == "#FF0000",
                        "luzes: cor só numa peça, a cor geral não muda");
                    var rp2 = c.Cmd("l2", "luzes-peca", new Dictionary<string, object> { { "peca", id }, { "cor", "#00FF3C" } });
                    // A second change with the clock unchanged is refused with a message that
                    // mentions "chip".
                    Conferir(rp2 != null && !Ponte.Sim(rp2, "ok") && Ponte.Texto(rp2, "texto").Contains("chip"),
                        "luzes: duas trocas no mesmo segundo, a segunda espera (protege o chip)");
                    relogio = relogio.AddSeconds(2);
                    // Two seconds later, an empty colour removes the part's entry from CorDaPeca,
                    // so the part follows the general colour again.
                    var rp3 = c.Cmd("l3", "luzes-peca", new Dictionary<string, object> { { "peca", id }, { "cor", "" } });
                    Conferir(rp3 != null && Ponte.Sim(rp3, "ok") && !luz.Config.CorDaPeca.ContainsKey(id), "luzes: cor vazia faz a peça voltar a seguir a geral");
                    relogio = relogio.AddSeconds(2);
                    // An unknown part id and a colour name that is not a hex code must both be
                    // refused.
                    var rpIni = c.Cmd("l4", "luzes-peca", new Dictionary<string, object> { { "peca", "nao#9" }, { "cor", "#FFFFFF" } });
                    var rpRuim = c.Cmd("l5", "luzes-peca", new Dictionary<string, object> { { "peca", id }, { "cor", "vermelho" } });
                    Conferir(rpIni != null && !Ponte.Sim(rpIni, "ok") && rpRuim != null && !Ponte.Sim(rpRuim, "ok"), "luzes: peça que não existe e cor inválida são recusadas");
                    // Ventoinha: curva no estado e troca de curva.
                    var curEst = ((est["estado"] as Dictionary<string, object>)["ventoinha"] as Dictionary<string, object>)["curva"] as ArrayList;
                    // The fan state carries the current curve as an array of 4 points.
                    Conferir(curEst != null && curEst.Count == 4, "ventoinha: a curva atual vem no estado (4 pontos)");
                    // An invalid curve: degrees out of order and one level above 100. Sorted by
                    // degree, it is 40:90, 55:50, 70:20, 99:120. The expected result,
                    // "40:90,55:90,70:90,85:100", keeps levels from dropping, caps the last degree
                    // at 85 and caps the level at 100.
                    var pontos = new[] {
                            new Dictionary<string, object> { { "grau", 70L }, { "nivel", 20L } }, new Dictionary<string, object> { { "grau", 40L }, { "nivel", 90L } },
                            new Dictionary<string, object> { { "grau", 55L }, { "nivel", 50L } }, new Dictionary<string, object> { { "grau", 99L }, { "nivel", 120L } } };
                    var rc = c.Cmd("v1", "ventoinha-curva", new Dictionary<string, object> { { "pontos", pontos } });
                    Conferir(rc != null && Ponte.Sim(rc, "ok") && vent.Config.Modo == "Curva" && vent.Config.CurvaTexto == "40:90,55:90,70:90,85:100",
                        "ventoinha: curva torta vira válida (" + vent.Config.CurvaTexto + ")");
                    // The first three points only. A curve without all 4 points is refused and the
                    // stored curve stays as before.
                    var rc2 = c.Cmd("v2", "ventoinha-curva", new Dictionary<string, object> { { "pontos", pontos.Take(3).ToArray() } });
                    Conferir(rc2 != null && !Ponte.Sim(rc2, "ok") && vent.Config.CurvaTexto == "40:90,55:90,70:90,85:100", "ventoinha: curva sem os 4 pontos é recusada e nada muda");
                    // A ventoinha do processador: o estado traz, o seletor é só dela e a rotação fixa só nela.
                    var ventCpu = new ControleVentoinha(new TesteControleVentoinha.DriverFalso { TempAtual = 41 }, new VentoinhaConfig(),
                        Path.Combine(pasta, "vcpu-" + Guid.NewGuid().ToString("N") + ".txt"), Path.Combine(pasta, "vcpu-marca.txt"));
                    // A second fake fan for the processor, reading 41 degrees. The controller
                    // swaps it in at run time through the VentoinhaCpu lambda.
                    ventCpu.Iniciar(0);
                    ctl.VentoinhaCpu = () => ventCpu;
                    var estCpu = c.Cmd("p0", "estado");
                    var cpuEst = (estCpu["estado"] as Dictionary<string, object>)["ventoinhaCpu"] as Dictionary<string, object>;
                    // The processor fan block must be available and report rpm above zero,
                    // temperature 41 and a 4-point curve.
                    Conferir(cpuEst != null && Ponte.Sim(cpuEst, "disponivel") && Ponte.Numero(cpuEst, "rpm") > 0 && Ponte.Numero(cpuEst, "temp") == 41
                        && (cpuEst["curva"] as ArrayList).Count == 4, "processador: o estado traz a ventoinha dele com rotação, temperatura e curva");
                    // A snapshot of the graphics card fan, used to prove the processor commands
                    // leave it untouched.
                    string curPlaca0 = vent.Config.CurvaTexto, modoPlaca0 = vent.Config.Modo;
                    var rCpu = c.Cmd("p1", "ventoinha", new Dictionary<string, object> { { "alvo", "processador" }, { "modo", "Gamer" } });
                    // alvo = "processador" applies the Gamer template to the processor fan only.
                    // The expected curve text belongs to that fan, and the graphics card's mode
                    // and curve must stay equal to the snapshot.
                    Conferir(rCpu != null && Ponte.Sim(rCpu, "ok") && ventCpu.Config.Modo == "Curva" && ventCpu.Config.CurvaTexto == "40:45,52:65,62:85,70:100"
                        && vent.Config.CurvaTexto == curPlaca0 && vent.Config.Modo == modoPlaca0,
                        "processador: Gamer muda só a ventoinha do processador (" + ventCpu.Config.CurvaTexto + "), a da placa fica igual");
                    // Fixed mode with level 65 on the processor only. The graphics card mode stays
                    // unchanged.
                    var rCpu2 = c.Cmd("p2", "ventoinha", new Dictionary<string, object> { { "alvo", "processador" }, { "modo", "Fixa" }, { "nivel", 65L } });
                    Conferir(rCpu2 != null && Ponte.Sim(rCpu2, "ok") && ventCpu.Config.Modo == "Fixa" && ventCpu.Config.Nivel == 65 && vent.Config.Modo == modoPlaca0,
                        "processador: velocidade fixa 65% só nele");
                    var rCpu3 = c.Cmd("p3", "ventoinha-curva", new Dictionary<string, object>
                        { { "alvo", "processador" }, { "pontos", new[] { new Dictionary<string, object> { { "grau", 45L }, { "nivel", 50L } },
                            new Dictionary<string, object> { { "grau", 55L }, { "nivel", 60L } }, new Dictionary<string, object> { { "grau", 65L }, { "nivel", 80L } }, new Dictionary<string, object> { { "grau", 75L }, { "nivel", 100L } } } } });
                    // A custom processor curve, already ordered and in range, is expected to be
                    // stored exactly as sent.
                    Conferir(rCpu3 != null && Ponte.Sim(rCpu3, "ok") && ventCpu.Config.CurvaTexto == "45:50,55:60,65:80,75:100" && vent.Config.CurvaTexto == curPlaca0,
                        "processador: curva própria, a da placa não muda");
                    var rSemAlvo = c.Cmd("p4", "ventoinha", new Dictionary<string, object> { { "modo", "Silenciosa" } });
                    // Without alvo, the command goes to the graphics card, whose curve must then
                    // equal the Silenciosa template. The processor curve stays as before.
                    Conferir(rSemAlvo != null && Ponte.Sim(rSemAlvo, "ok") && vent.Config.CurvaTexto == new VentoinhaConfig { Curva = VentoinhaConfig.CurvaModelo("Silenciosa") }.CurvaTexto
                        && ventCpu.Config.CurvaTexto == "45:50,55:60,65:80,75:100", "processador: comando sem alvo (app antigo) continua mudando só a da placa de vídeo");
                    // Cooler parado: o estado avisa que o cooler do processador parou.
                    ctl.CoolerParado = () => new List<int> { 3 };
                    // With CoolerParado returning index 3, the state is expected to list connector
                    // 4: the number in the state is one higher than the index.
                    var estCpu2 = c.Cmd("p7", "estado");
                    var cpuEst2 = (estCpu2["estado"] as Dictionary<string, object>)["ventoinhaCpu"] as Dictionary<string, object>;
                    var parados = cpuEst2 == null || !cpuEst2.ContainsKey("parados") ? null : cpuEst2["parados"] as ArrayList;
                    Conferir(parados != null && parados.Count == 1 && Convert.ToInt32(parados[0]) == 4, "processador: cooler parado vai no estado (conector 4)");
                    // An empty list makes the "parados" key disappear from the processor block.
                    ctl.CoolerParado = () => new List<int>();
                    var estCpu3 = c.Cmd("p8", "estado");
                    Conferir(!((estCpu3["estado"] as Dictionary<string, object>)["ventoinhaCpu"] as Dictionary<string, object>).ContainsKey("parados"),
                        "processador: girando de novo, o estado não fala em parado");
                    // Placa sem suporte: recusa com o motivo.
                    ctl.VentoinhaCpu = () => null;
                    // No processor fan controller, plus a situation text. Both the command refusal
                    // and the state's "motivo" must contain the phrase "ainda não é compatível".
                    ctl.SituacaoVentCpu = () => "chip da placa-mãe ainda não compatível (chip 0x8688)";
                    var rRuim = c.Cmd("p5", "ventoinha", new Dictionary<string, object> { { "alvo", "processador" }, { "modo", "Gamer" } });
                    var estCpu4 = c.Cmd("p6", "estado");
                    var cpuEst4 = (estCpu4["estado"] as Dictionary<string, object>)["ventoinhaCpu"] as Dictionary<string, object>;
                    Conferir(rRuim != null && !Ponte.Sim(rRuim, "ok") && Ponte.Texto(rRuim, "texto").Contains("ainda não é compatível")
                        && cpuEst4 != null && !Ponte.Sim(cpuEst4, "disponivel") && Ponte.Texto(cpuEst4, "motivo").Contains("ainda não é compatível"),
                        "processador: placa sem suporte recusa o comando e o estado explica o motivo");
                    // The temporary processor fan is disposed here. The graphics card fan is not
                    // disposed in this method.
                    ventCpu.Dispose();
                    // HUD: configurar pelo celular.
                    var rh = c.Cmd("h1", "hud-config");
                    // The HUD catalogue sent to the phone must have as many entries as
                    // HudConfig.Catalogo.
                    Conferir(rh != null && Dados(rh) != null && (Dados(rh)["catalogo"] as ArrayList).Count == HudConfig.Catalogo.Length, "HUD: a configuração e a lista de informações chegam");
                    var rh2 = c.Cmd("h2", "hud-definir", new Dictionary<string, object> { { "posicao", "InfDir" }, { "fonte", 50L }, { "itens", new[] { "fps", "cputemp", "inventado" } } });
                    // Font size 50 is clamped to 32 and the unknown item "inventado" is dropped.
                    // The layout keeps "Horizontal" and the settings are applied once.
                    Conferir(rh2 != null && Ponte.Sim(rh2, "ok") && hud.Posicao == "InfDir" && hud.Fonte == 32 && String.Join(",", hud.Itens.ToArray()) == "fps,cputemp" && hud.Layout == "Horizontal" && aplicou == 1,
                        "HUD: muda posição e itens, tamanho fica no limite (32), o resto intacto");
                    var rh3 = c.Cmd("h3", "hud-definir", new Dictionary<string, object> { { "posicao", "Lua" } });
                    var rh4 = c.Cmd("h4", "hud-definir", new Dictionary<string, object> { { "itens", new string[0] } });
                    // An unknown position and an empty item list are both refused, and AplicarHud
                    // is not called again.
                    Conferir(rh3 != null && !Ponte.Sim(rh3, "ok") && rh4 != null && !Ponte.Sim(rh4, "ok") && hud.Posicao == "InfDir" && aplicou == 1, "HUD: posição inválida e HUD vazio são recusados sem aplicar");
                    // Desinstalador (ícones e desinstalar cobertos pela ponte simulada).
                    var re = c.Cmd("d1", "programas", null, 60000);
                    // The program list can take a while, so the wait is 60 s. Its size must match
                    // the local Desinstalador.Listar.
                    var lista = Lista(Dados(re));
                    int qtd = Desinstalador.Listar().Count;
                    Conferir(lista != null && lista.Count == qtd, "desinstalar: a lista de programas chegou inteira (" + (lista == null ? 0 : lista.Count) + " de " + qtd + ")");
                    var rici = c.Cmd("d1i", "icones-programas", null, 60000);
                    var icones = Dados(rici) == null ? null : Dados(rici)["icones"] as Dictionary<string, object>;
                    var inst = Desinstalador.Listar();
                    // The expected number of icons counts the local programs for which
                    // CaminhoDoIcone finds a file.
                    int comIcone = inst.Count(x => Desinstalador.CaminhoDoIcone(x) != null);
                    // Every icon must be a PNG data URI. On failure, the message lists each
                    // program that has an icon path but no image.
                    Conferir(icones != null && icones.Count > 0 && icones.Count == comIcone && icones.All(v => ((string)v.Value).StartsWith("data:image/png;base64,")),
                        "imagens: " + (icones == null ? 0 : icones.Count) + " de " + inst.Count + " programas com imagem em PNG (esperado " + comIcone + ")"
                        + String.Join("", inst.Where(x => Desinstalador.CaminhoDoIcone(x) != null && (icones == null || !icones.ContainsKey(x.Chave)))
                            .Select(x => " | sem imagem: " + x.Nome + " = " + Desinstalador.CaminhoDoIcone(x)).ToArray()));
                    // Ícone que ninguém declara: vem do Windows Installer ou da pasta do programa.
                    var semDeclarado = inst.Where(x => String.IsNullOrEmpty(x.Icone)).ToList();
                    // Programs that declare no icon. The check passes when there are none, or when
                    // at least one of them got an image anyway.
                    int recuperados = semDeclarado.Count(x => icones != null && icones.ContainsKey(x.Chave));
                    Conferir(semDeclarado.Count == 0 || recuperados > 0,
                        "imagens: dos " + semDeclarado.Count + " que não informam ícone, " + recuperados + " ganharam uma (Windows Installer ou pasta)");
                    var prot = lista == null ? null : lista.Cast<Dictionary<string, object>>().FirstOrDefault(x => Ponte.Sim(x, "protegido"));
                    // Runs only when the list contains a protected program. Refusing it must leave
                    // no "desinstalar " entry in Anotado.
                    if (prot != null)
                    {
                        var ra = c.Cmd("d2", "desinstalar", new Dictionary<string, object> { { "chave", Ponte.Texto(prot, "chave") } });
                        Conferir(ra != null && !Ponte.Sim(ra, "ok") && !ctl.Anotado.Any(x => x.StartsWith("desinstalar ")),
                            "desinstalar: programa protegido é recusado (" + Ponte.Texto(prot, "nome") + ")");
                    }
                    // Sobras: sem desinstalação antes, nenhuma pasta é apagada.
                    var r4 = c.Cmd("d3", "remover-restos", new Dictionary<string, object> { { "pastas", new[] { "C:\\Windows" } } });
                    // Removing leftover folders before any uninstall is refused.
                    Conferir(r4 != null && !Ponte.Sim(r4, "ok"), "sobras: sem desinstalação antes, o celular não apaga pasta nenhuma");
                    // Desinstalar (simulado): confere a anotação e que o programa continua instalado.
                    var prog = lista == null ? null : lista.Cast<Dictionary<string, object>>().FirstOrDefault(x => !Ponte.Sim(x, "protegido"));
                    // The first unprotected program. The simulated uninstall must be recorded and
                    // the program count must stay the same.
                    var rd = c.Cmd("d4", "desinstalar", new Dictionary<string, object> { { "chave", Ponte.Texto(prog, "chave") } }, 60000);
                    Conferir(rd != null && Ponte.Sim(rd, "ok") && ctl.Anotado.Contains("desinstalar " + Ponte.Texto(prog, "nome")) && Desinstalador.Listar().Count == qtd,
                        "desinstalar (simulado): " + Ponte.Texto(prog, "nome") + ", e continua instalado");
                    var r5 = c.Cmd("d5", "remover-restos", new Dictionary<string, object> { { "pastas", new[] { "C:\\Windows" } } });
                    // A folder that did not come from the uninstall is refused even after an
                    // uninstall has happened.
                    Conferir(r5 != null && !Ponte.Sim(r5, "ok") && !ctl.Anotado.Any(x => x.StartsWith("remover-restos")), "sobras: pasta que não veio da desinstalação é recusada");
                }
            }
            // O painel do Mago recusa desinstalar sem administrador antes de abrir o Windows.
            var semAdmin = Desinstalador.Listar().FirstOrDefault(x => !x.Protegido && !x.DoUsuario);
            // Runs only when there is a program that is neither protected nor per-user.
            if (semAdmin != null)
            {
                // With simulation off and Admin false, the check expects a refusal that mentions
                // administrator before anything is opened.
                var ctlAdmin = new ControleCelular { Pago = () => true, Simular = false, Admin = () => false };
                var rAdmin = ctlAdmin.Executar("desinstalar", new Dictionary<string, object> { { "chave", semAdmin.Chave } }, "teste");
                Conferir(!rAdmin.Ok && rAdmin.Texto.Contains("administrador"), "sem administrador: desinstalar programa de todos os usuários é recusado antes de abrir");
                ctlAdmin.Dispose();
            }
            // Disposes the light controller and the main controller. The processor fan was
            // disposed earlier.
            luz.Dispose();
            ctl.Dispose();
        }

        /// <summary>
        /// Checks how the phone tab behaves: an expired plan warns the phone, renewing reconnects
        /// it without pairing, repeated stop and start leaves one connection loop, the text shared
        /// between tray and panel is parsed, the QR address is built correctly, panel signals reach
        /// the tray, and the list of recent phone actions is read.
        /// </summary>
        static void AbaCelular(string pasta)
        {
            rel.AppendLine("[ABA CELULAR] plano vencido avisa o celular, renovar volta sozinho, situação para o painel e sinais");
            var ctl = new ControleCelular();
            ctl.Pago = () => true;
            string arq = Path.Combine(pasta, "ponte-aba-" + Guid.NewGuid().ToString("N") + ".txt");
            // Not in a using block, because this bridge is stopped and started several times
            // before the explicit Parar at the end.
            var p = new Ponte(arq, ctl.Executar, ctl.Estado) { IntervaloEstadoMs = 500 };
            p.Iniciar();
            Ate(() => p.Conectado);
            var par = Parear(p, "Celular da aba");
            using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(par, "token")))
            {
                Conferir(c.Abriu && Ate(() => p.Celulares.Count == 1), "celular pareado e conectado");
                // Stops with a reason. The phone is expected to receive a "plano-vencido" event
                // first, then a "pc" message with online false.
                p.PararComAviso("plano-vencido");
                var ev = c.Esperar(x => Ponte.Texto(x, "t") == "evento" && Ponte.Texto(x, "tipo") == "plano-vencido", 5000);
                var perdeu = c.Esperar(x => Ponte.Texto(x, "t") == "pc" && !Ponte.Sim(x, "online"), 5000);
                Conferir(ev != null, "plano vencido: o celular recebe o motivo");
                Conferir(perdeu != null && !p.Conectado, "e depois fica sabendo que o PC saiu");
                // With the PC away, even a paid command is refused.
                var recusa = c.Cmd("x1", "limpeza");
                Conferir(recusa != null && !Ponte.Sim(recusa, "ok"), "com o plano vencido nenhum comando passa");

                // The same Ponte object is started again. The phone must see online = true without
                // a new pairing.
                p.Iniciar();
                Conferir(Ate(() => p.Conectado) && c.Esperar(x => Ponte.Texto(x, "t") == "pc" && Ponte.Sim(x, "online"), 8000) != null,
                    "renovou: o celular é avisado que o PC voltou, sem parear de novo");
                Thread.Sleep(4000);
                // The "online" message was already removed by Esperar. Any "pc" message queued
                // during the 4 s pause means the connection kept dropping and coming back.
                int voltas = c.Quantos("pc");
                Conferir(voltas == 0 && p.Conectado, "renovou: uma conexão só (nenhuma briga de duas conexões do mesmo PC em 4 s)");
                var depois = c.Cmd("x2", "estado");
                Conferir(depois != null && Ponte.Sim(depois, "ok"), "renovou: comandos funcionam de novo");

                // Three fast stop-and-start cycles. The bridge must still connect within 15 s.
                for (int i = 0; i < 3; i++) { p.Parar(); p.Iniciar(); }
                Conferir(Ate(() => p.Conectado, 15000), "vence e renova 3 vezes seguidas: termina conectado");
                Thread.Sleep(7000);
                // After settling for 7 s, exactly one connection loop may still be running.
                Conferir(p.LacosVivos == 1 && p.Conectado, "vence e renova: sobra exatamente 1 laço de conexão vivo (" + p.LacosVivos + ")");
            }
            p.Parar();
            ctl.Dispose();

            // Bandeja: situação e QR saem daí, e têm que bater com o que o painel mostra.
            var bp = new Ponte.Celular { Dev = "d1", Nome = "moto g84\nlinha", Online = true };
            // A round trip through the tray text and the panel parser. The newline in the phone
            // name is expected to become a space.
            var sit = Tela.LerSituacaoCelular(Bandeja.EstadoCelularTexto(true, true, bp, 0L), true);
            Conferir(sit.Pago && sit.Servidor && sit.Online && sit.Celular == "moto g84 linha",
                "situação: pago, servidor, nome do celular (sem quebra de linha) e app aberto");
            var sem = Tela.LerSituacaoCelular(Bandeja.EstadoCelularTexto(true, true, null, 0L), true);
            Conferir(!sem.TemCelular && !sem.Online, "situação: sem celular conectado");
            var velho = Tela.LerSituacaoCelular(Bandeja.EstadoCelularTexto(true, true, bp, 0L), false);
            // When the second argument is false, the tray is treated as closed and the whole file
            // is ignored.
            Conferir(!velho.Bandeja && !velho.Pago && !velho.TemCelular, "situação: com o ícone do relógio fechado, o arquivo velho não vale");
            Conferir(!Tela.LerSituacaoCelular(null, true).Pago, "situação: sem arquivo, nada ligado");
            // The QR address replaces conectar.html with the app folder and carries the PC id,
            // code and name in the fragment as p, c and n. Spaces become %20 and non-ASCII letters
            // are percent-encoded UTF-8.
            string url = Bandeja.EnderecoDoApp("https://servidor.example/app/conectar.html", "0123456789abcdef0123456789abcdef", "AB12CD34", "PC DO JOÃO");
            Conferir(url == "https://servidor.example/app/#p=0123456789abcdef0123456789abcdef&c=AB12CD34&n=PC%20DO%20JO%C3%83O",
                "QR: endereço do app igual ao da página do navegador (" + url + ")");
            // A query string on the page address must be kept before the fragment.
            string urlLocal = Bandeja.EnderecoDoApp("http://192.168.1.2:5500/app/conectar.html?ponte=http%3A%2F%2F192.168.1.2%3A8799",
                "0123456789abcdef0123456789abcdef", "AB12CD34", "NEXUS");
            Conferir(urlLocal == "http://192.168.1.2:5500/app/?ponte=http%3A%2F%2F192.168.1.2%3A8799#p=0123456789abcdef0123456789abcdef&c=AB12CD34&n=NEXUS",
                "QR: no teste em casa o ?ponte= segue junto (" + urlLocal + ")");
            // Version 6 or lower is expected, so the code stays small enough to scan easily.
            Conferir(QrCodigo.Gerar(url).Versao <= 6, "QR: o endereço cabe num QR pequeno (versão " + QrCodigo.Gerar(url).Versao + ", fácil de ler pela câmera)");

            // O texto que a bandeja grava e o painel lê (QR do pareamento).
            var qr = Tela.LerQr("criado=100\nurl=" + url + "\nnavegador=https://x/#pc=1\ncodigo=AB12CD34\nexpira=200");
            // The panel reads the key=value lines the tray writes. The "navegador" line is not
            // part of this check.
            Conferir(qr != null && qr.Url == url && qr.Codigo == "AB12CD34" && qr.Criado == 100 && qr.Expira == 200 && qr.Erro == "",
                "QR: o painel lê o arquivo que a bandeja grava");
            // An "erro" line reaches the panel, and an empty text gives null instead of throwing.
            Conferir(Tela.LerQr("criado=5\nerro=Sem internet").Erro == "Sem internet" && Tela.LerQr("") == null, "QR: erro chega ao painel, arquivo vazio não quebra");
            var situ = Tela.LerSituacaoCelular(Bandeja.EstadoCelularTexto(true, true, bp, 12345), true);
            // The pairing time written by the tray comes through unchanged in Pareado.
            Conferir(situ.Pareado == 12345, "QR: a hora do pareamento chega ao painel (o QR some sozinho depois)");
            // Sinais do painel: os pedidos chegam à bandeja na hora.
            string sinal = "Local\\MagoTesteSinal" + Guid.NewGuid().ToString("N");
            // The counter is incremented from the listener's thread, so Interlocked is used. The
            // event name lives in the Local namespace and gets a GUID, so it never clashes with a
            // real one.
            int chegou = 0;
            Bandeja.OuvirSinal(sinal, () => Interlocked.Increment(ref chegou));
            for (int i = 0; i < 2; i++)
            {
                EventWaitHandle ev1;
                // Opens the event created by OuvirSinal and signals it once. Waiting for each
                // count before the next Set keeps two quick signals from merging into one wake-up.
                if (EventWaitHandle.TryOpenExisting(sinal, out ev1)) { ev1.Set(); ev1.Dispose(); }
                int esperado = i + 1;
                Ate(() => chegou >= esperado, 3000);
            }
            Conferir(chegou == 2, "sinais do painel: os 2 pedidos chegaram à bandeja (" + chegou + ")");

            // Últimas ações do celular (Tela.UltimasAcoesDoCelular): só dele, sem simulação, a mais nova primeiro.
            string hist = Path.Combine(pasta, "hist-" + Guid.NewGuid().ToString("N") + ".log");
            // Five sample lines: two phone actions, one action that does not mention the phone,
            // one marked as simulation, and one malformed line. Only the two phone actions should
            // be returned.
            File.WriteAllLines(hist, new[]
            {
                "2026-09-29 07:12:57  Inicialização mudada pelo celular (Celular Android): Spotify",
                "2026-09-29 07:13:00  LIMPEZA",
                "2026-09-29 07:14:00  [simulacao] APLICAR 1 ajustes pelo celular",
                "2026-09-29 07:15:02  Internet para jogos (celular): CS2 e Dota 2 3 ms",
                "linha estragada celular"
            });
            var acoes = Tela.UltimasAcoesDoCelular(8, hist);
            // Newest first. The time is reformatted as day/month and hours:minutes, and the
            // earlier phone action comes second.
            Conferir(acoes.Count == 2 && acoes[0].Item1 == "29/09 07:15" && acoes[0].Item2.StartsWith("Internet para jogos") && acoes[1].Item2.Contains("Spotify"),
                "últimas ações: só as do celular, sem simulação, a mais nova primeiro (" + acoes.Count + ")");
            // A limit of 1 returns one entry, and a missing file returns an empty list instead of
            // throwing.
            Conferir(Tela.UltimasAcoesDoCelular(1, hist).Count == 1 && Tela.UltimasAcoesDoCelular(8, Path.Combine(pasta, "nao-existe.log")).Count == 0,
                "últimas ações: respeita o limite e sem arquivo não quebra");
        }

        /// <summary>
        /// Runs the animation checks twice, with a fake light that first lacks and then has its own
        /// board chip modes. Without the chip, the bridge must draw frames itself. With the chip,
        /// it must pass the mode to the board and send no frames. In both passes, unknown effects
        /// are refused and "Original" stops the engine.
        /// </summary>
        static void Animacoes(string pasta)
        {
            rel.AppendLine("[ANIMACOES] Varredura, Agua e Onda pelo celular, em PC sem placa de chip e com placa de chip (luz de mentira)");
            foreach (bool chip in new[] { false, true })
            {
                string rotulo = chip ? "com placa de chip" : "sem placa de chip";
                string arq = Path.Combine(pasta, "luzanim-" + Guid.NewGuid().ToString("N") + ".txt");
                string orig = arq + ".orig";
                // SoModoDoChipNaPlaca switches between the two passes. The fake light counts the
                // frames it receives in Quadros and keeps the last state of each part in Est.
                var luz = new TesteControleLuzes.LuzFalsa { SoModoDoChipNaPlaca = chip, MemSemAnimacoesDaPlaca = true };
                var luzCtl = new ControleLuzes(luz, new LuzesConfig { Modo = "Fixa", Cor = "#8300FF", VarreduraFeita = true }, arq, orig);
                luzCtl.EsperaEntreGravacoesMs = 0;
                luzCtl.Iniciar(0);
                DateTime relogio = DateTime.UtcNow;
                var ctl = new ControleCelular();
                ctl.Pago = () => true;
                ctl.Luzes = () => luzCtl;
                ctl.SituacaoLuzes = () => "ok";
                // Test-controlled clock, moved forward by 2 s before each light command to get
                // past the once-per-second limit.
                ctl.Agora = () => relogio;
                using (var p = NovaPonteConectada(pasta, ctl))
                using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(Parear(p, "Animacoes " + rotulo), "token")))
                {
                    var est = c.Cmd("a0", "estado");
                    var lista = ((est["estado"] as Dictionary<string, object>)["luzes"] as Dictionary<string, object>)["modos"] as ArrayList;
                    var cods = lista.Cast<Dictionary<string, object>>().Select(m => Ponte.Texto(m, "cod")).ToList();
                    Conferir(cods.Contains("Varredura") && cods.Contains("Agua") && cods.Contains("Onda"), "[" + rotulo + "] o estado do celular lista Varredura, Agua e Onda (" + String.Join(",", cods.ToArray()) + ")");
                    // "PontoQueCorre" must be listed only in the pass without the chip.
                    Conferir(cods.Contains("PontoQueCorre") == !chip, "[" + rotulo + "] e o Ponto que corre " + (chip ? "nao aparece" : "aparece"));
                    int seq = 0;
                    foreach (string efeito in new[] { "Varredura", "Agua", "Onda" })
                    {
                        relogio = relogio.AddSeconds(2);
                        // Frame count before the command, used to measure how many frames the
                        // effect produced.
                        int antes = luz.Quadros;
                        var r = c.Cmd("a" + (++seq), "luzes", new Dictionary<string, object> { { "modo", efeito } });
                        bool recebeu = r != null && Ponte.Sim(r, "ok");
                        // Runs one controller cycle by hand, then waits 900 ms so a running
                        // animation has time to produce frames.
                        luzCtl.Ciclo();
                        Thread.Sleep(900);
                        if (chip)
                            // A placa de chip faz a animação dela: o Mago passa o modo uma vez e não manda quadros.
                            Conferir(recebeu && luzCtl.Config.Modo == efeito && luz.Quadros == antes && luz.Est["placa"].StartsWith(efeito.ToLowerInvariant() + ":"),
                                "[" + rotulo + "] celular pede " + efeito + ": a placa recebe o modo do chip e ninguem leva quadro (" + luz.Est["placa"] + ")");
                        else
                            // Sem chip, o Mago desenha quadro a quadro nas duas pecas.
                            Conferir(recebeu && luzCtl.Config.Modo == efeito && luz.Quadros > antes + 5 && luz.Est["placa"].StartsWith("quadro:") && luz.Est["mem"].StartsWith("quadro:"),
                                "[" + rotulo + "] celular pede " + efeito + ": o Mago desenha quadro a quadro nas duas pecas (" + (luz.Quadros - antes) + " quadros)");
                    }
                    // Um efeito que nao existe pelo celular segue recusado, e o da fabrica volta nas duas pecas de uma vez.
                    relogio = relogio.AddSeconds(2);
                    var r2 = c.Cmd("a9", "luzes", new Dictionary<string, object> { { "modo", "Meteoro" } });
                    // An effect that does not exist is refused with a "não está disponível"
                    // message in both passes.
                    Conferir(r2 != null && !Ponte.Sim(r2, "ok") && Ponte.Texto(r2, "texto").Contains("não está disponível"), "[" + rotulo + "] efeito que nao existe continua recusado");
                    relogio = relogio.AddSeconds(2);
                    var r3 = c.Cmd("a10", "luzes", new Dictionary<string, object> { { "modo", "Original" } });
                    luzCtl.Ciclo();
                    // After the cycle and 600 ms, the frame count is taken and checked again 300
                    // ms later. No change means the animation has stopped, and both parts must be
                    // back in their factory states.
                    Thread.Sleep(600);
                    int antes2 = luz.Quadros;
                    Thread.Sleep(300);
                    Conferir(r3 != null && Ponte.Sim(r3, "ok") && luz.Quadros == antes2 && luz.Est["placa"] == "vermelho-fabrica" && luz.Est["mem"] == "arco-iris",
                        "[" + rotulo + "] 'Como veio' pelo celular para o motor e devolve as pecas (" + luz.Est["placa"] + ")");
                }
                luzCtl.Dispose();
                ctl.Dispose();
            }
        }

        /// <summary>
        /// Returns the "dados" object of a reply, or null when the reply is null, has no "dados"
        /// key, or holds something other than an object there.
        /// </summary>
        static Dictionary<string, object> Dados(Dictionary<string, object> r)
        {
            return r == null || !r.ContainsKey("dados") ? null : r["dados"] as Dictionary<string, object>;
        }
        /// <summary>
        /// Returns the "lista" array of a data object, or null when the data object is null.
        /// </summary>
        static ArrayList Lista(Dictionary<string, object> d)
        {
            return d == null ? null : d["lista"] as ArrayList;
        }

        // Ponte já conectada, que também repassa ao celular os avisos do controle.
        static Ponte NovaPonteConectada(string pasta, ControleCelular ctl)
        {
            // Evento is wired before Iniciar so no controller event is missed. The wait is the
            // default 10 s, and the bridge is returned even if it has not connected, in which case
            // the later checks fail.
            var p = NovaPonte(pasta, ctl);
            ctl.Evento = e => p.Enviar(e);
            p.Iniciar();
            Ate(() => p.Conectado);
            return p;
        }

        /// <summary>
        /// Etapa 1: the optimization list with risk labels and "new" marks, apply and undo with and
        /// without the paid key, running every optimization with progress events, the full cleanup,
        /// one heavy job at a time, and the administrator refusal.
        /// </summary>
        static void Etapa1(string pasta)
        {
            rel.AppendLine("[ETAPA 1] otimizações, Otimizar agora, desfazer e limpeza completa (simulado)");
            bool pago = true;
            var ctl = new ControleCelular { Pago = () => pago };
            using (var p = NovaPonteConectada(pasta, ctl))
            {
                var par = Parear(p, "Etapa 1");
                using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(par, "token")))
                {
                    // Lista das otimizações: todas, com o selo de risco; a mensagem grande passa pelo servidor.
                    var r = c.Cmd("o1", "otimizacoes", null, 60000);
                    var lista = Lista(Dados(r));
                    Conferir(r != null && Ponte.Sim(r, "ok") && lista != null && lista.Count == Catalogo.Todos().Count,
                        "lista das otimizações chegou inteira (" + (lista == null ? 0 : lista.Count) + ", mensagem grande passou pelo servidor)");
                    var dados = Dados(r);
                    // -1 marks missing data, so a missing percentage fails the 0 to 100 range
                    // check below.
                    int pct = dados == null ? -1 : Ponte.Numero(dados, "porcentagem");
                    Conferir(pct >= 0 && pct <= 100, "porcentagem otimizado entre 0 e 100 (" + pct + "%)");
                    var j = lista == null ? null : lista[0] as Dictionary<string, object>;
                    Conferir(j != null && Ponte.Texto(j, "nome") != "" && new[] { "seguro", "moderado", "arriscado" }.Contains(Ponte.Texto(j, "risco")),
                        "cada otimização vem com nome e selo de risco");
                    // A marca de novidade tem que chegar igual a do PC.
                    var marcados = lista == null ? new List<string>() : lista.Cast<Dictionary<string, object>>().Where(x => Ponte.Sim(x, "novo")).Select(x => Ponte.Texto(x, "id")).ToList();
                    // SequenceEqual also compares order, so the phone must receive the "new" marks
                    // in catalogue order.
                    var deVerdade = Catalogo.Todos().Where(a => a.Novo).Select(a => a.Id).ToList();
                    Conferir(marcados.SequenceEqual(deVerdade), "a marca de novidade chega ao celular (" + String.Join(", ", marcados) + ")");
                    var est = c.Cmd("o2", "estado");
                    // The live state must report the same percentage as the list reply.
                    Conferir(est != null && Ponte.Numero(est["estado"] as Dictionary<string, object>, "otimizado") == pct,
                        "o estado ao vivo passa a trazer o % otimizado");

                    string id = Ponte.Texto(j, "id");
                    // Aplicar uma pelo servidor simulado.
                    var r2 = c.Cmd("o3", "ajuste", new Dictionary<string, object> { { "id", id }, { "aplicar", true } }, 60000);
                    // The first optimization in the list is applied. The expected Anotado entry is
                    // "ajuste <id> aplicar".
                    Conferir(r2 != null && Ponte.Sim(r2, "ok") && ctl.Anotado.Contains("ajuste " + id + " aplicar"), "aplicar uma otimização pelo celular (simulado)");
                    // Recusas: nao existe, sem chave paga para aplicar, e desfazer continua liberado.
                    var r3 = c.Cmd("o4", "ajuste", new Dictionary<string, object> { { "id", "nao-existe" }, { "aplicar", true } }, 8000);
                    // An unknown id is refused even with the paid key.
                    Conferir(r3 != null && !Ponte.Sim(r3, "ok"), "otimização que não existe: recusa");
                    pago = false;
                    var r4 = c.Cmd("o5", "ajuste", new Dictionary<string, object> { { "id", id }, { "aplicar", true } }, 8000);
                    // Without the key, applying is refused but undoing is still accepted and
                    // recorded as "ajuste <id> desfazer".
                    Conferir(r4 != null && !Ponte.Sim(r4, "ok") && Ponte.Texto(r4, "texto").Contains("versão paga"), "sem chave: aplicar é recusado");
                    var r5 = c.Cmd("o6", "ajuste", new Dictionary<string, object> { { "id", id }, { "aplicar", false } }, 60000);
                    Conferir(r5 != null && Ponte.Sim(r5, "ok") && ctl.Anotado.Contains("ajuste " + id + " desfazer"), "sem chave: desfazer continua liberado (igual à tela)");
                    var r6 = c.Cmd("o7", "desfazer-tudo", null, 60000);
                    Conferir(r6 != null && Ponte.Sim(r6, "ok"), "sem chave: desfazer tudo continua liberado");
                    // The key is turned back on before the heavy jobs.
                    pago = true;

                    // Otimizar agora: disparado pelo celular, e o progresso chega passo a passo.
                    var r7 = c.Cmd("o8", "otimizar-agora", new Dictionary<string, object> { { "ponto", true } }, 120000);
                    // Up to 120 s for the whole run. Progress events are counted without removing
                    // them.
                    Conferir(r7 != null && Ponte.Sim(r7, "ok") && ctl.Anotado.Any(x => x.StartsWith("otimizar-agora ")),
                        "Otimizar agora pelo celular (simulado): " + (r7 == null ? "" : Ponte.Texto(r7, "texto")));
                    Conferir(c.Quantos("evento") > 0, "o celular recebeu o progresso passo a passo (" + c.Quantos("evento") + " avisos)");

                    // Limpeza completa: lista com o tamanho de cada item, e limpar so o marcado.
                    var r8 = c.Cmd("o9", "limpeza-lista", null, 120000);
                    // The list must have as many items as Ferramentas.ItensDeLimpeza. The total
                    // size goes into the report.
                    var itens = Lista(Dados(r8));
                    Conferir(itens != null && itens.Count == Ferramentas.ItensDeLimpeza().Count,
                        "lista da limpeza com o tamanho de cada item (" + (itens == null ? 0 : itens.Count) + " itens, total " + Ponte.Texto(Dados(r8), "total") + ")");
                    var lix = itens == null ? null : itens.Cast<Dictionary<string, object>>().FirstOrDefault(x => Ponte.Texto(x, "nome") == "Lixeira");
                    // The recycle bin item must come unchecked, and the check also passes when the
                    // item is absent.
                    Conferir(lix == null || !Ponte.Sim(lix, "marcado"), "a Lixeira vem desmarcada (igual à tela)");
                    string qual = itens == null ? "" : Ponte.Texto(itens[0] as Dictionary<string, object>, "nome");
                    var r9 = c.Cmd("o10", "limpar", new Dictionary<string, object> { { "itens", new[] { qual } } }, 120000);
                    // Only the first item's name is sent, and the record must be "limpar <name>".
                    Conferir(r9 != null && Ponte.Sim(r9, "ok") && ctl.Anotado.Contains("limpar " + qual), "limpar só o item marcado (simulado): " + (r9 == null ? "" : Ponte.Texto(r9, "texto")));
                    var r10 = c.Cmd("o11", "limpar", new Dictionary<string, object> { { "itens", new string[0] } }, 8000);
                    // An empty selection is refused.
                    Conferir(r10 != null && !Ponte.Sim(r10, "ok"), "limpar sem nada marcado: recusa");

                    // Dois trabalhos pesados ao mesmo tempo: o segundo espera o primeiro.
                    c.Mandar(new Dictionary<string, object> { { "t", "cmd" }, { "id", "p1" }, { "cmd", "otimizar-agora" }, { "args", new Dictionary<string, object>() } });
                    // The first heavy job is sent without waiting for its reply. The 150 ms pause
                    // lets it start, so the next apply is refused with a message containing
                    // "terminando". The first job's reply is then awaited for up to 120 s.
                    Thread.Sleep(150);
                    var r11 = c.Cmd("p2", "ajuste", new Dictionary<string, object> { { "id", id }, { "aplicar", true } }, 8000);
                    var r12 = c.Esperar(x => Ponte.Texto(x, "t") == "resp" && Ponte.Texto(x, "id") == "p1", 120000);
                    Conferir(r12 != null && Ponte.Sim(r12, "ok") && r11 != null && !Ponte.Sim(r11, "ok") && Ponte.Texto(r11, "texto").Contains("terminando"),
                        "dois trabalhos pesados juntos: o segundo espera o primeiro");
                }
            }
            // O painel do Mago recusa sem administrador antes de mudar qualquer coisa no Windows.
            var ctlAdmin = new ControleCelular { Pago = () => true, Simular = false, Admin = () => false };
            // Simulation is off and Admin is false. Both applying and running every optimization
            // must be refused with a message about administrator before anything changes.
            var rApp = ctlAdmin.Executar("ajuste", new Dictionary<string, object> { { "id", Catalogo.Todos()[0].Id }, { "aplicar", true } }, "teste");
            var rOtim = ctlAdmin.Executar("otimizar-agora", new Dictionary<string, object>(), "teste");
            Conferir(!rApp.Ok && rApp.Texto.Contains("administrador") && !rOtim.Ok && rOtim.Texto.Contains("administrador"),
                "sem administrador: aplicar e Otimizar agora são recusados antes de mudar algo");
            ctlAdmin.Dispose();
            ctl.Dispose();
        }

        /// <summary>
        /// Fake check-up input: one main screen running at 60 Hz that supports 144 Hz, on a single
        /// graphics card. The device name "\\.\DISPLAY9" is what the checkup-hz record is compared
        /// against.
        /// </summary>
        static CheckupJogos.Entrada PcDoCheckup()
        {
            return new CheckupJogos.Entrada
            {
                Telas = { new CheckupJogos.Tela { Dispositivo = "\\\\.\\DISPLAY9", Adaptador = "NVIDIA GeForce RTX 4060", Largura = 1920, Altura = 1080,
                    HzAgora = 60, HzMax = 144, Principal = true } },
                PlacasDeVideo = { "NVIDIA GeForce RTX 4060" }
            };
        }

        // Etapa 2: manutenção pelo celular: inicialização, manutenção semanal, programas, drivers,
        // disco, internet, check-up, vírus e PC lento. Tudo simulado: nada toca no Windows de verdade.
        static void Etapa2(string pasta)
        {
            rel.AppendLine("[ETAPA 2] manutenção: inicialização, programas, drivers, disco, internet e check-up (simulado)");
            bool pago = true;
            // ColetarCheckup returns the fake screen, so the check-up finding and the 144 Hz fix
            // come from PcDoCheckup.
            var ctl = new ControleCelular { Pago = () => pago, ColetarCheckup = PcDoCheckup };
            using (var p = NovaPonteConectada(pasta, ctl))
            {
                var par = Parear(p, "Etapa 2");
                using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(par, "token")))
                {
                    // Inicializacao: ligar e desligar pelo celular. O Windows nao muda (simulacao).
                    var ri = c.Cmd("i1", "inicializacao", null, 60000);
                    // The startup list must match the local Inicializacao.Listar in size.
                    var li = Lista(Dados(ri));
                    int total = Inicializacao.Listar().Count;
                    Conferir(ri != null && Ponte.Sim(ri, "ok") && li != null && li.Count == total, "inicialização: a lista chegou inteira (" + (li == null ? 0 : li.Count) + " de " + total + ")");
                    var item = li != null && li.Count > 0 ? li[0] as Dictionary<string, object> : null;
                    if (item != null)
                    {
                        bool atual = Ponte.Sim(item, "ativo");
                        string id = Ponte.Texto(item, "id");
                        // Asks for the opposite of the current state. The record uses
                        // bool.ToString, for example "inicializacao <id> False".
                        var re = c.Cmd("i2", "inicializacao-definir", new Dictionary<string, object> { { "id", id }, { "ligar", !atual } }, 30000);
                        Conferir(re != null && Ponte.Sim(re, "ok") && ctl.Anotado.Contains("inicializacao " + id + " " + (!atual)), "inicialização: ligar/desligar pelo celular (simulado): " + (re == null ? "" : Ponte.Texto(re, "texto")));
                        // The real startup entry must keep its earlier state, since the command
                        // was only simulated.
                        Conferir(Inicializacao.Listar().First(x => ControleCelular.IdInicio(x) == id).Ativo == atual, "inicialização: o Windows ficou como estava (simulação não mexeu)");
                        // Pedir o que ja esta nao muda nada.
                        var re2 = c.Cmd("i3", "inicializacao-definir", new Dictionary<string, object> { { "id", id }, { "ligar", atual } }, 8000);
                        // Asking for the current state gives ok with a "já estava" message.
                        Conferir(re2 != null && Ponte.Sim(re2, "ok") && Ponte.Texto(re2, "texto").Contains("já estava"), "inicialização: pedir o que já está não muda nada");
                    }
                    // An id that matches no program is refused.
                    var ri2 = c.Cmd("i4", "inicializacao-definir", new Dictionary<string, object> { { "id", "nao|existe" }, { "ligar", false } }, 8000);
                    Conferir(ri2 != null && !Ponte.Sim(ri2, "ok"), "inicialização: programa que não existe é recusado");

                    // Manutenção semanal: o celular vê e muda o mesmo interruptor do PC (simulado).
                    var rs = c.Cmd("s1", "semanal", null, 8000);
                    // The weekly maintenance data must carry "resumo", "admin" and "ultima", and
                    // its switch must match ManutencaoSemanal.Ligado.
                    var ds = Dados(rs);
                    bool ligado = ds != null && Ponte.Sim(ds, "ligado");
                    Conferir(rs != null && Ponte.Sim(rs, "ok") && ds != null && ds.ContainsKey("resumo") && ds.ContainsKey("admin") && ds.ContainsKey("ultima"), "semanal: o estado chegou ao celular");
                    Conferir(ligado == ManutencaoSemanal.Ligado(), "semanal: o celular vê o mesmo interruptor do PC");
                    var rs2 = c.Cmd("s2", "semanal-definir", new Dictionary<string, object> { { "ligar", !ligado } }, 8000);
                    Conferir(rs2 != null && Ponte.Sim(rs2, "ok") && ctl.Anotado.Contains("semanal " + (!ligado)), "semanal: ligar/desligar pelo celular (simulado)");
                    Conferir(ManutencaoSemanal.Ligado() == ligado, "semanal: o interruptor do PC ficou como estava (simulação não mexeu)");
                    var rs3 = c.Cmd("s3", "semanal-definir", new Dictionary<string, object> { { "ligar", ligado } }, 8000);
                    Conferir(rs3 != null && Ponte.Sim(rs3, "ok") && Ponte.Texto(rs3, "texto").Contains("já estava"), "semanal: pedir o que já está não muda nada");
                    pago = false;
                    // Anotado size before the unpaid attempt. An unchanged count proves nothing
                    // ran.
                    int anotados = ctl.Anotado.Count;
                    var rs4 = c.Cmd("s4", "semanal-definir", new Dictionary<string, object> { { "ligar", !ligado } }, 8000);
                    Conferir(rs4 != null && !Ponte.Sim(rs4, "ok") && ctl.Anotado.Count == anotados, "semanal: sem a chave paga o celular não liga a manutenção");
                    pago = true;

                    // Programas: procurar atualizações, atualizar o marcado e pular o protegido.
                    var ra0 = c.Cmd("a0", "atualizar", new Dictionary<string, object> { { "ids", new[] { "x" } } }, 8000);
                    // Updating before any search is refused.
                    Conferir(ra0 != null && !Ponte.Sim(ra0, "ok"), "programas: atualizar antes de procurar é recusado");
                    var ra = c.Cmd("a1", "atualizacoes", null, 60000);
                    var la = Lista(Dados(ra));
                    // The number of updates is expected to match what Atualizador.Interpretar gets
                    // from its test sample.
                    var esperadas = Atualizador.Interpretar(Atualizador.AmostraDeTeste());
                    Conferir(la != null && la.Count == esperadas.Count, "programas: a lista chegou (" + (la == null ? 0 : la.Count) + " atualizações)");
                    var protegido = la == null ? null : la.Cast<Dictionary<string, object>>().FirstOrDefault(x => Ponte.Sim(x, "protegido"));
                    var marcado = la == null ? null : la.Cast<Dictionary<string, object>>().FirstOrDefault(x => !Ponte.Sim(x, "protegido") && Ponte.Sim(x, "marcado"));
                    Conferir(protegido == null || !Ponte.Sim(protegido, "marcado"), "programas: o protegido vem desmarcado (igual à tela)");
                    var ids = new List<string>();
                    if (marcado != null) ids.Add(Ponte.Texto(marcado, "id"));
                    if (protegido != null) ids.Add(Ponte.Texto(protegido, "id"));
                    // Sends one checked item and the protected item. The record must contain the
                    // checked id and leave out the protected one.
                    var ru = c.Cmd("a2", "atualizar", new Dictionary<string, object> { { "ids", ids.ToArray() } }, 60000);
                    string anotado = ctl.Anotado.FirstOrDefault(x => x.StartsWith("atualizar ")) ?? "";
                    Conferir(ru != null && Ponte.Sim(ru, "ok") && marcado != null && anotado.Contains(Ponte.Texto(marcado, "id")) && (protegido == null || !anotado.Contains(Ponte.Texto(protegido, "id"))),
                        "programas: atualiza o marcado e pula o protegido (" + anotado + ")");

                    // Drivers: lista com as datas e instalar com ponto de restauração.
                    var rd = c.Cmd("d1", "drivers", null, 60000);
                    // One driver, with the current and new dates joined by an arrow. The video
                    // driver card comes in "videos".
                    var ld = Lista(Dados(rd));
                    Conferir(ld != null && ld.Count == 1 && Ponte.Texto(ld[0] as Dictionary<string, object>, "datas").Contains("→"), "drivers: a lista chegou com as datas atual e nova");
                    Conferir(Dados(rd) != null && Dados(rd)["videos"] is ArrayList, "drivers: o cartão do driver de vídeo vem junto");
                    var rd2 = c.Cmd("d2", "instalar-drivers", new Dictionary<string, object> { { "ids", new[] { Ponte.Texto(ld[0] as Dictionary<string, object>, "id") } }, { "ponto", true } }, 60000);
                    // Installing with a restore point is recorded as "instalar-drivers 1
                    // ponto=True", where 1 is the number of drivers.
                    Conferir(rd2 != null && Ponte.Sim(rd2, "ok") && ctl.Anotado.Contains("instalar-drivers 1 ponto=True"), "drivers: instalar com ponto de restauração (simulado)");
                    var rd3 = c.Cmd("d3", "instalar-drivers", new Dictionary<string, object> { { "ids", new string[0] }, { "ponto", true } }, 8000);
                    Conferir(rd3 != null && !Ponte.Sim(rd3, "ok"), "drivers: nada marcado é recusado");

                    // Disco: saúde e otimizar.
                    var rk = c.Cmd("s1", "discos", null, 60000);
                    // The id "s1" was also used for the weekly maintenance, but that reply was
                    // already consumed, so this match is unambiguous.
                    var lk = Lista(Dados(rk));
                    Conferir(lk != null && lk.Count > 0 && Ponte.Texto(lk[0] as Dictionary<string, object>, "saude") != "", "disco: a saúde de " + (lk == null ? 0 : lk.Count) + " disco(s) chegou");
                    // Picks the first disk with at least one volume. The optimize check is skipped
                    // when there is none.
                    var comVolume = lk == null ? null : lk.Cast<Dictionary<string, object>>().FirstOrDefault(x => (x["volumes"] as ArrayList).Count > 0);
                    if (comVolume != null)
                    {
                        int numero = Ponte.Numero(comVolume, "numero");
                        var ro = c.Cmd("s2", "otimizar-disco", new Dictionary<string, object> { { "numero", numero } }, 60000);
                        Conferir(ro != null && Ponte.Sim(ro, "ok") && ctl.Anotado.Contains("otimizar-disco " + numero), "disco: otimizar pelo celular (simulado)");
                    }
                    var ro2 = c.Cmd("s3", "otimizar-disco", new Dictionary<string, object> { { "numero", 99 } }, 8000);
                    // Disk number 99 is expected not to exist and is refused.
                    Conferir(ro2 != null && !Ponte.Sim(ro2, "ok"), "disco: número que não existe é recusado");

                    // Internet: servidores dos jogos e DNS.
                    var rn = c.Cmd("n1", "internet", null, 90000);
                    // The speed test can take a while, so the wait is 90 s. There must be one
                    // result for each entry in InternetJogos.Alvos.
                    var dn = Dados(rn);
                    var alvos = dn == null ? null : dn["alvos"] as ArrayList;
                    Conferir(rn != null && Ponte.Sim(rn, "ok") && alvos != null && alvos.Count == InternetJogos.Alvos.Count && Ponte.Texto(dn, "resumo") != "",
                        "internet: os " + InternetJogos.Alvos.Count + " servidores medidos (" + Ponte.Texto(dn, "resumo") + ")");
                    var dns = dn == null ? null : dn["dns"] as ArrayList;
                    // The first DNS option that is not the one in use. Switching to it must be
                    // recorded as "usar-dns <name>".
                    var outro = dns == null ? null : dns.Cast<Dictionary<string, object>>().FirstOrDefault(x => !Ponte.Sim(x, "atual"));
                    if (outro != null)
                    {
                        var rn2 = c.Cmd("n2", "usar-dns", new Dictionary<string, object> { { "nome", Ponte.Texto(outro, "nome") } }, 30000);
                        Conferir(rn2 != null && Ponte.Sim(rn2, "ok") && ctl.Anotado.Contains("usar-dns " + Ponte.Texto(outro, "nome")), "internet: trocar o DNS pelo celular (simulado)");
                    }
                    var rn3 = c.Cmd("n3", "usar-dns", new Dictionary<string, object> { { "nome", "DNS Inventado" } }, 30000);
                    // A made-up DNS name is refused.
                    Conferir(rn3 != null && !Ponte.Sim(rn3, "ok"), "internet: DNS desconhecido é recusado");

                    // Check-up: monitor abaixo da taxa, com o botão de consertar.
                    var rc = c.Cmd("k1", "checkup", null, 30000);
                    // The finding of type "hz" must offer the button "Usar 144 Hz" and name the
                    // screen. Sending that screen back must record the device and 144.
                    var achados = Dados(rc) == null ? null : Dados(rc)["achados"] as ArrayList;
                    var achadoHz = achados == null ? null : achados.Cast<Dictionary<string, object>>().FirstOrDefault(x => Ponte.Texto(x, "tipo") == "hz");
                    Conferir(achadoHz != null && Ponte.Texto(achadoHz, "botao") == "Usar 144 Hz" && Ponte.Texto(achadoHz, "tela") != "", "check-up: acha o monitor abaixo da taxa, com o botão de consertar");
                    var rc2 = c.Cmd("k2", "checkup-hz", new Dictionary<string, object> { { "tela", Ponte.Texto(achadoHz, "tela") } }, 8000);
                    Conferir(rc2 != null && Ponte.Sim(rc2, "ok") && ctl.Anotado.Contains("checkup-hz \\\\.\\DISPLAY9 144"), "check-up: trocar para 144 Hz pelo celular (simulado)");

                    // Vírus e forçar remoção.
                    var rv = c.Cmd("v1", "virus", null, 30000);
                    // Reads the Windows antivirus status. A threat list and a summary must be
                    // present.
                    Conferir(rv != null && Ponte.Sim(rv, "ok") && Dados(rv) != null && Dados(rv).ContainsKey("ameacas") && Ponte.Texto(Dados(rv), "resumo") != "",
                        "vírus: lê o antivírus do Windows (" + (rv == null || Dados(rv) == null ? "?" : Ponte.Texto(Dados(rv), "resumo")) + ")");
                    var rv2 = c.Cmd("v2", "varrer-virus", null, 30000);
                    // The scan is only recorded in Anotado, not run.
                    Conferir(rv2 != null && Dados(rv2) != null && ctl.Anotado.Contains("varrer-virus"), "vírus: varrer pelo celular (simulado, não varre de verdade)");
                    var rf = c.Cmd("f1", "forcar-remocao", new Dictionary<string, object> { { "chave", "HKCU\\nao\\existe" } }, 8000);
                    // A registry key that does not exist is refused with a message containing "não
                    // está mais instalado".
                    Conferir(rf != null && !Ponte.Sim(rf, "ok") && Ponte.Texto(rf, "texto").Contains("não está mais instalado"), "forçar remoção: programa que não existe é recusado");

                    // PC lento: um diagnóstico falso com o Firefox pesando 9 GB.
                    long gb = 1073741824L;
                    // gb is 2^30 bytes. The fake diagnosis has 16 GB of RAM at 90% use and one
                    // closeable program using 9 GB across 9 processes. That program is expected to
                    // be the first cause, with the "fechar" action.
                    ctl.ColetarDiagnostico = () => new EntradaDiagnostico
                    {
                        RamTotal = 16L * gb,
                        RamPct = 90,
                        Processos = { new ProcPesado { Nome = "firefox", Ram = 9L * gb, Processos = 9, PodeFechar = true } }
                    };
                    var rl = c.Cmd("l1", "lento", null, 30000);
                    var causas = Dados(rl) == null ? null : Dados(rl)["causas"] as ArrayList;
                    Conferir(causas != null && causas.Count >= 1 && Ponte.Texto((Dictionary<string, object>)causas[0], "acao") == "fechar", "lento: o Firefox de 9 GB vem primeiro, com o botão de fechar");
                    var rl2 = c.Cmd("l2", "fechar-programa", new Dictionary<string, object> { { "nome", "explorer" } }, 8000);
                    // A program that is not among the diagnosed causes cannot be closed from the
                    // phone.
                    Conferir(rl2 != null && !Ponte.Sim(rl2, "ok"), "lento: programa fora da lista não fecha pelo celular");
                    var rl3 = c.Cmd("l3", "fechar-programa", new Dictionary<string, object> { { "nome", "firefox" } }, 8000);
                    Conferir(rl3 != null && Ponte.Sim(rl3, "ok") && ctl.Anotado.Contains("fechar-programa firefox"), "lento: fechar o Firefox pelo celular (simulado)");
                    var rl4 = c.Cmd("l4", "paginacao-auto", null, 8000);
                    Conferir(rl4 != null && Ponte.Sim(rl4, "ok") && ctl.Anotado.Contains("paginacao-auto"), "lento: memória virtual automática pelo celular (simulado)");

                    // Sem chave paga: todos os comandos da manutenção são recusados.
                    pago = false;
                    // Runs the 14 maintenance commands without the key. The first one not refused
                    // with "versão paga" records a failure and stops the loop. One success line is
                    // recorded only when all 14 were refused.
                    bool todosRecusados = true;
                    foreach (string cmd in new[] { "inicializacao", "atualizacoes", "drivers", "discos", "internet", "checkup", "usar-dns",
                        "instalar-drivers", "virus", "varrer-virus", "forcar-remocao", "lento", "fechar-programa", "paginacao-auto" })
                    {
                        var rx = c.Cmd("x-" + cmd, cmd, null, 30000);
                        if (rx == null || Ponte.Sim(rx, "ok") || !Ponte.Texto(rx, "texto").Contains("versão paga"))
                        {
                            Conferir(false, "sem chave: " + cmd + " deveria ser recusado");
                            todosRecusados = false;
                            break;
                        }
                    }
                    if (todosRecusados)
                        Conferir(true, "sem chave: os 14 comandos da manutenção são recusados");
                    pago = true;
                }
            }
            // O painel do Mago recusa sem administrador antes de mexer no disco ou no DNS.
            var ctlAdmin = new ControleCelular { Pago = () => true, Simular = false, Admin = () => false };
            // Uses the first disk that has a volume with a drive letter. Both this request and the
            // DNS change must be refused with a message about administrator before anything
            // changes.
            var rDisco = ctlAdmin.Executar("otimizar-disco", new Dictionary<string, object>
                { { "numero", SaudeDisco.Listar().First(disco => disco.Volumes.Any(vol => !String.IsNullOrEmpty(vol.Letra))).Numero } }, "teste");
            var rDns = ctlAdmin.Executar("usar-dns", new Dictionary<string, object> { { "nome", "Cloudflare" } }, "teste");
            Conferir(!rDisco.Ok && rDisco.Texto.Contains("administrador") && !rDns.Ok && rDns.Texto.Contains("administrador"),
                "sem administrador: otimizar disco e trocar DNS são recusados antes de mudar algo");
            ctlAdmin.Dispose();
            ctl.Dispose();
        }

        // Som: volume, mudo, teclas de música e saídas, pelo celular (simulado) e no PC de verdade.
        static void Som(string pasta)
        {
            // Sound: volume, mute, media keys and output devices through the phone in simulation,
            // then a read and an identical write on the real machine, plus the mapping of device
            // names.
            rel.AppendLine("[SOM] volume, mudo e teclas de música (simulado)");
            bool pago = true;
            var ctl = new ControleCelular { Pago = () => pago };
            using (var p = NovaPonteConectada(pasta, ctl))
            {
                var par = Parear(p, "Som");
                using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(par, "token")))
                {
                    // Each call asks for the state with a new GUID id and returns its "som" block,
                    // or null when no reply came.
                    Func<Dictionary<string, object>> som = () =>
                    {
                        var x = c.Cmd("s" + Guid.NewGuid().ToString("N"), "estado");
                        return x == null ? null : (x["estado"] as Dictionary<string, object>)["som"] as Dictionary<string, object>;
                    };
                    // O estado ao vivo traz o volume e o mudo.
                    var e = som();
                    // The sound block must be available and carry both "volume" and "mudo".
                    Conferir(e != null && Ponte.Sim(e, "disponivel") && e.ContainsKey("volume") && e.ContainsKey("mudo"),
                        "leve: o estado ao vivo traz o volume e o mudo");
                    var rv = c.Cmd("v1", "som-volume", new Dictionary<string, object> { { "volume", 75L } });
                    var d = som();
                    // The volume is sent as a long. The record must be "som-volume 75" and the
                    // state must then show 75.
                    Conferir(rv != null && Ponte.Sim(rv, "ok") && ctl.Anotado.Contains("som-volume 75") && Ponte.Numero(d, "volume") == 75,
                        "leve: volume em 75% pelo celular, e o estado mostra 75");
                    var r1 = c.Cmd("m1", "som-mudo", new Dictionary<string, object> { { "mudo", true } });
                    Conferir(r1 != null && Ponte.Sim(r1, "ok") && Ponte.Sim(som(), "mudo"), "leve: mudo pelo celular");
                    // Mexer no volume tira o mudo (o Windows faz isso na barra de som).
                    c.Cmd("v2", "som-volume", new Dictionary<string, object> { { "volume", 30L } });
                    // Changing the volume after muting is expected to clear mute.
                    var d3 = som();
                    Conferir(!Ponte.Sim(d3, "mudo") && Ponte.Numero(d3, "volume") == 30, "leve: mexer no volume tira o mudo (igual à barra do Windows)");
                    var rk = c.Cmd("d1", "som-midia", new Dictionary<string, object> { { "acao", "proxima" } });
                    Conferir(rk != null && Ponte.Sim(rk, "ok") && ctl.Anotado.Contains("som-midia proxima"), "leve: botão de próxima música");
                    int anotados = 0;
                    // Taken under the lock because the controller may add entries from another
                    // thread.
                    lock (ctl.Anotado) anotados = ctl.Anotado.Count;
                    // Valores estranhos são recusados e nada é executado.
                    var r2 = c.Cmd("x1", "som-volume", new Dictionary<string, object> { { "volume", 150L } });
                    // Invalid requests: 150, -1, a missing value, a text value and an unknown
                    // media action. None may be recorded, and the volume must stay 30.
                    var r3 = c.Cmd("x2", "som-volume", new Dictionary<string, object> { { "volume", -1L } });
                    var r4 = c.Cmd("x3", "som-volume", new Dictionary<string, object>());
                    var r5 = c.Cmd("x4", "som-volume", new Dictionary<string, object> { { "volume", "muito" } });
                    var r6 = c.Cmd("x5", "som-midia", new Dictionary<string, object> { { "acao", "formatar" } });
                    bool mandou;
                    lock (ctl.Anotado) mandou = ctl.Anotado.Count != anotados;
                    Conferir(r2 != null && !Ponte.Sim(r2, "ok") && r3 != null && !Ponte.Sim(r3, "ok") && r4 != null && !Ponte.Sim(r4, "ok") && r6 != null && !Ponte.Sim(r6, "ok") && mandou == false && Ponte.Numero(som(), "volume") == 30,
                        "médio: volume 150, -1, vazio e botão inventado são recusados; nada muda");
                    Conferir(r5 != null && !Ponte.Sim(r5, "ok") && Ponte.Numero(som(), "volume") == 30, "médio: volume em texto é recusado");
                    // Sets 30 again before the unpaid checks.
                    c.Cmd("x6", "som-volume", new Dictionary<string, object> { { "volume", 30L } });
                    // Sem chave paga nada muda e o estado segue visível.
                    pago = false;
                    // Without the key, neither volume nor mute may change, and the state still
                    // reads 30.
                    var r7 = c.Cmd("x7", "som-volume", new Dictionary<string, object> { { "volume", 90L } });
                    var r8 = c.Cmd("x8", "som-mudo", new Dictionary<string, object> { { "mudo", true } });
                    Conferir(r7 != null && !Ponte.Sim(r7, "ok") && Ponte.Texto(r7, "texto").Contains("versão paga") && r8 != null && !Ponte.Sim(r8, "ok") && Ponte.Numero(som(), "volume") == 30,
                        "médio: sem chave paga o som fica bloqueado");
                    pago = true;
                    // Saidas: lista, troca a do Windows e recusa suja (simulado, nada toca no Windows de verdade).
                    var dj = som();
                    // The simulation exposes three outputs with ids of the form "{sim}.x", and
                    // "{sim}.alto" is in use at the start.
                    var saidasSim = dj == null ? null : dj["saidas"] as ArrayList;
                    Conferir(saidasSim != null && saidasSim.Count == 3 && Ponte.Texto(dj, "saida") == "{sim}.alto", "saídas: o estado traz as 3 saídas e qual está em uso");
                    var rj1 = c.Cmd("o1", "som-saida", new Dictionary<string, object> { { "id", "{sim}.fone" } });
                    Conferir(rj1 != null && Ponte.Sim(rj1, "ok") && ctl.Anotado.Contains("som-saida {sim}.fone") && Ponte.Texto(som(), "saida") == "{sim}.fone", "saídas: trocar para o fone pelo celular");
                    var rj2 = c.Cmd("o2", "som-saida", new Dictionary<string, object> { { "id", "{sim}.fone" } });
                    // Choosing the output already in use gives ok with a "já sai" message.
                    Conferir(rj2 != null && Ponte.Sim(rj2, "ok") && Ponte.Texto(rj2, "texto").Contains("já sai"), "saídas: escolher a que já está em uso só avisa");
                    int outras;
                    lock (ctl.Anotado) outras = ctl.Anotado.Count(x => x.StartsWith("som-saida"));
                    // An unknown id and a missing id are refused, and the number of "som-saida"
                    // records must not change.
                    var rj3 = c.Cmd("o3", "som-saida", new Dictionary<string, object> { { "id", "{sim}.desligado" } });
                    var rj4 = c.Cmd("o4", "som-saida", new Dictionary<string, object>());
                    int outras2;
                    lock (ctl.Anotado) outras2 = ctl.Anotado.Count(x => x.StartsWith("som-saida"));
                    Conferir(rj3 != null && !Ponte.Sim(rj3, "ok") && rj4 != null && !Ponte.Sim(rj4, "ok") && outras == outras2 && Ponte.Texto(som(), "saida") == "{sim}.fone", "saídas: saída que não existe ou vazia é recusada");
                    pago = false;
                    // The paid flag is switched off for one request and on again at once.
                    var rj5 = c.Cmd("o5", "som-saida", new Dictionary<string, object> { { "id", "{sim}.hdmi" } });
                    pago = true;
                    Conferir(rj5 != null && !Ponte.Sim(rj5, "ok") && Ponte.Texto(som(), "saida") == "{sim}.fone", "saídas: sem chave paga não troca");
                    // 30 trocas seguidas: todas respondidas, termina na última.
                    var ids = new[] { "{sim}.alto", "{sim}.hdmi", "{sim}.fone" };
                    // 30 switches cycle through the three ids. The last, i = 29, uses ids[29 % 3]
                    // = ids[2], the "{sim}.fone" output, which must be the one in use afterwards.
                    for (int i = 0; i < 30; i++)
                        c.Mandar(new Dictionary<string, object> { { "t", "cmd" }, { "id", "q" + i }, { "cmd", "som-saida" }, { "args", new Dictionary<string, object> { { "id", ids[i % 3] } } } });
                    // Counts "q" replies without removing them, under the queue lock.
                    Func<bool> trinta = () => { lock (c.Fila) return c.Fila.Count(x => Ponte.Texto(x, "t") == "resp" && Ponte.Texto(x, "id").StartsWith("q")) >= 30; };
                    Conferir(Ate(trinta, 20000) && Ponte.Texto(som(), "saida") == ids[2], "saídas: 30 trocas seguidas, todas respondidas, termina na última");
                    // Rajada de volume: todas respondidas, a ultima e a que fica.
                    int n = 101;
                    // 101 volume commands with the values 0 to 100. All 101 must be answered with
                    // ok, and the last one, i = 100, leaves the volume at 100.
                    for (int i = 0; i < n; i++)
                        c.Mandar(new Dictionary<string, object> { { "t", "cmd" }, { "id", "b" + i }, { "cmd", "som-volume" }, { "args", new Dictionary<string, object> { { "volume", (long)i } } } });
                    Func<bool> todas = () => { lock (c.Fila) return c.Fila.Count(x => Ponte.Texto(x, "t") == "resp" && Ponte.Texto(x, "id").StartsWith("b") && Ponte.Sim(x, "ok")) >= n; };
                    Conferir(Ate(todas, 30000), "pesado: 101 trocas de volume seguidas, todas respondidas");
                    Conferir(Ponte.Numero(som(), "volume") == 100, "pesado: o volume termina no último valor (100)");
                }
            }
            // Simulated part done. The rest talks to the real sound device.
            ctl.Dispose();
            // De verdade, no PC: le o volume, e so grava o mesmo valor e o mesmo mudo que ja estao la.
            bool lerOk = SomWindows.Ler(out int volAtual, out bool mudoAtual);
            // The read must succeed and give a volume between 0 and 100.
            bool lerSaidaOk = lerOk && volAtual >= 0 && volAtual <= 100;
            Conferir(lerSaidaOk, "real: leu o volume deste PC (" + volAtual + "%" + (mudoAtual ? ", no mudo" : "") + ")");
            if (lerOk)
            {
                // The same mute value is written first. When muted, writing the volume is skipped
                // and counted as success, because of the short-circuit. The values are then read
                // again and compared.
                bool gravaMudo = SomWindows.Mudo(mudoAtual), gravaVol = mudoAtual || SomWindows.Definir(volAtual);
                bool relerOk = SomWindows.Ler(out int volAtual2, out bool mudoAtual2);
                // Os nomes vem do dispositivo USB e do endpoint, como o Windows faz.
                Func<int, string, string, string, string> rotular = (fmt, enu, adap, nome) =>
                {
                    var x = new SomWindows.SaidaSom { Nome = nome };
                    SomWindows.Classificar(x, fmt, enu, adap);
                    return x.Tipo + "|" + x.Rotulo + "|" + x.Aparelho;
                };
                // rotular classifies an output from a number, the device enumerator, the adapter
                // name and the Windows name, and returns "Tipo|Rotulo|Aparelho". Here the numeric
                // prefix of the adapter is expected to be dropped from the device name.
                Conferir(rotular(1, "USB", "3- USB AUDIO", "Alto-falantes (3- USB AUDIO)") == "usb|Fone ou caixa USB|USB AUDIO",
                    "nomes: aparelho USB que o Windows chama de alto-falantes vira 'Fone ou caixa USB' (" + rotular(1, "USB", "3- USB AUDIO", "x") + ")");
                Conferir(rotular(5, "USB", "HyperX Cloud", "Fone (HyperX)") == "usb|Fone USB|HyperX Cloud", "nomes: headset USB vira 'Fone USB'");
                Conferir(rotular(3, "HDAUDIO", "High Definition Audio Device", "Fones de ouvido (HDA)") == "fone|Entrada de fone do PC|High Definition Audio Device",
                    "nomes: fone na placa-mãe vira 'Entrada de fone do PC'");
                Conferir(rotular(1, "HDAUDIO", "Realtek(R) Audio", "Alto-falantes (Realtek)") == "caixa|Caixa de som do PC|Realtek(R) Audio",
                    "nomes: caixa na placa-mãe vira 'Caixa de som do PC'");
                Conferir(rotular(9, "HDAUDIO", "NVIDIA High Definition Audio", "HDMI (NVIDIA)") == "monitor|Monitor ou TV (HDMI)|NVIDIA High Definition Audio",
                    "nomes: HDMI vira 'Monitor ou TV (HDMI)'");
                Conferir(rotular(8, "HDAUDIO", "High Definition Audio Device", "Saída Digital") == "digital|Saída digital (óptica)|High Definition Audio Device",
                    "nomes: SPDIF vira 'Saída digital (óptica)'");
                // Without an adapter name, the Bluetooth device is expected to take the part of
                // the Windows name before the parenthesis.
                Conferir(rotular(3, "BTHHFENUM", "JBL Tune 510BT", "Fone (JBL)") == "bluetooth|Fone Bluetooth|JBL Tune 510BT" && rotular(1, "BTHENUM", "", "Caixa JBL (JBL Go)").StartsWith("bluetooth|Caixa ou fone Bluetooth|Caixa JBL"),
                    "nomes: Bluetooth reconhecido, e sem adaptador usa o nome do Windows");
                // An unknown enumerator falls back to the Windows name for both the label and the
                // device.
                Conferir(rotular(10, "SWD", "", "Virtual Cable") == "outro|Virtual Cable|Virtual Cable", "nomes: aparelho desconhecido fica com o nome do Windows");
                string padrao;
                var saidas = SomWindows.Saidas(out padrao);
                // The output in use must be in the list, and every output must have a name.
                bool temNome = saidas.Count > 0 && saidas.Any(x => x.Id == padrao) && saidas.All(x => !String.IsNullOrEmpty(x.Nome));
                Conferir(temNome, "real: " + saidas.Count + " saída(s) com nome, e a em uso está na lista (" + String.Join(" | ", saidas.Select(x => x.Rotulo + " / " + x.Aparelho + (x.Id == padrao ? " *" : "")).ToArray()) + ")");
                Conferir(saidas.All(x => x.Rotulo.Length > 0 && x.Tipo.Length > 0), "real: toda saída ganhou nome claro e tipo");
                // A em uso e a mesma: escolher ela outra vez nao muda nada.
                bool mesmaOk = saidas.Count > 0 && SomWindows.DefinirSaida(padrao);
                // Choosing the output already in use must succeed and leave it unchanged.
                string saidaDepois; SomWindows.Saidas(out saidaDepois);
                Conferir(mesmaOk && saidaDepois == padrao, "real: escolher a mesma saída funciona e nada muda");
                // Trocar para outra e voltar, só com MAGO_TESTE_TROCAR_SAIDA=1.
                var outra = saidas.FirstOrDefault(x => x.Id != padrao);
                // A real switch to another output, and back, happens only when
                // MAGO_TESTE_TROCAR_SAIDA is "1" and a second output exists.
                if (Environment.GetEnvironmentVariable("MAGO_TESTE_TROCAR_SAIDA") == "1" && outra != null)
                {
                    bool foi = SomWindows.DefinirSaida(outra.Id);
                    string agora; SomWindows.Saidas(out agora);
                    bool voltou = SomWindows.DefinirSaida(padrao);
                    string ficou; SomWindows.Saidas(out ficou);
                    Conferir(foi && agora == outra.Id, "real: trocou de verdade para " + outra.Nome);
                    Conferir(voltou && ficou == padrao, "real: e voltou para a saída de antes");
                }
                // The final real check: both writes succeeded, the second read worked, and volume
                // and mute match the first read.
                Conferir(gravaMudo && gravaVol != false && relerOk != false && volAtual2 == volAtual && mudoAtual2 == mudoAtual,
                    "real: gravou o mesmo volume e mudo, e nada mudou no PC (mudo " + gravaMudo + ", volume " + gravaVol + ", releu " + relerOk + " " + volAtual2 + "% " + mudoAtual2 + ")");
            }
        }


        // Temas: tema do painel guardado no PC, compra de um tema e plano vencido.
        static void Temas(string pasta)
        {
            // Themes: the panel theme saved on the PC, buying a theme and what still works when
            // the plan has expired.
            rel.AppendLine("[TEMAS] tema do painel guardado no PC, compra de um tema (R$ 4,90) e plano vencido");
            // Deleting the theme file first makes the saved theme start at the default, "mago".
            try { File.Delete(PacoteTemas.ArquivoTema); } catch { }
            // Both flags are read through lambdas, so they can be changed mid-test. temas stays
            // false throughout.
            bool pago = true, temas = false;
            var ctl = new ControleCelular { Pago = () => pago, Temas = () => temas };
            using (var p = NovaPonteConectada(pasta, ctl))
            {
                var par = Parear(p, "Temas");
                using (var c = new Cel(Ponte.Url + "/cel?pc=" + p.PcId + "&tok=" + Ponte.Texto(par, "token")))
                {
                    Func<Dictionary<string, object>> estado = () =>
                    {
                        var x = c.Cmd("e" + Guid.NewGuid().ToString("N"), "estado");
                        return x == null ? null : x["estado"] as Dictionary<string, object>;
                    };
                    // Leve: sem compra, o tema guardado começa no Mago e o comando liga os dois.
                    var e0 = estado();
                    // No purchases at the start, and the saved theme is "mago".
                    Conferir(e0 != null && !Ponte.Sim(e0, "temas") && (e0["temasComprados"] as ArrayList).Count == 0 && Ponte.Texto(e0, "painelTema") == "mago",
                        "leve: nenhum tema comprado, e o tema guardado começa no Mago");
                    var r1 = c.Cmd("t1", "painel-tema", new Dictionary<string, object> { { "id", "reator" } });
                    // The chosen theme must appear in the state and, trimmed, in the theme file,
                    // so phone and panel share it.
                    Conferir(r1 != null && Ponte.Sim(r1, "ok") && Ponte.Texto(estado(), "painelTema") == "reator"
                        && File.ReadAllText(PacoteTemas.ArquivoTema).Trim() == "reator",
                        "leve: o celular escolhe o tema e ele fica guardado no PC (o mesmo nos dois)");
                    // Médio: um tema que não existe é recusado.
                    var r2 = c.Cmd("t2", "painel-tema", new Dictionary<string, object> { { "id", "../../windows" } });
                    // A path-like id is refused and the saved theme stays "reator".
                    Conferir(r2 != null && !Ponte.Sim(r2, "ok") && Ponte.Texto(estado(), "painelTema") == "reator",
                        "médio: nome de tema estranho é recusado");
                    // Compra: o grátis não vende, o pedido devolve o Pix, e o estado aprova depois do pagamento.
                    var r3 = c.Cmd("c0", "temas-comprar", new Dictionary<string, object> { { "tema", "mago" } });
                    // The free theme and a request without a theme are both refused.
                    var r4 = c.Cmd("c9", "temas-comprar");
                    Conferir(r3 != null && !Ponte.Sim(r3, "ok") && r4 != null && !Ponte.Sim(r4, "ok"), "médio: tema grátis ou sem dizer o tema: não vende");
                    var r5 = c.Cmd("c1", "temas-comprar", new Dictionary<string, object> { { "tema", "neon" } });
                    var dados = Dados(r5);
                    // Buying must return a non-empty Pix copy-and-paste text, a price of 490
                    // cents, and a "temas-comprar neon" record.
                    Conferir(r5 != null && Ponte.Sim(r5, "ok") && dados != null && Ponte.Texto(dados, "copia_cola").Length > 0
                             && Ponte.Numero(dados, "valor_centavos") == 490 && ctl.Anotado.Contains("temas-comprar neon"),
                        "leve: comprar o Neon devolve o Pix copia e cola de R$ 4,90");
                    var pedido = dados == null ? "" : Ponte.Texto(dados, "id");
                    // The check expects the first status query for the order to report "pendente"
                    // and the next one "aprovado", with a message containing "liberado".
                    var ds1 = Dados(c.Cmd("s1", "temas-estado", new Dictionary<string, object> { { "id", pedido } }));
                    var rs2 = c.Cmd("s2", "temas-estado", new Dictionary<string, object> { { "id", pedido } });
                    var ds2 = Dados(rs2);
                    Conferir(Ponte.Texto(ds1, "status") == "pendente" && Ponte.Texto(ds2, "status") == "aprovado" && Ponte.Texto(rs2, "texto").Contains("liberado"),
                        "médio: enquanto não paga, pendente; pagou, aprovado com o recado");
                    var et1 = estado();
                    var comprados = et1 == null ? null : et1["temasComprados"] as ArrayList;
                    // After payment, "neon" is the only purchased theme in the live state.
                    Conferir(comprados != null && comprados.Count == 1 && (string)comprados[0] == "neon",
                        "médio: pagou: o estado ao vivo diz que o Neon é dele (só ele)");
                    var r6 = c.Cmd("c2", "temas-comprar", new Dictionary<string, object> { { "tema", "neon" } });
                    // Buying the same theme again is refused with "já tem". Another theme can
                    // still be bought.
                    Conferir(r6 != null && !Ponte.Sim(r6, "ok") && Ponte.Texto(r6, "texto").Contains("já tem"), "médio: o Neon de novo: já tem, não paga");
                    var r7 = c.Cmd("c3", "temas-comprar", new Dictionary<string, object> { { "tema", "reator" } });
                    Conferir(r7 != null && Ponte.Sim(r7, "ok"), "médio: outro tema (Reator) ainda está à venda");
                    // Pedido com id estranho é recusado.
                    var r8 = c.Cmd("s3", "temas-estado", new Dictionary<string, object> { { "id", "1 or 1=1" } });
                    // An order id with spaces and operators is refused.
                    Conferir(r8 != null && !Ponte.Sim(r8, "ok"), "médio: pedido com id estranho é recusado");
                    // Pesado: plano vencido com um tema comprado: o painel segue, o resto trava.
                    pago = false;
                    // With the plan expired and "neon" bought, monitor and theme changes must
                    // still work, while cleanup, game mode and sound must be refused and cleanup
                    // must not be recorded.
                    var r9 = c.Cmd("m1", "monitor", null, 30000);
                    var rT = c.Cmd("m2", "painel-tema", new Dictionary<string, object> { { "id", "neon" } });
                    var r10 = c.Cmd("m3", "limpeza");
                    var r11 = c.Cmd("m4", "modo-jogo", new Dictionary<string, object> { { "ligar", true } });
                    var r12 = c.Cmd("m5", "som-volume", new Dictionary<string, object> { { "volume", 50L } });
                    Conferir(r9 != null && Ponte.Sim(r9, "ok") && rT != null && Ponte.Sim(rT, "ok"), "pesado: plano vencido com um tema comprado: o painel (monitor e tema) continua");
                    Conferir(r10 != null && !Ponte.Sim(r10, "ok") && r11 != null && !Ponte.Sim(r11, "ok") && r12 != null && !Ponte.Sim(r12, "ok") && !ctl.Anotado.Contains("limpeza"),
                        "pesado: plano vencido: limpeza, Modo Jogo e som ficam travados");
                }
            }
            ctl.Dispose();
            // O painel do Mago: plano vencido e sem tema comprado, a aba de tema tambem fica travada.
            var ctlSem = new ControleCelular { Pago = () => false, Temas = () => false };
            // A controller with no plan and no theme refuses even the monitor, with a message
            // containing "versão paga".
            var rSem = ctlSem.Executar("monitor", new Dictionary<string, object>(), "teste");
            Conferir(!rSem.Ok && rSem.Texto.Contains("versão paga"), "pesado: plano vencido sem tema comprado: o painel também fica travado");
            ctlSem.Dispose();
            // Pesado: o computador guarda o tema. Uma rajada de trocas deixa o último no arquivo.
            var ctlRajada = new ControleCelular { Pago = () => true };
            // 50 direct changes cycling through five ids. The last, i = 49, uses ids[49 % 5] =
            // ids[4], "estacao", which must be the saved theme.
            string[] ids = { "mago", "reator", "neon", "hacker", "estacao" };
            for (int i = 0; i < 50; i++)
                ctlRajada.Executar("painel-tema", new Dictionary<string, object> { { "id", ids[i % ids.Length] } }, "teste");
            Conferir(PacoteTemas.TemaGuardado() == ids[(50 - 1) % ids.Length], "pesado: 50 trocas de tema seguidas: fica a última (" + PacoteTemas.TemaGuardado() + ")");
            ctlRajada.Dispose();
            // Removes the theme file again, so later runs start from the default theme.
            try { File.Delete(PacoteTemas.ArquivoTema); } catch { }
        }
    }
}
