using System;

namespace CydaZo
{
    /// <summary>
    /// Desliga um serviço do Windows pelo sc. O modo de antes fica no backup como "SVC|nome", com a
    /// foto "Start|atrasado" (Start como no registro; "1" no segundo campo para o automático atrasado).
    /// </summary>
    public class ServicoPasso : IPasso
    {
        const string Servicos = @"HKLM\SYSTEM\CurrentControlSet\Services\";
        readonly string nome, modoDeVolta;
        public ServicoPasso(string nome, string modoDeVolta) { this.nome = nome; this.modoDeVolta = modoDeVolta; }

        string Chave => "SVC|" + nome;

        /// <summary>A foto do modo atual; null sem o serviço no PC.</summary>
        string Foto()
        {
            object v = Reg.Ler(Servicos + nome, "Start");
            if (v == null) return null;
            object atraso = Reg.Ler(Servicos + nome, "DelayedAutostart");
            return Convert.ToInt32(v) + "|" + (atraso != null && Convert.ToInt32(atraso) == 1 ? "1" : "0");
        }

        /// <summary>Sem o serviço no PC, o estado é desconhecido.</summary>
        public bool? Aplicado()
        {
            object v = Reg.Ler(Servicos + nome, "Start");
            return v == null ? (bool?)null : Convert.ToInt32(v) == 4;
        }

        public void Aplicar(Contexto c)
        {
            if (Aplicado() == true) { c.Log("  ja estava: serviço " + nome); return; }
            c.Log("  serviço " + nome + ": sc.exe config " + nome + " start= disabled");
            if (c.Simulacao) return;
            // Só o primeiro modo visto fica anotado, para desfazer voltar ao original.
            string foto = Foto();
            if (foto != null && !Backup.Tem(Chave)) Backup.Guardar(Chave, foto);
            Sistema.RodarOuAvisar("sc.exe", "config " + nome + " start= disabled", c);
        }

        /// <summary>Volta ao modo anotado; sem anotação, ao modo de volta do catálogo.</summary>
        public void Reverter(Contexto c)
        {
            if (Backup.Tem(Chave)) { Backup.Restaurar(Chave, c); return; }
            c.Log("  volta: sc.exe config " + nome + " start= " + modoDeVolta);
            if (!c.Simulacao) Sistema.RodarOuAvisar("sc.exe", "config " + nome + " start= " + modoDeVolta, c);
        }

        /// <summary>Volta o serviço ao modo da foto, pelas mesmas linhas que a tarefa do teste grátis roda.</summary>
        public static void Restaurar(string nome, string foto, Contexto c)
        {
            string[] m = foto.Split('|');
            int modo;
            if (!int.TryParse(m[0], out modo)) { c.Log("  aviso: modo anotado ilegível para o serviço " + nome + ": " + foto); return; }
            string modoSc = TarefaDoTeste.ModoSc(modo, m.Length > 1 && m[1] == "1");
            c.Log("  volta: sc.exe config " + nome + " start= " + modoSc);
            if (c.Simulacao) return;
            Sistema.RodarOuAvisar("sc.exe", "config " + nome + " start= " + modoSc, c);
            if (modo == 2) Sistema.RodarOuAvisar("sc.exe", "start " + nome, c);
        }
    }

    /// <summary>Desliga a hibernação pelo powercfg. O estado de antes ("on"/"off") fica no backup como "HIBER".</summary>
    public class HibernacaoPasso : IPasso
    {
        const string Chave = "HIBER";

        /// <summary>null quando o registro não diz.</summary>
        public bool? Aplicado()
        {
            object v = Reg.Ler(@"HKLM\SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled");
            return v == null ? (bool?)null : Convert.ToInt32(v) == 0;
        }

        public void Aplicar(Contexto c)
        {
            bool? desligada = Aplicado();
            if (desligada == true) { c.Log("  ja estava: hibernação desligada"); return; }
            c.Log("  hibernação: powercfg.exe /hibernate off");
            if (c.Simulacao) return;
            if (desligada == false && !Backup.Tem(Chave)) Backup.Guardar(Chave, "on");
            Sistema.RodarOuAvisar("powercfg.exe", "/hibernate off", c);
        }

        public void Reverter(Contexto c)
        {
            if (!Backup.Tem(Chave)) { c.Log("  nada a desfazer na hibernação (o programa não mudou isso)"); return; }
            Backup.Restaurar(Chave, c);
        }

        /// <summary>Põe a hibernação no estado da foto.</summary>
        public static void Restaurar(string foto, Contexto c)
        {
            c.Log("  volta: powercfg.exe /hibernate " + foto);
            if (!c.Simulacao) Sistema.RodarOuAvisar("powercfg.exe", "/hibernate " + foto, c);
        }
    }
}
