/*
 * Drives four screen actions: finishing a service visit into a saved report, cancelling an open
 * visit, scanning a drive for space use, and listing installed programs. Each action returns early
 * while ocupado is set, and each runs its heavy step inside Trabalhar, reading results back from
 * variables captured by the lambda. A drive scan stores its result in analise, and later
 * recycle-bin deletions adjust that same in-memory tree instead of scanning the disk again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace CydaZo
{
    public partial class Tela
    {
        // GERAR O RELATÓRIO
        private async Task GerarRelatorio()
        {
            if (ocupado) return;
            var at = Relatorio.AtendimentoAtual();
            if (at == null) { AtualizarRelatorioUi(); return; }
            // An empty client box keeps the stored name, but phone and notes are always
            // overwritten, even with empty text.
            if (RelCliente.Text.Trim().Length > 0) at.Cliente = RelCliente.Text.Trim();
            at.Telefone    = RelTelefone.Text.Trim();
            at.Observacoes = RelObs.Text.Trim();

            string arquivo = null;
            // Trabalhar returning false stops here; a true result with arquivo still null means
            // the save ran but produced no file.
            bool ok = await Trabalhar("GERANDO O RELATÓRIO", c => { arquivo = Relatorio.SalvarEIndexar(at, c); }, null, 800);
            if (!ok) return;
            if (arquivo == null) { await Avisar("Não deu", "O relatório não foi gerado. O motivo está no terminal.", true); return; }

            // The visit is closed only after a file exists, so a failed save leaves it open for
            // another try.
            Relatorio.EncerrarAtendimento(); // libera pro próximo cliente
            RelUltimo.Text = arquivo;
            // Starting the file path opens it with its default handler; any failure to open is
            // ignored because the report is already saved.
            if (!modoTeste) try { System.Diagnostics.Process.Start(arquivo); } catch { }
            AtualizarRelatorioUi();
            await Avisar("Relatório pronto", "Salvo em:\n" + arquivo + (modoTeste ? "" : "\n\nAbriu no navegador. Para mandar em PDF, use Imprimir e escolha Salvar como PDF."));
        }


        #region CANCELAR ATENDIMENTO EM ANDAMENTO

        private async Task CancelarAtendimento()
        {
            if (ocupado || Relatorio.AtendimentoAtual() == null) return;
            bool sim = await Perguntar("Cancelar atendimento?", "A medição do antes será descartada e nenhum relatório será gerado.", "CANCELAR ATENDIMENTO", "Voltar", true);
            if (!sim) return;
            // Only a paid key cancels; everyone else keeps the open visit.
            if (!Licenciamento.PodePagar()) { await Avisar("Relatório", "O Mago Grátis deixa a medição tirar o PC de novo, mas o relatório não apaga depois: a medição antiga é que comprova o que você entregou. O fabricante e quem tem a chave paga apagam.", false); return; }
            Relatorio.EncerrarAtendimento();
            AtualizarRelatorioUi();
        }

        #endregion


        #region ANALISADOR DE DISCO

        private async Task AnalisarDisco()
        {
            if (ocupado || discoEscolhido == null) return;
            string disco = discoEscolhido;
            long usados = 0;
            // Used space is total size minus free space available; if DriveInfo throws, it stays 0
            // and the progress bar stays at 0 for the whole scan.
            try { var di = new DriveInfo(disco); usados = di.TotalSize - di.AvailableFreeSpace; } catch { }

            ResultadoAnalise r = null;
            await Trabalhar("ANALISANDO O DISCO " + disco, c =>
            {
                Passo("Contando pastas e arquivos de " + disco, 0, 100);
                r = Analisador.Analisar(disco + @"\", (parcial, caminho) =>
                {
                    // Example: 200 GB used and 50 GB seen gives 25%; the cap at 99 keeps 100 for
                    // the "Concluído" step after the scan returns.
                    int pct = usados > 0 ? (int)Math.Min(99, parcial.BytesVistos * 100 / usados) : 0;
                    Passo(caminho, pct, 100);
                    string contagem = parcial.Pastas.ToString("N0") + " pastas  ·  " + parcial.Arquivos.ToString("N0") + " arquivos  ·  " + Maquina.Bytes(parcial.BytesVistos);
                    Ui(() => CarregandoContagem.Text = contagem);
                });
                Passo("Concluído", 100, 100);
                c.Log("Análise de " + disco + ": " + r.Pastas.ToString("N0") + " pastas, " + r.Arquivos.ToString("N0") + " arquivos, " + Maquina.Bytes(r.Raiz.Tamanho) + " em " + r.Tempo.TotalSeconds.ToString("0") + " s" + (r.SemAcesso > 0 ? ", " + r.SemAcesso + (r.SemAcesso == 1 ? " pasta sem acesso" : " pastas sem acesso") : ""));
            }, null, 600);
            // r stays null when the work did not finish, so the previous analysis and view are
            // kept.
            if (r == null) return;

            analise = r;
            AnalisadorResumo.Text = Maquina.Bytes(r.Raiz.Tamanho) + " em " + r.Arquivos.ToString("N0") + " arquivos  ·  " + r.Tempo.TotalSeconds.ToString("0") + " s" + (r.SemAcesso > 0 ? "  ·  " + r.SemAcesso + (r.SemAcesso == 1 ? " pasta sem acesso" : " pastas sem acesso") + (admin ? "" : " (abra como administrador para ver tudo)") : "");
            MostrarPasta(r.Raiz);
        }

        // Mandar um arquivo da lista para a lixeira. Na hora, com confirmação,
        // e compensando o tamanho na árvore da pasta e em todas as de cima
        // (sem varrer o disco outra vez). Só vai para a lixeira, dá para recuperar.
        private async Task ApagarArquivoGrande(ArquivoGrande a)
        {
            if (ocupado || analise == null) return;
            if (!await ExigirLicenca()) return;

            // Read once before the dialogs so the warning text and the later early return agree.
            bool sim = ChkSimulacao.IsChecked == true;
            if (!Analisador.PodeApagar(a.Caminho))
            {
                await Avisar("Protegido", "Este arquivo fica numa pasta do sistema ou de programas. O Mago Booster não apaga.", true);
                return;
            }
            if (!await Perguntar("Mandar para a lixeira?", a.Caminho + "\n\n" + Maquina.Bytes(a.Tamanho) + (a.Modificado > DateTime.MinValue ? ", modificado em " + a.Modificado.ToString("dd/MM/yyyy") : "") + "\n\nDá para recuperar pela lixeira." + (sim ? "\n\nModo simulação: nada será apagado." : ""), "MANDAR PARA A LIXEIRA", "Cancelar", true))
                return;

            bool foi = false;
            bool ok = await Trabalhar("MANDANDO PARA A LIXEIRA", c => { foi = Analisador.MandarParaLixeira(a.Caminho, c); }, null, 500);
            if (!ok) return;

            // In simulation the tree is left unchanged, since nothing left the disk.
            if (sim) { await Avisar("Simulação concluída", "Nada foi apagado."); return; }
            if (!foi) { await Avisar("Não deu", "O arquivo continua lá. O motivo está no terminal.", true); return; }

            // Tira da lista e desconta o tamanho de cada pasta da árvore até a raiz
            analise.Maiores.Remove(a);
            string pasta = System.IO.Path.GetDirectoryName(a.Caminho) ?? "";
            // Example: with root path "C:\" and file "C:\Dados\Fotos\x.iso", the parts are Dados
            // and Fotos, so root, Dados and Fotos each lose the file's size and one file count.
            NoPasta no = analise.Raiz;
            var visitados = new List<NoPasta> { no };
            if (pasta.Length > analise.Raiz.Caminho.Length)
            {
                string[] partes = pasta.Substring(analise.Raiz.Caminho.Length).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string parte in partes)
                {
                    // Once a segment is not found, no stays null for the rest of the walk, so only
                    // the ancestors found so far are adjusted.
                    no = no?.Filhas.FirstOrDefault(f => f.Nome.Equals(parte, StringComparison.OrdinalIgnoreCase));
                    if (no != null) visitados.Add(no);
                }
            }
            foreach (NoPasta f in visitados) { f.Tamanho -= a.Tamanho; f.Arquivos--; }
            // Only the file's own folder counts it among its loose files; this is skipped when
            // that folder was not found.
            if (no != null) no.TamanhoSoltos -= a.Tamanho;
            MostrarPasta(pastaAtual); // redesenha sem reescanear o disco
        }

        #endregion
        

        #region DESINSTALAR PROGRAMAS

        private async Task CarregarProgramas()
        {
            if (ocupado) return;
            List<ProgramaInstalado> lista = null;
            await Trabalhar("LENDO PROGRAMAS INSTALADOS", c =>
            {
                Passo("Lendo o registro de programas do Windows", 0, 1);
                lista = Desinstalador.Listar();
                Passo("Concluído", 1, 1);
            }, null, 500);
            // Set before the null check, so the flag also marks a load attempt that returned no
            // list.
            programasCarregados = true;
            if (lista == null) return;
            todosProgramas = lista.Select(p => NovoDesinstVM(p)).ToList();
            FiltrarProgramas();
            // Os ícones são lidos fora da thread da tela e aplicados depois.
            var vms = todosProgramas.ToList();
            // The snapshot keeps indexes fixed while icons are read on a pool thread; Select
            // preserves order, so icones[i] belongs to vms[i], and the assignment runs after the
            // await.
            var icones = await Task.Run(() => vms.Select(v => IconeDoPrograma(v.Programa)).ToList());
            for (int i = 0; i < vms.Count; i++)
                vms[i].Icone = icones[i];
        }

        #endregion
    }

}
