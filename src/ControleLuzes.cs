using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CydaZo
{
    // Orquestra a pintura: recebe a configuração, faz o ciclo repetindo a cada poucos segundos
    public class ControleLuzes : IDisposable
    {
        public const int GravacoesPorDia = 60;
        public const int GravacoesDeCalorPorDia = 40;
        public const int FalhasParaDesistir = 3;
        public const int LedsDoTesteDeCores = 16;
        public const int PiscadasNaFlash = 3;

        public bool Disponivel { get; private set; }
        // Um aparelho por dispositivo encontrado: a placa-mãe e ponentes que tenham luz
        public List<AparelhoLuz> Aparelhos = new List<AparelhoLuz>();
        public List<string> Avisos = new List<string>();
        public string Encontrados { get { return string.Join(" e ", System.Linq.Enumerable.Select(Aparelhos, a => a.Nome)); } }
        // Algum aparelho aceita só os efeitos gravados no chip
        public bool UsaModosDoChip { get { return System.Linq.Enumerable.Any(Aparelhos, a => a.SoModoDoChip); } }
        private readonly object trava = new object();
        private readonly IDriverLuzes drv;
        private readonly Dictionary<string, int> faixaDoCalor = new Dictionary<string, int>();
        private readonly string arquivoConfig, arquivoOriginal;
        private Timer relogio;
        private bool descartado;
        public LuzesConfig Config;
        public int Chamadas;   // quantas mudanças foram de fato para a placa (testes)
        public int Gravacoes;  // quantas dessas mudaram o que o chip guarda de nós
        public string Estado = "";
        // Espera mínima entre duas gravações no chip e entre duas trocas de cor da temperatura
        public int EsperaEntreGravacoesMs = 3000;
        public int EsperaEntreTrocasDeCalorMs = 120000;
        public Func<DateTime> Agora = () => DateTime.UtcNow;
        public Func<int> Temperatura;
        public Func<int> TemperaturaCpu;
        public int EsperaEntrePassos = 450;
        private Dictionary<string, string> gravado;
        // Quando cada luz da placa foi gravada, para não gastar a memória dela:
        // a mesma luz trocando sozinha toda hora e por muito tempo
        private Dictionary<string, List<DateTime>> horasGravadas;
        private readonly Dictionary<string, int> falhasSeguidas = new Dictionary<string, int>();
        private readonly HashSet<string> travados = new HashSet<string>();
        private string avisoSumiu = "";
        private Timer adiado;
        private MotorAnimacao motor;
        private volatile bool emAssistente;
        private int geracao; // cada passo do teste avisa que os testes que estão esperando a vez já não valem

        public ControleLuzes(IDriverLuzes driver, LuzesConfig config, string arquivoConfig, string arquivoOriginal)
        {
            drv = driver;
            Config = config ?? new LuzesConfig();
            this.arquivoConfig = arquivoConfig;
            this.arquivoOriginal = arquivoOriginal;
        }

        private string ArquivoGravado
        {
            get { return arquivoOriginal == null ? null : Path.Combine(Path.GetDirectoryName(arquivoOriginal), "luzes-gravado.txt"); }
        }

        private void CarregarGravado()
        {
            if (gravado != null) return;
            gravado = new Dictionary<string, string>();
            horasGravadas = new Dictionary<string, List<DateTime>>();
            try
            {
                string arq = ArquivoGravado;
                if (arq == null || !File.Exists(arq)) return;
                foreach (string l in File.ReadAllLines(arq, System.Text.Encoding.UTF8))
                {
                    string linha = l.TrimStart('\uFEFF');
                    string[] p = linha.Split(new[] { '|' }, 3);
                    if (p.Length != 3) continue;
                    if (p[0] == "chave") gravado[p[1]] = p[2];
                    else if (p[0] == "hora")
                    {
                        long ticks;
                        if (!long.TryParse(p[2], out ticks)) continue;
                        List<DateTime> lista;
                        if (!horasGravadas.TryGetValue(p[1], out lista)) horasGravadas[p[1]] = lista = new List<DateTime>();
                        lista.Add(new DateTime(ticks, DateTimeKind.Utc));
                    }
                }
            }
            catch { }
        }

        private void SalvarGravado()
        {
            string arq = ArquivoGravado;
            if (arq == null) return;
            try
            {
                DateTime limite = Agora().AddHours(-24);
                List<string> linhas = new List<string>();
                foreach (KeyValuePair<string, string> kv in gravado) linhas.Add("chave|" + kv.Key + "|" + kv.Value);
                foreach (KeyValuePair<string, List<DateTime>> kv in horasGravadas)
                    foreach (DateTime h in kv.Value)
                        if (h > limite) linhas.Add("hora|" + kv.Key + "|" + h.Ticks);
                Directory.CreateDirectory(Path.GetDirectoryName(arq));
                File.WriteAllLines(arq, linhas, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        // Identifica o que foi gravado: o jeito de mostrar e, num efeito ligado, a cor.
        private static string Chave(AparelhoLuz a, EfeitoLuz ef)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder(ef.Modo);
            if (ef.Animado) s.Append("|v").Append(ef.Velocidade);
            if (ef.UsaCor)
                foreach (PecaLuz p in a.Pecas) s.Append("|").Append(LuzesSmbus.Hex(ef.CorDe(p.Id)));
            return s.ToString();
        }

        // O que estava gravado no chip deixa de contar e vai de novo no próximo ciclo
        private void EsquecerGravado(AparelhoLuz a)
        {
            if (a == null || !a.SoModoDoChip) return;
            CarregarGravado();
            if (gravado.Remove(a.Id)) SalvarGravado();
        }

        // Espera o intervalo e refaz o ciclo uma vez
        private void CicloDepois(int ms)
        {
            if (descartado) return;
            Timer antigo = adiado;
            adiado = new Timer(_ => Ciclo(), null, Math.Max(50, ms), Timeout.Infinite);
            if (antigo != null) antigo.Dispose();
        }

        // No chip, só grava o que mudou, e no máximo GravacoesPorDia vezes por dia:
        // cada escrita gasta a memória da placa.
        private void GravarNaFlash(AparelhoLuz a, EfeitoLuz ef, List<string> problemas)
        {
            GravarNaFlash(a, ef, problemas, a.Id, GravacoesPorDia, EsperaEntreGravacoesMs);
        }

        // Conta, limite e espera próprios: a temperatura em luz gravada tem os seus.
        private void GravarNaFlash(AparelhoLuz a, EfeitoLuz ef, List<string> problemas,
                                   string conta, int limite, int esperaMs)
        {
            CarregarGravado();
            string chave = Chave(a, ef);
            string atual;
            if (gravado.TryGetValue(a.Id, out atual) && atual == chave) return;
            if (travados.Contains(a.Id)) { problemas.Add(AvisoTravado(a)); return; }
            DateTime agora = Agora();
            List<DateTime> horas;
            if (!horasGravadas.TryGetValue(conta, out horas)) horasGravadas[conta] = horas = new List<DateTime>();
            horas.RemoveAll(h => h <= agora.AddHours(-24) || h > agora.AddMinutes(1));
            if (horas.Count > 0)
            {
                TimeSpan falta = System.Linq.Enumerable.Max(horas).AddMilliseconds(esperaMs) - agora;
                if (falta > TimeSpan.Zero) { CicloDepois((int)falta.TotalMilliseconds + 50); return; }
            }
            if (horas.Count >= limite)
            {
                problemas.Add(conta != a.Id
                    ? a.Nome + ": a luz de temperatura já trocou muitas vezes nas últimas 24 horas. " +
                      "Para proteger o chip de luz dela, ela fica na última cor por enquanto (a memória continua mostrando a temperatura)"
                    : a.Nome + ": recebeu muitas mudanças nas últimas 24 horas. " +
                      "Para proteger o chip de luz dela, esta mudança vai sozinha mais tarde");
                return;
            }
            if (!drv.ProtegerConfiguracao(a)) problemas.Add(a.Nome + ": a configuração dela mudou e não consegui devolver");
            Chamadas++; Gravacoes++; horas.Add(agora);
            bool ok;
            try { ok = drv.Aplicar(a, ef); } catch { ok = false; }
            if (ok)
            {
                falhasSeguidas.Remove(a.Id);
                gravado[a.Id] = chave;
            }
            else
            {
                gravado.Remove(a.Id);
                int falhas;
                falhasSeguidas.TryGetValue(a.Id, out falhas);
                falhasSeguidas[a.Id] = falhas = falhas + 1;
                if (falhas >= FalhasParaDesistir) travados.Add(a.Id);
                problemas.Add(falhas >= FalhasParaDesistir ? AvisoTravado(a) : a.Nome + ": a peça não aceitou");
            }
            SalvarGravado();
        }

        // Gravado antes e agora sumiu: a placa foi trocada ou o chip travou
        private void ConferirQuemSumiu()
        {
            CarregarGravado();
            List<string> sumidas = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(gravado.Keys,
                id => id.StartsWith("asrock-") && !System.Linq.Enumerable.Any(Aparelhos, a => a.Id == id)));
            avisoSumiu = sumidas.Count == 0 ? ""
                : "A luz da placa-mãe ASRock não respondeu desta vez. Se as luzes dela ficaram " +
                  "paradas numa cor, o chip de luz travou e precisa ser regravado com a ferramenta da ASRock";
            if (avisoSumiu != "") Avisos.Add(avisoSumiu);
        }

        private static string AvisoTravado(AparelhoLuz a)
        {
            return a.Nome + ": o chip de luz parou de responder. O Mago parou de mandar comandos " +
                "para não piorar. Se as luzes dela ficaram paradas numa cor, o chip travou e " +
                "precisa ser regravado com a ferramenta do fabricante";
        }

        public bool Iniciar(int intervaloMs)
        {
            lock (trava)
            {
                if (!drv.Abrir()) { Estado = drv.Erro; return false; }
                Avisos = new List<string>();
                Aparelhos = drv.Procurar(Avisos);
                AplicarContagens();
                ConferirQuemSumiu();
                Disponivel = Aparelhos.Count > 0;
                if (!Disponivel)
                    Estado = "nenhuma luz compatível" + (Avisos.Count > 0 ? ": " + string.Join("; ", Avisos) : "");
            }
            if (!Disponivel) return false;
            TemposLuzes.Marcar("pintando pela primeira vez " + Aparelhos.Count + " aparelho(s)");
            Ciclo();
            TemposLuzes.Marcar("primeira pintura feita (" + Estado + ")");
            if (intervaloMs > 0) relogio = new Timer(_ => Ciclo(), null, intervaloMs, intervaloMs);
            return true;
        }

        public void Aplicar(LuzesConfig c)
        {
            lock (trava) Config = c;
            Ciclo();
        }

        // Para as animações sem mexer na trava: quem chama pode estar pintando, e o dono do tique
        // não consegue parar nada enquanto segura o ciclo (e o ciclo espera este tique terminar).
        private void PararMotor()
        {
            MotorAnimacao m = motor;
            motor = null;
            if (m != null)
                try { m.Dispose(); } catch { }
        }

        public double QuadrosPorSegundo { get { MotorAnimacao m = motor; return m == null ? 0 : m.QuadrosPorSegundo; } }
        // Um efeito animado roda no motor próprio, fora do ciclo lento
        public string AvisoDoEfeito { get { MotorAnimacao m = motor; return m == null ? "" : m.Aviso; } }
        // Tudo que este computador consegue acender, peça por peça, juntando placa-mãe e ponentes
        public List<PecaLuz> Pecas()
        {
            List<PecaLuz> pecas = new List<PecaLuz>();
            foreach (AparelhoLuz a in Aparelhos)
                foreach (PecaLuz p in a.Pecas) pecas.Add(p);
            return pecas;
        }
        public void PiscarPeca(string idDaPeca, int vezes = 3)
        {
            if (!Disponivel || descartado) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (trava)
                {
                    AparelhoLuz a = null; PecaLuz peca = null;
                    foreach (AparelhoLuz x in Aparelhos)
                        foreach (PecaLuz p in x.Pecas)
                            if (p.Id == idDaPeca) { a = x; peca = p; }
                    if (a == null) return;
                    try
                    {
                        LuzAsrockV2 chip = a.Chip as LuzAsrockV2;
                        int primeiro = chip != null ? chip.Primeiro(peca.Zona) : peca.Inicio;
                        int total = Math.Max(1, Math.Max(peca.Leds, peca.LedsDoChip));
                        List<FaixaCor> acesa = new List<FaixaCor> { new FaixaCor { Primeiro = primeiro, Quantos = total, R = 255, G = 255, B = 255 } };
                        List<FaixaCor> apagada = new List<FaixaCor> { new FaixaCor { Primeiro = primeiro, Quantos = total, R = 0, G = 0, B = 0 } };
                        for (int i = 0; i < Math.Max(1, Math.Min(10, vezes)); i++)
                        {
                            drv.PintarFaixas(a, acesa);
                            System.Threading.Thread.Sleep(280);
                            drv.PintarFaixas(a, apagada);
                            System.Threading.Thread.Sleep(280);
                        }
                    }
                    catch { }
                    EsquecerGravado(a);
                }
                Ciclo();
            });
        }

        // Aplica às peças a contagem de LEDs guardada na configuração
        private void AplicarContagens()
        {
            foreach (AparelhoLuz a in Aparelhos)
                foreach (PecaLuz p in a.Pecas)
                {
                    if (p.LedsDoChip <= 0) p.LedsDoChip = p.Leds;
                    int visto;
                    bool conhecida = Config.LedsDaPeca.TryGetValue(p.Id, out visto);
                    p.Inteira = p.SoUmaCor || (conhecida && visto == -1);
                    p.Leds = p.Inteira ? 1
                        : conhecida ? Math.Max(0, Math.Min(visto, p.LedsDoChip)) : p.LedsDoChip;
                }
        }

        public bool EmAssistente { get { return emAssistente; } }

        private void EsquecerGravadoDeTodos()
        {
            lock (trava) foreach (AparelhoLuz a in Aparelhos) EsquecerGravado(a);
        }

        // Em qual aparelho está a peça que pediu o desenho: placa-mãe e ponentes
        private bool AcharPeca(string idDaPeca, out AparelhoLuz alvo, out PecaLuz peca)
        {
            alvo = null; peca = null;
            foreach (AparelhoLuz a in Aparelhos)
                foreach (PecaLuz p in a.Pecas) if (p.Id == idDaPeca) { alvo = a; peca = p; }
            return alvo != null;
        }

        internal static int PrimeiroLed(AparelhoLuz a, PecaLuz p)
        {
            LuzAsrockV2 chip = a.Chip as LuzAsrockV2;
            return chip == null ? p.Inicio : chip.Primeiro(p.Zona);
        }

        private static FaixaCor PecaInteira(AparelhoLuz a, PecaLuz p, byte r, byte g, byte b)
        {
            return new FaixaCor { Primeiro = PrimeiroLed(a, p), Quantos = Math.Max(1, p.LedsDoChip), R = r, G = g, B = b };
        }

        // As animações ficam travadas até a varredura ser feita, mas só quando há peças para perguntar
        public bool FaltaContar { get { return !Config.VarreduraFeita && PecasParaPerguntar().Count > 0; } }

        // As peças que não ficam sempre acesas
        public List<PecaLuz> PecasParaPerguntar()
        {
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Pecas(), p => !p.SempreTemLuz));
        }

        // Dispositivo recusado (outro serviço mexendo na mesma hora): a peça fica para a próxima volta
        private void Pintar(AparelhoLuz a, List<FaixaCor> faixas)
        {
            lock (trava) { try { drv.PintarFaixas(a, faixas); } catch { } }
        }

        private void ApagarTudo()
        {
            foreach (AparelhoLuz a in Aparelhos)
                Pintar(a, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(a.Pecas, p => PecaInteira(a, p, 0, 0, 0))));
        }

        // Cada passo do teste espera um pouco e só roda se nenhum outro passo veio depois dele
        private void Passo(Action<int> passo)
        {
            int minha = Interlocked.Increment(ref geracao);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Thread.Sleep(EsperaEntrePassos);
                    if (minha != geracao || !emAssistente || descartado) return;
                    passo(minha);
                }
                catch { }
            });
        }

        private bool Vale(int minha) { return minha == geracao && emAssistente && !descartado; }

        // Começa pelo apagão
        public bool ComecarAssistente()
        {
            if (!Disponivel || descartado) return false;
            emAssistente = true;
            Estado = "varredura";
            Passo(_ => { lock (trava) PararMotor(); ApagarTudo(); }); // motor parado, para voltar aceso no fim
            return true;
        }

        // Pisca a peça até o próximo passo do teste; num aparelho só de modo do chip, poucas vezes
        public void PiscarAteResponder(string idDaPeca)
        {
            AparelhoLuz alvo; PecaLuz peca;
            if (!emAssistente || !AcharPeca(idDaPeca, out alvo, out peca)) return;
            Passo(g =>
            {
                PararMotor(); ApagarTudo();
                int vezes = 0;
                List<FaixaCor> acesa = new List<FaixaCor> { PecaInteira(alvo, peca, 255, 255, 255) };
                List<FaixaCor> apagada = new List<FaixaCor> { PecaInteira(alvo, peca, 0, 0, 0) };
                while (Vale(g))
                {
                    Pintar(alvo, acesa);
                    if (alvo.SoModoDoChip && ++vezes >= PiscadasNaFlash) return;
                    Thread.Sleep(400);
                    Pintar(alvo, apagada);
                    Thread.Sleep(300);
                }
            });
        }

        // LED a LED, alternando vermelho e verde
        public void MostrarDuasCores(string idDaPeca)
        {
            AparelhoLuz alvo; PecaLuz peca;
            if (!emAssistente || !AcharPeca(idDaPeca, out alvo, out peca)) return;
            Passo(g =>
            {
                ApagarTudo();
                int primeiro = PrimeiroLed(alvo, peca);
                int total = Math.Min(LedsDoTesteDeCores, Math.Max(1, peca.LedsDoChip));
                for (int i = 0; i < total && Vale(g); i++)
                {
                    bool par = i % 2 == 0;
                    Pintar(alvo, new List<FaixaCor> { new FaixaCor { Primeiro = primeiro + i, Quantos = 1,
                        R = (byte)(par ? 255 : 0), G = (byte)(par ? 0 : 255), B = 0 } });
                    Thread.Sleep(40);
                }
            });
        }

        // Toda a peça numa cor e o que sobrar na outra, com a contagem do último teste
        public void MostrarVerdeVermelho(string idDaPeca, int n)
        {
            AparelhoLuz alvo; PecaLuz peca;
            if (!emAssistente || !AcharPeca(idDaPeca, out alvo, out peca)) return;
            int primeiro = PrimeiroLed(alvo, peca);
            int total = Math.Max(1, peca.LedsDoChip);
            n = Math.Max(0, Math.Min(n, total));
            Passo(g =>
            {
                ApagarTudo();
                List<FaixaCor> faixas = new List<FaixaCor>();
                if (n > 0) faixas.Add(new FaixaCor { Primeiro = primeiro, Quantos = n, R = 0, G = 255, B = 0 });
                if (n < total) faixas.Add(new FaixaCor { Primeiro = primeiro + n, Quantos = total - n, R = 255, G = 0, B = 0 });
                if (Vale(g)) Pintar(alvo, faixas);
            });
        }

        public void MostrarContagem(string idDaPeca, int n)
        {
            AparelhoLuz alvo; PecaLuz p;
            if (!emAssistente || !AcharPeca(idDaPeca, out alvo, out p)) return;
            int primeiro = PrimeiroLed(alvo, p);
            int total = Math.Max(1, p.LedsDoChip);
            n = Math.Max(0, Math.Min(n, total));
            int minha = Interlocked.Increment(ref geracao); // a próxima mensagem apaga só depois desta acender
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (minha != geracao) return;
                List<FaixaCor> faixas = new List<FaixaCor>();
                if (n > 0) faixas.Add(new FaixaCor { Primeiro = primeiro, Quantos = n, R = 255, G = 255, B = 255 });
                if (n < total) faixas.Add(new FaixaCor { Primeiro = primeiro + n, Quantos = total - n, R = 0, G = 0, B = 0 });
                Pintar(alvo, faixas);
            });
        }

        // -1 na pergunta de por que a cor não mudou: a peça não acende nele; -2 nas duas: para de perguntar
        public void ConcluirAssistente(Dictionary<string, int> respostas)
        {
            Interlocked.Increment(ref geracao);
            foreach (KeyValuePair<string, int> r in respostas)
            {
                AparelhoLuz alvo; PecaLuz p;
                if (!AcharPeca(r.Key, out alvo, out p)) continue;
                if (r.Value == -2) // funciona, mas a gente não sabe responder: para de perguntar
                    Config.LedsDaPeca.Remove(r.Key);
                else
                    Config.LedsDaPeca[r.Key] = r.Value == -1 ? r.Value : Math.Max(0, Math.Min(r.Value, Math.Max(1, p.LedsDoChip)));
            }
            Config.VarreduraFeita = true;
            lock (trava) AplicarContagens();
            PararMotor(); // o efeito volta a rodar nas luzes que ficaram
            EsquecerGravadoDeTodos(); // as peças podem ser outras depois do teste
            emAssistente = false;
            Mudou();
        }

        public void CancelarAssistente()
        {
            Interlocked.Increment(ref geracao);
            EsquecerGravadoDeTodos();
            emAssistente = false;
            Mudou(); // volta a pintar do jeito de sempre
        }

        public void Mudou()
        {
            if (arquivoConfig != null) Config.Salvar(arquivoConfig);
            Estado = "aplicando";
            ThreadPool.QueueUserWorkItem(_ => Ciclo());
        }

        public void Ciclo()
        {
            lock (trava)
            {
                if (!Disponivel || descartado || emAssistente) return;
                LuzesConfig c = Config;
                string modo = c.Modo;
                string cor = c.Cor;
                byte cr, cg, cb;
                if (!LuzesConfig.Rgb(cor, out cr, out cg, out cb)) { cr = 0; cg = 0xE5; cb = 0xFF; }
                // O que pode ser pintado em várias luzes de uma vez, para o motor escolher o jeito
                EfeitoLuz efeito = new EfeitoLuz { Modo = modo, R = cr, G = cg, B = cb, Velocidade = c.NivelVelocidade };
                // Cor própria de cada peça, quando escolhida
                if (c.CorDaPeca.Count > 0)
                {
                    efeito.CorPorPeca = new Dictionary<string, byte[]>();
                    foreach (KeyValuePair<string, string> pc in c.CorDaPeca)
                    {
                        byte pr, pg, pb;
                        if (LuzesConfig.Rgb(pc.Value, out pr, out pg, out pb)) efeito.CorPorPeca[pc.Key] = new byte[] { pr, pg, pb };
                    }
                }

                Dictionary<string, string> originais = LerOriginais();
                List<string> problemas = new List<string>();
                if (avisoSumiu != "") problemas.Add(avisoSumiu);

                // Efeito animado ou só do chip: os aparelhos que o motor consegue pintar vão juntos nele
                if (EfeitosProprios.ENosso(modo) || EfeitosProprios.SoDoChipDaPlaca(modo))
                {
                    // O jeito de cada luz antes de o motor mexer em qualquer uma
                    foreach (AparelhoLuz a in Aparelhos)
                    {
                        if (originais.ContainsKey(a.Id)) continue;
                        string estado = drv.LerEstado(a);
                        if (estado == null) { problemas.Add(a.Nome + ": não deu para guardar como veio, então não mexi"); continue; }
                        originais[a.Id] = estado;
                        GravarOriginais(originais);
                    }
                    bool modoDoChip = UsaModosDoChip;
                    if (motor != null && !modoDoChip && !motor.TrabalhaCom(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Aparelhos, a => !Apagada(a) && originais.ContainsKey(a.Id)))))
                        PararMotor();
                    List<AparelhoLuz> animados = new List<AparelhoLuz>();
                    foreach (AparelhoLuz a in Aparelhos)
                    {
                        if (Apagada(a)) { Apagar(a, originais, problemas); continue; }
                        if (!modoDoChip) { if (originais.ContainsKey(a.Id)) animados.Add(a); continue; }
                        if (!originais.ContainsKey(a.Id)) continue; // sem o jeito original guardado: não mexe
                        try
                        {
                            // Num aparelho que só aceita os efeitos do chip, o animado vira o que
                            // aproximar mais ou, no calor, a temperatura em luz gravada
                            EfeitoLuz doModo = ModoDoChip(modo, efeito);
                            if (a.SoModoDoChip && EfeitosProprios.EhCalor(modo)) { GravarCalorNaFlash(a, modo, problemas); continue; }
                            if (a.SoModoDoChip)
                            {
                                GravarNaFlash(a, doModo ?? new EfeitoLuz { Modo = "Fixa", R = efeito.R, G = efeito.G, B = efeito.B, Velocidade = efeito.Velocidade, CorPorPeca = efeito.CorPorPeca }, problemas);
                                continue;
                            }
                            if (doModo != null)
                            {
                                if (!drv.ProtegerConfiguracao(a)) problemas.Add(a.Nome + ": a configuração dela mudou e não consegui devolver");
                                if (drv.Confere(a, doModo)) continue; // já está assim
                                Chamadas++;
                                if (drv.Aplicar(a, doModo)) continue;
                            }
                            // calor sem os modos do chip (firmware velho): fica como está, sem pintar em cima
                            if (doModo == null && EfeitosProprios.EhCalor(modo)) continue;
                            // firmware sem os modos do chip, ou a escrita foi recusada: cor fixa como antes
                            EfeitoLuz fixa = new EfeitoLuz { Modo = "Fixa", R = efeito.R, G = efeito.G, B = efeito.B,
                                                   Velocidade = efeito.Velocidade, CorPorPeca = efeito.CorPorPeca };
                            if (drv.Confere(a, fixa)) continue;
                            Chamadas++;
                            if (!drv.Aplicar(a, fixa)) problemas.Add(a.Nome + ": a peça não aceitou");
                        }
                        catch (Exception e) { problemas.Add(a.Nome + ": " + e.Message); }
                    }
                    if (animados.Count == 0)
                    {
                        PararMotor();
                        if (EfeitosProprios.EhCalor(modo)) CicloDepois(3000); // lê a temperatura de novo sem esperar os 20 s
                        Estado = problemas.Count > 0 ? string.Join(" · ", problemas) : "efeito " + modo + " (no modo do chip)";
                        return;
                    }
                    if (motor == null)
                        motor = new MotorAnimacao(drv, animados);
                    motor.Efeito = modo;
                    motor.CorBase = new byte[] { cr, cg, cb };
                    motor.CorDaPeca = efeito.CorPorPeca;
                    motor.Velocidade = c.VelocidadeFina;
                    motor.TamanhoDoPonto = c.TamanhoDoPonto;
                    motor.Paleta = c.Paleta;
                    motor.Temperatura = Temperatura ?? (() => -1);
                    motor.TemperaturaCpu = TemperaturaCpu ?? (() => -1);
                    motor.EscalaCpuAgua = c.EscalaCpuAgua;
                    motor.Ligar();
                    Estado = problemas.Count > 0 ? string.Join(" · ", problemas) : "efeito " + modo;
                    return;
                }

                PararMotor();

                foreach (AparelhoLuz a in Aparelhos)
                {
                    try
                    {
                        // Quem desliga as luzes dos periféricos: guarda como veio (a primeira vez) e apaga
                        if (modo != "Original" && Apagada(a)) { Apagar(a, originais, problemas); continue; }
                        // No modo do chip a configuração vai pelo comando do chip e a da placa fica intacta
                        if (!a.SoModoDoChip && !drv.ProtegerConfiguracao(a))
                            problemas.Add(a.Nome + ": a configuração dela mudou e não consegui devolver");
                        if (modo == "Original")
                        {
                            string guardado;
                            if (!originais.TryGetValue(a.Id, out guardado)) continue;
                            // Chip travado: tentar mais vezes só gasta a memória dele
                            if (a.SoModoDoChip && travados.Contains(a.Id)) { problemas.Add(AvisoTravado(a)); continue; }
                            if (a.SoModoDoChip && !drv.ProtegerConfiguracao(a)) problemas.Add(a.Nome + ": a configuração dela mudou e não consegui devolver");
                            Chamadas++;
                            if (drv.Devolver(a, guardado)) { originais.Remove(a.Id); GravarOriginais(originais); EsquecerGravado(a); }
                            else problemas.Add(a.Nome + ": não voltou como veio, tento de novo");
                            continue;
                        }

                        if (!originais.ContainsKey(a.Id))
                        {
                            string estado = drv.LerEstado(a);
                            if (estado == null) { problemas.Add(a.Nome + ": não deu para guardar como veio, então não mexi"); continue; }
                            originais[a.Id] = estado;
                            GravarOriginais(originais);
                        }

                        if (a.SoModoDoChip) { GravarNaFlash(a, efeito, problemas); continue; }
                        // Só escreve se o aparelho estiver com outra cor
                        if (drv.Confere(a, efeito)) continue;
                        Chamadas++;
                        bool ok = drv.Aplicar(a, efeito);
                        if (!ok) problemas.Add(a.Nome + ": a peça não aceitou");
                    }
                    catch (Exception e) { problemas.Add(a.Nome + ": " + e.Message); }
                }

                Estado = problemas.Count > 0 ? string.Join(" · ", problemas)
                       : modo == "Original" ? "como veio" : modo == "Fixa" ? "cor fixa" : modo == "Desligada" ? "desligadas" : modo.ToLowerInvariant();
            }
        }

        private bool Apagada(AparelhoLuz a) { return a.EhPeriferico && Config.PerifericosDesligados; }

        // Guarda como veio a primeira vez e apaga de uma vez
        private void Apagar(AparelhoLuz a, Dictionary<string, string> originais, List<string> problemas)
        {
            try
            {
                if (!originais.ContainsKey(a.Id))
                {
                    string estado = drv.LerEstado(a);
                    if (estado == null) { problemas.Add(a.Nome + ": não deu para guardar como veio, então não mexi"); return; }
                    originais[a.Id] = estado;
                    GravarOriginais(originais);
                }
                EfeitoLuz desligada = new EfeitoLuz { Modo = "Desligada", Velocidade = 1 };
                // já apagada: não escreve de novo
                if (drv.Confere(a, desligada)) return;
                Chamadas++;
                if (!drv.Aplicar(a, desligada)) problemas.Add(a.Nome + ": não consegui apagar");
            }
            catch (Exception e) { problemas.Add(a.Nome + ": " + e.Message); }
        }

        // Calor com luz gravada: lê o termômetro, cai na faixa em que ele está e, só quando a
        // faixa muda, grava a cor dela no chip.
        private void GravarCalorNaFlash(AparelhoLuz a, string modo, List<string> problemas)
        {
            bool cpu = modo == "TemperaturaCpuCasada";
            Func<int> ler = cpu ? TemperaturaCpu : Temperatura;
            int temp = ler == null ? -1 : ler();
            if (temp < 0) return; // leitura falhou: fica na cor que estiver
            // Cada termômetro com a sua lembrança
            string chaveInterna = a.Id + "|" + modo;
            int faixaAnterior;
            if (!faixaDoCalor.TryGetValue(chaveInterna, out faixaAnterior)) faixaAnterior = -1;
            int nova = EfeitosProprios.FaixaDoCalor(faixaAnterior, temp,
                cpu ? EfeitosProprios.EscalaCpu(Config.EscalaCpuAgua) : EfeitosProprios.GrausDaEscala);
            faixaDoCalor[chaveInterna] = nova;
            byte r, g, b;
            LuzesConfig.Rgb(EfeitosProprios.CoresDaEscala[nova], out r, out g, out b);
            EfeitoLuz cor = new EfeitoLuz { Modo = "Fixa", R = r, G = g, B = b };
            GravarNaFlash(a, cor, problemas, a.Id + "#calor", GravacoesDeCalorPorDia, EsperaEntreTrocasDeCalorMs);
        }

        // O efeito num dos modos que o chip sabe fazer sozinho
        private EfeitoLuz ModoDoChip(string modo, EfeitoLuz efeito)
        {
            string doChip = EfeitosProprios.ModoDoChipPara(modo);
            if (doChip == null) return null;
            EfeitoLuz doModo = new EfeitoLuz { Modo = doChip, R = efeito.R, G = efeito.G, B = efeito.B,
                                               Velocidade = efeito.Velocidade, CorPorPeca = efeito.CorPorPeca };
            if (EfeitosProprios.EhCalor(modo))
            {
                bool cpu = modo == "TemperaturaCpuCasada";
                Func<int> ler = cpu ? TemperaturaCpu : Temperatura;
                int temp = ler == null ? -1 : ler();
                if (temp < 0) return null; // leitura falhou
                // A temperatura de 2 em 2 graus, para não trocar a cada grau
                double c = Math.Round(temp / 2.0) * 2;
                byte[] cor = EfeitosProprios.CorDaTemperatura(c,
                    cpu ? EfeitosProprios.EscalaCpu(Config.EscalaCpuAgua) : EfeitosProprios.GrausDaEscala);
                doModo.R = cor[0];
                doModo.G = cor[1];
                doModo.B = cor[2];
                doModo.CorPorPeca = null;
            }
            return doModo;
        }

        private Dictionary<string, string> LerOriginais()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                if (arquivoOriginal == null || !File.Exists(arquivoOriginal)) return d;
                foreach (string linha in File.ReadAllLines(arquivoOriginal, System.Text.Encoding.UTF8))
                {
                    int i = linha.IndexOf('|');
                    if (i > 0) d[linha.Substring(0, i).TrimStart('\uFEFF')] = linha.Substring(i + 1);
                }
            }
            catch { }
            return d;
        }

        private void GravarOriginais(Dictionary<string, string> d)
        {
            if (arquivoOriginal == null) return;
            try
            {
                if (d.Count == 0) { File.Delete(arquivoOriginal); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(arquivoOriginal));
                string[] linhas = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(d, kv => kv.Key + "|" + kv.Value));
                File.WriteAllLines(arquivoOriginal, linhas, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        // Com o driver do chip junto, um aparelho ligado na hora aparece nas luzes em seguida
        public bool TemAparelhoNovo()
        {
            LuzesJuntas j = drv as LuzesJuntas;
            return j != null && !descartado && j.AchouMaisDepois();
        }

        // O aparelho que ligar depois do Mago entra nas luzes, sem precisar reiniciar o computador
        public int Reprocurar()
        {
            // Para o motor antes de procurar; o resto volta no ciclo seguinte
            int antes, depois;
            lock (trava)
            {
                PararMotor();
                if (descartado) return 0;
                if (emAssistente) return 0; // descobre tudo de novo quando a pergunta acabar
                antes = Aparelhos.Count;
                List<string> avisos = new List<string>();
                List<AparelhoLuz> nova = drv.Procurar(avisos);
                Avisos = avisos;
                Aparelhos = nova;
                AplicarContagens();
                Disponivel = Aparelhos.Count > 0;
                depois = Aparelhos.Count;
            }
            Ciclo(); // pinta o que entrou junto, como se tivesse ligado agora
            return depois - antes;
        }

        public void Dispose()
        {
            if (relogio != null) { relogio.Dispose(); relogio = null; }
            Timer p = adiado; adiado = null; if (p != null) p.Dispose();
            lock (trava)
            {
                PararMotor();
                if (descartado) return;
                descartado = true;
                try { drv.Dispose(); } catch { }
            }
        }
    }
}
