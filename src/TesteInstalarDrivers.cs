using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CydaZo
{
    /// <summary>
    /// Prova da instalação de drivers de verdade: procura no Windows Update, instala o que ele
    /// oferece e confere que o instalado sai da lista na busca seguinte.
    /// </summary>
    public static class TesteInstalarDrivers
    {
        public static int Rodar(string rel)
        {
            var log = new StringBuilder(); int falhas = 0;
            // O relatório é regravado a cada linha: fica inteiro mesmo se um passo parar no meio.
            Action<string> L = t => { log.AppendLine(t); File.WriteAllText(rel, log.ToString()); };
            Action<bool, string> ok = (c, t) => { if (!c) falhas++; L((c ? "ok     " : "FALHA  ") + t); };

            L("Mago Booster: instalar drivers de verdade  " + DateTime.Now + "  admin=" + Sistema.EhAdmin());
            List<DriverOferta> ofertas = null;
            try { ofertas = Drivers.Procurar(L); } catch (Exception e) { L("erro: " + e.Message); }
            ok(ofertas != null, "a busca no Windows Update funcionou");
            if (ofertas == null) { L("RESULTADO: " + falhas + " falhas"); return falhas; }

            if (ofertas.Count == 0)
            {
                L("nenhum driver novo para instalar");
                L("RESULTADO: " + falhas + " falhas");
                return falhas;
            }
            Drivers.ResultadoInstalacao r = null;
            try { r = Drivers.Instalar(ofertas, L); } catch (Exception e) { L("erro: " + e.Message); }
            ok(r != null, "a instalação rodou");
            if (r != null)
            {
                ok(r.Ok + r.Falhas == ofertas.Count, r.Ok + " instalados e " + r.Falhas + " com falha, de " + ofertas.Count + (r.Reiniciar ? " (pede reinício)" : ""));
                ok(r.Falhas == r.Erros.Count, "cada falha tem o seu motivo: " + string.Join("; ", r.Erros));
                // Sem reinício pendente, o que instalou não pode ser oferecido de novo.
                if (!r.Reiniciar)
                {
                    List<DriverOferta> depois = null;
                    try { depois = Drivers.Procurar(null); } catch (Exception e) { L("erro: " + e.Message); }
                    var antes = new HashSet<string>(ofertas.Select(ControleCelular.IdDriver));
                    ok(depois != null && depois.Count(o => antes.Contains(ControleCelular.IdDriver(o))) <= r.Falhas,
                        "o que instalou saiu da lista (" + (depois == null ? "sem busca" : depois.Count + " ainda oferecidos") + ")");
                }
            }
            L("RESULTADO: " + falhas + " falhas");
            return falhas;
        }
    }
}
