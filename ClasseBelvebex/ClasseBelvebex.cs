// Classe própria do projeto (ausente do código original), escrita de novo: acesso ao banco de dados
// e às configurações dos programas. A conexão "Oracle" é a da biblioteca substituta
// stubs/System.Data.OracleClient (PostgreSQL por baixo).
using System;
using System.Configuration;
using System.Data;
using System.Data.OracleClient;
using System.Globalization;

namespace ClasseBelvebex
{
    public class ClasseBelvebex
    {
        /// <summary>Sessão do programa (argumento -s da linha de comando).</summary>
        public string Sessao { get; set; } = "";

        public string DBServidor { get; private set; } = "";
        public string DBPorta { get; private set; } = "";
        public string DBBanco { get; private set; } = "";
        public string DBUsuario { get; private set; } = "";
        public string DBSenha { get; private set; } = "";

        /// <summary>Lê as configurações de conexão do App.config do programa.</summary>
        public void VariaveisAmbiente()
        {
            DBServidor = Configuracao("DBServidor", "127.0.0.1");
            DBPorta = Configuracao("DBPorta", "5432");
            DBBanco = Configuracao("DBBanco", "");
            DBUsuario = Configuracao("DBUsuario", "");
            DBSenha = Configuracao("DBSenha", "");
        }

        public string ConexaoString()
        {
            VariaveisAmbiente();
            return "Server=" + DBServidor + ";Port=" + DBPorta + ";Database=" + DBBanco +
                   ";User Id=" + DBUsuario + ";Password=" + DBSenha;
        }

        /// <summary>Nova conexão, ainda fechada: quem chama a abre.</summary>
        public OracleConnection ConexaoBanco()
        {
            return new OracleConnection(ConexaoString());
        }

        /// <summary>Comando com o texto (SQL ou pacote.procedimento) e uma conexão nova (fechada).</summary>
        public OracleCommand ConexaoComando(string comando)
        {
            return new OracleCommand(comando, ConexaoBanco());
        }

        /// <summary>Quem chama substitui o valor pelo de ExecuteReader().</summary>
        public OracleDataReader DBReader()
        {
            return null;
        }

        /// <summary>Primeira coluna da primeira linha como texto; "" sem linha, com valor nulo ou com erro.</summary>
        public string DBRetornaValor(string sql)
        {
            object valor = Escalar(sql);
            return valor == null ? "" : Convert.ToString(valor);
        }

        /// <summary>Executa um comando DML; true quando não houve erro. A conexão chega fechada e é fechada no fim.</summary>
        public bool ExecutaDML(OracleConnection conexao, string sql)
        {
            bool abriu = false;
            try
            {
                if (conexao.State != ConnectionState.Open)
                {
                    conexao.Open();
                    abriu = true;
                }
                using (OracleCommand cmd = new OracleCommand(sql, conexao))
                {
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                RegistraErro(ex, sql);
                return false;
            }
            finally
            {
                if (abriu)
                    conexao.Close();
            }
        }

        public OracleDataAdapter DBDataAdapter(OracleCommand comando)
        {
            return new OracleDataAdapter(comando);
        }

        /// <summary>Pasta dos módulos de relatório, sempre terminada em separador.</summary>
        public string PathBelvebex()
        {
            string pasta = Configuracao("PathBelvebex", @"C:\Belvebex\Relatorios\");
            if (!pasta.EndsWith("\\") && !pasta.EndsWith("/"))
                pasta += (pasta.Contains("/") && !pasta.Contains("\\")) ? "/" : "\\";
            return pasta;
        }

        /// <summary>Executa um comando DML numa conexão própria.</summary>
        public bool DBdml(string sql)
        {
            return ExecutaDML(ConexaoBanco(), sql);
        }

        /// <summary>As linhas de uma consulta (usada pela grade de contas e pelo boleto); erros chegam ao chamador.</summary>
        internal DataTable Consulta(string sql)
        {
            var tabela = new DataTable();
            OracleConnection conexao = ConexaoBanco();
            try
            {
                conexao.Open();
                OracleCommand cmd = ConexaoComando(sql);
                cmd.Connection = conexao;
                cmd.CommandType = CommandType.Text;
                DBDataAdapter(cmd).Fill(tabela);
            }
            finally
            {
                conexao.Close();
            }
            return tabela;
        }

        /// <summary>Primeira coluna da primeira linha como número; 0 sem linha, com nulo ou com erro.</summary>
        public decimal RetornaNumero(string sql)
        {
            object valor = Escalar(sql);
            if (valor == null)
                return 0;
            if (valor is string texto)
            {
                decimal numero;
                if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.CurrentCulture, out numero) ||
                    decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out numero))
                    return numero;
                return 0;
            }
            return Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
        }

        private object Escalar(string sql)
        {
            OracleConnection conexao = ConexaoBanco();
            try
            {
                conexao.Open();
                using (OracleCommand cmd = new OracleCommand(sql, conexao))
                {
                    object valor = cmd.ExecuteScalar();
                    return (valor == null || valor is DBNull) ? null : valor;
                }
            }
            catch (Exception ex)
            {
                RegistraErro(ex, sql);
                return null;
            }
            finally
            {
                conexao.Close();
            }
        }

        private static string Configuracao(string chave, string padrao)
        {
            string valor = ConfigurationManager.AppSettings[chave];
            return string.IsNullOrEmpty(valor) ? padrao : valor;
        }

        // Os chamadores tratam o retorno ("" / 0 / false) com as suas próprias mensagens;
        // aqui só fica o registro no erro padrão.
        private static void RegistraErro(Exception ex, string sql)
        {
            Console.Error.WriteLine("ClasseBelvebex: " + ex.Message + " | SQL: " + sql);
        }
    }
}
