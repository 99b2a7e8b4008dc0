using System;
using Microsoft.Win32;

namespace CydaZo
{
    // Um passo que grava um valor no registro. O valor de antes fica no Backup
    // ("REG|caminho|nome") antes de mexer, e a volta é por ele.
    public class RegPasso : IPasso
    {
        public string Caminho;
        public string Nome;
        public object Valor;
        public RegistryValueKind Tipo;

        public static RegPasso Dword(string caminho, string nome, uint valor)
        {
            return new RegPasso { Caminho = caminho, Nome = nome, Valor = unchecked((int)valor), Tipo = RegistryValueKind.DWord };
        }

        string ChaveBackup { get { return "REG|" + Caminho + "|" + Nome; } }

        public bool? Aplicado()
        {
            try { return Equals(Reg.Ler(Caminho, Nome), Valor); }
            catch { return null; }
        }

        public void Aplicar(Contexto c)
        {
            if (Aplicado() == true) { c.Log("  ja estava: " + Caminho + "\\" + Nome + " = " + Valor); return; }
            c.Log("  " + Caminho + "\\" + Nome + " = " + Valor);
            if (c.Simulacao) return;
            // só a primeira foto vale: aplicar de novo não pode anotar o valor do próprio Mago
            if (!Backup.Tem(ChaveBackup)) Backup.Guardar(ChaveBackup, Reg.Fotografar(Caminho, Nome));
            using (RegistryKey k = Reg.Abrir(Caminho, true, true))
                k.SetValue(Nome, Valor, Tipo);
        }

        public void Reverter(Contexto c)
        {
            if (!Backup.Tem(ChaveBackup)) { c.Log("  nada a desfazer em " + Caminho + "\\" + Nome + " (o programa não mudou isso)"); return; }
            Backup.Restaurar(ChaveBackup, c);
        }
    }
}
