// Classe própria do projeto (ausente do código original), escrita de novo: guarda a string de conexão
// do banco de dados (o Load do programa só a constrói).
namespace QuavoVex
{
    public class BancoDados
    {
        public string StringConexao { get; }

        public BancoDados(string connectionString)
        {
            StringConexao = connectionString ?? "";
        }
    }
}
