namespace CydaZo
{
    // Uma medida de FPS de um jogo: a media, o 1% low e como o FPS andou segundo a segundo.
    public class MedidaFps
    {
        public string Jogo = "";
        public string Processo = "";
        public double Fps;
        public double Low1;
        public double Segundos;
        public int Quadros;
        // FPS de cada segundo inteiro da medida.
        public double[] PorSegundo;
        public int Amostras;
        public double MinSegundo;
        public double MaxSegundo;
        // Desvio padrao do FPS segundo a segundo, em FPS.
        public double Desvio;
        // O desvio em porcento da media.
        public double Variacao;
        // Sem a conta segundo a segundo nao ha como dizer que variou: vale como estavel.
        public bool Estavel = true;
    }
}
