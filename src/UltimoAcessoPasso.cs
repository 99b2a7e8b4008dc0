using System;
using Microsoft.Win32;

namespace CydaZo
{
    /// <summary>
    /// Desliga a anotação de último acesso do NTFS (o Windows grava a hora em cada arquivo lido).
    /// O valor de antes fica no backup como registro ("REG|caminho|nome"), e desfazer volta por ele.
    /// </summary>
    public class UltimoAcessoPasso : IPasso
    {
        const string Caminho = @"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem";
        const string Nome = "NtfsDisableLastAccessUpdate";
        // o que o "fsutil behavior set disablelastaccess 1" grava: o usuário escolheu desligar
        const int Desligar = unchecked((int)0x80000001);

        string Chave => "REG|" + Caminho + "|" + Nome;

        /// <summary>
        /// O bit 1 é o "desligado"; o bit alto só diz se quem escolheu foi o usuário ou o sistema.
        /// null quando não há valor para ler.
        /// </summary>
        public static bool? Desligado(int? valor)
        {
            if (valor == null) return null;
            return (valor.Value & 1) != 0;
        }

        static int? Ler()
        {
            object v = Reg.Ler(Caminho, Nome);
            if (v == null) return null;
            try { return unchecked((int)Convert.ToInt64(v)); } catch { return null; }
        }

        public bool? Aplicado() { return Desligado(Ler()); }

        public void Aplicar(Contexto c)
        {
            int? atual = Ler();
            if (atual == null) { c.Log("  nao consegui ler o último acesso do NTFS: pulando"); return; }
            if (Desligado(atual) == true) { c.Log("  ja estava: último acesso do NTFS desligado"); return; }
            c.Log("  reg: " + Caminho + " \\ " + Nome + " = 0x80000001");
            if (c.Simulacao) return;
            if (!Backup.Tem(Chave)) Backup.Guardar(Chave, Reg.Fotografar(Caminho, Nome));
            using (RegistryKey k = Reg.Abrir(Caminho, true, false))
            {
                if (k == null) { c.Log("  aviso: não deu para abrir " + Caminho); return; }
                k.SetValue(Nome, Desligar, RegistryValueKind.DWord);
            }
        }

        public void Reverter(Contexto c)
        {
            if (!Backup.Tem(Chave)) { c.Log("  nada a desfazer no último acesso do NTFS (o programa não mudou isso)"); return; }
            Backup.Restaurar(Chave, c);
        }
    }
}
