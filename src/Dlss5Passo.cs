using System;
using System.Collections.Generic;
using System.Linq;

// Desliga o DLSS 5 nos perfis do driver da NVIDIA. As duas chaves mexidas:
//
//   ID 283385348 (0x10E41E04)
//   ID 283385349 (0x10E41E05)
//
// Com as duas em 0 o DLSS 5 fica desligado: no perfil base (todos os jogos) e em cada
// perfil de jogo que tenha gravado um valor proprio diferente de 0. O valor anterior
// fica no backup para desfazer.
namespace CydaZo
{
    /// <summary>
    /// Each mark is off when its value is 0; the base profile must also have it stored, because an
    /// unstored base value falls back to the driver default.
    /// </summary>
    public class Dlss5Passo : IPasso
    {
        // quem decide a placa, separado para o teste nao depender do computador
        public static Func<IEnumerable<string>> Placas = Maquina.Placas;

        /// <summary>
        /// Last result of Ler, reused by Aplicado for 10 seconds; null means "read again", and also
        /// stays null when the session could not be opened.
        /// </summary>
        static bool? cache;
        static DateTime lidoEm = DateTime.MinValue;
        static bool? placaTem;

        public static void Esquecer()
        {
            cache = null;
        }

        public static bool PlacaComDlss5(string nome)
        {
            // Matches a four-digit RTX 40xx or 50xx name, e.g. "GeForce RTX 4070" or "RTX5090";
            // "RTX 3080" and "RTX 400" do not match. A null name is treated as empty.
            return System.Text.RegularExpressions.Regex.IsMatch(nome ?? "", @"\bRTX\s*(40|50)\d\d\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // O DLSS 5 so existe nas placas RTX 40 e 50. Consultado uma vez por execucao.
        public static bool PlacaTem()
        {
            // Cached for the process lifetime; only EsquecerPlaca clears it, so a board swap is
            // not seen until then.
            if (placaTem == null) placaTem = Placas().Any(PlacaComDlss5);
            return placaTem.Value;
        }

        // para o teste de troca de placa
        public static void EsquecerPlaca()
        {
            placaTem = null;
            cache = null;
        }

        /// <summary>
        /// Returns null when the session cannot be opened, so Aplicado reports "unknown" instead of
        /// "not applied".
        /// </summary>
        static bool? Ler()
        {
            string erro;
            var s = PerfisNvidia.Abrir(out erro);
            if (s == IntPtr.Zero) return null;
            try
            {
                var marcas = PerfisNvidia.Levantar(s);
                // Must mirror the filter in Aplicar: whatever Aplicar would change counts here as
                // not applied.
                return marcas.All(m => m.Perfil == PerfisNvidia.PerfilBase
                    ? m.Gravada && m.Valor == 0
                    : m.Valor == 0);
            }
            finally { PerfisNvidia.Fechar(s); }
        }

        public bool? Aplicado()
        {
            // PerfisNvidia.Levantar percorre todos os perfis da NVIDIA: a leitura vale
            // por 10 segundos.
            if (!PlacaTem()) return null;
            // The cache is refreshed when it is null or older than 10 seconds; Esquecer forces the
            // next call to read again.
            if (cache == null || (DateTime.Now - lidoEm).TotalSeconds > 10)
            {
                cache = Ler();
                lidoEm = DateTime.Now;
            }
            return cache;
        }

        public void Aplicar(Contexto c)
        {
            // Drops the cached read so the state shown after this run is not stale.
            Esquecer();
            if (!PlacaTem()) { c.Log("  placa sem DLSS 5 (só RTX 40 e 50), pulado"); return; }
            string erro;
            var s = PerfisNvidia.Abrir(out erro);
            if (s == IntPtr.Zero) { c.Log("  NVIDIA: " + erro + ", pulado"); return; }
            var guardados = new List<string>();
            try
            {
                var a_troca = PerfisNvidia.Levantar(s).Where(m => m.Perfil == PerfisNvidia.PerfilBase
                    ? !(m.Gravada && m.Valor == 0)
                    : m.Valor != 0).ToList();

                if (a_troca.Count == 0)
                {
                    c.Log("  DLSS 5 já estava desligado em todos os jogos");
                    return;
                }

                foreach (var m in a_troca)
                    c.Log("  DLSS 5 (" + m.Id.ToString("X8") + "): desligar em "
                        + (m.Perfil == PerfisNvidia.PerfilBase ? "todos os jogos" : m.Perfil));

                // In simulation the list of changes is only logged; nothing is written and no
                // backup is kept.
                if (c.Simulacao) return;

                foreach (var m in a_troca)
                {
                    var perfil = PerfisNvidia.Achar(s, m.Perfil);
                    if (perfil == IntPtr.Zero) { c.Log("  aviso: não achei o perfil " + m.Perfil); continue; }
                    // O backup guarda se o valor estava gravado, nao so se estava em 0. A
                    // volta apaga o valor em vez de nao fazer nada quando nao estava.
                    var foto = !m.Gravada ? "ausente" : m.Predefinida ? "pre" : "u32:" + m.Valor;
                    // Only the first value ever seen is kept, so a second run does not overwrite
                    // the real original with the 0 written here. guardados lists only the keys
                    // created in this run.
                    if (!Backup.Tem(m.Chave)) { Backup.Guardar(m.Chave, foto); guardados.Add(m.Chave); }
                    // A refused write is only logged; the backup already stored stays, and
                    // restoring it just puts back the old value.
                    int r = PerfisNvidia.Gravar(s, perfil, m.Id, 0);
                    if (r != 0) c.Log("  aviso: a NVIDIA recusou mudar " + m.Perfil + " (" + r + ")");
                }

                int r2 = PerfisNvidia.Salvar(s);
                if (r2 != 0)
                {
                    // o que ja passou nao pode virar a foto "como estava": desfazer de novo
                    // apagaria o que era do utilizador em coisas que o Mago nem mexeu
                    foreach (var chave in guardados) Backup.Remover(chave);
                    c.Log("  aviso: a NVIDIA recusou salvar (" + r2 + (r2 == -137 ? ", precisa de administrador" : "") + ")");
                }
            }
            finally { PerfisNvidia.Fechar(s); Esquecer(); }
        }

        public void Reverter(Contexto c)
        {
            Esquecer();
            // Only keys with the "DRS|" prefix, the format of Marca.Chave, belong to this step.
            var chaves = Backup.Chaves().Where(k => k.StartsWith("DRS|")).ToList();
            if (chaves.Count == 0)
            {
                c.Log("  nada a desfazer no DLSS 5 (o programa não mudou isso)");
                return;
            }
            foreach (var k in chaves) Backup.Restaurar(k, c);
            // Clears the cache again because Restaurar has changed the profiles since the first
            // Esquecer.
            Esquecer();
        }
    }
}
