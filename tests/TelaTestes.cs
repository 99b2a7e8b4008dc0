using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace CydaZo.Testes
{
    // WPF does not run here, so the window is followed through its code: the layouts embedded in
    // CydaZo.dll are read as XML and checked against what the sources look up in them (the names
    // and types come from src/ at test time, so code and layout cannot drift apart unseen).
    public class TelaTestes
    {
        const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        // The WPF classes a layout tag stands for, with the classes they derive from (only what the
        // layouts use; an unknown tag fails the test so this table is kept up to date).
        static readonly Dictionary<string, string[]> Bases = new Dictionary<string, string[]>
        {
            ["Window"] = new[] { "ContentControl", "Control", "FrameworkElement" },
            ["TextBlock"] = new[] { "FrameworkElement" },
            ["Border"] = new[] { "Decorator", "FrameworkElement" },
            ["Viewbox"] = new[] { "Decorator", "FrameworkElement" },
            ["Button"] = new[] { "ButtonBase", "ContentControl", "Control", "FrameworkElement" },
            ["CheckBox"] = new[] { "ToggleButton", "ButtonBase", "ContentControl", "Control", "FrameworkElement" },
            ["ToggleButton"] = new[] { "ButtonBase", "ContentControl", "Control", "FrameworkElement" },
            ["ScrollViewer"] = new[] { "ContentControl", "Control", "FrameworkElement" },
            ["ItemsControl"] = new[] { "Control", "FrameworkElement" },
            ["TextBox"] = new[] { "TextBoxBase", "Control", "FrameworkElement" },
            ["Grid"] = new[] { "Panel", "FrameworkElement" },
            ["StackPanel"] = new[] { "Panel", "FrameworkElement" },
            ["DockPanel"] = new[] { "Panel", "FrameworkElement" },
            ["WrapPanel"] = new[] { "Panel", "FrameworkElement" },
            ["UniformGrid"] = new[] { "Panel", "FrameworkElement" },
            ["Path"] = new[] { "Shape", "FrameworkElement" },
            ["Polyline"] = new[] { "Shape", "FrameworkElement" },
            ["Ellipse"] = new[] { "Shape", "FrameworkElement" },
            ["Image"] = new[] { "FrameworkElement" },
            ["TranslateTransform"] = new[] { "Transform" },
        };

        internal static string Fontes()
        {
            // The repository's src/ is found upwards from the test assembly.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "src", "Tela.Montagem.cs"))) return Path.Combine(d.FullName, "src");
            throw new DirectoryNotFoundException("src/ não encontrado acima de " + AppDomain.CurrentDomain.BaseDirectory);
        }

        // The window's code: the parts of the partial class Tela.
        static string Codigo()
        {
            return string.Join("\n", Directory.GetFiles(Fontes(), "*.cs").Select(File.ReadAllText)
                .Where(t => Regex.IsMatch(t, @"partial class Tela\b")));
        }

        static XmlDocument Layout(string nome)
        {
            using (var s = typeof(VersaoApp).Assembly.GetManifestResourceStream(nome))
            {
                Assert.True(s != null, nome + " não está embutido no CydaZo.dll");
                var doc = new XmlDocument();
                doc.Load(s);
                return doc;
            }
        }

        // Named elements the window's FindName reaches: names inside templates live in their own scope.
        static Dictionary<string, XmlElement> Nomeados(XmlDocument doc)
        {
            var r = new Dictionary<string, XmlElement>();
            foreach (XmlElement e in doc.SelectNodes("//*"))
            {
                string nome = e.GetAttribute("Name", Xaml);
                if (nome == "") nome = e.GetAttribute("Name");
                if (nome == "") continue;
                bool emModelo = false;
                for (var p = e.ParentNode as XmlElement; p != null; p = p.ParentNode as XmlElement)
                    if (p.LocalName.EndsWith("Template")) emModelo = true;
                if (emModelo) continue;
                Assert.False(r.ContainsKey(nome), "x:Name repetido no layout: " + nome);
                r[nome] = e;
            }
            return r;
        }

        static bool Serve(XmlElement e, string tipo)
        {
            tipo = tipo.Substring(tipo.LastIndexOf('.') + 1);
            Assert.True(Bases.ContainsKey(e.LocalName), "tipo de elemento sem tabela no teste: " + e.LocalName);
            return e.LocalName == tipo || Bases[e.LocalName].Contains(tipo) || tipo == "DependencyObject" || tipo == "UIElement" && Bases[e.LocalName].Contains("FrameworkElement");
        }

        // Every (name, type) the code asks for must be in the layout with a type it can be cast to.
        static List<string> Faltas(IEnumerable<Tuple<string, string>> pedidos, Dictionary<string, XmlElement> nomeados)
        {
            var faltas = new List<string>();
            foreach (var p in pedidos.Distinct())
            {
                XmlElement e;
                if (!nomeados.TryGetValue(p.Item1, out e)) faltas.Add(p.Item1 + ": falta (o código pede " + p.Item2 + ")");
                else if (!Serve(e, p.Item2)) faltas.Add(p.Item1 + ": é " + e.LocalName + ", o código pede " + p.Item2);
            }
            return faltas;
        }

        // Tela.E<T>("nome"): every element the window looks up.
        [Fact]
        public void JanelaTemCadaElementoQueOCodigoProcura()
        {
            var pedidos = Regex.Matches(Codigo(), @"\bE<([\w.]+)>\(""(\w+)""\)").Cast<Match>()
                .Select(m => Tuple.Create(m.Groups[2].Value, m.Groups[1].Value)).ToList();
            Assert.True(pedidos.Count > 150, "poucas chamadas E<T>(...) achadas em src/: " + pedidos.Count);
            var doc = Layout("Janela.xaml");
            Assert.Equal("Window", doc.DocumentElement.LocalName);
            var faltas = Faltas(pedidos, Nomeados(doc));
            Assert.True(faltas.Count == 0, string.Join("\n", faltas));
        }

        // Janela.FindResource("chave") and the Estilo helpers: every resource key the code reads,
        // and of the class the code casts it to.
        [Fact]
        public void JanelaTemCadaRecursoQueOCodigoUsa()
        {
            string codigo = Codigo();
            var doc = Layout("Janela.xaml");
            var chaves = new Dictionary<string, XmlElement>();
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("*[local-name()='Window.Resources']/*"))
                chaves[e.GetAttribute("Key", Xaml)] = e;

            var faltas = new List<string>();
            foreach (Match m in Regex.Matches(codigo, @"(?:\((\w+)\)\s*Janela\.)?(?:FindResource|[eE]stilo)\(([^()]*(?:\([^()]*\))?[^()]*)\)"))
                foreach (Match k in Regex.Matches(m.Groups[2].Value, @"""(\w+)"""))
                {
                    XmlElement e;
                    if (!chaves.TryGetValue(k.Groups[1].Value, out e)) { faltas.Add(k.Groups[1].Value + ": falta"); continue; }
                    string cast = m.Groups[1].Value;
                    if (cast == "Brush" ? !e.LocalName.EndsWith("Brush") : cast != "" && e.LocalName != cast)
                        faltas.Add(k.Groups[1].Value + ": é " + e.LocalName + ", o código pede " + cast);
                }
            Assert.True(faltas.Count == 0, string.Join("\n", faltas.Distinct()));
        }

        // AvisoNaTela reads TesteFps.xaml with (Tipo)nomear("nome").
        [Fact]
        public void AvisoDoTesteDeFpsTemCadaParteQueOCodigoProcura()
        {
            string codigo = File.ReadAllText(Path.Combine(Fontes(), "AvisoNaTela.cs"));
            var pedidos = Regex.Matches(codigo, @"\((\w+)\)nomear\(""(\w+)""\)").Cast<Match>()
                .Select(m => Tuple.Create(m.Groups[2].Value, m.Groups[1].Value)).ToList();
            Assert.True(pedidos.Count >= 10, "poucas chamadas nomear(...) achadas: " + pedidos.Count);
            var faltas = Faltas(pedidos, Nomeados(Layout("TesteFps.xaml")));
            Assert.True(faltas.Count == 0, string.Join("\n", faltas));
        }

        // The window's pages (Início, Ajustes, Limpeza, Ferramentas, Histórico and the rest): each
        // menu item opens a page that sits directly in Paginas, where Mostrar switches them.
        [Fact]
        public void CadaItemDoMenuAbreUmaPaginaDaJanela()
        {
            string codigo = Codigo();
            var menu = Regex.Matches(codigo, @"new string\[\] \{ ""([^""]+)"", ""([^""]*)"", ""[^""]*"" \}").Cast<Match>()
                .Where(m => m.Groups[2].Value != "").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("Início", menu);
            Assert.Contains("Histórico", menu);

            string pagina = Regex.Match(codigo, @"FrameworkElement PaginaDe\(string nome\)\s*\{(.*?)\n        \}", RegexOptions.Singleline).Groups[1].Value;
            var casos = Regex.Matches(pagina, @"case ""([^""]+)"": return (?:(\w+)|E<FrameworkElement>\(""(\w+)""\));").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value != "" ? m.Groups[2].Value : m.Groups[3].Value);
            string padrao = Regex.Match(pagina, @"default: return (\w+);").Groups[1].Value;
            Assert.Equal("PgAjustes", padrao);

            var nomeados = Nomeados(Layout("Janela.xaml"));
            var paginas = nomeados["Paginas"];
            var faltas = new List<string>();
            foreach (string item in menu)
            {
                string pg = casos.ContainsKey(item) ? casos[item] : padrao;
                XmlElement e;
                if (!nomeados.TryGetValue(pg, out e)) faltas.Add(item + " -> " + pg + ": não está no layout");
                else if (e.ParentNode != paginas) faltas.Add(item + " -> " + pg + ": não está dentro de Paginas");
            }
            foreach (string pg in new[] { "PgInicio", "PgAjustes", "PgLimpeza", "PgFerramentas", "PgHistorico" })
                if (!casos.ContainsValue(pg) && pg != padrao) faltas.Add(pg + ": nenhum item do menu abre");
            // The window opens on Início: it is the only page visible before Mostrar runs.
            var visiveis = paginas.ChildNodes.OfType<XmlElement>().Where(p => !p.LocalName.Contains(".") && p.GetAttribute("Visibility") != "Collapsed").Select(p => p.GetAttribute("Name", Xaml)).ToList();
            Assert.Equal(new[] { "PgInicio" }, visiveis);
            Assert.True(faltas.Count == 0, string.Join("\n", faltas));
        }

        // Each action of the window reaches the fullest copy, the one with the licence, admin and
        // simulation checks; the other copies stay in src/, called by nothing.
        [Fact]
        public void CadaBotaoChegaNaCopiaMaisCompleta()
        {
            string codigo = Regex.Replace(Codigo(), @"\s+", " ");
            foreach (string ligacao in new[] {
                "E<Button>(\"BtInstalarDrivers\").Click += (s, e) => AoInstalarDrivers();", "void AoInstalarDrivers() { await DriversPuxar(); }",
                "if (c.Simulacao) { c.Log(\"Simulação: nada foi instalado.\"); erro = \"simulacao\"; return; } try { res = Drivers.Instalar(",
                "if (erro == \"simulacao\") { await Avisar(\"Simulação concluída\", \"Nada foi instalado.\"); return; }",
                "E<Button>(\"BtSobrasAplicar\").Click += QuarentenarMarcados;", "QuarentenarMarcados(object sender, RoutedEventArgs e) { await MoverSobras(); }",
                "new QuarentenaVM(i, vm => AcaoQuarentena(vm, \"restaurar\"))", "x => ApagarArquivoGrande(x)", "new DesinstVM(p, vm => DesinstalarAsync(vm))",
                "BtFinalizarAtendimento.Click += (s, e) => finalizarAtendimento();", "void finalizarAtendimento() { await GerarRelatorio(); }",
                "await RodarAjustes(sel, aplicar, ponto, res);" })
                Assert.Contains(ligacao, codigo);
        }

        // The window's jobs as Programa.Main starts them: --teste-janela (TesteJanela.Rodar) and
        // new Tela(capturas, foraDaTela, ativar, celular) for --capturas, --fora-da-tela and
        // --ativar. Tela holds WPF fields, so here each stops where WPF is loaded.
        static void TesteDaJanela() { TesteJanela.Rodar(Relatorios.Novo()); }
        static void Capturas() { new Tela(Path.GetTempPath(), false, false, false); }
        static void ForaDaTela() { new Tela(null, true, false, false); }
        static void Ativar() { new Tela(null, false, true, false); }

        [Fact]
        public void TrabalhosDaJanelaParamNoWpf()
        {
            LicencaTestes.SoComWpf(TesteDaJanela);
            LicencaTestes.SoComWpf(Capturas);
            LicencaTestes.SoComWpf(ForaDaTela);
            LicencaTestes.SoComWpf(Ativar);
        }
    }
}
