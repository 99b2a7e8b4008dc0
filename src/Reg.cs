using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace CydaZo
{
    // O registro pelo caminho inteiro ("HKLM\SOFTWARE\...", "HKCU\Software\..."): abrir,
    // ler, tirar a foto de um valor e devolver um valor à foto.
    //
    // A foto de um valor: "A|" quando ele não existia, ou "V|tipo|dado" (DWord e QWord em
    // número, Binary em hexadecimal, os textos em base64 do UTF-8, MultiString separado por \0).
    public static class Reg
    {
        // A raiz do caminho (aberta à parte, pode fechar com using) e o resto dele em sub.
        public static RegistryKey Raiz(string caminho, out string sub)
        {
            int i = caminho.IndexOf('\\');
            string raiz = (i < 0 ? caminho : caminho.Substring(0, i)).ToUpperInvariant();
            sub = i < 0 ? "" : caminho.Substring(i + 1).Trim('\\');
            RegistryHive h;
            switch (raiz)
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": h = RegistryHive.LocalMachine; break;
                case "HKCU": case "HKEY_CURRENT_USER": h = RegistryHive.CurrentUser; break;
                case "HKCR": case "HKEY_CLASSES_ROOT": h = RegistryHive.ClassesRoot; break;
                case "HKU": case "HKEY_USERS": h = RegistryHive.Users; break;
                case "HKCC": case "HKEY_CURRENT_CONFIG": h = RegistryHive.CurrentConfig; break;
                default: throw new ArgumentException("raiz do registro desconhecida: " + caminho);
            }
            // No Windows de 64 bits, a vista de 64 bits: o que o Windows lê de verdade.
            return RegistryKey.OpenBaseKey(h, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
        }

        // null quando a chave não existe (e criar é false).
        public static RegistryKey Abrir(string caminho, bool escrever, bool criar)
        {
            string sub;
            RegistryKey raiz = Raiz(caminho, out sub);
            if (sub.Length == 0) return raiz;
            using (raiz) return criar ? raiz.CreateSubKey(sub) : raiz.OpenSubKey(sub, escrever);
        }

        public static object Ler(string caminho, string nome)
        {
            using (RegistryKey k = Abrir(caminho, false, false))
                return k == null ? null : k.GetValue(nome);
        }

        public static bool ChaveExiste(string caminho)
        {
            using (RegistryKey k = Abrir(caminho, false, false))
                return k != null;
        }

        public static string Fotografar(string caminho, string nome)
        {
            using (RegistryKey k = Abrir(caminho, false, false))
            {
                object v = k == null ? null : k.GetValue(nome, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (v == null) return "A|";
                RegistryValueKind tipo = k.GetValueKind(nome);
                string dado;
                switch (tipo)
                {
                    case RegistryValueKind.DWord: dado = unchecked((uint)Convert.ToInt32(v)).ToString(); break;
                    case RegistryValueKind.QWord: dado = unchecked((ulong)Convert.ToInt64(v)).ToString(); break;
                    case RegistryValueKind.Binary: dado = string.Concat(((byte[])v).Select(b => b.ToString("X2"))); break;
                    case RegistryValueKind.MultiString: dado = Base64(string.Join("\0", (string[])v)); break;
                    default: tipo = tipo == RegistryValueKind.ExpandString ? tipo : RegistryValueKind.String; dado = Base64(Convert.ToString(v)); break;
                }
                return "V|" + tipo + "|" + dado;
            }
        }

        // Devolve o valor ao que a foto diz: "A|" apaga, "V|..." grava de novo com o tipo de antes.
        public static void Restaurar(string caminho, string nome, string foto, Contexto c)
        {
            string[] p = (foto ?? "").Split(new char[] { '|' }, 3);
            if (p[0] == "A")
            {
                c.Log("  volta: " + caminho + "\\" + nome + " (apagar, não existia)");
                if (c.Simulacao) return;
                using (RegistryKey k = Abrir(caminho, true, false))
                    if (k != null) k.DeleteValue(nome, false);
                return;
            }
            if (p[0] != "V" || p.Length < 3) throw new FormatException("foto do registro estragada: " + foto);
            RegistryValueKind tipo = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), p[1]);
            object valor;
            switch (tipo)
            {
                case RegistryValueKind.DWord: valor = unchecked((int)uint.Parse(p[2])); break;
                case RegistryValueKind.QWord: valor = unchecked((long)ulong.Parse(p[2])); break;
                case RegistryValueKind.Binary:
                    byte[] b = new byte[p[2].Length / 2];
                    for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(p[2].Substring(i * 2, 2), 16);
                    valor = b;
                    break;
                case RegistryValueKind.MultiString: valor = Texto(p[2]).Split('\0'); break;
                default: valor = Texto(p[2]); break;
            }
            c.Log("  volta: " + caminho + "\\" + nome + " = " + (valor is byte[] ? p[2] : valor is string[] ? string.Join(", ", (string[])valor) : valor));
            if (c.Simulacao) return;
            using (RegistryKey k = Abrir(caminho, true, true))
                k.SetValue(nome, valor, tipo);
        }

        private static string Base64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        private static string Texto(string b64) { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
    }
}
