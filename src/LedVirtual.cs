namespace CydaZo
{
    // Um passo da fila do ponto que corre: um LED de uma peça, ou a peça inteira
    // quando ela só acende toda junta (Quantos = os LEDs dela).
    public class LedVirtual
    {
        public AparelhoLuz Aparelho;
        public string IdDaPeca;
        public int Indice;
        public int Quantos = 1;
    }
}
