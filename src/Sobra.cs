using Microsoft.Win32;

namespace CydaZo {
 /// <summary>Uma coisa que pode ser sobra, com o motivo em palavras normais.</summary>
 public class Sobra {
  public string Tipo;              // pasta, entrada...
  public string Caminho;
  public string Nome;
  public long Bytes;
  public string Confianca;         // alta, media, baixa
  public string Motivo;
  public string Descricao;
  public string Programa;
  public bool PedeAdmin;

  /// <summary>Vem marcada so quando e entrada de confianca alta.</summary>
  public bool Marcada {
   // Only entries with high confidence come pre-selected; folders are never marked by default.
   get { return Tipo == "entrada" && Confianca == "alta"; }
  }

  /// <summary>
  /// Pasta de confianca baixa.
  /// </summary>
  public bool SoDados {
   get { return Tipo == "pasta" && Confianca == "baixa"; }
  }
 }
}
