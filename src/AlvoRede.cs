namespace CydaZo
{
    // Um servidor que o teste de internet mede: os hosts são tentados na ordem, e o primeiro que
    // responde é o medido. PorConexao mede o tempo de abrir a ligação (servidor que não responde ping);
    // Longe marca o que fica fora do país e não entra na nota.
    public class AlvoRede
    {
        public string Nome = "";
        public string Onde = "";
        public string[] Hosts = new string[0];
        public bool PorConexao;
        public bool Longe;
    }
}
