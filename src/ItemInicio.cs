namespace CydaZo
{
    // Um programa que abre com o Windows (de uma chave Run ou de uma pasta Inicializar).
    public class ItemInicio
    {
        public string Nome;
        public string Comando;          // a linha de comando (ou o atalho da pasta)
        public string Exe;              // o arquivo que abre
        public string Origem;           // de onde vem, para mostrar
        public string Caminho;          // a chave Run ou o arquivo na pasta Inicializar
        public bool Ativo;
        public bool ArquivoExiste;
        public string Fabricante;
        public string Descricao;
        // onde o Windows guarda se está ligado (Gerenciador de Tarefas > Inicializar)
        public string ChaveAprovado;
        public string NomeAprovado;
        public bool PrecisaAdmin;
    }
}
