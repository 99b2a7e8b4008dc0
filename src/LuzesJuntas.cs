using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CydaZo
{
    // Os dois drivers podem aparecer ao mesmo tempo quando o usuário tem o OpenRGB instalado.
    // Dois falando com o mesmo controlador brigam pela cor, então cada aparelho só aparece numa lista: a do
    // driver próprio vem primeiro, e os endereços em uso por ele não entram na do OpenRGB.
    // A placa ASRock e as memórias passam pelo driver próprio; o resto é do OpenRGB.
    public class LuzesJuntas : IDriverLuzes
    {
        private readonly IDriverLuzes proprio;
        private readonly LuzesOpenRgb orgb;
        private readonly Dictionary<string, IDriverLuzes> dono = new Dictionary<string, IDriverLuzes>();
        private bool proprioAberto, orgbAberto;

        public LuzesJuntas(IDriverLuzes proprio, LuzesOpenRgb orgb) { this.proprio = proprio; this.orgb = orgb; }

        // O OpenRGB pode avisar de aparelhos só depois da procura. Para o aparelho da subida tardia.
        public bool AchouMaisDepois()
        {
            // Only true once the OpenRGB side opened and recorded a search count; a negative
            // VistosNaProcura means no search has run yet, so nothing counts as late.
            return orgb != null && orgbAberto && orgb.VistosNaProcura >= 0 && orgb.ContarAgora() > orgb.VistosNaProcura;
        }

        public string Erro
        {
            get
            {
                List<string> p = new List<string>();
                // Only drivers that failed to open report their error, so a driver that opened but
                // kept an old message does not show up. When both opened the result is an empty
                // string.
                if (proprio != null && !proprioAberto && !string.IsNullOrEmpty(proprio.Erro)) p.Add(proprio.Erro);
                if (orgb != null && !orgbAberto && !string.IsNullOrEmpty(orgb.Erro)) p.Add(orgb.Erro);
                return string.Join("; ", p.ToArray());
            }
        }

        public bool Abrir()
        {
            // Each driver opens on its own, and an exception in one only marks that one closed.
            // The other still gets its chance.
            try { proprioAberto = proprio != null && proprio.Abrir(); } catch { proprioAberto = false; }
            TemposLuzes.Marcar("driver próprio (placa ASRock e memórias): " + (proprioAberto ? "aberto" : "não abriu"));
            try { orgbAberto = orgb != null && orgb.Abrir(); } catch { orgbAberto = false; }
            TemposLuzes.Marcar("OpenRGB: " + (orgbAberto ? "pronto"
                : "não abriu" + (orgb != null && !string.IsNullOrEmpty(orgb.Erro) ? " (" + orgb.Erro + ")" : "")));
            // The pair counts as open when either side works. Procurar then lists only the side
            // that opened.
            return proprioAberto || orgbAberto;
        }

        // Endereço do chip de cada aparelho do driver próprio, em hexa. A placa é a fonte ASRock; os chips ene,
        // o endereço no fim do id.
        public static HashSet<string> Enderecos(IEnumerable<AparelhoLuz> meus)
        {
            HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AparelhoLuz a in meus)
                if (a.Id.StartsWith("asrock")) s.Add("0x6A");
                else if (a.Id.StartsWith("ene-")) s.Add("0x" + a.Id.Substring(a.Id.Length - 2));
            return s;
        }
        // O OpenRGB cita o chip como "... address 0x77 ..."
        public static bool MesmoChip(OrgbAparelho o, HashSet<string> enderecos)
        {
            Match m = Regex.Match(o.Local ?? "", @"address\s+(0x[0-9A-Fa-f]+)", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            // The address is normalised to two-digit upper-case hex so it compares equal to the
            // keys from Enderecos. For example "0x077" and "0x77" both become "0x77". A value past
            // int range throws here.
            string hex = "0x" + Convert.ToInt32(m.Groups[1].Value, 16).ToString("X2");
            return enderecos.Contains(hex);
        }

        public List<AparelhoLuz> Procurar(List<string> avisos)
        {
            // Ownership is rebuilt on every search, so a device that vanished stops routing to its
            // old driver.
            dono.Clear();
            List<AparelhoLuz> todos = new List<AparelhoLuz>();
            if (proprioAberto)
            {
                // The own driver goes first and its addresses feed the OpenRGB filter below.
                // Reversing the order would let both drivers claim the same chip.
                foreach (AparelhoLuz a in proprio.Procurar(avisos)) { dono[a.Id] = proprio; todos.Add(a); }
            }
            if (proprioAberto) TemposLuzes.Marcar("driver próprio achou " + todos.Count + " aparelho(s)");
            if (orgbAberto)
            {
                HashSet<string> meus = Enderecos(todos);
                // The filter is set before the OpenRGB search, because it is what keeps chips
                // already driven by the own driver out of that list.
                orgb.Ignorar = o => MesmoChip(o, meus);
                int ja = todos.Count;
                // If both drivers return the same Id, the later OpenRGB entry overwrites the owner
                // while both copies stay in the list.
                foreach (AparelhoLuz a in orgb.Procurar(avisos)) { dono[a.Id] = orgb; todos.Add(a); }
                TemposLuzes.Marcar("OpenRGB entregou " + (todos.Count - ja) + " aparelho(s): " + string.Join(", ", todos.Skip(ja).Select(x => x.Nome).ToArray()));
            }
            return todos;
        }

        private IDriverLuzes Dono(AparelhoLuz a)
        {
            IDriverLuzes d;
            // A device from no search, or from before a Clear, falls back to the own driver.
            return dono.TryGetValue(a.Id, out d) ? d : proprio;
        }
        public string LerEstado(AparelhoLuz a) { return Dono(a).LerEstado(a); }
        public bool Confere(AparelhoLuz a, EfeitoLuz e) { return Dono(a).Confere(a, e); }
        public bool Aplicar(AparelhoLuz a, EfeitoLuz e) { return Dono(a).Aplicar(a, e); }
        public bool Devolver(AparelhoLuz a, string estado) { return Dono(a).Devolver(a, estado); }
        public bool PintarFaixas(AparelhoLuz a, List<FaixaCor> faixas) { return Dono(a).PintarFaixas(a, faixas); }
        public bool ProtegerConfiguracao(AparelhoLuz a) { return Dono(a).ProtegerConfiguracao(a); }
        public void Dispose()
        {
            // Each Dispose is wrapped on its own so a failure in the first does not leave OpenRGB
            // open.
            try { if (proprio != null) proprio.Dispose(); } catch { }
            try { if (orgb != null) orgb.Dispose(); } catch { }
        }
    }
}
