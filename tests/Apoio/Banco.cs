// Acesso direto ao banco dos testes (o mesmo do App.config/local.config do executor), para preparar
// notas e conferir o que os programas gravaram.
using System;
using System.Configuration;
using Npgsql;

namespace QuavoVex.Testes
{
    public static class Banco
    {
        /// <summary>
        /// Builds the connection string from the same appSettings keys the programs read, so the
        /// tests prepare and check the database they run against.
        /// </summary>
        private static string Conexao()
        {
            var c = ConfigurationManager.AppSettings;
            return "Server=" + c["DBServidor"] + ";Port=" + c["DBPorta"] + ";Database=" + c["DBBanco"] +
                   ";User Id=" + c["DBUsuario"] + ";Password=" + c["DBSenha"];
        }

        /// <summary>
        /// Runs the commands in order on one connection, with no transaction. A failing command
        /// throws, and the earlier ones stay applied.
        /// </summary>
        public static void Executar(params string[] comandos)
        {
            using (var con = new NpgsqlConnection(Conexao()))
            {
                con.Open();
                foreach (var sql in comandos)
                    using (var cmd = new NpgsqlCommand(sql, con)) cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Primeira coluna da primeira linha, como texto ("" quando não há linha ou é nulo).</summary>
        public static string Valor(string sql)
        {
            using (var con = new NpgsqlConnection(Conexao()))
            {
                con.Open();
                using (var cmd = new NpgsqlCommand(sql, con))
                {
                    var valor = cmd.ExecuteScalar();
                    // A missing row and a NULL value both give "", so callers cannot tell either
                    // one from an empty text column.
                    return valor == null || valor is DBNull ? "" : Convert.ToString(valor);
                }
            }
        }
    }
}
