using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace CydaZo {
 /// <summary>
 /// Uma letra de unidade montada por cima do disco (disco pode ter mais de um volume).
 /// </summary>
 public class VolumeDisco {
  public string Letra;
  public string Rotulo;
  public string Formato;
  public long Livre;
  public long Total;
 }

 /// <summary>
 /// Um disco fisico e o que o Windows conhece a respeito dele. Os campos anulaveis ficam null quando nao deu pra saber.
 /// </summary>
 public class DiscoSaude {
  public int Numero;
  public string Nome;
  public string Midia;            // HD, SSD, SCM
  public string Barramento;       // NVMe, SATA, USB, RAID
  public string Saude;
  public string Serie;
  public string Firmware;
  public long Tamanho;
  public bool LeuConfiabilidade;  // falso quando o Windows nao forneceu contadores pra esse disco
  public double? Temperatura;
  public double? TemperaturaMax;
  public double? Desgaste;
  public double? HorasLigado;
  public double? ErrosLeitura;
  public double? ErrosEscrita;
  public List<VolumeDisco> Volumes = new List<VolumeDisco>();
 }

 /// <summary>
 /// Le os discos pelo WMI de armazenamento: tipo, barramento, saude, contadores de
 /// confiabilidade e volumes. Otimizar chama o defrag numa letra.
 /// </summary>
 public static class SaudeDisco {
  /// <summary>
  /// Namespace WMI de armazenamento (MSFT_PhysicalDisk, MSFT_Partition).
  /// </summary>
  const string Escopo = @"\\.\root\Microsoft\Windows\Storage";

  /// <summary>
  /// The codes are MSFT_PhysicalDisk MediaType values; unspecified (0) and anything else fall to
  /// the default.
  /// </summary>
  public static string NomeMidia(int codigo) {
   switch (codigo) {
    case 3: return "HD";
    case 4: return "SSD";
    case 5: return "SCM";         // memoria de persistencia, tipo Optane
    default: return "desconhecido";
   }
  }

  /// <summary>
  /// The codes are MSFT_PhysicalDisk BusType values, and only those listed get their own name.
  /// </summary>
  public static string NomeBarramento(int codigo) {
   switch (codigo) {
    case 17: return "NVMe";
    case 11: return "SATA";
    case 7: return "USB";
    case 3: return "ATA";
    case 1: return "SCSI";
    case 10: return "SAS";
    case 8: return "RAID";
    case 12: return "Cartão SD";
    case 13: return "MMC";
    default: return "outro";
   }
  }

  /// <summary>
  /// These are MSFT_PhysicalDisk HealthStatus values, where 0 means healthy and 2 means unhealthy.
  /// </summary>
  public static string NomeSaude(int codigo) {
   switch (codigo) {
    case 0: return "Saudável";
    case 1: return "Atenção";
    case 2: return "Com defeito";
    default: return "Desconhecida";
   }
  }

  /// <summary>Cada disco com os volumes montados por cima dele.</summary>
  public static List<DiscoSaude> Listar() {
   var discos = new List<DiscoSaude>();
   var escopo = new ManagementScope(Escopo);
   // A failed connection or query is not caught here, so the caller receives the exception.
   escopo.Connect();

   // Dados basicos de cada disco fisico e, quando houver, os contadores de confiabilidade.
   using (var busca = new ManagementObjectSearcher(escopo, new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"))) {
    foreach (ManagementObject m in busca.Get()) {
     int numero;
     // Disks whose DeviceId is not an integer are skipped, because volumes are later matched by
     // number.
     if (!int.TryParse(Convert.ToString(m["DeviceId"]), out numero)) {
      continue;
     }
     var disco = new DiscoSaude {
      Numero = numero,
      Nome = (Convert.ToString(m["FriendlyName"]) ?? "").Trim(),
      Midia = NomeMidia(Convert.ToInt32(m["MediaType"])),
      Barramento = NomeBarramento(Convert.ToInt32(m["BusType"])),
      Saude = NomeSaude(Convert.ToInt32(m["HealthStatus"])),
      Tamanho = Convert.ToInt64(m["Size"]),
      Serie = (Convert.ToString(m["SerialNumber"]) ?? "").Trim(),
      Firmware = (Convert.ToString(m["FirmwareVersion"]) ?? "").Trim()
     };

     try {
      foreach (ManagementObject c in m.GetRelated("MSFT_StorageReliabilityCounter")) {
       disco.LeuConfiabilidade = true;
       disco.Temperatura = SemZero(c["Temperature"]);
       disco.TemperaturaMax = SemZero(c["TemperatureMax"]);
       disco.HorasLigado = SemZero(c["PowerOnHours"]);
       disco.ErrosLeitura = Valor(c["ReadErrorsTotal"]);
       disco.ErrosEscrita = Valor(c["WriteErrorsTotal"]);
       // Wear is only read for SSDs, so HD and SCM disks always keep Desgaste null.
       if (disco.Midia == "SSD") {
        disco.Desgaste = DesgasteConfiavel(disco.Barramento, Valor(c["Wear"]));
       }
      }
     } catch {
      disco.LeuConfiabilidade = false;   // sem contadores de confiabilidade, fica so o dado basico
     }
     discos.Add(disco);
    }
   }

   // Ligando cada letra ao disco que a hospeda.
   try {
    using (var busca = new ManagementObjectSearcher(escopo,
     new ObjectQuery("SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))) {
     foreach (ManagementObject p in busca.Get()) {
      int numero = Convert.ToInt32(p["DiskNumber"]);
      // Partitions without a drive letter report a non-letter character here and are dropped by
      // the check below.
      char letra = Convert.ToChar(p["DriveLetter"]);
      if (!char.IsLetter(letra)) {
       continue;
      }
      var dono = discos.FirstOrDefault(x => x.Numero == numero);
      if (dono == null) {
       continue;
      }
      // A volume is added even when the drive is not ready, with zero sizes and null label and
      // format.
      var v = new VolumeDisco { Letra = letra + ":" };
      try {
       var dv = new DriveInfo(v.Letra);
       if (dv.IsReady) {
        v.Total = dv.TotalSize;
        v.Livre = dv.AvailableFreeSpace;
        v.Rotulo = dv.VolumeLabel;
        v.Formato = dv.DriveFormat;
       }
      } catch {
       // letra que existe na particao mas o Windows diz nao poder ler
      }
      dono.Volumes.Add(v);
     }
    }
   } catch {
    // sem a lista de particoes, os discos ficam sem volumes
   }
   // Volumes em ordem de letra, discos em ordem de numero.
   foreach (var d in discos) {
    d.Volumes = d.Volumes.OrderBy(v => v.Letra).ToList();
   }
   return discos.OrderBy(d => d.Numero).ToList();
  }

  /// <summary>
  /// Desgaste zero fora de NVMe costuma ser contador nao suportado, e nao disco novo;
  /// nesse caso fica null.
  /// </summary>
  public static double? DesgasteConfiavel(string barramento, double? desgaste) {
   if (!desgaste.HasValue) {
    return null;
   }
   // NVMe is exempt because its wear counter is treated as reliable, so a zero there means a
   // genuinely new disk.
   if (desgaste.Value == 0 && barramento != "NVMe") {
    return null;
   }
   return desgaste;
  }

  static double? Valor(object o) {
   if (o == null) {
    return null;
   }
   try {
    return Convert.ToDouble(o);
   } catch {
    return null;
   }
  }

  /// <summary>Zero ou menos vira null: grandeza que o disco nao reportou.</summary>
  static double? SemZero(object o) {
   double? v = Valor(o);
   // Used for temperature and power-on hours, where zero is taken as "not reported"; error totals
   // keep their zeros.
   return (v.HasValue && v.Value > 0) ? v : null;
  }

  /// <summary>
  /// Roda o defrag.exe numa letra so, analisando (/A) ou otimizando (/O), com a
  /// saida indo pro log.
  /// </summary>
  public static void Otimizar(string letra, bool soAnalisar, Contexto c) {
   // Only forms like "C:" or "C:\" pass, so nothing other than a bare drive letter reaches the
   // defrag arguments.
   if (letra == null || letra.Length < 2 || letra.Length > 3 || !char.IsLetter(letra[0]) || letra[1] != ':' ||
       (letra.Length == 3 && letra[2] != '\\')) {
    c.Log("  letra de unidade invalida");
    return;
   }
   string args = letra + " " + (soAnalisar ? "/A" : "/O") + " /V";
   c.Log("  defrag " + args);
   // In simulation the command line is logged but defrag is never started.
   if (c.Simulacao) {
    return;
   }

   string listagem;
   int codigo = Sistema.Rodar(Path.Combine(Environment.SystemDirectory, "defrag.exe"),
    args, out listagem, l => {
     string t = l.Trim();
     if (t.Length > 0) {
      c.Log("    " + t);
     }
    });
   c.Log(codigo == 0 ? "  terminou sem erro" : "  terminou com código " + codigo);
  }

  
 }
}
