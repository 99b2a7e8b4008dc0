namespace CydaZo
{
    // Uma faixa de LEDs seguidos numa cor só: do LED Primeiro, Quantos LEDs.
    public class FaixaCor
    {
        public int Primeiro;
        public int Quantos;
        public byte R, G, B;
    }
}
