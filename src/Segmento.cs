namespace CydaZo
{
    // Um pedaço do gabinete no quadro do efeito: LEDs seguidos de uma peça, e onde
    // ele fica na fila inteira (Posicao, de 0 a menos de 1).
    public class Segmento
    {
        public AparelhoLuz Aparelho;
        public string IdDaPeca;
        public double Posicao;
        public int Primeiro;
        public int Quantos;
    }
}
